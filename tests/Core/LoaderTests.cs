using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ZALRIVO.Tests.Core
{
	[Collection("Program")]
	public class LoaderTests
	{
		[Fact]
		public void StartLoadsTheComponentsOfTheOutputFolder()
		{
			using (var run = new ProgramRun("--configFile=" + ProgramRun.TempFile("s.xml")))
			{
				Assert.Contains("Found type with requested iface type: ZALRIVO.CS.Core.Logger.Logger", run.Output);
				Assert.Contains("StartComponent (ZALRIVO.CS.Configuration)", run.Output);
				Assert.Contains("StartComponent (ZALRIVO.CS.Core.AccountManager)", run.Output);
				Assert.Contains("StartComponent (ZALRIVO.CS.Logger.RemoteLog.Receiver)", run.Output);
			}
		}

		[Fact]
		public void CommandListenerAnswersAndStopsARemoteStart()
		{
			using (var run = new ProgramRun("--remote", "--configFile=" + ProgramRun.TempFile("s.xml")))
			{
				for (int i = 0; i < 30; i++) // thread-pool threads get reused
					Assert.Equal("pong\n\n", ProgramRun.Command("ping"));
				Assert.Equal("Error: Unknown request 'foo'\n\n", ProgramRun.Command("foo"));
				for (int i = 0; i < 29; i++)
					Assert.Equal("OK\n\n", ProgramRun.Command("shutdown"));
				Assert.False(run.WaitForExit(1000)); // one client still holds it
				Assert.Equal("OK\n\n", ProgramRun.Command("shutdown"));
				Assert.True(run.WaitForExit(20000));
			}
		}

		[Fact]
		public void ComponentSwitchedOffStaysOffAcrossARestart()
		{
			string file = ProgramRun.TempFile("s.xml");
			using (var run = new ProgramRun("--remote", "--httpPort=18085", "--configFile=" + file))
			{
				Assert.Contains("StartComponent (ZALRIVO.CS.Logger.RemoteLog.Receiver)", run.Output);
				using (var web = new WebClient())
					web.UploadValues("http://127.0.0.1:18085/setup/comps/se/ZALRIVO.CS.Core.Loader/SetLoaderSettings",
						new NameValueCollection { { "newSettings", "ZALRIVO.CS.Logger.RemoteLog.Receiver|0" } });
				ProgramRun.Command("ping");
				ProgramRun.Command("shutdown");
				Assert.True(run.WaitForExit(20000));
			}
			using (var run = new ProgramRun("--httpPort=18085", "--configFile=" + file))
			{
				Assert.DoesNotContain("StartComponent (ZALRIVO.CS.Logger.RemoteLog.Receiver)", run.Output);
				Assert.Contains("StartComponent (ZALRIVO.CS.Core.AccountManager)", run.Output);
			}
		}

		[Fact]
		public void ForeignSettingsFileIsNotTaken()
		{
			string file = ProgramRun.TempFile("s.xml");
			File.WriteAllText(file, "<othersettings version=\"1.0\"><components><component id=\"ZALRIVO.CS.Core.Loader\"><loader_settings>" +
				"<components><component id=\"ZALRIVO.CS.Core.AccountManager\" enabled=\"False\" /></components>" +
				"</loader_settings></component></components></othersettings>");
			using (var run = new ProgramRun("--configFile=" + file))
				Assert.Contains("StartComponent (ZALRIVO.CS.Core.AccountManager)", run.Output);
		}

		[Fact]
		public void RemoteLogReceiverLogsADatagram()
		{
			using (var run = new ProgramRun("--configFile=" + ProgramRun.TempFile("s.xml")))
			using (var udp = new UdpClient())
			{
				byte[] msg = Encoding.ASCII.GetBytes("Info|hello from a test");
				udp.Send(msg, msg.Length, "127.0.0.1", 1749);
				run.WaitFor("hello from a test");
			}
		}
	}
}
