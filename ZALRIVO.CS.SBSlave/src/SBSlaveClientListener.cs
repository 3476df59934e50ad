/*
 * Accepts TCP connections on one endpoint through a chain of asynchronous accepts. Each completed
 * accept hands the new socket to the OnNewConnction delegate, or to a new SBSlaveStubClient bound
 * to the server when no delegate is set, and then starts the next accept. The chain ends when an
 * accept fails, as happens once StopListening closes the socket, and OnTerminate is then called
 * with this listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ZALRIVO.CS.SBSlave.ClientsServerComm;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBSlave
{
    /// <summary>
    /// Accepts new client connctions.
    /// </summary>
    public class SBSlaveClientListener
    {
        #region definitions
        /// <summary>
        /// The listener does not keep the returned client object; whatever the delegate creates is
        /// its own to manage.
        /// </summary>
        public delegate ISBSlaveClient_ServerIfc FOnNewConnction(Socket aSocket);
        public delegate void FOnTerminated(Object state);
        #endregion

        #region members

        protected ISBSlaveServer m_ISBSlaveServer;
        protected FOnTerminated m_OnTerminate;
        public FOnTerminated OnTerminate
        {
            get { return m_OnTerminate; }
            set { m_OnTerminate = value; }
        }
        protected FOnNewConnction m_OnNewConnection;
        public FOnNewConnction OnNewConnction
        {
            get { return m_OnNewConnection; }
            set { m_OnNewConnection = value; }
        }
        protected Socket m_Listener;

        #endregion //members

        #region construction

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="iISBSlaveServer"></param>
        /// <param name="iOnNewConnection"></param>
        /// <param name="iOnTerminate"></param>
        public SBSlaveClientListener(ISBSlaveServer iISBSlaveServer, FOnNewConnction iOnNewConnection, FOnTerminated iOnTerminate)
        {
            m_ISBSlaveServer = iISBSlaveServer;
            m_OnTerminate = iOnTerminate;
            m_OnNewConnection = iOnNewConnection;
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="iISBSlaveServer"></param>
        public SBSlaveClientListener(ISBSlaveServer iISBSlaveServer)
            :
            this(iISBSlaveServer, null, null)
        {
        }

        #endregion //construction

        #region methods
        /// <summary>
        /// A second call while listening returns at once and ignores the new endpoint. Only IPv4
        /// endpoints fit, since the socket is created for InterNetwork, and Bind throws if the
        /// address cannot be used. The backlog of 10 caps the connections waiting to be accepted.
        /// </summary>
        public void StartListening(IPEndPoint iIPEndPoint)
        {
            // Already started listening
            if (m_Listener != null)
                return;

            // Create socket
            m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                ProtocolType.Tcp);
            try
            {
                // port may be used in TIME_WAIT state of TCP
                m_Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                // Bind socket to local endpoint
                m_Listener.Bind(iIPEndPoint);
                // Listen for the port to open up
                m_Listener.Listen(10);
            }
            catch
            {
                m_Listener.Close();
                m_Listener = null;
                throw;
            }

            // Listen for the first connection to be made
            m_Listener.BeginAccept(
                new AsyncCallback(AcceptEventHandler),
                m_Listener);
        }

        public void StopListening()
        {
            lock (this)
            {
                // Closing the socket completes the pending BeginAccept, and its EndAccept then
                // throws; that is how AcceptEventHandler learns to stop and to fire OnTerminate.
                m_Listener.Close();
                m_Listener = null;
            }
        }

        #endregion //methods

        #region callbacks

        protected void AcceptEventHandler(IAsyncResult ar)
        {
            // try to end accept. If this failes, client has been closed own own
            Socket newSocket = null;
            bool error = false;

            // The listening socket travels in AsyncState, so the handler keeps working on the
            // socket it was started for even after m_Listener has been cleared.
            Socket serverSocket = (Socket)ar.AsyncState;
            try
            {
                newSocket = serverSocket.EndAccept(ar);
            }
            catch (Exception)
            {
                error = true;
            }

            // Accept sucessful
            if (!error)
            {
                // Errors while setting up the new client are logged and the socket closed, so one bad connection
                // does not stop the listener from accepting further ones.
                try
                {
                    // On new connection
                    if (null != m_OnNewConnection)
                    {
                        m_OnNewConnection(newSocket);
                    }
                    // default action: just create a stub for the server
                    else
                    {
                        // Stub listens on socket and forwards all request to server
                        new SBSlaveStubClient(m_ISBSlaveServer, newSocket);
                    }
                }
                catch (Exception exc)
                {
                    Globals.Logger.Log(LogMessageType.Error,
                        "SBSlaveConnectionListerner.AcceptEventHandler: Error while creating SBSlaveStubClient: {0}", exc.Message);
                    newSocket.Close();
                }

                // Listen for another connection
                try
                {
                    serverSocket.BeginAccept(new AsyncCallback(AcceptEventHandler), serverSocket);
                }
                catch (Exception)
                {
                    if (null != m_OnTerminate)
                        m_OnTerminate(this);
                }
            }
            // accept fails
            else if (null != m_OnTerminate)
            {
                // No new accept is started on this path, so this call ends the accept chain.
                m_OnTerminate(this);
            }
        }
        #endregion //callbacks
    }
}
