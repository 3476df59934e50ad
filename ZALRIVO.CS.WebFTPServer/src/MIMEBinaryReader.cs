/*
 * BinaryReader that reports end of stream as -1 from Read and PeekChar instead of throwing; the
 * end test compares Length with Position, so the stream must support seeking.
 */
using System;
using System.IO;
using System.Text;

namespace ZALRIVO.CS.WebFTPServer
{
  public class MIMEBinaryReader : BinaryReader
  {
    public MIMEBinaryReader(Stream iStream)
      : base(iStream)
    {
    }

    public MIMEBinaryReader(Stream iStream,  Encoding iEncoding)
      : base(iStream, iEncoding)
    {
    }

    public Boolean CheckEOF()
    {
      return (BaseStream.Length == BaseStream.Position);
    }

    public override int Read()
    {
      if (CheckEOF())
        return -1;
      // Returns the raw next byte, not a character decoded with the encoding.
      return base.ReadByte();
    }

    public override int PeekChar()
    {
      if (CheckEOF())
        return -1;
      return base.PeekChar();
    }

    public override byte ReadByte()
    {
      return base.ReadByte();
    }
  }
}
