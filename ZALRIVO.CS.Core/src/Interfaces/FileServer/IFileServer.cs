/*
 * Contract for a file-serving component whose web pages directory and listing switch can be
 * changed; directory changes raise WebPagesDirChanged.
 */
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Interfaces.FileServer
{
    public interface IFileServer : IComponent
    {
        event WebPagesDirChangedHandler WebPagesDirChanged;
        bool AllowDirectoryListing { get; set; }
        string WebPagesDirectory { get; set; }
    }
    public delegate void WebPagesDirChangedHandler(string newDir);
}
