/*
 * Recursive directory helpers: a tree copy, attribute changes across a tree, and a delete that
 * first clears read-only flags. The public Copy checks that the source exists, then a private
 * walker rebuilds each path under the destination. DeleteWriteProtected uses SetAttributes on the
 * contents before deleting.
 */
using System;
using System.IO;

namespace ZALRIVO.CS.WebFTPServer.DirectoryUtils
{
	public static class DirectoryEx
	{
		public static void Copy(DirectoryInfo iSourceDirectory, DirectoryInfo iDestinationDirectory)
		{
			if (iSourceDirectory.Exists)
			{
				Copy(iSourceDirectory, iDestinationDirectory, iSourceDirectory);
			}
		}

		/// <summary>
		/// Changes only entries inside iDirectory, never iDirectory itself; without iRecursive only
		/// its direct children change. Added flags are set before removed ones, so a flag in both
		/// ends up cleared.
		/// </summary>
		public static void SetAttributes(DirectoryInfo iDirectory, FileAttributes iAddAttributes, FileAttributes iRemoveAttributes, bool iRecursive)
		{
			if (iDirectory.Exists)
			{
				foreach (DirectoryInfo directoryInfo in iDirectory.GetDirectories())
				{
					directoryInfo.Attributes |= iAddAttributes;
					directoryInfo.Attributes &= ~iRemoveAttributes;
					if (iRecursive)
					{
						DirectoryEx.SetAttributes(directoryInfo, iAddAttributes, iRemoveAttributes, iRecursive);
					}
				}
				foreach (FileInfo fileInfo in iDirectory.GetFiles())
				{
					fileInfo.Attributes |= iAddAttributes;
					fileInfo.Attributes &= ~iRemoveAttributes;
				}
			}
		}

		public static void DeleteWriteProtected(DirectoryInfo iDirectory, bool iRecursive)
		{
			if (iDirectory.Exists)
			{
				DirectoryEx.SetAttributes(iDirectory, FileAttributes.Normal, FileAttributes.ReadOnly, iRecursive);
				// SetAttributes leaves the root alone, so its read-only flag is cleared here.
				iDirectory.Attributes &= ~FileAttributes.ReadOnly;
				iDirectory.Delete(iRecursive);
			}
		}

    private static void Copy(DirectoryInfo iSourceDirectory, DirectoryInfo iDestinationDirectory, DirectoryInfo iCurrentDirectory)
    {
      String currentDirectoryName = iCurrentDirectory.FullName;
      // Swaps the source prefix for the destination, e.g. source C:\src, destination D:\dst and
      // C:\src\a gives D:\dst\a.
      String dstCurrentDirectoryName = currentDirectoryName.Replace(iSourceDirectory.FullName, iDestinationDirectory.FullName);
      Directory.CreateDirectory(dstCurrentDirectoryName);

      foreach (DirectoryInfo subDirectory in iCurrentDirectory.GetDirectories())
      {
        Copy(iSourceDirectory, iDestinationDirectory, subDirectory);
      }

      foreach (FileInfo file in iCurrentDirectory.GetFiles())
      {
        String fileName = file.FullName;
        String dstFileName = fileName.Replace(iSourceDirectory.FullName, iDestinationDirectory.FullName);
        // Existing destination files are overwritten.
        file.CopyTo(dstFileName, true);
      }
    }

  }
}
