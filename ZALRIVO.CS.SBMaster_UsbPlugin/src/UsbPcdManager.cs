/*
 * Keeps one process-wide registry of USB reader ports, built from the devices the finder reports
 * and rebuilt whenever the notification source raises an event. Three tables, all guarded by one
 * lock, hold the same ports keyed by device name, by device object and by serial number.
 * UpdateAvailablePorts fills and prunes them, and it opens each new port briefly to read its
 * serial number and ask for its bus address. ClaimPort and ClaimPortBySerialNumber poll the tables
 * until a closed port opens or the timeout runs out, and ReleasePort closes that port again.
 * Dispose stops notifications, disposes every port and clears the tables and the shared instance.
 */
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SB_PluginUtils;
using ZALRIVO.CS.SBUtils;
using System;
using System.Collections;
using System.Text;
using System.Threading;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public class UsbPcdManager : IDisposable
    {
        #region Members

        /// <summary>
        /// Poll interval in milliseconds between claim attempts; the last sleep is cut short so the
        /// total wait never goes past the timeout.
        /// </summary>
        private const int RETRY_SLEEP_TIME = 20;

        /// <summary>
        /// instanceLock serialises construction and public Dispose; instance is the one live
        /// manager, and the claim and update methods also treat a null instance as "disposed".
        /// </summary>
        private static object instanceLock = new object();
        private static UsbPcdManager instance = null;

        private IUsbPortFactory portFactory;
        private IPcdDeviceFinder devFinder;
        private IPcdDeviceNotification devNotification;

        /// <summary>
        /// One lock for all three tables and for every port open or close that the manager does;
        /// claim, release, update, listing and dispose all take it.
        /// </summary>
        private object tableMutex;
        /// <summary>
        /// Device name string to IDeviceName; a name already here is treated as known, so each
        /// device is set up once.
        /// </summary>
        private Hashtable nameDeviceTable;
        /// <summary>
        /// Device to port; this is the set ClaimPort scans and Dispose disposes.
        /// </summary>
        private Hashtable devicePortTable;
        /// <summary>
        /// Serial number to port; a port is added only after its serial and bus address were read,
        /// so lookups by serial and GetPluginPorts see only fully set-up devices.
        /// </summary>
        private Hashtable serialPortTable;

        private bool disposed = false;

        #endregion Members

        #region Construction

        public UsbPcdManager(IUsbPortFactory portFactory, IPcdDeviceFinder devFinder, IPcdDeviceNotification devNotification)
        {
            lock (instanceLock)
            {
                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ctor ()");

                // A second manager can't be built while one is alive; after Dispose sets instance
                // back to null, a new one may be constructed.
                if (instance != null)
                {
                    Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin UsbPcdManager.ctor: Manager exists already");
                    throw new InvalidOperationException("Only one instance of the UsbManager can be created. Use the Instance property to get the existing instance.");
                }

                try
                {
                    // Must be set before UpdateAvailablePorts, which returns early while instance
                    // is null; otherwise the first scan would register nothing.
                    instance = this;
                    this.portFactory = portFactory;
                    this.devFinder = devFinder;
                    this.devNotification = devNotification;

                    tableMutex = new Object();
                    nameDeviceTable = new Hashtable();
                    devicePortTable = new Hashtable();
                    serialPortTable = new Hashtable();

                    // The first scan runs before subscribing, so readers already plugged in are
                    // registered without waiting for an event.
                    UpdateAvailablePorts();

                    devNotification.Notification += OnDevNotification;
                    devNotification.StartListening();
                }
                catch (Exception ex)
                {
                    // Cleared so that a failed construction doesn't block later attempts.
                    instance = null;
                    throw ex;
                }

                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ctor: UsbManager initialized");
            }
        }

        #endregion Construction

        #region Destructor

        /// <summary>
        /// Finalizer path: runs the same cleanup as Dispose but without taking instanceLock.
        /// </summary>
        ~UsbPcdManager()
        {
            Dispose(false);           
        }

        #endregion Destructor

        #region IDispose

        public void Dispose()
        {
            lock (instanceLock)
            {
                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.Dispose ()");
                Dispose(true);
                GC.SuppressFinalize(this);            
            }
        }

        /// <summary>
        /// The disposed flag, checked under tableMutex, makes the cleanup run at most once. Errors
        /// from a single port's Dispose are swallowed, so the other ports are still disposed and
        /// the tables still cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.Dispose ({0}). Disposed is: {1}", disposing, disposed);

            if (tableMutex == null)
            {
                return;
            }

            lock (tableMutex)
            {
                if (!disposed)
                {
                    disposed = true;

                    // Listening stops before the ports go; an update already waiting on tableMutex
                    // sees the null instance afterwards and returns without touching the cleared
                    // tables.
                    devNotification.StopListening();
                    devNotification = null;

                    foreach (AbstractUsbPort port in devicePortTable.Values)
                    {
                        try
                        {
                            port.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    nameDeviceTable.Clear();
                    devicePortTable.Clear();
                    serialPortTable.Clear();
                    if (instance == this)
                    {
                        instance = null;
                    }
                }
            }
        }

        #endregion IDispose

        #region Properties

        /// <summary>
        /// Throws instead of returning null when no manager currently exists.
        /// </summary>
        public UsbPcdManager Instance
        {
            get
            {
                if (instance == null)
                {
                    throw new InvalidOperationException("The UsbPcdMananger was not instantiated, use the constructor to create the instance.");
                }
                return instance;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Returns the first port in devicePortTable that is closed and opens, leaving it open for
        /// the caller; an open port counts as taken. waiting reports the milliseconds slept.
        /// Returns null at once when no device is known, or after the timeout.
        /// </summary>
        public IUsbPort ClaimPort(int timeout, out int waiting)
        {
            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPort (timeout: {0})", timeout);
            waiting = 0;

            do
            {
                // The lock is held only for one pass and released before sleeping, so ReleasePort
                // and device updates can run between attempts.
                lock (tableMutex)
                {
                    if (instance == null)
                    {
                        throw new InvalidOperationException("This object is disposed!");
                    }

                    // An empty table ends the call at once instead of waiting for a device to be
                    // plugged in.
                    if (devicePortTable.Count == 0)
                    {
                        Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPort: No PCD connected. Return null");
                        return null;
                    }

                    foreach (AbstractUsbPort port in devicePortTable.Values)
                    {
                        if (!port.IsOpen)
                        {
                            try
                            {
                                port.Open();
                                if (port.IsOpen)
                                {
                                    Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPort: Returning port {0}, wait time: {1}", port.Device.Name, waiting);
                                    return port;
                                }
                            }
                            catch (Exception ex)
                            {
                                string message = "UsbPlugin UsbPcdManager.ClaimPort: Error: " + ex.Message;
                                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, message);
                            }
                        }
                    }
                }

                if (waiting < timeout)
                {
                    // Example with timeout 50: attempts are made at waiting 0, 20 and 40, then it
                    // sleeps 10 more to reach 50 and exits without another try. With timeout 0
                    // there is one attempt and no sleep.
                    int sleepTime = Math.Min((timeout - waiting), RETRY_SLEEP_TIME);
                    Thread.Sleep(sleepTime);
                    waiting += sleepTime;
                }
            } while (waiting < timeout);

            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPort: Timed out.. Return null");
            return null;
        }

        /// <summary>
        /// The same polling loop as ClaimPort, but for the single port registered under serial. An
        /// unknown serial returns null at once, while a known port that is already open is retried
        /// until the timeout.
        /// </summary>
        public IUsbPort ClaimPortBySerialNumber(String serial, int timeout, out int waiting)
        {
            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPortBySerial (serial: {0}, timeout: {1})", serial, timeout);
            waiting = 0;

            do
            {
                lock (tableMutex)
                {
                    if (instance == null)
                    {
                        throw new InvalidOperationException("This object is disposed!");
                    }
                    // The Hashtable indexer yields null for a missing key, which the next line
                    // turns into an immediate null result.
                    AbstractUsbPort port = serialPortTable[serial] as AbstractUsbPort;
                    if (port == null) return null;

                    if (!port.IsOpen)
                    {
                        try
                        {
                            port.Open();
                            if (port.IsOpen)
                            {
                                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPortBySerial: Returning port {0}, wait time: {1}", port.Device.Name, waiting);
                                return port;
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = "UsbPlugin UsbPcdManager.ClaimPortBySerial: Error: " + ex.Message;
                            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, message);
                        }
                    }
                }

                if (waiting < timeout)
                {
                    int sleepTime = Math.Min((timeout - waiting), RETRY_SLEEP_TIME);
                    Thread.Sleep(sleepTime);
                    waiting += sleepTime;
                }
            } while (waiting < timeout);

            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ClaimPortBySerial: Timed out.. Return null");
            return null;
        }

        /// <summary>
        /// Closes a port handed out by a claim so the next claim can open it again. Only
        /// AbstractUsbPort instances are accepted. Errors from Close are logged and not thrown, so
        /// the caller gets no failure signal.
        /// </summary>
        public void ReleasePort(IUsbPort port)
        {
            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.ReleasePort ({0}", port.Device.Name);

            if (!(port is AbstractUsbPort))
            {
                string errorString = "Port is not of the right type.";
                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin UsbPcdManager.ReleasePort: " + errorString);
                throw new ArgumentException(errorString);
            }

            AbstractUsbPort port2 = (AbstractUsbPort)port;

            try
            {
                lock (tableMutex)
                {
                    // A port that is already closed is left alone, so releasing it twice has no
                    // further effect.
                    if (port2.IsOpen)
                    {
                        port2.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin UsbPcdManager.ReleasePort: Error while releasing USB port: {0}", ex.Message);
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Any attach or detach triggers a full rescan; the event arguments are used only for the
        /// log line.
        /// </summary>
        protected void OnDevNotification(Object sender, DevNotificationArgs args)
        {
            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.OnDevNotification ({0} att: {1})", args.Device.Name, args.Attached);
            UpdateAvailablePorts();
        }

        /// <summary>
        /// Sends one request frame on an already open port, reads one reply of at most 512 bytes,
        /// checks it and returns the reply byte at offset 9. Any failed check throws, and the
        /// caller treats that as a failed device setup.
        /// </summary>
        protected byte RequestSBUSAddress(AbstractUsbPort iPort, String iSerialNumber)
        {
            byte iSBusAddress = 0;

            PlgTxBuffer reqData = null;
            byte[] REQUSER_NETID = new byte[] { 0x1D };
            UInt32 lenReqData = (uint)REQUSER_NETID.Length;
            byte[] requestBytes = null;

            try
            {
                PCDSocketHeader reqFrame = new PCDSocketHeader();
                // The size field adds the header size, the two single bytes pushed below, the
                // payload length and the two bytes of a ushort, and passes the total through
                // SwapDw like the other header fields.
                reqFrame.dwSize = Globals.SwapDw((uint)(System.Runtime.InteropServices.Marshal.SizeOf(reqFrame) + 2 + lenReqData + System.Runtime.InteropServices.Marshal.SizeOf((object)(ushort)0xFFFF)));
                reqFrame.Version = Globals.PCD_SOCKET_VERSION;
                reqFrame.Protocol = 0;
                // Sequence zero; the reply must echo the request's bytes at offset 6.
                reqFrame.Sequence = Globals.SwapW(0);

                reqData = new PlgTxBuffer();
                reqData.Push(reqFrame.dwSize);
                reqData.Push(reqFrame.Version);
                reqData.Push(reqFrame.Protocol);
                reqData.Push(reqFrame.Sequence);
                reqData.Push((byte)0x00);
                reqData.Push((byte)0xFF);
                reqData.Push(REQUSER_NETID);
                reqData.CRC();

                requestBytes = reqData.GetBytes();

                iPort.Write(requestBytes, requestBytes.Length);

                Byte[] buffer = new Byte[512];
                // Only one Read is made, so the whole reply must arrive in that single call.
                int datLength = iPort.Read(buffer, 512);

                PlgTxBuffer resData = new PlgTxBuffer();
                for (int dIndex = 0; dIndex < datLength; dIndex++) resData.Push(buffer[dIndex]);

                // The reply is accepted only when GetCRC over every received byte gives zero.
                if (resData.GetCRC() != 0)
                {
                    Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin GARVANEXUsbCom.RequestSBUSAddress: invalid crc");
                    throw new Exception("");
                }

                // The first four reply bytes, byte-swapped, must give a size of 12.
                if (Globals.SwapDw((uint)BitConverter.ToInt32(buffer, 0)) != 12)
                {
                    Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin GARVANEXUsbCom.RequestSBUSAddress: invalid size");
                    throw new Exception("");
                }

                // Compares the two bytes at offset 6 of request and reply, which is the sequence
                // check named in the log.
                if (BitConverter.ToInt16(requestBytes, 6) != BitConverter.ToInt16(buffer, 6))
                {
                    Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin GARVANEXUsbCom.RequestSBUSAddress: invalid sequence");
                    throw new Exception("");
                }

                // Byte 8 of the reply must be 0x01 before byte 9 is taken as the address.
                if (buffer[8] != 0x01)
                {
                    Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin GARVANEXUsbCom.RequestSBUSAddress: no data telegram");
                    throw new Exception("");
                }
                iSBusAddress = buffer[9];
            }
            catch (Exception ex)
            {
                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin GARVANEXUsbCom.RequestSBUSAddress: Error: {0}", ex.Message);
                // Rethrown after logging so UpdateAvailablePorts disposes the port and does not
                // register the device.
                throw ex;
            }

            return iSBusAddress;
        }

        /// <summary>
        /// The device list is fetched before the lock is taken. Then, under the lock, new devices
        /// get ports, vanished ones are removed and the resulting tables are logged. Devices are
        /// matched only by Name.
        /// </summary>
        protected void UpdateAvailablePorts()
        {
            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, "UsbPlugin UsbPcdManager.UpdateAvailablePorts()");
            IDeviceName[] deviceArr = devFinder.FindPcdDevices();

            lock (tableMutex)
            {
                if (instance == null)
                {
                    return;
                }

                // Create ports for new devices
                foreach (IDeviceName devName in deviceArr)
                {
                    if (!nameDeviceTable.ContainsKey(devName.Name))
                    {
                        AbstractUsbPort port = null;

                        try
                        {
                            // Name and port are recorded before the device is probed; the serial
                            // table entry is added only after the probe succeeds.
                            nameDeviceTable.Add(devName.Name, devName);
                            port = portFactory.CreatePort(devName);
                            devicePortTable.Add(devName, port);

                            //Open port, get serial number and preform initial request of SBUS address
                            port.Open();
                            String serial;
                            try
                            {
                                serial = port.SerialNumber;
                                port.SBusAddress = RequestSBUSAddress(port, serial);
                            }
                            finally
                            {
                                // The finally block always closes the port, even when the address
                                // request throws, so a newly found port is left closed and
                                // therefore claimable.
                                port.Close();
                            }

                            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_INFO, "UsbPlugin UsbPcdManager.UpdateAvailablePorts: device found {0} {1}", serial, port.SBusAddress);
                            // Hashtable.Add throws on a duplicate serial, and the catch below then
                            // removes this port again.
                            serialPortTable.Add(serial, port);
                        }
                        catch (Exception e)
                        {
                            Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_ERR, "UsbPlugin UsbPcdManager.UpdateAvailablePorts: An error occurred while adding a new port ({0}). Error: {1}", devName.Name, e.Message);

                            // On any failure the half-set-up port is disposed and dropped from
                            // devicePortTable, so ClaimPort never offers it.
                            if (port != null)
                            {
                                port.Dispose();
                                devicePortTable.Remove(devName);
                            }
                            nameDeviceTable.Remove(devName.Name);
                        }
                    }
                }

                // Now remove interfaces from the tables if they are no longer present
                ArrayList devicesToRemove = new ArrayList();
                // Gone devices are gathered into a separate list first, because a Hashtable can't
                // be changed while its keys are being enumerated.
                foreach (IDeviceName devName in devicePortTable.Keys)
                {
                    bool stillThere = false;

                    for (int index = 0; index < deviceArr.Length; index++)
                    {
                        if (devName.Name == deviceArr[index].Name)
                        {
                            stillThere = true;
                            break;
                        }
                    }

                    if (!stillThere)
                    {
                        devicesToRemove.Add(devName);
                    }
                }

                // Removing interface
                foreach (IDeviceName devName in devicesToRemove)
                {
                    // Each vanished device is removed from all three tables before its port is
                    // disposed.
                    AbstractUsbPort port = devicePortTable[devName] as AbstractUsbPort;
                    serialPortTable.Remove(port.SerialNumber);
                    devicePortTable.Remove(devName);
                    nameDeviceTable.Remove(devName.Name);
                    port.Dispose();
                }

                // A debug dump of both tables after every update.
                StringBuilder message = new StringBuilder();
                message.Append("UsbPlugin UsbPcdManager.UpdateAvailablePorts: Dev.Tables after update\n");
                message.Append("-----------BEGIN-------------\n");
                foreach (IDeviceName dev in devicePortTable.Keys)
                {
                    message.Append("devTable: " + dev + "\n");
                }
                foreach (String serial in serialPortTable.Keys)
                {
                    message.Append("serialTable: " + serial + "\n");
                }
                message.Append("------------END--------------");
                Globals.Logger.Log(LogMessageType.C_PLUGIN_USB_DEBUG, message.ToString());
            }
        }

        /// <summary>
        /// Fills two arrays that share one index: a serial number and that port's bus address. The
        /// data is a snapshot taken under the lock, ordered by Hashtable enumeration. Only
        /// serial-registered ports are listed, and both arrays are empty when there are none.
        /// </summary>
        public void GetPluginPorts(out int[] oPorts, out string[] oPortNames)
        {
            int[] ports = null;
            string[] portNames = null;

            lock (tableMutex)
            {
                ports = new int[serialPortTable.Count];
                portNames = new string[serialPortTable.Count];

                int index = 0;
                foreach (String serial in serialPortTable.Keys)
                {
                    AbstractUsbPort curPort = serialPortTable[serial] as AbstractUsbPort;
                    portNames[index] = serial;
                    ports[index] = curPort.SBusAddress;
                    index++;
                }
            }

            oPorts = ports;
            oPortNames = portNames;
        }

        #endregion Protected Methods        
    }
}
