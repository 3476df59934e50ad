using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterDlg;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.Tests.SBMasterDlg
{
	[Collection("WinForms")]
	public class SBMasterDlgTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "sbmasterdlg-" + Guid.NewGuid().ToString("N"));
		private readonly string file;
		private readonly Panel host = new Panel { Width = 240, Height = 232 };

		public SBMasterDlgTests()
		{
			Directory.CreateDirectory(dir);
			file = Path.Combine(dir, "Channels.xml");
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		/// <summary>Types a value into the n-th text box of a channel's page, as the user does in ChannelsDlg.</summary>
		private TextBox Type(ICommDlg ch, string setting, int box, string value)
		{
			ch.ShowDialog(host, setting, -1);
			TextBox tb = host.Controls[0].Controls.OfType<TextBox>().ElementAt(box);
			tb.Text = value;
			ch.HideDialog();
			return tb;
		}

		[Fact]
		public void ShowDialog_OK_returns_the_saved_setting_and_Initialize_fills_the_same()
		{
			ChannelManager cm = new ChannelManager(file);
			UdpDlg udp = new UdpDlg();
			udp.ChannelName = "Plant Süd";
			Assert.True(cm.AddNewChannel(udp));
			Assert.True(cm.AddNewSetting("Plant Süd", "Line 1"));
			Type(udp, "Line 1", 1, "5");
			Type(udp, "Line 1", 2, "127.0.0.1");
			cm.SetLastSelected("Plant Süd", "Line 1");
			cm.SaveConfiguredChannels(null);

			// a new run reads Channels.xml, opens with the saved setting selected and the user presses OK
			ChannelManager again = new ChannelManager(file);
			Timer timer = new Timer { Interval = 300 };
			timer.Tick += delegate
			{
				Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "SConnect Dialog");
				if (dlg != null)
				{
					timer.Stop();
					dlg.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
				}
			};
			timer.Start();
			IPcdOpenData data;
			Assert.True(again.ShowDialog(out data));
			timer.Dispose();

			Assert.Equal(PCDPort.PCD_ETHER_SBUS, data.Port);
			Assert.Equal("127.0.0.1", data.IpAddress);
			Assert.Equal(5050, data.TcpPort);
			Assert.Equal(5, data.SBusStation);

			IPcdOpenData init = new PcdOpenData();
			Assert.True(new ChannelManager(file).Initialize(ref init, "Plant Süd", "Line 1"));
			Assert.Equal(data.ToString(), init.ToString());
		}

		[Fact]
		public void Channels_not_edited_keep_their_data_when_the_dialog_is_cancelled_after_a_remove()
		{
			ChannelManager cm = new ChannelManager(file);
			cm.AddNewSetting("Ether-SBus", "Line 1");
			Type(cm.GetChannel("Ether-SBus"), "Line 1", 2, "127.0.0.1");
			cm.SaveConfiguredChannels(null);

			// Remove writes the file at once; Cancel then leaves it as it is
			Assert.True(new ChannelManager(file).RemoveChannel("Profi-SBus"));

			ChannelManager after = new ChannelManager(file);
			Assert.Equal(new[] { "Serial-SBus", "USB-SBus", "Ether-SBus" }, after.ChannelList.Cast<ICommDlg>().Select(c => c.ChannelName));
			IPcdOpenData data = new PcdOpenData();
			Assert.True(after.Initialize(ref data, "Ether-SBus", "Line 1"));
			Assert.Equal("127.0.0.1", data.IpAddress);
		}

		/// <summary>
		/// A bad value typed on a page is refused: ValidateData names the setting ("" for the channel's
		/// own page) and returns the field that the page then marks.
		/// </summary>
		[Theory]
		[InlineData("Ether-SBus", "", 0, "6000")]               // UDP port
		[InlineData("USB-SBus", "Online Settings", 2, "11")]    // retry
		[InlineData("Ether-SBus", "", 0, "99999999999")]        // beyond an int
		public void Each_page_refuses_a_bad_value_and_marks_its_field(string channel, string setting, int box, string value)
		{
			ICommDlg ch = new ChannelManager(file).GetChannel(channel);
			string failed;
			Assert.Equal(-1, ch.ValidateData(out failed));

			TextBox typed = Type(ch, setting, box, value);
			int bad = ch.ValidateData(out failed);
			Assert.NotEqual(-1, bad);
			Assert.Equal(setting, failed);

			using (Form form = new Form())
			{
				form.Controls.Add(host);
				form.Show();
				ch.ShowDialog(host, failed, bad);
				TextBox marked = host.Controls[0].Controls.OfType<TextBox>().ElementAt(box);
				Assert.Equal(value, marked.Text);
				Assert.Equal(marked, form.ActiveControl);
				ch.HideDialog();
			}
		}
	}
}
