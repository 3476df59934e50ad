using System;
using System.Xml;
using System.IO;
using System.Threading;

using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;

namespace ZALRIVO.CS.Core.Configuration
{
	/// <summary>
	/// The Configuration Component.
	/// </summary>
	public class Configuration : AComponent, IConfiguration, ILoadable, ILogSource
	{
		#region Component parameters.
		private const string ID                 = "ZALRIVO.CS.Configuration";
		private const string NAME               = "Configuration";
		private const int    PRIO               =  1;
		private const bool   START_BY_DEFAULT   = true;
		private const bool   DISABLABLE         = false;
		#endregion Component parameters.


		#region Logger parameters.
		private const string SHORT_LOG_NAME     = "CFG";
		#endregion Logger parameters.


		#region Attributes.
		private const string SETTINGS_ROOT_NODE   = "scssettings";
		private const string SETTINGS_VERSION     = "1.0";
		private const string SETTINGS_FILE_NAME_EXT = "settings.xml";


		private readonly Mutex docMutex = new Mutex();
		private ILoader        loader;
		private XmlDocument    doc;
		private Timer          unloadTimer;
		private bool           dirty;
		private ConfigurationMemento settings;
		#endregion Attributes.


		#region Constructor and component methods.
		/// <summary>
		/// Constructor.
		/// </summary>
		public Configuration() : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
		{}


		protected override void DoStart(ILoader loader)
		{
			this.settings = new ConfigurationMemento(this);
			this.loader = loader;

			// Initialize the DOM unload Timer in a stopped state.
			this.unloadTimer = new Timer(AutoUnloadDoc, null, Timeout.Infinite, Timeout.Infinite);

			GetSettings(this, settings);
		} // DoStart()


		protected override void DoStop()
		{
			this.docMutex.WaitOne();

			this.unloadTimer.Dispose();
			this.UnloadDoc();
			this.settings = null;

			this.docMutex.ReleaseMutex();
		} // DoStop()
		#endregion Constructor and component methods.


		#region Logging methods.
		/// <summary>
		/// Specifies the log messages shown in the log display.
		/// </summary>
		public string ShortLogName
		{
			get { return SHORT_LOG_NAME; }
		} // ShortLogName


		/// <summary>
		/// Default enabled LogMessageTypes.
		/// </summary>
		public LogMessageType DefaultEnabledLogMessageTypes
		{
			get { return LogMessageType.All; }
		} // DefaultEnabledLogMessageTypes


		/// <summary>
		/// Specifies which message types this component may log.
		/// </summary>
		public LogMessageType SendsLogMessageTypes
		{
			get { return  LogMessageType.Fatal | LogMessageType.Error | LogMessageType.Warning | 
						  LogMessageType.Debug | LogMessageType.Entry; }
		} // SendsLogMessageTypes
		#endregion Logging methods.


		#region Configuration and IMemento methods.
		/// <summary>
		/// This method asks the given memento to serialize itslef to it's xml document and stores this
		/// document for the given component.
		/// </summary>
		/// <param name="comp">
		/// Component needing to save settings.
		/// </param>
		/// <param name="memento">
		/// Memento to save.
		/// </param>
		/// <exception cref="System.InvalidOperationException">
		/// If the Configuration is not running an InvalidOperationexceptionis thrown.
		/// Investect the Handbook to find out the cause.
		/// </exception>
		/// <exception cref="System.Exception">
		/// If the memento can't be saved to a xml document, the exception thrown from the memento is (re)thrown.
		/// </exception>
		public void SetSettings(IComponent comp, IMemento memento)
		{
			if (!IsRunning && comp != (IComponent) this)
			{
				string msg = "Configuration is not running. SetSettings called by " + comp.Id;
				loader.Logger.Log(this, LogMessageType.Fatal, msg);
				throw new InvalidOperationException(msg);
			}

			loader.Logger.Log(this, LogMessageType.Entry, "Component saves its settings: {0}", comp);
			docMutex.WaitOne();

			// Load document, if not already there.
			this.LoadDoc();
			if (doc != null)
			{
				// Check if we have a component node by the given name. Create it if not.
				XmlNode compNode = GetComponentNode(comp.Id);

				// Remove settings of this component from component node because component is new serialized
				XmlNode oldSettings = null;
				if (compNode.HasChildNodes)
				{
					oldSettings = compNode.RemoveChild(compNode.ChildNodes[0]);
				}

				try
				{
					// Restart the DOM unload Timer.
					RestartTimer();

					XmlDocument tmpDoc = new XmlDocument();
					memento.WriteToXmlDoc(tmpDoc);
					if (tmpDoc.DocumentElement != null)
					{
						compNode.InnerXml = tmpDoc.DocumentElement.OuterXml;
					}

					// Set dirty flag so changes will be written out.
					dirty = true;
				}
				catch (Exception e)
				{
					// Restore old settings in XML
					if (oldSettings != null)
					{
						compNode.AppendChild(oldSettings);
					}
					docMutex.ReleaseMutex();
					loader.Logger.Log(this, LogMessageType.Error, "Serializing memento of component '{0}' to XML failed. Error: {1}", comp.Name, e.Message);
					throw e;
				}
			}
			docMutex.ReleaseMutex();
		} // SetSettings()


		/// <summary>
		/// This method checks the configuration for the given component and if there are settings, 
		/// all of them are deserialized to the given memento. If there are no settings, the memento remains unchanged.
		/// </summary>
		/// <param name="comp">
		/// The Component requesting settings.
		/// </param> 
		/// <param name="memento">
		/// Memento to restore..
		/// </param> 
		/// <exception cref="System.InvalidOperationException">
		/// If the Configuration is not running the Exception is thrown.
		/// </exception>
		/// <exception cref="System.Exception">
		/// If the memento can't desrialize itself the exception thrown from the memento is (re)thrown.
		/// </exception>
		public void GetSettings(IComponent comp, IMemento memento)
		{
			if (!IsRunning && comp != (IComponent) this)
			{
				string msg = "Configuration is not running. GetSettings called by " + comp.Id;
				loader.Logger.Log(this, LogMessageType.Fatal, msg);
				throw new InvalidOperationException(msg);
			}

			loader.Logger.Log(this, LogMessageType.Entry, "Component gets its settings: {0}", comp);
			docMutex.WaitOne();

			// Load document, if not already there.
			this.LoadDoc();
			if (doc != null)
			{
				// Check if we have a component node by the given name. Create it if not.
				XmlNode compNode = GetComponentNode(comp.Id);
				try
				{
					XmlDocument tmpDoc = new XmlDocument();
					string str = compNode.InnerXml;
					if (str != "")
						tmpDoc.LoadXml(str);
					memento.RestoreFormXmlDoc(tmpDoc);
				
					// Restart timer for unload DOM.
					RestartTimer();
				}
				catch (Exception e)
				{
					docMutex.ReleaseMutex();
					loader.Logger.Log(this, LogMessageType.Error, "Restoring memento for component '{0}' failed. Error: {1}", comp.Name, e.Message);
					throw;
				}
			}
			docMutex.ReleaseMutex();
		} // GetSettings()


		/// <summary>
		/// Read Property to determine if the configuration is currently in memory or not.
		/// </summary>
		public bool IsInMemory
		{
			get {return this.doc != null; }
		} // IsInMemory


		/// <summary>
		/// Get/Set Method for the auto unload time.
		/// </summary>
		/// <returns>
		/// Time in Milliseconds after which the configuration unloads it's DOM to disk.
		/// </returns>
		public int AutoUnloadTime
		{
			get
			{
				int ret = settings.AutoUnloadTime;
				return ret;
			}
			set
			{
				if (value == settings.AutoUnloadTime)
					return;

				settings.AutoUnloadTime = value;

				docMutex.WaitOne();
				this.RestartTimer();
				docMutex.ReleaseMutex();
			}
		} // AutoUnloadTime
		#endregion Configuration and IMemento methods.


		#region Private Helper Methods
		/// <summary>
		/// This method searches a certain component given by the compId param.
		/// </summary>
		/// <param name="compId">
		/// Id of the component node to find.
		/// </param> 
		/// <returns>
		/// The component node.
		/// </returns>
		private XmlNode GetComponentNode(string compId)
		{
			// Check if it is a correct document
			XmlElement root = doc.DocumentElement;
			string tmpId = compId.Replace("ZALRIVO.CS", "ElveRo.SCS");
			tmpId = tmpId.Replace("ZALRIVO.", "ElveRo.");

			// Fix invalid file.
			if (root.ChildNodes.Count == 0)
			{
				loader.Logger.Log(this, LogMessageType.Debug, "Invalid settings file in memory, components node missing. Adding a new one");
				XmlNode compsNode = doc.CreateElement("components");
				root.AppendChild(compsNode);
			}
			else if (root.ChildNodes.Count > 1)
			{
				loader.Logger.Log(this, LogMessageType.Warning, "Invalid settings file in memory, more than one components node detected. Using first one.");
			}
			XmlNode components = root.ChildNodes[0];

			// Search for the component.
			foreach (XmlNode node in components.ChildNodes)
			{
				if (node.Name == "component")
				{
					XmlAttribute attr = node.Attributes["id"];
					if(attr != null)
					{
						// This is what we are looking for
						// old settings from version prior to 3.3 and
						// the new ones
						if ((attr.Value == compId) || (attr.Value == tmpId))
						{
							node.Attributes["id"].Value = compId;
							return node;
						}
					}
				}
			}

			// No component found, so create a new one.
			XmlElement newComp = doc.CreateElement("component");
			XmlAttribute idAttr   = doc.CreateAttribute("id");
			idAttr.Value          = compId;
			newComp.Attributes.Append(idAttr);
			components.AppendChild(newComp);

			return newComp;
		} // GetComponentNode()


		/// <summary>
		/// Restarts the Timer used for the auto unload function.
		/// </summary>
		private void RestartTimer()
		{
			loader.Logger.Log(this, LogMessageType.Debug, "Restarting auto settings DOM unload timer.");
			this.unloadTimer.Change(settings.AutoUnloadTime, Timeout.Infinite);
		} // RestartTimer()


		/// <summary>
		/// The Auto unload DOM dcument method used by the Timer.
		/// </summary>
		/// <param name="state">
		/// State of the Timer.
		/// </param>
		private void AutoUnloadDoc(object state)
		{
			docMutex.WaitOne();
			loader.Logger.Log(this, LogMessageType.Debug, "Automatically unloading settings DOM now..");
			UnloadDoc();
			docMutex.ReleaseMutex();
		} // AutoUnloadDoc()


		/// <summary>
		/// Loads the settings file from disk to memory. It creates a new DOM and initializes the basic XML structure
		/// if the settings file is not accesible; Env.: First start.
		/// Make sure, you call it with a lock on the docMutex object.
		/// </summary>
		private void LoadDoc()
		{
			// See, if we don't already have it loaded.
			if (doc != null)
				return;

			// Start with a new document.
			doc = new XmlDocument();
			string fileName = FindSettingsFile(true);

			if (!File.Exists(fileName))
			{
				// Settings file not existing. Initialize an empty DOM.
				InitializeDoc();
				return;
			}

			// File exists. Try to load all settings.
			try
			{
				StreamReader sr = new StreamReader(fileName);
				doc.Load(sr);
				sr.Close();

                string currentRootNodeName = doc.DocumentElement.Name;
                string currentSettingsFileVersion = doc.DocumentElement.GetAttribute("version");

				// See if we have the correct root node (and a supported version)
                if (doc.DocumentElement != null &&
                    (doc.DocumentElement.Name != SETTINGS_ROOT_NODE ||
                    doc.DocumentElement.GetAttribute("version") != SETTINGS_VERSION))
                {
                    loader.Logger.Log(
                        this,
                        LogMessageType.Error,
                        "Loading settings file failed. Document '{0}' or version '{1}' not supported.",
                        currentRootNodeName,
                        currentSettingsFileVersion
						);

					// Invalid document. Initialize an empty DOM.
					doc = new XmlDocument();
					InitializeDoc();
				}
				else
				{
					loader.Logger.Log(this, LogMessageType.Info, "Successfully loaded settingsfile '{0}'", fileName);
				}
			}
			catch (Exception e)
			{
				loader.Logger.Log(this, LogMessageType.Error, "Loading settings file '{0}' failed. Error: {1}", fileName, e.Message);

				// Invalid document. Initialize an empty DOM.
				InitializeDoc();
			}
		} // LoadDoc()


		/// <summary>
		/// Unloads the DOM and releases it's memory. Due to the dirty flag it also writes the DOM back
		/// to the harddisk in case of changes.
		/// </summary>
		private void UnloadDoc()
		{
			loader.Logger.Log(this, LogMessageType.Debug, "Unloading settings file");

			string fileName = FindSettingsFile(false);

			// Ensure it is written out if necessary.
			if (dirty)
			{
				try
				{
					// Ensure containing directory does exist
					if (!File.Exists(fileName))
					{
						string directory = Path.GetDirectoryName(fileName);
						System.IO.Directory.CreateDirectory(directory);
					}

					StreamWriter sw      = new StreamWriter(fileName);
					doc.Save(sw);
					sw.Flush();
					sw.Close();
					loader.Logger.Log(this, LogMessageType.Info, "Successfully saved settings to file '{0}'", fileName);
				}
				catch (Exception e)
				{
					loader.Logger.Log(
						this, 
						LogMessageType.Info, 
						"Failed to save settings to file '{0}'. Error: {1}", 
						fileName,
						e.Message);
				}
			}
			this.doc    = null;
			this.dirty  = false;
		} // UnloadDoc()


		/// <summary>
		/// Initializes the Member doc with the basic XML structure for our configuration settings file.
		/// </summary>
		private void InitializeDoc()
		{
			// Create the root node.
			XmlElement root     = doc.CreateElement(SETTINGS_ROOT_NODE);
			XmlAttribute version = doc.CreateAttribute("version");
			version.Value        = SETTINGS_VERSION;
			root.Attributes.Append(version);
			doc.AppendChild(root);

			// Create the components node.
			XmlElement compsNode   = doc.CreateElement("components");
			root.AppendChild(compsNode);
		} // InitializeDoc()


		private string FindSettingsFile(bool load)
		{
			// Check arguments
			string configArg = loader.Arguments["configFile"];
			if (!string.IsNullOrEmpty(configArg))
			{
				return configArg;
			}

			string appName   = System.AppDomain.CurrentDomain.FriendlyName;
			appName          = appName.Substring(0, appName.LastIndexOf(".") + 1) + SETTINGS_FILE_NAME_EXT;
			
			string oldName   = appName.Replace("ZALRIVO", "Lanverex");
			string oldFile   = System.IO.Path.Combine(
				System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), 
			    oldName); // Old File location for Lanverex.Net

			string newFile   = System.IO.Path.Combine(
				System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), 
				"ZALRIVO", "ZALRIVO.Net", appName);

			// When loading, search the old location for the file and return this name if the new one is missing.
			if (load && !System.IO.File.Exists(newFile))
			{
				return oldFile;
			}

			return newFile;
		}
		#endregion Private Helper Methods
	}
}
