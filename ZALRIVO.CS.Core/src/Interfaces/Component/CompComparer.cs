/*
 * Orders components by ascending Priority, then by Id, using one shared instance that Instance
 * creates on first read; components with equal priority and id compare as zero.
 */
using System.Collections.Generic;

namespace ZALRIVO.CS.Core.Interfaces.Component
{
    public class CompComparer : IComparer<IComponent>
    {
        private static CompComparer instance = null;

        private CompComparer()
        {
        }

        public static CompComparer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CompComparer();
                }
                return instance;
            }
        }

        public int Compare(IComponent x, IComponent y)
        {
            // Priorities 3 and 5 give -2, so the priority-3 component sorts first.
            int diff = (x.Priority - y.Priority);
            if (diff != 0)
            {
                return diff;
            }
            return x.Id.CompareTo(y.Id);
        }
    }
}
