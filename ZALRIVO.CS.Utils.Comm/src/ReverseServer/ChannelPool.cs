/*
 * Keeps a lock-guarded list of channels that removes its members by itself. Add subscribes to each
 * channel's StateChanged, and the handler takes the channel out once it reports Closed or Error.
 * Every member locks the same list, and all readers receive copies rather than the live list.
 * Callers can remove a channel directly, or let an IChannelChooser pick one, which is taken out
 * under the same lock.
 */
using System;
using System.Collections.Generic;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    /// <summary>
    /// The channel pool is a small collection with a few convenient methods.
    /// It is used to collect a pool of "ready" channels. However, this is just a
    /// helper class it does not add any actual restrictions on the channels it holds.
    /// </summary>
    public class ChannelPool {
        private readonly List<IChannel> channels = new List<IChannel>();

        /// <summary>
        /// Add a single channel to the pool of ready channels.
        /// The created <see cref="IRemoteUnit"/>s will choose what
        /// channel to use if they handle a new logon command from the
        /// vehicle.
        /// </summary>
        /// <param name="channel">the channel to add</param>
        public void Add(IChannel channel) {
            if (channel == null)
                throw new ArgumentNullException();
            // Subscribing before reading State means a transition that happens during Add is
            // either seen by the switch below or delivered to the handler.
            channel.StateChanged += OnChannelStateChanged;
            // that means we were too slow we got an error exactly now
            // let's forget this channel
            lock (channels) {
                // A channel that is already present is not stored or subscribed a second time.
                if (channels.Contains(channel)) {
                    channel.StateChanged -= OnChannelStateChanged;
                    return;
                }
                switch (channel.State) {
                    case ChannelState.Error:
                    case ChannelState.Closed:
                        channel.StateChanged -= OnChannelStateChanged;
                        return;
                }
                channels.Add(channel);
            }
        }

        /// <summary>
        /// The Remove mothod provides strategy. How channels are chosen
        /// is decided by the <see cref="IChannelChooser"/> object passed.
        /// </summary>
        /// <param name="strategy">the strategy choosing the channel</param>
        /// <exception cref="System.ArgumentNullException">If <value>strategy</value> is null</exception>
        /// <returns>This method RETURNS a channel AND REMOVES this channel from its internal
        /// list of channels. Null if no channel was selected by <value>strategy</value>.</returns>
        public IChannel Remove(IChannelChooser strategy) {
            if (strategy == null)
                throw new ArgumentNullException("strategy");
            lock (channels) {
                // The chooser sees a copy of the list, and choosing and removing happen under one
                // lock, so two callers cannot take the same channel.
                IChannel result = strategy.Choose(channels.ToArray());
                if (result != null && channels.Remove(result))
                    result.StateChanged -= OnChannelStateChanged;
                return result;
            }
        }

        /// <summary>
        /// Removes the channel from the pool
        /// </summary>
        /// <param name="channel">the channel</param>
        /// <returns>not null if removed; null otherwise</returns>
        public IChannel Remove(IChannel channel) {
            if (channel == null)
                throw new ArgumentNullException("channel");
            IChannel result = null;
            lock (channels) {
                // Compares by reference and removes only the first occurrence; the result is null
                // when the channel is not in the pool.
                for (int i = 0; i < channels.Count; i++)
                    if (channels[i] == channel) {
                        channels.RemoveAt(i);
                        channel.StateChanged -= OnChannelStateChanged;
                        result = channel;
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Returns the number of <see cref="IChannel"/>s that are ready to be used.
        /// </summary>
        public int Count {
            get {
                int result;
                lock (channels) {
                    result = channels.Count;
                }
                return result;
            }
        }

        public IChannel[] ToArray() {
            IChannel[] result;
            lock (channels) {
                // The copy is taken under the lock, so the array is consistent even while other
                // threads add or remove channels.
                result = channels.ToArray();
            }
            return result;
        }

        public IChannel[] GetChannels(IChannelMatcher criteria) {
            if (criteria == null)
                throw new ArgumentNullException("criteria");
            List<IChannel> result = new List<IChannel>();
            // The criteria run while the list is locked, so a matcher that calls back into this
            // pool from another thread would wait.
            lock (channels) {
                foreach (IChannel c in channels)
                    if (criteria.IsMatch(c))
                        result.Add(c);
            }
            return result.ToArray();
        }

        public bool Contains(IChannel channel) {
            lock (channels) {
                return channels.Contains(channel);
            }
        }

        private void OnChannelStateChanged(IChannel sender, ChannelState state) {
            // Error and Closed are final, so the channel is dropped from the pool and its
            // subscription removed.
            if (state == ChannelState.Closed || state == ChannelState.Error) {
                this.Remove(sender);
            }
        }
    } // end-of-class
} // end-of-namespace
