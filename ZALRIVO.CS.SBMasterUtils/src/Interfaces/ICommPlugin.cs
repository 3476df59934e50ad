using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterUtils.Interfaces
{
    /// <summary> Supported baudrates. </summary>
    /// <remarks> CBR_ means "constant bitrate". </remarks>
    public enum BaudRates
    {
        CBR_110 = 110,
        CBR_300 = 300,
        CBR_600 = 600,
        CBR_1200 = 1200,
        CBR_2400 = 2400,
        CBR_4800 = 4800,
        CBR_9600 = 9600,
        CBR_14400 = 14400,
        CBR_19200 = 19200,
        CBR_38400 = 38400,
        CBR_56000 = 56000,
        CBR_57600 = 57600,
        CBR_115200 = 115200,
        CBR_128000 = 128000,
        CBR_230400 = 230400,
        CBR_256000 = 256000,
        CBR_460800 = 460800,
        CBR_921600 = 921600
    }

    /// <summary> Standard or secure data mode? </summary>
    public enum DataMode
    {
        /// <summary> Unencrypted data </summary>
        DM_Standard_DataMode = 0,
        /// <summary> Encrypted data </summary>
        DM_Secure_DataMode = 1,
        /// <summary> Aliases (005); the sequence byte that Program checks exists only in secure frames. </summary>
        Secure = DM_Secure_DataMode,
        Program = DM_Secure_DataMode,
    }

    /// <summary> Common Interface for any kind of ComPlugin to be usable in SBManager.dll. </summary>
    public interface ICommPlugin
    {
        /// <summary> Opens a port for communication. </summary>
        /// <param name="aIPcdOpenData"> The aIPcdOpenData defines the port and the station.</param>
        void OpenPort(IPcdOpenData aIPcdOpenData);
        /// <summary> Close a port for a particular IPcdOpenData. </summary>
        /// <param name="aIPcdOpenData"> The IPcdOpenData defines the port and the station.</param>
        void ClosePort(IPcdOpenData aIPcdOpenData);
        /// <summary> Gets a readable name of the implementation. </summary>
        string Name { get; }
        /// <summary> Sets the ICommPluginHost. </summary>
        /// <remarks> A plugin must not do anything else in this Setter.<para>
        /// Plugins should not make assumptions on what an application uses for implementing this Host Interface.
        /// This would be considered bad practice and will make an application less secure. </para>
        /// A typical plugin will forward it to "CommPluginHost.AddViaGateway" as a parameter.</remarks>
        ICommPluginHost SetPluginHost { set; }
        /// <summary> Gets a unique ID for this ICommPlugin. </summary>
        int ID { get; }
        /// <summary> Sends a telegram. The Plugin forwards it eventually to the Plugin Host via ForwardResponse. </summary>
        /// <param name="aIRequest">         The IRequest to give to the Plugin Host.</param>
        /// <param name="aIPcdOpenData">     The IPcdOpenData defining the port and station.</param>
        void PostTelegram(IRequest aIRequest, IPcdOpenData aIPcdOpenData);
        /// <summary> Cleans up on closing the whole plugin. </summary>
        void Unload();

        /// <summary> Reports the supported ports by the plugin. </summary>
        void GetPluginPorts(out int[] oPorts, out string[] oPortNames);
    }

    /// <summary> To use in ICommPlugin. This Defines what the host can be asked to do. </summary>
    public interface ICommPluginHost
    {
        #region Properties
        /// <summary> Gets the Logger Object.</summary>
        LoggerProxy Logger { get; }
        #endregion

        #region Functions	
        /// <summary> Forward Response to the Host.</summary>
        /// <param name="iResponse"> The IRequest containing the response of the PCD.</param>
        void ForwardResponse(IRequest iResponse);
        #endregion
    }
}
