/*
 * Contract for listing currently present devices as IDeviceName values.
 */
namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public interface IPcdDeviceFinder
    {
        IDeviceName[] FindPcdDevices();
    }
}
