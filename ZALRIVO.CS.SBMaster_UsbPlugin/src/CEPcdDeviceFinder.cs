/*
 * Lists the present devices of one fixed device class through CEDeviceFinder.FindByGUID. It wraps
 * each result's device and legacy names in a CEDeviceName in the finder's order.
 */
namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public class CEPcdDeviceFinder : IPcdDeviceFinder
    {
        public IDeviceName[] FindPcdDevices()
        {
            GUID g = new GUID( 0x4EFFAAAA, 0x8700, 0x4DE1, 0x82, 0x30, 0xDA, 0x65, 0x71, 0x83, 0xA9, 0xED );
           
            DevMgrDeviceInformation[] devices = CEDeviceFinder.FindByGUID(g);

            IDeviceName[] retDevices = new IDeviceName[devices.Length];

            int idx = 0;
            foreach (DevMgrDeviceInformation dev in devices)
            {
                retDevices[idx++] = new CEDeviceName( dev.deviceName, dev.legacyName );
            }

            return retDevices;

        }

    }  
}
