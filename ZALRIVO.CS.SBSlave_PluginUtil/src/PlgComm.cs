using System;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave_PluginUtil
{
	/// <summary>Base class for all protocol handling.</summary>
	public abstract class PlgComm : IDisposable
	{
		/// <summary>Rx buffer size.</summary>
		protected const int m_RxBufferSize = 1024;

		/// <summary>Frame buffer.</summary>
		protected byte[]	m_Frame;
		/// <summary>Dispose indication</summary>
		protected bool		m_Disposed;

		#region Abstract
		protected abstract byte[] FormatTelegram(IRequest aResponse);

		protected abstract bool DispatchByte(byte b);
		protected abstract void ResetDispatcher();
		protected abstract void DispatchRequest();

		protected abstract void Receive(int aBufferSize, int aTimeout);
		protected abstract void CleanUp();
		protected abstract void DeviceErrorHandling();
		#endregion

		/// <summary>Default ctor</summary>
		public PlgComm()
		{
		}

		/// <summary>Destructor</summary>
		~PlgComm()
		{
			try
			{
				Dispose(false);
			}
			catch(Exception ex)
			{
				Globals.Logger.Log(LogMessageType.Error, "~GARVANEXCommManager -> Error:{0}", ex.Message);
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
		/// or indirectly by a user's code. Managed and unmanaged resources
		/// can be disposed.
		/// If disposing equals false, the method has been called by the
		/// runtime from inside the finalizer and you should not reference
		/// other objects. Only unmanaged resources can be disposed.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if(!m_Disposed)
			{
				// If disposing equals true, dispose all managed and unmanaged resources.
				if(disposing)
				{
					// Dispose managed resources.
					try
					{
						CleanUp();
					}
					catch
					{
						Globals.Logger.Log(LogMessageType.Error, "Socket Error: Fail to Close!");
					}
				}
			}
			m_Disposed = true;
		}
		#endregion
		/// <summary>Called for received data.</summary>
		/// <param name="aBytes">Data buffer.</param>
		/// <param name="aCount">Buffer length.</param>
		protected virtual void OnReceive(byte[] aBytes, int aCount)
		{
			try
			{
				bool lFrag = true;
				Globals.Logger.Log(LogMessageType.Data, "< {0}", new HexFormater(aBytes, aCount));
				for (int i = 0; i < aCount; i++)
				{
					if (! DispatchByte(aBytes[i]))
					{
						Globals.Logger.Log(LogMessageType.Debug, "OnReceive, SBus request received");
						DispatchRequest();
						ResetDispatcher();
						if (i == (aCount - 1)) lFrag = false;
					}
				}
				if (lFrag) 
					Globals.Logger.Log(LogMessageType.Debug, "Data splitted");
			}
			catch (PcdException pe)
			{
				Globals.Logger.Log(LogMessageType.Error, "OnReceive -> Error, PcdException: {0}", pe.Message);
				ResetDispatcher();
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.Error, "OnReceive -> Error, Exception: {0}", e.Message);
				ResetDispatcher();
			}
		}

		/// <summary>Called on error.</summary>
		/// <param name="aErrorCode">Error code.</param>
		/// <param name="aErrorMsg">Error message.</param>
		protected virtual void OnError(int aErrorCode, string aErrorMsg)
		{
			try
			{
				Globals.Logger.Log(LogMessageType.Communication, "OnError, code={0} message={1}", aErrorCode, aErrorMsg);
				DeviceErrorHandling();
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.Error, "OnError, Exception -> Error:{0}", e.Message);
			}
		}
	}
}
