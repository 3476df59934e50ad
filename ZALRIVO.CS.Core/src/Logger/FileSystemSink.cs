/*
 * Writes log text to a numbered, per-day text file and starts a new file when the characters
 * written reach a limit or the directory setting changes. Start resolves the directory from the
 * settings memento and opens the first file, and only then subscribes to settings changes; Stop
 * unsubscribes and closes the writer. ProcessMessage, the settings handler and rollover all
 * replace logFileWriter, logFile and logFileCharCount together under writerLock. SetProperties
 * does not reopen anything itself: it stores the new directory and inflates the character count,
 * so the next ProcessMessage rolls over into that directory.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;



namespace ZALRIVO.CS.Core.Logger
{
    public class FileSystemSink : ILogSink
    {
        /// <summary>
        /// Guards the writer, the current file name and both counters, which rollover replaces
        /// together.
        /// </summary>
        private object          writerLock = new object();
        /// <summary>
        /// Compared with a count of characters, not bytes, so the size on disk can differ when
        /// characters encode to more than one byte.
        /// </summary>
        private const  long     MAX_LOG_FILE_SIZE = 2000000;
        private const  string   LOG_FILE_PREFIX = "SCS_Log_";
        private const  string   LOG_FILE_POSTFIX = ".txt";
        private const  int      FLUSH_INTERVAL = 50;

        private TextWriter              logFileWriter = null;
        private string                  logFile = null;
        /// <summary>
        /// Set as a side effect of GetLogFileName and always ending in a separator; the settings
        /// handler compares it with the stored path to detect a change.
        /// </summary>
        private string                  logDirectory = null;

        private ILogger                 logger = null;
        private ILoader                 loader = null;
        private LoggerMemento           settings = null;
        private long                    logFileCharCount = 0;
        private int                     flushCount = 0;
        private Hashtable               defaultProperties = null;

        #region ILogSink Members

        public string DisplayName
        {
            get { return "File System"; }
        }

        public string Id
        {
            get { return GetType().FullName; }
        }

        public bool DefaultEnabled
        {
            get { return true; }
        }

        public Hashtable DefaultProperties
        {
            get { return defaultProperties; }
        }

        public void SinkSettingsChangedHandler(ILogSink sink)
        {
            // The memento raises one event for all sinks, so notices about other sinks are
            // ignored; the object casts force a reference comparison.
            if ((object)sink != (object)this)
            {
                return;
            }

            lock(writerLock)
            {
                // only act if the log file path has changed
                if (logDirectory != (string)settings.GetProperty(this, "Log File Path"))
                {
                    try
                    {
                        // reopen file stream and create a new writer
                        string newLogFile = GetLogFileName();
                        // The new stream is opened before the old writer is closed, so if opening
                        // fails the catch only logs and the sink keeps writing to the previous
                        // file.
                        FileStream fs = new FileStream(newLogFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                        logFileWriter.Close();
                        logFileCharCount = 0;
                        logFileWriter = new StreamWriter(fs);
                        logFile = newLogFile;
                    }
                    catch(Exception ex)
                    {
                        logger.Log((ILogSource)logger, LogMessageType.Error,
                            "Error while applying settings for FileSystemSink. Error: " + ex.Message);
                    }
                }
            }
        }

        public void ProcessMessage(string msg)
        {
            lock (writerLock)
            {
                try
                {
                    logFileWriter.Write(msg);

                    // With FLUSH_INTERVAL 50, the 50th, 100th and 150th calls flush and reset the
                    // counter; messages in between stay buffered until then or until the writer is
                    // closed.
                    if (++flushCount == FLUSH_INTERVAL)
                    {
                        logFileWriter.Flush();
                        flushCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new SinkProcessingException("Error while writing to log file: " + ex.Message);
                }

                // count chars written
                logFileCharCount += msg.Length;

                // create a new log file if max file limit has been reached
                if(logFileCharCount >= MAX_LOG_FILE_SIZE)
                {
                    // process in a lock which stops the writing process until the new log file has been created
                    try
                    {
                        // The old writer is kept until the replacement exists; if GetLogFileName
                        // or the FileStream throws, logFileWriter still points at the old file and
                        // the count stays over the limit, so the next message tries the rollover
                        // again.
                        TextWriter oldWriter = logFileWriter;

                        string newLogFile = GetLogFileName();
                        FileStream fs = new FileStream(newLogFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                        logFileWriter = new StreamWriter(fs);
                        logFile = newLogFile;
                        oldWriter.Close();
                        logFileCharCount = 0;
                        logger.Log((ILogSource)logger, LogMessageType.Information,
                            "Created new log file {0}", logFile);
                    }
                    catch (Exception ex)
                    {
                        throw new SinkProcessingException("Error while starting a new log file: " + ex.Message);
                    }
                }
            }
        }

        public void Start(LoggerMemento settings, ILogger logger, ILoader loader)
        {
            this.settings = settings;
            this.loader = loader;
            this.logger = logger;

            defaultProperties = new Hashtable();
            // The default directory lies under the user's local application data folder and ends
            // in a separator.
            defaultProperties.Add("Log File Path", Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALRIVO", "ZALRIVO.Net", "log") + Path.DirectorySeparatorChar);

            try
            {
                logFile = GetLogFileName();
                FileStream fs = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                logFileWriter = new StreamWriter(fs);

                logger.Log((ILogSource)logger, LogMessageType.Information, "Created new log file {0}", logFile);
            }
            catch (Exception ex)
            {
                throw new ComponentStateChangeException("Error while opening log file. Error: " + ex.Message);
            }

            // Subscribing last means the handler can only run once logFileWriter exists, which its
            // Close call needs.
            settings.SinkSettingsChanged += new SinkSettingsChangedHandler(this.SinkSettingsChangedHandler);
        }

        public void Stop()
        {
            try
            {
                // A new delegate built from the same target and method compares equal to the one
                // added in Start, so this removes that subscription.
                settings.SinkSettingsChanged -= new SinkSettingsChangedHandler(this.SinkSettingsChangedHandler);
                
                defaultProperties = null;

                if (logFileWriter != null)
                {
                    logFileWriter.Close();
                    logFileWriter = null;
                }
            }
            catch (Exception ex)
            {
                throw new ComponentStateChangeException("Error while closing log file. Error: " + ex.Message);
            }
        }

        public void AppendAdvancedConfigProperties(StringBuilder sb)
        {
            // Emits a "name|type|value" entry; the name is the key SetProperties later reads from
            // the submitted values.
            sb.Append("Log File Directory|string|");
            sb.Append(settings.GetProperty(this, "Log File Path"));
        }

        public void HandleGetLink(IHttpRequest request)
        {
            string lnk = request.Query["link"];
            // Only the GetLogFile link is served; any other value, including a missing one, is
            // logged and answered with a 400 error.
            if (lnk != "GetLogFile")
            {
                logger.Log((ILogSource)logger, LogMessageType.Error,
                    "Got unhandleable link request: " + lnk);

                throw new HttpRequestException("400");
            }

            try
            {
                // FileShare.ReadWrite lets the file be read while this sink's writer still holds
                // it open; if opening fails, the exception text is sent as the response instead.
                FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                request.Response.SendStreamResponse(fs, LOG_FILE_POSTFIX);
            }
            catch (Exception ex)
            {
                request.Response.SendStringResponse(ex.Message, LOG_FILE_POSTFIX);
            }
        }

        public string SetProperties(NameValueCollection nvc)
        {
            try
            {
                // A missing entry gives null, and the EndsWith call then throws into the catch,
                // which returns the failure as text.
                string newDir = nvc["Log File Directory"];
                if (!newDir.EndsWith("" + Path.DirectorySeparatorChar))
                {
                    newDir += Path.DirectorySeparatorChar;
                }

                if (!Directory.Exists(newDir))
                {
                    // Creating the directory here makes an unusable path fail now, where the error
                    // can be returned, rather than on a later write.
                    Directory.CreateDirectory(newDir);
                }

                settings.SetProperty(this, "Log File Path", newDir);

                // make sure new log file is created
                logFileCharCount += MAX_LOG_FILE_SIZE;
            }
            catch(Exception ex)
            {
                logger.Log((ILogSource)logger, LogMessageType.Error,
                    "FileSystemSink, SetProperties: Could not change Logfile path: " + ex.Message);
                
                return "Could not change log directory (" + ex.Message + ")";
            }

            // Null signals success; any other return value is an error text for the caller.
            return null;
        }

        #endregion

        /// <summary>
        /// Reads the directory from the settings on every call, so each new file follows the
        /// current setting, and updates logDirectory as it goes.
        /// </summary>
        private string GetLogFileName()
        {
            logDirectory = (string)settings.GetProperty(this, "Log File Path");

            if (logDirectory.LastIndexOf(Path.DirectorySeparatorChar) != (logDirectory.Length - 1))
            {
                logDirectory += Path.DirectorySeparatorChar;
            }

            // be sure directory exists
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            // walk through possible log file names, get first non existant file number
            int logFileNumber = 0;
            string logFileName;
            // Tries numbers from 0 upward and stops at the first name not on disk: if
            // SCS_Log_<yyyyMMdd>_0.txt and _1.txt exist, _2.txt is returned. The date comes from
            // DateTime.Now on each pass.
            do
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(logDirectory);
                sb.Append(Path.DirectorySeparatorChar);
                sb.Append(LOG_FILE_PREFIX);
                sb.Append(DateTime.Now.ToString("yyyyMMdd"));
                sb.Append("_");
                sb.Append(logFileNumber++);
                sb.Append(LOG_FILE_POSTFIX);

                logFileName = sb.ToString();
            }
            while (File.Exists(logFileName));

            return logFileName;
        }
    }
}
