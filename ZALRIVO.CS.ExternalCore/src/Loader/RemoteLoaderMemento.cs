/*
 * Holds what the remote loader needs to find, start and reach the core: host, command port, two
 * timeouts, whether to launch the core, and the executable path and arguments. The constructor
 * fills in a default core path, then has the loader's configuration, if there is one, load stored
 * values. WriteToXmlDoc and RestoreFormXmlDoc convert the same seven attributes of a
 * "remote_loader_settings" element. Bad stored values are logged as warnings through the loader's
 * logger. Each property setter writes the whole object back through the configuration, but only
 * when the value actually changes.
 */
using System;
using System.IO;

using Microsoft.Win32;

using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Util;

using System.Xml;


namespace ZALRIVO.CS.ExternalCore.Loader
{
    public class RemoteLoaderMemento : IMemento
    {
        private const bool DEFAULT_START_CORE = true;
        private const string DEFAULT_CORE_ARGS = "--remote";
        /// <summary>
        /// Milliseconds the loader keeps sending ping after launching the core.
        /// </summary>
        private const int DEFAULT_CORE_STARTUP_TIMEOUT = 20000;
        private const string DEFAULT_CORE_HOST = "127.0.0.1";
        /// <summary>
        /// TCP port of the core's command channel.
        /// </summary>
        private const int DEFAULT_COMMAND_PORT = 1750;
        /// <summary>
        /// Milliseconds for one command, including its connect retries.
        /// </summary>
        private const int DEFAULT_COMMAND_TIMEOUT = 3000;

        /// <summary>
        /// Executable names tried in this order inside the application directory when the registry
        /// gives no usable path; the first name is also the final fallback.
        /// </summary>
        private string[] DEFAULT_CORE_FILES = new string[] {
            "ZALRIVO.Net.exe",
            "Lanverex.Net.exe",
            "swebconnect.exe",
            "scs.exe",
        };

        #region Member variables

        private string coreHost = DEFAULT_CORE_HOST;
        private int commandPort = DEFAULT_COMMAND_PORT;
        private int coreCommandTimeout = DEFAULT_COMMAND_TIMEOUT;
        private int coreStartupTimeout = DEFAULT_CORE_STARTUP_TIMEOUT;

        private bool startCore = DEFAULT_START_CORE;
        /// <summary>
        /// Has no initializer: the constructor sets it from GetDefaultCorePath before stored
        /// settings are applied.
        /// </summary>
        private string corePath;
        private string coreArgs = DEFAULT_CORE_ARGS;

        /// <summary>
        /// Supplies Configuration for loading and saving, and Logger for warnings while restoring.
        /// </summary>
        private ILoader loader;
        /// <summary>
        /// Passed as the source of every warning this object logs.
        /// </summary>
        private ILogSource logSrc;

        #endregion

        #region C'tor

        public RemoteLoaderMemento(ILoader loader, ILogSource logSrc)
        {
            this.loader = loader;
            this.logSrc = logSrc;

            // Computed before loading so the path has a value when nothing is stored.
            corePath = GetDefaultCorePath();

            // Without a configuration, every field keeps its default.
            if (loader.Configuration != null)
            {
                loader.Configuration.GetSettings(loader, this);
            }
        }

        #endregion C'tor

        public void WriteToXmlDoc(System.Xml.XmlDocument doc)
        {
            // Appended as the document element, so the document must not have a root element yet.
            XmlElement elem = doc.CreateElement("remote_loader_settings");
            doc.AppendChild(elem);

            XmlAttribute attr;

            attr = doc.CreateAttribute("cmdListenerPort");
            attr.Value = commandPort.ToString();
            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("coreHost");
            attr.Value = coreHost;
            elem.Attributes.Append(attr);

            // bool.ToString gives "True" or "False", which bool.Parse in RestoreFormXmlDoc reads
            // back.
            attr = doc.CreateAttribute("startCore");
            attr.Value = startCore.ToString();
            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("coreCommandTimeout");
            attr.Value = coreCommandTimeout.ToString();
            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("coreStartUpTimeout");
            attr.Value = coreStartupTimeout.ToString();
            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("corePath");
            attr.Value = corePath;
            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("coreArgs");
            attr.Value = coreArgs;
            elem.Attributes.Append(attr);
        }

        /// <summary>
        /// Every attribute is optional, and a missing one keeps the current value. Port, timeouts
        /// and startCore are parsed, corePath must name an existing file, and coreHost and coreArgs
        /// are taken as written.
        /// </summary>
        public void RestoreFormXmlDoc(System.Xml.XmlDocument doc)
        {
            // Parse xml file if such a thing exists
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "remote_loader_settings")
            {
                // A document with another root element, or none, changes nothing.
                return;
            }

            XmlElement docElem = doc.DocumentElement;

            #region Look for the command listener start port
            try
            {
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("cmdListenerPort");
                if (attr != null)
                {
                    // Example: "70000" parses but lies outside 0 to 65535, so a warning is logged
                    // and the current port, 1750 by default, is kept. "abc" throws, and the catch
                    // below has the same result.
                    int tryVal = int.Parse(attr.Value);
                    if (tryVal < 0 || tryVal > 65535)
                    {
                        // Invalid port value -> Fallback to default
                        loader.Logger.Log(
                            logSrc, LogMessageType.Warning,
                            "Restoring settings: Found invalid command listener port value ({0}). Using default.",
                            tryVal
                        );
                    }
                    else
                    {
                        this.commandPort = tryVal;
                    }
                }
            }
            catch
            {
                loader.Logger.Log(
                    logSrc, LogMessageType.Warning,
                    "Restoring settings: Found invalid command listener port value. Using default."
                );
            }
            #endregion

            #region Look for the core host
            {
                // Taken without any check; an empty attribute gives an empty host.
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("coreHost");
                if (attr != null)
                {
                    this.coreHost = attr.Value;
                }
            }
            #endregion

            #region Look for the core start timeout
            {
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("coreStartUpTimeout");
                if (attr != null)
                {
                    try
                    {
                        // Any integer is accepted, including zero or negative values; on a parse
                        // error the previous value stays.
                        this.coreStartupTimeout = int.Parse(attr.Value);
                    }
                    catch
                    {
                        loader.Logger.Log(
                            logSrc, LogMessageType.Warning,
                            "Restoring settings: Invalid value for attribute 'coreStartUpTimeout'. Using default."
                        );
                    }
                }
            }
            #endregion

            #region Look for the core command timeout
            {
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("coreCommandTimeout");
                if (attr != null)
                {
                    try
                    {
                        // This value becomes the CoreCommandSender timeout, where zero or less
                        // means a single connect try and reads with no timeout.
                        this.coreCommandTimeout = int.Parse(attr.Value);
                    }
                    catch
                    {
                        loader.Logger.Log(
                            logSrc, LogMessageType.Warning,
                            "Restoring settings: Invalid value for attribute 'coreCommandTimeout'. Using default."
                        );
                    }
                }
            }
            #endregion

            #region Look for the core path
            {
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("corePath");

                // A stored path to a file that does not exist is dropped, and the default lookup
                // runs again.
                if (attr != null && File.Exists(attr.Value))
                {
                    this.corePath = attr.Value;
                }
                else
                {
                    this.corePath = GetDefaultCorePath();
                }
            }
            #endregion

            #region Look for the core args
            {
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("coreArgs");
                if (attr != null)
                {
                    this.coreArgs = attr.Value;
                }
            }
            #endregion

            #region Look for the start core flag
            {
                XmlAttribute attr = (XmlAttribute)
                    docElem.Attributes.GetNamedItem("startCore");
                if (attr != null)
                {
                    try
                    {
                        this.startCore = bool.Parse(attr.Value);
                    }
                    catch
                    {
                        loader.Logger.Log(
                            logSrc, LogMessageType.Warning,
                            "Restoring settings: Invalid value for attribute 'startCore'. Using default."
                        );

                        // Unlike the other attributes, a bad startCore value resets to the default
                        // instead of keeping the previous value.
                        this.startCore = DEFAULT_START_CORE;
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Tries to look up the core path
        /// </summary>
        private string GetDefaultCorePath()
        {
            #region From the registry
            // Checked first, read-only under HKEY_LOCAL_MACHINE; a missing key leaves regKey null
            // and moves on to the directory search.
            string keyNme = @"SOFTWARE\Lanverex-Burgess\Lanverex.Net\2.0";
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(keyNme, false))
                {
                    if (regKey != null)
                    {
                        try
                        {
                            // A value of another type fails the cast and is ignored by the catch;
                            // a missing value gives null, for which File.Exists returns false.
                            string path = (string)regKey.GetValue("Core");
                            if (File.Exists(path))
                            {
                                return path;
                            }
                        }
                        catch {}
                    }
                }
            }
            catch {}
            #endregion

            #region From the working directory
            // Returns the first name that exists in the application directory, checked in the
            // array's order.
            foreach (string corePath in DEFAULT_CORE_FILES)
            {
                String fullCorePath = Path.Combine(ZALRIVO.CS.Core.Util.Environment.AppPath,
                        corePath);
                if (File.Exists(fullCorePath))
                {
                    return fullCorePath;
                }
            }
            #endregion

            // Returned even though no file was found: a bare file name with no directory.
            return DEFAULT_CORE_FILES[0];
        }

        /// <summary>
        /// Like every setter here, saves the whole memento through SetSettings only when the value
        /// changes; assigning the same value does nothing.
        /// </summary>
        public int CommandPort
        {
            set {
                if (this.commandPort != value)
                {
                    this.commandPort = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get {
                return commandPort;
            }
        }

        /// <summary>
        /// Host used by CoreCommandSender to connect.
        /// </summary>
        public string CoreHost
        {
            set {
                if (this.coreHost != value)
                {
                    this.coreHost = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get {
                return coreHost;
            }
        }

        /// <summary>
        /// Stored in XML under the attribute name "coreStartUpTimeout".
        /// </summary>
        public int CoreStartUpTimeout
        {
            set {
                if (this.coreStartupTimeout != value)
                {
                    this.coreStartupTimeout = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get { return coreStartupTimeout; }
        }

        public int CoreCommandTimeout
        {
            set {
                if (this.coreCommandTimeout != value)
                {
                    this.coreCommandTimeout = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get { return coreCommandTimeout; }
        }

        /// <summary>
        /// Unlike restoring, setting a path here does not check that the file exists.
        /// </summary>
        public string CorePath
        {
            set {
                if (this.corePath != value)
                {
                    this.corePath = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get { return corePath; }
        }

        public string CoreArgs
        {
            set
            {
                if (this.coreArgs != value)
                {
                    this.coreArgs = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get { return coreArgs; }
        }

        /// <summary>
        /// When false, StartCore in the loader skips launching and only waits for ping.
        /// </summary>
        public bool StartCore
        {
            set
            {
                if (this.startCore != value)
                {
                    this.startCore = value;
                    if (loader.Configuration != null) loader.Configuration.SetSettings(loader, this);
                }
            }
            get { return startCore; }
        }
    }
}
