using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    /// <summary>
    /// The USB port of one PCD on Windows CE: the device that the CE finder reports, opened by its
    /// name as a stream driver and read and written through coredll's file calls.
    /// The USB driver's DeviceIoControl codes (read timeout, manufacturer, product and serial
    /// number strings) stand nowhere in the tree; those members throw NotSupportedException.
    /// </summary>
    public class CEUsbPort : AbstractUsbPort
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private IntPtr handle = INVALID_HANDLE_VALUE;
        private uint timeout;

        public CEUsbPort(IDeviceName dev) : base(dev)
        {
        }

        public override bool IsOpen
        {
            get { return handle != INVALID_HANDLE_VALUE && handle != IntPtr.Zero; }
        }

        public override uint Timeout
        {
            get { return timeout; }
            set
            {
                timeout = value;
                throw MissingControlCode("the read timeout");
            }
        }

        public override int Read(byte[] buf, int count)
        {
            uint read = 0;
            if (!ReadFile(handle, buf, (uint)count, ref read, IntPtr.Zero))
                throw new IOException("UsbPlugin CEUsbPort.Read failed on " + Device.Name + ", error " + Marshal.GetLastWin32Error());
            return (int)read;
        }

        public override void Write(byte[] buf, int count)
        {
            uint written = 0;
            if (!WriteFile(handle, buf, (uint)count, ref written, IntPtr.Zero) || written != count)
                throw new IOException("UsbPlugin CEUsbPort.Write failed on " + Device.Name + ", error " + Marshal.GetLastWin32Error());
        }

        public override void Dispose()
        {
            if (IsOpen) ClosePort();
        }

        protected override void OpenPort()
        {
            handle = CreateFile(Device.Name, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!IsOpen)
                throw new IOException("UsbPlugin CEUsbPort.Open failed on " + Device.Name + ", error " + Marshal.GetLastWin32Error());
        }

        protected override void ClosePort()
        {
            CloseHandle(handle);
            handle = INVALID_HANDLE_VALUE;
        }

        protected override string GetManufacturer()
        {
            throw MissingControlCode("the manufacturer string");
        }

        protected override string GetProductName()
        {
            throw MissingControlCode("the product string");
        }

        protected override string GetSerialNumber()
        {
            throw MissingControlCode("the serial number string");
        }

        private static NotSupportedException MissingControlCode(string what)
        {
            return new NotSupportedException("UsbPlugin CEUsbPort: " + what + " needs the USB driver's DeviceIoControl code, which is not known here");
        }

        [DllImport("CoreDll.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
                                                IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                                                uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("CoreDll.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
                                            ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("CoreDll.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite,
                                             ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("CoreDll.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
