using System;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using System.Net.Sockets;



using ZALRIVO.CS.Core;
using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBSlave;

namespace ZALRIVO.CS.SBSlaveDrv
{   
    // This class is created by the component loader.
    public class SBSlaveDrv : AComponent, ILoadable, ILogSource, ICommPluginHost, ISBSlaveServer
    {
        public SBSlaveDrv()
            : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
        {
        }

        ~SBSlaveDrv()
        {
        }

        // This method is called by the component loader immediately after all
        //  components are loaded. It runs in the main thread, so do not perform
        //  time consuming tasks here.
        protected override void DoStart(ILoader loader)
        {
            m_Loader = loader;
            if (loader == null)
                return;
            // ==> Logger Object laden wenns eins gibt
            Globals.Logger.ReplaceLoggerProxy(new LoggerProxy(loader, this));
            m_Settings = new DrvMemento(loader.Configuration, this);

            m_PluginManager = new GARVANEXPluginManager(this, m_Settings.PluginPath);
            m_RoutingTable = new PcdConnectionList();

            m_SBSlaveClientListener = new SBSlaveClientListener(this);
            m_SBSlaveClients = new List<ISBSlaveClient_ServerIfc>();

            m_ReadyToTerminate = new ManualResetEvent(true);
            m_Terminate = new ManualResetEvent(false);
            m_DrvThread = new Thread(Run);
            m_DrvThread.Start();
        }

        // This method is called by the component loader in inverse order to
        //  stop the components. The destructor must not use any information
        //  about other components.
        protected override void DoStop()
        {
            m_Terminate.Set();			// Terminate thread
            m_DrvThread.Join();			// Wait for thread
            m_ReadyToTerminate.Close();
            m_Terminate.Close();
            m_DrvThread = null;
        }

        // The constructor must use the arguments to pass the values to the base 
        //  class. Note that this component may not be disabled.
        private const string ID = "ZALRIVO.CS.SBSlaveDrv";					// Component ID

        private const string NAME = "SBSlaveDrv";						// Component name
        private const int PRIO = 55;							// Execution priority
        private const bool START_BY_DEFAULT = true;					// Auto start enabled
        private const bool DISABLABLE = false;						// Disablable
        private const string SHORT_LOG_NAME = "SBS";
        private const int TIMEOUT = 1000;

        private Thread m_DrvThread;
        private ManualResetEvent m_Terminate;
        private ManualResetEvent m_ReadyToTerminate;

        public void StartListening()
        {
            IPEndPoint localEndPoint = null;
            try
            {
                
                m_SBSlaveClientListener.OnTerminate = new SBSlaveClientListener.FOnTerminated(this.OnListenerTerminate);
                
                IPAddress tgtipaddress = IPAddress.Loopback;
                if (m_Settings.DriverIpAddress != "")
                {
                    try
                    {
                        tgtipaddress = IPAddress.Parse(m_Settings.DriverIpAddress);
                    }
                    catch
                    {
                        Globals.Logger.Log(LogMessageType.LOG_ERROR, "Invalid ip address {0}, start listening on localhost network adapters", new object[] { m_Settings.DriverIpAddress });
                        tgtipaddress = IPAddress.Loopback;
                    }
                }
                localEndPoint = new IPEndPoint(tgtipaddress, (int)m_Settings.DriverPort);
                m_SBSlaveClientListener.StartListening(localEndPoint);
                m_ReadyToTerminate.Reset();
                
                Globals.Logger.Log(LogMessageType.LOG_INFO, "Listening for remote clients started on socket: {0}", new object[] { localEndPoint.ToString() });
                
            }
            catch
            {
                string socket = localEndPoint != null ? localEndPoint.ToString() : m_Settings.DriverIpAddress + ":" + m_Settings.DriverPort;
                Globals.Logger.Log(LogMessageType.LOG_ERROR, "Failed to listen for remote clients on socket: {0}", new object[] { socket });
            }
        }

        public void StopListening()
        {
            m_SBSlaveClientListener.StopListening();

            Globals.Logger.Log(LogMessageType.LOG_INFO, "Listening or remote clients stopped", new object[] { });

            StopAllClients();
            m_ReadyToTerminate.WaitOne();
            ForceCloseAllCom();
        }

        // Der Thread ist 1 Sekunde im Leerlauf, wird unterbrochen falls der Treiber terminiert werden sollte.
        // Nach beenden der Schleife is der Treiber terminiert.
        protected void Run()
        {
            StartListening();
            do
            { }
            while (!m_Terminate.WaitOne(TIMEOUT, false));

            StopListening();

            Globals.Logger.Log(LogMessageType.LOG_INFO, "Driver successful stopped", new object[] { });
        }

        protected void OnListenerTerminate(Object self)
        {
            m_ReadyToTerminate.Set();
        }

        // ID of specified component
        public string ShortLogName
        {
            get
            {
                return SHORT_LOG_NAME;
            }
        }
        public LogMessageType DefaultEnabledLogMessageTypes
        {
            get
            {
                return (LogMessageType)262140;
            }
        }
        // Level of detail to send
        public LogMessageType SendsLogMessageTypes
        {
            get
            {
                return (LogMessageType)262140;
            }
        }

        private ILoader m_Loader;
        private DrvMemento m_Settings;
        private PcdConnectionList m_RoutingTable;
        private GARVANEXPluginManager m_PluginManager;
        private SBSlaveClientListener m_SBSlaveClientListener;
        private List<ISBSlaveClient_ServerIfc> m_SBSlaveClients;

        protected void StopAllClients()
        {
            ISBSlaveClient_ServerIfc[] tmp = null;

            lock (m_SBSlaveClients)
            {
                tmp = new ISBSlaveClient_ServerIfc[m_SBSlaveClients.Count];
                m_SBSlaveClients.CopyTo(tmp);
            }

            foreach (var item in tmp)
            {
                item.Close();
            }
        }

        protected void RemoveOpenPcdConnections(ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            List<PcdConnection> ListCon = m_RoutingTable.FindConnectionsOfClient(iSBSlaveClient);
            foreach (PcdConnection ItemCon in ListCon)
            {
                try
                {
                    comClose(ItemCon);
                }
                catch (Exception)
                { }
            }
        }

        protected void sendResponseToClient(string FN, IRequest iResponse, ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            try
            {
                iSBSlaveClient.ForwardReqResp(iResponse);
            }
            catch (Exception e)
            {
                Globals.Logger.Log(LogMessageType.LOG_ERROR, "{0} failed to send response to pcdconn={1}, error: {2}, stack trace {3}", new object[] { FN, iResponse.PcdConn, e.ToString(), e.StackTrace });
            }
        }

        public void RegisterClient(ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            lock (m_SBSlaveClients)
            {
                m_SBSlaveClients.Add(iSBSlaveClient);
            }
        }

        public void UnregisterClient(ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            lock (m_SBSlaveClients)
            {
                m_SBSlaveClients.Remove(iSBSlaveClient);
            }
            RemoveOpenPcdConnections(iSBSlaveClient);
        }

        public void ForwardReqResp(IRequest iReqResp, ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            IRequest response;

            switch (iReqResp.Command)
            {
                case RequestType.COM_OPEN:
                    PcdComOpen(iReqResp, iSBSlaveClient);
                    break;

                case RequestType.COM_CLOSE:
                    PcdComClose(iReqResp, iSBSlaveClient);
                    break;

                case RequestType.DRV_UNLOAD:
                    response = new CRequest(iReqResp, RequestType.RESPONSE, new byte[] { });
                    sendResponseToClient("ForwareRequest DRV_UNLOAD", response, iSBSlaveClient);
                    break;

                case RequestType.DRV_MSG:
                    {
                        PcdException e = new PcdException("SBSlaveDrv.ForwardReqResp", ErrorCode.INVALID_COMMAND, "DRV_MSG not supported");
                        CExceptionData exceptionData = new CExceptionData(e);
                        response = new CRequest(iReqResp, RequestType.ERROR, exceptionData.ToByteArray());
                        sendResponseToClient("SBSlaveDrv.ForwardReqResp", response, iSBSlaveClient);
                        ZALRIVO.CS.SBUtils.Globals.Logger.Log(LogMessageType.LOG_ERROR, "SBSlaveDrv.ForwardReqResp: {0}", new object[] { e.Message });
                        break;
                    }

                case RequestType.SCMD:
                    SpecialCommand(iReqResp, iSBSlaveClient);
                    break;

                case RequestType.DLL_MSG:
                    ZALRIVO.CS.SBUtils.Globals.Logger.Log(LogMessageType.LOG_ERROR, "SBSlaveDrv.ForwardReqResp: DLL_MSG not supported in this direction (DLL->DRV)", new object[] { });
                    break;

                case RequestType.ASYNCRESP_SENDMSG_DRV_TO_DLL:
                    PcdComRspMsg(iReqResp, iSBSlaveClient);
                    break;

                case RequestType.COM_SENDMSG:
                    PcdComRspMsg(iReqResp, iSBSlaveClient);
                    break;

                default:
                    ZALRIVO.CS.SBUtils.Globals.Logger.Log(LogMessageType.LOG_ERROR, "SBSlaveDrv.ForwardReqResp: invalid request type {0}", new object[] { iReqResp.Command });
                    break;
            }
        }

        protected void PcdComOpen(IRequest r, ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            CExceptionData ExceptionData = null;
            IRequest response;

            ConnectionSettings settings = new ConnectionSettings(r.Data);
            ICommPlugin plugin;
            response = new CRequest(r, RequestType.RESPONSE, new byte[] { });
            try
            {
                plugin = m_PluginManager.LoadPlugin(settings);
                bool existConnection = false;
                lock (m_RoutingTable)
                {
                    existConnection = m_RoutingTable.SBusAddressAlreadyInUse(plugin, settings);
                    if (!existConnection)
                    {
                        PcdConnection Con = new PcdConnection(plugin, settings, iSBSlaveClient);
                        response.PcdConn = m_RoutingTable.Add(Con);
                    }
                } //end lock
                if (existConnection)
                {
                    m_PluginManager.UnloadPlugin(settings);
                    plugin = null;
                    const string comerror = "Failed to load plugin, since requested addresses already in use";
                    ExceptionData = new CExceptionData("StartListening", ErrorCode.PCD_ADRESS_ALREADY_IN_USE, comerror);
                }
            }
            catch (PcdException e)
            {
                Globals.Logger.Log(LogMessageType.LOG_ERROR, "Error {0}", e.ToString());
                ExceptionData = new CExceptionData(e);
            }
            catch (Exception e)
            {
                Globals.Logger.Log(LogMessageType.LOG_ERROR, "Error {0}", e.ToString());
                PcdException e1 = new PcdException("StartListening", ErrorCode.PCD_OPEN, "Failed to load plugin", e);
                ExceptionData = new CExceptionData(e1);
            }

            if (ExceptionData != null)
            {
                response = new CRequest(r, RequestType.ERROR, ExceptionData.ToByteArray());
            }

            Globals.Logger.Log(LogMessageType.LOG_INFO, "{0} return pcdconn={1}", new object[] { "StartListening", response.PcdConn });
            
            sendResponseToClient("StartListening", response, iSBSlaveClient);
        }

        internal void comClose(PcdConnection iPcdConnection)
        {
            m_RoutingTable.Delete(iPcdConnection);
            m_PluginManager.UnloadPlugin(iPcdConnection.Pcdopendata);
        }

        internal void ForceCloseAllCom()
        {
            int[] cindexes = m_RoutingTable.Indexes;
            PcdConnection item;
            foreach (int i in cindexes)
            {
                item = m_RoutingTable[i];
                if (item != null)
                {
                    comClose(item);
                }
            }
        }

        public void PcdComClose(IRequest r, ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            PcdException e = null;
            CExceptionData exceptionData = null;
            IRequest response = null;
            PcdConnection Con = m_RoutingTable[r.PcdConn];
            if (Con != null && Con.SBSlaveClient != iSBSlaveClient)
                Con = null;
            try
            {
                if (Con == null)
                {
                    e = new PcdException("StopListening", ErrorCode.PCD_PORT_ALREADY_CLOSED, "Port not open");
                    exceptionData = new CExceptionData(e);
                }
                else
                {
                    comClose(Con);
                }
            }
            catch (PcdException e1)
            {
                exceptionData = new CExceptionData(e1);
            }
            catch (Exception e1)
            {
                e = new PcdException("StopListening", ErrorCode.PCD_OPEN, "Failed to close the port", e1);
                exceptionData = new CExceptionData(e);
            }

            if (exceptionData != null)
            {
                response = new CRequest(r, RequestType.ERROR, exceptionData.ToByteArray());
            }
            else
            {
                response = new CRequest(r, RequestType.RESPONSE, null);
            }
            Globals.Logger.Log(LogMessageType.LOG_INFO, "{0} return pcdconn={1}", new object[] { "StopListening", response.PcdConn });
            sendResponseToClient("StopListening", response, iSBSlaveClient);
        }

        public void SpecialCommand(IRequest r, ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            IRequest response = null;
            CRequestDecoder request = new CRequestDecoder(r);
            Int16 scmd_code = 0;
            request.pop(ref scmd_code);
            switch ((SpecialCommands)(UInt16)scmd_code)
            {                
                case SpecialCommands.LOAD_PLUGIN:
                    {
                        int[] plugins = m_PluginManager.GetPlugins();
                        response = new CRequest(r, RequestType.RESPONSE, null);
                        var builder = new CRequestBuilderEx(response);
                        builder.push(plugins);
                        builder.update();
                    }
                    break;
                case SpecialCommands.LOAD_PLUGIN_PORTS:
                    {
                        int plugID = 0;
                        int[] pids = null;
                        string[] descs = null;
                        
                        request.pop(ref plugID);
                        m_PluginManager.GetPluginPorts(plugID, out pids, out descs);
                        response = new CRequest(r, RequestType.RESPONSE, null);
                        var builder = new CRequestBuilderEx(response);
                        builder.push(plugID);
                        builder.push(pids);
                        builder.push(descs);
                        builder.update();
                    }
                    break;

                default:
                    PcdException e = new PcdException("SpecialCommand", ErrorCode.COMMAND_NOT_ACCEPTED, "Unknown SCMD");
                    CExceptionData exceptionData = new CExceptionData(e);
                    response = new CRequest(r, RequestType.ERROR, exceptionData.ToByteArray());
                    break;
                    
            }
            Globals.Logger.Log(LogMessageType.LOG_INFO, "{0} return pcdconn={1}", new object[] { "SpecialCommand", response.PcdConn});
            sendResponseToClient("SpecialCommand", response, iSBSlaveClient);
        }

        /// <summary>
        /// Nimmt Daten von der logischen Schicht entgegen,
        /// identifiziert die serielle Schnittstelle und
        /// schickt sie dorthin
        /// </summary>
        public void PcdComRspMsg(IRequest r, ISBSlaveClient_ServerIfc iSBSlaveClient)
        {
            Globals.Logger.Log(LogMessageType.LOG_INFO, "{0} pcdconn={1}", new object[] { "PcdComRspMsg", r.PcdConn });
            
            PcdConnection Con = null;
            Con = m_RoutingTable[r.PcdConn];
            if (Con != null && Con.SBSlaveClient != iSBSlaveClient)
                Con = null;
            if (Con == null)
            {
                Globals.Logger.Log(LogMessageType.LOG_ERROR, "{0} invalid PcdConn={1}, response forwarding failed", new object[] { "PcdComRspMsg", r.PcdConn });
                return;
            }
#if !NO_EXCEPTION_DRVLIB
            try
            {
#endif
                Con.Plugin.PostTelegram(r);
#if !NO_EXCEPTION_DRVLIB
            }
            catch (PcdException e)
            {
                Globals.Logger.Log(LogMessageType.LOG_ERROR, "{0} response forwarding failed in PostTelegram for PcdConn={1}, reason={2}", new object[] { "PcdComRspMsg",r.PcdConn, e.Message });
            }
#endif
        }
        #region Drv Implementation of ICommPluginHost
        public SBUtils.LoggerProxy Logger
        {
            get { return Globals.Logger; }
        }

        public void ForwardRequest(ICommPlugin iSource, IRequest iRequest)
        {
            PcdConnection foundCon = m_RoutingTable.FindConnectionByPluginAndRequest(iSource, iRequest);
            if (foundCon != null)
            {
                iRequest.PcdConn = foundCon.PcdConn;
                try
                {
                    Globals.Logger.Log(LogMessageType.LOG_INFO, "{0} forward request to pcdconn={1}", new object[] { "ForwardRequest", iRequest.PcdConn });
                    foundCon.SBSlaveClient.ForwardReqResp(iRequest);
                }
                catch(Exception e)
                {
                    Globals.Logger.Log(LogMessageType.LOG_ERROR, "{0} failed to send request to pcdconn={1}, error: {2}", new object[] { "ForwardRequest", iRequest.PcdConn, e.ToString() });
                }
            }
            else
            {
                Globals.Logger.Log(LogMessageType.LOG_WARNING, "{0} no client registered for SBusAddress={1} at plugin={2}", new object[] { "ForwardRequest", iRequest.SBusAddress, iSource.ID});
            }
        }
        #endregion
    }
}
