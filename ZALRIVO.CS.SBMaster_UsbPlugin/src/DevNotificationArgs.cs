using System;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
	public class DevNotificationArgs : EventArgs
	{

        private IDeviceName dev;
        private bool attached;

		public DevNotificationArgs(IDeviceName dev, bool attached)
		{
			this.dev = dev;
			this.attached = attached;
		}

        /// <summary>
        /// true when the device is attached 
        /// </summary>
        public bool Attached
        {
            get
            {
                return attached;
            }
        }

        /// <summary>
        /// the device that has been attached or removed
        /// </summary>
        public IDeviceName Device
        {
            get
            {
                return dev;
            }
        }

        /// <summary>
        /// the String representation of this event
        /// </summary>
        /// <returns>The event in string representation</returns>
        public override String ToString()
        {
            return "Device: " + dev.Name + (attached? " attached" : " removed");
        }
	}
}
