/*
 * Creates RemoteUnit objects that all share one default ChannelSettings instance and the factory's
 * log handler. Because each unit subscribes to that instance's Changed event, editing the shared
 * defaults reaches the channels of every unit without specific settings. A unit can be created
 * from a matcher, or from a channel, in which case CreateMatcherForChannel builds the matcher and
 * a null matcher gives a null unit instead of an exception.
 */
using System;
using System.Collections.Specialized;
using ZALRIVO.CS.Utils.Logging;
namespace ZALRIVO.CS.Utils.Comm.ReverseServer
{
    public class RemoteUnitFactory : ALoggable, IRemoteUnitFactory, ILoggable
    {
        private readonly ChannelSettings defaultSettings;

        public RemoteUnitFactory(ChannelSettings defaultSettings)
        {
            if (defaultSettings == null)
            {
                throw new ArgumentNullException("defaultSettings");
            }

            this.defaultSettings = defaultSettings;
        }

        public IRemoteUnit CreateRemoteUnit(IChannel channel)
        {
            if(channel == null)
            {
                throw new ArgumentNullException("channel");
            }

            IChannelMatcher matcher = CreateMatcherForChannel(channel);
            if(matcher == null)
            {
                return null;
            }

            IRemoteUnit result = CreateRemoteUnit(matcher);
            return result;
        }

        public IRemoteUnit CreateRemoteUnit(IChannelMatcher matcher)
        {
            if(matcher == null)
            {
                throw new ArgumentNullException("matcher");
            }

            RemoteUnit result = new RemoteUnit(matcher, defaultSettings);

            result.SetLogHandler(GetLogHandler());

            return result;
        }

        protected virtual IChannelMatcher CreateMatcherForChannel(IChannel channel)
        {
            // The channel is not inspected here: the base version matches on an empty property
            // collection, and derived classes can override it to build a matcher from the channel.
            return new ChannelPropertyMatcher(new NameValueCollection());
        }
    }
}
