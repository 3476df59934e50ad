/*
 * Makes a channel of an accepted socket; the caller of the reverse server hands it in.
 */
using System.Net.Sockets;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IChannelFactory {
        IChannel CreateChannel(Socket socket);
    }
}
