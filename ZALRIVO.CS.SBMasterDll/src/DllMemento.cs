/*
 * Holds the client's four connection settings, starting from built-in defaults, and writes them to
 * or reads them from one XML element with one attribute per setting. The constructor asks the
 * configuration store for the saved settings of the given component, passing itself. Each property
 * setter that changes a value hands the whole memento back to the store through SetSettings, so
 * every change is saved at once. On restore, a missing attribute keeps its current value and an
 * unparsable one falls back to its default with a logged warning.
 */
using System;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterDll
{
	public class DllMemento : IMemento
	{
		private const bool DEFAULT_IPC_DEBUG = false;
		private const uint DEFAULT_IPC_TIMEOUT = 30000;
		private const string DEFAULT_IPC_HOST = "127.0.0.1";
		private const ushort DEFAULT_IPC_PORT = 1751;

		private readonly IConfiguration m_Configuration;
		private readonly IComponent m_Component;

		private bool m_IPCDebug;
		private uint m_IPCTimeout = DEFAULT_IPC_TIMEOUT;
		private string m_DriverIpAddress = DEFAULT_IPC_HOST;
		private ushort m_DriverPort = DEFAULT_IPC_PORT;

		/// <summary>
		/// Field initializers have already set the defaults when this runs, so any setting the
		/// stored configuration does not supply stays at its default.
		/// </summary>
		public DllMemento(IConfiguration iConfiguration, IComponent iComponent)
		{
			m_Configuration = iConfiguration;
			m_Component = iComponent;
			if (m_Configuration != null)
			{
				//restore last session's settings
				m_Configuration.GetSettings(m_Component, this);
			}
		}

		/// <summary>
		/// The document must not already have a root element, because appending a second root
		/// fails; the element written here becomes the root that RestoreFormXmlDoc checks by name.
		/// </summary>
		public void WriteToXmlDoc(XmlDocument doc)
		{
			XmlElement elem = doc.CreateElement("sbmaster_dll_settings");
			doc.AppendChild(elem);

			XmlAttribute attrIpcDebug = doc.CreateAttribute("IPCDebug");
			// Boolean.ToString gives "True" or "False", and Boolean.Parse reads either back
			// regardless of case.
			attrIpcDebug.Value = IPCDebug.ToString();
			elem.Attributes.Append(attrIpcDebug);

			XmlAttribute attrIpcTimeout = doc.CreateAttribute("IPCTimeout");
			attrIpcTimeout.Value = IPCTimeout.ToString();
			elem.Attributes.Append(attrIpcTimeout);

			XmlAttribute attrIpcHost = doc.CreateAttribute("DriverIpAddress");
			// A null address is written as an empty attribute, so it is restored as an empty
			// string, not null.
			attrIpcHost.Value = DriverIpAddress ?? "";
			elem.Attributes.Append(attrIpcHost);

			XmlAttribute attrIpcPort = doc.CreateAttribute("DriverPort");
			attrIpcPort.Value = DriverPort.ToString();
			elem.Attributes.Append(attrIpcPort);
		}

		public void RestoreFormXmlDoc(XmlDocument doc)
		{
			// Any other root name leaves all current values untouched and logs nothing.
			if (doc.DocumentElement == null || doc.DocumentElement.Name != "sbmaster_dll_settings") return;
			XmlElement elem = doc.DocumentElement;

			XmlAttribute attrIpcDebug = (XmlAttribute) elem.Attributes.GetNamedItem("IPCDebug");
			if (attrIpcDebug != null)
			{
				try
				{
					m_IPCDebug = Boolean.Parse(attrIpcDebug.Value);
				}
				catch
				{
					m_IPCDebug = DEFAULT_IPC_DEBUG;
					Globals.Logger.Log(LogMessageType.Warning, "Restoring settings: Found invalid IPCDebug value. Using default.");
				}
			}
			XmlAttribute attrIpcTimeout = (XmlAttribute) elem.Attributes.GetNamedItem("IPCTimeout");
			if (attrIpcTimeout != null)
			{
				try
				{
					// For example, "abc" throws a FormatException and "-1" throws an
					// OverflowException; both reach the catch and set the timeout to 30000.
					m_IPCTimeout = UInt32.Parse(attrIpcTimeout.Value);
				}
				catch
				{
					m_IPCTimeout = DEFAULT_IPC_TIMEOUT;
					Globals.Logger.Log(LogMessageType.Warning, "Restoring settings: Found invalid IPCTimeout value. Using default.");
				}
			}
			XmlAttribute attrIpcHost = (XmlAttribute) elem.Attributes.GetNamedItem("DriverIpAddress");
			if (attrIpcHost != null)
			{
				m_DriverIpAddress = attrIpcHost.Value;
			}
			XmlAttribute attrIpcPort = (XmlAttribute) elem.Attributes.GetNamedItem("DriverPort");
			if (attrIpcPort != null)
			{
				try
				{
					// UInt16 caps the port at 65535, so "70000" overflows and the port becomes
					// 1751.
					m_DriverPort = UInt16.Parse(attrIpcPort.Value);
				}
				catch
				{
					m_DriverPort = DEFAULT_IPC_PORT;
					Globals.Logger.Log(LogMessageType.Warning, "Restoring settings: Found invalid DriverPort value. Using default.");
				}
			}
		}

		public bool IPCDebug
		{
			get { return m_IPCDebug; }
			set
			{
				// Returning early on an unchanged value avoids a store write; otherwise every
				// single change saves all four settings.
				if (m_IPCDebug == value) return;

				m_IPCDebug = value;
				m_Configuration.SetSettings(m_Component, this);
			}
		}

		public uint IPCTimeout
		{
			get { return m_IPCTimeout; }
			set
			{
				if (m_IPCTimeout == value) return;

				m_IPCTimeout = value;
				m_Configuration.SetSettings(m_Component, this);
			}
		}

		public string DriverIpAddress
		{
			get { return m_DriverIpAddress; }
			set
			{
				if (m_DriverIpAddress == value) return;

				m_DriverIpAddress = value;
				m_Configuration.SetSettings(m_Component, this);
			}
		}

		public UInt16 DriverPort
		{
			get { return m_DriverPort; }
			set
			{
				if (m_DriverPort == value) return;

				m_DriverPort = value;
				m_Configuration.SetSettings(m_Component, this);
			}
		}
	}
}
