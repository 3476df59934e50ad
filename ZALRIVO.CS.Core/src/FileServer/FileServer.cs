/*
 * Serves static files over HTTP from a configurable web-root directory, from an
 * application-relative resource folder and from resources embedded in the assembly. A caller first
 * asks CanHandleWebRequest whether a request can be answered, then calls HandleWebRequest.
 * HandleWebRequest maps the URI to a disk path, rejects paths outside their base directory, and
 * then tries a direct file, a file of the same name in the web root, an index page or a directory
 * listing. Requests that match nothing on disk fall back to embedded resources. All path work
 * reads the shared settings object created in DoStart, so the component must be started before any
 * request or property access.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using System.IO;
using System.Net;
using System.Reflection;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.FileServer;


namespace ZALRIVO.CS.Core.FileServer {
	public class FileServer : AComponent, IFileServer, IWebContentProvider, ILogSource, ILoadable {

		private const string ID = "ZALRIVO.CS.FileServer";

		private const string NAME = "Web File Server";

		private const int PRIO = 50;

		private const bool START_BY_DEFAULT = true;

		private const bool DISABLABLE = false;

		private const string SHORT_LOG_NAME = "WFS";


		// Place to store resources inside the executing assembly
		private const string RESOURCE_PATH = "ZALRIVO.CS.Core.Resources.Web.";

		private const int WEB_CONTENT_PRIO = 200;

		// Prefix for static reource routes
		private const string SCS_RESOURCE_PREFIX = "/~scs~/";

		// Place where static ressources are located.
		private const string SCS_RESOURCE_DIR = "webresources";

		// Default index pages
		private static readonly string[] indexPages = {"index.html", "index.htm", "start.html", "start.htm", "default.html", "default.htm"};

		// The Loader, GUI, etc.
		private ILoader loader;

		// Settings, like Directory, etc
		private FileServerMemento settings;


		public FileServer()
			: base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE) {
		}

		/// <summary>
		/// Subscribing here relays web-root changes from the settings to WebPagesDirChanged
		/// listeners. DoStop removes the handler and clears settings, so members that read settings
		/// fail until the next start.
		/// </summary>
		protected override void DoStart(ILoader loader) {
			this.loader = loader;
			settings = new FileServerMemento(loader, this, this);

			settings.WebRootChanged += FireWebPagesDirChanged;
		}

		protected override void DoStop() {
			settings.WebRootChanged -= FireWebPagesDirChanged;
			settings = null;
		}

		#region ILogSource
		public string ShortLogName {
			get { return SHORT_LOG_NAME; }
		}

		public LogMessageType DefaultEnabledLogMessageTypes {
			get { return LogMessageType.All; }
		}

		public LogMessageType SendsLogMessageTypes {
			get { return LogMessageType.Warning | LogMessageType.Debug | LogMessageType.Trace; }
		}
		#endregion


		public int WebContentPriority {
			get {
				return WEB_CONTENT_PRIO;
			}
		}

		/// <summary>
		/// Only checks whether a request can be served and delivers nothing. Unlike
		/// HandleWebRequest, it does not run the containment check. For "/__scs__/" paths the
		/// embedded resource stream is opened just to test that it exists, then closed. With
		/// lookInRoot, a bare file name such as "a.css" found in the web root, or any index page
		/// there, also counts as a match.
		/// </summary>
		public RequestHandableResponse CanHandleWebRequest(IHttpRequest request, bool lookInRoot) {
			string localPath = request.UrlDecode(GetLocalPath(request.Uri));
			string absPath = request.DecodedAbsoluteUri;

			string rootFile = settings.WebRoot + Path.GetFileName(localPath);

			loader.Logger.Log(this, LogMessageType.Trace,
				"LocalPath: {0}, AbsPath: {1}, RootFile: {2}",
				localPath, absPath, rootFile);


			// Special routes here
			switch (absPath) {
				case "/favicon.ico":
					return RequestHandableResponse.CanHandleRequest;
			}
			Stream webResource = GetWebResource(absPath);

			if (File.Exists(localPath) || GetIndexFileForPath(localPath) != null || webResource != null ||
					(lookInRoot && (File.Exists(rootFile) || GetIndexFileForPath(settings.WebRoot) != null))) {
				if (webResource != null) {
					webResource.Close();
				}
				return RequestHandableResponse.CanHandleRequest;
			}

			return RequestHandableResponse.CanHandleButNoFileFound;
		}

		/// <summary>
		/// Reads the file for the request, throws exeption on fatal errors.
		/// </summary>
		/// <param name="request">Currect request object</param>
		/// <param name="lookInRoot">If true, the root webpages dir should be looked into too. If not, only that directory with the sub-folders is examined.</param>
		public void HandleWebRequest(IHttpRequest request, bool lookInRoot) {
			string localPath = request.UrlDecode(GetLocalPath(request.Uri));
			string absPath = request.DecodedAbsoluteUri;

			// Resolves the path and rejects it unless it stays within the web root, or within the
			// webresources folder for "/~scs~/" URLs, so ".." segments cannot reach other files.
			if (!IsInsideDirectory(localPath, GetBaseDirectory(request.Uri))) {
				throw new HttpRequestException("404");
			}

			string rootFile = settings.WebRoot + Path.GetFileName(localPath);

			// RootFile -> Check the web root directory and see if a file is there
			if (File.Exists(localPath)) {
				DeliverFile(request, localPath);
				return;
			} else if (lookInRoot && File.Exists(rootFile)) {
				DeliverFile(request, rootFile);
				return;
			} else if (Directory.Exists(localPath)) {
				// A directory URL without a trailing slash is redirected to the slashed form.
				// Relative links in index pages and listings then resolve inside the directory,
				// and GetIndexFileForPath gets a path that already ends in a separator.
				if (!localPath.EndsWith(Path.DirectorySeparatorChar.ToString())) {
					throw new MovedException(request.Uri + "/");
				} else {
					string indexPage = GetIndexFileForPath(localPath);
					if (indexPage != null) {
						DeliverFile(request, indexPage);
						return;
					}
					if (lookInRoot) {
						if ((indexPage = GetIndexFileForPath(settings.WebRoot)) != null) {
							DeliverFile(request, indexPage);
							return;
						}
					}
				}
				DeliverDirectoryListing(request, localPath);
				return;
			} else if (absPath == "/favicon.ico") {
				request.Response.SendFileFromAssembly(RESOURCE_PATH + "FileServer.favicon.ico");
			} else if (absPath.StartsWith("/__scs__/")) {
				// Example: "/__scs__/css/site.css" becomes resource
				// "ZALRIVO.CS.Core.Resources.Web.__scs__.css.site.css".
				request.Response.SendFileFromAssembly(RESOURCE_PATH + absPath.Substring(1).Replace('/', '.'));
			} else {
				// File not found.
				throw new HttpRequestException("404");
			}
			return;
		}

		public string WebPagesDirectory {
			get {
				return settings.WebRoot;
			}
			// Adds a trailing separator ("C:\web" becomes "C:\web\") because GetLocalPath and
			// GetIndexFileForPath join file names to the root by plain concatenation. A missing
			// directory is created first. If creation fails, the old root is kept and an exception
			// carrying the old path is thrown.
			set {
				loader.Logger.Log(this, LogMessageType.Debug, "Setting WebPagesDirectory from '{0}' to '{1}'", settings.WebRoot, value);
				string newDir = value;
				if (!value.EndsWith(Path.DirectorySeparatorChar.ToString())) {
					newDir += Path.DirectorySeparatorChar;
				}
				if (newDir == settings.WebRoot) {
					return;
				}

				if (Directory.Exists(newDir)) {
					settings.WebRoot = newDir;
				} else {
					try {
						Directory.CreateDirectory(newDir);
					} catch (Exception e) {
						loader.Logger.Log(this, LogMessageType.Debug, "Unable to create new WebPages Directory '{0}', staying with old.", newDir);
						throw new Exception("Error while creating new web pages directory. Staying with '" + settings.WebRoot + "': " + e.Message);
					}
					settings.WebRoot = newDir;
				}
			}
		}

		public bool AllowDirectoryListing {
			get {
				return settings.AllowDirectoryListing;
			}
			set {
				loader.Logger.Log(this, LogMessageType.Debug, "Setting AllowDirectoryListing from '{0}' to '{1}'", settings.AllowDirectoryListing, value);
				settings.AllowDirectoryListing = value;
			}
		}


		public event WebPagesDirChangedHandler WebPagesDirChanged;
		private void FireWebPagesDirChanged(string newDir) {
			if (WebPagesDirChanged != null) {
				WebPagesDirChanged(newDir);
			}
		}


		/// <summary>
		/// Gets the local path on the disk for this uri.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns>A full path to a local file (not nessesarily existing)</returns>
		private string GetLocalPath(Uri uri) {
			// On Windows, "/docs/a.html" becomes WebRoot + "docs\a.html", with the leading slash
			// dropped so it appends to the separator-terminated root. The result is not yet
			// checked for existence or containment.
			string relFile = uri.AbsolutePath;
			string file;

			if (relFile.StartsWith(SCS_RESOURCE_PREFIX)) {
				// It's one of our static resources.
				relFile = relFile.Substring(SCS_RESOURCE_PREFIX.Length);
				relFile = relFile.Replace('/', Path.DirectorySeparatorChar);

				file = Path.Combine(Util.Environment.AppPath, SCS_RESOURCE_DIR);
				file = Path.Combine(file, relFile);
			} else {
				file = uri.AbsolutePath.Replace('/', Path.DirectorySeparatorChar).Substring(1);
				file = settings.WebRoot + file;
			}

			return file;
		}

		private string GetBaseDirectory(Uri uri) {
			if (uri.AbsolutePath.StartsWith(SCS_RESOURCE_PREFIX)) {
				return Path.Combine(Util.Environment.AppPath, SCS_RESOURCE_DIR);
			}
			return settings.WebRoot;
		}

		/// <summary>
		/// Both paths are made absolute, and the base loses any trailing separator. The path
		/// matches if it equals the base or starts with base plus a separator, so "C:\web2\x" is
		/// not inside "C:\web". The comparison ignores case, an empty argument stands for the
		/// current directory, and any exception from path resolution counts as outside.
		/// </summary>
		private static bool IsInsideDirectory(string path, string baseDir) {
			try {
				string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
					.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
				return fullPath.Equals(fullBase, StringComparison.OrdinalIgnoreCase) ||
					fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
			} catch (Exception) {
				return false;
			}
		}


		/// <summary>
		/// Looks for an index page, server interal and external.
		/// </summary>
		/// <param name="path">The directory you like to look for an index site.</param>
		/// <returns>Path and filename of the index page (if there is one). Otherwise null.</returns>
		private static string GetIndexFileForPath(string path) {
			if (!Directory.Exists(path)) {
				return null;
			}
			foreach (string file in indexPages) {
				string fullPath = path + file;
				if (File.Exists(path + file)) {
					return fullPath;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns null for non-"/__scs__/" paths or on any error. A returned stream belongs to the
		/// caller, who must close it.
		/// </summary>
		private static Stream GetWebResource(string path) {
			try {
				if (!path.StartsWith("/__scs__/")) {
					return null;
				}
				string name = path.Substring(1).Replace('/', '.');
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE_PATH + name);
				return stream;
			} catch {
				return null;
			}
		}

		private void DeliverFile(IHttpRequest request, string file) {
			loader.Logger.Log(this, LogMessageType.Debug, "Delivering file form web pages dir: " + file);

			// No modification yet, so experationd ate is ok. Should
			// be set by application.
			if (request.IfModifiedSince != DateTime.MinValue) {
				request.Response.ResponseCode = "304";
				return;
			}
			// Dot-files such as ".htaccess" are refused with 403 even when they exist.
			if (Path.GetFileName(file).StartsWith(".")) {
				request.Response.ResponseCode = "403";
				return;
			}
			try {
				request.Response.ResponseCode = "200";
				request.Response.SetContentTypeByExtension(Path.GetExtension(file));
				// The response takes the open stream. The order of the catches matters:
				// FileNotFoundException derives from IOException and must be caught first to give
				// 404 rather than 500.
				request.Response.ResponseContent = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
				request.Response.ContentLength = request.Response.ResponseContent.Length;
			} catch (FileNotFoundException) {
				request.Response.ResponseCode = "404";
			} catch (IOException) {
				request.Response.ResponseCode = "500";
			}
		}

		/// <summary>
		/// Builds an HTML table of subdirectories and files, skipping dot-entries, and fills it
		/// into the embedded "FileServer.index.html" template. Errors while listing either group
		/// are swallowed, so the result may be partial or empty.
		/// </summary>
		public void DeliverDirectoryListing(IHttpRequest request, string path) {
			if (!settings.AllowDirectoryListing) {
				throw new HttpRequestException("403");
			}

			loader.Logger.Log(this, LogMessageType.Debug, "Delivering Directory Listing for: {0}", path);

			// Send as html
			request.Response.SetContentTypeByExtension(".html");

			// Create File List
			StringBuilder tableRowList = new StringBuilder();
			string absPath = WebUtility.HtmlEncode(request.Uri.ToString());

			// Placeholders: {0} type, {1} link, {2} name, {3} modification time in ticks and {4}
			// as displayed text, {5} raw size and {6} displayed size. Directories use -1 and a
			// dash for size.
			string tblRowFormat = "<tr><td class=\"ditType\">{0}</td>" +
				"<td class=\"ditName\" value=\"{2}\"><a href=\"{1}\">{2}</a></td>" +
				"<td class=\"ditModified\" value=\"{3}\">{4}</td>" +
				"<td class=\"ditSize\" value=\"{5}\">{6}</td></tr>\n";

			// The root URL gets no parent row. Every other directory gets a "../" link dated by
			// its parent on disk.
			if (request.Uri.AbsolutePath != "/") {
				DirectoryInfo parentDir = new DirectoryInfo(path);
				parentDir = parentDir.Parent;
				tableRowList.Append(string.Format(tblRowFormat,
					"[DIR]",
					absPath + "../",
					"Parent Directory",
					parentDir.LastWriteTime.Ticks,
					parentDir.LastWriteTime.ToString(),
					"-1",
					"&mdash;"
					));
			}

			try {
				string[] dirs = Directory.GetDirectories(path);
				foreach (string dir in dirs) {
					if (Path.GetFileName(dir).StartsWith(".")) {
						// Hide Dot-Files
						continue;
					}
					DirectoryInfo dirInfo = new DirectoryInfo(dir);
					tableRowList.Append(string.Format(tblRowFormat,
						"[DIR]",
						absPath + request.UrlEncode(dirInfo.Name) + "/",
						WebUtility.HtmlEncode(dirInfo.Name),
						dirInfo.LastWriteTime.Ticks,
						dirInfo.LastWriteTime.ToString(),
						"-1",
						"&mdash;"
						));
				}
			} catch {
			}

			try {
				string[] files = Directory.GetFiles(path);
				foreach (string file in files) {
					if (Path.GetFileName(file).StartsWith(".")) {
						// Hide Dot-Files
						continue;
					}
					FileInfo fileInfo = new FileInfo(file);
					// ".txt" gives the type "&lt;txt&gt;", and a file without an extension gives
					// "&lt;&gt;".
					string extension = fileInfo.Extension.Length > 0 ? fileInfo.Extension.Substring(1) : "";
					string type = "&lt;" + extension + "&gt;";
					tableRowList.Append(string.Format(tblRowFormat,
						type,
						absPath + request.UrlEncode(fileInfo.Name),
						WebUtility.HtmlEncode(fileInfo.Name),
						fileInfo.LastWriteTime.Ticks,
						fileInfo.LastWriteTime.ToString(),
						fileInfo.Length,
						GetHumanReadableLength(fileInfo.Length)
						));
				}
			} catch {
			}

			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE_PATH + "FileServer.index.html");
			TextReader returnReader = new StreamReader(stream);
			string returnText = returnReader.ReadToEnd();
			// The template receives {0} the HTML-encoded request path, {1} the rows and {2} the
			// server name. Literal braces in the template therefore have to be doubled for
			// string.Format.
			returnText = string.Format(
				returnText,
				WebUtility.HtmlEncode(request.DecodedAbsoluteUri),
				tableRowList.ToString(),
				request.ServerName
				);

			// Chunked output is started before the writer wraps ResponseContent, and the flush
			// pushes the buffered text out. Without the flush, text could stay in the writer.
			request.Response.BeginChunkedOutput();
			StreamWriter sw = new StreamWriter(request.Response.ResponseContent);
			sw.Write(returnText);
			sw.Flush();
		}

		/// <summary>
		/// Divides by 1024 until the value falls below 1024 or reaches TB. For example, 1536 gives
		/// "1.5 KB", 500 gives "500.0 B ", and values beyond the TB range stay in TB.
		/// </summary>
		private static string GetHumanReadableLength(long bytes) {
			double resLen = bytes;
			string[] unit = {
				"B ",
				"KB",
				"MB",
				"GB",
				"TB"
			};
			int unitPos = 0;
			do {
				if (resLen < 1024.0) {
					break;
				}
				resLen /= 1024.0;
				++unitPos;
			}
			while (unitPos < unit.Length - 1);
			return string.Format("{0:0.0} {1}", resLen, unit[unitPos]);
		}
	}
}
