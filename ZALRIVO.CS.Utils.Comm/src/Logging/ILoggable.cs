/*
 * An object that writes its log messages to a handler its owner sets.
 */
namespace ZALRIVO.CS.Utils.Logging
{
    public interface ILoggable
    {
        void SetLogHandler(LogHandler handler);
        LogHandler GetLogHandler();
    }
}
