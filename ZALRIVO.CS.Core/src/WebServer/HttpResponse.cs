/*
 * Wraps a MiniHttpd response behind IHttpResponse. It forwards content type, length, headers, code
 * and body stream, and adds helpers that build complete replies. The SendStringResponse overloads
 * funnel into one that encodes the text into a memory stream and sets code, type and length.
 * SendErrorPage fills an embedded HTML template and sends it through that path, and
 * SendFileFromAssembly streams an embedded resource. Each helper logs through the owning request's
 * web server.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

using MiniHttpd;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.Core.WebServer
{
    /// <summary>
    /// Simple Decorator for <code>HttpResponse</code>. The response can be enriched with sever specific content.
    /// </summary>
    public class HttpResponse :  IHttpResponse
    {
        public HttpResponse(HttpRequest request, MiniHttpd.HttpResponse response)
        {
            realResp = response;
            this.request = request;
        }

        #region IHttpResponse Implementation
        public IHttpRequest Request
        {
            get { return request; }
        }

        public string ContentType
        {
            get { return realResp.ContentType; }
            set { realResp.ContentType = value; }
        }

        public long ContentLength
        {
            get
            {
                return realResp.ContentLength;
            }
            set
            {
                realResp.ContentLength = value;
            }
        }

        public void SetContentTypeByExtension(string extension)
        {
            // The content-encoding header is added only when ContentEncoding knows an encoding for
            // the extension.
            ContentType = ContentTypes.GetExtensionType(extension);
            string encoding = ContentEncoding.GetEncodingType(extension);
            if (encoding != null) realResp.SetHeader("content-encoding", encoding);
        }

        public void SetHeader(string name, string value)
        {
            realResp.SetHeader(name, value);
        }

        public Stream ResponseContent
        {
            set { realResp.ResponseContent = value; }
            get { return realResp.ResponseContent; }
        }


        public string ResponseCode
        {
            set { realResp.ResponseCode = value; }
            get { return realResp.ResponseCode; }
        }


        public bool BeginChunkedOutput()
        {
            return realResp.BeginChunkedOutput();
        }

        public void BeginImmediateResponse()
        {
            realResp.BeginImmediateResponse();
        }

        public void SendStreamResponse(Stream response, string fileExt)
        {
            this.request.WebServer.Log(LogMessageType.Trace, "Sending stream resonpse {0} as {1}", response, fileExt);
            SetContentTypeByExtension(fileExt);
            this.ResponseContent = response;
        }

        public void SendStringResponse(string response, string fileExt)
		{
            // Defaults to code 200, and the four-argument overload chooses the encoding.
            SendStringResponse("200", response, fileExt);
		}

        public void SendStringResponse(string response, string fileExt, System.Text.Encoding enc)
        {
            SendStringResponse("200", response, fileExt, enc);
        }

        public void SendStringResponse(string responseCode, string response, string fileExt, System.Text.Encoding enc)
        {
            if (enc == null)
            {
                // UTF-8 without a byte order mark when no encoding is given.
                enc = new UTF8Encoding(false);
            }
            this.request.WebServer.Log(LogMessageType.Param, "Sending string reponse: {0}",
                response.Length < 200 ? response : response.Substring(0,199));
            this.realResp.ResponseCode = responseCode;
            
            SetContentTypeByExtension(fileExt);
            if (enc is UTF8Encoding)
            {
                // The charset is named only for UTF8Encoding instances. Other encodings leave the
                // type from the extension unchanged.
                this.ContentType += "; charset=utf-8";
            }

            // Set up a memory stream as response content
            MemoryStream responseContent = new MemoryStream();
            StreamWriter sw = new StreamWriter(responseContent, enc);

            // Write the response string and flush the writer
            sw.Write(response);
            sw.Flush();

            // Set our response as response content
            this.ResponseContent = responseContent;
            // Length is the encoded byte count, not the string length: 'é' is one character but
            // two UTF-8 bytes.
            this.realResp.ContentLength = responseContent.Length;
        }

        public void SendStringResponse(string responseCode, string response, string fileExt)
        {
            this.SendStringResponse(responseCode, response, fileExt, null);
        }

        public void SendErrorPage(string title, string errorCode, string desc)
        {
            this.request.WebServer.Log(LogMessageType.Debug, "Sending Error Page. Title: {0}, ErrCode: {1}, Desc: {2}",
                new object[]{title, errorCode, desc});
            Assembly ass = Assembly.GetExecutingAssembly();
            Stream strm = ass.GetManifestResourceStream("ZALRIVO.CS.Core.Resources.Web.WebServer.error.html");
            StreamReader sr = new StreamReader(strm);
            string bodyCode = sr.ReadToEnd();
            sr.Close();
            // Each description line is trimmed, has backslashes turned into slashes and single
            // quotes into double quotes, and ends in '<br>'.
            string[] parts = desc.Split('\n');
            StringBuilder sb = new StringBuilder();
            foreach (string part in parts)
            {
                sb.Append(part.Trim().Replace('\\', '/').Replace('\'', '"'));
                sb.Append("<br>");
            }
            // Values are percent-encoded before they are inserted, so a description of 'a\nb'
            // becomes 'a%3Cbr%3Eb%3Cbr%3E' in the page.
            bodyCode = bodyCode.Replace("##TITLE##", Uri.EscapeDataString(title.Replace('\'', '"')));
            bodyCode = bodyCode.Replace("##ERRORCODE##", Uri.EscapeDataString(errorCode));
            bodyCode = bodyCode.Replace("##DESCRIPTION##", Uri.EscapeDataString(sb.ToString()));
            // The error code is also used as the HTTP response code.
            this.SendStringResponse(errorCode, bodyCode, ".html");
        }

        public void SendFileFromAssembly(string resName)
        {
            // The resource is looked up in the assembly of the method that called this one, so
            // callers in other assemblies find their own embedded files.
            Assembly ass = Assembly.GetCallingAssembly();
            Stream strm = ass.GetManifestResourceStream(resName);
            this.request.WebServer.Log(LogMessageType.Debug, "Sending file '{0}' form assembly '{1}'", resName, ass);
            if (strm == null)
            {
                this.request.WebServer.Log(LogMessageType.Error, "File '{0}' no in assembly", resName);
                // A missing resource is logged and reported as a 404.
                throw new HttpRequestException("404");
            }
            // The content type follows the resource name's extension, e.g. '.html' for
            // 'WebConfig.start.html'.
            this.SendStreamResponse(strm, Path.GetExtension(resName));
        }
        #endregion

        #region private attributes
        private MiniHttpd.HttpResponse realResp;

        private HttpRequest request;
        #endregion
    }
}
