using System;
using ZALRIVO.CS.Core.Interfaces.Component;
using System.Xml;

namespace ZALRIVO.CS.Core.Loader {
	/// <summary>
	/// Contains Enabled Flag and Component Id from a single component.
	/// </summary>
	public class ComponentSettings {

		public bool Enabled;
		public string Id;

		/// <summary>
		/// Copy Constructor.
		/// </summary>
		/// <param name="comp">Takes the values from this component</param>
		public ComponentSettings(IComponent comp) {
			Id = comp.Id;
			Enabled = comp.StartByDefault;
		}

		/// <summary>
		/// Creates a new ComponentSettings Object from a config Node.
		/// </summary>
		/// <param name="node">Format: &lt;component id="" enabled="0|1"&gt;[text]&lt;/component&gt;</param>
		public ComponentSettings(XmlNode node) {
			XmlAttribute idNode = (XmlAttribute)node.Attributes.GetNamedItem("id");
			Id = idNode.Value;

			XmlAttribute enaNode = (XmlAttribute)node.Attributes.GetNamedItem("enabled");
			Enabled = enaNode.Value == "1" || (enaNode.Value != "0" && bool.Parse(enaNode.Value));
		}

		public void AddToXmlNode(XmlDocument doc, XmlNode node) {
			XmlElement comp = doc.CreateElement("component");
			node.AppendChild(comp);

			XmlAttribute compId = doc.CreateAttribute("id");
			compId.Value = Id;
			comp.Attributes.Append(compId);

			XmlAttribute compEna = doc.CreateAttribute("enabled");
			compEna.Value = Enabled.ToString();
			comp.Attributes.Append(compEna);
		}
	}
}
