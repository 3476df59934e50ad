/*
 * Transmit buffers of the S-Bus comm plug-ins. PlgTxBuffer collects a frame as it goes on the wire
 * (integers in host order: the callers swap them first) and appends its CRC, high byte first.
 * PlgTxDataModeBuffer is a serial data-mode frame: every byte after the leading frame start that
 * equals the frame start (B5) or DLE (C5) goes out as C5 00 / C5 01, the CRC included; the CRC is
 * taken over the bytes as they go out, as SerialDispatcher (005) checks it.
 * PlgTxSecureDataModeBuffer wraps such a frame for secure data mode: the single bytes of its header
 * are stuffed likewise, the pushed frame goes in as it is (already stuffed).
 */
using System;
using System.Collections.Generic;

namespace ZALRIVO.CS.SB_PluginUtils
{
    public class PlgTxBuffer
    {
        protected const byte FRAMESTART = 0xB5;
        protected const byte DLE = 0xC5;

        protected List<byte> m_Buffer = new List<byte>();

        public virtual void Push(byte b)
        {
            m_Buffer.Add(b);
        }

        public void Push(byte[] bytes)
        {
            m_Buffer.AddRange(bytes);
        }

        public void Push(ushort w)
        {
            Push(BitConverter.GetBytes(w));
        }

        public void Push(uint dw)
        {
            Push(BitConverter.GetBytes(dw));
        }

        public ushort GetCRC()
        {
            byte[] bytes = GetBytes();
            return PlgGlobals.SCCrcCalc(0, bytes, 0, bytes.Length);
        }

        public void CRC()
        {
            ushort crc = GetCRC();
            m_Buffer.Add((byte)(crc >> 8));
            m_Buffer.Add((byte)crc);
        }

        public virtual byte[] GetBytes()
        {
            return m_Buffer.ToArray();
        }

        protected static void AddStuffed(List<byte> to, byte b)
        {
            if (b == FRAMESTART || b == DLE)
            {
                to.Add(DLE);
                to.Add(b == FRAMESTART ? (byte)0x00 : (byte)0x01);
            }
            else
                to.Add(b);
        }
    }

    public class PlgTxDataModeBuffer : PlgTxBuffer
    {
        public override byte[] GetBytes()
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < m_Buffer.Count; i++)
            {
                if (i == 0)
                    bytes.Add(m_Buffer[i]);
                else
                    AddStuffed(bytes, m_Buffer[i]);
            }
            return bytes.ToArray();
        }
    }

    public class PlgTxSecureDataModeBuffer : PlgTxBuffer
    {
        public override void Push(byte b)
        {
            if (m_Buffer.Count == 0)
                m_Buffer.Add(b);
            else
                AddStuffed(m_Buffer, b);
        }
    }
}
