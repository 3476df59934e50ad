// Stand-in for the PCD web-server simulator component, which simulates the web servers of PCD
// stations and imports their data from real PCDs. It is not in the tree, so this component keeps
// the simulated stations and their data-import state in memory and answers the commands that 015's
// RemoteControl and 027's PcdWebServerSimConnection send under
// /setup/comps/co/ZALRIVO.CS.PcdWebServerSim/.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.Stubs.PcdWebServerSim
{
	public class PcdWebServerSimStandIn : AComponent, ILoadable, IWebConfigContentProvider
	{
		private class Station
		{
			public string Name, Group, Type, DataDir, ImportState = "Stopped";
			public bool Enabled = true;
		}

		private readonly SortedDictionary<string, Station> stations = new SortedDictionary<string, Station>();

		public PcdWebServerSimStandIn() : base("ZALRIVO.CS.PcdWebServerSim", "PCD web server simulation (stand-in)", 60, true, true)
		{
		}

		protected override void DoStart(ILoader loader)
		{
		}

		protected override void DoStop()
		{
		}

		public WebConfigExtension[] StartPageExtensions { get { return null; } }
		public WebConfigMainPageExtension[] MainPageExtensions { get { return null; } }
		public WebConfigExtension[] SettingsPageExtensions { get { return null; } }

		public void HandleWebRequest(IHttpRequest request)
		{
			// 015 sends its keys in lower case, 027 in upper case
			NameValueCollection q = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			q.Add(request.Query);
			string key = (q["group"] ?? "") + "|" + q["station"];
			Station station;
			string reply = "0";
			lock (stations)
			{
				stations.TryGetValue(key, out station);
				switch (request.Uri.Segments[request.Uri.Segments.Length - 1])
				{
					case "GetStations":
						StringBuilder list = new StringBuilder("NumberOfStations=" + stations.Count + "\n");
						foreach (Station s in stations.Values)
							list.AppendFormat("{0}|{1}|{2}|{3}|{4}\n", s.Name, s.Group, s.Type, s.Enabled ? "1" : "0", s.DataDir);
						reply = list.ToString();
						break;
					case "AddStation":
						if (String.IsNullOrEmpty(q["station"]) || (q["type"] ?? "").ToLower() != "classic" && (q["type"] ?? "").ToLower() != "xx7")
							reply = "1|Station name or type invalid";
						else if (station != null)
							reply = "1|Station exists already";
						else
							stations[key] = new Station { Name = q["station"], Group = q["group"] ?? "", Type = q["type"], DataDir = q["dataDir"] ?? "" };
						break;
					case "RemoveStation":
						if (!stations.Remove(key))
							reply = "1|No such station";
						break;
					case "RemoveAllStations":
						stations.Clear();
						break;
					case "SetStationState":
						if (station == null)
							reply = "1|No such station";
						else
							station.Enabled = q["state"] == "1";
						break;
					case "ImportData":
						if (station == null)
							reply = "1|No such station";
						else if (q["command"] == "START")
							station.ImportState = "Running";
						else if (q["command"] == "STOP")
							station.ImportState = "Stopped";
						else if (q["command"] == "GETSTATE")
							reply = "State=" + station.ImportState;
						else
							reply = "1|Unknown command";
						break;
					default:
						throw new HttpRequestException("404");
				}
			}
			request.Response.SendStringResponse(reply, ".txt");
		}
	}
}
