/*
 * Lets web content providers report, through the enum, whether they can serve a request and when
 * to fall back to file lookup or the root.
 */
namespace ZALRIVO.CS.Core.Interfaces.WebServer
{
  public enum RequestHandableResponse
  {
    CanNotHandleRequest,
    CanNotHandleRequestLookInRoot,
    CanHandleIfNoFileFound,
    CanHandleIfNoFileFoundNotEvenInRoot,
    CanHandleButNoFileFound,
    CanHandleRequest,
    CanHandleIfIFailLookAlsoInRoot
  }

  public interface IWebContentProvider
  {
    int WebContentPriority { get; }
    RequestHandableResponse CanHandleWebRequest(IHttpRequest request, bool lookInRoot);
    void HandleWebRequest(IHttpRequest request, bool lookInRoot);
  }
}
