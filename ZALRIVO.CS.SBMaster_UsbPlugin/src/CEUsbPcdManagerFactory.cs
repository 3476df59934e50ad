/*
 * Assembles a UsbPcdManager from the Windows CE parts: CEUsbPortFactory for ports,
 * CEPcdDeviceFinder for lookup and CEPcdDeviceNotification for attach events, all new on each
 * call.
 */
using ZALRIVO.CS.SBMaster_UsbPlugin;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public class CEUsbPcdManagerFactory : IUsbPcdManagerFactory
    {
        #region IUsbPcdManagerFactory Members

        public UsbPcdManager CreateUsbPcdManager()
        {
            IUsbPortFactory portFactory = new CEUsbPortFactory();

            IPcdDeviceFinder deviceFinder = new CEPcdDeviceFinder();

            IPcdDeviceNotification deviceNotifier = new CEPcdDeviceNotification();

            return new UsbPcdManager(portFactory, deviceFinder, deviceNotifier);
        }

        #endregion
    }
}
