/*
 * Tracks incoming channels in two pools, hands each ready channel to a remote unit, and closes
 * channels that are rejected or dead. AddChannel puts a channel into the initializing pool and
 * subscribes OnStateChanged. When the channel reports Ready, it leaves that pool and is checked
 * against the validator. It is then given to the first unit whose matcher accepts it, or to a unit
 * the factory creates, and joins the ready pool. A one-second timer closes ready channels that no
 * longer report alive. The locker object guards the pools, the unit list and the validator
 * whenever they are changed together.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using ZALRIVO.CS.Utils.Logging;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public class ChannelManager : ALoggable, IChannelManager {
        /// <summary>
        /// Serves both as the first delay and as the period of the timer, so the dead-channel check
        /// first runs one second after construction and then once a second.
        /// </summary>
        const int TICK_MS = 1000; // every 1000ms a 'tick'

        /// <summary>
        /// Serializes compound changes across both pools, the unit list and the validator; each
        /// ChannelPool also locks its own list internally.
        /// </summary>
        private readonly object              locker = new object();
        /// <summary>
        /// A channel moves from this pool to readyChannels when it reports Ready; either pool drops
        /// a channel by itself once it turns Closed or Error.
        /// </summary>
        private readonly ChannelPool         initializingChannels = new ChannelPool();
        private readonly ChannelPool         readyChannels = new ChannelPool();
        /// <summary>
        /// AddRemoteUnit keeps one unit per equal matcher here; GetOrCreateUnitForChannel appends
        /// units that the factory creates.
        /// </summary>
        private readonly List<IRemoteUnit>   remoteUnits = new List<IRemoteUnit>();
        /// <summary>
        /// Holding the timer in a field keeps it referenced for as long as the manager lives; it
        /// starts running in the constructor.
        /// </summary>
        private readonly Timer               secoundTicker;
        private          IChannelMatcher     channelValidator;
        private          IRemoteUnitFactory  remoteUnitFactory;
        /// <summary>
        /// Never replaced, only overwritten by SetDefaultSettings, so GetDefaultSettings returns
        /// the live instance and later changes show through it.
        /// </summary>
        private readonly ChannelSettings     defaultSettings;

        public event ChannelChangedHandler ChannelChanged;

        public ChannelManager() {
            // Timer callbacks run on thread-pool threads, so OnTimerTick may run at the same time
            // as AddChannel or a channel's state events.
            secoundTicker = new Timer(OnTimerTick, null, TICK_MS, TICK_MS);
            defaultSettings = new ChannelSettings();
        }

        /// <summary>
        /// The factory can be set or changed after this instance has been
        /// created. If this is set to null the manager will no create new
        /// remote units.
        /// </summary>
        public IRemoteUnitFactory RemoteUnitFactory {
            get { return remoteUnitFactory; }
            set { remoteUnitFactory = value; }
        }

        /// <summary>
        /// The chanel validator will test channels against certain criteria before
        /// the <see cref="IChannel"/> gets eventually dispatched to the <see cref="IRemoteUnit"/>.
        /// </summary>
        public IChannelMatcher ChannelValidator {
            get { return channelValidator; }
            set {
                // Rejected channels are only collected while the lock is held and are closed after
                // it is released, so locker is not held during any Close call.
                List<IChannel> removeChannels = new List<IChannel>();
                Log(LogMessageType.Trace, "Setting new validator.");
                lock (locker) {
                    channelValidator = value;

                    // check existing channels for match
                    if (channelValidator != null)
                        foreach (IChannel chan in readyChannels.ToArray())
                            if (!channelValidator.IsMatch(chan)) {
                                Log(LogMessageType.Debug, "Channel '#{0}' did not pass new validator. Channel will be closed.",
                                    chan.ID);
                                removeChannels.Add(chan);
                            }
                }
                foreach (IChannel chan in removeChannels) chan.Close();
            }
        }

        internal IChannel[] ChannelsInInitState {
            // Returns a copy, so callers can iterate while channels come and go.
            get { return initializingChannels.ToArray(); }
        }

        /// <summary>
        /// Sets the new default settings for this channel manager.
        /// The settings will be copied.
        /// </summary>
        /// <param name="cs">the settins</param>
        public void SetDefaultSettings(ChannelSettings cs) {
            if (cs == null)
                throw new ArgumentNullException("cs");
            Log(LogMessageType.Trace, "Setting default settings to: {0}.", cs);
            // Copies the values into the existing default instance; ApplySettings raises Changed
            // only if at least one value differs.
            defaultSettings.ApplySettings(cs);
        }

        public ChannelSettings GetDefaultSettings() {
            return defaultSettings;
        }

        public IChannel[] AllReadyChannels {
            get { return readyChannels.ToArray(); }
        }

        /// <summary>
        /// Adds a channel which is managed by this manager instance. Channels added won't be
        /// used instantly. Channels added have to be initialized first, as every logon comand
        /// is required a channel.
        /// When a new channel is added it gets initialized immediatly (as far as the channel
        /// can control that). Meaning the Channel will be in state "Intializing" before returning.
        /// However, @channel still may have the state "Ready" if that's te case when the channel
        /// is created.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if <value>channel</value> is null</exception>
        /// <param name="channel">the channel to add</param>
        public void AddChannel(IChannel channel) {
            if (channel == null)
                throw new ArgumentNullException("channel");
            Log(LogMessageType.Trace, "AddChannel called. Channel #{0}, state: {1}.",
                channel.ID, channel.State);

            channel.ApplySettings(defaultSettings);

            // we are lock these objects
            lock (locker) {
                // A channel already in either pool is ignored, so it is not subscribed to
                // StateChanged a second time.
                if (initializingChannels.Contains(channel) || readyChannels.Contains(channel))
                    return;
                initializingChannels.Add(channel);
            }
            channel.ApplySettings(defaultSettings);
            channel.StateChanged += OnStateChanged;
            // Calling the handler with the current state covers a channel that is already Ready or
            // Closed when added, which would otherwise never raise an event.
            OnStateChanged(channel, channel.State); // trigger event manually for channel
        }

        public void CloseAll() {
            Log(LogMessageType.Trace, "CloseAll called.");
            // Iterates copies, so the pools may change while channels are being closed.
            foreach (IChannel channel in initializingChannels.ToArray())
                channel.Close();
            foreach (IChannel channel in readyChannels.ToArray())
                channel.Close();
        }

        /// <summary>
        /// Returns false if the same unit is already held or another unit has an equal matcher;
        /// returns true only when the unit was added.
        /// </summary>
        public bool AddRemoteUnit(IRemoteUnit unit) {
            if (unit == null)
                throw new ArgumentNullException("unit");
            lock (locker) {
                if (remoteUnits.Contains(unit)) return false;
                foreach (IRemoteUnit u in remoteUnits)
                    if (u.Matcher.Equals(unit.Matcher))
                        return false; // not the same Matcher is permitted
                remoteUnits.Add(unit);
                Log(LogMessageType.Debug, "Added remote unit with matcher {0}.",
                    unit.Matcher);
                return true;
            }
        }

        public bool RemoveRemoteUnit(IRemoteUnit unit) {
            if (unit == null)
                throw new ArgumentNullException("unit");
            bool result;
            lock (locker) {
                // Only the removal runs under the lock; logging happens after it is released.
                result = remoteUnits.Remove(unit);
            }
            if (result)
                Log(LogMessageType.Trace, "Removed remote unit with matcher {0}.",
                    unit.Matcher);
            else
                Log(LogMessageType.Trace, "Remote unit with matcher {0}: No such unit.",
                    unit.Matcher);

            return result;
        }

        /// <summary>
        /// Compares matchers with Equals rather than IsMatch, so it finds the unit registered with
        /// an equal matcher; the first such unit wins, and the method returns null when none is
        /// found.
        /// </summary>
        public IRemoteUnit GetRemoteUnit(IChannelMatcher matcher) {
            if (matcher == null)
                throw new ArgumentNullException("matcher");
            Log(LogMessageType.Trace, "GetRemoteUnit with matcher {0}.", matcher);
            lock (locker) {
                foreach (IRemoteUnit u in remoteUnits)
                    if (u.Matcher.Equals(matcher))
                        return u;
            }
            Log(LogMessageType.Trace, "GetRemoteUnit with matcher {0}: No such unit.", matcher);
            return null;
        }

        public IRemoteUnit[] GetRemoteUnits() {
            return remoteUnits.ToArray();
        }

        /// <summary>
        /// Checks only the ready pool. For example, if 3 of 10 ready channels report IsAlive false,
        /// the log shows 3 and those three are closed.
        /// </summary>
        private void OnTimerTick(object state) {
            Log(LogMessageType.Trace, "About to check for dead channels.");
            List<IChannel> removeList = new List<IChannel>();
            foreach (IChannel chan in readyChannels.ToArray())
                if (!chan.IsAlive)
                    removeList.Add(chan);
            Log(LogMessageType.Debug, "Found {0} dead channels closing them now.",
                removeList.Count);
            foreach (IChannel chan in removeList)
                chan.Close();
        }

        /// <summary>
        /// Receives every state of every subscribed channel, including the manual call from
        /// AddChannel; ChannelChanged subscribers are told before the manager acts on the state.
        /// </summary>
        private void OnStateChanged(IChannel channel, ChannelState newState) {
            Log(LogMessageType.Trace, "Channel '#{0}' state changed to: {1}",
                                channel.ID, newState);
            if (ChannelChanged != null)
                ChannelChanged(channel, newState);
            switch (newState) {
                case ChannelState.Ready:
                    IRemoteUnit unit;
                    lock (locker) {
                        initializingChannels.Remove(channel);
                        if (channelValidator != null && !channelValidator.IsMatch(channel)) {
                            Log(LogMessageType.Debug,
                                "Channel '#{0}' did not pass validator. Closing..",
                                channel.ID);
                            channel.Close();
                            break;
                        }

                        // Lookup and creation run while locker is held, so two channels turning
                        // Ready at once cannot both create a unit for the same matcher.
                        unit = GetOrCreateUnitForChannel(channel);
                        if (unit != null) {
                            unit.AddChannel(channel);
                            Log(LogMessageType.Debug,
                                "Channel '#{0}' added to unit with matcher: {1}, unit now has {2} channels. ",
                                channel.ID, unit.Matcher, unit.TotalChannelCount);
                        } else {
                            Log(LogMessageType.Debug,
                                "No matching RemoteUnit for channel '#{0}' found. Closing..",
                                channel.ID);
                            channel.Close();
                        }

                        readyChannels.Add(channel);
                    }
                    break;
                case ChannelState.Error:
                case ChannelState.Closed:
                    // Terminal states end the subscription; the pools remove the channel through
                    // their own handlers.
                    channel.StateChanged -= OnStateChanged;
                    break;
            }
        }

        /// <summary>
        /// Callers must hold locker, as OnStateChanged does. Existing units are tried first with
        /// IsMatch, and the first match wins. Without a factory the result is null; a null from the
        /// factory is returned but not stored.
        /// </summary>
        internal IRemoteUnit GetOrCreateUnitForChannel(IChannel channel) {
            foreach (IRemoteUnit unit in remoteUnits)
                if (unit.Matcher.IsMatch(channel))
                    return unit;  // found an existing unit

            if (remoteUnitFactory == null) return null;

            // there was no match in the list of managed units, try to create one, if we have a factory
            IRemoteUnit newUnit = remoteUnitFactory.CreateRemoteUnit(channel);
            if (newUnit != null)
                remoteUnits.Add(newUnit);
            return newUnit;
        }

        protected override void Log(LogMessageType type, string fmtMsg, params object[] objs) {
            // Every message from the manager is prefixed, so its lines can be told apart in a
            // shared log.
            base.Log(type, "ChannelManager> " + fmtMsg, objs);
        }
    } // end-of-class
} // end-of-namespace
