/*
 * Serves the web administration setup area and routes component-specific setup pages to running
 * components that implement IWebConfigContentProvider. DoStart subscribes to the loader's
 * component start and stop events and rebuilds the provider array on each one, so routing follows
 * the components that are running. CanHandleWebRequest decides from the URI whether a request
 * belongs here. HandleWebRequest serves the start page and the text endpoints, redirects the setup
 * index, and passes /setup/comps/ paths to the provider chosen by
 * GetResponsibleConfigContentProvider. Extension lists are collected from all providers and sorted
 * again on each request.
 */
using System;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;

namespace ZALRIVO.CS.Core.WebConfig
{
    /// <summary>
    /// Central service to retrieve Web Configuration Pages
    /// </summary>
    public class WebConfig : AComponent, IWebConfig, IWebContentProvider, ILogSource, ILoadable
    {
        #region ID, NAME, PRIO
        private const string ID = "ZALRIVO.CS.WebConfig";

        private const string NAME = "Web Admin";

        private const int PRIO = 30;

        private const bool START_BY_DEFAULT = true;
        private const bool DISABLABLE = false;

        #endregion

        #region LOGGING
        private const string SHORT_LOG_NAME = "WCF";

        #endregion

        #region CONFIG
        /// <summary>
        /// Prefix for embedded resource names. HandleWebRequest appends 'WebConfig.start.html'.
        /// </summary>
        private const string RESOURCE_PATH = "ZALRIVO.CS.Core.Resources.Web.";
        private const int WEB_CONTENT_PRIO = 0;
        #endregion

        #region private attributes
        private ILoader loader;

        /// <summary>
        /// Null until DoStart and after DoStop. OnComponentListChanged replaces it as a whole array
        /// and does not edit it in place.
        /// </summary>
        private IWebConfigContentProvider[] configProviders;

        /// <summary>
        /// Fixed URIs that CanHandleWebRequest accepts without consulting any provider.
        /// </summary>
        private readonly string[] ourUris = {"/", "/setup/", "/setup", "/setup/index.html",
            "/setup/public/ServerString", "/setup/public/StartupBoxesInfo", "/setup/SetupComponentInfo"}; 
        #endregion

        #region constructors
        public WebConfig() : base( ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE )
        {
        }
        #endregion

        #region utility methods
        /// <summary>
        /// Synchrons component Start up
        /// </summary>
        /// <param name="ldr">The actual ILoader</param>
        /// <exception cref="Exception">
        /// If an error occurs during the start of the component.
        /// </exception>
        protected override void DoStart(ILoader ldr)
        {
            loader = ldr;

            loader.ComponentStarted += new ComponentStateChangedHandler(OnComponentListChanged);
            loader.ComponentStopped += new ComponentStateChangedHandler(OnComponentListChanged);

            // Fills configProviders at once, so requests can be routed before any component starts
            // or stops. The handler ignores the null arguments.
            this.OnComponentListChanged(null, null);
        }

        /// <summary>
        /// Component shut down.
        /// </summary>
        protected override void DoStop()
        {

            loader.StartedUp -= new StartedUpHandler(LoaderStartedUp);

            loader.ComponentStarted -= new ComponentStateChangedHandler(OnComponentListChanged);
            loader.ComponentStopped -= new ComponentStateChangedHandler(OnComponentListChanged);
            this.configProviders = null;
        }
        #endregion

        #region ILogSource
        public string ShortLogName
        {
            get { return SHORT_LOG_NAME; }
        }

        public LogMessageType DefaultEnabledLogMessageTypes
        {
            get { return LogMessageType.All; }
        }

        public LogMessageType SendsLogMessageTypes
        {
            get { return LogMessageType.Param; }
        }
        #endregion

        #region IWebConfig

        public string HelpUrl
        {
            get
            {
                // Falls back to port 80 when no IWebServer component is found. Only the port part
                // of the returned URL varies.
                string port = "80";
                IWebServer web = this.loader.GetComponentByInterface(typeof(IWebServer)) as IWebServer;
                if (web != null)
                {
                    port = web.Port.ToString();
                }
                return "http://localhost:" + port + "/~scs~/config/#help";
            }
        }
        #endregion

        #region IWebContentProvider
        public int WebContentPriority
        {
            get { return WEB_CONTENT_PRIO; }
        }

        public RequestHandableResponse CanHandleWebRequest(IHttpRequest request, bool lookInRoot)
        {
            string reqUri = request.DecodedAbsoluteUri;

            // Answered with CanHandleIfNoFileFound, not with CanHandleRequest. HandleWebRequest
            // serves the start page for it.
            if (reqUri == "/")
                return RequestHandableResponse.CanHandleIfNoFileFound;

            if (!reqUri.StartsWith("/setup"))
                return RequestHandableResponse.CanNotHandleRequest;

            // '/setup?page=list' is the only match that depends on the query, and it is also
            // served the start page.
            if (reqUri == "/setup" && request.Query["page"] == "list")
                return RequestHandableResponse.CanHandleRequest;

            foreach (string uri in this.ourUris)
                if (reqUri == uri)
                    return RequestHandableResponse.CanHandleRequest;

            // Before DoStart or after DoStop there are no providers, so component paths are
            // refused.
            if (this.configProviders == null)
                return RequestHandableResponse.CanNotHandleRequest;

            if (reqUri.StartsWith("/setup/comps/"))
            {
                // The path is claimed only if a provider resolves, so an unknown component id is
                // answered CanNotHandleRequest here.
                IWebConfigContentProvider ccp = this.GetResponsibleConfigContentProvider(reqUri);
                if (ccp != null)
                    return RequestHandableResponse.CanHandleRequest;
            }

            return RequestHandableResponse.CanNotHandleRequest;
        }

        public void HandleWebRequest(IHttpRequest request, bool lookInRoot)
        {
            String uri = request.Uri.AbsolutePath;
            
            if (uri == "/" || (uri == "/setup" && request.Query["page"] == "list"))
            {
                request.Response.SendFileFromAssembly(RESOURCE_PATH + "WebConfig.start.html");
                return;
            }

            // Every path without '/public/' requires admin rights. ServerString and
            // StartupBoxesInfo are reachable without them.
            if (uri.IndexOf("/public/") < 0 && !request.HasAdminRights)
                throw new UnauthorizedAccessException("Setup Area");

            // The setup index paths are redirected to '/~scs~/config' through MovedException and
            // are not served.
            if (uri == "/setup" || uri == "/setup/" || uri == "/setup/index.html")
                throw new MovedException("/~scs~/config");

            // Set before the text endpoints so their generated lists are not cached. The header is
            // also already set when a provider handles the request.
            request.Response.SetHeader("Cache-Control", "no-cache");

            // special handling for some config special requests
            if (uri == "/setup/public/ServerString")
            {
                request.Response.SendStringResponse(request.ServerName, ".txt");
                return;
            }
            else if (uri == "/setup/public/StartupBoxesInfo")
            {
                StringBuilder sb = new StringBuilder();
                // Writes one 'id|flag' line per start page extension, with flag 1 for advanced,
                // joined without a trailing newline. An advanced 'a' and a plain 'b' give
                // 'a|1\nb|0'.
                WebConfigExtension[] exts = this.GetSortedExtensions(ExtensionType.StartPage);
                for (int i = 0; i < exts.Length; i++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}|{1}",
                        exts[i].Id, exts[i].IsAdvancedExtension ? "1" : "0");
                    if (i < exts.Length - 1) sb.Append('\n');
                }
                request.Response.SendStringResponse(sb.ToString(), ".txt");
                return;
            }
            else if (uri == "/setup/SetupComponentInfo")
            {
                StringBuilder sb = new StringBuilder();
                // Main page lines end in '\n' and settings lines start with '\n'. So one main
                // 'm|0' and one advanced settings 's|1' give 'm|0\n\ns|1', with an empty line
                // between the sections.
                foreach (WebConfigMainPageExtension ext in this.GetSortedExtensions(ExtensionType.MainPage))
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}|{1}\n",
                        ext.Id, ext.IsAdvancedExtension ? "1" : "0");
                WebConfigExtension[] exts = this.GetSortedExtensions(ExtensionType.SettingsPage);
                for (int i = 0; i < exts.Length; i++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "\n{0}|{1}",
                        exts[i].Id, exts[i].IsAdvancedExtension ? "1" : "0");
                }
                request.Response.SendStringResponse(sb.ToString(), ".txt");
                return;
            }

            // delegate to the responsible config content provider
            IWebConfigContentProvider ccp = this.GetResponsibleConfigContentProvider(uri);
            // Also reached for any path not matched above, such as an unknown /setup/ subpath,
            // which becomes a 404.
            if (ccp == null)
            {
                throw new HttpRequestException("404");
            }
           
            ccp.HandleWebRequest(request);
        }
        #endregion

        #region private member functions
        private void LoaderStartedUp(ILoader ldr)
        { 
            this.OnComponentListChanged(null, null);
        }

        private void OnComponentListChanged(ILoader ldr, IComponent arg)
        {
            // Both arguments are ignored, and the whole list is rebuilt from the loader's running
            // components on each event.
            IComponent[] lAllComps = this.loader.GetRunningComponents();

            List<IWebConfigContentProvider> lList = new List<IWebConfigContentProvider>();
            foreach (IComponent lComp in lAllComps)
            {
                IWebConfigContentProvider lCcp = lComp as IWebConfigContentProvider;
                if (lCcp != null)
                {
                    lList.Add(lCcp);
                }
            }
            // Assigned in one step, so readers see either the old array or the new one.
            configProviders = lList.ToArray();
        }

        /// <summary>
        /// Flattens the chosen extension list of every provider, skips providers that return null,
        /// and orders the result with ExtensionComparer. Nothing is cached, so each call reflects
        /// the current providers.
        /// </summary>
        private WebConfigExtension[] GetSortedExtensions(ExtensionType eType)
        {
            List<WebConfigExtension> lRetVal = new List<WebConfigExtension>();
            foreach (IWebConfigContentProvider lProvider in this.configProviders)
            {
                WebConfigExtension[] lExtensions = null;

                switch (eType)
                {
                    case ExtensionType.MainPage:
                        lExtensions = lProvider.MainPageExtensions;
                        break;
                    case ExtensionType.SettingsPage:
                        lExtensions = lProvider.SettingsPageExtensions;
                        break;
                    case ExtensionType.StartPage:
                        lExtensions = lProvider.StartPageExtensions;
                        break;
                }

                if (lExtensions != null)
                {
                    foreach (WebConfigExtension extension in lExtensions)
                    {
                        lRetVal.Add(extension);
                    }
                }
            }

            lRetVal.Sort(ExtensionComparer.Instance);
            return lRetVal.ToArray();
        }

        private IWebConfigContentProvider GetResponsibleConfigContentProvider(string requestUri)
        {
            // Segment 3 selects the kind and segment 4 the id. A path with fewer than six
            // segments, e.g. '/setup/comps/ma/X' with five, is rejected. Segments 1 and 2 are not
            // checked here.
            string[] lSplits = requestUri.Split('/');
            // 0    1     2    3   4      5    6   7
            // ""/"setup"/"comps"/"ma"/"ZALRIVO.CS.WebConfig"/"PublicHandler"/"public"/"has_access.html"

            if (lSplits.Length < 6)
            {
                return null;
            }

            ExtensionType lType = ExtensionType.MainPage;
            bool lIsContent = false;

            // 'st', 'ma' and 'se' pick an extension kind, 'co' addresses a provider directly by
            // component id, and any other code yields null.
            switch (lSplits[3])
            {
                case "st":
                    lType = ExtensionType.StartPage;
                    break;
                case "ma":
                    lType = ExtensionType.MainPage;
                    break;
                case "se":
                    lType = ExtensionType.SettingsPage;
                    break;
                case "co":
                    lIsContent = true;
                    break;
                default:
                    return null;
            }

            if (lIsContent)
            {
                IWebConfigContentProvider lCPFound = null;

                foreach(IWebConfigContentProvider lCP in this.configProviders)
                {
                    // The cast holds because every provider was taken from the loader's IComponent
                    // list in OnComponentListChanged.
                    if (((IComponent)lCP).Id == lSplits[4])
                    {
                        lCPFound = lCP;
                        break;
                    }
                }

                if (lCPFound != null)
                {
                    return lCPFound;
                }
                    
                return null;

            }


            // The first extension in sorted order whose Id matches wins, and its Owner handles the
            // request.
            foreach (WebConfigExtension lExt in this.GetSortedExtensions(lType))
            {
                if (lExt.Id == lSplits[4])
                {
                    return lExt.Owner;
                }
            }
            
            return null;
        }
        #endregion

        private enum ExtensionType
        {
            StartPage,
            MainPage,
            SettingsPage,
        }
    }
}
