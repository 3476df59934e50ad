using System;
using System.IO;
using System.Net;
using System.Text;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterUtils
{
    /// <summary> The open data of one connection to one PCD station: the comm plug-in (Port = its ID),
    /// the device and the addressing of the station. It crosses the wire client -> driver serialized. </summary>
    public class PcdOpenData : CSerialize, IPcdOpenData
    {
        public short m_port;
        public short m_device;
        public short m_Station;
        public int m_timeout;
        public short m_Retry;
        public short m_SrcSap;
        public short m_DstSap;
        public short m_BDstSap;
        public short m_FdlStation;
        public short m_TcpPort;
        public int m_BaudRate;
        public short m_TnDelay;
        public short m_TsDelay;
        public short m_SerialPort;
        public short m_DataMode;
        public string m_IpAddress;
        public string m_PcdSerialNumber;

        public PcdOpenData(byte[] buffer) : base(buffer)
        {
        }

        public PcdOpenData()
        {
            m_port = 0;
            m_device = 0;
            m_Station = 0;
            m_timeout = 500;
            m_Retry = 3;

            m_IpAddress = "127.0.0.1";
            m_TcpPort = (short)Globals.PCD_SOCKET_UDP_PORT_NUMBER;
            SourceSap = Globals.PCD_NETLINK_SRC_SAP;
            DestSap = Globals.PCD_NETLINK_DST_SAP;
            BroadDestSap = Globals.PCD_NETLINK_DST_B_SAP;
            m_FdlStation = 1;

            m_SerialPort = 1;
            m_BaudRate = 9600;
            m_TnDelay = 1;
            m_TsDelay = 0;
            m_DataMode = (short)DataMode.DM_Standard_DataMode;
            m_PcdSerialNumber = "";
        }

        public override string ToString()
        {
            return String.Format("SBusStation:{0}, Port:{1}, Device:{2}, IpAddress:{3}, TcpPort:{4}, SourceSap:{5}, DestSap:{6}, BroadDestSap:{7}, FdlStation:{8}, SerialPort:{9}, BaudRate:{10}, TnDelay:{11}, TsDelay:{12}, Timeout:{13}, Retry:{14}, DataMode:{15}, PcdSerialNumber:{16}",
                SBusStation, Port, Device, IpAddress, TcpPort, SourceSap, DestSap, BroadDestSap,
                FdlStation, SerialPortName, BaudRate, TnDelay, TsDelay, NoResponseTimeout, Retry, DataMode, PcdSerialNumber);
        }

        #region CSerialize (all numbers big-endian, strings as int32 length + ASCII)
        public override byte[] Serialize()
        {
            MemoryStream ms = new MemoryStream(GetSize());
            BinaryWriter w = new BinaryWriter(ms);
            foreach (short s in new short[] { m_port, m_device, m_Station })
                w.Write(IPAddress.HostToNetworkOrder(s));
            w.Write(IPAddress.HostToNetworkOrder(m_timeout));
            foreach (short s in new short[] { m_Retry, m_SrcSap, m_DstSap, m_BDstSap, m_FdlStation, m_TcpPort })
                w.Write(IPAddress.HostToNetworkOrder(s));
            w.Write(IPAddress.HostToNetworkOrder(m_BaudRate));
            foreach (short s in new short[] { m_TnDelay, m_TsDelay, m_SerialPort, m_DataMode })
                w.Write(IPAddress.HostToNetworkOrder(s));
            WriteString(w, m_IpAddress);
            WriteString(w, m_PcdSerialNumber);
            return ms.ToArray();
        }

        public override void Deserialize(byte[] buffer)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(buffer));
            m_port = ReadShort(r);
            m_device = ReadShort(r);
            m_Station = ReadShort(r);
            m_timeout = IPAddress.NetworkToHostOrder(r.ReadInt32());
            m_Retry = ReadShort(r);
            m_SrcSap = ReadShort(r);
            m_DstSap = ReadShort(r);
            m_BDstSap = ReadShort(r);
            m_FdlStation = ReadShort(r);
            m_TcpPort = ReadShort(r);
            m_BaudRate = IPAddress.NetworkToHostOrder(r.ReadInt32());
            m_TnDelay = ReadShort(r);
            m_TsDelay = ReadShort(r);
            m_SerialPort = ReadShort(r);
            m_DataMode = ReadShort(r);
            m_IpAddress = ReadString(r);
            m_PcdSerialNumber = ReadString(r);
        }

        public override int GetSize()
        {
            // 13 shorts, 2 ints, 2 strings with their int32 length
            return 13 * sizeof(short) + 2 * sizeof(int)
                + sizeof(int) + Encoding.ASCII.GetByteCount(m_IpAddress ?? "")
                + sizeof(int) + Encoding.ASCII.GetByteCount(m_PcdSerialNumber ?? "");
        }

        private static short ReadShort(BinaryReader r)
        {
            return IPAddress.NetworkToHostOrder(r.ReadInt16());
        }

        private static void WriteString(BinaryWriter w, string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s ?? "");
            w.Write(IPAddress.HostToNetworkOrder(b.Length));
            w.Write(b);
        }

        private static string ReadString(BinaryReader r)
        {
            int n = IPAddress.NetworkToHostOrder(r.ReadInt32());
            return Encoding.ASCII.GetString(r.ReadBytes(n));
        }
        #endregion

        #region IPcdOpenData
        public void InitTcpIp(string aIpAddress, int aTcpPort, int aStation)
        {
            m_IpAddress = aIpAddress;
            m_TcpPort = (short)aTcpPort;
            m_Station = (short)aStation;
            m_device = 0;
            m_port = (short)PCDPort.PCD_ETHER_SBUS;
        }

        public void InitFdl(string aIpAddress, int aTcpPort, int aFdlStation, int aSBusStation)
        {
            m_IpAddress = aIpAddress;
            m_TcpPort = (short)aTcpPort;
            m_FdlStation = (short)aFdlStation;
            m_Station = (short)aSBusStation;
            m_device = 0;
            m_port = (short)PCDPort.PCD_PROFI_SBUS;
        }

        public void InitSerial(int aSerialPort, BaudRates aBaudRate, int aStation)
        {
            m_SerialPort = (short)aSerialPort;
            m_BaudRate = (int)aBaudRate;
            m_Station = (short)aStation;
            m_device = 0;
            m_port = (short)PCDPort.PCD_SERIAL_SBUS;
        }

        public void InitUsb(int aSBusStation)
        {
            m_Station = (short)aSBusStation;
            m_device = 0;
            m_port = (short)PCDPort.PCD_USB_SBUS;
        }

        public int SBusStation
        {
            get { return m_Station; }
        }

        public PCDPort Port
        {
            get { return (PCDPort)m_port; }
        }

        public int Device
        {
            get { return m_device; }
            set { m_device = (short)value; }
        }

        public string IpAddress
        {
            get { return m_IpAddress; }
        }

        public ushort TcpPort
        {
            get { return (ushort)m_TcpPort; }
        }

        public string PcdSerialNumber
        {
            get { return m_PcdSerialNumber; }
            set { m_PcdSerialNumber = value; }
        }

        public int NoResponseTimeout
        {
            get { return m_timeout; }
            set { m_timeout = value; }
        }

        public int Retry
        {
            get { return m_Retry; }
            set { m_Retry = (short)value; }
        }

        public int SourceSap
        {
            get { return m_SrcSap; }
            set { m_SrcSap = (short)value; }
        }

        public int DestSap
        {
            get { return m_DstSap; }
            set { m_DstSap = (short)value; }
        }

        public int BroadDestSap
        {
            get { return m_BDstSap; }
            set { m_BDstSap = (short)value; }
        }

        public int FdlStation
        {
            get { return m_FdlStation; }
        }

        /// <summary> "COMn" on Windows; on Unix the n-th serial device, /dev/ttyS(n-1). </summary>
        public string SerialPortName
        {
            get
            {
                if (System.Environment.OSVersion.Platform == PlatformID.Unix)
                    return "/dev/ttyS" + (m_SerialPort - 1);
                return "COM" + m_SerialPort;
            }
        }

        public BaudRates BaudRate
        {
            get { return (BaudRates)m_BaudRate; }
        }

        public int TnDelay
        {
            get { return m_TnDelay; }
            set { m_TnDelay = (short)value; }
        }

        public int TsDelay
        {
            get { return m_TsDelay; }
            set { m_TsDelay = (short)value; }
        }

        public DataMode DataMode
        {
            get { return (DataMode)m_DataMode; }
            set { m_DataMode = (short)value; }
        }
        #endregion
    }
}
