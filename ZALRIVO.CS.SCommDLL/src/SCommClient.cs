/*
 * Finds and loads a native communication client. It scans every DLL in the application directory
 * with reflection and creates the first public, non-abstract type that implements
 * ISCommNativeClient and can be constructed, passing the driver directory as its only argument.
 * The driver directory is either given directly or looked up in the registry in a current-user or
 * local-machine order, with a Scomm subdirectory of the application path as the fallback. The
 * loaded client lives in one field that GetConnection, UnloadDrv and the finalizer share;
 * UnloadDrv clears it so that the next GetConnection reloads it. Every constructor first requires
 * a logger and the full Windows framework, and throws SCommException otherwise.
 */
using System;

using System.Diagnostics;
using System.Reflection;
using System.IO;
using ZALRIVO.CS.SCommUtil;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SCommUtil.Exceptions;
using ZALRIVO.CS.SCommUtil.Interfaces;
using ZALRIVO.CS.Core.Util;

namespace ZALRIVO.CS.SCommDLL
{
    /// <summary>
    /// Class to encapsulate all the management of the interface from managed (C#) to native (C++).
    /// </summary>
    public class SCommClient : ISCommClient_ConnectionIfc
    {
        /// <summary>
        /// Required. A null value is rejected before any other check, because every later failure
        /// path logs through it before throwing.
        /// </summary>
        private LoggerProxy m_Logger;



        /// <summary>
        /// Null means the client is not loaded or has been unloaded; GetConnection treats null as a
        /// signal to load again.
        /// </summary>
        private ISCommNativeClient m_SCommNativeClient = null;

        /// <summary>
        /// The driver directory handed to the native client's constructor. It is kept so the client
        /// can be rebuilt after UnloadDrv.
        /// </summary>
        private string m_SCommDllPath = "";

        /// <summary>
        /// Constructor: Creates SCommClient with no special search priority
        /// </summary>
        /// <param name="iSCommDllPath"></param>
        /// <param name="iLogger"></param>
        public SCommClient(string iSCommDllPath, LoggerProxy iLogger)
        {
            m_Logger = iLogger;
            m_SCommDllPath = iSCommDllPath;

            // The logger is checked first because the platform check below already logs through
            // it.
            if (m_Logger == null)
            {
                throw new SCommException("SCommClient", SCommComStatus.DIAL, "no LoggerProxy");
            }

              if (ZALRIVO.CS.Core.Util.Environment.Platform != PlatformType.WinFullFramework)
              {
                  m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Exception, "SCommClient: only supported under the full framework");
                  throw new SCommException("SCommClient", SCommComStatus.DIAL, "SCommClient, only supported under the full framework");
              }

            if (m_SCommNativeClient == null)
            {
                try
                {
                    // GetSCommNativeClient reports failure by returning null rather than throwing.
                    // The null is turned into an exception so the catch below handles it the same
                    // way as any other error. The catch replaces the original exception with an
                    // SCommException.
                    m_SCommNativeClient = GetSCommNativeClient(iSCommDllPath);
                    if (m_SCommNativeClient == null) throw new FileNotFoundException(iSCommDllPath);
                }
                catch
                {
                    m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Exception, "SCommClient: native client not available");
                    throw new SCommException("SCommClient", SCommComStatus.DIAL, "SCommClient, native client not available or scomm dll not found." );
                }
            }
        }

        /// <summary>
        /// Constructor: Creates a new SCommClient trying to find he UCL-Library with a given
        /// Search priority  -> closer to user, second closer to System
        ///             or first closer to System, second closer to user
        /// </summary>
        /// <param name="iSearchPriority"></param>
        /// <param name="iLogger"></param>
        public SCommClient(ESCommNativeClientSearchPriority iSearchPriority, LoggerProxy iLogger) : this(iSearchPriority, null, iLogger)
        {
        }

        public SCommClient(ESCommNativeClientSearchPriority iSearchPriority, string dllVer, LoggerProxy iLogger)
        {
            m_Logger = iLogger;

            if (m_Logger == null)
            {
                throw new SCommException("SCommClient", SCommComStatus.DIAL, "no LoggerProxy");
            }

              if (ZALRIVO.CS.Core.Util.Environment.Platform != PlatformType.WinFullFramework)
              {
                  m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Exception, "SCommClient: only supported under the full framework");
                  throw new SCommException("SCommClient", SCommComStatus.DIAL, "SCommClient, only supported under the full framework");
              }

            // The two search orders. CurrentUser gives [CurrentUser, LocalMachine]; any other
            // value gives [LocalMachine, CurrentUser].
            ESCommNativeClientSearchPriority[] policy = new ESCommNativeClientSearchPriority[2];

            if (iSearchPriority == ESCommNativeClientSearchPriority.CurrentUser)
            {
                policy[0] = ESCommNativeClientSearchPriority.CurrentUser;
                policy[1] = ESCommNativeClientSearchPriority.LocalMachine;
            }
            else
            {
                policy[0] = ESCommNativeClientSearchPriority.LocalMachine;
                policy[1] = ESCommNativeClientSearchPriority.CurrentUser;
            }

            m_SCommDllPath = null;

            // For each priority, a directory is resolved and a load is tried. A load that throws
            // or returns null moves on to the next priority. m_SCommDllPath keeps the last
            // directory tried.
            foreach (ESCommNativeClientSearchPriority sp in policy)
            {
                m_SCommDllPath = FindSCommDllPath(sp, dllVer);

                if (m_SCommDllPath != null)
                {
                    try
                    {
                        m_SCommNativeClient = GetSCommNativeClient(m_SCommDllPath);
                    }
                    catch
                    {
                        // Trying next one in policy
                        continue;
                    }
                    if (m_SCommNativeClient != null) break;
                }
            }

            // Reached when neither priority produced a directory that yielded a loadable client.
            if (m_SCommNativeClient == null)
            {
                m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Exception, "SCommClient: SCommDll.Dll not available");
                throw new SCommException("SCommClient", SCommComStatus.DIAL, "SCommClient, SCommDll.Dll not available");
            }
        }

        /// <summary>
        /// The finalizer unloads with iUnloadOnLastClose set to true.
        /// </summary>
        ~SCommClient()
        {
           UnloadDrv(true);  
        }

        /// <summary>
        /// returns a connection object that should be used to communicate with the driver
        /// This method will create and reuse the exiting NMSCCommLib/NativeClient
        /// </summary>
        /// <returns></returns>
        public SCommConnection GetConnection()
        {
            // Rebuilds the client after UnloadDrv. GetSCommNativeClient swallows errors, so this
            // can leave the field null, and the method then returns null instead of throwing.
            if (m_SCommNativeClient == null)
            {
                m_SCommNativeClient = GetSCommNativeClient(m_SCommDllPath);
            }

            SCommConnection conn = null;

            if (m_SCommNativeClient != null)
            {
                // The connection receives this client object rather than the native client itself.
                conn = new SCommConnection(this);
            }

            return conn;
        }

        /// <summary>
        /// Passes the flag to the native client and then clears the field whether or not a client
        /// existed. Repeated calls do nothing until GetConnection reloads the client.
        /// </summary>
        public void UnloadDrv(bool iUnloadOnLastClose)
        {
            if (m_SCommNativeClient != null)
            {
                m_SCommNativeClient.PcdComUnloadDrv(iUnloadOnLastClose);
            }

            m_SCommNativeClient = null;
        }


        /// <summary>
        /// GetSCommNativeClient
        /// 
        /// Method will parse the files in the application path 
        /// and try to find the SCommDll library 
        /// </summary>
        /// <returns>ISCommNativeClient</returns>
        protected ISCommNativeClient GetSCommNativeClient(string scommDllPath)
        {
            ISCommNativeClient client = null;
            // The application directory is scanned, not scommDllPath; scommDllPath is only passed
            // on to the constructor of the matching type.
            string applicationPath = ZALRIVO.CS.Core.Util.Environment.AppPath;
      
            m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Debug, "SCommClient: Parsing {0} for native client", applicationPath);

            // Getting Assembly Names
            try
            {
                // Scanning stops at the first DLL that yields a client. Any exception while
                // listing the directory makes the result null.
                foreach (string filename in Directory.GetFiles(applicationPath))
                {
                    FileInfo fi = new FileInfo(filename);

                    // Discarding non dll
                    if (fi.Extension.ToLower().Equals(".dll"))
                    {
                        // Getting interface by name
                        client = (ISCommNativeClient)GetInterface(filename, "ZALRIVO.CS.SCommUtil.Interfaces.ISCommNativeClient", scommDllPath);

                        if (client != null)
                        {
                            m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Debug, "SCommClient: Found native client ! {0}", fi.Name);
                            break;
                        }
                        else
                        {
                            // A DLL without a matching type is logged and the scan continues.
                            m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Exception, "SCommClient: No native client found! in {0}", fi.Name);
                        }
                    }
                }
            }
            catch
            {
                client = null;
            }

            return client;
        }

        /// <summary>
        /// GetInterface 
        /// 
        /// Method to create an instance of the class 
        ///  with the interface that implements ISCommNativeClient
        /// </summary>
        /// <param name="assemblyPath"></param>
        /// <param name="iName"></param>
        /// <param name="dllPath"></param>
        /// <returns>Object</returns>
        protected Object GetInterface(string assemblyPath, string iName, string dllPath)
        {
            Object obj = null;
            Assembly a = null;

            // LoadFrom fails for DLLs that are not .NET assemblies, such as native libraries;
            // returning null lets the caller move on to the next file.
            try
            {
                // Opening assembly
                a = Assembly.LoadFrom(assemblyPath);
            }
            catch
            {
                return null;
            }

            // to get object that implements my interface
            try
            {
                // Parsing assembly
                foreach (Type t in a.GetTypes())
                {

                    // Discarding private ones and abstract ones
                    if (t.IsPublic && !t.IsAbstract)
                    {
                        // Only public, non-abstract types reach this point. The interface is
                        // matched by full name string rather than type identity, so an interface
                        // from a separately loaded copy of the defining assembly still matches.
                        Type[] iTypes = t.GetInterfaces();

                        if (iTypes.Length > 0)
                        {
                            foreach (Type it in iTypes)
                            {
                                if (it.FullName == iName)
                                {
                                    try
                                    {
                                        // Requires a public constructor taking a single string. If
                                        // none exists, GetConstructor returns null and Invoke
                                        // throws. That error is caught, logged, and the search
                                        // continues with the remaining interfaces and types.
                                        obj = t.GetConstructor(new Type[] { typeof(string) }).Invoke(new object[] { dllPath });

                                        return obj;
                                    }
                                    catch (Exception e)
                                    {
                                        m_Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.Exception, "SCommClient: CreateInstance Failed! Assembly:{0}; Message:{1}", iName, e.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Null when no type matched, every matching constructor failed, or GetTypes threw,
            // since that exception is swallowed.
            return obj;
        }

        /// <summary>
        /// Looks up the directory of the communication driver in the registry,
        /// falling back to the Scomm subdirectory of the application path.
        /// </summary>
        /// <param name="iSearchPriority"></param>
        /// <param name="dllVer"></param>
        /// <returns></returns>
        public string FindSCommDllPath(ESCommNativeClientSearchPriority iSearchPriority, string dllVer)
        {
            string[] versions;
            // An explicit version restricts the search to that version; otherwise versions are
            // tried newest first, from 2.3 down to 1.4.
            if (dllVer != null)
            {
                versions = new string[] { dllVer };
            }
            else
            {
                versions = new string[] { "2.3", "2.2", "2.1", "2.0", "1.4" };
            }

            string[] userPaths = new string[] 
                {
                   @"SOFTWARE\ZALRIVO\PG5\{0}\Global",
                   @"SOFTWARE\LANVEREX-Burgess\PG5\{0}\Global"
                };

            string[] systemPaths = new string[] 
                    {
              @"SOFTWARE\ZALRIVO\Communication Driver\{0}",
              @"SOFTWARE\LANVEREX-Burgess\LANVEREX Communication Driver\{0}"
          };

            string[] paths;
            string key;

            // With CurrentUser priority, the value "AppsDir" under the PG5 Global keys is read.
            // Otherwise the null name reads each driver key's default value.
            if (iSearchPriority == ESCommNativeClientSearchPriority.CurrentUser)
            {
                paths = userPaths;
                key = "AppsDir";
            }
            else
            {
                paths = systemPaths;
                key = null;
            }

            Microsoft.Win32.RegistryKey regKey = null;

            // Both hives are searched for either priority; the priority only selects the key paths
            // and the value name.
            Microsoft.Win32.RegistryKey[] hives = new Microsoft.Win32.RegistryKey[] {
                        Microsoft.Win32.Registry.CurrentUser,
                        Microsoft.Win32.Registry.LocalMachine
                    };

            // Version is the outermost loop. For example, with CurrentUser and no dllVer, the
            // first probe is HKCU SOFTWARE\ZALRIVO\PG5\2.3\Global. Every hive and path for 2.3 is
            // tried before any path for 2.2.
            foreach (string ver in versions)
            {
                foreach (Microsoft.Win32.RegistryKey hive in hives)
                {
                    foreach (string path in paths)
                    {
                        string p = string.Format(path, ver);
                        regKey = hive.OpenSubKey(p);

                        if (regKey != null)
                        {
                            try
                            {
                                // A value that is not a string makes the cast throw, and the catch
                                // swallows it. A missing value gives null, and
                                // Directory.Exists(null) is false, so the search continues.
                                string s = (string)regKey.GetValue(key);

                                if (Directory.Exists(s))
                                {
                                    return s;
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
                                // The key is closed on every exit, including the early return.
                                regKey.Close();
                            }
                        }

                    }
                }
            }

            // Used only when no registry entry points to an existing directory.
            string appPath = ZALRIVO.CS.Core.Util.Environment.AppPath;

            string subDir = System.IO.Path.Combine(appPath, "Scomm");

            if (Directory.Exists(subDir))
            {
                return subDir;
            }

            // Null tells the search-priority constructor to try its next priority.
            return null;
        }

        public LoggerProxy Logger
        {
            get { return this.m_Logger; }
        }

        /// <summary>
        /// Returns null after UnloadDrv, until GetConnection reloads the client.
        /// </summary>
        public ISCommNativeClient SCommNativeClient
        {
            get { return this.m_SCommNativeClient; }
        }

    }
}
