/*
 * Holds an error record (exception type, function name, error code, message, base message) that
 * converts to and from PcdException and to and from a flat byte buffer. The buffer holds a 2-byte
 * type, a 4-byte-length-prefixed ASCII function name, a 4-byte error code, and then a
 * length-prefixed message and base message. All integers are in network byte order. GetSize must
 * agree with what Serialize writes, and Deserialize reads the fields in the same order.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace ZALRIVO.CS.SBUtils
{
  public class CExceptionData
  {
    /// <summary>
    /// A buffer too short for the lengths it declares makes BitConverter or Encoding throw.
    /// </summary>
    public CExceptionData( byte[] buffer )
    {
      Deserialize(buffer);
    }

    /// <summary>
    /// Neither this constructor nor the PcdException one sets m_ExceptionType, so it stays 0 unless
    /// the record is deserialized.
    /// </summary>
    public CExceptionData( string aFunction, ErrorCode aErrCode, string aMsg )
    {
      m_Function   = aFunction;
      ErrCode = aErrCode;
      m_Msg        = aMsg;
    }

    public CExceptionData( PcdException aSCException )
    {
      m_Function = aSCException.PcdFunction;
      ErrCode = aSCException.PcdErrCode;
      m_Msg = aSCException.PcdMessage;
      m_BaseMsg = aSCException.PcdBaseMessage;
    }

    public override string ToString()
    {
      return String.Format("Function:{0}, Code:{1}, Msg:{2}, BaseMsg:{3}", Function,ErrCode,Msg,BaseMsg);
    }

    public byte[] ToByteArray()
    {
      return Serialize();
    }

    /// <summary>
    /// Rebuilds a PcdException from a buffer in the Serialize layout; the exception type field is
    /// read but not carried over.
    /// </summary>
    public static Exception Translate( byte[] aException )
    {
      CExceptionData lDataException = new CExceptionData( aException );
      PcdException lTranslatedException = new PcdException( lDataException );
      return lTranslatedException;
    }

    public static bool operator == ( CExceptionData lhs, CExceptionData rhs )
    {
      // Two nulls are equal; one null and one object are not.
      if ( Object.ReferenceEquals( lhs, null ) || Object.ReferenceEquals( rhs, null ) )
      {
        return Object.ReferenceEquals( lhs, rhs );
      }
      return    lhs.m_ExceptionType == rhs.m_ExceptionType
             && lhs.m_Function      == rhs.m_Function
             && lhs.m_ErrCode       == rhs.m_ErrCode
             && lhs.m_Msg           == rhs.m_Msg
             && lhs.m_BaseMsg       == rhs.m_BaseMsg;
    }

    public static bool operator != ( CExceptionData lhs, CExceptionData rhs )
    {
      return !(lhs == rhs);
    }

    /// <summary>
    /// Defers to the == operator, so records are equal when all five fields match, including the
    /// exception type.
    /// </summary>
    public override bool Equals(object obj)
    {
      return obj is CExceptionData && this == (CExceptionData)obj;
    }

    public override int GetHashCode()
    {
      unchecked
      {
        int hash = m_ExceptionType;
        hash = hash * 31 + ( m_Function == null ? 0 : m_Function.GetHashCode() );
        hash = hash * 31 + m_ErrCode;
        hash = hash * 31 + ( m_Msg == null ? 0 : m_Msg.GetHashCode() );
        hash = hash * 31 + ( m_BaseMsg == null ? 0 : m_BaseMsg.GetHashCode() );
        return hash;
      }
    }

    public short m_ExceptionType;
    public string m_Function;
    public int m_ErrCode;
    public string m_Msg;
    public string m_BaseMsg;

    //*****************************************************************************************
    // serialization and deserialization
    //*****************************************************************************************
    public byte[] Serialize()
    {
      // Example: Function "Ab", Msg "x" and a null BaseMsg give 2+4+2+4+4+1+4+0 = 21 bytes.
      int   dataLength = GetSize(); 
      byte[] buffer = new byte[dataLength];

      byte[] tempBuff;
      int offset = 0;

      // Converting the short to network order before GetBytes puts the high byte first; for
      // example, type 1 is written as 00 01.
      tempBuff = System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_ExceptionType));
      Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
      offset += tempBuff.Length;

      // A null string is written as length 0 with no bytes, so it reads back as an empty string,
      // not null. The byte count equals the character count because ASCII uses one byte per
      // character, and non-ASCII characters are written as '?'.
      dataLength = m_Function == null ? 0 : Encoding.ASCII.GetByteCount( m_Function );
      tempBuff = System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataLength));
      Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
      offset += tempBuff.Length;

      if( dataLength != 0 )
      {
        tempBuff = Encoding.ASCII.GetBytes(m_Function);
        Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
        offset += tempBuff.Length;
      }

      tempBuff = System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_ErrCode));
      Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
      offset += tempBuff.Length;

      dataLength = m_Msg == null ? 0 : Encoding.ASCII.GetByteCount( m_Msg );
      tempBuff = System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataLength));
      Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
      offset += tempBuff.Length;

      if( dataLength != 0 )
      {
        tempBuff = Encoding.ASCII.GetBytes(m_Msg);
        Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
        offset += tempBuff.Length;
      }

      dataLength = m_BaseMsg == null ? 0 : Encoding.ASCII.GetByteCount( m_BaseMsg );
      tempBuff = System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataLength));
      Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
      offset += tempBuff.Length;

      if( dataLength != 0 )
      {
        tempBuff = Encoding.ASCII.GetBytes(m_BaseMsg);
        Array.Copy( tempBuff, 0, buffer, offset, tempBuff.Length );
        offset += tempBuff.Length;
      }

      return buffer;
    }

    public void Deserialize(byte[] buffer)
    {
      int datalen = 0;
      int offset  = 0;

      // Marshal.SizeOf gives 2 for the short and 4 for each int, matching what Serialize wrote.
      m_ExceptionType = System.Net.IPAddress.NetworkToHostOrder(System.BitConverter.ToInt16( buffer, offset ) );
      offset += Marshal.SizeOf( m_ExceptionType );

      datalen = System.Net.IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32( buffer, offset ));
      offset += Marshal.SizeOf( datalen );
      m_Function = Encoding.ASCII.GetString( buffer, offset, datalen );
      offset += datalen;

      m_ErrCode = System.Net.IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32( buffer, offset ) );
      offset += Marshal.SizeOf( m_ErrCode );

      datalen = System.Net.IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32( buffer, offset ));
      offset += Marshal.SizeOf( datalen );
      m_Msg = Encoding.ASCII.GetString( buffer, offset, datalen );
      offset += datalen;

      datalen = System.Net.IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32( buffer, offset ));
      offset += Marshal.SizeOf( datalen );
      m_BaseMsg = Encoding.ASCII.GetString( buffer, offset, datalen );
      // Any bytes after the base message are ignored.
      offset += datalen;
    }

    public int GetSize()
    {
      int size = 0;
      // The three Int32 entries are the length prefixes of the three strings.
      size += Marshal.SizeOf( m_ExceptionType ); 
      size += Marshal.SizeOf( typeof(System.Int32) );
      size += m_Function == null ? 0 : Encoding.ASCII.GetByteCount( m_Function ); 
      size += Marshal.SizeOf( m_ErrCode ); 
      size += Marshal.SizeOf( typeof(System.Int32) );
      size += m_Msg == null ? 0 : Encoding.ASCII.GetByteCount( m_Msg ); 
      size += Marshal.SizeOf( typeof(System.Int32) );
      size += m_BaseMsg == null ? 0 : Encoding.ASCII.GetByteCount( m_BaseMsg ); 
      return size;
    }

    public string Function
    {
      get
      {
        return m_Function;
      }
    }

    /// <summary>
    /// The code is kept as an int so that it serializes as 4 bytes; the property only casts it.
    /// </summary>
    public ErrorCode ErrCode
    {
      get
      {
        return (ErrorCode)m_ErrCode;
      }
      set
      {
        m_ErrCode = (int)value;
      }
    }

    public string Msg
    {
      get
      {
        return m_Msg;
      }
    }

    public string BaseMsg
    {
      get
      {
        return m_BaseMsg;
      }
    }

  }
}
