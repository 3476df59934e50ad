/*
 * Keeps the host and port for a remote logger and stores them through the loader's configuration
 * under the given component. The constructor passes this object to the configuration's
 * GetSettings, and each property set that changes a value passes it to SetSettings. WriteToXmlDoc
 * and RestoreFormXmlDoc turn the two values into, and back from, one remote_logger_settings
 * element with port and host attributes.
 */
using ZALRIVO.CS.Core;
using Iml = ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.ExternalCore.RemoteLog
{
    public class RemoteLoggerMemento : IMemento
    {
        const int DEFAULT_PORT = 1749;
        const string DEFAULT_HOST = "127.0.0.1";

        ILoader loader;
        ILogSource src;
        IComponent comp;

        /// <summary>
        /// These start equal to the defaults, so they stay in effect when there is no configuration
        /// or the stored element is rejected.
        /// </summary>
        int port = 1749;
        string host = "127.0.0.1";

        public RemoteLoggerMemento(ILoader loader, ILogSource src, IComponent saveAs)
        {
            this.loader = loader;
            this.src = src;
            this.comp = saveAs;

            // With no configuration nothing is loaded and the defaults remain.
            if (loader.Configuration != null)
                loader.Configuration.GetSettings(comp, this);

        }

        public int Port
        {
            get { return port; }
            set
            {
                // Saves only on a real change, so assigning the current value writes nothing.
                if (value != port)
                {
                    port = value;
                    if (loader.Configuration != null)
                        loader.Configuration.SetSettings(comp, this);
                }
            }
        }
        public string Host
        {
            get { return host; }
            set
            {
                if (value != host)
                {
                    host = value;
                    if (loader.Configuration != null)
                        loader.Configuration.SetSettings(comp, this);
                }
            }
        }



        public void WriteToXmlDoc(XmlDocument doc)
        {
            XmlElement el = doc.CreateElement("remote_logger_settings");
            // The element becomes the document root, so doc must not already have one, or
            // XmlDocument throws.
            doc.AppendChild(el);

            XmlAttribute att = doc.CreateAttribute("port");
            att.Value = "" + port;
            el.Attributes.Append(att);

            att = doc.CreateAttribute("host");
            att.Value = host;
            el.Attributes.Append(att);
        }

        public void RestoreFormXmlDoc(XmlDocument doc)
        {
            XmlElement el = doc.DocumentElement;

            // A wrong or attribute-less root leaves both fields as they were. Past this check, a
            // missing attribute resets that field to its default.
            if (el == null || el.Name != "remote_logger_settings" || el.Attributes.Count == 0)
                return;

            if (el.Attributes.GetNamedItem("host") != null)
                host = el.Attributes["host"].Value;
            else
                host = DEFAULT_HOST;

            if (el.Attributes.GetNamedItem("port") != null)
            {
                try
                {
                    // For example, "80" parses but is below 1024, so port becomes 1749 and an
                    // error is logged. "abc" or an overflowing number throws instead and reaches
                    // the catch, which does the same.
                    int p = int.Parse(el.Attributes["port"].Value);
                    if (p < 1024 || p > 65535)
                    {
                        p = DEFAULT_PORT;
                        loader.Logger.Log(src, LogMessageType.Error, "Error in configuration of remote logger. 'port' must be between 1024 and 65535. Using default {0}.",  p);
                    }
                    port = p;
                }
                catch
                {
                    port = DEFAULT_PORT;
                    loader.Logger.Log(src, LogMessageType.Error, "Error in configuration of remote logger. 'port' must be between 1024 and 65535. Using default {0}.", port);
                }
            }
            else
                port = DEFAULT_PORT;
        }
    }
}
