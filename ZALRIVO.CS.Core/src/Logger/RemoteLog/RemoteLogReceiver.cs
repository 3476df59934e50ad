/*
 * Receives log messages as UDP datagrams on a configured address and port and forwards each one to
 * the loader's logger under this component. DoStart builds a fresh memento, binds a UdpClient and
 * posts one asynchronous receive; OnReceive handles that datagram and then posts the next, so only
 * one receive is outstanding at a time. A Mutex taken by DoStart, DoStop and each callback
 * serialises these steps, and DoStop clears running and drops the mutex so that later callbacks
 * return without touching the closed socket. RemoteLogReceiverMemento holds the port and address,
 * loads them from the configuration when one exists and writes changes back.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.Core.Logger.RemoteLog
{
    /// <summary>
    /// The RemoteLogReceiver listens to the default remote logging port and if there is data is sent
    /// it's treated as log messages.
    /// 
    /// UDP protocol is used for transport to make it possible to fire and forget log messages.
    /// </summary>
    public class RemoteLogReceiver : AComponent, ILogSource, ILoadable
    {
        private const string ID = "ZALRIVO.CS.Logger.RemoteLog.Receiver";
        private const string NAME = "Remote Log Message Receiver";
        private const int PRIO = 50;
        private const bool START_BY_DEFAULT = true;
        private const bool DISABLABLE = true;

        private ILoader loader;
        private RemoteLogReceiverMemento settings;
        /// <summary>
        /// Held while the socket is created, torn down or used in a callback; it is null whenever
        /// the receiver is not running, which OnReceive takes as a signal to do nothing.
        /// </summary>
        private Mutex socketMutex = null;
        private UdpClient udpClient = null;
        private byte[] recvBuffer = null;
        private bool running = false;
        /// <summary>
        /// Keeps a port set through the Port property across the restart when there is no
        /// configuration to store it; with a configuration, the memento's setter has already saved
        /// the port and the new memento reloads it.
        /// </summary>
        private int? requestedPort = null;

        /// <summary>
        /// Standard constructor for IComponents.
        /// </summary>
        public RemoteLogReceiver() : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        { }

        /// <see cref="Core.Interfaces.Component.IComponent.DoStart(ILoader)"/>
        protected override void DoStart(ILoader loader)
        {
            this.loader = loader;
            
            socketMutex = new Mutex();
            socketMutex.WaitOne();

            // read configuration
            settings = new RemoteLogReceiverMemento(loader, this, this);
            if (loader.Configuration == null && requestedPort.HasValue)
            {
                settings.Port = requestedPort.Value;
            }
            
            // start listener
            EndPoint iep = new IPEndPoint(settings.ListenerIpAddress, settings.Port);

            try
            {
                udpClient = new UdpClient((IPEndPoint)iep);
            }
            catch (Exception ex)
            {
                loader.Logger.Log(this, LogMessageType.Error,
                    "Error opening UDP port {0} for remote log listener. Error: {1}", settings.Port, ex.Message);

                // After a failed bind, the client and settings are cleared and the mutex is
                // released and dropped before the exception is rethrown, so the component is left
                // as if never started.
                CleanUp();
                socketMutex.ReleaseMutex();
                socketMutex = null;
                throw ex;
            }

            running = true;

            // Each datagram is read into this one 2048-byte buffer; reusing it works because the
            // next receive is posted only after the current datagram has been decoded.
            recvBuffer = new byte[2048];
            try
            {
                udpClient.Client.BeginReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref iep, new AsyncCallback(OnReceive), null);
            }
            catch (Exception ex)
            {
                loader.Logger.Log(this, LogMessageType.Error,
                    "Error while calling BeginRecive in remote log receiver. Error: {1}", settings.Port, ex.Message);

                CleanUp();
                socketMutex.ReleaseMutex();
                socketMutex = null;
                throw ex;
            }

            socketMutex.ReleaseMutex();
        }

        /// <see cref="Core.Interfaces.Component.IComponent.DoStop()"/>
        protected override void DoStop()
        {
            socketMutex.WaitOne();
            running = false;
            
            CleanUp();

            socketMutex.ReleaseMutex();
            socketMutex = null;
        }

        private void CleanUp()
        {
            running = false;

            if (udpClient != null)
            {
                try
                {
                    udpClient.Close();
                }
                catch
                { }

                udpClient = null;
            }

            settings = null;
            recvBuffer = null;
        }

        #region receiving log messages

        /// <summary>
        /// Completion callback for BeginReceiveFrom, run on a thread-pool thread; it decodes one
        /// datagram, logs it and posts the next receive while holding the mutex.
        /// </summary>
        private void OnReceive(IAsyncResult ar)
        {
            // is socket lock enabled
            Mutex mutex = socketMutex;
            // The field is copied first because DoStop sets it to null; null means the receiver
            // has stopped and the socket is gone.
            if (mutex == null)
            {
                return;
            }

            // acquire socket lock
            mutex.WaitOne();

            // should we run
            if (!running)
            {
                // DoStop clears running while holding the mutex, so a callback that gets the mutex
                // afterwards releases it and ends without using the closed socket or posting
                // another receive.
                mutex.ReleaseMutex();
                return;
            }

            // Only a value of the right type for the ref parameter; EndReceiveFrom replaces it
            // with the sender's endpoint, which appears in brackets in each logged line.
            EndPoint iep = new IPEndPoint(settings.ListenerIpAddress, settings.Port);

            // decode received data
            try
            {
                int packetSize = udpClient.Client.EndReceiveFrom(ar, ref iep);

                // ASCII decoding turns any byte above 127 into a question mark.
                string recvMsg = Encoding.ASCII.GetString(recvBuffer, 0, packetSize);

                // Text before the first '|' selects the message type: "warning|disk full" is
                // parsed case-insensitively to Warning and logged as "[sender]: disk full".
                if (recvMsg.IndexOf('|') == -1)
                {
                    // no type/name defined lets call it debug with no logsource description
                    loader.Logger.Log(this, LogMessageType.Debug, "[{0}]: {1}", iep.ToString(), recvMsg);
                }
                else // ok, we have log message type and name defined
                {
                    string logMsgType = recvMsg.Substring(0, recvMsg.IndexOf('|'));
                    // Everything after the first '|' is the message, so any further '|' characters
                    // stay in the text.
                    string logMsg = recvMsg.Substring(logMsgType.Length + 1);
                    
                    // could the log message get parsed?
                    try
                    {
                        // get enum value
                        LogMessageType loggingMessageType = (LogMessageType)Enum.Parse((typeof(LogMessageType)), logMsgType, true);

                        // If the prefix is not a LogMessageType name, Enum.Parse throws before
                        // this call and the catch logs the line as Debug with the prefix kept, so
                        // "db|slow" becomes "[sender/db]: slow".
                        loader.Logger.Log(this, loggingMessageType, "[{0}]: {1}", iep.ToString(), logMsg);
                    }
                    catch
                    {
                        // could not get type, hence add name to brackets
                        loader.Logger.Log(this, LogMessageType.Debug, "[{0}/{1}]: {2}", iep.ToString(), logMsgType, logMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed EndReceiveFrom is only logged; the code below still posts a new
                // receive, so one bad datagram does not end listening.
                loader.Logger.Log(this, LogMessageType.Error, "EndReceiveFrom failed: " + ex.Message);
            }
            
            // restart receiving data
            iep = new IPEndPoint(settings.ListenerIpAddress, settings.Port);

            try
            {
                udpClient.Client.BeginReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref iep, new AsyncCallback(OnReceive), null);
            }
            catch (Exception ex)
            {
                loader.Logger.Log(this, LogMessageType.Error,
                    "BeginReceive failed: {0}. Stopping remote log receiver.", ex.Message);

                // The mutex is released before Stop is called, so this thread no longer holds it
                // when the component shuts down.
                mutex.ReleaseMutex();
                Stop();
                return;
            }

            mutex.ReleaseMutex();
        }

        #endregion

        #region members

        public string ShortLogName
        {
            get { return "RLR"; }
        }

        public LogMessageType DefaultEnabledLogMessageTypes
        {
            get { return LogMessageType.All; }
        }

        public LogMessageType SendsLogMessageTypes
        {
            get { return LogMessageType.All; }
        }

        /// <summary>
        /// Gets or sets the port used to listen for remote log messages.
        /// </summary>
        public int Port
        {
            // Reads the current memento, which exists only while the receiver is started.
            get { return settings.Port; }
            set 
            {
                // Assigning the current port does nothing; a different port is stored, persisted
                // by the memento when a configuration exists, and the receiver restarts to bind
                // it.
                if (settings.Port != value)
                {
                    settings.Port = value;
                    requestedPort = value;
                    Stop();
                    Start(loader);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Memento for the <see cref="RemoteLogReceiver"/>
    /// </summary>
    public class RemoteLogReceiverMemento : IMemento
    {
        /// <summary>
        /// Used when there is no configuration and when a stored port is missing, unparsable or out
        /// of range.
        /// </summary>
        private const int DEFAULT_LISTENER_PORT = 1749;
        /// <summary>
        /// A loopback default, so out of the box only senders on the same machine reach the
        /// listener.
        /// </summary>
        private const string DEFAULT_LISTENER_ADDRESS = "127.0.0.1";

        private ILoader loader;
        private ILogSource src;
        private IComponent comp;
        private int port = DEFAULT_LISTENER_PORT;
        private IPAddress listenerIpAddress = IPAddress.Parse(DEFAULT_LISTENER_ADDRESS);

        /// <summary>
        /// Constructor called from Loader via Reflection, to create memento on system startup.
        /// </summary>
        /// <param name="loader">Loader the remote log receiver belongs to.</param>
        /// <param name="src">Reference to remote log receiver creating the memento.</param>
        /// <param name="saveAs">Reference for the <see cref="IConfiguration"/> component to use
        /// for saving settings.</param>
        public RemoteLogReceiverMemento(ILoader loader, ILogSource src, IComponent saveAs)
        {
            this.loader = loader;
            this.src = src;
            comp = saveAs;

            // Without a configuration the defaults above stay in place, and later changes are kept
            // only in memory.
            if (loader.Configuration != null)
            {
                loader.Configuration.GetSettings(comp, this);
            }
        }

        /// <summary>
        /// Gets or sets the port on which the log receiver listens to remote messages.
        /// </summary>
        public int Port
        {
            get { return port; }
            set
            {
                if (value != port)
                {
                    port = value;
                    if (loader.Configuration != null)
                    {
                        loader.Configuration.SetSettings(comp, this);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="IPAddress"/> the listener listens on.
        /// </summary>
        public IPAddress ListenerIpAddress
        {
            get { return listenerIpAddress; }
            set
            {
                if (!value.Equals(listenerIpAddress))
                {
                    listenerIpAddress = value;

                    if (loader.Configuration != null)
                    {
                        loader.Configuration.SetSettings(comp, this);
                    }
                }
            }
        }

        /// <see cref="Core.Interfaces.Configuration.IMemento.WriteToXmlDoc(XmlDocument)"/>
        public void WriteToXmlDoc(XmlDocument doc)
        {
            // Appended as the document element, so the document passed in must not already have
            // one.
            XmlElement e = doc.CreateElement("remote_log_receiver_settings");
            doc.AppendChild(e);

            XmlAttribute att = doc.CreateAttribute("port");
            att.Value = port.ToString();
            e.Attributes.Append(att);

            att = doc.CreateAttribute("listenerIpAddress");
            att.Value = listenerIpAddress.ToString();
            e.Attributes.Append(att);
        }

        /// <see cref="Core.Interfaces.Configuration.IMemento.RestoreFormXmlDoc(XmlDocument)"/>
        public void RestoreFormXmlDoc(XmlDocument doc)
        {
            XmlElement e = doc.DocumentElement as XmlElement;
            // A document with any other root element leaves every field unchanged.
            if (e == null || e.Name != "remote_log_receiver_settings")
            {
                return;
            }

            // try to load port
            try
            {
                // A missing attribute makes the indexer return null and the Value access throw,
                // which lands in the catch and falls back to the default.
                int val = int.Parse(e.Attributes["port"].Value);

                // check valid value
                if (val < 1024 || val > 65535)
                {
                    val = DEFAULT_LISTENER_PORT;
                    loader.Logger.Log(src, LogMessageType.Warning,
                        "Error in configuration of remote log receiver. 'port' must be between 1024 and 65535. Using default {0}.", val);
                }

                port = val;
            }
            catch
            {
                port = DEFAULT_LISTENER_PORT;
                loader.Logger.Log(src, LogMessageType.Warning,
                    "Error in configuration of remote log receiver. 'port' must be between 1024 and 65535. Using default {0}.", port);
            }


            // read listener IP Address
            try
            {
                string ip = e.Attributes["listenerIpAddress"].Value;
                // Assigned through the property, so an address different from the current one is
                // also written back through the configuration.
                ListenerIpAddress = IPAddress.Parse(ip);
            }
            catch
            {
                // Set on the field directly, so the fallback is not saved; the warning then shows
                // the default address.
                listenerIpAddress = IPAddress.Parse(DEFAULT_LISTENER_ADDRESS);
                loader.Logger.Log(src, LogMessageType.Warning,
                    "Error in configuration of remote log receiver. 'listenerIpAddress' not found {0}.", ListenerIpAddress);
            }
        }
    }
}
