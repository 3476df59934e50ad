/*
 * Sends each log message as one UDP datagram to a host and port that are read from the logger
 * settings on every send. Start stores the settings, logger and loader, fills the default
 * host/port table and creates the client. ProcessMessage and Stop share the client under one lock,
 * so a message that arrives after Stop is dropped and not sent on a closed socket. SetProperties
 * checks new host and port values from a web form before it writes them to the settings, and
 * AppendAdvancedConfigProperties renders the current values as text.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Specialized;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.Core.Logger
{
	/// <summary>
	/// Implementation of a logging component.<br>
	/// Any incoming messages are send to a UDP port.
	/// </summary>
	public class UdpSink : ILogSink
	{
        // logging parameters
        private const int DEFAULT_LOG_PORT = 6008;
        private const string DEFAULT_LOG_HOST = "127.0.0.1";

        /// <summary>
        /// Guards udpClient so that ProcessMessage never uses a client that Stop is closing at the
        /// same moment.
        /// </summary>
        private readonly object syncRoot = new object();
        private ILogger logger;
        private ILoader loader;
		private LoggerMemento settings;
		private UdpClient udpClient;
        /// <summary>
        /// Built in Start and set to null in Stop, so DefaultProperties returns null outside that
        /// window.
        /// </summary>
        private Hashtable defaultProperties;

        #region ILogSink Members

        /// <summary>
        /// See <see cref="ILogSink.DisplayName"/>.
        /// </summary>
        public string DisplayName
        {
            get { return "UDP Trace"; }
        }

        /// <summary>
        /// See <see cref="ILogSink.Id"/>. Returns the full name of the type.
        /// </summary>
        public string Id
        {
            get { return this.GetType().FullName; }
        }

        /// <summary>
        /// See <see cref="ILogSink.DefaultEnabled"/>. Returns <i>true</i>.
        /// </summary>
        public bool DefaultEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// See <see cref="ILogSink.DefaultProperties"/>.
        /// </summary>
        public Hashtable DefaultProperties
        {
            get
            {
                return this.defaultProperties;
            }
        }

        /// <summary>
        /// Sends the given message to the logging port via UDP.
        /// </summary>
        /// <param name="msg">The message to process (i.e. log).</param>
        public void ProcessMessage( String msg )
        {
            // Encoded outside the lock. ASCII encoding turns every non-ASCII character into '?',
            // so a message with 'é' is sent with '?' in its place.
            byte[] buf = ASCIIEncoding.ASCII.GetBytes(msg);
            lock (this.syncRoot)
            {
                // Null before Start and after Stop, so the message is dropped without error.
                if (this.udpClient == null) return;
                try
                {
                    // Host and port are read again for every message, so a change made through
                    // SetProperties takes effect on the next send. A value of the wrong type fails
                    // the cast and ends up in the SinkProcessingException below.
                    string ch = (string) this.settings.GetProperty(this, "Destination Host");
                    int cp = (int) this.settings.GetProperty(this, "Destination Port");

                    IPEndPoint ep = null;
                    try
                    {
                        ep = new IPEndPoint(IPAddress.Parse(ch), cp);
                    }
                    catch{}

                    // Without a parsed endpoint the host/port overload is used, which resolves the
                    // name through DNS.
                    if (ep != null)
                        this.udpClient.Send(buf, buf.Length, ep);
                    else
                        this.udpClient.Send(buf, buf.Length, ch, cp);
                }
                catch (Exception ex)
                {
                    // Only the inner message is kept, and every send, lookup or cast failure
                    // leaves as this exception type.
                    throw new SinkProcessingException("UdpSink, Error while sending log message: " + ex.Message);
                }
            }
        }

		/// <summary>
		/// <c>Start</c> opens up the UDP port for outputting logging to.
		/// </summary>
		/// <see cref="ILogSink.Start"/>
        public void Start(LoggerMemento settings, ILogger logger, ILoader loader)
		{
			this.settings = settings;
            this.loader = loader;
            this.logger = logger;

			// initialize default properties
			this.defaultProperties = new Hashtable();
            this.defaultProperties.Add("Destination Host", DEFAULT_LOG_HOST);
            this.defaultProperties.Add("Destination Port", DEFAULT_LOG_PORT);

            // Created without a local binding, so the OS picks a local port on the first send.
            this.udpClient = new UdpClient();
		}

		/// <summary>
		/// <c>Stop</c> closes the UDP port acting as the logging output.
		/// <see cref="ILogSink.Stop"/>
		/// </summary>
        public void Stop()
		{
            lock (this.syncRoot)
            {
                this.defaultProperties = null;

                if (this.udpClient != null)
                    this.udpClient.Close();
                this.udpClient = null;
            }
        }


        #endregion

        #region IConfigurable Members

        /// <summary>
        /// Retruns all advanced configuration properties. See: <see cref="ZALRIVO.CS.Core.Interfaces.IConfigurable"/>.
        /// </summary>
        /// <param name="sb"></param>
        public void AppendAdvancedConfigProperties(StringBuilder sb)
        {
            // Produces name|type|value lines joined by '\n', e.g. 'Destination Port|int|6008' for
            // the default port.
            sb.Append("Destination Host|string|");
            sb.Append(this.settings.GetProperty(this, "Destination Host"));
            
            sb.Append("\nDestination Port|int|");
            sb.Append(this.settings.GetProperty(this, "Destination Port"));
        }

        #endregion

        #region IWebContentInterface
        public void HandleGetLink(IHttpRequest request)
        {
            throw new HttpRequestException("404");
        }

        /// <summary>
        /// Returns null on success or the error text. On any error nothing is stored: port 70000
        /// and a non-number such as 'abc' both give the port error.
        /// </summary>
        public string SetProperties(NameValueCollection nvc)
        {
            string error = null;
            string ch = nvc["Destination Host"];
            if(ch == null || ch.Trim().Length == 0)
            {
                error = "Invalid destination host value.";
            }

            int cp = 0;
            if(error == null)
            {
                try
                {
                    string scp = nvc["Destination Port"];
                    cp = Int32.Parse(scp);

                    if(cp > 65535 || cp < 0)
                    {
                        error = "Invalid destination port value.";
                    }
                }
                catch
                {
                    error = "Invalid destination port value.";
                }
            }

            if(error == null)
            {
                this.settings.SetProperty(this, "Destination Host", ch);
                this.settings.SetProperty(this, "Destination Port", cp);
            }
            else
            {
                this.logger.Log((ILogSource)logger, LogMessageType.Error, "UdpSink, SetProperties: Could not change porperties: " + error);
            }

            return error;
        }

        #endregion
    }
}
