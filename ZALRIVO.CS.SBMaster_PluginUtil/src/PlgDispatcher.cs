/*
 * Turns a stream of received bytes into one answer frame through a phase state machine.
 * InitDispatcher stores the request and resets the CRC, buffer index and expected count. It leaves
 * m_DispatchPhase as it is. DispatchByte then routes each byte, under m_Lock, to the handler for
 * the current phase. Subclasses handle the leading AT and Ack/Nak phases. The base class handles
 * the length, data and CRC bytes, collecting them in m_ByteBuffer with a running CRC, and copies
 * the data to the request's answer. A handler returns true to keep receiving and false once the
 * frame is finished or rejected.
 */
using System;

using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMaster_PluginUtil
{
  /// <summary>
  /// Function block dispatcher 
  /// </summary>
  public abstract class PlgDispatcher
  {
    #region enums
    /// <summary>
    /// Phases in the order a frame is read. DISP_Initialization has no case in DispatchByte, so a
    /// byte that arrives in that phase returns false.
    /// </summary>
    public enum EDispatchPhases
    {
      DISP_Initialization,
      DISP_ATByte,
      DISP_AckNak1Byte,
      DISP_AckNak2Byte,
      DISP_LengthByte,
      DISP_DataByte,
      DISP_CRCHighByte,
      DISP_CRCLowByte,
      DISP_DoneByte
    }
    /// <summary> The same phases under the names the serial dispatcher uses </summary>
    public enum EPlgDispatchPhases
    {
      /// <summary>
      /// Each value equals its EDispatchPhases counterpart, so either enum can be compared with
      /// m_DispatchPhase.
      /// </summary>
      DISPPlg_AT = (int)EDispatchPhases.DISP_ATByte,
      DISPPlg_AckNak1 = (int)EDispatchPhases.DISP_AckNak1Byte,
      DISPPlg_AckNak2 = (int)EDispatchPhases.DISP_AckNak2Byte,
      DISPPlg_Length = (int)EDispatchPhases.DISP_LengthByte,
      DISPPlg_Data = (int)EDispatchPhases.DISP_DataByte,
      DISPPlg_CRC_High = (int)EDispatchPhases.DISP_CRCHighByte,
      DISPPlg_CRC_Low = (int)EDispatchPhases.DISP_CRCLowByte,
      DISPPlg_End = (int)EDispatchPhases.DISP_DoneByte
    }
    #endregion
    #region local data
    /// <summary>
    /// stores the received bytes
    /// </summary>
    protected byte[] m_ByteBuffer = new byte[500];
    /// <summary>
    /// The current index of the bytebuffer
    /// </summary>
    protected int m_ByteBufferIndex;
    /// <summary>
    /// The current dispatch phase
    /// </summary>
    protected int m_DispatchPhase;
    /// <summary>
    /// The PCD request
    /// </summary>
    protected PlgRequest m_PlgRequest;
    /// <summary>
    /// For synchronization
    /// </summary>
    protected object m_Lock = new object();
    /// <summary>
    /// Calcualted Receive CRC
    /// </summary>
    protected ushort m_Crc;
    /// <summary>
    /// Received RX CRC
    /// </summary>
    protected ushort m_RxCrc;
    /// <summary>
    /// The RxCount value
    /// </summary>
    protected int m_RxCount;
    /// <summary>
    /// Ack or Nak value from the device
    /// </summary>
    protected byte m_AckNak;
    #endregion
    #region methods
    public PlgDispatcher()
    {
    }
    /// <summary>
    /// Dispatch next byte
    /// </summary>
    /// <param name="b">The received byte</param>
    /// <returns></returns>
    public virtual bool DispatchByte(byte b)
    {
      // Stays false for any phase without a case, which stops dispatching.
      bool resp = false;
      // set  synchronization
      lock (m_Lock)
        switch (m_DispatchPhase)
        {
          case (int)(EDispatchPhases.DISP_ATByte):
            resp = ATByte(b);
            break;
          case (int)EDispatchPhases.DISP_AckNak1Byte:
            resp = AckNak1Byte(b);
            break;
          case (int)EDispatchPhases.DISP_AckNak2Byte:
            resp = AckNak2Byte(b);
            break;
          case (int)EDispatchPhases.DISP_LengthByte:
            resp = LengthByte(b);
            break;
          case (int)EDispatchPhases.DISP_DataByte:
            resp = DataByte(b);
            break;
          case (int)EDispatchPhases.DISP_CRCHighByte:
            resp = CRCHighByte(b);
            break;
          case (int)EDispatchPhases.DISP_CRCLowByte:
            resp = CRCLowByte(b);
            break;
          case (int)EDispatchPhases.DISP_DoneByte:
            resp = DoneByte(b);
            break;
        }
      return resp;
    }
    /// <summary>
    /// Get ready for new Frame
    /// </summary>
    /// <param name="aPlgRequest">New request</param>
    /// <param name="aRxCount">New RxCount</param>
    public virtual void InitDispatcher(ref PlgRequest aPlgRequest, int aRxCount)
    {
      // Uses the same lock as DispatchByte, so a reset and the handling of a byte never overlap.
      lock (m_Lock)
        try
        {
          //store the request object
          m_PlgRequest = aPlgRequest;
          // The CRC starts from 0 and is built up by LengthByte and DataByte. m_AckNak is set to
          // 0xff until an Ack/Nak byte arrives.
          m_Crc = 0;
          m_RxCrc = 0;
          m_AckNak = 0xff;
          //expected count
          m_RxCount = aRxCount;
          // reset buffer index
          m_ByteBufferIndex = 0;
          // The request stays pending until CRCLowByte or DoneByte sets another status.
          m_PlgRequest.CommStatus = Globals.DRV_IOPENDING;
        }
        catch (Exception e)
        {
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
            "Dispatcher: InitDispatcher -> Error:{0}", e.Message);
        }
    }
    /// <summary>
    /// Answer
    /// </summary>
    protected void CopyToAnswer()
    {
      try
      {
        // Copies bytes 0 to m_ByteBufferIndex-1, including the length byte that LengthByte stored.
        m_PlgRequest.SetAnswer(m_ByteBuffer, 0, m_ByteBufferIndex);
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: CopyToAnswer -> Error:{0}",e.Message);
      }
    }

    protected virtual bool LengthByte(byte b)
    {
       try
       {
        // The length byte counts toward the CRC and is kept in the buffer like a data byte.
        m_Crc = SB_PluginUtils.PlgGlobals.SCCrc16(m_Crc, b);
        m_ByteBuffer[m_ByteBufferIndex] = b;
        m_ByteBufferIndex++;
        // +1: because of length byte
        m_RxCount = (int)((b + 1) % 256);
        m_PlgRequest.iRequest.RxCount = -1;
        // m_RxCount is the total buffered count at which the data ends, counting the length byte
        // at index 0. Example: length 3 gives m_RxCount 4, so DataByte takes three more bytes.
        // Length 0 gives 1 and goes straight to the CRC. Length 255 wraps to 0 and also skips the
        // data phase.
        if (m_RxCount > 1)
          m_DispatchPhase = (int)(EDispatchPhases.DISP_DataByte);
        else
          m_DispatchPhase = (int)(EDispatchPhases.DISP_CRCHighByte);
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: LengthByte -> Error:{0}", e.Message);
      }
      // Always true, because a CRC still follows.
      return true;
    }

    protected virtual bool DataByte(byte b)
    {
      try
      {
        m_Crc = SB_PluginUtils.PlgGlobals.SCCrc16(m_Crc, b);
        m_ByteBuffer[m_ByteBufferIndex] = b;
        m_ByteBufferIndex++;
        // The comparison is against the whole buffer index, not a count of data bytes alone.
        if (m_ByteBufferIndex == m_RxCount)
        {
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Evaluation,
            "Dispatcher: DataByte -> all data received {0}", m_RxCount);
          // The answer is filled before the CRC is checked. If the CRC is wrong, CRCLowByte still
          // marks the request with status 2 and throws.
          CopyToAnswer();
          m_DispatchPhase = (int)(EDispatchPhases.DISP_CRCHighByte);
        }
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: DataByte -> Error:{0}", e.Message);
      }
      return true;
    }
    protected virtual bool CRCHighByte(byte b)
    {
      try
      {
        // The CRC arrives high byte first. Example: 0x12 then 0x34 gives 0x1234.
        m_RxCrc = ((ushort)(b << 8));
        m_DispatchPhase = (int)(EDispatchPhases.DISP_CRCLowByte);
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: CRCHighByte -> Error:{0}", e.Message);
      }
      return true;
    }
    /// <summary>
    /// test CRC and AckNak data
    /// </summary>
    /// <param name="b"></param>
    /// <returns></returns>
    protected virtual bool CRCLowByte(byte b)
    {
      try
      {
        m_RxCrc |= b;
        // Compares with the CRC computed over the length and data bytes.
        if (m_RxCrc == m_Crc)
          m_PlgRequest.CommStatus = 0; // no error
        else
        {
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
             "Dispatcher: CRCLowByte -> CRC ERROR!");
          // wait for retry CRC error
          m_PlgRequest.CommStatus = 2;
          //show frame
          string strFrame = "Frame bytes(" + m_ByteBufferIndex + "): ";
          for (int j = 0; j < m_ByteBufferIndex; j++)
            strFrame += m_ByteBuffer[j].ToString("X") + " ";
          // The frame is logged as hex in the message. The exception is rethrown below and leaves
          // DispatchByte, so the caller must handle it.
          throw new PcdException("CRCLowByte", ErrorCode.DRV_CRCERROR, "Error: Invalid SBus Frame!\nCRC Received: " + m_RxCrc.ToString() +
            "\nCRC Expected: " + m_Crc.ToString() + "\n" + strFrame, "");
        }
        m_DispatchPhase = (int)(EDispatchPhases.DISP_DoneByte);
      }
      catch(PcdException e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: CRCLowByte -> Communication Error:{0}", e.Message);
        throw e;
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: CRCLowByte -> Error:{0}", e.Message);
      }
      // Returns false on both match and mismatch, because the frame always ends after the CRC low
      // byte.
      return false;
    }
    /// <summary>
    /// handler for bytes received after the frame has been completed
    /// </summary>
    /// <param name="b"></param>
    /// <returns></returns>
    protected virtual bool DoneByte(byte b)
    {
      try
      {
        // Any byte after a completed frame is treated as an error. It sets status 2 and stops
        // dispatching.
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: DoneByte -> byte:{0}, received bytes{1}", b, m_ByteBufferIndex);
        m_PlgRequest.CommStatus = 2;
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
         "Dispatcher: DoneByte -> Error:{0}", e.Message);
      }
      return false;
    }
    #endregion
    #region abstract_methods
    /// <summary>
    /// Subclasses handle the phases before the length byte. They must advance m_DispatchPhase
    /// themselves, as the base handlers do.
    /// </summary>
    protected abstract bool ATByte(byte b);         //(m_DispatchPhase == DISP_ATByte)
    protected abstract bool AckNak1Byte(byte b);    //(m_DispatchPhase == DISP_AckNak1Byte)
    protected abstract bool AckNak2Byte(byte b);	// (m_DispatchPhase == DISP_AckNak2Byte)
  #endregion
  }
}
