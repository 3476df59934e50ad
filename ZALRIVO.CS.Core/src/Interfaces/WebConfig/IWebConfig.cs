/*
 * Component contract exposing the help URL of the web configuration.
 */
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Interfaces.WebConfig
{
    public interface IWebConfig : IComponent
    {
        string HelpUrl { get; }
    }
}
