/*
 * Builds request frames, sends them through a socket client and hands reply bytes to a dispatcher
 * for parsing. FormatTelegram puts a byte-swapped size, version, protocol and sequence ahead of a
 * zero byte, the station number and the telegram, then adds a CRC. IComm.FormatTelegram must run
 * before IComm.Send because both read the request it stores in m_PlgRequest. Send resolves the
 * endpoint, prepares the dispatcher for the expected reply, sends, starts a receive and then
 * blocks until the request is signalled. The sequence counter is shared with the dispatcher, which
 * reads it through GetSequence(false) to check each reply header.
 */
using System;
using System.Net;

using System.Runtime.InteropServices;
using System.Text;
using System.Net.Sockets;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
using ZALRIVO.CS.SB_PluginUtils;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMaster_UdpPlugin
{
	public class GARVANEXUdpComm : ZALRIVO.CS.SBMaster_PluginUtil.PlgComm, ZALRIVO.CS.SBMaster_PluginUtil.Interfaces.IComm
	{
		private IPEndPoint m_RemoteIPPoint;
		private ZALRIVO.CS.SBMaster_PluginUtil.PlgSocketClient m_CommSocket;
		private GARVANEXUdpDispatcher m_Dispatcher;
		/// <summary>
		/// Sequence counter for outgoing frames. It only changes through GetSequence(true), and in
		/// the default unchecked context it wraps from 65535 to 0.
		/// </summary>
		private ushort m_SbusSequence;

		public GARVANEXUdpComm()
		{
			try
			{
				// The socket client reports received data, no-response timeouts and socket errors
				// back to this object through the three callbacks. If construction fails, the
				// exception is only logged.
				m_CommSocket = new ZALRIVO.CS.SBMaster_PluginUtil.PlgSocketClient(false,
					new ZALRIVO.CS.SBMaster_PluginUtil.PlgSocketClient.OnReceiveDelegate(this.OnReceive),
					new ZALRIVO.CS.SBMaster_PluginUtil.PlgSocketClient.OnNoResponseDelegate(this.OnNoResponse),
					new ZALRIVO.CS.SBMaster_PluginUtil.PlgSocketClient.OnSocketErrorDelegate(this.OnError));
                // The dispatcher keeps a back-reference so it can read the current sequence number
                // when a reply header arrives.
                m_Dispatcher = new GARVANEXUdpDispatcher(this);
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "GARVANEXUdpComm -> Error:{0}", ex.Message);
			}
		}

        ~GARVANEXUdpComm()
		{
			try
			{
				Dispose(false);
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "~GARVANEXUdpComm -> Error:{0}", ex.Message);
			}
		}

		protected override void Receive(int aBufferSize, int aTimeout)
		{
			m_CommSocket.Receive(aBufferSize, aTimeout);
		}

		protected override void DeviceErrorHandling()
		{
		}

		protected override bool DispatchByte(byte b)
		{
			return m_Dispatcher.DispatchByte(b);
		}
		protected override void DispatchTerminated()
		{
			m_CommSocket.IsDispatching = false;
		}

		protected override void CleanUp()
		{
			try
			{
				m_CommSocket.Dispose();
			}
			catch
			{
				Globals.Logger.Log(Logger.LogMessageType.Error, "Socket Error: Fail to Close!");
			}
		}

		/// <summary>
		/// Frames aRequest, but the station byte comes from m_PlgRequest, so the stored request
		/// must already be set.
		/// </summary>
		protected override byte[] FormatTelegram(PlgRequest aRequest)
		{
			byte[] telegram;
			uint telSize = (uint)aRequest.TelegramSize;
			try
			{
				PCDSocketHeader header = new PCDSocketHeader();
				// The size is 10 plus the telegram length plus 2. For example, a 5-byte telegram
				// gives 17, which is stored byte-swapped.
				header.dwSize = Globals.SwapDw(10 + telSize + (uint)Marshal.SizeOf(typeof(UInt16)));
				header.Version = Globals.PCD_SOCKET_VERSION;
				header.Protocol = 0;
				// Only the first attempt (RetryCnt 0) advances the counter. Retries reuse the same
				// number, so a late reply to an earlier attempt still matches.
				header.Sequence = Globals.SwapW(this.GetSequence(aRequest.RetryCnt == 0));
				PlgTxBuffer TelegramBuffer = new PlgTxBuffer();
				TelegramBuffer.Push(header.dwSize);
				TelegramBuffer.Push(header.Version);
				TelegramBuffer.Push(header.Protocol);
				TelegramBuffer.Push(header.Sequence);
				TelegramBuffer.Push((byte)0);
				TelegramBuffer.Push((byte)m_PlgRequest.iPcdOpenData.SBusStation);
				TelegramBuffer.Push(aRequest.Telegram);
				// The CRC is added only after the header, station and telegram have been pushed.
				// GetBytes then returns the finished frame.
				TelegramBuffer.CRC();
				telegram = TelegramBuffer.GetBytes();

			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "FormatTelegram -> Error:{0}", ex.Message);
				throw ex;
			}
			return telegram;
		}

		public UInt16 GetSequence(bool bIncrement)
		{
			// Pre-increment: true returns the new value, and false returns the current value
			// without changing it.
			UInt16 seq = bIncrement ? ++m_SbusSequence : m_SbusSequence;
            Globals.Logger.Log(Logger.LogMessageType.FreqDebugFilter, "GetSequence -> Seq.Nr:{0}", seq);
			return seq;
		}

		#region IComm Members

		byte [] IComm.FormatTelegram(PlgRequest aRequest)
		{
			byte[] buffer = null;
			try
			{
				// The request is stored first because FormatTelegram (for the station) and Send
				// (for address, timeout and flags) both read this field.
				m_PlgRequest = aRequest;

				buffer = this.FormatTelegram(m_PlgRequest);

			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "FormatTelegram -> Error:{0}", ex.Message);
				PcdException pcde = new PcdException("FormatTelegram", ErrorCode.PCD_E_IO, "Cannot Format the Telegram", ex);
				throw pcde;
			}
			return buffer;
		}
		
		void IComm.Send(byte[] aFrame)
		{
			// After disposal, Send returns silently without sending or waiting.
			if (this.m_Disposed)
			{
				return;
			}
			
			try 
			{
				m_Frame = aFrame;

				// The endpoint is rebuilt from the request's address and TcpPort on every send, so
				// each request can target a different device.
				IPAddress addr = Networking.GetIPAdress(m_PlgRequest.iPcdOpenData.IpAddress);
				m_RemoteIPPoint = new IPEndPoint(addr, (int)m_PlgRequest.iPcdOpenData.TcpPort);
				m_CommSocket.Connect(m_RemoteIPPoint);
                Globals.Logger.Log(Logger.LogMessageType.IoTrace, "SBMSend to -> IpAddr:{0}:{1}, SBusStn:{2} RetryCnt: {3}", m_RemoteIPPoint.Address.ToString(), m_RemoteIPPoint.Port, m_PlgRequest.iPcdOpenData.SBusStation, m_PlgRequest.RetryCnt);
                Globals.Logger.Log(Logger.LogMessageType.IoTrace, "> {0}", new HexFormater(m_Frame));

				// The dispatcher is reset to its header phase before sending, so the first reply
				// bytes are parsed as the socket header.
				m_Dispatcher.InitDispatcher(ref m_PlgRequest, m_PlgRequest.iRequest.RxCount);
				// A send failure is only logged. Execution still continues to Receive and WaitOne.
				try
				{
					m_CommSocket.Send(m_Frame, true);
				}
				catch 
				{
					Globals.Logger.Log(Logger.LogMessageType.Error, "Socket Error: Fail to Send (timeout :{0})!", m_PlgRequest.iPcdOpenData.NoResponseTimeout);
				}

				// Requests whose destination is PCD_SBM_PGU receive with a timeout of 0. All other
				// requests use the request's NoResponseTimeout.
				if ((m_PlgRequest.iRequest.Flags & PlugInSBMasterAPI.PCD_SBM_DESTMASK) != PlugInSBMasterAPI.PCD_SBM_PGU)
				{
					m_CommSocket.Receive(1024, m_PlgRequest.iPcdOpenData.NoResponseTimeout);
				}
				else
				{
					m_CommSocket.Receive(1024, 0);
				}
                // Blocks the caller until the request is signalled.
                m_PlgRequest.WaitOne();
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "Send -> Error:{0}", ex.Message);
				PcdException pcde = new PcdException("Send", ErrorCode.PCD_E_IO, "Cannot Send the Telegram", ex);
				throw pcde;
			}
		}

		void IComm.Unload()
		{
			if (this.m_Disposed)
			{
				return;
			}

			try 
			{
				base.Dispose();
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "Close -> Error:{0}", ex.Message);
				PcdException pcde = new PcdException("Unload", ErrorCode.PCD_E_IO, "Cannot Unload the plugin", ex);
				throw pcde;
			}
		}

		void IComm.ClosePort(SBMasterUtils.Interfaces.IPcdOpenData aIPcdOpenData)
		{
			m_CommSocket.CloseSocket();
		}

		/// <summary>
		/// This plugin reports no ports: both outputs are null.
		/// </summary>
		void IComm.GetPluginPorts(out int[] oPorts, out string[] oPortNames)
		{
			oPorts = null;
			oPortNames = null;
		}
		#endregion
	}
}
