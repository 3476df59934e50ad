using System;
using System.Threading;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Util;

namespace ZALRIVO.CS.SBMaster_PluginUtil
{
  public abstract class PlgComm : IDisposable
  {
    // local data
    protected const int m_RxBufferSize = 1024;
    protected PlgRequest m_PlgRequest;
    protected byte[] m_Frame;
    protected bool m_Disposed;
    #region properties
    #endregion
    #region methods
    #region ctor
    public PlgComm()
    {
    }
    // Destructor
    ~PlgComm()
    {
      try
      {
        Dispose(false);
      }
      catch (Exception ex)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
          "~GARVANEXCommManager -> Error:{0}", ex.Message);
      }
    }
    #endregion
    #region interface
    public void Dispose()
    {
      // Take yourself off the Finalization queue
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
    // Methods


    /// <summary>
    /// close device - called from destructor (if necessary <br/>
    /// and from Dispose)
    /// </summary>
    protected abstract void CleanUp();
    /// <summary>
    /// Format telegram before sending<br/>
    /// </summary>
    /// <param name="aPlgRequest">The request</param>
    /// <returns>Array of bytes to send</returns>
    /// <exception cref="PcdException">On a Format error</exception>
    protected abstract byte[] FormatTelegram(PlgRequest aPlgRequest);
    /// <summary>
    /// Called to dispatch each incoming byte
    /// </summary>
    /// <param name="b">The byte</param>
    /// <returns>True if dispatching should continue, false if not</returns>
    protected abstract bool DispatchByte(byte b);
    /// <summary>
    /// Called after dispatching has been terminated
    /// </summary>
    protected abstract void DispatchTerminated();
    /// <summary>
    /// Receive a telegram if available.<br/>
    /// Calls OnReceive or OnNoResponse
    /// </summary>
    /// <param name="aBufferSize">The size of the internal buffer</param>
    /// <param name="aTimeout">Timeout in ms</param>
    protected abstract void Receive(int aBufferSize,
      int aTimeout);
    /// <summary>
    /// Handles COM errors, e.g. closes the device and reopens
    /// </summary>
    protected abstract void DeviceErrorHandling();

    /// <summary>
    /// virtual dispose methode
    /// </summary>
    /// <param name="disposing">called from dispose or destructor</param>
    protected virtual void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!m_Disposed)
        if (disposing)
        {
          // Clean up 
          try
          {
            CleanUp();
          }
          catch
          {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
              "Socket Error: Fail to Close!");
          }
        }
      // Note that this is not thread safe.
      // Another thread could start disposing the object
      // after the managed resources are disposed,
      // but before the disposed flag is set to true.
      // If thread safety is necessary, it must be
      // implemented by the client.
      m_Disposed = true;
    }


    protected virtual void OnReceive(Byte[] aBytes, int aCount)
    {
      bool lDoRelease = true;
      try
      {
        //Log Bytes received on Communication Port
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.IpXChanges, "< {0}", new HexFormater(aBytes, aCount));
        //reception in course
        for (int i = 0; i < aCount; i++)
        {
          if (!DispatchByte(aBytes[i]))
          {
            DispatchTerminated();
            lDoRelease = false;
            break;
          }
        }
        //reception done
        if (!lDoRelease)
        {
          try
          {
            //wrong password
            if (((ulong)m_PlgRequest.iRequest.Flags & 0xf0000000) == 0x40000000)
            {
              m_PlgRequest.CommStatus = 1; // wrong password interpreted as timeout
              m_PlgRequest.Answer = new byte[1];
              throw new PcdException("CRCLowByte",
                  ErrorCode.DRV_SNRC,
                  "Nak response (Password)!\nAckNack byte: 0x01", "");
            }
          }
          finally
          {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Evaluation, "Releasing the Current Request");
            m_PlgRequest.SetReady();
          }
        }
        else
        {
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Evaluation, "Data splitted");
        }
      }
      catch (PcdException e)// device level error
      {
        DispatchTerminated();
        lDoRelease = false;
        // setting evaluate request
        CExceptionData lExceptionData = new CExceptionData(e);// convert exception data
        byte[] lByteBuffer = lExceptionData.ToByteArray();

        m_PlgRequest.Answer = lByteBuffer;
        m_PlgRequest.SetReady();
      }
      catch (Exception ex)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "OnReceive -> Error:{0}", ex.Message);
        lDoRelease = false;
        m_PlgRequest.SetReady();
      }
    }

    protected virtual void OnNoResponse()
    {
      try
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.ErrorEx, "OnNoResponse");
        // setting evaluate request
        CExceptionData lExceptionData = new CExceptionData("OnNoResponse", ErrorCode.DRV_NO_DATA,
          "No responses  from PCD!");
        byte[] lByteBuffer = lExceptionData.ToByteArray();

        m_PlgRequest.Answer = lByteBuffer;
        //Time out occured: Retry again
        m_PlgRequest.CommStatus = 3;
        m_PlgRequest.SetReady();
      }
      catch (Exception ex)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "OnNoResponse -> Error:{0}",
          ex.Message);
      }
    }

    protected virtual void OnError(int aErrorCode, string aErrorMsg)
    {
      try
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.ErrorEx, "OnError -> Error:{0}",
          aErrorMsg);
        DeviceErrorHandling();
      }
      catch (Exception ex)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "OnError -> Error:{0}",
          ex.Message);
      }
      OnNoResponse();
    }



    #endregion

  }
}
