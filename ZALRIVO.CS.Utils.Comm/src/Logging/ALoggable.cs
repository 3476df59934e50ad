/*
 * Base of the loggable classes: Log passes each message to the handler set by SetLogHandler and
 * drops it while no handler is set. Subclasses override Log to prefix their messages.
 */
namespace ZALRIVO.CS.Utils.Logging
{
    public abstract class ALoggable : ILoggable
    {
        private LogHandler logHandler;

        public void SetLogHandler(LogHandler handler)
        {
            logHandler = handler;
        }

        public LogHandler GetLogHandler()
        {
            return logHandler;
        }

        protected virtual void Log(LogMessageType type, string fmtMsg, params object[] objects)
        {
            LogHandler handler = logHandler;
            if (handler != null)
            {
                handler(type, fmtMsg, objects);
            }
        }
    }
}
