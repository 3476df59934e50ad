/*
 * Answers platform questions for the rest of the core: which runtime family the process runs on,
 * which line ending to use, and which directory holds the executing assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZALRIVO.CS.Core.Util
{
	/// <summary>
	/// Summary description for Environment.
	/// </summary>
    public static class Environment
    {
        public static PlatformType Platform 
        {
            get
            {
                PlatformID pid = System.Environment.OSVersion.Platform;
                // Checked first because 'WinCE' also contains 'win' and would otherwise be
                // reported as the full framework. MacOSX and any other name without 'win' falls to
                // Unix.
                if (pid == PlatformID.WinCE) return PlatformType.WinCompactFramework;
                
                if (pid.ToString().ToLower().IndexOf("win") > -1)
                    return PlatformType.WinFullFramework;
                else
                    return PlatformType.Unix;
            }
        }

        public static string NewLine
        {
            get
            {
                if (Platform == PlatformType.Unix)
                    return "\n";
                else return "\r\n";
            }
        }

        public static string AppPath
        {
            get
            {
                Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();
                string name = ass.GetName().CodeBase;            

                // CodeBase is a file URI. Its LocalPath gives the directory, and a trailing
                // separator is added so callers can append a file name directly.
                string path = Path.GetDirectoryName(UriToLocal(name)) + Path.DirectorySeparatorChar;
                return path;
            }
        }

         private static string UriToLocal(string uri)
        {
            Uri uriNew = new Uri(uri);
            return uriNew.LocalPath;
        }


    }
}
