/*
 * Declares the request side of an HTTP exchange: URI, query, headers, credentials, conditional
 * dates, client details and the POST body, plus account lookup and URL encoding helpers. The
 * paired response is reached through Response, and the response leads back here through its
 * Request property.
 */
using System.IO;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Utils.Data.Json;
using System;
using System.Collections.Specialized;

namespace ZALRIVO.CS.Core.Interfaces.WebServer
{
  public interface IHttpRequest
  {
    #region IHttpRequest Members

    IHttpResponse Response { get; }
    string ServerName { get; }
    string DecodedAbsoluteUri { get; }
    Uri Uri { get; }
    NameValueCollection Query { get; }
    NameValueCollection Headers { get; }
    string Username { get; }
    string Password { get; }
    bool HasAdminRights { get; }

    JsonData GetAccountData(IComponent comp);

    bool IsClientConnected { get; }
    DateTime IfModifiedSince { get; }
    DateTime IfUnmodifiedSince { get; }
    string Method { get; }
    string ClientEndpoint { get; }
    string HttpVersion { get; }

    /// <summary>
    /// Reads one named POST field, while PostData gives the whole request body as a stream.
    /// </summary>
    string GetPostVar(string name);

    Stream PostData { get; }

    /// <summary>
    ///   Beendet den Request 
    /// </summary>
    void Disconnect();

    string UrlDecode(string str);
    string UrlEncode(string str);

    #endregion
  }
}
