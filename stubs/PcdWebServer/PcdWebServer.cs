/*
 * STAND-IN for a PCD's own web server (the device 013 LibCgi talks to): a small HTTP server on
 * 127.0.0.1 that answers the CGI scripts the library calls (readVal, writeVal, OrderValues,
 * ReadFile, setValues, ftp.cgi, alarm.exe) and the web pages, from media, files and alarm lists
 * it keeps in memory. As "xx7" it knows the NT-PLC component (readVal NT-PLC,State answers the
 * PLC's state); as "classic" it answers "No such component found" there.
 * Run: mono PcdWebServer.exe [--port=8080] [--type=xx7|classic] [--password=rootpasswd]
 * Tests start it in-process: new PcdWebServer(0, true, "pw").Start(), then .Port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZALRIVO.Stubs {
    public partial class PcdWebServer : IDisposable {
        private readonly object sync = new object();
        private readonly bool xx7;
        private HttpListener listener;
        private Thread thread;
        private int port;

        /// <param name="port">TCP port on 127.0.0.1; 0 takes a free one.</param>
        /// <param name="xx7">true: the PCD knows NT-PLC (an xx7 PCD), false: a classic PCD.</param>
        /// <param name="password">web FTP password of the user root.</param>
        public PcdWebServer(int port, bool xx7, string password) {
            this.port = port;
            this.xx7 = xx7;
            this.ftpPassword = password;
            this.SeedMedia();
            this.SeedFiles();
            this.SeedAlarms();
        }

        public int Port { get { return this.port; } }

        public PcdWebServer Start() {
            if (this.port == 0) {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                this.port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            this.listener = new HttpListener();
            this.listener.Prefixes.Add("http://127.0.0.1:" + this.port + "/");
            this.listener.Prefixes.Add("http://localhost:" + this.port + "/");
            this.listener.Start();
            this.thread = new Thread(this.Serve) { IsBackground = true, Name = "PcdWebServer" };
            this.thread.Start();
            return this;
        }

        public void Dispose() {
            if (this.listener != null) { try { this.listener.Close(); } catch { } this.listener = null; }
        }

        private void Serve() {
            HttpListener l = this.listener;
            while (l != null && l.IsListening) {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); } catch { return; }
                try { this.Handle(ctx); } catch (Exception ex) { Console.Error.WriteLine("PcdWebServer: " + ex.Message); try { ctx.Response.Abort(); } catch { } }
            }
        }

        // the answer of a request: status and body
        private class Reply {
            public int Status = 200;
            public byte[] Body;
            public Reply(string text) { this.Body = Encoding.UTF8.GetBytes(text); }
            public Reply(int status, string text) : this(text) { this.Status = status; }
            public Reply(byte[] body) { this.Body = body; }
        }

        private void Handle(HttpListenerContext ctx) {
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q);
            string query = q < 0 ? "" : raw.Substring(q + 1);
            byte[] posted = null;
            if (ctx.Request.HasEntityBody) {
                using (MemoryStream ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); posted = ms.ToArray(); }
            }
            Reply reply;
            lock (this.sync) {
                this.UpdateAlarms();
                int cgi = path.IndexOf("/cgi-bin/", StringComparison.Ordinal);
                if (cgi < 0) reply = this.WebPage(Uri.UnescapeDataString(path));
                else {
                    switch (path.Substring(cgi + 9).ToLowerInvariant()) {
                    case "readval.exe": reply = new Reply(this.ReadVal(Uri.UnescapeDataString(query))); break;
                    case "writeval.exe": reply = new Reply(this.WriteVal(query)); break;
                    case "ordervalues.exe": reply = new Reply(this.OrderValues(query)); break;
                    case "readfile.exe": reply = new Reply(this.ReadFile(Uri.UnescapeDataString(query))); break;
                    case "setvalues.exe": reply = new Reply(this.SetValues(query)); break;
                    case "alarm.exe": reply = new Reply(this.AlarmCgi(query)); break;
                    case "ftp.cgi": reply = ctx.Request.HttpMethod == "POST" ? this.FtpPost(ctx.Request.ContentType, posted) : this.FtpGet(query); break;
                    default: reply = new Reply(404, "Not found"); break;
                    }
                }
                this.UpdateAlarms();
            }
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = "text/plain";
            ctx.Response.ContentLength64 = reply.Body.Length;
            ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            ctx.Response.OutputStream.Close();
        }

        public static int Main(string[] args) {
            int port = 8080;
            bool xx7 = true;
            string password = "rootpasswd";
            foreach (string a in args) {
                if (a.StartsWith("--port=")) port = int.Parse(a.Substring(7));
                else if (a.StartsWith("--type=")) xx7 = a.Substring(7).ToLowerInvariant() != "classic";
                else if (a.StartsWith("--password=")) password = a.Substring(11);
                else { Console.Error.WriteLine("usage: PcdWebServer.exe [--port=8080] [--type=xx7|classic] [--password=rootpasswd]"); return 2; }
            }
            using (PcdWebServer server = new PcdWebServer(port, xx7, password).Start()) {
                Console.WriteLine("PCD web server stand-in ({0}) on http://127.0.0.1:{1}/ ; web FTP user root. Ctrl+C stops it.", xx7 ? "xx7" : "classic", server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
