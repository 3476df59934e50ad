/*
 * Finds the directory and version of the assembly whose code calls these methods, via reflection.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZALRIVO.CS.WebFTPServer.DirectoryUtils
{
	public class DirectoryHandler
	{
		public DirectoryHandler()
		{
		}
		
		private String UriToLocal(String uri)
		{
			Uri tURI = new Uri(uri);
			return tURI.LocalPath;
		}
		
		public String GetCurrentDirectory()
		{
			// GetCallingAssembly gives the caller's assembly; its CodeBase is a file URI, turned
			// into a local path with a trailing separator.
			Assembly tExecutingAssembly = Assembly.GetCallingAssembly();
			String tLocalAssemblyPath = UriToLocal(tExecutingAssembly.GetName().CodeBase);
			String tReturn = Path.GetDirectoryName(tLocalAssemblyPath) + Path.DirectorySeparatorChar.ToString();
			return tReturn;
		}
		
		public String GetCurrentVersion()
		{
			Assembly tExecutingAssembly = Assembly.GetCallingAssembly();
			return tExecutingAssembly.GetName().Version.ToString();
		}
	}
}
