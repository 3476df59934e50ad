/*
 * Exception that marks a request as canceled; it sets no message or inner exception of its own.
 */
using System;

namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    /// <summary>
    /// The exception that is thrown when a request is canceled.
    /// </summary>
    public class RequestCanceledException : Exception
    {
        public RequestCanceledException()
            : base()
        {

        }
    }
}
