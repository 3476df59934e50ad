/*
 * Listens for the connections of remote units on a port.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface ISocketListener {
        int Port { get; set; }
        void Start();
        void Stop();
    }
}
