/*
 * Finds every concrete public class that implements a given interface, in this assembly and in
 * each other *.dll beside it, and creates one instance of each. FindAndInstantiate works out this
 * assembly's file name so that it is not scanned twice. It then hands each assembly to
 * LoadComponentsFromAssembly, which appends to the shared result list. Load and creation failures
 * are logged through the loader's logger and skipped, so one broken plug-in does not stop the
 * others.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.Core.Util
{
    /// <summary>
    /// Summary description for PlugInLoader.
    /// </summary>
    public class PlugInLoader
    {
        private readonly ILoader loader;
        private readonly ILogSource logSrc;

        public PlugInLoader(ILoader loader, ILogSource logSrc)
        {
            this.loader = loader;
            this.logSrc = logSrc;
        }

        public List<T> FindAndInstantiate<T>()
        {
            List<T> instances = new List<T>();
            string appPath = ZALRIVO.CS.Core.Util.Environment.AppPath;

            Assembly selfAssembly = Assembly.GetExecutingAssembly();
            string selfCodeBase = selfAssembly.GetName().CodeBase;
            string selfFile;
            // Both branches keep only the lowercased file name, e.g. 'zalrivo.cs.core.dll', for
            // comparison with the directory listing below.
            if (selfCodeBase.StartsWith("file:///")) // for mono
                selfFile = selfCodeBase.Substring(selfCodeBase.LastIndexOf('/') + 1).ToLower();
            else // for W2K and W2K3
                selfFile = selfCodeBase.Substring(selfCodeBase.LastIndexOf(Path.DirectorySeparatorChar) + 1).ToLower();

            // This assembly's types come first in the result, followed by plug-in files in the
            // order GetFiles returns them.
            this.LoadComponentsFromAssembly<T>(selfAssembly, instances);

            // enumerate all *.DLL files in the application directory
            String[] files = System.IO.Directory.GetFiles(appPath, "*.dll");

            foreach (String dllName in files)
            {
                string fileName = dllName.Substring(dllName.LastIndexOf(Path.DirectorySeparatorChar) + 1).ToLower();
                // Both names are lowercased, so a case difference between CodeBase and the
                // directory listing does not cause a second load.
                if(fileName == selfFile)
                    continue; // skipp self dll

                // log
                loader.Logger.Log(logSrc, LogMessageType.Debug,
                    "Reflection: Loading assembly " + dllName);
               
                try {

                    // Any failure here is logged and the next file is tried. This includes a
                    // failure thrown from GetTypes inside LoadComponentsFromAssembly.
                    Assembly assembly = Assembly.LoadFrom(dllName);
                    this.LoadComponentsFromAssembly<T>(assembly, instances);                    
                }
                catch (Exception ex)
                {
                    this.loader.Logger.Log(this.logSrc, LogMessageType.Error,
                        "Error while loading assembly {0}, Error: {1}", dllName, ex.Message);
                }
               
            }
            return instances;
        }


        #region private member functions ====================================

        private void LoadComponentsFromAssembly<T>(Assembly assembly, ICollection<T> instances)
        {
            // log
            loader.Logger.Log(logSrc, LogMessageType.Debug | LogMessageType.Entry,
                "Finding and loading all components in assembly:" + assembly.FullName);


            Type expectedType = typeof(T);

            // looking for all classes which inherit from iface
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                if (type.IsClass
                    && type.IsVisible
                    && !type.IsAbstract
                    && !type.IsInterface
                    && !type.IsValueType)
                {
                    try
                    {
                        // find out the interfaces
                        Type[] ifaces = type.GetInterfaces();

                        foreach (Type foundType in ifaces)
                        {
                            // Exact equality with an interface from GetInterfaces, so T must be an
                            // interface. Passing a class type finds nothing.
                            if (foundType == expectedType) // found it
                            {
                                // log
                                loader.Logger.Log(logSrc, LogMessageType.Debug,
                                    "Found type with requested iface type: " + type.FullName);

                                try
                                {
                                    // Needs a public parameterless constructor. If it is missing
                                    // or the constructor throws, the error is logged and the type
                                    // is skipped.
                                    T instance = (T)Activator.CreateInstance(type);
                                    instances.Add(instance);
                                }
                                catch (Exception ex)
                                {
                                    this.loader.Logger.Log(this.logSrc, LogMessageType.Error,
                                        "Unable to create an instance of {0} in {1}, Error: {2}", 
                                        type.FullName, assembly.FullName, ex.Message);
                                }
                                // Stops after the match, so each type yields at most one instance.
                                break;
                            }
                        }
                    }
                    catch (TargetInvocationException tiex)
                    {
                        this.loader.Logger.Log(this.logSrc, LogMessageType.Error,
                            "Unable to get the interfaces of {0} in {1}, Error: {2}",
                            type.FullName, assembly.FullName, tiex.Message);
                    }
                }
            }
        }


        #endregion
    }
}
