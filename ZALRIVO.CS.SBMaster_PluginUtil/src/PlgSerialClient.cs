/*
 * Drives one serial port for request-and-response exchanges. Connect opens the port at the
 * requested baud rate with 8 data bits, no parity, one stop bit and no handshake. Send clears
 * pending input and writes a request, and Receive then blocks the calling thread, passing each
 * burst of bytes to the receive callback until the dispatching flag is cleared or the total
 * timeout runs out, when the no-response callback fires. The port's DataReceived event only
 * signals a shared ManualResetEvent, so all reading happens on the thread running Receive, while
 * port errors go straight to the error callback.
 */
using System;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using System.Threading;
using System.IO.Ports;
using ZALRIVO.CS.SBUtils;


namespace ZALRIVO.CS.SBMaster_PluginUtil
{
    public class PlgSerialClient : IDisposable
    {
        /// <summary>
        /// Starts unsignalled; set by OnDataReceived on the port's event thread, then waited on and
        /// reset by Receive.
        /// </summary>
        private ManualResetEvent  m_WaitDataEvt;
        private IPcdOpenData m_IPcdOpenData;
        private SerialPort m_SerialPort;
        private byte[] m_DataBuffer;
        private int m_NoResponseTimeout;
        private bool m_Disposed;
        /// <summary>
        /// Loop condition for Receive, accessed through IsDispatching under a lock so the receive
        /// callback or another thread can end the loop.
        /// </summary>
        private bool m_IsDispatching;

        //The following delegates are used to report serial port event.
        public delegate void OnReceiveDelegate(byte[] aBytes, int aCount);
        public delegate void OnNoResponseDelegate();
        public delegate void OnPortErrorDelegate(int ErrorCode, string ErrorMsg);
        //to call back function in PlgSerialClient if any serial port event is detected
        private OnReceiveDelegate m_OnReceive;
        private OnNoResponseDelegate m_OnNoResponse;
        private OnPortErrorDelegate m_OnSerialPortError;

        public PlgSerialClient(OnReceiveDelegate OnReceive, OnNoResponseDelegate OnNoResponse, OnPortErrorDelegate OnPortError)
        {
            try
            {
                this.m_OnReceive = OnReceive;
                this.m_OnNoResponse = OnNoResponse;
                this.m_OnSerialPortError = OnPortError;
                m_WaitDataEvt = new ManualResetEvent(false);
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "PlgSerialClient -> Error:{0}", E.Message);
            }
        }
        /// <summary>
        /// The finalizer path releases only the serial port; the wait event is released only
        /// through Dispose.
        /// </summary>
        ~PlgSerialClient()
        {
            try
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.Close();
                    m_SerialPort.Dispose();
                    m_SerialPort = null;
                }
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "~PlgSerialClient -> Error:{0}", E.Message);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.m_Disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    try
                    {
                        if (m_SerialPort != null)
                        {
                            m_SerialPort.Close();
                            m_SerialPort.Dispose();
                            m_SerialPort = null;
                        }
                        // An exception in either release is logged with one generic message, and
                        // the object is still marked disposed, so a later Dispose call does
                        // nothing.
                        if (this.m_WaitDataEvt != null)
                        {
                            m_WaitDataEvt.Close();
                            m_WaitDataEvt = null;
                        }

                    }
                    catch
                    {
                        Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "COM Port Error: Fail to Close!");
                    }
                }
                
                // Note disposing has been done.
                m_Disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Closes and drops the port but leaves the wait event and the disposed flag alone, so
        /// Connect can open a fresh port afterwards; failures are ignored.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.Close();
                    m_SerialPort.Dispose();
                    m_SerialPort = null;
                }
            }
            catch
            {
            }
        }
        public void Connect(IPcdOpenData aIPcdOpenData)
        {
            // Stored before the early return, so the open data is replaced even when an already
            // open port is kept.
            m_IPcdOpenData = aIPcdOpenData;
			try
			{
                // An open port is reused as is; a port that exists but is closed is replaced by a
                // new instance rather than reopened.
                if (m_SerialPort != null && m_SerialPort.IsOpen)
                    return;

                m_SerialPort = new SerialPort(m_IPcdOpenData.SerialPortName);
                m_SerialPort.BaudRate = (int)m_IPcdOpenData.BaudRate;
                m_SerialPort.DataBits = 8;
                m_SerialPort.Parity = Parity.None;
                m_SerialPort.StopBits = StopBits.One;
                m_SerialPort.DtrEnable = false;
                m_SerialPort.Handshake = Handshake.None;
                m_SerialPort.RtsEnable = false;
                // Handlers are attached before Open so that no data or error event raised after
                // opening is missed.
                m_SerialPort.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
                m_SerialPort.ErrorReceived += new SerialErrorReceivedEventHandler(OnSerialPortError);
                try
                {
                    // A threshold of one raises DataReceived as soon as any byte is buffered; if
                    // setting it fails, the port's default threshold is kept.
                    m_SerialPort.ReceivedBytesThreshold = 1;
                }
                catch { }
                m_SerialPort.Open();
            }
            catch(Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "PlgSerialClient:Connect -> Error:{0}", E.Message);
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "PlgSerialClient:Connect -> Error:{0}", E);
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "PlgSerialClient:Connect -> InnerError:{0}", E.InnerException);

                // When the failure came before the SerialPort was built, the name is taken from
                // the open data instead.
                string portName = (m_SerialPort != null) ? m_SerialPort.PortName : m_IPcdOpenData.SerialPortName;
				PcdException Exception = new PcdException("Connect", ErrorCode.SYSERR, "Serial Port Open failed!\n" + portName, E);
				throw(Exception);
            }

        }
        public bool IsConnected
        {
            get { return m_SerialPort.IsOpen; }
        }
        /// <summary>
        /// Failures other than PcdException are logged and swallowed in SenderRun and here, so the
        /// caller is not told that a write failed.
        /// </summary>
        public void Send(byte[] aBuffer)
        {
            try
            {
                m_DataBuffer = aBuffer;
                this.SenderRun();
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "Send -> Error:{0}", E.Message);
            }
        }
        /// <summary>
        /// The timeout is one deadline counted from entry, not per burst: with iTimeout 500 and
        /// data arriving at 200 ms, the next wait is about 300 ms, and when the remaining time
        /// reaches zero the no-response callback fires even if bytes were received earlier.
        /// </summary>
        public void Receive(int iBufferSize, int iTimeout)
        {
            DateTime dtlast = DateTime.Now;
            // Raised on entry, overwriting any earlier false; clearing it later ends the loop
            // after the current wait without calling the no-response callback.
            IsDispatching = true;
            //if IsDispatching = false, this loop is going to stop
            //ReadTimeout for SerialPort maybe the problem for small timeout value.
            while (IsDispatching)
            {
                bool doTimeout = false;
                TimeSpan ts = DateTime.Now - dtlast;
                int alreadyTouse = (int)ts.TotalMilliseconds;
                int timeToWait = iTimeout - alreadyTouse;
                if (timeToWait > 0)
                {
                    //wait for data, if timeout elapsed, do doTimeout
                    if (m_WaitDataEvt.WaitOne(timeToWait, false))
                    {
                        // Reset comes before reading, so bytes arriving during the read set the
                        // event again and are collected on the next pass instead of being missed.
                        m_WaitDataEvt.Reset();
                        try
                        {
                            // Reads only what is buffered at this moment; the count can be zero
                            // when an earlier pass already took the bytes, and the callback is
                            // then skipped.
                            int n = m_SerialPort.BytesToRead;
                            byte[] buf = new byte[n];
                            m_SerialPort.Read(buf, 0, n);
                            if (this.m_OnReceive != null && buf.Length > 0)
                                this.m_OnReceive(buf, buf.Length);//read data and call back onreceive function
                        }
                        catch (Exception E)
                        {
                            // This catch also receives exceptions thrown by the receive callback
                            // and reports them as a read failure.
                            Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "Receive -> Error:{0}", E.Message);
                            PcdException Exception = new PcdException("Receive", ErrorCode.COMMFAIL, "Read failed!", E.Message);
                            throw (Exception);
                        }
                    }
                    else
                        doTimeout = true;
                }
                else
                    doTimeout = true;


                // Reached when the wait expires or no time is left; this is the only path that
                // calls the no-response callback.
                if (doTimeout)
                {
                    try
                    {
                        if (this.m_OnNoResponse != null)
                            m_OnNoResponse();//callback, no response handler
                    }
                    catch (Exception E)
                    {
                        Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "Receive -> Exception occured in OnNoResponse handler, Error:{0}", E.Message);
                        PcdException Exception = new PcdException("Receive", ErrorCode.COMMFAIL, "Exception occured in OnNoResponse handler!", E.Message);
                        throw (Exception);
                    }
                    // Ends the loop after a timeout even though IsDispatching is still true.
                    break;
                }

            }//end of while

        }
        #region at the moment, for serial port
        /// <summary>
        /// Port names come from the system, and each number is parsed from the text after the
        /// name's prefix.
        /// </summary>
        public void GetPluginPorts(out int[] oPluginPorts, out string[] oPluginPortNames)
        {
            oPluginPortNames = SerialPort.GetPortNames();
            if (oPluginPortNames == null)
            {
                oPluginPorts = null;
                return;
            }

            try
            {
                oPluginPorts = new int[oPluginPortNames.Length];
                for (int i = 0; i < oPluginPortNames.Length; ++i)
                {
                    // For example "COM12" gives "12" and port 12; a "/dev/ttyS1" name instead
                    // takes the text after its nine-character prefix and adds one, giving port 2.
                    string numOnly = oPluginPortNames[i].Substring(3, oPluginPortNames[i].Length - 3);
                    // Mono names port n /dev/ttyS(n-1), as PcdOpenData.SerialPortName maps it back
                    int portNum = oPluginPortNames[i].StartsWith("/dev/ttyS") ? int.Parse(oPluginPortNames[i].Substring(9)) + 1 : int.Parse(numOnly);
                    oPluginPorts[i] = portNum;
                }
            }
            catch (Exception)
            {
                // A name that is too short or not numeric after its prefix nulls both arrays
                // rather than returning a partial list.
                oPluginPortNames = null;
                oPluginPorts = null;
            }
        }
        public bool IsDispatching
        {
            // Locks on the instance itself, shared between the thread in Receive and whichever
            // thread clears the flag.
            get { lock(this) { return m_IsDispatching; } }
            set { lock(this) { m_IsDispatching = value; } }
        }

        /// <summary>
        /// Always reports error code 0, with the event arguments' ToString text as the message.
        /// </summary>
        private void OnSerialPortError(object sender, SerialErrorReceivedEventArgs e)
        {
            if (this.m_OnSerialPortError != null)
                this.m_OnSerialPortError(0, e.ToString());
        }
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            m_WaitDataEvt.Set();//resume that receive thread
        }

        /// <summary>
        /// DiscardInBuffer drops unread input before the write, so bytes left from an earlier
        /// exchange are not taken as the answer to this request.
        /// </summary>
        private void SenderRun()
        {
            try
            {
                m_SerialPort.DiscardInBuffer();
                m_SerialPort.Write(m_DataBuffer, 0, m_DataBuffer.Length);
            }
            catch (PcdException PcdExp)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "SenderRun -> Communication Error:{0}", PcdExp.Message);
                throw PcdExp;
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "SenderRun -> Error:{0}", E.Message);
            }

        }
        #endregion
    }
}
