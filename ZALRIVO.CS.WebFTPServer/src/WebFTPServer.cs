using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Threading;

using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.FileServer;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Core.Interfaces.AccountManager;

using ZALRIVO.CS.WebFTPServer.CommandHandlers;
using ZALRIVO.CS.WebFTPServer.Interfaces;

namespace ZALRIVO.CS.WebFTPServer
{
	/// <summary>
	/// WebFTPServer main component.
	/// </summary>
	public class WebFTPServer : AComponent, ILoadable, ILogSource, IWebContentProvider, IWebConfigContentProvider, IAccountManagerComponentConfigProvider, ICommandContext
	{	
		#region constants
		/// <summary>
		/// Component's ID string.
		/// </summary>
		public const string ID = "ZALRIVO.CS.WebFTPServer";

		/// <summary>
		/// Protocols Web Content Provider handles!
		/// </summary>
		static readonly string[] WEB_CONTENT_PROVIDER_HANDLED_PROTOCOL = 
				new string[] {
				"/cgi-bin/ftp.cgi",
				"/cgi-bin/ftp.json"
			};
		
		/// <summary>
		/// Component's NAME.
		/// </summary>
		private const string NAME = "WebFTPServer";
		
		/// <summary>
		/// Component's Priority.
		/// </summary>
		private const int PRIO = 60;
		
		/// <summary>
		/// Start this component by default?
		/// </summary>
		private const bool START_BY_DEFAULT = true;
		
		/// <summary>
		/// Is possible to disable this component?
		/// </summary>
		private const bool DISABLABLE = true;
		
		/// <summary>
		/// Component's Short Log Name. Uniq 3 letter code to identify
		/// log messages from this component.
		/// </summary>
		private const string SHORT_LOG_NAME = "WFS";

        /// <summary>
        /// Content provider's priority
        /// </summary>
        private const int WEB_PRIORITY = 5;
		#endregion

		#region members
        /// <summary>
        /// Start page extensions. Not implemented for this component.
        /// Read-only.
        /// </summary>
        private WebConfigExtension[] startPageExts = null;

        /// <summary>
        /// Main page extensions.  Not implemented for this component.
        /// Read-only.
        /// </summary>
        private WebConfigMainPageExtension[] mainPageExts = null;

        /// <summary>
        /// SettingsPageextensions. Read-only.
        /// </summary>
        private WebConfigExtension[] settingsPageExts = null;
		#endregion

		#region fields
		/// <summary>
		/// Settings
		/// </summary>
		private WebFTPServerMemento settings = null;
		
		/// <summary>
		/// Access Management
		/// </summary>
		private WebFTPServerAccountManagement accountManagement = null;
		
		/// <summary>
		/// Loader reference.
		/// </summary>
		private ILoader loader = null;

		private bool stopping = false;

		private readonly object fileServerLock = new object();
		private IFileServer fileServer = null;

		/// <summary>
		/// The FileServer.
		/// </summary>
		internal IFileServer FileServer
		{
            get
			{
				bool lockWasTaken = false;
				object obj = fileServerLock;
				try
				{
					Monitor.Enter(obj, ref lockWasTaken);
					return this.fileServer;
				}
				finally 
				{
					if (lockWasTaken)
						Monitor.Exit(obj);
				}
            }
            set
			{
				bool lockWasTaken = false;
				object obj = fileServerLock;
				try
				{
					Monitor.Enter(obj, ref lockWasTaken);
					if (this.fileServer == value)
						return;
					if (this.fileServer != null)
						this.fileServer.WebPagesDirChanged -= 
							new WebPagesDirChangedHandler(this.WebPagesDirectoryChanged);
					this.fileServer = value;
					if (this.fileServer != null)
						this.fileServer.WebPagesDirChanged += 
							new WebPagesDirChangedHandler(this.WebPagesDirectoryChanged);
				}
				finally 
				{
					if (lockWasTaken)
						Monitor.Exit(obj);
				}
            }
        }

		private FTPCommandFactory ftpCommandFactory = null;
		#endregion
		
		#region properties
        /// <summary>
        /// Memento property.
        /// </summary>
		internal WebFTPServerMemento Settings
		{
			get { return settings; }
		}

        /// <summary>
        /// The Loader.
        /// </summary>
        internal ILoader Loader
		{
            get { return loader; }
        }
		#endregion

		#region private helpers
        /// <summary>
        /// Logs a message.
        /// </summary>
        private void Log(LogMessageType lmt, string fmtMsg, params object[] objects)
		{
			loader.Logger.Log(this, lmt, fmtMsg, objects);
		}
		
        private void InitExtensions()
        {
		    this.startPageExts = new WebConfigExtension[0];
		    this.mainPageExts = new WebConfigMainPageExtension[0];
		    this.settingsPageExts = new WebConfigExtension[1] {
		        new WebConfigExtension(
				ID,
				NAME,//Component name used as extensions name
				6,
				this,
				false)
		    };
        }

        private void HandleComponentStateChanged(ILoader sender, IComponent comp)
        {
            if(comp is IFileServer)
            {
                this.FileServer = comp.IsRunning ? (IFileServer)comp : null;
            }
        }

        private void WebPagesDirectoryChanged(string newdir)
        {
        }
		#endregion

        #region constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public WebFTPServer()
            : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        {
        }
        #endregion	

		#region AComponent impl.
		/// <summary>
		/// DoStart
		/// </summary>
		protected override void DoStart(ILoader ldr)
		{
			stopping = false;
			this.loader = ldr;
			
			settings = new WebFTPServerMemento(loader, this, this);
			
			accountManagement = new WebFTPServerAccountManagement();
			
			//Init Handlers
			ftpCommandFactory = new FTPCommandFactory(this);
			ftpCommandFactory.AddCommand(FTP_CGI_Del_Command.KEY, typeof(FTP_CGI_Del_Command));
			ftpCommandFactory.AddCommand(FTP_CGI_Dir_Command.KEY, typeof(FTP_CGI_Dir_Command));
			ftpCommandFactory.AddCommand(FTP_CGI_Get_Command.KEY, typeof(FTP_CGI_Get_Command));
			ftpCommandFactory.AddCommand(FTP_CGI_Mkdir_Command.KEY, typeof(FTP_CGI_Mkdir_Command));
			ftpCommandFactory.AddCommand(FTP_CGI_Put_Command.KEY, typeof(FTP_CGI_Put_Command));
			ftpCommandFactory.AddCommand(FTP_CGI_Rmdir_Command.KEY, typeof(FTP_CGI_Rmdir_Command));
			
			this.FileServer = loader.GetComponentByInterface(typeof(IFileServer)) as IFileServer;
            loader.ComponentStarted += new ComponentStateChangedHandler(
                HandleComponentStateChanged);
            loader.ComponentStopped += new ComponentStateChangedHandler(
                HandleComponentStateChanged);
			
			//Init. Extensions
            InitExtensions();
        }

        /// <summary>
        /// DoStop
        /// </summary>
        protected override void DoStop()
        {
			loader.ComponentStarted -= new ComponentStateChangedHandler(
				HandleComponentStateChanged);
			loader.ComponentStopped -= new ComponentStateChangedHandler(
				HandleComponentStateChanged);
			this.FileServer = null;
			
			stopping = true;
			
            //Destroy Extensions
            startPageExts = null;
            mainPageExts = null;
            settingsPageExts = null;

			//Destroy Managements
			accountManagement = null;
			
			//Destroy Settings
			settings = null;
			
            //Destroy loader reference
            loader = null;
        }
		#endregion AComponent-impl.
		
		#region ICommandContext impl.
		/// <summary>
		/// What's my access? 
		/// Zugriff auf die Zugriffe
		/// </summary>
		public IAccessManager AccessManager 
		{
			get 
			{
				return accountManagement;
			}
		}
		
		
		public string RootDir
		{
			get
			{
				string rootDir = null;
				if (settings.UseWebPageDirAsRoot)
				{
					IFileServer fileServer = FileServer;
					if (fileServer != null)
					{
						rootDir = fileServer.WebPagesDirectory;
					}
				}
				else
				{
					rootDir = settings.RootDirectory;
				}
				if (string.IsNullOrEmpty(rootDir))
				{
					throw new Exceptions.DeviceTemporarilyNotAvailableException("no root directory");
				}
                // always make sure, the dir ends with a slash!
                if (!rootDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    rootDir += Path.DirectorySeparatorChar;
                }
                return rootDir;
			}
		}
		
		
		public string getAbsolutePath(string iRelativeDir)
		{
			string ret;
			string rootDir = RootDir;
            if (string.IsNullOrEmpty(iRelativeDir))
            {
                ret = rootDir;
            }
            else if (iRelativeDir.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                ret = rootDir + iRelativeDir;
            }
            else
            {
                ret = rootDir + Path.DirectorySeparatorChar + iRelativeDir;
            }
            
            if (!ret.EndsWith(Path.DirectorySeparatorChar.ToString()))
            { // don't miss last dir sep char...
                ret += Path.DirectorySeparatorChar;
            }

            string fullRoot = Path.GetFullPath(rootDir);
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullRoot += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(ret);
            if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("path outside of root directory");
            }
            return ret;
		}
		#endregion ICommandContext impl.

		#region IComponent impl.
		public string ShortLogName { get { return SHORT_LOG_NAME; } }

        public LogMessageType DefaultEnabledLogMessageTypes
        {
            get
            {
                return LogMessageType.Info;
            }
        }

        public LogMessageType SendsLogMessageTypes
        {
            get
            {
                return LogMessageType.Error |
                    LogMessageType.Warning |
                    LogMessageType.SpecInfo |
                    LogMessageType.SpecInfo3;
            }
        }
		#endregion Icomponent
		
		#region IWebConfigContentProvider impl.
		/// <summary>
		/// IWebConfigContentProvider.StartPageExtensions
		/// </summary>
        public WebConfigExtension[] StartPageExtensions
        {
            get
            {
                return startPageExts;
            }
        }

		/// <summary>
		/// IWebConfigContentProvider.MainPageExtensions
		/// </summary>
        public WebConfigMainPageExtension[] MainPageExtensions
        {
            get
            {
                return mainPageExts;
            }
        }

		/// <summary>
		/// IWebConfigContentProvider.SettingsPageExtensions
		/// </summary>
        public WebConfigExtension[] SettingsPageExtensions
        {
            get
            {
                return settingsPageExts;
            }
        }
		
		/// <summary>
		/// IWebConfigContentProvider.HandleWebRequest(IHttpRequest)
		/// </summary>
		public void HandleWebRequest(IHttpRequest request)
		{
			//inform by WebServer
			string url = request.DecodedAbsoluteUri;
			
			//get file name of url
			url = url.Substring(url.IndexOf(ID) + ID.Length);
			
			switch(url.Substring(url.LastIndexOf('/')+1))
			{
				case "GetWebFTPServerSettings":
					SendWebFTPServerSettings(request);
					return;
				case "SetWebFTPServerSettings":
					SetWebFTPServerSettings(request);
					return;
			}
			
			//no function requested, so send file...
			url = url.Replace('/', '.');
			request.Response
				.SendFileFromAssembly(
					"ZALRIVO.CS.WebFTPServer.Resources.Web" + url);
		}
		
		private string GetWebFTPServerSettingsString()
		{
            StringBuilder sb = new StringBuilder();
            lock (settings)
            {
                sb.AppendFormat(
                    CultureInfo.InvariantCulture
                    , "{0}|{1}"
                    , settings.UseWebPageDirAsRoot ? "1" : "0"
                    , settings.RootDirectory // we don't need to escape the separator, since we don't split the reply
                    );
            }
			return sb.ToString();
		}
		
		private void SendWebFTPServerSettings(IHttpRequest request)
		{
			request.Response.SendStringResponse(
				GetWebFTPServerSettingsString()
				, ".txt");
		}
		
		private void SetWebFTPServerSettings(IHttpRequest request)
		{
            string urlUseWebPageDirAsRoot = request.Query["useWebPagesDirAsRoot"];
            bool useWebPageDir = urlUseWebPageDirAsRoot != null && urlUseWebPageDirAsRoot == "1";
            string urlRootDir = request.Query["rootDir"];
            bool changed = settings.UseWebPageDirAsRoot != useWebPageDir
                || settings.RootDirectory != urlRootDir;
            if (changed)
            {
                // check, if rootDirectory is valid!
                if (!useWebPageDir)
                {
                    if (urlRootDir == null)
                    {
                        request.Response.SendStringResponse("0\nSettings not changed. No root directory specified", ".txt");
                        return;
                    }
                    urlRootDir = urlRootDir.Trim();
                    // add dir separator at end if missing.
                    if (!urlRootDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        urlRootDir += Path.DirectorySeparatorChar;
                    }
                    if (!Directory.Exists(urlRootDir))
                    {
                        // automatically create directory
                        try
                        {
                            Directory.CreateDirectory(urlRootDir);
                        }
                        catch
                        {
                            request.Response.SendStringResponse("0\nSettings not changed. Unable to create root directory", ".txt");
                            return;
                        }
                    }
                }
                // if this point is reached, all parameters are valid
                lock (settings)
                {
                    settings.RootDirectory = urlRootDir;
                    settings.UseWebPageDirAsRoot = useWebPageDir;
                }
            }
            request.Response.SendStringResponse("1\n" + GetWebFTPServerSettingsString(), ".txt");
		}
		#endregion
		
		#region IWebContentProvider-impl.
        /// <summary>
        /// The priority, with that the WebServer will
        /// test this content provider regarding an incoming
        /// request.<br></br>
        /// Note: If two content providers have the same priority,
        /// is not defined which is called first or possible later.
        /// </summary>
        public int WebContentPriority
        {
            get { return WEB_PRIORITY; }
        }
		
		/// <summary>
		/// can this Web Content Provider handle the request?
		/// </summary>
		/// <param name="request">Http request</param>
		/// <param name="lookInRoot">true, if content should be looked up in Web Content Provider's root directory</param>
		/// <returns>RequestHandableResponse</returns>
		public RequestHandableResponse CanHandleWebRequest(IHttpRequest request, bool lookInRoot)
		{
            string url = request.DecodedAbsoluteUri;
            foreach (string cgpHP in WEB_CONTENT_PROVIDER_HANDLED_PROTOCOL)
            {
                if (url.StartsWith(cgpHP))
                {
                	//this is a Dynamic Page
                    return RequestHandableResponse.CanHandleRequest;
                }
            }
            return RequestHandableResponse.CanNotHandleRequest;
		}

		/// <summary>
		/// IWebContentProvider-Implementation.HandleWebRequest(IHttpRequest request, bool lookInRoot)
		/// </summary>
		public void HandleWebRequest(IHttpRequest request, bool lookInRoot)
		{
			if (stopping)
			{
				throw new HttpRequestException("404");
			}
			FTPCommand cmd = ftpCommandFactory.GetCommand(request);
			cmd.Execute(request);
		}
		#endregion //IWebContentProvider
	} //class WebFTPServer : AComponent, IWebConfigContentProvider, ICommandContext
} //namespace ZALRIVO.CS.WebFTPServer
