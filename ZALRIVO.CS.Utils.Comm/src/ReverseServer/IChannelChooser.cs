/*
 * Picks one channel of those offered, or null for none.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IChannelChooser {
        IChannel Choose(IChannel[] from);
    }
}
