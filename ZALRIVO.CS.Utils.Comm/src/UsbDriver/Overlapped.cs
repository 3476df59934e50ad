using System;
using System.Runtime.InteropServices;

namespace ZALRIVO.CS.Utils.Comm.UsbDriver
{
    /// <summary>
    /// Used for asynchronous operations.
    /// Most of the methods in this class are native Microsoft-style calls.
    /// See http://msdn.microsoft.com/en-us/library/aa363373(v=vs.85).aspx
    /// </summary>
    public struct Overlapped
    {
        // http://msdn.microsoft.com/en-us/library/aa363473(v=vs.85).aspx
        private UInt32 Internal;
        private UInt32 InternalHigh;
        private UInt32 offset;
        private UInt32 OffsetHigh;
        private IntPtr hEvent;

        #region Wrapped functions
        // http://msdn.microsoft.com/en-us/library/ms682396(VS.85).aspx
        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent(
            IntPtr secAttribs,
            bool bManualReset,
            bool bInitialState,
            IntPtr lpName);

        // http://msdn.microsoft.com/en-us/library/ms687025(VS.85).aspx
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(
             IntPtr hHandle,
             uint dwMilliseconds);

        // http://msdn.microsoft.com/en-us/library/ms724211(v=vs.85).aspx
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(
            IntPtr hHandle);

        // http://msdn.microsoft.com/en-us/library/ms683209(v=vs.85).aspx
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(
            IntPtr hDevHandle,
            ref Overlapped lpOverlapped,
            ref UInt32 lpNumberOfBytesTransferred,
            bool wait);
        #endregion

        /// <summary>
        /// Creates a handle that can be used to wait for overlapped operations.
        /// </summary>
        /// <exception cref="UsbDriverException"></exception>
        public void CreateWaitHandle()
        {
            hEvent = CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero);
            if (hEvent == IntPtr.Zero)
            {
                throw new UsbDriverException("Error while creating event for overlapped operation.");
            }
        }

        /// <summary>
        /// Wait for an event to signal with a specified timeout.
        /// </summary>
        /// <param name="timeout">Length of time in ms to wait before timing out.</param>
        /// <returns>False if the wait returns 0, otherwise true.</returns>
        public bool WaitForEvent(uint timeout)
        {
            if (hEvent == IntPtr.Zero)
            {
                throw new InvalidOperationException("CreateWaitHandle must be called before calling WaitForEvent.");
            }
            uint result = WaitForSingleObject(hEvent, timeout);
            if (result == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the bytes that were read from an overlapped object.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns>The number if bytes read.</returns>
        /// <exception cref="UsbDriverException"></exception>
        public uint GetBytesRead(Device dev)
        {
            UInt32 bytesRead = 0;
            IntPtr handle = dev.GetHandle();
            bool ret = GetOverlappedResult(handle, ref this, ref bytesRead, false);
            // if the operation failed, throw an exception
            if (ret == false)
            {
                throw new UsbDriverException("Error while calling GetOverLappedResult. LastError: " + Marshal.GetLastWin32Error());
            }
            // if the operation did not fail, we want to return the len set by AsyncRead/Write.
            return bytesRead;
        }

        /// <summary>
        /// Disposes the object. Should be called when an operation is completed.
        /// </summary>
        public void Dispose()
        {
            if (hEvent != IntPtr.Zero)
            {
                CloseHandle(hEvent);
            }
        }
    }
}
