using System;
using ZALRIVO.LibCgi;
using ZALRIVO.PcdWebSrvSimConnect;

// Usage: PcdWebServerSimExample.exe <host> <station> <group> <Classic|Xx7>
// Adds the simulated station, lists the stations, removes it again and lists them once more.
class PcdWebServerSimExample
{
	static void List(PcdWebServerSimConnection sim)
	{
		Station[] stations = sim.GetStations();
		Console.WriteLine("{0} simulated station(s)", stations.Length);
		foreach (Station s in stations)
			Console.WriteLine("  {0} (group '{1}'): {2}, {3}, data in '{4}'", s.Name, s.Group, s.Type, s.State ? "on" : "off", s.DataDir);
	}

	static void Main(string[] args)
	{
		PcdWebServerSimConnection sim = new PcdWebServerSimConnection(args[0]);
		sim.AddStation(args[1], args[2], (PcdType)Enum.Parse(typeof(PcdType), args[3], true), "data/" + args[1]);
		Console.WriteLine("added {0}", args[1]);
		List(sim);
		sim.RemoveStation(args[1], args[2], false);
		Console.WriteLine("removed {0}", args[1]);
		List(sim);
	}
}
