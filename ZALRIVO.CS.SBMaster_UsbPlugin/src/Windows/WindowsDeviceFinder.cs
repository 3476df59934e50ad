/*
 * Declares an internal class WindowsDeviceFinder that has no members.
 */
namespace ZALRIVO.CS.SBMaster_UsbPlugin.Windows
{
	class WindowsDeviceFinder
	{
	}
}
