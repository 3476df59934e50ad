// Stand-in for the WebConnect component, a server that connects the web server to PCDs over
// S-Bus, serial, modem, USB and HTTP links. It is not in the tree and commands other machines, so
// this component only keeps its stations, their connection state and its settings in memory and
// answers the commands that 015's RemoteControl sends under /setup/comps/se/ZALRIVO.CS.WebConnect/.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Ports;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Remote;

namespace ZALRIVO.Stubs.WebConnect
{
	public class WebConnectStandIn : AComponent, ILoadable, IWebConfigContentProvider
	{
		private const string ID = "ZALRIVO.CS.WebConnect";

		private readonly SortedDictionary<string, StationData> stations = new SortedDictionary<string, StationData>();
		private readonly Dictionary<string, bool> connected = new Dictionary<string, bool>();
		private string settings = "PcdFirst|NoCache|60|10485760|cache";
		private WebConfigExtension[] settingsPages;

		public WebConnectStandIn() : base(ID, "WebConnect (stand-in)", 50, true, true)
		{
		}

		protected override void DoStart(ILoader loader)
		{
			settingsPages = new WebConfigExtension[] { new WebConfigExtension(ID, "WebConnect", 50, this, false) };
		}

		protected override void DoStop()
		{
		}

		public WebConfigExtension[] StartPageExtensions { get { return null; } }
		public WebConfigMainPageExtension[] MainPageExtensions { get { return null; } }
		public WebConfigExtension[] SettingsPageExtensions { get { return settingsPages; } }

		private static string Key(string group, string name)
		{
			return (group ?? "") + "|" + name;
		}

		public void HandleWebRequest(IHttpRequest request)
		{
			NameValueCollection q = request.Query;
			string reply;
			lock (stations)
			{
				switch (request.Uri.Segments[request.Uri.Segments.Length - 1])
				{
					case "GetStationListFull":
						StringBuilder list = new StringBuilder();
						foreach (KeyValuePair<string, StationData> s in stations)
							list.AppendFormat("{0}|{1}|{2}|{3}|{4}\n", s.Value.GroupName, s.Value.StationName,
								s.Value.ConnectionType, s.Value.ChannelNumber, connected[s.Key] ? "1" : "0");
						reply = list.ToString();
						break;
					case "AddStation":
						reply = AddStation(request.GetPostVar("settings"));
						break;
					case "RemoveStations":
						reply = "1";
						foreach (string key in request.GetPostVar("stations").Split('\n'))
							if (stations.Remove(key))
								connected.Remove(key);
							else
								reply = "0|No such station: " + key;
						break;
					case "GetStationSettings":
						reply = "[Station]\n" + Find(q["name"], q["group"]).ToString();
						break;
					case "ClearStationCache":
						Find(q["name"], q["group"]);
						reply = "1";
						break;
					case "SetConnectionState":
						Find(q["station"], q["group"]);
						connected[Key(q["group"], q["station"])] = q["state"] == "1";
						reply = "1";
						break;
					case "GetWebConnectSettings":
						reply = settings;
						break;
					case "SetWebConnectSettings":
						long maxCacheSize;
						int interval;
						if (!Int32.TryParse(q["cacheCleanInterval"], out interval) || !Int64.TryParse(q["maxCacheSize"], out maxCacheSize))
							reply = "0|Invalid cache settings";
						else
						{
							settings = String.Join("|", new string[] { q["searchOrder"], q["cacheStragegy"], interval.ToString(), maxCacheSize.ToString(), q["cacheDir"] });
							reply = "1";
						}
						break;
					case "GetAvailableConnectionTypes":
						reply = String.Join("\n", Enum.GetNames(typeof(ConnectionType)));
						break;
					case "GetAvailableSerialPorts":
						reply = String.Join("\n", SerialPort.GetPortNames());
						break;
					case "settings.html":
						request.Response.SendStringResponse("<!DOCTYPE html><title>WebConnect</title><p><a href=\"/~scs~/config/\">Setup</a></p>" +
							"<h1>WebConnect (stand-in)</h1><p>" + stations.Count + " stations</p>", ".html");
						return;
					case "GetAvailableModems":
					case "GetAvailableUsbStations":
						reply = ""; // this machine has none
						break;
					default:
						throw new HttpRequestException("404");
				}
			}
			request.Response.SendStringResponse(reply, ".txt");
		}

		private string AddStation(string text)
		{
			if (text == null || !text.StartsWith("[Station]\n"))
				throw new HttpRequestException("400");
			StationData station;
			try
			{
				station = StationData.CreateFromString(text.Substring("[Station]\n".Length));
			}
			catch (Exception ex)
			{
				return "0|" + ex.Message;
			}
			string key = Key(station.GroupName, station.StationName);
			if (stations.ContainsKey(key))
				return "0|Station exists already: " + key;
			stations[key] = station;
			connected[key] = false;
			return "1";
		}

		private StationData Find(string name, string group)
		{
			StationData station;
			if (name == null || !stations.TryGetValue(Key(group, name), out station))
				throw new HttpRequestException("404");
			return station;
		}
	}
}
