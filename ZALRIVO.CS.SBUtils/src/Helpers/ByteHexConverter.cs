/*
 * Converts byte arrays to uppercase two-digit hex strings and back; parsing accepts either case
 * and throws on an odd length or non-hex characters.
 */
using System;
using System.Text;

namespace ZALRIVO.CS.SBUtils.Helpers
{
  public static class ByteHexConverter
  {
    /// <summary>
    /// Maps one hex digit to a value from 0 to 15 by subtracting the ASCII code that starts its
    /// range; for example, 'c' gives 0x63 - 0x61 + 10 = 12.
    /// </summary>
    private static byte GetNibble( char b )
    {
      if ( b >= '0' && b <= '9' )
      {
        return (byte)(b - 0x30);    // ASCII '0' = 0x30
      }
      else if ( b >= (byte)'A' && b <= (byte)'F' )
      {
        return (byte)(b - 0x41 + 10);   // ASCII 'A' = 0x41
      }
      else if ( b >= (byte)'a' && b <= (byte)'f' )
      {
        return (byte)(b - 0x61 + 10);   // ASCII 'a' = 0x61
      }
      else
      {
        throw new FormatException();
      }
    }

    public static string BytesToHex( byte[] bytes )
    {
      StringBuilder sb = new StringBuilder( bytes.Length * 2 );
      foreach ( byte b in bytes )
      {
        sb.Append( b.ToString( "X2" ) );
      }
      return sb.ToString();
    }

    public static byte[] HexToBytes( string hex )
    {
      if ( hex.Length % 2 != 0 )
      {
        throw new ArgumentException( "String must have an even length", "hex" );
      }

      byte[] bytes = new byte[hex.Length / 2];
      for ( int i = 0; i < bytes.Length; i++ )
      {
        // The high nibble comes first: "3F" gives 3 << 4 = 0x30, then OR 0x0F gives 0x3F.
        bytes[i] = (byte)(GetNibble( hex[i * 2] ) << 4);
        bytes[i] |= GetNibble( hex[i * 2 + 1] );
      }
      return bytes;
    }
  }
}
