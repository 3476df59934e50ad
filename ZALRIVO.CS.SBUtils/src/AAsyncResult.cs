/*
 * Carries the state of one asynchronous call: the caller's object, its parameters and state, and,
 * once finished, its result, output parameters and any exception. The worker completes it through
 * one of the CallCB overloads. Each overload stores the outcome, sets the wait handle and then
 * invokes the callback. A waiter can block on AsyncWaitHandle and then call HandleFailed to
 * rethrow the stored failure.
 */
using System;
using System.Threading;

namespace ZALRIVO.CS.SBUtils
{
  /// <summary>
  /// This class defines a AAsyncResult object
  /// </summary>
  public class AAsyncResult : IAsyncResult, IDisposable
  {
    private object m_Self;
    private object[] m_Parameters;
    private object[] m_OutParameters;
    private object m_State;
    private AsyncCallback m_cb;
    /// <summary>
    /// Starts unsignalled. CallCB sets it and nothing resets it, so IsCompleted stays true after
    /// completion.
    /// </summary>
    private ManualResetEvent m_Event = new ManualResetEvent (false);
    private Exception m_Exception;
    private object m_Result;
    private bool m_Disposed;

    // this constructor takes a AsyncCallback delegate as a parameter
    public AAsyncResult( object iSelf, object[] iParameter, AsyncCallback iCB, object iState )
    {
      m_Self = iSelf;
      m_Parameters = iParameter;
      m_State = iState;
      m_cb = iCB;
    }

    ~AAsyncResult()
    {
      Dispose( false );
    }

    /// <summary>
    /// Closes the event only on the first call; the m_Disposed flag makes later calls do nothing.
    /// </summary>
    protected void Dispose( bool iDisposing )
    {
      if ( !m_Disposed )
      {
        m_Event.Close();
        m_Event = null;
        //nothing managed anymore
      }
      m_Disposed = true;
    }

    protected void CallCB()
    {
      // The event is set before the callback runs, so a callback that checks IsCompleted or waits
      // on AsyncWaitHandle sees the operation as finished.
      m_Event.Set();

      if ( m_cb != null )
      {
        m_cb( this );
      }
    }

    public void CallCB( Exception iException )
    {
      m_Exception = iException;
      CallCB();
    }

    public void CallCB( Exception iException, object iResult )
    {
      m_Result = iResult;
      m_Exception = iException;
      CallCB();
    }

    public void CallCB( Exception iException, object iResult, object[] iOutParameters )
    {
      m_Result = iResult;
      m_OutParameters = iOutParameters;
      m_Exception = iException;
      CallCB();
    }

    /// <summary>
    /// Rethrows the stored exception, if any, on the calling thread; with no failure recorded it
    /// returns normally.
    /// </summary>
    public void HandleFailed()
    {
      if ( m_Exception != null )
      {
        throw m_Exception;
      }
    }

    public object Self
    {
      get
      {
        return m_Self;
      }
    }

    public object[] Parameters
    {
      get
      {
        return m_Parameters;
      }
    }

    public object[] OutParameters
    {
      get
      {
        return m_OutParameters;
      }
      set
      {
        m_OutParameters = value;
      }
    }

    public Exception Failer
    {
      get
      {
        return m_Exception;
      }
    }

    public object Result
    {
      get
      {
        return m_Result;
      }
      set
      {
        m_Result = value;
      }
    }
    // Implement IAsyncResult
    public object AsyncState
    {
      get
      {
        return m_State;
      }
    }

    public WaitHandle AsyncWaitHandle
    {
      get
      {
        return m_Event;
      }
    }

    public bool CompletedSynchronously
    {
      get
      {
        return false;
      }
    }

    public bool IsCompleted
    {
      get
      {
        // Polls the event with a zero timeout, so it never blocks.
        return m_Event.WaitOne( 0, true );
      }
    }

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
  }
};
}
