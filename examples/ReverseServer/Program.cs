/*
 * Host program of the reverse server (007 UtilsComm). It listens on 127.0.0.1:<port>, makes a
 * SocketChannel of every connection, and has ChannelManager match each channel to a remote unit
 * by one field of the logon block (default "name"), creating the unit on its first channel. It
 * prints channels and units as they come and go, and each time a unit gains a channel it lends
 * one out: it borrows a channel of that unit, greets the remote unit on it and returns it.
 *
 *   mono ReverseServer.exe <port> [field] [-v]      (-v also prints the library's Debug lines)
 *   printf 'name=unit1\nserial=42\n\n' | nc 127.0.0.1 <port>
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using ZALRIVO.CS.Utils.Comm.ReverseServer;
using ZALRIVO.CS.Utils.Logging;

class UnitByFieldFactory : RemoteUnitFactory
{
    readonly string field;

    public UnitByFieldFactory(ChannelSettings defaults, string field) : base(defaults)
    {
        this.field = field;
    }

    // A channel without the field gets no unit, and the manager closes it.
    protected override IChannelMatcher CreateMatcherForChannel(IChannel channel)
    {
        string value = channel.Properties[field];
        if (value == null)
            return null;
        NameValueCollection match = new NameValueCollection();
        match[field] = value;
        return new ChannelPropertyMatcher(match);
    }
}

static class Program
{
    static bool verbose;

    static void Print(LogMessageType type, string fmtMsg, params object[] objects)
    {
        if (type == LogMessageType.Trace || (type == LogMessageType.Debug && !verbose))
            return;
        Console.WriteLine("{0:HH:mm:ss.fff} {1,-5} {2}", DateTime.Now, type, string.Format(fmtMsg, objects));
    }

    static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        {
            Console.WriteLine("usage: ReverseServer <port> [logon field naming the unit, default name] [-v]");
            return 2;
        }
        string field = args.Length > 1 && args[1] != "-v" ? args[1] : "name";
        verbose = Array.IndexOf(args, "-v") >= 0;

        ChannelManager manager = new ChannelManager();
        manager.SetLogHandler(Print);
        UnitByFieldFactory unitFactory = new UnitByFieldFactory(manager.GetDefaultSettings(), field);
        unitFactory.SetLogHandler(Print);
        manager.RemoteUnitFactory = unitFactory;
        manager.ChannelChanged += (channel, state) =>
            Print(LogMessageType.Info, "channel {0}: {1}", channel, state);

        SocketListener listener = new SocketListener(new SocketChannelFactory(), manager);
        listener.SetLogHandler(Print);
        listener.Port = port;
        listener.Start();
        Console.CancelKeyPress += (s, e) => { listener.Stop(); manager.CloseAll(); };

        Dictionary<IRemoteUnit, int> known = new Dictionary<IRemoteUnit, int>();
        string last = "";
        while (true)
        {
            Thread.Sleep(200);
            StringBuilder units = new StringBuilder();
            foreach (IRemoteUnit unit in manager.GetRemoteUnits())
            {
                int before;
                known.TryGetValue(unit, out before);
                if (unit.TotalChannelCount > before)
                    Lend(unit);
                known[unit] = unit.TotalChannelCount;
                units.AppendFormat(" {0} {1}/{2}", unit.Matcher, unit.TotalChannelCount, unit.ReadyChannelCount);
            }
            if (units.ToString() != last)
            {
                last = units.ToString();
                Print(LogMessageType.Info, "units (channels total/ready):{0}", last.Length == 0 ? " none" : last);
            }
        }
    }

    static void Lend(IRemoteUnit unit)
    {
        IChannel channel = unit.GetChannelExclusively();
        if (channel == null)
            return;
        Print(LogMessageType.Info, "lent channel {0} of unit {1}", channel, unit.Matcher);
        try
        {
            ((SocketChannel)channel).Socket.Send(Encoding.ASCII.GetBytes("hello, channel #" + channel.ID + " was lent out\n"));
        }
        catch (Exception ex)
        {
            Print(LogMessageType.Error, "channel {0}: {1}", channel, ex.Message);
        }
        unit.ReturnChannel(channel);
        Print(LogMessageType.Info, "returned channel {0}", channel);
    }
}
