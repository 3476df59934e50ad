using System;
using System.Threading;
using System.Collections;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMaster_PluginUtil
{
  /// <summary>
  /// This Class implements the concrete(for example TCP) CommManager Thread. 
  /// The incoming PlgRequest data will be handled one after other.
  /// Only one CommManager of this type should be created
  /// </summary>
  public class PlgCommManager : IDisposable
  {
    #region local data
    /// <summary>
    /// dispose status
    /// </summary>
    bool m_Terminate = false;
    /// <summary>
    /// Request queue
    /// </summary>
    Queue m_Requests;

    /// <summary>
    /// current request - last request is stored for one cycle
    /// </summary>
    PlgRequest m_CurrentRequest;
    /// <summary>
    /// Thread that handles the Comm and IPC
    /// </summary>
    Thread m_CommManagerThread;
    /// <summary>
    /// set when new request is pending
    /// </summary>
    ManualResetEvent m_WaitRequest;
    /// <summary>
    /// Reference to interface
    /// </summary>
    IComm m_IComm;
    /// <summary>
    /// retry counter
    /// </summary>
    int m_RetryCnt = 0;
    /// <summary>
    /// dispose status
    /// </summary>
    bool m_Disposed;
    /// <summary>
    /// Host interface for forward request
    /// </summary>
    ICommPluginHost m_CommPluginHost;
    #endregion

    #region ctor/dtor
    // Konstruktor
    public PlgCommManager(IComm aIComm)
    {
      m_IComm = aIComm;
      try
      {
        m_Requests = new Queue();

        m_WaitRequest = new ManualResetEvent(false);
        m_CommManagerThread = new Thread(new ThreadStart(CommManagerRun));
        m_CommManagerThread.Start();
      }
      catch (Exception exc)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "PlgCommManager -> Error:{0}", exc.Message);
      }
    }

    ~PlgCommManager()
    {
      try
      {
        Dispose(false);
      }
      catch (Exception ex)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "~PlgCommManager -> Error:{0}", ex.Message);
      }
    }
    #endregion

    #region interface
    /// <summary>
    /// needed for dispose
    /// </summary>
    public void Dispose()
    {
      // Take yourself off the Finalization queue
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    #region methods
    /// <summary>
    /// virutal Dispose method
    /// </summary>
    /// <param name="disposing">called from destructor or from dispose</param>
    protected virtual void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!this.m_Disposed)
      {
        m_Disposed = true;

        // Checks invoked from Plugin on Dispose call.
        Terminate = true;

        PlgRequest lRequest = m_CurrentRequest;
        if (lRequest != null)
        {
          lRequest.SetReady();
        }
      }
    }

    public bool Terminate
    {
      get { return m_Terminate; }
      set
      {
        try
        {
          lock (m_Requests.SyncRoot)
          {
            m_Terminate = value;
            if (m_Terminate)
              m_WaitRequest.Set();
          }
        }
        catch
        {
        }
      }
    }

    public ICommPluginHost CommPluginHost
    {
      get
      {
        lock (this)
        {
          return m_CommPluginHost;
        }
      }
      set { lock (this) m_CommPluginHost = value; }
    }

    /// <summary>
    /// Called from CommPlugin when a new telegram should be send
    /// </summary>
    /// <param name="aRequest">The request</param>
    public void AddTelegram(ref PlgRequest aRequest)
    {
      if (m_Disposed)
        throw new PcdException("AddTelegram", ErrorCode.SERVER_SHUTDOWN, "Plugin is closing down", "");

      lock (m_Requests.SyncRoot)
      {
        m_Requests.Enqueue(aRequest);
        m_WaitRequest.Set();
      }
    }

    #region CommManagerThread
    /// <summary>
    /// Comm manager thread run method
    /// </summary>
    private void CommManagerRun()
    {
      m_CurrentRequest = null;
      CExceptionData lDataException;
      while (!m_Terminate)// loop until termination
      {
        m_WaitRequest.WaitOne();
        if (m_Terminate)
          break;
        // lock the queue
        lock (m_Requests.SyncRoot)
        {
          try
          {
            m_CurrentRequest = (PlgRequest)m_Requests.Dequeue();
            if ((m_Requests.Count == 0) && !m_Terminate)
              m_WaitRequest.Reset();
          }
          catch
          {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "CommManagerRun -> Dequeue error");
            lDataException = new CExceptionData("CommManagerRun", ErrorCode.DRV_NO_DATA,
              "Cannot process request");
            Answer(lDataException);
            continue;
          }
        }

        //only an AT command takes its retry count from the open data
        if (((long)m_CurrentRequest.iRequest.Flags & ~0xf0000000L) != 2)
          m_RetryCnt = 0;
        else
        {
          //containing a retry counter, but should be 1 at least!
          if (m_CurrentRequest.iPcdOpenData.Retry <= 0)
            m_CurrentRequest.iPcdOpenData.Retry = 1;
          //Setup the retry count
          m_RetryCnt = (short)(m_CurrentRequest.iPcdOpenData.Retry - 1);
        }
        m_CurrentRequest.RetryCnt = (short)m_RetryCnt;

        bool lRetry = false;
        do
        {
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Evaluation, "CommManagerRun -> Retry {0} of {1}",
                m_RetryCnt, m_CurrentRequest.iPcdOpenData.Retry);
          try
          {
            m_CurrentRequest.SetNotReady();
            m_CurrentRequest.Answer = null;
            // format & send telegram
            byte[] lTelegram;
            lTelegram = m_IComm.FormatTelegram(m_CurrentRequest);
            m_IComm.Send(lTelegram);
          }
          catch (PcdException lEx)
          {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
              "CommManagerRun -> Format::Send block Error:{0}", lEx.Message);
            CExceptionData ceplg = new CExceptionData(lEx);
            m_CurrentRequest.Answer = ceplg.ToByteArray();
            m_CurrentRequest.CommStatus = ceplg.m_ErrCode;
          }
          // No of retries
          m_RetryCnt++;
          m_CurrentRequest.RetryCnt = (short)m_RetryCnt;

          //should we retry again
          lRetry = (m_CurrentRequest.CommStatus == 3) || //timeout occured
              (m_CurrentRequest.CommStatus == 2) || //signal error
              (m_CurrentRequest.CommStatus == 1);

          if (lRetry)
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
              "CommManagerRun -> Telegram failed, do Retry (RetryCnt:{0})", m_RetryCnt);

        } while (lRetry && (m_RetryCnt < m_CurrentRequest.iPcdOpenData.Retry));

        //Return answer, the request is done
        Answer((ErrorCode)m_CurrentRequest.CommStatus);
      } //end of while => loop until termination

      //release resources
      try
      {
        RequestListCleanUp();
        m_WaitRequest.Close();
        //Log the End of this Thread
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "CommManagerRun -> Terminated");
      }
      catch { }
    }

    /// <summary>
    /// Request list cleanup
    /// </summary>
    private void RequestListCleanUp()
    {
      int lCnt = 0;
      try
      {
        lCnt = m_Requests.Count;
        for (int i = 0; i < lCnt; i++)
        {
          m_CurrentRequest = (PlgRequest)m_Requests.Dequeue();
          CRequestBuilder lBuilder = new CRequestBuilder(m_CurrentRequest.iRequest,
            (m_CurrentRequest.Answer != null) ? m_CurrentRequest.Answer.Length : 0);
          m_CurrentRequest.CommStatus = 3;
          m_CurrentRequest.iRequest.Command = RequestType.Err;
          lBuilder.update();
          try
          {
            SendResponse(m_CurrentRequest.iRequest);
          }
          catch
          {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
              "RequestListCleanUp -> Send Socket Error!");
          }
        }
      }
      catch (Exception en)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "RequestListCleanUp -> Error:{0}", en.Message);
      }
    }

    /// <summary>
    /// Answer generation for an error return
    /// </summary>
    /// <param name="DataException">The error data</param>
    private void Answer(CExceptionData DataException)
    {
      try
      {
        //// setting evaluate request
        byte[] lByteBuffer = DataException.ToByteArray();
        m_CurrentRequest.Answer = lByteBuffer;
        //call the answer method
        Answer((ErrorCode)DataException.m_ErrCode);
      }
      catch (Exception e)
      {
        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "PlgCommManager::Answer(CEx.Data): " + e.Message);
      }
    }

    /// <summary>
    /// Answer generation (returns a result to the requesting thread)
    /// In case of an exception an error will be returned to the requesting thread
    /// </summary>
    /// <param name="code">Status code</param>
    private void Answer(ErrorCode code)
    {
      try
      {
        try
        {
          CRequestBuilder lBackBuilder;
          IRequest lAnswer = m_CurrentRequest.iRequest;
          byte[] lBuffer = m_CurrentRequest.Answer;
          if (lBuffer != null)
            lBackBuilder = new CRequestBuilder(lAnswer, lBuffer.Length);
          else
            lBackBuilder = new CRequestBuilder(lAnswer, 0);

          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Evaluation, "CommManagerRun -> ErrorCode: {0}",
            code);
          if (code == 0)
            lAnswer.Command = RequestType.Ack;
          else
          {
            lAnswer.Command = RequestType.Err;

            if (code != ErrorCode.DRV_ACK_TIMEOUT)
              Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Notify, "CommManagerRun -> Status:{0}", code.ToString());
          }
          if (lBuffer != null)
            lBackBuilder.push(m_CurrentRequest.Answer, 0, m_CurrentRequest.Answer.Length);

          lBackBuilder.update();
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Evaluation, "CommManagerRun -> return  data:{0}", new HexFormater(m_CurrentRequest.Answer));

          try
          {
            SendResponse(lAnswer);
          }
          catch
          {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "CommManagerRun -> Cannot send answer");
          }

        }
        catch (Exception e)
        {
          Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "PlgCommManager::Answer(Err.Code): " + e.Message);
        }
      }
      finally
      {
        //close handle
        m_CurrentRequest.CloseHandle();
        m_CurrentRequest = null;
      }
    }


    /// <summary>
    /// Send response via Com
    /// </summary>
    /// <param name="iResponse">Response</param>
    private void SendResponse(IRequest iResponse)
    {
      lock (this)
      {
        if (m_CommPluginHost != null)
          m_CommPluginHost.ForwardResponse(iResponse);
      }
    }
    #endregion //CommManagerThread

    #endregion //methods
  }
}
