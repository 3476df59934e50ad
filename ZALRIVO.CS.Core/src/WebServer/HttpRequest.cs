using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using ZALRIVO.CS.Core.Interfaces.AccountManager;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Utils.Data.Json;

namespace ZALRIVO.CS.Core.WebServer
{
    /// <summary>
    /// Decorator for MiniHttpd's <code>HttpRequest</code>: the request as the content providers see it.
    /// </summary>
    public class HttpRequest : IHttpRequest
    {
        private readonly MiniHttpd.HttpRequest realReq;
        private readonly WebServer webServer;
        private readonly HttpResponse response;
        private NameValueCollection postVars;

        public HttpRequest(MiniHttpd.HttpRequest request, WebServer webServer)
        {
            this.realReq = request;
            this.webServer = webServer;
            this.response = new HttpResponse(this, request.Response);
        }

        public WebServer WebServer
        {
            get { return webServer; }
        }

        #region IHttpRequest Members
        public IHttpResponse Response { get { return response; } }
        public string ServerName { get { return realReq.Client.Server.ServerName; } }
        public string DecodedAbsoluteUri { get { return Uri.UnescapeDataString(realReq.Uri.AbsolutePath); } }
        public Uri Uri { get { return realReq.Uri; } }
        public NameValueCollection Query { get { return realReq.Query; } }
        public NameValueCollection Headers { get { return realReq.Headers; } }
        public string Username { get { return realReq.Username; } }
        public string Password { get { return realReq.Password; } }

        public bool HasAdminRights
        {
            get
            {
                IAccountManager am = AccountManager;
                return am == null || am.HasAdminRights(Username, Password);
            }
        }

        public JsonData GetAccountData(IComponent comp)
        {
            return AccountManager.GetComponentData(Username, comp.Id);
        }

        public bool IsClientConnected { get { return realReq.Client.IsConnected; } }
        public DateTime IfModifiedSince { get { return realReq.IfModifiedSince; } }
        public DateTime IfUnmodifiedSince { get { return realReq.IfUnmodifiedSince; } }
        public string Method { get { return realReq.Method; } }
        public string ClientEndpoint { get { return realReq.Client.RemoteAddress + ":" + realReq.Client.RemotePort; } }
        public string HttpVersion { get { return realReq.HttpVersion; } }

        /// <summary>
        /// A variable of the url-encoded (UTF-8) request body, null when it is not there.
        /// </summary>
        public string GetPostVar(string name)
        {
            if (postVars == null)
            {
                string body = "";
                MemoryStream ms = realReq.PostData as MemoryStream;
                if (ms != null)
                {
                    body = Encoding.UTF8.GetString(ms.ToArray());
                }
                postVars = HttpUtility.ParseQueryString(body, Encoding.UTF8);
            }
            return postVars[name];
        }

        public Stream PostData { get { return realReq.PostData; } }

        public void Disconnect()
        {
            realReq.Client.Disconnect();
        }

        public string UrlDecode(string str)
        {
            return HttpUtility.UrlDecode(str, Encoding.UTF8);
        }

        public string UrlEncode(string str)
        {
            return Uri.EscapeDataString(str);
        }
        #endregion

        private static IAccountManager AccountManager
        {
            get { return Loader.Loader.GetLoader().GetComponentByInterface(typeof(IAccountManager)) as IAccountManager; }
        }
    }
}
