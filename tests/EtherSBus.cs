using System.Collections.Generic;
using ZALRIVO.CS.SB_PluginUtils;

namespace ZALRIVO.Tests
{
	public static class EtherSBus
	{
		/// <summary>An Ether-S-Bus frame: size, version 1, protocol 0, sequence (big-endian), the body, the S-Bus CRC.</summary>
		public static byte[] Frame(int seq, params byte[] body)
		{
			int len = 8 + body.Length + 2;
			var f = new List<byte> { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len, 1, 0, (byte)(seq >> 8), (byte)seq };
			f.AddRange(body);
			ushort crc = PlgGlobals.SCCrcCalc(0, f.ToArray(), 0, f.Count);
			f.Add((byte)(crc >> 8));
			f.Add((byte)crc);
			return f.ToArray();
		}
	}
}
