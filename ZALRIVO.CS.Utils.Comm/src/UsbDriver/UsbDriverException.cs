/*
 * Thrown when a call into the USB driver or Windows fails.
 */
using System;

namespace ZALRIVO.CS.Utils.Comm.UsbDriver
{
    public class UsbDriverException : Exception
    {
        public UsbDriverException(string message)
            : base(message)
        {
        }
    }
}
