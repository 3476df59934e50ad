/*
 * Registers the plugin as "USB-SBus" on port ID 4 and creates a new GARVANEXUsbComm on each
 * GetIComm call.
 */
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
	public class GARVANEXUsbPlugin : PlgPlugin
	{
		public GARVANEXUsbPlugin()
		{
			m_Name = "USB-SBus";
			m_PortID = 4;
		}
		protected override IComm GetIComm()
		{
			return new GARVANEXUsbComm();
		}
	}
}
