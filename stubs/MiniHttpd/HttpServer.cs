/*
 * Stands in for the MiniHttpd library's HttpServer (no package registry serves MiniHttpd).
 * A small HTTP/1.1 server on a TcpListener: one thread accepts, one thread per connection
 * reads requests and hands each to ValidRequestReceived; only the members the web server calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MiniHttpd
{
	public delegate void ClientEventHandler(object sender, ClientEventArgs e);
	public delegate void RequestEventHandler(object sender, RequestEventArgs e);

	public class HttpServer
	{
		private readonly IPAddress localAddress;
		private int port;
		private TcpListener listener;
		private volatile bool running;
		private readonly List<HttpClient> clients = new List<HttpClient>();

		public HttpServer(IPAddress localAddress, int port)
		{
			this.localAddress = localAddress;
			this.port = port;
			ServerName = "MiniHttpd";
			MaxPostLength = 4 * 1024 * 1024;
		}

		public IPAddress LocalAddress { get { return localAddress; } }
		public int Port { get { return port; } }
		public string ServerName { get; set; }
		public TextWriter Log { get; set; }
		public bool LogConnections { get; set; }
		public bool LogRequests { get; set; }
		public long MaxPostLength { get; set; }

		public event ClientEventHandler ClientConnected;
		public event ClientEventHandler ClientDisconnected;
		public event RequestEventHandler ValidRequestReceived;
		public event RequestEventHandler InvalidRequestReceived;

		/// <summary>Binds the port (throws when it is taken) and starts accepting clients.</summary>
		public void Start()
		{
			listener = new TcpListener(localAddress, port);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			running = true;
			Thread t = new Thread(AcceptLoop);
			t.IsBackground = true;
			t.Name = "MiniHttpd:" + port;
			t.Start();
		}

		/// <summary>Stops listening and closes every open connection.</summary>
		public void Stop()
		{
			running = false;
			if (listener != null)
				listener.Stop();
			HttpClient[] open;
			lock (clients)
				open = clients.ToArray();
			foreach (HttpClient c in open)
				c.Disconnect();
		}

		private void AcceptLoop()
		{
			while (running)
			{
				Socket socket;
				try
				{
					socket = listener.AcceptSocket();
				}
				catch (Exception)
				{
					if (!running)
						return;
					Thread.Sleep(10);
					continue;
				}
				HttpClient client = new HttpClient(this, socket);
				lock (clients)
					clients.Add(client);
				Thread t = new Thread(client.Run);
				t.IsBackground = true;
				t.Start();
			}
		}

		internal void OnClientConnected(HttpClient client)
		{
			ClientEventHandler h = ClientConnected;
			if (h != null)
				h(this, new ClientEventArgs(client));
		}

		internal void OnClientDisconnected(HttpClient client)
		{
			lock (clients)
				clients.Remove(client);
			ClientEventHandler h = ClientDisconnected;
			if (h != null)
				h(this, new ClientEventArgs(client));
		}

		internal void OnValidRequest(HttpClient client, HttpRequest request)
		{
			RequestEventHandler h = ValidRequestReceived;
			if (h != null)
				h(this, new RequestEventArgs(client, request));
		}

		internal void OnInvalidRequest(HttpClient client, HttpRequest request)
		{
			RequestEventHandler h = InvalidRequestReceived;
			if (h != null)
				h(this, new RequestEventArgs(client, request));
		}
	}

	public class ClientEventArgs : EventArgs
	{
		private readonly HttpClient client;

		public ClientEventArgs(HttpClient client)
		{
			this.client = client;
		}

		public HttpClient HttpClient { get { return client; } }
	}

	public class RequestEventArgs : EventArgs
	{
		private readonly HttpClient client;
		private readonly HttpRequest request;

		public RequestEventArgs(HttpClient client, HttpRequest request)
		{
			this.client = client;
			this.request = request;
		}

		public HttpClient HttpClient { get { return client; } }
		public HttpRequest Request { get { return request; } }
	}
}
