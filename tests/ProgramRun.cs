using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ZALRIVO.Tests
{
	/// <summary>Tests that start bin/ZALRIVO.Net.exe share its fixed ports, so they run one at a time.</summary>
	[CollectionDefinition("Program", DisableParallelization = true)]
	public class ProgramCollection { }

	/// <summary>Windows Forms under Mono takes one UI thread at a time, so tests with windows run one at a time.</summary>
	[CollectionDefinition("WinForms", DisableParallelization = true)]
	public class WinFormsCollection { }

	/// <summary>The program as its users start it: mono bin/ZALRIVO.Net.exe --name=value ...</summary>
	public sealed class ProgramRun : IDisposable
	{
		public static readonly string Root = FindRoot();
		public static string Bin { get { return Path.Combine(Root, "bin"); } }

		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();

		public ProgramRun(params string[] args)
		{
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "ZALRIVO.Net.exe") + "\" --logToConsole " + string.Join(" ", args))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Bin,
			};
			process = Process.Start(psi);
			process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			WaitFor("started up successfully");
		}

		public string Output { get { lock (output) return output.ToString(); } }

		/// <summary>Waits until the program has printed the text; fails after 30 s.</summary>
		public void WaitFor(string text)
		{
			for (int i = 0; i < 300 && !Output.Contains(text); i++)
				Thread.Sleep(100);
			Assert.True(Output.Contains(text), "program did not print '" + text + "':\n" + Output);
		}

		public bool WaitForExit(int ms) { return process.WaitForExit(ms); }

		/// <summary>Sends a command to the loader's command listener, as 006's CoreCommandSender does.</summary>
		public static string Command(string cmd)
		{
			using (var client = new TcpClient("127.0.0.1", 1750))
			{
				var stream = client.GetStream();
				byte[] req = Encoding.ASCII.GetBytes(cmd + "\n\n");
				stream.Write(req, 0, req.Length);
				return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
			}
		}

		/// <summary>A port of 127.0.0.1 that nothing holds now: TCP, or UDP.</summary>
		public static int FreePort(bool udp = false)
		{
			using (var s = new Socket(AddressFamily.InterNetwork, udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp))
			{
				s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				return ((IPEndPoint)s.LocalEndPoint).Port;
			}
		}

		public static string TempFile(string name)
		{
			string dir = Path.Combine(Path.GetTempPath(), "zalrivo-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, name);
		}

		public void Dispose()
		{
			try { if (!process.HasExited) process.Kill(); } catch { }
			process.WaitForExit(5000);
		}

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (dir != null && !File.Exists(Path.Combine(dir, "ZALRIVO.Net.sln")))
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			return dir;
		}
	}
}
