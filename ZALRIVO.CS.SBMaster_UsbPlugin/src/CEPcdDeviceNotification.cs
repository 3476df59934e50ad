/*
 * Adapts CEDeviceNotification to IPcdDeviceNotification for the same device class that
 * CEPcdDeviceFinder searches. StartListening creates the underlying notifier, and StopListening
 * asks it to stop and drops it. Both run under one lock, so at most one notifier is held. Each
 * notification becomes a CEDeviceName plus attach flag, raised as Notification on the listener
 * thread.
 */
using System;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public class CEPcdDeviceNotification : IPcdDeviceNotification
    {
        private object startStopLock = new object();
        private CEDeviceNotification devNot;

        public event DevNotificationHandler Notification;

        public bool IsListening
        {
            get
            {
                if (this.devNot == null)
                    return false;

                return this.devNot.IsListening;
            }
        }

        public void StartListening()
        {
			lock ( startStopLock )
			{
				// Starting twice without a stop throws, but a start right after StopListening is
				// allowed even while the old listener thread is still winding down.
				if ( devNot != null )
					throw new InvalidOperationException ( "Is already Listening" );

				GUID g = new GUID ( 0x4EFFAAAA, 0x8700, 0x4DE1, 0x82, 0x30, 0xDA, 0x65, 0x71, 0x83, 0xA9, 0xED );
            
				devNot = new CEDeviceNotification(g, false, new CEDeviceNotification.DeviceNotificationHandler(OnDeviceNotification));
			}
		}
        
        public void StopListening()
        {
            lock (startStopLock)
            {
                if (devNot != null)
                {
                    devNot.StopListening();
                    devNot = null;
                }
            }
        }

        private void OnDeviceNotification(CEDeviceNotification.DEVDETAILS dd)
        {
            if (this.Notification != null)
            {
                CEDeviceName dev = new CEDeviceName(dd.devName);
                DevNotificationArgs args = new DevNotificationArgs(dev, dd.fAttached);
                this.Notification(this, args);
            }
        }

        
    }

}
