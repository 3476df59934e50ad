/*
 * Contract for a component adding extensions to the web configuration's start, main and settings
 * pages and answering their requests.
 */
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.Core.Interfaces.WebConfig
{
    public interface IWebConfigContentProvider
    {
        WebConfigExtension[] StartPageExtensions { get; }
        WebConfigMainPageExtension[] MainPageExtensions { get; }
        WebConfigExtension[] SettingsPageExtensions { get; }


        void HandleWebRequest(IHttpRequest request);
    }
}
