/*
 * Keeps the driver's listen address, listen port and plugin folder, starting from the constant
 * defaults and storing them as three attributes of one sbmaster_drv_settings root element. The
 * constructor passes itself to the configuration's GetSettings so that stored values can replace
 * the defaults. Each property setter passes itself to SetSettings after a real change, so saved
 * settings follow every edit. With no configuration object the instance keeps the defaults and
 * never saves.
 */
using System;
using System.Xml;
using System.Xml.XPath;

using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterDrv
{
	/// <summary>
	/// Both constructor arguments may be null; every use of m_Configuration is guarded, so a null
	/// configuration only turns off loading and saving.
	/// </summary>
	public class DrvMemento : IMemento
	{
        const string DEFAULT_HOST = "127.0.0.1";
        const ushort DEFAULT_PORT = 1751;
        const string DEFAULT_PLUGIN_PATH = "SBMaster Plugins";

        IConfiguration m_Configuration = null;
        IComponent     m_Component = null;

        /// <summary>
        /// An empty address later makes the driver listen on loopback, the same as the default
        /// value.
        /// </summary>
        string m_DriverIpAddress = DEFAULT_HOST;
        ushort m_DriverPort = DEFAULT_PORT;
        string m_PluginPath = DEFAULT_PLUGIN_PATH;

        public DrvMemento (IConfiguration iConfiguration, IComponent iComponent)
        {
            m_Configuration = iConfiguration;
            m_Component = iComponent;
            // Loading runs after both fields are assigned, so the component is already known when
            // the configuration fills this object.
            if (m_Configuration != null)
                m_Configuration.GetSettings(m_Component, this);
        }

        #region IMemento interface
        public void WriteToXmlDoc(XmlDocument doc)
        {
            XmlElement genElem = doc.CreateElement("sbmaster_drv_settings");
            doc.AppendChild(genElem);

            XmlAttribute attr = doc.CreateAttribute("DriverIpAddress");
            // A null address is written as an empty attribute, so after a restore it comes back as
            // an empty string, not null.
            attr.Value = (m_DriverIpAddress == null ? "" : m_DriverIpAddress);
            genElem.Attributes.Append(attr);

            attr = doc.CreateAttribute("DriverPort");
            attr.Value = m_DriverPort.ToString();
            genElem.Attributes.Append(attr);

            attr = doc.CreateAttribute("PluginPath");
            attr.Value = m_PluginPath;
            genElem.Attributes.Append(attr);
        }

        public void RestoreFormXmlDoc(XmlDocument doc)
        {
            // Another root element, or no root at all, leaves every current value unchanged; each
            // missing attribute below also keeps its current value.
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "sbmaster_drv_settings")
                return; // Nothing to restore

            XmlElement genElem = doc.DocumentElement;
            XmlAttribute attr;

            attr = (XmlAttribute)genElem.Attributes.GetNamedItem("DriverIpAddress");
            if (attr != null)
                m_DriverIpAddress = attr.Value;

            attr = (XmlAttribute)genElem.Attributes.GetNamedItem("DriverPort");
            if (attr != null)
            {
                // Text that is not a number, or is out of range (70000 exceeds the UInt16 maximum
                // of 65535), falls back to 1751 and is logged instead of throwing.
                try
                { m_DriverPort = UInt16.Parse(attr.Value); }
                catch
                {
                    m_DriverPort = DEFAULT_PORT;
                    Globals.Logger.Log(LogMessageType.Error, "Restoring settings: Found invalid DriverPort value. Using default.");
                }
            }

            attr = (XmlAttribute)genElem.Attributes.GetNamedItem("PluginPath");
            if (attr != null)
                m_PluginPath = attr.Value;
        }
        #endregion

        #region Properties
        public string DriverIpAddress
        {
            get { return m_DriverIpAddress; }
            set
            {
                // Assigning the value already held returns early, so no needless save is
                // triggered.
                if (m_DriverIpAddress == value)
                    return;
                m_DriverIpAddress = value;
                if (m_Configuration != null)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }

        public UInt16 DriverPort
        {
            get { return m_DriverPort; }
            set
            {
                if (m_DriverPort == value)
                    return;
                m_DriverPort = value;
                if (m_Configuration != null)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }

        public string PluginPath
        {
            get { return m_PluginPath; }
            set
            {
                if (m_PluginPath == value)
                    return;
                m_PluginPath = value;
                if (m_Configuration != null)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }
        #endregion
    }
}
