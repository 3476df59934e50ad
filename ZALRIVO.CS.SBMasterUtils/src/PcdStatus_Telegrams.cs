/*
 * Builds and interprets the telegrams that read a PCD's run status for one CPU and its version
 * string. Each is offered three ways: a blocking call that builds the request, sends it through
 * the connection's SBMasterClient and decodes the reply, plus separate BuildReq_ and DecodeRsp_
 * halves so a caller can send the request itself in between. Both are PCD_IOlevel requests with
 * one command byte and a fixed expected reply length, with flags taken from the shared
 * Globals.m_RF. A decode half must get the reply to its matching build, since it reads exactly the
 * byte count that build declared.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;


namespace ZALRIVO.CS.SBMasterUtils
{
    //----------------------------------  PcdRdStatus  ---------------------------------------

    /// <summary>
    /// PcdRdStatus Telegram
    /// </summary>
    internal class PcdStatus_Telegrams
    {
        /// <summary>
        /// Private, so the class cannot be instantiated; every member is a static helper.
        /// </summary>
        private PcdStatus_Telegrams()
        {
        }

        /// <summary>
        /// PCD read status
        /// </summary>
        internal static PCDStatus PcdRdStatus(ISBMasterConnection iISBMasterConnection, int cpu)
        {
            // Flags are read from shared global state on each call, so a change there affects
            // every later request.
            RequestFlags requestFlags = Globals.m_RF;
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Debug, "{0} pcdconn={1}", "PcdRdStatus", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.DebugLow, "cpu = {0}", cpu);

            // Checked before any request is built or sent, so an out-of-range cpu throws
            // PcdException to the caller instead of being turned into a status value like the
            // failures below.
            if (cpu < 0 || cpu > 7)
            {
                throw new PcdException("PcdRdStatus", ErrorCode.Param, "Invalid cpu number [0-7]", "");
            }

            IRequest iRequest = new CRequest(RequestType.PCD_IOlevel, iISBMasterConnection.PcdConn, requestFlags, new byte[0]);
            CRequestBuilder requestBuilder = new CRequestBuilder(iRequest, 1);
            // The command byte is the cpu number offset by 20, so cpu 0 sends 20 and cpu 7 sends
            // 27.
            requestBuilder.push((byte)(cpu + 20));
            requestBuilder.update();
            // One reply byte is expected, matching the single character popped by the decoder
            // below.
            iRequest.RxCount = 1;
            // Stays Invalid if the reply character matches none of the cases in the switch.
            PCDStatus pcdts = PCDStatus.Invalid;
            try
            {
                IRequest rsp = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);
                CRequestDecoder byteDecoder = new CRequestDecoder(rsp);
                string sRET = "";
                // The single reply byte is read as a one-character string, so a reply of R yields
                // PCDStatus.Run.
                byteDecoder.pop(ref sRET, 1);
                switch (sRET)
                {
                    case "S":
                        pcdts = PCDStatus.Stop;
                        break;
                    case "H":
                        pcdts = PCDStatus.Halt;
                        break;
                    case "R":
                        pcdts = PCDStatus.Run;
                        break;
                    case "C":
                        pcdts = PCDStatus.Break;
                        break;
                    case "D":
                        pcdts = PCDStatus.Load;
                        break;
                    case "B":
                        pcdts = PCDStatus.Boot;
                        break;
                    default:
                        break;
                }
            }
            catch (PcdException)
            {
                // A PcdException from sending or decoding is reported as a communication error
                // rather than rethrown, and any other exception yields Invalid. Only exceptions
                // from the steps before the try, such as the cpu check, reach the caller.
                pcdts = PCDStatus.PCDComError;
            }
            catch (System.Exception)
            {
                pcdts = PCDStatus.Invalid;
            }
            return pcdts;
        }

        /// <summary>
        /// Same request as PcdRdStatus, including the cpu check and the cpu + 20 command byte, but
        /// returned unsent so the caller can transmit it and pass the reply to
        /// DecodeRsp_PcdRdStatus.
        /// </summary>
        internal static IRequest BuildReq_PcdRdStatus(ISBMasterConnection iISBMasterConnection, int cpu)
        {
            RequestFlags requestFlags = Globals.m_RF;
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Debug, "{0} pcdconn={1}", "PcdRdStatus", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.DebugLow, "cpu = {0}", cpu);

            if (cpu < 0 || cpu > 7)
            {
                throw new PcdException("PcdRdStatus", ErrorCode.Param, "Invalid cpu number [0-7]", "");
            }

            IRequest iRequest = new CRequest(RequestType.PCD_IOlevel, iISBMasterConnection.PcdConn, requestFlags, new byte[0]);
            CRequestBuilder requestBuilder = new CRequestBuilder(iRequest, 1);
            requestBuilder.push((byte)(cpu + 20));
            requestBuilder.update();
            iRequest.RxCount = 1;
            return iRequest;
        }
        /// <summary>
        /// Decodes a reply to BuildReq_PcdRdStatus with the same character mapping and error
        /// handling as PcdRdStatus; the connection argument is not used.
        /// </summary>
        internal static PCDStatus DecodeRsp_PcdRdStatus(ISBMasterConnection iISBMasterConnection, IRequest iRequest)
        {
            PCDStatus pcdts = PCDStatus.Invalid;
            try
            {
                CRequestDecoder byteDecoder = new CRequestDecoder(iRequest);
                string sRET = "";
                byteDecoder.pop(ref sRET, 1);
                switch (sRET)
                {
                    case "S":
                        pcdts = PCDStatus.Stop;
                        break;
                    case "H":
                        pcdts = PCDStatus.Halt;
                        break;
                    case "R":
                        pcdts = PCDStatus.Run;
                        break;
                    case "C":
                        pcdts = PCDStatus.Break;
                        break;
                    case "D":
                        pcdts = PCDStatus.Load;
                        break;
                    case "B":
                        pcdts = PCDStatus.Boot;
                        break;
                    default:
                        break;
                }
            }
            catch (PcdException)
            {
                pcdts = PCDStatus.PCDComError;
            }
            catch (System.Exception)
            {
                pcdts = PCDStatus.Invalid;
            }
            return pcdts;
        }








        //----------------------------------  PcdRdVersion  ---------------------------------------

        /// <summary>
        /// PcdRdVersion request
        /// </summary>
        internal static string PcdRdVersion(ISBMasterConnection iISBMasterConnection)
        {
            RequestFlags requestFlags = Globals.m_RF;
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Debug, "{0} pcdconn={1}", "PcdRdVersion", iISBMasterConnection.PcdConn);

            IRequest iRequest = new CRequest(RequestType.PCD_IOlevel, iISBMasterConnection.PcdConn, requestFlags, new byte[0]);
            CRequestBuilder requestBuilder = new CRequestBuilder(iRequest, 1);
            // Fixed command byte 32, with no cpu offset, unlike the status request.
            requestBuilder.push((byte)32);
            requestBuilder.update();
            // Nine reply bytes are expected, and all nine are popped below as one string.
            iRequest.RxCount = 9;
            
            // No try/catch here: any exception from sending or decoding propagates to the caller,
            // unlike PcdRdStatus.
            IRequest rsp = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);
            CRequestDecoder byteDecoder = new CRequestDecoder(rsp);
            string sRET = "";
            byteDecoder.pop(ref sRET, 9);
            return sRET;
        }

        /// <summary>
        /// Unsent version request for callers that send it themselves and decode the reply with
        /// DecodeRsp_PcdRdVersion.
        /// </summary>
        internal static IRequest BuildReq_PcdRdVersion(ISBMasterConnection iISBMasterConnection)
        {
            RequestFlags requestFlags = Globals.m_RF;
            iISBMasterConnection.SBMasterClient.Logger.Log(LogMessageType.Debug, "{0} pcdconn={1}", "PcdRdVersion", iISBMasterConnection.PcdConn);

            IRequest iRequest = new CRequest(RequestType.PCD_IOlevel, iISBMasterConnection.PcdConn, requestFlags, new byte[0]);
            CRequestBuilder requestBuilder = new CRequestBuilder(iRequest, 1);
            requestBuilder.push((byte)32);
            requestBuilder.update();
            iRequest.RxCount = 9;
            
            return iRequest;
        }
        /// <summary>
        /// Reads the nine-character version string from a reply to BuildReq_PcdRdVersion;
        /// exceptions propagate, and the connection argument is unused.
        /// </summary>
        internal static string DecodeRsp_PcdRdVersion(ISBMasterConnection iISBMasterConnection, IRequest iRequest)
        {
            CRequestDecoder byteDecoder = new CRequestDecoder(iRequest);
            string sRET = "";
            byteDecoder.pop(ref sRET, 9);
            return sRET;
        }
    }




}
