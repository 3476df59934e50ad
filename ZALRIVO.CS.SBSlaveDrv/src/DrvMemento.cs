/*
 * Holds the slave driver's host address, port and plugin path, starting from defaults, and writes
 * or reads them as attributes of one sbSlave_drv_settings XML element. The constructor passes this
 * object to the configuration's GetSettings when a configuration is given. Each property setter
 * that changes a value passes it to SetSettings with the same component. Restoring leaves any
 * missing attribute at its current value.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.SBUtils;
using System.Xml;

namespace ZALRIVO.CS.SBSlaveDrv
{
    public class DrvMemento : Core.Interfaces.Configuration.IMemento
    {
        private Core.Interfaces.Configuration.IConfiguration m_Configuration;
        private Core.Interfaces.Component.IComponent m_Component;

        private const string DEFAULT_HOST = "127.0.0.1";
        private const UInt16 DEFAULT_PORT = 1752;
        private const string DEFAULT_PLUGIN_PATH = "SBSlave Plugins";

        private string m_DriverIpAddress = DEFAULT_HOST;
        private UInt16 m_DriverPort = DEFAULT_PORT;
        private string m_PluginPath = DEFAULT_PLUGIN_PATH;

        /// <summary>
        /// Either argument may be null; with a null configuration, the fields keep their defaults
        /// and setters only update memory.
        /// </summary>
        public DrvMemento(ZALRIVO.CS.Core.Interfaces.Configuration.IConfiguration iConfiguration, Core.Interfaces.Component.IComponent iComponent)
        {
            m_Configuration = iConfiguration;
            m_Component = iComponent;

            if( m_Configuration != null )
                m_Configuration.GetSettings(m_Component, this);
        }

        #region IMemento Members
        public void WriteToXmlDoc(XmlDocument doc)
        {
            XmlElement config = doc.CreateElement("sbSlave_drv_settings");
            // The element becomes the document root, so doc must not already have one, or
            // XmlDocument throws.
            doc.AppendChild(config);

            XmlAttribute attr = doc.CreateAttribute("DriverIpAddress");
            // A null address is written as an empty attribute rather than being dropped.
            attr.Value = m_DriverIpAddress == null ? "" : m_DriverIpAddress;
            config.Attributes.Append(attr);

            attr = doc.CreateAttribute("DriverPort");
            attr.Value = m_DriverPort.ToString();
            config.Attributes.Append(attr);

            attr = doc.CreateAttribute("PluginPath");
            attr.Value = m_PluginPath;
            config.Attributes.Append(attr);
        }

        public void RestoreFormXmlDoc(XmlDocument doc)
        {
            // A document with no root, or with a root of another name, is ignored and all fields
            // stay unchanged.
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "sbSlave_drv_settings")
                return;

            XmlElement config = doc.DocumentElement;

            XmlAttribute attr = (XmlAttribute)config.Attributes.GetNamedItem("DriverIpAddress");
            if (attr != null)
            {
                m_DriverIpAddress = attr.Value;
            }

            attr = (XmlAttribute)config.Attributes.GetNamedItem("DriverPort");
            if (attr != null)
            {
                try
                {
                    // Values such as "abc" or "70000" (above UInt16's 65535) make Parse throw, and
                    // the catch sets the port to 1752 rather than keeping its previous value.
                    m_DriverPort = UInt16.Parse(attr.Value);
                }
                catch
                {
                    // not a valid integer...use default
                    m_DriverPort = DEFAULT_PORT;
                    Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Warning, "Restoring settings: Found invalid DriverPort value. Using default.");
                }
            }

            attr = (XmlAttribute)config.Attributes.GetNamedItem("PluginPath");
            if (attr != null)
            {
                m_PluginPath = attr.Value;
            }
        }

        #endregion

        #region Properties
        public string DriverIpAddress
        {
            set
            {
                // Strings compare by value here, so assigning the same text skips the SetSettings
                // call.
                if (m_DriverIpAddress == value)
                    return;

                m_DriverIpAddress = value;

                if (m_Configuration != null)
                    m_Configuration.SetSettings(m_Component, this);
            }

            get
            {
                return m_DriverIpAddress;
            }
        }

        public UInt16 DriverPort
        {
            set
            {
                // Setting the current port again returns early without persisting.
                if (m_DriverPort == value)
                    return;

                m_DriverPort = value;

                if (m_Configuration != null)
                    m_Configuration.SetSettings(m_Component, this);
            }

            get
            {
                return m_DriverPort;
            }
        }

        public string PluginPath
        {
            set
            {
                // Same early return as the other setters, so only real changes reach SetSettings.
                if (m_PluginPath == value)
                    return;

                m_PluginPath = value;

                if (m_Configuration != null)
                    m_Configuration.SetSettings(m_Component, this);
            }

            get
            {
                return m_PluginPath;
            }
        }

        #endregion
    }
}
