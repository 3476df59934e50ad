using System.Collections.Generic;
using Xunit;
using ZALRIVO.LibCgi;
using ZALRIVO.PcdWebSrvSimConnect;

namespace ZALRIVO.Tests.PcdWebSrvSim
{
	[Collection("Program")]
	public class PcdWebServerSimTests
	{
		[Fact]
		public void ManagesTheSimulatedStationsOfTheRunningService()
		{
			// the client speaks to port 80 of the host it is given
			using (new ProgramRun("--httpPort=80", "--configFile=" + ProgramRun.TempFile("s.xml")))
			{
				var sim = new PcdWebServerSimConnection("127.0.0.1");
				sim.AddStation("st 1", "group 1", PcdType.Xx7, "data dir");
				sim.AddStation("st2", "", PcdType.Classic, "");
				Assert.Throws<ResponseException>(() => sim.AddStation("st2", "", PcdType.Classic, ""));

				sim.SetStationState("st 1", "group 1", "data dir", false);
				Station[] stations = sim.GetStations();
				Assert.Equal(2, stations.Length);
				Station st1 = System.Array.Find(stations, s => s.Name == "st 1");
				Assert.Equal("group 1", st1.Group);
				Assert.Equal(PcdType.Xx7, st1.Type);
				Assert.False(st1.State);
				Assert.Equal("data dir", st1.DataDir);

				sim.StartDataImport("st 1", "group 1", new Dictionary<string, string> { { "PCDIP", "127.0.0.1" } });
				Assert.Equal("Running", sim.GetDataImportState("st 1", "group 1"));
				sim.StopDataImport("st 1", "group 1");
				Assert.Equal("Stopped", sim.GetDataImportState("st 1", "group 1"));

				sim.RemoveStation("st 1", "group 1", false);
				Assert.Single(sim.GetStations());
				sim.RemoveAllStations(false);
				Assert.Empty(sim.GetStations());
			}
		}
	}
}
