/*
 * Sets up a plugin named "Serial-SBus" with port ID 3, and creates a new SerialComm, kept in
 * m_IComm, on each GetIComm call.
 */
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
using ZALRIVO.CS.SBMaster_SerialPlugin;

namespace ZALRIVO.CS.SBMaster_SerialPlugin
{
    public class SerialPlugin : PlgPlugin
    {
        public SerialPlugin()
        {
            m_Name = "Serial-SBus";
            m_PortID = 3;
        }

        protected override IComm GetIComm()
        {
            m_IComm = new SerialComm();
            return m_IComm;
        }
    }
}
