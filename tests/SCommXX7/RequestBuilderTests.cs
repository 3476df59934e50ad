using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.WebConnect.Comm.Legacy;

namespace ZALRIVO.Tests.SCommXX7
{
	public class RequestBuilderTests
	{
		// A POST that WebConnect received for station "Station 1".
		private class PostRequest : IHttpRequest
		{
			public IHttpResponse Response { get { return null; } }
			public string ServerName { get { return "127.0.0.1"; } }
			public string DecodedAbsoluteUri { get { return Uri.UnescapeDataString (Uri.AbsolutePath); } }
			public Uri Uri { get; } = new Uri ("http://127.0.0.1:8080/Station%201/cgi/form.htm?x=1");
			public NameValueCollection Query { get; } = new NameValueCollection { { "x", "1" } };
			public NameValueCollection Headers { get; } = new NameValueCollection { { "Host", "127.0.0.1:8080" }, { "Content-Length", "3" } };
			public string Username { get { return null; } }
			public string Password { get { return null; } }
			public bool HasAdminRights { get { return false; } }
			public LitJson.JsonData GetAccountData (IComponent comp) { return null; }
			public bool IsClientConnected { get { return true; } }
			public DateTime IfModifiedSince { get { return DateTime.MinValue; } }
			public DateTime IfUnmodifiedSince { get { return DateTime.MinValue; } }
			public string Method { get { return "POST"; } }
			public string ClientEndpoint { get { return "127.0.0.1:40000"; } }
			public string HttpVersion { get { return "1.1"; } }
			public string GetPostVar (string name) { return null; }
			public Stream PostData { get; } = new MemoryStream (Encoding.ASCII.GetBytes ("a=b"));
			public void Disconnect () {}
			public string UrlDecode (string str) { return Uri.UnescapeDataString (str); }
			public string UrlEncode (string str) { return Uri.EscapeDataString (str); }
		}

		private static string Build (RequestFeatures features)
		{
			return Encoding.ASCII.GetString (RequestBuilder.BuildRequest (new PostRequest (), features, "Station 1"));
		}

		[Fact]
		public void EachFlagChangesItsPartOfTheRequest ()
		{
			Assert.Equal ("POST http://127.0.0.1:8080/Station%201/cgi/form.htm?x=1 HTTP/1.1\r\nHost: 127.0.0.1:8080\r\nContent-Length: 3\r\n\r\na=b",
				Build ((RequestFeatures) 0));
			Assert.Equal ("POST http://127.0.0.1:8080/cgi/form.htm?x=1 HTTP/1.1\r\nHost: 127.0.0.1:8080\r\nContent-Length: 3\r\n\r\na=b",
				Build (RequestFeatures.RemovePortalCode));
			Assert.Equal ("POST /Station%201/cgi/form.htm?x=1 HTTP/1.1\r\nHost: 127.0.0.1:8080\r\nContent-Length: 3\r\n\r\na=b",
				Build (RequestFeatures.RemovePrefix));
			Assert.Equal ("POST http://127.0.0.1:8080/Station%201/cgi/form.htm?x=1 HTTP/1.1\nHost: 127.0.0.1:8080\nContent-Length: 3\n\na=b",
				Build (RequestFeatures.ReplaceCrLf));
			// as XX7SCommConnection.GetResource asks for it
			Assert.Equal ("POST /cgi/form.htm?x=1 HTTP/1.1\nHost: 127.0.0.1:8080\nContent-Length: 3\n\na=b",
				Build (RequestFeatures.RemovePortalCode | RequestFeatures.RemovePrefix | RequestFeatures.ReplaceCrLf));
		}
	}
}
