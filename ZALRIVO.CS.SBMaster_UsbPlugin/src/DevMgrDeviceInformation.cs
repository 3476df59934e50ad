/*
 * Device manager record in sequential layout; the name fields marshal as pointers to
 * null-terminated UTF-16 strings, and CEPcdDeviceFinder reads deviceName and legacyName.
 */
using System;
using System.Runtime.InteropServices;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public struct DevMgrDeviceInformation
    {
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr hParentDevice;
        [MarshalAs(UnmanagedType.LPWStr)] public string legacyName;
        [MarshalAs(UnmanagedType.LPWStr)] public string deviceKey;
        [MarshalAs(UnmanagedType.LPWStr)] public string deviceName;
        [MarshalAs(UnmanagedType.LPWStr)] public string busName;
    }
} // namespace ZALRIVO.CS.SBMaster_UsbPlugin
