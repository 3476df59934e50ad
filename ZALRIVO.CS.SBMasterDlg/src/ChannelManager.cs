/*
 * Keeps the list of configured channels and the last chosen channel and setting, and mirrors both
 * in an XML file. Construction loads the file; when it is absent, one channel is created per
 * built-in dialog type, named after that type. Every add, remove or rename changes the in-memory
 * list and then rewrites the whole file. ShowDialog opens ChannelsDlg on this same instance, and
 * after OK the stored selection is turned into connection parameters through Initialize.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBMasterUtils;

namespace ZALRIVO.CS.SBMasterDlg
{
	public class ChannelManager
	{
		private static String DefaultSettingsFileName = "Channels.xml";
		private ArrayList Channels;
		string m_LastChannel = "";
		string m_LastSettings = "";
		string XMLFileName = "";

		public ChannelManager()
		{
			Channels = new ArrayList();
			XMLFileName = Path.Combine(Globals.GetStartupPath(), DefaultSettingsFileName);
			LoadConfiguredChannels();
		}

		/// <summary>
		/// A null file name falls back to Channels.xml in the startup folder, the same as the
		/// parameterless constructor.
		/// </summary>
		public ChannelManager(string SettingsFileName)
		{
			Channels = new ArrayList();
			if(SettingsFileName == null)
				XMLFileName = Path.Combine(Globals.GetStartupPath(), DefaultSettingsFileName);
			else
				XMLFileName = SettingsFileName;
			LoadConfiguredChannels();
		}

		public string channelName
		{
			get{return m_LastChannel;}
		}
		public string settingName
		{
			get{return m_LastSettings;}
		}
		/// <summary>
		/// Stores the selection only in memory; it reaches the file on the next save.
		/// </summary>
		public void SetLastSelected(string ChannelName, string SettingName)
		{
			m_LastChannel = ChannelName;
			m_LastSettings = SettingName;
		}
		/// <summary>
		/// Refuses a channel whose name is already in use; on success the file is rewritten at
		/// once.
		/// </summary>
		public bool AddNewChannel(ICommDlg ch)
		{
			if(GetChannel(ch.ChannelName) != null)
				return false;
			Channels.Add(ch);
			SaveConfiguredChannels(ch);
			return true;
		}
		public bool AddNewSetting(String ChannelName, String SettingName)
		{
			ICommDlg ch;
			ch = GetChannel(ChannelName);
			if(ch != null)
			{
				// No duplicate check is made here; ChannelsDlg runs AddRenameForm, which refuses
				// existing names, before calling this.
				ch.AddNewCollection(SettingName);
				SaveConfiguredChannels(ch);
				return true;
			}
			return false;
		}
		public bool RemoveChannel(String ChannelName)
		{
			ICommDlg ch;
			ch = GetChannel(ChannelName);
			if(ch != null)
			{
				Channels.Remove(ch);
				SaveConfiguredChannels(ch);
				return true;
			}
			return false;
		}
		public bool RemoveSetting(String ChannelName, String SettingName)
		{
			ICommDlg ch;
			ch = GetChannel(ChannelName);
			if(ch != null)
			{
				ch.RemoveCollection(SettingName);
				SaveConfiguredChannels(ch);
				return true;
			}
			return false;
		}
		public bool RenameChannel(String ChannelName, String NewName)
		{
			ICommDlg ch;
			ch = GetChannel(ChannelName);
			ICommDlg ch2;
			ch2 = GetChannel(NewName);
			// The target name must be free, so renaming a channel to its own current name returns
			// false and changes nothing.
			if((ch != null)&&(ch2 == null))
			{
				ch.ChannelName = NewName;
				SaveConfiguredChannels(ch);
				return true;
			}
			return false;
		}
		public bool RenameSetting(String ChannelName, String SettingName, String NewName)
		{
			bool ok;
			ICommDlg ch;
			ch = GetChannel(ChannelName);
			if(ch != null)
			{
				// Only a successful rename inside the channel triggers a save; a false result
				// leaves the file untouched.
				ok =ch.RenameCollection(SettingName, NewName);
				if(ok)
				{
					SaveConfiguredChannels(ch);
					return true;
				}
			}
			return false;
		}
		public bool IsPresentSetting(String ChannelName, String SettingName)
		{
			ICommDlg ch;

			ch = GetChannel(ChannelName);
			if(ch != null)
				return ch.IsPresent(SettingName);
			return false;
		}
		public bool IsPresentChannel(String ChannelName)
		{
			ICommDlg ch;

			ch = GetChannel(ChannelName);
			if(ch == null)
				return false;
			return true;
		}
		/// <summary>
		/// Searches the list in order using ordinal string equality and returns the first match.
		/// Callers treat a null result as "not found".
		/// </summary>
		public ICommDlg GetChannel(String ChannelName)
		{
			foreach(ICommDlg ch in Channels)
			{
				if(ch.ChannelName == ChannelName)
					return ch;  
			}
			return null;
		}
		public ArrayList ChannelList
		{
			get { return Channels; }
		}
		#region Öffentliche Methoden 
		/// <summary>
		/// Parametrisiert das ChannelObjekt mit den letzten Verbindungsdaten
		/// vom 'Arbeitsblatt'.<br/>
		/// </summary>
		///<param name="aIPcdOpenData">return - Struktur mit Verbindungsdaten</param> 
		public bool Initialize(ref IPcdOpenData aIPcdOpenData)
		{
			return Initialize(ref aIPcdOpenData, m_LastChannel, m_LastSettings);
		}
		/// <summary>
		/// Parametrisiert das ChannelObjekt mit den angegebenen Verbindungsdaten.<br/>
		///<param name="aIPcdOpenData">return - Struktur mit Verbindungsdaten</param> 
		///<param name="channelname">Name des Channels</param> 
		///<param name="settingname">Setting des Channels</param> 
		/// </summary>
		public bool Initialize(ref IPcdOpenData aIPcdOpenData, String channelname, string settingname)
		{
			// Returns false and leaves aIPcdOpenData unchanged when the channel name is unknown,
			// for example when both stored names are still empty.
			bool reti = false;
			ICommDlg ch = GetChannel(channelname);
			if(ch != null)
			{
				ch.Initialize(ref aIPcdOpenData, settingname);
				reti = true;
			}
			return reti;
		}

		/// <summary>
		/// Zeigt den letzten Verbindungsdialog an.<br/>
		///<param name="aIPcdOpenData">return - Struktur mit Verbindungsdaten</param> 
		/// </summary>
 		public bool ShowDialog(out IPcdOpenData aIPcdOpenData)
		{
			return ShowDialog(out aIPcdOpenData, m_LastChannel, m_LastSettings);
		}

		/// <summary>
		/// Zeigt den Verbindungsdialog an.<br/>
		///<param name="aIPcdOpenData">return - Struktur mit Verbindungsdaten</param> 
		///<param name="channelname">Name des Channels</param> 
		///<param name="settingname">Setting des Channels</param> 
		/// </summary>
		public bool ShowDialog(out IPcdOpenData aIPcdOpenData, String channelname, string settingname)
		{
			bool reti = false;
			aIPcdOpenData = null;
			// The dialog edits this manager directly, so its changes are already in Channels. On
			// OK it has stored the selection through SetLastSelected, which the parameterless
			// Initialize then reads. A cancel returns false with aIPcdOpenData null.
			ChannelsDlg frmDlg = new ChannelsDlg(this);
			if(frmDlg.ShowDialog() == DialogResult.OK)
			{
				aIPcdOpenData = new PcdOpenData();
				Initialize(ref aIPcdOpenData);
				reti = true;
			}
			frmDlg.Dispose();
			return reti;
		}

		#endregion
		/// <summary>
		/// Each channel gets its type name as its channel name, giving one channel per entry of
		/// GetDlgNameList, in that order.
		/// </summary>
		private void FillWithDlgs()
		{
			ArrayList nl = GetDlgNameList();
			if(nl == null)
				return;
			ICommDlg DAO;
			foreach(string name in nl)
			{
				DAO = GetDlgInstance(name);
				DAO.ChannelName = name;
				Channels.Add(DAO);
			}
		}

		private void LoadConfiguredChannels()
		{
			FileInfo fi = new FileInfo(XMLFileName);
			// An attributes value of -1 is treated as a missing file; the built-in channels are
			// used, and nothing is written until the first save.
			if(fi.Attributes == (FileAttributes)(-1))
			{
				FillWithDlgs();
				return;
			}
			XmlDocument doc = new XmlDocument();
			XmlTextReader reader = new XmlTextReader(XMLFileName); 
			// A DTD in the file makes Load throw instead of being processed.
			reader.DtdProcessing = DtdProcessing.Prohibit;
			doc.Load(reader);

			XmlNode RootNode = doc.DocumentElement; 
			XmlNodeList Nodes = RootNode.ChildNodes; 
			Channels.Clear();
			foreach(XmlNode MainNode in Nodes) 
			{ 
				if(MainNode.Name == "UserInfo")
				{
					// GetNamedItem yields null for an absent attribute, so a UserInfo element
					// without both attributes makes the load throw.
					m_LastChannel = MainNode.Attributes.GetNamedItem("LastUsedChannel").InnerText; 
					m_LastSettings = MainNode.Attributes.GetNamedItem("LastUsedSettings").InnerText; 
				}
				if(MainNode.Name == "Channels") 
				{ 
					foreach(XmlNode AliasNode in MainNode) 
					{ 
						if(AliasNode.Name == "Channel") 
						{
							string basename = AliasNode.Attributes.GetNamedItem("BaseChannel").InnerText;
							ICommDlg challias = GetDlgInstance(basename);
							// Channel elements whose BaseChannel names no known dialog type are
							// skipped, so they are dropped at the next save.
							if(challias != null)
							{
								challias.LoadFromFile(AliasNode);
								Channels.Add(challias);
							}
						}
					} 
				}
			}
			reader.Close();
		}

		public void SaveConfiguredChannels(ICommDlg channel)
		{
			XmlTextWriter Writer;
			Writer = new XmlTextWriter(XMLFileName, System.Text.Encoding.UTF8);
			Writer.Formatting = Formatting.Indented;

            Writer.WriteStartDocument();
			Writer.WriteStartElement("ChannelManager");
			Writer.WriteStartElement("FileInfo");
			Writer.WriteAttributeString("Generator", "ChannelManager");
			Writer.WriteAttributeString("Version", "1.0");
			Writer.WriteEndElement();

			Writer.WriteStartElement("UserInfo");
			Writer.WriteAttributeString("LastUsedChannel", m_LastChannel);
			Writer.WriteAttributeString("LastUsedSettings", m_LastSettings);
			Writer.WriteEndElement();

			Writer.WriteStartElement("Channels");
			foreach(ICommDlg ch in Channels)
			{
				Writer.WriteStartElement("Channel");
				// BaseChannel holds the dialog type name (ch.Name), not the user's channel name;
				// loading uses it to pick the type through GetDlgInstance.
				Writer.WriteAttributeString("BaseChannel", ch.Name);
				ch.SaveToFile(Writer);
				Writer.WriteEndElement();
			}
			Writer.WriteEndElement();
			
			Writer.WriteEndElement();
			Writer.WriteEndDocument();

			Writer.Close();
		}

		public ArrayList GetDlgNameList()
		{
			ArrayList reti = new ArrayList();
			ICommDlg DAO = new ProfiDlg();
			reti.Add(DAO.Name);
			DAO = new SerialDlg();
			reti.Add(DAO.Name);
			DAO = new UsbDlg();
			reti.Add(DAO.Name);
			DAO = new UdpDlg();
			reti.Add(DAO.Name);
			return reti;
		}
		/// <summary>
		/// Creates a fresh instance of each type in turn and returns the first whose Name equals
		/// the argument, so every call yields a new object. An unknown name gives null.
		/// </summary>
		protected internal ICommDlg GetDlgInstance(string Name)
		{
			ICommDlg DAO = new ProfiDlg();
			if(Name == DAO.Name)
				return DAO;
			DAO = new SerialDlg();
			if(Name == DAO.Name)
				return DAO;
			DAO = new UsbDlg();
			if(Name == DAO.Name)
				return DAO;
			DAO = new UdpDlg();
			if(Name == DAO.Name)
				return DAO;
			return null;
		}
	}
}
