using System;
using System.Linq;
using Xunit;
using ZALRIVO.CS.Remote;

namespace ZALRIVO.Tests.Remote
{
	public class StationDataTests
	{
		public static TheoryData<StationData> Stations()
		{
			return new TheoryData<StationData> {
				StationData.CreateEtherSBusStationData("e", 3, "127.0.0.1"),
				StationData.CreateProfiSBusStationData("p", 4, "127.0.0.1", 5),
				StationData.CreateModemSBusSCommStationData("ms", 7, "modem1", "0123"),
			};
		}

		[Theory]
		[MemberData(nameof(Stations))]
		public void RoundTripsThroughItsText(StationData station)
		{
			station.PcdSerialNumber = "1234";
			station.SendHeader = true;
			station.UseSystemSettings = false;
			StationData back = StationData.CreateFromString(station.ToString());
			Assert.Equal(0, back.CompareTo(station));
			Assert.Equal(station.ToString(), back.ToString());
		}

		[Fact]
		public void RefusesWhatItsConnectionTypeNeeds()
		{
			string ether = StationData.CreateEtherSBusStationData("e", 3, "127.0.0.1").ToString();
			Assert.Throws<Exception>(() => StationData.CreateFromString(ether.Replace("pcdIp=127.0.0.1", "pcdIp=")));
			string modem = StationData.CreateModemXx7Station("m", "modem1", "0123").ToString();
			Assert.Throws<Exception>(() => StationData.CreateFromString(modem.Replace("phoneNo=0123", "phoneNo=")));
			Assert.Throws<FormatException>(() => StationData.CreateFromString("no pair"));
		}

		[Fact]
		public void WebServerSettingsRefuseAnInvalidPort()
		{
			WebServerSettings ws = new WebServerSettings(80, "/tmp", false);
			Assert.Throws<ArgumentException>(() => ws.Port = -1);
			ws.Port = 8080;
			Assert.Equal(8080, ws.Port);
		}
	}

	[Collection("Program")]
	public class RemoteControlTests
	{
		[Fact]
		public void DrivesTheRunningService()
		{
			using (var run = new ProgramRun("--httpPort=18080", "--configFile=" + ProgramRun.TempFile("s.xml")))
			{
				RemoteControl rc = new RemoteControl { Port = 18080 };

				WebServerSettings ws = rc.GetWebServerSettings();
				Assert.Equal(18080, ws.Port);
				ws.AllowDirectoryListing = !ws.AllowDirectoryListing;
				rc.SetWebServerSettings(ws);
				Assert.Equal(ws.AllowDirectoryListing, rc.GetWebServerSettings().AllowDirectoryListing);

				rc.AddStation(StationData.CreateEtherSBusStationData("pcd1", 5, "127.0.0.1"));
				Assert.Throws<ArgumentException>(() => rc.AddStation(StationData.CreateEtherSBusStationData("pcd1", 5, "127.0.0.1")));
				StationListEntry entry = rc.GetStationList().Single();
				Assert.Equal("pcd1", entry.StationName);
				Assert.Equal(ConnectionType.EtherSBus, entry.ConnectionType);
				Assert.Equal(5, rc.GetStationSettings("pcd1", "").SBusStation);
				rc.RemoveStation("pcd1", "");
				Assert.Empty(rc.GetStationList());

				string simStations = "http://127.0.0.1:18080/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/GetStations";
				rc.AddAndEnableSimStation("sim1", "", "xx7", null);
				Assert.Contains("sim1||xx7|1|", new System.Net.WebClient().DownloadString(simStations));
				rc.DisableAndRemoveSimStation("sim1", "");
				Assert.StartsWith("NumberOfStations=0", new System.Net.WebClient().DownloadString(simStations));

				// Once the admin password is set, the calls carry it.
				new System.Net.WebClient().UploadValues("http://127.0.0.1:18080/setup/comps/se/ZALRIVO.CS.Core.AccountManager/SetSettings",
					new System.Collections.Specialized.NameValueCollection { { "settings", "{\"accounts\":[{\"name\":\"admin\",\"password\":\"s3cret\"}]}" } });
				rc.Password = "s3cret";
				Assert.Equal(18080, rc.GetWebServerSettings().Port);

				try { rc.ShutdownWebConnect(); } catch (System.Net.WebException) { }
				Assert.True(run.WaitForExit(20000));
			}
		}
	}
}
