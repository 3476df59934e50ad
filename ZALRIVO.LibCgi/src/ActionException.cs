/*
 * Exception pairing a message with an ActionStatus, which is set once by the internal constructor
 * and exposed read-only through Status.
 */
namespace ZALRIVO.LibCgi
{
    using System;

    public class ActionException : Exception
    {
        ActionStatus status;

        internal ActionException (string msg, ActionStatus status) : base (msg)
        {
            this.status = status;
        }
        public ActionStatus Status {
            get {
                return status;
            }
        }
    }
}
