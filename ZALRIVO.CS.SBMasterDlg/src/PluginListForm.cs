/*
 * Lets the user pick a dialog type for a new channel and enter its name. The list is filled from
 * ChannelManager.GetDlgNameList. Create accepts only when a type is selected and the name is
 * non-empty and not already a channel; ChannelsDlg then reads both values through GetName.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZALRIVO.CS.SBMasterDlg
{
	internal class PluginListForm : Form
	{
		private System.Windows.Forms.Button btCreate;
		private System.Windows.Forms.ListBox lsChannels;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btHelp;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private ChannelsDlg MainForm;
		private System.Windows.Forms.TextBox tbChannelName;
		private bool accepted;
		private string BaseName;

		
		public PluginListForm(ChannelsDlg mainform)
		{
			// MainForm must be set before FillPluginList. InitializeComponent must run first so
			// that the list box exists.
			MainForm = mainform;
			InitializeComponent();
			BaseName = "";
			FillPluginList();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		/// basename stays empty unless Create was clicked with a type selected. Callers use the
		/// values only when the result is true.
		/// </summary>
		public bool GetName(out string name, out string basename)
		{
			name = tbChannelName.Text;
			basename = BaseName;
			return accepted;
		}
		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.lsChannels = new System.Windows.Forms.ListBox();
			this.btCreate = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.btHelp = new System.Windows.Forms.Button();
			this.tbChannelName = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();

			this.lsChannels.Location = new System.Drawing.Point(8, 32);
			this.lsChannels.Size = new System.Drawing.Size(144, 132);
			this.btCreate.Location = new System.Drawing.Point(160, 32);
			this.btCreate.Text = "Create";
			this.btCreate.Click += new EventHandler(btCreate_Click);
			this.btCancel.Location = new System.Drawing.Point(160, 64);
			this.btCancel.Text = "Cancel";
			this.btCancel.Click += new EventHandler(btCancel_Click);
			this.btHelp.Location = new System.Drawing.Point(160, 192);
			this.btHelp.Text = "Help";
			this.tbChannelName.Location = new System.Drawing.Point(8, 192);
			this.tbChannelName.Size = new System.Drawing.Size(144, 20);
			this.tbChannelName.Text = "";
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Size = new System.Drawing.Size(120, 16);
			this.label1.Text = "Base of new channel";
			this.label2.Location = new System.Drawing.Point(8, 168);
			this.label2.Size = new System.Drawing.Size(112, 20);
			this.label2.Text = "New channel name";
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.ClientSize = new System.Drawing.Size(242, 223);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tbChannelName);	
			this.Controls.Add(this.btHelp);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.btCreate);
			this.Controls.Add(this.lsChannels);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "PluginListForm";


		}
		#endregion
		private void FillPluginList()
		{
			ArrayList namelist = MainForm.ChannelManager.GetDlgNameList();
			if(namelist != null)
			{
				foreach(string name in namelist)
				{
					lsChannels.Items.Add(name);
				}
			}
		}

		private void btCreate_Click(object sender, EventArgs e)
		{
			if(lsChannels.SelectedIndex != -1)
			{
				if(tbChannelName.Text.Length > 0)
				{
					// BaseName is stored before the duplicate check, so a refused attempt still
					// updates it while accepted stays false.
					BaseName = (string)(lsChannels.Items[lsChannels.SelectedIndex]);
					accepted = ! MainForm.ChannelManager.IsPresentChannel(tbChannelName.Text);
					if(accepted)
						Close();
					else
						MessageBox.Show("The channel name is already defined", "");
				}
				else
					MessageBox.Show("Channel name is empty", "");
			}
			else
				MessageBox.Show("Select base channel", "");
		}

		private void btCancel_Click(object sender, EventArgs e)
		{
			accepted = false;
			Close();
		}


	}
}
