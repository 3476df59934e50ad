/*
 * Implements ICommDlg for an Ether-SBus connection. It keeps one set of shared timing values and a
 * list of named collections of online values, shows an editor panel for either, and saves, loads,
 * validates and hands them to a connection object. ShowDialog puts up the setup panel for an empty
 * collection name and that collection's online panel otherwise. HideDialog copies the shown
 * panel's texts back and removes the panel, so edits are kept only if it runs before the next
 * ShowDialog replaces the panel. Values stay as typed strings and are parsed only when validated
 * or used.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;

using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterDlg
{
	/// <summary>
	/// Summary description for UdpDlg.
	/// </summary>
	public class UdpDlg : ICommDlg
	{
#region " Names and Descriptions "
		public string Name { get { return "Ether-SBus"; } }
		public string Description { get { return "Make the connection ....."; } }
		public string HelpFileName {
			get { return "Socket.html"; }
		}
#endregion
#region " private variables "
		/// <summary>
		/// sd and od are non-null only while their panel is shown; HideDialog saves from whichever
		/// is set and then clears it.
		/// </summary>
		private UdpSetupDialog	sd;
		private UdpOnlineDialog	od;
		/// <summary>
		/// Collection entries of type onlinevalues, in display order; the constructor seeds one
		/// default entry named "Online Settings".
		/// </summary>
		ArrayList		ovs;
		string			channelname = "";

		/// <summary>
		/// Shared timing settings for every collection, kept as strings. LoadFromFile and
		/// HideDialog overwrite them.
		/// </summary>
		private string UDPPort = "5050";
		private string TSDelay = "1";
		private string TNDelay = "0";
		private string Timeout = "500";

		/// <summary>
		/// Name of the collection the online panel was opened for, so HideDialog knows where to
		/// save; it is empty when that name was not found.
		/// </summary>
		string LastCollection = "";

		private bool m_Visible = true;
#endregion

		public UdpDlg()
		{
			ovs = new ArrayList();
			ovs.Add(GetDefaultValues());
		} // constructor

#region " ICommDlg "
		public bool Visible
		{
			get { return m_Visible; }
			set { m_Visible = value; }
		}
		private onlinevalues GetDefaultValues()
		{
			onlinevalues ov = new onlinevalues();
			ov.CollectionName = "Online Settings";
			ov.CPUNumber = "0";
			ov.SBusStation = "0";
			ov.IPAddress = "0.0.0.0";
			ov.Retry = "3";
			return ov;
		}
		// properties
		public string ChannelName
		{
			get { return channelname; }
			set { channelname = value;}
		}

		public int DialogCount { get { return ovs.Count; } }

		/// <summary>
		/// Indices at or past the end fall back to entry 0. For example, with two collections, 5
		/// returns the first name. Negative indices are not clamped.
		/// </summary>
		public string GetDialogName(int dialognumber)
		{
			if (dialognumber>=ovs.Count)
			{
				dialognumber=0;
			}
			return ((onlinevalues)ovs[dialognumber]).CollectionName;
		}

		// Show up [eventually with some previous badfield] the specified collection dialog
		public void ShowDialog(Panel host, string CollectionName, int badfield)
		{
			// An empty name selects the setup panel, matching the empty CollectionName that
			// ValidateData reports for a bad shared field.
			if (CollectionName.Length!=0) 
				ShowPluginOnline(host, CollectionName, badfield);
			else
				ShowPluginSetup(host, badfield);
		} // ShowDialog

		private void ShowPluginSetup(Panel host, int badfield)
		{
			sd = new UdpSetupDialog(host);
			sd.UDPPort = UDPPort;
			sd.TSDelay = TSDelay;
			sd.TNDelay = TNDelay;
			sd.Timeout = Timeout;
			// -1 means no bad field, the value ValidateData returns when all checks pass.
			if (badfield!=-1)
				sd.ShowError(badfield);
		} // Setup plugin


		private void ShowPluginOnline(Panel host, string CollectionName, int badfield)
		{
			onlinevalues ov = GetCollection(CollectionName);
			// An unknown name shows no panel and clears LastCollection.
			if (ov!=null) 
			{
				od = new UdpOnlineDialog(host);

				od.CPUNumber	= ov.CPUNumber;
				od.SBusStation	= ov.SBusStation;
				od.IPAddress	= ov.IPAddress;
				od.Retry		= ov.Retry;
				if (badfield!=-1)
					od.ShowError(badfield);

				LastCollection = ov.CollectionName;
			}
			else
				LastCollection = "";
		} // ShowPluginOnline

		// to close down the dialog (save changes)
		public void HideDialog()
		{
			if (sd!=null) 
			{
				UDPPort	= sd.UDPPort;
				TSDelay	= sd.TSDelay;
				TNDelay	= sd.TNDelay;
				Timeout = sd.Timeout;
				sd.Remove();
				sd = null;
			}
			
			if (od!=null) 
			{	
				// Looks up the name saved when the panel was shown, so that collection must still
				// exist under that name.
				onlinevalues ov = GetCollection(LastCollection);

				ov.CPUNumber	= od.CPUNumber;
				ov.SBusStation	= od.SBusStation;
				ov.IPAddress	= od.IPAddress;
				ov.Retry		= od.Retry;

				od.Remove();
				od = null;
			}
		} // HideDialog

		public bool IsPresent(string name) { return GetCollection(name)!=null; }

		/// <summary>
		/// Returns 0 for any text that is not a valid int, for example "" or "12a".
		/// </summary>
		private int GetIntValue(string s)
		{
			int temp=0;
	
			try
			{
				temp = int.Parse(s);
			}
			catch
			{
				temp =0;
			}
			return temp;
		}

		/// <summary>
		/// Adds an entry with default values without checking the name. The result is the new
		/// count, so the entry's index is one less. With a duplicate name, lookups find the earlier
		/// entry.
		/// </summary>
		public int AddNewCollection(string name)
		{
			onlinevalues ov = GetDefaultValues();
			ov.CollectionName = name;
			ovs.Add(ov);
			return ovs.Count;
		} // addnewcollection

		public bool RemoveCollection(string name)
		{
			onlinevalues ov = GetCollection(name);
			if (ov!=null) 
			{
				ovs.Remove(ov);
				return true;
			}
			return false;
		} // removecollection
		/// <summary>
		/// Fails if oldname is missing or newname is already in use, which includes renaming an
		/// entry to its own name.
		/// </summary>
		public bool RenameCollection(string oldname, string newname)
		{
			onlinevalues oldov = GetCollection(oldname);
			onlinevalues newov = GetCollection(newname);
			if (oldov!=null && newov==null) 
			{
				oldov.CollectionName = newname;
				return true;
			}
			return false;
		} // RenameCollection
		/// <summary>
		/// Linear search by exact, case-sensitive name; returns the first match or null.
		/// </summary>
		private onlinevalues GetCollection(string CollectionName)
		{
			int Count=0;
			foreach(onlinevalues o in ovs) 
			{
				if (o.CollectionName==CollectionName) 
				{
					return (onlinevalues)ovs[Count];
				}
				Count++;
			}
			// not found
			return null;
		} // get the named collection

		// the iocopen object needs some data --> read them from forms
		public void Initialize(ref IPcdOpenData aIPcdOpenData, string CollectionName)
		{
			// The collection must exist, since ov is used without a null check; IsPresent can test
			// for it. The shared port and timeout are combined with this collection's IP address
			// and station. The delays, CPU number and retry count are not passed on.
			onlinevalues ov = GetCollection(CollectionName);

			aIPcdOpenData.InitTcpIp(
				ov.IPAddress,
				GetIntValue(UDPPort),
				GetIntValue(ov.SBusStation)
				);

			aIPcdOpenData.NoResponseTimeout	= GetIntValue(Timeout);
		}// initialize


		// load / save data as XML
		public void LoadFromFile(XmlNode xNodes)
		{
			// Clears the list first, including the default entry, so input with no OnlineValues
			// leaves no collections. Missing Timing elements keep their current values, but a
			// Values entry's missing elements become empty strings, not defaults.
			ovs.Clear();
			foreach(XmlNode xn in xNodes) 
			{
				if (xn.Name=="SectionInfo")
				{
					channelname	= xn.Attributes.GetNamedItem("ChannelName").InnerText;
				} 
				else if (xn.Name=="Timing")
				{
					if (xn["UDPPort"] != null) UDPPort = xn["UDPPort"].InnerText;
					if (xn["TSDelay"] != null) TSDelay = xn["TSDelay"].InnerText;
					if (xn["TNDelay"] != null) TNDelay = xn["TNDelay"].InnerText;
					if (xn["Timeout"] != null) Timeout = xn["Timeout"].InnerText;
				} 
				else if (xn.Name=="OnlineValues")
				{
					foreach(XmlNode xnv in xn) 
					{
						string CollectionName	= "";
						string CPUNumber		= "";
						string SBusStation		= "";
						string IPAddress		= "";
						string Retry			= "";
				
						if (xnv["ValuesName"] != null) CollectionName	= xnv["ValuesName"].InnerText;
						if (xnv["CPUNumber"] != null) CPUNumber			= xnv["CPUNumber"].InnerText;
						if (xnv["SBusStation"] != null) SBusStation		= xnv["SBusStation"].InnerText;
						if (xnv["IPAddress"] != null) IPAddress			= xnv["IPAddress"].InnerText;
						if (xnv["Retry"] != null) Retry					= xnv["Retry"].InnerText;
				
						onlinevalues ov			= GetDefaultValues();
						ov.CollectionName		= CollectionName;
						ov.CPUNumber			= CPUNumber;
						ov.SBusStation			= SBusStation;
						ov.IPAddress			= IPAddress;
						ov.Retry				= Retry;
						ovs.Add(ov);
					}
				} // if xn.Name
			}
		} // LoadFromFile

		public void SaveToFile(XmlTextWriter xtw)
		{
			// Writes SectionInfo, Timing and OnlineValues as sibling elements in the shape
			// LoadFromFile reads; LoadFromFile ignores BaseName, Generator and Version.
			xtw.WriteStartElement("SectionInfo");
			xtw.WriteAttributeString("ChannelName",channelname);
			xtw.WriteAttributeString("BaseName",Name);
			xtw.WriteAttributeString("Generator", "TcpIpPluginDlg");
			xtw.WriteAttributeString("Version", "1.0");
			xtw.WriteEndElement();

			xtw.WriteStartElement("Timing");
			xtw.WriteElementString("UDPPort", UDPPort);
			xtw.WriteElementString("TSDelay", TSDelay);
			xtw.WriteElementString("TNDelay", TNDelay);
			xtw.WriteElementString("Timeout", Timeout);
			xtw.WriteEndElement();

			xtw.WriteStartElement("OnlineValues");
			foreach(onlinevalues ov in ovs)
			{
				xtw.WriteStartElement("Values");
				xtw.WriteElementString("ValuesName",	ov.CollectionName);
				xtw.WriteElementString("CPUNumber",		ov.CPUNumber);
				xtw.WriteElementString("SBusStation",	ov.SBusStation);
				xtw.WriteElementString("IPAddress",		ov.IPAddress);
				xtw.WriteElementString("Retry",			ov.Retry     );
				xtw.WriteEndElement();
			}
			xtw.WriteEndElement();
		} // SaveToFile

		// validate the data in the forms
		public int ValidateData(out string CollectionName)
		{
			// Checks the shared fields, then each collection in list order, and returns at the
			// first failure. For a shared field, CollectionName stays empty and the index follows
			// UdpSetupDialog.ShowError. For a collection, CollectionName holds its name and the
			// index follows UdpOnlineDialog.ShowError. Example: Retry "0" in collection "A"
			// returns 3 with "A", and ShowDialog(host, "A", 3) then focuses the retry box.
			int temp=0;
			CollectionName = "";

			try
			{
				temp = int.Parse(UDPPort);
				// Only the exact port 5050 passes.
				if (temp!=5050) return 0; // badfield UDP port
			}
			catch (Exception)
			{
				return 0; // badfield UDP port
			}

			try
			{
				temp = int.Parse(TSDelay);
				// Delays and timeout must lie in 0..10000 inclusive.
				if (temp<0 || temp>10000) return 1;
			}
			catch (Exception)
			{
				return 1;
			}

			try
			{
				temp = int.Parse(TNDelay);
				if (temp<0 || temp>10000) return 2;
			}
			catch (Exception)
			{
				return 2;
			}
			
			try
			{
				temp = int.Parse(Timeout);
				if (temp<0 || temp>10000) return 3;
			}
			catch (Exception)
			{
				return 3;
			}

			foreach(onlinevalues ov in ovs)
			{
				CollectionName = ov.CollectionName;
			
				try
				{
					temp = int.Parse(ov.CPUNumber);
					// Limits per collection: CPU 0..6, station 0..255, retry 1..10. The IP address
					// is not checked.
					if (temp<0 || temp>6) return 0;
				}
				catch (Exception)
				{
					return 0;
				}

				try
				{
					temp = int.Parse(ov.SBusStation);
					if (temp<0 || temp>255) return 1;
				}
				catch (Exception)
				{
					return 1;
				}
			
				try
				{
					temp = int.Parse(ov.Retry);
					if (temp<1 || temp>10) return 3;
				}
				catch (Exception)
				{
					return 3;
				}
			}
			return -1;
		} // validatedata
#endregion
		/// <summary>
		/// Settings of one named collection, kept as the strings typed or loaded.
		/// </summary>
		private class onlinevalues
		{
			public string CollectionName;
			public string CPUNumber;
			public string SBusStation;
			public string IPAddress;
			public string Retry;
		}
	} // class UdpDlg
} // namespace
