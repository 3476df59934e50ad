/*
 * Orders web content providers by ascending WebContentPriority, using one instance that Instance
 * creates lazily on its first read.
 */
using System.Collections.Generic;

namespace ZALRIVO.CS.Core.Interfaces.WebServer
{
    public class ProviderComparer : IComparer<IWebContentProvider>
    {
        private static ProviderComparer instance = null;

        private ProviderComparer()
        {
        }

        public static ProviderComparer Instance
        {
            get { 
                if (instance == null) {
                    instance = new ProviderComparer();
                }
                return instance;
            }
        }

        #region IComparer<IWebContentProvider> Members

        public int Compare(IWebContentProvider x, IWebContentProvider y)
        {
            // Priorities 10 and 2 give 8, so the priority-2 provider sorts first; equal values
            // compare as zero.
            int diff = (x.WebContentPriority - y.WebContentPriority);
            return diff;
        }

        #endregion
    }
}
