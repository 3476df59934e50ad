using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ZALRIVO.Tests.WebServer
{
	/// <summary>The web server, file server and setup pages of the running program, through HTTP.</summary>
	[Collection("Program")]
	public class WebServerTests
	{
		private const string Se = "/setup/comps/se/";

		/// <summary>Starts the program on a free HTTP port; with a web root when one is given.</summary>
		private static ProgramRun Start(out string baseUrl, string webRoot = null)
		{
			string config = ProgramRun.TempFile("s.xml");
			if (webRoot != null)
				File.WriteAllText(config, "<scssettings version=\"1.0\"><components><component id=\"ZALRIVO.CS.FileServer\">" +
					"<fileserver_settings webRoot=\"" + webRoot + "/\" allowDirectoryListing=\"True\" /></component></components></scssettings>");
			int port = ProgramRun.FreePort();
			baseUrl = "http://127.0.0.1:" + port;
			return new ProgramRun("--httpPort=" + port, "--configFile=" + config);
		}

		/// <summary>Status code and body of a request; post is a url-encoded body.</summary>
		private static string Http(string url, out int code, string post = null, string auth = null, DateTime? ifModifiedSince = null, string header = null)
		{
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.AllowAutoRedirect = false;
			if (auth != null)
				req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));
			if (ifModifiedSince != null)
				req.IfModifiedSince = ifModifiedSince.Value;
			if (header != null)
				req.Headers.Add(header);
			if (post != null)
			{
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				byte[] body = Encoding.UTF8.GetBytes(post);
				using (var s = req.GetRequestStream())
					s.Write(body, 0, body.Length);
			}
			HttpWebResponse resp;
			try { resp = (HttpWebResponse)req.GetResponse(); }
			catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
			using (resp)
			{
				code = (int)resp.StatusCode;
				return new StreamReader(resp.GetResponseStream()).ReadToEnd();
			}
		}

		private static string Get(string url, int expectedCode)
		{
			int code;
			string body = Http(url, out code);
			Assert.True(expectedCode == code, url + " gave " + code + ":\n" + body);
			return body;
		}

		[Fact]
		public void ServesTheStartPageFilesNotModifiedListingsAndTheNotFoundPage()
		{
			string root = Path.GetDirectoryName(ProgramRun.TempFile("x"));
			Directory.CreateDirectory(Path.Combine(root, "sub"));
			File.WriteAllText(Path.Combine(root, "hello.txt"), "hello web");
			File.WriteAllText(Path.Combine(root, "sub", "a.txt"), "a");
			Directory.CreateDirectory(Path.Combine(root, "d<i>"));
			File.WriteAllText(Path.Combine(root, "d<i>", "n<b>.txt"), "n");
			string b;
			using (Start(out b, root))
			{
				Assert.Contains("<a href=\"/setup\">", Get(b + "/", 200));
				Assert.Equal("hello web", Get(b + "/hello.txt", 200));
				int code;
				Assert.Equal("", Http(b + "/hello.txt", out code, ifModifiedSince: DateTime.Now));
				Assert.Equal(304, code);
				Assert.Equal("hello web", Http(b + "/hello.txt", out code, header: "If-Unmodified-Since: " + DateTime.UtcNow.ToString("R")));
				Assert.Equal(200, code);
				string listing = Get(b + "/d%3Ci%3E/", 200);
				Assert.Contains("Index of /d&lt;i&gt;/", listing);
				Assert.Contains(">n&lt;b&gt;.txt</a>", listing);
				Assert.DoesNotContain("<i>", listing);
				Assert.Contains("a.txt</a>", Get(b + "/sub/", 200));
				Assert.Contains("decodeURIComponent('Not%20Found')", Get(b + "/missing.txt", 404));
				Assert.Contains(Uri.EscapeDataString("/no&lt;b&gt;"), Get(b + "/no%3Cb%3E", 404));
				Assert.Contains("/__scs__/style.css", Get(b + "/~scs~/config/", 200));
			}
		}

		[Fact]
		public void SetupChangesAWebServerSetting()
		{
			string b;
			using (Start(out b))
			{
				int code;
				Http(b + "/setup", out code);
				Assert.Equal(302, code);
				string web = b + Se + "ZALRIVO.CS.WebServer/";
				Assert.EndsWith("|0", Get(web + "GetWebServerSettings", 200));
				Assert.StartsWith("1|", Get(web + "SetWebServerSettings?allowDirListing=1", 200));
				Assert.EndsWith("|1", Get(web + "GetWebServerSettings", 200));
			}
		}

		[Fact]
		public void AnAdminPasswordGuardsTheSetupArea()
		{
			string b;
			using (Start(out b))
			{
				string acm = b + Se + "ZALRIVO.CS.Core.AccountManager/";
				int code;
				string reply = Http(acm + "SetSettings", out code, "settings=" + Uri.EscapeDataString("{\"accounts\":[{\"name\":\"admin\",\"password\":\"s3cret\"}]}"));
				Assert.Contains("\"success\": true", reply);
				Http(b + "/setup/SetupComponentInfo", out code);
				Assert.Equal(401, code);
				Http(b + "/setup/SetupComponentInfo", out code, auth: "admin:wrong");
				Assert.Equal(401, code);
				Assert.Contains("ZALRIVO.CS.WebServer|0", Http(b + "/setup/SetupComponentInfo", out code, auth: "admin:s3cret"));
				Assert.Contains("ZALRIVO.Net", Get(b + "/setup/public/ServerString", 200));
			}
		}

		[Fact]
		public void ShutdownOnThePageStopsTheProgram()
		{
			string b;
			using (var run = Start(out b))
			{
				Assert.Equal("Shutdown complete.", Get(b + Se + "ZALRIVO.CS.Core.Loader/Shutdown", 200));
				Assert.True(run.WaitForExit(20000));
			}
		}
	}
}
