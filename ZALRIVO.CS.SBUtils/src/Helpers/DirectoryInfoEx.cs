/*
 * Recursively copies a directory tree. CopyTo stores the destination root, which Copy needs before
 * it maps any path, then starts Copy at the source root. Copy recreates each directory under the
 * destination, copies its files and recurses into its subdirectories.
 */
using System;
using System.IO;

namespace ZALRIVO.CS.SBUtils.Helpers
{
    //copies the content of one directory tree into a new one 
    public class DirectoryInfoEx
    {
        protected string m_SourcePath;
        protected string m_DestinationPath;

        public DirectoryInfoEx(string iSourcePath)
        {
            m_SourcePath = iSourcePath;
        }

        public void CopyTo(string iDestinationPath)
        {
            m_DestinationPath = iDestinationPath;

            Copy(m_SourcePath);
        }

        protected void Copy(string dir)
        {
            // Replaces the source-root prefix with the destination root, e.g. source "C:\a", dir
            // "C:\a\b", destination "D:\x" gives "D:\x\b".
            string DirPath = m_DestinationPath + dir.Substring(this.m_SourcePath.Length);
            DirectoryInfo instance = new DirectoryInfo(DirPath);

            if (!instance.Exists)
                instance.Create();

            foreach (string file in Directory.GetFiles(dir))
            {
                string DestinationFilePath = m_DestinationPath + file.Substring(this.m_SourcePath.Length);
                // Without an overwrite flag, File.Copy throws if the target file already exists.
                File.Copy(file, DestinationFilePath);
            }
            foreach (string subdir in Directory.GetDirectories(dir))
                this.Copy(subdir);
        }
    }
}
