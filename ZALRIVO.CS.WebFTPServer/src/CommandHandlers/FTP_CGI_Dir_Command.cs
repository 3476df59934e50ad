/*
 * Handles a GET request that carries a "dir" query key by returning a plain-text listing of one
 * directory. Execute reads the directory and the credentials from the query and checks canBrowse
 * with CommandContext.AccessManager. It then lists the subdirectories and files into one string
 * and hands that string to the response as an in-memory UTF-8 stream, along with its byte length.
 * Errors become HTTP codes, while a refused check leaves Execute as an
 * UnauthorizedAccessException.
 */
using System;
using System.IO;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.WebFTPServer.Exceptions;
using ZALRIVO.CS.WebFTPServer.Interfaces;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
  public class FTP_CGI_Dir_Command : FTP_CGICommand
  {
    #region Constants

    private const String KEY_METHOD = "GET";
    private const String KEY_QUERY_KEY0 = "dir";
    public static String KEY
    {
      get { return FTPCommand.GenerateKey(KEY_URI_LOCALPATH, KEY_METHOD, KEY_QUERY_KEY0); }
    }

    #endregion

    #region Local Properties

    private string user;
    private string password;
    private string path;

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
            case KEY_QUERY_KEY0:
            case "pwd":
              {
                // Either "dir" or "pwd" can name the directory. The first non-empty value met in
                // query order is kept, and any later one is ignored.
                if (String.IsNullOrEmpty(path)) path = iRequest.Query[queryKey];
                break;
              }
            case "usr":
              {
                String[] s = iRequest.Query[queryKey].Split(',');
                if (s.Length > 1) password = s[1].Trim(' ');
                // "guest,pw1" gives user "guest" and password "pw1"; with no comma, password stays
                // unset.
                if (s.Length > 0) user = s[0].Trim(' ');
                break;
              }
          }
        }

        if (!CommandContext.AccessManager.GrantAccess(user, password, path, EAction.canBrowse))
        {
          throw new UnauthorizedAccessException("Access restricted");
        }

        String absolutePath = CommandContext.getAbsolutePath(path);
        DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(absolutePath);
        StringBuilder stringBuilder = new StringBuilder();
        // If the directory is missing, GetDirectories throws DirectoryNotFoundException, which is
        // an IOException, so the response becomes 500 rather than 404.
        foreach (DirectoryInfo subDirectoryInfo in directoryInfo.GetDirectories())
        {
          // Each entry gets one CRLF-terminated line, with directories before files. A folder
          // "img" and a 12-byte file "a.txt" give "d,img,0,0" and then "f,a.txt,12,0".
          String d = String.Format("d,{0},0,0\r\n", subDirectoryInfo.Name);
          stringBuilder.Append(d);
        }
        foreach (FileInfo fileInfo in directoryInfo.GetFiles())
        {
          String f = String.Format("f,{0},{1},0\r\n", fileInfo.Name, fileInfo.Length);
          stringBuilder.Append(f);
        }

        DateTime currentDate = DateTime.UtcNow;
        // The listing has no single modification time, so LastModified repeats the current time.
        DateTime lastModifiedDate = currentDate;

        iRequest.Response.SetHeader("Date", currentDate.ToString("R"));
        iRequest.Response.SetHeader("LastModified", lastModifiedDate.ToString("R"));
        iRequest.Response.SetHeader("Server", "Lanverex.NET/WebFTPServer");

        iRequest.Response.ResponseCode = "200";

        // A content type set earlier on the response is kept; only an empty one is replaced.
        if (String.IsNullOrEmpty(iRequest.Response.ContentType))
          iRequest.Response.ContentType = "text/plain";
        MemoryStream memoryStream = new MemoryStream();
        // A StreamWriter with default settings writes UTF-8 without a byte order mark. The writer
        // is flushed but not disposed, because disposing it would also close memoryStream before
        // the response reads it.
        StreamWriter streamWriter = new StreamWriter(memoryStream);
        streamWriter.Write(stringBuilder.ToString());
        streamWriter.Flush();
        // Rewinds the stream so the response reads from the start. ContentLength is the byte
        // count, which exceeds the character count when names contain non-ASCII characters.
        memoryStream.Seek(0, SeekOrigin.Begin);
        iRequest.Response.ResponseContent = memoryStream;
        iRequest.Response.ContentLength = iRequest.Response.ResponseContent.Length;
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

    #endregion

  }
}
