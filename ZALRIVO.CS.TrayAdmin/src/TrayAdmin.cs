/*
 * Registers a loadable component that, when started, builds an AdminWin on the loader's UI context
 * runner and passes it this component, then disposes it there again on stop. Each internal Show
 * method opens one page in the default browser through Process.Start. Each is guarded by a busy
 * flag, so a call made while that flag is set returns at once. The web server and web config
 * components are looked up through the loader at call time, not cached.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Core.Interfaces.WebConfig;

namespace ZALRIVO.CS.TrayAdmin {
    /// <summary>
    /// Administrating application running in Windows' system tray
    /// </summary>
    public class TrayAdmin : AComponent, ILoadable, ILogSource, IComponent
    {
        /// <summary>
        /// All but SHORT_LOG_NAME are passed to the base constructor; SHORT_LOG_NAME is returned by
        /// ShortLogName.
        /// </summary>
        private const string ID = "ZALRIVO.CS.TrayAdmin";
        private const string NAME = "System Tray Admin";
        private const int PRIO = 100;
        private const bool START_BY_DEFAULT = true;
        private const bool DISABLABLE = true;
        private const string SHORT_LOG_NAME = "TAD";

        private AdminWin adw;
        private ILoader loader;
        /// <summary>
        /// Busy flags, set on entry to a Show method and cleared before it returns;
        /// showingControlsWebsite is shared by the firm and support site methods.
        /// </summary>
        private bool displayingHelp;
        private bool showingConfigure;
        private bool showingControlsWebsite;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TrayAdmin()
            : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE) {
        }

        /// <summary>
        /// Starts the TrayAdmin
        /// </summary>
        protected override void DoStart(ILoader loader) {
            // Kept for DoStop, GetWebServerPort and the Show methods, which use it without a null
            // check, so they rely on DoStart having run first.
            this.loader = loader;
            try {
                // Exceptions that reach this call are logged rather than rethrown, so starting the
                // component does not fail on them.
                loader.GetUIContextRunner().RunTask(
                   delegate {
                       adw = new AdminWin(loader, this);
                   }
                );
            } catch( Exception e ) {
                loader.Logger.Log(this, LogMessageType.Error, "Error while starting trayadmin: {0}", e);
            }
        }

        /// <summary>
        /// Stops the TrayAdmin
        /// </summary>
        protected override void DoStop() {
            try {
                // Disposal runs through the same UI context runner that created adw.
                loader.GetUIContextRunner().RunTask(
                   delegate {
                       adw.Dispose();
                   }
                );
            } catch( Exception e ) {
                loader.Logger.Log(this, LogMessageType.Error, "Error while stopping trayadmin: {0}", e);
            }
        }

        /// <summary>
        /// Finds the HTTP server and returns the port it is running on
        /// </summary>
        public int GetWebServerPort() {
            IWebServer ws = loader.GetComponentByInterface(typeof(IWebServer)) as IWebServer;
            // A missing web server component gives -1, which ShowConfigure reads as the server not
            // running.
            if( ws == null )
                return -1;
            return ws.Port;
        }

        /// <summary>
        /// Shows the online help in a browser window
        /// </summary>
        internal void ShowHelp(Object o) {
            if( displayingHelp )
                return;

            displayingHelp = true;
            IWebConfig cfg = loader.GetComponentByInterface(typeof(IWebConfig)) as IWebConfig;
            // The flag must be cleared here because this early return happens before the try, so
            // the finally block below does not run.
            if( cfg == null ) {
                MessageBox.Show("Help is currently not accessible.");
                displayingHelp = false;
                return;
            }
            try {
                // Any error from starting the browser is swallowed, so the user sees no message
                // for it.
                try { OpenUrl(cfg.HelpUrl); } catch { }
            }
            finally {
                displayingHelp = false;
            }
        }

        /// <summary>
        /// Shows the configuration in a browser window
        /// </summary>
        internal void ShowConfigure(Object o) {
            if( showingConfigure ) return;

            showingConfigure = true;

            int port = GetWebServerPort();
            if( port < 0 ) {
                MessageBox.Show(
                    "HTTP server of ZALRIVO.Net not running, please restart ZALRIVO.Net",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1
                    );
            } else {
                String url = "http://localhost:" + port + "/~scs~/config";
                try { OpenUrl(url); } catch { }
            }
            // Reached after either branch, since the browser start catches its own errors, so a
            // later call is not blocked.
            showingConfigure = false;
        }

        /// <summary>
        /// Shows the website of the firm
        /// </summary>
        internal void ShowFirmWebsite(Object o) {
            if( showingControlsWebsite ) return;

            showingControlsWebsite = true;
            try { OpenUrl("http://www.firm.example"); } catch { }
            showingControlsWebsite = false;
        }

        /// <summary>
        /// Shows the support website
        /// </summary>
        internal void ShowSupportWebsite(Object o) {
            // Shares showingControlsWebsite with ShowFirmWebsite, so either call returns early
            // while the other has the flag set.
            if( showingControlsWebsite ) return;

            showingControlsWebsite = true;
            try { OpenUrl("http://www.support.example"); } catch { }
            showingControlsWebsite = false;
        }

        /// <summary>
        /// Opens the URL in the default browser. On Linux, Mono (6.8) looks up xdg-open for a URL
        /// but does not run it, so the opener is named there; the quotes keep a '#' in the URL.
        /// </summary>
        private static void OpenUrl(string url) {
            if( Environment.OSVersion.Platform == PlatformID.Unix )
                Process.Start("xdg-open", "\"" + url + "\"");
            else
                Process.Start(url, "");
        }

        /// <inheritdoc />
        public string ShortLogName { get { return SHORT_LOG_NAME; } }
        /// <inheritdoc />
        public LogMessageType DefaultEnabledLogMessageTypes {
            // Only errors are enabled by default, though Fatal is also listed in
            // SendsLogMessageTypes.
            get { return LogMessageType.Error; }
        }
        /// <inheritdoc />
        public LogMessageType SendsLogMessageTypes {
            get { return LogMessageType.Error | LogMessageType.Fatal; }
        }
    }
}
