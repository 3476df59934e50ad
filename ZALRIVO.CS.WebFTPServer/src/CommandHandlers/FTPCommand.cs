/*
 * Base type for request handlers, plus the key scheme that maps an HTTP request to a handler
 * class. The key joins the request's local path, method and first query key in lower case. The
 * factory finds a handler class by that key, creates an instance, sets CommandContext on it, and
 * Execute then handles the request.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.WebFTPServer.Interfaces;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
  /// <summary>
  /// Abstract base class of the FTP commands
  /// </summary>
  public abstract class FTPCommand
  {
    #region Properties

    /// <summary>
    /// The factory sets this after construction, so it is still null while a command's constructor
    /// runs.
    /// </summary>
    private ICommandContext commandContext;
    public ICommandContext CommandContext
    {
      get { return commandContext; }
      set { commandContext = value; }
    }

    #endregion

    #region Other Methods

    public static String GenerateKey(String iKEY_URI_LOCALPATH, String iKEY_METHOD, String iKEY_QUERY_KEY0)
    {
      if (iKEY_URI_LOCALPATH == null) iKEY_URI_LOCALPATH = "";
      if (iKEY_METHOD == null) iKEY_METHOD = "";
      if (iKEY_QUERY_KEY0 == null) iKEY_QUERY_KEY0 = "";

      // Null parts become empty; e.g. "/cgi-bin/ftp.cgi", "POST", null gives
      // "/cgi-bin/ftp.cgi#post#".
      return iKEY_URI_LOCALPATH.ToLower() + "#" + iKEY_METHOD.ToLower() + "#" + iKEY_QUERY_KEY0.ToLower();
    }

    public static String GenerateKey(IHttpRequest iRequest)
    {
      // Only the first query key counts; query values and further keys play no part in the key.
      String queryKey0 = (iRequest.Query.AllKeys.Length > 0) ? iRequest.Query.AllKeys[0] : null;
      return GenerateKey(iRequest.Uri.LocalPath, iRequest.Method, queryKey0);
    }

    #endregion

    #region Abstract Methods

    /// <summary>
    /// Execute the command
    /// </summary>
    /// <param name="iRequest">request</param>
    public abstract void Execute(IHttpRequest iRequest);

    #endregion

  }
}
