using System;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Configuration;

namespace ZALRIVO.CS.Core.Configuration
{
	/// <summary>
	/// Settings of the Configuration component itself.
	/// </summary>
	public class ConfigurationMemento : IMemento
	{
		private const int DEFAULT_AUTO_UNLOAD_TIME = 30000; // ms

		private readonly Configuration configuration;
		private int autoUnloadTime = DEFAULT_AUTO_UNLOAD_TIME;

		public ConfigurationMemento(Configuration configuration)
		{
			this.configuration = configuration;
		}

		#region IMemento Member
		public void WriteToXmlDoc(XmlDocument doc)
		{
			XmlElement node = doc.CreateElement("configuration_settings");
			doc.AppendChild(node);

			XmlAttribute attr = doc.CreateAttribute("autoUnloadTime");
			attr.Value = this.autoUnloadTime.ToString();
			node.Attributes.Append(attr);
		}

		public void RestoreFormXmlDoc(XmlDocument doc)
		{
			if (doc.DocumentElement == null || doc.DocumentElement.Name != "configuration_settings")
				return;

			try
			{
				XmlAttribute attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("autoUnloadTime");
				if (attribute != null && Int32.Parse(attribute.Value) > 0)
					this.autoUnloadTime = Int32.Parse(attribute.Value);
			}
			catch
			{ }
		}
		#endregion

		/// <summary>
		/// Time in milliseconds after which the configuration unloads its DOM to disk.
		/// </summary>
		public int AutoUnloadTime
		{
			get { return this.autoUnloadTime; }
			set
			{
				if (value != this.autoUnloadTime)
				{
					this.autoUnloadTime = value;
					this.configuration.SetSettings(this.configuration, this);
				}
			}
		}
	}
}
