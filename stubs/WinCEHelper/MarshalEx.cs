/*
 * Stand-in for MarshalEx of the WinCEHelper library (no registry serves it): the unmanaged-memory
 * helpers the CE device finder and notification call, local heap blocks and reads at a byte
 * offset, over System.Runtime.InteropServices.Marshal. 018 compiles it in.
 */
using System;
using System.Runtime.InteropServices;

namespace ZALRIVO.CS.WinCEHelper
{
    public sealed class MarshalEx
    {
        private MarshalEx() { }

        public static IntPtr AllocHLocal(int cb)
        {
            return Marshal.AllocHGlobal(cb);
        }

        public static IntPtr AllocHLocal(uint cb)
        {
            return Marshal.AllocHGlobal((int)cb);
        }

        public static void FreeHLocal(IntPtr hMem)
        {
            Marshal.FreeHGlobal(hMem);
        }

        public static int SizeOf(object structure)
        {
            return Marshal.SizeOf(structure);
        }

        public static void StructureToPtr(object structure, IntPtr ptr, bool fDeleteOld)
        {
            Marshal.StructureToPtr(structure, ptr, fDeleteOld);
        }

        public static int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }

        public static byte ReadByte(IntPtr ptr, int ofs)
        {
            return Marshal.ReadByte(ptr, ofs);
        }

        public static ushort ReadUInt16(IntPtr ptr, int ofs)
        {
            return (ushort)Marshal.ReadInt16(ptr, ofs);
        }

        public static uint ReadUInt32(IntPtr ptr, int ofs)
        {
            return (uint)Marshal.ReadInt32(ptr, ofs);
        }

        public static int ReadInt32(IntPtr ptr, int ofs)
        {
            return Marshal.ReadInt32(ptr, ofs);
        }

        public static IntPtr ReadIntPtr(IntPtr ptr, int ofs)
        {
            return Marshal.ReadIntPtr(ptr, ofs);
        }

        public static byte[] ReadByteArray(IntPtr ptr, int ofs, int length)
        {
            byte[] data = new byte[length];
            Marshal.Copy(new IntPtr(ptr.ToInt64() + ofs), data, 0, length);
            return data;
        }
    }
}
