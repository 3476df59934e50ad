/*
 * Decides whether a channel belongs to something (a remote unit, a validator, a settings entry).
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IChannelMatcher {
        bool IsMatch(IChannel channel);
    }
}
