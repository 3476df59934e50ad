using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using ZALRIVO.CS.Utils.Logging;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer
{
	/// <summary>
	/// Implements ISocketListener interface.
	/// </summary>
	public class SocketListener : ALoggable, ISocketListener
	{
		private readonly IChannelFactory channelFactory;
		private readonly IChannelManager channelManager;
		private int port = 54719; // Default port.
		private IPAddress address = IPAddress.Loopback; // Default address.
		private bool listening;
		private readonly object locker = new object();
		private Socket socket;

		/// <summary>
		/// Construct instance of SocketListener.
		/// </summary>
		/// <param name="channelFactory">
		/// IChannelFactory instance to use when creating IChannel objects in OnClientConnect().
		/// Cannot be null.
		/// </param>
		/// <param name="channelManager">
		/// IChannelManager instance to hand-over newly created IChannel objects to.
		/// </param>
		[DebuggerStepThrough]
		public SocketListener(IChannelFactory channelFactory, IChannelManager channelManager)
		{
			if (channelFactory == null)
			{
				throw new ArgumentNullException("channelFactory");
			}

			if (channelManager == null)
			{
				throw new ArgumentNullException("channelManager");
			}
			this.channelFactory = channelFactory;
			this.channelManager = channelManager;
		}

		/// <summary>
		/// Interface selector for this listener.
		/// </summary>
		public IPAddress Address
		{
			[DebuggerStepThrough]
			get
			{
				return this.address;
			}

			[DebuggerStepThrough]
			set
			{
				if (listening)
				{
					throw new InvalidOperationException("Cannot change address while listening.");
				}

				// Address cannot be null.
				if (value == null)
				{
					throw new ArgumentNullException();
				}

				this.address = value;
			}
		}

		/// <summary>
		/// IP port to listen at.
		/// </summary>
		public int Port
		{
			[DebuggerStepThrough]
			get
			{
				return this.port;
			}

			[DebuggerStepThrough]
			set
			{
				if (listening)
				{
					throw new InvalidOperationException("Cannot change port while listening.");
				}

				// Port must be larger than 0 and smaller or equal to maximum TCP port number.
				if (value <= 0 || value > 65535)
				{
					throw new ArgumentOutOfRangeException();
				}

				this.port = value;
			}
		}

		/// <summary>
		/// Start listen with defined properties.
		/// </summary>
		public void Start()
		{
			// Ensure exclusive access.
			lock (locker)
			{
				if (this.listening)
				{
					throw new InvalidOperationException("Already listening.");
				}

				try
				{
					// Create listen socket.
					socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					// Bind listen socket.
					socket.Bind(new IPEndPoint(address, port));
					// Start listening for new incomming clients.
					socket.Listen(10);
					// Accept new clients asynchronously.
					socket.BeginAccept(OnClientConnected, socket);

					// Now in listening state.
					this.listening = true;
					Log(LogMessageType.Info,"Now Listeing on: {0}: {1}", address, port);
				}
				catch(Exception ex)
				{
					Log(LogMessageType.Error,"Error while creating listen socket: {0}", ex.Message);
					if (socket != null)
					{
						socket.Close();
						socket = null;
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Stops listen if it was successfully statred.
		/// </summary>
		public void Stop()
		{
			// Ensure exclusive access.
			lock (locker)
			{
				if (!this.listening)
				{
					Log(LogMessageType.Debug, "Cannot stop if Start() was not successful.");
					throw new InvalidOperationException("Not listening.");
				}

				socket.Close();
				socket = null;
				listening = false;
				Log(LogMessageType.Info,"No longer listening.");
			}
		}

		/// <summary>
		/// Handler to call when a new client has connected.
		/// </summary>
		/// <param name="ar">Defines asynchronous results.</param>
		private void OnClientConnected(IAsyncResult ar)
		{
			Socket listenSocket = (Socket) ar.AsyncState;

			Log(LogMessageType.Trace, "A new client connected.");

			// Ensure exclusive access with other processes.
			lock (locker)
			{
				if (!this.listening)
				{
					return;
				}

				Socket clientSocket = null;

				try
				{
					// Create new connection/channel to client.
					clientSocket = listenSocket.EndAccept(ar);
					IChannel channel = channelFactory.CreateChannel(clientSocket);
					// Hand new channel over to ChannelManager.
					channelManager.AddChannel(channel);
					Log(LogMessageType.Trace, "Client '{0}' sucessfully handed over to ChannelManager.", clientSocket.RemoteEndPoint);
				}
				catch (Exception ex)
				{
					string endpoint = "n/a";
					try
					{
						endpoint = clientSocket.RemoteEndPoint.ToString();
					}
					catch
					{
						// Ignore.
					}

					Log(LogMessageType.Error, "Client '{0}' could not be added to channel manager: {1}", endpoint, ex.Message);
					if (clientSocket != null)
					{
						clientSocket.Close();
					}
				}

				// Wait for next client to connect.
				try
				{
					listenSocket.BeginAccept(OnClientConnected, listenSocket);
					Log(LogMessageType.Trace, "Waiting for new incomming client.");
				}
				catch(Exception ex)
				{
					Log(LogMessageType.Error, "Error while calling BeginAccept: {0}", ex.Message);
				}
			}
		}

		/// <summary>
		/// Wrapper around ALoggable.Log() to add listener specific identifications.
		/// </summary>
		/// <param name="type">Type of message, see Log.LogMessageType.</param>
		/// <param name="fmtMsg">Formatted message acc to printf().</param>
		/// <param name="objects">Objects to format into fmtMsg.</param>
		[DebuggerStepThrough]
		protected override void Log(LogMessageType type, string fmtMsg, params Object[] objects)
		{
			base.Log(type, "SocketListener> " + fmtMsg, objects);
		}
	}
}
