/*
 * Provides the two pages UsbDlg places in a host panel: a setup page with a timeout box, and an
 * online page with CPU, station, retry and serial number boxes. Each page sizes itself to its host
 * and adds itself to the host's controls in its constructor. Each exposes its boxes as text
 * properties, and its Remove clears every control from the host and disposes the page. ShowError
 * takes the codes UsbDlg.ValidateData returns, then focuses and selects the matching box, ignoring
 * codes the page does not own.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZALRIVO.CS.SBMasterDlg
{
	#region UsbSetupDialog

	internal class UsbSetupDialog : Panel
	{
		#region private member
		/// <summary>
		/// Panel this page is placed into, kept so that Remove can clear it.
		/// </summary>
		private Panel HostPanel;
        private TextBox tbTimeout;
        private Label label1;
        private Label label2;
        private Label label3;
		private Label label4;
		private Button button1;
        #endregion	

        public UsbSetupDialog(Panel host) 
        {
			HostPanel = host;
            InitControls();
        }

        #region Collections Properties

        /// <summary>
        /// Raw box text with no checking; UsbDlg validates it.
        /// </summary>
        public string Timeout 
		{
            get {return tbTimeout.Text;}
            set 
            {
                tbTimeout.Text = value;
            }
        }
        #endregion


        /// <summary>
        /// Clears every control in the host, not only this page.
        /// </summary>
        public void Remove () 
        {
            HostPanel.Controls.Clear();
            this.Dispose();
        }

		/// <summary>
		/// Only code 3, the timeout, belongs to this page; any other code does nothing.
		/// </summary>
		public void ShowError(int badfield)
		{
			switch (badfield)
			{
				case 3:
					tbTimeout.Focus();
					tbTimeout.SelectAll();
					break;
				default:
					return;
			}
		}

		#region InitControls

		private void InitControls() 
        {
            tbTimeout = new TextBox();

            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();

			button1 = new Button();

			tbTimeout.Location = new Point(176, 144);
			tbTimeout.Size = new Size(56, 20);
			// Initial text only; UsbDlg replaces it with its stored timeout right after
			// construction.
			tbTimeout.Text = "160";
 
			label4.Location = new Point(8, 152);
			label4.Size = new Size(128, 16);
			label4.Text = "Response timeout:";

			button1.Location = new Point(8, 176);
			button1.Size = new Size(64, 24);
			button1.Text = "Defaults";


			this.Controls.Add (button1);
			this.Controls.Add (label4);
			this.Controls.Add (tbTimeout);
			
            this.Location = new Point(0,0);
            // Matches the host's size at creation; no docking or anchoring is set, so the page
            // keeps this size if the host is later resized.
            this.Size = new Size(HostPanel.Width,HostPanel.Height);
            // Adding the page to the host here means that constructing a page is enough to show
            // it.
            HostPanel.Controls.Add(this);
        }

        #endregion   

	}
	#endregion

	#region UsbOnlineDialog

	internal class UsbOnlineDialog : Panel 
    {

		/// <summary>
		/// Panel this page is placed into, kept so that Remove can clear it.
		/// </summary>
		private Panel       HostPanel;

        private TextBox     tbCPU;
        private TextBox     tbSBusStation;
        private TextBox     tbRetry;
        private TextBox     tbSerialNumber;

        private Label       label1;
        private Label       label3;
        private Label       label4;
        private Label       label5;
        private Label       label6;

        #region Constructor

        public UsbOnlineDialog(Panel Host) 
        {
			HostPanel = Host;
			InitControls();
		}
        #endregion  
	  
		#region Remove

		public void Remove () 
        {
            HostPanel.Controls.Clear();
            this.Dispose();
		}

		#endregion

		#region Collections Properties

		/// <summary>
		/// Setters write straight into the boxes and getters read them back, so the values live
		/// only as long as the page; UsbDlg copies them out in HideDialog before calling Remove.
		/// </summary>
		public string CPUNumber 
		{
            set 
            {
				tbCPU.Text = value;
			}
            get 
            {
				return tbCPU.Text;
			} 
		}
        public string SBusStation 
        {
            set 
            {
                tbSBusStation.Text = value;
            }
            get 
            {
                return tbSBusStation.Text;
            } 
        }

        public string Retry 
        {
            set 
            {
                tbRetry.Text = value;
            }
            get 
            {
                return tbRetry.Text;
            } 
        }

        public string SerialNumber 
        {
            set 
            {
                tbSerialNumber.Text = value;
            }
            get 
            {
                return tbSerialNumber.Text;
            } 
        }


		#endregion

		#region ShowError

		/// <summary>
		/// Codes 0, 1 and 2 map to CPU, station and retry. The serial number has no code, and other
		/// values do nothing.
		/// </summary>
		public void ShowError(int badfield)
		{
			switch (badfield)
			{
				case 0:
					tbCPU.Focus();
					tbCPU.SelectAll();
					break;
				case 1:
					tbSBusStation.Focus();
					tbSBusStation.SelectAll();
					break;
				case 2:
					tbRetry.Focus();
					tbRetry.SelectAll();
					break;
			}
		}

		#endregion

		#region InitControls

		private void InitControls() 
        {

			tbCPU                       = new TextBox();
            tbSBusStation               = new TextBox();
            tbRetry                     = new TextBox();
            tbSerialNumber              = new TextBox();

			label1                      = new Label();
            label3                      = new Label();
            label4                      = new Label();
			label5                      = new Label();
			label6						= new Label();


            // tbCPU
            tbCPU.Location              = new Point(176, 8);
            tbCPU.Size                  = new Size(32, 20);
            // These defaults match UsbDlg.GetDefaultValues, but UsbDlg overwrites all four boxes
            // right after construction.
            tbCPU.Text                  = "0";
            // tbSBusStation
            tbSBusStation.Location       = new Point(176, 32);
            tbSBusStation.Size           = new Size(32, 20);
            tbSBusStation.Text           = "0";
            // tbRetry
            tbRetry.Location             = new Point(176, 56);
            tbRetry.Size                 = new Size(32, 20);
            tbRetry.Text                 = "3";
            // tbSerialNumber
            tbSerialNumber.Location      = new Point(176, 80);
            tbSerialNumber.Size          = new Size(192, 20);
            tbSerialNumber.Text          = "";
			//label6
			label6.Location				= new Point(8, 104);
			label6.Size					= new Size(168, 16);
			label6.Text					= "Leave empty for first sbcii attached";
            // label1
            label1.Location             = new Point(8, 12);
            label1.Size                 = new Size(40, 16);
            label1.Text                 = "CPU:";
            // label3
            label3.Location             = new Point(8, 36);
            label3.Size                 = new Size(152, 16);
            label3.Text                 = "SBus station:";
            // label4
            label4.Location             = new Point(8, 60);
            label4.Size                 = new Size(152, 16);
            label4.Text                 = "Retry:";
			// label5
			label5.Location					= new Point(8, 84);
			label5.Size						= new Size(152, 16);
			label5.Text						= "Serial numeric code:";

			this.Controls.Add (label6);
			this.Controls.Add(label5);
            this.Controls.Add(label1);
            this.Controls.Add(label3);
            this.Controls.Add(label4);
            this.Controls.Add(tbCPU);
			this.Controls.Add(tbSBusStation);
			this.Controls.Add(tbRetry);
			this.Controls.Add(tbSerialNumber);

            this.Location = new Point(0,0);
            this.Size = new Size(HostPanel.Width,HostPanel.Height);
            HostPanel.Controls.Add(this);

        }
        #endregion   

	}
    #endregion
}
