using System;
using ZALRIVO.CS.Remote;

// Usage: RemoteControlExample.exe <httpPort> [dirListing=0|1] [station=<name>,<pcdIp>,<sbusStation>] [sim=<name>,<classic|xx7>] [shutdown]
class RemoteControlExample
{
	static void Main(string[] args)
	{
		RemoteControl rc = new RemoteControl();
		rc.Port = int.Parse(args[0]);

		WebServerSettings ws = rc.GetWebServerSettings();
		Console.WriteLine("web server: port {0}, dir {1}, directory listing {2}", ws.Port, ws.WebPagesDirectory, ws.AllowDirectoryListing);

		for (int i = 1; i < args.Length; i++)
		{
			string[] arg = args[i].Split('=');
			string[] vals = arg.Length > 1 ? arg[1].Split(',') : new string[0];
			switch (arg[0])
			{
				case "dirListing":
					ws.AllowDirectoryListing = vals[0] == "1";
					rc.SetWebServerSettings(ws);
					ws = rc.GetWebServerSettings();
					Console.WriteLine("web server: port {0}, dir {1}, directory listing {2}", ws.Port, ws.WebPagesDirectory, ws.AllowDirectoryListing);
					break;
				case "station":
					rc.AddStation(StationData.CreateEtherSBusStationData(vals[0], int.Parse(vals[2]), vals[1]));
					foreach (StationListEntry s in rc.GetStationList())
						Console.WriteLine("station {0} (group '{1}'): {2}, channel {3}, connected {4}", s.StationName, s.GroupName, s.ConnectionType, s.ChannelNumber, s.IsConnected);
					Console.WriteLine(rc.GetStationSettings(vals[0], ""));
					break;
				case "sim":
					rc.AddAndEnableSimStation(vals[0], "", vals[1], null);
					Console.WriteLine("simulated station {0} added", vals[0]);
					break;
				case "shutdown":
					try { rc.ShutdownWebConnect(); } catch (System.Net.WebException) { } // the program ends before it answers
					Console.WriteLine("shut down");
					break;
			}
		}
	}
}
