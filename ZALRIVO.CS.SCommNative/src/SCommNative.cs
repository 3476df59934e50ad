/*
 * Loads a native SComm library chosen at run time and exposes its functions through
 * ISCommNativeClient. The constructor turns a file or directory argument into one SCommDll*.dll
 * path. It splices that path into the DllImport attributes of the C# source in dynClass, compiles
 * the source in memory with CodeDom and creates the resulting DynamicNativeClient. Every interface
 * method then forwards unchanged to that instance, except GetCallbackHandler, which builds a form
 * itself. The process working directory is shared state: it is switched around compilation and
 * instance creation, then restored.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using ZALRIVO.CS.SCommUtil;
using ZALRIVO.CS.SCommUtil.Interfaces;
using System.IO;
using ZALRIVO.CS.Core;
using ZALRIVO.CS.Core.Util;
using System.CodeDom.Compiler;
using System.Reflection;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.SCommNative {
    /// <summary>
    /// The constructor must finish before any call is made, because every forwarding method reads
    /// dynamicNativeClient, which is only assigned at the end of the constructor.
    /// </summary>
    public class SCommNativeClient : ISCommNativeClient {

        /// <summary>
        /// Holds the instance created from the in-memory assembly. Its native entry points are
        /// bound to the DLL path fixed when the source was compiled, so using another DLL means
        /// compiling again, as the constructor does.
        /// </summary>
        protected ISCommNativeClient dynamicNativeClient;

        /// <summary>
        /// Accepts either the full path of the DLL file or a directory that contains one. In both
        /// cases dllPath ends up holding a directory and filePath the DLL file.
        /// </summary>
        public SCommNativeClient(String dllPath) {
            // Only null is rejected here. Any other string goes on to the file test and, failing
            // that, to the directory search.
            if (dllPath == null) {
                throw new ArgumentException("Path to SComm DLL cannot be null");
            }
            // Drops one trailing double quote, so a value such as C:\Tools\" becomes C:\Tools\
            // before it is tested as a file or directory.
            if (dllPath.EndsWith("\"")) {
                dllPath = dllPath.Substring(0, dllPath.Length - 1);
            }

            String filePath = null;
            //try to open as file
            try {
                // The FileInfo constructor throws on malformed paths. The catch below turns that
                // into a fall-through to the directory search, which is given the same string.
                FileInfo dllFile = new FileInfo(dllPath);
                if (dllFile.Exists) {
                    //its a file
                    filePath = dllPath;
                    // From here on dllPath is the DLL's directory. It is later used as the working
                    // directory while the client instance is created.
                    dllPath = dllFile.DirectoryName;
                }
            }
            catch {
                // ignored
            }
            
            // Reached when the argument was not an existing file, so it is treated as a directory.
            if (filePath == null) {
                // Directory.GetFiles with a pattern searches only the top directory, not
                // subdirectories. A directory that does not exist makes it throw
                // DirectoryNotFoundException, which is not caught here.
                String[] dlls = Directory.GetFiles(dllPath, "SCommDll*.dll");
                if (dlls.Length == 0) {
                    throw new FileNotFoundException("No SCommDll*.dll found in specified path: " + dllPath);
                }
                // With several matches, such as SCommDll.dll and SCommDllOld.dll, the first entry
                // returned is taken. GetFiles does not promise any order.
                filePath = dlls[0];
            }

            // Compiling comes before the working directory is changed here, because
            // CompileDynmaicClient switches the directory itself and restores it on return.
            Assembly clientAssembly = CompileDynmaicClient(filePath);
            // This call sits outside the try. If the directory cannot be set, the exception
            // propagates and there is nothing to restore.
            String oldPwd = GetSetPwd(dllPath);
            try {
                // The type name must match the namespace and class declared in dynClass. The cast
                // succeeds because that class implements ISCommNativeClient.
                dynamicNativeClient = (ISCommNativeClient)clientAssembly.CreateInstance("ZALRIVO.CS.SCommNative.DynamicNativeClient");
            } finally {
                // Runs even when CreateInstance or the cast throws, so the caller's working
                // directory comes back in every case once it has been changed.
                SaveSetPwd(oldPwd);
            }
        }

        /// <summary>
        /// Produces an assembly whose DynamicNativeClient binds each SComm entry point to dllPath.
        /// Compiler errors make it throw InvalidOperationException, so the constructor never
        /// receives an assembly that failed to build.
        /// </summary>
        static Assembly CompileDynmaicClient(String dllPath) {
            CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp");
            CompilerParameters compilerParams = new CompilerParameters();
            // The dynamic source uses types from these assemblies, such as SCommComStatus and
            // ISCommNativeClient. Apart from the system ones, they are named by bare file name.
            compilerParams.ReferencedAssemblies.Add("System.dll");
            compilerParams.ReferencedAssemblies.Add("Core.dll");
            compilerParams.ReferencedAssemblies.Add("SCommUtil.dll");
            compilerParams.ReferencedAssemblies.Add("SCommNative.dll");
            compilerParams.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            // The assembly is used only through CompiledAssembly, so no output path is set.
            compilerParams.GenerateInMemory = true;
            // Warnings do not stop the build. Only errors are checked after compiling.
            compilerParams.TreatWarningsAsErrors = false;

            // insert the DLL path into the dynamic class source
            String code = dynClass.Replace("__SCOMMDLL__", dllPath);

            // relevant for assembly loading
            String appPath = Core.Util.Environment.AppPath;
            // The application path becomes the working directory while the compiler runs, so the
            // bare reference names such as Core.dll are looked up there.
            String oldPwd = GetSetPwd(appPath);
            // The DLL path sits inside verbatim string literals in the source, so backslashes in a
            // Windows path need no escaping.
            CompilerResults results = provider.CompileAssemblyFromSource(compilerParams, code);
            // Restored before the error check, so a compile that reports errors still leaves the
            // working directory as it was.
            SaveSetPwd(oldPwd);
            
            if (results.Errors.HasErrors) {
                // The message starts with a heading and then gets each compiler error on its own
                // line, so every error reaches the exception text.
                StringBuilder errors = new StringBuilder("Compiling the dynamic native client failed:");
                foreach (CompilerError error in results.Errors) {
                    errors.AppendLine().Append(error.ToString());
                }
                throw new InvalidOperationException(errors.ToString());
            }
            // Reached only when the compile reported no errors.
            return results.CompiledAssembly;
        }

        /// <summary>
        /// Returns the previous working directory so that the caller can hand it to SaveSetPwd
        /// later. SetCurrentDirectory throws if newPwd does not exist. The working directory
        /// belongs to the whole process, so other threads see the change until it is restored.
        /// </summary>
        static String GetSetPwd(String newPwd) {
            String oldPwd = System.IO.Directory.GetCurrentDirectory();
            System.IO.Directory.SetCurrentDirectory(newPwd);
            return oldPwd;
        }

        /// <summary>
        /// Failures are swallowed so that this cleanup, which runs in a finally block, never
        /// replaces an exception already in flight. On failure the working directory simply stays
        /// as it is.
        /// </summary>
        static void SaveSetPwd(String pwd) {
            try {
                System.IO.Directory.SetCurrentDirectory(pwd);
            }
            catch {
                // ignored
            }
        }

        /// <summary>
        /// In the dynamic client the open data is converted to INTPcdOpenData for the native call
        /// and copied back into ioOpenData afterwards. ioPcdConn is passed by reference so the
        /// library can set it. As in every dynamic method, any exception from the call, for example
        /// a missing library or entry point, is returned as DRV_SCOMMDLL_NOTAVAILABLE instead of
        /// being thrown.
        /// </summary>
        public SCommComStatus PcdConnectChannel(ref int ioPcdConn, ref SCommPcdOpenData ioOpenData, UInt32 wFlags, IntPtr hCallbackWnd) {
            return dynamicNativeClient.PcdConnectChannel(ref ioPcdConn, ref ioOpenData, wFlags, hCallbackWnd);
        }

        /// <summary>
        /// Same conversion and copy-back of the open data as PcdConnectChannel, but routed to the
        /// PcdComOpen entry point.
        /// </summary>
        public SCommComStatus PcdComOpen(ref int ioPcdConn, ref SCommPcdOpenData ioOpenData, UInt32 wFlags, IntPtr hCallbackWnd) {
            return dynamicNativeClient.PcdComOpen(ref ioPcdConn, ref ioOpenData, wFlags, hCallbackWnd);
        }

        /// <summary>
        /// The connection handle is passed by value here, so nothing comes back except the status.
        /// </summary>
        public SCommComStatus PcdComClose(int ioPcdConn, UInt32 wFlags, IntPtr hCallbackWnd) {
            return dynamicNativeClient.PcdComClose(ioPcdConn, wFlags, hCallbackWnd);
        }

        /// <summary>
        /// The dynamic client presets lpStatus to PCD_BADSTAT before the call. A caught exception
        /// therefore leaves the caller with that value.
        /// </summary>
        public SCommComStatus PcdRdStatus(int PcdConn, uint Cpu, out SCommPCDStatus lpStatus) {
            return dynamicNativeClient.PcdRdStatus(PcdConn, Cpu, out lpStatus);
        }

        /// <summary>
        /// The dynamic client hands the library a StringBuilder with capacity 10 and returns its
        /// text. If the call throws, lpszVersion stays null.
        /// </summary>
        public SCommComStatus PcdRdVersion(int PcdConn, out string lpszVersion) {
            return dynamicNativeClient.PcdRdVersion(PcdConn, out lpszVersion);
        }

        /// <summary>
        /// The dynamic client allocates Count elements before the call, for example Int32[4] for
        /// Count 4, and the library fills the array in place. A Count of 0 yields an empty array.
        /// </summary>
        public SCommComStatus PcdRdRTC(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, out Int32[] oData) {
            return dynamicNativeClient.PcdRdRTC(PcdConn, Type, Address, Count, out oData);
        }

        /// <summary>
        /// iData goes to the library as given. Count and the array length are not compared before
        /// the call.
        /// </summary>
        public SCommComStatus PcdWrRTC(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, Int32[] iData) {
            return dynamicNativeClient.PcdWrRTC(PcdConn, Type, Address, Count, iData);
        }

        /// <summary>
        /// Same pattern as PcdRdRTC, with a char array of Count elements allocated before the
        /// native call.
        /// </summary>
        public SCommComStatus PcdRdIOF(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, out Char[] oData) {
            return dynamicNativeClient.PcdRdIOF(PcdConn, Type, Address, Count, out oData);
        }

        /// <summary>
        /// The char array is marshaled in and out, so the library can write into the caller's array
        /// as well as read it.
        /// </summary>
        public SCommComStatus PcdWrOF(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, char[] oData) {
            return dynamicNativeClient.PcdWrOF(PcdConn, Type, Address, Count, oData);
        }

        /// <summary>
        /// The dynamic client passes a freshly constructed SCommPcdClock by reference for the
        /// library to fill. After a caught exception the caller receives that unfilled clock.
        /// </summary>
        public SCommComStatus PcdRdClock(int PcdConn, out SCommPcdClock lpClock) {
            return dynamicNativeClient.PcdRdClock(PcdConn, out lpClock);
        }

        /// <summary>
        /// The clock is handed to the native PcdWrClock by reference and the status is returned.
        /// </summary>
        public SCommComStatus PcdWrClock(int PcdConn, SCommPcdClock lpClock) {
            return dynamicNativeClient.PcdWrClock(PcdConn, lpClock);
        }

        /// <summary>
        /// lpLength sets the StringBuilder capacity, so 32 gives a 32-character buffer, and the
        /// library may update lpLength through the reference. The cast to int is unchecked, so
        /// values above int.MaxValue turn negative, the StringBuilder constructor throws and the
        /// result is DRV_SCOMMDLL_NOTAVAILABLE.
        /// </summary>
        public SCommComStatus PcdRdTextChar(int aPcdConn, UInt32 Number, UInt32 Offset, ref UInt32 lpLength, out string lpszText) {
            return dynamicNativeClient.PcdRdTextChar(aPcdConn, Number, Offset, ref lpLength, out lpszText);
        }

        /// <summary>
        /// Number, Offset, Length and the text go to the library unchanged.
        /// </summary>
        public SCommComStatus PcdWrTextChar(int aPcdConn, UInt32 Number, UInt32 Offset, UInt32 Length, string lpszText) {
            return dynamicNativeClient.PcdWrTextChar(aPcdConn, Number, Offset, Length, lpszText);
        }

        /// <summary>
        /// The array is sized from lpItems before the call, for example 8 items gives Int32[8].
        /// lpItems is then passed by reference, so the library can report a different count.
        /// </summary>
        public SCommComStatus PcdRdDBItem(int aPcdConn, UInt32 Number, UInt32 Item, ref UInt32 lpItems, out Int32[] lpData) {
            return dynamicNativeClient.PcdRdDBItem(aPcdConn, Number, Item, ref lpItems, out lpData);
        }

        /// <summary>
        /// nItems and the length of lpData are passed separately and are not compared here.
        /// </summary>
        public SCommComStatus PcdWrDBItem(int aPcdConn, UInt32 Number, UInt32 Item, UInt32 nItems, Int32[] lpData) {
            return dynamicNativeClient.PcdWrDBItem(aPcdConn, Number, Item, nItems, lpData);
        }

        /// <summary>
        /// Allocates Count Int32 values before the call, the same way as PcdRdRTC.
        /// </summary>
        public SCommComStatus PcdRdBlockSize(int aPcdConn, UInt32 BlockType, UInt32 BlockNumber, UInt32 Count, out Int32[] oData) {
            return dynamicNativeClient.PcdRdBlockSize(aPcdConn, BlockType, BlockNumber, Count, out oData);
        }

        /// <summary>
        /// lpAidNumber is preset to 0. The library writes into the caller's existing lpDestData
        /// array in place, and the array reference itself is not replaced. lpDestSize is passed by
        /// reference in both directions.
        /// </summary>
        public SCommComStatus PcdWebServerSComm(int aPcdConn, UInt32 RidNumber, UInt32 PackN, byte[] lpSrcData, UInt32 SrcSize, out UInt32 lpAidNumber, ref byte[] lpDestData, ref UInt32 lpDestSize) {
            return dynamicNativeClient.PcdWebServerSComm(aPcdConn, RidNumber, PackN, lpSrcData, SrcSize, out lpAidNumber, ref lpDestData, ref lpDestSize);
        }

        /// <summary>
        /// The flag is marshaled as a four-byte Win32 BOOL, as set by UnmanagedType.Bool in the
        /// dynamic declaration.
        /// </summary>
        public SCommComStatus PcdComUnloadDrv(bool bUnloadOnLastClose) {
            return dynamicNativeClient.PcdComUnloadDrv(bUnloadOnLastClose);
        }

        /// <summary>
        /// Not forwarded, because DynamicNativeClient returns null for this call. The callback form
        /// is created here, bound to the given uiContext.
        /// </summary>
        public ISCommCallbackHandler GetCallbackHandler(ITaskRunner uiContext) {
            return SCommNativeCallbackHandlerForm.CreateCallbackForm(uiContext);
        }

        /// <summary>
        /// Source of the dynamically compiled native client.
        /// Uses ' instead of ", which is replaced before compiling.
        /// </summary>
        private static String dynClass = @" 
        
        using System;
        using System.Text;
        using System.Runtime.InteropServices;
        using ZALRIVO.CS.SCommUtil;
        using ZALRIVO.CS.SCommUtil.Interfaces;
        using ZALRIVO.CS.Core.Interfaces.Loader;
 
        namespace ZALRIVO.CS.SCommNative {
            public class DynamicNativeClient : ISCommNativeClient {

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdConnectChannel')]
                private static extern SCommComStatus SPcdConnectChannel(ref int ioPcdConn, ref INTPcdOpenData ioOpenData, UInt32 wFlags, IntPtr hCallbackWnd);

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdComOpen')]
                private static extern SCommComStatus SPcdComOpen(ref int ioPcdConn, ref INTPcdOpenData ioOpenData, UInt32 wFlags, IntPtr hCallbackWnd);

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdComClose')]
                private static extern SCommComStatus SPcdComClose(int ioPcdConn, UInt32 wFlags, IntPtr hCallbackWnd);

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdRdStatus')]
                private static extern SCommComStatus SPcdRdStatus(int PcdConn, UInt32 Cpu, out SCommPCDStatus lpStatus);

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdRdVersion')]
                private static extern SCommComStatus SPcdRdVersion(int PcdConn, StringBuilder lpszVersion);

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdRdRTC')]
                private static extern SCommComStatus SPcdRdRTC(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, [In, Out] Int32[] oData);

                [DllImport(@'__SCOMMDLL__', EntryPoint='PcdWrRTC')]
                private static extern SCommComStatus SPcdWrRTC(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, [In, Out] Int32[] iData);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdRdIOF')]
                private static extern SCommComStatus SPcdRdIOF(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, [In, Out] char[] oData);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdWrOF')]
                private static extern SCommComStatus SPcdWrOF(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, [In, Out] char[] oData);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdRdClock')]
                private static extern SCommComStatus SPcdRdClock(int PcdConn, ref SCommPcdClock lpClock);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdWrClock')]
                private static extern SCommComStatus SPcdWrClock(int aPcdConn, ref SCommPcdClock lpClock);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdRdTextChar')]
                private static extern SCommComStatus SPcdRdTextChar(int aPcdConn, UInt32 Number, UInt32 Offset, ref UInt32 lpLength, StringBuilder lpszText);
                
                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdWrTextChar')]
                private static extern SCommComStatus SPcdWrTextChar(int aPcdConn, UInt32 Number, UInt32 Offset, UInt32 Length, string lpszText);
                
                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdRdDBItem')]
                private static extern SCommComStatus SPcdRdDBItem(int aPcdConn, UInt32 Number, UInt32 Item, ref UInt32 lpItems, [In, Out] Int32[] lpData);
                
                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdWrDBItem')]
                private static extern SCommComStatus SPcdWrDBItem(int aPcdConn, UInt32 Number, UInt32 Item, UInt32 nItems, [In, Out] Int32[] lpData);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdRdBlockSize')]
                private static extern SCommComStatus SPcdRdBlockSize(int aPcdConn, UInt32 BlockType, UInt32 BlockNumber, UInt32 Count, [In, Out] Int32[] oData);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdWebServerSComm')]
                private static extern SCommComStatus SPcdWebServerSComm(int aPcdConn, UInt32 RidNumber, UInt32 PackN, [In, Out] byte[] lpSrcData, UInt32 SrcSize, out UInt32 lpAidNumber, [In, Out] byte[] lpDestData, ref UInt32 lpDestSize);

                [DllImport(@'__SCOMMDLL__', EntryPoint = 'PcdComUnloadDrv')]
                private static extern SCommComStatus SPcdComUnloadDrv([MarshalAs(UnmanagedType.Bool)] bool bUnloadOnLastClose);

                public SCommComStatus PcdConnectChannel(ref int ioPcdConn, ref SCommPcdOpenData ioOpenData, UInt32 wFlags, IntPtr hCallbackWnd) {
                    SCommComStatus aResult;
                    try {
                        INTPcdOpenData aINTPcdOpenData = new INTPcdOpenData(ioOpenData);
                        aResult = SPcdConnectChannel(ref ioPcdConn, ref aINTPcdOpenData, wFlags, hCallbackWnd);
                        ioOpenData = aINTPcdOpenData;
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }


                public SCommComStatus PcdComOpen(ref int ioPcdConn, ref SCommPcdOpenData ioOpenData, UInt32 wFlags, IntPtr hCallbackWnd) {
                    SCommComStatus aResult;
                    try {
                        INTPcdOpenData aINTPcdOpenData = new INTPcdOpenData(ioOpenData);
                        aResult = SPcdComOpen(ref ioPcdConn, ref aINTPcdOpenData, wFlags, hCallbackWnd);
                        ioOpenData = aINTPcdOpenData;
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdComClose(int ioPcdConn, UInt32 wFlags, IntPtr hCallbackWnd) {
                    SCommComStatus aResult;
                    try {
                        aResult = SPcdComClose(ioPcdConn, wFlags, hCallbackWnd);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdStatus(int PcdConn, UInt32 Cpu, out SCommPCDStatus lpStatus) {
                    SCommComStatus aResult;
                    lpStatus = SCommPCDStatus.PCD_BADSTAT;
                    try {
                        aResult = SPcdRdStatus(PcdConn, Cpu, out lpStatus);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdVersion(int PcdConn, out string lpszVersion) {
                    SCommComStatus aResult;
                    lpszVersion = null;
                    try {
                        StringBuilder aVersion = new StringBuilder(10);
                        aResult = SPcdRdVersion(PcdConn, aVersion);
                        lpszVersion = aVersion.ToString();
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdRTC(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, out Int32[] oData) {
                    SCommComStatus aResult;
                    oData = null;
                    try {
                        oData = new Int32[Count];
                        aResult = SPcdRdRTC(PcdConn, Type, Address, Count, oData);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdWrRTC(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, Int32[] iData) {
                    SCommComStatus aResult; 
                    try {
                        aResult = SPcdWrRTC(PcdConn, Type, Address, Count, iData);
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdIOF(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, out char[] oData) {
                    SCommComStatus aResult;
                    oData = null;
                    try {
                        oData = new char[Count];
                        aResult = SPcdRdIOF(PcdConn, Type, Address, Count, oData);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdWrOF(int PcdConn, UInt32 Type, UInt32 Address, UInt32 Count, char[] oData) {
                    SCommComStatus aResult; 
                    try {
                        aResult = SPcdWrOF(PcdConn, Type, Address, Count, oData);
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdClock(int PcdConn, out SCommPcdClock lpClock) {
                    SCommComStatus aResult;
                    lpClock = new SCommPcdClock();
                    try {
                        lpClock = new SCommPcdClock();
                        aResult = SPcdRdClock(PcdConn, ref lpClock);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdWrClock(int PcdConn, SCommPcdClock lpClock) {
                    SCommComStatus aResult; 
                    try {
                        aResult = SPcdWrClock(PcdConn, ref lpClock);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdTextChar(int aPcdConn, UInt32 Number, UInt32 Offset, ref UInt32 lpLength, out string lpszText){
                    SCommComStatus aResult;
                    lpszText = null;
                    try {
                        StringBuilder aText = new StringBuilder((int)lpLength);
                        aResult = SPcdRdTextChar(aPcdConn, Number, Offset, ref lpLength, aText);
                        lpszText = aText.ToString();
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdWrTextChar(int aPcdConn, UInt32 Number, UInt32 Offset, UInt32 Length, string lpszText) {
                    SCommComStatus aResult; 
                    try {
                        aResult = SPcdWrTextChar(aPcdConn, Number, Offset, Length, lpszText);
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdDBItem(int aPcdConn, UInt32 Number, UInt32 Item, ref UInt32 lpItems, out Int32[] lpData) {
                    SCommComStatus aResult;
                    lpData = null;
                    try {
                        lpData = new Int32[lpItems];
                        aResult = SPcdRdDBItem(aPcdConn, Number, Item, ref lpItems, lpData);
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdWrDBItem(int aPcdConn, UInt32 Number, UInt32 Item, UInt32 nItems, Int32[] lpData) {
                    SCommComStatus aResult; 
                    try {
                        aResult = SPcdWrDBItem(aPcdConn, Number, Item, nItems, lpData);
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdRdBlockSize(int aPcdConn, UInt32 BlockType, UInt32 BlockNumber, UInt32 Count, out Int32[] oData)
                {
                    SCommComStatus aResult;
                    oData = null;
                    try {
                        oData = new Int32[Count];
                        aResult = SPcdRdBlockSize(aPcdConn, BlockType, BlockNumber, Count, oData);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdWebServerSComm(int aPcdConn, UInt32 RidNumber, UInt32 PackN, byte[] lpSrcData, UInt32 SrcSize, out UInt32 lpAidNumber, ref byte[] lpDestData, ref UInt32 lpDestSize) {
                    SCommComStatus aResult;
                    lpAidNumber = 0;
                    try {
                        aResult = SPcdWebServerSComm(aPcdConn, RidNumber, PackN, lpSrcData, SrcSize, out lpAidNumber, lpDestData, ref lpDestSize);
                    } catch {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public SCommComStatus PcdComUnloadDrv(bool bUnloadOnLastClose) {
                    SCommComStatus aResult; 
                    try {
                        aResult = SPcdComUnloadDrv(bUnloadOnLastClose);
                    } catch  {
                        aResult = SCommComStatus.DRV_SCOMMDLL_NOTAVAILABLE;
                    }
                    return aResult;
                }

                public ISCommCallbackHandler GetCallbackHandler(ITaskRunner uiContext) {
                    return null;
                }
            } 
        }".Replace('\'', '"');
    }
}
