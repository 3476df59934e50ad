/*
 * The 8-byte header in front of an Ether-S-Bus frame (size, version, protocol, sequence).
 * Serialize and Deserialize copy the fields in host order; the callers swap dwSize and Sequence
 * to and from the wire order themselves. Sequential layout, so Marshal.SizeOf gives 8.
 */
using System;
using System.Runtime.InteropServices;

namespace ZALRIVO.CS.SBUtils
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PCDSocketHeader : CSerialize
    {
        public uint dwSize;
        public byte Version;
        public byte Protocol;
        public ushort Sequence;

        public PCDSocketHeader()
        {
        }

        public override int GetSize()
        {
            return 8;
        }

        public override byte[] Serialize()
        {
            byte[] buffer = new byte[8];
            BitConverter.GetBytes(dwSize).CopyTo(buffer, 0);
            buffer[4] = Version;
            buffer[5] = Protocol;
            BitConverter.GetBytes(Sequence).CopyTo(buffer, 6);
            return buffer;
        }

        public override void Deserialize(byte[] buffer)
        {
            dwSize = BitConverter.ToUInt32(buffer, 0);
            Version = buffer[4];
            Protocol = buffer[5];
            Sequence = BitConverter.ToUInt16(buffer, 6);
        }
    }
}
