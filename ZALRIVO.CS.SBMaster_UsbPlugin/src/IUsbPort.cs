#region Using

using System;

#endregion


namespace ZALRIVO.CS.SBMaster_UsbPlugin {

    /// <summary>
    /// Simple interface to query USB port.
    /// </summary>
    public interface IUsbPort : IDisposable {

        #region Properties

        IDeviceName Device { get; }

        uint Timeout {
            set;
        }

        string Manufacturer {
            get;
        }

        string ProductName {
            get;
        }

        string SerialNumber {
            get;
        }

        byte SBusAddress {
            get;
            set;
        }
        #endregion



        #region Methods

        void Write( byte[] buffer, int count );

        /// <summary>
        /// read data from port
        /// </summary>
        /// <returns>read bytes number.</returns>
        int Read( byte[] buffer, int count );
        #endregion

    }


}
