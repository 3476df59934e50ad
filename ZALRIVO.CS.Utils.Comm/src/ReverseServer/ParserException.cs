/*
 * Raised by NameValueParser when input breaks the name=value format.
 */
using System;
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public class ParserException : Exception {
        public ParserException(String msg) : base(msg) {
        }
    }
}
