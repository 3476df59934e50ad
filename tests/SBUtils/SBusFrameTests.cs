using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using ZALRIVO.CS.SB_PluginUtils;
using ZALRIVO.CS.SBUtils;
using Xunit;

namespace ZALRIVO.Tests.SBUtils
{
	// An Ether-S-Bus frame as the plug-ins build it (PCDSocketHeader, attribute, data, CRC) and as
	// they check it: 020 over the whole datagram, the 016/017 dispatchers byte by byte.
	public class SBusFrameTests
	{
		[Fact]
		public void EtherSBusFrameCarriesTheSBusCrcOverHeaderAndTelegram()
		{
			// the S-Bus CRC-16 (polynomial 0x1021, initial 0): the check value of "123456789"
			byte[] check = Encoding.ASCII.GetBytes("123456789");
			Assert.Equal(0x31C3, PlgGlobals.SCCrcCalc(0, check, 0, check.Length));

			// an answer as 020's SendResponse builds it
			byte[] data = { 0x00, 0x00, 0x01, 0xB5, 0xC5 };
			var header = new PCDSocketHeader();
			header.Version = 1;
			header.Sequence = 0x3412;
			header.dwSize = Globals.SwapDw((uint)(8 + 2 + data.Length + 1));
			Assert.Equal(8, Marshal.SizeOf(header)); // 017/018 size their frames with it
			var tx = new PlgTxBuffer();
			tx.Push(header.Serialize());
			tx.Push((byte)1);
			tx.Push(data);
			tx.CRC();
			byte[] frame = tx.GetBytes();

			// 020's receive: the size field, the CRC over the whole datagram, the sequence it echoes
			Assert.Equal(frame.Length, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(frame, 0)));
			Assert.Equal(0, PlgGlobals.SCCrcCalc(0, frame, 0, frame.Length));
			var received = (PCDSocketHeader)CSerialize.FromByteArray(frame, typeof(PCDSocketHeader));
			Assert.Equal(header.Sequence, received.Sequence);

			// the dispatchers: the CRC byte by byte up to the CRC, compared with its two bytes
			ushort crc = 0;
			for (int i = 0; i < frame.Length - 2; i++)
				crc = PlgGlobals.SCCrc16(crc, frame[i]);
			Assert.Equal((frame[frame.Length - 2] << 8) | frame[frame.Length - 1], crc);

			frame[9] ^= 0x01;
			Assert.NotEqual(0, PlgGlobals.SCCrcCalc(0, frame, 0, frame.Length));
		}

		[Fact]
		public void RequestsCutIntoPiecesAreJoinedAgain()
		{
			// requests cross TCP between the clients and the drivers as one stream
			var open = new CRequest(RequestType.ComOpen, 0, RequestFlags.F_NONE, new byte[] { 1, 2, 3 });
			var read = new CRequest(RequestType.ePCD, 5, Globals.m_RF, new byte[] { 6, 3, 0, 100 });
			read.TransacionID = 42;
			byte[] stream = open.ToByteArray().Concat(read.ToByteArray()).ToArray();
			var got = new List<CRequest>();
			var factory = new PcdRequestFactory(got.Add, new LoggerProxy());
			for (int i = 0; i < stream.Length; i += 7) // in pieces that cut through headers and data
			{
				byte[] piece = stream.Skip(i).Take(7).ToArray();
				factory.add(piece, piece.Length);
			}
			Assert.Equal(2, got.Count);
			Assert.True(open == got[0]);
			Assert.True(read == got[1]);
			Assert.Equal(42, got[1].TransacionID);
		}
	}
}
