using System;
using System.Runtime.InteropServices;
using ZALRIVO.CS.SCommUtil; // Import utility

namespace ZALRIVO.CS.SCommNative
{
    /// <summary>
    /// The INTPcdOpenData structure defines the open data for new PCD communication functions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct INTPcdOpenData
    {
        // PCD Connection
        /// <summary>
        /// Communication port.
        /// </summary>
        public SCommComPort Port;
        /// <summary>
        /// Device address.
        /// </summary>
        public short Device;
        /// <summary>
        /// Use PGU mode.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bPguMode;

        // Communication
        /// <summary>
        /// SBUS communication modes.
        /// </summary>
        public SCommSBusModes SbusMode;
        /// <summary>
        /// Protocol for OnKL driver.
        /// </summary>
        public SCommProtocol Protocol;
        /// <summary>
        /// Baudrate.
        /// </summary>
        public SCommBaudRate BaudRate;
        /// <summary>
        /// Serial interface: Inter-character-delay in [ms].
        /// </summary>
        public uint TsDelay;
        /// <summary>
        /// Serial interface: Time before break in [ms].
        /// </summary>
        public uint TnDelay;
        /// <summary>
        /// Receive timeout in intervals of [10 ms] - minimum 2 intervals (20 ms).
        /// </summary>
        public uint Timeout;
        /// <summary>
        /// Serial interface: Break length in [ms].
        /// </summary>
        public uint BreakLen;
        /// <summary>
        /// Length of the serial FIFO on the UART.
        /// </summary>
        public uint UartFifoLen;
        /// <summary>
        /// Keep the communication port opened after the call SCommPcdClose ().
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bDontClose;
        /// <summary>
        /// Indicates that Port is open.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bPortOpen;
        /// <summary>
        /// Indicates that the PCD stations is currently open.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bConnected;

        // Ethernet
        /// <summary>
        /// Type of channel.
        /// </summary>
        public SCommChannelTypesTag dwType;
        /// <summary>
        /// Channel name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Channel;
        /// <summary>
        /// Section.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Section;
        /// <summary>
        /// Modes to try.
        /// </summary>
        public SCommSBusModesToTry ModeToTry;
        /// <summary>
        /// LT-Adress 0, 1, 2, 3.
        /// </summary>
        public uint Cpu;
        /// <summary>
        /// Automatic station number.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bAutoStn;

        // other
        /// <summary>
        /// Retry without sending of ENQ / NAK.
        /// </summary>
        public uint Retry;
        /// <summary>
        /// Device name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DeviceName;
        /// <summary>
        /// Use of a modem.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bUseModem;
        /// <summary>
        /// Automatically accept incoming calls.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bAutoAnswer;
        /// <summary>
        /// Phone number (target phone number).
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string PhoneNumber;
        /// <summary>
        /// Country code.
        /// </summary>
        public uint CountryCode;
        /// <summary>
        /// Area code.
        /// </summary>
        public uint AreaCode;
        /// <summary>
        /// Name of a TAPI location.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Location;
        /// <summary>
        /// Uses TAPI to dial.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bUseDialing;
        /// <summary>
        /// TAPI dial retry.
        /// </summary>
        private uint DialRetry;
        /// <summary>
        /// For internal usage (Backup-UNI).
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bBues;
        /// <summary>
        /// Windows handle of the parent-window for the password dialog.
        /// </summary>
        public IntPtr hPWDlgParentWnd;
        /// <summary>
        /// Way of choosing station.
        /// </summary>
        public SCommReqStation ReqestedStation;
        /// <summary>
        /// Source Service Access Point.
        /// </summary>
        public Int16 SrcSap;
        /// <summary>
        /// Destination Service Access Point.
        /// </summary>
        public Int16 DstSap;
        /// <summary>
        /// Destination Service Access Point of the Backup-PCD.
        /// </summary>
        public Int16 BDstSap;
        /// <summary>
        /// Reserve.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 70, ArraySubType = UnmanagedType.U1)]
        public byte[] vals;

        /// <summary>
        /// Creates a INTPcdOpenData structure from the SCommPcdOpenData structure.
        /// </summary>
        /// <param name="iPcdOpenData">Source open data.</param>
        public INTPcdOpenData(SCommPcdOpenData iPcdOpenData)
        {
            Port = iPcdOpenData.Port;
            Device = iPcdOpenData.Device;
            bPguMode = iPcdOpenData.bPguMode;
            SbusMode = iPcdOpenData.SbusMode;
            Protocol = iPcdOpenData.Protocol;
            BaudRate = iPcdOpenData.BaudRate;
            TsDelay = iPcdOpenData.TsDelay;
            TnDelay = iPcdOpenData.TnDelay;
            Timeout = iPcdOpenData.Timeout;
            BreakLen = iPcdOpenData.BreakLen;
            UartFifoLen = iPcdOpenData.UartFifoLen;
            bDontClose = iPcdOpenData.bDontClose;
            bPortOpen = iPcdOpenData.bPortOpen;
            bConnected = iPcdOpenData.bConnected;
            dwType = iPcdOpenData.dwType;
            Channel = iPcdOpenData.Channel;
            Section = iPcdOpenData.Section;
            ModeToTry = iPcdOpenData.ModeToTry;
            Cpu = iPcdOpenData.Cpu;
            bAutoStn = iPcdOpenData.bAutoStn;
            Retry = iPcdOpenData.Retry;
            DeviceName = iPcdOpenData.DeviceName;
            bUseModem = iPcdOpenData.bUseModem;
            bAutoAnswer = iPcdOpenData.bAutoAnswer;
            PhoneNumber = iPcdOpenData.PhoneNumber;
            CountryCode = iPcdOpenData.CountryCode;
            AreaCode = iPcdOpenData.AreaCode;
            Location = iPcdOpenData.Location;
            bUseDialing = iPcdOpenData.bUseDialing;
            DialRetry = iPcdOpenData.DialRetry;
            bBues = iPcdOpenData.bBues;
            hPWDlgParentWnd = iPcdOpenData.hPWDlgParentWnd;
            ReqestedStation = iPcdOpenData.ReqestedStation;
            SrcSap = iPcdOpenData.SrcSap;
            DstSap = iPcdOpenData.DstSap;
            BDstSap = iPcdOpenData.BDstSap;
            vals = new byte[70];

        }

        /// <summary>
        /// Indicates that this struct can be converted to SCommPcdOpenData structure.
        /// </summary>
        /// <param name="iPcdOpenData">Open data to convert.</param>
        /// <returns>converted SCommPcdOpenData stuct.</returns>
        public static implicit operator SCommPcdOpenData(INTPcdOpenData iPcdOpenData)
        {
            SCommPcdOpenData ret;
            ret.Port = iPcdOpenData.Port;
            ret.Device = iPcdOpenData.Device;
            ret.bPguMode = iPcdOpenData.bPguMode;
            ret.SbusMode = iPcdOpenData.SbusMode;
            ret.Protocol = iPcdOpenData.Protocol;
            ret.BaudRate = iPcdOpenData.BaudRate;
            ret.TsDelay = iPcdOpenData.TsDelay;
            ret.TnDelay = iPcdOpenData.TnDelay;
            ret.Timeout = iPcdOpenData.Timeout;
            ret.BreakLen = iPcdOpenData.BreakLen;
            ret.UartFifoLen = iPcdOpenData.UartFifoLen;
            ret.bDontClose = iPcdOpenData.bDontClose;
            ret.bPortOpen = iPcdOpenData.bPortOpen;
            ret.bConnected = iPcdOpenData.bConnected;
            ret.dwType = iPcdOpenData.dwType;
            ret.Channel = iPcdOpenData.Channel;
            ret.Section = iPcdOpenData.Section;
            ret.ModeToTry = iPcdOpenData.ModeToTry;
            ret.Cpu = iPcdOpenData.Cpu;
            ret.bAutoStn = iPcdOpenData.bAutoStn;
            ret.Retry = iPcdOpenData.Retry;
            ret.DeviceName = iPcdOpenData.DeviceName;
            ret.bUseModem = iPcdOpenData.bUseModem;
            ret.bAutoAnswer = iPcdOpenData.bAutoAnswer;
            ret.PhoneNumber = iPcdOpenData.PhoneNumber;
            ret.CountryCode = iPcdOpenData.CountryCode;
            ret.AreaCode = iPcdOpenData.AreaCode;
            ret.Location = iPcdOpenData.Location;
            ret.bUseDialing = iPcdOpenData.bUseDialing;
            ret.DialRetry = iPcdOpenData.DialRetry;
            ret.bBues = iPcdOpenData.bBues;
            ret.hPWDlgParentWnd = iPcdOpenData.hPWDlgParentWnd;
            ret.ReqestedStation = iPcdOpenData.ReqestedStation;
            ret.SrcSap = iPcdOpenData.SrcSap;
            ret.DstSap = iPcdOpenData.DstSap;
            ret.BDstSap = iPcdOpenData.BDstSap;
            return ret;
        }

    }
}
