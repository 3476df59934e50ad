/*
 * An entry of a web FTP directory listing, and the split of a PCD path into folder and name
 * that the ftp.cgi calls send as pwd and get/del/mkdir/rmdir.
 */
using System;

namespace ZALRIVO.LibCgi {
    public class DirectoryEntry {
        private readonly string fullPath;
        private readonly string name;
        private readonly bool isDirectory;
        private readonly long size;
        private readonly WebFtpUserId userId;

        private DirectoryEntry(string fullPath, bool isDirectory, long size, WebFtpUserId userId) {
            string path;
            SplitFilePath(fullPath, !isDirectory, out path, out this.name);
            this.fullPath = fullPath;
            this.isDirectory = isDirectory;
            this.size = size;
            this.userId = userId;
        }

        public static DirectoryEntry CreateDirectoryEntry(string fullPath, WebFtpUserId userId) {
            return new DirectoryEntry(fullPath, true, 0, userId);
        }

        public static DirectoryEntry CreateFileEntry(string fullPath, long size, WebFtpUserId userId) {
            return new DirectoryEntry(fullPath, false, size, userId);
        }

        public string Name { get { return this.name; } }
        public bool IsDirectory { get { return this.isDirectory; } }
        public bool IsFile { get { return !this.isDirectory; } }
        public long Size { get { return this.size; } }

        /// <summary>
        /// Splits a path into the folder (with its trailing slash, empty for the root) and the last
        /// name. A directory path may end with a slash; "/" gives an empty folder and name.
        /// </summary>
        public static void SplitFilePath(string filePath, bool isFile, out string path, out string name) {
            string p = (filePath ?? string.Empty).Replace('\\', '/');
            if (!isFile) p = p.TrimEnd('/');
            int pos = p.LastIndexOf('/');
            path = pos < 0 ? string.Empty : p.Substring(0, pos + 1);
            name = p.Substring(pos + 1);
        }
    }
}
