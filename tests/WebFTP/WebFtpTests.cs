using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace ZALRIVO.Tests.WebFTP
{
	/// <summary>The program on its default FTP root, the web pages folder that the build makes; a user "bob" with rights on /pub and a user "eve" without.</summary>
	public sealed class WebFtpProgram : IDisposable
	{
		public const int Port = 18086;
		public readonly string Root = Path.Combine(ProgramRun.Bin, "webpages") + "/";
		public readonly ProgramRun Run;

		public WebFtpProgram()
		{
			Assert.True(Directory.Exists(Root), Root + " is not made by the build");
			Directory.CreateDirectory(Root + "pub/list/sub");
			File.WriteAllText(Root + "pub/list/a.txt", "abc");
			string accounts = "{\"accounts\":[{\"name\":\"admin\",\"password\":\"adm\"},{\"name\":\"eve\",\"password\":\"pw\"}," +
				"{\"name\":\"bob\",\"password\":\"pw\",\"components\":{\"ZALRIVO.CS.WebFTPServer\":{\"hasFullAccess\":false,\"privileges\":[" +
				"{\"Directory\":\"/pub\",\"CanBrowse\":true,\"CanPush\":true,\"CanGet\":true,\"CanDel\":true,\"CanMkDir\":true,\"CanRmDir\":true,\"Recursive\":true}]}}}]}";
			string file = ProgramRun.TempFile("s.xml");
			File.WriteAllText(file, "<scssettings version=\"1.0\"><components>" +
				"<component id=\"ZALRIVO.CS.Core.AccountManager\"><accountmanager_settings><![CDATA[" + accounts + "]]></accountmanager_settings></component>" +
				"</components></scssettings>");
			Run = new ProgramRun("--httpPort=" + Port, "--configFile=" + file);
		}

		public void Dispose()
		{
			Run.Dispose();
			Directory.Delete(Root + "pub", true);
		}
	}

	[Collection("Program")]
	public class WebFtpTests : IClassFixture<WebFtpProgram>
	{
		private const string Ftp = "/cgi-bin/ftp.cgi";
		private readonly WebFtpProgram p;

		public WebFtpTests(WebFtpProgram p) { this.p = p; }

		/// <summary>Sends a request; returns the status code and the body.</summary>
		private static int Send(string pathAndQuery, out byte[] body, string contentType = null, byte[] post = null, string auth = null)
		{
			var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + WebFtpProgram.Port + pathAndQuery);
			if (auth != null)
				req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(auth));
			if (post != null)
			{
				req.Method = "POST";
				req.ContentType = contentType;
				using (Stream s = req.GetRequestStream())
					s.Write(post, 0, post.Length);
			}
			HttpWebResponse resp;
			try { resp = (HttpWebResponse)req.GetResponse(); }
			catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
			using (resp)
			using (var ms = new MemoryStream())
			{
				resp.GetResponseStream().CopyTo(ms);
				body = ms.ToArray();
				return (int)resp.StatusCode;
			}
		}

		private static string Get(string pathAndQuery)
		{
			byte[] body;
			Assert.Equal(200, Send(pathAndQuery, out body));
			return Encoding.UTF8.GetString(body);
		}

		[Fact]
		public void DirListsTheFolder()
		{
			Assert.Equal("d,sub,0,0\r\nf,a.txt,3,0\r\n", Get(Ftp + "?dir=/pub/list&usr=bob,pw"));
		}

		[Fact]
		public void GetDownloadsTheFile()
		{
			Assert.Equal("abc", Get(Ftp + "?get=a.txt&pwd=/pub/list&usr=bob,pw"));
		}

		[Theory]
		[InlineData("put1.bin", " starts with a space,\r\nends with -")]
		[InlineData("put2.bin", "line\r\nends with CR\r")]
		public void PutStoresTheUploadByteExact(string name, string content)
		{
			// A part without Content-Disposition comes first; it is skipped.
			string b = "XyZb0und";
			byte[] post = Encoding.ASCII.GetBytes("--" + b + "\r\nContent-Type: text/plain\r\n\r\nnoise\r\n" +
				"--" + b + "\r\nContent-Disposition: form-data; name=\"pwd\"\r\n\r\n/pub\r\n" +
				"--" + b + "\r\nContent-Disposition: form-data; name=\"usr\"\r\n\r\nbob,pw\r\n" +
				"--" + b + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + name + "\"\r\n" +
				"Content-Type: application/octet-stream\r\n\r\n" + content + "\r\n--" + b + "--\r\n");
			byte[] body;
			Assert.Equal(200, Send(Ftp, out body, "multipart/form-data; boundary=" + b, post));
			Assert.Equal(content, File.ReadAllText(p.Root + "pub/" + name));
		}

		[Fact]
		public void MkdirAndRmdirMakeAndRemoveTheFolder()
		{
			Get(Ftp + "?mkdir=new&pwd=/pub&usr=bob,pw");
			Assert.True(Directory.Exists(p.Root + "pub/new"));
			Get(Ftp + "?rmdir=new&pwd=/pub&usr=bob,pw");
			Assert.False(Directory.Exists(p.Root + "pub/new"));
		}

		[Fact]
		public void DelDeletesTheFile()
		{
			File.WriteAllText(p.Root + "pub/gone.txt", "x");
			Get(Ftp + "?del=gone.txt&pwd=/pub&usr=bob,pw");
			Assert.False(File.Exists(p.Root + "pub/gone.txt"));
			byte[] body;
			Assert.Equal(404, Send(Ftp + "?del=gone.txt&pwd=/pub&usr=bob,pw", out body));
		}

		[Fact]
		public void AUserWithoutTheRightIsRefused()
		{
			byte[] body;
			Assert.Equal(401, Send(Ftp + "?dir=/pub&usr=eve,pw", out body));
			Assert.Equal(401, Send(Ftp + "?get=a.txt&pwd=/&usr=bob,pw", out body));
		}

		[Fact]
		public void TheAccountPageListsThePrivilegesPage()
		{
			const string se = "/setup/comps/se/";
			byte[] body;
			Assert.Equal(200, Send(se + "ZALRIVO.CS.Core.AccountManager/GetPlugins", out body, auth: "admin:adm"));
			Assert.Equal("[ { \"Id\": \"ZALRIVO.CS.WebFTPServer\" }]", Encoding.UTF8.GetString(body));
			Assert.Equal(200, Send(se + "ZALRIVO.CS.WebFTPServer/privileges.html", out body, auth: "admin:adm"));
		}

		[Fact]
		public void TheSettingsPageMovesTheRoot()
		{
			const string se = "/setup/comps/se/ZALRIVO.CS.WebFTPServer/";
			string other = Path.GetDirectoryName(ProgramRun.TempFile("x")) + "/";
			Directory.CreateDirectory(other + "pub");
			File.WriteAllText(other + "pub/moved.txt", "m");
			byte[] body;
			Assert.Equal(200, Send(se + "settings.html", out body, auth: "admin:adm"));
			Assert.Equal(200, Send(se + "SetWebFTPServerSettings?useWebPagesDirAsRoot=0&rootDir=" + Uri.EscapeDataString(other), out body, auth: "admin:adm"));
			try
			{
				Assert.Equal("1\n0|" + other, Encoding.UTF8.GetString(body));
				Assert.Equal("f,moved.txt,1,0\r\n", Get(Ftp + "?dir=/pub&usr=bob,pw"));
			}
			finally
			{
				Send(se + "SetWebFTPServerSettings?useWebPagesDirAsRoot=1&rootDir=", out body, auth: "admin:adm");
			}
		}
	}
}
