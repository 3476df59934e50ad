/*
 * One reverse connection that a remote unit opened. Properties holds what the unit said at logon;
 * the channel reports Ready once they are known.
 */
using System;
using System.Collections.Specialized;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IChannel {
        int ID { get; }
        ChannelState State { get; }
        event ChannelStateChangedHandler StateChanged;
        void ApplySettings(ChannelSettings settings);
        void Close();
        bool IsAlive { get; }
        NameValueCollection Properties { get; }
        ChannelSettings ChannelProvidedSettings { get; }
        bool HasChannelProvidedSettings { get; }
        DateTime ConnectTime { get; }
        bool IsInUse { get; set; }
    }
}
