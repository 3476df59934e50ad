using System;
using System.Collections.Generic;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using System.Xml;

namespace ZALRIVO.CS.Core.Logger
{
    /// <summary>
    /// This storage object contains all infos needed for a logger to
    /// log messages.
    /// Logsrc logs marked with messagetypes to the sinks. The memento
    /// knows which sinks are enabled and which messagetypes each
    /// sink takes.
    /// 
    /// If no configuration is given in LoggerMemento, all settings
    /// are made in memory only. If a configuration is given,
    /// every change at runtime is directly written to the memento.
    /// </summary>
    /// <seealso cref="IMemento"/>
    /// <seealso cref="Configuration.Memento"/>
    /// <seealso cref="Configuration.GetSettings(IComponent, ConfigurationDoc.IMemento)"/>
    /// <seealso cref="Configuration.SetSettings(IComponent, ConfigurationDoc.IMemento)"/>
    public class LoggerMemento : IMemento
    {
        /// <summary>
        /// Default is we're enabled
        /// </summary>
        private const bool DEFAULT_LOGGING_ENABLED = true;

        /// <summary>
        /// Event fired when a sinks setting change
        /// </summary>
        public event SinkSettingsChangedHandler SinkSettingsChanged;

        /// <summary>
        /// Is this logger at all enabled. If yes, we call
        /// our sinks to log.
        /// </summary>
        private bool enabled = DEFAULT_LOGGING_ENABLED;

        /// <summary>
        /// my stuff
        /// </summary>
        private IComponent comp;
        private ILogSource logSrc;
        private ILoader loader;

        /// <summary>
        /// Contains settings for a specific sink.
        /// Sink IDs as key.
        /// </summary>
        private Dictionary<string, SinkSettings> sinkSettings;

        /// <summary>
        /// Tells wether this memento has been changed at runtime and can't be saved
        /// because there is no configuration.
        /// </summary>
        private bool dirty;

        /// <summary>
        /// Creates a new instance of LoggerMemento.
        /// </summary>
        /// <param name="loader">the loader instance used for logging, and saving</param>
        /// <param name="logSrc">the logger this memento belongs to (for logging)</param>
        /// <param name="comp">the component this memento will control</param>
        public LoggerMemento(ILoader loader, ILogSource logSrc, IComponent comp)
        {
            this.loader = loader;
            this.logSrc = logSrc;
            this.comp = comp;
            this.sinkSettings = new Dictionary<string, SinkSettings>();

            if (loader.Configuration != null)
                loader.Configuration.GetSettings(comp, this);
        }

        /// <summary>
        /// Writes the contents of this memento to a xmldoc
        /// </summary>
        /// <param name="doc">the xmldoc we write to</param>
        public void WriteToXmlDoc(XmlDocument doc)
        {
            // create root
            XmlElement root = doc.CreateElement("logger_settings");
            doc.AppendChild(root);

            // general settings
            XmlAttribute attrNode = doc.CreateAttribute("loggingEnabled");
            attrNode.Value = this.enabled.ToString();
            root.Attributes.Append(attrNode);

            // per sink settings
            XmlElement sinksNode = doc.CreateElement("sinks");
            root.AppendChild(sinksNode);
            foreach (SinkSettings settings in this.sinkSettings.Values)
                settings.AddToXmlNode(doc, sinksNode);
            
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
            this.sinkSettings.Clear();

            // are we in the right document node?
            if (doc.DocumentElement == null
                || doc.DocumentElement.Name != "logger_settings")
                return;
           
            // get general settings
            XmlAttribute attrItem = doc.DocumentElement.Attributes["loggingEnabled"];
            if (attrItem != null)
            {
                try
                {
                    this.enabled = bool.Parse(attrItem.Value);
                }
                catch
                {
                    this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring logger settings: loggingEnabled not of type bool", attrItem.Value);
                }
            }

            // get sink settings
            foreach (XmlNode sinkNode in doc.DocumentElement.ChildNodes[0].ChildNodes)
            {
                // skip weird nodes
                if (sinkNode.Name != "sink")
                {
                    this.loader.Logger.Log(this.logSrc, LogMessageType.Warning, "Restoring logger settings: Found strange node '{0}' in settings DOM", sinkNode.Name);
                    continue;
                }

                // read configuration. If that fails, log it and continue anyway
                try
                {
                    SinkSettings newSettings = new SinkSettings(sinkNode);
                    sinkSettings.Add(newSettings.Id, newSettings);
                }
                catch (Exception e)
                {
                    this.loader.Logger.Log(this.logSrc, LogMessageType.Error,
                        "Restoring logger settings: Could not restore a sink configuration. Error: " + e.Message);
                }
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
                config.SetSettings(this.comp, this);
                return false;
            }
            else
            {
                config.GetSettings(this.comp, this);
                return true;
            }
        }

        /// <summary>
        /// Try to update the saved configuration if there is one
        /// </summary>
        private void TrySave()
        {
            IConfiguration config = this.loader.Configuration;
            if (config != null)
                config.SetSettings(this.comp, this);
            else
                this.dirty = true;
        }

        /// <summary>
        /// Check wether a sink is enabled.
        /// </summary>
        /// <param name="sink">the sink to check</param>
        /// <returns>wether the sink is enabled</returns>
        public bool IsSinkEnabled(ILogSink sink)
        {
            string id = sink.Id;

            if (this.sinkSettings.ContainsKey(id))
            {
                SinkSettings settings = this.sinkSettings[id];
                return settings.Enabled;
            }
            else
                return sink.DefaultEnabled;
        }

        /// <summary>
        /// Change wether a sink is enabled, don't forget to apply the changes, or make them persistent.
        /// </summary>
        /// <param name="sink">the sink to change</param>
        /// <param name="enabled">the value to set</param>
        public void SetSinkEnabled(ILogSink sink, bool enabled)
        {
            string id = sink.Id;
            SinkSettings sinkSettings;

            // get a sink setting object (existing|new)
            if (this.sinkSettings.ContainsKey(id))
            {
                sinkSettings = this.sinkSettings[id];

                // exit, if there is nothing to change
                if (sinkSettings.Enabled == enabled)
                    return;
            }
            else
            {
                sinkSettings = new SinkSettings(sink);
                this.sinkSettings.Add(id, sinkSettings);
            }

            sinkSettings.Enabled = enabled;

            TrySave();

            FireSinkSettingsChanged(sink);
        }

        /// <summary>
        /// Get the enabled/disabled messagetypes for a sink.
        /// </summary>
        /// <param name="sink">the sink to check</param>
        /// <param name="src">the logsource to check settings for</param>
        /// <returns>the enabled messagetypes for the given sink and source</returns>
        public LogMessageType GetEnabledMessageTypes(ILogSink sink, ILogSource src)
        {
            string id = sink.Id;

            if (this.sinkSettings.ContainsKey(id))
            {
                SinkSettings sinkSettings = this.sinkSettings[id];

                if (sinkSettings.EnabledMessageTypes.ContainsKey(src.Id))
                    return sinkSettings.EnabledMessageTypes[src.Id];
                else
                    return src.DefaultEnabledLogMessageTypes;
            }
            else
                return src.DefaultEnabledLogMessageTypes;
        }

        /// <summary>
        /// Change the enabled messagetypes fo a sink
        /// Don't forget to apply the changes or make them persistent.
        /// </summary>
        /// <param name="sink">the sink to change</param>
        /// <param name="src">the source to change for</param>
        /// <param name="enabledTypes">the enabled messagetypes</param>
        /// <seealso cref="Configuration.Memento"/>
        public void SetEnabledLogMessageTypes(ILogSink sink, ILogSource src, LogMessageType enabledTypes)
        {
            string id = sink.Id;
            SinkSettings sinkSettings;

            // get a sink setting object (existing|new)
            if (this.sinkSettings.ContainsKey(id))
            {
                sinkSettings = this.sinkSettings[id];

                // exit, if there is nothing to change
                if (sinkSettings.EnabledMessageTypes.ContainsKey(src.Id)
                    && sinkSettings.EnabledMessageTypes[src.Id] == enabledTypes)
                    return;
            }
            else
            {
                sinkSettings = new SinkSettings(sink);
                this.sinkSettings.Add(id, sinkSettings);
            }

            sinkSettings.EnabledMessageTypes[src.Id] = enabledTypes;

            TrySave();

            FireSinkSettingsChanged(sink);
        }

        /// <summary>
        /// Get a property of a Sink. Uses defaults if no value is set in memento.
        /// </summary>
        /// <param name="sink">the sink to get the prop from</param>
        /// <param name="key">the property value</param>
        /// <returns>the property</returns>
        public object GetProperty(ILogSink sink, string key)
        {
            string id = sink.Id;

            if (this.sinkSettings.ContainsKey(id))
            {
                SinkSettings sinkSettings = this.sinkSettings[id];

                if (sinkSettings.Properties.ContainsKey(key))
                    return sinkSettings.Properties[key];
            }
            // what ever it is, we have a default
            if (sink.DefaultProperties.ContainsKey(key))
                return sink.DefaultProperties[key];

            return null;
        }

        /// <summary>
        /// Set a sinks property. Don't forget to apply the changes or make them persistent.
        /// </summary>
        /// <param name="sink">the sink to change</param>
        /// <param name="key">the poperty to change (may be new)</param>
        /// <param name="value">the property to set</param>
        /// <seealso cref="Configuration.Memento"/>
        public void SetProperty(ILogSink sink, string key, object value)
        {
            string id = sink.Id;
            SinkSettings sinkSettings;

            // get a sink setting object (existing|new)
            if (this.sinkSettings.ContainsKey(id))
            {
                sinkSettings = this.sinkSettings[id];

                // exit, if there is nothing to change
                if (sinkSettings.Properties.ContainsKey(key) && sinkSettings.Properties[key] == value)
                    return;
            }
            else
            {
                sinkSettings = new SinkSettings(sink);
                this.sinkSettings.Add(id, sinkSettings);
            }

            sinkSettings.Properties[key] = value;

            TrySave();

            FireSinkSettingsChanged(sink);
        }        
        /// <summary>
        /// Get/Set Is this logger at all enabled. If yes, we call
        /// our sinks to log.
        /// </summary>
        public bool LoggingEnabled
        {
            get { return enabled; }
            set
            {
                if (value == enabled)
                    return;

                enabled = value;

                TrySave();
            }
        }

        /// <summary>
        /// Call the SinkSettingsChanged event
        /// </summary>
        /// <param name="sink">the sink that changed</param>
        public void FireSinkSettingsChanged(ILogSink sink)
        {
            if (this.SinkSettingsChanged != null)
            {
                try
                {
                    this.SinkSettingsChanged(sink);
                }
                catch (Exception e)
                {
                    this.loader.Logger.Log(this.logSrc, LogMessageType.Fatal, "Error while firing SinkSettingChanged event. Error: " + e.Message);
                }
            }
        }
    }
}
