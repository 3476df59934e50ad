/*
 * Holds the web server's settings (listening IP address, port, maximum concurrent requests and
 * maximum POST length) and converts them to and from an XML document. The constructor sets a
 * platform-dependent request limit and then passes this object to the loader configuration's
 * GetSettings. Each property setter that actually changes a value calls the configuration's
 * SetSettings with the same server and memento. The Port and ListeningIpAddress getters prefer a
 * parsable value from the loader's arguments and otherwise return the stored field.
 */
using System;
using System.Net;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.Core.WebServer {
    public class WebServerMemento : IMemento {
        /// <summary>
        /// Request limit used when the platform is Windows CE; otherwise the constructor uses
        /// MAX_CONCURRENT_REQUESTS.
        /// </summary>
        private const int MAX_CONCURRENT_REQUESTS_CE = 15;
        private const int MAX_CONCURRENT_REQUESTS = 50;
        /// <summary>
        /// Also the starting value of maxPostLength, which RestoreFormXmlDoc keeps when the XML
        /// value is negative or cannot be parsed.
        /// </summary>
        private const long MAX_POST_LENGTH = 10485760;  // 10MB
        private const int DEFAULT_PORT = 80;

        /// <summary>
        /// Always replaced in the constructor before GetSettings runs, so zero is never observed
        /// through the property.
        /// </summary>
        private int maxConcurrentRequests = 0;
        private  long maxPostLength = MAX_POST_LENGTH;
        private int port = DEFAULT_PORT;
        /// <summary>
        /// Defaults to the loopback address, so only local clients can connect unless a restore,
        /// the setter or a loader argument changes it.
        /// </summary>
        private IPAddress listeningIpAddress = IPAddress.Loopback;

        private readonly ILoader loader = null;
        private readonly IWebServer server = null;
        private readonly ILogSource logSrc = null;

        public WebServerMemento(ILoader loader, IWebServer webServer, ILogSource logSrc) {
            this.loader = loader;
            this.server = webServer;
            this.logSrc = logSrc;

            if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                this.maxConcurrentRequests = MAX_CONCURRENT_REQUESTS_CE;
            } else {
                this.maxConcurrentRequests = MAX_CONCURRENT_REQUESTS;
            }

            // Runs last so the collaborators and the platform request limit are already set when
            // the configuration works with this object.
            this.loader.Configuration.GetSettings(this.server, this);
        }

        #region IMemento Member
        /// <summary>
        /// Appends the root element straight to the document, so the document must not already have
        /// a root element. It writes the stored fields, not the property getters, so a port or IP
        /// given in the loader arguments is never written here.
        /// </summary>
        public void WriteToXmlDoc(XmlDocument doc) {
            XmlElement webServerNode = doc.CreateElement("webserver_settings");
            doc.AppendChild(webServerNode);

            // Write HTTP listening IP address.
            XmlAttribute attr = doc.CreateAttribute("httpListeningIpAddress");
            attr.Value = this.listeningIpAddress.ToString();
            webServerNode.Attributes.Append(attr);

            // Write port.
            attr = doc.CreateAttribute("port");
            attr.Value = this.port.ToString();
            webServerNode.Attributes.Append(attr);

            // Write max concurrent requests.
            attr = doc.CreateAttribute("maxConcurrentRequests");
            attr.Value = this.maxConcurrentRequests.ToString();
            webServerNode.Attributes.Append(attr);

            // Write max post length.
            attr = doc.CreateAttribute("maxPostLength");
            attr.Value = this.maxPostLength.ToString();
            webServerNode.Attributes.Append(attr);
        }

        /// <summary>
        /// A document with no root, or a root of another name, leaves every setting unchanged. Each
        /// attribute has its own try block, so one bad value does not stop the others from being
        /// restored, and a missing attribute keeps the current value without a log entry.
        /// </summary>
        public void RestoreFormXmlDoc(XmlDocument doc) {
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "webserver_settings") {
                return;
            }

            // Restore port.
            try {
                XmlAttribute attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("port");
                if (attribute != null) {
                    int port = Int32.Parse(attribute.Value);
                    // Valid ports are 0 to 65535; for example 70000 is logged and ignored, while 0
                    // is accepted.
                    if (port < 0 || port > UInt16.MaxValue) {
                        this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver port value ({0}). Using default.", port);
                    } else {
                        this.port = port;
                    }
                }
            } catch {
                this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver port value. Using default.");
            }

            // Restore HTTP Address.
            try {
                XmlAttribute attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("httpListeningIpAddress");
                if (attribute != null) {
                    IPAddress httpListeningIp = IPAddress.Parse(attribute.Value);
                    this.listeningIpAddress = httpListeningIp;
                }
            } catch {
                this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver httpListeningIpAddress value. Using default.");
            }

            // Restore MaxPostLength.
            try {
                XmlAttribute attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("maxPostLength");
                if (attribute != null) {
                    long maxPostLength = Int64.Parse(attribute.Value);
                    // Only negative values are rejected here, so a stored 0 is restored even
                    // though the MaxPostLength setter refuses 0.
                    if (maxPostLength < 0) {
                        this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver maxPostLength value ({0}). Using default.", maxPostLength);
                    } else {
                        this.maxPostLength = maxPostLength;
                    }
                }
            } catch {
                this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver maxPostLength value. Using default.");
            }

            // Restore MaxConcurrentRequests.
            try {
                XmlAttribute attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("maxConcurrentRequests");
                if (attribute != null) {
                    int maxConcurrentRequests = Int32.Parse(attribute.Value);
                    // Zero and negative counts are rejected here, while the MaxConcurrentRequests
                    // setter accepts 0.
                    if (maxConcurrentRequests <= 0) {
                        this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver maxCuncurrentRequests value ({0}). Using default.", maxConcurrentRequests);
                    } else {
                        this.maxConcurrentRequests = maxConcurrentRequests;
                    }
                }
            } catch {
                this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid webserver port value. Using default.");
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// True only when the httpPort argument parses as an Int32, with no range check; a missing
        /// argument or unparsable text makes the parse throw, so the result is false.
        /// </summary>
        public bool IsPortFixed {
            get {
                try {
                    string fixedPort = this.loader.Arguments["httpPort"];
                    Int32.Parse(fixedPort);
                    return true;
                }
                catch {
                    return false;
                }
            }
        }

        public int MaxConcurrentRequests {
            get {
                return this.maxConcurrentRequests;
            }
            // Negative values throw and 0 is allowed. SetSettings is called only when the value
            // changes and the configuration is present, so assigning the current value does
            // nothing.
            set {
                if (value < 0) {
                    throw new ArgumentException("MaxConcurrentRequest must be higher or equal than 0");
                } else {
                    if (value != this.maxConcurrentRequests) {
                        this.maxConcurrentRequests = value;
                        if (this.loader.Configuration != null) {
                            this.loader.Configuration.SetSettings(this.server, this);
                        }
                    }
                }
            }
        }

        public long MaxPostLength {
            get {
                return this.maxPostLength;
            }
            set {
                // Zero and negative lengths throw; SetSettings is called only on a real change.
                if (value <= 0) {
                    throw new ArgumentException("MaxPostLength must be higher than 0");
                } else {
                    if (value != this.maxPostLength) {
                        this.maxPostLength = value;
                        if (this.loader.Configuration != null) {
                            this.loader.Configuration.SetSettings(this.server, this);
                        }
                    }
                }
            }
        }

        public int Port {
            get {
                // A parsable httpPort argument always wins. For example "8080" returns 8080
                // whatever the stored port is, while "abc" falls back to the stored field.
                string httpPortStr = this.loader.Arguments["httpPort"];
                if (httpPortStr != null) {
                    try {
                        int port = Int32.Parse(httpPortStr);
                        return port;
                    } catch {
                        return this.port;
                    }
                } else {
                    return this.port;
                }
            }
            // No range check is done here. The stored value changes, but the getter keeps
            // returning the httpPort argument while that argument parses.
            set {
                if (this.port != value) {
                    this.port = value;
                    if (this.loader.Configuration != null) {
                        this.loader.Configuration.SetSettings(this.server, this);
                    }
                }

            }
        }

        public IPAddress ListeningIpAddress {
            get {
                // Same override rule as Port: a parsable httpListeningIpAddress argument takes
                // precedence over the stored or restored address.
                string httpListeningIpStr = this.loader.Arguments["httpListeningIpAddress"];
                if (httpListeningIpStr != null) {
                    try {
                        IPAddress httpListeningIp = IPAddress.Parse(httpListeningIpStr);
                        return httpListeningIp;
                    } catch {
                        return this.listeningIpAddress;
                    }
                } else {
                    return this.listeningIpAddress;
                }
            }
            set {
                // Compares against the stored field, not the getter result, so an overriding
                // argument does not prevent the field from being updated and saved.
                if (!this.listeningIpAddress.Equals(value)) {
                    this.listeningIpAddress = value;
                    if (this.loader.Configuration != null) {
                        this.loader.Configuration.SetSettings(this.server, this);
                    }
                }
            }
        }

        #endregion
    }
}
