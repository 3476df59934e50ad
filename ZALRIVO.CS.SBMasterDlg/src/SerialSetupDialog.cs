/*
 * Builds a serial-port settings panel inside a host panel and lists the ports the system reports.
 * The constructor stores the host first, then creates and lays out the controls, adds the panel to
 * the host, and only then fills the port list, because FillCommPorts adds items to the combo box
 * that InitControls creates. The caller reads and writes the settings as strings through the
 * properties, uses ShowError to point at a bad field, and takes the panel down with Remove.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace ZALRIVO.CS.SBMasterDlg
{
	/// <summary>
	/// Summary description for SerialSetupDialog.
	/// </summary>
	internal class SerialSetupDialog : Panel
	{
		/// <summary>
		/// Host panel: its size sets this panel's size, and Remove clears its controls.
		/// </summary>
		private Panel HostPanel;
		private ComboBox cbSerialPort;
		private ComboBox cbBaudRate;
		private TextBox tbTSDelay;
		private TextBox tbTNDelay;
		private TextBox tbTimeout;
		private Label lbSerialPort;
		private Label lbBaudRate;
		private Label lbTSDelay;
		private Label lbTNDelay;
		private Label lbTimeout;
		private Button btDefault;		
		
		public SerialSetupDialog(Panel host)
		{
			
			// Set before InitControls, which reads the host's width and height and adds this panel
			// to it.
			HostPanel = host;
			//
			// InitForm
			//
			InitControls();

			FillCommPorts();
		}
		/// <summary>
		/// Turns each reported port name into a number and lists it in cbSerialPort. For example,
		/// "COM4" gives "4" and "/dev/ttyS0" gives "1".
		/// </summary>
		private void FillCommPorts()
		{
			int[] ntported=null;
			string[] ss = System.IO.Ports.SerialPort.GetPortNames();
			if (ss!=null)
			{
				// One slot per reported name. A slot stays 0 when its name cannot be parsed, and 0
				// means skip below.
				ntported = new int [ss.Length];
				for (int kk=0; kk<ss.Length; kk++)
				{
					try
					{
						// Drops the first three characters. A name shorter than three characters,
						// or one whose rest is not numeric, throws, and the catch leaves its slot
						// at 0.
						string sPortNam = ss[kk].Substring(3, ss[kk].Length-3);
						int intPortNam;
						// Mono names port n /dev/ttyS(n-1), as PcdOpenData.SerialPortName maps it back
						if (ss[kk].StartsWith("/dev/ttyS"))
							intPortNam = int.Parse(ss[kk].Substring(9)) + 1;
						else
							intPortNam = int.Parse(sPortNam);
						ntported[kk] = intPortNam;
					}
					catch{}
				}
			}

			int i=1;
			if (ntported!=null)
				foreach (int intPortNam in ntported)
				{
					// Zero marks a name that failed to parse, so a port that really parses to 0,
					// such as "COM0", is also left out.
					if (intPortNam!=0)
						cbSerialPort.Items.Add(String.Format("{0}", intPortNam));
					i++;
				}
		}
		
		// This methods allow the main program to 
		// read and write the dialog values
		public string SerialPort { get { return cbSerialPort.Text; } set { cbSerialPort.Text = value; } }
		public string BaudRate { get { return cbBaudRate.Text; } set { cbBaudRate.Text = value; } }
		public string TSDelay { get { return tbTSDelay.Text; } set { tbTSDelay.Text = value; } }
		public string TNDelay { get { return tbTNDelay.Text; } set { tbTNDelay.Text = value; } }
		public string Timeout { get { return tbTimeout.Text; } set { tbTimeout.Text = value; } }

		/// <summary>
		/// Clears every control from the host, not only this panel, and then disposes this panel,
		/// so read the values out before calling it.
		/// </summary>
		public void Remove() // this panel 
		{
			HostPanel.Controls.Clear();
			this.Dispose();
		}
		
		/// <summary>
		/// Focuses the field for badfield: 0 is the port, 1 the TS delay, 2 the TN delay and 3 the
		/// timeout, and the text boxes also get their text selected. The baud rate has no index,
		/// and any other value does nothing.
		/// </summary>
		public void ShowError(int badfield)
		{
			switch(badfield)
			{
				case 0:
					cbSerialPort.Focus();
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
		/// Places labels at x 8 and inputs at x 176 in rows 32 pixels apart, and sets the default
		/// delay and timeout texts. The baud list offers fixed rates from 110 to 921600 with none
		/// selected, so BaudRate reads empty until it is set.
		/// </summary>
		private void InitControls()
		{
			cbSerialPort = new ComboBox();
			cbBaudRate = new ComboBox();
			tbTSDelay = new TextBox();
			tbTNDelay = new TextBox();
			tbTimeout = new TextBox();

			lbSerialPort = new Label();
			lbBaudRate = new Label();
			lbTSDelay = new Label();
			lbTNDelay = new Label();
			lbTimeout = new Label();
			btDefault = new Button();

			// initial all this stuff //
			cbSerialPort.Location = new System.Drawing.Point(176, 16);
			cbSerialPort.Size = new System.Drawing.Size(56, 20);

			cbBaudRate.Location = new System.Drawing.Point(176, 48);
			cbBaudRate.Size = new System.Drawing.Size(56, 20);
			cbBaudRate.Items.Add("110");
			cbBaudRate.Items.Add("300");
			cbBaudRate.Items.Add("600");
			cbBaudRate.Items.Add("1200");
			cbBaudRate.Items.Add("2400");
			cbBaudRate.Items.Add("4800");
			cbBaudRate.Items.Add("9600");
			cbBaudRate.Items.Add("14400");
			cbBaudRate.Items.Add("19200");
			cbBaudRate.Items.Add("38400");
			cbBaudRate.Items.Add("56000");
			cbBaudRate.Items.Add("57600");
			cbBaudRate.Items.Add("115200");
			cbBaudRate.Items.Add("128000");
			cbBaudRate.Items.Add("230400");
			cbBaudRate.Items.Add("256000");
			cbBaudRate.Items.Add("460800");
			cbBaudRate.Items.Add("921600");

			tbTSDelay.Location = new System.Drawing.Point(176, 80);
			tbTSDelay.Size = new System.Drawing.Size(56, 20);
			tbTSDelay.Text = "129";

			tbTNDelay.Location = new System.Drawing.Point(176, 112);
			tbTNDelay.Size = new System.Drawing.Size(56, 20);
			tbTNDelay.Text = "200";

			tbTimeout.Location = new System.Drawing.Point(176, 144);
			tbTimeout.Size = new System.Drawing.Size(56, 20);
			tbTimeout.Text = "160";

			lbSerialPort.Location = new System.Drawing.Point(8, 20);
			lbSerialPort.Size = new System.Drawing.Size(128, 16);
			lbSerialPort.Text = "Serial Port COMx:";

			lbBaudRate.Location = new System.Drawing.Point(8, 52);
			lbBaudRate.Size = new System.Drawing.Size(128, 16);
			lbBaudRate.Text = "Baud Rate:";

			lbTSDelay.Location = new System.Drawing.Point(8, 84);
			lbTSDelay.Size = new System.Drawing.Size(160, 16);
			lbTSDelay.Text = "TS delay:";

			lbTNDelay.Location = new System.Drawing.Point(8, 116);
			lbTNDelay.Size = new System.Drawing.Size(152, 16);
			lbTNDelay.Text = "TN delay:";

			lbTimeout.Location = new System.Drawing.Point(8, 148);
			lbTimeout.Size = new System.Drawing.Size(128, 16);
			lbTimeout.Text = "Response timeout:";

			btDefault.Location = new System.Drawing.Point(8, 176);
			btDefault.Size = new System.Drawing.Size(64, 24);
			btDefault.Text = "Defaults";

			//add all controls to display //
			this.Controls.Add(btDefault);
			this.Controls.Add(lbSerialPort);
			this.Controls.Add(lbBaudRate);
			this.Controls.Add(lbTSDelay);
			this.Controls.Add(lbTNDelay);
			this.Controls.Add(lbTimeout);
			this.Controls.Add(cbSerialPort);
			this.Controls.Add(tbTSDelay);
			this.Controls.Add(tbTNDelay);
			this.Controls.Add(tbTimeout);
			this.Controls.Add(cbBaudRate);
			//----------//
			this.Location = new System.Drawing.Point(0,0);
			// Size is taken from the host once, here.
			this.Size = new System.Drawing.Size(HostPanel.Width, HostPanel.Height);
			HostPanel.Controls.Add(this);
		}
	}
}
