/*
 * Stands in for the MiniHttpd library's HttpClient: one keep-alive connection. It reads each
 * request (request line, headers, a Content-Length body), raises the server's events and sends
 * the response. An exception that escapes the request handler and carries a string ResponseCode
 * (the application's own HttpRequestException) is answered with that status code; any other
 * with 500.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web;

namespace MiniHttpd
{
	public class HttpClient
	{
		private readonly HttpServer server;
		private readonly Socket socket;
		private readonly NetworkStream stream;
		private readonly IPAddress remoteAddress;
		private readonly int remotePort;
		private readonly byte[] buffer = new byte[8192];
		private int bufPos, bufLen;
		private volatile bool closed;

		internal HttpClient(HttpServer server, Socket socket)
		{
			this.server = server;
			this.socket = socket;
			this.stream = new NetworkStream(socket, false);
			IPEndPoint ep = (IPEndPoint)socket.RemoteEndPoint;
			remoteAddress = ep.Address;
			remotePort = ep.Port;
		}

		public HttpServer Server { get { return server; } }
		public IPAddress RemoteAddress { get { return remoteAddress; } }
		public int RemotePort { get { return remotePort; } }

		public bool IsConnected
		{
			get
			{
				if (closed)
					return false;
				try
				{
					return socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		internal Stream Stream { get { return stream; } }

		/// <summary>Closes the connection.</summary>
		public void Disconnect()
		{
			if (closed)
				return;
			closed = true;
			try { socket.Shutdown(SocketShutdown.Both); }
			catch (Exception) { }
			socket.Close();
		}

		internal void Run()
		{
			try
			{
				server.OnClientConnected(this);
				while (!closed)
				{
					if (!HandleOneRequest())
						break;
				}
			}
			catch (Exception)
			{
				// a broken or timed-out connection ends here
			}
			finally
			{
				Disconnect();
				server.OnClientDisconnected(this);
			}
		}

		/// <summary>Reads, dispatches and answers one request; false when the connection is to close.</summary>
		private bool HandleOneRequest()
		{
			string requestLine = ReadLine();
			while (requestLine != null && requestLine.Length == 0)
				requestLine = ReadLine();
			if (requestLine == null)
				return false;

			HttpRequest request = new HttpRequest(this);
			string line;
			while ((line = ReadLine()) != null && line.Length > 0)
			{
				int colon = line.IndexOf(':');
				if (colon <= 0)
					return Reject(request, "400");
				request.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
			}
			if (line == null)
				return false;

			string[] parts = requestLine.Split(' ');
			if (parts.Length != 3 || !parts[2].StartsWith("HTTP/"))
				return Reject(request, "400");
			request.Method = parts[0].ToUpperInvariant();
			request.HttpVersion = parts[2];
			try
			{
				string target = parts[1];
				if (target.StartsWith("/"))
				{
					string host = request.Headers["Host"];
					if (string.IsNullOrEmpty(host))
						host = server.LocalAddress + ":" + server.Port;
					target = "http://" + host + target;
				}
				request.Uri = new Uri(target);
			}
			catch (Exception)
			{
				return Reject(request, "400");
			}
			request.Query = HttpUtility.ParseQueryString(request.Uri.Query, Encoding.UTF8);
			ReadAuthorization(request);
			request.IfModifiedSince = ParseDate(request.Headers["If-Modified-Since"]);
			request.IfUnmodifiedSince = ParseDate(request.Headers["If-Unmodified-Since"]);

			long length = 0;
			string lenStr = request.Headers["Content-Length"];
			if (lenStr != null && (!long.TryParse(lenStr, NumberStyles.None, CultureInfo.InvariantCulture, out length)))
				return Reject(request, "400");
			if (length > server.MaxPostLength)
				return Reject(request, "413");
			MemoryStream body = new MemoryStream();
			if (!ReadBody(body, length))
				return false;
			body.Position = 0;
			request.PostData = body;

			HttpResponse response = request.Response;
			try
			{
				server.OnValidRequest(this, request);
			}
			catch (Exception ex)
			{
				if (response.HeadersSent)
					return false;
				response.ResponseCode = CodeOf(ex);
				response.ResponseContent = null;
				response.ContentLength = -1;
			}
			if (closed)
				return false;
			return response.Complete();
		}

		private bool Reject(HttpRequest request, string code)
		{
			try { server.OnInvalidRequest(this, request); }
			catch (Exception) { }
			request.HttpVersion = "HTTP/1.0";
			request.Response.ResponseCode = code;
			request.Response.Complete();
			return false;
		}

		/// <summary>The status code an exception carries in a string ResponseCode property, else 500.</summary>
		private static string CodeOf(Exception ex)
		{
			PropertyInfo p = ex.GetType().GetProperty("ResponseCode", typeof(string));
			if (p != null)
			{
				string code = p.GetValue(ex, null) as string;
				if (!string.IsNullOrEmpty(code))
					return code;
			}
			return "500";
		}

		private static void ReadAuthorization(HttpRequest request)
		{
			string auth = request.Headers["Authorization"];
			if (auth == null || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				return;
			try
			{
				string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
				int colon = pair.IndexOf(':');
				if (colon < 0)
					return;
				request.Username = pair.Substring(0, colon);
				request.Password = pair.Substring(colon + 1);
			}
			catch (FormatException)
			{
			}
		}

		private static DateTime ParseDate(string value)
		{
			DateTime date;
			if (value != null && DateTime.TryParse(value, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
				return date;
			return DateTime.MinValue;
		}

		private int ReadByte()
		{
			if (bufPos == bufLen)
			{
				bufLen = stream.Read(buffer, 0, buffer.Length);
				bufPos = 0;
				if (bufLen <= 0)
				{
					bufLen = 0;
					return -1;
				}
			}
			return buffer[bufPos++];
		}

		/// <summary>One header line without its CR LF, or null at the end of the stream.</summary>
		private string ReadLine()
		{
			StringBuilder sb = new StringBuilder();
			int b;
			while ((b = ReadByte()) != -1)
			{
				if (b == '\n')
				{
					if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
						sb.Length--;
					return sb.ToString();
				}
				sb.Append((char)b);
			}
			return null;
		}

		private bool ReadBody(Stream target, long length)
		{
			while (length > 0)
			{
				if (bufPos == bufLen)
				{
					bufLen = stream.Read(buffer, 0, buffer.Length);
					bufPos = 0;
					if (bufLen <= 0)
					{
						bufLen = 0;
						return false;
					}
				}
				int n = (int)Math.Min(length, bufLen - bufPos);
				target.Write(buffer, bufPos, n);
				bufPos += n;
				length -= n;
			}
			return true;
		}

		internal void WriteRaw(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
