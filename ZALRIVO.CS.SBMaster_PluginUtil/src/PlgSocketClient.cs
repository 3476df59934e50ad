/*
 * Wraps one IPv4 TCP or UDP socket that sends frames to a remote endpoint and receives replies on
 * a thread-pool worker, reporting back through the three delegates passed to the constructor.
 * Connect stores the endpoint, and for TCP also connects. Send can first drain pending input, then
 * writes to that stored endpoint. Receive sets the buffer size and timeout and queues ReceiverRun,
 * which polls, reads and fires OnReceive, OnNoResponse or OnSocketError. Failure paths close and
 * null the socket, and CheckSocketConnection rebuilds one of the same protocol on the next call.
 * The IsDispatching flag is shared between caller and worker and ends the receive loop when
 * cleared.
 */
using System;
using System.Net.Sockets;
using System.Net;
using ZALRIVO.CS.SBUtils;


namespace ZALRIVO.CS.SBMaster_PluginUtil
{
    public class PlgSocketClient : IDisposable
    {
        #region Fields
        private Socket m_Socket;
        private bool m_IsTcp;
        private IPEndPoint m_RemoteIPPoint;
        /// <summary>
        /// Frame handed from Send to SenderRun; it holds the caller's array itself, not a copy.
        /// </summary>
        private byte[] m_DataBuffer;
        /// <summary>
        /// Poll timeout in microseconds; Receive sets it from a millisecond argument times 1000.
        /// </summary>
        private int m_NoResponseTimeout;
        /// <summary>
        /// Length of the buffer allocated for each read in ReceiverRun; stays 0 until Receive sets
        /// it.
        /// </summary>
        private int m_ReceiveBufferSize;
        private bool m_Disposed;
        /// <summary>
        /// Loop flag for the receive worker: set true when ReceiverRun starts, cleared there on
        /// error or timeout, or by the caller through IsDispatching.
        /// </summary>
        private bool m_IsDispatching;
        private OnReceiveDelegate m_OnReceive;
        private OnNoResponseDelegate m_OnNoResponse;
        private OnSocketErrorDelegate m_OnSocketError;
        #endregion

        #region Constructor
        public PlgSocketClient(bool isTcp, OnReceiveDelegate OnReceive, OnNoResponseDelegate OnNoResponse, OnSocketErrorDelegate OnSocketError)
        {
            // A failure to create the socket is logged and not thrown, leaving m_Socket null until
            // CheckSocketConnection builds one.
            try
            {
                m_IsTcp = isTcp;
                m_OnReceive = OnReceive;
                m_OnNoResponse = OnNoResponse;
                m_OnSocketError = OnSocketError;
                // 500000 microseconds, i.e. half a second, until Receive supplies its own timeout.
                m_NoResponseTimeout = 500000;
                m_ReceiveBufferSize = 0;
                if (m_IsTcp)
                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                else
                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "PlgSocketClient -> Error:{0}", ex.Message);
            }
        }
        ~PlgSocketClient()
        {
            try
            {
                // Runs only when Dispose() was never called, because Dispose() suppresses
                // finalization.
                Dispose(false);
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "~PlgSocketClient -> Error:{0}", ex.Message);
            }
        }
        #endregion
        #region Public Methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                // The flag is set before closing, so later calls, including one from the
                // finalizer, do nothing.
                m_Disposed = true;
                try
                {
                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Information, "Dispose: Closing Socket"); 
                    if (m_Socket != null)
                    {
                        m_Socket.Close();
                        m_Socket = null;
                    }
                }
                catch
                {
                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Socket Error: Fail to Close!");
                }
            }
        }
        /// <summary>
        /// Unlike Dispose, this leaves the object reusable: the next method that calls
        /// CheckSocketConnection gets a fresh socket. Exceptions from Close are not caught here.
        /// </summary>
        public void CloseSocket()
        {
            if (m_Socket != null)
            {
                m_Socket.Close();
                m_Socket = null;
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Despite its name it does not connect; it only recreates the socket after CloseSocket or
        /// a failed constructor has left it null.
        /// </summary>
        private void CheckSocketConnection()
        {
            if (m_Socket == null)
            {
                if (m_IsTcp)
                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                else
                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }
        }

        public void Connect(IPEndPoint aIPEndPoint)
        {
            // Stored before anything can fail, so SenderRun can reconnect or send to it later. For
            // UDP nothing else happens, because each send passes this endpoint to SendTo.
            m_RemoteIPPoint = aIPEndPoint;
            try
            {
                CheckSocketConnection();
                if (m_IsTcp)
                {
                    m_Socket.Connect(m_RemoteIPPoint);
                    if (!IsConnected)
                    {
                        CloseSocket();
                        PcdException ex = new PcdException("SenderRun", ErrorCode.CommunicationFailed,
                            "Socket connection failed!\n" + m_RemoteIPPoint.Address.ToString() + ":" + m_RemoteIPPoint.Port.ToString(), "");
                        throw ex;
                    }
                }
            }
            catch (PcdException ex)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Connect -> Communication Error:{0}", ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a refused connection, closes the socket so the next
                // call starts with a new one.
                CloseSocket();
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Connect -> Error:{0}", ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Connected means writable and without a pending error, both checked with a zero timeout.
        /// Reading this property also recreates the socket if it was null.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                CheckSocketConnection();
                bool ret = false;
                if (m_Socket.Poll(0, SelectMode.SelectWrite) && !m_Socket.Poll(0, SelectMode.SelectError))
                    ret = true;
                else
                    ret = false;
                return ret;
            }
        }

        public void Send(byte[] aBuffer, bool aFlush)
        {
            try
            {
                CheckSocketConnection();
                // Discards bytes already waiting, so leftovers from an earlier exchange are not
                // read as the reply to this frame.
                if (aFlush)
                    FlushReceiveBuffer();
                m_DataBuffer = aBuffer;
                SenderRun();
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Send -> Error:{0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns at once; results arrive through the delegates on a thread-pool thread. With
        /// aTimeout 200 the poll waits up to 200000 microseconds. Failures here are logged but not
        /// rethrown.
        /// </summary>
        public void Receive(int aBufferSize, int aTimeout)
        {
            m_ReceiveBufferSize = aBufferSize;
            m_NoResponseTimeout = aTimeout * 1000;
            try
            {
                CheckSocketConnection();
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ReceiverRun));
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Receive -> Error:{0}", ex.Message);
            }
        }

        /// <summary>
        /// Clearing this stops the worker, but the flag is only checked after a Poll returns, so
        /// stopping can take up to the current timeout.
        /// </summary>
        public bool IsDispatching
        {
            get { return m_IsDispatching; }
            set { m_IsDispatching = value; }
        }

        private void SenderRun()
        {
            try
            {
                if (m_IsTcp)
                {
                    // Reconnects when needed, for example after a failure closed the socket and
                    // CheckSocketConnection made a new, unconnected one.
                    if (!IsConnected)
                    {
                        m_Socket.Connect(m_RemoteIPPoint);
                        if (!IsConnected)
                        {
                            CloseSocket();
                            PcdException ex = new PcdException("SenderRun", ErrorCode.CommunicationFailed,
                                "Error: Socket connection failed!\n" + m_RemoteIPPoint.Address.ToString() + ":" + m_RemoteIPPoint.Port.ToString(), "");
                            throw ex;
                        }
                    }
                    m_Socket.Send(m_DataBuffer);
                }
                else
                {
                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Communication, "Send UDP {0} bytes", m_DataBuffer.Length);
                    m_Socket.SendTo(m_DataBuffer, m_RemoteIPPoint);
                }
            }
            catch (PcdException ex)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "SenderRun -> Communication Error:{0}", ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                CloseSocket();
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "SenderRun -> Error:{0}", ex.Message);
                throw;
            }
        }
        private void ReceiverRun(object stateInfo)
        {
            int DataLength = 0;
            try
            {
                m_IsDispatching = true;
                while (m_IsDispatching)
                {
                    // The second condition routes a stop requested during the wait into the return
                    // below, so stopping does not fire OnNoResponse.
                    if (m_Socket.Poll(m_NoResponseTimeout, SelectMode.SelectRead) || !m_IsDispatching)
                    {
                        if (!m_IsDispatching)
                            return;
                        // A new array for each read keeps a buffer already passed to OnReceive
                        // from being overwritten by the next read; only the first DataLength bytes
                        // are valid.
                        byte[] recData = new byte[m_ReceiveBufferSize];
                        if (m_IsTcp)
                        {
                            try
                            {
                                DataLength = m_Socket.Receive(recData);
                                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Communication, "RECEIVED ON TCP BYTES:{0}", DataLength);

                                // Zero bytes after a readable poll means the TCP peer has closed
                                // the connection.
                                if (DataLength > 0)
                                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Communication, "RECEIVED ON TCP BYTES:{0}", DataLength);
                                else
                                {
                                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Communication, "POLLING OK ON TCP BUT NO BYTES");
                                    // Only when a handler is set does this close the socket and
                                    // clear the flag; the loop ends either way.
                                    if (m_OnSocketError != null)
                                    {
                                        CloseSocket();
                                        m_IsDispatching = false;
                                        m_OnSocketError(0, "Receive TCP SocketError");
                                    }
                                    break;
                                }
                            }
                            catch(Exception ex)
                            {
                                // The handle is logged before CloseSocket nulls the socket.
                                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Socket Receive Error! Socket:{0}; Msg:{1}", m_Socket.Handle, ex.Message);
                                CloseSocket();
                                m_IsDispatching = false;
                                if (m_OnSocketError != null)
                                    m_OnSocketError(0, "Receive TCP SocketError");
                                break;
                            }
                        }
                        else
                        {
                            // Placeholder that ReceiveFrom overwrites with the sender's address,
                            // which is not used afterwards.
                            EndPoint senderEP = new IPEndPoint(IPAddress.Loopback, 0);
                            try
                            {
                                DataLength = m_Socket.ReceiveFrom(recData, ref senderEP);
                                // A zero-length datagram does not end the loop; it still reaches
                                // OnReceive with a count of 0.
                                if (DataLength > 0)
                                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Communication, "Receive UDP {0} bytes", DataLength);
                                else
                                    Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Communication, "Receive UDP, no bytes received");
                            }
                            catch (Exception ex)
                            {
                                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "Socket ReceiveFrom Error! Socket:{0}; Msg:{1}", m_Socket.Handle, ex.Message);
                                CloseSocket();
                                m_IsDispatching = false;
                                if (m_OnSocketError != null)
                                    m_OnSocketError(0, "Receive UDP SocketError");
                                break;
                            }
                        }

                        #region Generate Event
                        // OnReceive runs on the worker thread. After it returns, polling resumes,
                        // so several replies can be delivered until a timeout, an error or a stop.
                        if (m_OnReceive != null)
                        {
                            Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Debugging, "Firing OnReceive");
                            m_OnReceive(recData, DataLength);
                        }
                        #endregion
                    }
                    else
                    {
                        // On timeout with no handler set, the flag stays true and polling simply
                        // continues; with a handler set, the loop ends after one callback.
                        if (m_OnNoResponse != null)
                        {
                            m_IsDispatching = false;
                            m_OnNoResponse();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the guarded reads, such as from Poll, closes the socket
                // and reports the error once.
                CloseSocket();
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "ReceiverRun -> Error:{0}", ex.Message);
                if (m_OnSocketError != null)
                    m_OnSocketError(0, "Receive SocketError");
            }
        }
        /// <summary>
        /// Reads once, with a buffer sized to Available, and throws the data away. For UDP a single
        /// ReceiveFrom removes only one datagram. Errors close the socket and are swallowed.
        /// </summary>
        private void FlushReceiveBuffer()
        {
            try
            {
                EndPoint senderEP = new IPEndPoint(IPAddress.Loopback, 0);
                CheckSocketConnection();
                if (m_Socket.Available > 0)
                {
                    byte[] recData = new byte[m_Socket.Available];
                    if (m_IsTcp)
                    {
                        Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Debugging, "Flushing TCP");
                        m_Socket.Receive(recData);
                    }
                    else
                    {
                        Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Debugging, "Flushing UDP");
                        m_Socket.ReceiveFrom(recData, ref senderEP);
                    }
                }
            }
            catch (Exception ex)
            {
                CloseSocket();
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Error, "FlushReceiveBuffer -> Error:{0}", ex.Message);
            }
        }
        #endregion

        #region Events
        public delegate void OnNoResponseDelegate();
        /// <summary>
        /// aCount is the number of valid bytes at the start of aBytes.
        /// </summary>
        public delegate void OnReceiveDelegate(byte[] aBytes, int aCount);
        /// <summary>
        /// Every call in this class passes 0 as ErrorCode; only the message tells the cases apart.
        /// </summary>
        public delegate void OnSocketErrorDelegate(int ErrorCode, string ErrorMsg);
        #endregion

    }
}
