using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.SCommUtil.Interfaces
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public interface ISCommClient_ConnectionIfc
    {
        LoggerProxy Logger { get; }
        ISCommNativeClient SCommNativeClient { get;}
    }

    public enum ESCommNativeClientSearchPriority { PG5 = 0, LANVEREX_Communication_Driver, CurrentUser = PG5, LocalMachine = LANVEREX_Communication_Driver };


    public delegate int DCallbackNotification(int iData, string iExtData);
    public delegate int DUnknownCallbackNotificaton(int iID, int iData, string iExtData);
    public interface ISCommCallbackHandler : IDisposable
    {
        IntPtr CallbackWnd { get; }

        event DCallbackNotification OnCallbackOpen;
        event DCallbackNotification OnCallbackText;
        event DCallbackNotification OnCallbackProgress;
        event DCallbackNotification OnCallbackAskCancel;
        event DCallbackNotification OnCallbackClose;
        event DCallbackNotification OnCallbackEnableStop;
        event DCallbackNotification OnCallbackMsgOk;
        event DCallbackNotification OnCallbackMsgOkCancel;
        event DCallbackNotification OnCallbackMsgButton;
    }

    /// <summary>
    /// Protocol control; all these calls are directed towards a connection, 
    /// that was opened previously; 
    /// ConnectChannel must be called to complete a open connection before any protocol can take place
    /// </summary>
    public interface ISCommNativeClient
    {
        #region Protocol control functions

        /// <summary>
        /// ConnectChannel is used for types of channels (Type = CHANNEL_PGU, CHANNEL_SBUS, CHANNEL_PC104, CHANNEL_BUES, CHANNEL_SBUS_MODEM, CHANNEL_SBUS_USB).
        /// </summary>
        /// <param name="ioPcdConn"></param>
        /// <param name="ioOpenData"></param>
        /// <param name="wFlags"></param>
        /// <param name="hCallbackWnd"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdConnectChannel(ref int ioPcdConn, ref SCommPcdOpenData ioOpenData, uint wFlags, IntPtr hCallbackWnd);
        /// <summary>
        /// ComOpen is used for types of channel CHANNEL_SOCKET.
        /// </summary>
        /// <param name="ioPcdConn"></param>
        /// <param name="ioOpenData"></param>
        /// <param name="wFlags"></param>
        /// <param name="hCallbackWnd"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdComOpen(ref int ioPcdConn, ref SCommPcdOpenData ioOpenData, uint wFlags, IntPtr hCallbackWnd);
        /// <summary>
        /// Close the connection that was previously opened with ComOpen or ConnectChannel; close state may affect the state the PCD is left in
        /// </summary>
        /// <param name="ioPcdConn"></param>
        /// <param name="wFlags"></param>
        /// <param name="hCallbackWnd"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdComClose(int ioPcdConn, uint wFlags, IntPtr hCallbackWnd);

        #endregion

        #region LANVEREX Protocol functions

        /// <summary>
        /// PcdRdStatus - Read the pcd status RUN, HALT, FWBOOT etc
        /// </summary>
        /// <param name="PcdConn"></param>
        /// <param name="Cpu"></param>
        /// <param name="lpStatus"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdStatus(int PcdConn, uint Cpu, out SCommPCDStatus lpStatus);
        /// <summary>
        /// PcdRdVersion -- Ask the PCD about software version
        /// </summary>
        /// <param name="PcdConn"></param>
        /// <param name="lpszVersion"></param>
        /// <returns></returns>
        /// <exception cref="ZALRIVO.CS.SCommUtil.Exceptions.SCommException"></exception>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdVersion(int PcdConn, out string lpszVersion);

        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdRTC(int PcdConn, uint Type, uint Address, uint Count, out Int32[] oData);
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdWrRTC(int PcdConn, uint Type, uint Address, uint Count, Int32[] iData);

        /// <summary>
        /// PcdRdOf reads blocks of flags and inputs/outputs (byte=true or false)
        /// </summary>
        /// <param name="PcdConn"></param>
        /// <param name="Type"></param>
        /// <param name="Address"></param>
        /// <param name="Count"></param>
        /// <param name="oData"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdIOF(int PcdConn, uint Type, uint Address, uint Count, out char[] oData);
        /// <summary>
        /// PcdWrOf writes blocks of flags and inputs/outputs (byte=true or false)
        /// </summary>
        /// <param name="PcdConn"></param>
        /// <param name="Type"></param>
        /// <param name="Address"></param>
        /// <param name="Count"></param>
        /// <param name="oData"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdWrOF(int PcdConn, uint Type, uint Address, uint Count, char[] oData);
        /// <summary>
        /// PcdRdClock
        /// </summary>
        /// <param name="PcdConn"></param>
        /// <param name="lpClock"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdClock(int PcdConn, out SCommPcdClock lpClock);

        /// <summary>
        /// PcdWrClock
        /// </summary>
        /// <param name="PcdConn"></param>
        /// <param name="lpClock"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdWrClock(int PcdConn, SCommPcdClock lpClock);

        /// <summary>
        /// PcdRdText
        /// </summary>
        /// <param name="aPcdConn"></param>
        /// <param name="Number"></param>
        /// <param name="Offset"></param>
        /// <param name="lpLength"></param>
        /// <param name="lpszText"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdTextChar(int aPcdConn, uint Number, uint Offset, ref uint lpLength, out string lpszText);

        /// <summary>
        /// PcdWrText
        /// </summary>
        /// <param name="aPcdConn"></param>
        /// <param name="Number"></param>
        /// <param name="Offset"></param>
        /// <param name="Length"></param>
        /// <param name="lpszText"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdWrTextChar(int aPcdConn, uint Number, uint Offset, uint Length, string lpszText);

        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdDBItem(int aPcdConn, uint Number, uint Item, ref uint lpItems, out Int32[] lpData);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aPcdConn"></param>
        /// <param name="Number"></param>
        /// <param name="Item"></param>
        /// <param name="nItems"></param>
        /// <param name="lpData"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdWrDBItem(int aPcdConn, uint Number, uint Item, uint nItems, Int32[] lpData);

        /// <summary>
        /// Read blocks of program - mainly pb, db and txt
        /// </summary>
        /// <param name="aPcdConn"></param>
        /// <param name="BlockType"></param>
        /// <param name="BlockNumber"></param>
        /// <param name="Count">points to the length which should equal 1 or 2 times he size of the data in oData</param>
        /// <param name="oData"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdRdBlockSize(int aPcdConn, uint BlockType, uint BlockNumber, uint Count, out Int32[] oData);

        /// <summary>
        /// Protocol for serial communication with the web server added in version V1.1.698.6 (29.09.03)
        /// </summary>
        /// <param name="aPcdConn"></param>
        /// <param name="RidNumber"></param>
        /// <param name="PackN"></param>
        /// <param name="lpSrcData"></param>
        /// <param name="SrcSize"></param>
        /// <param name="lpAidNumber"></param>
        /// <param name="lpDestData"></param>
        /// <param name="lpDestSize"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdWebServerSComm(int aPcdConn, uint RidNumber, uint PackN, Byte[] lpSrcData, uint SrcSize, out uint lpAidNumber, ref Byte[] lpDestData, ref uint lpDestSize);

        #endregion

        #region Driver functions

        /// <summary>
        /// ComUnloadDrv - used to unload the driver from memory to try and get a newer module loaded at anopther open time
        /// </summary>
        /// <param name="bUnloadOnLastClose"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        SCommComStatus PcdComUnloadDrv(bool bUnloadOnLastClose);

        #endregion

        ISCommCallbackHandler GetCallbackHandler(ITaskRunner uiContext);
    }

}
