using System;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
	/// <summary>
	/// Base class of the FTP JSON commands
	/// </summary>
  public abstract class FTP_JSONCommand : FTPCommand
  {
    #region Constants

    public const String KEY_URI_LOCALPATH = "/cgi-bin/ftp.json";

    #endregion
	}
}
