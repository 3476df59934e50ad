using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterUtils.Interfaces
{
    /// <summary> Data for the Particular PCD to which SBus shall be talking. </summary>
    /// <remarks> Choose just one of the InitXX functions according to the
    /// physical connection to be made. </remarks>
    public interface IPcdOpenData
    {
        /// <summary> Initialize for TCP/IP Connection. </summary>
        /// <param name="aIpAddress">    The IP address.</param>
        /// <param name="aTcpPort">      The TCP port.</param>
        /// <param name="aStation">      The SBus Station to communicate with.</param>
        void InitTcpIp(string aIpAddress, int aTcpPort, int aStation);

        /// <summary> Initialize for CP485 Connection. </summary>
        /// <param name="aIpAddress">    The serial-compatible IP address.</param>
        /// <param name="aTcpPort">      The serial-compatible TCP port.</param>
        /// <param name="aFdlStation">      The FDL Station of the C485 module in the target-PCD.</param>
        /// <param name="aSBusStation">  The PCD-internal SBus Station to communicate with.</param>
        void InitFdl(string aIpAddress, int aTcpPort, int aFdlStation, int aSBusStation);

        /// <summary> Initialize for serial Connection (RS232, RS485). </summary>
        /// <param name="aSerialPort">   The serial port.</param>
        /// <param name="aBaudRate">     The baud rate.</param>
        /// <param name="aStation">      The SBus Station to communicate with.</param>
        void InitSerial(int aSerialPort, BaudRates aBaudRate, int aStation);

        /// <summary> Initialize for USB device (e.g. ETH500). </summary>
        /// <remarks> USB is limited to one PCD at a time. </remarks>
        /// <param name="aSBusStation">  The PCD-internal SBus Station to communicate with.</param>
        void InitUsb(int aSBusStation);

        /// <summary> Gets the SBus Station to communicate with. </summary>
        int SBusStation { get; }




        /// <summary> Gets the Port. </summary>
        PCDPort Port { get; }

        /// <summary> Identifies the ICommPlugin or sub-plugin . </summary>
        int Device { get; set; }

        /// <summary> Gets the internet protocol (IP) address.</summary>
        string IpAddress { get; }

        /// <summary> Gets the transmission control protocol (TCP) destination-port. </summary>
        ushort TcpPort { get; }

        /// <summary> Gets or sets the PCD serial number. </summary>
        string PcdSerialNumber { get; set; }

        /// <summary> Gets or sets the number of milliseconds to wait before indicating "No Response".</summary>
        int NoResponseTimeout { get; set; }

        /// <summary> Gets or sets the retry count for SBus requests. </summary>
        int Retry { get; set; }

        /// <summary> Gets or sets the source service access point (SAP). </summary>
        int SourceSap { get; set; }

        /// <summary> Gets or sets the destination service access point (SAP) for unicasts. </summary>
        int DestSap { get; set; }

        /// <summary> Gets or sets the destination service access point (SAP) for broadcasts. Default=0xFF. </summary>
        int BroadDestSap { get; set; }

        /// <summary> Gets the FDL Station of the C485 module in the target-PCD.</summary>
        int FdlStation { get; }

        /// <summary> Gets the name of the serial port. </summary>
        string SerialPortName { get; }

        /// <summary> Gets the baud rate. </summary>
        BaudRates BaudRate { get; }

        /// <summary> Gets or sets the character delay in milliseconds. </summary>
        int TnDelay { get; set; }

        /// <summary> Gets or sets the frame synchronization time in milliseconds. </summary>
        int TsDelay { get; set; }

        /// <summary> Gets or sets a value indicating whether <see cref="ZALRIVO.CS.SBMasterUtils.Interfaces.DataMode.DM_Standard_DataMode"/> or <see cref="ZALRIVO.CS.SBMasterUtils.Interfaces.DataMode.DM_Secure_DataMode"/>. </summary>
        DataMode DataMode { get; set; }
    }
}
