/*
 * Runs a driver component that listens on a configured IP endpoint for remote clients and routes
 * their requests to communication plugins. DoStart builds the settings, plugin manager, routing
 * table and client listener, then starts a worker thread that begins listening and waits for
 * m_Terminate. On stop, that thread stops the listener, closes every registered client, waits for
 * the listener's termination callback and then force-closes any connections still open. Client
 * requests enter through ForwardRequest: an open loads a plugin and stores a PcdConnection in the
 * routing table, and its index goes back to the client as PcdConn. Later messages and closes look
 * up that index and check that the caller owns it. Plugin replies come back through
 * ForwardResponse and are sent to the owning client.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Threading;
using System.Net;

using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBMasterUtils.ClientsServerComm;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterDrv
{
	public class SBMasterDrv : AComponent, ILoadable, ILogSource, ICommPluginHost, ISBMasterServer
    {
        private  const string ID = "ZALRIVO.CS.SBMasterDrv";
        private  const string NAME = "SBMasterDrv";
        private  const int    PRIO = 55;
        private const bool START_BY_DEFAULT = true;
        private  const bool DISABLABLE = false;
        const string SHORT_LOG_NAME = "SBM";
        /// <summary>
        /// Wait timeout in milliseconds for the worker loop; the wait returns as soon as
        /// m_Terminate is set, so this only sets how often the empty loop repeats.
        /// </summary>
        const int TIMEOUT = 1000;

        System.Threading.Thread m_DrvThread;
        System.Threading.ManualResetEvent m_Terminate;
        /// <summary>
        /// Set while no listener is active, reset once listening has started, and set again by
        /// OnListenerTerminate, so StopListening can block until the listener has ended.
        /// </summary>
        System.Threading.ManualResetEvent m_ReadyToTerminate;

        ILoader m_Loader;
        DrvMemento m_Settings;

        /// <summary>
        /// Maps the PcdConn numbers given to clients onto open connections; request handling,
        /// plugin responses and shutdown all use it.
        /// </summary>
        PcdConnectionList m_RoutingTable;
        GARVANEXPluginManager m_PluginManager;

        SBMasterClientListener m_SBMasterClientListener = null;

        /// <summary>
        /// Registered clients; every method shown here locks the list object itself before reading
        /// or changing it.
        /// </summary>
        List<ISBMasterClient_ServerIfc> m_SBMasterClients;

        public SBMasterDrv() : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        {
        }
        ~SBMasterDrv()
        {
        }

        protected override void DoStart(ILoader loader)
        {
            m_Loader = loader;
            // A null loader leaves every other field unset and starts no worker thread.
            if (loader == null)
                return;
            // The logger proxy is replaced before the settings are created, so anything logged
            // during restore, such as an invalid port, goes through this component's proxy.
            Globals.Logger.ReplaceLoggerProxy(new LoggerProxy(loader, this));

            m_Settings = new DrvMemento(loader.Configuration, this);

            // Settings must exist first because the plugin manager is given the configured plugin
            // folder.
            m_PluginManager = new GARVANEXPluginManager(this, m_Settings.PluginPath);

            m_RoutingTable = new PcdConnectionList();

            m_SBMasterClientListener = new SBMasterClientListener(this);
            m_SBMasterClients = new List<ISBMasterClient_ServerIfc>();
            // Created signalled so that StopListening does not block if listening never started.
            m_ReadyToTerminate = new ManualResetEvent(true);

            m_Terminate = new System.Threading.ManualResetEvent(false);
            m_DrvThread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            m_DrvThread.Start();
        }

        protected override void DoStop()
        {
            // Signal first, then Join: the worker thread runs the whole shutdown in StopListening,
            // and the events may be closed only after that thread has returned.
            m_Terminate.Set();
            m_DrvThread.Join();

            m_ReadyToTerminate.Close();
            m_Terminate.Close();

            m_DrvThread = null;
        }

        public void StartListening()
        {
            System.Net.IPEndPoint ipEndPoint = null;

            try
            {
                // The callback is attached before listening starts; it is what later releases the
                // wait on m_ReadyToTerminate in StopListening.
                m_SBMasterClientListener.OnTerminate = new SBMasterClientListener.FOnTerminated(OnListenerTerminate);

                IPAddress ipAddress = IPAddress.Loopback;
                // An empty address means loopback. Text that IPAddress.Parse rejects, such as a
                // host name like "localhost", is logged and also falls back to loopback instead of
                // aborting the start.
                if (m_Settings.DriverIpAddress != "")
                {
                    try
                    { ipAddress = IPAddress.Parse(m_Settings.DriverIpAddress); }
                    catch
                    {
                        Globals.Logger.Log(LogMessageType.Error, "Invalid ip address {0}, start listening on local host network adapters", (object)m_Settings.DriverIpAddress);
                        ipAddress = IPAddress.Loopback;
                    }
                }
                ipEndPoint = new System.Net.IPEndPoint(ipAddress, (int)m_Settings.DriverPort);

                m_SBMasterClientListener.StartListening(ipEndPoint);
                // Reset only after StartListening returned; if it throws, the event stays set and
                // shutdown does not wait for a listener that never ran.
                m_ReadyToTerminate.Reset();

                Globals.Logger.Log(LogMessageType.Data, "Listening for remote clients started on socket: {0}", ipEndPoint.ToString());
            }
            catch
            {
                // Failures are only logged and the driver keeps running without a listener; if no
                // endpoint was built, only the port is reported.
                Globals.Logger.Log(LogMessageType.Error, "Failed to listen for remote clients on socket: {0}", ipEndPoint != null ? ipEndPoint.ToString() : m_Settings.DriverPort.ToString());
            }
        }

        public void StopListening()
        {
            // The order matters: stop accepting clients, close the registered ones, wait until the
            // listener signals termination, and only then force-close the connections left in the
            // routing table.
            m_SBMasterClientListener.StopListening();
            Globals.Logger.Log(LogMessageType.Data, "Listening or remote clients stopped");

            StopAllClients();

            m_ReadyToTerminate.WaitOne();
            ForceCloseAllCom();
        }

        protected void Run()
        {
            StartListening();
            // The loop does no work itself; requests arrive through the listener and plugin
            // callbacks, and this thread only waits for a stop request.
            do
            {
            } while (m_Terminate.WaitOne(TIMEOUT, false) == false);

            StopListening();
            Globals.Logger.Log(LogMessageType.Data, "Driver successful stopped");
        }

        #region Listener Callback Functions
        /// <summary>
        /// Invoked by the listener when it ends; setting the event lets StopListening continue past
        /// its WaitOne.
        /// </summary>
        protected void OnListenerTerminate(object self)
        {
            m_ReadyToTerminate.Set();
        }
        #endregion


        #region Implementation of ILogSource
        public string ShortLogName
        {
            get { return SHORT_LOG_NAME; }
        }

        public LogMessageType DefaultEnabledLogMessageTypes
        {
            // The three flags are OR-ed into one mask; the same mask is used for the
            // default-enabled types and the sent types.
            get { return (LogMessageType)(LogMessageType.Data | LogMessageType.Error | LogMessageType.Exception); }
        }

        public LogMessageType SendsLogMessageTypes
        {
            get { return (LogMessageType)(LogMessageType.Data | LogMessageType.Error | LogMessageType.Exception); }
        }
        #endregion


        #region Implementation of ISBMasterServer
        #region Private Functions
        protected void StopAllClients()
        {
            // The clients are copied under the lock and closed outside it, so each Close runs
            // without holding the lock and the loop does not walk a list that RegisterClient or
            // UnregisterClient could change meanwhile.
            ISBMasterClient_ServerIfc[] tempArray = null;
            lock (m_SBMasterClients)
            {
                tempArray = new ISBMasterClient_ServerIfc[m_SBMasterClients.Count];
                m_SBMasterClients.CopyTo(tempArray);
            }

            foreach (ISBMasterClient_ServerIfc item in tempArray)
            {
                item.Close();
            }
        }

        protected void RemoveOpenPcdConnections(ISBMasterClient_ServerIfc iSBMasterClient)
        {
            // Each connection is closed on its own; a failure is logged and the remaining
            // connections are still closed.
            List<PcdConnection> tempList = m_RoutingTable.FindConnectionsOfClient(iSBMasterClient);
            foreach (PcdConnection item in tempList)
            {
                try
                { comClose(item); }
                catch (Exception e)
                { Globals.Logger.Log(LogMessageType.Error, "{0} failed to close connection of unregistered client, error: {1}", "RemoveOpenPcdConnections", e.ToString()); }
            }
        }

        /// <summary>
        /// Send failures are logged and swallowed, so a client that cannot be reached does not make
        /// the handler that built the response throw.
        /// </summary>
        protected void sendResponseToClient(string FN, IRequest iResponse, ISBMasterClient_ServerIfc iSBMasterClient)
        {
            try
            { iSBMasterClient.ForwardResponse(iResponse); }
            catch (Exception e)
            { Globals.Logger.Log(LogMessageType.Error, "{0} failed to send response to pcdconn={1}, error: {2}, stack trace {3}", FN, iResponse.PcdConn, e.ToString(), e.StackTrace); }
        }
        #endregion

        #region ISBMasterServer Members
        public void RegisterClient(ISBMasterClient_ServerIfc iSBMasterClient)
        {
            lock (m_SBMasterClients)
                m_SBMasterClients.Add(iSBMasterClient);
        }

        public void UnregisterClient(ISBMasterClient_ServerIfc iSBMasterClient)
        {
            lock (m_SBMasterClients)
                m_SBMasterClients.Remove(iSBMasterClient);
            // Cleanup runs after removal from the list, so the routing table keeps no connections
            // owned by a client that is gone.
            RemoveOpenPcdConnections(iSBMasterClient);
        }

        public void ForwardRequest(IRequest iResponse, ISBMasterClient_ServerIfc iSBMasterClient)
        {
            // Unknown commands get no reply at all. DRV_UNLOAD only sends back an empty
            // PCD_RESPONSE and unloads nothing.
            switch (iResponse.Command)
            {
                case RequestType.PCD_COM_OPEN:
                    PcdComOpen(iResponse, iSBMasterClient);
                    break;
                case RequestType.PCD_COM_CLOSE:
                    PcdComClose(iResponse, iSBMasterClient);
                    break;
                case RequestType.PCD_COM_MSG:
                    PcdComMsg(iResponse, iSBMasterClient);
                    break;
                case RequestType.DRV_UNLOAD:
                    IRequest tempReq = new CRequest(iResponse, RequestType.PCD_RESPONSE, new byte[0]);
                    sendResponseToClient("ForwareRequest DRV_UNLOAD", tempReq, iSBMasterClient);
                    break;
                case RequestType.SPECIAL_CMD:
                    SpecialCommand(iResponse, iSBMasterClient);
                    break;
                default:
                    break;
            }
        }

        protected void PcdComOpen(IRequest r, ISBMasterClient_ServerIfc iSBMasterClient)
        {
            CExceptionData tempError = null;
            PcdOpenData pcdopendata = new PcdOpenData(r.Data);

            // A success reply is prepared first. On any failure it is replaced by a PCD_COM_ERROR
            // whose data is the serialised exception.
            IRequest resp = new CRequest(r, RequestType.PCD_RESPONSE, new byte[0]);

            try
            {
                ICommPlugin pCommChannel = m_PluginManager.LoadPlugin(pcdopendata);
                PcdConnection item = new PcdConnection(pCommChannel, pcdopendata, iSBMasterClient);
                // The index returned by Add becomes the client's PcdConn. If LoadPlugin or Add
                // throws, no connection is stored.
                resp.PcdConn = m_RoutingTable.Add(item);
            }
            catch (PcdException e)
            {
                Globals.Logger.Log(LogMessageType.Error, "Error {0}", e);
                tempError = new CExceptionData(e);
            }
            catch (Exception e)
            {
                Globals.Logger.Log(LogMessageType.Error, "Error {0}", e);
                // Exceptions other than PcdException are wrapped with ErrorCode.SYSTEM so the
                // client always receives a PcdException payload.
                PcdException tempException = new PcdException("PcdComOpen", ErrorCode.SYSTEM, "Failed to close the port", e);
                tempError = new CExceptionData(tempException);
            }

            if (tempError != null)
                resp = new CRequest(r, RequestType.PCD_COM_ERROR, tempError.ToByteArray());

            Globals.Logger.Log(LogMessageType.Data, "{0} return pcdconn={1}", "PcdComOpen", resp.PcdConn);
            sendResponseToClient("PcdComOpen", resp, iSBMasterClient);
        }


        /// <summary>
        /// Removes the connection from the routing table before unloading its plugin. PcdComClose,
        /// client unregistration and forced shutdown all close connections through here.
        /// </summary>
        internal void comClose(PcdConnection iPcdConnection)
        {
            m_RoutingTable.Delete(iPcdConnection);
            m_PluginManager.UnloadPlugin(iPcdConnection.Pcdopendata);
        }

        internal void ForceCloseAllCom()
        {
            // Walks the table by its index list and closes each connection still present; a null
            // entry is skipped.
            int[] indexs = m_RoutingTable.Indexes;
            foreach (int index in indexs)
            {
                PcdConnection han = m_RoutingTable[index];
                if (han != null)
                    comClose(han);
            }
        }


        public void PcdComClose(IRequest r, ISBMasterClient_ServerIfc iSBMasterClient)
        {
            PcdException tempException = null;
            CExceptionData tempError = null;
            IRequest resp = null;

            PcdConnection itemPcdConn = m_RoutingTable[r.PcdConn];
            // A connection owned by another client is treated as missing, so a client can close
            // only its own PcdConn and otherwise receives PORT_NOT_OPEN.
            if (itemPcdConn != null && itemPcdConn.SBMasterClient != iSBMasterClient)
                itemPcdConn = null;

            try
            {
                if (itemPcdConn == null)
                {
                    tempException = new PcdException("PcdComClose", ErrorCode.PORT_NOT_OPEN, "Port not open", "");
                    tempError = new CExceptionData(tempException);
                }
                else
                {
                    comClose(itemPcdConn);
                }
            }
            catch (PcdException e)
            {
                tempError = new CExceptionData(e);
            }
            catch (Exception e)
            {
                tempException = new PcdException("PcdComClose", ErrorCode.SYSTEM, "Failed to close the port", e);
                tempError = new CExceptionData(tempException);
            }

            if (tempError != null)
                resp = new CRequest(r, RequestType.PCD_COM_ERROR, tempError.ToByteArray());
            else
                resp = new CRequest(r, RequestType.PCD_RESPONSE, null);

            Globals.Logger.Log(LogMessageType.Data, "{0} return pcdconn={1}", "PcdComClose", resp.PcdConn);
            sendResponseToClient("PcdComClose", resp, iSBMasterClient);
        }


        public void SpecialCommand(IRequest r, ISBMasterClient_ServerIfc iSBMasterClient)
        {
            IRequest resp = null;

            CRequestDecoder decoder = new CRequestDecoder(r);
            short cmd = 0;
            // The request data starts with a short command code. GET_VENDOR_PORTS then reads an
            // int vendor ID that follows it.
            decoder.pop(ref cmd);

            // The code is reinterpreted as ushort before the enum match, so a negative short still
            // maps to its unsigned value.
            switch ((SpecialCommands)(ushort)cmd)
            {
                case SpecialCommands.GET_VENDOR_LIST:
                    {
                        int[] plugins = m_PluginManager.GetPlugins();
                        resp = new CRequest(r, RequestType.PCD_RESPONSE, null);
                        CRequestBuilderEx builder = new CRequestBuilderEx(resp);
                        // Reply payload for GET_VENDOR_LIST: the plugin ID array returned by the
                        // plugin manager.
                        builder.push(plugins);
                        builder.update();
                    }
                    break;
                case SpecialCommands.GET_VENDOR_PORTS:
                    {
                        int vendorID = 0;
                        int[] deviceList = null;
                        string[] deviceDescriptList = null;
                        decoder.pop(ref vendorID);
                        m_PluginManager.GetPluginPorts(vendorID, out deviceList, out deviceDescriptList);
                        resp = new CRequest(r, RequestType.PCD_RESPONSE, null);
                        CRequestBuilderEx builder = new CRequestBuilderEx(resp);
                        // The reply echoes the vendor ID, then the device IDs, then their
                        // descriptions, and the client has to read them in this order.
                        builder.push(vendorID);
                        builder.push(deviceList);
                        builder.push(deviceDescriptList);
                        builder.update();
                    }
                    break;
                default:
                    {
                        // Any other code is answered with an INVALID_ARGUMENT error rather than
                        // being ignored.
                        PcdException tempException = new PcdException("SpecialCommand", ErrorCode.INVALID_ARGUMENT, "Unknown SCMD", "");
                        CExceptionData tempError = new CExceptionData(tempException);
                        resp = new CRequest(r, RequestType.PCD_COM_ERROR, tempError.ToByteArray());
                    }
                    break;
            }

            Globals.Logger.Log(LogMessageType.Data, "{0} return pcdconn={1}", "SpecialCommand", resp.PcdConn);
            sendResponseToClient("SpecialCommand", resp, iSBMasterClient);
        }

        public void PcdComMsg(IRequest r, ISBMasterClient_ServerIfc iSBMasterClient)
        {
            PcdConnection itemPcdConn = m_RoutingTable[r.PcdConn];
            // Same ownership check as PcdComClose: a PcdConn belonging to another client counts as
            // invalid.
            if (itemPcdConn != null && itemPcdConn.SBMasterClient != iSBMasterClient)
                itemPcdConn = null;
            Globals.Logger.Log(LogMessageType.Data, "{0} pcdconn={1}", "PcdComMsg", r.PcdConn);

            if (itemPcdConn == null)
            {
                PcdException tempException = new PcdException("PcdComMsg", ErrorCode.PORT_NOT_OPEN, "Invalid pcdconn", "");
                CExceptionData tempError = new CExceptionData(tempException);
                IRequest resp = new CRequest(r, RequestType.PCD_COM_ERROR, tempError.ToByteArray());
                sendResponseToClient("PcdComMsg", resp, iSBMasterClient);
                return;
            }

            try
            {
                // On success nothing is sent here; the plugin replies later through
                // ForwardResponse. Only PcdException produces an error reply, and other exceptions
                // propagate to the caller.
                itemPcdConn.Plugin.PostTelegram(r, itemPcdConn.Pcdopendata);
            }
            catch (PcdException e)
            {
                Globals.Logger.Log(LogMessageType.Error, "{0} failed to send request to pcdconn={1}, error: {2}", "PcdComMsg", r.PcdConn, e.ToString());
                CExceptionData tempError = new CExceptionData(e);
                IRequest resp = new CRequest(r, RequestType.PCD_COM_ERROR, tempError.ToByteArray());
                sendResponseToClient("PcdComMsg", resp, iSBMasterClient);
            }
        }
        #endregion

        #region ICommPluginHost members
        public LoggerProxy Logger
        {
            get { return Globals.Logger; }
        }

        /// <summary>
        /// Called by plugins with a reply. The reply's PcdConn selects the routing entry and thus
        /// the client it is sent to, and send failures are logged and dropped.
        /// </summary>
        public void ForwardResponse(IRequest iResponse)
        {
            PcdConnection itemPcdConn = m_RoutingTable[iResponse.PcdConn];
            try
            {
                Globals.Logger.Log(LogMessageType.Data, "{0} return response to pcdconn={1}", "PcdComMsg", iResponse.PcdConn);
                itemPcdConn.SBMasterClient.ForwardResponse(iResponse);
            }
            catch (Exception e)
            {
                Globals.Logger.Log(LogMessageType.Error, "{0} failed to send response to pcdconn={1}, error: {2}, stack trace {3}",
                    "PcdComMsg", iResponse.PcdConn, e.ToString(), e.StackTrace);
            }
        }
        #endregion
        #endregion
    }
}
