/*
 * An opened device of the USB driver, identified by its Windows file handle.
 */
using System;

namespace ZALRIVO.CS.Utils.Comm.UsbDriver
{
    public class Device
    {
        private readonly IntPtr handle;

        public Device(IntPtr handle)
        {
            this.handle = handle;
        }

        public IntPtr GetHandle()
        {
            return handle;
        }
    }
}
