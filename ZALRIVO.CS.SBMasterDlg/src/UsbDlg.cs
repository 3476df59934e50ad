/*
 * Holds the settings for a USB S-Bus channel: one shared timeout, plus a list of named collections
 * that each hold CPU, station, retry and serial number text. ShowDialog builds either the setup
 * page, for an empty collection name, or the online page for a named collection inside a host
 * panel. HideDialog copies the edited text back into the timeout or into the collection last
 * shown, then removes the page, so it must run before stored values are read or another page is
 * shown. LoadFromFile and SaveToFile persist the state as XML. ValidateData returns a field code
 * that ShowDialog can pass back as badfield, and Initialize hands one collection's values to the
 * connection object.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterDlg
{
    public class UsbDlg : ICommDlg 
    {
        #region private  Membervariables

	    /// <summary>
	    /// Setup page currently shown, or null; HideDialog reads its timeout back before removing
	    /// it.
	    /// </summary>
	    private       UsbSetupDialog  sd;
        /// <summary>
        /// Online page currently shown, or null; when it is hidden, its text is copied into the
        /// entry named by LastCollection.
        /// </summary>
        private       UsbOnlineDialog od;

        /// <summary>
        /// Holds onlinevalues entries in order. The constructor seeds one default entry, so
        /// DialogCount starts at 1, but LoadFromFile clears the list and can leave it empty.
        /// </summary>
        ArrayList ovs;

        private string channelname = "";
        /// <summary>
        /// Kept as typed text. ValidateData accepts whole numbers from 0 to 10000, and Initialize
        /// converts the text with GetIntValue. This value, not the setup page's own initial 160, is
        /// what the page shows, because ShowPluginSetup overwrites it.
        /// </summary>
        private string Timeout = "500";
		/// <summary>
		/// Name of the entry the online page is editing, so that HideDialog knows where to store
		/// the edits; it is emptied when the requested name is not found.
		/// </summary>
		private string LastCollection = "";
        #endregion 

        public UsbDlg() 
        {
            ovs = new ArrayList();
            ovs.Add(GetDefaultValues());
        }

        #region Interface IPluginCommDlg

        #region Properties

        public string Name
        {
            get{ return "USB-SBus";}
        }

        public string Description
        {
            get{ return "Make the connection .....";}
        }

        public string HelpFileName
        {
            get{ return "USB.html";}
        }

		private bool m_Visible = true;
		
		public bool Visible
		{
			get{ return m_Visible;}
			set{ m_Visible = value;}
		}

		/// <summary>
		/// Builds a fresh object on each call so that entries never share state; CPU 0, station 0
		/// and retry 3 all pass ValidateData.
		/// </summary>
		private onlinevalues GetDefaultValues() 
		{
			onlinevalues onlinevalues = new onlinevalues();
			onlinevalues.CollectionName = "Online Settings";
			onlinevalues.CPUNumber    = "0";
			onlinevalues.SBusStation  = "0";
			onlinevalues.Retry        = "3";
            onlinevalues.SerialNumber = "";
			return onlinevalues;
		}

        #endregion

        #region Methods

		#region Dlg Propertiers

		public string ChannelName 
        {
            get 
            {
                return channelname;
            }
            set 
            {
                channelname = value;
            }
        }

        public int DialogCount
        {
            get 
            {
                return ovs.Count;
            }
        }

		/// <summary>
		/// A number that is too large falls back to entry 0; for example, with 2 entries a request
		/// for 5 returns the first entry's name. A negative number, or any number when the list is
		/// empty, makes the ArrayList indexer throw.
		/// </summary>
		public string GetDialogName(int dialognumber) 
		{
            if (dialognumber >= ovs.Count) 
            {
                dialognumber = 0;
            }
			return ((onlinevalues) ovs[dialognumber]).CollectionName;
		}
        #endregion

        #region Dlg Communikation


		/// <summary>
		/// An empty name selects the setup page and any other name selects that collection's online
		/// page. A badfield of -1 means there is no box to highlight. A null name throws at Length.
		/// </summary>
		public void ShowDialog(Panel host, string CollectionName, int badfield) 
        {
			if (CollectionName.Length != 0)
				ShowPluginOnline(host, CollectionName, badfield);
			else
				ShowPluginSetup(host, badfield);
		}

		private void ShowPluginSetup(Panel host, int badfield)
		{
            // A new page is built on each call, and its constructor adds it to the host.
            sd = new UsbSetupDialog(host);
            sd.Timeout = Timeout;

            if (badfield != -1)
                sd.ShowError(badfield);

		}
		
		private void ShowPluginOnline(Panel host, string CollectionName, int badfield) 
        {
			// When no entry has this name, no page is built and LastCollection is cleared, so
			// HideDialog has nothing to copy back.
			onlinevalues onlinevalues = GetCollection(CollectionName);
			if (onlinevalues != null) 
            {
                od = new UsbOnlineDialog(host);

				od.CPUNumber    = onlinevalues.CPUNumber;
                od.SBusStation  = onlinevalues.SBusStation;
                od.Retry        = onlinevalues.Retry;
                od.SerialNumber = onlinevalues.SerialNumber;

                if (badfield != -1)
                    od.ShowError(badfield);
                LastCollection = onlinevalues.CollectionName;
                return;
			}
			LastCollection = "";
		}

		#endregion

		#region Dlg OnlineCollection 

        /// <summary>
        /// Values are copied out before Remove, because Remove clears the host and disposes the
        /// page.
        /// </summary>
        public void HideDialog() 
        {
			if (sd != null) 
            {
                Timeout = sd.Timeout;
				sd.Remove();
				sd=null;
			}

			if (od != null) 
            {
				// Expects LastCollection to still name an existing entry; if that entry is renamed
				// or removed while the page is open, GetCollection returns null here.
				onlinevalues onlinevalues = GetCollection(LastCollection);
				onlinevalues.CPUNumber   = od.CPUNumber;
				onlinevalues.SBusStation = od.SBusStation;
				onlinevalues.Retry       = od.Retry;
                onlinevalues.SerialNumber= od.SerialNumber; 
                od.Remove();
				od = null;
			}
		}

        public bool IsPresent(string name) 
        {
            return (GetCollection(name)!=null);
        }

        /// <summary>
        /// Returns 0 for anything int.Parse rejects, such as "", null or "abc"; "12" gives 12.
        /// </summary>
        private int GetIntValue(string s) 
        {
            int ret = 0;
            try 
            {
                ret = int.Parse(s);
            }
            catch 
            {
                ret = 0;
            }
            return ret;
        }
        
        /// <summary>
        /// Returns the new count, which is the new entry's index plus one. Names are not checked
        /// for duplicates, and GetCollection then finds only the first entry with a given name.
        /// </summary>
        public int AddNewCollection(string name) 
		{
			onlinevalues onlinevalues = GetDefaultValues();
			onlinevalues.CollectionName = name;
            ovs.Add(onlinevalues);
            return ovs.Count;
		}

		/// <summary>
		/// Removes only the first entry with that name.
		/// </summary>
		public bool RemoveCollection(string name) 
        {
			onlinevalues onlinevalues = GetCollection(name);
			if (onlinevalues != null) 
            {
				ovs.Remove(onlinevalues);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Fails when oldname is missing or newname is already taken, so renaming an entry to its
		/// own name returns false.
		/// </summary>
		public bool RenameCollection(string oldname, string newname) 
        {
			onlinevalues onlinevalues = GetCollection(oldname);
			onlinevalues checkVal = GetCollection(newname);

			if (onlinevalues != null && checkVal == null) 
            {
				onlinevalues.CollectionName = newname;
				return true;
			}
			return false;
		}
        
		/// <summary>
		/// Linear, case-sensitive search that returns the first match or null; i advances with the
		/// loop, so ovs[i] is the same object as the loop variable.
		/// </summary>
		private onlinevalues GetCollection(string CollectionName) 
		{
			int i = 0;
			foreach (onlinevalues onlinevalues in ovs) 
            {
				if (onlinevalues.CollectionName == CollectionName) 
                {
					return (onlinevalues)ovs[i];
				}
				i++;
			}
			return null;
		}

		#endregion

		#region Dlg Logic

		/// <summary>
		/// Expects the name to exist, otherwise the next line throws on null. Station and timeout
		/// text that is not numeric reaches the connection object as 0. CPU number and retry are
		/// not handed over here.
		/// </summary>
		public void Initialize(ref IPcdOpenData aIPcdOpenData, string CollectionName) 
        {
			onlinevalues onlinevalues = GetCollection(CollectionName);
            aIPcdOpenData.InitUsb(GetIntValue(onlinevalues.SBusStation));
            aIPcdOpenData.PcdSerialNumber = onlinevalues.SerialNumber;
            aIPcdOpenData.NoResponseTimeout = GetIntValue(Timeout);
        }

        #endregion

        #region LoadFromFile & Save To File

        /// <summary>
        /// Replaces every entry, including the default one. Timeout and channelname keep their
        /// current values when their nodes are absent. A SectionInfo element must carry a
        /// ChannelName attribute, otherwise GetNamedItem yields null and reading InnerText throws.
        /// </summary>
        public void LoadFromFile(XmlNode xNodes) 
        {
            ovs.Clear();
            foreach (XmlNode xn in xNodes)
            {
                if (xn.Name == "SectionInfo") 
                {
                    channelname          = xn.Attributes.GetNamedItem("ChannelName").InnerText;
                }
				else if (xn.Name == "Timing")
				{
					if (xn["Timeout"] != null)                    Timeout          = xn["Timeout"].InnerText;
				}
				else if (xn.Name == "OnlineValues") 
				{    
					// Every child of OnlineValues becomes one entry whatever its name. A missing
					// field becomes an empty string rather than its default, because all five
					// defaults are overwritten.
					foreach (XmlNode xOn in xn) 
					{
						string name = "";
						string cpu = "";
						string node = "";
						string retry = "";
                        string serialnumber = "";

						if (xOn["ValuesName"] != null)     name        = xOn["ValuesName"].InnerText;
						if (xOn["CPUNumber"] != null)      cpu         = xOn["CPUNumber"].InnerText;
						if (xOn["SBusStation"] != null)    node        = xOn["SBusStation"].InnerText;
						if (xOn["SerialNumber"] != null)   serialnumber= xOn["SerialNumber"].InnerText;
						if (xOn["Retry"] != null)          retry       = xOn["Retry"].InnerText;

						//load the online data

						onlinevalues onlinevalues = GetDefaultValues();
						onlinevalues.CollectionName = name;
						onlinevalues.CPUNumber      = cpu;
						onlinevalues.SBusStation    = node;
                        onlinevalues.SerialNumber   = serialnumber;
                        onlinevalues.Retry          = retry;

						ovs.Add(onlinevalues);
					}
				}
            }
        }

        /// <summary>
        /// Writes SectionInfo, Timing and OnlineValues as siblings with no enclosing element, so
        /// the caller supplies one; LoadFromFile finds them again by these names.
        /// </summary>
        public void SaveToFile(XmlTextWriter xtw) 
        {
            
            //write SectionInfo
            xtw.WriteStartElement("SectionInfo");
            xtw.WriteAttributeString("ChannelName", channelname);
            xtw.WriteAttributeString("BaseName",    Name);
            xtw.WriteAttributeString("Generator",   "UsbPluginDlg");
            xtw.WriteAttributeString("Version",     "1.0");
            xtw.WriteEndElement();

			//Timing
			xtw.WriteStartElement("Timing");
			xtw.WriteElementString("Timeout",           Timeout);
			xtw.WriteEndElement();

			//OnlineCollection  _collection
			xtw.WriteStartElement("OnlineValues");       
			foreach ( onlinevalues onlineValue in ovs ) {
				xtw.WriteStartElement("Values");
				xtw.WriteElementString("ValuesName",    onlineValue.CollectionName);
			    xtw.WriteElementString("CPUNumber",     onlineValue.CPUNumber);
			    xtw.WriteElementString("SBusStation",   onlineValue.SBusStation);
				xtw.WriteElementString("SerialNumber",  onlineValue.SerialNumber);
				xtw.WriteElementString("Retry",         onlineValue.Retry);
				xtw.WriteEndElement();
			}
			xtw.WriteEndElement();
        }

        #endregion

        #region ValidateData

        /// <summary>
        /// Checks the timeout first, then each entry in list order, and stops at the first failure.
        /// It returns 3 for a timeout outside 0..10000, 0 for a CPU outside 0..6, 1 for a station
        /// outside 0..255 and 2 for a retry outside 1..10. For example, Timeout "20000" returns 3
        /// with CollectionName empty, and CPU "7" in entry "A" returns 0 with CollectionName "A".
        /// </summary>
        public int ValidateData(out string CollectionName) 
        {

			CollectionName = "";

			int i = 0;
			try
			{
				i = int.Parse(Timeout);
				if (i < 0 || i > 10000)
					return 3;
			}
			catch (Exception)
			{
				return 3;
			}
            foreach (onlinevalues ov in ovs) 
            {
				// Set before the checks so that a failure leaves the out value naming the faulty
				// entry, ready to pass to ShowDialog.
				CollectionName = ov.CollectionName;
                try 
                {
                    i = int.Parse(ov.CPUNumber);
                    if (i < 0 || i > 6) return  0;
                }
                catch (Exception) 
                {
                    return 0;
                }

                try 
                {
					i = int.Parse(ov.SBusStation);
					if (i < 0 || i > 255) return 1;
                }
                catch (Exception)
                {
                    return 1;
                }
				try 
				{
					i = int.Parse(ov.Retry);
					if (i < 1 || i > 10) return 2;
				}
				catch (Exception)
				{
					return 2;
				}
            }
            // On success CollectionName keeps the last entry's name, or stays empty when there are
            // no entries.
            return 	-1;
        }

        #endregion

        #endregion

        #region Classes

        /// <summary>
        /// Mutable holder shared by reference, so HideDialog and RenameCollection change the object
        /// stored in ovs directly.
        /// </summary>
        private class onlinevalues 
        {
            public    string CollectionName;
            public    string CPUNumber;
            public    string SBusStation;
			public    string SerialNumber;
            public    string Retry;
			public onlinevalues(){}
        }
        #endregion
        #endregion

	}
}
