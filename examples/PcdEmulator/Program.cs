/*
 * PCD emulator: a host program of the S-Bus slave client library (010 SBSlaveClient,
 * SBSlaveConnection). Through the slave driver of the running program it listens as one S-Bus
 * station on an Ether-S-Bus address and port, answers every request from media it holds in memory
 * (what is written is read back) and prints each request it is asked to serve.
 *
 *   PcdEmulator [station [address [port]]] [--name=value ...]     defaults: 1 127.0.0.1 5050
 *
 * The --name=value arguments go to the client library's remote loader (e.g. --configFile=...).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ZALRIVO.CS.SBSlave;
using ZALRIVO.CS.SBUtils;

class PcdEmulator
{
	readonly int station;
	readonly Dictionary<MediaType, Dictionary<int, int>> words = new Dictionary<MediaType, Dictionary<int, int>>();
	readonly Dictionary<MediaType, Dictionary<int, bool>> bits = new Dictionary<MediaType, Dictionary<int, bool>>();
	readonly Dictionary<int, StringBuilder> texts = new Dictionary<int, StringBuilder>();
	readonly Dictionary<int, List<int>> dbs = new Dictionary<int, List<int>>();
	TimeSpan clockOffset = TimeSpan.Zero;

	PcdEmulator(int station) { this.station = station; }

	// MediaType has aliases (X1 = Register, ...): print the plain names
	static string Name(MediaType t) { return new[] { "registers", "timers", "counters", "inputs", "outputs", "flags" }[(int)t]; }

	static void Print(IRequestSource src, string what, params object[] args)
	{
		Console.WriteLine("{0:HH:mm:ss.fff} {1}: {2}", DateTime.Now, src, String.Format(what, args));
	}

	Dictionary<int, T> Media<T>(Dictionary<MediaType, Dictionary<int, T>> all, MediaType type)
	{
		Dictionary<int, T> m;
		if (!all.TryGetValue(type, out m))
			all[type] = m = new Dictionary<int, T>();
		return m;
	}

	static T Get<T>(Dictionary<int, T> m, int i) { T v; m.TryGetValue(i, out v); return v; }

	// The block a block-size or block-address request names: a text's characters or a DB's items.
	int[] Blocks(BlockType type, int first, int count, bool address)
	{
		var sizes = type == BlockType.Text ? texts.ToDictionary(t => t.Key, t => t.Value.Length)
			: type == BlockType.DB ? dbs.ToDictionary(d => d.Key, d => d.Value.Count) : null;
		if (sizes == null) return null;
		var result = new int[count];
		for (int i = 0; i < count; i++)
		{
			if (!sizes.ContainsKey(first + i)) return null;
			// addresses: the blocks of one type lie one after another in the order of their numbers
			result[i] = address ? sizes.Where(s => s.Key < first + i).Sum(s => s.Value) : sizes[first + i];
		}
		return result;
	}

	void Attach(SBSlaveConnection c)
	{
		c.OnReadStatus = (a, s, cpu) => { Print(s, "read status cpu {0} -> R", cpu); return CpuStatus.Run; };
		c.OnReadVersion = (a, s) => { Print(s, "read version"); return "EMU 1.0"; };
		c.OnReadSBusStationNumber = (a, s) => { Print(s, "read station number -> {0}", station); return station; };
		c.OnReadClock = (a, s) =>
		{
			DateTime t = DateTime.Now + clockOffset;
			Print(s, "read clock -> {0:yyyy-MM-dd HH:mm:ss}", t);
			return new PcdClock { Year = (short)t.Year, Month = (short)t.Month, Day = (short)t.Day, Hour = (short)t.Hour,
				Minute = (short)t.Minute, Second = (short)t.Second, DayOfWeek = (short)(((int)t.DayOfWeek + 6) % 7 + 1),
				WeekOfYear = (short)System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(t,
					System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) };
		};
		c.OnWriteClock = (a, s, k) =>
		{
			var t = new DateTime(k.Year, k.Month, k.Day, k.Hour, k.Minute, k.Second);
			Print(s, "write clock {0:yyyy-MM-dd HH:mm:ss}", t);
			clockOffset = t - DateTime.Now;
		};
		c.OnReadRTC = (a, s, type, adr, n) =>
		{
			var m = Media(words, type);
			int[] r = Enumerable.Range(adr, n).Select(i => Get(m, i)).ToArray();
			Print(s, "read {0} {1}..{2} -> {3}", Name(type), adr, adr + n - 1, String.Join(" ", r));
			return r;
		};
		c.OnWriteRTC = (a, s, type, adr, data) =>
		{
			Print(s, "write {0} {1}..{2} = {3}", Name(type), adr, adr + data.Length - 1, String.Join(" ", data));
			var m = Media(words, type);
			for (int i = 0; i < data.Length; i++) m[adr + i] = data[i];
		};
		c.OnReadIOF = (a, s, type, adr, n) =>
		{
			var m = Media(bits, type);
			var r = new BitArray(Enumerable.Range(adr, n).Select(i => Get(m, i)).ToArray());
			Print(s, "read {0} {1}..{2} -> {3}", Name(type), adr, adr + n - 1, String.Concat(r.Cast<bool>().Select(b => b ? "1" : "0")));
			return r;
		};
		c.OnWriteOF = (a, s, type, adr, data) =>
		{
			Print(s, "write {0} {1}..{2} = {3}", Name(type), adr, adr + data.Count - 1, String.Concat(data.Cast<bool>().Select(b => b ? "1" : "0")));
			var m = Media(bits, type);
			for (int i = 0; i < data.Count; i++) m[adr + i] = data[i];
		};
		c.OnReadTextChar = (a, s, txt, offset, n) =>
		{
			StringBuilder t;
			string r = texts.TryGetValue(txt, out t) && offset + n <= t.Length ? t.ToString(offset, n) : null;
			Print(s, "read text {0} [{1}, {2} chars] -> {3}", txt, offset, n, r == null ? "NAK" : "\"" + r + "\"");
			return r;
		};
		c.OnWriteTextChar = (a, s, txt, offset, data) =>
		{
			Print(s, "write text {0} [{1}] = \"{2}\"", txt, offset, data);
			StringBuilder t;
			if (!texts.TryGetValue(txt, out t)) texts[txt] = t = new StringBuilder();
			if (t.Length < offset + data.Length) t.Append(' ', offset + data.Length - t.Length);
			t.Remove(offset, data.Length).Insert(offset, data);
		};
		c.OnReadDBItem = (a, s, db, offset, n) =>
		{
			List<int> d;
			int[] r = dbs.TryGetValue(db, out d) && offset + n <= d.Count ? d.GetRange(offset, n).ToArray() : null;
			Print(s, "read DB {0} [{1}..{2}] -> {3}", db, offset, offset + n - 1, r == null ? "NAK" : String.Join(" ", r));
			return r;
		};
		c.OnWriteDBItem = (a, s, db, offset, data) =>
		{
			Print(s, "write DB {0} [{1}..{2}] = {3}", db, offset, offset + data.Length - 1, String.Join(" ", data));
			List<int> d;
			if (!dbs.TryGetValue(db, out d)) dbs[db] = d = new List<int>();
			while (d.Count < offset + data.Length) d.Add(0);
			for (int i = 0; i < data.Length; i++) d[offset + i] = data[i];
		};
		c.OnReadBlockSize = (a, s, type, nr, n) =>
		{
			int[] r = Blocks(type, nr, n, false);
			Print(s, "read block size {0} {1} x{2} -> {3}", type, nr, n, r == null ? "NAK" : String.Join(" ", r));
			return r;
		};
		c.OnReadBlockAddress = (a, s, type, nr, n) =>
		{
			int[] r = Blocks(type, nr, n, true);
			Print(s, "read block address {0} {1} x{2} -> {3}", type, nr, n, r == null ? "NAK" : String.Join(" ", r));
			return r;
		};
	}

	static int Main(string[] args)
	{
		string[] pos = args.Where(x => !x.StartsWith("--")).ToArray();
		int station = pos.Length > 0 ? int.Parse(pos[0]) : 1;
		string address = pos.Length > 1 ? pos[1] : "127.0.0.1";
		int port = pos.Length > 2 ? int.Parse(pos[2]) : Globals.PCD_SOCKET_UDP_PORT_NUMBER;

		using (var client = new SBSlaveClient(args.Where(x => x.StartsWith("--")).ToArray()))
		{
			SBSlaveConnection connection = client.GetConnection();
			new PcdEmulator(station).Attach(connection);
			var settings = new ConnectionSettings();
			settings.InitTcpIp(address, port, new[] { station });
			try
			{
				connection.StartListening(settings);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Cannot listen as station {0} on {1}:{2}: {3}", station, address, port, e.Message);
				return 1;
			}
			Console.WriteLine("PCD emulator: station {0} on {1}:{2} (pcdconn {3}); Ctrl+C ends", station, address, port, connection.PcdConn);
			var end = new ManualResetEvent(false);
			Console.CancelKeyPress += (o, e) => { e.Cancel = true; end.Set(); };
			end.WaitOne();
			connection.StopListening();
		}
		return 0;
	}
}
