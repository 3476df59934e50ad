/*
 * Accepts TCP connections on an IPv4 endpoint and hands each accepted socket either to a
 * caller-supplied callback or, when none is set, to a new SBMasterStubClient bound to the server.
 * Accepting runs as a chain of asynchronous callbacks: StartListening issues the first
 * BeginAccept, and each completion rearms the next one on the same socket. Closing that socket
 * through StopListening breaks the chain, and the termination callback, if set, is then invoked
 * with this listener as its argument.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterUtils.ClientsServerComm
{
    public class SBMasterClientListener
    {
        #region Event types

        /// <summary>
        /// Represents the method that will handle a new connection event
        /// </summary>
        public delegate ISBMasterClient_ServerIfc FOnNewConnction(Socket aSocket);

        /// <summary>
        /// Represents the method that will handle a listening end event
        /// </summary>
        public delegate void FOnTerminated(Object state);

        #endregion

        #region Instance Variables
        
        /// <summary>
        /// Used only when no connection callback is set, as the server passed to each default
        /// SBMasterStubClient.
        /// </summary>
        protected ISBMasterServer m_ISBMasterServer;

        protected FOnTerminated m_OnTerminate;

        /// <summary>
        /// Gets or sets OnTerminate
        /// </summary>
        public FOnTerminated OnTerminate
        {
            get
            {
                return this.m_OnTerminate;
            }

            set
            {
                this.m_OnTerminate = value;
            }
        }

        protected FOnNewConnction m_OnNewConnection;

        /// <summary>
        /// Gets or sets OnNewConnction
        /// </summary>
        public FOnNewConnction OnNewConnction
        {
            get
            {
                return this.m_OnNewConnection;
            }

            set
            {
                this.m_OnNewConnection = value;
            }
        }

        protected Socket m_Listener;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SBMasterClientListener"/> class.
        /// </summary>
        public SBMasterClientListener(ISBMasterServer iISBMasterServer
            , FOnNewConnction iOnNewConnection
            , FOnTerminated iOnTerminate)
        {
            this.m_ISBMasterServer = iISBMasterServer;
            this.m_OnTerminate = iOnTerminate;
            this.m_OnNewConnection = iOnNewConnection;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SBMasterClientListener"/> class.
        /// </summary>
        public SBMasterClientListener(ISBMasterServer iISBMasterServer)
            : this(iISBMasterServer, null, null)
        {
        }

        #endregion

        #region Methods

        public void StartListening(IPEndPoint iIPEndPoint)
        {
            // A second call while a socket is held is ignored rather than rebinding.
            if (this.m_Listener != null)
            {
                return;
            }

            this.m_Listener = new Socket(
                AddressFamily.InterNetwork, 
                SocketType.Stream, 
                ProtocolType.Tcp);
            this.m_Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            this.m_Listener.Bind(iIPEndPoint);
            // Up to 10 pending connections may queue before they are accepted.
            this.m_Listener.Listen(10);
            // The socket itself travels as the async state, so the handler keeps using it even
            // after StopListening clears the field.
            this.m_Listener.BeginAccept(this.AcceptEventHandler, this.m_Listener);
        }

        public void StopListening()
        {
            lock (this)
            {
                // Closing makes any pending accept complete with an exception, which the handler
                // turns into a termination.
                this.m_Listener.Close();
                this.m_Listener = null;
            }
        }

        protected void AcceptEventHandler(IAsyncResult ar)
        {
            Socket clientSocket = null;
            var shouldTerminate = false;
            var listener = (Socket)ar.AsyncState;
            try
            {
                clientSocket = listener.EndAccept(ar);
            }
            catch (Exception)
            {
                // Any failure, including a disposed socket after StopListening, ends the accept
                // loop without rearming.
                shouldTerminate = true;
            }

            if (!shouldTerminate)
            {
                if (this.m_OnNewConnection != null)
                {
                    // The client returned by the callback is not kept here.
                    this.m_OnNewConnection(clientSocket);
                }
                else
                {
                    // The new stub client is not stored by the listener.
                    new SBMasterStubClient(this.m_ISBMasterServer, clientSocket);
                }

                try
                {
                    // Rearms only after the new connection has been handed off, so handoffs happen
                    // one at a time.
                    listener.BeginAccept(this.AcceptEventHandler, listener);
                }
                catch (ObjectDisposedException)
                {
                    // A socket closed between the accept and this call ends the loop here instead.
                    if (this.m_OnTerminate != null)
                    {
                        this.m_OnTerminate(this);
                    }
                }
            }
            else if (this.m_OnTerminate != null)
            {
                this.m_OnTerminate(this);
            }
        }

        #endregion
    }
}
