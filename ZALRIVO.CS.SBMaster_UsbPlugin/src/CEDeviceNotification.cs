/*
 * Turns Windows CE device-change messages into calls to a handler delegate. The constructor
 * creates a read-only message queue, registers it for notifications of one device class (or of all
 * classes), and starts a background thread running Listener. Listener polls the queue, decodes
 * each message with BuildDD and passes the result to the handler on that thread. StopListening
 * only sets a flag. The listener sees it within one wait timeout and then releases the
 * registration, the queue and its read buffer itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

using System.Diagnostics;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.WinCEHelper;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public class CEDeviceNotification
    {
        private const uint MSGQUEUE_NOPRECOMMIT = 1;

        /// <summary>
        /// Managed copy of the queue options; it is written to unmanaged memory and passed to
        /// CreateMsgQueue, so its field order must match the native layout.
        /// </summary>
        private struct MSGQUEUEOPTIONS
        {
            public uint dwSize;
            public uint dwFlags;
            public uint dwMaxMessages;
            public uint cbMaxMessage;
            public bool bReadAccess;
        }

        /// <summary>
        /// Serves both as the largest message the queue accepts and as the listener's read buffer
        /// size, so BuildDD never sees more than this many bytes.
        /// </summary>
        private const int SIZEOF_DEV_DETAILS = 60;

        /// <summary>
        /// Decoded form of one notification, filled field by field by BuildDD rather than by
        /// marshalling, because the name after the fixed fields varies in length.
        /// </summary>
        public struct DEVDETAILS
        {
            public GUID guidDevClass;    // must be GUID_DEVICE_CLASS (or GUID_DEVICE_INSTRUMENTED)

            //
            // always zero for CE devices
            //

            public UInt32 dwReserved;

            public bool fAttached;
            public int cbName;

            /// <summary>
            /// UTF-16 name with NUL characters trimmed; empty when no name bytes arrived, null when
            /// the message was too short to decode.
            /// </summary>
            public string devName;

            //
            // rest of the structure is variable sized, so it can't be included here
            // BYTE[ cbName]
            //
        }

        /// <summary>
        /// Invoked on the listener thread, not on the thread that created the object.
        /// </summary>
        public delegate void DeviceNotificationHandler(DEVDETAILS dd);
        private const UInt32 WAIT_OBJECT_0 = 0;

        /// <summary>
        /// Queue handle, waited on and read by Listener and closed by it on exit; the registration
        /// handle below is likewise released only by Listener.
        /// </summary>
        private IntPtr qH = IntPtr.Zero;
        private IntPtr rH = IntPtr.Zero;        

        /// <summary>
        /// Set by the listener thread itself, so it can still be false just after the constructor
        /// returns; cleared only after cleanup.
        /// </summary>
        private bool listening = false;
        private bool stopListening = false;

        private DeviceNotificationHandler handler;

        /// <summary>
        /// True only while the thread runs and no stop has been requested; once StopListening is
        /// called it is false even though cleanup may still be pending.
        /// </summary>
        public bool IsListening
        {
            get
            {  return listening && !stopListening;  }
        }
        
        public CEDeviceNotification(GUID guid, bool all, DeviceNotificationHandler handler)
        {

            if( handler == null )
                throw new ArgumentException("handler cannot be null");
		
            this.handler = handler;
            //
            // Setup the MSGQUEUEOPTIONS structure
            //

            MSGQUEUEOPTIONS msgopts = new MSGQUEUEOPTIONS();

            msgopts.bReadAccess = true;
            msgopts.cbMaxMessage = SIZEOF_DEV_DETAILS;
            msgopts.dwFlags = MSGQUEUE_NOPRECOMMIT;
            msgopts.dwMaxMessages = 0;
            msgopts.dwSize = (uint)Marshal.SizeOf(msgopts);

            IntPtr pBuffer = MarshalEx.AllocHLocal(Marshal.SizeOf(msgopts));
			
			MarshalEx.StructureToPtr( msgopts,pBuffer, false );
				

            //
            // Create a msgqueue to receive events in
            //

            this.qH = CreateMsgQueue( IntPtr.Zero, pBuffer );
           
            MarshalEx.FreeHLocal(pBuffer);

            //
            // Build a buffer with the filter guid in it
            //

				
            IntPtr pGuid = MarshalEx.AllocHLocal(System.Runtime.InteropServices.Marshal.SizeOf(guid));

			
			Marshal.StructureToPtr( guid, pGuid, false );
		
            //
            // Request notifications be sent to us
            // all = true  will get CE_DEVICE_CHANGE_NOTIFICATIONs on any class of device being attached
            // all = false will get CE_DEVICE_CHANGE_NOTIFICATIONs on only the specified class of device being attached

            this.rH = RequestDeviceNotifications( pGuid, this.qH, all );
            
            MarshalEx.FreeHLocal(pGuid);
            

            stopListening = false;
            Thread listenerThread = new Thread(new ThreadStart(Listener));
            listenerThread.IsBackground = true;
            listenerThread.Start();
            
        }

        /// <summary>
        /// Only requests a stop; the native handles are released later by the listener thread, not
        /// here.
        /// </summary>
        ~CEDeviceNotification()
        {
          
            this.StopListening();
        }

        private void Listener()
        {
            listening = true;
            IntPtr pBuffer = MarshalEx.AllocHLocal(SIZEOF_DEV_DETAILS);
            while (!stopListening)
            {
                Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.Listener: Waiting for next event");
                // The 500 ms timeout bounds how long a stop request waits, because the flag is
                // rechecked after each timeout even when no device changes.
                if (WaitForSingleObject(this.qH, 500) == WAIT_OBJECT_0)
                {
                    Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.Listener: Return from wait");
                    uint numRead = 0;
                    uint flags =0;
                    // Reads at most one message of up to SIZEOF_DEV_DETAILS bytes with a 1 ms
                    // timeout; numRead gets the actual length, which BuildDD uses to bound its
                    // reads.
                    if (ReadMsgQueue(this.qH, pBuffer, SIZEOF_DEV_DETAILS, ref numRead, 1, ref flags))
                    {
                        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.Listener: ReadMsg got " + numRead + " bytes. Flags: " + flags);
                        try
                        {
                            DEVDETAILS dd = this.BuildDD(pBuffer, numRead);
                            // The inner try keeps a handler failure from being logged as a
                            // decoding failure; in both cases the loop goes on with the next
                            // message.
                            try
                            {
                                // A message read after a stop request is dropped rather than
                                // delivered.
                                if (!stopListening)
                                    this.handler(dd);
                            }
                            catch (Exception ex)
                            {
                                Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "UsbPlugin CEDeviceNotification.Listener: Error while calling handler delegate: " + ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error, "UsbPlugin CEDeviceNotification.Listener: Error while building DEVDETAILS structure from pointer: " + ex.Message);
                        }
                    }
                    else
                    {
                        Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.Listener: ReadMsg returned false");
                    }

                }
            }

            // The registration is stopped before the queue is closed, and listening is cleared
            // only after both handles are released.
            MarshalEx.FreeHLocal(pBuffer);
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.Listener: Terminating listener");
            StopDeviceNotifications( this.rH );
            CloseMsgQueue(this.qH);
            listening = false;
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.Listener: Listener terminated" );

        }

        public void StopListening()
        {
            Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug, "UsbPlugin CEDeviceNotification.StopListening ()");
            stopListening = true;
        }

      


        /// <summary>
        /// Reads a 16-byte GUID, then three 4-byte fields, then the name bytes, advancing idx by
        /// each field's size. Example: size 60 and cbName 20 give toRead = min(60 - 28, 20) = 20
        /// bytes, which decode to 10 UTF-16 characters.
        /// </summary>
        private DEVDETAILS BuildDD( IntPtr buf, uint size)
        {
            int idx = 0;

            DEVDETAILS dd = new DEVDETAILS();

            // Fewer than 16 + 4 + 4 + 4 = 28 bytes cannot hold the fixed fields, so a default
            // structure is returned with devName null and fAttached false.
            if (size < 28)
                return dd;

            //
            // GUID guidDevClass;
            //

            dd.guidDevClass.data1 = MarshalEx.ReadUInt32(buf, idx);
            idx += 4;
			
			dd.guidDevClass.data2 = MarshalEx.ReadUInt16 ( buf, idx );
			idx += 2;

			dd.guidDevClass.data3 = MarshalEx.ReadUInt16 ( buf, idx );
			idx += 2;

			dd.guidDevClass.data4_0 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_1 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_2 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_3 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_4 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_5 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_6 = MarshalEx.ReadByte ( buf, idx );
			idx += 1;

			dd.guidDevClass.data4_7 = MarshalEx.ReadByte ( buf, idx );

			idx += 1;

            //
            // UINT32 dwReserved;
            //

            dd.dwReserved = MarshalEx.ReadUInt32(buf, idx);
            idx += 4;

            //
            // BOOL fAttached;
            //

            uint attached = MarshalEx.ReadUInt32(buf, idx);

            dd.fAttached = (attached == 0 ? false : true);
            idx += 4;

            //
            // INT32 cbName;
            //

            dd.cbName = MarshalEx.ReadInt32(buf, idx);

            idx += 4;

            // 
            // BYTE[ cbName]
            //

            int toRead = (int)size - idx;

            // Bytes beyond cbName are ignored; if cbName is zero or negative, toRead is not
            // positive and devName becomes empty.
            toRead = Math.Min(toRead, dd.cbName);

            if (0 < toRead)
            {
                byte[] pAry = new byte[toRead];

                pAry = MarshalEx.ReadByteArray(buf, idx, toRead);

                dd.devName = Encoding.Unicode.GetString(pAry, 0, toRead);

                // Trim strips NULs at both ends, including a terminator counted inside cbName.
                dd.devName = dd.devName.Trim(new char[] { '\0' });
            }

            else
                dd.devName = "";

            return dd;
        }


        [DllImport("CoreDll.dll", SetLastError = true)]
        static extern IntPtr CreateMsgQueue(
        IntPtr name, IntPtr options
        );


        [DllImport("CoreDll.dll", SetLastError = true)]
        static extern bool CloseMsgQueue(IntPtr handle); 

        [DllImport("CoreDll.dll", SetLastError = true)]
        static extern bool ReadMsgQueue(IntPtr handle, IntPtr buffer, uint bufSize, ref uint numberOfBytesRead, uint timeout, ref uint flags);
        
        [DllImport("CoreDll.dll", SetLastError = true)]
        static extern IntPtr RequestDeviceNotifications(IntPtr guid, IntPtr queue, bool fAll);

        [DllImport("CoreDll.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr queue, uint timeout);
        
        [DllImport("CoreDll.dll", SetLastError = true)]
        static extern bool StopDeviceNotifications(IntPtr handle);
   
    }
}
