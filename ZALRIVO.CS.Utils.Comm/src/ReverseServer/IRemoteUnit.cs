/*
 * A remote unit with its channels, which it lends out one at a time.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface IRemoteUnit {
        IChannelMatcher Matcher { get; }
        void AddChannel(IChannel channel);
        int TotalChannelCount { get; }
        int ReadyChannelCount { get; }
        IChannel GetChannelExclusively();
        void ReturnChannel(IChannel channel);
    }
}
