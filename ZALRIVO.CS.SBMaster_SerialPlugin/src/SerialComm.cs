/*
 * Sends request telegrams to a serial device and waits for the reply. IComm.FormatTelegram stores
 * the request in m_PlgRequest and builds the frame; IComm.Send must come after it, because it
 * reads the port, station and expected reply size from that stored request. Send opens the port,
 * writes the frame, primes the SerialDispatcher and starts a receive, then blocks on the request.
 * Incoming bytes reach the dispatcher through the DispatchByte override. A sequence byte kept
 * across calls numbers secure-mode frames.
 */
using System;
using System.IO.Ports;

using ZALRIVO.CS.SB_PluginUtils;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Util;
namespace ZALRIVO.CS.SBMaster_SerialPlugin
{
	public class SerialComm : PlgComm, IComm
	{
		#region Private Variables
        PlgSerialClient m_CommSerial;
	    SerialDispatcher m_Dispatcher;
        /// <summary>
        /// Sequence counter shared by every secure frame this instance formats; only GetSequence
        /// changes it.
        /// </summary>
        private Byte m_SbusSequence = 0;
        #endregion

		#region Constructor/Destructor
        public SerialComm()
        {
            // A failure here is only logged, so the object can still be built with m_CommSerial or
            // m_Dispatcher left null.
            try
            {
                // The client reports data, timeouts and errors through these three callbacks.
                m_CommSerial = new PlgSerialClient(OnReceive, OnNoResponse, OnError);
                m_Dispatcher = new SerialDispatcher(this);
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "SerialComm -> Error:{0}", ex.Message);
            }
        }

        ~SerialComm()
        {
            try
            {
                // Exceptions are logged rather than allowed to leave the finalizer.
                Dispose(false);
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "~SerialComm -> Error:{0}", ex.Message);
            }
        }

        #endregion

        #region CABP Virtual Function Overides
        protected override void Receive(int aBufferSize, int aTimeout)
        {
            m_CommSerial.Receive(aBufferSize, aTimeout);
        }

        protected override void DeviceErrorHandling()
        {
            //nothing here
        }

        protected override bool DispatchByte(byte b)
        {
            return m_Dispatcher.DispatchByte(b);
        }

        protected override void DispatchTerminated()
        {
            // Clears the client's dispatching flag once the dispatcher has finished with a reply.
            m_CommSerial.IsDispatching = false;
        }

        protected override void CleanUp()
        {
            try
            {
                // A failed close is logged and not rethrown, so cleanup still completes.
                m_CommSerial.Dispose();
            }
            catch
            {
                Globals.Logger.Log(LogMessageType.Error, ("COM Port Error: Fail to Close!"));
            }
        }
       
        #endregion

        #region Protected Virtual functions
        protected virtual byte CalcSize(byte[] iBytes)
        {
            // Counts every byte except 0xC5; for the bytes 01 C5 02 the result is 2.
            byte size = 0;
            foreach (byte b in iBytes)
            {
                if (b != (byte)0xC5)
                {
                    size++;
                }
            }
            if (size == 17)
                return size;
            return size;
        }

        protected override byte[] FormatTelegram(PlgRequest aRequest)
        {
            // Builds a plain frame first: 0xB5, 0x00, station, telegram, then a CRC over these.
            byte[] bytes = null;
            try
            {
                PlgTxBuffer txBuffer = null;
                txBuffer = new PlgTxDataModeBuffer();
                txBuffer.Push(0xB5);
                txBuffer.Push(0x00);
                txBuffer.Push((byte)aRequest.iPcdOpenData.SBusStation);
                txBuffer.Push(aRequest.Telegram);
                txBuffer.CRC();
                bytes = txBuffer.GetBytes();
                // Secure mode wraps the finished plain frame inside a second buffer, with a header
                // before it.
                if (aRequest.iPcdOpenData.DataMode == DataMode.Secure)
                {
                    txBuffer = new PlgTxSecureDataModeBuffer();
                    txBuffer.Push(0xB5);
                    txBuffer.Push(0x10);
                    // The length byte is the plain frame's size without its 0xC5 bytes, as
                    // computed by CalcSize.
                    txBuffer.Push(CalcSize(bytes));
                    // Only the first attempt (RetryCnt 0) advances the sequence, so every retry
                    // carries the same number as the first send.
                    txBuffer.Push(GetSequence(aRequest.RetryCnt == 0));
                    txBuffer.Push(bytes);
                    bytes = txBuffer.GetBytes();
                }
                return bytes;
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "FormatTelegram -> Error:{0}", ex.Message);
                // The error is logged here and then passed on to the caller.
                throw ex;
            }
        }
        #endregion
        public byte GetSequence(bool bIncrement)
        {
            // When bIncrement is false, the current value is returned unchanged.
            if (bIncrement)
            {
                m_SbusSequence++;
                // The values 0xC5 and 0xB5 are never used as sequence numbers: 0xC4 moves straight
                // to 0xC6, and 0xB4 moves to 0xB6.
                if (m_SbusSequence == 0xC5 || m_SbusSequence == 0xB5)
                {
                    m_SbusSequence++;
                }
            }
            return m_SbusSequence;
        }
		#region IComm Members
        byte[] IComm.FormatTelegram(PlgRequest aRequest)
        {
            byte[] bytes = null;
            try
            {
                // Send later reads this stored request, so this call must come first.
                m_PlgRequest = aRequest;
                bytes = FormatTelegram(aRequest);
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "FormatTelegram -> Error:{0}", ex.Message);
                PcdException pex = new PcdException("FormatTelegram", ErrorCode.ErrorUnknown, "Cannot Format the Telegram", ex);
                throw pex;
            }

            return bytes;
        }
        /// <summary>
        /// Sends PCD's Service telegram
        /// </summary>
        void IComm.Send(byte[] aFrame)
        {
            // A disposed instance ignores the send without raising an error.
            if (m_Disposed)
            {
                return;
            }
            string msg;
            string msgRx;

            try
            {
                m_Frame = aFrame;

                try
                {
                    m_CommSerial.Connect(m_PlgRequest.iPcdOpenData);
                }
                catch
                {
                    msg = string.Format(null, "Cannot open port {0}", m_PlgRequest.iPcdOpenData.SerialPortName);
                    Globals.Logger.Log(LogMessageType.Error, msg);
                    // The open and write failures become PcdExceptions, which the outer catch
                    // wraps again.
                    throw new PcdException("SerialComm.Send", ErrorCode.ErrorUnknown, msg, "");
                }

                try
                {
                    m_CommSerial.Send(m_Frame);
                }
                catch
                {
                    msg = string.Format(null, "Serial Port Error: Fail to Send to {0}", m_PlgRequest.iPcdOpenData.SerialPortName);
                    Globals.Logger.Log(LogMessageType.Error, msg);
                    throw new PcdException("SerialComm.Send", ErrorCode.ErrorUnknown, msg, "");
                }
                Globals.Logger.Log(LogMessageType.Debug, "Send to -> {0}, SBusStn:{1}", m_PlgRequest.iPcdOpenData.SerialPortName, m_PlgRequest.iPcdOpenData.SBusStation);
                Globals.Logger.Log(LogMessageType.DebugDetail, "> {0}", new HexFormater(m_Frame));
                // Prepares the dispatcher for this request, telling it how many reply bytes to
                // expect.
                m_Dispatcher.InitDispatcher(ref m_PlgRequest, m_PlgRequest.iRequest.RxCount);
                // If the top four bits of Flags equal 3, the receive runs with a timeout of 0. For
                // example, 0x30000001 gives 0, and 0x10000000 uses NoResponseTimeout.
                if (((long)m_PlgRequest.iRequest.Flags & 0xF0000000L) != 0x30000000L)
                {
                    m_CommSerial.Receive(1024, m_PlgRequest.iPcdOpenData.NoResponseTimeout);
                }
                else
                {
                    m_CommSerial.Receive(1024, 0);//Timeout 0
                }

                // Blocks until the request is signalled.
                m_PlgRequest.WaitOne();
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "Send -> Error:{0}", ex.Message);
                PcdException pex = new PcdException("Send", ErrorCode.ErrorUnknown, "Cannot Send the telegram", ex);
                throw pex;
            }
        }


        void IComm.Unload()
        {
            // Skips disposal when the plugin is already disposed.
            if (m_Disposed)
            {
                return;
            }
            try
            {
                base.Dispose();
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.Error, "Close -> Error:{0}", ex.Message);
                PcdException pex = new PcdException("Unload", ErrorCode.ErrorUnknown, "Cannot Unload the plugin", ex);
                throw pex;
            }
        }

        void IComm.ClosePort(IPcdOpenData aIPcdOpenData)
        {
            // The open-data argument is ignored; the client's port is closed.
            m_CommSerial.ClosePort();
        }
        #endregion

        #region IPlugin Members


        void IComm.GetPluginPorts(out Int32[] oPorts, out string[] oPortNames)
        {
            // The port numbers and names come straight from the serial client.
            m_CommSerial.GetPluginPorts(out oPorts, out oPortNames);
        }
        #endregion
    }
}
