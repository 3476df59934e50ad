using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.ClientsServerComm;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SB_PluginUtils;

namespace ZALRIVO.Tests.SBMaster
{
	/// <summary>An Ether-S-Bus station on a UDP port of 127.0.0.1: checks each datagram's CRC, keeps the
	/// S-Bus telegram it carried and sends back the answer given for it, under the request's sequence number.</summary>
	public sealed class EtherSBusResponder : IDisposable
	{
		private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private readonly Thread thread;
		public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }
		public readonly List<byte[]> Telegrams = new List<byte[]>();   // station, command, ...
		/// <summary>Given a telegram, the answer after the header: 01 + data, 02 00 code, or null for none.</summary>
		public Func<byte[], byte[]> Answer = t => new byte[] { 2, 0, 0 };

		public EtherSBusResponder()
		{
			thread = new Thread(Run) { IsBackground = true };
			thread.Start();
		}

		private void Run()
		{
			try
			{
				while (true)
				{
					IPEndPoint from = null;
					byte[] d = udp.Receive(ref from);
					if (d.Length < 13 || PlgGlobals.SCCrcCalc(0, d, 0, d.Length) != 0 || d[8] != 0)
						continue;
					byte[] telegram = d.Skip(9).Take(d.Length - 11).ToArray();
					lock (Telegrams) Telegrams.Add(telegram);
					byte[] body = Answer(telegram);
					if (body == null)
						continue;
					byte[] reply = EtherSBus.Frame(d[6] << 8 | d[7], body);
					udp.Send(reply, reply.Length, from);
				}
			}
			catch (Exception) { }   // closed
		}

		public byte[] Last { get { lock (Telegrams) return Telegrams[Telegrams.Count - 1]; } }

		public void Dispose() { udp.Close(); }
	}

	/// <summary>The program with its S-Bus master driver on a free port, and one station answering over Ether-S-Bus.</summary>
	public sealed class SBMasterFixture : IDisposable
	{
		public readonly ProgramRun Program;
		public readonly EtherSBusResponder Station = new EtherSBusResponder();
		public readonly int DriverPort;

		public SBMasterFixture()
		{
			DriverPort = ProgramRun.FreePort();
			string file = ProgramRun.TempFile("s.xml");
			File.WriteAllText(file, "<scssettings version=\"1.0\"><components>" +
				"<component id=\"ZALRIVO.CS.Core.Loader\"><loader_settings cmdListenerPort=\"" + ProgramRun.FreePort() + "\"><components /></loader_settings></component>" +
				"<component id=\"ZALRIVO.CS.SBMasterDrv\">" +
				"<sbmaster_drv_settings DriverIpAddress=\"127.0.0.1\" DriverPort=\"" + DriverPort + "\" PluginPath=\"SBMaster Plugins\" />" +
				"</component></components></scssettings>");
			Program = new ProgramRun("--configFile=" + file);
			Program.WaitFor("Listening for remote clients started on socket: 127.0.0.1:" + DriverPort);
		}

		public SBMasterProxyClient Client()
		{
			return new SBMasterProxyClient(new IPEndPoint(IPAddress.Loopback, DriverPort), new LoggerProxy());
		}

		public SBMasterConnection Open(SBMasterProxyClient client, int port, int station)
		{
			var open = new PcdOpenData();
			open.InitTcpIp("127.0.0.1", port, station);
			open.NoResponseTimeout = 300;
			SBMasterConnection c = client.GetConnection();
			c.TransactionTimeout = 10000;
			c.PcdComOpen(open, 0);
			return c;
		}

		public void Dispose()
		{
			Program.Dispose();
			Station.Dispose();
		}
	}

	[Collection("Program")]
	public class SBMasterTests : IClassFixture<SBMasterFixture>
	{
		private readonly SBMasterFixture f;
		public SBMasterTests(SBMasterFixture f) { this.f = f; }

		static byte[] B(params int[] b) { return b.Select(x => (byte)x).ToArray(); }

		[Fact]
		public void DriverOpensRoutesAndCloses()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				f.Station.Answer = t => B(1, 0, 0, 0x12, 0x34);
				SBMasterConnection c = f.Open(client, f.Station.Port, 9);
				Assert.NotEqual(0, c.PcdConn);
				Assert.Equal(new[] { 0x1234 }, c.PcdRdRTC('R', 7, 1));
				Assert.Equal(B(9, 6, 0, 0, 7), f.Station.Last);     // station, read registers, count-1, address

				// the plug-ins the driver finds in bin/SBMaster Plugins: Ether-S-Bus is 1
				IRequest list = new CRequest(RequestType.DRV_SCMD, 0, 0, null);
				CRequestBuilderEx builder = new CRequestBuilderEx(list);
				builder.push((short)SpecialCommands.GET_VENDOR_LIST);
				builder.update();
				int[] ids;
				new CRequestDecoderEx(client.SendRequest(c, list)).pop(out ids);
				Assert.Contains(1, ids);
				// the serial plug-in (3) lists /dev/ttyS0 as port 1
				IRequest ports = new CRequest(RequestType.DRV_SCMD, 0, 0, null);
				builder = new CRequestBuilderEx(ports);
				builder.push((short)SpecialCommands.GET_VENDOR_PORTS);
				builder.push(3);
				builder.update();
				int id = 0;
				int[] numbers;
				CRequestDecoderEx d = new CRequestDecoderEx(client.SendRequest(c, ports));
				d.pop(ref id);
				d.pop(out numbers);
				Assert.Equal(File.Exists("/dev/ttyS0"), numbers != null && numbers.Contains(1));

				int conn = c.PcdConn;
				c.PcdComClose(0);
				// the closed pcdconn is no longer routed: the driver answers with an error
				var stale = new SBMasterConnection(client);
				typeof(SBMasterConnection).GetField("m_Pcdconn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(stale, conn);
				PcdException e = Assert.Throws<PcdException>(() => stale.PcdRdRTC('R', 7, 1));
				Assert.Contains("Invalid pcdconn", e.Message);
			}
			finally { client.Close(); }
		}

		[Fact]
		public void StationThatDoesNotAnswerGivesAnError()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				using (var silent = new EtherSBusResponder { Answer = t => null })
				{
					SBMasterConnection c = f.Open(client, silent.Port, 3);
					Assert.Throws<PcdException>(() => c.PcdRdRTC('R', 0, 1));
					Assert.Equal(3, silent.Telegrams.Count);   // the open data's 3 tries
					c.PcdComClose(0);
				}
			}
			finally { client.Close(); }
		}

		[Fact]
		public void ASendThatFailsGivesTheClientTheCause()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				var open = new PcdOpenData();
				open.InitTcpIp("no-such-host.invalid", 5050, 1);
				SBMasterConnection c = client.GetConnection();
				c.TransactionTimeout = 10000;
				c.PcdComOpen(open, 0);
				Assert.Contains("no-such-host.invalid", Assert.Throws<PcdException>(() => c.PcdRdRTC('R', 1, 2)).Message);
				c.PcdComClose(0);
				open.InitSerial(200, BaudRates.CBR_9600, 1);   // /dev/ttyS199
				c.PcdComOpen(open, 0);
				Assert.Contains("Cannot open port", Assert.Throws<PcdException>(() => c.PcdRdRTC('R', 1, 2)).Message);
				c.PcdComClose(0);
				var tcp = new ZALRIVO.CS.SBMaster_PluginUtil.PlgSocketClient(true, null, null, null);
				Assert.ThrowsAny<SocketException>(() => tcp.Connect(new IPEndPoint(IPAddress.Loopback, ProgramRun.FreePort())));
			}
			finally { client.Close(); }
		}

		[Fact]
		public void StatusAndVersion()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				SBMasterConnection c = f.Open(client, f.Station.Port, 1);
				f.Station.Answer = t => B(1, 'H');
				Assert.Equal(PCDStatus.Halt, c.PcdRdStatus(2));
				Assert.Equal(B(1, 22), f.Station.Last);             // read status of cpu 2
				f.Station.Answer = t => new byte[] { 1 }.Concat(System.Text.Encoding.ASCII.GetBytes("EMU 1.0  ")).ToArray();
				Assert.Equal("EMU 1.0  ", c.PcdRdVersion());
				Assert.Equal(B(1, 32), f.Station.Last);
				Assert.Throws<PcdException>(() => c.PcdRdStatus(8));
				c.PcdComClose(0);
			}
			finally { client.Close(); }
		}

		[Fact]
		public void Clock()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				SBMasterConnection c = f.Open(client, f.Station.Port, 1);
				f.Station.Answer = t => B(1, 0x51, 0x05, 0x26, 0x12, 0x18, 0x13, 0x45, 0x09);
				PcdClock clock = c.PcdRdClock();
				Assert.Equal(B(1, 4), f.Station.Last);
				Assert.Equal(new short[] { 51, 5, 2026, 12, 18, 13, 45, 9 },
					new[] { clock.WeekOfYear, clock.DayOfWeek, clock.Year, clock.Month, clock.Day, clock.Hour, clock.Minute, clock.Second });
				f.Station.Answer = t => B(2, 0, 0);
				c.PcdWrClock(clock);
				Assert.Equal(B(1, 12, 0x51, 0x05, 0x26, 0x12, 0x18, 0x13, 0x45, 0x09), f.Station.Last);
				c.PcdComClose(0);
			}
			finally { client.Close(); }
		}

		[Fact]
		public void RegistersTimersCounters()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				SBMasterConnection c = f.Open(client, f.Station.Port, 1);
				f.Station.Answer = t => B(1, 0, 0, 0, 5, 0xFF, 0xFF, 0xFF, 0xFE);
				Assert.Equal(new[] { 5, -2 }, c.PcdRdRTC('T', 100, 2));
				Assert.Equal(B(1, 7, 1, 0, 100), f.Station.Last);
				f.Station.Answer = t => B(2, 0, 0);
				c.PcdWrRTC('C', 3, new[] { 0x01020304 });
				Assert.Equal(B(1, 10, 5, 0, 3, 1, 2, 3, 4), f.Station.Last);
				f.Station.Answer = t => B(2, 0, 1);   // NAK
				Assert.Throws<PcdException>(() => c.PcdWrRTC('R', 3, new[] { 1 }));
				c.PcdComClose(0);
			}
			finally { client.Close(); }
		}

		[Fact]
		public void InputsOutputsFlags()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				SBMasterConnection c = f.Open(client, f.Station.Port, 1);
				f.Station.Answer = t => B(1, 0x05);
				BitArray bits = c.PcdRdIOF('F', 16, 3);
				Assert.Equal(B(1, 2, 2, 0, 16), f.Station.Last);
				Assert.Equal(new[] { true, false, true }, bits.Cast<bool>().Take(3).ToArray());
				f.Station.Answer = t => B(2, 0, 0);
				c.PcdWrOF('O', 32, new BitArray(new[] { true, true, false }));
				Assert.Equal(B(1, 13, 3, 0, 32, 2, 0x03), f.Station.Last);
				c.PcdComClose(0);
			}
			finally { client.Close(); }
		}

		[Fact]
		public void TextDbAndBlockSize()
		{
			SBMasterProxyClient client = f.Client();
			try
			{
				SBMasterConnection c = f.Open(client, f.Station.Port, 1);
				f.Station.Answer = t => B(1, 'h', 'i');
				Assert.Equal(B('h', 'i'), c.PcdRdTextChar(5, 2, 2));
				Assert.Equal(B(1, 33, 1, 0, 5, 0, 2), f.Station.Last);
				f.Station.Answer = t => B(2, 0, 0);
				c.PcdWrTextChar(5, 0, B('o', 'k'));
				Assert.Equal(B(1, 37, 5, 0, 5, 0, 0, 'o', 'k'), f.Station.Last);
				f.Station.Answer = t => B(1, 0, 0, 1, 0);
				Assert.Equal(new[] { 256 }, c.PcdRdDBItem(4000, 1, 1));
				Assert.Equal(B(1, 150, 0, 0x0F, 0xA0, 0, 1), f.Station.Last);
				f.Station.Answer = t => B(2, 0, 0);
				c.PcdWrDBItem(4000, 1, new[] { 7 });
				Assert.Equal(B(1, 151, 7, 0x0F, 0xA0, 0, 1, 0, 0, 0, 7), f.Station.Last);
				f.Station.Answer = t => B(1, 0, 1, 0);
				Assert.Equal(new[] { 256 }, c.PcdRdBlockSize('D', 4000, 1));
				c.PcdComClose(0);
			}
			finally { client.Close(); }
		}
	}

	public class SBMasterLocalClientTests
	{
		class Server : ISBMasterServer
		{
			public readonly List<ISBMasterClient_ServerIfc> Clients = new List<ISBMasterClient_ServerIfc>();
			public void RegisterClient(ISBMasterClient_ServerIfc c) { Clients.Add(c); }
			public void UnregisterClient(ISBMasterClient_ServerIfc c) { Clients.Remove(c); }
			public void ForwardRequest(IRequest r, ISBMasterClient_ServerIfc c) { }   // never answers
		}

		[Fact]
		public void CloseAsTheDriverCallsItRefusesFurtherRequests()
		{
			var server = new Server();
			var client = new SBMasterLocalClient(server, new LoggerProxy());
			server.Clients[0].Close();   // as SBMasterDrv.StopAllClients does
			SBMasterConnection c = client.GetConnection();
			c.TransactionTimeout = 200;
			PcdException e = Assert.Throws<PcdException>(() => c.SBMasterClient.SendRequest(c, new CRequest(RequestType.DRV_MSG, 1, RequestFlags.F_NONE, new byte[] { 6 })));
			Assert.Contains("Server connection closed", e.Message);
			Assert.Empty(server.Clients);
		}
	}
}
