using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Interfaces.Configuration
{
    public interface IConfiguration : IComponent
    {
        /// <summary>
        /// Stores component settings for the Component comp to specifig file in XML format via IMemento.
        /// </summary>
        /// <param name="comp">IComponent component with IConfiguration</param>
        /// <param name="memento">IMemento interface</param>
        void SetSettings(IComponent comp, IMemento memento);

        void GetSettings(IComponent comp, IMemento memento);
    }

    /// <summary>
    /// Store component specific data in an XML fromat.
    /// </summary>
    public interface IMemento
    {
        void WriteToXmlDoc(XmlDocument doc);
        void RestoreFormXmlDoc(XmlDocument doc);
    }
}
