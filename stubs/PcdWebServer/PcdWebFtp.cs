/*
 * STAND-IN for a PCD's web FTP (ftp.cgi: dir, get, del, mkdir, rmdir, and the multipart POST
 * that stores a file) and for the web pages it serves from each device's WEBPAGES folder.
 * The root holds the devices (one, FLASH, file system 0); the user is root with the password
 * given on the command line. Answers: 400 bad request, 403 wrong user or not allowed, 404 not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZALRIVO.Stubs {
    public partial class PcdWebServer {
        private readonly string ftpPassword;
        private readonly SortedSet<string> dirs = new SortedSet<string>(StringComparer.Ordinal);
        private readonly SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);

        private void SeedFiles() {
            this.dirs.Add("FLASH");
            this.dirs.Add("FLASH/WEBPAGES");
            this.files["FLASH/WEBPAGES/index.html"] = Encoding.UTF8.GetBytes("<html><body>PCD web server stand-in</body></html>");
        }

        private static string Norm(string path) {
            return string.Join("/", (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string Parent(string path) {
            int i = path.LastIndexOf('/');
            return i < 0 ? "" : path.Substring(0, i);
        }

        private static string Child(string dir, string name) {
            return dir.Length == 0 ? name : dir + "/" + name;
        }

        private bool IsDir(string path) { return path.Length == 0 || this.dirs.Contains(path); }

        // "user,password"; null when allowed, else the refusal
        private Reply CheckUser(string usr) {
            if (usr == null) return new Reply(400, "missing usr");
            int comma = usr.IndexOf(',');
            if (comma < 0) return new Reply(400, "missing password");
            if (usr.Substring(0, comma) != "root" || usr.Substring(comma + 1) != this.ftpPassword) return new Reply(403, "Forbidden");
            return null;
        }

        private Reply FtpGet(string query) {
            Dictionary<string, string> args = new Dictionary<string, string>();
            foreach (string pair in query.Split('&')) {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string raw = eq < 0 ? "" : pair.Substring(eq + 1);
                // usr is user and password, each escaped, joined by a comma
                args[key] = key == "usr" ? string.Join(",", raw.Split(new[] { ',' }, 2).Select(Uri.UnescapeDataString)) : Uri.UnescapeDataString(raw);
            }
            string usr;
            args.TryGetValue("usr", out usr);
            Reply refused = this.CheckUser(usr);
            if (refused != null) return refused;
            string pwd;
            if (!args.TryGetValue("pwd", out pwd)) return new Reply(400, "missing pwd");
            string dir = Norm(pwd);
            if (!this.IsDir(dir)) return new Reply(404, "no such folder");
            string name;
            if (args.ContainsKey("dir")) {
                StringBuilder sb = new StringBuilder();
                foreach (string d in this.dirs.Where(d => Parent(d) == dir && d != dir))
                    sb.Append(dir.Length == 0 ? "d," + d + ",0\r\n" : "d," + d.Substring(dir.Length + 1) + ",0,root\r\n");
                foreach (KeyValuePair<string, byte[]> f in this.files.Where(f => Parent(f.Key) == dir))
                    sb.Append("f," + f.Key.Substring(dir.Length + 1) + "," + f.Value.Length + ",root\r\n");
                return new Reply(sb.ToString());
            }
            if (args.TryGetValue("get", out name)) {
                byte[] data;
                return this.files.TryGetValue(Child(dir, name), out data) ? new Reply(data) : new Reply(404, "no such file");
            }
            if (args.TryGetValue("del", out name)) {
                if (!this.files.Remove(Child(dir, name))) return new Reply(404, "no such file");
                return new Reply("");
            }
            if (args.TryGetValue("mkdir", out name)) {
                if (dir.Length == 0) return new Reply(403, "the root holds the devices only");
                if (name.Length == 0 || name.Contains("/") || this.dirs.Contains(Child(dir, name)) || this.files.ContainsKey(Child(dir, name))) return new Reply(400, "cannot create");
                this.dirs.Add(Child(dir, name));
                return new Reply("");
            }
            if (args.TryGetValue("rmdir", out name)) {
                string path = Child(dir, name);
                if (dir.Length == 0) return new Reply(403, "the root holds the devices only");
                if (!this.dirs.Contains(path)) return new Reply(404, "no such folder");
                if (this.dirs.Any(d => Parent(d) == path) || this.files.Keys.Any(f => Parent(f) == path)) return new Reply(400, "folder not empty");
                this.dirs.Remove(path);
                return new Reply("");
            }
            return new Reply(400, "unknown request");
        }

        // multipart/form-data with the fields pwd, usr and file
        private Reply FtpPost(string contentType, byte[] body) {
            int b = contentType == null ? -1 : contentType.IndexOf("boundary=", StringComparison.Ordinal);
            if (b < 0 || body == null) return new Reply(400, "not multipart");
            Encoding latin1 = Encoding.GetEncoding(28591); // one char per byte, so file bytes pass unchanged
            string text = latin1.GetString(body);
            string boundary = "--" + contentType.Substring(b + 9).Trim('"');
            Dictionary<string, string> fields = new Dictionary<string, string>();
            string fileName = null;
            byte[] fileData = null;
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None)) {
                int head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (head < 0) continue;
                string headers = part.Substring(0, head);
                string content = part.Substring(head + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                string name = HeaderParam(headers, "name");
                if (name == null) continue;
                string fn = HeaderParam(headers, "filename");
                if (fn != null) { fileName = Encoding.UTF8.GetString(latin1.GetBytes(fn)); fileData = latin1.GetBytes(content); }
                else fields[name] = Encoding.UTF8.GetString(latin1.GetBytes(content));
            }
            string usr, pwd;
            fields.TryGetValue("usr", out usr);
            Reply refused = this.CheckUser(usr);
            if (refused != null) return refused;
            if (!fields.TryGetValue("pwd", out pwd) || fileName == null || fileName.Length == 0) return new Reply(400, "missing pwd or file");
            string dir = Norm(pwd);
            if (dir.Length == 0) return new Reply(403, "the root holds the devices only");
            if (!this.IsDir(dir)) return new Reply(404, "no such folder");
            this.files[Child(dir, fileName)] = fileData;
            return new Reply("");
        }

        private static string HeaderParam(string headers, string param) {
            string key = " " + param + "=\"";
            int i = headers.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) i = headers.IndexOf(";" + param + "=\"", StringComparison.Ordinal);
            if (i < 0) return null;
            int start = i + key.Length;
            int end = headers.IndexOf('"', start);
            return end < 0 ? null : headers.Substring(start, end - start);
        }

        // formatting file system 0 empties the device FLASH
        private void FormatDevice() {
            foreach (string f in this.files.Keys.Where(f => f.StartsWith("FLASH/")).ToList()) this.files.Remove(f);
            this.dirs.RemoveWhere(d => d.StartsWith("FLASH/"));
        }

        // a page: the file of that name in a device's WEBPAGES folder
        private Reply WebPage(string path) {
            string name = Norm(path);
            if (name.Length == 0) name = "index.html";
            foreach (string device in this.dirs.Where(d => !d.Contains("/")))
                if (this.files.ContainsKey(device + "/WEBPAGES/" + name)) return new Reply(this.files[device + "/WEBPAGES/" + name]);
            return new Reply(404, "Not found");
        }
    }
}
