/*
 * Raised by a channel on each change of its state, with the new state.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public delegate void ChannelStateChangedHandler(IChannel sender, ChannelState state);
}
