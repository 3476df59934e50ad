/*
 * Keeps a lock-protected table of communication plugins keyed by port and device, with a usage
 * count for each entry. Add stores an entry with count 1, FindAndIncrement and FindAndDecrement
 * change the count of an existing entry, and Remove deletes it. The caller decides when a falling
 * count should lead to Remove.
 */
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterUtils
{
    public class PluginListKey
    {
        private int m_port;
        private int m_device;

        public PluginListKey(int port, int device)
        {
            m_port = port;
            m_device = device;
        }
        public override int GetHashCode()
        {
            // Port modulo 7 fills the low three bits and the device value is shifted above them.
            // For example, port 2 and device 5 give 2 + (5 << 3) = 42. Keys that are equal by
            // Equals always hash alike, because both methods use the same two fields.
            return m_port % 7 + ((m_device % ((1 << 29) - 1)) << 3);
        }
        public override bool Equals(object o)
        {
            return (this.m_port == ((PluginListKey)o).m_port && this.m_device == ((PluginListKey)o).m_device);
        }
    }

    public class PluginListValue
    {
        private ICommPlugin m_plugin;
        private int m_count;

        public ICommPlugin Plugin
        {
            get { return m_plugin; }
        }
        public int Count
        {
            get { return m_count; }
            set { m_count = value; }
        }

        public PluginListValue(ICommPlugin plugin)
        {
            m_plugin = plugin;
            // Starts at 1 because CPluginList.Add creates the value for its first user.
            m_count = 1;
        }
    }

    public class CPluginList
    {
        private System.Collections.Hashtable m_pluginList = new System.Collections.Hashtable();

        public void Add(ZALRIVO.CS.SBUtils.PCDPort port, int device, ICommPlugin plugin)
        {
            // Hashtable.Add throws ArgumentException if this port and device pair is already
            // stored.
            lock (m_pluginList)
                m_pluginList.Add(new PluginListKey((int)port, device), new PluginListValue(plugin));
        }

        public PluginListValue FindAndIncrement(ZALRIVO.CS.SBUtils.PCDPort port, int device)
        {
            lock (m_pluginList)
            {
                // Returns null for an unknown pair. The lookup and the count change happen under
                // one lock, so concurrent callers of these methods cannot interleave between them.
                PluginListValue p = (PluginListValue)m_pluginList[new PluginListKey((int)port, device)];
                if (p != null)
                    p.Count++;
                return p;
            }
        }

        public PluginListValue FindAndDecrement(ZALRIVO.CS.SBUtils.PCDPort port, int device)
        {
            lock (m_pluginList)
            {
                PluginListValue p = (PluginListValue)m_pluginList[new PluginListKey((int)port, device)];
                // A count that reaches zero does not remove the entry; Remove must be called for
                // that.
                if (p != null)
                    p.Count--;
                return p;
            }
        }

        public void Remove(ZALRIVO.CS.SBUtils.PCDPort port, int device)
        {
            lock (m_pluginList)
                m_pluginList.Remove(new PluginListKey((int)port, device));
        }
    }
}
