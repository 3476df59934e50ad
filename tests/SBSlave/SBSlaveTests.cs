using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZALRIVO.CS.SBSlave;
using ZALRIVO.CS.SBSlave.ClientsServerComm;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.Tests.SBSlave
{
	/// <summary>The program with its S-Bus slave driver on a free port, and a client listening through it as
	/// station 5 on a free Ether-S-Bus port; Request sends a datagram there as a master would.</summary>
	public sealed class SBSlaveFixture : IDisposable
	{
		public const int Station = 5;
		public readonly ProgramRun Program;
		public readonly SBSlaveProxyClient Client;
		public readonly SBSlaveConnection Connection;
		public readonly int UdpPort;
		private ushort sequence;

		public SBSlaveFixture()
		{
			int driverPort = ProgramRun.FreePort();
			UdpPort = ProgramRun.FreePort(true);
			string file = ProgramRun.TempFile("s.xml");
			File.WriteAllText(file, "<scssettings version=\"1.0\"><components><component id=\"ZALRIVO.CS.SBSlaveDrv\">" +
				"<sbSlave_drv_settings DriverIpAddress=\"127.0.0.1\" DriverPort=\"" + driverPort + "\" PluginPath=\"SBSlave Plugins\" />" +
				"</component></components></scssettings>");
			Program = new ProgramRun("--configFile=" + file);
			Program.WaitFor("Listening for remote clients started on socket: 127.0.0.1:" + driverPort);
			Client = new SBSlaveProxyClient(new IPEndPoint(IPAddress.Loopback, driverPort), new LoggerProxy());
			Connection = Client.GetConnection();
			var settings = new ConnectionSettings();
			settings.InitTcpIp("127.0.0.1", UdpPort, new[] { Station });
			Connection.StartListening(settings);
		}

		/// <summary>Sends the telegram (command, data) to the station as one Ether-S-Bus datagram; returns the
		/// answer's attribute and data (after a CRC check), or null when none comes within a second.</summary>
		public byte[] Request(int station, params int[] telegram)
		{
			byte[] frame = EtherSBus.Frame(++sequence, new byte[] { 0, (byte)station }.Concat(telegram.Select(b => (byte)b)).ToArray());
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				udp.Client.ReceiveTimeout = 1000;
				udp.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, UdpPort));
				try
				{
					IPEndPoint from = null;
					byte[] d = udp.Receive(ref from);
					Assert.Equal(0, ZALRIVO.CS.SB_PluginUtils.PlgGlobals.SCCrcCalc(0, d, 0, d.Length));
					Assert.Equal(d.Length, (d[0] << 24) | (d[1] << 16) | (d[2] << 8) | d[3]);
					Assert.Equal(sequence, (ushort)((d[6] << 8) | d[7]));
					return d.Skip(8).Take(d.Length - 10).ToArray();
				}
				catch (SocketException) { return null; }
			}
		}

		public void Dispose()
		{
			Client.Close();
			Program.Dispose();
		}
	}

	[Collection("Program")]
	public class SBSlaveTests : IClassFixture<SBSlaveFixture>
	{
		private readonly SBSlaveFixture f;
		private readonly SBSlaveConnection c;
		public SBSlaveTests(SBSlaveFixture f) { this.f = f; c = f.Connection; }

		static byte[] B(params int[] b) { return b.Select(x => (byte)x).ToArray(); }
		// MediaType has aliases (X1 = Register, ...), so its ToString may give either name
		static string N(MediaType t) { return new[] { "Register", "Timer", "Counter", "Input", "Output", "Flag" }[(int)t]; }
		static readonly byte[] ACK = B(2, 0, 0), NAK = B(2, 0, 1);

		[Fact]
		public void DriverRoutesTheStationsRequestsToItsListener()
		{
			var cpus = new List<int>();
			c.OnReadStatus = (a, s, cpu) => { cpus.Add(cpu); return CpuStatus.Halt; };
			Assert.Equal(B(1, 'H'), f.Request(SBSlaveFixture.Station, 22));
			Assert.Equal(new[] { 2 }, cpus);
			Assert.Null(f.Request(6, 20));                          // no one listens as station 6
			Assert.Equal(NAK, f.Request(SBSlaveFixture.Station, 20, 0));   // wrong size
			Assert.Equal(B(2, 0, 3), f.Request(SBSlaveFixture.Station, 99)); // unknown command: reduced NAK

			// a second listener on the same station and port is refused; the first keeps it
			var settings = new ConnectionSettings();
			settings.InitTcpIp("127.0.0.1", f.UdpPort, new[] { SBSlaveFixture.Station });
			Assert.Equal(ErrorCode.PCD_ADRESS_ALREADY_IN_USE, Assert.Throws<PcdException>(() => f.Client.GetConnection().StartListening(settings)).PcdErrCode);
			Assert.Equal(B(1, 'H'), f.Request(SBSlaveFixture.Station, 22));
		}

		[Fact]
		public void VersionAndStationNumber()
		{
			c.OnReadVersion = (a, s) => "EMU 1";
			c.OnReadSBusStationNumber = (a, s) => a;
			Assert.Equal(new byte[] { 1 }.Concat(System.Text.Encoding.ASCII.GetBytes("EMU 1    ")), f.Request(SBSlaveFixture.Station, 32));
			Assert.Equal(B(1, SBSlaveFixture.Station), f.Request(SBSlaveFixture.Station, 29));
		}

		[Fact]
		public void Clock()
		{
			PcdClock written = null;
			c.OnWriteClock = (a, s, k) => written = k;
			c.OnReadClock = (a, s) => written;
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 12, 0x51, 0x05, 0x26, 0x12, 0x18, 0x13, 0x45, 0x09));
			Assert.Equal(new short[] { 51, 5, 2026, 12, 18, 13, 45, 9 }, new[] { written.WeekOfYear, written.DayOfWeek,
				written.Year, written.Month, written.Day, written.Hour, written.Minute, written.Second });
			Assert.Equal(B(1, 0x51, 0x05, 0x26, 0x12, 0x18, 0x13, 0x45, 0x09), f.Request(SBSlaveFixture.Station, 4));
		}

		[Fact]
		public void RegistersCountersTimers()
		{
			var calls = new List<string>();
			c.OnWriteRTC = (a, s, type, adr, data) => calls.Add("w " + N(type) + " " + adr + " " + string.Join(",", data));
			c.OnReadRTC = (a, s, type, adr, n) => { calls.Add("r " + N(type) + " " + adr + " " + n); return new[] { -2, 0x01020304 }.Take(n).ToArray(); };
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 14, 9, 0, 10, 0, 0, 0, 7, 0xFF, 0xFF, 0xFF, 0xFE));
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 10, 5, 0, 3, 0, 0, 0, 1));
			Assert.Equal(B(1, 0xFF, 0xFF, 0xFF, 0xFE, 1, 2, 3, 4), f.Request(SBSlaveFixture.Station, 6, 1, 0, 10));
			Assert.Equal(B(1, 0xFF, 0xFF, 0xFF, 0xFE), f.Request(SBSlaveFixture.Station, 7, 0, 1, 0));
			Assert.Equal(new[] { "w Register 10 7,-2", "w Counter 3 1", "r Register 10 2", "r Timer 256 1" }, calls);
			Assert.Equal(NAK, f.Request(SBSlaveFixture.Station, 6, 2, 0, 10));   // three asked, two given
		}

		[Fact]
		public void FlagsInputsOutputs()
		{
			var calls = new List<string>();
			c.OnWriteOF = (a, s, type, adr, bits) => calls.Add("w " + N(type) + " " + adr + " " + string.Concat(bits.Cast<bool>().Select(b => b ? 1 : 0)));
			c.OnReadIOF = (a, s, type, adr, n) => { calls.Add("r " + N(type) + " " + adr + " " + n); return new BitArray(new[] { true, false, true }); };
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 11, 3, 0, 16, 2, 0x05));
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 13, 3, 0, 32, 0, 0x01));
			Assert.Equal(B(1, 0x05), f.Request(SBSlaveFixture.Station, 2, 2, 0, 16));
			Assert.Equal(B(1, 0x05), f.Request(SBSlaveFixture.Station, 3, 2, 0, 8));
			Assert.Equal(B(1, 0x05), f.Request(SBSlaveFixture.Station, 5, 2, 0, 32));
			Assert.Equal(new[] { "w Flag 16 101", "w Output 32 1", "r Flag 16 3", "r Input 8 3", "r Output 32 3" }, calls);
		}

		[Fact]
		public void Text()
		{
			string text = null;
			c.OnWriteTextChar = (a, s, nr, offset, data) => text = nr + "@" + offset + ":" + data;
			c.OnReadTextChar = (a, s, nr, offset, n) => nr == 7 ? "HELLO".Substring(offset, n) : null;
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 37, 6, 0, 7, 0, 2, 'H', 'I', '!'));
			Assert.Equal("7@2:HI!", text);
			Assert.Equal(B(1, 'E', 'L', 'L'), f.Request(SBSlaveFixture.Station, 33, 2, 0, 7, 0, 1));
			Assert.Equal(NAK, f.Request(SBSlaveFixture.Station, 33, 2, 0, 8, 0, 1));
		}

		[Fact]
		public void DataBlocks()
		{
			string written = null;
			c.OnWriteDBItem = (a, s, db, offset, data) => written = db + "@" + offset + ":" + string.Join(",", data);
			c.OnReadDBItem = (a, s, db, offset, n) => Enumerable.Range(offset, n).ToArray();
			Assert.Equal(ACK, f.Request(SBSlaveFixture.Station, 151, 11, 0x0F, 0xA0, 0, 1, 0, 0, 0, 11, 0, 0, 0, 22));
			Assert.Equal("4000@1:11,22", written);
			Assert.Equal(B(1, 0, 0, 0, 3, 0, 0, 0, 4), f.Request(SBSlaveFixture.Station, 150, 1, 0x0F, 0xA0, 0, 3));
		}

		[Fact]
		public void BlockSizeAndAddress()
		{
			c.OnReadBlockSize = (a, s, type, nr, n) => type == BlockType.DB ? new[] { nr * 2 } : null;
			c.OnReadBlockAddress = (a, s, type, nr, n) => new[] { 0x123456 + (int)type };
			Assert.Equal(B(1, 0, 0x1F, 0x40), f.Request(SBSlaveFixture.Station, 156, 0, 7, 0x0F, 0xA0));
			Assert.Equal(NAK, f.Request(SBSlaveFixture.Station, 156, 0, 6, 0, 1));
			Assert.Equal(B(1, 0x12, 0x34, 0x5C), f.Request(SBSlaveFixture.Station, 155, 0, 6, 0, 1));
		}
	}
}

namespace ZALRIVO.Tests.SBSlave
{
	public class SBSlaveLocalClientTests
	{
		/// <summary>A driver that takes requests and never answers.</summary>
		class SilentServer : ISBSlaveServer
		{
			public void RegisterClient(ISBSlaveClient_ServerIfc c) { }
			public void UnregisterClient(ISBSlaveClient_ServerIfc c) { }
			public void ForwardReqResp(IRequest r, ISBSlaveClient_ServerIfc c) { }
		}

		[Fact]
		public void ClosedByTheDriverTheLocalClientSendsNoMore()
		{
			var client = new SBSlaveLocalClient(new SilentServer(), new LoggerProxy());
			((ISBSlaveClient_ServerIfc)client).Close();        // as the driver's StopAllClients does
			SBSlaveConnection c = client.GetConnection();
			c.TransactionTimeout = 200;
			PcdException e = Assert.Throws<PcdException>(() => c.StartListening(new ConnectionSettings { m_Stations = new[] { 1 } }));
			Assert.Contains("Server connection closed", e.Message);
		}
	}
}
