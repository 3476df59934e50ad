/*
 * Starts a remote loader, reads the connection settings stored for a fixed component, and opens a
 * proxy client to the endpoint those settings name. The constructor must run in this order because
 * the settings memento and the logger proxy both use the started loader. All connections handed
 * out share the one proxy client, and disposal closes that client and stops the loader once.
 */
using System;
using System.Net;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.ExternalCore.Loader;
using ZALRIVO.CS.SBMasterUtils.ClientsServerComm;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterDll
{
	// Entry point into SBMaster
	public class SBMasterClient : IDisposable
	{
		private bool disposed = false;

		#region Class SBMasterClientComponent : AComponent

		/// <summary>
		/// Its start and stop do nothing; an instance only serves as the component passed to the
		/// settings memento for loading and saving.
		/// </summary>
		internal class SBMasterClientComponent : AComponent
		{
			private const string ID = "ZALRIVO.CS.SBMasterDll";
			private const string NAME = "SBMasterDll";
			private const int PRIO = 55;
			private const bool START_BY_DEFAULT = true;
			private const bool DISABLABLE = false;

			public SBMasterClientComponent() : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE) { }

			#region Overrides of AComponent

			protected override void DoStart(ILoader loader) { }

			protected override void DoStop() { }

			#endregion
		}

		#endregion

		private RemoteLoader m_RemoteLoader;
		private readonly SBMasterClientComponent m_DummyComponent;

		// used for settings
		private DllMemento m_Settings;

		// LoggerProxy
		private LoggerProxy m_Logger;

		// client to communicate with the SBMasters server
		private SBMasterProxyClient m_SBMasterClient;

		public SBMasterClient() : this(new string[] {})
		{
		}

		// Construct the basic SBMasterClient
		public SBMasterClient(string[] args)
		{
			m_RemoteLoader = new RemoteLoader(args);
			m_RemoteLoader.Start();
			m_DummyComponent = new SBMasterClientComponent();
			m_Settings = new DllMemento(m_RemoteLoader.Configuration, m_DummyComponent);
			m_Logger = new LoggerProxy(m_RemoteLoader, m_RemoteLoader, true);

			try
			{
				// Use the settings to connect to the station
				IPAddress ipAddress = Networking.GetIPAdress(Settings.DriverIpAddress);
				IPEndPoint driverEndpoint = new IPEndPoint(ipAddress, Settings.DriverPort);

				m_SBMasterClient = new SBMasterProxyClient(driverEndpoint, m_Logger);
			}
			catch (Exception ex)
			{
				// Logs the host and port from settings together with the exception message, then
				// the bare throw rethrows with the original stack trace, so construction fails.
				m_Logger.Log(LogMessageType.Error, "Cannot connect to {0} {1}",
                                                        Globals.DrvIpPort(Settings.DriverIpAddress, Settings.DriverPort), ex.Message);
				Dispose();
				throw;
			}
		}

		~SBMasterClient()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag turns repeat calls into no-ops, whether they come from a second Dispose or
			// from the finalizer.
			if (!disposed)
			{
				if (m_SBMasterClient != null) m_SBMasterClient.Close();
				m_SBMasterClient = null;

				m_Settings = null;
				m_Logger = null;
				m_RemoteLoader.Stop();
				m_RemoteLoader = null;

				disposed = true;
			}
		}

		// public accessors
		public DllMemento Settings
		{
			get { return m_Settings; }
		}

		public LoggerProxy Logger
		{
			get { return m_Logger; }
		}

        public virtual SBMasterConnection GetConnection()
        {   
            // Each call wraps the same proxy client in a new connection; after disposal that
            // client field is null.
            return new SBMasterConnection(m_SBMasterClient);
        }
	}
}
