/*
 * Parses a reply one byte at a time by adding a socket-header phase in front of the base
 * dispatcher's state machine. In that phase, PCDSOCKETHEADER_SIZE bytes are collected and
 * deserialized, and the size and sequence are byte-swapped. The sequence is then checked against
 * the sending comm object's counter before control passes to the base COMMAND phase. The AT,
 * ack/nak and CRC-low handlers are overridden to validate each byte and map the result into the
 * request's CommStatus. Protocol errors set the ABORT phase and are rethrown as PcdException. Each
 * byte is handled under m_Lock, and InitDispatcher resets the per-reply state before every send.
 */
using System;
using System.Threading;
using System.Net.Sockets;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;

using ZALRIVO.CS.SB_PluginUtils;
using ZALRIVO.CS.Core.Interfaces;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMaster_UdpPlugin
{
	public class GARVANEXUdpDispatcher : PlgDispatcher
	{
		public enum EUdpDispatchPhases
		{
			/// <summary>
			/// DispatchByte tests this phase before falling back to the base class, so the value
			/// must not equal any PlgGlobals phase constant.
			/// </summary>
			DISPUdp_HeaderBytes	= 100,
		}
	
		// Private members
		private int				m_nHeader;
		private PCDSocketHeader m_SocketHeader;
		private byte[]			m_SocketHeaderBytes;
		private GARVANEXUdpComm		m_UdpComm;

		// Constructor
		public GARVANEXUdpDispatcher(GARVANEXUdpComm aUdpComm)
		{
			try
			{
				// The header buffer is allocated once and overwritten for each reply.
				m_SocketHeaderBytes = new byte[Globals.PCDSOCKETHEADER_SIZE];
				m_PlgRequest = null;
                m_UdpComm = aUdpComm;
				
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: GARVANEXUdpDispatcher -> Error:{0}", ex.Message);
			}
		}

		public override bool DispatchByte(byte b)
		{
			bool res = false;
			// The lock serializes byte handling with InitDispatcher, so a reset cannot interleave
			// with a byte being parsed.
			lock(m_Lock)
			{
				switch (m_DispatchPhase)
				{
					case (int)GARVANEXUdpDispatcher.EUdpDispatchPhases.DISPUdp_HeaderBytes:
						res = HeaderBytes(b);
						break;
					default:
						res = base.DispatchByte(b);
						break;
				}
			}
			return res;
		}

		public override void InitDispatcher(ref PlgRequest aPlgRequest, int aRxCount)
		{
			lock(m_Lock)
			{
				try 
				{
					// The base reset runs first, and the header phase is set afterwards so it
					// overrides whatever start phase the base chose.
					base.InitDispatcher(ref aPlgRequest, aRxCount);
					m_SocketHeader = new PCDSocketHeader();
					m_nHeader = 0;
					m_DispatchPhase = (int)GARVANEXUdpDispatcher.EUdpDispatchPhases.DISPUdp_HeaderBytes;
				}
				catch(Exception ex)
				{
                    Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: InitDispatcher -> Error:{0}", ex.Message);
					throw ex;
				}
			}
		}

		#region Methods
		protected virtual bool HeaderBytes(byte b)
		{
			try
			{
				// Header bytes are also fed into the running CRC, so the reply CRC covers the
				// socket header too.
				m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
				m_SocketHeaderBytes[m_nHeader] = b;
				m_nHeader++;
				// Returns true to ask for more bytes until the whole header has arrived.
				if (m_nHeader < Globals.PCDSOCKETHEADER_SIZE)
				{
					return true;
				}

				m_SocketHeader = (PCDSocketHeader)CSerialize.FromByteArray(m_SocketHeaderBytes, typeof(PCDSocketHeader));
				// Size and sequence are byte-swapped here, mirroring the swap applied in
				// FormatTelegram when sending.
				m_SocketHeader.dwSize= Globals.SwapDw(m_SocketHeader.dwSize);
				m_SocketHeader.Sequence= Globals.SwapW(m_SocketHeader.Sequence);

				// The expected sequence is the comm object's current counter, plus one when the
				// destination is PCD_SBM_HEADER. For example, with a counter of 7, a reply must
				// carry 7, or 8 for a header request.
				UInt16 iSeq = m_UdpComm.GetSequence(false);
				if ((m_PlgRequest.iRequest.Flags & PlugInSBMasterAPI.PCD_SBM_DESTMASK) == PlugInSBMasterAPI.PCD_SBM_HEADER)
				{
					iSeq++;
				}

				if (m_SocketHeader.Sequence != iSeq)
				{
                    Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: HeaderBytes -> Sequence mismatch:Snd:{0}:Rcv:{1}", iSeq, m_SocketHeader.Sequence);
					m_DispatchPhase = SB_PluginUtils.PlgGlobals.ABORT;
					m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_MESSAGE;
					PcdException pcde = new PcdException("HeaderBytes", ErrorCode.PCD_E_SBUS_MESSAGE, "Sequence number mismatch!\nReceived:" + m_SocketHeader.Sequence.ToString() + "\nExpected:" + iSeq.ToString(), "");
					throw pcde;
				}
				
				// The header is valid, so the remaining bytes go to the base dispatcher's COMMAND
				// phase.
				m_DispatchPhase = SB_PluginUtils.PlgGlobals.COMMAND;
			}
			catch (PcdException pcde)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: HeaderBytes -> Communication Error:{0}", pcde.Message);
				throw pcde;
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: HeaderBytes -> Error:{0}", ex.Message);
			}
			return true;
		}
		protected override bool ATByte(byte b)
		{
			try
			{
				// For PCD_SBM_QUIT destinations the received byte is replaced by 0 before the
				// switch. Its real value is ignored, and 0 is what goes into the CRC.
				if ((m_PlgRequest.iRequest.Flags & PlugInSBMasterAPI.PCD_SBM_DESTMASK) == PlugInSBMasterAPI.PCD_SBM_QUIT)
				{
					b = 0;
				}

				switch (b)
				{
					case PlugInSBMasterAPI.PCD_SBT_DATA :
						m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
						// An RxCount of -1 means no data bytes are counted, so parsing moves
						// straight to the CRC. A count of 0 contradicts a data reply and aborts.
						// Any other count moves to the DATA phase.
						if (m_RxCount == -1)
						{
							m_DispatchPhase = SB_PluginUtils.PlgGlobals.CRC;
						}
						else
						{
							if (m_RxCount == 0)
							{
								m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_MESSAGE;
								m_DispatchPhase = SB_PluginUtils.PlgGlobals.ABORT;
                                PcdException pcdr = new PcdException("ATByte", ErrorCode.PCD_E_SBUS_MESSAGE, "Data expected but RxCount == 0!\nAT byte: " + b.ToString(), "");
								throw pcdr;
							}
							m_DispatchPhase = SB_PluginUtils.PlgGlobals.DATA;
						}
						break;
					case PlugInSBMasterAPI.PCD_SBT_NO_DATA:
						m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
						// A no-data reply continues with the first acknowledge byte.
						m_DispatchPhase = SB_PluginUtils.PlgGlobals.ACK;
						break;
					default:
                        Globals.Logger.Log(Logger.LogMessageType.FreqDebugFilter, "UdpDispatcher: ATByte -> PCD_INVALID");

						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_MESSAGE;
						m_DispatchPhase = SB_PluginUtils.PlgGlobals.ABORT;
						PcdException pcde = new PcdException("ATByte", ErrorCode.PCD_E_SBUS_MESSAGE, "Invalid SBus Frame!\nAT byte: " + b.ToString(), "");
						throw pcde;
				}
			}
			catch (PcdException pcde)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: ATByte -> Communication Error:{0}", pcde.Message);
				throw pcde;
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: ATByte -> Error:{0}", ex.Message);
			}
			return true;
		}
		protected override bool AckNak1Byte(byte b)
		{
			try
			{
				m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
				// The first acknowledge byte must be 0, and anything else aborts the reply.
				if (b != 0)
				{
                    Globals.Logger.Log(Logger.LogMessageType.FreqDebugFilter, "UdpDispatcher: AckNak1Byte -> Invalid byte!");
					m_DispatchPhase = SB_PluginUtils.PlgGlobals.ABORT;
					m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_MESSAGE;
					PcdException pcde = new PcdException("AckNak1Byte", ErrorCode.PCD_E_SBUS_MESSAGE, "Invalid SBus Frame!\nAckNak1 byte: " + b.ToString(), "");
					throw pcde;
				}
				m_DispatchPhase = SB_PluginUtils.PlgGlobals.ACK2;
			}
			catch (PcdException pcde)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: AckNak1Byte -> Communication Error:{0}", pcde.Message);
				throw pcde;
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: AckNak1Byte -> Error:{0}", ex.Message);
			}
			return true;
		}
		protected override bool AckNak2Byte(byte b)
		{
			try
			{
				byte[] answer = {b};
				// The byte is stored as the request's Answer before it is validated, so even a
				// rejected value is recorded.
				m_PlgRequest.Answer = answer;
				m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
				switch(b)
				{
					case (byte)PlugInSBMaster.eSB_AckNack.eNotAssigned :
					case (byte)PlugInSBMaster.eSB_AckNack.eTimeout :
					case (byte)PlugInSBMaster.eSB_AckNack.eToReduce :
					case (byte)PlugInSBMaster.eSB_AckNack.eSentErrAck :
					case (byte)PlugInSBMaster.eSB_AckNack.ePGUactive :
						// Accepted values are kept in m_AckNak and only acted on in CRCLowByte,
						// after the checksum has been processed.
						m_AckNak = b;
						Globals.Logger.Log(Logger.LogMessageType.FreqDebugFilter, "Dispatcher: AckNak2Byte -> ack/nak received {0}", b);
						break;
					default :
                        Globals.Logger.Log(Logger.LogMessageType.FreqDebugFilter, "UdpDispatcher: AckNak2Byte -> Invalid Byte!");
						m_DispatchPhase = SB_PluginUtils.PlgGlobals.ABORT;
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_MESSAGE;
						PcdException pcde = new PcdException("AckNak2Byte", ErrorCode.PCD_E_SBUS_MESSAGE, "Invalid SBus Frame!\nAckNak2 byte: " + b.ToString(), "");
						throw pcde;
				}
				m_DispatchPhase = SB_PluginUtils.PlgGlobals.CRC2;
			}
			catch (PcdException pcde)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: AckNak2Byte -> Communication Error:{0}", pcde.Message);
				throw pcde;
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: AckNak2Byte -> Error:{0}", ex.Message);
			}
			return true;
		}
		protected override bool CRCLowByte(byte b)
		{
			try
			{
				// The base handler runs first. Any CommStatus other than PCD_E_NOERROR afterwards
				// is turned into an exception before the ack/nak value is looked at.
				base.CRCLowByte(b);
				
				if (m_PlgRequest.CommStatus != (int)ErrorCode.PCD_E_NOERROR) 
				{
					PcdException pcde = new PcdException("CRCLowByte", ErrorCode.PCD_E_SBUS_MESSAGE, "Invalid SBus Frame!\nCRCLow byte: " + b.ToString(), "");
					throw pcde;
				}

				// eNotAssigned marks the status as undefined without throwing, the four NAK kinds
				// throw, and 0xFF marks success. Any other value leaves CommStatus unchanged.
				switch (m_AckNak)
				{
					case (byte)PlugInSBMaster.eSB_AckNack.eNotAssigned: 
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_UNDEFINED;
						break;
					case (byte)PlugInSBMaster.eSB_AckNack.eTimeout:
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_NAK;
						PcdException pcde = new PcdException("CRCLowByte", ErrorCode.PCD_E_SBUS_NAK, "Error: Nak response!\nAckNack byte: " + m_AckNak.ToString(), "");
						throw pcde;
					case (byte)PlugInSBMaster.eSB_AckNack.eToReduce:
						// Password requested. PCD_SEND.
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_NAK;
						PcdException pcdep = new PcdException("CRCLowByte", ErrorCode.PCD_E_SBUS_NAK, "Error: Nak response (Password)!\nAckNack byte: " + m_AckNak.ToString(), "");
						throw pcdep;
					case (byte)PlugInSBMaster.eSB_AckNack.eSentErrAck:
						// SBus protocol is to be reduced. PCD_SEND.
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_NAK;
						PcdException pcdet = new PcdException("CRCLowByte", ErrorCode.PCD_E_SBUS_NAK, "Error: Nak response (Reduce Protocol)!\nAckNack byte: " + m_AckNak.ToString(), "");
						throw pcdet;
					case (byte)PlugInSBMaster.eSB_AckNack.ePGUactive:
						// PGU in use. Lock function called.
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_SBUS_NAK;
						PcdException pcdecr = new PcdException("CRCLowByte", ErrorCode.PCD_E_SBUS_NAK, "Error: Nak response (PGU active)!\nAckNack byte: " + m_AckNak.ToString(), "");
						throw pcdecr;
					case 0xFF:
						m_PlgRequest.CommStatus = (int)ErrorCode.PCD_E_NOERROR;
						break;
				}
			}
			catch (PcdException pcde)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: CRCLowByte -> Communication Error:{0}", pcde.Message);
				throw pcde;
			}
			catch(Exception ex)
			{
                Globals.Logger.Log(Logger.LogMessageType.Error, "UdpDispatcher: CRCLowByte -> Error:{0}", ex.Message);
			}
			// Always returns false, unlike the other handlers, including after a swallowed
			// non-PcdException.
			return false;
		}
		#endregion
	}
}
