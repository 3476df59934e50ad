/*
 * Holds the settings for one S-Bus connection: the port kind and device, the station list, the SAP
 * values, the FDL station, the IP address and TCP port, and the serial port with its baud rate and
 * delays. The Init methods choose the port kind and fill the fields that kind uses. Other fields
 * keep their earlier or default values and are still serialized. Serialize writes every field into
 * one big-endian buffer sized by GetSize, and Deserialize reads them back in the same order. So
 * these three methods must list the same fields, with the same widths, in the same sequence. The
 * properties expose the fields for IConnectionSettings and narrow values to short on set.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using System.IO.Ports;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
    public class ConnectionSettings : CSerialize, IConnectionSettings
    {
             public short m_port;
            public short m_device;
            public short m_timeout;
            /// <summary>
            /// Null means no stations; it is written as a count of 0 and comes back from
            /// Deserialize as an empty array rather than null.
            /// </summary>
            public int[] m_Stations = null;    
            public short m_SrcSap;
            public short m_DstSap;
            public short m_BDstSap;
        
            public short m_FdlStation;         
            public short m_TcpPort;

            public int m_BaudRate;
            public short m_TnDelay;
            public short m_TsDelay;
            public short m_SerialPort;
            public string m_IpAddress;

        public ConnectionSettings(byte[] buffer) : base(buffer)
        {
        }

        /// <summary>
        /// m_timeout is not set here and stays 0 until NoResponseTimeout is assigned.
        /// </summary>
        public ConnectionSettings()
        {
            m_port = 0;
            m_device = 0;

            m_IpAddress = "127.0.0.1";
            m_TcpPort = (short)Globals.PCD_SOCKET_UDP_PORT_NUMBER;

            m_Stations = null;
            // The SAP defaults go through the properties, which cast the values to short.
            SourceSap = Globals.PCD_NETLINK_SRC_SAP;
            DestSap = Globals.PCD_NETLINK_DST_SAP;
            BroadDestSap = Globals.PCD_NETLINK_DST_B_SAP;

            m_FdlStation = 1;

            m_SerialPort = (short)1;
            m_BaudRate = 9600;
            m_TnDelay = (short)1;
            m_TsDelay = (short)0;
        }

        public override String ToString()
        {
            String str;
                // The station array is passed to {0} itself, so it is printed with the array's
                // ToString and not as a list of station numbers.
                str = "SBusStation:{0}, Port:{1}, Device:{2}, IpAddress:{3}, TcpPort:{4}, SourceSap:{5}, DestSap:{6}, BroadDestSap:{7}, FdlStation:{8}, SerialPort:{9}, BaudRate:{10}, TnDelay:{11}, TsDelay:{12}";

                return String.Format(str, SBusStations, Port, Device, IpAddress,
                                     TcpPort, SourceSap, DestSap, BroadDestSap,
                                     FdlStation, SerialPort, BaudRate, TnDelay, TsDelay);
        }

        public override byte[] Serialize()
        {
            // The buffer is exactly GetSize bytes, so any field written here but not counted there
            // makes Array.Copy run past the end.
            int bytes = GetSize();
            byte[] buffer = new byte[bytes];
            byte[] tmp;
            int i = 0;

            // The HostToNetworkOrder overload follows the field type: short fields produce 2 bytes
            // and int fields produce 4, so changing a field's type changes the wire layout.
            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_port));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_device));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_timeout));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            // Substituting an empty array lets a null list be written as a plain count of 0 with
            // no station entries after it.
            int[] stations = (m_Stations == null)?new int[0]:m_Stations;
            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(stations.Length));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            for (int j = 0; j < stations.Length; j++)
            {
                tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(stations[j]));
                Array.Copy(tmp, 0, buffer, i, tmp.Length);
                i += tmp.Length;
            }

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_SrcSap));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_DstSap));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_BDstSap));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_FdlStation));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_TcpPort));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_BaudRate));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_TnDelay));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_TsDelay));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_SerialPort));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            // The IP address goes out as a 4-byte ASCII byte count followed by the ASCII bytes. A
            // null m_IpAddress makes the encoding calls throw, here and in GetSize.
            bytes = System.Text.Encoding.ASCII.GetByteCount(m_IpAddress);
            tmp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes));
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            tmp = System.Text.Encoding.ASCII.GetBytes(m_IpAddress);
            Array.Copy(tmp, 0, buffer, i, tmp.Length);
            i += tmp.Length;

            return buffer;
        }

        /// <summary>
        /// The buffer is read in Serialize's order with no length checks, so a buffer shorter than
        /// the fields it declares makes BitConverter or GetString throw partway through, leaving
        /// the fields read so far already overwritten.
        /// </summary>
        public override void Deserialize(byte[] buffer)
        {
            int i = 0;

            m_port = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            // Marshal.SizeOf on a boxed short is 2 and on an int is 4, matching the widths
            // Serialize wrote.
            i += Marshal.SizeOf(m_port);

            m_device = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_device);

            m_timeout = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_timeout);

            // The station count comes from the buffer; a negative count makes the array allocation
            // throw.
            int j = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, i));
            i += sizeof(Int32);
            m_Stations = new int[j];
            for (int k = 0; k < j; k++)
            {
                int sbusStation = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, i));
                i += Marshal.SizeOf(sbusStation);
                m_Stations[k] = sbusStation;
            }

            m_SrcSap = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_SrcSap);

            m_DstSap = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_DstSap);

            m_BDstSap = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_BDstSap);

            m_FdlStation = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_FdlStation);

            m_TcpPort = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_TcpPort);

            m_BaudRate = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, i));
            i += Marshal.SizeOf(m_BaudRate);

            m_TnDelay = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_TnDelay);

            m_TsDelay = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_TsDelay);

            m_SerialPort = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, i));
            i += Marshal.SizeOf(m_SerialPort);

            int bytes = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, i));
            i += Marshal.SizeOf(bytes);

            // Exactly the prefixed number of bytes is decoded, so the string ends where the
            // buffer's length field says and not at a terminator.
            m_IpAddress = System.Text.Encoding.ASCII.GetString(buffer, i, bytes);
            i += bytes;
        }

        public override int GetSize()
        {
            int bytes = 0;

            bytes += Marshal.SizeOf(m_port);
            bytes += Marshal.SizeOf(m_device);
            bytes += Marshal.SizeOf(m_timeout);

            if (m_Stations == null) // no array is written as its length field (4 byte) only
                bytes += sizeof(Int32);
            else // an array is 4 byte length + (size of Int32(4 byte) * array size) bytes
                bytes += sizeof(Int32) + (m_Stations.Length * sizeof(Int32));

            bytes += Marshal.SizeOf(m_SrcSap);
            bytes += Marshal.SizeOf(m_DstSap);
            bytes += Marshal.SizeOf(m_BDstSap);

            bytes += Marshal.SizeOf(m_FdlStation);

            bytes += Marshal.SizeOf(m_TcpPort);

            bytes += Marshal.SizeOf(m_BaudRate);
            bytes += Marshal.SizeOf(m_TnDelay);
            bytes += Marshal.SizeOf(m_TsDelay);

            bytes += Marshal.SizeOf(m_SerialPort);

            // This is the 4-byte length prefix Serialize writes before the address text.
            bytes += Marshal.SizeOf(typeof(Int32));
            bytes += System.Text.Encoding.ASCII.GetByteCount(m_IpAddress);

            return bytes;
        }
            
        /// <summary>
        /// Sets up an IP connection with device 0. The station array is cloned, so later changes to
        /// the caller's array do not reach these settings; a null array throws here.
        /// </summary>
        public void InitTcpIp(string aIpAddress, int aTcpPort, int[] aStations)
        {
            m_IpAddress = aIpAddress;
            // A port above 32767 is stored as a negative short; the TcpPort getter casts it back
            // to UInt16, so for example 50000 is stored as -15536 and read back as 50000.
            m_TcpPort = (short)aTcpPort;
            m_device = 0;
            m_port = (short) PCDPort.PCD_PORT_IP;
            m_Stations = (int[]) aStations.Clone();
        }

        /// <summary>
        /// FDL reuses the IP address and TCP port fields and adds the FDL station number; the
        /// serial fields keep whatever they held before.
        /// </summary>
        public void InitFdl(string aIpAddress, int aTcpPort, int aFdlStation, int[] aStations)
        {
            m_IpAddress = aIpAddress;
            m_TcpPort = (short)aTcpPort;            
            m_FdlStation = (short)aFdlStation;
            m_device = 0;
            m_port = (short) PCDPort.PCD_PORT_FDL;
            m_Stations = (int[])aStations.Clone();
        }

        /// <summary>
        /// The IP address and TCP port are left as they were (the constructor defaults, unless set
        /// earlier) and are still serialized.
        /// </summary>
        public void InitSerial(int aSerialPort, BaudRates aBaudRate, int[] aStations)
        {
            m_BaudRate = (int)aBaudRate;
            m_SerialPort = (short)aSerialPort;
            m_device = 0;
            m_port = (short)PCDPort.PCD_PORT_SER;
            m_Stations = (int[])aStations.Clone();
        }

        #region IConnectionSettings
        /// <summary>
        /// Returns the internal array itself, not a copy, and can be null before any Init or
        /// Deserialize call.
        /// </summary>
        public int[] SBusStations
        {
            get { return m_Stations; }
        }

        /// <summary>
        /// Values outside the short range wrap on set; for example 40000 is stored and read back as
        /// -25536.
        /// </summary>
        public int NoResponseTimeout
        {
            set { m_timeout = (short)value; }
            get { return (int)m_timeout; }
        }

        public PCDPort Port
        {
            get { return (PCDPort)m_port; }
        }

        public int Device
        {
            set { m_device = (short)value; }
            get { return (int)m_device; }
        }

        public string IpAddress
        {
            get { return m_IpAddress; }
        }

        public UInt16 TcpPort
        {
            get { return (UInt16)m_TcpPort; }
        }

        public int SourceSap
        {
            set { m_SrcSap = (short)value; }
            get { return (int)m_SrcSap; }
        }

        public int DestSap
        {
            set { m_DstSap = (short)value; }
            get { return (int)m_DstSap; }
        }

        public int BroadDestSap
        {
            set { m_BDstSap = (short)value; }
            get { return (int)m_BDstSap; }
        }

        public int FdlStation
        {
            get { return (int)m_FdlStation; }
        }

        public int SerialPort
        {
            get { return m_SerialPort; }
        }

        public BaudRates BaudRate
        {
            // The stored int is cast to BaudRates with no range check, so a deserialized value
            // outside the enum is returned as is.
            get { return (BaudRates)m_BaudRate; }
        }

        public int TnDelay
        {
            set { m_TnDelay = (short)value; }
            get { return (int)m_TnDelay; }
        }

        public int TsDelay
        {
            set { m_TsDelay = (short)value; }
            get { return (int)m_TsDelay; }
        }
        #endregion
    }
}
