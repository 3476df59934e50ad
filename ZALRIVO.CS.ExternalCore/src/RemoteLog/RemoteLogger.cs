/*
 * Sends log messages as UDP datagrams to a host and port kept in a RemoteLoggerMemento. DoStart
 * creates the settings and the UdpClient, DoStop closes and clears them, and Log takes the same
 * lock, so a message is never sent through a client that is being closed. Each message becomes one
 * ASCII datagram of the form "type|text". Formatting and sending errors are swallowed, so logging
 * never throws to the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

using ZALRIVO.CS.Core.Configuration;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;


namespace ZALRIVO.CS.ExternalCore.RemoteLog
{
    public class RemoteLogger : AComponent, ILogger, ILogSource
    {
        private const string ID = "ZALRIVO.CS.Logger.RemoteLog.RemoteLogger";
        private const string NAME = "Remote Logger";
        private const int PRIO = 0;
        private const bool START_BY_DEFAULT = true;
        private const bool DISABLABLE = false;


        private RemoteLoggerMemento settings;
        private UdpClient udpClient;

        /// <summary>
        /// Guards settings and udpClient, which DoStart and DoStop replace while other threads may
        /// be logging.
        /// </summary>
        private object loggerLock = new object();

        public RemoteLogger()
            : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        { }

        protected override void DoStart(ILoader loader)
        {
            lock (loggerLock)
            {
                settings = new RemoteLoggerMemento(loader, this, this);
                udpClient = new UdpClient();
            }
        }

        protected override void DoStop()
        {
            lock (loggerLock)
            {
                this.settings = null;
                try
                {
                    udpClient.Close();
                }
                catch {}
                udpClient = null;
            }
        }

        public void Log(ILogSource src, LogMessageType type, string fmtMsg, params object[] objects)
        {

            if (!this.IsRunning)
            {
                // You can only send messages when the logger is up and running.
                // Any attempt to send messages after initialization or before
                // shutdown is ignored.
                return;
            }

            lock (loggerLock)
            {
                // Checked again inside the lock because DoStop can run between the IsRunning check
                // and taking the lock.
                if (udpClient == null)
                {
                    return;
                }

                string log;
                try
                {
                    // A format string whose placeholders do not match the arguments throws; the
                    // raw format text is then sent with a prefix.
                    log = String.Format(fmtMsg, objects);
                }
                catch
                {
                    log = "Illegal formated message: " + fmtMsg;
                }

                // Example: type Info and text "ready" give "Info|ready". Non-ASCII characters
                // become '?' under the ASCII encoding.
                log = type.ToString() + '|' + log;
                byte[] buf = Encoding.ASCII.GetBytes(log);

                IPEndPoint remote = null;
                // Host is parsed as an IP address first; a host name fails here and goes through
                // the Send overload that takes a host name.
                try
                {
                    remote = new IPEndPoint(IPAddress.Parse(Host), Port);
                }
                catch {}

                try
                {
                    if (remote != null)
                    {
                        udpClient.Send(buf, buf.Length, remote);
                    }
                    else
                    {
                        udpClient.Send(buf, buf.Length, Host, Port);
                    }
                }
                catch {}
            }
        }

        public string[] GetLatestLogMessages(int l, bool reverse)
        {
            throw new NotSupportedException("This the remote logger doesn't support this feature");
        }

        /// <summary>
        /// Read and written through settings, which exists only between DoStart and DoStop.
        /// </summary>
        public int Port
        {
            get { return settings.Port; }
            set { settings.Port = value; }
        }

        public string Host
        {
            get { return settings.Host; }
            set { settings.Host = value; }
        }

        public string ShortLogName { get { return "RLG"; } }
        public LogMessageType DefaultEnabledLogMessageTypes { get { return LogMessageType.Info; } }
        public LogMessageType SendsLogMessageTypes { get { return LogMessageType.Info; } }
    }
}
