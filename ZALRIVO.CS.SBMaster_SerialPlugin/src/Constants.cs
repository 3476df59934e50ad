using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMaster_SerialPlugin
{
    /// <summary> Values of the serial S-Bus data mode frames that SerialComm and SerialDispatcher use. </summary>
    public static class Constants
    {
        // frame start and DLE: SerialComm sends B5 and counts C5 as the escape byte; C5 00 stands for B5, C5 01 for C5
        public const byte PCD_PROT_FRAMESTART = 0xB5;
        public const byte PCD_PROT_DLE = 0xC5;
        public const byte PCD_PROT_DLE_FRAMESTART = 0x00;
        public const byte PCD_PROT_DLE_DLE = 0x01;

        // the AT byte of an answer: data, ACK/NAK, the secure data mode header SerialComm sends (B5 10 ...);
        // NONE (the AT of a request) and RESET are not valid in an answer
        public const byte PCD_PROT_ACTION_NONE = 0x00;
        public const byte PCD_PROT_ACTION_NORMAL = 0x01;
        public const byte PCD_PROT_ACTION_ACKNOW = 0x02;
        public const byte PCD_PROT_ACTION_SDM = 0x10;
        public const byte PCD_PROT_ACTION_RESET = 0xFF;

        // data mode selector in the request flags' driver nibble (next to FD_BADSEQU..FD_NAKRESP)
        public const RequestFlags PCD_REQ_DATAMODE_MASK = RequestFlags.FD_MASK;
        public const RequestFlags PCD_REQ_DATAMODE_DATA = (RequestFlags)(5ul << 28);
        public const RequestFlags PCD_REQ_DATAMODE_PROGRAM = (RequestFlags)(6ul << 28);

        // CommStatus of a confirmed answer
        public const int PCD_CFM_OK = 0;
    }
}
