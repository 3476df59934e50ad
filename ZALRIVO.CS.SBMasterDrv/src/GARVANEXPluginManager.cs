/*
 * Loads communication plugins from DLL files in a folder under the application path and shares
 * each opened plugin among callers by a count kept per port and device. LoadPlugin either reuses
 * an entry from the shared list or asks GetPlugin to scan the folder, where GetInterface creates
 * instances by reflection and the one whose ID equals the port is kept, opened and recorded.
 * UnloadPlugin releases an entry and, once its count is zero, closes the port, unloads the plugin
 * and drops the entry; both methods hold a lock on the list. GetPlugins lists the IDs of the
 * plugins in the folder, and GetPluginPorts briefly loads a plugin for one port to ask it for its
 * port list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALRIVO.CS.Core.Util;
using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBMasterUtils;
using Environment = ZALRIVO.CS.Core.Util.Environment;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMasterDrv
{
    public class GARVANEXPluginManager
    {
        /// <summary>
        /// Folder appended straight onto Environment.AppPath with no separator added, so its form
        /// must suit that string.
        /// </summary>
        private string m_PluginPath;
        /// <summary>
        /// Given only to the plugin that GetPlugin matches, through SetPluginHost; plugins created
        /// while enumerating in GetPlugins never receive it.
        /// </summary>
        private ICommPluginHost m_ICommPluginHost;
        /// <summary>
        /// Table of opened plugins keyed by port and device with a count; it is also the lock
        /// object for LoadPlugin and UnloadPlugin.
        /// </summary>
        CPluginList m_pluginList = new CPluginList();

        public GARVANEXPluginManager(
            ICommPluginHost iICommPluginHost,
            string iPluginPath)
        {
            m_ICommPluginHost = iICommPluginHost;
            m_PluginPath = iPluginPath;
        }

        public ICommPlugin LoadPlugin(
            PcdOpenData iPcdOpenData)
        {
            ICommPlugin rvICommPlugin = null;

            // The lock spans lookup, folder scan, OpenPort and Add, so two calls on the same
            // manager for the same port and device cannot both build a plugin.
            lock (m_pluginList)
            {
                PluginListValue v
                    = m_pluginList.FindAndIncrement(iPcdOpenData.Port, iPcdOpenData.Device);

                // A non-null result is an existing entry that FindAndIncrement already counted;
                // its plugin is returned without calling OpenPort again.
                if (v != null)
                {
                    Globals.Logger.Log(Logger.LogMessageType.ltDebug,
                        "Port already open, count = {0}", v.Count);

                    rvICommPlugin =  v.Plugin;
                }
                else
                {
                    Globals.Logger.Log(Logger.LogMessageType.ltDebug,
                       "Loading plugin: {0} {1}", iPcdOpenData.Port, m_PluginPath);

                    rvICommPlugin = GetPlugin(iPcdOpenData.Port, m_PluginPath);

                    if (rvICommPlugin != null)
                    {
                        // When OpenPort throws, the plugin is unloaded and the exception rethrown
                        // before Add, so no entry exists for a port that failed to open.
                        try
                        {
                            rvICommPlugin.OpenPort(iPcdOpenData);
                        }
                        catch
                        {
                            rvICommPlugin.Unload();
                            throw;
                        }

                        m_pluginList.Add(
                            iPcdOpenData.Port,
                            iPcdOpenData.Device,
                            rvICommPlugin);

                        Globals.Logger.Log(Logger.LogMessageType.ltDebug,
                            "Plugin loaded: {0} {1}", iPcdOpenData.Port, m_PluginPath);
                    }
                    else
                    {
                        // GetPlugin gives null when no DLL holds a plugin with this ID or when the
                        // folder scan throws.
                        throw new Exception("Failed to load plugin");
                    }
                }
            }

            return rvICommPlugin;
        }

        public void UnloadPlugin(
            PcdOpenData iPcdOpenData)
        {
            lock (m_pluginList)
            {
                // Each call is meant to pair with an earlier successful LoadPlugin for the same
                // port and device.
                PluginListValue v = m_pluginList.FindAndDecrement(iPcdOpenData.Port, iPcdOpenData.Device);

                ICommPlugin iCommPlugin = v.Plugin;

                // The port is closed only when the count is zero after the decrement; with two
                // loads and one unload the count stays at one and the plugin stays open.
                if (v.Count == 0)
                {
                    Globals.Logger.Log(Logger.LogMessageType.ltDebug,
                        "Closing Port {0}, count = {1}", iCommPlugin.Name, v.Count);

                    // Order matters: the port is closed while the plugin is still loaded, then the
                    // plugin is unloaded and the entry removed.
                    iCommPlugin.ClosePort(iPcdOpenData);

                    Globals.Logger.Log(Logger.LogMessageType.ltDebug,
                        "Unloading Plugin {0}", iCommPlugin.Name);

                    iCommPlugin.Unload();
                    m_pluginList.Remove(iPcdOpenData.Port, iPcdOpenData.Device);
                }
            }
        }

        /// <summary>
        /// Returns the ID of each plugin found, e.g. DLLs holding plugins with IDs 1 and 5 give {1,
        /// 5}; if the folder scan throws, the empty catch leaves the result null.
        /// </summary>
        public int[] GetPlugins()
        {
            ICommPlugin iCommPlugin = null;

            List<Int32> listPortsperPath = new List<int>();
            Int32[] iReturnPortsperPath = null;

            // call dll from calling application folder
            string pluginPath = (Environment.AppPath + m_PluginPath);

            Globals.Logger.Log(Logger.LogMessageType.ltDeveloper,
                "GARVANEXPluginManager.GetPluginPorts: Parsing {0}", pluginPath);

            try
            {
                foreach (string tmpFileName in Directory.GetFiles(pluginPath))
                {
                    System.IO.FileInfo tmpFileinfo = new System.IO.FileInfo(tmpFileName);
                    // The extension is lowered first, so ".DLL" files are also tried.
                    if (tmpFileinfo.Extension.ToLower().Equals(".dll"))
                    {
                        // Every plugin created here is unloaded right after its ID is read; none
                        // is kept or given the host.
                        iCommPlugin = (ICommPlugin)GetInterface(tmpFileName, "ZALRIVO.CS.SBMasterUtils.Interfaces.ICommPlugin");
                        if (iCommPlugin != null)
                        {

                            Globals.Logger.Log(Logger.LogMessageType.ltDeveloper,
                                "GARVANEXPluginManager.GetPluginPorts: Found Plugin! {0} {1}",
                                tmpFileinfo.Name, iCommPlugin.ID);

                            try
                            {
                                int aport = iCommPlugin.ID;
                                iCommPlugin.Unload();
                                iCommPlugin = null;

                                // The ID is added only after Unload returns; if Unload throws, a
                                // warning is logged and that ID is left out.
                                listPortsperPath.Add(aport);
                            }
                            catch
                            {
                                Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                                "GARVANEXPluginManager.GetPluginPorts: failed to unload plugin {0} {1}!",
                                tmpFileinfo.Name, iCommPlugin.ID);
                            }
                        }
                        else
                        {
                            Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                                "GARVANEXPluginManager: No Plugin Found! in {0}", tmpFileinfo.Name);
                        }
                    }
                }
                iReturnPortsperPath = listPortsperPath.ToArray();

            }
            catch
            {
            }

            return iReturnPortsperPath;
        }

        /// <summary>
        /// Goes through LoadPlugin with device 0, so an already open entry for this port is shared
        /// and counted, and the finally block reverses that count. Both outputs stay null when
        /// loading fails or the plugin throws while listing ports.
        /// </summary>
        public void GetPluginPorts(
            int iPort,
            out int[] oPluginPorts,
            out string[] oPluginPortNames)
        {
            oPluginPorts = null;
            oPluginPortNames = null;
            PcdOpenData tmpPcdOpenData = new PcdOpenData();
            // The port is set through the m_port field, narrowed to short.
            tmpPcdOpenData.m_port = (short)iPort;
            tmpPcdOpenData.Device = 0;

            try
            {
                ICommPlugin iCommPlugin = LoadPlugin(tmpPcdOpenData);
                try
                {
                    if (iCommPlugin != null)
                    {
                        iCommPlugin.GetPluginPorts(
                            out oPluginPorts, out oPluginPortNames);
                    }
                }
                catch (Exception e)
                {
                    Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                       "GARVANEXPluginManager.GetPluginPorts: Plugin failed to enumerate ports! {0}", e.Message);
                }
                finally
                {
                    // This finally belongs to the inner try, which is entered only after
                    // LoadPlugin returned, so UnloadPlugin never runs without a matching
                    // successful load.
                    UnloadPlugin(tmpPcdOpenData);
                }
            }
            catch (Exception e)
            {
                Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                   "GARVANEXPluginManager.GetPluginPorts: Failed to acquire plugin ports!");
            }
        }

        /// <summary>
        /// Scans the DLLs and stops at the first plugin whose ID equals the port's numeric value;
        /// each non-matching plugin is unloaded before moving on. Any exception during the scan
        /// makes it return null.
        /// </summary>
        protected ICommPlugin GetPlugin(PCDPort aPort, string aPath)
        {
            ICommPlugin iCommPlugin = null;

            // call dll from calling application folder
            string pluginPath = (Environment.AppPath + aPath);

            Globals.Logger.Log(Logger.LogMessageType.ltDeveloper,
               "GARVANEXPluginManager: Parsing {0}", pluginPath);

            try
            {
                foreach (string tmpFileName in Directory.GetFiles(pluginPath))
                {
                    System.IO.FileInfo tmpFileinfo = new System.IO.FileInfo(tmpFileName);
                    if (tmpFileinfo.Extension.ToLower().Equals(".dll"))
                    {
                        iCommPlugin = (ICommPlugin)GetInterface(tmpFileName, "ZALRIVO.CS.SBMasterUtils.Interfaces.ICommPlugin");
                        if (iCommPlugin != null)
                        {
                            if (iCommPlugin.ID == (int)aPort)
                            {
                                // Only the plugin that is kept is wired to the host before being
                                // returned.
                                iCommPlugin.SetPluginHost = m_ICommPluginHost;
                                Globals.Logger.Log(Logger.LogMessageType.ltDeveloper,
                                    "GARVANEXPluginManager: Found Plugin! {0} {1}", tmpFileinfo.Name, aPort);
                                break;
                            }
                            else
                            {
                                iCommPlugin.Unload();
                                iCommPlugin = null;
                            }
                        }
                        else
                        {
                            Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                                "GARVANEXPluginManager: No Plugin Found! in {0}", tmpFileinfo.Name);
                        }
                    }
                }
            }
            catch
            {
                iCommPlugin = null;
            }

            return iCommPlugin;
        }

        /// <summary>
        /// Loads the assembly at the path and creates an instance of each public, non-abstract type
        /// that implements an interface whose full name equals iName. When several types match,
        /// each is created and the last one overwrites the earlier ones as the return value.
        /// Returns null when the assembly fails to load, when GetTypes throws, or when nothing
        /// matches.
        /// </summary>
        protected static object GetInterface(
            string assemblyPath,
            string iName)
        {
            object iObject  = null;

            System.Reflection.Assembly a = null;
            try
            {
                a = System.Reflection.Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception e)
            {
                Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                        "GARVANEXPluginManager: Assembly load failed! {0}; Message:{1}",
                        assemblyPath, e.Message);
                return iObject;
            }

            try
            {
                foreach (Type t in a.GetTypes())
                {
                    // The non-short-circuit & evaluates both flags, which gives the same result as
                    // && here.
                    if ((t.IsPublic) & (!t.IsAbstract))
                    {
                        Type[] its = t.GetInterfaces();
                        if (its.Length > 0)
                        {
                            foreach (Type i in its)
                            {
                                if (i.FullName == iName)
                                {
                                    try
                                    {
                                        // Assembly.CreateInstance with a type name uses the type's
                                        // public parameterless constructor; a failure is logged
                                        // and the scan continues.
                                        iObject = a.CreateInstance(t.FullName);
                                    }
                                    catch (Exception e)
                                    {
                                        Globals.Logger.Log(Logger.LogMessageType.ltWarning,
                                                "GARVANEXPluginManager: CreateInstance Failed! Plugin:{0}; Message:{1}",
                                                iName, e.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return iObject;
        }
    }
}
