/*
 * Builds the panel for editing one collection's CPU number, S-Bus station, IP address and retry
 * count inside a host panel. The constructor lays out text boxes with default texts, sizes the
 * panel to the host and adds it there. UdpDlg then writes a collection's values through the
 * properties, reads them back in HideDialog before calling Remove, and calls ShowError to focus a
 * field that failed validation.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ZALRIVO.CS.SBMasterDlg
{
	/// <summary>
	/// Summary description for UdpOnlineDialog.
	/// </summary>
	internal class UdpOnlineDialog: Panel
	{
		/// <summary>
		/// Host whose size this panel takes and whose controls Remove clears.
		/// </summary>
		private Panel HostPanel;
		private System.Windows.Forms.TextBox tbCPUNumber;
		private System.Windows.Forms.TextBox tbSBusStation;
		private System.Windows.Forms.TextBox tbIPAddress;
		private System.Windows.Forms.TextBox tbRetry;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
	
		public UdpOnlineDialog(Panel host)
		{
			HostPanel = host;

			//
			// InitForm
			//
			InitControls();
		}
		// This methods allow the main program to 
		// read and write the dialog values
		public string CPUNumber { get { return tbCPUNumber.Text; } set { tbCPUNumber.Text = value; } }
		public string SBusStation { get { return tbSBusStation.Text; } set { tbSBusStation.Text = value; } }
		public string IPAddress { get { return tbIPAddress.Text; } set { tbIPAddress.Text = value; } }
		public string Retry { get { return tbRetry.Text; } set { tbRetry.Text = value; } }


		/// <summary>
		/// Clears all controls from the host, not just this panel, then disposes this panel.
		/// </summary>
		public void Remove() // this panel 
		{
			HostPanel.Controls.Clear();
			this.Dispose();
		}

		/// <summary>
		/// Indices match UdpDlg.ValidateData: 0 is the CPU number, 1 the station, 2 the IP address
		/// and 3 the retry count. ValidateData only reports 0, 1 and 3 for a collection, and any
		/// other value does nothing here.
		/// </summary>
		public void ShowError(int badfield)
		{
			switch(badfield)
			{
				case 0:
					tbCPUNumber.Focus();
					tbCPUNumber.SelectAll();
					return;
				case 1:
					tbSBusStation.Focus();
					tbSBusStation.SelectAll();
					return;
				case 2:
					tbIPAddress.Focus();
					tbIPAddress.SelectAll();
					return;
				case 3:
					tbRetry.Focus();
					tbRetry.SelectAll();
					return;
			}
		}
		/// <summary>
		/// The labels get no size, so they keep the default Label size. The default texts match
		/// UdpDlg's defaults for a new collection, and ShowPluginOnline overwrites them anyway.
		/// </summary>
		private void InitControls()
		{
			tbCPUNumber = new TextBox();
			tbSBusStation = new TextBox();
			tbIPAddress = new TextBox();
			tbRetry = new TextBox();

			label1 = new Label();
			label2 = new Label();
			label3 = new Label();
			label4 = new Label();
			// add all controls to display // 
			
			this.Controls.Add(label1);
			this.Controls.Add(label4);
			this.Controls.Add(label3);
			this.Controls.Add(label2);
			this.Controls.Add(tbCPUNumber);
			this.Controls.Add(tbSBusStation);
			this.Controls.Add(tbIPAddress);
			this.Controls.Add(tbRetry);

			// initial all this stuff //
			tbCPUNumber.Location = new System.Drawing.Point(112, 16);
			tbCPUNumber.Size = new System.Drawing.Size(104, 20);
			tbCPUNumber.Text="0";

			tbSBusStation.Location = new System.Drawing.Point(112, 48);
			tbSBusStation.Size = new System.Drawing.Size(104, 20);
			tbSBusStation.Text="0";

			tbIPAddress.Location = new System.Drawing.Point(112, 80);
			tbIPAddress.Size = new System.Drawing.Size(104, 20);
			tbIPAddress.Text="0.0.0.0";

			tbRetry.Location = new System.Drawing.Point(112, 112);
			tbRetry.Size = new System.Drawing.Size(104, 20);
			tbRetry.Text="3";

			label1.Location = new System.Drawing.Point(8, 16);
			label1.Text = "CPU Number:";

			label2.Location = new System.Drawing.Point(8, 48);
			label2.Text = "S-Bus Station:";

			label3.Location = new System.Drawing.Point(8, 80);
			label3.Text = "IP Address:";

			label4.Location = new System.Drawing.Point(8, 112);
			label4.Text = "Number of retry:";
			//----------//
			this.Location = new System.Drawing.Point(0,0);
			this.Size = new System.Drawing.Size(HostPanel.Width, HostPanel.Height);
			HostPanel.Controls.Add(this);
		}
	}
}
