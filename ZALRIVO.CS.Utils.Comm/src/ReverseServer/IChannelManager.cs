/*
 * Takes the channels that a listener accepts.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IChannelManager {
        void AddChannel(IChannel channel);
    }
}
