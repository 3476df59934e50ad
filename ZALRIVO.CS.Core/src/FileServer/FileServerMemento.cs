using System;
using System.IO;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.FileServer;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.Core.FileServer {
	/// <summary>
	/// Settings of the file server: its web root and whether it lists directories.
	/// </summary>
	public class FileServerMemento : IMemento {
		private readonly ILoader loader;
		private readonly FileServer server;
		private readonly ILogSource logSrc;

		private string webRoot = Util.Environment.AppPath + "webpages" + Path.DirectorySeparatorChar;
		private bool allowDirectoryListing = false;

		public event WebPagesDirChangedHandler WebRootChanged;

		public FileServerMemento(ILoader loader, FileServer comp, ILogSource src) {
			this.loader = loader;
			this.server = comp;
			this.logSrc = src;

			this.loader.Configuration.GetSettings(this.server, this);
		}

		#region IMemento Member
		public void WriteToXmlDoc(XmlDocument doc) {
			XmlElement node = doc.CreateElement("fileserver_settings");
			doc.AppendChild(node);

			XmlAttribute attr = doc.CreateAttribute("webRoot");
			attr.Value = this.webRoot;
			node.Attributes.Append(attr);

			attr = doc.CreateAttribute("allowDirectoryListing");
			attr.Value = this.allowDirectoryListing.ToString();
			node.Attributes.Append(attr);
		}

		public void RestoreFormXmlDoc(XmlDocument doc) {
			if (doc.DocumentElement == null || doc.DocumentElement.Name != "fileserver_settings")
				return;

			XmlAttribute attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("webRoot");
			if (attribute != null && attribute.Value.Length > 0)
				this.webRoot = attribute.Value;

			try {
				attribute = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("allowDirectoryListing");
				if (attribute != null)
					this.allowDirectoryListing = Boolean.Parse(attribute.Value);
			} catch {
				this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring settings: Found invalid allowDirectoryListing value. Using default.");
			}
		}
		#endregion

		/// <summary>
		/// The directory the files are served from; ends with a directory separator.
		/// </summary>
		public string WebRoot {
			get { return this.webRoot; }
			set {
				if (value == this.webRoot)
					return;
				this.webRoot = value;
				if (this.loader.Configuration != null)
					this.loader.Configuration.SetSettings(this.server, this);
				if (WebRootChanged != null)
					WebRootChanged(value);
			}
		}

		public bool AllowDirectoryListing {
			get { return this.allowDirectoryListing; }
			set {
				if (value == this.allowDirectoryListing)
					return;
				this.allowDirectoryListing = value;
				if (this.loader.Configuration != null)
					this.loader.Configuration.SetSettings(this.server, this);
			}
		}
	}
}
