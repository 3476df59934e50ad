/*
 * Holds one log sink's persisted state: its id, whether it is enabled, a message-type filter for
 * each log source, and typed properties. One constructor seeds it from a live sink's defaults and
 * the other reads a "sink" element. AddToXmlNode writes the same element layout the XML
 * constructor expects, but only string, bool and int property values load back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Logger;


namespace ZALRIVO.CS.Core.Logger
{
    /// <summary>
    /// Container class used for serialization and deserialization of sink configurations.
    /// </summary>
    public class SinkSettings
    {
        /// <summary>
        /// Holds the sink's type full name, the same value FileSystemSink returns as its Id.
        /// </summary>
        public string                                   Id;
        public bool                                     Enabled;
        /// <summary>
        /// Keyed by log source id; each value is the set of message types that source may send to
        /// this sink.
        /// </summary>
        public Dictionary<string, LogMessageType>  EnabledMessageTypes = new Dictionary<string, LogMessageType>();
        public Hashtable                                Properties = new Hashtable();

        /// <summary>
        /// Creates a SinkSettings instance from an <see cref="ILogSink"/> instance.
        /// </summary>
        /// <param name="sink">The sink to use the settings for.</param>
        public SinkSettings(ILogSink sink)
        {
            Id = sink.GetType().FullName;
            // Properties starts empty here; the sink's DefaultProperties are not copied in.
            Enabled = sink.DefaultEnabled;
        }

        /// <summary>
        /// Creates a SinkSettings instance from an XmlNode.
        /// </summary>
        /// <param name="node">The node to deserialize a log sink from.</param>
        public SinkSettings(XmlNode node)
        {
            // load sink id
            XmlAttribute att = (XmlAttribute)node.Attributes.GetNamedItem("id");
            Id = att.Value;

            // load enabled
            att = (XmlAttribute)node.Attributes.GetNamedItem("enabled");
            // Boolean.Parse accepts "True" or "False" in any letter case, matching what
            // AddToXmlNode writes with Enabled.ToString().
            Enabled = Boolean.Parse(att.Value);

            // get all ls elements
            XmlElement sinkElement = (XmlElement)node;

            // The first "log_sources" element anywhere below the node is used; if there is none,
            // the lookup yields null and the loop throws.
            XmlNode lss = sinkElement.GetElementsByTagName("log_sources")[0];
            foreach (XmlNode ls in lss.ChildNodes)
            {
                string id = ls.Attributes.GetNamedItem("id").Value;
                string msgType = ls.Attributes.GetNamedItem("enabledLogMessages").Value;
                LogMessageType lmt = (LogMessageType)Enum.Parse((typeof(LogMessageType)), msgType, true);

                // Dictionary.Add throws on a repeated source id, so a duplicate log_source entry
                // aborts loading.
                EnabledMessageTypes.Add(id, lmt);
            }

            XmlNode properties = sinkElement.GetElementsByTagName("properties")[0];
            foreach (XmlNode p in properties.ChildNodes)
            {
                string key = p.Attributes.GetNamedItem("key").Value;
                string val = p.Attributes.GetNamedItem("value").Value;
                string valueType = p.Attributes.GetNamedItem("valueType").Value;

                // Values are rebuilt from the type name AddToXmlNode wrote: a System.String value
                // stays text, while "42" typed System.Int32 becomes the number 42.
                switch (valueType)
                {
                    case "System.String":
                        Properties.Add(key, val);
                        break;
                    case "System.Boolean":
                        Properties.Add(key, Boolean.Parse(val));
                        break;
                    case "System.Int32":
                        Properties.Add(key, Int32.Parse(val));
                        break;
                    default:
                        // Any other type name, such as System.Int64, aborts loading of the whole
                        // sink.
                        throw new Exception("Type '" + valueType + "' not supported.");
                }
            }
        }

        /// <see cref="SinkCollection.WriteToDoc(XmlDocument)"/>
        public void AddToXmlNode(XmlDocument doc, XmlNode node)
        {
            XmlElement e = doc.CreateElement("sink");
            node.AppendChild(e);

            XmlAttribute att = doc.CreateAttribute("id");
            att.Value = Id;
            e.Attributes.Append(att);

            att = doc.CreateAttribute("enabled");
            att.Value = Enabled.ToString();
            e.Attributes.Append(att);

            XmlElement ls = doc.CreateElement("log_sources");
            e.AppendChild(ls);

            foreach (KeyValuePair<string, LogMessageType> kvp in EnabledMessageTypes)
            {
                XmlElement lst = doc.CreateElement("log_source");
                ls.AppendChild(lst);

                att = doc.CreateAttribute("id");
                att.Value = kvp.Key;
                lst.Attributes.Append(att);

                att = doc.CreateAttribute("enabledLogMessages");
                att.Value = kvp.Value.ToString();
                lst.Attributes.Append(att);
            }

            XmlElement properties = doc.CreateElement("properties");
            e.AppendChild(properties);
            
            foreach (object k in Properties.Keys)
            {

                XmlElement prop = doc.CreateElement("property");
                properties.AppendChild(prop);

                att = doc.CreateAttribute("key");
                att.Value = k.ToString();
                prop.Attributes.Append(att);

                att = doc.CreateAttribute("value");
                // Values are stored as ToString text next to their runtime type name, so a value
                // of a type the XML constructor does not handle is written here but rejected when
                // read back.
                att.Value = Properties[k].ToString();
                prop.Attributes.Append(att);

                att = doc.CreateAttribute("valueType");
                att.Value = Properties[k].GetType().FullName;
                prop.Attributes.Append(att);
            }
        }
    }
}
