using System;
using System.Collections;
using System.Threading;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBSlave;
using ZALRIVO.CS.SBSlave_PluginUtil.Interfaces;
using ZALRIVO.CS.SBSlave_PluginUtil.ClientServerComm;

namespace ZALRIVO.CS.SBSlave_PluginUtil
{
	/// <summary>Talking with the device.</summary>
	public class PlgCommManager : IDisposable
	{
		private bool				m_Terminate;
		private Queue				m_PendingTransactions;
		private Thread				m_CommManagerThread;
		private ManualResetEvent	m_WaitResponse;
		private ManualResetEvent	m_WaitTerminated;

		private IProtocolAdapter	m_IProtocolAdapter;
		private ICommPlugin			m_ICommPlugin;
		private bool				m_Disposed;
		private PlgTransactionList	m_TransactionList;
		private IConnectionSettings	m_PortConfiguration;
		private bool				m_Running = false;

		/// <summary>Default ctor.</summary>
		/// <exception cref="ArgumentException">Ill argument.</exception>
		public PlgCommManager(ICommPlugin iICommPlugin, IProtocolAdapter iIProtocolAdapter)
		{
			if (iIProtocolAdapter == null)
			{
				PcdException ex = new PcdException("PlgCommManager", ErrorCode.ArgumentError, "No protocol adapter provided");
				Globals.Logger.Log(LogMessageType.Error, "PlgCommManager -> Error:{0}", ex.Message);
				throw ex;
			}
			if (iICommPlugin == null)
			{
				PcdException ex = new PcdException("PlgCommManager", ErrorCode.ArgumentError, "No owner (CommPlugin) provided");
				Globals.Logger.Log(LogMessageType.Error, "PlgCommManager -> Error:{0}", ex.Message);
				throw ex;
			}
			m_Terminate = false;
			m_ICommPlugin = iICommPlugin;
			m_IProtocolAdapter = iIProtocolAdapter;
			try
			{
				m_TransactionList = new PlgTransactionList();
				m_PendingTransactions = new Queue();
				m_WaitResponse = new ManualResetEvent(false);
				m_WaitTerminated = new ManualResetEvent(true);
			}
			catch (Exception ex)
			{
				Globals.Logger.Log(LogMessageType.Error, "PlgCommManager -> Error:{0}", ex.Message);
			}
		}

		/// <summary>Destructor</summary>
		~PlgCommManager()
		{
			try
			{
				Dispose(false);
			}
			catch(Exception ex)
			{
				Globals.Logger.Log(LogMessageType.Error, "~PlgCommManager -> Error:{0}", ex.Message);
			}
		}

		#region Dispose pattern
		/// <summary>
		/// Do not make this method virtual!
		/// A derived class should not be able to override this method.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Take yourself off the Finalization queue to prevent finalization code for this object from
			// executing a second time.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose(bool disposing) executes in two distinct scenarios.
		/// If disposing equals true, the method has been called directly
		/// or indirectly by a user's code.
		/// If disposing equals false, the method has been called by the
		/// runtime from inside the finalizer.
		/// In both cases the wait events are closed.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if(!m_Disposed)
			{
				// close wait events
				m_WaitResponse.Close();
				m_WaitTerminated.Close();
		
				// Note disposing has been done.
				m_Disposed = true;
			}
		}
		#endregion

		#region Port Open/Close
		/// <summary>True if comm manager is terminated.</summary>
		public bool isTerminated
		{
			get{ return m_Terminate; }
		}

		/// <summary>Prepare port for communication.</summary>
		/// <param name="iIConnectionSettings">Connection settings.</param>
		public void OpenPort(IConnectionSettings iIConnectionSettings)
		{
			m_IProtocolAdapter.OpenProtocoll(iIConnectionSettings);

			m_PortConfiguration = iIConnectionSettings;
			m_TransactionList.Clear();
			m_PendingTransactions.Clear();
			m_WaitResponse.Reset();
			m_Terminate = false;
			m_WaitTerminated.Reset();
			m_CommManagerThread = new Thread(new ThreadStart(CommManagerRun));
			m_CommManagerThread.Start();
		}

		/// <summary>Close port for communication.</summary>
		/// <param name="iIConnectionSettings">Connection settings.</param>
		public void ClosePort(IConnectionSettings iIConnectionSettings)
		{
			m_Running = false;
			DoTerminate();
			m_PortConfiguration = null;
			m_IProtocolAdapter.CloseProtocol(iIConnectionSettings);
		}
		#endregion

		/// <summary>Post a reply on the masters request.</summary>
		/// <param name="aResponse">CSCSBusData.</param>
		public void AddTelegram(IRequest aResponse)
		{
			if (!m_Running)
			{
				throw new PcdException("AddTelegram", ErrorCode.InvalidState, "communication manager not running");
			}
			ITransaction lITransaction = m_TransactionList.AttachAnswerAndRemove(aResponse.TransacionID, aResponse);
			lock(m_PendingTransactions.SyncRoot)
			{
				m_PendingTransactions.Enqueue(lITransaction);
				m_WaitResponse.Set();
			}
		}

		/// <summary>Dispatcher</summary>
		/// <exception cref="PcdException">Error during the run.</exception>
		private void CommManagerRun()
		{
			PlgTransaction lITransaction;
			bool lPending;
			try
			{
				m_IProtocolAdapter.StartReceive(new DOnReceive(OnSBusRequestReceived));
				m_Running = true;
				while(!m_Terminate)
				{
					lock(m_PendingTransactions.SyncRoot)
					{
						if(m_PendingTransactions.Count == 0)
							m_WaitResponse.Reset();
					}
					m_WaitResponse.WaitOne();
					if(!m_Terminate)
					{
						lITransaction = null;
						lock(m_PendingTransactions.SyncRoot)
						{
							try
							{
								lITransaction = (PlgTransaction)m_PendingTransactions.Dequeue();
							}
							catch
							{
								Globals.Logger.Log(LogMessageType.Error, "{0} -> Dequeue error", "CommManagerRun");
								continue;
							}
						}
						try
						{
							m_IProtocolAdapter.SendResponse(lITransaction.Answer, lITransaction.ProtocolData);
						}
						catch (PcdException e)
						{
							Globals.Logger.Log(LogMessageType.Error,
								"{0} -> Format::Send block Error:{1}", "CommManagerRun", e.Message);
						}
					}
				}
			}
			finally
			{
				try
				{
					m_IProtocolAdapter.StopReceiver();
					Globals.Logger.Log(LogMessageType.Info, "{0} -> Terminated", "CommManagerRun");
				}
				catch {}
				m_WaitTerminated.Set();
			}
		}

		/// <summary>Synchronous close.</summary>
		protected void DoTerminate()
		{
			try
			{
				//thread will be terminate if all evend is set
				m_Terminate = true;
				m_WaitResponse.Set();
				m_WaitTerminated.WaitOne();
			}
			catch{}
		}

		/// <summary>
		/// Send a SBus request to the PLC port companion.
		/// </summary>
		/// <param name="iRequest">Request.</param>
		protected void SendRequest(IRequest iRequest)
		{
			if (m_ICommPlugin != null && m_ICommPlugin.PluginHost != null)
			{
				m_ICommPlugin.PluginHost.ForwardRequest(m_ICommPlugin, iRequest);
			}
		}

		/// <summary>SBUsRequestReceived.</summary>
		/// <param name="iRequest">Received SBus request.</param>
		/// <param name="iProtocolData">Additional protocol specific data only needed by the server.</param>
		protected virtual void OnSBusRequestReceived(IRequest iRequest, object iProtocolData)
		{
			TimeSpan	lExpireTimeSpan = TimeSpan.FromMilliseconds(0);
			IConnectionSettings	lCfg = m_PortConfiguration;
			if(lCfg != null)
			{
				lExpireTimeSpan = TimeSpan.FromMilliseconds(lCfg.NoResponseTimeout);
			}
			PlgTransaction lTransaction = new PlgTransaction(null, iProtocolData, DateTime.Now + lExpireTimeSpan);
			int lTransactionID = m_TransactionList.AddTransaction(lTransaction);
			iRequest.TransacionID = lTransactionID;
			SendRequest(iRequest);
		}
	}
}
