/*
 * Serves one accepted socket on the server side. Received bytes go through the request factory,
 * and each complete request is passed to the server together with this client, so the server can
 * send responses back through ForwardResponse. The peer-close callback, the finalizer and explicit
 * calls all go through Close, whose guard lets teardown run once.
 */
namespace ZALRIVO.CS.SBMasterUtils.ClientsServerComm
{
	using ZALRIVO.CS.SBMasterUtils.Interfaces;
	using ZALRIVO.CS.SBUtils;
	using System.Net.Sockets;

	public class SBMasterStubClient : SBMasterAbstractLocalClient
	{
		private TCPSocketClient m_SocketClient;
		private PcdRequestFactory m_PcdRequestFactory;
		private bool m_ServerConnectionOpen;

		public SBMasterStubClient(ISBMasterServer iISBMasterServer, Socket iConnectionSocket) : base(iISBMasterServer)
		{
			this.m_ISBMasterServer = iISBMasterServer;
			this.m_PcdRequestFactory = new PcdRequestFactory(new PcdRequestFactory.PcdRequestCreated(this.OnPcdRequestCreated), Globals.Logger);
			this.m_SocketClient = new TCPSocketClient(iConnectionSocket, new TCPSocketClient.OnDataReceived(this.OnDataReceived), new TCPSocketClient.OnConnectionClosed(this.OnConnectionClosed), false);
			this.m_ServerConnectionOpen = true;
			this.m_SocketClient.StartReceiving();
		}

		~SBMasterStubClient()
		{
			this.Close();
		}

		protected virtual void OnDataReceived(byte[] iBuffer, int iNBytes)
		{
			this.m_PcdRequestFactory.add(iBuffer, iNBytes);
		}

		protected virtual void OnConnectionClosed()
		{
			this.Close();
		}

		protected virtual void OnPcdRequestCreated(CRequest iRequest)
		{
			if (this.m_ISBMasterServer != null)
			{
				this.m_ISBMasterServer.ForwardRequest(iRequest, this);
			}
		}

		/// <summary>
		/// A null response is ignored and nothing is sent.
		/// </summary>
		public override void ForwardResponse(IRequest iResponse)
		{
			byte[] buffer;
			if (iResponse != null)
			{
				buffer = iResponse.ToByteArray();
				this.m_SocketClient.Send(buffer);
			}
		}

		public override void Close()
		{
			lock (this)
			{
				// The flag is checked and cleared under the lock, so only the first of several
				// concurrent Close calls proceeds.
				if (!this.m_ServerConnectionOpen)
				{
					return;
				}
				this.m_ServerConnectionOpen = false;
			}
			// Errors from closing the socket are swallowed so that base.Close still runs.
			try
			{
				this.m_SocketClient.Close();
			}
			catch
			{
			}
			base.Close();
		}
	}
}
