/*
 * Builds a panel of four labelled text boxes inside a host panel and exposes their texts as string
 * properties. The constructor creates the controls, sizes the panel to the host's current size and
 * adds it to the host. Remove clears every control of the host, and ShowError focuses the box
 * matching a field index.
 */
using System.Windows.Forms;
using System.Drawing;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterDlg
{
	/// <summary>
	/// Summary description for ProfiOnlineDialog.
	/// </summary>
	internal class ProfiOnlineDialog : Panel
	{
		private Panel HostPanel;
		private System.Windows.Forms.TextBox tbCPUNumber;
		private System.Windows.Forms.TextBox tbSBusStation;
		private System.Windows.Forms.TextBox tbIPAddress;
		private System.Windows.Forms.TextBox tbFLDStation;
		private System.Windows.Forms.Label lbCPUNumber;
		private System.Windows.Forms.Label lbSBusStation;
		private System.Windows.Forms.Label lbIPAddress;
		private System.Windows.Forms.Label lbFLDStation;

	    /// <summary>
	    /// host must be non-null and already sized, since InitControls reads its Width and Height
	    /// once and the panel keeps that size.
	    /// </summary>
	    public ProfiOnlineDialog(Panel host)
		{
			 HostPanel = host;
             InitControls();
		}

		public string CPUNumber
		{
			get
			{
				return tbCPUNumber.Text;
			}
			set
			{
				tbCPUNumber.Text = value;
			}
		}
		public string SBusStation
		{
			get
			{
				return tbSBusStation.Text;
			}
			set
			{
				tbSBusStation.Text = value;
			}
		}
		public string IPAddress
		{
			get
			{
				return tbIPAddress.Text;
			}
			set
			{
				tbIPAddress.Text = value;
			}
		}
		/// <summary>
		/// Reads and writes the box labelled "FLD Station", not the S-Bus Station box.
		/// </summary>
		public string ProfiSBusStation
		{
			get
			{
				return tbFLDStation.Text;
			}
			set
			{
				tbFLDStation.Text = value;
			}
		}
		/// <summary>
		/// Clears all controls of the host, not just this panel, so anything else the host contains
		/// is removed too.
		/// </summary>
		public void Remove()
		{
			HostPanel.Controls.Clear();
			this.Dispose();
		}
        /// <summary>
        /// Index 0 is the CPU number, 1 the S-Bus station, 2 the IP address and 3 the FLD station.
        /// Any other value, such as -1, does nothing.
        /// </summary>
        public void ShowError(int badfield)
		{
			switch(badfield)
			{
				case 0:
					tbCPUNumber.Focus();
					tbCPUNumber.SelectAll();
					break;
				case 1:
					tbSBusStation.Focus();
					tbSBusStation.SelectAll();
					break;
				case 2:
					tbIPAddress.Focus();
					tbIPAddress.SelectAll();
					break;
				case 3:
					tbFLDStation.Focus();
					tbFLDStation.SelectAll();
					break;
			}
		}
		#region generated code

		private void InitControls()
		{
			tbCPUNumber = new TextBox();
			tbSBusStation = new TextBox();
			tbFLDStation = new TextBox();
			tbIPAddress = new TextBox();
			lbCPUNumber = new Label();
			lbSBusStation = new Label();
			lbFLDStation = new Label();
			lbIPAddress = new Label();
			Controls.Add(lbCPUNumber);
			Controls.Add(lbSBusStation);
			Controls.Add(lbFLDStation);
			Controls.Add(lbIPAddress);
			Controls.Add(tbCPUNumber);
			Controls.Add(tbSBusStation);
			Controls.Add(tbIPAddress);
			Controls.Add(tbFLDStation);
			tbCPUNumber.Location = new System.Drawing.Point(112, 16);
			tbCPUNumber.Size = new System.Drawing.Size(104, 20);
			// These texts stay in place until the properties overwrite them.
			tbCPUNumber.Text = "0";
			tbSBusStation.Location = new System.Drawing.Point(112, 48);
			tbSBusStation.Size = new System.Drawing.Size(104, 20);
			tbSBusStation.Text = "0";
			tbFLDStation.Location = new System.Drawing.Point(112, 80);
			tbFLDStation.Size = new System.Drawing.Size(104, 20);
			tbFLDStation.Text = "3";
			tbIPAddress.Location = new System.Drawing.Point(112, 112);
			tbIPAddress.Size = new System.Drawing.Size(104, 20);
			tbIPAddress.Text = "0.0.0.0";
			lbCPUNumber.Location = new Point(8, 20);
			lbCPUNumber.Text = "Cpu Number:";
			lbSBusStation.Location = new Point(8, 52);
			lbSBusStation.Text ="S-Bus Station:";
			lbFLDStation.Location = new Point(8, 84);
			lbFLDStation.Text ="FLD Station:";
			lbIPAddress.Location = new Point(8, 116);
			lbIPAddress.Text="IP Address:";
			this.Location = new System.Drawing.Point(0, 0);
			this.Size = new System.Drawing.Size(HostPanel.Width, HostPanel.Height);
			this.HostPanel.Controls.Add(this);
		}
		#endregion
	}
}
