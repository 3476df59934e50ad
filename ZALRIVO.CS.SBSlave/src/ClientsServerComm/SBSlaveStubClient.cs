/*
 * Serves one accepted socket on the server side: received bytes pass through a PcdRequestFactory,
 * and each assembled request is forwarded to the ISBSlaveServer together with this client.
 * Whatever the server forwards back through ForwardReqResp is serialized and written to the same
 * socket. Close clears an open flag under a lock, so it runs only once whether it is called
 * directly, by the finalizer or by the socket's closed callback.
 */
using System.Net.Sockets;

using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave.ClientsServerComm
{
	/// <summary>
	/// The Class SBSlaveStubClient is facade who peering with SBSlaveServer as a local computer. Used for communication between PcdConnect/Slave and the shared memory Slave.
	/// </summary>
	public class SBSlaveStubClient : SBSlaveAbstractLocalClient
	{
		/// <summary>
		/// Creates a new instance of the <c>SBSlaveStubClient</c> Class.
		/// </summary>
		/// <param name="iISBSlaveServer">The server that owns this object.</param>
		/// <param name="iConnectionSocket">The connection socket that will be used.</param>
		public SBSlaveStubClient( ISBSlaveServer iISBSlaveServer, Socket iConnectionSocket ): base(iISBSlaveServer)
		{
			m_ISBSlaveServer		= iISBSlaveServer;

			// The factory is built before the socket client because the data callback feeds it,
			// and receiving starts only after every field is set.
			m_PcdRequestFactory	= new PcdRequestFactory(new PcdRequestFactory.PcdRequestCreated(OnPcdRequestCreated), Globals.Logger);
			m_SocketClient		= new TCPSocketClient( iConnectionSocket, new TCPSocketClient.OnDataReceived( OnDataReceived ),
				new TCPSocketClient.OnConnectionClosed( OnConnectionClosed),false);
			m_ServerConnectionOpen	= true;
			m_SocketClient.StartReceiving();
		}

		/// <summary>
		/// Ensures that resources are freed and other cleanup operations are performed when the garbage collector reclaims the <c>SBSlaveStubClient</c> object.
		/// </summary>
		~SBSlaveStubClient()
		{
			Close();
		}

		#region Protected methods
		/// <summary>
		/// Method invoked when data is received.
		/// </summary>
		/// <param name="iBuffer">The buffer containing the data.</param>
		/// <param name="iNBytes">The number of bytes.</param>
		protected virtual void OnDataReceived( byte[] iBuffer, int iNBytes )
		{
			// Every request the factory assembles from these bytes is reported through
			// OnPcdRequestCreated.
			m_PcdRequestFactory.add(iBuffer, iNBytes);
		}

		/// <summary>
		/// Method invoked when server connection is closed.
		/// Closes this client.
		/// </summary>
		protected virtual void OnConnectionClosed()
		{
			// Closing the peer closes this client too; the open flag keeps a later call from
			// repeating it.
			Close();
		}

		/// <summary>
		/// Method invoked when a <c>IRequest</c> has been received from the TCP Channel.
		/// The request is forwarded to the server.
		/// </summary>
		/// <param name="iReqResp">The IRequest received.</param>
		protected virtual void OnPcdRequestCreated(CRequest  iReqResp)
		{
			if (m_ISBSlaveServer != null)
			{
				// This client is passed as the sender along with the request.
				m_ISBSlaveServer.ForwardReqResp(iReqResp, this);
			}
		}
		#endregion
		#region Public methods.

		/// <summary>
		/// Method to send a request or response to the client.
		/// </summary>
		/// <param name="iReqResp">The IRequest to be sent.</param>
		public override void ForwardReqResp(IRequest iReqResp)
		{
			// A null request is ignored instead of being serialized.
			if (iReqResp != null)
			{
				byte[] buffer = iReqResp.ToByteArray();
				m_SocketClient.Send(buffer);
			}
		}

		/// <summary>
		/// Close the connection
		/// </summary>
		public override void Close()
		{
			lock (this)
			{
				if (!m_ServerConnectionOpen)
				{
					return;
				}
				m_ServerConnectionOpen = false;
			}
			// Socket close errors are swallowed so that base.Close always runs.
			try
			{
				m_SocketClient.Close();
			}
			catch
			{}
			base.Close();
		}
		#endregion

		#region Private data
		private TCPSocketClient		m_SocketClient;
		private PcdRequestFactory	m_PcdRequestFactory;
		private bool			m_ServerConnectionOpen;
		#endregion
	}
}
