/*
 * Handles three kinds of S-Bus slave requests: reading the clock, writing the clock, and reading
 * flags, inputs or outputs as bits. Each handler first compares the request's data size with its
 * fixed SIZE and checks that its delegate has been assigned, answering with a NAK if either check
 * fails. It then decodes the request and passes the S-Bus address and source to the delegate. It
 * builds either a positive ACK carrying the result or a NAK. An exception from the delegate or
 * from building the response becomes a NAK instead of reaching the caller.
 */
using System;
using System.Collections;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
    #region CMD=4
    public class PcdRdClock_Telegram : ISBSlaveRequestHandler
    {
        static public byte CMD_ID = 4;
        static public int SIZE = 1;
        private OnReadClockHandler m_OnReadClock;

        public OnReadClockHandler OnReadClock
        {
            set { m_OnReadClock = value; }
            get { return m_OnReadClock; }
        }

        #region ISBSlaveRequestHandler Member

        /// <summary>
        /// The request carries one data byte. The reply holds eight values in the order week of
        /// year, day of week, year, month, day, hour, minute and second, each converted with
        /// WordToBcd; the clock write decodes the same order.
        /// </summary>
        public IRequest HandleSBusRequest(IRequest iRequest)
        {
            // check telegram size
            if (SIZE != iRequest.DataSize)
                return PcdUtils.CreateNakResponse(iRequest);

            // check delegate
            if (m_OnReadClock == null)
                return PcdUtils.CreateNakResponse(iRequest);

            IRequest iRequestResponse;
            try
            {
                // invoke delegate
                PcdClock pcdClock = m_OnReadClock(iRequest.SBusAddress, iRequest.Source);

                // create response
                iRequestResponse = new CRequest(iRequest, RequestType.PCDG_RESPONSE_ACK_POSITIVE, null);

                // encode data
                CRequestBuilder requestBuilder = new CRequestBuilder(iRequestResponse, 8);
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.WeekOfYear));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.DayOfWeek));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.Year));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.Month));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.Day));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.Hour));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.Minute));
                requestBuilder.push(PcdUtils.WordToBcd((short)pcdClock.Second));
                requestBuilder.update();
            }
            catch (Exception)
            {
                // in case of an exception send a NAK
                iRequestResponse = PcdUtils.CreateNakResponse(iRequest);
            }

            return iRequestResponse;
        }

        #endregion
    }
    #endregion

    #region CMD=12
    public class PcdWrClock_Telegram : ISBSlaveRequestHandler
    {
        static public byte CMD_ID = 12;
        static public int SIZE = 9;
        private OnWriteClockHandler m_OnPcdWrClock;

        public OnWriteClockHandler OnWriteClock
        {
            get { return m_OnPcdWrClock; }
            set { m_OnPcdWrClock = value; }
        }

        #region ISBSlaveRequestHandler Member

        /// <summary>
        /// The request carries 9 bytes: one leading byte that is read and discarded, then eight BCD
        /// bytes in the same field order as the clock read reply.
        /// </summary>
        public IRequest HandleSBusRequest(IRequest iRequest)
        {
            // check telegram size
            if (SIZE != iRequest.DataSize)
                return PcdUtils.CreateNakResponse(iRequest);

            // check delegate
            if (m_OnPcdWrClock == null)
                return PcdUtils.CreateNakResponse(iRequest);

            // decode data
            CRequestDecoder requestDecoder = new CRequestDecoder(iRequest);
            byte[] bcd = new byte[8];
            PcdClock pcdClock = new PcdClock();
            byte d = 0;

            requestDecoder.pop(ref d);
            requestDecoder.pop(ref bcd, 0, 8);
            short[] pcdBcd = PcdUtils.BcdToWord(bcd, 8);
            pcdClock.WeekOfYear = pcdBcd[0];
            pcdClock.DayOfWeek = pcdBcd[1];
            pcdClock.Year = pcdBcd[2];
            pcdClock.Month = pcdBcd[3];
            pcdClock.Day = pcdBcd[4];
            pcdClock.Hour = pcdBcd[5];
            pcdClock.Minute = pcdBcd[6];
            pcdClock.Second = pcdBcd[7];
            

            try
            {
                // invoke delegate
                m_OnPcdWrClock(iRequest.SBusAddress, iRequest.Source, pcdClock);

                // return response
                return PcdUtils.CreateAckResponse(iRequest);
            }
            catch (Exception)
            {
                return PcdUtils.CreateNakResponse(iRequest);
            }   
        }

        #endregion
    }
    #endregion

    #region CMD=2, CMD=3, CMD=5
    public class PcdRdIOF_Telegram : ISBSlaveRequestHandler
    {
        public static byte[] CMD_IDs = new byte[] {2, 3, 5}; // 2 - flags, 3 - inputs, 5 - outputs
        public static int SIZE = 4;

        private ReadIOFHandler m_PcdRdIOF;

        public ReadIOFHandler OnReadIOF
        {
            get { return m_PcdRdIOF; }
            set { m_PcdRdIOF = value; }
        }

        #region ISBSlaveRequestHandler Member

        /// <summary>
        /// The request carries 4 bytes: a media code, a byte index and a 16-bit start address, read
        /// in that order.
        /// </summary>
        public IRequest HandleSBusRequest(IRequest iRequest)
        {
            // check telegram size
            if (SIZE != iRequest.DataSize)
                return PcdUtils.CreateNakResponse(iRequest);

            // check delegate
            if (m_PcdRdIOF == null)
                return PcdUtils.CreateNakResponse(iRequest);

            // decode data
            CRequestDecoder requestDecoder = new CRequestDecoder(iRequest);
            byte b1 = 0, b2 = 0;
            short w = 0;
            requestDecoder.pop(ref b1);
            requestDecoder.pop(ref b2);
            // The start address is passed to the delegate as read, without any range check.
            requestDecoder.pop(ref w);

            // only reading up to index 0x7F allowed (result = 16 Byte)
            if (b2 > 127)
                return PcdUtils.CreateNakResponse(iRequest);

            IRequest iRequestResponse;
            try
            {
                // invoke delegate
                MediaType mediaType = MediaType.PCD_INPUT;

                // A media code other than 2, 3 or 5 is not rejected; it keeps the PCD_INPUT
                // default set above.
                switch (b1)
                {
                    // BYTEF - PCD_FLAG
                    case 0x02:
                        mediaType = MediaType.PCD_FLAG;
                        break;

                    // BYTEFI - PCD_INPUT
                    case 0x03: 
                        mediaType = MediaType.PCD_INPUT;
                        break;

                    // BYTEFO - PCD_OUTPUT
                    case 0x05:
                        mediaType = MediaType.PCD_OUTPUT;
                        break;
                }
                // SBus Data is in bit-array representation.
                // Byte index + 1 = size of answer array
                byte count = (byte)(b2 + 1);
                BitArray pcdBits = m_PcdRdIOF(iRequest.SBusAddress, iRequest.Source, mediaType, w, count);

                // The delegate must return exactly the requested number of bits; a null result or
                // any other length is answered with a NAK.
                if (pcdBits != null && count == pcdBits.Count)
                {
                    // create response
                    iRequestResponse = new CRequest(iRequest, RequestType.PCDG_RESPONSE_ACK_POSITIVE, null);

                    // encode data
                    byte[] data = PcdUtils.BitArrayToByteArray(pcdBits);
                    // The response builder is sized to the packed byte array, so the reply length
                    // follows the bit count the delegate returned.
                    CRequestBuilder requestBuilder = new CRequestBuilder(iRequestResponse, data.Length);
                    requestBuilder.push(data, 0, data.Length);
                }
                else
                {
                    iRequestResponse = PcdUtils.CreateNakResponse(iRequest);
                }
            }
            catch (Exception)
            {
                // in case of some exception send a NAK
                iRequestResponse = PcdUtils.CreateNakResponse(iRequest);
            }

            return iRequestResponse;

        }

        #endregion
    }
        #endregion
}
