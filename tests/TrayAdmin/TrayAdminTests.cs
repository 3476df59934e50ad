using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Loader;

namespace ZALRIVO.Tests.TrayAdmin
{
	[Collection("WinForms")]
	public class TrayAdminTests
	{
		/// <summary>Runs each task at once on the calling thread, which plays the UI thread (Windows Forms
		/// under Mono takes one UI thread per process, and the other window tests use the test thread).</summary>
		private class UiRunner : ITaskRunner
		{
			public void RunTask(Task task) { task(); }
		}

		[Fact]
		public void StartShowsTrayIconWhoseItemsOpenTheSitesAndStopRemovesIt()
		{
			string stub = Path.Combine(ProgramRun.Root, "stubs", "xdg-open");
			string urls = Path.GetTempFileName();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", stub + ":" + path);
			Environment.SetEnvironmentVariable("XDG_OPEN_LOG", urls);
			UiRunner runner = new UiRunner();
			try
			{
				Loader loader = new Loader(new string[0], runner);
				ZALRIVO.CS.TrayAdmin.TrayAdmin ta = new ZALRIVO.CS.TrayAdmin.TrayAdmin();
				ta.Start(loader);

				object adw = typeof(ZALRIVO.CS.TrayAdmin.TrayAdmin).GetField("adw", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ta);
				NotifyIcon icon = (NotifyIcon)adw.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
					.First(f => f.FieldType == typeof(NotifyIcon)).GetValue(adw);
				Assert.True(icon.Visible);
				MenuItem[] items = icon.ContextMenu.MenuItems.Cast<MenuItem>().ToArray();
				Assert.Equal(new[] { "Configure", "Help", "-", "Firm website", "Support website" }, items.Select(i => i.Text));

				string[] expected = { "http://www.firm.example", "http://www.support.example" };
				for (int n = 0; n < expected.Length; n++)
				{
					runner.RunTask(items[3 + n].PerformClick);
					for (int wait = 0; wait < 100 && File.ReadAllLines(urls).Length <= n; wait++)
						Thread.Sleep(100);
				}
				Assert.Equal(expected, File.ReadAllLines(urls));

				ta.Stop();
				Assert.False(icon.Visible);
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
				File.Delete(urls);
			}
		}
	}
}
