/*
 * Implemented by SocketListener; nothing calls it through this interface.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface ISocketListener {
    }
}
