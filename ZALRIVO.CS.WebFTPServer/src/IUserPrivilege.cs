/*
 * Declares a logging callback signature and an interface of readable and writable per-user
 * permission flags with a root path.
 */
namespace ZALRIVO.CS.WebFTPServer
{
	/// <summary>
	/// Same parameter shape as the Log helpers: a message type, a format string and its arguments.
	/// </summary>
	public delegate void LogHandler(Core.Interfaces.Logger.LogMessageType lmt, string fmtMsg, params object[] objects);

	/// <summary>
	/// File Access
	/// </summary>
	public interface IUserPrivilege
	{
		string RootRelativePath { get; set; }
		
		bool CanBrowseDirectory { get; set; }

		bool CanPushFile { get; set; }

		bool CanGetFile { get; set; }

		bool CanDeleteFile { get; set; }

		bool CanCreateDirectory { get; set; }

		bool CanDeleteDirectory { get; set; }

		bool UseRecursive { get; set; }
	}
}
