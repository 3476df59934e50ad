/*
 * S-Bus master client: a host program of the client library (009 SBMasterClient, 019 SBMasterConnection).
 * Through the master driver of the running program it opens an Ether-S-Bus connection to one station and
 * reads or writes what its other arguments say, printing each result.
 *
 *   SBMasterClient station address port op... [--name=value ...]
 *
 *   status[:cpu]  version  clock  clock=now  plugins  ports=<plug-in id>
 *   R10:3  T0:2  C5:1             read registers / timers / counters (address:count)
 *   R10=1,-2,3                    write them
 *   I0:8  O32:4  F100:16          read inputs / outputs / flags
 *   O32=1011  F100=1              write outputs / flags
 *   X5:0:4  X5:0=text             read 4 characters of text 5 from offset 0 / write them
 *   DB4000:0:3  DB4000:0=1,2,3    read / write DB items
 *   SE5:1  SD4000:1               read block sizes (type of CXPFSTEDBIA: E text, D DB; first number, count)
 *
 * The --name=value arguments go to the client library's remote loader (e.g. --configFile=...).
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using ZALRIVO.CS.SBMasterDll;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.ClientsServerComm;
using ZALRIVO.CS.SBUtils;

class Program
{
	static int[] Ints(string s) { return s.Split(',').Select(int.Parse).ToArray(); }

	static void Run(SBMasterConnection c, string op)
	{
		string[] rw = op.Split(new[] { '=' }, 2);
		string[] a = rw[0].Split(':');
		string w = rw.Length > 1 ? rw[1] : null;
		if (a[0] == "status")
			Console.WriteLine("status cpu {0}: {1}", a.Length > 1 ? a[1] : "0", c.PcdRdStatus(a.Length > 1 ? int.Parse(a[1]) : 0));
		else if (a[0] == "version")
			Console.WriteLine("version: {0}", c.PcdRdVersion());
		else if (a[0] == "clock")
		{
			if (w != null)
			{
				DateTime t = DateTime.Now;
				c.PcdWrClock(new PcdClock { Year = (short)t.Year, Month = (short)t.Month, Day = (short)t.Day, Hour = (short)t.Hour,
					Minute = (short)t.Minute, Second = (short)t.Second, DayOfWeek = (short)(((int)t.DayOfWeek + 6) % 7 + 1),
					WeekOfYear = (short)System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(t,
						System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) });
				Console.WriteLine("clock written: {0:yyyy-MM-dd HH:mm:ss}", t);
			}
			else
			{
				PcdClock k = c.PcdRdClock();
				Console.WriteLine("clock: {0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00} (week {6}, day {7})",
					k.Year, k.Month, k.Day, k.Hour, k.Minute, k.Second, k.WeekOfYear, k.DayOfWeek);
			}
		}
		else if (a[0] == "plugins")
		{
			IRequest request = new CRequest(RequestType.DRV_SCMD, 0, 0, null);
			CRequestBuilderEx builder = new CRequestBuilderEx(request);
			builder.push((short)SpecialCommands.GET_VENDOR_LIST);
			builder.update();
			int[] ids;
			new CRequestDecoderEx(c.SBMasterClient.SendRequest(c, request)).pop(out ids);
			Console.WriteLine("plug-ins: {0}", String.Join(" ", ids));
		}
		else if (a[0] == "ports")
		{
			IRequest request = new CRequest(RequestType.DRV_SCMD, 0, 0, null);
			CRequestBuilderEx builder = new CRequestBuilderEx(request);
			builder.push((short)SpecialCommands.GET_VENDOR_PORTS);
			builder.push(int.Parse(w));
			builder.update();
			int id = 0;
			int[] ports;
			string[] names;
			CRequestDecoderEx d = new CRequestDecoderEx(c.SBMasterClient.SendRequest(c, request));
			d.pop(ref id);
			d.pop(out ports);
			d.pop(out names);
			Console.WriteLine("plug-in {0} ports: {1}", id, ports == null || ports.Length == 0 ? "none" : String.Join(" ", ports.Select((p, i) => p + " " + names[i])));
		}
		else if (a[0].StartsWith("DB"))
		{
			int db = int.Parse(a[0].Substring(2)), item = int.Parse(a[1]);
			if (w != null) { c.PcdWrDBItem(db, item, Ints(w)); Console.WriteLine("DB {0} [{1}] written: {2}", db, item, w); }
			else Console.WriteLine("DB {0} [{1}]: {2}", db, item, String.Join(",", c.PcdRdDBItem(db, item, int.Parse(a[2]))));
		}
		else if (a[0][0] == 'X')
		{
			int text = int.Parse(a[0].Substring(1)), offset = int.Parse(a[1]);
			if (w != null) { c.PcdWrTextChar(text, offset, Encoding.ASCII.GetBytes(w)); Console.WriteLine("text {0} [{1}] written: \"{2}\"", text, offset, w); }
			else Console.WriteLine("text {0} [{1}]: \"{2}\"", text, offset, Encoding.ASCII.GetString(c.PcdRdTextChar(text, offset, int.Parse(a[2]))));
		}
		else if (a[0][0] == 'S')
			Console.WriteLine("block sizes {0}: {1}", a[0].Substring(1), String.Join(",", c.PcdRdBlockSize(a[0][1], int.Parse(a[0].Substring(2)), int.Parse(a[1]))));
		else
		{
			char type = a[0][0];
			int address = int.Parse(a[0].Substring(1));
			bool bits = "IOF".IndexOf(type) >= 0;
			if (w != null && bits)
				c.PcdWrOF(type, address, new BitArray(w.Select(ch => ch == '1').ToArray()));
			else if (w != null)
				c.PcdWrRTC(type, address, Ints(w));
			else if (bits)
				w = String.Concat(c.PcdRdIOF(type, address, int.Parse(a[1])).Cast<bool>().Take(int.Parse(a[1])).Select(b => b ? "1" : "0"));
			else
				w = String.Join(",", c.PcdRdRTC(type, address, int.Parse(a[1])));
			Console.WriteLine("{0}{1}{2}: {3}", type, address, rw.Length > 1 ? " written" : "", w);
		}
	}

	static int Main(string[] args)
	{
		string[] pos = args.Where(x => !x.StartsWith("--")).ToArray();
		if (pos.Length < 3)
		{
			Console.Error.WriteLine("usage: SBMasterClient station address port op... [--name=value ...]");
			return 2;
		}
		using (var client = new SBMasterClient(args.Where(x => x.StartsWith("--")).ToArray()))
		{
			SBMasterConnection c = client.GetConnection();
			var open = new PcdOpenData();
			open.InitTcpIp(pos[1], int.Parse(pos[2]), int.Parse(pos[0]));
			int rc = 0;
			try
			{
				c.PcdComOpen(open, 0);
				Console.WriteLine("station {0} on {1}:{2}: pcdconn {3}", pos[0], pos[1], pos[2], c.PcdConn);
				foreach (string op in pos.Skip(3))
				{
					try { Run(c, op); }
					catch (PcdException e) { Console.WriteLine("{0}: error: {1}", op, e.Message); rc = 1; }
				}
				c.PcdComClose(0);
			}
			catch (PcdException e) { Console.WriteLine("error: {0}", e.Message); rc = 1; }
			return rc;
		}
	}
}
