/*
 * Supplies the shared part of a USB port. It keeps the device the port was built for and a
 * settable SBusAddress, caches the manufacturer, product and serial strings on first read, and
 * routes Open and Close to the subclass's OpenPort and ClosePort. Reading, writing, the timeout,
 * the open state and disposal are left to subclasses.
 */
using System;
using System.Threading;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public abstract class AbstractUsbPort : IUsbPort, IDisposable
    {
        private string manu;
        private string product;
        private string serial;
        /// <summary>
        /// Holds 255 until SBusAddress is set.
        /// </summary>
        private byte sbuAddress = 255;
        private IDeviceName dev;
        public abstract bool IsOpen { get; }
        public string Manufacturer
        {
            get
            {
                // Asks the subclass only while the cached value is null. A null result is
                // therefore requested again on the next read.
                if (manu == null) manu = this.GetManufacturer();
                return manu;
            }
        }
        public string ProductName
        {
            get
            {
                if (product == null) product = this.GetProductName();
                return product;
            }
        }
        public string SerialNumber
        {
            get
            {
                if (serial == null) serial = this.GetSerialNumber();
                return serial;
            }
        }
        public byte SBusAddress
        {
             get { return sbuAddress; }
             set { sbuAddress = value; }
        }

        public abstract uint Timeout { get; set; }
            
        public IDeviceName Device { get { return dev; } }

        public abstract int Read(byte[] buf, int count);
        public abstract void Write(byte[] buf, int count);

        public abstract void Dispose();
        protected abstract void OpenPort();
        protected abstract void ClosePort();
        protected abstract string GetManufacturer();
        protected abstract string GetProductName();
        protected abstract string GetSerialNumber();

        protected AbstractUsbPort(IDeviceName dev)
        {
            this.dev = dev;
        }

        public void Open()
        {
            this.OpenPort();
        }

        public void Close()
        {
            this.ClosePort();
        }
    }
}
