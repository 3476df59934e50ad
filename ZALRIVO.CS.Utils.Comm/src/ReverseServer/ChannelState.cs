/*
 * The life of a channel: Initial until its logon is read, then Ready; Closed and Error are final.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public enum ChannelState {
        Initial,
        Ready,
        Closed,
        Error,
    }
}
