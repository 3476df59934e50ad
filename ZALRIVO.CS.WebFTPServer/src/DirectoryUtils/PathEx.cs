/*
 * String-level path helpers on the platform separator (examples use \): building relative paths
 * like "..\x" or ".\x", resolving them against a reference directory, collapsing "." and ".."
 * segments, and doubling or halving separators. GetAbsoluteFilePath relies on
 * CleanUpAbsoluteFilePath, and IsRelativeFilePath recognises what GetRelativeFilePath returns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace ZALRIVO.CS.WebFTPServer.DirectoryUtils
{
  public static class PathEx
  {
    public static String GetRelativeFilePath(String iReferencePath, String iAbsoluteFilePath)
    {
      // Trimming outer separators makes "\a\b\" and "a\b" split into the same segments.
      String[] s1 = iReferencePath.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
      String[] s2 = iAbsoluteFilePath.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
      int samePathElements = 0;
      for (int i = 0; i < Math.Min(s1.Length, s2.Length); i++)
      {
        if (!s1[i].ToLower().Equals(s2[i].ToLower()))
          break;
        else
          samePathElements++;
      }

      // With no shared first segment, e.g. different drives, no relative form exists and the input
      // comes back unchanged.
      if (samePathElements == 0)
        return iAbsoluteFilePath;

      // Example: reference C:\a\b and file C:\a\c\f.txt share 2 segments, giving "..\c\f.txt";
      // with reference C:\a the result is ".\c\f.txt".
      String result = String.Empty;
      // add '..' for each remaining segment of the reference path
      for (int i = samePathElements; i < s1.Length; i++)
      {
        if (i > samePathElements)
          result += Path.DirectorySeparatorChar;
        result += "..";
      }
      // same directory: start with '.'
      if (result.Length == 0)
        result = ".";

      // append the remaining segments of the file path
      for (int i = samePathElements; i < s2.Length; i++)
      {
        result += Path.DirectorySeparatorChar;
        result += s2[i];
      }
      return result;
    }

    public static String GetAbsoluteFilePath(String iReferencePath, String iRelativeFilePath)
    {
      // Example: C:\a\b plus ..\c\f.txt joins to C:\a\b\..\c\f.txt and cleans up to C:\a\c\f.txt.
      String absolutePath = iReferencePath + Path.DirectorySeparatorChar + iRelativeFilePath;
      absolutePath = CleanUpAbsoluteFilePath(absolutePath);
      return absolutePath;
    }

    public static bool IsRelativeFilePath(String iRelativeFilePath)
    {
      // Only "."-prefixed paths count, so the unchanged absolute fallback of GetRelativeFilePath
      // is not taken as relative.
      return iRelativeFilePath.StartsWith(".");
    }

    public static bool IsSameDirectory(String iFilePath1, String iFilePath2)
    {
      FileInfo fi1 = new FileInfo(iFilePath1);
      FileInfo fi2 = new FileInfo(iFilePath2);
      return (fi1.Directory.FullName.ToLower() == fi2.Directory.FullName.ToLower());
    }

    public static bool EndsWithDirectorySeparator(String iFilePath)
    {
      String dirSep = String.Empty;
      dirSep += Path.DirectorySeparatorChar;
      return iFilePath.EndsWith(dirSep);
    }

    public static String GetDirectory(String iFilePath)
    {
      FileInfo fi = new FileInfo(iFilePath);
      return fi.Directory.FullName;
    }

    public static String CleanUpAbsoluteFilePath(String iDirtyAbsoluteFilePath)
    {
      // Empty segments from a leading or doubled separator are kept, so "\a" stays rooted.
      String[] elements = iDirtyAbsoluteFilePath.Split(Path.DirectorySeparatorChar);
      Stack<String> cleanUpElements = new Stack<String>();
      foreach (String element in elements)
      {
        switch (element)
        {
          case ".":
            {
              break;
            }
          case "..":
            {
              // A ".." with nothing left to pop is dropped.
              if (cleanUpElements.Count > 0)
                cleanUpElements.Pop();
              break;
            }
          default:
            {
              cleanUpElements.Push(element);
              break;
            }
        }
      }
      StringBuilder stringBuilder = new StringBuilder();
      // Stack.ToArray lists the top first, so the loop walks backwards to restore the order.
      String[] cleanedUpDirNames = cleanUpElements.ToArray();
      for (int i = cleanedUpDirNames.Length - 1; i >= 0; i--)
      {
        if (i < cleanedUpDirNames.Length - 1)
          stringBuilder.Append(Path.DirectorySeparatorChar);
        stringBuilder.Append(cleanedUpDirNames[i]);
      }
      String iCleanedUpAbsoluteFilePath = stringBuilder.ToString();
      return iCleanedUpAbsoluteFilePath;
    }

    public static String UnescapeFilePath(String iFilePath)
    {
      String iFirstPattern = new String(Path.DirectorySeparatorChar, 1);
      String iSecondPattern = new String(Path.DirectorySeparatorChar, 2);
      // Undoes EscapeFilePath: "a\\b" becomes "a\b".
      String iCleanedUpFilePath = iFilePath.Replace(iSecondPattern, iFirstPattern);
      return iCleanedUpFilePath;
    }

    public static String EscapeFilePath(String iFilePath)
    {
      String iFirstPattern = new String(Path.DirectorySeparatorChar, 1);
      String iSecondPattern = new String(Path.DirectorySeparatorChar, 2);
      String iCleanedUpFilePath = iFilePath.Replace(iFirstPattern, iSecondPattern);
      return iCleanedUpFilePath;
    }
  }
}
