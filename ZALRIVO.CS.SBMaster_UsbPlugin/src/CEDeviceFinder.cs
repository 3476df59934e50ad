/*
 * Enumerates the Windows CE Device Manager entries registered under one device interface GUID and
 * turns each into a managed DevMgrDeviceInformation. It also provides CEDeviceName, a sortable
 * device name built from a short legacy name, a full name, or both. FindByGUID drives the native
 * search: FindFirstDevice, then FindNextDevice until it returns false, then FindClose. A single
 * unmanaged buffer receives every result in turn. ReadDeviceInfo unpacks each record from that
 * buffer at fixed byte offsets, and GetString decodes its fixed-width UTF-16 name fields.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using ZALRIVO.CS.WinCEHelper;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    /// <summary>
    /// Wraps FindFirstDevice, FindNextDevice and FindClose
    /// </summary>
    public class CEDeviceFinder
    {
        /// <summary>
        /// Handle value returned by FindFirstDevice when the search could not be started.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// we may as well not marshal when we aren't going to pass any parameters
        /// so this is the size we expect DEVMGR_DEVICE_INFORMATION struct to be.
        /// </summary>
        private const uint DEV_MGR_DI_SIZE = 1584;

        /// <summary>
        /// Width, in UTF-16 characters, of each of the three long name fields. With three 4-byte
        /// fields and the 6-character legacy name, the record is 12 + 6*2 + 3*260*2 = 1584 bytes,
        /// which equals DEV_MGR_DI_SIZE.
        /// </summary>
        const int MAX_PATH = 260;
        ///<summary>
        ///Specifies what type ot device search to use.
        ///</summary>
        private enum DeviceSearchType
        {
            ///<summary>Search by the device's legacy name.</summary>
            DeviceSearchByLegacyName,
            ///<summary>Search by the device's full name.</summary>
            DeviceSearchByDeviceName,
            ///<summary>Search for devices on a particular bus.</summary>
            DeviceSearchByBusName,
            ///<summary>Search for devices with a particular device interface GUID.</summary>
            DeviceSearchByGuid,
            ///<summary>Search for child devices of a given parent device.</summary>
            DeviceSearchByParent
        };

        /// <summary>
        /// Searches for the first device matching the specified search type. 
        /// </summary>
        /// <param name="searchType">Specifies what type ot device search to use.</param>
        /// <param name="pvSearchParam">Pointer to the search parameter. 
        /// If searchType = DeviceSearchByLegacyName, this is a pointer to a NULL-terminated UNICODE string. 
        /// Example: L"COM1:". For all other search types, this is a pointer to a GUID structure.</param>
        /// <param name="pdi">Pointer to a DEVMGR_DEVICE_INFORMATION structure to receive the result of the device search.
        /// The dwSize field of this structure must be initialized to the size of the structure before calling FindFirstDevice. 
        /// The hDevice and hParentDevice members are valid, and the associated reference counts on these handles are incremented.</param>
        /// <returns>
        /// If the method succeeds, the return value is a handle that can be passed 
        /// to FindNextDevice to find subsequent devices or FindClose to close the handle.
        /// If the method fails, the return value is INVALID_HANDLE_VALUE. To retrieve extended error information, call GetLastError.
        /// </returns>
        [DllImport("CoreDll.dll", EntryPoint = "FindFirstDevice", SetLastError = true)]
        private static extern IntPtr FindFirstDevice(DeviceSearchType searchType,
                                                     IntPtr pvSearchParam,
                                                     IntPtr pdi);

        /// <summary>
        /// Retrieves the next device matching the search type specified in a previous call to FindFirstDevice.
        /// </summary>
        /// <param name="handle">Handle that was returned by a previous call to FindFirstDevice. 
        /// This handle is not thread-safe.</param>
        /// <param name="pdi">Pointer to a DEVMGR_DEVICE_INFORMATION structure to receive the result of the device search. 
        /// dwSize must be initialized to the size of the structure before calling FindFirstDevice. 
        /// The hDevice and hParentDevice members are valid, and the associated reference counts on these handles are incremented.</param>
        /// <returns>
        /// If the method succeeds, the return value is nonzero and pdi specifies the next device matching the search type specified in a 
        /// previous call to FindFirstDevice. If there are no more devices to enumerate, the method returns FALSE and GetLastError 
        /// returns ERROR_NO_MORE_ITEMS.
        /// If the method fails, the return value is 0. To retrieve extended error information, call GetLastError.
        /// </returns>
        [DllImport("CoreDll.dll", EntryPoint = "FindNextDevice", SetLastError = true)]
        private static extern bool FindNextDevice(IntPtr handle, IntPtr pdi);

        /// <summary>
        /// Closes the handle returned by a previous call to FindFirstDevice.
        /// </summary>
        /// <param name="handle">Handle that was returned by a previous call to FindFirstDevice. 
        /// This handle is not thread-safe.</param>
        /// <returns> If the method succeeds, the return value is nonzero. 
        /// If the method fails, the return value is 0. To retrieve extended error information, call GetLastError.
        /// </returns>
        [DllImport("CoreDll.dll", EntryPoint = "FindClose", SetLastError = true)]
        private static extern bool FindClose(IntPtr handle);

        /// <summary>
        /// Returns all devices with specific GUID.
        /// </summary>
        /// <param name="guid">GUID to find.</param>
        /// <returns></returns>
        public static DevMgrDeviceInformation[] FindByGUID(GUID guid)
        {


            // Holds one managed record per matching device, each read out of the shared buffer
            // before the next search call overwrites it.
            ArrayList ret = new ArrayList();
            // The GUID is copied into unmanaged local memory so its address can be passed as
            // pvSearchParam. Both return paths free it.
            IntPtr pGuid = MarshalEx.AllocHLocal(MarshalEx.SizeOf(guid));
            MarshalEx.StructureToPtr((object)guid, pGuid, false);

            // These fields are filled so StructureToPtr has values to write. The important one is
            // dwSize, which FindFirstDevice requires to be set before the call.
            DevMgrDeviceInformation DMDI = new DevMgrDeviceInformation();
            DMDI.deviceKey = "";
            DMDI.deviceName = "";
            DMDI.busName = "";
            DMDI.legacyName = "";
            DMDI.dwSize = DEV_MGR_DI_SIZE;

            // This one buffer receives the first match and is then overwritten by every
            // FindNextDevice call.
            IntPtr pDMDI = MarshalEx.AllocHLocal(DEV_MGR_DI_SIZE);
            MarshalEx.StructureToPtr((object)DMDI, pDMDI, false);

            IntPtr hFind = FindFirstDevice(DeviceSearchType.DeviceSearchByGuid, pGuid, pDMDI);

            // The returned handle is compared as a 32-bit value against -1 to detect a search that
            // never started.
            if (hFind.ToInt32() == INVALID_HANDLE_VALUE)
            {
                Int32 err = 0;

                // error 18 means no devices were found for this guid.
                err = (Int32)MarshalEx.GetLastWin32Error();
                // Any other error code is logged. In every failure case both buffers are freed and
                // an empty array is returned instead of throwing.
                if (err != 18)
                {
                    SBUtils.Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Error,
                        "UsbPlugin CEDeviceFinder: Error while starting the search. Error Code: " + err.ToString());
                }

                MarshalEx.FreeHLocal(pDMDI);
                MarshalEx.FreeHLocal(pGuid);
                return new DevMgrDeviceInformation[] { };
            }

            // loop through the results
            do
            {
                // The body runs before the first FindNextDevice call because FindFirstDevice has
                // already written the first match into the buffer. The loop ends whenever
                // FindNextDevice returns false, and running out of items is not told apart from a
                // failure.
                DMDI = ReadDeviceInfo(pDMDI);
                ret.Add(DMDI);

            } while (FindNextDevice(hFind, pDMDI));

            // The search handle is closed before the buffer it wrote into is freed.
            FindClose(hFind);

            MarshalEx.FreeHLocal(pDMDI);
            MarshalEx.FreeHLocal(pGuid);

            // Passing the element type makes ToArray produce a typed array that can be cast. DMDI
            // is non-null here because the loop body ran at least once.
            return (DevMgrDeviceInformation[])ret.ToArray(DMDI.GetType());
        }

        /// <summary>
        /// Builds the record by reading raw bytes at fixed offsets rather than marshalling the
        /// whole structure. Each handle is read as 4 bytes, so the offsets follow a 32-bit pointer
        /// layout.
        /// </summary>
        private static DevMgrDeviceInformation ReadDeviceInfo(IntPtr pDI)
        {
            DevMgrDeviceInformation DMDI = new DevMgrDeviceInformation();
            int offset = 0;

            DMDI.dwSize = MarshalEx.ReadUInt32(pDI, offset);
            offset += 4;
            DMDI.hDevice = MarshalEx.ReadIntPtr(pDI, offset);
            offset += 4;
            DMDI.hParentDevice = MarshalEx.ReadIntPtr(pDI, offset);
            offset += 4;

            // The offset is 12 at this point. The legacy name takes 12 bytes (offsets 12–23). Then
            // each MAX_PATH field takes 520 bytes: deviceKey 24–543, deviceName 544–1063 and
            // busName 1064–1583, ending at 1584.
            DMDI.legacyName = GetString(pDI, ref offset, 6);
            DMDI.deviceKey = GetString(pDI, ref offset, MAX_PATH);
            DMDI.deviceName = GetString(pDI, ref offset, MAX_PATH);
            DMDI.busName = GetString(pDI, ref offset, MAX_PATH);

            // Only the legacy and full names are logged, at debug level.
            SBUtils.Globals.Logger.Log(Core.Interfaces.Logger.LogMessageType.Debug,
                "UsbPlugin CEDeviceFinder.ReadDeviceInfo: LegacyName: {0}, Name:{1}",
                DMDI.legacyName, DMDI.deviceName);

            return DMDI;
        }

        /// <summary>
        /// Reads cnt UTF-16 code units (cnt*2 bytes) starting at offs. It advances offs by the full
        /// field width whatever the string length, so the next field starts in the right place. The
        /// string ends at the first NUL. For example, cnt 6 reads 12 bytes and moves offs from
        /// 12 to 24.
        /// </summary>
        private static string GetString(IntPtr ptr, ref int offs, int cnt)
        {
            byte[] name = new byte[cnt * 2];
            name = MarshalEx.ReadByteArray(ptr, offs, cnt * 2);
            offs += (cnt * 2);

            return System.Text.Encoding.Unicode.GetString(name, 0, cnt * 2).Split('\0')[0];
        }
    }

    /// <summary>
    /// A device name on a WinCE device.
    /// </summary>
    public class CEDeviceName : IDeviceName
    {
        /// <summary>
        /// The single-argument constructor sets exactly one of these two fields. The two-argument
        /// constructor can set both or neither.
        /// </summary>
        string legacyName;
        string fullName;

        /// <summary>
        /// Gets the name of this device.
        /// </summary>
        /// <value></value>
        public override string Name
        {
            get
            {
                // Prefers the legacy name whenever it is non-null and otherwise falls back to the
                // full name. The result is null only when both fields are null.
                if (legacyName != null)
                {
                    return legacyName;
                }
                return fullName;
            }
        }

        /// <summary>
        /// Gets the full name of the device.
        /// </summary>
        /// <value>The name of the device.</value>
        public string DeviceName
        {
            get
            {
                return fullName;
            }
        }

        /// <summary>
        /// Gets the legacy name of the device.
        /// </summary>
        /// <value>The name of the legacy.</value>
        public string LegacyName
        {
            get
            {
                return legacyName;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CEDeviceName"/> class.
        /// </summary>
        /// <param name="name">The legacy name of the device.</param>
        public CEDeviceName(string name)
        {
            // Classifies the name by length alone. Up to 5 characters counts as a legacy name, so
            // "COM1:" (length 5) is stored as legacy; anything longer is stored as the full name.
            // A null name throws NullReferenceException at this line.
            if (name.Length > 5)
            {
                this.fullName = name;
            }
            else
            {
                this.legacyName = name;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CEDeviceName"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the device.</param>
        /// <param name="legacyName">The legacy name of the device.</param>
        public CEDeviceName(string fullName, string legacyName)
        {
            // Both values are stored as given. When legacyName is non-null, Name returns it rather
            // than fullName.
            this.fullName = fullName;
            this.legacyName = legacyName;
        }

        /// <summary>
        /// Compares to another object of the same type.
        /// </summary>
        /// <param name="obj">The object this object should compare to.</param>
        /// <returns></returns>
        public override int CompareTo(object obj)
        {
            if (obj is CEDeviceName)
            {
                CEDeviceName newnameobj = (CEDeviceName)obj;
                // Orders by Name using the culture-sensitive string.CompareTo. A null Name on this
                // object throws NullReferenceException, while a null Name on the other object
                // makes this one sort after it (the result is 1).
                return this.Name.CompareTo(newnameobj.Name);
            }
            else
            {
                throw new ArgumentException("object is not a Temperature");
            }
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"></see> that represents the current <see cref="T:System.Object"></see>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"></see> that represents the current <see cref="T:System.Object"></see>.
        /// </returns>
        public override string ToString()
        {
            // A null field is concatenated as an empty string, so this never throws.
            return "Device (Full name: " + fullName + " legacy name: " + legacyName + ")";
        }
    }
}
