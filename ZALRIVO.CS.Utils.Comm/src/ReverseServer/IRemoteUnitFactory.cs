/*
 * Creates the remote unit for a channel that no known unit matches.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IRemoteUnitFactory {
        IRemoteUnit CreateRemoteUnit(IChannel channel);
    }
}
