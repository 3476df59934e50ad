/*
 * Registers the "Ether-SBus" plugin with port ID 1. GetIComm creates a new GARVANEXUdpComm on
 * every call and stores it in m_IComm.
 */
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;

namespace ZALRIVO.CS.SBMaster_UdpPlugin
{
	public class GARVANEXUdpPlugin : ZALRIVO.CS.SBMaster_PluginUtil.PlgPlugin
	{
		public GARVANEXUdpPlugin() : base()
		{
			m_Name = "Ether-SBus";
			m_PortID = 1;
		}
	
		protected override IComm GetIComm()
		{
			m_IComm = new GARVANEXUdpComm();
			return m_IComm;
		}
	}
}
