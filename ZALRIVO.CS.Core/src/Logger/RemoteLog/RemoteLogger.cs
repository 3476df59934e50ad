using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.Core.Logger.RemoteLog
{
    /// <summary>
    /// This class logs all messages to listeners over udp.
    /// </summary>
    public class RemoteLogger : AComponent, ILogger
    {
        #region component data and constructor

        /// <summary>
        /// Component data
        /// </summary>
        private const string ID = "ZALRIVO.CS.Logger.RemoteLog.RemoteLogger";
        private const string NAME = "Remote Logger";
        private const int PRIO = 0;
        private const Boolean START_BY_DEFAULT = true;
        private const Boolean DISABLABLE = false;

        // defaults for sinksettings
        private const string DEFAULT_LOG_HOST = "localhost";
        private const int DEFAULT_LOG_PORT = 1749;

        /// <summary>
        /// init data.
        /// </summary>
        public RemoteLogger()
            : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        {
            this.Start(null);
        }
        #endregion

        /// <summary>
        /// The Udp socket used to send to listeners
        /// </summary>
        private UdpClient udpClient;

        private string host = DEFAULT_LOG_HOST;
        private Int32 port = DEFAULT_LOG_PORT;

        private Object loggerLock = new Object();

        /// <summary>
        /// Start the component. This creates the udp socket.
        /// </summary>
        /// <param name="loader"></param>
        protected override void DoStart(ILoader loader)
        {
            lock (this.loggerLock)
            {
                this.udpClient = new UdpClient();
            }
        }

        /// <summary>
        /// Stop the compoenent. Closes the udp socket.
        /// </summary>
        protected override void DoStop()
        {
            lock (loggerLock)
            {

                // close all open udp connections
                try
                {
                    this.udpClient.Close();
                }
                catch
                {
                }

                this.udpClient = null;
            }
        }

        /// <summary>
        /// Sends a message, prefixed with its messagetypes, to the remote listener.
        /// to get the message you provide as a formatted string, undo the formatting
        /// with the params in objects.
        /// </summary>
        /// <param name="src">the source that wants to log</param>
        /// <param name="type">messagetypes the message is marked with</param>
        /// <param name="fmtMsg">the formated message, only use curly brackets to format diffrent parts of the message</param>
        /// <param name="objects">to complete the message (all used params)</param>
        public void Log(ILogSource src, LogMessageType type, string fmtMsg, params object[] objects)
        {
            if (!this.IsRunning)
                return;

            lock (this.loggerLock)
            {
                // exit if logger is in stop state...
                if (this.udpClient == null)
                    return;

                // complete the format string
                String message;
                try
                {
                    message = String.Format(fmtMsg, objects);
                }
                catch
                {
                    message = "Illegal formated message: " + fmtMsg;
                }
                // add types (for parsing later)
                message = type.ToString() + "|" + message;

                Byte[] sendBytes = Encoding.ASCII.GetBytes(message);

                IPEndPoint endpoint = null;
                try
                {
                    // endpoint may fail to parse, send directly to hostname then
                    endpoint = new IPEndPoint(IPAddress.Parse(this.host), this.Port);
                }
                catch { }

                try
                {
                    if (endpoint != null)
                    {
                        this.udpClient.Send(sendBytes, sendBytes.Length, endpoint);
                    }
                    else
                    {
                        this.udpClient.Send(sendBytes, sendBytes.Length, this.host, this.Port);
                    }

                }
                catch
                {
                    // nothing can be done...
                }
            }
        }

        /// <summary>
        /// Not supported in remote logger.
        /// </summary>
        /// <param name="lines">the number of lines to return</param>
        /// <param name="reverse">the order</param>
        /// <returns>the lines in the choosen order</returns>
        public string[] GetLatestLogMessages(int lines, bool reverse)
        {
            throw new System.NotSupportedException("This the remote logger doesn't support this feature");
        }

        /// <summary>
        /// Getters/Setters
        /// </summary>
        public Int32 Port
        {
            get { return this.port; }
            set { this.port = value; }
        }
    }
}
