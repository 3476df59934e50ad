/*
 * Channel chooser that picks the first element of the array it is given, shared through a lazily
 * created Instance. RemoteUnit passes it to its ready pool to take channels for exclusive use.
 */
using System;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer
{
    public class FirstInListChannelChooser : IChannelChooser
    {
        private static IChannelChooser instance;

        public static IChannelChooser Instance
        {
            get
            {
                return instance ?? (instance = new FirstInListChannelChooser());
            }
        }

        #region IChannelChooser Members

        /// <summary>
        /// A null array throws, and an empty array returns null, which callers treat as no channel
        /// available.
        /// </summary>
        public IChannel Choose(IChannel[] from)
        {
            if (from == null)
            {
                throw new ArgumentNullException("from");
            }

            if (from.Length == 0)
            {
                return null;
            }

            return from[0];
        }

        #endregion
    }
}
