/*
 * Static holder for shared protocol constants (driver status codes, structure sizes, FDL message
 * codes, ports and addresses), the shared logger, and helpers for byte-order swapping and path
 * formatting. All the fields are mutable statics, so a change made in one place is seen by every
 * user of the library. The swap helpers reverse bytes through the IPAddress order conversions,
 * which makes them real swaps only on little-endian hosts.
 */
using System;
using System.Net;

namespace ZALRIVO.CS.SBUtils
{
  public class Globals
  {
    /*
     * During system start-up, the user may defines to delay the start of his application.
     * This is necessary in order to provide enough time for the system to initialize the 
     * comunication device (driver and serial controller). This delay will be implemented at the first call to class SerialConfiguration.
     * The default is 20 seconds, please change this value, if it is not enough for your configuration.
     */
    public static byte PCD_SOCKET_VERSION = 1;
    public static byte PCD_FDL_VERSION = 1;
    public static string DRV_STARTED = "DrvStarted";
    public static string DRV_RUNNING = "DrvRunning";
    public static int ERROR_ALREADY_EXISTS = 183;
    public static uint DRV_STARTED_TIMEOUT = 20000; // in mSec 
    internal static int DRV_RETRY    = 100; // Return from a function (meaning to repeat the service)
    public static int DRV_IOPENDING  = 101; // Return alue from a ErrorCode a syncron Operation does not compleate
    internal static int DRV_CALLBACK = 102; // An Event has been sent to a callback function
    internal static int DRV_NOIMP    = 103; // not yet implemented
    internal static int DRV_PASSWORD = 104;
    internal static int DRV_DISCONNECT = 105;
    internal static int DRV_ENQUERY     = 106;
    internal static int DRV_SEQNUM = 107;     // new SEQNUM must be generated

    // define predefined sizes of the various structures
    public static int FDL_DATA_REPLY_REQ_SIZE = 5;
    public static int PCDSOCKETHEADER_SIZE    = 8;
    public static int FDL_DATA_REPLY_IND_SIZE = 8;
    public static int MESSAGEHEADER_SIZE = 8;

    public static int FDL_EmptyMessage = 0x00;
    public static int FDL_Send_Data_Ack_Req = 0x80;
    public static int FDL_Send_Data_Ack_Ind = 0xc0;
    public static int FDL_Send_Data_No_Ack_Req = 0x81;
    public static int FDL_Send_Data_No_Ack_Ind = 0xc1;
    public static int FDL_Send_Data_Reply = 0x82;
    public static int FDL_Send_Data_Reply_Ind = 0xc2;
    public static int FDL_Reply_Update_Req = 0x83;
    public static int FDL_Sap_Activate = 0x97;
    public static int FDL_Bus_Param = 0xf2;
    // the port number, on wich the DRV server is listening for incomming requests
    public static int PCD_SOCKET_DRV_PORT_NUMBER = 7000;
    // the ports, on wich the host and device driver send/receive UDP data
    public static int PCD_SOCKET_UDP_PORT_NUMBER = 5050;
    public static int PCD_SOCKET_NETLINK_PORT_NUMBER = 1099;
    public static int PCD_BROADCAST      = 0xff; // broadcast address
    public static int PCD_NETLINK_DST_SAP    = 0x0a;
    public static int PCD_NETLINK_DST_B_SAP  = 0x0b;
    public static int PCD_NETLINK_SRC_SAP   = 0x0c;
    public static int PCD_FDL_SAP    = 0x47; // Sap for Fieldbus Data Link
    public static int PCD_MAXFDLADD  = 0x7e; // Maximum of nodes (addresses) allowed in the DP-Line from 0 to 0x7e (126)
    public static RequestFlags m_RF = RequestFlags.F_NONE;

    /// <summary>
    /// Created once by the static initializer and shared by every TCPSocketClient for its critical
    /// log entries.
    /// </summary>
    private static LoggerProxy mLogger = new LoggerProxy();

    public static LoggerProxy Logger
    {
      get
      {
        return mLogger;
      }
    }
    
    public static int[] GetSerialPorts()
    {
      int[] result = null;
      return result;
    }

    /// <summary>
    /// Example: "host" and 7000 give "host:7000".
    /// </summary>
    public static string DrvIpPort( string Drv_IpAddress, UInt16 Drv_Port )
    {
      return String.Format( "{0}:{1}", Drv_IpAddress, Drv_Port );
    }

    public static UInt16 SwapW(UInt16 w)
    {
      // Casting to short and back keeps all 16 bits, so 0x1234 becomes 0x3412 on a little-endian
      // host.
      return (UInt16)IPAddress.HostToNetworkOrder((short)w);
    }

    public static UInt32 SwapDw(UInt32 dw)
    {
      // Uses NetworkToHostOrder, which swaps the same way as HostToNetworkOrder; for example,
      // 0x11223344 becomes 0x44332211 on a little-endian host.
      return (UInt32)IPAddress.NetworkToHostOrder((int)dw);
    }

    /// <summary>
    /// Reads count 16-bit values from the start of d, which must hold at least count*2 bytes.
    /// Example: {0x01,0x02} with count 1 gives {0x02,0x01} on a little-endian host.
    /// </summary>
    public static byte[] SwapW(byte[] d, int count)
    {
      // buffer platzt speziell, damit ja auch nichts überschrieben wird
      byte[] resultBuff = new byte[count*2]; 
      for(int i = 0; i < count; i++)
      {
        short buff = System.BitConverter.ToInt16(d, i*2);
        short inDestBuff = IPAddress.HostToNetworkOrder(buff);
        byte[] inByteBuff = System.BitConverter.GetBytes(inDestBuff);
        Array.Copy (inByteBuff, 0, resultBuff, i*2, 2);
      }
      return resultBuff;
    }

    /// <summary>
    /// Works like the 16-bit version on 4-byte groups; d needs count*4 bytes, and bytes past that
    /// are not copied.
    /// </summary>
    public static byte[] SwapDw(byte[] d, int count)
    {
      // buffer platzt speziell, damit ja auch nichts überschrieben wird
      byte[] resultBuff = new byte[count*4]; 
      for(int i = 0; i < count; i++)
      {
        int buff = System.BitConverter.ToInt32(d, i*4);
        int inDestBuff = (int)IPAddress.HostToNetworkOrder(buff);
        byte[] inByteBuff = System.BitConverter.GetBytes(inDestBuff);
        Array.Copy (inByteBuff, 0, resultBuff, i*4, 4);
      }
      return resultBuff;
    }

    /// <summary>
    /// Returns a new array; each int is byte-reversed on a little-endian host and copied unchanged
    /// on a big-endian one.
    /// </summary>
    public static int[] SwapDw(int[] d)
    {    
      int k = d.Length;
      int[] tempBuff = new int[k]; 
      for(int i = 0; i < k; i++)
      {
        tempBuff[i] = IPAddress.HostToNetworkOrder(d[i]);
      }
      return tempBuff;
    }

    public static string GetStartupPath()
    {
      // Takes the directory of the first module of the assembly holding this code, which is the
      // folder of this library's file and not necessarily the host application's.
      return System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName );
    }
  }
}
