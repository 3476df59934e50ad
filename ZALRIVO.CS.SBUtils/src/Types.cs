using System;
using System.Linq;

namespace ZALRIVO.CS.SBUtils
{
    public interface ISerializeable
    {
        int GetSize();
        byte[] Serialize();
        void Deserialize(byte[] data);
    }

    public enum MediaType
    {
        Register,
        Timer,
        Counter,
        Input,
        Output,
        Flag,
        DataBlock,
        Text,
        // aliases: the names 010 uses, after the S-Bus command bytes they answer
        X1 = Register,      // commands 6 / 14
        T3 = Counter,       // commands 0 / 10
        X2 = Timer,         // commands 7 / 15
        E8 = Flag,          // command 11
        A8 = Output,        // command 13
        PCD_INPUT = Input,
        PCD_FLAG = Flag,
        PCD_OUTPUT = Output
    }


    public enum MediaMaxSize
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
        PCD_MAXDBLEN1 = 383,
        PCD_MAXDBLEN = 16384,
        PCD_MAXTEXT1 = 3999,
        PCD_MAXTEXT = 8191,
        PCD_MAXTEXTLEN = 3072,
        PCD_MAXDEPTH = 8
    }

    // Block types
    public enum BlockType : byte
    {
        COB = 0,
        XOB = 1,
        PB = 2,
        FB = 3,
        ST = 4,
        TR = 5,
        Text = 6,
        DB = 7,
        SB = 8
    }

    //ErrorCodes
    public enum ErrorCode
    {
        PCD_OK = 0,
        PCD_NAK = 1,
        PCD_COMMERR = 2,
        PCD_NORESPONSE = 3,
        PCD_NOTOPEN = 4,
        PCD_ALREADYOPEN = 5,
        PCD_NOPORT = 6,
        PCD_NOPLUGIN = 7,
        PCD_BADPARM = 8,
        PCD_NOPCDCONN = 9,
        PCD_NODRIVER = 10,
        DRV_ACK = 11,
        DRV_PLGINERR = 12,
        DRV_UNKNOWNSCMD = 13,
        DRV_INVALIDRESPONSE = 14,
        DRV_REQUEST_TYPE_NOTSUPPORTED = 15,
        SYSTEM = 16,                    /* an unexpected (system) exception */
        PCD_ADRESS_ALREADY_IN_USE = 17, /* the S-Bus address is already listened to */

        // aliases: the names the other parts use
        PCD_E_NOERROR = PCD_OK,
        PCD_E_SBUS_NAK = PCD_NAK,
        E_SERIAL_RECEIVE = PCD_NAK,
        DRV_SNRC = PCD_NAK,
        PCD_E_SBUS_MESSAGE = PCD_COMMERR,
        E_COMM_INVALIDSBUSFRAME = PCD_COMMERR,
        PCD_INVALID = PCD_COMMERR,
        DRV_CRCERROR = PCD_COMMERR,
        COMMFAIL = PCD_COMMERR,
        CommunicationFailed = PCD_COMMERR,
        PCD_E_IO = PCD_COMMERR,
        SBMASTER_UTIL_ERR_SEND_DATA = PCD_COMMERR,
        DRV_ACK_TIMEOUT = PCD_NORESPONSE,
        DRV_NO_DATA = PCD_NORESPONSE,
        NotOpen = PCD_NOTOPEN,
        SessionClosed = PCD_NOTOPEN,
        PORT_NOT_OPEN = PCD_NOTOPEN,
        PCD_PORT_ALREADY_CLOSED = PCD_NOTOPEN,
        InvalidState = PCD_NOTOPEN,
        SERVER_SHUTDOWN = PCD_NOTOPEN,
        AlreadyOpen = PCD_ALREADYOPEN,
        SessionOpened = PCD_ALREADYOPEN,
        NULL_ARG = PCD_BADPARM,
        Param = PCD_BADPARM,
        InvalidArgument = PCD_BADPARM,
        INVALID_ARGUMENT = PCD_BADPARM,
        ArgumentError = PCD_BADPARM,
        INCOMPATIBLE_DATA_TYPE = PCD_BADPARM,
        CommunicationNotOpen = PCD_NODRIVER,
        NoCommunication = PCD_NODRIVER,
        cErrDriverCommunicationFailure = PCD_NODRIVER,
        PCD_E_SBUS_UNDEFINED = DRV_ACK,
        COMMINGFAIL = DRV_PLGINERR,
        GeneralOSError = DRV_PLGINERR,
        PCD_OPEN = DRV_PLGINERR,
        COMMAND_NOT_ACCEPTED = DRV_UNKNOWNSCMD,
        INVALID_COMMAND = DRV_REQUEST_TYPE_NOTSUPPORTED,
        SYSERR = SYSTEM,
        ErrorUnknown = SYSTEM,
    }

    // PCD status codes
    public enum CpuStatus : byte
    {
        Run = (byte)'R',
        RunConditional = (byte)'C',
        Halt = (byte)'H',
        Stop = (byte)'S',
        Disconnected = (byte)'D',
        Exception = (byte)'X'
    }

    // Other status codes for functions
    public enum PCDStatus : byte
    {
        PCD_OFFLINE = 0,
        PCD_DISCONN = 1,
        PCD_RUN = 2,
        PCD_STOP = 3,
        PCD_HALT = 4,
        PCD_CRUN = 5,
        PCD_BADSTAT = 6,
        PCD_CSTOP = 7,
        PCD_TRACE = 8,
        PCD_FWBOOT = 9,
        // aliases: the names 019 decodes the status character into
        Run = PCD_RUN,          // 'R'
        Stop = PCD_STOP,        // 'S'
        Halt = PCD_HALT,        // 'H'
        Break = PCD_CRUN,       // 'C'
        Load = PCD_DISCONN,     // 'D'
        Boot = PCD_FWBOOT,      // 'B'
        Invalid = PCD_BADSTAT,
        PCDComError = PCD_OFFLINE,
    }

    public enum PCDPort : byte
    {
        PCD_ETHER_SBUS = 1,
        PCD_PROFI_SBUS = 2,
        PCD_SERIAL_SBUS = 3,
        PCD_USB_SBUS = 4,
        PCD_MODEM_SBUS = 5,
        PCD_XX7_3964 = 6,
        // aliases (010)
        PCD_PORT_IP = PCD_ETHER_SBUS,
        PCD_PORT_FDL = PCD_PROFI_SBUS,
        PCD_PORT_SER = PCD_SERIAL_SBUS,
    }

    public enum RequestFlags : ulong
    {
        F_NONE      = (0ul <<  0),        /* none or default   */
        F_RDSTATION = (1ul <<  0),        /* read station      */
        F_NORETRY   = (1ul <<  1),        /* no retry allowed  */
        FD_MASK     = (15ul << 28),       /* mask for driver flags     */
        FD_BADSEQU  = (1ul << 28),        /* request sequence number not equal reply */
        FD_BADAT    = (2ul << 28),        /* reply to a wrong request (AT numbering) */
        FD_NORESP   = (3ul << 28),        /* no response on bus        */
        FD_NAKRESP  = (4ul << 28),        /* NAK on last reply         */
        None        = F_NONE              /* alias (020) */
}

    public enum RequestType : ushort
    {
        /* Commands from DLL to driver */
        DRV_OPEN     = 0,  /* open driver  */
        DRV_CLOSE    = 1,  /* close driver */
        DRV_MSG      = 2,  /* data from PCD to be send via S-Bus */
        DRV_UNLOAD   = 3,  /* forced driver reload */
        DRV_RSP      = 4,  /* special response */
        DRV_ERSP     = 5,  /* error response   */
        DRV_BUSY     = 6,  /* busy state       */
        DRV_SCMD     = 7,  /* special command  */
        /* Response from driver to DLL */
        DLL_MSG      = 8,  /* data from PCD response          */
        DLL_RSP      = 9,  /* special response from driver    */
        DLL_ERSP     = 10, /* error response from driver      */

        /* Aliases: the names the drivers, clients and plug-ins send and switch on. */
        /* master: client -> driver */
        ComOpen                      = DRV_OPEN,
        PCD_COM_OPEN                 = DRV_OPEN,
        ComClose                     = DRV_CLOSE,
        PCD_COM_CLOSE                = DRV_CLOSE,
        PCD_COM_MSG                  = DRV_MSG,
        ePCD                         = DRV_MSG,
        PCD_CYCLIC                   = DRV_MSG,
        PI                           = DRV_MSG,
        PCD_IOlevel                  = DRV_MSG,
        ExtendedCommand              = DRV_MSG,
        PCDMaster                    = DRV_SCMD,
        SPECIAL_CMD                  = DRV_SCMD,
        /* master: driver / plug-in -> client */
        Ack                          = DLL_MSG,  /* the PCD's data answer */
        PCD_RESPONSE                 = DLL_RSP,
        PCD_COM_ERROR                = DLL_ERSP, /* error data, or the one ACK/NAK byte */
        Err                          = DLL_ERSP,
        Exception                    = DLL_ERSP,
        PCD_RETURN                   = DLL_ERSP,
        ACK_NAK                      = DLL_ERSP,
        eNAK                         = DLL_ERSP,
        PCD_ANSWER                   = DLL_ERSP,
        Wait                         = DRV_BUSY,
        PCD_RETURN_DATA              = DRV_BUSY,
        /* slave: client -> driver */
        COM_OPEN                     = DRV_OPEN,
        StartListening               = DRV_OPEN,
        COM_CLOSE                    = DRV_CLOSE,
        SCMD                         = DRV_SCMD,
        COM_SENDMSG                  = DRV_RSP,  /* the answer with data */
        Response                     = DRV_RSP,
        PCDG_RESPONSE_ACK_POSITIVE   = DRV_RSP,
        ASYNCRESP_SENDMSG_DRV_TO_DLL = DLL_ERSP, /* the ACK/NAK answer (PcdUtils) */
        Status                       = DLL_ERSP,
        /* slave: driver -> client */
        Send                         = DLL_MSG,  /* an S-Bus request from the plug-in */
        message                      = DLL_MSG,
        SBus                         = DLL_MSG,
        RESPONSE                     = DLL_RSP,
        ERROR                        = DLL_ERSP,
        exception                    = DLL_ERSP,
        acknowledge                  = DRV_BUSY
    }

    public enum SbusAckNak : ushort {
        cACK				= 0,
        cNAK				= 1,		
        cNAK_PASSWORD		= 2,
        cNAK_REDUCED		= 3,
        cNAK_PGU_ACTIVE		= 4      
    };


    public enum SbusSizes : ushort 
    {
        PCD_VERSIONSIZE = 9,
    }

    // Special commands for DRV_SCMD
    public enum SpecialCommands : ushort
    {
        SCMD_PLUGINS      = 0,
        SCMD_PLUGIN_PORTS = 1,
        // aliases (004, 021)
        GET_VENDOR_LIST   = SCMD_PLUGINS,
        GET_VENDOR_PORTS  = SCMD_PLUGIN_PORTS,
        LOAD_PLUGIN       = SCMD_PLUGINS,
        LOAD_PLUGIN_PORTS = SCMD_PLUGIN_PORTS
    }

    public enum SbusNumbers : byte
    {
        /* S-Bus read occurences */
        cRC = 0,
        cRD = 1,
        cRF = 2,
        cRI = 3,
        cRK = 4,
        cRO = 5,
        cRR = 6,
        cRT = 7,

        /* S-Bus write occurences */
        cWC = 10,
        cWF = 11,
        cWK = 12,
        cWO = 13,
        cWR = 14,
        cWT = 15,

        /* S-Bus read status */
        cRS = 20,
        cRS0 = 20,
        cRS1 = 21,
        cRS2 = 22,
        cRS3 = 23,
        cRS4 = 24,
        cRS5 = 25,
        cRS6 = 26,
        cRS7 = 27,        
        cBRS = 29,

        /* S-Bus read/write memory */
        cRM = 30,
        cRP = 31,
        cRV = 32,
        cRX = 33,
        cTA = 34,
        cWM = 35,
        cWP = 36,
        cWX = 37,

        /* S-Bus get properties */
        cGP = 40,

        /* S-Bus special read / write occurences */
        garvaNex = 50,
        cSP = 60,


        cCC = 69,

        /* S-Bus read / write special function blocks */
        cRA = 70,
        cRB = 71,
        cRH = 72,
        cRN = 73,
        cRU = 74,
        cFH = 75,
        cWA = 80,
        cWB = 81,
        cWN = 82,
        cWU = 83,
        cCA = 90,
        cCF = 91,
        cCO = 92,
        cCR = 93,
        cCT = 94,
        cSW = 100,

        /* S-Bus special commands */
        cCB = 110,
        cCH = 111,
        cDP = 112,
        cGC = 113,
        cIP = 114,
        cLC = 115,
        cAC = 116,
        cMX = 117,
        cSI = 118,
        cSS = 119,

        cHU = 145,
        /* S-Bus special entry commands for extended memory space and media */
        /* Memory type for special functions */
        cRZ = 150,
        cWZ = 151,
        cMZ = 152,
        cCZ = 153,
        /* Send command to memory type specified by previous entry commands*/
        cCX = 154,
        /* Subinterface number specified in entry command for data exchange PCD <-> Xnet module */
        cR1 = 155,
        cR2 = 156,
        cR3 = 157,
        cR4 = 158,
        cR5 = 159,
        
        /* Ethernet extended read / write commands*/
        cREE = 161,
        cWEE = 163,
        
        /* Firmware update commands */
        cFE = 165,
        cWQ = 166,
        
        /* Extended Media Read and Write Commands */
        cWSB = 167,
        cRSB = 168,
        cZZ  = 170,
        cAB  = 171,
        cCMB = 172,
        
        /* Looped data */
        cFLA = 173,
        
        /* Firmware upload commands */
        cWFW = 174,
        cWEB = 175,
        
        /* PGU commands */
        cRBB = 192,
        cWBB = 193
    }

}
