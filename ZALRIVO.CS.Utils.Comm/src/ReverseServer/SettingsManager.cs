/*
 * Chooses settings for managed channels and pushes them out. The first specific matcher that
 * accepts a channel wins. Otherwise the channel's own ChannelProvidedSettings are used, and the
 * defaults come last. ManageChannel applies the chosen settings and stores the channel in a
 * ChannelPool, which drops it on Closed or Error. Changes to defaults or specific entries are
 * applied to the affected channels right away, always under the managedChannels lock.
 */
using System;
using System.Collections.Generic;
using ZALRIVO.CS.Utils.Comm.ReverseServer;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public class SettingsManager : ISettingsManager {
        private readonly ChannelPool managedChannels = new ChannelPool();
        /// <summary>
        /// Order matters: when several matchers accept a channel, the earliest entry wins.
        /// </summary>
        private readonly List<KeyValuePair<IChannelMatcher, ChannelSettings>> specificSettings = new List<KeyValuePair<IChannelMatcher, ChannelSettings>>();
        /// <summary>
        /// Stays null until SetDefaultSettings is called; the instance is stored by reference, not
        /// copied.
        /// </summary>
        private ChannelSettings defaultSettings;

        public void ManageChannel(IChannel channel) {
            if (channel == null)
                throw new System.ArgumentNullException("channel");
            ChannelSettings selectedSettings;
            // The same pool object serves as the lock for the settings list and the default
            // settings, while the pool still locks its internal list separately.
            lock (managedChannels) {
                selectedSettings = GetSettingsForChannelUnlocked(channel);
                channel.ApplySettings(selectedSettings);
                managedChannels.Add(channel);
            }
        }

        public IChannel UnManageChannel(IChannel channel) {
            if (channel == null)
                throw new System.ArgumentNullException("channel");
            IChannel result;
            lock (managedChannels) {
                result = managedChannels.Remove(channel);
            }
            return result;
        }

        public void SetDefaultSettings(ChannelSettings defaults) {
            if (defaults == null)
                throw new System.ArgumentNullException("defaults");
            lock (managedChannels) {
                defaultSettings = defaults;
                // Only channels that would fall back to the defaults are updated; channels with
                // specific or provided settings keep theirs.
                foreach (IChannel c in managedChannels.ToArray())
                    if (c.ChannelProvidedSettings == null && GetChannelSpecificSettingsUnlocked(c) == null)
                        c.ApplySettings(defaults);
            }
        }

        public void SetChannelSettings(IChannelMatcher criteria, ChannelSettings settings) {
            if (criteria == null)
                throw new System.ArgumentNullException("criteria");
            if (settings == null)
                throw new System.ArgumentNullException("settings");

            KeyValuePair<IChannelMatcher, ChannelSettings> entry =
                new KeyValuePair<IChannelMatcher, ChannelSettings>(criteria, settings);

            lock (managedChannels) {
                bool replaced = false;
                // An equal matcher is replaced in place, keeping its precedence; a new matcher is
                // appended and ranks last.
                for (int i = 0; i < specificSettings.Count; i++)
                    if (specificSettings[i].Key.Equals(criteria)) {
                        specificSettings[i] = entry;
                        replaced = true;
                        break;
                    }
                if (!replaced)
                    specificSettings.Add(entry);
                // Every managed channel these criteria accept is updated at once with the
                // settings of the earliest entry that accepts it.
                IChannel[] chans = managedChannels.GetChannels(criteria);
                foreach (IChannel c in chans)
                    c.ApplySettings(GetSettingsForChannelUnlocked(c));
            }
        }

        public void ClearChannelSettings(IChannelMatcher criteria) {
            if (criteria == null)
                throw new ArgumentNullException("criteria");
            // Removing an entry does not reapply anything; affected channels keep their current
            // values until settings change again.
            lock (managedChannels) {
                for (int i = 0; i < specificSettings.Count; i++)
                    if (specificSettings[i].Key.Equals(criteria)) {
                        specificSettings.RemoveAt(i);
                        break;
                    }
            }
        }

        /// <summary>
        /// This method selects establishes the settins for a certain channel.
        /// A <see cref="ChannelManager"/> should pass all channels through this
        /// method to find the right settings if he wants to ensure that managed
        /// <see cref="IChannel"/> do use the correct settings. Channels do always
        /// get initialized with the manager/pool to which they're give as is. This
        /// is NOT true for the settings manager.
        /// </summary>
        /// <param name="channel">the channel</param>
        /// <returns>the best settings according to the rules. [channel-specific] or [channel-provided] or [default]</returns>
        public ChannelSettings GetSettingsForChannel(IChannel channel) {
            if (channel == null)
                throw new ArgumentNullException("channel");
            ChannelSettings result;
            lock (managedChannels) {
                result = GetSettingsForChannelUnlocked(channel);
            }
            return result;
        }

        private ChannelSettings GetSettingsForChannelUnlocked(IChannel channel) {
            // Precedence is checked in order: the specific entry first, then the channel-provided
            // settings, then the defaults.
            ChannelSettings channelSpec = GetChannelSpecificSettingsUnlocked(channel);
            if (channelSpec != null) return channelSpec;
            ChannelSettings channelProvided = channel.ChannelProvidedSettings;
            if (channelProvided != null) return channelProvided;
            return defaultSettings;
        }

        private ChannelSettings GetChannelSpecificSettingsUnlocked(IChannel channel) {
            for (int i = 0; i < specificSettings.Count; i++) {
                var kvp = specificSettings[i];
                // Returns the first matching entry in list order, or null if no matcher accepts
                // the channel.
                if (kvp.Key.IsMatch(channel))
                    return specificSettings[i].Value;
            }
            return null;
        }
    }
}
