/*
 * What the S-Bus comm plug-ins of the master (005, 016, 017, 018) and of the slave (020) share:
 * the S-Bus CRC-16 and the dispatch phases their receivers step through.
 */
namespace ZALRIVO.CS.SB_PluginUtils
{
    public static class PlgGlobals
    {
        // Dispatch phases, the values of PlgDispatcher.EDispatchPhases (016).
        public const int COMMAND = 1;   // attribute (AT) byte
        public const int ACK = 2;       // first ACK/NAK byte
        public const int ACK2 = 3;      // second ACK/NAK byte
        public const int CRC = 4;       // length byte of an answer of variable length (RxCount -1)
        public const int DATA = 5;      // data bytes
        public const int CRC2 = 6;      // CRC high byte
        public const int ABORT = 8;     // frame ended: any further byte is an error

        // CRC-16 (polynomial 0x1021, MSB first, no final xor) of one more byte. Sent high byte first,
        // the CRC over a frame and its CRC is 0.
        public static ushort SCCrc16(ushort crc, byte b)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            return crc;
        }

        public static ushort SCCrcCalc(ushort crc, byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                crc = SCCrc16(crc, buffer[i]);
            return crc;
        }
    }
}
