/*
 * Moves bit-wide PCD media (I, O and F) through SB master requests. Each method first turns the
 * media letter into a command code and a highest address. It rejects empty or overflowing ranges,
 * then splits the range into chunks of at most 128 bits, each packed into (bits + 7) / 8 bytes.
 * PcdWrOF and PcdRdIOF send each chunk at once through SBMasterClient.SendRequest, in address
 * order. The BuildReq_ methods build the same requests but do not send them. The matching
 * DecodeRsp_ methods must get those same requests back, in the same order, once they carry their
 * replies.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMasterUtils
{
  internal class PCDIOF_Telegrams
  {
    #region constructor

    /// <summary>
    /// Private, so the class, which has only static members, cannot be instantiated.
    /// </summary>
    private PCDIOF_Telegrams()
    {
    }
    
    #endregion

    #region telegram PcdWrOF

    /// <summary>
    /// Writes OF outputs.
    ///
    /// One request to PCD is issued if the requested size has to be split into more requests because
    /// of protocol size constraints. The method will take care of handling it and requesting the memory
    /// blocks by parts right in a row.
    /// 
    /// </summary>
    internal static void PcdWrOF(ISBMasterConnection iISBMasterConnection, char type, int address, BitArray values)
    {
      // The same flags object is attached to every chunk request built below.
      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdWrOF", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, values.Length);

      // The media letter selects the write command code and the last valid address; only O and F
      // are writable here, and any other letter throws before a request is built.
      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'O' :
          command = 13; //0x0D;
          highbound = 8191;
          break;
        case 'F' :
          command = 11; //0x0B;
          highbound = 8191;
          break;
        default :
          throw new PcdException("PcdWrOF", ErrorCode.NULL_ARG, "invalid media type [OF]", "");
      }
      int count = values.Length;
      if (count == 0)
        throw new PcdException("PcdWrOF", ErrorCode.NULL_ARG, "invalid media size, cannot be empty", "");
      // Checks the last address the write would touch: address 8190 with 3 bits ends at 8192 >
      // 8191 and throws. The bound also keeps the address within the short pushed later.
      if (address + count - 1 > highbound)
        throw new PcdException("PcdWrOF", ErrorCode.NULL_ARG, "address overflow", "");

      // The bits are packed once, and chunks then slice this buffer by byte offset. Every chunk
      // starts at a multiple of 128 bits, so every slice starts on a byte boundary.
      byte[] raw_data = PcdUtils.BitArrayToByteArray(values);

      int start_index = 0;

      while (count > 0)
      {
        // Example: 300 bits go out as chunks of 128, 128 and 44 bits, taking 16, 16 and 6 bytes of
        // raw_data at byte offsets 0, 16 and 32.
        int size = Math.Min(128, count);
        byte send_data_size = (byte)((size + 7) / 8);

        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        // Capacity is the command, length byte, two address bytes and count byte (5) plus the data
        // bytes.
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, send_data_size + 5);
        iRequestBuilder.push(command);
        // The length byte is the data byte count plus two, e.g. 18 for a full 16-byte chunk.
        iRequestBuilder.push((byte)(send_data_size + 2));
        iRequestBuilder.push((short)address);
        // The bit count is sent minus one, so 1..128 becomes 0..127.
        iRequestBuilder.push((byte)(size-1));
        iRequestBuilder.push(raw_data, start_index, send_data_size);
        iRequestBuilder.update();
        iRequest.RxCount = 0; // since PcdDataOut returns nothing
        // Chunks are sent one after another; a NAK reply is passed to PcdUtils.ProcessAckNak
        // before the next chunk is built.
        IRequest iReqResp = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);
        if (iReqResp.Command == RequestType.eNAK)
          PcdUtils.ProcessAckNak("PcdWrOF", iReqResp);

        // start_index advances in bytes, while address advances in bits.
        start_index += send_data_size;
        count -= size;
        address += size;
      }
    }

    #endregion

    #region telegram PcdWrOF_Alt

    /// <summary>
    /// Builds OF outputs write requests.
    /// </summary>
    internal static List<IRequest> BuildReq_PcdWrOF(ISBMasterConnection iISBMasterConnection, char type, int address, BitArray values)
    {
      // Applies the same validation and chunking as PcdWrOF, but collects one unsent request per
      // chunk, in address order.
      List<IRequest> iRequestList = new List<IRequest>();

      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdWrOF", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, values.Length);

      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'O' :
          command = 13; //0x0D;
          highbound = 8191;
          break;
        case 'F' :
          command = 11; //0x0B;
          highbound = 8191;
          break;
        default :
          throw new PcdException("PcdWrOF", ErrorCode.NULL_ARG, "invalid media type [OF]", "");
      }
      int count = values.Length;
      if (count == 0)
        throw new PcdException("PcdWrOF", ErrorCode.NULL_ARG, "invalid media size, cannot be empty", "");
      if (address + count - 1 > highbound)
        throw new PcdException("PcdWrOF", ErrorCode.NULL_ARG, "address overflow", "");

      byte[] raw_data = PcdUtils.BitArrayToByteArray(values);

      int start_index = 0;

      while (count > 0)
      {
        int size = Math.Min(128, count);
        byte send_data_size = (byte)((size + 7) / 8);

        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, send_data_size + 5);
        iRequestBuilder.push(command);
        iRequestBuilder.push((byte)(send_data_size + 2));
        iRequestBuilder.push((short)address);
        iRequestBuilder.push((byte)(size-1));
        iRequestBuilder.push(raw_data, start_index, send_data_size);
        iRequestBuilder.update();
        iRequest.RxCount = 0; // since PcdDataOut returns nothing

        iRequestList.Add(iRequest);

        start_index += send_data_size;
        count -= size;
        address += size;
      }

      return iRequestList;
    }

    /// <summary>
    /// Decodes OF outputs write responses.
    /// </summary>
    internal static void DecodeRsp_PcdWrOF(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
    {
      // Each entry must already hold its reply; entries whose command is NAK go to
      // PcdUtils.ProcessAckNak, and the rest need nothing further.
      foreach (IRequest iRequest in iRequestList)
      {
        IRequest iReqResp = iRequest;

        if (iReqResp.Command == RequestType.eNAK)
          PcdUtils.ProcessAckNak("PcdWrOF", iReqResp);
      }
    }

    #endregion

    #region telegram PcdRdIOF

    /// <summary>
    /// Reads IOF media.
    ///
    /// One request to PCD is issued if the requested size has to be split into more requests because
    /// of protocol size constraints. The method will take care of handling it and requesting the memory
    /// blocks by parts right in a row.
    /// </summary>
    internal static BitArray PcdRdIOF(ISBMasterConnection iISBMasterConnection, char type, int address, int nbr)
    {
      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdRdIOF", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, nbr);

      // Reading also accepts I, and each letter has its own read command code, separate from the
      // write codes.
      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'I' :
          command = 3;
          highbound = 8191;
          break;
        case 'O' :
          command = 5;
          highbound = 8191;
          break;
        case 'F' :
          command = 2;
          highbound = 8191;
          break;
        default :
          throw new PcdException("PcdRdIOF", ErrorCode.NULL_ARG, "invalid media type [IOF]", "");
      }

      int count = nbr;
      if (count == 0)
        throw new PcdException("PcdRdIOF", ErrorCode.NULL_ARG, "invalid media size, cannot be empty", "");
      if (address + count - 1 > highbound)
        throw new PcdException("PcdRdIOF", ErrorCode.NULL_ARG, "address overflow", "");
      // The buffer covers the whole range, e.g. 10 bits need 2 bytes and 300 bits need 38.
      int recv_data_length = (count + 7) / 8;
      byte[] raw_data = new byte[recv_data_length];

      int start_index = 0;

      while (count > 0)
      {
        // Reads use the same 128-bit chunks; RxCount tells the client to expect recv_data_size
        // reply bytes per chunk.
        int size = Math.Min(128, count);
        byte recv_data_size = (byte)((size + 7) / 8);
        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        // A read request carries no data: the command, the count minus one and a two-byte address.
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, 4);
        iRequestBuilder.push(command);
        iRequestBuilder.push((byte)(size-1));
        iRequestBuilder.push((short)address);
        iRequestBuilder.update();
        iRequest.RxCount = recv_data_size;
        IRequest iReqResp = iISBMasterConnection.SBMasterClient.SendRequest(iISBMasterConnection, iRequest);
        CRequestDecoder iRequestDecoder = new CRequestDecoder(iReqResp);
        // Reply bytes are copied into raw_data at the running byte offset, so the chunks join in
        // address order.
        iRequestDecoder.pop(ref raw_data, start_index, recv_data_size);

        start_index += recv_data_size;
        count -= size;
        address += size;
      }

      // BitArray(byte[]) gives 8 bits per byte, so when nbr is not a multiple of 8 the result is
      // longer than nbr; nbr 10 yields 16 bits.
      return new BitArray(raw_data);
    }

    #endregion

    #region telegram PcdRdIOF_Alt

    /// <summary>
    /// Builds IOF media read requests.
    /// </summary>
    internal static List<IRequest> BuildReq_PcdRdIOF(ISBMasterConnection iISBMasterConnection, char type, int address, int nbr)
    {
      List<IRequest> iRequestList = new List<IRequest>();

      RequestFlags iRequestFlags = Globals.m_RF;
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eInputOutputDetails, "{0} pcdconn={1}", "PcdRdIOF", iISBMasterConnection.PcdConn);
      iISBMasterConnection.SBMasterClient.Logger.Log(Logger.LogMessageType.eDataDetails, "type={0} address={1} nbr={2}", type, address, nbr);

      byte command = 0x00;
      int highbound = 0;
      switch (type)
      {
        case 'I' :
          command = 3;
          highbound = 8191;
          break;
        case 'O' :
          command = 5;
          highbound = 8191;
          break;
        case 'F' :
          command = 2;
          highbound = 8191;
          break;
        default :
          throw new PcdException("PcdRdIOF", ErrorCode.NULL_ARG, "invalid media type [IOF]", "");
      }

      int count = nbr;
      if (count == 0)
        throw new PcdException("PcdRdIOF", ErrorCode.NULL_ARG, "invalid media size, cannot be empty", "");
      if (address + count - 1 > highbound)
        throw new PcdException("PcdRdIOF", ErrorCode.NULL_ARG, "address overflow", "");

      // No byte offset is tracked here, because DecodeRsp_PcdRdIOF works out the offsets from each
      // reply's DataSize.
      while (count > 0)
      {
        int size = Math.Min(128, count);
        byte recv_data_size = (byte)((size + 7) / 8);
        IRequest iRequest = new CRequest(RequestType.ePCD, iISBMasterConnection.PcdConn, iRequestFlags, new byte[0]{});
        CRequestBuilder iRequestBuilder = new CRequestBuilder(iRequest, 4);
        iRequestBuilder.push(command);
        iRequestBuilder.push((byte)(size-1));
        iRequestBuilder.push((short)address);
        iRequestBuilder.update();
        iRequest.RxCount = recv_data_size;

        iRequestList.Add(iRequest);

        count -= size;
        address += size;
      }

      return iRequestList;
    }

    /// <summary>
    /// Decodes IOF media read responses.
    /// </summary>
    internal static BitArray DecodeRsp_PcdRdIOF(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
    {
      // determine size first...

      int sSize = 0;
      // The total size comes from each reply's DataSize rather than from nbr, so the buffer
      // matches what the replies actually carry.
      foreach (var iRequest in iRequestList) {
        sSize += iRequest.DataSize;
      }

      // now reserve memory and read response data...

      byte[] responseData = new byte[sSize];
      {
        int startOffset = 0;
        // Replies are joined in list order, so the list must keep the order BuildReq_PcdRdIOF
        // produced.
        foreach (var iReqResp in iRequestList) {
          CRequestDecoder iRequestDecoder = new CRequestDecoder(iReqResp);
          int loc_size = iReqResp.DataSize;
          iRequestDecoder.pop(ref responseData, startOffset, loc_size);
          startOffset += loc_size;
        }
      }

      // As in PcdRdIOF, the result holds 8 bits per decoded byte.
      return new BitArray(responseData);
    }
    #endregion
  }
}
