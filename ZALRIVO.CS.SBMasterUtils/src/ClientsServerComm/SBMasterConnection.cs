using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using ZALRIVO.CS.Core.Interfaces.Logger;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

using ZALRIVO.CS.SBMasterUtils.ClientsServerComm;

namespace ZALRIVO.CS.SBMasterUtils.ClientsServerComm
{
    /// <summary>
    /// This is a programming interface for SBus communication via specific interfaces.
    /// 
    /// </summary>
    public class SBMasterConnection : ISBMasterConnection
    {
        /// <summary>
        /// Static constant for infinite send/receive timeout; the thread will never timeout.
        /// </summary>
        public const int INFINIT_TRANSACTION_TIMEOUT = Timeout.Infinite;
        /// <summary>
        /// Static constant for the default transaction timeout.
        /// </summary>
        public const int DEFAULT_TRANSACTION_TIMEOUT = 30000;
        /// <summary>
        /// private field for Pcdconn.
        /// </summary>
        private int m_Pcdconn;
        /// <summary>
        /// private field for TransactionTimeout.
        /// </summary>
        private int m_TransactionTimeout = DEFAULT_TRANSACTION_TIMEOUT;
        /// <summary>
        /// private field for the SBMaster client.
        /// </summary>
        private ISBMasterClient_ConnectionIfc m_SBMasterClient;

        /// <summary>
        /// Property Connected.
        /// </summary>
        public bool Connected
        {
            get { return m_Pcdconn != 0; }
        }

        /// <summary>
        /// This constructor initializes a connection by using an existing ISBMasterClient object.
        /// <param name="iISBMasterClient">ISBMasterClient object </param>
        /// </summary>
        public SBMasterConnection(ISBMasterClient_ConnectionIfc iISBMasterClient)
        {
            m_SBMasterClient = iISBMasterClient;
        }
        /// <summary>
        /// Thread safe set Pcdconn
        /// </summary>
        /// <param name="iPcdConn"></param>
        protected void SetPcdConn(int iPcdConn)
        {
            lock (this)
            {
                m_Pcdconn = iPcdConn;
            }
        }

        /// <summary>
        /// Property for the Master client object.
        /// </summary>
        public ISBMasterClient_ConnectionIfc SBMasterClient
        {
            get { return m_SBMasterClient; } 
        }
        /// <summary>
        /// getter returning the pcdconn
        /// </summary>
        public int PcdConn
        {
            get { lock (this) { return m_Pcdconn; } }
        }
        /// <summary>
        /// getter/setter for transaction timeout in milliseconds.
        /// A value of Timeout.Infinite (-1) will wait forever
        /// </summary>
        public int TransactionTimeout 
        { 
            get { lock(this){  return m_TransactionTimeout; } } 
            set { lock (this) { m_TransactionTimeout = value; } } 
        }
        /// <summary>
        /// Gets all serial ports provided by the master.
        /// This will list all serial ports (e.g com1) existing on the target system,
        /// even if they are not physically open. 
        /// Note: this is a sb's dialect, meaningfull only for stand alone masters.
        /// </summary>
        /// <returns>an int array, one for each serial port found</returns>
        public int[] GetSerialPorts()
        {
            SBMasterClient.Logger.Log(LogMessageType.LMTTrace, "{0} get serial ports", "GetSerialPorts");

            IRequest request = new CRequest(RequestType.PCDMaster, 0, 0, null);
            CRequestBuilderEx builder = new CRequestBuilderEx(request);

            builder.push((short)1);
            builder.push(3);
            // update request data 
            builder.update();
            // send request 
            IRequest reply = SBMasterClient.SendRequest(this, request);
            int m_errorCode = 0;
            CRequestDecoderEx decoder = new CRequestDecoderEx(reply);
            decoder.pop(ref m_errorCode);
            int[] serialPortList;
            decoder.pop(out serialPortList);
            return serialPortList;
        }
        /// <summary>
        /// Returns a map of all USB-attached (Smartbuses) devices by their serialnumber.
        /// </summary>
        /// <returns>a map of sbus-addresses (DIL switch) by serialnumber</returns>
        public Dictionary<String, int> GetUSBDevices()
        {
            SBMasterClient.Logger.Log(LogMessageType.LMTTrace, "{0} get usb devices", "GetUSBDevices");

            IRequest request = new CRequest(RequestType.PCDMaster, 0, 0, null);
            CRequestBuilderEx builder = new CRequestBuilderEx(request);

            builder.push((short)1);
            builder.push(4);
            // update request data 
            builder.update();
            // send request 
            IRequest reply = SBMasterClient.SendRequest(this, request);
            int m_errorCode = 0;
            CRequestDecoderEx decoder = new CRequestDecoderEx(reply);
            decoder.pop(ref m_errorCode);
            int[] sbus_addresses;
            decoder.pop(out sbus_addresses);
            String[] serialnumbers;
            decoder.pop(out serialnumbers);
            if (sbus_addresses == null || serialnumbers == null || sbus_addresses.Length != serialnumbers.Length) 
            {
                throw new PcdException("GetUSBDevices", ErrorCode.InvalidArgument, "serialnumber and sbus-address lists don't match", "");
            }
            var ret = new Dictionary<String, int>(serialnumbers.Length);
            for(int i = 0; i < serialnumbers.Length; i++) 
            {
                ret.Add(serialnumbers[i], sbus_addresses[i]);
            }
            return ret;
        }
        #region pcd_com_open
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to open this connection asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdComOpenAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdComOpen((PcdOpenData)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdComOpen
        /// </summary>
        /// <param name="pcdopendata">serial port parameters</param>
        /// <param name="flags">pcd com open flags</param>
        public void PcdComOpen(PcdOpenData pcdopendata, int flags)
        {
            if (PcdConn != 0)
            {
                throw new PcdException("PcdComOpen", ErrorCode.SessionOpened, "Connection already open", "");
            }
            SBMasterClient.Logger.Log(LogMessageType.LMTTrace, "{0} flags={1:X}", "PcdComOpen", flags);

            IRequest request = new CRequest(RequestType.ComOpen, 0, (RequestFlags)flags,
                pcdopendata.ToByteArray());
            IRequest reply = SBMasterClient.SendRequest(this, request);
            /* when work is done set the pcdconn */
            m_Pcdconn = reply.PcdConn;
        }
        /// <summary>
        /// Asynchronous PcdComOpen operation.
        /// </summary>
        /// <param name="pcdopendata">serial port parameters</param>
        /// <param name="flags">pcd com open flags</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdComOpen(PcdOpenData pcdopendata, int flags, AsyncCallback callback, Object state)
        {
            object[] parms = { pcdopendata, flags };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdComOpenAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdComOpen operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdComOpen</param>
        public void EndPcdComOpen(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }
        #endregion

        #region pcd_com_close
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to close this connection asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdComCloseAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdComClose((int)((object[])ar.Parameters)[0]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdComClose
        /// </summary>
        /// <param name="flags">pcd com close flags</param>
        public void PcdComClose(int flags)
        {
            if (PcdConn == 0)
            {
                throw new PcdException("PcdComClose", ErrorCode.SessionClosed, "Connection closed", "");
            }
            SBMasterClient.Logger.Log(LogMessageType.LMTTrace, "{0} pcdconn={1} flags={2:X}", "PcdComClose", PcdConn, flags);

            IRequest request = new CRequest(RequestType.ComClose, PcdConn, (RequestFlags)flags, new byte[0]);
            SBMasterClient.SendRequest(this, request);
            m_Pcdconn = 0;
        }
        /// <summary>
        /// Asynchronous PcdComClose operation.
        /// </summary>
        /// <param name="flags">pcd com close flags</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdComClose(int flags, AsyncCallback callback, Object state)
        {
            object[] parms = { flags };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdComCloseAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdComClose operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdComClose</param>
        public void EndPcdComClose(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }

        #endregion

        #region pcd_rd_status
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to get current status asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdStatusAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdStatus((int)((object[])ar.Parameters)[0]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdStatus
        /// </summary>
        /// <param name="cpu">cpu number</param>
        /// <returns>status</returns>
        public PCDStatus PcdRdStatus(int cpu)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdStatus", ErrorCode.SessionClosed, "Connection closed", "");
            return PcdStatus_Telegrams.PcdRdStatus(this, cpu);
        }
        /// <summary>
        /// Asynchronous PcdRdStatus operation.
        /// </summary>
        /// <param name="cpu">cpu number</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdStatus(int cpu, AsyncCallback callback, Object state)
        {
            object[] parms = { cpu };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdStatusAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdStatus operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdStatus</param>
        /// <returns>status</returns>
        public PCDStatus EndPcdRdStatus(IAsyncResult asyncResult)
        {
            PCDStatus status = 0;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                if (ar.Failer == null)
                {
                    status = (PCDStatus)ar.Result;
                }
                ar.HandleFailed();
            }
            return status;
        }
        #endregion

        #region pcd_rd_version
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to get version asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdVersionAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdVersion();
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdVersion
        /// </summary>
        /// <returns>version string</returns>
        public String PcdRdVersion()
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdVersion", ErrorCode.SessionClosed, "Connection closed", "");
            return PcdStatus_Telegrams.PcdRdVersion(this);
        }
        /// <summary>
        /// Asynchronous PcdRdVersion operation.
        /// </summary>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdVersion(AsyncCallback callback, Object state)
        {
            object[] parms = {  };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdVersionAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdVersion operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdVersion</param>
        /// <returns>version string</returns>
        public String EndPcdRdVersion(IAsyncResult asyncResult)
        {
            String rversion = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rversion = (String)ar.Result;
                ar.HandleFailed();
            }
            return rversion;
        }
        #endregion

        #region pcd_wr_rtc
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to write RTC asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdWrRTCAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdWrRTC((char)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int[])((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdWrRTC
        /// </summary>
        /// <param name="type">R=RTC</param>
        /// <param name="address">1 to x</param>
        /// <param name="values">values to write</param>
        public void PcdWrRTC(char type, int address, int[] values)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdWrRTC", ErrorCode.SessionClosed, "Connection closed", "");
            PCDRTC_Telegrams.PcdWrRTC(this, type, address, values);
        }
        /// <summary>
        /// Asynchronous PcdWrRTC operation.
        /// </summary>
        /// <param name="type">R=RTC</param>
        /// <param name="address">1 to x</param>
        /// <param name="values">values to write</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdWrRTC(char type, int address, int[] values, AsyncCallback callback, Object state)
        {
            object[] parms = { type, address, values };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdWrRTCAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdWrRTC operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdWrRTC</param>
        public void EndPcdWrRTC(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }
        #endregion

        #region pcd_rd_rtc
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to read RTC asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdRTCAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdRTC((char)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int)((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdRTC
        /// </summary>
        /// <param name="type">R=RTC</param>
        /// <param name="address">1 to x</param>
        /// <param name="nbr">number of values to read</param>
        /// <returns>values from RTC</returns>
        public int[] PcdRdRTC(char type, int address, int nbr)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdRTC", ErrorCode.SessionClosed, "Connection closed", "");
            return PCDRTC_Telegrams.PcdRdRTC(this, type, address, nbr);
        }
        /// <summary>
        /// Asynchronous PcdRdRTC operation.
        /// </summary>
        /// <param name="type">R=RTC</param>
        /// <param name="address">1 to x</param>
        /// <param name="nbr">number of values to read</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdRTC(char type, int address, int nbr, AsyncCallback callback, Object state)
        {
            object[] parms = { type, address, nbr };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdRTCAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdRTC operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdRTC</param>
        /// <returns>values from RTC</returns>
        public int[] EndPcdRdRTC(IAsyncResult asyncResult)
        {
            int[] rvalues = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rvalues = (int[])ar.Result;
                ar.HandleFailed();
            }
            return rvalues;
        }
        #endregion

        #region pcd_wr_of
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to write IOF asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdWrOFAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdWrOF((char)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (BitArray)((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdWrOF
        /// </summary>
        /// <param name="type">O=Out, F=Flag, I=Inputflag</param>
        /// <param name="address">1 to x</param>
        /// <param name="values">values to write</param>
        public void PcdWrOF(char type, int address, BitArray values)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdWrOF", ErrorCode.SessionClosed, "Connection closed", "");
            PCDIOF_Telegrams.PcdWrOF(this, type, address, values);
        }
        /// <summary>
        /// Asynchronous PcdWrOF operation.
        /// </summary>
        /// <param name="type">O=Out, F=Flag, I=Inputflag</param>
        /// <param name="address">1 to x</param>
        /// <param name="values">values to write</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdWrOF(char type, int address, BitArray values, AsyncCallback callback, Object state)
        {
            object[] parms = { type, address, values };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdWrOFAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdWrOF operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdWrOF</param>
        public void EndPcdWrOF(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }
        #endregion

        #region pcd_rd_iof
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to read IOF asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdIOFAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdIOF((char)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int)((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdIOF
        /// </summary>
        /// <param name="type">O=Out, F=Flag, I=Inputflag</param>
        /// <param name="address">1 to x</param>
        /// <param name="nbr">number of values to read</param>
        /// <returns>values from IOF</returns>
        public BitArray PcdRdIOF(char type, int address, int nbr)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdIOF", ErrorCode.SessionClosed, "Connection closed", "");
            return PCDIOF_Telegrams.PcdRdIOF(this, type, address, nbr);
        }
        /// <summary>
        /// Asynchronous PcdRdIOF operation.
        /// </summary>
        /// <param name="type">O=Out, F=Flag, I=Inputflag</param>
        /// <param name="address">1 to x</param>
        /// <param name="nbr">number of values to read</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdIOF(char type, int address, int nbr, AsyncCallback callback, Object state)
        {
            object[] parms = { type, address, nbr };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdIOFAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdIOF operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdIOF</param>
        /// <returns>values from IOF</returns>
        public BitArray EndPcdRdIOF(IAsyncResult asyncResult)
        {
            BitArray rvalues = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rvalues = (BitArray)ar.Result;
                ar.HandleFailed();
            }
            return rvalues;
        }
        #endregion

        #region pcd_wr_clock
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to write clock asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdWrClockAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdWrClock((PcdClock)((object[])ar.Parameters)[0]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdWrClock
        /// </summary>
        /// <param name="clock">new clock to set</param>
        public void PcdWrClock(PcdClock clock)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdWrClock", ErrorCode.SessionClosed, "Connection closed", "");
            PcdClock_Telegrams.PcdWrClock(this, clock);
        }
        /// <summary>
        /// Asynchronous PcdWrClock operation.
        /// </summary>
        /// <param name="clock">new clock to set</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdWrClock(PcdClock clock, AsyncCallback callback, Object state)
        {
            object[] parms = { clock };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdWrClockAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdWrClock operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdWrClock</param>
        public void EndPcdWrClock(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }
        #endregion

        #region pcd_rd_clock
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to read clock asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdClockAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdClock();
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdClock
        /// </summary>
        /// <returns>clock read from PCD</returns>
        public PcdClock PcdRdClock()
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdClock", ErrorCode.SessionClosed, "Connection closed", "");
            return PcdClock_Telegrams.PcdRdClock(this);
        }
        /// <summary>
        /// Asynchronous PcdRdClock operation.
        /// </summary>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdClock(AsyncCallback callback, Object state)
        {
            object[] parms = {  };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdClockAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdClock operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdClock</param>
        /// <returns>clock read from PCD</returns>
        public PcdClock EndPcdRdClock(IAsyncResult asyncResult)
        {
            PcdClock rclock = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rclock = (PcdClock)ar.Result;
                ar.HandleFailed();
            }
            return rclock;
        }
        #endregion

        #region pcd_wr_text_char
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to write text asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdWrTextCharAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdWrTextChar((int)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (byte[])((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdWrTextChar
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="offset">offset in text buffer 1 to x</param>
        /// <param name="text">raw text to write</param>
        public void PcdWrTextChar(int number, int offset, byte[] text)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdWrTextChar", ErrorCode.SessionClosed, "Connection closed", "");
            PcdText_Telegrams.PcdWrTextChar(this, number, offset, text);
        }
        /// <summary>
        /// Asynchronous PcdWrTextChar operation.
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="offset">offset in text buffer 1 to x</param>
        /// <param name="text">raw text to write</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdWrTextChar(int number, int offset, byte[] text, AsyncCallback callback, Object state)
        {
            object[] parms = { number, offset, text };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdWrTextCharAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdWrTextChar operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdWrTextChar</param>
        public void EndPcdWrTextChar(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }
        #endregion

        #region pcd_rd_text_char
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to read text asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdTextCharAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdTextChar((int)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int)((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdTextChar
        /// </summary>
        /// <returns>text read from PCD</returns>
        public byte[] PcdRdTextChar(int number, int offset, int nchars)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdTextChar", ErrorCode.SessionClosed, "Connection closed", "");
            return PcdText_Telegrams.PcdRdTextChar(this, number, offset, nchars);
        }
        /// <summary>
        /// Asynchronous PcdRdTextChar operation.
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="offset">offset in text buffer 1 to x</param>
        /// <param name="nchars">number of bytes to read</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdTextChar(int number, int offset, int nchars, AsyncCallback callback, Object state)
        {
            object[] parms = {number, offset, nchars };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdTextCharAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdTextChar operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdTextChar</param>
        /// <returns>text read from PCD</returns>
        public byte[] EndPcdRdTextChar(IAsyncResult asyncResult)
        {
            byte[] rtext = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rtext = (byte[])ar.Result;
                ar.HandleFailed();
            }
            return rtext;
        }
        #endregion

        #region pcd_wr_db_item
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to write data dependant asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdWrDBItemAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                connection.PcdWrDBItem((int)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int[])((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdWrDBItem
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="item">1 to x</param>
        /// <param name="values">values to write in data dependant string</param>
        public void PcdWrDBItem(int number, int item, int[] values)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdWrDBItem", ErrorCode.SessionClosed, "Connection closed", "");
            PcdText_Telegrams.PcdWrDBItem(this, number, item, values);
        }
        /// <summary>
        /// Asynchronous PcdWrDBItem operation.
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="item">1 to x</param>
        /// <param name="values">values to write in data dependant string</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdWrDBItem(int number, int item, int[] values, AsyncCallback callback, Object state)
        {
            object[] parms = { number, item, values };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdWrDBItemAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdWrDBItem operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdWrDBItem</param>
        public void EndPcdWrDBItem(IAsyncResult asyncResult)
        {
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                ar.HandleFailed();
            }
        }
        #endregion

        #region pcd_rd_db_item
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to read data dependant asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdDBItemAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdDBItem((int)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int)((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdDBItem
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="item">1 to x</param>
        /// <param name="nelements">number of elements in data dependant string to read</param>
        /// <returns>values from data dependant string</returns>
        public int[] PcdRdDBItem(int number, int item, int nelements)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdDBItem", ErrorCode.SessionClosed, "Connection closed", "");
            return PcdText_Telegrams.PcdRdDBItem(this, number, item, nelements);
        }
        /// <summary>
        /// Asynchronous PcdRdDBItem operation.
        /// </summary>
        /// <param name="number">1 to x</param>
        /// <param name="item">1 to x</param>
        /// <param name="nelements">number of elements in data dependant string to read</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdDBItem(int number, int item, int nelements, AsyncCallback callback, Object state)
        {
            object[] parms = { number, item, nelements };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdDBItemAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdDBItem operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdDBItem</param>
        /// <returns>values from data dependant string</returns>
        public int[] EndPcdRdDBItem(IAsyncResult asyncResult)
        {
            int[] rvalues = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rvalues = (int[])ar.Result;
                ar.HandleFailed();
            }
            return rvalues;
        }
        #endregion

        #region pcd_rd_block_size
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to read block size asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        protected void PcdRdBlockSizeAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                ar.Result = connection.PcdRdBlockSize((char)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (int)((object[])ar.Parameters)[2]);
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdRdBlockSize
        /// </summary>
        /// <param name="blockType">data type (C=text,F=float,P=point)</param>
        /// <param name="blockNumber">1 to x</param>
        /// <param name="elements">maximum number of elements to read</param>
        /// <returns>number of elements in block</returns>
        public int[] PcdRdBlockSize(char blockType, int blockNumber, int elements)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdRdBlockSize", ErrorCode.SessionClosed, "Connection closed", "");
            return PcdText_Telegrams.PcdRdBlockSize(this, blockType, blockNumber, elements);
        }
        /// <summary>
        /// Asynchronous PcdRdBlockSize operation.
        /// </summary>
        /// <param name="blockType">data type (C=text,F=float,P=point)</param>
        /// <param name="blockNumber">1 to x</param>
        /// <param name="elements">maximum number of elements to read</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdRdBlockSize(char blockType, int blockNumber, int elements, AsyncCallback callback, Object state)
        {
            object[] parms = { blockType, blockNumber, elements };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdRdBlockSizeAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdRdBlockSize operation.
        /// </summary>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdRdBlockSize</param>
        /// <returns>number of elements in block</returns>
        public int[] EndPcdRdBlockSize(IAsyncResult asyncResult)
        {
            int[] relements = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                relements = (int[])ar.Result;
                ar.HandleFailed();
            }
            return relements;
        }
        #endregion

        #region pcd_web_server
        /// <summary>
        /// This function is called from within the asynchronous startup method.
        /// It starts a new thread to web server asynchronously.
        /// </summary>
        /// <param name="state">object the IAsyncResult state object </param>
        /// <seealso cref="EndPcdWebServer"/>
        protected void PcdWebServerAsynch(Object state)
        {
            Exception failer = null;
            AAsyncResult ar = (AAsyncResult)state;
            SBMasterConnection connection = (SBMasterConnection)ar.Self;
            // do work
            try
            {
                int AidNumber, ApackN;
                ar.Result = connection.PcdWebServer((int)((object[])ar.Parameters)[0], (int)((object[])ar.Parameters)[1], (byte[])((object[])ar.Parameters)[2], out AidNumber, out ApackN);
                /* asynchronous out parameters */
                ar.OutParameters = new object[] { AidNumber, ApackN };
            }
            catch (System.Exception e)
            {
                failer = e;
            }
            ar.CallCB(failer);
        }
        /// <summary>
        /// PcdWebServer
        /// </summary>
        /// <param name="RidNumber">Source data</param>
        /// <param name="PackN">Source data</param>
        /// <param name="SrcData">data to transmit</param>
        /// <param name="AidNumber">PCD must modify this</param>
        /// <param name="ApackN">PCD must modify this</param>
        /// <returns>htmlcode chunk to transmit to server</returns>
        public byte[] PcdWebServer(int RidNumber, int PackN, byte[] SrcData, out int AidNumber, out int ApackN)
        {
            if (PcdConn == 0)
                throw new PcdException("PcdWebServer", ErrorCode.SessionClosed, "Connection closed", "");
            return PCDWebServer_Telegrams.PcdWebServer(this, RidNumber,
                PackN, SrcData, out AidNumber, out ApackN);
        }
        /// <summary>
        /// Asynchronous PcdWebServer operation.
        /// </summary>
        /// <param name="RidNumber">Source data</param>
        /// <param name="PackN">Source data</param>
        /// <param name="SrcData">data to transmit</param>
        /// <param name="callback">delegate to call when complete, can be null</param>
        /// <param name="state">user defined state</param>
        /// <returns></returns>
        public IAsyncResult BeginPcdWebServer(int RidNumber, int PackN, byte[] SrcData, out int AidNumber, out int ApackN,
            AsyncCallback callback, Object state)
        {
            AidNumber = ApackN = 0;
            object[] parms = { RidNumber, PackN, SrcData };
            AAsyncResult ar = new AAsyncResult(this, parms, callback, state);
            ThreadPool.QueueUserWorkItem(PcdWebServerAsynch, ar);
            return ar;
        }
        /// <summary>
        /// Asynchronous PcdWebServer operation.
        /// </summary>
        /// <param name="AidNumber">PCD must modify this</param>
        /// <param name="ApackN">PCD must modify this</param>
        /// <param name="asyncResult">IAsyncResult return by BeginPcdWebServer</param>
        /// <returns>htmlcode chunk to transmit to server</returns>
        public byte[] EndPcdWebServer(out int AidNumber, out int ApackN, IAsyncResult asyncResult)
        {
            byte[] rDstData = null;
            AAsyncResult ar = (AAsyncResult)asyncResult;
            using (ar)
            {
                /* wait for thread to be terminated */
                ar.AsyncWaitHandle.WaitOne();
                rDstData = (byte[])ar.Result;
                AidNumber = ApackN = 0;
                /* Get out parameters only if there was no error */
                if (ar.Failer == null)
                {
                    AidNumber = (int)((object[])ar.OutParameters)[0];
                    ApackN = (int)((object[])ar.OutParameters)[1];
                }
                ar.HandleFailed();
            }
            return rDstData;
        }
        #endregion

        #region Conversion methods
        /// <summary>
        /// Returns the floating point format equivalent of a user value
        /// <p>Conversion rule:
        /// <pre>
        ///   -9223372036854775808 &lt;= a &lt; -2147483648 -2147483648
        ///   -2147483648 &lt;= a &lt; -327680000000      a * 10**7 (A = A +/- .9999999)
        ///   -327680000000 &lt;= a &lt;= -327679.9921875 a * 10**5 (A = A +/- .99999)
        ///   -327679.9921875 &lt; a &lt;= -327.6799921875 a * 10**5 (A = A +/- .9999)
        ///   -327.6799921875 &lt; a &lt;= -0.032767999    a * 10**7 (A = A +/- .9999999)
        ///   -0.032767999 &lt; a &lt; -0.00000000003278 a * 10**10 (A = A +/- .9999999999)
        ///     0.0 = a        zero
        ///   0.00000000003278 &lt;= a &lt;= 0.032767999    a * 10**10 (A = A +/- .9999999999)
        ///   0.032767999 &lt; a &lt;= 327.6799921875   a * 10**7 (A = A +/- .9999999)
        ///   327.6799921875 &lt; a &lt; 327679.9921875		a * 10**5 (A = A +/- .9999)
        ///   327679.9921875 &lt;= a &lt; 327699998030      a * 10**5 (A = A +/- .99999)
        ///   327699998030 &lt;= a &lt; 2147483648	a * 10**7 (A = A +/- .9999999)
        ///   2147483648 &lt;= a    2147483647
        /// </pre>
        /// <p>This op may raise EOFL and EUFL
        /// </summary>
        /// <param name="nbr">to convert</param>
        /// <param name="status">one of fpconvert constant</param>
        /// <returns>the FFP representation of the input value</returns>
        /// <exception cref="PcdException">if the input format is not valid: code = ErrorCode.Command</exception>
        public static uint PcdAToFFP(String nbr, out int status)
        {
            return PCDConv.PcdAToFFP(nbr, out status);
        }
        /// <summary>
        /// Converts FFP to user format
        /// </summary>
        /// <param name="ffp">PCD floating point number</param>
        /// <returns>a string representing the user form of the ffp</returns>
        public static String PcdFFPToA(uint ffp)
        {
            return PCDConv.PcdFFPToA(ffp);
        }
        /// <summary>
        /// Converts an FFP to a .net float
        /// </summary>
        /// <param name="ffp">ffp value</param>
        /// <returns>the float equivalent</returns>
        public static float PcdFFPToIEEE(uint ffp)
        {
            return PCDConv.PcdFFPToIEEE(ffp);
        }
        /// <summary>
        /// Converts an IEEE .net float to FFP
        /// </summary>
        /// <param name="f">Float to convert to FFP</param>
        /// <returns>the ffp equivalent</returns>
        public static uint PcdIEEEToFFP(float f)
        {
            return PCDConv.PcdIEEEToFFP(f);
        }
        #endregion
    }
}
