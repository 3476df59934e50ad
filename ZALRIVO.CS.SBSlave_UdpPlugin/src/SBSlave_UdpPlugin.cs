/*
 * Serves SBus requests over UDP for the slave: UdpPlugin hands out a UdpProtocolAdapter, whose
 * OpenProtocoll binds a datagram socket and starts an asynchronous receive loop. Each datagram is
 * checked for length, CRC and request attribute, then turned into a CRequest tagged with the
 * sender and sequence number and passed to the delegate registered by StartReceive. SendResponse
 * later uses that saved sender and sequence to build and send the reply telegram. Two locks split
 * the shared state: one guards the socket, the other the receiving flag and delegate.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBSlave;
using ZALRIVO.CS.SBSlave.Interfaces;
using ZALRIVO.CS.SBSlave_PluginUtil;
using ZALRIVO.CS.SBSlave_PluginUtil.Interfaces;
using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.SB_PluginUtils;

namespace ZALRIVO.CS.SBSlave_UdpPlugin
{
	public class UdpPlugin : PlgPlugin
	{
		public UdpPlugin()
		{
			m_Name = "Ether-SBus";
			m_PortID = 1;
		}

		protected override IProtocolAdapter GetProtocolAdapter()
		{
			// Each call yields a new adapter with its own socket.
			return new UdpProtocolAdapter();
		}
	}

	public class UdpProtocolAdapter : IProtocolAdapter
	{
		// telelegram offsets
		private static int cfLength = 0;
		/// <summary>
		/// Byte offsets in a telegram: a 4-byte length at 0, then version, protocol and a 2-byte
		/// sequence, so the header covers bytes 0 to 7; the attribute byte, SBus address and data
		/// follow, and a 2-byte CRC ends it.
		/// </summary>
		private static int cfVersion = 4;
		private static int cfProtocol = 5;
		private static int cfSequence = 6;
		private static int cfAT = 8;
		private static int cfSBusAddr = 9;
		private static int cfData = 10;
		private static int cfCRCSize = 2;
		private static int cfMinData = 3;

		/// <summary>
		/// Sender of the last datagram; EndReceiveFrom writes it, TelegramReceived reads it, and
		/// StartReceiving resets it before the next receive.
		/// </summary>
		EndPoint m_EndPoint = new IPEndPoint(IPAddress.Loopback, 0);
		private static int cRxBufferSize = 2048;

		public class UdpProtocolData
		{
			private EndPoint m_RemoteEndPoint;
			private UInt16 m_Sequence;

			public UdpProtocolData(EndPoint iRemoteEndPoint, 
								   UInt16 iSequence)
			{
				// Address and port are copied into a new endpoint, so resetting the shared
				// m_EndPoint for the next receive does not change where the reply goes.
				m_RemoteEndPoint = new IPEndPoint(((IPEndPoint)iRemoteEndPoint).Address,
												 ((IPEndPoint)iRemoteEndPoint).Port);
				m_Sequence = iSequence;
			}

			~UdpProtocolData()
			{
			}

			public EndPoint RemoteEndPoint
			{
				get
				{
					return m_RemoteEndPoint;
				}
			}

			public UInt16 Sequence
			{
				get
				{
					return m_Sequence;
				}
			}
		};

		private Socket m_UdpSocket;
		private IConnectionSettings m_ProtocolConfiguration;
		
		/** The plugin reception controll section. */
		private object m_CallbackSyncObject = new Object();

		private bool m_Receiving = false;
		private DOnReceive m_OnReceive;

		/** Provides thread safety for the socket usage. */
		private object m_SocketSyncObject = new Object();

		public UdpProtocolAdapter()
		{
		}

		~UdpProtocolAdapter()
		{
		}

		protected Socket CreateSocket(IConnectionSettings iConnectionSettings)
		{
			// Only the first call creates and binds; later calls return the existing socket
			// without restarting the receive loop.
			if (m_UdpSocket == null)
			{
				m_UdpSocket = new Socket(AddressFamily.InterNetwork, 
								 SocketType.Dgram,
								 ProtocolType.Udp);

				IPAddress ipAddress = IPAddress.Loopback;
				// An address that fails to parse is ignored and the socket binds to loopback
				// instead.
				try
				{
					ipAddress = IPAddress.Parse(iConnectionSettings.IpAddress);
				}
				catch { }

				IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, (int)iConnectionSettings.TcpPort);

				try
				{
					m_UdpSocket.Bind(ipEndPoint);
				}
				catch
				{
					// On a bind failure the socket is dropped so a later call can retry, and the
					// exception still reaches the caller.
					m_UdpSocket.Close();
					m_UdpSocket = null;
					throw;
				}

				StartReceiving();
			}
			return m_UdpSocket;
		}

		protected void CloseSocket()
		{
			// Closing under the socket lock keeps the socket from disappearing in the middle of a
			// send or receive call; a pending receive then completes in its callback with an
			// exception.
			lock (m_SocketSyncObject)
			{
				if (m_UdpSocket != null)
				{
					m_UdpSocket.Close();
					m_UdpSocket = null;
				}
			}
		}

		protected void StartReceiving()
		{
			try
			{
				m_EndPoint = new IPEndPoint(IPAddress.Any, 0);

				// A fresh buffer per receive is passed as the async state, so each callback reads
				// the bytes of its own datagram.
				byte[] bytes = new byte[cRxBufferSize];

				lock (m_SocketSyncObject)
				{
					m_UdpSocket.BeginReceiveFrom(bytes, 0, cRxBufferSize,
												SocketFlags.None, ref m_EndPoint,
												new AsyncCallback(AsyncReceiveCallback), bytes);
				}
			}
			catch (Exception e)
			{
				// Failures are only logged; the loop is not re-armed here, so reception stops
				// until StartReceiving runs again.
				Globals.Logger.Log(LogMessageType.Error, "StartReceiving -> failed to start reading udp data: {0}", e.Message);
			}
		}

		/// <summary>
		/// This method will be called when we received a telegram from the network.
		/// 
		/// The method is called outside of lock(m_SocketSyncObject). But it may
		/// be called within lock(m_CallbackSyncObject)
		/// For the moment no further locks are needed since this method 
		/// contains no static informations. 
		/// </summary>
		protected void TelegramReceived(byte[] iBuffer, int iNBytes)
		{
			String lMethodSignature = "TelegramReceived";

			IPEndPoint lIPEndPoint = (IPEndPoint)m_EndPoint;
            Globals.Logger.Log(LogMessageType.Trace, "{0} Received from -> IpAddr:{1}:{2}", 
                lMethodSignature, lIPEndPoint.Address, lIPEndPoint.Port);
			Globals.Logger.Log(LogMessageType.Trace, "{0} < {1}", lMethodSignature, new HexFormater(iBuffer, iNBytes));

			// lets check the packet
			if ((iNBytes != (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(iBuffer, 0)))) ||
				((iNBytes - 8 - cfCRCSize - cfMinData) < 0))
			{
                // Reached when the big-endian length in bytes 0 to 3 differs from the datagram
                // size, or the telegram is under 13 bytes: header, attribute, address, one data
                // byte and CRC.
                Globals.Logger.Log(LogMessageType.Warning, "{0} -> telegram of invalid size received", lMethodSignature);
				return;
			}

			// check crc
			if (PlgGlobals.SCCrcCalc(0, iBuffer, 0, iNBytes) != 0)
			{
                // The CRC is run over the whole telegram including its trailing CRC bytes, and
                // only a result of zero is accepted.
                Globals.Logger.Log(LogMessageType.Warning, "{0} -> telegram with invalid CRC", lMethodSignature);
				return;
			}

			// we only support requests
			if (iBuffer[cfAT] != 0)
			{
				// Attribute byte 0 marks a request; any other value is dropped.
				Globals.Logger.Log(LogMessageType.Warning, "{0} -> only requests will be handled", lMethodSignature);
				return;
			}

			// OK, lets pass the request to the SBSlave
			// copy the header
			// UDP Header - 8 Bytes, @AT - 1 Byte, SBusAddress - 1 Byte, CRC - 2 Byte 
			PCDSocketHeader header = new PCDSocketHeader();
			header.Deserialize(iBuffer);

			// Sender and sequence travel with the request so SendResponse can address the reply
			// and echo the sequence.
			Object lProtocolData = new UdpProtocolData(m_EndPoint, header.Sequence);

			// copy the data
			int lDataLength = iNBytes - 8 - cfCRCSize - cfMinData + 1;
			// Length is iNBytes - 12: a 20-byte telegram gives 8 data bytes copied from offsets 10
			// to 17, stopping before the CRC at 18 and 19.
			byte[] data = new byte[lDataLength];
			Array.Copy(iBuffer, cfData, data, 0, lDataLength);

			CRequest request = new CRequest(RequestType.Send, 0, RequestFlags.None, data);
			request.SBusAddress = (int) iBuffer[cfSBusAddr];

			UdpRequestSource source = new UdpRequestSource (lIPEndPoint);
			request.Source = source;

            lock (m_CallbackSyncObject)
            {
			    // check if we are listen and pass the request then..
    			if (m_Receiving == false)
	    			return;
		    	// The delegate runs inside the callback lock, so once StopReceiver returns no
		    	// further request is delivered; telegrams arriving while not receiving are
		    	// discarded.
		    	m_OnReceive (request, lProtocolData);
            }
        }

		protected void AsyncReceiveCallback (IAsyncResult ar)
		{
			try
			{
				byte[] bytes = (byte[])ar.AsyncState;
	
				int readed = 0;
				lock (m_SocketSyncObject)
				{
					bool lConnected = this.m_UdpSocket.Connected;

					// EndReceiveFrom writes the sender into m_EndPoint, which TelegramReceived
					// reads before StartReceiving resets it, so this order must stay.
					readed = m_UdpSocket.EndReceiveFrom (ar, ref m_EndPoint);
				}

				try
				{
					// Errors while handling one telegram are logged and do not stop the loop.
					TelegramReceived(bytes, readed);
				}
				catch (Exception e)
				{
                    Globals.Logger.Log(LogMessageType.Error, "AsyncReceiveCallback -> connection closed by the server: {0}", e.Message);
				}

				// Re-arming after each datagram keeps exactly one receive pending.
				StartReceiving();
			}
			catch (Exception e)
			{
                Globals.Logger.Log(LogMessageType.Error, "AsyncReceiveCallback -> connection closed by the server: {0}", e.Message);
				// Only socket errors re-arm the receive; other exceptions, such as those raised
				// once the socket has been closed, end the loop.
				if (e is SocketException)
					StartReceiving();
			}
		}

		protected void AsyncSendCallback (IAsyncResult ar)
		{
			try
			{
				lock (m_SocketSyncObject)
				{
					m_UdpSocket.EndSendTo(ar);
				}
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.Error, "AsyncSendCallback -> failed to send data: {0}", e.Message);
			}
		}

		public void OpenProtocoll(IConnectionSettings iIConnectionSettings)
		{
			m_ProtocolConfiguration = iIConnectionSettings;
			// Binding also starts the receive loop, but requests reach the slave only after
			// StartReceive registers a delegate.
			CreateSocket(m_ProtocolConfiguration);
		}

		public void CloseProtocol(IConnectionSettings iIConnectionSettings)
		{
			CloseSocket();
			m_ProtocolConfiguration = null;
		}

		public void SendResponse(IRequest iResponse, Object iProtocolData)
		{
			String lMethodSignature = "SendResponse";

			// iProtocolData must be the UdpProtocolData built in TelegramReceived for the matching
			// request.
			UdpProtocolData lProtocolData = (UdpProtocolData) iProtocolData;

			PCDSocketHeader header = new PCDSocketHeader();
			header.Protocol = 0;
			header.Version = 0;
			header.Sequence = lProtocolData.Sequence;

			// Size counts the 8-byte header, 1 attribute byte, the data and 2 CRC bytes: 4 data
			// bytes give 15.
			UInt32 size = Globals.SwapDw((UInt32)(8 + cfCRCSize + iResponse.DataSize + 1));
			header.dwSize = size;

			
			// lets collect everything
			PlgTxBuffer txBuffer = new PlgTxBuffer();
			txBuffer.Push(header.Serialize());

			// Attribute byte is 1, or 2 when the command is Status.
			byte at = 1;
			if (iResponse.Command == RequestType.Status)
				at = 2;

			txBuffer.Push(at);
			txBuffer.Push(iResponse.Data);
			// The CRC is added last, after every other byte has been pushed.
			txBuffer.CRC();

			// data length is never null
			byte[] txData = txBuffer.GetBytes();

			IPEndPoint lIPEndPoint = (IPEndPoint) lProtocolData.RemoteEndPoint;
            Globals.Logger.Log(LogMessageType.Trace, "{0} Send to -> IpAddr:{1}:{2}", 
                lMethodSignature, lIPEndPoint.Address, lIPEndPoint.Port);
			Globals.Logger.Log(LogMessageType.Trace, "{0} > {1}", lMethodSignature, new HexFormater(txData));

			try
			{
				lock (m_SocketSyncObject)
				{
					// Completion is handled in AsyncSendCallback, which ends the send and logs any
					// failure.
					m_UdpSocket.BeginSendTo(txData, 0, txData.Length,
											SocketFlags.None,
											lProtocolData.RemoteEndPoint,
											new AsyncCallback(AsyncSendCallback), null);
				}
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.Error, "SendResponse -> failed to start sending data: {0}", e.Message);
			}
		}

		public void StartReceive(DOnReceive iOnReceive)
		{
            lock (m_CallbackSyncObject)
            {
			    // Flag and delegate are set together under the lock that TelegramReceived uses to
			    // check them.
			    this.m_Receiving = true;
	    		this.m_OnReceive = iOnReceive;
            }
		}

		public void StopReceiver()
		{
            lock (m_CallbackSyncObject)
            {
			    // Waits for any delegate call in progress, since that call holds the same lock.
			    this.m_Receiving = false;
    			this.m_OnReceive = null;
            }
        }

		#region IProtocolAdapter Members


		public bool isReceiving
		{
			get 
            {
                bool lIsReceiving;
                lock (m_CallbackSyncObject)
                {
                    lIsReceiving = this.m_Receiving;
                }
                return lIsReceiving;
            }
		}

		public void Unload()
		{
            String lMethodSignature = "Unload";

            Globals.Logger.Log(LogMessageType.Warning, "{0} no activity required for this plugin", lMethodSignature);
		}

		public void GetPluginPorts(out int[] oPorts, out string[] oPortNames)
		{
            String lMethodSignature = "GetPluginPorts";

            Globals.Logger.Log(LogMessageType.Warning, "{0} not implemented", lMethodSignature);

			// Both outputs are null, so callers must handle a plugin that reports no ports.
			oPorts = null;
			oPortNames = null;
		}

		#endregion
	}
}
