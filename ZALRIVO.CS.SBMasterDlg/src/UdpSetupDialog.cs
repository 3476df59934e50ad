/*
 * Builds the panel for the shared UDP settings (port, two delays and response timeout) inside a
 * host panel. The constructor lays out the controls, sizes the panel to the host and adds it
 * there. UdpDlg.ShowPluginSetup then overwrites the texts with its stored values, HideDialog reads
 * them back before Remove, and ShowError focuses a field that failed ValidateData.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ZALRIVO.CS.SBMasterDlg
{
	/// <summary>
	/// Summary description for UdpSetupDialog.
	/// </summary>
	internal class UdpSetupDialog : Panel{
		/// <summary>
		/// Host whose size this panel takes and whose controls Remove clears.
		/// </summary>
		private Panel HostPanel;
		private TextBox tbUDPPort;
		private TextBox tbTSDelay;
		private TextBox tbTNDelay;
		private TextBox tbTimeout;
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private Button button1;

		public UdpSetupDialog(Panel host)
		{
			
			HostPanel = host;
			//
			// InitForm
			//
			InitControls();
		}
		// This methods allow the main program to 
		// read and write the dialog values
		public string UDPPort { get { return tbUDPPort.Text; } set { tbUDPPort.Text = value; } }
		public string TSDelay { get { return tbTSDelay.Text; } set { tbTSDelay.Text = value; } }
		public string TNDelay { get { return tbTNDelay.Text; } set { tbTNDelay.Text = value; } }
		public string Timeout { get { return tbTimeout.Text; } set { tbTimeout.Text = value; } }

		/// <summary>
		/// Clears all controls from the host, not just this panel, then disposes this panel.
		/// </summary>
		public void Remove() // this panel 
		{
			HostPanel.Controls.Clear();
			this.Dispose();
		}

		/// <summary>
		/// Indices follow UdpDlg.ValidateData for the shared fields: 0 is the UDP port, 1 the TS
		/// delay, 2 the TN delay and 3 the timeout. Any other value does nothing.
		/// </summary>
		public void ShowError(int badfield)
		{
			switch(badfield)
			{
				case 0:
					tbUDPPort.Focus();
					tbUDPPort.SelectAll();
					return;
				case 1:
					tbTSDelay.Focus();
					tbTSDelay.SelectAll();
					return;
				case 2:
					tbTNDelay.Focus();
					tbTNDelay.SelectAll();
					return;
				case 3:
					tbTimeout.Focus();
					tbTimeout.SelectAll();
					return;
			}
		}
		/// <summary>
		/// ShowPluginSetup replaces these default texts right after construction. The port default
		/// of 5050 is also the only port ValidateData accepts.
		/// </summary>
		private void InitControls()
		{
			tbUDPPort = new TextBox();
			tbTSDelay = new TextBox();
			tbTNDelay = new TextBox();
			tbTimeout = new TextBox();

			label1 = new Label();
			label2 = new Label();
			label3 = new Label();
			label4 = new Label();
			button1 = new Button();

			// initial all this stuff //
			tbUDPPort.Location = new System.Drawing.Point(128, 24);
			tbUDPPort.Size = new System.Drawing.Size(104, 20);
			tbUDPPort.Text="5050";

			tbTSDelay.Location = new System.Drawing.Point(176, 80);
			tbTSDelay.Size = new System.Drawing.Size(56, 20);
			tbTSDelay.Text = "129";

			tbTNDelay.Location = new System.Drawing.Point(176, 112);
			tbTNDelay.Size = new System.Drawing.Size(56, 20);
			tbTNDelay.Text = "200";

			tbTimeout.Location = new System.Drawing.Point(176, 144);
			tbTimeout.Size = new System.Drawing.Size(56, 20);
			tbTimeout.Text = "160";

			label1.Location = new System.Drawing.Point(8, 32);
			label1.Size = new System.Drawing.Size(56, 16);
			label1.Text = "UDP Port";

			label2.Location = new System.Drawing.Point(8, 88);
			label2.Size = new System.Drawing.Size(160, 16);
			label2.Text = "Training Sequence delay(TS):";

			label3.Location = new System.Drawing.Point(8, 120);
			label3.Size = new System.Drawing.Size(152, 16);
			label3.Text = "Turnaround delay (TN):";

			label4.Location = new System.Drawing.Point(8, 152);
			label4.Size = new System.Drawing.Size(128, 16);
			label4.Text = "Response timeout:";

			button1.Location = new System.Drawing.Point(8, 176);
			button1.Size = new System.Drawing.Size(64, 24);
			button1.Text = "Defaults";
			
			// add all controls to display // 
			this.Controls.Add(button1);
			this.Controls.Add(label4);
			this.Controls.Add(label3);
			this.Controls.Add(label2);
			this.Controls.Add(label1);
			this.Controls.Add(tbUDPPort);
			this.Controls.Add(tbTSDelay);
			this.Controls.Add(tbTNDelay);
			this.Controls.Add(tbTimeout);
			//----------//
			this.Location = new System.Drawing.Point(0,0);
			this.Size = new System.Drawing.Size(HostPanel.Width, HostPanel.Height);
			HostPanel.Controls.Add(this);
		}
	}
}
