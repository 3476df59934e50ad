/*
 * Declares the response side of an HTTP exchange. A caller either sets the content type, length,
 * headers, status code and body stream one by one, or uses a Send method to emit a whole reply
 * from a stream, string, embedded resource or error page.
 */
using System.IO;
using System.Text;

namespace ZALRIVO.CS.Core.Interfaces.WebServer
{
  public interface IHttpResponse
  {
    IHttpRequest Request { get; }

    #region IHttpResponse Members

    string ContentType { get; set; }
    long ContentLength { get; set; }
    void SetContentTypeByExtension(string extension);
    void SetHeader(string name, string value);

    string ResponseCode { get; set; }
    Stream ResponseContent { get; set; }

    bool BeginChunkedOutput();
    void BeginImmediateResponse();

    void SendStreamResponse(Stream response, string fileExt);
    void SendStringResponse(string response, string fileExt);
    void SendStringResponse(string response, string fileExt, Encoding enc);
    /// <summary>
    /// Overloads that take responseCode also set the status, and those that take an Encoding choose
    /// the text encoding.
    /// </summary>
    void SendStringResponse(string responseCode, string response, string fileExt);
    void SendStringResponse(string responseCode, string response, string fileExt, Encoding enc);
    void SendFileFromAssembly(string resName);
    void SendErrorPage(string title, string errorCode, string desc);

    #endregion
  }
}
