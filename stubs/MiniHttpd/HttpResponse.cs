/*
 * Stands in for the MiniHttpd library's HttpResponse: status code, headers and content of the
 * answer to one request. It is sent when the handler returns, unless the handler starts chunked
 * output (BeginChunkedOutput) or sends the headers at once (BeginImmediateResponse).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MiniHttpd
{
	public class HttpResponse
	{
		private readonly HttpClient client;
		private readonly HttpRequest request;
		private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
		private bool chunked;
		private bool immediate;

		internal HttpResponse(HttpClient client, HttpRequest request)
		{
			this.client = client;
			this.request = request;
			ResponseCode = "200";
			ContentType = "text/html";
			ContentLength = -1;
		}

		public string ResponseCode { get; set; }
		public string ContentType { get; set; }
		/// <summary>Length of ResponseContent; -1 when not known.</summary>
		public long ContentLength { get; set; }
		public Stream ResponseContent { get; set; }

		internal bool HeadersSent { get; private set; }

		/// <summary>Sets a response header, replacing one of the same name.</summary>
		public void SetHeader(string name, string value)
		{
			headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
			headers.Add(new KeyValuePair<string, string>(name, value));
		}

		/// <summary>
		/// Sends the headers now and makes ResponseContent write to the client in chunks. False when
		/// the client cannot take chunks (HTTP/1.0): the content is then collected and sent at the end.
		/// </summary>
		public bool BeginChunkedOutput()
		{
			if (HeadersSent)
				return chunked;
			if (request.HttpVersion != "HTTP/1.1")
			{
				ResponseContent = new MemoryStream();
				return false;
			}
			chunked = true;
			SendHeaders(-1, request.KeepAlive);
			ResponseContent = new ChunkedStream(client.Stream);
			return true;
		}

		/// <summary>
		/// Sends the status line and headers now; what is written to ResponseContent afterwards goes
		/// straight to the client. The connection closes at the end unless ContentLength was set.
		/// </summary>
		public void BeginImmediateResponse()
		{
			if (HeadersSent)
				return;
			immediate = true;
			SendHeaders(ContentLength, request.KeepAlive && ContentLength >= 0);
			ResponseContent = client.Stream;
		}

		/// <summary>Sends what the handler left; true when the connection stays open.</summary>
		internal bool Complete()
		{
			bool keepAlive = request.KeepAlive;
			if (chunked)
			{
				ResponseContent.Flush();
				client.WriteRaw("0\r\n\r\n");
				return keepAlive;
			}
			if (immediate)
			{
				ResponseContent.Flush();
				return keepAlive && ContentLength >= 0;
			}

			int code = StatusNumber;
			Stream content = ResponseContent;
			bool noBody = code == 304 || code == 204 || (code >= 100 && code < 200);
			if (content == null && code >= 300 && !noBody)
			{
				ContentType = "text/html";
				content = new MemoryStream(Encoding.ASCII.GetBytes("<html><body><h1>" + code + " " + Reason(code) + "</h1></body></html>"));
			}
			try
			{
				long length;
				if (content == null || noBody)
					length = 0;
				else if (content.CanSeek)
				{
					content.Seek(0, SeekOrigin.Begin);
					length = content.Length;
				}
				else
				{
					length = ContentLength;
					if (length < 0)
						keepAlive = false;
				}
				SendHeaders(noBody ? -2 : length, keepAlive);
				if (content != null && !noBody && request.Method != "HEAD")
				{
					content.CopyTo(client.Stream);
				}
				client.Stream.Flush();
			}
			finally
			{
				if (content != null)
					content.Close();
			}
			return keepAlive;
		}

		private int StatusNumber
		{
			get
			{
				int code;
				string s = (ResponseCode ?? "200").Trim();
				int sp = s.IndexOf(' ');
				if (sp > 0)
					s = s.Substring(0, sp);
				return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out code) ? code : 500;
			}
		}

		/// <summary>length -1: chunked (or unknown), -2: no body and no length header.</summary>
		private void SendHeaders(long length, bool keepAlive)
		{
			int code = StatusNumber;
			StringBuilder sb = new StringBuilder();
			sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
			sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
			sb.Append("Server: ").Append(client.Server.ServerName).Append("\r\n");
			if (length != -2 && ContentType != null)
				sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
			if (length >= 0)
				sb.Append("Content-Length: ").Append(length).Append("\r\n");
			else if (length == -1 && chunked)
				sb.Append("Transfer-Encoding: chunked\r\n");
			foreach (KeyValuePair<string, string> h in headers)
				sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
			sb.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
			sb.Append("\r\n");
			HeadersSent = true;
			byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
			client.Stream.Write(bytes, 0, bytes.Length);
		}

		private static string Reason(int code)
		{
			switch (code)
			{
				case 200: return "OK";
				case 204: return "No Content";
				case 301: return "Moved Permanently";
				case 302: return "Found";
				case 304: return "Not Modified";
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 405: return "Method Not Allowed";
				case 413: return "Payload Too Large";
				case 500: return "Internal Server Error";
				case 503: return "Service Unavailable";
				default: return "Status " + code;
			}
		}

		/// <summary>Writes to the client in HTTP chunks; closing it leaves the connection open.</summary>
		private class ChunkedStream : Stream
		{
			private readonly Stream inner;

			public ChunkedStream(Stream inner)
			{
				this.inner = inner;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				if (count == 0)
					return;
				byte[] head = Encoding.ASCII.GetBytes(count.ToString("X", CultureInfo.InvariantCulture) + "\r\n");
				inner.Write(head, 0, head.Length);
				inner.Write(buffer, offset, count);
				inner.Write(new byte[] { 13, 10 }, 0, 2);
			}

			public override void Flush() { inner.Flush(); }
			public override bool CanRead { get { return false; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}
	}
}
