/*
 * Defines the binary wire format for bus requests, plus the helpers that build, parse and frame
 * them. CSerialize sets a GetSize/Serialize/Deserialize contract. CRequest implements it as a
 * big-endian header, a data block and a tagged request source, and UdpRequestSource is the one
 * source type its decoder recognises. CRequestBuilder and CRequestBuilderEx write typed values
 * into a request's data block, and CRequestDecoder and CRequestDecoderEx read them back, so a
 * reader must pop exactly the sequence the writer pushed. PcdRequestFactory cuts a byte stream
 * into whole requests by their leading size field and reports through LoggerProxy, which
 * serializes access to a swappable logger; PcdClock holds clock fields with a two-digit year.
 */
using System;
using System.Text;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZALRIVO.CS.SBUtils;
using System.Reflection;
using System.Threading;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;


using ZALRIVO.CS.Core.Util;


namespace ZALRIVO.CS.SBUtils
{
    //data structure serialization
    public abstract class CSerialize
    {
        /// <summary>
        /// Derived types must agree: GetSize is the length of the array Serialize returns, and
        /// Deserialize must accept that same array.
        /// </summary>
        public abstract int GetSize();
        public abstract Byte[] Serialize();
        public abstract void Deserialize(Byte[] buffer);

        /// <summary>
        /// Calls the virtual Deserialize before the derived constructor body runs, so a derived
        /// Deserialize must not depend on state set in that body; CRequest(byte[]) relies on this
        /// path.
        /// </summary>
        public CSerialize(Byte[] buffer)
        {
            Deserialize(buffer);
        }
        public CSerialize()
        {
        }


        /// <summary>
        /// Returns null for any object that is not a CSerialize, rather than throwing.
        /// </summary>
        public static Byte[] ToByteArray(object myObject)
        {
            Byte[] b = null;

            if (myObject is CSerialize)
            {
                b = ((CSerialize)myObject).Serialize();
            }

            return b;
        }

        public static Byte[] ToByteArray(CSerialize myObject)
        {
            return myObject.Serialize();
        }


        /// <summary>
        /// Instantiates the type by name through its assembly, which needs a public parameterless
        /// constructor, then fills it from data; for a type not derived from CSerialize it returns
        /// null without reading data.
        /// </summary>
        public static object FromByteArray(Byte[] data, System.Type myObjectType)
        {
            object myObject = null;
            Type type = typeof(CSerialize);

            if (myObjectType.IsSubclassOf(type))
            {
                Assembly assembly = myObjectType.Assembly;
                myObject = assembly.CreateInstance(myObjectType.FullName);

                ((CSerialize)myObject).Deserialize(data);
            }

            return myObject;
        }

        public Byte[] ToByteArray()
        {
            return Serialize();
        }

    }

    //источник запроса
    public class UdpRequestSource : CSerialize, IRequestSource, ISerializeable
    {
        /// <summary>
        /// Written as the source type byte by CRequest.Serialize, and compared by
        /// CRequest.Deserialize to decide whether to rebuild a UdpRequestSource.
        /// </summary>
        public const byte UNIQUE_SRC_TYPE_ID = 1; //UDP client

        IPEndPoint ep; //udp end-point
        public byte GetUniqueSourceTypeId { get { return UNIQUE_SRC_TYPE_ID; } }

        public IPAddress IPAddress
        {
            get { return ep.Address; }
        }

        public int Port
        {
            get { return ep.Port; }
        }

        /// <summary>
        /// Filled on the first Serialize or GetSize and returned as is afterwards; ep is not
        /// changed by any public member, so the cache matches the endpoint it was built from.
        /// </summary>
        byte[] serialized; //cached serialized data

        /// <summary>
        /// Copies the address and port into a new endpoint, so later changes to the caller's
        /// IPEndPoint object do not reach this source.
        /// </summary>
        public UdpRequestSource(IPEndPoint source)
        {
            ep = new IPEndPoint(source.Address, source.Port);
        }

        // internal - only for creation during deserialization
        internal UdpRequestSource()
        {}

        /// <summary>
        /// Size depends on the address family, 9 bytes for IPv4 and 21 for IPv6, so it is taken
        /// from the serialized form.
        /// </summary>
        public override int GetSize()
        {
            if (serialized == null)// the size is known only after serialization
            {
                Serialize();
            }
            return serialized.Length;
        }

        /// <summary>
        /// Example: IPv4 with port 80 gives 9 bytes: 04, the four address bytes, then 00 00 00 50,
        /// because the port is written as a big-endian 32-bit int, not 16-bit.
        /// </summary>
        public override byte[] Serialize()
        {
            if (serialized != null)
                return serialized;

            byte[] addrBytes = ep.Address.GetAddressBytes();
            byte[] portBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ep.Port));

            // UdpSource object is serialized like this:
            // AddrLength{1} | Addr{4 or 16} | Port{4}

            serialized = new byte[addrBytes.Length + 5];
            serialized[0] = (byte)addrBytes.Length;
            addrBytes.CopyTo(serialized, 1);
            portBytes.CopyTo(serialized, addrBytes.Length + 1);

            return serialized;
        }

        /// <summary>
        /// Reverses Serialize: the first byte gives the address length, so the buffer must hold at
        /// least that many bytes plus 5; the port is read as a big-endian int right after the
        /// address.
        /// </summary>
        public override void Deserialize(byte[] buffer)
        {
            int addrLength = buffer[0];
            byte[] addr = new byte[addrLength];
            for (int k = 0; k < addrLength; k++)
            {
                addr[k] = buffer[k + 1];
            }

            IPAddress ip_addr = new IPAddress(addr);

            int port_val = BitConverter.ToInt32(buffer, addrLength + 1);
            port_val = IPAddress.NetworkToHostOrder(port_val);

            this.ep = new IPEndPoint(ip_addr, port_val);
        }

        public override string ToString()
        {
            return String.Format("UDP_{0}:{1}", ep.Address, ep.Port);
        }
    }

    //logger proxy
    public class LoggerProxy
    {
        /// <summary>
        /// Loader and log source are replaced under m_SyncObject, and Log and GetLatestLogMessages
        /// take the same lock, so a swap never happens mid-call.
        /// </summary>
        private ILoader mLoader;
        private ILogSource mLogSource;
        private readonly Boolean m_IncludeThreadID;
        private readonly Object m_SyncObject = new Object();

        /// <summary>
        /// Leaves the loader null, so Log does nothing and GetLatestLogMessages returns null until
        /// ReplaceLoggerProxy supplies a loader.
        /// </summary>
        public LoggerProxy()
        {
        }

        public LoggerProxy(ILoader iLoader, ILogSource iLogSource) : this(iLoader, iLogSource, false)
        {
        }

        public LoggerProxy(ILoader iLoader, ILogSource iLogSource, Boolean iIncludeThradID)
        {
            mLoader = iLoader;
            mLogSource = iLogSource;
            m_IncludeThreadID = iIncludeThradID;
        }

        //replaces loader and log source, the thread id setting stays the same
        public void ReplaceLoggerProxy(LoggerProxy iLoggerProxy)
        {
            // Reads the other proxy's fields without taking its lock; m_IncludeThreadID is
            // readonly and so stays as set at construction.
            lock (m_SyncObject)
            {
                mLoader = iLoggerProxy.mLoader;
                mLogSource = iLoggerProxy.mLogSource;
            }
        }

        /// <summary>
        /// Returns without logging when no loader is set. Any exception from formatting or from the
        /// logger is swallowed, so callers such as PcdRequestFactory never see a logging failure.
        /// The lock also serializes all writes made through this proxy.
        /// </summary>
        public virtual void Log(LogMessageType type, String fmtMsg, params object[] objects)
        {
            lock (m_SyncObject)
            {
                try
                {
                    if (mLoader != null)
                    {
                        String fmtWithThreadId;
                        if (m_IncludeThreadID)
                        {
                            // The prefix is prepended to the format string, not to the formatted
                            // output, so the caller's {0}-style placeholders still line up with
                            // objects.
                            fmtWithThreadId = String.Format("(ThraedID:{0}) ", Thread.CurrentThread.ManagedThreadId) + fmtMsg;
                        }
                        else
                        {
                            fmtWithThreadId = fmtMsg;
                        }

                        mLoader.Logger.Log(mLogSource, type, fmtWithThreadId, objects);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when no loader is set; the lines and reverse arguments
        /// pass straight through to the logger.
        /// </summary>
        public String[] GetLatestLogMessages(int lines, bool reverse)
        {
            String[] res = null;

            lock (m_SyncObject)
            {
                if (mLoader != null)
                {
                    res = mLoader.Logger.GetLatestLogMessages(lines, reverse);
                }
            }

            return res;
        }

        /// <summary>
        /// Produces a hex dump with 16 bytes per line: hex columns first, then a printable view,
        /// each line ending in CRLF.
        /// </summary>
        internal static String HexFormat1(Byte[] b)
        {
            int i, j;

            int len = b.Length;
            StringBuilder Result = new StringBuilder(72);

            // The bound len/16+1 covers a short last row. Example: 20 bytes give rows 0 and 1, the
            // second with 4 bytes.
            for (i = 0; i < len / 16 + 1; i++)
            {
                // Stops before an empty trailing row when the length is a multiple of 16. For 16
                // bytes, row 1 starts at 16 and breaks here; for 0 bytes the result is an empty
                // string.
                if (i * 16 == len) break;

                j = 0;
                while (j < 16 && ((i * 16 + j) < len))
                {
                    Byte lB = b[i * 16 + j];
                    Int32 lB32 = (Int32)Convert.ChangeType(lB, typeof(Int32));
                    Result.AppendFormat("{0:X2} ", lB32);
                    j++;
                }
                // Pads missing hex cells with three spaces each, so the character column of a
                // short last row lines up with full rows.
                while (j < 16)
                {
                    Result.AppendFormat("   ");
                    j++;
                }

                j = 0;
                while (j < 16 && ((i * 16 + j) < len))
                {
                    Byte lB = b[i * 16 + j];
                    Char lC = (Char)Convert.ChangeType(lB, typeof(Char));
                    // Only bytes 32 through 127 are shown as characters; anything else prints as
                    // '.'.
                    if (lB < 32 || lB > 127)
                    {
                        lC = '.';
                    }
                    Result.AppendFormat("{0}", lC);
                    j++;
                }
                Result.Append("\r\n");
            }

            return Result.ToString();
        }

    }

    //transport level element - request
    public class CRequest : CSerialize, IRequest
    {
        //struct CBusRequest in C++
        public int m_size; //Размер всего запроса в байтах
        public short m_command; //команда запроса
        public short m_sbusaddress; //адрес SBUS
        public short m_rxCount; //количество передач запроса
        public int m_pcdConn; 
        public int m_flags;
        public int m_transactionID; //Идентификатор транзакции запроса
        public int m_dataSize; //Размер поля данных (Data) в байтах
        public byte[] m_data; //Информационные данные запроса
        //where the request comes from, typically udpsource (ip endpoint of the client)
        public IRequestSource m_req_source;



        /// <summary>
        /// Builds the request by parsing buffer through the base constructor; see Deserialize for
        /// the layout and the checks it applies.
        /// </summary>
        public CRequest(byte[] buffer)
            : base(buffer)
        { }

        //constructor
        public CRequest(RequestType command, int pcdConn, RequestFlags flags, byte[] data)
        {
            // Data is assigned last because its setter recomputes m_dataSize and m_size from the
            // fields set so far.
            m_transactionID = 0;
            m_rxCount = 0;
            m_command = (short)command;
            m_sbusaddress = 0;
            PcdConn = pcdConn;
            m_flags = (int)flags;
            Data = data;
        }

        //Копия плюс данные (CBusRequest* CloneCBusRequest(CBusRequest *request, WORD command, BYTE *data, unsigned int size))
        public CRequest(CRequest r, RequestType command, byte[] data)
        {
            // Copies the header fields but not Source, so the copy starts with no request source;
            // setting Data last fixes m_size for the new data.
            TransacionID = r.TransacionID;
            PcdConn = r.PcdConn;
            Flags = r.Flags;
            Command = command;
            SBusAddress = r.SBusAddress;
            RxCount = r.RxCount;
            Data = data;
        }

        //Копия плюс данные (CBusRequest* CloneCBusRequest(CBusRequest *request, WORD command, BYTE *data, unsigned int size))
        public CRequest(IRequest r, RequestType command, byte[] data)
        {
            TransacionID = r.TransacionID;
            PcdConn = r.PcdConn;
            Flags = r.Flags;
            Command = command;
            SBusAddress = r.SBusAddress;
            RxCount = r.RxCount;
            Data = data;
        }
        //Пустой запрос
        public CRequest()
        {
            Data = null;
        }

        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise the header fields are compared first
        /// and then the data bytes one by one; TransacionID and Source are not part of equality,
        /// except through Size.
        /// </summary>
        public static bool operator ==(CRequest lhs, CRequest rhs)
        {
            if ((object)lhs == null || (object)rhs == null) return (object)lhs == (object)rhs;

            bool res = lhs.Size == rhs.Size;
            res &= lhs.Command == rhs.Command;
            res &= lhs.SBusAddress == rhs.SBusAddress;
            res &= lhs.RxCount == rhs.RxCount;
            res &= lhs.PcdConn == rhs.PcdConn;
            res &= lhs.Flags == rhs.Flags;
            if (res == false)
            {
                return false;
            }

            // Equal only if both data arrays are null. One null and one non-null array counts as
            // unequal even if the other is empty.
            if (lhs.Data == null || rhs.Data == null)
            {
                return lhs.Data == rhs.Data;
            }

            res &= lhs.DataSize == rhs.DataSize;
            res &= lhs.Data.Length == rhs.Data.Length;

            if (res == false)
            {
                return false;
            }

            for (int i = 0; i < lhs.Data.Length; ++i)
            {
                if (lhs.Data[i] != rhs.Data[i])
                {
                    return false;
                }
            }

            return true;
        }

        public static bool operator !=(CRequest lhs, CRequest rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            return obj is CRequest && this == (CRequest)obj;
        }

        /// <summary>
        /// Combines only header fields that == also compares, so requests that compare equal get
        /// equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return m_size ^ (m_command << 16) ^ m_sbusaddress ^ (m_rxCount << 8) ^ m_pcdConn ^ m_flags;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            //for logging purposes
            sb.AppendFormat("command:{0}, sbusaddress:{1}, pcdConn:{2}, transactionId:{3}, flags:{4:x}, data:\n", Command.ToString(), SBusAddress, PcdConn, TransacionID, Flags);
            // The hex dump of the data is appended only when there is at least one data byte.
            if (m_data != null && Data.Length > 0) sb.Append(new HexFormater(Data));
            return sb.ToString();
        }

        //for serialization and deserialization

        //метод возвращает буфер с сериализованным запросом
        //byte * GetBufferFromCBusRequest(CBusRequest *request, unsigned int &size)
        public override byte[] Serialize()
        {
            // The header is 26 bytes: size 4, command 2, SBUS address 2, rx count 2, PCD
            // connection 4, flags 4, transaction ID 4 and data size 4, all big-endian. Then come
            // the data, a source type byte, a source length byte and the source bytes. Example: 3
            // data bytes and no source give 26+3+2 = 31; an IPv4 UDP source makes it 40. The
            // buffer is sized from m_size, which the Data and Source setters keep equal to
            // GetSize.
            byte[] buffer = new byte[m_size];
            int pos = 0;
            byte[] aux;

            //Размер запроса
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_size));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Команда запроса
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_command));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Адрес запроса
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_sbusaddress));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Количество передач запроса
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_rxCount));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Идентификатор подключения
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_pcdConn));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Флаги
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_flags));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Идентификатор транзакции
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_transactionID));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Размер данных
            aux = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_dataSize));
            System.Array.Copy(aux, 0, buffer, pos, aux.Length);
            pos += aux.Length;

            //Информационные данные
            System.Array.Copy(m_data, 0, buffer, pos, m_data.Length);
            // The source section starts right after the data, at offset 26 plus the data length.
            pos += m_data.Length;

            //source of the request
            if (m_req_source == null)
            {
                // A null source is written as type 0 with length 0, which Deserialize reads back
                // as no source.
                buffer[pos] = 0; pos++; //type
                buffer[pos] = 0; pos++; //size
            }
            else
            {
                // The length is stored in one byte, so a source must serialize to at most 255
                // bytes; a UDP source takes 9 or 21.
                buffer[pos++] = m_req_source.GetUniqueSourceTypeId;
                buffer[pos++] = (byte)m_req_source.GetSize();
                aux = m_req_source.Serialize();
                System.Array.Copy(aux, 0, buffer, pos, aux.Length); pos += aux.Length;
            }

            return buffer;
        }

        //CBusRequest * GetCBusRequestFromBuffer(BYTE *buffer)
        public override void Deserialize(byte[] buffer)
        {
            // Reads the fields in the same order and byte order as Serialize. Only the data size
            // is range-checked; reading a header past the buffer end throws from BitConverter. The
            // stored m_size is not compared to buffer.Length, so trailing bytes after this request
            // are ignored.
            int pos = 0; //the index of the current element

            m_size = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, pos));//получаем размер запроса
            pos += Marshal.SizeOf(m_size);

            m_command = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, pos));//получаем команду
            pos += Marshal.SizeOf(m_command);

            m_sbusaddress = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, pos));//получаем адрес SBUS
            pos += Marshal.SizeOf(m_sbusaddress);

            m_rxCount = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, pos));//получаем количество передач
            pos += Marshal.SizeOf(m_rxCount);

            m_pcdConn = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, pos));//получаем идентификатор подключения
            pos += Marshal.SizeOf(m_pcdConn);

            m_flags = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, pos));//получаем флаги
            pos += Marshal.SizeOf(m_flags);

            m_transactionID = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, pos));//получаем идентификатор транзакции
            pos += Marshal.SizeOf(m_transactionID);

            m_dataSize = (System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, pos)));//получаем размер данных
            pos += Marshal.SizeOf(m_dataSize);

            // Rejects a negative data size or one larger than what is left. Example: a 30-byte
            // buffer has 4 bytes after the 26-byte header, so a data size of 10 throws here before
            // any allocation.
            if (m_dataSize < 0 || m_dataSize > buffer.Length - pos)
            {
                throw new ArgumentOutOfRangeException("buffer", String.Format("Data size {0} does not fit into the buffer", m_dataSize));
            }

            m_data = new byte[m_dataSize];
            System.Array.Copy(buffer, pos, m_data, 0, m_dataSize);
            pos += m_dataSize;

            // Two bytes must follow the data for the source type and length. For an unknown type
            // the source bytes are copied but dropped, and Source ends up null.
            byte lenType = buffer[pos];
            ++pos;
            byte lenData = buffer[pos];
            ++pos;

            byte[] bufferForSourceData = new byte[lenData];
            System.Array.Copy(buffer, pos, bufferForSourceData, 0, lenData);

            // если источник имеет тип UDP, то создаем контейнер для UDP
            if (lenType == UdpRequestSource.UNIQUE_SRC_TYPE_ID)
            {
                m_req_source = new UdpRequestSource();
                m_req_source.Deserialize(bufferForSourceData);
            }
            else
            {
                m_req_source = null;
            }
        }

        /// <summary>
        /// Computes the length that Serialize will produce: 26 header bytes, plus the data, plus 2
        /// bytes for the source type and length, plus the source itself. m_data must not be null
        /// here; the Data setter and Deserialize both ensure that.
        /// </summary>
        public override int GetSize()
        {
            int size = 0;
            size += Marshal.SizeOf(m_size);
            size += Marshal.SizeOf(m_command);
            size += Marshal.SizeOf(m_sbusaddress);
            size += Marshal.SizeOf(m_rxCount);
            size += Marshal.SizeOf(m_pcdConn);
            size += Marshal.SizeOf(m_flags);

            size += Marshal.SizeOf(m_transactionID);
            size += Marshal.SizeOf(m_dataSize);

            // The element type is byte, so each data element adds one byte.
            Type t = m_data.GetType();
            size += m_data.Length * Marshal.SizeOf(t.GetElementType());

            if (m_req_source == null)
            {
                size += 2;
            }
            else
            {
                size += (m_req_source.GetSize() + 2);
            }

            return size;
        }

        //Физический адрес SBUS
        public int SBusAddress
        {
            get
            {
                return m_sbusaddress;
            }
            set
            {
                // Narrowing to short drops the high bits, e.g. 70000 is stored as 4464 (70000 -
                // 65536); values above 32767 read back negative.
                m_sbusaddress = (short)value;
            }
        }

        // Число передач запроса
        public int RxCount
        {
            get
            {
                return m_rxCount;
            }
            set
            {
                // Same narrowing as SBusAddress: only the low 16 bits of the value are kept.
                m_rxCount = (short)value;
            }
        }

        //Флаги запроса
        public RequestFlags Flags
        {
            get
            {
                return (RequestFlags)m_flags;
            }
            set
            {
                m_flags = (int)(value);
            }
        }

        // Размер всего запроса в байтах
        public int Size
        {
            get
            {
                // Has no setter; it changes when Data or Source is set or when Deserialize runs.
                // Writing m_req_source or m_data directly does not update it, and Serialize would
                // then build a buffer of the wrong length.
                return m_size;
            }
        }

        // Размер поля данных m_data в байтах
        public int DataSize
        {
            get
            {
                return m_dataSize;
            }
        }

        //Команда запроса
        public RequestType Command
        {
            get
            {
                return (RequestType)m_command;
            }
            set
            {
                m_command = (short)value;
            }
        }

        //Индентификатор (дескриптор) подключения (соединения) PCD
        public int PcdConn
        {
            get
            {
                return m_pcdConn;
            }
            set
            {
                m_pcdConn = value;
            }
        }

        public byte[] Data
        {
            get
            {
                return m_data;
            }
            set
            {
                // A null value is stored as an empty array, so the rest of the class can rely on
                // m_data being non-null after any assignment.
                m_data = value;
                if (m_data == null)
                {
                    m_data = new byte[0];
                }
                m_dataSize = m_data.Length;
                // Must come after m_dataSize is updated and uses the current source, so changing
                // Source later recomputes the size again in its own setter.
                m_size = GetSize();
            }
        }

        //Идентификатор транзакции запроса
        public int TransacionID
        {
            get
            {
                return m_transactionID;
            }
            set
            {
                m_transactionID = value;
            }
        }

        //where does the request come from
        public IRequestSource Source
        {
            get
            {
                return m_req_source;
            }
            set
            {
                // The size is recomputed because the source section's length depends on the source
                // (2 bytes when null, 11 for an IPv4 UDP source).
                m_req_source = value;
                m_size = GetSize();
            }
        }
    }

    #region CRequestBuilder for conversion from data types into binary format
    /// <summary>
    /// Writes typed values into a request's data block, which it allocates once at a fixed size in
    /// big-endian form; the total of all pushes must not exceed dataSize, because there is no
    /// growth and writing past the end throws.
    /// </summary>
    public class CRequestBuilder
    {
        IRequest m_request; //request
        int m_size; //size of the request data
        int m_windex; //current pos

        //constructor
        public CRequestBuilder(IRequest r, int dataSize)
        {
            m_request = r;
            m_size = dataSize;
            m_windex = 0;

            // Replaces the request's data with a zeroed block of dataSize bytes; on a CRequest
            // this also resets DataSize and Size.
            m_request.Data = new byte[m_size];
        }

        ~CRequestBuilder()
        {
        }

        /// <summary>
        /// Pushes here write straight into the request's Data, so nothing is left to copy.
        /// </summary>
        public void update()
        {
            
        }

        public void push(byte b)
        {
            m_request.Data[m_windex] = b;
            ++m_windex;
        }

        /// <summary>
        /// Each element is unboxed as a byte, so the list must hold boxed bytes only; any other
        /// element type throws InvalidCastException.
        /// </summary>
        public void push(System.Collections.ArrayList buffer)
        {
            foreach (byte b in buffer)
            {
                m_request.Data[m_windex] = b;
                ++m_windex;
            }
        }

        /// <summary>
        /// Writes 2 bytes in network order, e.g. 0x0102 becomes 01 02.
        /// </summary>
        public void push(short i16)
        {
            i16 = System.Net.IPAddress.HostToNetworkOrder(i16);
            byte[] buffer = BitConverter.GetBytes(i16);
            System.Array.Copy(buffer, 0, m_request.Data, m_windex, buffer.Length);
            m_windex += buffer.Length;
        }

        public void push(int i32)
        {
            i32 = System.Net.IPAddress.HostToNetworkOrder(i32);

            byte[] buffer = BitConverter.GetBytes(i32);
            System.Array.Copy(buffer, 0, m_request.Data, m_windex, buffer.Length);
            m_windex += buffer.Length;
        }

        /// <summary>
        /// Writes count ints starting at i32a[offset], 4 big-endian bytes each, so it adds 4*count
        /// bytes.
        /// </summary>
        public void push(int[] i32a, int offset, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                int val = System.Net.IPAddress.HostToNetworkOrder(i32a[i + offset]);
                byte[] buffer = BitConverter.GetBytes(val);
                System.Array.Copy(buffer, 0, m_request.Data, m_windex, buffer.Length);
                m_windex += buffer.Length;
            }
        }

        public void push(Byte[] ba, int offset, int count)
        {
            // A zero or negative count writes nothing and leaves the position unchanged.
            if (count > 0)
            {
                System.Array.Copy(ba, offset, m_request.Data, m_windex, count);
                m_windex += count;
            }
        }
    }
    #endregion

    #region CRequestDecoder for conversion from binary format into data types
    /// <summary>
    /// Reads values from a request's data block in big-endian form, advancing one read position;
    /// values must be popped in the order and with the sizes they were pushed.
    /// </summary>
    public class CRequestDecoder
    {
        IRequest m_request; //request
        int m_rindex; //current pos
        int m_size; //size of request

        //constructor
        public CRequestDecoder(IRequest r)
        {
            m_request = r;
            m_rindex = 0;
            // Captured at construction and read only through the private Size property; the pop
            // methods do not check against it.
            m_size = r.DataSize;
        }

        //destructor
        ~CRequestDecoder()
        {
        }

        //декодирует данные запроса
        public void pop(ref byte b)
        {
            b = m_request.Data[m_rindex];
            ++m_rindex;
        }
        public void pop(ref Int16 i16)
        {
            // Reads 2 bytes at the current position and converts them from network order,
            // mirroring CRequestBuilder.push(short).
            i16 = BitConverter.ToInt16(m_request.Data, m_rindex);
            i16 = System.Net.IPAddress.NetworkToHostOrder(i16);
            m_rindex += Marshal.SizeOf(i16);
        }

        public void pop(ref Int32 i32)
        {
            i32 = BitConverter.ToInt32(m_request.Data, m_rindex);
            i32 = System.Net.IPAddress.NetworkToHostOrder(i32);
            m_rindex += Marshal.SizeOf(i32);
        }

        /// <summary>
        /// Reads exactly size ASCII bytes and cuts the result at the first NUL. Example: bytes
        /// 'A','B',0,'C' with size 4 give "AB", and the position still moves by 4. A size of 0 or
        /// less leaves s and the position unchanged.
        /// </summary>
        public void pop(ref string s, int size)
        {
            if (size > 0)
            {
                s = System.Text.Encoding.ASCII.GetString(m_request.Data, m_rindex, size);
                // Строка обрезается по первому символу '\0'.

                int i = s.IndexOf('\0');
                if (i > -1)
                {
                    s = s.Substring(0, i);
                }

                m_rindex += size;
            }
        }

        /// <summary>
        /// Fills i32a from index offset for size ints, consuming 4 bytes each; the array must
        /// already be large enough.
        /// </summary>
        public void pop(ref int[] i32a, int offset, int size)
        {
            for (int i = 0; i < size; ++i)
            {
                int val = BitConverter.ToInt32(m_request.Data, m_rindex);
                i32a[i + offset] = System.Net.IPAddress.NetworkToHostOrder((System.Int32)val);
                m_rindex += Marshal.SizeOf(val);
            }
        }

        /// <summary>
        /// Copies size raw bytes into ba at offset without byte-order changes; a size of 0 or less
        /// does nothing.
        /// </summary>
        public void pop(ref Byte[] ba, int offset, int size)
        {
            if (size > 0)
            {
                System.Array.Copy(m_request.Data, m_rindex, ba, offset, size);
                m_rindex += size;
            }
        }

        private int Size
        {
            get
            {
                return m_size;
            }
        }
    }
    #endregion 

    #region CRequestBuilderEx push() many data types into buffer
    /// <summary>
    /// Like CRequestBuilder, but collects bytes in its own growing buffer and only puts them into
    /// the request when update is called. It also writes length-prefixed strings and arrays that
    /// CRequestDecoderEx reads back.
    /// </summary>
    public class CRequestBuilderEx
    {
        IRequest m_request; //request
        int m_size; //count of bytes in buffer
        int m_windex; //current pos
        private const int cDefaultIncreaseSize = 100;
        private Byte[] m_buffer;

        //constructor
        public CRequestBuilderEx(IRequest r)
        {
            m_request = r;
            m_windex = 0;

            // Starts with a 100-byte buffer; m_size tracks the buffer length and m_windex the
            // bytes written.
            IncreaseSize();
        }

        ~CRequestBuilderEx()
        {
        }

        /// <summary>
        /// Must be called after the last push; until then the request's Data does not hold the
        /// pushed bytes. The Data array is replaced only when its length differs, and on a CRequest
        /// that replacement updates DataSize and Size.
        /// </summary>
        public void update()
        {
            if (m_request.Data.Length != m_windex)
            {
                m_request.Data = new Byte[m_windex];
            }
            if (m_windex > 0) Array.Copy(m_buffer, 0, m_request.Data, 0, m_windex);
        }

        public void push(byte b)
        {
            BufferSizeCheck(1);
            m_buffer[m_windex] = b;
            ++m_windex;
        }

        public void push(System.Collections.ArrayList buffer)
        {
            // Reserves room by the list's Capacity, which is at least its Count, so the foreach
            // never overruns the buffer.
            BufferSizeCheck(buffer.Capacity);
            foreach (byte b in buffer)
            {
                m_buffer[m_windex] = b;
                ++m_windex;
            }
        }

        public void push(short i16)
        {
            i16 = System.Net.IPAddress.HostToNetworkOrder(i16);
            byte[] buffer = BitConverter.GetBytes(i16);
            BufferSizeCheck(buffer.Length);
            System.Array.Copy(buffer, 0, m_buffer, m_windex, buffer.Length);
            m_windex += buffer.Length;
        }

        public void push(int i32)
        {
            i32 = System.Net.IPAddress.HostToNetworkOrder(i32);

            byte[] buffer = BitConverter.GetBytes(i32);
            BufferSizeCheck(buffer.Length);
            System.Array.Copy(buffer, 0, m_buffer, m_windex, buffer.Length);
            m_windex += buffer.Length;
        }

        public void push(int[] i32a, int offset, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                int val = System.Net.IPAddress.HostToNetworkOrder(i32a[i + offset]);
                byte[] buffer = BitConverter.GetBytes(val);
                BufferSizeCheck(buffer.Length);
                System.Array.Copy(buffer, 0, m_buffer, m_windex, buffer.Length);
                m_windex += buffer.Length;
            }
        }

        public void push(Byte[] ba, int offset, int count)
        {
            if (count > 0)
            {
                BufferSizeCheck(count);
                System.Array.Copy((System.Array)ba, offset, (System.Array)m_buffer, m_windex, count);
                m_windex += count;
            }
        }

        /// <summary>
        /// Writes a 4-byte big-endian byte count and then the ASCII bytes, with no terminator.
        /// Characters outside ASCII are encoded as '?', one byte each. Example: "AB" becomes 00 00
        /// 00 02 41 42.
        /// </summary>
        public void push(string iString)
        {
            int lAllocSize = System.Text.Encoding.ASCII.GetByteCount(iString);
            Byte[] lNOfCharsAsBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(lAllocSize));
            BufferSizeCheck(lNOfCharsAsBytes.Length);
            System.Array.Copy((System.Array)lNOfCharsAsBytes, 0, (System.Array)m_buffer, m_windex, lNOfCharsAsBytes.Length);
            m_windex += lNOfCharsAsBytes.Length;

            Byte[] lStringAsBytes = System.Text.Encoding.ASCII.GetBytes(iString);
            BufferSizeCheck(lStringAsBytes.Length);
            System.Array.Copy((System.Array)lStringAsBytes, 0, (System.Array)m_buffer, m_windex, lStringAsBytes.Length);
            m_windex += lStringAsBytes.Length;
        }

        public void push(string[] iStringArray, int offset, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                push(iStringArray[i + offset]);
            }
        }

        /// <summary>
        /// Writes the element count and then each string in push(string) form; a null array is
        /// written as a count of 0, so it decodes as an empty array, not null.
        /// </summary>
        public void push(String[] iStringArray)
        {
            if (iStringArray != null)
            {
                push(iStringArray.Length);
                push(iStringArray, 0, iStringArray.Length);
            }
            else
            {
                push((int)0);
            }
        }

        public void push(Byte[] iByteArray)
        {
            if (iByteArray != null)
            {
                push(iByteArray.Length);
                push(iByteArray, 0, iByteArray.Length);
            }
            else
            {
                push((int)0);
            }
        }

        public void push(int[] iIntArray)
        {
            if (iIntArray != null)
            {
                push(iIntArray.Length);
                push(iIntArray, 0, iIntArray.Length);
            }
            else
            {
                push((int)0);
            }
        }

        /// <summary>
        /// Grows by the shortfall plus 100 spare bytes. Example: m_size 100, m_windex 98 and a
        /// 4-byte push give 102 &gt; 100, so the buffer grows by 2 + 100 to 202 bytes.
        /// </summary>
        private void BufferSizeCheck(int iRequiredPlaceForPushingData)
        {
            if ((iRequiredPlaceForPushingData + m_windex) > m_size) // it will try to write out of bound
            {
                // if iRequiredPlaceForPushingData = 100 and m_size = 80 and m_windex = 3 then we need to increase buffer by 23
                int lIncrement = iRequiredPlaceForPushingData + m_windex - m_size; // 23
                lIncrement += cDefaultIncreaseSize; // add some free memory
                IncreaseSize(lIncrement);
            }
        }

        private void IncreaseSize()
        {
            IncreaseSize(cDefaultIncreaseSize);
        }

        /// <summary>
        /// The first allocation takes exactly iIncrement bytes; later ones add iIncrement to the
        /// current length and copy the bytes already written, so m_windex stays valid.
        /// </summary>
        private void IncreaseSize(int iIncrement)
        {
            Byte[] lNewBuffer = null;
            if ((m_buffer == null) || (m_buffer.Length == 0))
            {
                m_size = iIncrement;
                lNewBuffer = new Byte[m_size];
            }
            else
            {
                m_size = m_buffer.Length + iIncrement;
                lNewBuffer = new Byte[m_size];
                Array.Copy(m_buffer, 0, lNewBuffer, 0, m_buffer.Length);
            }
            m_buffer = lNewBuffer; // Garbage collector will delete old buffer
        }
    }


    #endregion

    #region CRequestDecoderEx read primitive data types and arrays from buffer
    /// <summary>
    /// Adds readers for the length-prefixed strings and arrays written by CRequestBuilderEx.
    /// </summary>
    public class CRequestDecoderEx : CRequestDecoder
    {
        public CRequestDecoderEx(IRequest r) : base(r)
        {
        }

        /// <summary>
        /// Reads the 4-byte length and then that many ASCII bytes; a length of 0 leaves oString as
        /// String.Empty.
        /// </summary>
        public void pop(out String oString)
        {
            oString = String.Empty;
            int lSize = 0;
            base.pop(ref lSize);
            pop(ref oString, lSize);
        }

        /// <summary>
        /// Writes count strings into the existing array starting at offset; unlike pop(out
        /// String[]) it reads no count prefix.
        /// </summary>
        public void pop(ref String[] iStringArray, int offset, int count)
        {
            int lCurrentIndex = offset;
            for (int i = 0; i < count; ++i)
            {
                String lString;
                pop(out lString);
                iStringArray[lCurrentIndex] = lString;
                ++lCurrentIndex;
            }
        }

        /// <summary>
        /// A count of 0 or less yields an empty array, matching the 0 written by push for a null or
        /// empty array.
        /// </summary>
        public void pop(out String[] oStringArray)
        {
            int lSize = 0;
            base.pop(ref lSize);
            if (lSize > 0) // then buffer has string array 
            {
                oStringArray = new String[lSize];
                for (int i = 0; i < lSize; ++i)
                {
                    String lString;
                    pop(out lString);
                    oStringArray[i] = lString;
                }
            }
            else // then buffer has not string array
            {
                oStringArray = new String[0];
            }
        }

        /// <summary>
        /// Reads a count and then that many raw bytes; a count of 0 or less yields an empty array.
        /// </summary>
        public void pop(out byte[] oByteArray)
        {
            int lSize = 0;
            base.pop(ref lSize);
            if (lSize > 0) // then buffer has byte array 
            {
                oByteArray = new byte[lSize];
                base.pop(ref oByteArray, 0, lSize);
            }
            else // then buffer has not byte array
            {
                oByteArray = new byte[0];
            }
        }

        /// <summary>
        /// Reads a count and then that many big-endian ints; a count of 0 or less yields an empty
        /// array.
        /// </summary>
        public void pop(out int[] oInt32Array)
        {
            int lSize = 0;
            base.pop(ref lSize);
            if (lSize > 0) // then buffer has int array 
            {
                oInt32Array = new int[lSize];
                base.pop(ref oInt32Array, 0, lSize);
            }
            else // then buffer has not int array
            {
                oInt32Array = new int[0];
            }
        }
    }
    #endregion


    /// <summary>
    /// Assembles requests from a byte stream that can arrive in arbitrary pieces, keeping
    /// incomplete bytes between calls in m_saveBuffer. The callback runs synchronously inside add
    /// for each complete request.
    /// </summary>
    public class PcdRequestFactory
    {
        public delegate void PcdRequestCreated(CRequest iRequest);

        private PcdRequestCreated m_OnPcdRequestCreated;
        private LoggerProxy m_Logger;
        byte[] m_saveBuffer;

        public PcdRequestFactory(PcdRequestCreated iOnPcdRequestCreated, LoggerProxy iLogger)
        {
            m_OnPcdRequestCreated = iOnPcdRequestCreated;
            m_saveBuffer = null;
            m_Logger = iLogger;
        }

        /// <summary>
        /// Appends the first iNBytes of iBuffer to the saved bytes, copying both into a new array,
        /// then processes as many whole requests as are available.
        /// </summary>
        public void add(Byte[] iBuffer, int iNBytes)
        {
            if (m_saveBuffer != null)
            {
                Byte[] lBuffer = new Byte[m_saveBuffer.Length + iNBytes];
                System.Array.Copy(m_saveBuffer, 0, lBuffer, 0, m_saveBuffer.Length);
                System.Array.Copy(iBuffer, 0, lBuffer, m_saveBuffer.Length, iNBytes);
                m_saveBuffer = lBuffer;
            }
            else
            {
                m_saveBuffer = new Byte[iNBytes];
                System.Array.Copy(iBuffer, 0, m_saveBuffer, 0, iNBytes);
            }
            process();
        }

        private void process()
        {
            // the buffer may contain multiple requests one after another
            while (m_saveBuffer != null && m_saveBuffer.Length >= 4) // if we have at least a size of a request -- request size is the first 4 bytes
            {
                // The first 4 bytes give the request's full size. Example: 10 saved bytes plus 40
                // new give 50; if the size reads 31, bytes 0 to 30 form one request and 19 are
                // kept. If the next size is larger than 19, the loop waits for more data.
                int lPackSize = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(m_saveBuffer, 0));
                // A size of zero or less gives no way to find the next boundary, so every buffered
                // byte is discarded and framing restarts with the next add.
                if (lPackSize <= 0) // the stream cannot be split into requests any more, so the collected data is dropped
                {
                    m_Logger.Log(LogMessageType.LOG_ERROR, "PcdRequestFactory.process() invalid request size {0}, {1} buffered bytes dropped", lPackSize, m_saveBuffer.Length);
                    m_saveBuffer = null;
                    break;
                }
                if (lPackSize > m_saveBuffer.Length) // we don't assemble full request so we exit and wait for more data
                {
                    break;
                }

                Byte[] lNewBuffer = null;
                // When the buffer holds exactly one request, lNewBuffer stays null, so
                // m_saveBuffer ends up null and the loop exits.
                if (lPackSize < m_saveBuffer.Length)
                {
                    lNewBuffer = new Byte[m_saveBuffer.Length - lPackSize];
                    System.Array.Copy(m_saveBuffer, lPackSize, lNewBuffer, 0, m_saveBuffer.Length - lPackSize);
                }
                try
                {
                    // Parsing starts at offset 0 of the whole saved buffer; Deserialize ignores
                    // the bytes after this request, and those are already copied into lNewBuffer.
                    CRequest lRequest = new CRequest(m_saveBuffer); // turn buffer into request
                    if (m_OnPcdRequestCreated != null)
                    {
                        m_OnPcdRequestCreated(lRequest);
                    }
                }
                catch (Exception e)
                {
                    // A failed parse or a throwing callback is only logged; m_saveBuffer still
                    // moves past this request below, so a bad frame is skipped, not retried.
                    m_Logger.Log(LogMessageType.LOG_ERROR, "PcdRequestFactory.process() error during building request or in subscribers handler {0}", e.ToString());
                }

                m_saveBuffer = lNewBuffer;
            }
        }
    }

    //PCD clock; the year is stored with two digits
    public class PcdClock
    {
        /// <summary>
        /// _Year holds only the last two digits of the year; the other fields are stored as given,
        /// with no range check.
        /// </summary>
        short _WeekOfYear;
        short _DayOfWeek;
        short _Year;
        short _Month;
        short _Day;
        short _Hour;
        short _Minute;
        short _Second;

        public short WeekOfYear { get { return _WeekOfYear; } set { this._WeekOfYear = value; } }

        public short DayOfWeek { get { return _DayOfWeek; } set { this._DayOfWeek = value; } }

        /// <summary>
        /// Stores the year modulo 100 and expands it when read, so only years 1950 to 2049 come
        /// back unchanged: 2031 reads back as 2031, but 2075 is stored as 75 and reads back as
        /// 1975.
        /// </summary>
        public short Year { get { return Year4Digits(_Year); } set { _Year = Year2Digits(value); } }

        public short Month { get { return _Month; } set { this._Month = value; } }

        public short Day { get { return _Day; } set { this._Day = value; } }

        public short Hour { get { return _Hour; } set { this._Hour = value; } }

        public short Minute { get { return _Minute; } set { this._Minute = value; } }

        public short Second { get { return _Second; } set { this._Second = value; } }

        /// <summary>
        /// Keeps the last two digits, e.g. 2031 gives 31.
        /// </summary>
        internal static short Year2Digits(short year)
        {
            return (short)(year % 100);
        }

        //two digit years below 50 are taken as 20xx, the others as 19xx
        internal static short Year4Digits(short Year)
        {
            // The value is reduced modulo 100 again, so a four-digit year is also accepted: 2031
            // or 31 gives 2031, and 75 gives 1975.
            Year %= 100;
            return (short)(Year < 50 ? (2000 + Year) : (1900 + Year));
        }
    }
}
