/*
 * Represents one slave connection over an ISBSlaveClient_ConnectionIfc. StartListening asks the
 * driver for a pcdconn and registers this connection with the client under that number, after
 * which ForwardRequest answers each bus request passed to it. Requests are dispatched on their
 * first data byte through a table, built once in the constructor, that maps each command byte to a
 * telegram handler object. The On... properties only read and write the callback slot of the
 * matching handler. Begin/End pairs run StartListening and StopListening on the thread pool, and
 * the static PCDConv members are plain pass-throughs.
 */
using ZALRIVO.CS.SBUtils;
using System;
using System.Collections;
using System.Threading;
using ZALRIVO.CS.SBSlave.Interfaces;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBSlave
{
	/// <summary>
	/// Wrapper class.
	/// </summary>
    public class SBSlaveConnection : ISBSlaveConnection
	{
        #region Attributes

        //never changes
        public const int INFINIT_TRANSACTION_TIMEOUT = -1;
        public const int DEFAULT_TRANSACTION_TIMEOUT = 30000; //30s
        #region members

        /// <summary>
        /// Zero means no driver connection; StartListening stores the number returned by the
        /// driver, StopListening resets it to zero, and every open/closed check in this class tests
        /// against zero.
        /// </summary>
        private Int32 m_Pcdconn = 0;
        public bool Connected
        {
            get { return 0 != m_Pcdconn; }//see PcdConn property
        }
        private int m_TransactionTimeout = DEFAULT_TRANSACTION_TIMEOUT;
        /// <summary>
        /// Set once in the constructor; it carries requests to the driver, receives the responses
        /// from ForwardRequest, and holds the connection registry and the logger.
        /// </summary>
        private readonly ISBSlaveClient_ConnectionIfc m_SBSlaveClient;
        /// <summary>
        /// Access to server
        /// </summary>
        public ISBSlaveClient_ConnectionIfc SBSlaveClient
        {
            get { return m_SBSlaveClient; }
        }
        /// <summary>
        /// The server connection to PCD
        /// </summary>
        public Int32 PcdConn
        {
            get
            {
                Int32 v;
                // Read under lock(this), the same lock SetPcdConn and TransactionTimeout take, for
                // callers on other threads such as the pool workers of the Begin methods.
                lock (this)
                {
                    v = m_Pcdconn;
                }
                return v;
            }
        }

        /// <summary>
        /// Transaction timeout in [ms] like: 30000 for 30s\r\nCan be:\r\n -1 = infinite\r\n0 = default driver-timeout
        /// </summary>
        public int TransactionTimeout
        {
            get
            {
                int v;
                lock (this)
                {
                    v = m_TransactionTimeout;
                }
                return v;
            }
            set
            {
                lock (this)
                {
                    m_TransactionTimeout = value;
                }
            }
        }

        /// <summary>
        /// Each handler field is readonly and built once in the constructor, so the object an On...
        /// property reaches is the same one the table dispatches to.
        /// </summary>
        private readonly PcdStatus_Telegram m_PcdStatus_Telegram;
        #region SBUS supported SBus-Telegrams
        /// <summary>
        /// Maps a boxed command Byte to its ISBSlaveRequestHandler; several bytes may share one
        /// handler, but each byte may appear only once, because Hashtable.Add throws on a duplicate
        /// key and construction would then fail.
        /// </summary>
        private readonly Hashtable m_SupportedSBusTelegrams = new Hashtable();
        #endregion

        private readonly PcdVersion_Telegram m_PcdVersion_Telegram;
        
        private readonly PcdRdSBusStationNumber_Telegram m_PcdRdSBusStationNumber_Telegram;

        private readonly PcdRdClock_Telegram m_PcdRdClock_Telegram;
        
        private readonly PcdWrClock_Telegram m_PcdWrClock_Telegram;
        
        private readonly PcdRdRTC_Telegram m_PcdRdRTC_Telegram;

        private readonly PcdWrRTC_Telegram m_PcdWrRTC_Telegram;

        private readonly PcdRdIOF_Telegram m_PcdRdIOF_Telegram;
        
        private readonly PcdWrOF_Telegram m_PcdWrOF_Telegram;

        private readonly PcdRdTextChar_Telegram m_PcdRdTextChar_Telegram;
        
        private readonly PcdWrTextChar_Telegram m_PcdWrTextChar_Telegram;

        private readonly PcdRdDBItem_Telegram m_PcdRdDBItem_Telegram;
        
        private readonly PcdWrDBItem_Telegram m_PcdWrDBItem_Telegram;

        private readonly PcdRdBlockSize_Telegram m_PcdRdBlockSize_Telegram;

        private readonly PcdRdBlockAddress_Telegram m_PcdRdBlockAddress_Telegram;
        #endregion /members

        #endregion /Attributes

        #region Construction / Destruction

		/// <summary>
		/// A SBusSlaveConnection object represents a connection from a Server
		/// to one ore more clients.
		/// </summary>
		/// <param name="iISBSlaveClient"></param>
		public SBSlaveConnection(ISBSlaveClient_ConnectionIfc iISBSlaveClient)
		{
            m_SBSlaveClient = iISBSlaveClient;

            #region Supported sbus telegrams
            //note: These are implementations of ISBSlaveRequestHandler and implement
            //HandleSBusRequest
            //
            m_PcdStatus_Telegram = new PcdStatus_Telegram();
            // The status, RTC read/write and IOF/OF handlers answer a set of command bytes
            // (CMD_IDs), so every byte in the set is entered for the same instance; the other
            // handlers answer a single CMD_ID.
            foreach (Byte cmdID in PcdStatus_Telegram.CMD_IDs)
            {
                m_SupportedSBusTelegrams.Add(cmdID, m_PcdStatus_Telegram);
            }
            m_PcdVersion_Telegram = new PcdVersion_Telegram();
            m_SupportedSBusTelegrams.Add(PcdVersion_Telegram.CMD_ID, m_PcdVersion_Telegram);


            m_PcdRdSBusStationNumber_Telegram = new PcdRdSBusStationNumber_Telegram();
            m_SupportedSBusTelegrams.Add(PcdRdSBusStationNumber_Telegram.CMD_ID, m_PcdRdSBusStationNumber_Telegram);

            m_PcdRdClock_Telegram = new PcdRdClock_Telegram();
            m_SupportedSBusTelegrams.Add(PcdRdClock_Telegram.CMD_ID, m_PcdRdClock_Telegram);
            m_PcdWrClock_Telegram = new PcdWrClock_Telegram();
            m_SupportedSBusTelegrams.Add(PcdWrClock_Telegram.CMD_ID, m_PcdWrClock_Telegram);


            m_PcdRdRTC_Telegram = new PcdRdRTC_Telegram();
            foreach (Byte cmdID in PcdRdRTC_Telegram.CMD_IDs)
            {
                m_SupportedSBusTelegrams.Add(cmdID, m_PcdRdRTC_Telegram);
            }
            m_PcdWrRTC_Telegram = new PcdWrRTC_Telegram();
            foreach (Byte cmdID in PcdWrRTC_Telegram.CMD_IDs)
            {
                m_SupportedSBusTelegrams.Add(cmdID, m_PcdWrRTC_Telegram);
            }


            m_PcdRdIOF_Telegram = new PcdRdIOF_Telegram();
            foreach (Byte cmdID in PcdRdIOF_Telegram.CMD_IDs)
            {
                m_SupportedSBusTelegrams.Add(cmdID, m_PcdRdIOF_Telegram);
            }
            m_PcdWrOF_Telegram = new PcdWrOF_Telegram();
            foreach (Byte cmdID in PcdWrOF_Telegram.CMD_IDs)
            {
                m_SupportedSBusTelegrams.Add(cmdID, m_PcdWrOF_Telegram);
            }

            /*REM: Normally we send characters to the PCD. This mean that we are the slave that
             * reads the intermal variable of the PCD. Therefore we only implement pcdcwrchar and
             * pcdcrdchar.
             */
            m_PcdRdTextChar_Telegram = new PcdRdTextChar_Telegram();
            m_SupportedSBusTelegrams.Add(PcdRdTextChar_Telegram.CMD_ID, m_PcdRdTextChar_Telegram);
            m_PcdWrTextChar_Telegram = new PcdWrTextChar_Telegram();
            m_SupportedSBusTelegrams.Add(PcdWrTextChar_Telegram.CMD_ID, m_PcdWrTextChar_Telegram);

            m_PcdRdDBItem_Telegram = new PcdRdDBItem_Telegram();
            m_SupportedSBusTelegrams.Add(PcdRdDBItem_Telegram.CMD_ID, m_PcdRdDBItem_Telegram);
            m_PcdWrDBItem_Telegram = new PcdWrDBItem_Telegram();
            m_SupportedSBusTelegrams.Add(PcdWrDBItem_Telegram.CMD_ID, m_PcdWrDBItem_Telegram);

            m_PcdRdBlockSize_Telegram = new PcdRdBlockSize_Telegram();
            m_SupportedSBusTelegrams.Add(PcdRdBlockSize_Telegram.CMD_ID, m_PcdRdBlockSize_Telegram);

            m_PcdRdBlockAddress_Telegram = new PcdRdBlockAddress_Telegram();
            m_SupportedSBusTelegrams.Add(PcdRdBlockAddress_Telegram.CMD_ID, m_PcdRdBlockAddress_Telegram);
            #endregion
		}
		#endregion

        #region methods
        /// <summary>
        /// Sets the Pcdconnection as returned by the driver.
        /// </summary>
        /// <param name="iPcdConn">new connection</param>
        protected void SetPcdConn(int iPcdConn)
        {
            // Protected entry for derived classes to set the number under the same lock that
            // PcdConn reads with.
            lock (this)
            {
                m_Pcdconn = iPcdConn;
            }
        }
        /// <summary>
        /// Forwards a RequestType.Request from the server to the client.
        /// </summary>
        /// <param name="iRequest">Request-object sent from driver to client.</param>
        /// <remarks>
        /// Normally used when SBSlave is started via ExternLoader!
        /// When SBSlave is started via IPC ForwardRequest has been integrated in SBSlaveProxyClient-class.
        /// </remarks>
        public void ForwardRequest(IRequest iRequest)
        {
            // we are only processing SBus-Requests here
            if (RequestType.SBus != iRequest.Command)
                return;

            // Non-SBus requests have already returned without any response; from here on every
            // SBus request gets exactly one response, either a NAK or the handler's answer.
            IRequest response;

            // The first data byte is the command byte, so Data must hold at least one byte.
            // Example: a byte from PcdStatus_Telegram.CMD_IDs selects m_PcdStatus_Telegram.
            Byte CmdID = iRequest.Data[0];
            // Hashtable returns null for an unknown key, and the boxed Byte compares by value, so
            // any byte not added in the constructor yields a null handler.
            ISBSlaveRequestHandler cmdHandler = (ISBSlaveRequestHandler)m_SupportedSBusTelegrams[CmdID];
            // Logged at Debug level before the handler is checked, so every SBus request appears
            // in the log with its command byte, whether it is supported or not.
            this.SBSlaveClient.Logger.Log(LogMessageType.Debug, "ForwardRequest, sbus request of command:{0} received", CmdID);

            // An unsupported command is still answered, with the reduced NAK that PcdUtils builds
            // from the request, so the sender gets a reply even when no handler exists.
            if (null == cmdHandler)
            {
                // create failure response
                response = PcdUtils.CreateNakReducedResponse(iRequest);

                // log that
                this.SBSlaveClient.Logger.Log(LogMessageType.Debug, "ForwardRequest, sbus request of command:{0} not supported", CmdID);
            }
            else // handle request
            {
                // The response comes entirely from the handler; this method neither inspects nor
                // changes it before sending.
                response = cmdHandler.HandleSBusRequest(iRequest);
            }

            // must always send result back
            m_SBSlaveClient.SendResponse(this, response);
        }

        #region mtStartListening
        /// <summary>
        /// <see cref="ZALRIVO.CS.SBUtils.PcdIpc.PcdStartListening"/>
        /// </summary>
        /// <param name="state"></param>
        protected static void StartListeningAsynch(Object state)
        {
            Exception ex = null;

            // decompose state
            AAsyncResult myState = (AAsyncResult)state;
            // The worker is static and receives only the state object, so Self is the connection
            // that BeginStartListening stored in the AAsyncResult.
            SBSlaveConnection Self = (SBSlaveConnection)myState.Self;

            try
            {
                // Parameters is the Object[] built by BeginStartListening, with the settings at
                // index 0 and the flags at index 1; both places must keep the same order.
                Self.StartListening(
                    (ConnectionSettings)((Object[])myState.Parameters)[0],
                    (int)((Object[])myState.Parameters)[1]);
            }
            catch (Exception exc)
            {
                // Catching here keeps the exception off the pool thread, where an unhandled
                // exception would end the process; it is handed to CallCB instead.
                ex = exc;
            }
            //call callback
            myState.CallCB(ex);
        }
        public void StartListening(ConnectionSettings pcdopendata)
        {
            StartListening(pcdopendata, 0);
        }
        public void StartListening(ConnectionSettings pcdopendata, int flags)
        {
            // Only one pcdconn can be open at a time; StopListening must run before StartListening
            // is called again.
            if (PcdConn != 0)
            {
                throw new PcdException("StartListening", ErrorCode.AlreadyOpen, "Connection already open", "");
            }

            SBSlaveClient.Logger.Log(LogMessageType.Trace, "{0} flags={1:X}", "StartListening", flags);

            // ask driver for new pcdconn
            var request = new CRequest(RequestType.StartListening, 0,
                                       (RequestFlags)flags, pcdopendata.ToByteArray());
            // The request carries pcdconn 0 because no connection exists yet, the caller's flags
            // cast to RequestFlags, and the serialized ConnectionSettings; the driver's reply
            // supplies the new number.
            var response = SBSlaveClient.SendRequest(this, request);

            // The number is stored before RegisterConnection, so the client registers this
            // connection under the value the driver returned; if SendRequest throws, m_Pcdconn
            // stays zero and the connection stays closed.
            m_Pcdconn = response.PcdConn;
            SBSlaveClient.RegisterConnection(this, m_Pcdconn);
        }

        public IAsyncResult BeginStartListening(ConnectionSettings pcdopendata, AsyncCallback callback, Object state)
        {
            return BeginStartListening(pcdopendata, 0, callback, state);
        }
        /// <summary>
        /// Returns at once: the work runs on a pool thread, and the returned AAsyncResult is also
        /// the state handed to that thread.
        /// </summary>
        public IAsyncResult BeginStartListening(ConnectionSettings pcdopendata, int flags, AsyncCallback callback, Object state)
        {
            // set parameter array
            Object[] parameters = new Object[]{
 				(Object)pcdopendata,
				(Object)flags
            };

            // fire up the async function. The state is the async result
            AAsyncResult ares = new AAsyncResult(this, parameters, callback, state);

            // See 'PcdIpc.PcdStartListening'
            ThreadPool.QueueUserWorkItem(new WaitCallback(SBSlaveConnection.StartListeningAsynch), ares);
            return ares;
        }
        /// <summary>
        /// Blocks until the worker has finished, then lets HandleFailed deal with the exception the
        /// worker passed to CallCB; the using block disposes the result, so each IAsyncResult
        /// should be ended only once.
        /// </summary>
        public void EndStartListening(IAsyncResult asyncResult)
        {
            // map to async result
            using (AAsyncResult ares = (AAsyncResult)asyncResult)
            {
                // access synchronization variable
                ares.AsyncWaitHandle.WaitOne();
                ares.HandleFailed();
            }
        }
        #endregion

        #region mtStopListening
        protected static void StopListeningAsynch(Object state)
        {
            Exception ex = null;

            // decompose state
            AAsyncResult myState = (AAsyncResult)state;
            SBSlaveConnection Self = (SBSlaveConnection)myState.Self;

            try
            {
                // Reads the flags from index 0 of the array built in BeginStopListening.
                Self.StopListening((int)((Object[])myState.Parameters)[0]);
            }
            catch (Exception exc)
            {
                ex = exc;
            }
            //call callback
            myState.CallCB(ex);
        }
        public void StopListening()
        {
            StopListening(0);
        }
        public void StopListening(int flags)
        {
            if (PcdConn == 0)
            {
                throw new PcdException("StopListening", ErrorCode.NotOpen, "Connection closed", "");
            }
            // Unregisters with the current number before it is set to zero. Unlike StartListening,
            // no request goes to the driver, so stopping only removes the local registration.
            SBSlaveClient.UnregisterConnection(this, m_Pcdconn);

            // The log line still shows the old number, because m_Pcdconn is cleared only
            // afterwards.
            SBSlaveClient.Logger.Log(LogMessageType.Trace, "{0} pcdconn={1} flags={2:X}", "StopListening", PcdConn, flags);

            // set PCD-connection to 0
            m_Pcdconn = 0;
        }

        public IAsyncResult BeginStopListening(AsyncCallback callback, Object state)
        {
            return BeginStopListening(0, callback, state);
        }
        public IAsyncResult BeginStopListening(int flags, AsyncCallback callback, Object state)
        {
            // set parameter array
            Object[] parameters = new Object[]{
				(Object)flags
            };

            // fire up the async function. The state is the async result
            AAsyncResult ares = new AAsyncResult(this, parameters, callback, state);

            // See 'PcdIpc.PcdStopListening'
            ThreadPool.QueueUserWorkItem(new WaitCallback(SBSlaveConnection.StopListeningAsynch), ares);
            return ares;
        }
        /// <summary>
        /// Same wait-then-HandleFailed pattern as EndStartListening, with the same one-call rule.
        /// </summary>
        public void EndStopListening(IAsyncResult asyncResult)
        {
            // map to async result
            using (AAsyncResult ares = (AAsyncResult)asyncResult)
            {
                // access synchronization variable
                ares.AsyncWaitHandle.WaitOne();
                ares.HandleFailed();
            }
        }
        #endregion

        #region op handling
        #region pcdstatus
        /// <summary>
        /// Each On... property stores the callback directly in the handler object that sits in the
        /// table, so a callback set at any time applies to the next request for that command; a
        /// null is stored as given, and the telegram class decides what follows from it.
        /// </summary>
        public ReadStatusHandler OnReadStatus
        {
            get { return m_PcdStatus_Telegram.OnReadStatus; }
            set { m_PcdStatus_Telegram.OnReadStatus = value; }
        }
        #endregion /pcdstatus

        #region pcdrdversion
        public ReadVersionHandler OnReadVersion
        {
            get { return m_PcdVersion_Telegram.OnReadVersion; }
            set { m_PcdVersion_Telegram.OnReadVersion = value; }
        }
        #endregion /pcdrdversion

        #region pcdrdsbusstationnumber
        public ReadSBusStationNumberHandler OnReadSBusStationNumber
        {
            get { return m_PcdRdSBusStationNumber_Telegram.OnReadSBusStationNumber; }
            set { m_PcdRdSBusStationNumber_Telegram.OnReadSBusStationNumber = value; }
        }
        #endregion /pcdrdsbusstationnumber

        #region pcdrdclock
        public OnReadClockHandler OnReadClock
        {
            get { return m_PcdRdClock_Telegram.OnReadClock; }
            set { m_PcdRdClock_Telegram.OnReadClock = value; }
        }
        #endregion /pcdrdclock

        #region pcdwrclock
        public OnWriteClockHandler OnWriteClock
        {
            get { return m_PcdWrClock_Telegram.OnWriteClock; }
            set { m_PcdWrClock_Telegram.OnWriteClock = value; }
        }
        #endregion /pcdwrclock

        #region pcdrdrtc
        public ReadRTCHandler OnReadRTC
        {
            get { return m_PcdRdRTC_Telegram.OnReadRTC; }
            set { m_PcdRdRTC_Telegram.OnReadRTC = value; }
        }
        #endregion /pcdrdrtc

        #region pcdwrrtc
        public WriteRTCHandler OnWriteRTC
        {
            get { return m_PcdWrRTC_Telegram.OnWriteRTC; }
            set { m_PcdWrRTC_Telegram.OnWriteRTC = value; }
        }
        #endregion /pcdwrrtc

        #region pcdrdiof
        public ReadIOFHandler OnReadIOF
        {
            get { return m_PcdRdIOF_Telegram.OnReadIOF; }
            set { m_PcdRdIOF_Telegram.OnReadIOF = value; }
        }
        #endregion /pcdrdiof

        #region pcdwrof
        public WriteOFHandler OnWriteOF
        {
            get { return m_PcdWrOF_Telegram.OnWriteOF; }
            set { m_PcdWrOF_Telegram.OnWriteOF = value; }
        }
        #endregion /pcdwrof

        #region pcdrdtextchar
        public ReadTextCharHandler OnReadTextChar
        {
            get { return m_PcdRdTextChar_Telegram.OnReadTextChar; }
            set { m_PcdRdTextChar_Telegram.OnReadTextChar = value; }
        }
        #endregion /pcdrdtextchar

        #region pcdwrtextchar
        public WriteTextCharHandler OnWriteTextChar
        {
            get { return m_PcdWrTextChar_Telegram.OnWriteTextChar; }
            set { m_PcdWrTextChar_Telegram.OnWriteTextChar = value; }
        }
        #endregion /pcdwrtextchar

        #region pcdrddbitem
        /// <summary>
        /// The handler's slot is named OnPcdReadDBItem, as the block address slot is
        /// OnPcdRdBlockAddress, so these public names differ from the fields they set.
        /// </summary>
        public ReadDBItemHandler OnReadDBItem
        {
            get { return m_PcdRdDBItem_Telegram.OnPcdReadDBItem; }
            set { m_PcdRdDBItem_Telegram.OnPcdReadDBItem = value; }
        }
        #endregion /pcdrddbitem

        #region pcdwrdbitem
        public WriteDBItemHandler OnWriteDBItem
        {
            get { return m_PcdWrDBItem_Telegram.OnWriteDBItem; }
            set { m_PcdWrDBItem_Telegram.OnWriteDBItem = value; }
        }
        #endregion /pcdwrdbitem

        #region pcdrdblocksize
        public ReadBlockSizeHandler OnReadBlockSize
        {
            get { return m_PcdRdBlockSize_Telegram.OnReadBlockSize; }
            set { m_PcdRdBlockSize_Telegram.OnReadBlockSize = value; }
        }
        #endregion /pcdrdblocksize
        #region pcdrdblockaddress
        public ReadBlockAddressHandler OnReadBlockAddress
        {
            get { return m_PcdRdBlockAddress_Telegram.OnPcdRdBlockAddress; }
            set { m_PcdRdBlockAddress_Telegram.OnPcdRdBlockAddress = value; }
        }
        #endregion /pcdrdblocksize

        #endregion /op handling
        #endregion /methods

        #region PCDConv
        /// <summary>
        /// These static members forward to PCDConv and use no connection state, so they work
        /// without an open connection; PcdAToFFP reports its result code through status.
        /// </summary>
        public static UInt32 PcdAToFFP(String nbr, out int status)
        {
            return PCDConv.PcdAToFFP(nbr, out status);
        }

        public static String PcdFFPToA(UInt32 ffp)
        {
            return PCDConv.PcdFFPToA(ffp);
        }

        public static Single PcdFFPToIEEE(UInt32 ffp)
        {
            return PCDConv.PcdFFPToIEEE(ffp);
        }

        public static UInt32 PcdIEEEToFFP(Single f)
        {
            return PCDConv.PcdIEEEToFFP(f);
        }
        #endregion

    }
}
