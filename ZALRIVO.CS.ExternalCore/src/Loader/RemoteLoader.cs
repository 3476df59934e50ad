/*
 * Acts as the loader for a core that runs in a separate process, reaching it only through text
 * commands. The constructor parses the "--name=value" command line into Arguments. DoStart then
 * creates the configuration, swaps itself out as logger for a UDP RemoteLogger, reads settings
 * into a RemoteLoaderMemento, builds a CoreCommandSender from them, launches the core and waits
 * until it answers ping with pong. SendCommand is the single path for commands and logs each
 * request, reply and failure. DoStop asks the core to shut down, then stops the logger and the
 * configuration.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

using ZALRIVO.CS.Core.Configuration;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Util;

using ZALRIVO.CS.ExternalCore.RemoteLog;


namespace ZALRIVO.CS.ExternalCore.Loader
{
    /// <summary>
    /// Implements the loader interface for a core that runs as a separate
    /// process and is controlled using the command channel.
    /// 
    /// Not all methods or commands are supported.
    /// 
    /// GetRunningComponents(), GetComponentByInterface() and
    /// GetComponentsByInterface() throw a NotSupportedException.
    /// GetLatestLogMessages() returns an empty array on the remote loader.
    /// 
    /// MainLoop() throws a NotSupportedException.
    /// 
    /// StartedUp is never fired.
    /// 
    /// </summary>
    public class RemoteLoader : AComponent, ILoader, ILogSource, ILogger
    {
        public string ShortLogName { get { return SHORT_LOG_NAME; } }

        public LogMessageType DefaultEnabledLogMessageTypes {
            get { return LogMessageType.Info; }
        }

        public LogMessageType SendsLogMessageTypes {
            get { return LogMessageType.Info; }
        }

        #region Constants

        /// <summary>
        /// Identity and start options handed to the AComponent base constructor.
        /// </summary>
        private const string ID = "ZALRIVO.CS.ExternalCore.RemoteLoader";
        private const string NAME = "Remote Loader";
        private const int PRIO = 0;
        private const bool START_BY_DEFAULT = true;
        private const bool DISABLABLE = false;
        /// <summary>
        /// Returned by ShortLogName to mark messages from this loader.
        /// </summary>
        private const string SHORT_LOG_NAME = "RLDR";

        #endregion

        #region Members

        /// <summary>
        /// Starts as this object, whose Log does nothing, so messages logged before DoStart are
        /// dropped; DoStart replaces it with a RemoteLogger and DoStop sets it to null.
        /// </summary>
        private ILogger logger;
        private IConfiguration config;
        /// <summary>
        /// Created in DoStart and read there and in StartCore for the core path, arguments and
        /// timeouts.
        /// </summary>
        private RemoteLoaderMemento settings;

        /// <summary>
        /// Built in DoStart from the restored settings; SendCommand needs it, so commands only work
        /// after DoStart has run this far.
        /// </summary>
        private CoreCommandSender coreCmdSender;

        /// <summary>
        /// Holds the parsed command line: "--name=value" is stored as name with that value, and
        /// "--flag" as flag with an empty string. A repeated name is added again under the same
        /// key.
        /// </summary>
        private NameValueCollection arguments;

        #endregion

        #region Events

        /// <summary>
        /// None of these events is raised anywhere in this class.
        /// </summary>
        public event ComponentStateChangedHandler ComponentStarted;
        public event ComponentStateChangedHandler StoppingComponent;
        public event ComponentStateChangedHandler ComponentStopped;
        public event StartedUpHandler StartedUp;

        #endregion // Events

        #region C'tors

        /// <summary>
        /// Same as passing no arguments, which leaves Arguments empty.
        /// </summary>
        public RemoteLoader()
            : this(null) {
        }

        public RemoteLoader(string[] args)
            : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        {
            this.logger = this;
            this.arguments = new System.Collections.Specialized.NameValueCollection();

            if (args != null)
            {
                foreach (string arg in args)
                {
                    // Each argument must begin with "--"; "-x", "--" and "--=x" are all rejected
                    // by the checks that follow.
                    if (!arg.StartsWith("--"))
                    {
                        InvalidArgument(arg);
                    }

                    string realArg = arg.Substring(2);
                    if (realArg.Length == 0)
                    {
                        InvalidArgument(arg);
                    }

                    // Splits at the first '=' only, so "--a=b=c" gives name "a" and value "b=c".
                    int equalIdx = realArg.IndexOf('=');
                    if (equalIdx == 0)
                    {
                        InvalidArgument(arg);
                    }
                    else if (equalIdx > 0)
                    {
                        string val = realArg.Substring(equalIdx + 1);
                        realArg = realArg.Substring(0, equalIdx);
                        arguments.Add(realArg, val);
                    }
                    else
                    {
                        arguments.Add(realArg, String.Empty);
                    }
                }

            }
        }

        #endregion // C'tor

        #region Debug targets

        /// <summary>
        /// Prints the bad argument to the console and aborts the calling thread, so parsing goes no
        /// further.
        /// </summary>
        private void InvalidArgument(string arg)
        {
            System.Console.WriteLine("Invalid argument: " + arg);
            Thread.CurrentThread.Abort();
        }

        #endregion

        #region AComponent Methods

        /// <summary>
        /// Order matters: RemoteLoaderMemento reads Configuration and logs warnings through Logger
        /// while restoring, so both must exist first, and the sender needs the restored host, port
        /// and timeout. Throws from StartCore if the core never answers ping.
        /// </summary>
        protected override void DoStart(ILoader loader)
        {
            config = new ZALRIVO.CS.Core.Configuration.Configuration();
            config.Start(this);

            logger = new RemoteLog.RemoteLogger();
            logger.Start(this);

            settings = new RemoteLoaderMemento(this, this);
            coreCmdSender = new CoreCommandSender(settings.CoreHost, settings.CommandPort,
                settings.CoreCommandTimeout);

            StartCore();
        }

        protected override void DoStop()
        {
            // Logged before the shutdown command, while the remote logger is still running.
            Logger.Log(this, LogMessageType.DEFAULT_LOG_MESSAGES,
                "Shutting down the core");

            try
            {
                // A failed shutdown is logged and ignored, so the logger and configuration are
                // still stopped.
                SendCommand("shutdown");
            }
            catch
            {
                Logger.Log(this, LogMessageType.DEFAULT_ERROR_LOG_MESSAGES,
                    "Sending shutdown command failed");
            }

            settings = null;
            // Stop errors are swallowed so that one failing service does not keep the other from
            // stopping.
            try { logger.Stop(); } catch { }
            try { config.Stop(); } catch { }
            logger = null;
            config = null;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Returns the current logger: this object before DoStart, the RemoteLogger after it, and
        /// null after DoStop.
        /// </summary>
        public ZALRIVO.CS.Core.Interfaces.Logger.ILogger Logger
        {
            get { return logger; }
        }

        /// <summary>
        /// Null until DoStart and again after DoStop; RemoteLoaderMemento checks it for null before
        /// loading or saving settings.
        /// </summary>
        public ZALRIVO.CS.Core.Interfaces.Configuration.IConfiguration Configuration
        {
            get { return config; }
        }

        public NameValueCollection Arguments
        {
            get { return arguments; }
        }

        public IComponent[] GetRunningComponents()
        {
            throw new NotSupportedException("GetRunningCompontents is not supported by Remote loader");
        }

        public IComponent GetComponentByInterface(System.Type type)
        {
            throw new NotSupportedException("GetCompontentsByInterface is not supported by Remote loader");
        }

        public IComponent[] GetComponentsByInterface(System.Type type)
        {
            throw new NotSupportedException("GetCompontentsByInterface is not supported by Remote loader");
        }

        public void Shutdown()
        {
            base.Stop();
        }

        public void MainLoop()
        {
            throw new NotSupportedException("MainLoop is not supported by Remote loader");
        }

        /// <summary>
        /// For the remote loader this function does nothing.
        /// Logging in SCS.Core is handled by the ILogger service
        /// and not by the loader
        /// </summary>
        public void Log(ILogSource src, LogMessageType type, string fmtMsg, params object[] objects)
        {
        }

        /// <summary>
        /// This function is not available when running without Core.
        /// It will return an empty array.
        /// </summary>
        public string[] GetLatestLogMessages(int lines, bool reverse) { return new String[0]; }

        #endregion // Public Methods

        /// <summary>
        /// Starts this component with itself passed as the loader.
        /// </summary>
        public void Start()
        {
            Start(this);
        }

        /// <summary>
        /// Returns the core's reply with the terminator removed. Failures are logged with both the
        /// error and the command message types and then thrown again to the caller.
        /// </summary>
        public string SendCommand(string cmd)
        {
            Logger.Log(this,
                LogMessageType.DEFAULT_COMMAND_LOG_MESSAGES,
                "Sending command '{0}' to core.",
                cmd);

            try
            {
                string resp = coreCmdSender.Send(cmd);
                Logger.Log(this,
                    LogMessageType.DEFAULT_COMMAND_LOG_MESSAGES,
                    "Got response '{0}' from core.",
                    resp);
                return resp;
            }
            catch (Exception ex)
            {
                Logger.Log(this,
                    LogMessageType.DEFAULT_ERROR_LOG_MESSAGES |
                    LogMessageType.DEFAULT_COMMAND_LOG_MESSAGES,
                    "SendCommand failed: " + ex.Message);
                throw ex;
            }
        }

        private void StartCore()
        {
            // With StartCore false, no process is launched and the loop below only waits for a
            // core started some other way.
            if (settings.StartCore)
            {
                try
                {
                    Logger.Log(this, LogMessageType.DEFAULT_LOG_MESSAGES,
                        "Starting core '{0}' with args '{1}'",
                        settings.CorePath, settings.CoreArgs);

                    // Start the core
                    Process.Start(settings.CorePath, settings.CoreArgs);
                }
                catch (Exception ex)
                {
                    // A failed launch is only a warning; the ping wait still runs, so a core that
                    // is already running can still be reached.
                    Logger.Log(this,
                        LogMessageType.Warning,
                        "Could not start SCS core: " + ex.Message);
                }
            }

            #region Wait till the core is up running.
            Logger.Log(this,
                LogMessageType.DEFAULT_LOG_MESSAGES,
                "Wait till server is ready and responds with pong on ping");

            DateTime startTime = DateTime.Now;
            bool success = false;
            // Polls with ping about every 100 ms plus the time each attempt takes, and each
            // attempt can last up to CoreCommandTimeout. With the defaults of 20000 ms and 3000
            // ms, a core that never accepts connections gets about seven attempts.
            do
            {
                try
                {
                    string pong = SendCommand("ping");
                    // Only an exact "pong" counts; any other reply, or an exception, leads to
                    // another try.
                    if (pong == "pong")
                    {
                        success = true;
                        break;
                    }
                }
                catch { }

                Thread.Sleep(100);
            }
            while ((DateTime.Now - startTime).TotalMilliseconds <
                settings.CoreStartUpTimeout);

            // Throwing here makes DoStart fail when the core stays silent for the whole startup
            // timeout.
            if (!success)
            {
                string err = String.Format("Core did not response withing {0}ms giving up.",
                    settings.CoreStartUpTimeout);

                Logger.Log(this,
                    LogMessageType.DEFAULT_FATAL_LOG_MESSAGES,
                    err);
                throw new Exception(err);
            }

            Logger.Log(this,
                LogMessageType.DEFAULT_LOG_MESSAGES,
                "Core is up and running");
            #endregion
        }

        /// <summary>
        /// Not Supported by the remote loader
        /// </summary>
        public ITaskRunner GetUIContextRunner()
        {
            throw new System.InvalidOperationException("Remote Loader has no UI context.");
        }
    }
}
