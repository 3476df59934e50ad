/*
 * Holds the timing values of a channel and raises Changed when they actually change. Each setter
 * compares the new value with the stored one and fires only on a difference. ApplySettings copies
 * all five values at once and fires at most one event.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public class ChannelSettings {
        public delegate void SettingsChangedHandler(ChannelSettings channelSettings);

        /// <summary>
        /// Defaults: 30000 for initialization, keep-alive on with 60000 for both time and interval,
        /// and 10000 for communication.
        /// </summary>
        private int initializationTimeout = 30000;
        private bool keepAliveEnabled = true;
        private uint keepAliveTime = 60000; // one minute
        private uint keepAliveInterval = 60000; // one minute
        private int communicationTimeout = 10000;

        public ChannelSettings() {
            /* nothing */
        }

        public event SettingsChangedHandler Changed;

        public int InitializationTimeout {
            get { return initializationTimeout; }
            set {
                // Assigning the current value again raises no event, so listeners never react to
                // no-op writes.
                if (initializationTimeout == value)
                    return;
                initializationTimeout = value;
                FireChangedEvent();
            }
        }

        public bool KeepAliveEnabled {
            get { return keepAliveEnabled; }
            set {
                if (keepAliveEnabled == value)
                    return;
                keepAliveEnabled = value;
                FireChangedEvent();
            }
        }

        public uint KeepAliveTime {
            get { return keepAliveTime; }
            set {
                if (keepAliveTime == value)
                    return;
                keepAliveTime = value;
                FireChangedEvent();
            }
        }

        public uint KeepAliveInterval {
            get { return keepAliveInterval; }
            set {
                if (keepAliveInterval == value)
                    return;
                keepAliveInterval = value;
                FireChangedEvent();
            }
        }

        public int CommunicationTimeout {
            get { return communicationTimeout; }
            set {
                if (communicationTimeout == value)
                    return;
                communicationTimeout = value;
                FireChangedEvent();
            }
        }

        /// <summary>
        /// Apply settings provided by another <see cref="ChannelSettings"/>
        /// instance.
        /// </summary>
        /// <param name="settings">the settings object</param>
        /// <exception cref="System.ArgumentNullException">If settings is null</exception>
        public void ApplySettings(ChannelSettings settings) {
            if (settings == null)
                throw new System.ArgumentNullException("settings");
            // find out whether we really need to update something
            bool update = false;
            // Example: if only KeepAliveTime differs (60000 here, 30000 in settings), update
            // becomes true, all five fields are copied, and Changed fires once rather than once
            // per field.
            if (initializationTimeout != settings.InitializationTimeout ||
                communicationTimeout != settings.CommunicationTimeout ||
                keepAliveEnabled != settings.KeepAliveEnabled ||
                keepAliveTime != settings.KeepAliveTime ||
                keepAliveInterval != settings.KeepAliveInterval
            )
                update = true;
            // apply
            initializationTimeout = settings.InitializationTimeout;
            keepAliveEnabled = settings.KeepAliveEnabled;
            keepAliveInterval = settings.KeepAliveInterval;
            keepAliveTime = settings.KeepAliveTime;
            communicationTimeout = settings.CommunicationTimeout;
            if (update)
                FireChangedEvent();
        }

        private void FireChangedEvent() {
            // Handlers run synchronously on the thread that changed the setting.
            if (Changed != null)
                Changed(this);
        }

        public override string ToString() {
            // Used in log messages such as the one in ChannelManager.SetDefaultSettings.
            return string.Format("[CS > initTO: {0}, commTO: {1}, k.A.Enbled: {2}, k.A.Time: {3}, k.A.Interval: {4}]",
                                 initializationTimeout, communicationTimeout, keepAliveEnabled, keepAliveTime, keepAliveInterval);
        }
    }
}
