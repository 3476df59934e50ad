using System;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
	/// <summary>
	/// Base class of the FTP CGI commands
	/// </summary>
  public abstract class FTP_CGICommand : FTPCommand
  {
    #region Constants

    public const String KEY_URI_LOCALPATH = "/cgi-bin/ftp.cgi";

    #endregion
	}
}
