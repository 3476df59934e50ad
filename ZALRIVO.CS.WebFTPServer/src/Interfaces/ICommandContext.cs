namespace ZALRIVO.CS.WebFTPServer.Interfaces
{
	public interface ICommandContext
	{
		IAccessManager AccessManager { get; }
		
		/// <summary>
		/// Gets the absolute file path
		/// </summary>
		string RootDir { get; }
		
		string getAbsolutePath(string iRelativeDir);
	}
}
