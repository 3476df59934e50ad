/*
 * Finds communication plugins by scanning the DLLs in a folder under the application path, and
 * shares one opened plugin per port and device among callers. LoadPlugin and UnloadPlugin lock the
 * plugin list. The first load for a port and device finds a plugin through GetPlugin, opens its
 * port and records it, and later loads reuse that plugin. The unload that brings its count to zero
 * closes the port, unloads the plugin and drops the record. GetPlugin and GetPlugins both rely on
 * GetInterface, which creates the interface implementation found in each assembly, and
 * GetPluginPorts wraps one query in a matching load and unload.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using ZALRIVO.CS.SBSlave ;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.Core.Interfaces.Logger ;
using Environment = ZALRIVO.CS.Core.Util.Environment;

namespace ZALRIVO.CS.SBSlaveDrv
{
	public class GARVANEXPluginManager
	{
		
		/// <summary>
		/// Class member representing the name of the path to the plugins.
		/// </summary>
		private String m_PluginPath;

		/// <summary>
		/// Class member representing the Plugin Host.
		/// </summary>
		private readonly ICommPluginHost m_ICommPluginHost;

		/// <summary>
		/// Holds each opened plugin with its use count, keyed by port and device. It is also the
		/// lock for LoadPlugin and UnloadPlugin, so lookup, open and record happen as one step.
		/// </summary>
		private readonly CPluginList m_pluginList = new CPluginList();

		/// <summary>
		/// Constructor.
		/// </summary>
		public GARVANEXPluginManager(ICommPluginHost iICommPluginHost,  String iPluginPath)
		{
			m_ICommPluginHost = iICommPluginHost;
			m_PluginPath = iPluginPath;
		}

		public ICommPlugin LoadPlugin(ConnectionSettings iConnectionSettings)
		{
			ICommPlugin oPlugin;
			lock (m_pluginList) {
				PluginListValue oPair;
				// A hit returns the plugin already opened for this port and device without opening
				// it again. Each such call must be matched by one UnloadPlugin call.
				oPair = m_pluginList.FindAndIncrement( iConnectionSettings.Port, iConnectionSettings.Device );
				if ( oPair != null ) {
					Globals.Logger.Log(LogMessageType.Debug, "Port already open, count = {0}", oPair.Count );
					return oPair.Plugin;
				}
				Globals.Logger.Log(LogMessageType.Debug, "Loading plugin: {0} {1}", iConnectionSettings.Port, m_PluginPath);
				// The folder is scanned only on a miss; GetPlugin returns null when no assembly
				// reports this port, which leads to the exception below.
				oPlugin = GetPlugin(iConnectionSettings.Port, m_PluginPath);
				if ( oPlugin != null ) {
					// The port is opened before the plugin is recorded, so if OpenPort throws,
					// nothing is added to the list.
					oPlugin.OpenPort( iConnectionSettings );
					m_pluginList.Add( iConnectionSettings.Port, iConnectionSettings.Device, oPlugin );
					Globals.Logger.Log(LogMessageType.Debug, "Plugin loaded: {0} {1}", iConnectionSettings.Port, m_PluginPath);
				}
				else 	{
					throw new Exception("Failed to load plugin");
				}
			}
			return oPlugin;
		}

		public void UnloadPlugin(ConnectionSettings iConnectionSettings)
		{
			lock (m_pluginList) {
				PluginListValue oPair;
				// Gives back one use taken by LoadPlugin; the port stays open while other callers
				// still hold it.
				oPair = m_pluginList.FindAndDecrement( iConnectionSettings.Port, iConnectionSettings.Device );
				ICommPlugin oPlugin = oPair.Plugin;
				// Only the last release closes the port, unloads the plugin and removes its entry,
				// so the next LoadPlugin for this port and device scans the folder again.
				if ( oPair.Count == 0 ) {
					Globals.Logger.Log(LogMessageType.Debug, "Closing Port {0}, count = {1}", oPlugin.Name, oPair.Count );
					oPlugin.ClosePort( iConnectionSettings );
					Globals.Logger.Log(LogMessageType.Debug, "Unloading Plugin {0}", oPlugin.Name );
					oPlugin.Unload();
					m_pluginList.Remove( iConnectionSettings.Port, iConnectionSettings.Device );
				}
			}
		}

        public int[] GetPlugins()
        {
            ICommPlugin pObj;
            List<int> oPluginPorts = new List<int>();
            int[] allPluginPorts = null;

            // No separator is inserted between the application path and the plugin path.
            String tmpAppPath = Environment.AppPath + m_PluginPath;
			Globals.Logger.Log(LogMessageType.Trace, "GARVANEXPluginManager.GetPluginPorts: Parsing {0}", tmpAppPath);

            try
            {
                String[] fileEntries = Directory.GetFiles(tmpAppPath);

                foreach (string fileName in fileEntries)
                {
                    FileInfo fInfo = new FileInfo(fileName);
                    if (fInfo.Extension.ToLower().Equals(".dll"))
                    {
                        // Each DLL is instantiated just to read its ID, which is collected as a
                        // port number; the instance is unloaded right away.
                        pObj = (ICommPlugin)GARVANEXPluginManager.GetInterface(fileName, typeof(ICommPlugin).FullName);
                        if (pObj != null)
                        {
							Globals.Logger.Log(LogMessageType.Trace, "GARVANEXPluginManager.GetPluginPorts: Found Plugin! {0} {1}", fInfo.Name, pObj.ID);
                            try
                            {
                                int port = pObj.ID;
                                pObj.Unload();
                                pObj = null;
                                oPluginPorts.Add(port);
                            }
                            catch
                            {
								Globals.Logger.Log(LogMessageType.Error, "GARVANEXPluginManager.GetPluginPorts: failed to unload plugin {0} {1}!", fInfo.Name, pObj.ID);
                            }
                        }
                        else
                        {
                            Globals.Logger.Log(LogMessageType.Error, "GARVANEXPluginManager: No Plugin Found! in {0}", fInfo.Name);
                        }
                    }	
                }

                // If listing the folder or loading an assembly throws, the empty catch leaves the
                // result null rather than an empty array.
                allPluginPorts = oPluginPorts.ToArray();
            }
            catch (Exception)
            {
            }

            return allPluginPorts;
        }

		public void GetPluginPorts( int iPort, out int[] oPluginPorts, out String[] oPluginPortNames ) {
			oPluginPorts = null;
			oPluginPortNames = null;
			ConnectionSettings oConnectionSettings = new ConnectionSettings();
			// Port plus device 0 form the key, so this query reuses a plugin already open for that
			// pair instead of opening a second one.
			oConnectionSettings.m_port = (Int16)iPort;
			oConnectionSettings.Device = 0;
			try {
				ICommPlugin oPlugin = LoadPlugin( oConnectionSettings );
				try {
					if ( oPlugin != null ) {
						oPlugin.GetPluginPorts( out oPluginPorts, out oPluginPortNames );
					}
				}
				finally {
					// Once the load has succeeded, this runs even if the query throws, so the use
					// count is given back.
					UnloadPlugin( oConnectionSettings );
				}
			}
			catch (Exception) {
				// Load failures end here, including when no plugin matches the port; both outputs
				// then stay null.
				Globals.Logger.Log(LogMessageType.Error, "GARVANEXPluginManager.GetPluginPorts: Failed to acquire plugin ports!" );
			}
		}

		protected ICommPlugin GetPlugin(PCDPort aPort, String aPath)
		{
			ICommPlugin pObj = null;

			String tmpAppPath = Environment.AppPath + aPath;
			Globals.Logger.Log(LogMessageType.Trace, "GARVANEXPluginManager: Parsing {0}", tmpAppPath);

			try
			{
				String[] fileEntries = Directory.GetFiles(tmpAppPath);

				foreach (string fileName in fileEntries)
				{
					FileInfo fInfo = new FileInfo(fileName);
					if (fInfo.Extension.ToLower().Equals(".dll"))
					{
						pObj = (ICommPlugin) GARVANEXPluginManager.GetInterface(fileName,typeof(ICommPlugin).FullName);
						if (pObj != null)
						{
							// The numeric value of the port is compared with the plugin's ID. The
							// first matching DLL in the folder listing wins and is given the host.
							if (pObj.ID == (int)aPort)
							{
								pObj.PluginHost = m_ICommPluginHost;
								Globals.Logger.Log(LogMessageType.Trace, "GARVANEXPluginManager: Found Plugin! {0} {1}", fInfo.Name, aPort);
								break;
							}
							else
							{
								// Instances that don't match are unloaded and cleared, so a loop
								// that finishes without a match returns null.
								pObj.Unload();
								pObj = null;
							}
						}
						else
						{
							Globals.Logger.Log(LogMessageType.Error, "GARVANEXPluginManager: No Plugin Found! in {0}", fInfo.Name);
						}
					}
				}
			}
			catch 
			{
				// Any failure, such as a missing folder or a file that can't be loaded, yields
				// null.
				pObj = null;
			}

			return pObj;
		}

		/// <summary>
		/// This function loads the specified assembly and locates a public,
		/// non-abstract class implementing the named interface. An instance
		/// of the class is returned.
		/// </summary>
		/// <param name="assemblyPath">
		/// Assembly path containing class.
		/// </param>
		/// <param name="iName">
		/// Full name of the interface.
		/// </param>
		/// <returns>
		/// An instance of the requested class. If the class is not found, null
		/// is returned.
		/// </returns>
		
		protected static object GetInterface(String assemblyPath, String iName)
		{
			object obj = null;

			// Loading sits outside the try, so a file that is not a loadable assembly throws to
			// the caller and ends that caller's whole scan.
			Assembly oAssembly = Assembly.LoadFrom(assemblyPath);

			try
			{
				Type[] types = oAssembly.GetTypes();

				foreach (Type t in types)
				{
					// Only public concrete types are considered. Each one implementing the named
					// interface is instantiated, so with several matches the last instance created
					// is returned.
					if ((t.IsPublic) && (t.IsAbstract == false))
					{
						Type[] types2 = t.GetInterfaces();

						if (types2.Length > 0)
						{
							foreach (Type t2 in types2)
							{

								if (t2.FullName == iName)
								{
									try
									{
										// A failing constructor is logged and skipped, leaving obj
										// as it was.
										obj = oAssembly.CreateInstance(t.FullName);
									}
									catch (Exception ex)
									{
										Globals.Logger.Log(LogMessageType.Error, "GARVANEXPluginManager: CreateInstance Failed! Plugin:{0}; Message:{1}", iName, ex.Message );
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
			return obj;
		}
	}
}
