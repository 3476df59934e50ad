using System;
using System.Windows.Forms;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBMasterDlg;

namespace ZALRIVO.CS.SBMasterDlg
{
	public class ProfiDlg : ICommDlg
	{
		private ProfiSetupDialog sd; // Protocol dialog for Setup
		private ProfiOnlineDialog od; // Protocol dialog for Online Values
		private System.Collections.ArrayList ovs; // ArrayList of "onlinevalues" (See below)
		private string channelname = ""; // Name of the channel, i.e. the OPC Leaf where to download
		private string TcpPort = "1099";
		private string Source = "12";
		private string Destination = "10";
		private string Brodcast = "11";
		// CollectionName for the displayed Online Data
		private string LastCollection = "";
		private new bool m_Visible = true;

		// Constructor
		public ProfiDlg()
		{
			ovs = new System.Collections.ArrayList();
			ovs.Add(GetDefaultValues());
		}

		#region ICommDlg Members
		public string Name
		{
			get {return "Profi-SBus";}
		}

		public string Description
		{
			get {return "Make the connection .....";}
		}

		public string HelpFileName
		{
			get{ return "Profi.html";}
		}

		public new bool Visible
		{
			get{ return m_Visible;}
			set{ m_Visible = value;}
		}

		private onlinevalues GetDefaultValues()
		{
			onlinevalues ov = new onlinevalues();
			ov.CollectionName = "Online Settings";
			ov.CPUNumber = "0";
			ov.SBusStation = "0";
			ov.IPAddress = "0.0.0.0";
			ov.ProfiSBusStation = "0";
			return ov;
		}

		public string ChannelName
		{
			get{ return channelname;}
			set{ channelname = value;}
		}

		// Returns number of collections
		public int DialogCount
		{
			get { return ovs.Count; }
		}

		// Returns name of the collection #dialognumber
		public string GetDialogName(int dialognumber)
		{
			if (dialognumber>=ovs.Count) dialognumber=0;
			return ((onlinevalues)ovs[dialognumber]).CollectionName;
		}

		// Plot's the controls of the dialog
		public void ShowDialog(Panel host, string CollectionName, int badfield)
		{
			if(CollectionName.Length != 0)
			{
				ShowPluginOnline(host, CollectionName, badfield);
				return;
			}

			ShowPluginSetup(host, badfield);
		}

		// Plot's the Controls of the Setup Dialog
		private void ShowPluginSetup(Panel host, int badfield)
		{
			sd = new ProfiSetupDialog(host);
			sd.TcpPort = TcpPort;
			sd.SourceSAP = Source;
			sd.DestinationSAP = Destination;
			sd.BroadcastSAP = Brodcast;

			if(badfield != -1)
				sd.ShowError(badfield);
		}

		// Plot's the Controls of the Online Dialog (#campaignCount)
		private void ShowPluginOnline(Panel host, string CollectionName, int badfield)
		{
			onlinevalues ov = GetCollection(CollectionName);
			if(ov != null)
			{
				od = new ProfiOnlineDialog(host);
				od.CPUNumber =	ov.CPUNumber;
				od.SBusStation =	ov.SBusStation;
				od.IPAddress =	ov.IPAddress;
				od.ProfiSBusStation = ov.ProfiSBusStation;


				if(badfield != -1)
					od.ShowError(badfield);

				LastCollection = ov.CollectionName;
			}
			else
				LastCollection = "";
		}

		// Close the dialog
		public void HideDialog()
		{
			// If setup parameters: Store them back and remove the plot
			if(sd != null)
			{
				TcpPort = sd.TcpPort;
				Source = sd.SourceSAP;
				Destination = sd.DestinationSAP;
				Brodcast = sd.BroadcastSAP;

				sd.Remove();
				sd = null;
			}

			// If online params: Get the parameters back, save'em
			// in the ArrayList and remove the plot
			if(od != null)
			{
				onlinevalues ov = GetCollection(LastCollection);

				ov.CPUNumber = od.CPUNumber;
				ov.SBusStation = od.SBusStation;
				ov.IPAddress = od.IPAddress;
				ov.ProfiSBusStation = od.ProfiSBusStation;

				od.Remove();
				od = null;
			}
		}

		// Check, if the Collection #name is existent
		public bool IsPresent(string name)
		{
			if(GetCollection(name) == null)
				return false;
			
			return true;
		}

		// Returns an integer value for the string s
		// or, if s is not an integer, a default value (0)
		private int GetIntValue(string s)
		{
			int i = 0;
			try
			{
				i = int.Parse(s);
			}
			catch
			{
				i = 0;
			}

			return i;
		}

		// Creates a new collection with default parameters
		public int AddNewCollection(string name)
		{
			onlinevalues ov = GetDefaultValues();
			ov.CollectionName = name;
			ovs.Add(ov);
			return ovs.Count;
		}
		// Deletes the collection with the name name
		public bool RemoveCollection(string name)
		{
			onlinevalues ov = GetCollection(name);
			if(ov != null)
			{
				ovs.Remove(ov);
				return true;
			}

			return false;
		}
		// Rename the campaign with the name oldname to newname
		public bool RenameCollection(string oldname, string newname)
		{
			onlinevalues ov = GetCollection(oldname);
			onlinevalues nv = GetCollection(newname);
			if(ov != null && nv == null)
			{
				ov.CollectionName = newname;
				return true;
			}

			return false;
		}

		// Returns the onlinevalues, identified by the collection #name
		private onlinevalues GetCollection(string CollectionName)
		{
			int zd = 0;
			foreach(onlinevalues ov in ovs)
			{
				if(ov.CollectionName == CollectionName)
					return (onlinevalues)ovs[zd];
				zd += 1;
			}
			return null;
		}

		// Initializes the OpenData Object aIPcdOpenData with the
		// values stored for collection CollectionName
		public void Initialize(ref IPcdOpenData aIPcdOpenData, string CollectionName)
		{
			onlinevalues ov = GetCollection(CollectionName);
			if(ov != null)
			{
			aIPcdOpenData.InitFdl(ov.IPAddress, GetIntValue(TcpPort),
                			  GetIntValue(ov.ProfiSBusStation), GetIntValue(ov.SBusStation));
			
			aIPcdOpenData.BroadDestSap = GetIntValue(Brodcast);
			aIPcdOpenData.DestSap = GetIntValue(Destination);
			aIPcdOpenData.SourceSap = GetIntValue(Source);
			}

		}

		// Constructs Plugins Data from XML node
		public void LoadFromFile(System.Xml.XmlNode xNodes)
		{
			// Clear Online Value Array
			ovs.Clear();

			// For all nodes
			foreach(System.Xml.XmlNode xNode in xNodes)
			{
				if(xNode.Name == "SectionInfo")
				{
					// Get Name of this Channel
					channelname = xNode.Attributes.GetNamedItem("ChannelName").InnerText;
				}
				else if(xNode.Name == "Timing")
				{
					// Get Timing information (Port, Source, Destination & Broadcast)
					if(xNode["TcpPort"] != null)
						TcpPort = xNode["TcpPort"].InnerText;
					if(xNode["SourceSAP"] != null)
						Source = xNode["SourceSAP"].InnerText;
					if(xNode["DestinationSAP"] != null)
						Destination = xNode["DestinationSAP"].InnerText;
					if(xNode["BroadcastSAP"] != null)
						Brodcast = xNode["BroadcastSAP"].InnerText;
				}
				else if(xNode.Name == "OnlineValues")
				{
					foreach(System.Xml.XmlNode xNodeValues in xNode)
					{
						// Get information for the Online Values of all campaigns
						string collectionName = "";
						string cPUNumber = "";
						string sBusStation = "";
						string iPAddress = "";
						string profiSBusStation = "";

						if(xNodeValues["ValuesName"] != null)
							collectionName = xNodeValues["ValuesName"].InnerText;
						if(xNodeValues["CPUNumber"] != null)
							cPUNumber = xNodeValues["CPUNumber"].InnerText;
						if(xNodeValues["SBusStation"] != null)
							sBusStation = xNodeValues["SBusStation"].InnerText;
						if(xNodeValues["IPAddress"] != null)
							iPAddress = xNodeValues["IPAddress"].InnerText;
						if(xNodeValues["ProfiSBusStation"] != null)
							profiSBusStation = xNodeValues["ProfiSBusStation"].InnerText;

						// After getting all Information: Store them in an Arraylist-Element
						onlinevalues ov = GetDefaultValues();
						ov.CollectionName = collectionName;
						ov.CPUNumber = cPUNumber;
						ov.SBusStation = sBusStation;
						ov.IPAddress = iPAddress;
						ov.ProfiSBusStation = profiSBusStation;

						ovs.Add(ov);
					}
				}
			}
		}

		// Saves Plugins Data to the XML File
		public void SaveToFile(System.Xml.XmlTextWriter xtw)
		{
			// SectionInfo: Store Name of this Channel, Name of this Generator Plugin & Version
			xtw.WriteStartElement("SectionInfo");
			xtw.WriteAttributeString("ChannelName", channelname);
			xtw.WriteAttributeString("BaseName", Name);
			xtw.WriteAttributeString("Generator", "ProfiSBusPluginDlg");
			xtw.WriteAttributeString("Version", "1.0");
			xtw.WriteEndElement();

			// Setup Section: Store Port, Source, Destination & Broadcast
			xtw.WriteStartElement("Timing");
			xtw.WriteElementString("TcpPort", TcpPort);
			xtw.WriteElementString("SourceSAP", Source);
			xtw.WriteElementString("DestinationSAP", Destination);
			xtw.WriteElementString("BroadcastSAP", Brodcast);
			xtw.WriteEndElement();

			// OnlineValues Section: For every campaign, store values
			xtw.WriteStartElement("OnlineValues");
			foreach(onlinevalues ov in ovs)
			{
				xtw.WriteStartElement("Values");
					xtw.WriteElementString("ValuesName", ov.CollectionName);
					xtw.WriteElementString("CPUNumber", ov.CPUNumber);
					xtw.WriteElementString("SBusStation", ov.SBusStation);
					xtw.WriteElementString("IPAddress", ov.IPAddress);
					xtw.WriteElementString("ProfiSBusStation", ov.ProfiSBusStation);
				xtw.WriteEndElement();
			}
			xtw.WriteEndElement();
		}

		// Validate Data
		public int ValidateData(out string CollectionName)
		{
			int result = 0;
			CollectionName = "";
			try
			{
				result = int.Parse(TcpPort);
				if(result != 1099)
					return 0;
			}
			catch(Exception){ return 0; }
			try
			{
				result = int.Parse(Source);
				if(result < 0 || result > 10000)	// Range 0..10000
					return 1;
			}
			catch(Exception){ return 1; }
			try
			{
				result = int.Parse(Destination);
				if(result < 0 || result > 10000)	// Range 0..10000
					return 2;
			}
			catch(Exception){ return 2; }

			try
			{
				result = int.Parse(Brodcast);
				if(result < 0 || result > 10000)	// Range 0..10000
					return 3;
			}
			catch(Exception){ return 3; }

			foreach(onlinevalues ov in ovs)
			{
				CollectionName = ov.CollectionName;
				try
				{
					result = int.Parse(ov.CPUNumber);
					if(result < 0 || result > 6)	// Range 0..6
						return 0;
				}
				catch(Exception){ return 0; }
				try
				{
					result = int.Parse(ov.SBusStation);
					if(result < 0 || result > 255)	// Range 0..255
						return 1;
				}
				catch(Exception){ return 1; }

				try
				{
					result = int.Parse(ov.ProfiSBusStation);
					if(result < 0 || result > 255)	// Range 0..255
						return 3;
				}
				catch(Exception){ return 3; }
			}

			return -1;
		}

		#endregion


		// Organisation of the Collection: Store Name in the last field
		// This is used for addressing the field
		private class onlinevalues
		{
			public string CollectionName;
			public string CPUNumber;
			public string SBusStation;
			public string IPAddress;
			public string ProfiSBusStation;
		}
	}

	// Setup Dialog (Invisible)
	internal class ProfiSetupDialog : Panel
	{
		// GUI-Elements of the Setup Dialog
		private Panel HostPanel;
		private TextBox tbTCPPort;
		private TextBox tbSource;
		private TextBox tbDestination;
		private TextBox tbBroadcast;
		private Label   lbTCPPort;
		private Label   lbSource;
		private Label	lbDestination;
		private Label	lbBroadcast;
		private Button	btDefaults;

		// Constructor
		public ProfiSetupDialog(Panel host)
		{
			//Connect to Master Panel
			HostPanel = host;
			InitControls();
		}
		public string TcpPort
		{
			get{ return tbTCPPort.Text; }
			set{ tbTCPPort.Text = value; }
		}
		public string SourceSAP
		{
			get{ return tbSource.Text; }
			set{ tbSource.Text = value; }
		}
		public string DestinationSAP
		{
			get{ return tbDestination.Text; }
			set{ tbDestination.Text = value; }
		}
		public string BroadcastSAP
		{
			get{ return tbBroadcast.Text; }
			set{ tbBroadcast.Text = value; }
		}

		// Remove: Discard all Controls on the HostPanel
		public void Remove()
		{
			HostPanel.Controls.Clear();
			this.Dispose();
		}

		//Mark the first invalid Field in the dialog
		public void ShowError(int badfield)
		{
			switch(badfield)
			{
				case 0: 
					tbTCPPort.Focus();
					tbTCPPort.SelectAll();
					break;
				case 1: 
					tbSource.Focus();
					tbSource.SelectAll();
					break;
				case 2: 
					tbDestination.Focus();
					tbDestination.SelectAll();
					break;
				case 3: 
					tbBroadcast.Focus();
					tbBroadcast.SelectAll();
					break;
			}
		}

		// Initialize the Controls and add them to the Panel
		private void InitControls()
		{
			tbTCPPort = new TextBox();
			tbSource = new TextBox();
			tbDestination = new TextBox();
			tbBroadcast = new TextBox();
			lbTCPPort = new Label();
			lbSource = new Label();
			lbDestination = new Label();
			lbBroadcast = new Label();
			btDefaults = new Button();

			// Setup Controls
			this.Controls.Add(lbTCPPort);
			this.Controls.Add(lbSource);
			this.Controls.Add(lbDestination);
			this.Controls.Add(lbBroadcast);
			this.Controls.Add(tbTCPPort);
			this.Controls.Add(tbSource);
			this.Controls.Add(tbDestination);
			this.Controls.Add(tbBroadcast);
			this.Controls.Add(btDefaults);

			tbTCPPort.Location = new System.Drawing.Point(176, 24);
			tbTCPPort.Size = new System.Drawing.Size(56, 20);
			tbTCPPort.Text = "1099";

			tbSource.Location = new System.Drawing.Point(176, 80);
			tbSource.Size = new System.Drawing.Size(56, 20);
			tbSource.Text = "12";

			tbDestination.Location = new System.Drawing.Point(176, 112);
			tbDestination.Size = new System.Drawing.Size(56, 20);
			tbDestination.Text = "10";

			tbBroadcast.Location = new System.Drawing.Point(176, 144);
			tbBroadcast.Size = new System.Drawing.Size(56, 20);
			tbBroadcast.Text = "11";

			lbTCPPort.Location = new System.Drawing.Point(8, 20);
			lbTCPPort.Size = new System.Drawing.Size(160, 16);
			lbTCPPort.Text = "TCP Port:";
			lbSource.Location = new System.Drawing.Point(8, 84);
			lbSource.Size = new System.Drawing.Size(160, 16);
			lbSource.Text = "Source SAP:";
			lbDestination.Location = new System.Drawing.Point(8, 116);
			lbDestination.Size = new System.Drawing.Size(152, 16);
			lbDestination.Text = "Destination SAP:";
			lbBroadcast.Location = new System.Drawing.Point(8, 148);
			lbBroadcast.Size = new System.Drawing.Size(128, 16);
			lbBroadcast.Text = "Dest Broadcast SAP:";

			btDefaults.Location = new System.Drawing.Point(8, 176);
			btDefaults.Size = new System.Drawing.Size(64, 24);
			btDefaults.Text = "Defaults";

			this.Location = new System.Drawing.Point(0, 0);
			this.Size = new System.Drawing.Size(HostPanel.Width, HostPanel.Height);


			HostPanel.Controls.Add(this);
		}
	}

	// OnlineControls for this Plugin
	internal class SerialOnlineDialog : Panel
	{
		// GUI-Elements
		private Panel HostPanel;
		private TextBox tbCPUNumber;
		private TextBox tbSBusStation;
		private TextBox tbRetry;
		private Label lbCpuNumber;
		private Label lbSBusStation;
		private Label lbRetry;

		// Constructor
		public SerialOnlineDialog(Panel host)
		{
			//Connect to Master Panel
			HostPanel = host;
			InitControls();
		}

		public string CPUNumber
		{
			get {return tbCPUNumber.Text;}
			set {tbCPUNumber.Text = value;}
		}
		public string SBusStation
		{
			get {return tbSBusStation.Text;}
			set {tbSBusStation.Text = value;}
		}
		public string Retry
		{
			get {return tbRetry.Text;}
			set {tbRetry.Text = value;}
		}

		// Discard all Controls
		public void Remove()
		{
			HostPanel.Controls.Clear();
			this.Dispose();
		}

		//Mark the first invalid Field in the dialog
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
					tbRetry.Focus();
					tbRetry.SelectAll();
					break;
			}
		}

		// Initialize and add Controls
		private void InitControls()
		{
			tbCPUNumber = new TextBox();
			tbSBusStation = new TextBox();
			tbRetry = new TextBox();
			lbCpuNumber = new Label();
			lbSBusStation = new Label();
			lbRetry = new Label();

			// Setup Controls
			this.Controls.Add(lbCpuNumber);
			this.Controls.Add(lbSBusStation);
			this.Controls.Add(lbRetry);
			this.Controls.Add(tbCPUNumber);
			this.Controls.Add(tbSBusStation);
			this.Controls.Add(tbRetry);

			tbCPUNumber.Location = new System.Drawing.Point(112, 16);
			tbCPUNumber.Size = new System.Drawing.Size(104, 20);
			tbCPUNumber.Text = "0";

			tbSBusStation.Location = new System.Drawing.Point(112, 48);
			tbSBusStation.Size = new System.Drawing.Size(104, 20);
			tbSBusStation.Text = "0";

			tbRetry.Location = new System.Drawing.Point(112, 80);
			tbRetry.Size = new System.Drawing.Size(104, 20);
			tbRetry.Text = "3";

			lbCpuNumber.Location = new System.Drawing.Point(8, 20);
			lbCpuNumber.Text = "CPU Number:";
			lbSBusStation.Location = new System.Drawing.Point(8, 52);
			lbSBusStation.Text = "S-Bus Station:";
			lbRetry.Location = new System.Drawing.Point(8, 84);
			lbRetry.Text = "Number of retry:";

			this.Location = new System.Drawing.Point(0, 0);
			this.Size = new System.Drawing.Size(HostPanel.Width, HostPanel.Height);

			HostPanel.Controls.Add(this);
		}
	}
	public class SerialDlg : ICommDlg
	{
		private SerialSetupDialog sd; // Protocol dialog for Setup
		private SerialOnlineDialog od; // Protocol dialog for Online Values
		private System.Collections.ArrayList ovs; // ArrayList of "onlinevalues" (See below)
		private string channelname = ""; // Name of the channel, i.e. the OPC Leaf where to download
		private string SerialPort = "1";
		private string BaudRate = "38400";
		private string TSDelay = "1";
		private string TNDelay = "0";
		private string Timeout = "500";
		// CollectionName for the displayed Online Data
		private string LastCollection = "";
		private new bool m_Visible = true;

		// Constructor
		public SerialDlg()
		{
			ovs = new System.Collections.ArrayList();
			ovs.Add(GetDefaultValues());
		}

		#region ICommDlg Members
		public string Name
		{
			get {return "Serial-SBus";}
		}

		public string Description
		{
			get {return "Make the connection .....";}
		}

		public string HelpFileName
		{
			get{ return "Serial.html";}
		}

		public new bool Visible
		{
			get{ return m_Visible;}
			set{ m_Visible = value;}
		}

		private onlinevalues GetDefaultValues()
		{
			onlinevalues ov = new onlinevalues();
			ov.CollectionName = "Online Settings";
			ov.CPUNumber = "0";
			ov.SBusStation = "0";
			ov.Retry = "3";
			return ov;
		}
		public string ChannelName
		{
			get{ return channelname;}
			set{ channelname = value;}
		}

		// Returns number of collections
		public int DialogCount
		{
			get { return ovs.Count; }
		}

		// Returns name of the collection #dialognumber
		public string GetDialogName(int dialognumber)
		{
			if (dialognumber>=ovs.Count) dialognumber=0;
			return ((onlinevalues)ovs[dialognumber]).CollectionName;
		}

		// Plot's the controls of the dialog
		public void ShowDialog(Panel host, string CollectionName, int badfield)
		{
			if(CollectionName.Length != 0)
			{
				ShowPluginOnline(host, CollectionName, badfield);
				return;
			}

			ShowPluginSetup(host, badfield);
		}

		// Plot's the Controls of the Setup Dialog
		private void ShowPluginSetup(Panel host, int badfield)
		{
			sd = new SerialSetupDialog(host);
			sd.BaudRate = BaudRate;
			sd.SerialPort = SerialPort;
			sd.TSDelay = TSDelay;
			sd.TNDelay = TNDelay;
			sd.Timeout = Timeout;

			if(badfield != -1)
				sd.ShowError(badfield);
		}

		// Plot's the Controls of the Online Dialog (#campaignCount)
		private void ShowPluginOnline(Panel host, string CollectionName, int badfield)
		{
			onlinevalues ov = GetCollection(CollectionName);
			if(ov != null)
			{
				od = new SerialOnlineDialog(host);
				od.CPUNumber =	ov.CPUNumber;
				od.SBusStation =	ov.SBusStation;
				od.Retry =		ov.Retry;

				if(badfield != -1)
					od.ShowError(badfield);

				LastCollection = ov.CollectionName;
			}
			else
				LastCollection = "";
		}

		// Close the dialog
		public void HideDialog()
		{
			// If setup parameters: Store them back and remove the plot
			if(sd != null)
			{
				SerialPort = sd.SerialPort;
				BaudRate = sd.BaudRate;
				TSDelay = sd.TSDelay;
				TNDelay = sd.TNDelay;
				Timeout = sd.Timeout;

				sd.Remove();
				sd = null;
			}

			// If online params: Get the parameters back, save'em
			// in the ArrayList and remove the plot
			if(od != null)
			{
				onlinevalues ov = GetCollection(LastCollection);

				ov.CPUNumber = od.CPUNumber;
				ov.SBusStation = od.SBusStation;
				ov.Retry = od.Retry;

				od.Remove();
				od = null;
			}
		}

		// Check, if the Collection #name is existent
		public bool IsPresent(string name)
		{
			if(GetCollection(name) == null)
				return false;
			
			return true;
		}

		// Returns an integer value for the string s
		// or, if s is not an integer, a default value (0)
		private int GetIntValue(string s)
		{
			int i = 0;
			try
			{
				i = int.Parse(s);
			}
			catch
			{
				i = 0;
			}

			return i;
		}

		// Creates a new collection with default parameters
		public int AddNewCollection(string name)
		{
			onlinevalues ov = GetDefaultValues();
			ov.CollectionName = name;
			ovs.Add(ov);
			return ovs.Count;
		}
		// Deletes the collection with the name name
		public bool RemoveCollection(string name)
		{
			onlinevalues ov = GetCollection(name);
			if(ov != null)
			{
				ovs.Remove(ov);
				return true;
			}

			return false;
		}
		// Rename the campaign with the name oldname to newname
		public bool RenameCollection(string oldname, string newname)
		{
			onlinevalues ov = GetCollection(oldname);
			onlinevalues nv = GetCollection(newname);
			if(ov != null && nv == null)
			{
				ov.CollectionName = newname;
				return true;
			}

			return false;
		}

		// Returns the onlinevalues, identified by the collection #name
		private onlinevalues GetCollection(string CollectionName)
		{
			int zd = 0;
			foreach(onlinevalues ov in ovs)
			{
				if(ov.CollectionName == CollectionName)
					return (onlinevalues)ovs[zd];
				zd += 1;
			}
			return null;
		}

		// Initializes the OpenData Object aIPcdOpenData with the
		// values stored for collection CollectionName
		public void Initialize(ref IPcdOpenData aIPcdOpenData, string CollectionName)
		{
			onlinevalues ov = GetCollection(CollectionName);
			if(ov == null)
				return;
			aIPcdOpenData.InitSerial(GetIntValue(SerialPort),
                			  (BaudRates)GetIntValue(BaudRate),
                			  GetIntValue(ov.SBusStation));
			
			aIPcdOpenData.NoResponseTimeout = GetIntValue(Timeout);
			aIPcdOpenData.TnDelay = GetIntValue(TNDelay);
			aIPcdOpenData.TsDelay = GetIntValue(TSDelay);
		}

		// Constructs Plugins Data from XML node
		public void LoadFromFile(System.Xml.XmlNode xNodes)
		{
			// Clear Online Value Array
			ovs.Clear();

			// For all nodes
			foreach(System.Xml.XmlNode xNode in xNodes)
			{
				if(xNode.Name == "SectionInfo")
				{
					// Get Name of this Channel
					channelname = xNode.Attributes.GetNamedItem("ChannelName").InnerText;
				}
				else if(xNode.Name == "Timing")
				{
					// Get Timing information (Port, Baud rate, Delays & Timeout)
					if(xNode["SerialPort"] != null)
						SerialPort = xNode["SerialPort"].InnerText;
					if(xNode["BaudRate"] != null)
						BaudRate = xNode["BaudRate"].InnerText;
					if(xNode["TSDelay"] != null)
						TSDelay = xNode["TSDelay"].InnerText;
					if(xNode["TNDelay"] != null)
						TNDelay = xNode["TNDelay"].InnerText;
					if(xNode["Timeout"] != null)
						Timeout = xNode["Timeout"].InnerText;
				}
				else if(xNode.Name == "OnlineValues")
				{
					foreach(System.Xml.XmlNode xNodeValues in xNode)
					{
						// Get information for the Online Values of all campaigns
						string collectionName = "";
						string cPUNumber = "";
						string sBusStation = "";
						string retry = "";

						if(xNodeValues["ValuesName"] != null)
							collectionName = xNodeValues["ValuesName"].InnerText;
						if(xNodeValues["CPUNumber"] != null)
							cPUNumber = xNodeValues["CPUNumber"].InnerText;
						if(xNodeValues["SBusStation"] != null)
							sBusStation = xNodeValues["SBusStation"].InnerText;
						if(xNodeValues["Retry"] != null)
							retry = xNodeValues["Retry"].InnerText;

						// After getting all Information: Store them in an Arraylist-Element
						onlinevalues ov = GetDefaultValues();
						ov.CollectionName = collectionName;
						ov.CPUNumber = cPUNumber;
						ov.SBusStation = sBusStation;
						ov.Retry = retry;

						ovs.Add(ov);
					}
				}
			}
		}

		// Saves Plugins Data to the XML File
		public void SaveToFile(System.Xml.XmlTextWriter xtw)
		{
			// SectionInfo: Store Name of this Channel, Name of this Generator Plugin & Version
			xtw.WriteStartElement("SectionInfo");
			xtw.WriteAttributeString("ChannelName", channelname);
			xtw.WriteAttributeString("BaseName", Name);
			xtw.WriteAttributeString("Generator", "TcpIpPluginDlg");
			xtw.WriteAttributeString("Version", "1.0");
			xtw.WriteEndElement();

			// Setup Section: Store Port, Baud rate, Delays & Timeout
			xtw.WriteStartElement("Timing");
			xtw.WriteElementString("SerialPort", SerialPort);
			xtw.WriteElementString("BaudRate", BaudRate);
			xtw.WriteElementString("TSDelay", TSDelay);
			xtw.WriteElementString("TNDelay", TNDelay);
			xtw.WriteElementString("Timeout", Timeout);
			xtw.WriteEndElement();

			// OnlineValues Section: For every campaign, store values
			xtw.WriteStartElement("OnlineValues");
			foreach(onlinevalues ov in ovs)
			{
				xtw.WriteStartElement("Values");
					xtw.WriteElementString("ValuesName", ov.CollectionName);
					xtw.WriteElementString("CPUNumber", ov.CPUNumber);
					xtw.WriteElementString("SBusStation", ov.SBusStation);
					xtw.WriteElementString("Retry", ov.Retry);
				xtw.WriteEndElement();
			}
			xtw.WriteEndElement();
		}

		// Validate Data
		public int ValidateData(out string CollectionName)
		{
			int result = 0;
			CollectionName = "";
			try
			{
				result = int.Parse(TSDelay);
				if(result < 0 || result > 10000)	// Range 0..10000 ms
					return 1;
			}
			catch(Exception){ return 1; }
			try
			{
				result = int.Parse(TNDelay);
				if(result < 0 || result > 10000)	// Range 0..10000 ms
					return 2;
			}
			catch(Exception){ return 2; }

			try
			{
				result = int.Parse(Timeout);
				if(result < 0 || result > 10000)	// Range 0..10000 ms
					return 3;
			}
			catch(Exception){ return 3; }

			foreach(onlinevalues ov in ovs)
			{
				CollectionName = ov.CollectionName;
				try
				{
					result = int.Parse(ov.CPUNumber);
					if(result < 0 || result > 6)	// Range 0..6
						return 0;
				}
				catch(Exception){ return 0; }
				try
				{
					result = int.Parse(ov.SBusStation);
					if(result < 0 || result > 255)	// Range 0..255
						return 1;
				}
				catch(Exception){ return 1; }

				try
				{
					result = int.Parse(ov.Retry);
					if(result < 1 || result > 10)	// Range 1..10
						return 2;
				}
				catch(Exception){ return 2; }
			}

			return -1;
		}

		#endregion

		// Organisation of the Collection: Store Name in the last field
		// This is used for addressing the field
		private class onlinevalues
		{
			public string CollectionName;
			public string CPUNumber;
			public string SBusStation;
			public string Retry;
		}
	}
}
