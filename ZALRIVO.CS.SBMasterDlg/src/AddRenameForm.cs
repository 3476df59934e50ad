/*
 * Asks for one name, either to rename a channel or to add or rename a setting, and records whether
 * that name was accepted. The constructor picks the mode and captions from the channel flag and
 * the initial name. The Create/OK click checks the name against the owning dialog's ChannelManager
 * and closes the form only when the name is non-empty and unused. The caller reads the result
 * through GetName after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZALRIVO.CS.SBMasterDlg
{
	internal class AddRenameForm : Form
	{
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.Button btCreate;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Label label1;
		private ChannelsDlg MainForm;
		private string ChannelName;
		private string SettingName;
		private bool chmod; // false -> settings, true -> channel
		private bool accepted;

		public AddRenameForm(ChannelsDlg mainform, string ChannelName, string InitName, bool channel)
		{
			InitializeComponent();
			MainForm = mainform;
			chmod = channel;
			this.ChannelName = ChannelName;
			SettingName = InitName;
			tbName.Text = SettingName;
			if(chmod)
			{
				Text = "Rename Channel";
				btCreate.Text = "OK";
			}
			else
			{
				// An empty initial name means a new setting is being added; any other initial name
				// means that setting is being renamed.
				if(SettingName.Length > 0)
				{
					Text = "Rename Setting";
					btCreate.Text = "OK";
				}
				else
				{
					Text = "Add Setting";
					btCreate.Text = "Create";
				}
			}
			accepted = false;
	
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		/// Returns the typed text even when the dialog was cancelled or the name was refused, so
		/// callers must use the name only when the result is true.
		/// </summary>
		public bool GetName(out string name)
		{
			name = tbName.Text;
			return accepted;
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			
			this.tbName = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.btCreate = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();

			this.tbName.Location = new System.Drawing.Point(8, 32);
			this.tbName.Size = new System.Drawing.Size(144, 20);
			this.tbName.Text = "";
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Text = "Name of settings";
			this.btCreate.Location = new System.Drawing.Point(160, 8);
			this.btCreate.Text = "Create";
			this.btCreate.Click += new EventHandler(btCreate_Click);
			this.btCancel.Location = new System.Drawing.Point(160, 32);
			this.btCancel.Text = "Cancel";
			this.btCancel.Click += new EventHandler(btCancel_Click);
			this.ClientSize = new System.Drawing.Size(242, 63);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.btCreate);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tbName);
			this.Text = "Add New Settings";

		}
		#endregion
		private void btCreate_Click(object sender, EventArgs e)
		{
			string name = tbName.Text;
			if(name.Length > 0)
			{
				// Channel mode checks the whole channel list and ignores ChannelName, while
				// setting mode checks only inside ChannelName. Renaming "A" to "A" is refused,
				// because "A" is found as present.
				if(chmod)
					accepted = ! MainForm.ChannelManager.IsPresentChannel(name);
				else
					accepted = ! MainForm.ChannelManager.IsPresentSetting(ChannelName, name);
				if(accepted)
					Close();
				else
					MessageBox.Show("The name is already defined", "");
			}
			else
				MessageBox.Show("The name is empty", "");
		}

		private void btCancel_Click(object sender, EventArgs e)
		{
			accepted = false;
			Close();
		}

	}
}
