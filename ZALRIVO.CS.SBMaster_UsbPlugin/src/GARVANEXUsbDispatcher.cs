/*
 * Parses an incoming USB reply one byte at a time, as a state machine driven by phases.
 * InitDispatcher must run first: it starts an empty header and sets phase 100. DispatchByte then
 * sends bytes to HeaderBytes until a full socket header has arrived and its sequence number
 * matches. Later phases go to the base dispatcher, whose AT, AckNak and CRC handlers this class
 * overrides. Header, AT and AckNak bytes feed the shared m_Crc. Most rejections set phase 8 and
 * CommStatus 2 and throw a PcdException; other exceptions are logged and swallowed.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SB_PluginUtils;
using ZALRIVO.CS.SBUtils;
namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
	public class GARVANEXUsbDispatcher : PlgDispatcher
	{
		/// <summary>
		/// Number of header bytes received so far, which is also the next write index into
		/// m_SocketHeaderBytes.
		/// </summary>
		private int m_nHeader;
		private PCDSocketHeader m_SocketHeader;
		private byte[] m_SocketHeaderBytes;
		/// <summary>
		/// Supplies the expected sequence number that HeaderBytes checks.
		/// </summary>
		private GARVANEXUsbComm m_UsbComm;
		/// <summary>
		/// Exceptions are only logged here, so a failed construction can leave the buffer or the
		/// comm link unset.
		/// </summary>
		public GARVANEXUsbDispatcher(GARVANEXUsbComm aUsbComm)
		{
			try
			{
				m_SocketHeaderBytes = new byte[Globals.PCDSOCKETHEADER_SIZE];
				m_PlgRequest = null;
				m_UsbComm = aUsbComm;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "GARVANEXUsbDispatcher -> Error:{0}", new object[]
				{
					e.Message
				});
			}
		}
		/// <summary>
		/// Phase 100 is handled here; any other phase, including phase 1 set by HeaderBytes, goes
		/// to base.DispatchByte.
		/// </summary>
		public override bool DispatchByte(byte b)
		{
			bool result = false;
			if (m_DispatchPhase == 100)
			{
				result = HeaderBytes(b);
			}
			else
			{
				result = base.DispatchByte(b);
			}
			return result;
		}
		/// <summary>
		/// Call this before feeding a reply's bytes: after the base reset, header collection
		/// restarts at index 0 in phase 100. Errors are logged and rethrown.
		/// </summary>
		public override void InitDispatcher(ref PlgRequest aPlgRequest, int aRxCount)
		{
			try
			{
				base.InitDispatcher(ref aPlgRequest, aRxCount);
				m_SocketHeader = new PCDSocketHeader();
				m_nHeader = 0;
				m_DispatchPhase = 100;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "InitDispatcher -> Error:{0}", new object[]
				{
					e.Message
				});
				throw e;
			}
		}
		protected virtual bool HeaderBytes(byte b)
		{
			try
			{
				m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
				m_SocketHeaderBytes[m_nHeader] = b;
				m_nHeader++;
				// Nothing is decoded until the last header byte arrives; until then each byte
				// returns true and the phase stays 100.
				if (m_nHeader >= Globals.PCDSOCKETHEADER_SIZE)
				{
					m_SocketHeader = (PCDSocketHeader)CSerialize.FromByteArray(m_SocketHeaderBytes, typeof(PCDSocketHeader));
					// The comparison below uses the Sequence value as converted by SwapW, not the
					// value as deserialized.
					m_SocketHeader.dwSize = Globals.SwapDw(m_SocketHeader.dwSize);
					m_SocketHeader.Sequence = Globals.SwapW(m_SocketHeader.Sequence);
					ushort sequence = m_UsbComm.GetSequence(false);
					// The mask 0xF0000000 keeps the top four bits of Flags. When they equal 1, the
					// reply must carry the next sequence number. Example: GetSequence(false)
					// returns 7 and Flags is 0x10000003, so 8 is expected. 65535 + 1 wraps to 0 in
					// an unchecked context.
					if (((ulong)m_PlgRequest.iRequest.Flags & 4026531840u) == 268435456u)
					{
						sequence += 1;
					}
					if ((int)m_SocketHeader.Sequence != (int)sequence)
					{
						Globals.Logger.Log(LogMessageType.ERROR, "HeaderBytes -> Sequence mismatch:Snd:{0}:Rcv:{1}", new object[]
						{
							sequence,
							m_SocketHeader.Sequence
						});
						// Phase and CommStatus are set before throwing, so the request still
						// records the failure after the exception propagates.
						m_DispatchPhase = 8;
						m_PlgRequest.CommStatus = 2;
						PcdException ex = new PcdException("HeaderBytes", ErrorCode.PCD_INVALID, "Sequence number mismatch!\nReceived:" + m_SocketHeader.Sequence.ToString() + "\nExpected:" + sequence.ToString(), "");
						throw ex;
					}
					m_DispatchPhase = 1;
				}
			}
			catch (PcdException pcdEx)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "HeaderBytes -> Communication Error:{0}", new object[]
				{
					pcdEx.Message
				});
				throw pcdEx;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "HeaderBytes -> Error:{0}", new object[]
				{
					e.Message
				});
			}
			return true;
		}
		protected override bool ATByte(byte b)
		{
			bool result;
			try
			{
				// When the top four Flags bits equal 2, the AT byte is replaced by 0, so it falls
				// into the rejecting default branch.
				if (((ulong)m_PlgRequest.iRequest.Flags & 4026531840u) == 536870912u)
				{
					b = 0;
				}
				switch (b)
				{
				case 1:
					m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
					// An RxCount of -1 goes to phase 4 and any other nonzero count goes to phase
					// 5. A count of 0 is rejected because data was announced.
					if (m_RxCount == -1)
					{
						m_DispatchPhase = 4;
					}
					else
					{
						if (m_RxCount == 0)
						{
							m_PlgRequest.CommStatus = 2;
							m_DispatchPhase = 8;
							PcdException ex = new PcdException("ATByte", ErrorCode.PCD_INVALID, "Data expected but RxCount == 0!\nAT byte: " + b.ToString(), "");
							throw ex;
						}
						m_DispatchPhase = 5;
					}
					break;
				case 2:
					m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
					m_DispatchPhase = 2;
					break;
				// Rejected AT bytes are not added to the CRC.
				case 0:
				default:
					Globals.Logger.Log(LogMessageType.COMM, "ATByte -> PCD_INVALID", new object[0]);
					m_PlgRequest.CommStatus = 2;
					m_DispatchPhase = 8;
					PcdException ex2 = new PcdException("ATByte", ErrorCode.PCD_INVALID, "Invalid SBus Frame!\nAT byte: " + b.ToString(), "");
					throw ex2;
				}
			}
			catch (PcdException pcdEx)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "ATByte -> Communication Error:{0}", new object[]
				{
					pcdEx.Message
				});
				throw pcdEx;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "ATByte -> Error:{0}", new object[]
				{
					e.Message
				});
			}
			result = true;
			return result;
		}
		protected override bool AckNak1Byte(byte b)
		{
			try
			{
				m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
				// The first AckNak byte must be 0.
				if (b != 0)
				{
					Globals.Logger.Log(LogMessageType.ERROR, "AckNak1Byte -> Invalid byte!", new object[0]);
					m_DispatchPhase = 8;
					m_PlgRequest.CommStatus = 2;
					PcdException ex = new PcdException("AckNak1Byte", ErrorCode.PCD_INVALID, "Invalid SBus Frame!\nAckNak1 byte: " + b.ToString(), "");
					throw ex;
				}
				m_DispatchPhase = 3;
			}
			catch (PcdException pcdEx)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "AckNak1Byte -> Communication Error:{0}", new object[]
				{
					pcdEx.Message
				});
				throw pcdEx;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "AckNak1Byte -> Error:{0}", new object[]
				{
					e.Message
				});
			}
			return true;
		}
		protected override bool AckNak2Byte(byte b)
		{
			try
			{
				// Answer is replaced by this single byte.
				m_PlgRequest.Answer = new byte[]
				{
					b
				};
				m_Crc = PlgGlobals.SCCrc16(m_Crc, b);
				switch (b)
				{
				case 0:
				case 1:
				case 2:
				case 3:
				case 4:
					// Values 0 to 4 are kept for CRCLowByte, which turns them into the final
					// CommStatus.
					m_AckNak = b;
					break;
				default:
					Globals.Logger.Log(LogMessageType.ERROR, "AckNak2Byte -> Invalid Byte!", new object[0]);
					m_DispatchPhase = 8;
					m_PlgRequest.CommStatus = 2;
					PcdException ex = new PcdException("AckNak2Byte", ErrorCode.PCD_INVALID, "Invalid SBus Frame!\nAckNak2 byte: " + b.ToString(), "");
					throw ex;
				}
				m_DispatchPhase = 6;
			}
			catch (PcdException pcdEx)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "AckNak2Byte -> Communication Error:{0}", new object[]
				{
					pcdEx.Message
				});
				throw pcdEx;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "AckNak2Byte -> Error:{0}", new object[]
				{
					e.Message
				});
			}
			return true;
		}
		protected override bool CRCLowByte(byte b)
		{
			try
			{
				base.CRCLowByte(b);
				// A nonzero CommStatus after the base CRC handling rejects the frame before
				// m_AckNak is examined.
				if (m_PlgRequest.CommStatus != 0)
				{
					PcdException ex = new PcdException("CRCLowByte", ErrorCode.PCD_INVALID, "Invalid SBus Frame!\nCRCLow byte: " + b.ToString(), "");
					throw ex;
				}
				// AckNak 0 gives CommStatus 11. Values 1 to 4 give CommStatus 1 and a NAK
				// exception naming the reason. 255 gives 0, and any other value leaves CommStatus
				// at 0.
				switch (m_AckNak)
				{
				case 0:
					m_PlgRequest.CommStatus = 11;
					break;
				case 1:
				{
					m_PlgRequest.CommStatus = 1;
					PcdException ex2 = new PcdException("CRCLowByte", ErrorCode.PCD_NAK, "Error: Nak response!\nAckNack byte: " + m_AckNak.ToString(), "");
					throw ex2;
				}
				case 2:
				{
					m_PlgRequest.CommStatus = 1;
					PcdException ex2 = new PcdException("CRCLowByte", ErrorCode.PCD_NAK, "Error: Nak response (Password)!\nAckNack byte: " + m_AckNak.ToString(), "");
					throw ex2;
				}
				case 3:
				{
					m_PlgRequest.CommStatus = 1;
					PcdException ex2 = new PcdException("CRCLowByte", ErrorCode.PCD_NAK, "Error: Nak response (Reduce Protocol)!\nAckNack byte: " + m_AckNak.ToString(), "");
					throw ex2;
				}
				case 4:
				{
					m_PlgRequest.CommStatus = 1;
					PcdException ex2 = new PcdException("CRCLowByte", ErrorCode.PCD_NAK, "Error: Nak response (PGU active)!\nAckNack byte: " + m_AckNak.ToString(), "");
					throw ex2;
				}
				case 255:
					m_PlgRequest.CommStatus = 0;
					break;
				}
			}
			catch (PcdException pcdEx)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "CRCLowByte -> Communication Error:{0}", new object[]
				{
					pcdEx.Message
				});
				throw pcdEx;
			}
			catch (Exception e)
			{
				Globals.Logger.Log(LogMessageType.ERROR, "CRCLowByte -> Error:{0}", new object[]
				{
					e.Message
				});
			}
			// Unlike the other handlers, which return true, this one returns false, even after
			// swallowing a general exception.
			return false;
		}
		/// <summary>
		/// Names the value 100 that InitDispatcher and DispatchByte use as a literal.
		/// </summary>
		public enum EUsbDispatchPhases
		{
			DISPUsb_HeaderBytes = 100
		}
	}
}
