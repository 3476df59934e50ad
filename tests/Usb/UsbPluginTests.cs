using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
using ZALRIVO.CS.SBMaster_UsbPlugin;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SB_PluginUtils;

namespace ZALRIVO.Tests.Usb
{
	// 018 without a device (its device access is Windows CE's): UsbPcdManager on its factory seams with a
	// test-side PCD behind each port, the plug-in's comm on that manager (its constructor takes the manager
	// that exists instead of building one for the platform), and GARVANEXUsbDispatcher fed answer bytes.
	public class UsbPluginTests
	{
		class DevName : IDeviceName
		{
			readonly string name;
			public DevName(string name) { this.name = name; }
			public override string Name { get { return name; } }
			public override int CompareTo(object o) { return string.CompareOrdinal(name, ((IDeviceName)o).Name); }
		}

		// a PCD behind a USB port: answers the station probe (0x1D to station FF) with its address unless
		// it is silent, any other telegram with Reply(telegram) under the request's sequence
		class PcdPort : AbstractUsbPort
		{
			readonly string serial;
			readonly int station;
			bool open;
			byte[] pending;
			public Func<byte[], byte[]> Reply = t => new byte[] { 2, 0, 0 };
			public readonly List<byte[]> Telegrams = new List<byte[]>();   // station, command, ...
			public PcdPort(IDeviceName dev, string serial, int station) : base(dev) { this.serial = serial; this.station = station; }
			public override bool IsOpen { get { return open; } }
			public override uint Timeout { get; set; }
			protected override void OpenPort() { open = true; }
			protected override void ClosePort() { open = false; }
			public override void Dispose() { open = false; }
			protected override string GetManufacturer() { return "test"; }
			protected override string GetProductName() { return "PCD"; }
			protected override string GetSerialNumber() { return serial; }
			public override void Write(byte[] buf, int count)
			{
				Assert.True(open);
				Assert.Equal(0, PlgGlobals.SCCrcCalc(0, buf, 0, count));
				byte[] t = buf.Skip(9).Take(count - 11).ToArray();
				Telegrams.Add(t);
				byte[] body = t.SequenceEqual(new byte[] { 0xFF, 0x1D }) ? (station < 0 ? null : new byte[] { 1, (byte)station }) : Reply(t);
				pending = body == null ? null : EtherSBus.Frame(buf[6] << 8 | buf[7], body);
			}
			public override int Read(byte[] buf, int count)
			{
				if (pending == null) return 0;
				int n = pending.Length;
				Array.Copy(pending, buf, n);
				pending = null;
				return n;
			}
		}

		// the devices attached: finder, notification and port factory in one
		class Bus : IPcdDeviceFinder, IPcdDeviceNotification, IUsbPortFactory
		{
			readonly Dictionary<string, Tuple<string, int>> pcds = new Dictionary<string, Tuple<string, int>>();
			public readonly Dictionary<string, PcdPort> Ports = new Dictionary<string, PcdPort>();
			public event DevNotificationHandler Notification;
			public bool IsListening { get; private set; }
			public void StartListening() { IsListening = true; }
			public void StopListening() { IsListening = false; }
			public IDeviceName[] FindPcdDevices() { return pcds.Keys.Select(n => (IDeviceName)new DevName(n)).ToArray(); }
			public AbstractUsbPort CreatePort(IDeviceName dev)
			{
				return Ports[dev.Name] = new PcdPort(dev, pcds[dev.Name].Item1, pcds[dev.Name].Item2);
			}
			public void Plug(string name, string serial, int station) { pcds[name] = Tuple.Create(serial, station); Raise(name, true); }
			public void Unplug(string name) { pcds.Remove(name); Raise(name, false); }
			void Raise(string name, bool attached)
			{
				if (Notification != null) Notification(this, new DevNotificationArgs(new DevName(name), attached));
			}
		}

		// the manager on the bus, set as the one the plug-in's comm uses; Dispose leaves no manager behind
		sealed class Rig : IDisposable
		{
			static readonly FieldInfo manager = typeof(GARVANEXUsbComm).GetField("m_pcdManager", BindingFlags.NonPublic | BindingFlags.Static);
			static readonly FieldInfo refcount = typeof(GARVANEXUsbComm).GetField("m_refcount", BindingFlags.NonPublic | BindingFlags.Static);
			public readonly Bus Bus = new Bus();
			public UsbPcdManager Manager;
			public UsbPcdManager Start()
			{
				Manager = new UsbPcdManager(Bus, Bus, Bus);
				manager.SetValue(null, Manager);
				return Manager;
			}
			public void Dispose()
			{
				manager.SetValue(null, null);
				refcount.SetValue(null, 0);
				if (Manager != null) Manager.Dispose();
			}
		}

		class Host : ICommPluginHost
		{
			readonly List<IRequest> responses = new List<IRequest>();
			public LoggerProxy Logger { get { return new LoggerProxy(); } }
			public void ForwardResponse(IRequest r) { lock (responses) { responses.Add(r); Monitor.PulseAll(responses); } }
			public IRequest Next()
			{
				lock (responses)
				{
					while (responses.Count == 0) Assert.True(Monitor.Wait(responses, 5000), "no response");
					IRequest r = responses[0];
					responses.RemoveAt(0);
					return r;
				}
			}
		}

		class CountingComm : GARVANEXUsbComm
		{
			public readonly List<string> Errors = new List<string>();
			protected override void OnError(int code, string msg) { Errors.Add(msg); base.OnError(code, msg); }
		}

		static PcdOpenData Open(int station, string serial)
		{
			var open = new PcdOpenData();
			open.InitUsb(station);
			open.PcdSerialNumber = serial;
			open.NoResponseTimeout = 100;
			return open;
		}

		static CRequest Telegram(RequestFlags flags, int rxCount, params byte[] telegram)
		{
			var r = new CRequest(RequestType.DRV_MSG, 0, flags, telegram);
			r.RxCount = rxCount;
			return r;
		}

		[Fact]
		public void PluginSendsTheTelegramToThePcdOfItsSerialNumberAndForwardsTheAnswer()
		{
			using (var rig = new Rig())
			{
				rig.Bus.Plug("USB1:", "S1", 5);
				rig.Bus.Plug("USB2:", "S2", 6);
				rig.Start();
				PcdPort port = rig.Bus.Ports["USB2:"];
				port.Reply = t => new byte[] { 1, 0, 0, 0x12, 0x34 };
				ICommPlugin plugin = new GARVANEXUsbPlugin();
				var host = new Host();
				plugin.SetPluginHost = host;
				PcdOpenData open = Open(6, "S2");
				plugin.OpenPort(open);
				plugin.PostTelegram(Telegram(RequestFlags.F_NONE, 4, 6, 0, 0, 7), open);
				IRequest answer = host.Next();
				Assert.Equal(RequestType.Ack, answer.Command);
				Assert.Equal(new byte[] { 0, 0, 0x12, 0x34 }, answer.Data);
				Assert.Equal(new byte[] { 6, 6, 0, 0, 7 }, port.Telegrams.Last());   // station, read registers, count-1, address
				Assert.False(port.IsOpen);   // released for the next request
				Assert.Single(rig.Bus.Ports["USB1:"].Telegrams);   // the probe only
				plugin.ClosePort(open);
				plugin.Unload();
			}
		}

		[Fact]
		public void ManagerListsEachPcdThatAnswersTheStationProbeAsDevicesComeAndGo()
		{
			using (var rig = new Rig())
			{
				rig.Bus.Plug("USB1:", "S1", 5);
				rig.Bus.Plug("USB3:", "S3", -1);   // no answer to the probe
				UsbPcdManager m = rig.Start();
				int[] stations;
				string[] serials;
				m.GetPluginPorts(out stations, out serials);
				Assert.Equal(new[] { 5 }, stations);
				Assert.Equal(new[] { "S1" }, serials);
				Assert.Equal(new byte[] { 0xFF, 0x1D }, rig.Bus.Ports["USB1:"].Telegrams.Single());
				Assert.False(rig.Bus.Ports["USB1:"].IsOpen);

				rig.Bus.Plug("USB2:", "S2", 9);
				rig.Bus.Unplug("USB1:");
				m.GetPluginPorts(out stations, out serials);
				Assert.Equal(new[] { 9 }, stations);
				Assert.Equal(new[] { "S2" }, serials);
				int waited;
				IUsbPort p = m.ClaimPort(100, out waited);
				Assert.Same(rig.Bus.Ports["USB2:"], p);
				m.ReleasePort(p);
			}
		}

		[Fact]
		public void ClaimWaitsForABusyPortAndTakesTheFirstFreeOne()
		{
			using (var rig = new Rig())
			{
				rig.Bus.Plug("USB1:", "S1", 1);
				rig.Bus.Plug("USB2:", "S2", 2);
				UsbPcdManager m = rig.Start();
				int waited;
				IUsbPort s2 = m.ClaimPortBySerialNumber("S2", 100, out waited);
				Assert.Same(rig.Bus.Ports["USB2:"], s2);
				Assert.Equal(0, waited);
				Assert.Null(m.ClaimPortBySerialNumber("S2", 50, out waited));
				Assert.Equal(50, waited);
				Assert.Null(m.ClaimPortBySerialNumber("S9", 50, out waited));   // unknown: at once
				Assert.Equal(0, waited);
				IUsbPort s1 = m.ClaimPort(50, out waited);
				Assert.Same(rig.Bus.Ports["USB1:"], s1);
				Assert.Null(m.ClaimPort(30, out waited));
				Assert.Equal(30, waited);
				m.ReleasePort(s2);
				Assert.Same(s2, m.ClaimPort(0, out waited));
			}
		}

		[Fact]
		public void NoPcdAttachedFailsTheRequestOnceWithoutWritingOrReading()
		{
			using (var rig = new Rig())
			{
				rig.Start();
				var comm = new CountingComm();
				var request = new PlgRequest(Open(1, ""), Telegram(RequestFlags.F_NONE, 4, 6, 0, 0, 7));
				IComm ic = comm;
				ic.Send(ic.FormatTelegram(request));
				Assert.Equal(new[] { "USB Pcd not found or not available" }, comm.Errors);
				Assert.Equal(3, request.CommStatus);   // no response: the comm manager retries
				ic.Unload();
			}
		}

		static bool Feed(GARVANEXUsbDispatcher d, byte[] bytes)
		{
			bool more = true;
			foreach (byte b in bytes)
				more = d.DispatchByte(b);
			return more;
		}

		[Fact]
		public void DispatcherTakesDataAckAndNakAnswersOfTheRequestsSequence()
		{
			using (var rig = new Rig())
			{
				rig.Start();
				var comm = new CountingComm();
				comm.GetSequence(true);
				var d = new GARVANEXUsbDispatcher(comm);
				var request = new PlgRequest(Open(1, ""), Telegram(RequestFlags.F_NONE, 2, 6, 0, 0, 7));

				d.InitDispatcher(ref request, 2);
				Assert.False(Feed(d, EtherSBus.Frame(1, 1, 0xAB, 0xCD)));
				Assert.Equal(0, request.CommStatus);
				Assert.Equal(new byte[] { 0xAB, 0xCD }, request.Answer);

				d.InitDispatcher(ref request, 2);
				Assert.False(Feed(d, EtherSBus.Frame(1, 2, 0, 0)));
				Assert.Equal(11, request.CommStatus);   // ACK
				Assert.Equal(new byte[] { 0 }, request.Answer);

				d.InitDispatcher(ref request, 2);
				Assert.Throws<PcdException>(() => Feed(d, EtherSBus.Frame(1, 2, 0, 1)));
				Assert.Equal(1, request.CommStatus);   // NAK: retried

				// a request flagged FD_BADSEQU takes the answer under the next sequence
				var flagged = new PlgRequest(Open(1, ""), Telegram(RequestFlags.FD_BADSEQU, 2, 6, 0, 0, 7));
				d.InitDispatcher(ref flagged, 2);
				Assert.False(Feed(d, EtherSBus.Frame(2, 2, 0, 0)));
				Assert.Equal(11, flagged.CommStatus);
				((IComm)comm).Unload();
			}
		}

		[Fact]
		public void DispatcherRejectsAnotherSequenceAndABadCrc()
		{
			using (var rig = new Rig())
			{
				rig.Start();
				var comm = new CountingComm();
				comm.GetSequence(true);
				var d = new GARVANEXUsbDispatcher(comm);
				var request = new PlgRequest(Open(1, ""), Telegram(RequestFlags.F_NONE, 2, 6, 0, 0, 7));

				d.InitDispatcher(ref request, 2);
				Assert.Throws<PcdException>(() => Feed(d, EtherSBus.Frame(2, 1, 0xAB, 0xCD).Take(8).ToArray()));
				Assert.Equal(2, request.CommStatus);

				byte[] bad = EtherSBus.Frame(1, 1, 0xAB, 0xCD);
				bad[bad.Length - 1] ^= 1;
				d.InitDispatcher(ref request, 2);
				Assert.Throws<PcdException>(() => Feed(d, bad));
				Assert.Equal(2, request.CommStatus);
				((IComm)comm).Unload();
			}
		}
	}
}
