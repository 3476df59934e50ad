/*
 * Declares what a communication-channel dialog must provide. It names itself, shows and hides its
 * pages inside a host panel, and manages named setting collections. It also passes settings to a
 * connection object, persists them as XML and validates them.
 */
using System.Windows.Forms;
using System.Xml;
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterDlg
{
    public interface ICommDlg
    {
        #region properties
        string Name{ get; }
        string ChannelName{ set; get; }
		string Description{ get; }
        string HelpFileName{ get; }
        int DialogCount{ get; }
        bool Visible{ get ; set ;}
        #endregion

        #region Methods

        void ShowDialog(Panel host, string CollectionName, int badfield);
        void HideDialog();

		string GetDialogName(int dialognumber);

        void Initialize(ref IPcdOpenData aIPcdOpenData, string OnlineValueCollectionName);
		int AddNewCollection(string name);
		bool RemoveCollection(string name);
		bool IsPresent(string name);
		bool RenameCollection(string oldname, string newname);

        void LoadFromFile     (XmlNode       xNodes);
        void SaveToFile       (XmlTextWriter xtw);

        /// <summary>
        /// In UsbDlg the result is a field code that ShowDialog takes back as badfield, with -1
        /// meaning every value passed.
        /// </summary>
        int  ValidateData     (out string    CollectionName);
        #endregion
    }
}
