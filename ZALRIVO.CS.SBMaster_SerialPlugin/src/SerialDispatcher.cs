/*
 * Decodes a serial S-Bus response one byte at a time, as a state machine whose state is the int
 * m_DispatchPhase shared with the PlgDispatcher base. InitDispatcher must run first: it attaches
 * the request, resets the phase to frame start and clears the ack/nak and SDM fields. DispatchByte
 * then sends each byte to the handler for the current phase, and each handler sets the next phase.
 * A normal frame runs frame start, AT byte, then either a length and data bytes or two ack/nak
 * bytes, then two CRC bytes; after those the CRC is checked and the data copied out. An SDM header
 * instead yields a telegram length and a sequence number and then waits for the next frame start.
 * DLE escapes are undone in every field after the AT byte, and framing errors are thrown as
 * PcdException.
 */
using System;

using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

using ZALRIVO.CS.SBUtils;
using Util = ZALRIVO.CS.SB_PluginUtils.PlgGlobals;
using LogMessageType = ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType;

namespace ZALRIVO.CS.SBMaster_SerialPlugin
{
    /// <summary>
    /// Builds on PlgDispatcher, whose receive buffer, CRC accumulators, m_RxCount and phase values
    /// it uses. It overrides the AT, ack/nak, length, data and CRC handlers and adds serial-only
    /// phases for frame start, DLE follow-up bytes and the SDM header.
    /// </summary>
    public class SerialDispatcher : PlgDispatcher
    {
        /// <summary>
        /// These phases are stored in the same int m_DispatchPhase as the EPlgDispatchPhases
        /// values, so their numbers must stay distinct from those. The first group (100 to 104)
        /// covers frame start and the DLE follow-up bytes of normal frames; the second (150 to 153)
        /// covers the SDM header fields.
        /// </summary>
        public enum ESerialDispatchPhases
        {
            DISPSerial_FSByte = 100,
            DISPSerial_DLESize,
            DISPSerial_DLEByte,
            DISPSerial_CRCHighDleByte,
            DISPSerial_CRCLowDleByte,

            DISPSerial_SDM_TlgL = DISPSerial_FSByte + 50,
            DISPSerial_SDM_TlgLDleByte,
            DISPSerial_SDM_Seq,
            DISPSerial_SDM_SeqDleByte
        }


        /// <summary>
        /// Telegram length and sequence number read from an SDM header; InitDispatcher resets both
        /// to 0.
        /// </summary>
        protected byte  m_SDM_Seq;
        protected byte  m_SDM_TlgL;

        /// <summary>
        /// Supplies the expected sequence number checked in HandleSequenceByte.
        /// </summary>
        private SerialComm m_SerialComm;
        /// <summary>
        /// Set only after both ack/nak bytes have arrived; CheckCheckSum uses it to decide whether
        /// m_AckNakCode must be checked.
        /// </summary>
        private bool m_bAckNak;
        /// <summary>
        /// 16-bit ack/nak code, built high byte first: bytes 0x12 then 0x34 give 0x1234. A code of
        /// 0 is accepted, and any other value is thrown as a NAK once the CRC matches.
        /// </summary>
        private ushort m_AckNakCode;


        /// <summary>
        /// The request is left null here and is only attached by InitDispatcher, so bytes must not
        /// be dispatched before that call.
        /// </summary>
        public SerialDispatcher(SerialComm aSerialComm)
        {
            try
            {
                m_PlgRequest = null;
                m_SerialComm = aSerialComm;
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "SerialDispatcher -> Error:{0}", ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// Routes the byte by the current phase. The serial phases are matched here first, and any
        /// other phase value goes to base.DispatchByte. Among this class's handlers, only the two
        /// CRC-low handlers return false, and they do so once they finish the frame.
        /// </summary>
        public override bool DispatchByte(byte b)
        {
            bool bReturn = false;

            switch (m_DispatchPhase)
            {
                case (int)ESerialDispatchPhases.DISPSerial_FSByte: bReturn = this.FSByte(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_DLESize: bReturn = this.DLESize(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_DLEByte: bReturn = this.DLEByte(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_CRCHighDleByte: bReturn = this.CRCHighDleByte(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_CRCLowDleByte: bReturn = this.CRCLowDleByte(b); break;

                case (int)ESerialDispatchPhases.DISPSerial_SDM_Seq: bReturn = this.SeqByte(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_SDM_SeqDleByte: bReturn = this.SeqDleByte(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_SDM_TlgL: bReturn = this.TlgLByte(b); break;
                case (int)ESerialDispatchPhases.DISPSerial_SDM_TlgLDleByte: bReturn = this.TlgLDleByte(b); break;
                default: bReturn = base.DispatchByte(b); break;
            }
            return bReturn;
        }

        // -----------------------------------------------------------------
        public override void InitDispatcher(ref PlgRequest aPlgRequest, int aRxCount)
        {
            // Resets all per-response state before a new receive. The request and the expected
            // count go to the base; then the phase is forced back to frame start and the ack/nak
            // and SDM fields are cleared, so nothing carries over from the last frame. Exceptions
            // are only logged, which leaves the dispatcher in whatever state it had reached.
            try
            {
                Globals.Logger.Log(LogMessageType.Debug, "InitDispatcher aRxCount={0}", aRxCount);
                base.InitDispatcher(ref aPlgRequest, aRxCount);
                // Replaces whatever phase the base call may have set, so reception always starts
                // by hunting for a frame-start byte.
                m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_FSByte;


                m_bAckNak = false;
                m_AckNakCode = 0;

                m_SDM_Seq = 0;
                m_SDM_TlgL = 0;
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "InitDispatcher -> Error:{0}", ex.Message);
            }
        }

        // -----------------------------------------------------------------
        private void CheckCheckSum()
        {
            // Compares the CRC read from the frame with the one accumulated over the received
            // bytes. On a match, no ack/nak or a code of 0 sets CommStatus to PCD_CFM_OK. On a
            // match with a nonzero code, CommStatus is set to 1 and E_SERIAL_RECEIVE is thrown. On
            // a mismatch, E_COMM_INVALIDSBUSFRAME is thrown and CommStatus is left as it was.
            Globals.Logger.Log(LogMessageType.Debug, "CheckCheckSum m_RxCrc={0:X4} m_Crc={1:X4}", m_RxCrc, m_Crc);
            if (m_RxCrc == m_Crc)
            {
                if ((m_bAckNak) && (m_AckNakCode != 0))
                {
                    m_PlgRequest.CommStatus = 1;
                    PcdException PcdEx = new PcdException("CRCLowByte", ErrorCode.E_SERIAL_RECEIVE,
                                "Error: Nak response!\nAckNack byte: " + m_AckNakCode.ToString(),
                                "");
                    throw PcdEx;
                }
                m_PlgRequest.CommStatus = Constants.PCD_CFM_OK;
            }
            else
            {
                PcdException PcdEx = new PcdException("CheckCheckSum", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                            "Invalid SBus Frame!\nReceived CRC: " + m_RxCrc.ToString() +
                            "\nCalculated CRC: " + m_Crc.ToString(),
                            "");
                throw PcdEx;
            }

        }


        // -----------------------------------------------------------------
        protected virtual bool FSByte(byte b)
        {
            // Hunts for the frame start: any other byte is dropped and the phase stays here. True
            // is returned either way.
            Globals.Logger.Log(LogMessageType.Debug, "FSByte b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_FRAMESTART:
                        // ----------------------
                        m_Crc = 0;
                        // The CRC is restarted and seeded with the frame-start byte itself, so
                        // each frame's CRC covers its own start byte and no earlier bytes.
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_AT;
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "FSByte -> Error:{0}", ex.Message);
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected override bool ATByte(byte b)
        {
            // Reads the action byte and chooses the frame layout from it.
            Globals.Logger.Log(LogMessageType.Debug, "ATByte b={0:X2}", b);
            try
            {
                // In data mode the received AT byte is replaced by 0 before the switch. The branch
                // taken and the value folded into the CRC then come from 0, not from the wire.
                if ((m_PlgRequest.iRequest.Flags & Constants.PCD_REQ_DATAMODE_MASK) == Constants.PCD_REQ_DATAMODE_DATA)
                {
                    b = 0;
                }

                switch (b)
                {
                    // Receive SDM
                    case Constants.PCD_PROT_ACTION_SDM:
                        // SDM header bytes are not folded into the CRC. The header ends back at
                        // frame start, where the CRC is reset for the following frame.
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_SDM_TlgL;
                        break;

                    // Normal
                    case Constants.PCD_PROT_ACTION_NORMAL:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        // m_RxCount chooses the next field. -1 means the frame carries its own
                        // length byte, and 0 means no data, so the CRC follows at once. Any other
                        // value goes straight to data, which ends when the buffer index reaches
                        // m_RxCount.
                        if (m_RxCount == -1)
                        {
                            m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_Length;
                        }
                        else if (m_RxCount == 0)
                        {
                            m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_High;
                        }
                        else
                        {
                            m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_Data;
                        }
                        break;

                    // Ack
                    case Constants.PCD_PROT_ACTION_ACKNOW:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_AckNak1;
                        break;

                    // Invalid AT Byte
                    case Constants.PCD_PROT_ACTION_NONE:
                    case Constants.PCD_PROT_ACTION_RESET:
                    // Any other action byte ends reception with CommStatus 2 and an invalid-frame
                    // exception.
                    default:
                        Globals.Logger.Log(LogMessageType.Error, "ATByte -> PCD_INVALID");
                        m_PlgRequest.CommStatus = 2;
                        m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_End;
                        PcdException PcdEx = new PcdException("ATByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nAT byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }

            }
            catch (PcdException PcdEx)
            {
                // Framing errors are logged and passed up. Other exceptions below are only logged,
                // and true is returned with the phase unchanged.
                Globals.Logger.Log(LogMessageType.Error, "ATByte -> Communication Error:{0}", PcdEx.Message);
                throw PcdEx;
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "ATByte -> Error:{0}", ex.Message);
            }
            return true;
        }

        // -----------------------------------------------------------------
        protected override bool AckNak1Byte(byte b)
        {
            // The first ack/nak byte is folded into the CRC and becomes the high byte of the code:
            // 0x12 gives 0x1200.
            Globals.Logger.Log(LogMessageType.Debug, "AckNak1Byte b={0:X2}", b);
            try
            {
                m_Crc = Util.SCCrc16(m_Crc, b);
                m_AckNakCode = b;
                m_AckNakCode <<= 8;
                m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_AckNak2;
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "AckNak1Byte -> Error:{0}",ex.Message);
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected override bool AckNak2Byte(byte b)
        {
            // The second byte fills the low byte (0x1200 | 0x34 = 0x1234), and the CRC follows
            // directly with no data field. m_bAckNak is set only now, so CheckCheckSum sees a NAK
            // only after both bytes arrived.
            Globals.Logger.Log(LogMessageType.Debug, "AckNak2Byte b={0:X2}", b);
            try
            {
                m_Crc = Util.SCCrc16(m_Crc, b);
                m_AckNakCode |= b;
                m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_High;
                m_bAckNak = true;
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "AckNak2Byte -> Error:{0}", ex.Message);
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected override bool LengthByte(byte b)
        {
            Globals.Logger.Log(LogMessageType.Debug, "LengthByte b={0:X2}", b);
            m_Crc = Util.SCCrc16(m_Crc, b);
            // The length byte is folded into the CRC as received, even when it is a DLE. A DLE
            // means the real length arrives escaped in the next byte, which DLESize handles.
            if (b == Constants.PCD_PROT_DLE)
            {
                m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_DLESize;
            }
            else
            {
                // The length byte is stored in the answer buffer ahead of the data, so m_RxCount
                // counts it too. For example, b = 5 gives m_RxCount 6, and the data phase ends
                // when the index reaches 6.
                m_ByteBuffer[m_ByteBufferIndex] = b;
                m_ByteBufferIndex++;
                m_RxCount = (int)(b + 1) % 256;

                if (m_RxCount > 1)
                {
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_Data;
                }
                else if (m_RxCount == 1)
                {
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_High; // Ignore data phase: some devices may not report data phase in this case!

                }
                else
                {
                    // Reached only for b = 0xFF: 0xFF + 1 = 256 wraps to 0, so this length is
                    // treated like an empty data field.
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_High;
                }
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected bool DLESize(byte b)
        {
            // Decodes an escaped length byte. The escape code is folded into the CRC as received,
            // while the buffer gets the decoded value and m_RxCount becomes that value plus one,
            // the same rule LengthByte uses.
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_DLE_FRAMESTART:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_ByteBuffer[m_ByteBufferIndex] = Constants.PCD_PROT_FRAMESTART;
                        m_ByteBufferIndex++;
                        m_RxCount = Constants.PCD_PROT_FRAMESTART + 1;
                        break;

                    case Constants.PCD_PROT_DLE_DLE:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_ByteBuffer[m_ByteBufferIndex] = Constants.PCD_PROT_DLE; 
                        m_ByteBufferIndex++;
                        m_RxCount = Constants.PCD_PROT_DLE + 1;
                        break;

                    default:
                        PcdException PcdEx = new PcdException("DLESize", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nDLESize byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }
                // Unlike LengthByte, no check for a short length is made here; the data phase
                // always follows.
                m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_Data;
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "DLESize -> Communication Error:{0}", PcdEx.Message);
                throw PcdEx;
            }
            return true;
        }

        // -----------------------------------------------------------------
        protected override bool DataByte(byte b)
        {
            // Takes one data byte. Bytes are folded into the CRC in their escaped wire form,
            // including the DLE itself, while only decoded values are stored in the buffer.
            try
            {
                switch (b)
                {
                        // Error: Unexpected frame start byte
                    case Constants.PCD_PROT_FRAMESTART:
                        PcdException PcdEx = new PcdException("DataByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nDataByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;

                        // DLE byte: decode with next byte
                    case Constants.PCD_PROT_DLE:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_DLEByte;
                        break;

                        // default: store data
                    default:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_ByteBuffer[m_ByteBufferIndex] = b;
                        m_ByteBufferIndex++;
                        break;
                }

                // Data phase complete?
                if (m_ByteBufferIndex == m_RxCount)
                {
                    // Once the buffer index reaches m_RxCount, which includes the length byte when
                    // one was read, the two CRC bytes follow. A DLE stores nothing, so the count
                    // only advances when DLEByte decodes the next byte.
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_High;
                }

            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "DataByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected bool DLEByte(byte b)
        {
            // Handles the byte after a DLE in the data field. The escape code is folded into the
            // CRC and its decoded value is stored; the phase then returns to data unless the count
            // has been reached.
            Globals.Logger.Log(LogMessageType.Debug, "DLEByte b={0:X2}", b);
            try
            {
                switch (b)
                {
                    // Framestart DLE 
                    case Constants.PCD_PROT_DLE_FRAMESTART:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_ByteBuffer[m_ByteBufferIndex] = Constants.PCD_PROT_FRAMESTART;
                        m_ByteBufferIndex++;
                        break;

                    // DLE DLE
                    case Constants.PCD_PROT_DLE_DLE:
                        m_Crc = Util.SCCrc16(m_Crc, b);
                        m_ByteBuffer[m_ByteBufferIndex] = Constants.PCD_PROT_DLE;
                        m_ByteBufferIndex++;
                        break;

                    default:
                        PcdException PcdEx = new PcdException("DLEByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nDLEByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }

                // Data phase complete?
                if (m_ByteBufferIndex == m_RxCount)
                {
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_High;
                }
                else
                {
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_Data;
                }
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "DLEByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

        // -----------------------------------------------------------------
        protected override bool CRCHighByte(byte b)
        {
            // Reads the high CRC byte. CRC bytes are never folded into m_Crc, because they are
            // compared against it.
            Globals.Logger.Log(LogMessageType.Debug, "CRCHighByte b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_FRAMESTART:
                        PcdException PcdEx = new PcdException("CRCHighByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nCRCHighByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;

                    case Constants.PCD_PROT_DLE:
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_CRCHighDleByte;
                        break;

                    default:
                        // Assigning instead of OR-ing clears any earlier value: 0xAB gives m_RxCrc
                        // 0xAB00.
                        m_RxCrc = (ushort)(b << 8);
                        m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_Low;
                        break;
                }
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "CRCHighByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected bool CRCHighDleByte(byte b)
        {
            // Decodes an escaped high CRC byte, then stores it and moves to the low byte, the same
            // way CRCHighByte does for an unescaped byte.
            Globals.Logger.Log(LogMessageType.Debug, "CRCHighDleByte b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_DLE_FRAMESTART:
                        b = Constants.PCD_PROT_FRAMESTART;
                        break;

                    case Constants.PCD_PROT_DLE_DLE:
                        b = Constants.PCD_PROT_DLE;
                        break;

                    default:
                        PcdException PcdEx = new PcdException("CRCHighDleByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nCRCHighDleByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }

                m_RxCrc = (ushort)(b << 8);
                m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_CRC_Low;
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "CRCHighDleByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }


        // -----------------------------------------------------------------
        protected override bool CRCLowByte(byte b)
        {
            // Reads the low CRC byte and finishes the frame. It returns false after that, and true
            // only when a DLE passes the value to CRCLowDleByte.
            Globals.Logger.Log(LogMessageType.Debug, "CRCLowByte b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_FRAMESTART:
                        PcdException PcdEx = new PcdException("CRCLowByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nCRCLowByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;

                  case Constants.PCD_PROT_DLE:
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_CRCLowDleByte;
                        return true;

                    default:
                        // Completes the received CRC: 0xAB00 | 0xCD = 0xABCD.
                        m_RxCrc = (ushort)(m_RxCrc | b);

                        // Compare CRCs 
                        CheckCheckSum();

                        // Copy to response buffer
                        CopyToAnswer();
                        // CheckCheckSum throws on a CRC mismatch or a nonzero ack/nak code. So the
                        // answer is copied and the phase set to End only when the CRC matched and
                        // no NAK was seen.
                        m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_End;
                        break;
                }
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "CRCLowByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and swallowed; false is still returned, and the
                // phase may not have reached End.
                Globals.Logger.Log(LogMessageType.Error, "CRCLowByte -> Error:{0}", ex.Message);
            }
            return false;
        }

        // -----------------------------------------------------------------
        protected bool CRCLowDleByte(byte b)
        {
            // Decodes an escaped low CRC byte and completes the frame as CRCLowByte does. Unlike
            // CRCLowByte, only PcdException is caught here, so other exceptions propagate to the
            // caller.
            Globals.Logger.Log(LogMessageType.Debug, "CRCLowDleByte b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_DLE_FRAMESTART:
                        b = Constants.PCD_PROT_FRAMESTART;
                        break;

                    case Constants.PCD_PROT_DLE_DLE:
                        b = Constants.PCD_PROT_DLE;
                        break;

                    default:
                        PcdException PcdEx = new PcdException("CRCLowDleByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nCRCLowDleByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }

                m_RxCrc = (ushort)(m_RxCrc | b);

                // Compare CRCs 
                CheckCheckSum();

                // Copy to response buffer
                CopyToAnswer();
                m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_End;
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "CRCLowByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return false;
        }


        // -------------------------------------------------------------------
        protected virtual bool TlgLByte(byte b)
        {
           // Reads the SDM telegram length. Like the other SDM fields, it is not folded into the
           // CRC, and a DLE passes the value on to TlgLDleByte.
           Globals.Logger.Log(LogMessageType.Debug, "TlgL b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_FRAMESTART:
                        PcdException PcdEx = new PcdException("TlgLByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nTlgLByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;

                    case Constants.PCD_PROT_DLE:
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_SDM_TlgLDleByte;
                        break;

                    default:
                        m_SDM_TlgL = b;
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_SDM_Seq;
                        break;
                }
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "TlgLByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected bool TlgLDleByte(byte b)
        {
            // Stores the decoded telegram length and moves on to the sequence byte; an unknown
            // escape code is an invalid frame.
            Globals.Logger.Log(LogMessageType.Debug, "TlgLDleByte b={0:X2}", b);
            try
            {
               switch (b)
                {
                    case Constants.PCD_PROT_DLE_FRAMESTART:
                        m_SDM_TlgL = Constants.PCD_PROT_FRAMESTART;
                        break;

                    case Constants.PCD_PROT_DLE_DLE:
                        m_SDM_TlgL = Constants.PCD_PROT_DLE;
                        break;

                    default:
                        PcdException PcdEx = new PcdException("TlgLDleByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nTlgLDleByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }

                m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_SDM_Seq;
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "TlgLDleByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected virtual void HandleSequenceByte(byte b)
        {
            // The sequence number is checked only when the open data mode is Program; in any other
            // mode every value passes.
            if (m_PlgRequest.iPcdOpenData.DataMode == DataMode.Program)
            {
                // The expected value comes from the serial link and is one higher when the
                // request's data-mode bits select Program. For example, GetSequence returning 7
                // makes 8 the only accepted byte.
                byte seq = m_SerialComm.GetSequence(false);
                if ((m_PlgRequest.iRequest.Flags & Constants.PCD_REQ_DATAMODE_MASK) == Constants.PCD_REQ_DATAMODE_PROGRAM)
                {
                    seq++;
                }
                if (b != seq)
                {
                    Globals.Logger.Log(LogMessageType.Error, "SerialDispatcher: HeaderBytes -> Sequence mismatch:Snd:{0}:Rcv:{1}", seq, b);
                    // A mismatch ends reception with CommStatus 2 before the exception is thrown.
                    m_DispatchPhase = (int)EPlgDispatchPhases.DISPPlg_End;
                    m_PlgRequest.CommStatus = 2;
                    PcdException PcdEx = new PcdException("HeaderBytes", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                "Sequence number mismatch!\nReceived:" + b.ToString() + "\nExpected:" + seq.ToString(),
                                "");
                    throw PcdEx;

                }
            }
            // On success the dispatcher returns to waiting for the next frame start.
            m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_FSByte;
        }

        // -------------------------------------------------------------------
        protected virtual bool SeqByte(byte b)
        {
            // Reads the SDM sequence byte and passes it to HandleSequenceByte, which can throw; a
            // DLE passes it on to SeqDleByte instead.
            Globals.Logger.Log(LogMessageType.Debug, "Seq b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_FRAMESTART:
                        PcdException PcdEx = new PcdException("SeqByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nSeqByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;

                    case Constants.PCD_PROT_DLE:
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_SDM_SeqDleByte;
                        break;

                    default:
                        m_SDM_Seq = b;
                        this.HandleSequenceByte(m_SDM_Seq);
                        m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_FSByte;
                        break;
                }
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "SeqByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

        // -------------------------------------------------------------------
        protected bool SeqDleByte(byte b)
        {
            // Decodes an escaped sequence byte and checks the decoded value, not the escape code,
            // through HandleSequenceByte.
            Globals.Logger.Log(LogMessageType.Debug, "SeqDle b={0:X2}", b);
            try
            {
                switch (b)
                {
                    case Constants.PCD_PROT_DLE_FRAMESTART:
                        m_SDM_Seq = Constants.PCD_PROT_FRAMESTART;
                        this.HandleSequenceByte(m_SDM_Seq);
                        break;

                    case Constants.PCD_PROT_DLE_DLE:
                        m_SDM_Seq = Constants.PCD_PROT_DLE;
                        this.HandleSequenceByte(m_SDM_Seq);
                        break;

                    default:
                        PcdException PcdEx = new PcdException("SeqDleByte", ErrorCode.E_COMM_INVALIDSBUSFRAME,
                                    "Invalid SBus Frame!\nSeqDleByte byte: " + b.ToString(),
                                    "");
                        throw PcdEx;
                }
                m_DispatchPhase = (int)ESerialDispatchPhases.DISPSerial_FSByte;
            }
            catch (PcdException PcdEx)
            {
                Globals.Logger.Log(LogMessageType.Error, "SeqDleByte -> Communication Error:{0}", PcdEx.Message);

                throw PcdEx;
            }
            return true;
        }

    }
}
