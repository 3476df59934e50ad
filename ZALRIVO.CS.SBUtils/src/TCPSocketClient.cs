/*
 * Wraps a connected TCP socket and turns its asynchronous receive loop into callbacks. Each
 * completed receive passes the shared buffer and byte count to the data callback, then posts the
 * next receive. The socket is either taken as given or created and connected to an endpoint. Sends
 * are fire-and-forget, and a failed send or receive closes the connection. Close runs the closed
 * callback at most once, under a lock.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ZALRIVO.CS.SBUtils
{
  public class TCPSocketClient
  {
    public delegate void OnDataReceived(byte[] iBuffer, int iNBytes);
    public delegate void OnConnectionClosed();

    private const int BUFFER_SIZE = 8192;

    /// <summary>
    /// Guards m_Closed and EndReceive so that Close and the receive callback do not interleave.
    /// </summary>
    private object m_SyncObject = new object();

    private Socket m_ConnectionSocket;

    /// <summary>
    /// One buffer is reused for every receive, so the data callback must copy any bytes it needs
    /// before returning.
    /// </summary>
    private byte[] m_Buffer;
    private int m_BufferSize;

    private OnDataReceived m_OnDataReceived;
    private OnConnectionClosed m_OnConnectionClosed;

    private bool m_Closed = false;

    public TCPSocketClient( Socket iConnectionSocket, OnDataReceived iOnDataReceived, OnConnectionClosed iOnConnectionClosed, int iBufferSize, bool iStartReceiving )
    {
      m_ConnectionSocket = iConnectionSocket;
      // Option failures are ignored so that an unsupported option does not stop construction.
      try
      {
        m_ConnectionSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1 );
      }
      catch
      {
      }
      try
      {
        m_ConnectionSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.DontLinger, 1 );
      }
      catch
      {
      }
      try
      {
        m_ConnectionSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
      }
      catch
      {
      }
      m_OnDataReceived = iOnDataReceived;
      m_OnConnectionClosed = iOnConnectionClosed;

      m_BufferSize = iBufferSize;
      m_Buffer = new byte[m_BufferSize];
      // With iStartReceiving false, the caller must call StartReceiving later, or no data reaches
      // the data callback.
      if ( iStartReceiving )
      {
        StartReceiving();
      }
    }

    public TCPSocketClient( Socket iConnectionSocket, OnDataReceived iOnDataReceived, OnConnectionClosed iOnConnectionClosed, bool iStartReceiving ) : this( iConnectionSocket, iOnDataReceived, iOnConnectionClosed, BUFFER_SIZE, iStartReceiving )
    {
    }

    public TCPSocketClient( IPEndPoint iRemoteEndPoint, OnDataReceived iOnDataReceived, OnConnectionClosed iOnConnectionClosed, int iBufferSize, bool iStartReceiving )
    {
      m_ConnectionSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

      try
      {
        m_ConnectionSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1 );
      }
      catch
      {
      }
      // Connect blocks and throws on failure, so the constructor fails instead of returning an
      // unconnected object.
      try
      {
        m_ConnectionSocket.Connect( iRemoteEndPoint );
      }
      catch
      {
        m_ConnectionSocket.Close();
        throw;
      }
      m_OnDataReceived = iOnDataReceived;
      m_OnConnectionClosed = iOnConnectionClosed;

      m_BufferSize = iBufferSize;
      m_Buffer = new byte[m_BufferSize];
      if ( iStartReceiving )
      {
        StartReceiving();
      }
    }
    
    public TCPSocketClient( IPEndPoint iRemoteEndPoint, OnDataReceived iOnDataReceived, OnConnectionClosed iOnConnectionClosed, bool iStartReceiving ) : this( iRemoteEndPoint, iOnDataReceived, iOnConnectionClosed, BUFFER_SIZE, iStartReceiving )
    {
    }

    /// <summary>
    /// Only starts the send. Errors when starting are swallowed, and errors on completion close the
    /// connection in AsyncSendCallback.
    /// </summary>
    public void Send( byte[] iBuffer, int iOffset, int iLength )
    {
      try
      {
        m_ConnectionSocket.BeginSend( iBuffer, iOffset, iLength, SocketFlags.None, new AsyncCallback( AsyncSendCallback ), this );
      }
      catch( Exception )
      {
      }
    }

    public void Send( byte[] iBuffer )
    {
      try
      {
        m_ConnectionSocket.BeginSend( iBuffer, 0, iBuffer.Length, SocketFlags.None, new AsyncCallback( AsyncSendCallback ), this );
      }
      catch( Exception )
      {
      }
    }

    /// <summary>
    /// m_Closed is set even when shutdown throws, so a second Close does nothing. The closed
    /// callback runs inside the lock, and only if close succeeds, even when shutdown fails.
    /// </summary>
    public void Close()
    {
      lock ( m_SyncObject )
      {
        if ( !m_Closed )
        {
          try
          {
            m_ConnectionSocket.Shutdown( System.Net.Sockets.SocketShutdown.Both );
          }
          catch( Exception )
          {
          }
          try
          {
            m_ConnectionSocket.Close();
            FireOnConnectionClosed();
          }
          catch( Exception )
          {
          }
          m_Closed = true;
        }
      }
    }

    public bool Closed
    {
      get
      {
        lock ( m_SyncObject )
        {
          return m_Closed;
        }
      }
    }

    public void StartReceiving()
    {
      try
      {
        m_ConnectionSocket.BeginReceive( m_Buffer, 0, m_BufferSize, SocketFlags.None, new AsyncCallback( AsyncReceiveCallback ), this );
      }
      catch( Exception )
      {
        Close();
      }
    }

    protected void FireOnDataReceived( byte[] iBuffer, int iNBytes )
    { 
      if ( m_OnDataReceived != null )
      {
        m_OnDataReceived( iBuffer, iNBytes );
      }
    }

    protected void FireOnConnectionClosed()
    {
      if ( m_OnConnectionClosed != null )
      {
        m_OnConnectionClosed();
      }
    }

    /// <summary>
    /// EndReceive returns 0 when the peer has shut down its side; in that case the connection is
    /// closed instead of posting another receive.
    /// </summary>
    protected void AsyncReceiveCallback( IAsyncResult ar )
    {
      try
      {
        int lBytesRead = 0;
        lock ( m_SyncObject )
        {
          lBytesRead = m_ConnectionSocket.EndReceive ( ar );
        }
        try
        {
          // An exception from the data handler is logged and closes the connection rather than
          // escaping the callback thread.
          FireOnDataReceived( m_Buffer, lBytesRead );
        }
        catch(System.Exception ex)
        {
          Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Critical, "connection closed by the server:" + ex.ToString());
          Close();
        }
        if ( lBytesRead != 0 )
        {
          StartReceiving();
        }
        else // seem to connection closed
        {
          Close();
        }
      }
      catch( Exception )
      {
        // Any failure in EndReceive, such as a reset or a closed socket, lands here and closes the
        // connection.
        Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Critical, "connection closed by the server");
        Close();
      }
    }

    protected void AsyncSendCallback( IAsyncResult ar )
    {
      try
      {
        m_ConnectionSocket.EndSend( ar );
      }
      catch
      {
        Close();
      }
    }
  }
}  
