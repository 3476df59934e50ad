using System;
using System.Collections.Generic;
using System.Net;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.Core.Loader
{
    /// <summary>
    /// The memento is needed after restoreing or saving the configuration to restore the running system
    /// to the new state.
    /// 
    /// The loader also controls wether which components are running (Enabled), so these information are
    /// stored too, in the memento.
    /// 
    /// Additionaly the memento stores which port to use for the loaders command listener
    /// and other loader-specific configuration options.
    /// </summary>
    /// <seealso cref="IMemento"/>
    /// <seealso cref="ZALRIVO.CS.Core.Configuration.Configuration.Memento"/>
    /// <seealso cref="ZALRIVO.CS.Core.Configuration.Configuration.GetSettings(ZALRIVO.CS.Core.Component.IComponent, ConfigurationDoc.IMemento)"/>
    /// <seealso cref="ZALRIVO.CS.Core.Configuration.Configuration.SetSettings(ZALRIVO.CS.Core.Component.IComponent, ConfigurationDoc.IMemento)"/>
    public class LoaderMemento : IMemento
    {
        /// <summary>
        /// The default command port for the loader
        /// </summary>
        private const int DEFAULT_COMMAND_PORT = 1750;
        /// <summary>
        /// The default address for the socket the loaders command listener listens on
        /// </summary>
        private const string DEFAULT_COMMAND_LISTENER_IP = "127.0.0.1";

        /// <summary>
        ///  The loader this memento belongs to
        /// </summary>
        private Loader loader;

        /// <summary>
        /// Tells wether this memento has been changed at runtime and can't be saved
        /// because there is no configuration.
        /// </summary>
        private bool dirty;

        /// <summary>
        /// Event handler called when the componentsettings are changed.
        /// </summary>
        public event ComponentSettingsChangedHandler ComponentSettingsChanged;

        /// <summary>
        /// Diffrent loader-specific configuration.
        /// </summary>
        private int commandPort = DEFAULT_COMMAND_PORT;
        private IPAddress commandListenerIp = IPAddress.Parse(DEFAULT_COMMAND_LISTENER_IP);

        /// <summary>
        /// Dictionary of configurations for specific components. The dictionary is 
        /// indexed by the components IDs.
        /// </summary>
        private Dictionary<string, ComponentSettings> compConfigs;

        /// <summary>
        /// Creates a new instance of LoaderMemento.
        /// </summary>
        /// <param name="loader">the loader the memento belongs to</param>
        public LoaderMemento(Loader loader)
        {
            this.loader = loader;
            this.compConfigs = new Dictionary<string, ComponentSettings>();
        }

        /// <summary>
        /// Writes the contents of this memento to a xmldoc
        /// </summary>
        /// <param name="doc">the xmldoc we write to</param>
        public void WriteToXmlDoc(XmlDocument doc)
        {
            // create root element
            XmlElement root = doc.CreateElement("loader_settings");
            doc.AppendChild(root);

            // add settings to root
            XmlAttribute attrNode = doc.CreateAttribute("cmdListenerPort");
            attrNode.Value = this.commandPort.ToString();
            root.Attributes.Append(attrNode);

            // add settings to root
            attrNode = doc.CreateAttribute("cmdListenerIp");
            attrNode.Value = this.commandListenerIp.ToString();
            root.Attributes.Append(attrNode);

            // create components node (bucket)
            XmlElement compsNode = doc.CreateElement("components");
            root.AppendChild(compsNode);

            // append all components
            foreach (ComponentSettings settings in this.compConfigs.Values)
                settings.AddToXmlNode(doc, compsNode);

            // freshly written ones are we
            this.dirty = false;
        }

        /// <summary>
        /// Restores the contents of a xmldoc in this memento
        /// </summary>
        /// <param name="doc">the xmldoc we read settings from</param>
        public void RestoreFormXmlDoc(XmlDocument doc)
        {
            this.dirty = false;
            this.compConfigs.Clear();

            // are we in the right document node?
            if (doc.DocumentElement == null
                || doc.DocumentElement.Name != "loader_settings")
                return;

            // get new listenerport
            try
            {
                XmlAttribute attrItem = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("cmdListenerPort");
                if (attrItem != null)
                {
                    int temp = int.Parse(attrItem.Value);
                    // check if we got a invalid port number 
                    if (temp < 0 || temp > 65535)
                        this.loader.Logger.Log(this.loader, LogMessageType.Warning,
                            "Restoring settings: Found invalid command listener port value ({0}). Using default.", temp);
                    else
                        this.commandPort = int.Parse(attrItem.Value);
                }
                else
                    this.commandPort = DEFAULT_COMMAND_PORT;
            }
            catch
            {
                this.loader.Logger.Log(this.loader, LogMessageType.Warning,
                "Restoring settings: Found invalid command listener port value. Using default.");
            }

            // get new listener ip
            try
            {
                XmlAttribute attrItem = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("cmdListenerIp");
                this.commandListenerIp = IPAddress.Parse(attrItem != null ? attrItem.Value : DEFAULT_COMMAND_LISTENER_IP);
            }
            catch
            {
                this.loader.Logger.Log(this.loader, LogMessageType.Warning,
                "Restoring settings: Found invalid command listener ip value. Using default.");
            }

            // read components
            if (doc.DocumentElement.ChildNodes.Count == 0)
                return;
            foreach (XmlNode compNode in doc.DocumentElement.ChildNodes[0].ChildNodes)
            {
                // skip weird nodes
                if (compNode.Name != "component")
                {
                    this.loader.Logger.Log(this.loader, LogMessageType.Warning, "Restoring settings: Found strange node '{0}' in loader settings", compNode.Name);
                    continue;
                }

                // add one configuration
                try
                {
                    ComponentSettings newSettings = new ComponentSettings(compNode);
                    compConfigs.Add(newSettings.Id, newSettings);
                }
                catch (Exception e)
                {
                    this.loader.Logger.Log(this.loader, LogMessageType.Error,
                        "Restoring settings: Could not restore a components configuration. Error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Check wether a component is currently running (enabled)
        /// </summary>
        /// <param name="comp">the component to check</param>
        /// <returns>wether the component is enabled</returns>
        public bool IsComponentEnabled(IComponent comp)
        {
            if (!this.compConfigs.ContainsKey(comp.Id))
                return comp.StartByDefault;

            ComponentSettings compSettings = compConfigs[comp.Id];
            return compSettings.Enabled;
        }

        /// <summary>
        /// Change a component's shedule state.
        /// </summary>
        /// <param name="comp">the componenet to control</param>
        /// <param name="enabled">true to enable, false to disabel</param>
        public void SetComponentEnabled(IComponent comp, bool enabled)
        {
            // create new configuration if needed, else restore existing one.
            ComponentSettings compSettings;
            if (!compConfigs.ContainsKey(comp.Id))
            {
                // create new ComponentSettings instance
                compSettings = new ComponentSettings(comp);
                compConfigs.Add(comp.Id, compSettings);
            }
            else
            {
                compSettings = compConfigs[comp.Id];
                // if we don't have to make any changes, return
                if (compSettings.Enabled == enabled && comp.IsRunning == enabled)
                    return;
            }

            compSettings.Enabled = enabled;

            // save configuration.
            if (this.loader.Configuration != null)
                this.loader.Configuration.SetSettings(this.loader, this);
            else
                this.dirty = true;

            this.FireComponentSettingsChanged(comp);
        }

        /// <summary>
        /// Getter/Setter to control the port used by the loaders command listener.
        /// Don't forget to let the loader update the command listener.
        /// </summary>
        public int CommandPort
        {
            get { return this.commandPort; }
            set
            {
                if (this.commandPort == value)
                    return;

                this.commandPort = value;
                if (this.loader.Configuration != null) // save configuration
                    this.loader.Configuration.SetSettings(this.loader, this);
                else
                    this.dirty = true;
            }
        }

        /// <summary>
        /// Getter/Setter to control the ip address used by the loaders command listener.
        /// Don't forget to let the loader update the command listener.
        /// </summary>
        public IPAddress CommandListenerIp
        {
            get { return this.commandListenerIp; }
            set
            {
                if (this.commandListenerIp.Equals(value))
                    return;

                this.commandListenerIp = value;
                if (this.loader.Configuration != null) // save configuration
                    this.loader.Configuration.SetSettings(this.loader, this);
                else
                    this.dirty = true;
            }
        }

        /// <summary>
        /// Apply the current configuration from memento to the system
        /// this only works if the memento was "dirty" though, that means
        /// someone has changed something with the methods provided by the memento.
        /// Otherwise the contents of the memento are applied to the system.
        /// </summary>
        /// <param name="config">the configuration to use for applying and optional updating</param>
        /// <returns>true if a restore was performed, false for a save</returns>
        public bool ApplyConfiguration(IConfiguration config)
        {
            if (this.dirty)
            {
                config.SetSettings(this.loader, this);
                return false;
            }
            else
            {
                config.GetSettings(this.loader, this);
                return true;
            }
        }

        /// <summary>
        /// Let the world know that a components settings changed
        /// </summary>
        /// <param name="comp">the component that changed</param>
        public void FireComponentSettingsChanged(IComponent comp)
        {
            if (this.ComponentSettingsChanged == null)
                return;

            try
            {
                this.ComponentSettingsChanged(comp);
            }
            catch (Exception e)
            {
                this.loader.Logger.Log(this.loader, LogMessageType.Fatal,
                    "Fireing ComponentSettingsChanged event in LoaderMemento failed: " + e.Message);
            }
        }
    }
}
