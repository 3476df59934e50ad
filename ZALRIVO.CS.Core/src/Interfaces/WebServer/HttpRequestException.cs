using System;

namespace ZALRIVO.CS.Core.Interfaces.WebServer
{
    /// <summary>
    /// Ends a web request with the HTTP status code it carries.
    /// </summary>
    public class HttpRequestException : Exception
    {
        private readonly string code;

        public HttpRequestException(string code) : base("HTTP " + code)
        {
            this.code = code;
        }

        public string ResponseCode { get { return code; } }
        public string ErrorCode { get { return code; } }
    }

    /// <summary>
    /// Redirects a web request to another path (302).
    /// </summary>
    public class MovedException : HttpRequestException
    {
        private readonly string newPath;

        public MovedException(string newPath) : base("302")
        {
            this.newPath = newPath;
        }

        public string NewPath { get { return newPath; } }
    }
}
