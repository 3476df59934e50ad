/*
 * Builds and checks S-Bus acknowledge replies and converts data formats. ProcessAckNak reads the
 * first byte of an answer and throws PcdException unless it is cACK. The Create helpers wrap an
 * ack or nak code, passed through Globals.SwapW, into a DLL_ERSP request tied to the incoming
 * request. The remaining methods pack bit arrays into bytes and convert between words and packed
 * BCD.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ZALRIVO.CS.SBUtils
{
    public class PcdUtils
    {
        public static void ProcessAckNak(String fname, IRequest answer)
        {
            CRequestDecoder rd = new CRequestDecoder(answer);
            byte retval = 0;
            // Only the first byte of the answer is examined, whatever the answer's length.
            rd.pop(ref retval);

            switch ((SbusAckNak)retval)
            {
                case SbusAckNak.cNAK:
                    throw new PcdException(fname, ErrorCode.PCD_NAK, "Nak", "");
                case SbusAckNak.cNAK_PASSWORD:
                    throw new PcdException(fname, ErrorCode.PCD_NAK, "Nak Password protection", "");
                case SbusAckNak.cNAK_REDUCED:
                    throw new PcdException(fname, ErrorCode.PCD_NAK, "Nak Reduced protocol", "");
                case SbusAckNak.cNAK_PGU_ACTIVE:
                    throw new PcdException(fname, ErrorCode.PCD_NAK, "Nak PGU active", "");
                case SbusAckNak.cACK:
                    return;
            }

            // Any code not matched above still counts as a failure, and its message shows the
            // decimal value, for example "Nak 9".
            throw new PcdException(fname, ErrorCode.PCD_NAK, "Nak " + retval.ToString(), "");
        }


        public static IRequest CreateAckResponse(IRequest iRequest)
        {
            byte[] result = BitConverter.GetBytes(Globals.SwapW((ushort)SbusAckNak.cACK));
            return new CRequest(iRequest, RequestType.DLL_ERSP, result);
        }

        public static IRequest CreateNakResponse(IRequest iRequest)
        {
            byte[] result = BitConverter.GetBytes(Globals.SwapW((ushort)SbusAckNak.cNAK));
            return new CRequest(iRequest, RequestType.DLL_ERSP, result);
        }

        public static IRequest CreateNakReducedResponse(IRequest iRequest)
        {
            byte[] result = BitConverter.GetBytes(Globals.SwapW((ushort)SbusAckNak.cNAK_REDUCED));
            return new CRequest(iRequest, RequestType.DLL_ERSP, result);
        }

        public static byte[] BitArrayToByteArray(BitArray values)
        {
            // This rounds up, so 10 bits need 2 bytes. BitArray.CopyTo puts bit 0 in the lowest
            // bit of the first byte.
            int nbytes = (values.Count + 7) / 8;
            byte[] bytes = new byte[nbytes];
            values.CopyTo(bytes, 0);
            return bytes;
        }

        public static byte WordToBcd(Int16 wData)
        {
            // Only the last two decimal digits are kept. For example, 1234 becomes 34, which
            // encodes as 0x34.
            wData %= 100;
            return (byte)((byte)(wData / 10) << 4 | (wData % 10));
        }

        public static Int16[] BcdToWord(byte[] Bcd, int Count)
        {
            int lb;
            int hb;
            byte b;
            int ptrBcd = 0;
            int ptrInt = 0;
            Int16[] result = new Int16[Count];
            // Exactly Count bytes are read from the start of Bcd, so an array shorter than Count
            // throws IndexOutOfRangeException.
            for (int i = 0; i < Count; i++)
            {
                b = Bcd[ptrBcd++];
                lb = b & 0xF;
                hb = b >> 4;
                // A nibble above 9 is not a BCD digit, so 0x4A yields 0, while 0x42 yields 42.
                if (lb > 9 || hb > 9)
                    result[ptrInt++] = 0;
                else
                    result[ptrInt++] = (byte)(hb * 10 + lb);
            }
            return result;
        }
    }


}
