/*
 * Deletes a file if present, first clearing its read-only flag so the delete is not refused.
 */
using System.IO;

namespace ZALRIVO.CS.WebFTPServer.DirectoryUtils
{
  public class FileEx
  {
    public static void DeleteWriteProtected(FileInfo iFile) 
    {
      if (iFile.Exists)
      {
        iFile.Attributes &= ~FileAttributes.ReadOnly;
        iFile.Delete();
      }
    }
  }
}
