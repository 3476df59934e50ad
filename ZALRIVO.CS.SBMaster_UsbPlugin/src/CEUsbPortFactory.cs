/*
 * Creates one new CEUsbPort for the given device name on each call.
 */
using ZALRIVO.CS.SBMaster_UsbPlugin;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public class CEUsbPortFactory : IUsbPortFactory
    {
        #region IUsbPortFactory Members

        public AbstractUsbPort CreatePort(IDeviceName dev)
        {
            return new CEUsbPort(dev);
        }

        #endregion
    }
}
