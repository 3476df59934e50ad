/*
 * Manages the reverse connections (channels) of one remote unit in two pools: every added channel,
 * and those currently free to hand out. AddChannel checks a channel against the matcher, adds it
 * to both pools, and applies the active settings. GetChannelExclusively takes a ready channel and
 * marks it in use, and ReturnChannel puts it back. Settings follow a priority order: the channel's
 * own settings when that option is on and the channel has them, otherwise the specific settings,
 * otherwise the defaults. Each change to these settings is pushed to the channels. A channel that
 * leaves the Ready state only updates the disconnect time.
 */
using System;
using ZALRIVO.CS.Utils.Logging;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer
{
    /// <summary>
    /// This is a reverse connection server for when the reverse connection clients are a unit of some kind. The unit can be for example a user or a server and this class is responsible for managing the reverse connections (so called channels) for that unit.
    /// </summary>
    /// <remarks>
    /// <para>
    /// You can control some settings via the ChannelSettings object, to control the settings of reverse connections.
    /// </para>
    /// </remarks>
    public class RemoteUnit : ALoggable, IRemoteUnit
    {
        #region Fields

        /// <summary>
        /// Channels free to hand out; GetChannelExclusively removes from it, and AddChannel and
        /// ReturnChannel add to it.
        /// </summary>
        private readonly ChannelPool readyChannelPool = new ChannelPool();
        /// <summary>
        /// Every added channel; used to push settings, for CloseAll, and to check channels passed
        /// to ReturnChannel.
        /// </summary>
        private readonly ChannelPool allChannelPool = new ChannelPool();

        private readonly IChannelMatcher matcher;
        /// <summary>
        /// When not null, overrides defaultSettings for every channel that is not using its own
        /// settings.
        /// </summary>
        private ChannelSettings specificSettings;
        private readonly ChannelSettings defaultSettings;
        private bool useChannelProvidedSettingsIfAvailable;

        /// <summary>
        /// Set once, from the first channel added.
        /// </summary>
        private DateTime? firstChannelConnectTime;
        private DateTime? lastChannelConnectTime;
        private DateTime? lastChannelDisconnectTime;

        #endregion

        #region Constructors

        public RemoteUnit(IChannelMatcher criteria, ChannelSettings defaultSettings)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }

            if (defaultSettings == null)
            {
                throw new ArgumentNullException("defaultSettings");
            }

            matcher = criteria;

            this.defaultSettings = defaultSettings;
            // Edits to the default settings reach the channels through DefaultSettingsChanged
            // unless specific settings are active.
            this.defaultSettings.Changed += new ChannelSettings.SettingsChangedHandler(DefaultSettingsChanged);
        }

        #endregion

        public bool UseChannelProvidedSettingsIfAvailable
        {
            get
            {
                return useChannelProvidedSettingsIfAvailable;
            }
            set
            {
                // Acts only on an actual change, so setting the same value does not re-apply
                // settings.
                if (value != useChannelProvidedSettingsIfAvailable)
                {
                    useChannelProvidedSettingsIfAvailable = value;
                    Log(LogMessageType.Debug, "Settings UseChannelProvidedSettings to: {0}", value);

                    // Turning the option on applies each channel's own settings where it has them;
                    // other channels keep what they have.
                    if (useChannelProvidedSettingsIfAvailable)
                    {
                        IChannel[] channels = allChannelPool.ToArray();
                        foreach (IChannel channel in channels)
                        {
                            if (channel.HasChannelProvidedSettings)
                            {
                                channel.ApplySettings(channel.ChannelProvidedSettings);
                            }
                        }
                    }
                    else
                    {
                        // Turning it off re-applies the specific or default settings to every
                        // channel, because ApplySettingsToAllChannels skips no channel once the
                        // flag is false.
                        if (specificSettings != null)
                        {
                            ApplySettingsToAllChannels(specificSettings);
                        }
                        else
                        {
                            ApplySettingsToAllChannels(defaultSettings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The criteria a channel must fulfill to be added to this RemoteUnit object.
        /// </summary>
        public IChannelMatcher Matcher
        {
            get { return matcher; }
        }

        public DateTime? FirstChannelConnectTime
        {
            get
            {
                return firstChannelConnectTime;
            }
        }

        public DateTime? LastChannelConnectTime
        {
            get
            {
                return lastChannelConnectTime;
            }
        }

        public DateTime? LastChannelDisconnectTime
        {
            get
            {
                return lastChannelDisconnectTime;
            }
        }

        public int ReadyChannelCount
        {
            get { return readyChannelPool.Count; }
        }

        public int TotalChannelCount
        {
            get { return allChannelPool.Count; }
        }

        public void SetSpecificSettings(ChannelSettings settings)
        {
            specificSettings = settings;
            // Channels using their own settings are skipped while that option is on.
            ApplySettingsToAllChannels(settings);
            Log(LogMessageType.Debug, "Set SpecificSettings {0} to {1} channels.", settings, TotalChannelCount);
        }

        public void ClearSpecificSettings()
        {
            specificSettings = null;
            // Falls back to the defaults for every channel not using its own settings.
            ApplySettingsToAllChannels(defaultSettings);
            Log(LogMessageType.Debug, "Cleared SpecificSettings.");
        }

        public void AddChannel(IChannel channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException();
            }

            // Only the Initial state is rejected; a channel already past Ready is still accepted.
            if (channel.State == ChannelState.Initial)
            {
                throw new InvalidOperationException("A channel cannot be added to a RemoteUnit until initialization is done.");
            }

            if (!matcher.IsMatch(channel))
            {
                throw new InvalidOperationException("The channel does not belong to this RemoteUnit.");
            }

            // Subscribing and then calling the handler with the current state means that a channel
            // added while not Ready unsubscribes at once and sets the disconnect time; it enters
            // only the pool of all channels.
            channel.StateChanged += new ChannelStateChangedHandler(ChannelStateChanged);
            ChannelStateChanged(channel, channel.State);

            if (channel.State == ChannelState.Ready)
            {
                readyChannelPool.Add(channel);
            }
            allChannelPool.Add(channel);

            if (!firstChannelConnectTime.HasValue)
            {
                firstChannelConnectTime = channel.ConnectTime;
            }

            lastChannelConnectTime = channel.ConnectTime;

            // Apply the currently active settings
            if (useChannelProvidedSettingsIfAvailable && channel.HasChannelProvidedSettings)
            {
                channel.ApplySettings(channel.ChannelProvidedSettings);
            }
            else if (specificSettings != null)
            {
                channel.ApplySettings(specificSettings);
            }
            else
            {
                channel.ApplySettings(defaultSettings);
            }

            Log(LogMessageType.Debug, "Added new channel {0} Total/Ready channel count: {1}/{2}.", channel, TotalChannelCount, ReadyChannelCount);
        }

        private void ChannelStateChanged(IChannel sender, ChannelState state)
        {
            // Any state other than Ready counts as a disconnect. The handler unsubscribes, so only
            // the first such change is timed, and the channel stays in both pools.
            if (state == ChannelState.Ready)
            {
                return;
            }

            sender.StateChanged -= ChannelStateChanged;
            lastChannelDisconnectTime = DateTime.Now;
        }

        public IChannel GetChannelExclusively()
        {
            IChannel channel = null;

            // We want only channels that are still marked as ready
            do
            {
                // Takes the first channel, removing it from the ready pool.
                channel = readyChannelPool.Remove(FirstInListChannelChooser.Instance);
                if (channel != null)
                {
                    try
                    {
                        channel.IsInUse = true;
                    }
                    catch
                    {
                        Log(LogMessageType.Trace, "GetChannelExclusively {0} failed to set in use flag.", channel);
                        // A channel whose in-use flag cannot be set is left out of the ready pool,
                        // and the next one is tried. For example, with ready channels [A, B] where
                        // A fails, B is returned and the ready count falls from 2 to 0. The loop
                        // ends with a channel, or with null when the pool is empty.
                        continue;
                    }
                }
                break;
            } while (channel != null);

            Log(LogMessageType.Trace, "GetChannelExclusively {0}. Total/Ready count: {1}/{2}.", channel, TotalChannelCount, ReadyChannelCount);

            return channel;
        }

        public void ReturnChannel(IChannel channel)
        {
            // A channel unknown to this unit is rejected whatever its state.
            if (!allChannelPool.Contains(channel))
            {
                Log(LogMessageType.Error, "Trying to return a channel '{0}' that was never added to this unit.", channel);
                throw new InvalidOperationException("Channel was not added to this unit by AddChannel().");
            }

            Log(LogMessageType.Trace, "ReturnChannel {0}. Total/Ready count: {1}/{2}.", channel, TotalChannelCount, ReadyChannelCount);
            // The channel is cleared and put back into the ready pool only while it is Ready.
            channel.IsInUse = false;
            if (channel.State == ChannelState.Ready)
            {
                readyChannelPool.Add(channel);
            }
        }

        private void DefaultSettingsChanged(ChannelSettings channelSettings)
        {
            // Default changes are ignored while specific settings are active;
            // ClearSpecificSettings applies the current defaults later.
            if (specificSettings == null)
            {
                Log(LogMessageType.Trace, "Defaultsetting changed. Applying to all channels.");
                ApplySettingsToAllChannels(channelSettings);
            }
        }

        private void ApplySettingsToAllChannels(ChannelSettings settings)
        {
            IChannel[] channels = allChannelPool.ToArray();

            foreach (IChannel channel in channels)
            {
                // A channel's own settings protect it from bulk changes only while the option is
                // on.
                if (!useChannelProvidedSettingsIfAvailable
                    || !channel.HasChannelProvidedSettings)
                {
                    channel.ApplySettings(settings);
                }
            }
        }

        public void CloseAll()
        {
            // Channels are closed but the pools are not emptied here.
            IChannel[] channels = allChannelPool.ToArray();

            foreach (IChannel channel in channels)
            {
                channel.Close();
            }
        }

        protected override void Log(LogMessageType type, string fmtMsg, params object[] objects)
        {
            // Prefixes each message with the matcher's string form so log lines show which unit
            // wrote them.
            base.Log(type, "RemoteUnit " + Matcher + "> " + fmtMsg, objects);
        }
    }
}
