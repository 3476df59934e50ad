using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SCommDLL;
using ZALRIVO.CS.SCommNative;
using ZALRIVO.CS.SCommUtil;
using ZALRIVO.CS.SCommUtil.Interfaces;

namespace ZALRIVO.Tests.SComm {
	// 022 SCommConnection over 023 SCommNativeClient, compiled at run time against the native
	// stand-in bin/Scomm/SCommDll.dll (stubs/SCommDll, built by make). SCommClient itself refuses
	// anything but Windows, so the test plays the host's part of it.
	public class SCommNativeTests {
		private class Host : ISCommClient_ConnectionIfc {
			public LoggerProxy Logger { get; } = new LoggerProxy();
			public ISCommNativeClient SCommNativeClient { get; } = new SCommNativeClient(Path.Combine(ProgramRun.Bin, "Scomm"));
		}

		private static SCommConnection Open() {
			SCommConnection c = new SCommConnection(new Host());
			SCommPcdOpenData od = new SCommPcdOpenData { Port = SCommComPort.PCD_SOCKET, dwType = SCommChannelTypesTag.CHANNEL_SOCKET };
			c.PcdComOpen(ref od, 0, IntPtr.Zero);
			Assert.True(c.Connected && od.bConnected);
			return c;
		}

		[Fact]
		public void NativeClient_WritesAndReadsBackRegistersFlagsTextAndClock() {
			SCommConnection c = Open();
			c.PcdWrRTC('R', 100, new[] { 1, -2, 300000 });
			Assert.Equal(new[] { 0, 1, -2, 300000 }, c.PcdRdRTC('R', 99, 4));
			c.PcdWrOF('F', 10, new BitArray(new[] { true, false, true, true }));
			Assert.Equal(new[] { false, true, false, true, true }, c.PcdRdIOF('F', 9, 5).Cast<bool>());
			c.PcdWrTextChar(5, 0, Encoding.ASCII.GetBytes("hello world"));
			Assert.Equal("world", Encoding.ASCII.GetString(c.PcdRdTextChar(5, 6, 20)));
			c.PcdWrClock(new SCommPcdClock { Year = 2024, Month = 2, Day = 29, Hour = 13, Minute = 14, Second = 15 });
			SCommPcdClock k = c.PcdRdClock();
			double late = (new DateTime(k.Year, k.Month, k.Day, k.Hour, k.Minute, k.Second) - new DateTime(2024, 2, 29, 13, 14, 15)).TotalSeconds;
			Assert.InRange(late, 0, 2);
			c.PcdComClose(0, IntPtr.Zero);
		}

		[Fact]
		public void Connection_AfterCloseIsClosedAndOpensAgain_AndListsModems() {
			SCommConnection c = Open();
			c.PcdComClose(0, IntPtr.Zero);
			Assert.False(c.Connected);
			SCommPcdOpenData od = new SCommPcdOpenData { Port = SCommComPort.PCD_SOCKET, dwType = SCommChannelTypesTag.CHANNEL_SOCKET };
			c.PcdComOpen(ref od, 0, IntPtr.Zero);
			Assert.True(c.Connected);
			c.PcdComClose(0, IntPtr.Zero);
			Assert.NotNull(c.FindAvailableModems());
		}
	}
}
