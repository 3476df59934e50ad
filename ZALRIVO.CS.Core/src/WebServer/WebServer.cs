/*
 * Runs the embedded HTTP server component. On start it picks a free port, attaches request
 * handlers and keeps a sorted list of every running component that implements IWebContentProvider,
 * rebuilding it whenever the loader reports a component started or stopped. Each valid request is
 * counted against a concurrency limit, offered to the content providers in list order and answered
 * by the first that accepts it or by a recorded fallback, with HTTP errors turned into error
 * pages. The port can change at runtime: a new server is started before the old one is stopped on
 * a pool thread. As a web config provider it serves a settings page that reads and changes the
 * port, the file server's directory and its listing switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using MiniHttpd;
using ZALRIVO.CS.Core.Interfaces.AccountManager;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.FileServer;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using Task = ZALRIVO.CS.Core.Interfaces.Loader.Task;

namespace ZALRIVO.CS.Core.WebServer
{
    public class WebServer : AComponent, IWebServer, ILogSource, IWebConfigContentProvider, ILoadable
    {
        private const string ID = "ZALRIVO.CS.WebServer";
        private const string NAME = "Web Server";
        private const int PRIO = 40;
        private const bool START_BY_DEFAULT = true;
        private const bool DISABLABLE = false;
        private const string SHORT_LOG_NAME = "WEB";

        /// <summary>
        /// Milliseconds a replaced server keeps running after a port switch before StopOldServer
        /// stops it.
        /// </summary>
        private const int OLD_SERVER_KILL_TIMEOUT = 1500;
        /// <summary>
        /// DoStart tries the configured port plus 0 through this value, 101 ports in all, before
        /// the last failure is rethrown.
        /// </summary>
        private const int MAX_ATTEMPS_TO_FIND_FREE_PORT = 100;

        private ILoader loader;
        /// <summary>
        /// Holds port, listening address, POST limit and concurrency limit; built in DoStart and
        /// cleared in DoStop.
        /// </summary>
        private WebServerMemento settings;
        private HttpServer server;
        /// <summary>
        /// Replaced as a whole by OnComponentListChanged rather than edited, so a request already
        /// looping over the previous array is unaffected.
        /// </summary>
        private IWebContentProvider[] contentProviders = null;

        private readonly object requestInProgressLock = new object();
        /// <summary>
        /// Counts requests being handled outside /setup/; read and changed under
        /// requestInProgressLock, incremented before the limit check and decremented in the finally
        /// block of OnValidRequestReceived.
        /// </summary>
        private int requestsInProgress = 0;

        // web config
        private WebConfigExtension[] startPageExts;
        private WebConfigMainPageExtension[] mainPageExts;
        private WebConfigExtension[] settingsPageExts;

        public WebServer() : base(WebServer.ID, WebServer.NAME, WebServer.PRIO, START_BY_DEFAULT, DISABLABLE)
        { }

        protected override void DoStart(ILoader loader)
        {
            this.loader = loader;

            // Init web config extensions
            InitConfigExtensions();

            // Settings must exist before the port loop, which reads the address, port and POST
            // limit from them.
            this.settings = new WebServerMemento(this.loader, this, this);

            this.loader.ComponentStarted += new ComponentStateChangedHandler(this.OnComponentListChanged);
            this.loader.ComponentStopped += new ComponentStateChangedHandler(this.OnComponentListChanged);
            // Fills the provider list before the server starts, so the first request finds it; the
            // handler ignores both arguments, so null is fine here.
            this.OnComponentListChanged(null, null);

            // Tries successive ports: if the configured port 8080 is taken and 8081 binds, i is 1
            // and settings.Port becomes 8081. When the attempt with i equal to 100 fails, its
            // exception is rethrown and the component does not start.
            for (int i = 0; ; i++)
            {
                try {
                    server = new HttpServer(settings.ListeningIpAddress, settings.Port + i);
                    SetupServer(server);
                    server.Start();
                    // Only reached after Start succeeded, so the stored port is the one actually
                    // bound.
                    settings.Port += i;
                    break;
                }
                catch (Exception ex) {
                    if (i >= MAX_ATTEMPS_TO_FIND_FREE_PORT) {
                        throw ex;
                    }
                    continue;
                }
            }

            loader.Logger.Log(this, LogMessageType.Info, "WebServer started. Listening on port " + server.Port + ", ip " + server.LocalAddress);
        }

        /// <summary>
        /// Detaches from the loader first, so later component start and stop events no longer
        /// rebuild the provider list; removing with a new delegate works because removal matches by
        /// target and method. TearDownServer removes the request handlers before Stop.
        /// </summary>
        protected override void DoStop()
        {
            this.settingsPageExts = null;
            this.startPageExts = null;
            this.mainPageExts = null;

            this.loader.ComponentStarted -= new ComponentStateChangedHandler(this.OnComponentListChanged);
            this.loader.ComponentStopped -= new ComponentStateChangedHandler(this.OnComponentListChanged);

            this.TearDownServer(server);
            this.server.Stop();
            this.server = null;
            this.settings = null;
            this.contentProviders = null;
        }

        #region ILogSource Member
        public string ShortLogName { get { return SHORT_LOG_NAME; } }
        public LogMessageType DefaultEnabledLogMessageTypes { get { return LogMessageType.All; } }
        /// <summary>
        /// Union of the types this component logs: Comm covers connection and request traffic,
        /// Timing the per-request durations, Trace the provider search.
        /// </summary>
        public LogMessageType SendsLogMessageTypes { get { return LogMessageType.Fatal | LogMessageType.Error | LogMessageType.Warning | LogMessageType.Info | LogMessageType.Debug | LogMessageType.Comm | LogMessageType.Timing | LogMessageType.Trace; } }
        #endregion

        #region IWebServer Members
        public int Port
        {
            get
            {
                return this.settings.Port;
            }
            set
            {
                loader.Logger.Log(this, LogMessageType.Debug, "Switching http server port from {0} to {1}, ip: {2}", settings.Port, value, settings.ListeningIpAddress);
                // Setting the current port does nothing, so no second server is started on an
                // already bound port.
                if (settings.Port == value) {
                    return;
                }

                // The new server is bound and started before the old one is touched, so if binding
                // fails the old server keeps serving on the old port and the settings stay
                // unchanged.
                HttpServer newServer = null;
                HttpServer oldServer = server;

                try
                {
                    newServer = new HttpServer(settings.ListeningIpAddress, value);
                    SetupServer(newServer);
                    newServer.Start();

                    server = newServer;
                    settings.Port = value;
                    loader.Logger.Log(this, LogMessageType.Debug,
                                      "Successfully started new http server on port: {0}, ip: {1}.",
                                      value, settings.ListeningIpAddress.ToString());

                    // The old server is stopped OLD_SERVER_KILL_TIMEOUT ms later on a pool thread,
                    // so the setter returns without waiting.
                    ThreadPool.QueueUserWorkItem(StopOldServer, oldServer);
                }
                catch (Exception ex)
                {
                    loader.Logger.Log(this, LogMessageType.Error,
                                      "Unable to switch port to {0}: {1}", value, ex.Message);
                    // A server that was created but failed to start has its handlers removed and
                    // is stopped; any error there is only logged, so the caller still gets the
                    // port-switch failure.
                    if (newServer != null)
                    {
                        try
                        {
                            TearDownServer(newServer);
                            newServer.Stop();
                        }
                        catch (Exception ex2)
                        {
                            loader.Logger.Log(this, LogMessageType.Debug, "Stopping parallel server failed: " + ex2.Message);
                        }
                    }
                    // HandleSetWebServerSettings shows this message to the user; the original
                    // exception text appears only in the log.
                    throw new Exception("Unable to switch to port " + value + ", port may be in use by another application");
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread; the argument is the HttpServer that was replaced, which
        /// keeps serving for 1500 ms before it is torn down and stopped.
        /// </summary>
        private void StopOldServer(object oldServer)
        {
            // Only unnamed threads are named, so a pool thread keeps a name it already has.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "KillOldHTTPServer";
            loader.Logger.Log(this, LogMessageType.Debug, "Killing old server in {0}ms", OLD_SERVER_KILL_TIMEOUT);

            Thread.Sleep(OLD_SERVER_KILL_TIMEOUT);
            try
            {
                HttpServer server = (HttpServer) oldServer;
                TearDownServer(server);
                server.Stop();
                loader.Logger.Log(this, LogMessageType.Debug, "Old HTTP server stopped");
            }
            catch (Exception ex)
            {
                loader.Logger.Log(this, LogMessageType.Warning, "Stopping old http server failed: " + ex.Message);
            }
        }

        #endregion

        #region IWebConfigContentProvider Member
        public WebConfigExtension[] StartPageExtensions { get { return this.startPageExts; } }
        public WebConfigMainPageExtension[] MainPageExtensions { get { return this.mainPageExts; } }
        public WebConfigExtension[] SettingsPageExtensions { get { return this.settingsPageExts; } }

        public void HandleWebRequest(IHttpRequest request)
        {
            Uri uri = request.Uri;
            // Dispatches on the last path segment: for /x/GetWebServerSettings it is
            // GetWebServerSettings. A trailing slash stays part of the segment, so
            // GetWebServerSettings/ is not matched, and any unmatched name ends as a 404.
            string lastSeg = uri.Segments[uri.Segments.Length - 1];

            switch (lastSeg)
            {
                case "SetWebServerSettings":
                    this.HandleSetWebServerSettings(request);
                    break;
                case "GetWebServerSettings":
                    this.HandleGetWebServerSettings(request);
                    break;

                default:
                    throw new HttpRequestException("404");
            }
        }
        #endregion

        #region Response Handlings
        /// <summary>
        /// Applies port, then directory listing, then web pages directory from the query string;
        /// each later step runs only while no earlier one failed, so a bad port leaves the file
        /// server untouched. Missing or blank parameters are skipped.
        /// </summary>
        public void HandleSetWebServerSettings(IHttpRequest request)
        {
            string response = "Settings changed successfully";
            bool success = true;

            // Port
            string strPort = request.Query["port"];
            if (strPort != null && strPort.Trim().Length > 0) {
                try {
                    // Parse errors and values outside 1 to 65535 both land in the bare catch below
                    // and give the invalid-port message; failures of the Port setter are caught by
                    // the inner catch instead.
                    int port = int.Parse(strPort);
                    if (port <= 0 || port > 65535) { throw new Exception(); }

                    // A port fixed on the command line refuses only a different value; sending the
                    // current port passes, and the setter then returns at once.
                    if (settings.IsPortFixed && port != this.Port) {
                        response = "WebServer port cannot be changed as it is overridden by the command line.";
                        loader.Logger.Log(this, LogMessageType.Warning, "Attempt to change http server port but it's overridden by the command line.");
                        success = false;
                    }
                    else {
                        try {
                            this.Port = port;
                        }
                        catch (Exception ex) {
                            loader.Logger.Log(this, LogMessageType.Error, "Changing WebServer port failed: " + ex.Message);
                            success = false;
                            response = ex.Message;
                        }
                    }
                }
                catch {
                    success = false;
                    response = "Received invalid port value '" + strPort + "'";
                    loader.Logger.Log(this, LogMessageType.Error, response);
                }
            }

            // AllowDirectoryListing
            string strAllowDirList = request.Query["allowDirListing"];
            if (success && strAllowDirList != null && strAllowDirList.Trim().Length > 0)
            {
                // Only the exact strings 1 and 0 are accepted; true or a padded " 1" are rejected
                // as invalid, since the trim is used only for the emptiness check.
                if (strAllowDirList == "1" || strAllowDirList == "0")
                {
                    IComponent comp = loader.GetComponentByInterface(typeof (IFileServer));
                    // A missing file server is logged but does not clear success, so the reply
                    // still reports success.
                    if (comp == null) {
                        loader.Logger.Log(this, LogMessageType.Fatal,
                                          "Can't set AllowDirectoryListing to '" + strAllowDirList +
                                          "'. FileServer component not running");
                    }
                    else {
                        ((IFileServer) comp).AllowDirectoryListing = strAllowDirList == "1";
                    }
                }
                else
                {
                    success = false;
                    response = "Received invalid allowDirListing value '" + strAllowDirList + "'";
                    loader.Logger.Log(this, LogMessageType.Error, response);
                }
            }

            // WepPage dir
            string webDir = request.Query["webPagesDir"];
            if (success && webDir != null && webDir.Trim().Length > 0)
            {
                IComponent comp = this.loader.GetComponentByInterface(typeof (IFileServer));
                if (comp == null) {
                    loader.Logger.Log(this, LogMessageType.Fatal, "Can't set WebPages Directory to '" + webDir + "'. FileServer component not running");
                }
                else {
                    // An exception from the file server's directory setter is caught, and its
                    // message is sent back in the response.
                    try {
                        ((IFileServer) comp).WebPagesDirectory = webDir;
                    }
                    catch (Exception ex) {
                        success = false;
                        response = "Error while changing webpages directory. " + ex.Message;
                        loader.Logger.Log(this, LogMessageType.Error, response);
                    }
                }
            }

            string returnString = (success ? "1|" : "0|") + response + "\n" + this.GetWebServerSettingsString();
            request.Response.SendStringResponse(returnString, ".txt");
        }

        public void HandleGetWebServerSettings(IHttpRequest request)
        {
            request.Response.SendStringResponse(this.GetWebServerSettingsString(), ".txt");
        }

        /// <summary>
        /// Builds port|directory|listing, where listing is 1 or 0; without a file server it gives
        /// the port and two pipes, e.g. 8080||, so the field count stays three.
        /// </summary>
        public string GetWebServerSettingsString()
        {
            StringBuilder sb = new StringBuilder();
            IFileServer fs = this.loader.GetComponentByInterface(typeof(IFileServer)) as IFileServer;

            sb.Append(this.Port);
            sb.Append('|');

            if (fs != null) {
                sb.Append(fs.WebPagesDirectory);
                sb.Append('|');
                sb.Append(fs.AllowDirectoryListing ? '1' : '0');
            }
            else {
                sb.Append('|');
            }

            return sb.ToString();
        }
        #endregion

        #region internal helper
        /// <summary>
        /// Start and main page arrays are empty rather than null, so readers of the properties can
        /// loop over them; the settings page gets one extension naming this component by its ID and
        /// display name.
        /// </summary>
        private void InitConfigExtensions()
        {
            this.startPageExts = new WebConfigExtension[] { };
            this.mainPageExts = new WebConfigMainPageExtension[] { };
            this.settingsPageExts = new WebConfigExtension[] { new WebConfigExtension(ID, NAME, 1, this, false) };
        }

        /// <summary>
        /// Every server instance, including the parallel one made for a port switch, is configured
        /// here; TearDownServer must remove exactly the handlers added here.
        /// </summary>
        private void SetupServer(HttpServer server)
        {
            // Server name carries the executing assembly's version.
            server.ServerName = "ZALRIVO.Net - Version " + Assembly.GetExecutingAssembly().GetName().Version;
            // The library's own logging is discarded; connections and requests are logged through
            // this component's handlers instead.
            server.Log = TextWriter.Null;
            server.LogConnections = false;
            server.LogRequests = false;
            server.MaxPostLength = settings.MaxPostLength;
            server.ClientConnected += OnClientConnected;
            server.ClientDisconnected += OnClientDisconnected;
            server.InvalidRequestReceived += OnInvalidRequestReceived;
            server.ValidRequestReceived += OnValidRequestReceived;
        }

        private void TearDownServer(HttpServer server)
        {
            server.ClientConnected -= OnClientConnected;
            server.ClientDisconnected -= OnClientDisconnected;
            server.InvalidRequestReceived -= OnInvalidRequestReceived;
            server.ValidRequestReceived -= OnValidRequestReceived;
        }

        /// <summary>
        /// Elapsed wall-clock time since DateTime.Now at request start; only called on success and
        /// redirects, so error pages are not timed.
        /// </summary>
        private void MessureRequestProcessTime(IHttpRequest request, DateTime start)
        {
            DateTime stop = DateTime.Now;
            TimeSpan diff = (stop - start);

            this.Log(LogMessageType.Timing, "Request: {0} from {1} was processed in {2}", request.Uri, request.ClientEndpoint, diff);
        }
        #endregion

        /// <summary>
        /// Handles one request: counts it, searches the content providers, maps failures to error
        /// pages and releases its count in the finally block.
        /// </summary>
        private void OnValidRequestReceived(object sender, RequestEventArgs e)
        {
            bool sessionCounted = false;
            DateTime start = DateTime.Now;

            // Wraps the library request together with this component as the IHttpRequest that
            // providers receive.
            IHttpRequest req = new HttpRequest(e.Request, this);
            try
            {
                // Auth has to be first. Don't move it
                this.RejectRequestIfUserInvalid(req);

                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "HttpValidRequest";

                loader.Logger.Log(this, LogMessageType.Comm, "Valid HTTP request: {0} from client {1} received (RIPnr: {2})", req.Uri, req.ClientEndpoint, this.requestsInProgress);

                // Requests under /setup/ are neither counted nor limited. Any other request is
                // counted first and then checked: with a limit of 10, the eleventh concurrent
                // request raises the count to 11, gets the Service Unavailable page and returns,
                // and the finally block brings the count back to 10.
                lock (this.requestInProgressLock) {
                    if (!e.Request.Uri.AbsolutePath.StartsWith("/setup/")) { // Ignore disconnects require to apply in setup
                        this.requestsInProgress++;
                        sessionCounted = true;
                        if (this.requestsInProgress > this.settings.MaxConcurrentRequests) {
                            req.Response.SendStringResponse("500", "<html><body><H1>Service Unavailable</H1><br>" +
                                "The service you have requested is currently not available, please try again later.<br>" +
                                "<br>This web server is restricted to handle max. " + this.settings.MaxConcurrentRequests + " connections at the same time. This maximums is currently reached.<br></body></html>", ".html");
                            return;
                        }
                    }
                    else {
                        sessionCounted = false;
                    }
                }

                try
                {
                    bool requestProccessed = false;
                    bool lookInRoot = false;
                    bool fallBackProviderFiound = false;
                    loader.Logger.Log(this, LogMessageType.Trace, "Trying to find content Provider");
                    IWebContentProvider fallbackProvider = null;
                    // Providers are asked in the order OnComponentListChanged sorted them;
                    // lookInRoot, once set by one answer, is passed to every later provider.
                    foreach (IWebContentProvider provider in this.contentProviders)
                    {
                        RequestHandableResponse answer = RequestHandableResponse.CanNotHandleRequest;
                        // A provider that throws while being asked counts as CanNotHandleRequest.
                        try { answer = provider.CanHandleWebRequest(req, lookInRoot); }
                        catch { }
                        loader.Logger.Log(this, LogMessageType.Trace, "ContentProvider '{0}': {1}", provider, answer);
                        bool bestProviderFound = false;
                        switch (answer)
                        {
                            case RequestHandableResponse.CanNotHandleRequest:
                                break;
                            // Makes the following providers, and a fallback, look in the root as
                            // well.
                            case RequestHandableResponse.CanNotHandleRequestLookInRoot:
                                lookInRoot = true;
                                break;
                            // Handles the request and ends the search.
                            case RequestHandableResponse.CanHandleRequest:
                                requestProccessed = true;
                                bestProviderFound = true;
                                provider.HandleWebRequest(req, lookInRoot);
                                break;
                            // Once a fallback has been recorded, this answer is passed over and
                            // the search goes on; otherwise this provider handles the request and
                            // ends it.
                            case RequestHandableResponse.CanHandleButNoFileFound:
                                if (fallBackProviderFiound) { continue; }
                                requestProccessed = true;
                                bestProviderFound = true;
                                provider.HandleWebRequest(req, lookInRoot);
                                break;
                            // Tried at once; a 404 from it resumes the search with lookInRoot set,
                            // so a later provider answering CanHandleRequest serves the request
                            // from the root. Any other HTTP error is rethrown to the catch clauses
                            // below.
                            case RequestHandableResponse.CanHandleIfIFailLookAlsoInRoot:
                                try
                                {
                                    requestProccessed = true;
                                    bestProviderFound = true;
                                    provider.HandleWebRequest(req, lookInRoot);
                                }
                                catch (HttpRequestException ex)
                                {
                                    loader.Logger.Log(this, LogMessageType.Trace, "ContentProvider '{0}' failed: {1}", provider, ex.Message);
                                    if (ex.ResponseCode == "404")
                                    {
                                        requestProccessed = false;
                                        lookInRoot = true;
                                        bestProviderFound = false;
                                        continue;
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                break;
                            // Becomes the fallback if none exists yet or if the current fallback
                            // has a lower WebContentPriority; ties keep the earlier one. It does
                            // not end the search.
                            case RequestHandableResponse.CanHandleIfNoFileFound:
                                if (fallbackProvider != null && fallbackProvider.WebContentPriority < provider.WebContentPriority)
                                {
                                    fallbackProvider = provider;
                                    fallBackProviderFiound = true;
                                    continue;
                                }
                                if (fallbackProvider != null)
                                    continue;
                                fallbackProvider = provider;
                                fallBackProviderFiound = true;
                                continue;
                            // Replaces the fallback unless that one's priority is equal or higher,
                            // and then sets lookInRoot for later providers and the fallback call.
                            // Example: an existing fallback at priority 5 against this one at 3 is
                            // kept, and lookInRoot stays unchanged.
                            case RequestHandableResponse.CanHandleIfNoFileFoundNotEvenInRoot:
                                if (fallbackProvider != null && fallbackProvider.WebContentPriority >= provider.WebContentPriority)
                                    continue;
                                fallbackProvider = provider;
                                fallBackProviderFiound = true;
                                lookInRoot = true;
                                continue;
                            default:
                                break;
                        }
                        if (bestProviderFound)
                            break;
                    }
                    // With no provider taking the request, the fallback handles it with the final
                    // lookInRoot; with no fallback either, a 404 goes to the error mapping below.
                    if (!requestProccessed)
                    {
                        if (fallbackProvider != null)
                        {
                            fallbackProvider.HandleWebRequest(req, lookInRoot);
                        }
                        else
                        {
                            throw new HttpRequestException("404");
                        }
                    }
                    MessureRequestProcessTime(req, start);
                }
                catch (MovedException mov)
                {
                    // Sets the Location header on the underlying library response and rethrows, so
                    // the redirect leaves this handler instead of becoming an error page.
                    MessureRequestProcessTime(req, start);
                    loader.Logger.Log(this, LogMessageType.Comm, "Redirecting from {0} to {1}", req.Uri, mov.NewPath);
                    e.Request.Response.SetHeader("Location", mov.NewPath);
                    throw;
                }
                catch (UnauthorizedAccessException noAuth)
                {
                    // Turns into a Basic authentication challenge; the 401 thrown there leaves
                    // this handler, since an exception raised inside a catch clause is not caught
                    // by its sibling clauses.
                    HandleAuthorizationRequired(req, noAuth.Message);
                }
                catch (HttpRequestException httpEx)
                {
                    // 400, 403 and 404 become error pages here; any other code is rethrown out of
                    // this handler.
                    if (httpEx.ErrorCode == "400")
                    {
                        req.Response.SendErrorPage("Bad Reqeust", httpEx.ErrorCode, "The request you sent was incorrect." +
                                                                          "<br>-&gt;Make sure that the all parameters are correct");
                    }
                    else if (httpEx.ErrorCode == "403")
                    {
                        req.Response.SendErrorPage("Forbidden", httpEx.ErrorCode, "Your are not allowed to access the requested resource.");
                    }
                    else if (httpEx.ErrorCode == "404")
                    {
                        // The URI is HTML-encoded before it is placed in the page.
                        req.Response.SendErrorPage("Not Found", httpEx.ErrorCode, "The requested resource ('" + System.Net.WebUtility.HtmlEncode(req.DecodedAbsoluteUri) + "') was not found.");
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is answered with a 500 page holding the message and stack
                    // trace, with < replaced by [ so the trace opens no tags; if even sending that
                    // fails, the error is dropped.
                    try
                    {
                        req.Response.SendErrorPage("Internal Server Error", "500",
                                                         "Some unexpected error occurred." + "<br>You can help to resolve this problem by informing the <a href='http://www.vendor-support.example/'>Northwind Automation Technical Support</a> how you got to this message. " +
                                                         "If you do so, please send also the following lines, this will help us to understand what happened. Thank you." +
                                                         "<br><br>" + ex.Message + "<br>" + ex.StackTrace.Replace('<', '['));
                    }
                    catch {
                    }
                }
            }
            finally
            {
                // Only a request that raised the count lowers it, so /setup/ requests and failures
                // before counting leave it alone.
                lock (this.requestInProgressLock) {
                    if (sessionCounted) {
                        this.requestsInProgress--;
                    }
                }
            }
        }

        /// <summary>
        /// Sets a Basic WWW-Authenticate header with msg as realm, then throws a 401
        /// HttpRequestException.
        /// </summary>
        private static void HandleAuthorizationRequired(IHttpRequest request, string msg)
        {
            request.Response.SetHeader("WWW-Authenticate", "Basic realm=\"" + msg + "\"");
            throw new HttpRequestException("401");
        }

        private void RejectRequestIfUserInvalid(IHttpRequest request)
        {
        }

        /// <summary>
        /// Log-only handler, like the connect and disconnect handlers below; each names an unnamed
        /// pool thread after the event it serves.
        /// </summary>
        private void OnInvalidRequestReceived(object sender, RequestEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "HttpInvalidRequest";

            // The entry is tagged with both Comm and Warning in one combined value.
            loader.Logger.Log(this, LogMessageType.Comm | LogMessageType.Warning, "Invalid Request {0} from {1}:{2}",
                e.Request.Uri, e.HttpClient.RemoteAddress, e.HttpClient.RemotePort);
        }

        private void OnClientDisconnected(object sender, ClientEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "HttpDisconnected";

            loader.Logger.Log(this, LogMessageType.Comm, "Client {0}:{1} disconnected",
                e.HttpClient.RemoteAddress, e.HttpClient.RemotePort);
        }

        private void OnClientConnected(object sender, ClientEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "HttpClientConnect";

            loader.Logger.Log(this, LogMessageType.Comm, "Client {0}:{1} connected",
                e.HttpClient.RemoteAddress, e.HttpClient.RemotePort);
        }


        /// <summary>
        /// Rebuilds the provider list from all running components, sorted by ProviderComparer, and
        /// swaps the field in one assignment; both arguments are ignored, which is why DoStart
        /// passes null.
        /// </summary>
        private void OnComponentListChanged(ILoader ldr, IComponent arg)
        {
            IComponent[] comps = this.loader.GetRunningComponents();
            List<IWebContentProvider> providers = new List<IWebContentProvider>();

            foreach (IComponent comp in comps)
            {
                if (comp is IWebContentProvider) {
                    providers.Add((IWebContentProvider)comp);
                }
            }

            providers.Sort(ProviderComparer.Instance);

            this.contentProviders = providers.ToArray();
        }

        /// <summary>
        /// Shorthand for logging with this component as source; used for the per-request timing
        /// entries.
        /// </summary>
        internal void Log(LogMessageType lmt, string msg, params object[] objs)
        {
            this.loader.Logger.Log(this, lmt, msg, objs);
        }
    }
}
