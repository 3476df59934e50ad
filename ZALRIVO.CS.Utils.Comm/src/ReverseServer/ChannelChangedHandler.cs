/*
 * Raised by ChannelManager for each state a managed channel reports.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public delegate void ChannelChangedHandler(IChannel channel, ChannelState state);
}
