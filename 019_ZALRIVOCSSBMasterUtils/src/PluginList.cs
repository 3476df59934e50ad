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
            m_count = 1;
        }
    }
}
