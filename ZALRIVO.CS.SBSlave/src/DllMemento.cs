/*
 * Holds the slave DLL's four settings (a debug flag, a timeout, and the driver's address and port)
 * and moves them to and from an XML document whose root element is sbSlave_dll_settings, with one
 * attribute per setting. The constructor lets an optional configuration fill in the values for the
 * given component. Each property setter stores a changed value and hands the whole memento back to
 * that configuration. WriteToXmlDoc and RestoreFormXmlDoc are the two halves of one round trip, so
 * an attribute name changed in one must be changed in the other.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;
using System.Xml;

namespace ZALRIVO.CS.SBSlave
{
	public class DllMemento : IMemento
	{
        #region Constants

		/// <summary>
		/// Defaults used at start and whenever a stored value fails to parse; the field
		/// initialisers below match them, so a missing attribute and a bad one both end in the same
		/// value.
		/// </summary>
		private const bool DEFAULT_IPC_DEBUG = false;
		private const uint DEFAULT_IPC_TIMEOUT = 30000;
        // by default, the GUI and this slave implementation run in the same application
		private const string DEFAULT_IPC_HOST = "127.0.0.1";
		private const ushort DEFAULT_IPC_PORT = 1752;

        #endregion //Constants

        #region Fields

        /// <summary>
        /// Both may be null; when m_Configuration is null the settings live only in this object and
        /// the setters hand nothing on.
        /// </summary>
        private IConfiguration m_Configuration;
        private IComponent m_Component;
        #region Serialized Members

        private bool m_IPCDebug;
        private uint m_IPCTimeout = DEFAULT_IPC_TIMEOUT;
        // by default, the GUI and this slave implementation run in the same application
        // therefore the driver is started on localhost
        private string m_DriverIpAddress = DEFAULT_IPC_HOST;
        private ushort m_DriverPort = DEFAULT_IPC_PORT;

        #endregion //Serialized Members

        #endregion //Fields

        #region Construction

		/// <summary>
		/// CTor
		/// </summary>
		/// <param name="iConfiguration">External configuration. Can be null</param>
		/// <param name="iComponent">Relevant component. Can be null</param>
		public DllMemento(IConfiguration iConfiguration, IComponent iComponent)
		{
			m_Configuration = iConfiguration;
			m_Component = iComponent;

            // GetSettings receives this memento so the configuration can fill it for m_Component;
            // without a configuration the defaults stay in force.
            if (null != m_Configuration)
            {
                m_Configuration.GetSettings(m_Component, this);
            }
		}

        #endregion //Construction

        #region methods

        /// <summary>
        /// When this method is called, it should write its settings to <code>doc</code>.
        /// </summary>
        /// <param name="doc">The XmlDocument that is to store the settings of the DLL</param>
        public void WriteToXmlDoc(XmlDocument doc)
        {
            // create a root element
            XmlElement root = doc.CreateElement("sbSlave_dll_settings");
            // XmlDocument allows a single document element, so doc must not have one yet;
            // appending a second root throws.
            doc.AppendChild(root);

            // now write each attribute to the root element
            XmlAttribute xmlAttr;

            // IPCDebug
            xmlAttr = doc.CreateAttribute("IPCDebug");
            // bool.ToString gives True or False, which Boolean.Parse in RestoreFormXmlDoc reads
            // back.
            xmlAttr.Value = m_IPCDebug.ToString();
            root.Attributes.Append(xmlAttr);

            // IPCTimeout
            xmlAttr = doc.CreateAttribute("IPCTimeout");
            xmlAttr.Value = m_IPCTimeout.ToString();
            root.Attributes.Append(xmlAttr);

            // Driver Ip adress
            xmlAttr = doc.CreateAttribute("DriverIpAddress");
            // A null address is written as an empty string, so after a restore it comes back as
            // empty, not null.
            xmlAttr.Value = (m_DriverIpAddress != null ? m_DriverIpAddress : "");
            root.Attributes.Append(xmlAttr);

            // Driver Port
            xmlAttr = doc.CreateAttribute("DriverPort");
            xmlAttr.Value = m_DriverPort.ToString();
            root.Attributes.Append(xmlAttr);
        }

        /// <summary>
        /// When this method is called, it should read its settings from <code>doc</code>.
        /// </summary>
        /// <param name="doc">The XmlDocument that holds the DLL settings</param>
        public void RestoreFormXmlDoc(XmlDocument doc)
        {
            // ignore invalid data
            if ((null == doc.DocumentElement) || (doc.DocumentElement.Name != "sbSlave_dll_settings"))
                return;

            // remember in short hand: d
            XmlElement d = doc.DocumentElement;

            // IPCDebug
            XmlAttribute IPCDebug = (XmlAttribute)d.Attributes.GetNamedItem("IPCDebug");
            // An absent attribute leaves the current value untouched; a present but unparsable one
            // is replaced by the default and logged, so a malformed value does not abort the rest
            // of the restore.
            if (IPCDebug != null)
            {
                try { m_IPCDebug = Boolean.Parse(IPCDebug.Value); }
                catch
                {
                    m_IPCDebug = DEFAULT_IPC_DEBUG;
                    Globals.Logger.Log(LogMessageType.Warning, "Restoring settings: Found invalid IPCDebug value. Using default.");
                }
            }

            // IPCTimeout
            XmlAttribute IPCTimeout = (XmlAttribute)d.Attributes.GetNamedItem("IPCTimeout");
            if (IPCTimeout != null)
            {
                // UInt32.Parse throws on negatives, non-digits and anything above 4294967295,
                // which lands in the catch below.
                try { m_IPCTimeout = UInt32.Parse(IPCTimeout.Value); }
                catch
                {
                    m_IPCTimeout = DEFAULT_IPC_TIMEOUT;
                    Globals.Logger.Log(LogMessageType.Warning, "Restoring settings: Found invalid IPCTimeout value. Using default.");
                }
            }

            // Dirver Ip adress
            XmlAttribute DriverIpAddress = (XmlAttribute)d.Attributes.GetNamedItem("DriverIpAddress");
            if (DriverIpAddress != null)
            {
                // Taken as-is with no parsing, so any string, including an empty one, becomes the
                // driver address.
                m_DriverIpAddress = DriverIpAddress.Value;
            }

            // Driver Port
            XmlAttribute DriverPort = (XmlAttribute)d.Attributes.GetNamedItem("DriverPort");
            if (DriverPort != null)
            {
                // Example: DriverPort="70000" overflows UInt16, Parse throws, and the port falls
                // back to DEFAULT_IPC_PORT with a warning.
                try { m_DriverPort = UInt16.Parse(DriverPort.Value); }
                catch
                {
                    m_DriverPort = DEFAULT_IPC_PORT;
                    Globals.Logger.Log(LogMessageType.Warning, "Restoring settings: Found invalid DriverPort value. Using default.");
                }
            }
        }

        #endregion //methods

        #region properties

        public bool IPCDebug
        {
            get { return m_IPCDebug; }
            set
            {
                // ignore unchanged settings
                if (m_IPCDebug == value)
                    return;

                // SetSettings receives the whole memento rather than the one changed value,
                // together with the component it belongs to.
                m_IPCDebug = value;
                if (null != m_Configuration)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }

        public uint IPCTimeout
        {
            get { return m_IPCTimeout; }
            set
            {
                // ignore unchanged settings
                if (m_IPCTimeout == value)
                    return;

                m_IPCTimeout = value;
                if (null != m_Configuration)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }

        public string DriverIpAddress
        {
            get { return m_DriverIpAddress; }
            set
            {
                // ignore unchanged settings
                if (m_DriverIpAddress == value)
                    return;

                // The comparison above is by string value, so assigning an equal address string
                // also skips SetSettings.
                m_DriverIpAddress = value;
                if (null != m_Configuration)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }

        public ushort DriverPort
        {
            get { return m_DriverPort; }
            set
            {
                // ignore unchanged settings
                if (m_DriverPort == value)
                    return;

                m_DriverPort = value;
                if (null != m_Configuration)
                    m_Configuration.SetSettings(m_Component, this);
            }
        }

        #endregion //properties

    }



}
