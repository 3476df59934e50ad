/*
 * Stands in for the MiniHttpd library's HttpRequest: what the client sent, parsed, and the
 * response that goes back for it.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace MiniHttpd
{
	public class HttpRequest
	{
		private readonly HttpClient client;
		private readonly HttpResponse response;
		private readonly NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

		internal HttpRequest(HttpClient client)
		{
			this.client = client;
			this.response = new HttpResponse(client, this);
			Query = new NameValueCollection();
			IfModifiedSince = DateTime.MinValue;
			IfUnmodifiedSince = DateTime.MinValue;
			PostData = new MemoryStream();
		}

		public HttpClient Client { get { return client; } }
		public HttpResponse Response { get { return response; } }
		public NameValueCollection Headers { get { return headers; } }

		public Uri Uri { get; internal set; }
		public string Method { get; internal set; }
		public string HttpVersion { get; internal set; }
		public NameValueCollection Query { get; internal set; }
		/// <summary>User name of a Basic Authorization header, else null.</summary>
		public string Username { get; internal set; }
		/// <summary>Password of a Basic Authorization header, else null.</summary>
		public string Password { get; internal set; }
		/// <summary>The If-Modified-Since date in UTC, DateTime.MinValue when not sent.</summary>
		public DateTime IfModifiedSince { get; internal set; }
		/// <summary>The If-Unmodified-Since date in UTC, DateTime.MinValue when not sent.</summary>
		public DateTime IfUnmodifiedSince { get; internal set; }
		/// <summary>The request body (positioned at its start).</summary>
		public Stream PostData { get; internal set; }

		internal bool KeepAlive
		{
			get
			{
				string conn = headers["Connection"];
				if (HttpVersion == "HTTP/1.1")
					return !string.Equals(conn, "close", StringComparison.OrdinalIgnoreCase);
				return string.Equals(conn, "keep-alive", StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
