/*
 * Declares a web server component whose port can be read and set.
 */
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Interfaces.WebServer
{
  public interface IWebServer : IComponent
  {
    int Port { get; set; }
  }
}
