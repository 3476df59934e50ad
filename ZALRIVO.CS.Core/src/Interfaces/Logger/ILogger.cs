/*
 * Defines the log message type flags and the logger contract that components call with themselves
 * as source, a message type and a format string with arguments. Each level is one bit, from 1 << 2
 * (4) up to 1 << 17 (131072), so types combine with |, as in Fatal | Error = 12. The many alias
 * names reuse these same bit values. GetLatestLogMessages returns recent lines, optionally
 * reversed.
 */
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Interfaces.Logger
{
    /// <summary>
    /// Flags lets one value carry several types, such as the Comm | Warning passed for invalid HTTP
    /// requests.
    /// </summary>
    [System.Flags]
    public enum LogMessageType
    {
        None = 0,
        /// <summary>
        /// All is the separate value 2, below every level bit, not the OR of them.
        /// </summary>
        All = 2,
        Fatal = 1 << 2,             // level 0
        Error = 1 << 3,             // level 1
        Warning = 1 << 4,           // level 2
        Info = 1 << 5,              // level 3
        Debug = 1 << 6,             // level 4
        Entry = 1 << 7,             // level 5
        Param = 1 << 8,             // level 5
        Exit = 1 << 9,              // level 5
        Telegram = 1 << 10,         // level 5
        Comm = 1 << 11,             // level 6
        Event = 1 << 12,            // level 6
        IPC = 1 << 13,              // level 6
        Lock = 1 << 14,             // level 6
        Timing = 1 << 15,           // level 7
        Other = 1 << 16,            // level 8
        Trace = 1 << 17,            // level 9
        /// <summary>
        /// Aliases share the numeric value of their target, so converting such a value back to text
        /// with ToString may yield any of the names bound to it.
        /// </summary>
        SpecInfo = Info,            // alias (026)
        SpecInfo3 = Debug,          // alias (026)
        LibDK = Debug,              // alias (014)
        LibDKData = Trace,          // alias (014)
        LibDKWarning = Warning,     // alias (014)
        LibDKError = Error,         // alias (014)
        Port = Comm,                // alias (014)
        DataOutLibDK2 = Telegram,   // alias (014)
        // aliases: the names the S-Bus, SComm and ExternalCore parts log under
        Critical = Fatal,
        DEFAULT_FATAL_LOG_MESSAGES = Fatal,
        LOG_ERROR = Error,
        ERROR = Error,
        ErrorEx = Error,
        Exception = Error,
        C_PLUGIN_USB_ERR = Error,
        DEFAULT_ERROR_LOG_MESSAGES = Error,
        LOG_WARNING = Warning,
        ltWarning = Warning,
        LOG_INFO = Info,
        INFO = Info,
        Information = Info,
        Notify = Info,
        C_PLUGIN_USB_INFO = Info,
        DEFAULT_LOG_MESSAGES = Info,
        DEBUG = Debug,
        Debugging = Debug,
        DebugLow = Debug,
        ltDebug = Debug,
        Evaluation = Debug,
        C_PLUGIN_USB_DEBUG = Debug,
        MethodTrace = Entry,
        IO = Param,
        eDataDetails = Param,
        eInputOutputDetails = Param,
        Data = Telegram,
        DataOut = Telegram,
        DebugDetail = Telegram,
        IoTrace = Telegram,
        IpXChanges = Telegram,
        TelegramDetails = Telegram,
        DebugRequestResponse = Telegram,
        COMM = Comm,
        Communication = Comm,
        Network_Debug = Comm,
        DebugTransaction = IPC,
        DEFAULT_COMMAND_LOG_MESSAGES = IPC,
        LMTTrace = Trace,
        ltDeveloper = Trace,
        FreqDebugFilter = Trace,
        Extended = Trace,
    }

    public interface ILogger : IComponent
    {
        void Log(ILogSource src, LogMessageType type, string fmtMsg, params object[] objects);
        string[] GetLatestLogMessages(int lines, bool reverse);
    }
}
