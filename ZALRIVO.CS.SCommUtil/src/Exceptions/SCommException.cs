/*
 * Exception that carries the failing function name, an SCommComStatus code and a message text, and
 * reports all three in one string.
 */
using System;

namespace ZALRIVO.CS.SCommUtil.Exceptions
{
    public class SCommException : System.Exception
    {
        protected string m_Function;
        protected SCommComStatus m_ErrCode;
        protected string m_Msg;

        public SCommException(string aFunction, SCommComStatus aErrCode, string aMsg)
        {
            this.m_Function = aFunction;
            this.m_ErrCode = aErrCode;
            this.m_Msg = aMsg;
        }

        public override string ToString()
        {
            // A null function name or message prints as an empty field.
            return string.Format("Function:{0}, Code:{1}, Msg:{2}", SCommFunction, SCommErrCode, SCommMessage);
        }

        public string SCommFunction { get { return m_Function; } }
        // ReSharper disable once InconsistentNaming
        public SCommComStatus SCommErrCode { get { return m_ErrCode; } set { m_ErrCode = value; } }
        // ReSharper disable once InconsistentNaming
        public string SCommMessage { get { return m_Msg; } }

        /// <summary>
        /// Message is rebuilt from ToString on every read, because the base constructor never
        /// receives the text. Setting SCommErrCode after construction changes what Message returns.
        /// </summary>
        public override string Message { get { return ToString(); } }
    }
}
