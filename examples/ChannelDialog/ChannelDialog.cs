// Host program of the connection dialogs (002 SBMasterDlg): a program that opens a PCD connection
// lets the user pick or edit a channel and setting, and gets back the open data for the S-Bus master.
// Usage: ChannelDialog [path of Channels.xml]   (default: Channels.xml beside the libraries)
using System;
using ZALRIVO.CS.SBMasterDlg;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

class ChannelDialog
{
	[STAThread]
	static int Main(string[] args)
	{
		ChannelManager cm = new ChannelManager(args.Length > 0 ? args[0] : null);

		// what the last run chose, filled from the saved setting
		IPcdOpenData saved = new PcdOpenData();
		if (cm.Initialize(ref saved))
			Console.WriteLine("saved:    {0} / {1}: {2}", cm.channelName, cm.settingName, saved);
		else
			Console.WriteLine("saved:    none");

		IPcdOpenData data;
		if (!cm.ShowDialog(out data))
		{
			Console.WriteLine("cancelled");
			return 1;
		}
		Console.WriteLine("selected: {0} / {1}: {2}", cm.channelName, cm.settingName, data);
		return 0;
	}
}
