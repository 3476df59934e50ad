/*
 * Reads and writes the PCD clock through the connection's SBMaster client using PI requests. Each
 * operation comes in two forms: a blocking one that sends the request and handles the reply in one
 * call, and a BuildReq_/DecodeRsp_ pair that separates building the request from reading a
 * response the caller sent itself. Writing and reading use the same order of eight fields: week of
 * year, day of week, year, month, day, hour, minute, second. PcdUtils converts each field between
 * word and BCD. Every request takes its flags from the shared Globals.m_RF.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterUtils
{
    internal static class PcdClock_Telegrams
    {
        #region write to pcd
        /// <summary>
        /// Sends the clock and waits for the reply. The payload is the selector byte 0x0c followed
        /// by the eight fields, so the builder is sized 9 (1 + 8). Nothing is returned: an ACK_NAK
        /// reply goes to PcdUtils.ProcessAckNak, and the method does not inspect any other reply
        /// command.
        /// </summary>
        internal static void PcdWrClock(ISBMasterConnection iISBMasterConnection, ZALRIVO.CS.SBUtils.PcdClock clock)
        {
            RequestFlags RequestFlags = ZALRIVO.CS.SBUtils.Globals.m_RF;

            // Log message: {0} pcdconn={1}
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Network_Debug, "{0} pcdconn={1}", "PcdWrClock", iISBMasterConnection.PcdConn);

            // The payload starts empty, and the builder below fills it byte by byte.
            IRequest request = new CRequest(RequestType.PI, iISBMasterConnection.PcdConn, RequestFlags, new byte[]{});
            CRequestBuilder requestbuilder = new CRequestBuilder(request, 9);

            requestbuilder.push((byte)0x0c);

            // The push order must match the read side's decode order (indexes 0 to 7), or values
            // land in the wrong clock fields.
            requestbuilder.push(PcdUtils.WordToBcd(clock.WeekOfYear));
            requestbuilder.push(PcdUtils.WordToBcd(clock.DayOfWeek));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Year));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Month));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Day));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Hour));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Minute));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Second));

            // Called only after all nine bytes are pushed, so the request is finalised with the
            // complete payload.
            requestbuilder.update();
            // A write expects no data bytes back, only an acknowledgement.
            request.RxCount = 0;
            IRequest response = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, request);

            // check response
            if (response.Command == RequestType.ACK_NAK)
            {
                PcdUtils.ProcessAckNak("PcdWrClock", response);
            }
        }
        /// <summary>
        /// Builds the same nine-byte write request as PcdWrClock but does not send it. Pass the
        /// response the caller receives to DecodeRsp_PcdWrClock.
        /// </summary>
        internal static IRequest BuildReq_PcdWrClock(ISBMasterConnection iISBMasterConnection, ZALRIVO.CS.SBUtils.PcdClock clock)
        {
            RequestFlags RequestFlags = ZALRIVO.CS.SBUtils.Globals.m_RF;

            // Log message: {0} pcdconn={1}
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Network_Debug, "{0} pcdconn={1}", "PcdWrClock", iISBMasterConnection.PcdConn);

            IRequest request = new CRequest(RequestType.PI, iISBMasterConnection.PcdConn, RequestFlags, new byte[]{});
            CRequestBuilder requestbuilder = new CRequestBuilder(request, 9);

            requestbuilder.push((byte)0x0c);

            requestbuilder.push(PcdUtils.WordToBcd(clock.WeekOfYear));
            requestbuilder.push(PcdUtils.WordToBcd(clock.DayOfWeek));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Year));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Month));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Day));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Hour));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Minute));
            requestbuilder.push(PcdUtils.WordToBcd(clock.Second));

            requestbuilder.update();
            request.RxCount = 0;
            return request;
        }
        /// <summary>
        /// Acts only when the response command is ACK_NAK; other commands pass through with no
        /// effect.
        /// </summary>
        internal static void DecodeRsp_PcdWrClock(ISBMasterConnection iISBMasterConnection, IRequest iRequest)
        {
            // check response
            if (iRequest.Command == RequestType.ACK_NAK)
            {
                PcdUtils.ProcessAckNak("PcdWrClock", iRequest);
            }
        }
        #endregion

        #region read from pcd
        /// <summary>
        /// Requests the clock with the single selector byte 0x04, then decodes an eight-byte reply
        /// into a new PcdClock.
        /// </summary>
        internal static ZALRIVO.CS.SBUtils.PcdClock PcdRdClock(ISBMasterConnection iISBMasterConnection)
        {
            RequestFlags RequestFlags = ZALRIVO.CS.SBUtils.Globals.m_RF;

            // Log message: {0} pcdconn={1}
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Network_Debug, "{0} pcdconn={1}", "PcdRdClock", iISBMasterConnection.PcdConn);

            IRequest request = new CRequest(RequestType.PI, iISBMasterConnection.PcdConn, RequestFlags, new byte[]{});
            CRequestBuilder requestbuilder = new CRequestBuilder(request, 1);

            requestbuilder.push((byte)0x04);
            requestbuilder.update();
            // Eight bytes are expected back, one per clock field.
            request.RxCount = 8;
            IRequest response = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, request);

            CRequestDecoder requestdecoder = new CRequestDecoder(response);
            byte[] internalbcdarray = new byte[8];
            ZALRIVO.CS.SBUtils.PcdClock returndata = new ZALRIVO.CS.SBUtils.PcdClock();

            // Copies the first eight response bytes. BcdToWord then turns them into eight shorts
            // in the order the write side pushes them, so for example index 2 becomes Year and
            // index 7 becomes Second.
            requestdecoder.pop(ref internalbcdarray, 0 /*offset*/, 8 /*length*/);
            short[] internalwordarray = PcdUtils.BcdToWord(internalbcdarray, 8);
            returndata.WeekOfYear = internalwordarray[0];
            returndata.DayOfWeek = internalwordarray[1];
            returndata.Year = internalwordarray[2];
            returndata.Month = internalwordarray[3];
            returndata.Day = internalwordarray[4];
            returndata.Hour = internalwordarray[5];
            returndata.Minute = internalwordarray[6];
            returndata.Second = internalwordarray[7];

            return returndata;
        }
        /// <summary>
        /// Builds the same one-byte read request as PcdRdClock but returns it unsent. Decode the
        /// reply with DecodeRsp_PcdRdClock.
        /// </summary>
        internal static IRequest BuildReq_PcdRdClock(ISBMasterConnection iISBMasterConnection)
        {
            RequestFlags RequestFlags = ZALRIVO.CS.SBUtils.Globals.m_RF;

            // Log message: {0} pcdconn={1}
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Network_Debug, "{0} pcdconn={1}", "PcdRdClock", iISBMasterConnection.PcdConn);

            IRequest request = new CRequest(RequestType.PI, iISBMasterConnection.PcdConn, RequestFlags, new byte[]{});
            CRequestBuilder requestbuilder = new CRequestBuilder(request, 1);

            requestbuilder.push((byte)0x04);
            requestbuilder.update();
            request.RxCount = 8;
            return request;
        }
        /// <summary>
        /// Decodes a read response the same way PcdRdClock does. The response needs the eight BCD
        /// bytes that RxCount asks for.
        /// </summary>
        internal static ZALRIVO.CS.SBUtils.PcdClock DecodeRsp_PcdRdClock(ISBMasterConnection iISBMasterConnection, IRequest iRequest)
        {
            CRequestDecoder requestdecoder = new CRequestDecoder(iRequest);
            byte[] internalbcdarray = new byte[8];
            ZALRIVO.CS.SBUtils.PcdClock returndata = new ZALRIVO.CS.SBUtils.PcdClock();

            requestdecoder.pop(ref internalbcdarray, 0 /*offset*/, 8 /*length*/);
            short[] internalwordarray = PcdUtils.BcdToWord(internalbcdarray, 8);
            returndata.WeekOfYear = internalwordarray[0];
            returndata.DayOfWeek = internalwordarray[1];
            returndata.Year = internalwordarray[2];
            returndata.Month = internalwordarray[3];
            returndata.Day = internalwordarray[4];
            returndata.Hour = internalwordarray[5];
            returndata.Minute = internalwordarray[6];
            returndata.Second = internalwordarray[7];

            return returndata;
        }
        #endregion
    }
}
