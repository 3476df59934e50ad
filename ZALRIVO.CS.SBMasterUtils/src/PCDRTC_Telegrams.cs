/*
 * Reads and writes 32-bit PCD media chosen by R, T or C, in the same two styles as the bit
 * telegrams. One style sends each chunk immediately; the other uses BuildReq_/DecodeRsp_ pairs
 * that create unsent requests and later unpack their replies. The media letter chooses a command
 * code and a highest address, and empty or overflowing ranges throw before any request is made.
 * Writes split the values into chunks of at most 31 integers and reads into chunks of at most 32.
 * Each chunk's address advances by the number of values it covers. Reply payloads are read back as
 * four-byte Int32 values, in request order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.SBUtils;
using System.Runtime.InteropServices; 
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMasterUtils
{
  internal class PCDRTC_Telegrams
  {
    #region constructor

    private PCDRTC_Telegrams()
    {
    }
    
    #endregion

    #region telegram PcdWrRTC

    /// <summary>
    /// Writes RTC values.
    ///
    /// One request to PCD is issued if the requested size has to be split into more requests because
    /// of protocol size constraints. The method will take care of handling it and requesting the memory
    /// blocks by parts right in a row.
    /// 
    /// </summary>
    internal static void PcdWrRTC(ISBMasterConnection iISBMasterConnection, char type, int address, Int32[] values)
    {
      // The same flags object is attached to every chunk request.
      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdWrRTC", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, values.Length);

      // R allows addresses up to 16383, and T and C up to 1599; any other letter throws.
      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'R' :
          command = 14; //0x0E;
          highbound = 16383;
          break;
        case 'T' :
          command = 15; //0x0F;
          highbound = 1599;
          break;
        case 'C' :
          command = 10; //0x0A;
          highbound = 1599;
          break;
        default :
          throw new PcdException("PcdWrRTC", ErrorCode.NULL_ARG, "invalid media type [RTC]", "");
      }
      int count = values.Length;
      if (count == 0)
        throw new PcdException("PcdWrRTC", ErrorCode.NULL_ARG, "count is zero", "");
      // Checks the last address written: T at address 1590 with 12 values ends at 1601 > 1599 and
      // throws.
      if (address + count - 1 > highbound)
        throw new PcdException("PcdWrRTC", ErrorCode.NULL_ARG, "address overflow", "");

      int start_index = 0;

      while (count > 0)
      {
        // Example: 70 values go out as 31, 31 and 8, that is 124, 124 and 32 data bytes. With 31
        // values the data size stays at 124, so it and the length byte of 125 fit in a byte.
        int size = Math.Min(31, count);
        byte send_data_size = (byte)(size * Marshal.SizeOf(typeof(Int32)));

        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        // Capacity is the command, length byte and two address bytes (4) plus the data bytes; no
        // separate count byte is pushed.
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, send_data_size + 4);
        iRequestBuilder.push(command);
        // The length byte is the data byte count plus one.
        iRequestBuilder.push((byte)(send_data_size + 1));
        iRequestBuilder.push((short)address);
        // Pushes size integers from values starting at start_index, which counts elements, not
        // bytes.
        iRequestBuilder.push(values, start_index, size);
        iRequestBuilder.update();
        iRequest.RxCount = 0; // since PcdDataOut returns nothing
        // Each chunk is sent before the next is built; a NAK reply is passed to
        // PcdUtils.ProcessAckNak.
        IRequest iReqResp = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);
        if (iReqResp.Command == RequestType.eNAK)
          PcdUtils.ProcessAckNak("PcdWrRTC", iReqResp);

        start_index += size;
        count -= size;
        address += size;
      }
    }

    #endregion

    #region telegram PcdWrRTC_Alt

    /// <summary>
    /// Builds RTC values write requests.
    /// </summary>
    internal static List<IRequest> BuildReq_PcdWrRTC(ISBMasterConnection iISBMasterConnection, char type, int address, Int32[] values)
    {
      // Applies the same validation and 31-value chunking as PcdWrRTC, but builds the requests
      // without sending them.
      List<IRequest> iRequestList = new List<IRequest>();

      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdWrRTC", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, values.Length);

      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'R' :
          command = 14; //0x0E;
          highbound = 16383;
          break;
        case 'T' :
          command = 15; //0x0F;
          highbound = 1599;
          break;
        case 'C' :
          command = 10; //0x0A;
          highbound = 1599;
          break;
        default :
          throw new PcdException("PcdWrRTC", ErrorCode.NULL_ARG, "invalid media type [RTC]", "");
      }
      int count = values.Length;
      if (count == 0)
        throw new PcdException("PcdWrRTC", ErrorCode.NULL_ARG, "count is zero", "");
      if (address + count - 1 > highbound)
        throw new PcdException("PcdWrRTC", ErrorCode.NULL_ARG, "address overflow", "");

      int start_index = 0;

      while (count > 0)
      {
        int size = Math.Min(31, count);
        byte send_data_size = (byte)(size * Marshal.SizeOf(typeof(Int32)));

        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, send_data_size + 4);
        iRequestBuilder.push(command);
        iRequestBuilder.push((byte)(send_data_size + 1));
        iRequestBuilder.push((short)address);
        iRequestBuilder.push(values, start_index, size);
        iRequestBuilder.update();
        iRequest.RxCount = 0; // since PcdDataOut returns nothing
        // One unsent request per chunk, kept in address order.
        iRequestList.Add(iRequest);

        start_index += size;
        count -= size;
        address += size;
      }

      return iRequestList;
    }

    /// <summary>
    /// Decodes RTC values write reponses.
    /// </summary>
    internal static void DecodeRsp_PcdWrRTC(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
    {
      // Entries must already carry their replies; only those whose command is NAK are passed on to
      // PcdUtils.ProcessAckNak.
      foreach (IRequest iRequest in iRequestList)
      {
        IRequest iReqResp = iRequest;

        if (iReqResp.Command == RequestType.eNAK)
          PcdUtils.ProcessAckNak("PcdWrRTC", iReqResp);
      }
    }

    #endregion

    #region telegram PcdRdRTC

    /// <summary>
    /// Reads RTC values.
    ///
    /// One request to PCD is issued if the requested size has to be split into more requests because
    /// of protocol size constraints. The method will take care of handling it and requesting the memory
    /// blocks by parts right in a row.
    /// </summary>
    internal static Int32[] PcdRdRTC(ISBMasterConnection iISBMasterConnection, char type, int address, int nbr)
    {
      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdRdRTC", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, nbr);

      // For the same letter, the read command codes differ from the write codes.
      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'R' :
          command = 6;
          highbound = 16383;
          break;
        case 'T' :
          command = 7;
          highbound = 1599;
          break;
        case 'C' :
          command = 0;
          highbound = 1599;
          break;
        default :
          throw new PcdException("PcdRdRTC", ErrorCode.NULL_ARG, "invalid media type [RTC]", "");
      }

      int count = nbr;
      if (count == 0)
        throw new PcdException("PcdRdRTC", ErrorCode.NULL_ARG, "count is zero", "");
      if (address + count - 1 > highbound)
        throw new PcdException("PcdRdRTC", ErrorCode.NULL_ARG, "address overflow", "");
      int start_index = 0;

      // The result has exactly nbr elements, and the chunks fill it in order.
      int[] values = new Int32[nbr];

      while (count > 0)
      {
        // Reads take up to 32 values per chunk, so 70 values become chunks of 32, 32 and 6.
        int size = Math.Min(32, count);
        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, 4);
        iRequestBuilder.push(command);
        // The count is sent minus one, so 1..32 becomes 0..31.
        iRequestBuilder.push((byte)(size-1));
        iRequestBuilder.push((short)address);
        iRequestBuilder.update();
        // The expected reply size in bytes; a full chunk of 32 values expects 128 bytes.
        iRequest.RxCount = size * Marshal.SizeOf(typeof(int));
        IRequest iReqResp = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);
        // A NAK reply is handed to PcdUtils.ProcessAckNak before its payload is decoded.
        if (iReqResp.Command == RequestType.eNAK)
          PcdUtils.ProcessAckNak("PcdRdRTC", iReqResp);
        CRequestDecoder iRequestDecoder = new CRequestDecoder(iReqResp);
        // Decodes size integers into values at start_index, which counts elements.
        iRequestDecoder.pop(ref values, start_index, size);
        start_index += size;
        count -= size;
        address += size;
      }

      return values;
    }

    #endregion

    #region telegram PcdRdRTC_Alt

    /// <summary>
    /// Builds RTC values read requests.
    /// </summary>
    internal static List<IRequest> BuildReq_PcdRdRTC(ISBMasterConnection iISBMasterConnection, char type, int address, int nbr)
    {
      List<IRequest> iRequestList = new List<IRequest>();

      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdRdRTC", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, nbr);

      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'R' :
          command = 6;
          highbound = 16383;
          break;
        case 'T' :
          command = 7;
          highbound = 1599;
          break;
        case 'C' :
          command = 0;
          highbound = 1599;
          break;
        default :
          throw new PcdException("PcdRdRTC", ErrorCode.NULL_ARG, "invalid media type [RTC]", "");
      }

      int count = nbr;
      if (count == 0)
        throw new PcdException("PcdRdRTC", ErrorCode.NULL_ARG, "count is zero", "");
      if (address + count - 1 > highbound)
        throw new PcdException("PcdRdRTC", ErrorCode.NULL_ARG, "address overflow", "");

      // No element offset is kept here, because DecodeRsp_PcdRdRTC derives the offsets from each
      // reply's DataSize.
      while (count > 0)
      {
        int size = Math.Min(32, count);
        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, 4);
        iRequestBuilder.push(command);
        iRequestBuilder.push((byte)(size-1));
        iRequestBuilder.push((short)address);
        iRequestBuilder.update();
        iRequest.RxCount = size * Marshal.SizeOf(typeof(int));

        iRequestList.Add(iRequest);

        count -= size;
        address += size;
      }

      return iRequestList;
    }

    /// <summary>
    /// Decodes RTC values read responses.
    /// </summary>
    internal static int[] DecodeRsp_PcdRdRTC(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
    {
      int sSize = 0;
      foreach (var iRequest in iRequestList) {
        // Element count is each reply's byte count divided by four, so a 128-byte reply adds 32
        // values and a 24-byte one adds 6.
        sSize += iRequest.DataSize/Marshal.SizeOf(typeof(int));
      }

      var values = new int[sSize];
      {
        int startOffset = 0;
        // Replies are unpacked in list order into one array, so the list must keep the order
        // BuildReq_PcdRdRTC produced.
        foreach (var iReqResp in iRequestList) {
          CRequestDecoder iRequestDecoder = new CRequestDecoder(iReqResp);
          int loc_size = iReqResp.DataSize/Marshal.SizeOf(typeof(int));
          iRequestDecoder.pop(ref values, startOffset, loc_size);
          startOffset += loc_size;
        }
        return values; 
      }
    }
    #endregion
  }
}
