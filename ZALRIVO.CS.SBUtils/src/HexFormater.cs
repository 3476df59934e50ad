/*
 * A hex/ASCII dump of a byte array (or of its first count bytes) for the log; the text is made
 * by LoggerProxy's dump only when the log formats the object.
 */
using System;

namespace ZALRIVO.CS.SBUtils
{
    public class HexFormater
    {
        private readonly byte[] m_Bytes;

        public HexFormater(byte[] bytes) : this(bytes, bytes == null ? 0 : bytes.Length)
        {
        }

        public HexFormater(byte[] bytes, int count)
        {
            m_Bytes = new byte[count];
            if (count > 0)
                Array.Copy(bytes, m_Bytes, count);
        }

        public override string ToString()
        {
            return LoggerProxy.HexFormat1(m_Bytes);
        }
    }
}
