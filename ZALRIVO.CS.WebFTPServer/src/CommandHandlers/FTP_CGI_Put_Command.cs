/*
 * Handles a POST to the CGI path by storing one uploaded file. Execute parses the request headers
 * and body as a multipart MIME entity and reads the directory ("pwd"), the credentials ("usr") and
 * the file part ("file") from its form parts. If a file name was found, it checks canPush,
 * resolves the target with CombineInside and writes the part's stream through
 * StreamUtils.WriteToFile. An incomplete form gives 400, and an I/O failure gives 507.
 */
using System;
using System.IO;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.WebFTPServer.Exceptions;
using ZALRIVO.CS.WebFTPServer.Helpers;
using ZALRIVO.CS.WebFTPServer.Interfaces;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
  public class FTP_CGI_Put_Command : FTP_CGICommand
  {
    #region Constants

    private const String KEY_METHOD = "POST";
    private const String KEY_QUERY_KEY0 = null;
    public static String KEY
    {
      // No query key goes into this lookup key; the POST method alone separates uploads from the
      // GET commands on the same path.
      get { return FTPCommand.GenerateKey(KEY_URI_LOCALPATH, KEY_METHOD, null); }
    }

    #endregion

    #region Local Properties

    private MIMEEntity mimeEntity;
    private string user;
    private string password;
    private string path;
    private string filename;
    private MemoryStream fileData;

    #endregion

    #region Command Handling Methods

    public override void Execute(IHttpRequest iRequest)
    {
      try
      {
        bool isValid = true;
        mimeEntity = new MIMEEntity(iRequest.Headers, iRequest.PostData);

        foreach (MIMEEntity entity in mimeEntity.MIMEBody.MultiPartEntities)
        {
          // Parts with no Content-Disposition, parts whose IsForm_Date is false and parts with an
          // empty name parameter are all skipped.
          if ((!entity.HasContentDisposition) || (!entity.ContentDisposition.IsForm_Date))
            continue;
          String formName = entity.ContentDisposition.Parameters["name"];
          if (String.IsNullOrEmpty(formName))
            continue;
          // Form names are matched case-insensitively.
          formName = formName.ToLower();
          if (formName == "pwd")
          {
            // Only the first line of the part body is used as the directory.
            using (StreamReader sr = new StreamReader(entity.MIMEBody.Body))
              path = sr.ReadLine();
          }
          else if (formName == "usr")
          {
            using (StreamReader sr = new StreamReader(entity.MIMEBody.Body))
            {
              String usrPwd = sr.ReadLine();
              // Here continue exits the using block, which disposes the reader, and moves to the
              // next part; an empty usr part leaves user and password unset.
              if (String.IsNullOrEmpty(usrPwd))
                continue;
              String[] s = usrPwd.Split(',');
              if (s.Length > 1) password = s[1].Trim(' ');
              if (s.Length > 0) user = s[0].Trim(' ');
            }
          }
          else if (formName == "file")
          {
            filename = entity.ContentDisposition.Parameters["filename"];
            // A file part with an empty filename marks the whole form invalid, even if an earlier
            // file part was accepted.
            if (String.IsNullOrEmpty(filename))
            {
              isValid = false;
              continue;
            }
            // The part's body stream is kept as it is and written only after the access check.
            fileData = entity.MIMEBody.Body;
          }
        }

        // With no file part at all, filename stays null, and the request gets 400 without the
        // access check running.
        if (filename == null)
          isValid = false;

        if (isValid)
        {
          if (!CommandContext.AccessManager.GrantAccess(user, password, path, EAction.canPush))
          {
            throw new UnauthorizedAccessException("Access restricted");
          }

          String absolutePath = CommandContext.getAbsolutePath(path);
          String dstAbsolutePath = CombineInside(absolutePath, filename);
          FileInfo dstFile = new FileInfo(dstAbsolutePath);
          // The target name comes from the client's filename parameter, so CombineInside refuses
          // "../x" or a rooted name before anything is written.
          StreamUtils.WriteToFile(fileData, dstFile);
        }
        else
        {
          iRequest.Response.ResponseCode = "400";
        }
      }
      catch (IOException)
      {
        // Any IOException raised while parsing or writing becomes 507 here, where the GET handlers
        // use 500.
        iRequest.Response.ResponseCode = "507";
      }
      catch (DeviceTemporarilyNotAvailableException)
      {
        iRequest.Response.ResponseCode = "503";
      }
    }

    /// <summary>
    /// Resolves iName under iBasePath, falling back to the working directory, and throws unless the
    /// result starts with the base plus a separator. For base "/srv/up", "f.bin" becomes
    /// "/srv/up/f.bin".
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
