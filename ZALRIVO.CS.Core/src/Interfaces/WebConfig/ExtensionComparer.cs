/*
 * Orders configuration extensions by ascending Priority alone, using a single instance that
 * Instance creates on its first read.
 */
using System.Collections.Generic;

namespace ZALRIVO.CS.Core.Interfaces.WebConfig
{
    public class ExtensionComparer : IComparer<WebConfigExtension>
    {
        private static ExtensionComparer instance = null;

        private ExtensionComparer()
        {
        }

        public static ExtensionComparer Instance
        {
            get {
                if (instance == null) {
                    instance = new ExtensionComparer();
                }
                return instance;
            }
        }

        #region IComparer<WebConfigExtension> Members

        public int Compare(WebConfigExtension x, WebConfigExtension y)
        {
            // Equal priorities return zero with no tie-break, so this comparer does not decide the
            // order of such extensions after sorting.
            int diff = (x.Priority - y.Priority);
            return diff;
        }

        #endregion
    }
}
