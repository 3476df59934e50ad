/*
 * Sends request telegrams to a device over USB and passes the replies on, as a PlgComm plugin that
 * also implements IComm. For each request, IComm.FormatTelegram must run first: it stores the
 * request and wraps its telegram in a socket header, a zero byte, the station byte and a CRC.
 * IComm.Send then claims a port from a manager shared by all instances, writes the frame, primes
 * the dispatcher, reads once and waits on the request. The shared manager is created by the first
 * constructor and disposed when Unload brings the reference count back to zero. The claimed port
 * is released on an empty read, on device error, when dispatch ends, in CleanUp, in ClosePort, or
 * before the next claim.
 */
using System;

using System.Diagnostics;

using System.Runtime.InteropServices;

using ZALRIVO.CS.SB_PluginUtils;
using ZALRIVO.CS.SBUtils;

using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;

using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.Core.Interfaces;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
	public class GARVANEXUsbComm : PlgComm, IComm
	{

		/// <summary>
		/// Port held for the current request, or null when none is held. Every release path hands
		/// it back to m_pcdManager and then nulls it, so a later null check tells whether a release
		/// is still due.
		/// </summary>
		private IUsbPort  m_usbPort;
        /// <summary>
        /// Count passed to Receive, and from there to the port's Read, for the single read Send
        /// makes per request.
        /// </summary>
        const int RX_BUF_SIZE = 512;

		/// <summary>
		/// Created with this instance in the constructor. Send re-initialises it for each request,
		/// and DispatchByte forwards every received byte to it.
		/// </summary>
		GARVANEXUsbDispatcher m_Dispatcher;

		/// <summary>
		/// Header sequence counter. GetSequence increments it for a first attempt and reuses it for
		/// retries. Because it is a ushort, it wraps from 65535 to 0 in the default unchecked
		/// context.
		/// </summary>
		ushort m_SbusSequence;

        /// <summary>
        /// Shared by every instance in the process. Both the constructor and Unload read and change
        /// it only inside a lock on typeof(GARVANEXUsbComm).
        /// </summary>
        static UsbPcdManager m_pcdManager;
        /// <summary>
        /// Number of constructed instances not yet unloaded. When Unload brings it to zero,
        /// m_pcdManager is disposed.
        /// </summary>
        static int m_refcount = 0; 
#region IComm
		/// <summary>
		/// If the dispatcher or the manager cannot be created, the error is logged and rethrown
		/// before m_refcount is incremented. A failed construction therefore never counts, and a
		/// null manager is retried by the next constructor.
		/// </summary>
		public GARVANEXUsbComm() 
		{
            SBUtils.Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.ctor ()");
            try
            {
                m_Dispatcher = new GARVANEXUsbDispatcher(this);
            }
            catch (Exception e)
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbComm.ctor: Error creating mdispatcher: " + e.Message);
                throw e;
            }
            // The null check, the creation and the increment share one lock with Unload.
            // Concurrent constructors therefore build a single manager, and an Unload cannot
            // dispose it halfway through.
            lock (typeof(GARVANEXUsbComm))
            {
                if (m_pcdManager == null )
                {
                    try
                    {
                        IUsbPcdManagerFactory factory = null;
                        // On a platform matching none of these cases, factory stays null and the
                        // call below throws. The catch logs and rethrows that like any other
                        // creation failure.
                        switch (Core.Util.Environment.Platform)
                        {
                            case PlatformType.CE :
                                factory = new CEUsbPcdManagerFactory();
                                break;
                            case  PlatformType.Win32 :
                                factory = new WindowsUsbPcdManagerFactory();
                                break;
                            case  PlatformType.Unix :
                                throw new Exception("USB on unix is currently not supported");
                        }
                        m_pcdManager = factory.CreateUsbPcdManager();
                    }
                    catch (System.Exception e)
                    {
                        SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.ctor: Error creating UsbPcdMananger: {0}", e.Message);
                        throw e;
                    }
                }
                m_refcount++;
            }
            SBUtils.Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.ctor: PcdManager RefCount: {0} ", m_refcount);
		}

        /// <summary>
        /// Exceptions from Dispose(false) are logged and swallowed here, so none leaves the
        /// finalizer.
        /// </summary>
        ~GARVANEXUsbComm()
        {
            try
            {
                Dispose(false);
            }
            catch (Exception e)
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin ~GARVANEXUsbComm -> Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Makes one Read of up to aBufferSize bytes. A positive count goes to OnReceive. A count
        /// of zero or less releases the port and reports OnNoResponse. An exception is reported as
        /// OnError(1, ...) without releasing the port here.
        /// </summary>
        protected override void Receive(int aBufferSize, int aTimeout)
        {
            byte[] buffer = new byte[aBufferSize];
            try
            {
                int num = m_usbPort.Read(buffer, aBufferSize);
                if (num > 0)
                {
                    OnReceive(buffer, num);
                }
                else
                {
                    m_pcdManager.ReleasePort(m_usbPort);
                    m_usbPort = null;
                    OnNoResponse();
                }
            }
            catch 
            {
                OnError(1, "Read failed on UsbPort");
            }
        }

        /// <summary>
        /// Releases the port if one is still held and does nothing otherwise.
        /// </summary>
        protected override void DeviceErrorHandling()
        {
            SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.DeviceErrorHandling()");
            if (m_usbPort != null)
            {
                m_pcdManager.ReleasePort(m_usbPort);
                m_usbPort = null;
                //do not throw a pcd exception, because this routine gets executed
                //in a different thread and the receiving tread gets stuck;
                //the finish of the transmission is done within OnError via DispatchFinished()
            }
        }

        /// <summary>
        /// Returns whatever the dispatcher decides for this byte.
        /// </summary>
        protected override Boolean DispatchByte(byte b)
        {
            return m_Dispatcher.DispatchByte(b);
        }

        /// <summary>
        /// Gives the port back as soon as the dispatcher is done, so the next Send can claim one.
        /// </summary>
        protected override void DispatchTerminated()
        {
            m_pcdManager.ReleasePort(m_usbPort);
            m_usbPort = null;
        }
	
		/// <summary>
		/// A failure while releasing is only logged, so cleanup never throws.
		/// </summary>
		protected override void CleanUp()
		{
            try
            {
                if (m_usbPort != null)
                {
                    m_pcdManager.ReleasePort(m_usbPort);
                    m_usbPort = null;
                }
            }
            catch 
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom: Fail to release usb port!");
            }
		}

        /// <summary>
        /// The station byte is read from m_PlgRequest, not from aRequest, so m_PlgRequest must be
        /// set first, as IComm.FormatTelegram does. dwSize counts the marshalled header, the two
        /// bytes pushed after it, the telegram and two more bytes. For a 10-byte telegram and a
        /// header of H bytes, it comes to H + 14.
        /// </summary>
        protected override byte[] FormatTelegram(PlgRequest aRequest)
        {
            PlgTxBuffer txBuf = null;
            byte[] res = null;
            uint length = (uint)aRequest.TelegramSize;

            try
            {
                PCDSocketHeader socketHeader = new PCDSocketHeader();
                socketHeader.dwSize = Globals.SwapDw((uint)(Marshal.SizeOf(socketHeader) + 2 + length + Marshal.SizeOf((ushort)0xffff)));
                socketHeader.Version = Globals.PCD_SOCKET_VERSION;
                socketHeader.Protocol = 0;
                // Only a first attempt (RetryCnt 0) advances the counter. With the counter at 5,
                // the first send uses 6, and a retry of the same request again uses 6.
                socketHeader.Sequence = Globals.SwapW(GetSequence(aRequest.RetryCnt == 0));

                txBuf = new PlgTxBuffer();
                txBuf.Push(socketHeader.dwSize);
                txBuf.Push(socketHeader.Version);
                txBuf.Push(socketHeader.Protocol);
                txBuf.Push(socketHeader.Sequence);
                txBuf.Push((byte)0x00); //Frag,MasNo
                txBuf.Push((byte)m_PlgRequest.iPcdOpenData.SBusStation); //SBusAddress
                txBuf.Push(aRequest.Telegram);
                txBuf.CRC();

                res = txBuf.GetBytes();
            }
            catch (Exception e)
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.FormatTelegram: Error: {0}", e.Message);
                throw e;
            }

            return res;
        }
		/// <summary>
		/// With bIncrement false, returns the current value unchanged. With it true, pre-increments
		/// and returns the new value, so the first call on a fresh instance returns 1.
		/// </summary>
		public ushort GetSequence(bool bIncrement)
		{
            if (!bIncrement) return m_SbusSequence;
            else return ++m_SbusSequence;
        }
        #endregion

        #region IComm Members

        /// <summary>
        /// Stores the request in m_PlgRequest, which Send and the protected FormatTelegram both
        /// read, so this must be called for a request before Send. Any failure is rethrown as a
        /// PcdException with SBMASTER_UTIL_ERR_SEND_DATA.
        /// </summary>
        byte[] IComm.FormatTelegram(PlgRequest aRequest)
        {
            byte[] res = null;
            try
            {
                m_PlgRequest = aRequest;
                res= FormatTelegram(m_PlgRequest);
            }
            catch (Exception e)
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.FormatTelegram: Error: {0}", e.Message);
                PcdException ex = new PcdException("FormatTelegram", SBUtils.ErrorCode.SBMASTER_UTIL_ERR_SEND_DATA, "Cannot Format the Telegram", e);
                throw ex;
            }
            return res;
        }

        /// <summary>
        /// Does nothing once disposed. If no port can be claimed, it reports OnError(0, ...) and
        /// returns without dispatching, reading or waiting. Otherwise it writes the frame,
        /// initialises the dispatcher, reads once and waits on the request.
        /// </summary>
        void IComm.Send(byte[] aFrame)
        {
            if (m_Disposed) return;
            try
            {
                int timeSpent;
                int relTimeout;
                m_Frame = aFrame;
                try
                {
                    // A port left over from an earlier request is logged and released first, so at
                    // most one port is held at a time.
                    if (m_usbPort != null)
                    {
                        SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.Send: USB Port was not released!!");
                        m_pcdManager.ReleasePort(m_usbPort);
                        m_usbPort = null;
                    }
                    int timeout;
                    // NoResponseTimeout is integral, since it is later combined with an int into
                    // an int. Adding 0.8 and truncating therefore gives back the same value for
                    // non-negative input, for example 500 yields 500.
                    timeout = (int) (m_PlgRequest.iPcdOpenData.NoResponseTimeout + 0.8);
                    string serialNumber =  m_PlgRequest.iPcdOpenData.PcdSerialNumber;
                    // A null or blank serial number claims any available port. Otherwise
                    // surrounding spaces are trimmed and that device is claimed.
                    if (serialNumber != null && serialNumber.Trim().Length > 0)
                    {
                        m_usbPort = m_pcdManager.ClaimPortBySerialNumber(serialNumber.Trim(), timeout, out timeSpent);
                    }
                    else
                    {
                        m_usbPort = m_pcdManager.ClaimPort(timeout, out timeSpent);
                    }
                    if (m_usbPort == null)
                    {
                        OnError(0, "USB Pcd not found or not available");
                        return;
                    }
                    // Time spent claiming is deducted from the port's timeout. For example, with
                    // NoResponseTimeout 500 and timeSpent 120, the port gets 380.
                    relTimeout = m_PlgRequest.iPcdOpenData.NoResponseTimeout - timeSpent;
                    m_usbPort.Timeout = (uint) relTimeout;
                    m_usbPort.Write(aFrame, aFrame.Length);
                }
                catch
                {
                        SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error,"UsbPlugin GARVANEXUsbCom.Send: USB Error: Fail to Send!");
                        OnError(0, "Open or Write failed on UsbPort");
                }

                Globals.Logger.Log(Logger.LogMessageType.DataOut, "> {0}", new HexFormater(m_Frame));

                // Runs after the write and before the read, so received bytes are matched to this
                // request and its expected RxCount.
                m_Dispatcher.InitDispatcher(ref m_PlgRequest, m_PlgRequest.iRequest.RxCount);

                // Only the top four bits of Flags are tested. When they equal 3 (for example,
                // Flags 0x30000005), Receive is passed 0 instead of NoResponseTimeout.
                if (((ulong)m_PlgRequest.iRequest.Flags & 0xF0000000) != 0x30000000)
                {
                    Receive(RX_BUF_SIZE, m_PlgRequest.iPcdOpenData.NoResponseTimeout);
                }
                else
                {
                    Receive(RX_BUF_SIZE, 0);
                }
                // The caller stays blocked here until the request's WaitOne returns.
                m_PlgRequest.WaitOne();
                
            
            }
            catch (System.Exception e)
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.Send -> Error: {0}", e.Message);
                PcdException ex = new PcdException("Send", ErrorCode.SBMASTER_UTIL_ERR_SEND_DATA,"Cannot Send the Telegram", e);
                throw ex;
            }
        }

        /// <summary>
        /// The m_Disposed check keeps a repeated Unload from decrementing the shared count twice.
        /// The decrement uses the constructor's lock, and the last instance disposes and clears the
        /// manager before base.Dispose runs.
        /// </summary>
        void IComm.Unload()
        {
            Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.Unload (): PcdManager RefCount: {0}", m_refcount);

            if (m_Disposed) return;
            try
            {
                lock (typeof(GARVANEXUsbComm))  
                {
                    if ((--m_refcount) == 0 )
                    {
                        if (m_pcdManager != null)
                        {
                            SBUtils.Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.Unload: Disposing UsbPcdManager");
                            m_pcdManager.Dispose();
                            m_pcdManager = null;
                        }
                    }
                    SBUtils.Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.Unload: PcdManager RefCount: {0}", m_refcount);
                }
                base.Dispose();
            }
            catch (Exception e)
            {
                SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.Unload: Error: {0}", e.Message);
                PcdException ex = new PcdException("Unload", ErrorCode.SBMASTER_UTIL_ERR_SEND_DATA, "Cannot Unload the plugin", e);
                throw ex;
            }
        }

        /// <summary>
        /// Releases the held port and does nothing when none is held.
        /// </summary>
        void IComm.ClosePort(SBMasterUtils.Interfaces.IPcdOpenData aIPcdOpenData)
        {
            if (m_usbPort != null)
            {
                m_pcdManager.ReleasePort(m_usbPort);
                m_usbPort = null;
            }
        }

        /// <summary>
        /// Both outputs stay null when no manager exists, such as after the last Unload. Manager
        /// failures are rethrown as PcdException.
        /// </summary>
        void IComm.GetPluginPorts(out int[] oPorts, out string[] oPortNames)
        {
            oPorts = null;
            oPortNames = null;
            if (m_pcdManager != null)
            {
                try
                {
                    m_pcdManager.GetPluginPorts(out oPorts, out oPortNames);
                    if (  oPorts != null && oPorts.Length > 0 )
                    {
                        Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.GetPluginPorts: {0} usb devices found", oPorts.Length);
                    }
                    else
                    {
                        SBUtils.Globals.Logger.Log(Logger.LogMessageType.Debug, "UsbPlugin GARVANEXUsbCom.GetPluginPorts: no usb devices found");
                    }

                }
                catch (Exception e)
                {
                    SBUtils.Globals.Logger.Log(Logger.LogMessageType.Error, "UsbPlugin GARVANEXUsbCom.GetPluginPorts: Error: {0}", e.Message);
                    PcdException ex = new PcdException("GetPluginPorts", ErrorCode.SBMASTER_UTIL_ERR_SEND_DATA, "Failer during finding usb devices", e);
                    throw ex;

                }

            }
        }
#endregion
    }
}
