namespace ZALRIVO.CS.SBMaster_UsbPlugin {

    /// <summary>
    /// Creates a <see cref="AbstractUsbPort"/> instance for a device.
    /// </summary>
    public interface IUsbPortFactory {

        #region Methods

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        AbstractUsbPort CreatePort(IDeviceName dev);

        #endregion
    }

}
