/*
 * Routes each formatted log message to pluggable log sinks, filtering per sink and per source by
 * enabled message types, and keeps the newest 30 delivered messages in a ring buffer for the web
 * settings page. DoStart builds the settings object and sink lists, loads sinks through a plug-in
 * loader, and subscribes to the loader's component-started event and the settings' sink-changed
 * event; DoStop reverses this and stops every running sink. Sinks move between the running and
 * stopped lists only through StartSink and StopSink, driven by settings changes. Web commands read
 * and write the master switch, per-sink enable flags, per-source message types and sink properties
 * as newline-separated, pipe-delimited text. The mutex guards the sink lists, while a separate
 * lock guards the ring buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Reflection;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.Core.Logger
{
    public class Logger : AComponent, ILogger, IWebConfigContentProvider, ILogSource, ILoadable
    {
        private const string ID = "ZALRIVO.CS.Logger";
        private const string NAME = "Logger";
        private const int PRIO = 10;
        private const bool START_BY_DEFAULT = false;
        private const bool DISABLABLE = true;

        private const string SHORT_LOG_NAME = "Log";
        /// <summary>
        /// Capacity of the ring buffer that GetLatestLogMessages reads, so at most this many lines
        /// can ever be returned.
        /// </summary>
        private const int LOG_BUFFER_LENGTH = 30;
        /// <summary>
        /// Thread names longer than this are cut to this length, and shorter ones are right-aligned
        /// to this width in the message header.
        /// </summary>
        private const int THREAD_NAME_LENGTH = 6;
        // aliases share their member's value: a type is named by the member declared first
        private static readonly Dictionary<LogMessageType, string> logMsgTypeNames = FirstNames();

        /// <summary>
        /// Keeps, for each enum value, the first field name that reflection returns, so aliases
        /// that share a value all map to a single name.
        /// </summary>
        private static Dictionary<LogMessageType, string> FirstNames()
        {
            var names = new Dictionary<LogMessageType, string>();
            foreach(FieldInfo f in typeof(LogMessageType).GetFields(BindingFlags.Public | BindingFlags.Static)) {
                LogMessageType t = (LogMessageType)f.GetValue(null);
                if(!names.ContainsKey(t))
                    names.Add(t, f.Name);
            }
            return names;
        }

        #region IWebConfigContentProvider implementation
        /// <summary>
        /// Null until InitConfigExtensions runs at the end of DoStart, and reset to null as the
        /// first step of DoStop.
        /// </summary>
        private WebConfigExtension[] settingsPageExts;
        #endregion
        #region private variables
        private ILoader loader;
        /// <summary>
        /// Slot that the next buffered message is written to; it wraps to 0 after the last slot.
        /// </summary>
        private int logBufferIdx;
        private string[] logBuffer;
        private Object logBufferLock;
        private List<ILogSink> stoppedSinks;
        private List<ILogSink> runningSinks;
        /// <summary>
        /// A .NET Mutex is re-entrant for its owning thread, which matters here because Log,
        /// StartSink and GetSinkById acquire it again while a caller such as DoStart already holds
        /// it; each WaitOne is paired with its own ReleaseMutex.
        /// </summary>
        private Mutex logMutex;
        private LoggerMemento settings;
        #endregion

        protected override void DoStart(ILoader loader)
        {
            logMutex = new Mutex();
            logMutex.WaitOne();
            try {
                // The settings object must exist before LoadBackends, which asks it whether each
                // sink is enabled.
                settings = new LoggerMemento(loader, this, this);
                logBuffer = new string[LOG_BUFFER_LENGTH];
                logBufferLock = new Object();
                stoppedSinks = new List<ILogSink>();
                runningSinks = new List<ILogSink>();

                this.loader = loader;
                // Needs loader, settings and both sink lists to be assigned, which is why it comes
                // after them.
                LoadBackends();
                loader.ComponentStarted += ComponentStartedHandler;
                settings.SinkSettingsChanged += SinkSettingsChangedHandler;
                Log(this, LogMessageType.Info, "KEY TO LOG MESSAGES: Date-Time Thread/LogSource/LogType> Message");
            } finally {
                logMutex.ReleaseMutex();
            }
            // Runs after the mutex is released, so the settings page entry only appears once sinks
            // are loaded.
            InitConfigExtensions();
        }

        protected override void DoStop()
        {
            // Cleared first so the settings page entry is withdrawn before the sinks are torn
            // down.
            settingsPageExts = null;
            logMutex.WaitOne();
            try {
                settings.SinkSettingsChanged -= SinkSettingsChangedHandler;
                loader.ComponentStarted -= ComponentStartedHandler;
                // Each sink is removed from the list before Stop is called, so the Log calls in
                // this loop are no longer delivered to the sink being stopped.
                while (runningSinks.Count > 0) {
                    ILogSink sink = runningSinks[0];
                    runningSinks.RemoveAt(0);
                    try {
                        Log(this, LogMessageType.Debug, "Stopping Sink: '{0}'", sink.DisplayName);
                        sink.Stop();
                    } catch(Exception e) {
                        Log(this, LogMessageType.Error, "Error while stopping sink '{0}'. Error: {1}", sink.DisplayName, e.Message);
                    }
                }
                // The sinks are stopped before these fields are nulled because the Log calls in
                // the loop above still read settings and runningSinks.
                settings = null;
                logBuffer = null;
                runningSinks = null;
                stoppedSinks = null;
                logBufferLock = null;
            } finally {
                logMutex.ReleaseMutex();
            }
            logMutex = null;
        }

        /*
         * ILogger implementation
         */
        public void Log(ILogSource src, LogMessageType type, string fmtMsg, params Object[] objects)
        {
            // When the component is not running or the master switch is off, the message is
            // neither delivered nor buffered.
            if(!IsRunning)
                return;
            if(!settings.LoggingEnabled)
                return;

            string buff = null;
            String buffNewLine = null;
            logMutex.WaitOne();
            try {
                // Iterates over a snapshot, so the enumeration stays valid even if the list is
                // changed on this thread while the loop runs, which the re-entrant mutex allows.
                ILogSink[] sinks = runningSinks.ToArray();
                foreach(ILogSink sink in sinks) {
                    LogMessageType enabledMsgTypes = settings.GetEnabledMessageTypes(sink, src);
                    // All accepts everything; otherwise any shared bit is enough. For example,
                    // with Error|Warning enabled, a Warning message is delivered and a Debug
                    // message is skipped.
                    if(enabledMsgTypes == LogMessageType.All || (enabledMsgTypes != LogMessageType.None && (enabledMsgTypes & type) != LogMessageType.None)) {
                        // The text is built once, and only when the first sink accepts the
                        // message, so a message that no sink accepts is never formatted.
                        if(buff == null) {
                            buff = BuildLogMessage(src, type, fmtMsg, objects);
                            buffNewLine = buff + "\r\n";
                        }
                        try {
                            // Exceptions from a sink are swallowed so that one failing sink cannot
                            // stop delivery to the others or break the caller.
                            sink.ProcessMessage(buffNewLine);
                        } catch(Exception) {}
                    }
                }
                // Only messages that reached at least one sink are kept for the web page.
                if(buff != null) {
                    lock(logBufferLock) {
                        logBuffer[logBufferIdx] = buff;
                        // Example: at index 29 the message goes into slot 29, and the index then
                        // becomes 30 % 30 = 0, overwriting the oldest entry next.
                        logBufferIdx++;
                        logBufferIdx %= LOG_BUFFER_LENGTH;
                    }
                }
            } finally {
                logMutex.ReleaseMutex();
            }
        }
            
        /// <summary>
        /// Returns at most the requested number of lines in oldest-first order, or newest-first
        /// when reverse is set; a zero or negative count yields an empty array.
        /// </summary>
        public string[] GetLatestLogMessages(int lines, bool reverse)
        {
            List<String> res = new List<String>();
            lock(logBufferLock) {
                int i = 0;
                int count = logBufferIdx;
                // Before the buffer has wrapped, the slot at the write index is still null, so
                // slots 0 to index-1 are read. Once it has wrapped, that slot holds the oldest
                // entry, so all 30 are read starting there. For example, after 35 messages the
                // index is 5, and slots 5..29 and then 0..4 are read.
                if(logBuffer[logBufferIdx]!=null) {
                    i = logBufferIdx;
                    count = LOG_BUFFER_LENGTH;
                }
                for(int n = 0; n < count; n++, i++, i%=LOG_BUFFER_LENGTH) {
                    res.Add(logBuffer[i]);
                };
            }
            // Drops entries from the oldest end, so the newest requested lines remain.
            while(res.Count > lines) {
                res.RemoveAt(0);
            }
            if(reverse) {
                res.Reverse();
            }
            return res.ToArray();
        }

        /*
         * ILogSource implementation
         */
        public string ShortLogName {
            get { return SHORT_LOG_NAME; }
        }

        public LogMessageType DefaultEnabledLogMessageTypes {
            get { return LogMessageType.All; }
        }

        public LogMessageType SendsLogMessageTypes {
            get { return LogMessageType.Fatal|LogMessageType.Error|LogMessageType.Warning|LogMessageType.Info|LogMessageType.Debug|LogMessageType.Entry; }
        }

        #region IWebConfigContentProvider implementation
        public WebConfigExtension[] StartPageExtensions {
            get { return null; }
        }

        public WebConfigMainPageExtension[] MainPageExtensions {
            get { return null; }
        }

        public WebConfigExtension[] SettingsPageExtensions {
            get { return settingsPageExts; }
        }

        /// <summary>
        /// The last URI segment selects the command; for example, a request ending in /GetTabs is
        /// handled by HandleGetTabs. Unknown commands raise a 404.
        /// </summary>
        public void HandleWebRequest(IHttpRequest request)
        {
            Uri uri = request.Uri;
            string command = uri.Segments[uri.Segments.Length-1];
            switch (command) {
                case "GetTabs":
                    HandleGetTabs(request);
                break;
                case "GetLoggerSettings":
                    HandleGetLoggerSettings(request);
                break;
                case "SetLoggerSettings":
                    HandleSetLoggerSettings(request);
                break;
                case "GetLatestMessages":
                    HandleGetLatestMessages(request);
                break;
                case "GetBackendSettings":
                    HandleGetBackendSettings(request);
                    break;
                case "SetBackendSettings":
                    HandleSetBackendSettings(request);
                    break;
                case "GetLink":
                    HandleGetLink(request);
                    break;
            default:
                    throw new HttpRequestException("404");
            }
        }

        /// <summary>
        /// Sends one line per sink as Id|DisplayName|state, with running sinks marked 1 listed
        /// first and stopped sinks marked 0 after them. Lines are separated by newlines, with no
        /// trailing newline.
        /// </summary>
        public void HandleGetTabs(IHttpRequest request)
        {
            StringBuilder res = new StringBuilder();
            bool first = true;
            logMutex.WaitOne();
            try {
                foreach(ILogSink sink in runningSinks) {
                    if(first) {
                        first = false;
                    } else {
                        res.Append("\n");
                    }
                    string stateInd = "1";
                    res.AppendFormat(CultureInfo.InvariantCulture, "{0}|{1}|{2}", sink.Id, sink.DisplayName, stateInd);
                }
                foreach(ILogSink sink in stoppedSinks) {
                    if(first) {
                        first = false;
                    } else {
                        res.Append("\n");
                    }
                    string stateInd = "0";
                    res.AppendFormat(CultureInfo.InvariantCulture, "{0}|{1}|{2}", sink.Id, sink.DisplayName, stateInd);
                }
            } finally {
                logMutex.ReleaseMutex();
            }
            request.Response.SendStringResponse(res.ToString(), ".txt");
        }

        /// <summary>
        /// The first line is the master switch. Each following line is Id|DisplayName|flag, where
        /// the flag is the stored enabled setting rather than whether the sink is actually running.
        /// </summary>
        public void HandleGetLoggerSettings(IHttpRequest request)
        {
            StringBuilder res = new StringBuilder();
            res.Append(settings.LoggingEnabled ? "1" : "0");
            logMutex.WaitOne();
            try {
                foreach(ILogSink sink in runningSinks) {
                    res.AppendFormat(CultureInfo.InvariantCulture,
                                     "\n{0}|{1}|{2}", sink.Id, sink.DisplayName,
                                     settings.IsSinkEnabled(sink) ? "1" : "0");
                }
                foreach(ILogSink sink in stoppedSinks) {
                    res.AppendFormat(CultureInfo.InvariantCulture,
                                     "\n{0}|{1}|{2}", sink.Id, sink.DisplayName,
                                     settings.IsSinkEnabled(sink) ? "1" : "0");
                }
            } finally {
                logMutex.ReleaseMutex();
            }
            request.Response.SendStringResponse(res.ToString(), ".txt");
        }

        /// <summary>
        /// Expects the shape produced by HandleGetLoggerSettings: a first line of 0 or 1, then one
        /// sinkId|flag line per sink. Any flag other than 1 disables the sink, and fields after the
        /// second are ignored.
        /// </summary>
        public void HandleSetLoggerSettings(IHttpRequest request)
        {
            string inp = request.GetPostVar("newSettings");
            string[] lines = inp.Split('\n');
            string master = lines[0];
            // The master switch is applied before the sink lines are read, so a bad sink line
            // still leaves the new master value and any earlier lines in effect.
            if(master == "0")
                settings.LoggingEnabled = false;
            else if(master == "1")
                settings.LoggingEnabled = true;
            else {
                loader.Logger.Log(this, LogMessageType.Error, "SetLoggerSettings, invalid settings received.");
                throw new HttpRequestException("400");
            }
            for(int i = 1; i < lines.Length; i++) {
                // A line without a pipe throws IndexOutOfRangeException, and an unknown sink id
                // throws InvalidOperationException from GetSinkById; both become a 400.
                string[] parts = lines[i].Split('|');
                try {
                    bool enabled = parts[1] == "1";
                    SetSinkEnabled(parts[0], enabled);
                } catch(Exception e) {
                    loader.Logger.Log(this, LogMessageType.Error, "SetLoggerSettings, error while applying backend enabled setting: {0}", e.Message);
                    throw new HttpRequestException("400");
                }
            }
            request.Response.SendStringResponse("Settings applyied successfully", ".txt");
        }

        /// <summary>
        /// Missing or non-numeric lines values fail int.Parse and become a 400. A rev value of 1
        /// returns the newest message first, and every message, including the last, is followed by
        /// a newline.
        /// </summary>
        public void HandleGetLatestMessages(IHttpRequest request)
        {
            string linesStr = request.Query["lines"];
            string revStr = request.Query["rev"];
            int lines;
            try {
                lines = int.Parse(linesStr);
            } catch {
                loader.Logger.Log(this, LogMessageType.Error, "Received invalid request. 'lines' parameter invalid");
                throw new HttpRequestException("400");
            }
            bool revB = revStr == "1";
            string[] msgs = GetLatestLogMessages(lines, revB);
            StringBuilder b = new StringBuilder();
            foreach(string msg in msgs) {
                b.Append(msg);
                b.Append("\n");
            }
            request.Response.SendStringResponse(b.ToString(), ".txt");
        }

        /// <summary>
        /// Looks the sink up among both running and stopped sinks. The response has one line per
        /// running component that is a log source sending at least one type, in the form
        /// Id|Name|Type:flag|..., followed by a blank line and then the sink's own advanced
        /// properties.
        /// </summary>
        private void HandleGetBackendSettings(IHttpRequest request)
        {
            string beId = request.Query["beId"];
            ILogSink sink = null;
            try {
                sink = GetSinkById(beId);
            } catch {
                loader.Logger.Log(this, LogMessageType.Error, "Received invalid request. Requested backend not running {0}", beId);
                throw new HttpRequestException("400");
            }
            StringBuilder b = new StringBuilder();
            string[] msgTypesNames = Tools.GetEnumNames(typeof(LogMessageType));
            LogMessageType[] msgTypes = new LogMessageType[msgTypesNames.Length];
            for(int i = 0; i < msgTypesNames.Length; i++) {
                // Converts the names back to values; aliases parse to the same value, and these
                // duplicates are filtered out below.
                msgTypes[i] = (LogMessageType) Enum.Parse(typeof(LogMessageType), msgTypesNames[i]);
            }
            IComponent[] comps = loader.GetRunningComponents();
            bool first = true;
            foreach(IComponent element in comps) {
                var e = element as ILogSource;
                if(e == null)
                    continue;
                LogMessageType t = e.SendsLogMessageTypes;
                if(t == LogMessageType.None)
                    continue;
                if(first) {
                    first = false;
                } else {
                    b.Append("\n");
                }
                b.Append(e.Id);
                b.Append("|");
                b.Append(e.Name);
                var sendTypeList = new List<LogMessageType>();
                foreach(LogMessageType tt in msgTypes) {
                    // A type is listed when all its bits fall within what the source sends. None
                    // always passes this test and is skipped further down.
                    if((t & tt) == tt && !sendTypeList.Contains(tt)) { // aliases share a value
                        sendTypeList.Add(tt);
                    }
                }
                LogMessageType enabled = settings.GetEnabledMessageTypes(sink, e);
                foreach(LogMessageType sendType in sendTypeList) {
                    // All is shown only for a source that declares All itself, not for one that
                    // merely sends a subset of types.
                    if(t != LogMessageType.All && sendType == LogMessageType.All)
                        continue;
                    if(sendType == LogMessageType.None)
                        continue;
                    b.Append("|");
                    b.Append(sendType);
                    b.Append(":");
                    // The flag is 1 when every bit of the type is enabled for this sink and
                    // source, or when everything is enabled.
                    if((sendType & enabled) == sendType || enabled == LogMessageType.All) {
                        b.Append("1");
                    } else {
                        b.Append("0");
                    }
                }
            }
            b.Append("\n\n");
            sink.AppendAdvancedConfigProperties(b);
            request.Response.SendStringResponse(b.ToString(), ".txt");
        }

        /// <summary>
        /// Input holds sourceId|Type:flag|... lines up to the first empty line, then key|value
        /// lines that are passed to the sink as properties.
        /// </summary>
        private void HandleSetBackendSettings(IHttpRequest request)
        {
            ILogSink sink = null;
            string beId = request.Query["beId"];
            try {
                sink = GetSinkById(beId);
            } catch {
                loader.Logger.Log(this, LogMessageType.Error, "HandleSetBackendSettings, couldn't find sink '{0}'", beId);
                throw new HttpRequestException("400");
            }
            string input = request.GetPostVar("newSettings");
            string[] lines = input.Split('\n');
            int i;
            try {
                for(i = 0; i < lines.Length && lines[i] != ""; i++) {
                    string[] vals = lines[i].Split('|');
                    string sourceId = vals[0];
                    ILogSource source = GetSourceById(sourceId);
                    // Starts from None, so each line replaces the source's previous selection:
                    // types that are omitted, or not flagged 1, end up disabled.
                    LogMessageType enTypes = LogMessageType.None;
                    for(int j = 1; j < vals.Length; j++) {
                        string inp = vals[j];
                        int dpPos = inp.IndexOf(':');
                        // Type names are matched case-insensitively. An entry without a colon
                        // makes IndexOf return -1, so Substring throws and the request becomes a
                        // 400.
                        LogMessageType tpe = (LogMessageType) Enum.Parse(typeof(LogMessageType), inp.Substring(0, dpPos), true);
                        if(inp[inp.Length-1] == '1') {
                            enTypes |= tpe;
                        }
                    }
                    // Applied line by line, so a failure on a later line leaves the sources on
                    // earlier lines already changed.
                    settings.SetEnabledLogMessageTypes(sink, source, enTypes);
                }
            } catch(Exception e) {
                loader.Logger.Log(this, LogMessageType.Error, "SetBackendSettings, error while applying enabled message types settings: {0}", e.Message);
                throw new HttpRequestException("400");
            }
            // Skips the empty separator line. If there was no empty line, i now exceeds the line
            // count and no properties are read.
            i++;
            System.Collections.Specialized.NameValueCollection c = new System.Collections.Specialized.NameValueCollection();
            try {
                for(; i < lines.Length; i++) {
                    string[] vals = lines[i].Split('|');
                    // Only the first two fields are used, and a line without a pipe turns into a
                    // 400.
                    c.Add(vals[0], vals[1]);
                }
            } catch(Exception e) {
                loader.Logger.Log(this, LogMessageType.Error, "SetBackendSettings, error while applying enabled message types settings: {0}", e.Message);
                throw new HttpRequestException("400");
            }
            string res = sink.SetProperties(c);
            // A null result from the sink is reported as success; any other string is sent back to
            // the client unchanged.
            if(res == null) {
                res = "Settings applyied successfully";
            }
            request.Response.SendStringResponse(res, ".txt");
        }

        /// <summary>
        /// Finds the sink among running or stopped sinks and leaves the whole response to it.
        /// </summary>
        private void HandleGetLink(IHttpRequest request) {
            ILogSink sink;
            string beId = request.Query["beId"];
            try {
                sink = GetSinkById(beId);
            } catch {
                loader.Logger.Log(this, LogMessageType.Error, "HandleSetBackendSettings, couldn't find sink '{0}'", beId);
                throw new HttpRequestException("400");
            }
            sink.HandleGetLink(request);
        }

        #endregion

        /// <summary>
        /// Publishes a single settings-page extension backed by this instance; it is called only at
        /// the end of DoStart.
        /// </summary>
        private void InitConfigExtensions() 
        {
            settingsPageExts = new WebConfigExtension[] {
                new WebConfigExtension(ID, "Logging", 3, this, true)
            };
        }

        public Logger() : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        {}

        /// <summary>
        /// Reports the stored setting, not whether the sink is currently running. An unknown id
        /// throws InvalidOperationException.
        /// </summary>
        public bool IsSinkEnabled(string sinkId)
        {
            return settings.IsSinkEnabled(GetSinkById(sinkId));
        }

        /// <summary>
        /// Only updates the stored setting; starting or stopping follows from
        /// SinkSettingsChangedHandler if the settings object raises SinkSettingsChanged.
        /// </summary>
        public void SetSinkEnabled(string sinkId, bool enabled)
        {
            settings.SetSinkEnabled(GetSinkById(sinkId), enabled);
        }

        public void SetEnabledLogMessageTypes(String sinkId, String sourceId, LogMessageType msgTypes)
        {
            ILogSink sink = GetSinkById(sinkId);
            ILogSource source = GetSourceById(sourceId);
            settings.SetEnabledLogMessageTypes(sink, source, msgTypes);
        }

        /// <summary>
        /// Both lookups throw InvalidOperationException for an unknown id before the settings
        /// object is consulted.
        /// </summary>
        public LogMessageType GetEnabledLogMessageTypes(String sinkId, String sourceId, LogMessageType msgTypes)
        {
            ILogSink sink = GetSinkById(sinkId);
            ILogSource source = GetSourceById(sourceId);
            return settings.GetEnabledMessageTypes(sink, source);
        }

        /// <summary>
        /// Searches running sinks first, then stopped sinks. The exception is thrown only after the
        /// finally block has released the mutex.
        /// </summary>
        private ILogSink GetSinkById(string id) {
            logMutex.WaitOne();
            try {
                foreach(ILogSink sink in runningSinks) {
                    if(sink.Id == id)
                        return sink;
                }
                foreach(ILogSink sink in stoppedSinks) {
                    if(sink.Id == id)
                        return sink;
                }
            } finally {
                logMutex.ReleaseMutex();
            }
            throw new InvalidOperationException("No log sink with id '" + id + " 'found.");
        }

        private ILogSource GetSourceById(string id) {
            // The loader itself is checked first when it is a log source. After that, only running
            // components are searched, so a stopped component's id is not found.
            if(loader is ILogSource && id == loader.Id)
                return (ILogSource) loader;
            IComponent[] comps = loader.GetRunningComponents();
            foreach(IComponent comp in comps) {
                if(comp is ILogSource && comp.Id == id)
                    return (ILogSource) comp;
            }
            throw new InvalidOperationException("No log source with id '" + id + " 'found.");
        }

        /* 
         * compose log message to write in the log files
         * uses objs with fmtMsg like string.Format(fmtMsg, objs);
         */
        private String BuildLogMessage(ILogSource src, LogMessageType type, String fmtMsg, Object[] objs)
        {
            DateTime time = DateTime.Now;
            Thread thread = Thread.CurrentThread;
            // Unnamed threads are identified by their managed thread id.
            String threadName = thread.Name ?? thread.ManagedThreadId.ToString();
            if(threadName.Length>THREAD_NAME_LENGTH)
                threadName = threadName.Substring(0, THREAD_NAME_LENGTH);
            string logMsgTypeName;
            // Values missing from the map, such as combined flags, fall back to the enum's own
            // string form.
            if(!logMsgTypeNames.TryGetValue(type, out logMsgTypeName))
                logMsgTypeName = type.ToString();
            // Cut to five characters to match the {3,-5} column, so Warning becomes Warni. Source
            // names are padded to three characters but never cut.
            if(logMsgTypeName.Length > 5)
                logMsgTypeName = logMsgTypeName.Substring(0, 5);
            // Separators are quoted literals, so the output does not vary with the current
            // culture. The ffff specifier gives four fractional digits of a second.
            String timeString = time.ToString("yyyy'/'MM'/'dd'-'HH':'mm':'ss'.'ffff");
            String logMsg = String.Format("{0} {1," + THREAD_NAME_LENGTH + "}/{2,3}/{3,-5}> ", timeString, threadName, src.ShortLogName, logMsgTypeName);
            // fmtMsg always passes through String.Format, so literal braces must be doubled; a
            // malformed format throws FormatException out of Log to its caller.
            return logMsg + String.Format(fmtMsg, objs);
        }

        /*
         * Loads sinks as plugins
         */
        private void LoadBackends() {
            Log(this, LogMessageType.Entry, "LoadBackends (ILogSinks)");
            // This local shadows the loader field, which is why the field is reached through
            // this.loader here.
            PlugInLoader loader = new PlugInLoader(this.loader, this);
            List<ILogSink> sinks = loader.FindAndInstantiate<ILogSink>();
            foreach(ILogSink sink in sinks) {
                // Enabled sinks are started, and all others go straight to the stopped list
                // without being started.
                if(settings.IsSinkEnabled(sink)) {
                    StartSink(sink);
                } else {
                    stoppedSinks.Add(sink);
                }
            }
        }

        /*
         * Adds the sink to the running sinks list 
         * starts it (calls Start())
         */
        private void StartSink(ILogSink sink) {
            string Id = sink.Id;
            Log(this, LogMessageType.Entry, "StartSink ({0})", Id);
            logMutex.WaitOne();
            try {
                if(stoppedSinks.Contains(sink)) {
                    stoppedSinks.Remove(sink);
                }
                try {
                    sink.Start(settings, this, loader);
                    runningSinks.Add(sink);
                    // Logged after the sink is added, so the sink itself receives this message if
                    // it accepts Debug.
                    Log(this, LogMessageType.Debug, "Sink '{0}' started sucessfully", sink.DisplayName);
                } catch(Exception e) {
                    Log(this, LogMessageType.Error, "Can't start log sink {0} Error: {1}", Id, e.Message);
                    stoppedSinks.Add(sink);
                    // If this raises SinkSettingsChanged, the handler finds the sink stopped and
                    // disabled and does nothing.
                    settings.SetSinkEnabled(sink, false);
                }
            } finally {
                logMutex.ReleaseMutex();
            }
        }

        /*
         * Removes the sink from the running sinks list
         * Adds it to the stopped sink list
         * Stops it (calls Stop())
         */ 
        private void StopSink(ILogSink sink) {
            string Id = sink.Id;
            Log(this, LogMessageType.Entry, "StopSink ({0})", Id);
            logMutex.WaitOne();
            try {
                if(runningSinks.Contains(sink)) {
                    runningSinks.Remove(sink);
                }
                try {
                    sink.Stop();
                    Log(this, LogMessageType.Debug, "Sink '{0}' stopped sucessfully", sink.DisplayName);
                } catch(Exception e) {
                    Log(this, LogMessageType.Error, "Can't stop log sink {0} Error: {1}", Id, e.Message);
                }
                stoppedSinks.Add(sink);
                settings.SetSinkEnabled(sink, false);
            } finally {
                logMutex.ReleaseMutex();
            }
        }

        /* 
         * Handle newly started components 
         * Gives components who implement IConfiguration a possibility to 
         * apply configuration changes. Stop and Start Sinks.
         */ 
        private void ComponentStartedHandler(ILoader ldr, IComponent comp)
        {
            if(!(comp is IConfiguration))
                return;
            IConfiguration conf = (IConfiguration) comp;
            Log(this, LogMessageType.Debug, "Applying settings to logger");
            if(!settings.ApplyConfiguration(conf))
                return;

            // Snapshots are taken because StopSink and StartSink modify these lists during the
            // loops.
            ILogSink[] sinks = runningSinks.ToArray();
            foreach(ILogSink sink in sinks) {
                if(!settings.IsSinkEnabled(sink)) {
                    StopSink(sink);
                } else {
                    settings.FireSinkSettingsChanged(sink);
                }
            }
            // Sinks stopped in the first pass are disabled, so they are not restarted by this
            // second pass.
            sinks = stoppedSinks.ToArray();
            foreach(ILogSink sink in sinks) {
                if(settings.IsSinkEnabled(sink)) {
                    StartSink(sink);
                }
            }
        }

        /// <summary>
        /// Acts only when the stored setting and the actual state disagree, so repeated events for
        /// a sink already in the right state do nothing.
        /// </summary>
        public void SinkSettingsChangedHandler(ILogSink sink)
        {
            if(settings.IsSinkEnabled(sink) && stoppedSinks.Contains(sink)) {
                StartSink(sink);
            } else if(!settings.IsSinkEnabled(sink) && runningSinks.Contains(sink)) {
                StopSink(sink);
            }
        }
    }
}
