/*
 * Receives the messages of an ILoggable: type, printf-like format and its arguments.
 */
namespace ZALRIVO.CS.Utils.Logging
{
    public delegate void LogHandler(LogMessageType type, string fmtMsg, params object[] objects);
}
