using System;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBSlave;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBSlave_PluginUtil.Interfaces;

namespace ZALRIVO.CS.SBSlave_PluginUtil
{
	/// <summary>ICommPlugin interface implementation for Sbus.</summary>
	public abstract class PlgPlugin : ICommPlugin
	{
		/// <summary>Plug-in name (for logger)</summary>
		protected string m_Name;
		/// <summary>ExternMate port id</summary>
		protected int m_PortID = 0;

		/// <summary>ExternMate implementation.</summary>
		protected PlgCommManager			m_CommManager;
		/// <summary>Protocol specific adapter.</summary>
		protected IProtocolAdapter			m_ProtocolAdapter;
		/// <summary>User data for callback function.</summary>
		protected ICommPluginHost			m_ICommPluginHost;

		/// <summary>Default ctor.</summary>
		public PlgPlugin()
		{
			m_ProtocolAdapter = GetProtocolAdapter();
			m_CommManager = new PlgCommManager(this, m_ProtocolAdapter);
		}

		/// <summary>
		/// Provide the protocol specific adaptor. This method is called while the plugin
		/// is instantiated.
		/// </summary>
		/// <returns>The protocol specific adaptor.</returns>
		protected abstract IProtocolAdapter GetProtocolAdapter();
		
		#region ICommPlugin
		// ICommPlugin members
		/// <summary>Open port with the specified settings.</summary>
		/// <param name="aIConnectionSettings">Connection settings.</param>
		void ICommPlugin.OpenPort(IConnectionSettings aIConnectionSettings)
		{
			try	
			{
				Globals.Logger.Log(LogMessageType.Info, "OpenPort OpenData = {0}", aIConnectionSettings.ToString());
				m_CommManager.OpenPort(aIConnectionSettings);
			}
			catch (Exception e)	
			{
				Globals.Logger.Log(LogMessageType.Error, "OpenPort -> Error:{0}", e.Message);
				PcdException pe = new PcdException("ICommPlugin.OpenPort", ErrorCode.GeneralOSError, "Open Port Failure!" +
					"\nPlug-in Name: " + m_Name + "\nConnectionSettings: " + aIConnectionSettings.ToString(), e);
				throw pe;
			}
		}	// OpenPort()

		/// <summary>Close port.</summary>
		/// <param name="aIConnectionSettings">Connection settings.</param>
		void ICommPlugin.ClosePort(IConnectionSettings aIConnectionSettings)
		{
			try	
			{
				Globals.Logger.Log(LogMessageType.Debug, "ClosePort -> ConnectionSettings:{0}", aIConnectionSettings.ToString());
				m_CommManager.ClosePort(aIConnectionSettings);
			}
			catch (Exception e)	
			{
				Globals.Logger.Log(LogMessageType.Error, "ClosePort -> Error:{0}", e.Message);
				PcdException pe = new PcdException("ICommPlugin.ClosePort", ErrorCode.GeneralOSError, "Close Port Failure!" +
					"\nPlug-in Name: " + m_Name + "\nConnectionSettings: " + aIConnectionSettings.ToString(), e);
				throw pe;
			}
		}	// ClosePort()

		/// <summary>Plug-in name.</summary>
		string ICommPlugin.Name
		{
			get {return m_Name;}
		}

		/// <summary>PluginHost object from the master.</summary>
		ICommPluginHost ICommPlugin.PluginHost
		{
			get {return m_ICommPluginHost;}
			set 
			{
				m_ICommPluginHost = value; 
				// distribute master's logger to logging device
				if(m_ICommPluginHost!=null)
					Globals.Logger.ReplaceLoggerProxy(m_ICommPluginHost.Logger);
				else
					Globals.Logger.ReplaceLoggerProxy(new LoggerProxy());
			}
		}

		/// <summary>Know port ID.</summary>
		int ICommPlugin.ID
		{
			get {return m_PortID;}
		}

		/// <summary>Known DMI messages to protocol specific messages.</summary>
		/// <param name="aIResponse">IRequest.</param>
		void ICommPlugin.PostTelegram(IRequest aIResponse)
		{
			try	
			{
				m_CommManager.AddTelegram(aIResponse);
			}
			catch (PcdException e)
			{
				Globals.Logger.Log(LogMessageType.Error,  "PostTelegram -> Error:{0}", e.Message);
				throw e;
			}
		}//PostTelegram()

		/// <summary>Last function, the plug-in doesn't need anymore.</summary>
		void ICommPlugin.Unload()
		{
			try	
			{
				Globals.Logger.Log(LogMessageType.Info, "Unload -> Clean Up Plug-in");
				m_CommManager.Dispose();
				m_ProtocolAdapter.Unload();
			}
			catch (Exception e)	
			{
				Globals.Logger.Log(LogMessageType.Error, "Unload -> Error:{0}", e.Message);
				PcdException pe = new PcdException("ICommPlugin.PostTelegram", ErrorCode.GeneralOSError, "PostTelegram Failure!" +
					"\nPlug-in Name: " + m_Name, e);
				throw pe;
			}
		}// Unload()

		#endregion

		/// <summary>
		/// This function requests from the plugin the supported serial ports and displays these
		/// ports additionally in or configuration dialog. Plugins without serial port support
		/// should not implement this function.
		/// </summary>
		/// <param name="oPorts"></param>
		/// <param name="oPortNames"></param>
		public void GetPluginPorts(out int[] oPorts, out string[] oPortNames)
		{
			Globals.Logger.Log(LogMessageType.Info, "Get plugin ports");
			m_ProtocolAdapter.GetPluginPorts(out oPorts, out oPortNames);
		}
	}

}
