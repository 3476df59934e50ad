using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.Core.Interfaces;
using LoggerProxy = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMasterUtils
{
    /// <summary> Class containing static methods for manufacturing and decoding PCDWebServerSComm telegrams.</summary>
    internal class PCDWebServer_Telegrams
    {
        private PCDWebServer_Telegrams() { }

        /// <summary> Combined build request, send request, wait for response, decode response
        /// for the SBus command PcdWebServerSComm. </summary>
        /// <param name="iISBMasterConnection"> The SBMaster interface for sending the request.</param>
        /// <param name="RidNumber"> The number of the VTpipe.</param>
        /// <param name="PackN"> The packet number for sending.</param>
        /// <param name="SrcData"> The data to send.</param>
        /// <param name="AidNumber"> [out] The number of the VTpipe.</param>
        /// <param name="ApackN"> [out] The packet number for receiving.</param>
        /// <returns> The received data.</returns>
        internal static byte[] PcdWebServer(ISBMasterConnection iISBMasterConnection, int RidNumber, int PackN, byte[] SrcData, out int AidNumber, out int ApackN)
        {
            RequestFlags lRF = Globals.m_RF;
            iISBMasterConnection.SBMasterClient.Logger.Log(LoggerProxy.LogMessageType.Info, "{0} pcdconn={1}", "PcdWebServerSComm", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(LoggerProxy.LogMessageType.Debug, "RidNumber={0} PackN={1}", RidNumber, PackN);

            int SrcLen = (SrcData != null) ? SrcData.Length : 0;
            byte[] retData = new byte[0];
            AidNumber = 0;
            ApackN = 0;

            IRequest iRequest = new CRequest(RequestType.ExtendedCommand, iISBMasterConnection.PcdConn, lRF, new byte[0] { });
            CRequestBuilder Builder = new CRequestBuilder(iRequest, 4 + SrcLen);
            Builder.push((byte)SBusCommands.PcdWebServerSComm);
            Builder.push((byte)(SrcLen + 1));
            Builder.push((byte)RidNumber);
            Builder.push((byte)PackN);
            Builder.push(SrcData, 0, SrcLen);

            Builder.update();
            iRequest.RxCount = -1;

            IRequest Response = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);

            byte decodedSizeAux = 0;
            byte AidNum = 0;
            byte decodedApackN = 0;
            CRequestDecoder Decoder = new CRequestDecoder(Response);
            Decoder.pop(ref decodedSizeAux);
            Decoder.pop(ref AidNum);
            decodedSizeAux = (byte)(decodedSizeAux - 1);
            if (decodedSizeAux > 0)
            {
                Decoder.pop(ref decodedApackN);
                decodedSizeAux = (byte)(decodedSizeAux - 1);
            }
            if (decodedSizeAux > 0)
            {
                retData = new byte[decodedSizeAux];
                Decoder.pop(ref retData, 0, decodedSizeAux);
            }

            AidNumber = AidNum;
            ApackN = decodedApackN;
            iISBMasterConnection.SBMasterClient.Logger.Log(LoggerProxy.LogMessageType.Debug, "AidNumber={0} ApackN={1} DataSize={2}", AidNumber, ApackN, decodedSizeAux);

            return retData;
        }

        /// <summary> Build the Request for the PcdWebServerSComm command. </summary>
        /// <param name="iISBMasterConnection"> The SBMaster interface for sending the request.</param>
        /// <param name="RidNumber"> The number of the VTpipe.</param>
        /// <param name="PackN"> The packet number for sending.</param>
        /// <param name="SrcData"> The data to send.</param>
        /// <returns> The built Request.</returns>
        internal static IRequest BuildReq_PcdWebServerSComm(ISBMasterConnection iISBMasterConnection, int RidNumber, int PackN, byte[] SrcData)
        {
            RequestFlags lRF = Globals.m_RF;
            iISBMasterConnection.SBMasterClient.Logger.Log(LoggerProxy.LogMessageType.Info, "{0} pcdconn={1}", "PcdWebServerSComm", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(LoggerProxy.LogMessageType.Debug, "RidNumber={0} PackN={1}", RidNumber, PackN);

            int SrcLen = (SrcData != null) ? SrcData.Length : 0;

            IRequest iRequest = new CRequest(RequestType.ExtendedCommand, iISBMasterConnection.PcdConn, lRF, new byte[0] { });
            CRequestBuilder Builder = new CRequestBuilder(iRequest, 4 + SrcLen);
            Builder.push((byte)SBusCommands.PcdWebServerSComm);
            Builder.push((byte)(SrcLen + 1));
            Builder.push((byte)RidNumber);
            Builder.push((byte)PackN);
            Builder.push(SrcData, 0, SrcLen);

            Builder.update();
            iRequest.RxCount = -1;

            return iRequest;
        }

        /// <summary> Decode the response of the PcdWebServerSComm command. </summary>
        /// <param name="iISBMasterConnection"> The ISBMasterConnection interface for logging purposes.</param>
        /// <param name="iRequest"> The IRequest containing the response data.</param>
        /// <param name="AidNumber"> [out] The number of the VTpipe.</param>
        /// <param name="ApackN"> [out] The packet number for receiving.</param>
        /// <returns> The response data.</returns>
        internal static byte[] DecodeRsp_PcdWebServerSComm(ISBMasterConnection iISBMasterConnection, IRequest iRequest, out int AidNumber, out int ApackN)
        {
            byte[] retData = new byte[0];
            byte decodedSizeAux = 0;
            byte decodedAidNumber = 0;
            byte decodedApackN = 0;

            CRequestDecoder Decoder = new CRequestDecoder(iRequest);
            Decoder.pop(ref decodedSizeAux);
            Decoder.pop(ref decodedAidNumber);
            decodedSizeAux = (byte)(decodedSizeAux - 1);
            if (decodedSizeAux > 0)
            {
                Decoder.pop(ref decodedApackN);
                decodedSizeAux = (byte)(decodedSizeAux - 1);
            }
            if (decodedSizeAux > 0)
            {
                retData = new byte[decodedSizeAux];
                Decoder.pop(ref retData, 0, decodedSizeAux);
            }

            AidNumber = decodedAidNumber;
            ApackN = decodedApackN;
            iISBMasterConnection.SBMasterClient.Logger.Log(LoggerProxy.LogMessageType.Debug, "AidNumber={0} ApackN={1} DataSize={2}", AidNumber, ApackN, decodedSizeAux);

            return retData;
        }
    }
}
