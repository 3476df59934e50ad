namespace ZALRIVO.CS.SBMaster_UsbPlugin {

    /// <summary>
    /// Manage USB-CLM-PCD.
    /// </summary>
    public interface IUsbPcdManagerFactory {

        #region Methods

        /// <summary>
        /// Create a <see cref="UsbPcdManager"/> instance.
        /// </summary>
        /// <returns>USB-CLM-PCD connection manager.</returns>
        UsbPcdManager CreateUsbPcdManager( );
        #endregion

    }

}
