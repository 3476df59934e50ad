/*
 * Builds the in-process side of a slave. It starts a RemoteLoader, then uses the loader's
 * configuration to load DllMemento settings for a fixed component identity. It then opens an
 * SBSlaveProxyClient to the driver endpoint named in those settings. Callers get SBSlaveConnection
 * objects from GetConnection, and all of them share that single proxy client. Dispose closes the
 * proxy and stops the loader.
 */
using System;
using System.Net;
using ZALRIVO.CS.ExternalCore.Loader;
using ZALRIVO.CS.SBSlave.ClientsServerComm;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.SBSlave
{
    /// <summary>
    /// Wrapper for slave communication with the TCP-driver
    /// </summary>
    public class SBSlaveClient : IDisposable
    {
        #region IDisposable members

        ~SBSlaveClient()         //dtor
        {
            Dispose(false);
        }

        public void Dispose()    //client calls this public method
        {
            Dispose(true);
            GC.SuppressFinalize(this);         //no further clean up 
        }

        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes every Dispose call after the first do nothing.
            if (!this.disposed)   //check if has been disposed before
            {
                // The proxy is closed before the loader is stopped, the reverse of the order in
                // which they were created.
                if (null != m_SBSlaveClient) m_SBSlaveClient.Close();
                m_SBSlaveClient = null;
                m_Settings = null;
                m_Logger = null;
                if (null != m_RemoteLoader) m_RemoteLoader.Stop();
                m_RemoteLoader = null;
                disposed = true;          //mark object has been disposed
            }
        }


        #endregion //IDisposable members

        #region fields

        private RemoteLoader m_RemoteLoader = null;
        /// <summary>
        /// Supplies only the identity (ID, name, priority) under which settings are read and
        /// written; this class does not start it.
        /// </summary>
        private readonly SBSlaveClientComponent m_DummyComponent;
        private DllMemento m_Settings;
        private LoggerProxy m_Logger;

        private ClientsServerComm.SBSlaveProxyClient m_SBSlaveClient;

        #endregion //fields

        #region construction

        /// <summary>
        /// CTor
        /// </summary>
        public SBSlaveClient()
            :
            this(new string[0])
        {
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="args">external args</param>
        public SBSlaveClient(string[] args)
        {
            // The loader must be running before DllMemento is built, because the memento reads its
            // settings through m_RemoteLoader.Configuration.
            m_RemoteLoader = new RemoteLoader(args);
            m_RemoteLoader.Start();

            m_DummyComponent = new SBSlaveClientComponent();
            // create Memento for Dll
            m_Settings = new DllMemento(m_RemoteLoader.Configuration, m_DummyComponent);

            // create the logger for the ISBSlaveServer instance
            m_Logger = new LoggerProxy(m_RemoteLoader, m_RemoteLoader, true);

            try
            {
                // The address string from the settings is resolved to an IPAddress and paired with
                // the port; any exception from resolving or from creating the proxy client goes to
                // the catch.
                IPAddress driverIpAddr = Networking.GetIPAdress(m_Settings.DriverIpAddress);
                IPEndPoint driverIpEndPoint = new IPEndPoint(driverIpAddr, m_Settings.DriverPort);
                m_SBSlaveClient = new ClientsServerComm.SBSlaveProxyClient(driverIpEndPoint, m_Logger);
            }
            catch (Exception exc)
            {
                // The failure is logged with the driver endpoint and then rethrown unchanged, so
                // the caller sees the original exception and never receives a client without a
                // proxy.
                m_Logger.Log(LogMessageType.Info, "Cannot connect to {0} {1}",
                    Globals.DrvIpPort(m_Settings.DriverIpAddress, m_Settings.DriverPort), exc.Message);
                m_RemoteLoader.Stop();
                m_RemoteLoader = null;
                throw;
            }
        }

        #endregion //construction

        public DllMemento Settings
        {
            get { return m_Settings; }
        }
        /// <summary>
        /// Logger
        /// </summary>
        public LoggerProxy Logger
        {
            get { return m_Logger; }
        }

        #region methods


        /// <summary>
        /// Gets the client-interface
        /// </summary>
        /// <returns></returns>
        public virtual SBSlaveConnection GetConnection()
        {
            // Each call wraps the same proxy client in a new SBSlaveConnection; the connections
            // share that client but each keeps its own handlers and pcdconn.
            return new SBSlaveConnection(m_SBSlaveClient);
        }
        #endregion //methods

        #region help classes

        internal class SBSlaveClientComponent : AComponent
        {
            #region Constants

            /// <summary>
            /// DllMemento passes this component to GetSettings and SetSettings, so these values
            /// decide which stored settings are read and written.
            /// </summary>
            const string ID = "ZALRIVO.CS.SBSlaveDll";
            const string NAME = "SBSlaveDll";
            const int PRIO = 55;

            const bool START_BY_DEFAULT = true;
            const bool DISABLABLE = false;

            #endregion //Constants

            #region construction / destruction

            public SBSlaveClientComponent()
                : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE)
            {
            }

            #endregion //construction / destruction

            #region methods

            override protected void DoStart(ILoader loader)
            {
                // do nothing since this code must run in the same process as the client's
            }

            override protected void DoStop()
            {
                // do nothing
            }

            #endregion //methods
        }

        #endregion //help classes
    }
}
