using ZALRIVO.CS.Core.Interfaces.AccountManager;

namespace ZALRIVO.CS.WebFTPServer.Interfaces
{
	/// <summary>
	/// For each action there is a special right which has to be allowed by the user.
	/// </summary>
	public enum EAction : int
	{
    	canBrowse = 0,
		
    	canPush = 1,
		
    	canGet = 2,
		
    	canDelete = 3,
		
    	canCreateDir = 4,
		
    	canDeleteDir = 5,
    }
	
	public interface IAccessManager
	{
		bool HasFullAccess(string iUsername);

		bool CheckGrantAccess(IAccountManager iACM, string iUsername, string iRelDir, EAction iAction);

		bool GrantAccess(string iUsername, string iPassword, string iRelDir, EAction iAction);
	}
}
