/*
 * Handles a GET request that carries an "mkdir" query key by creating a directory. Execute reads
 * the parent directory ("pwd"), the credentials ("usr") and the new name ("mkdir") from the query,
 * checks canCreateDir with CommandContext.AccessManager on the parent and resolves the target with
 * CombineInside. It then sets the headers and creates the directory, returning an empty body. I/O
 * failures become HTTP codes, while a refused check leaves Execute as an
 * UnauthorizedAccessException.
 */
using System;
using System.IO;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.WebFTPServer.Exceptions;
using ZALRIVO.CS.WebFTPServer.Interfaces;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
  public class FTP_CGI_Mkdir_Command : FTP_CGICommand
  {
    #region Constants

    private const String KEY_METHOD = "GET";
    private const String KEY_QUERY_KEY0 = "mkdir";
    public static String KEY
    {
      get { return FTPCommand.GenerateKey(KEY_URI_LOCALPATH, KEY_METHOD, KEY_QUERY_KEY0); }
    }

    #endregion

    #region Local Properties

    private string user;
    private string password;
    private string path;
    private string dirname;

    #endregion

    #region Command Handling Methods

    public override void Execute(IHttpRequest iRequest)
    {
      try
      {
        foreach (String queryKey in iRequest.Query)
        {
          switch (queryKey.ToLower())
          {
            case "pwd":
              {
                path = iRequest.Query[queryKey];
                break;
              }
            case "usr":
              {
                // "guest,pw1" gives user "guest" and password "pw1"; with no comma, password stays
                // unset.
                String[] s = iRequest.Query[queryKey].Split(',');
                if (s.Length > 1) password = s[1].Trim(' ');
                if (s.Length > 0) user = s[0].Trim(' ');
                break;
              }
            case KEY_QUERY_KEY0:
              {
                dirname = iRequest.Query[queryKey];
                break;
              }
          }
        }

        if (!CommandContext.AccessManager.GrantAccess(user, password, path, EAction.canCreateDir))
        {
          throw new UnauthorizedAccessException("Access restricted");
        }

        String absolutePath = CommandContext.getAbsolutePath(path);
        // The name may contain separators: "a/b" resolves to two nested levels, and both must
        // still lie inside the parent.
        String dstAbsolutePath = CombineInside(absolutePath, dirname);
        DateTime currentDate = DateTime.UtcNow;
        // The directory does not exist yet, so there is no stored time to report, and LastModified
        // uses the current time.
        DateTime lastModifiedDate = currentDate;

        iRequest.Response.SetHeader("Date", currentDate.ToString("R"));
        iRequest.Response.SetHeader("LastModified", lastModifiedDate.ToString("R"));
        iRequest.Response.SetHeader("Server", "Lanverex.NET/WebFTPServer");

        iRequest.Response.ResponseCode = "200";

        // CreateDirectory builds every missing level and does nothing if the directory already
        // exists. If a file with that name exists, it throws IOException, and the 200 already set
        // becomes 500.
        Directory.CreateDirectory(dstAbsolutePath);
        iRequest.Response.ContentLength = 0;
      }
      catch (FileNotFoundException)
      {
        // This catch must come before the IOException catch, because FileNotFoundException derives
        // from IOException.
        iRequest.Response.ResponseCode = "404";
      }
      catch (IOException)
      {
        iRequest.Response.ResponseCode = "500";
      }
      catch (DeviceTemporarilyNotAvailableException)
      {
        iRequest.Response.ResponseCode = "503";
      }
    }

    /// <summary>
    /// Resolves iName under iBasePath, using the working directory if the base is empty, and throws
    /// when the result leaves the base. An empty name resolves to the base itself, which lacks the
    /// trailing separator and is refused.
    /// </summary>
    private static String CombineInside(String iBasePath, String iName)
    {
      String basePath = String.IsNullOrEmpty(iBasePath) ? "." : iBasePath;
      String fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      String fullPath = Path.GetFullPath(Path.Combine(basePath, iName));
      if (!fullPath.StartsWith(fullBase, StringComparison.Ordinal))
        throw new UnauthorizedAccessException("Access restricted");
      return fullPath;
    }

    #endregion

  }
}
