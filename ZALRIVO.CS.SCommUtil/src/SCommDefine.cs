using System.Runtime.InteropServices;

namespace ZALRIVO.CS.SCommUtil
{
    // ReSharper disable InconsistentNaming

    #region general constants
    public enum SCommBaudRate  // type of PCD_BAUDRATE defines (enum, to avoid accidentily changed values in the ue source code)
    {
        PCD_110 = 0,
        PCD_150,
        PCD_300,
        PCD_600,
        PCD_1200,
        PCD_2400,
        PCD_4800,
        PCD_9600,
        PCD_19200,
        PCD_38400,
        PCD_76800,
        PCD_57600,
        PCD_115200,
        PCD_LASTBAUDRATE = PCD_115200,
    }

    public enum SCommChannelTypesTag  // type of CHANNEL_TYPES_TAG defines (enum, to avoid accidentily changed values in the ue source code)
    {
        CHANNEL_PGU = 1,
        CHANNEL_SBUS,
        CHANNEL_PC104,
        CHANNEL_BUES,
        CHANNEL_SBUS_MODEM,
        CHANNEL_SOCKET,
        CHANNEL_SBUS_USB,
        CHANNEL_PROFI_SBUS,
        MAX_DEFAULT_CHANNEL = CHANNEL_PROFI_SBUS,
    }
    #endregion

    #region com port defines
    public enum SCommComPort : short  // type of PCD_COM defines (enum, to avoid accidentily changed values in the ue source code)
    {
        PCD_COM = 0,   // Windows PC - standard  al Windows comports  ex, LPT, USB (Sensors only)
        PCD_TAPI,      // Windows PC - TAPI modem ex. MU20, MU25L
        PCD_RAS,       // Windows PC - RAS modem  ex. MU20, MU25L
        PCD_PC104,     // There is only one PC104 on a PCD
        PCD_BUES,      // BUES = Background Upload / Download Server
        PCD_SOCKET,    // TCP/IP Socket
        PCD_SBUS_USB,  // Sensors via USB
        PCD_PROFI_SBUS, // SBus over PROFIBUS PCD7.F180

        PCD_FIRST_PORT = PCD_COM,
        PCD_LAST_PORT = PCD_PROFI_SBUS
    }
    #endregion

    #region comstatus defines
    public enum SCommComStatus  // type of PCD_COMSTATUS defines (enum, to avoid accidentily changed values in the dll source)
    {
        PCD_OK = 0,
        iPCD_COMCmdOK = PCD_OK,
        PCD_NAK = 1,
        PCD_BCCERR = 3,     /* BCC error */
        PCD_INVALID = 4,    /* Invalid data received */
        PCD_P8CONN = 5,     /* SBUS - Port 8 is connected */
        PCD_NORESP = 6,     /* No response from a PCD */
        PCD_NORESP2 = 7,     /* Only one comport has no response - used for COM port detection */
        PCD_NODCD = 8,      /* No DCD signal - pgu cable connected ? */
        PCD_INUSE = 9,      /* Serial port in use */
        PCD_BADPARM = 10,    /* Invalid parameter */
        PCD_VERIFERR = 11,   /* Verify error after loading flash */
        PCD_OUTOFMEM = 12,   /* Not enough memory */
        PCD_WRONGCPU = 13,   /* Loading program for a wrong CPU */
        PCD_NOCPU = 14,     /* CPU not found */
        PCD_TOFLASH = 15,   /* Loaded program won't fit into RAM */
        PCD_DIFF = 16,      /* Differences in text section */
        PCD_CANTOPEN = 17,   /* Cannot open file */
        PCD_WRERROR = 18,   /* Write error */
        PCD_RDERROR = 19,   /* Read error */
        PCD_BADFILE = 20,   /* Too long, etc. */
        PCD_CSERROR = 21,   /* Checksum error */
        PCD_BADHDR = 22,    /* Bad file */
        PCD_CODESIZE = 23,   /* Too large or no code */
        PCD_TEXTSIZE = 24,   /* Too large or no contents */
        PCD_EXTSIZE = 25,   /* Too large */
        PCD_NOTINIT = 26,   /* Context not initialized */
        PCD_EPROM = 27,     /* EPROM programming error */
        PCD_CANCEL = 28,    /* User pressed cancel */
        PCD_NOTDEF = 29,    /* Not defined e.g failwhich token */
        PCD_RUNNING = 30,   /* Operation not allowed - the PCD is running */
        PCD_NOTPROG = 31,   /* No message available */
        PCD_SPECIAL = 32,   /* Special operating signal */
        PCD_NOCHGEXT = 34,   /* Unable to change extension */
        PCD_NOTOPEN = 35,   /* The port wasn't opened with the driver */
        PCD_TXERROR = 36,   /* Transmit error - may be ESC on PC_USE32 def */
        PCD_COMBUSY = 37,   /* Common communication buffer hur hindret af serial comm */
        PCD_LOCKED = 40,   /* The function is locked */
        PCD_BUG = 44,   /* In ir878f driver */
        PCD_NOTSUP = 45,   /* Not supported */
        PCD_ALRDYDEF = 46,   /* Already defined e.g failtitude */
        PCD_EXTHDR = 47,   /* Extension header */
        PCD_BADPWRD = 48,   /* Bad password */
        PCD_EXTHDRCS = 49,   /* Extension header checksum error */
        PCD_WRONGSTN = 50,   /* Wrong station number in boot block */
        PCD_WRONGFW = 51,   /* Connect and reconfig old IR878 */
        PCD_NOPARITY = 52,   /* No parity on port - Sbus can't be valid */
        PCD_NORTSCTS = 54,   /* PCD port 0 or 1 only with RTS/CTS */
        PCD_WRONGPCDTYPE = 55,   /* Wrong LIB line in device resource */
        PCD_SQLERR = 56,   /* SQL error */
        PCD_INTDATA = 63,   /* Internal data error */
        PCD_EXCEPTION = 64,   /* Automatic exception reporting from PCD (IR878T) */
        PCD_ASKPWRD = 65,   /* Password dialog exit no password */
        PCD_NOTIMEOUT = 67,   /* NDE error */
        PCD_NODRIVER = 68,   /* NDE error */
        PCD_BUES_E = 69,   /* In det ydre program ESC */
        PCD_BUES_A = 70,   /* Signal fra caller via PcdBuesAbort() */
        PCD_FDL_SAP = 71,   /* FDL token not for this SAP */
        PCD_BLKXSUM = 72,   /* (Block) check sum error */
        PCD_BLKABORT = 73,   /* Serial comm aborted (lost dtr even) */
        PCD_BLKSEQ = 74,   /* Serial comm aborted (wrong seq number) */
        PCD_OVRFLOW = 75,   /* Receive buffer overflow */
        PCD_SYNTAX = 76,   /* Unknown syntax item encountered (caused by device resource) */

        DRV_RETRY = 100,  /* Retry transmission, this has a driver specific meaning */
        DRV_IOPENDING,    /* An I/O is pending for this connection, Retry later */
        DRV_CALLBACK,     /* Driver is operating on the command in Callback mode */
        DRV_NOIMP,        /* This function is not implemented in this driver */
        DRV_PASSWORD,     /* Driver only, used when InitParams was supposed to be called the first time */
        DRV_DISCONNECT,   /* Driver only, Disconnected from the channel, used with connection driver so that it shuts down */
        DRV_ENQUERY,      /* Driver only, PCD enquiry was sent but the code length of the received enquiry was wrong */
        DRV_SEQNUM,       /* Driver only, Wrong sequence number in the response */
        DRV_SCOMMDLL_NOTAVAILABLE,     /* Generic SComm dll failure since the dll is not found in the registry */
        DIAL                           /* SCommClient cannot be set up: no logger, platform or native client */
    }
    #endregion

    #region media max size defines
    public enum SCommMediaMaxSize : int // type of PCD_MAXSIZE defines (enum, to avoid accidentily changed values in the dll source)
    {
        PCD_MAXCPU = 6,
        PCD_MAXREG = 4095,
        PCD_MAXREGEX = 16383,
        PCD_MAXIO = 8191,
        PCD_MAXFLAG = 8191,
        PCD_MAXTMR = 1599,
        PCD_MAXCTR = 1599,
        PCD_MAXTC = 1599,
        PCD_MAXM = 1,
        PCD_MAXK = 16383,
        PCD_MAXFB = 999,
        PCD_MAXPB = 299,
        PCD_MAXSTR = 5999,
        PCD_MAXSB = 95,
        PCD_MAXPARM = 255,
        PCD_MAXCOB = 15,
        PCD_MAXXOB = 31,
        PCD_MAXSEMA = 99,
        PCD_MAXTEST = 777,
        PCD_MAXADDS = 999999,
        PCD_MAXDB1 = 3999,
        PCD_MAXDB = 8191,
        PCD_MAXDBLEN1 = 383,  // Maximum number of words in a DB text block
        PCD_MAXDBLEN = 16384,
        PCD_MAXTEXT1 = 3999,
        PCD_MAXTEXT = 8191,
        PCD_MAXTEXTLEN = 3072, // 128 x 24 3072,  128 x 20 for versions below 1.1. PCD_MAX20STRLEN (0x0080) // Maximum number of chars in a text block (same than PCD)
        PCD_MAXDEPTH = 8      // Maximum level of subroutine call depth PCD2.M15x stack 8 deep
    }
    #endregion

    #region status defines
    public enum SCommPCDStatus  // type of PCD_STATUS defines (enum, to avoid accidentily changed values in the ue source code)
    {
        PCD_OFFLINE = 0,
        PCD_DISCONN,
        PCD_RUN,
        PCD_STOP,    // test halt or break
        PCD_HALT,    // Ex: Out of memory
        PCD_CRUN,    // Controlled run
        PCD_BADSTAT, // Incorrect status from PCD
        PCD_CSTOP,   // Controlled Stop
        PCD_TRACE,   // PCD is in trace mode
        PCD_FWBOOT,  // PCD is in firmware boot mode
    }
    #endregion

    #region PcdRdClock defines
    // Clock structure - BCD format for day and time
    // SCommPcdClock Structure
    /// <summary>
    /// structure for PCD TIME representation
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SCommPcdClock
    {
        public ushort    WeekOfYear;  // 1..53 (unused currently)
        public ushort    DayOfWeek;  // source for writing a clock has to be set properly only for the read clock result 0=>Sunday,   1=>Monday,  2=>Tuesday,  3=>Wednesday,  4=>Thursday,  5=>Friday,  6=>Saturday;
        public ushort    Year;        // 1980..2079 only last 2 digit will be written into the PCD2.M15x clock
        public ushort    Month;        // 1..12
        public ushort    Day;        // 1..31
        public ushort    Hour;        // 0..23
        public ushort    Minute;        // 0..59
        public ushort    Second;        // 0..59
    }
    #endregion

    #region PcdConnect Flags
    /// <summary>
    /// Flags that control our behaviour in PcdConnectChannel
    /// </summary>
    [System.Flags]  // Bit mask for .Flags
    public enum SCommPcdConnectFlags
    {
        PCD_CHAN_NOFAILDLG = 0x0001,
        PCD_CHAN_NOHANGUPONFAIL = 0x0002,
        PCD_CHAN_NOPASSWORD = 0x0004,
        PCD_CHAN_PUMPMSG = 0x0008,
        PCD_CHAN_FORCEPGU9600 = 0x0010,
        PCD_CHAN_USECALLBACK = 0x00010000
    }
    #endregion

    #region define SCommPcdOpenData
    /// <summary>
    /// Structure used by the SCommOpen and SCommConnect functions
    /// </summary>
    // SCommPcdOpenData Structure
    [StructLayout(LayoutKind.Sequential)]
    public struct SCommPcdOpenData 
    {
        public SCommComPort Port;        // The port we want to use (ex: 0 - COM1)

        public short        Device;       // The PCD that should be contacted (ex: SBus Station)

        public bool bPguMode;             // PGU On / Off

        public SCommSBusModes SbusMode;    // SBus Mode (Data, Break, Parity)

        public SCommProtocol Protocol;     // SBus or P800

        /// <summary>
        /// Baud rate for normal sbus communication 
        /// </summary>
        public SCommBaudRate BaudRate;

        ///<summary>
        /// delays for specific sbus protocol restrictions
        /// </summary>
        public uint TsDelay; // start-of-transmission       delay in milliseconds (default =  8ms)
        public uint TnDelay; // next-transmission           delay in milliseconds (default = 12ms)
        public uint Timeout; // reply-wait timeout in msecs (default = 250ms)

        public uint BreakLen;             // Break length in char periods
        public uint UartFifoLen;          // Length of the UART fifo size ev16, 4m, 1 (default = 1)

        public bool bDontClose;           // Don't close diaglog on modem error, allows retry
        public bool bPortOpen;            // Port already opened           = 0x00010000,

        public bool bConnected;           // Channel already opened        = 0x00020000,

        ///<summary>
        /// This is a type from the channels.ini file
        /// </summary>
        public SCommChannelTypesTag dwType;

        ///<summary> 
        /// a copy of what was given from the Channel in the channels.ini file
        /// </summary>
        public string Channel;

        ///<summary>
        /// what section in the ini file to look for a channel
        /// device name
        /// </summary>
        public string Section;

        ///<summary> (byte passed as enum - 0,1,4)
        /// What modes should be attempted during a PcdConnect()
        /// </summary>
        public SCommSBusModesToTry ModeToTry;

        ///<summary> 
        /// Used in S-BUS broadcast communication
        /// E.g. PCD_2000 means disable preload for PCD_2000 devices 
        /// </summary>
        public uint Cpu;                  // 4, 9, 99 etc (was bPelican)

        // Special flags 
        public bool bAutoStn;             // Automatic station number

        ///<summary>
        /// Number of retries allowed before returning error to application, aka communication problem
        /// </summary>
        public uint Retry;                 // Transmit retries

        // Specialized serial
        public string DeviceName;          // Name on the device from where the driver was opened

        // Specialized modem
        public bool bUseModem;            // TAPI or RAS modem

        public bool bAutoAnswer;          // Number of rings to wait before answering

        public string PhoneNumber;         // String phone number to dial

        public uint CountryCode;           // Extended TAPI information

        public uint AreaCode;              //

        public string Location;            // 

        public bool bUseDialing;          // Flag to call oper / local info dialog

        public uint DialRetry;             // Nr of Dial retries allowed

        public bool bBues;
        ///<summary>
        /// Handle to the parent window
        /// </summary>
        public System.IntPtr hPWDlgParentWnd;   // Password dialog parent window

        public SCommReqStation ReqestedStation;

        public short        SrcSap;            // Our own sap number  99 = ask

        public short        DstSap;            // Destination  sap    99 = ask
        public short        BDstSap;           // Broadcast SAP

    }

    public enum SCommProtocol  // type of PCD_PROTOCOL defines (enum, to avoid accidentily changed values in the dll source)
    {
        PCD_P800 = 0,
        PCD_SBUS,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SCommReqStation  // type of EReqStation (=anonymous enum, to avoid accidentily changed values in the dll source)
    {
        public ushort SbusStation;
        public ushort FdlStation;
        public ushort TcpPort;
        public uint IpAddress;    // IP address TcpIpR3.NumIPAddrDword  4681a8c0;
    }

    /// <summary>
    /// Supported Sbus communication modes POS_CTRL codes (POS_CTRL_BAV_NORM const) may combine 2 of them
    /// </summary>
    public enum SCommSBusModes // type of type enum ESBusModes (=anonymous enum, to avoid accidentily changed values in the dll source)
    {
        PCD_PARITY = 0,  // Use Even Parity
        PCD_BREAK,       // Use Break
        PCD_DATA,        // Easy Serial
    }

    /// <summary>
    /// SCommSBusModesToTry Flags
    /// These will be or'ed together and the protocol will try to communicate with the requested PCD, 
    /// besure to disable modes other than what is supported by the PCD
    /// </summary>
    [System.Flags]  // Bit mask for .Flags
    public enum SCommSBusModesToTry  // type of PCD_MODE_TO_TRY defines (enum, to avoid accidentily changed values in the dll source)
    {
        PCD_MODEDATA = 0x0001,
        PCD_MODEBREAK = 0x0002,
        PCD_MODEPARITY = 0x0004,
    }

    #endregion
}
// ReSharper restore InconsistentNaming
