/*
 * Main editing dialog: a tree of channels with their settings on the left, and the selected
 * channel's own panel hosted in pnPluginView. Every handler first hides the current panel, reads
 * the tree selection, calls the ChannelManager and then rebuilds the tree from its list. OK
 * validates all channels, stores the chosen channel and setting in the manager and rewrites the
 * whole file before closing with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZALRIVO.CS.SBMasterDlg
{
	internal class ChannelsDlg : Form
	{
		private System.Windows.Forms.Button btRemove;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOK;
		private System.Windows.Forms.Button btHelp;
		private System.Windows.Forms.TreeView trePlugins;
		private System.Windows.Forms.Panel pnPluginView;
		private System.Windows.Forms.Button btRename;
		private System.Windows.Forms.ContextMenu cmTree;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		/// <summary>
		/// The channel whose panel is shown in pnPluginView, or null; FillChannelList and
		/// SaveDialogData reset it.
		/// </summary>
		private ICommDlg CurrentChannel;
		private System.Windows.Forms.Button btAddSetting;
		private System.Windows.Forms.Button btAddChannel;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.ImageList ImTree;
		private ChannelManager cm;

        public ChannelsDlg(ChannelManager chman)
		{
			InitializeComponent();
			// cm must be set before FillChannelList, which reads both the channel list and the
			// last selection from it.
			cm = chman;
            FillChannelList();
        }

        public ChannelManager ChannelManager
		{
			get
			{
				return cm;
			}
		}
		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ChannelsDlg));
			this.trePlugins = new System.Windows.Forms.TreeView();
			this.cmTree = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.ImTree = new System.Windows.Forms.ImageList();
			this.btAddSetting = new System.Windows.Forms.Button();
			this.btRemove = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOK = new System.Windows.Forms.Button();
			this.btHelp = new System.Windows.Forms.Button();
			this.pnPluginView = new System.Windows.Forms.Panel();
			this.btRename = new System.Windows.Forms.Button();
			this.btAddChannel = new System.Windows.Forms.Button();
			// 
			// trePlugins
			// 
			this.trePlugins.ContextMenu = this.cmTree;
			this.trePlugins.ImageList = this.ImTree;
			this.trePlugins.Location = new System.Drawing.Point(8, 8);
			this.trePlugins.SelectedImageIndex = 1;
			this.trePlugins.Size = new System.Drawing.Size(152, 232);
			this.trePlugins.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.trePlugins_AfterSelect);
			// 
			// cmTree
			// 
			this.cmTree.MenuItems.Add(this.menuItem1);
			this.cmTree.MenuItems.Add(this.menuItem4);
			this.cmTree.MenuItems.Add(this.menuItem3);
			this.cmTree.MenuItems.Add(this.menuItem2);
			this.cmTree.Popup += new System.EventHandler(this.cmTree_Popup);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Add Setiing";
			this.menuItem1.Click += new System.EventHandler(this.btAddSetting_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "Add Channel";
			this.menuItem4.Click += new System.EventHandler(this.btAddChannel_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "Rename";
			this.menuItem3.Click += new System.EventHandler(this.btRename_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "Remove";
			this.menuItem2.Click += new System.EventHandler(this.btRemove_Click);
			// 
			// ImTree
			// 
			this.ImTree.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this.ImTree.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.ImTree.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			this.ImTree.ImageSize = new System.Drawing.Size(16, 16);
			// 
			// btAddSetting
			// 
			this.btAddSetting.Location = new System.Drawing.Point(8, 248);
			this.btAddSetting.Size = new System.Drawing.Size(80, 24);
			this.btAddSetting.Text = "Add Setting";
			this.btAddSetting.Click += new System.EventHandler(this.btAddSetting_Click);
			// 
			// btRemove
			// 
			this.btRemove.Location = new System.Drawing.Point(192, 248);
			this.btRemove.Size = new System.Drawing.Size(80, 24);
			this.btRemove.Text = "Remove";
			this.btRemove.Click += new System.EventHandler(this.btRemove_Click);
			// 
			// btCancel
			// 
			this.btCancel.Location = new System.Drawing.Point(416, 40);
			this.btCancel.Size = new System.Drawing.Size(80, 24);
			this.btCancel.Text = "Cancel";
			this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
			// 
			// btOK
			// 
			this.btOK.Location = new System.Drawing.Point(416, 8);
			this.btOK.Size = new System.Drawing.Size(80, 24);
			this.btOK.Text = "OK";
			this.btOK.Click += new System.EventHandler(this.btOK_Click);
			// 
			// btHelp
			// 
			this.btHelp.Location = new System.Drawing.Point(416, 248);
			this.btHelp.Size = new System.Drawing.Size(80, 24);
			this.btHelp.Text = "Help";
			// 
			// pnPluginView
			// 
			this.pnPluginView.ContextMenu = this.cmTree;
			this.pnPluginView.Location = new System.Drawing.Point(168, 8);
			this.pnPluginView.Size = new System.Drawing.Size(240, 232);
			// 
			// btRename
			// 
			this.btRename.Location = new System.Drawing.Point(280, 248);
			this.btRename.Size = new System.Drawing.Size(80, 24);
			this.btRename.Text = "Rename";
			this.btRename.Click += new System.EventHandler(this.btRename_Click);
			// 
			// btAddChannel
			// 
			this.btAddChannel.Location = new System.Drawing.Point(104, 248);
			this.btAddChannel.Size = new System.Drawing.Size(80, 24);
			this.btAddChannel.Text = "Add Channel";
			this.btAddChannel.Click += new System.EventHandler(this.btAddChannel_Click);
			// 
			// ChannelsDlg
			// 
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.ClientSize = new System.Drawing.Size(506, 298);
			this.Controls.Add(this.btAddChannel);
			this.Controls.Add(this.btRename);
			this.Controls.Add(this.pnPluginView);
			this.Controls.Add(this.btHelp);
			this.Controls.Add(this.btOK);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.btRemove);
			this.Controls.Add(this.btAddSetting);
			this.Controls.Add(this.trePlugins);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "SConnect Dialog";

		}
		#endregion

        /// <summary>
        /// Rebuilds the tree with one root per channel and one child per setting. When a child
        /// matches the manager's last channel and setting, it becomes the selected node, which
        /// raises AfterSelect and shows its panel.
        /// </summary>
        private void FillChannelList()
		{
			CurrentChannel = null;
			trePlugins.Nodes.Clear();
			TreeNode ChParams;
			foreach(ICommDlg ch in cm.ChannelList)
			{
				ChParams = trePlugins.Nodes.Add(ch.ChannelName);
				for(int i = 0; i < ch.DialogCount; i++)
				{
					string itx = ch.GetDialogName(i);
					TreeNode alia = ChParams.Nodes.Add(itx);
					if(itx.Equals(cm.settingName) && ch.ChannelName.Equals(cm.channelName))
					{
						ChParams.Expand();
						trePlugins.SelectedNode = alia;
						trePlugins.Focus();
					}
				}
			}
		} 

		private void SaveDialogData()
		{
			if(CurrentChannel != null)
			{
				CurrentChannel.HideDialog();
			}
			CurrentChannel = null;
		}
		/// <summary>
		/// A child node yields its parent as the channel and its own text as the setting. A root
		/// node yields the channel and an empty setting, and no selection yields two empty strings.
		/// OK is enabled only when a setting is selected.
		/// </summary>
		private string GetSelection(out string Settingname)
		{
			Settingname = "";
			string channel = "";
			TreeNode tn;
			if(( tn = trePlugins.SelectedNode) != null)	
			{
				if(tn.Parent != null)
				{
					channel = tn.Parent.Text;
					Settingname = tn.Text;
					btOK.Enabled = true;
				}
				else
				{
					channel = tn.Text;
					btOK.Enabled = false;
				}
			}
			else
				btOK.Enabled = false;
			return channel;
		}

		private void btAddSetting_Click(object sender, EventArgs e)
		{
			SaveDialogData();
			string Settingname;
			string channel = GetSelection(out Settingname);
			if(channel.Length > 0)
			{
				AddRenameForm frmAlias = new AddRenameForm(this, channel, "", false);
				frmAlias.ShowDialog();
				string name;
				if(frmAlias.GetName(out name))
				{
					cm.AddNewSetting(channel, name);
					FillChannelList();
				}
				frmAlias.Dispose();
			}
		}

		private void btAddChannel_Click(object sender, EventArgs e)
		{
			SaveDialogData();
			PluginListForm frm = new PluginListForm(this);
			frm.ShowDialog();
			string bname, name;
			if(frm.GetName(out name, out bname))
			{
				ICommDlg ch = cm.GetDlgInstance(bname);
				ch.ChannelName = name;
				cm.AddNewChannel(ch);
				FillChannelList();
			}
			frm.Dispose();
		}

		private void btRemove_Click(object sender, EventArgs e)
		{
			SaveDialogData();
			string Settingname;
			string channel = GetSelection(out Settingname);
			// An empty setting name means a channel node, or nothing, was selected; with nothing
			// selected the channel name is empty and RemoveChannel finds nothing.
			if(Settingname.Length > 0)
			{
				// Removes the setting through the channel itself, so ChannelManager does not save
				// the file here; the file is written on OK.
				if(cm.GetChannel(channel).RemoveCollection(Settingname))
					FillChannelList();
			}
			else
			{
				if(cm.RemoveChannel(channel))
					FillChannelList();
			}
		}

		private void btRename_Click(object sender, EventArgs e)
		{
			SaveDialogData();
			string Settingname;
			string channel = GetSelection(out Settingname);
			if(Settingname.Length > 0)
			{
				AddRenameForm frmAlias = new AddRenameForm(this, channel, Settingname, false);
				frmAlias.ShowDialog();
				string name;
				if(frmAlias.GetName(out name))
				{
					cm.RenameSetting(channel, Settingname, name);
					FillChannelList();
				}
				frmAlias.Dispose();
			}
			else
			{
				if(channel.Length > 0)
				{
					AddRenameForm frmAlias = new AddRenameForm(this, channel, channel, true);
					frmAlias.ShowDialog();
					string name;
					if(frmAlias.GetName(out name))
					{
						cm.RenameChannel(channel, name);
						FillChannelList();
					}
					frmAlias.Dispose();
				}
			}
		}

		private void trePlugins_AfterSelect(object sender, TreeViewEventArgs e)
		{
			SaveDialogData();
			string Settingname;
			string channel = GetSelection(out Settingname);
			// -1 marks no field as faulty, so the panel is shown without an error focus.
			ShowChannel(channel, Settingname, -1);
		}
		private void ShowChannel(String chname, string dialogname, int badfield)
		{
			ICommDlg ch = cm.GetChannel(chname);
			if(ch != null)
			{
				ch.ShowDialog(pnPluginView, dialogname, badfield);
			}
			CurrentChannel = ch;
		}
		private bool CheckData()
		{
			string alname;
			int feint;
			foreach(ICommDlg ch in cm.ChannelList)
			{
				// ValidateData returns -1 when all settings are valid. Otherwise it returns the
				// bad field's index and, through alname, the setting that failed. The first
				// failing channel is shown with that field marked, and OK is refused.
				feint = ch.ValidateData(out alname);
				if(feint != -1)
				{
					ShowChannel(ch.ChannelName, alname, feint);
					return false;
				}
			}
			return true;
		}
		private void btOK_Click(object sender, EventArgs e)
		{
			SaveDialogData();
			if( CheckData() )
			{
				string Settingname;
				string channel = GetSelection(out Settingname);
				cm.SetLastSelected(channel, Settingname);
				// Null makes the save write every channel in full, together with the new selection
				// in UserInfo.
				cm.SaveConfiguredChannels(null);
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void btCancel_Click(object sender, EventArgs e)
		{
			SaveDialogData();
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void cmTree_Popup(object sender, EventArgs e)
		{
		
		}


	}
}
