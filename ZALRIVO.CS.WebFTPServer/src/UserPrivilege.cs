/*
 * Holds one privilege entry of a user: a directory path relative to the served root, one flag for
 * each action that WebFTPServerAccountManagement checks, and whether the entry also covers
 * subdirectories. The constructor fills these from a JSON object with the keys Directory,
 * CanBrowse, CanPush, CanGet, CanDel, CanMkDir, CanRmDir and Recursive. An absent key keeps its
 * default of null or false, so an entry grants nothing the JSON does not set. Each value can also
 * be changed later through its setter.
 */
using System;
using ZALRIVO.CS.WebFTPServer.Interfaces;
using ZALRIVO.CS.Utils.Data.Json;

namespace ZALRIVO.CS.WebFTPServer
{
    public class UserPrivilege : IUserPrivilege
    {
        /// <summary>
        /// Stays null when the JSON has no Directory key; CheckGrantAccess turns null into the
        /// empty path, which it applies to every requested directory.
        /// </summary>
        private string rootRelativePath = null;
        
        private bool canBrowseDirectory = false;
        
        private bool canPushFile = false;
        
        private bool canGetFile = false;
        
        private bool canDeleteFile = false;
        
        private bool canCreateDirectory = false;
        
        private bool canDeleteDirectory = false;
        
        /// <summary>
        /// When false, CheckGrantAccess uses the entry only when the requested directory equals
        /// RootRelativePath exactly.
        /// </summary>
        private bool useRecursive = false;

        public UserPrivilege(JsonData iUserPrivilegeJsonData)
        {
            // A value that is not an object, such as an array or string, throws
            // InvalidCastException; nothing in the privilege lookup catches it, so it reaches the
            // caller.
            if (!iUserPrivilegeJsonData.IsObject)
            {
                throw new InvalidCastException("invalid Json struction");
            }
            IJsonWrapper jsonValue;
            // Each key is tested on its own, so the JSON may hold any subset in any order, and
            // other keys are ignored.
            if (iUserPrivilegeJsonData.HasProperty("Directory"))
            {
                jsonValue = iUserPrivilegeJsonData["Directory"];
                rootRelativePath = jsonValue.GetString();
            }
            if (iUserPrivilegeJsonData.HasProperty("CanBrowse"))
            {
                jsonValue = iUserPrivilegeJsonData["CanBrowse"];
                canBrowseDirectory = jsonValue.GetBoolean();
            }

            if (iUserPrivilegeJsonData.HasProperty("CanPush"))
            {
                jsonValue = iUserPrivilegeJsonData["CanPush"];
                canPushFile = jsonValue.GetBoolean();
            }
            if (iUserPrivilegeJsonData.HasProperty("CanGet"))
            {
                jsonValue = iUserPrivilegeJsonData["CanGet"];
                canGetFile = jsonValue.GetBoolean();
            }
            if (iUserPrivilegeJsonData.HasProperty("CanDel"))
            {
                jsonValue = iUserPrivilegeJsonData["CanDel"];
                canDeleteFile = jsonValue.GetBoolean();
            }
            if (iUserPrivilegeJsonData.HasProperty("CanMkDir"))
            {
                jsonValue = iUserPrivilegeJsonData["CanMkDir"];
                canCreateDirectory = jsonValue.GetBoolean();
            }
            if (iUserPrivilegeJsonData.HasProperty("CanRmDir"))
            {
                jsonValue = iUserPrivilegeJsonData["CanRmDir"];
                canDeleteDirectory = jsonValue.GetBoolean();
            }
            if (iUserPrivilegeJsonData.HasProperty("Recursive"))
            {
                jsonValue = iUserPrivilegeJsonData["Recursive"];
                useRecursive = jsonValue.GetBoolean();
            }
        }

        public string RootRelativePath
        {
            get
            {
                return rootRelativePath;
            }
            // CheckGrantAccess sets this to the empty string when it is null.
            set
            {
                rootRelativePath = value;
            }
        }
        
        public bool CanBrowseDirectory
        {
            get
            {
                return canBrowseDirectory;
            }
            set
            {
                canBrowseDirectory = value;
            }
        }
        
        public bool CanPushFile
        {
            get
            {
                return canPushFile;
            }
            set
            {
                canPushFile = value;
            }
        }
        
        public bool CanGetFile
        {
            get
            {
                return canGetFile;
            }
            set
            {
                canGetFile = value;
            }
        }
        
        public bool CanDeleteFile
        {
            get
            {
                return canDeleteFile;
            }
            set
            {
                canDeleteFile = value;
            }
        }
        
        public bool CanCreateDirectory
        {
            get
            {
                return canCreateDirectory;
            }
            set
            {
                canCreateDirectory = value;
            }
        }
        
        public bool CanDeleteDirectory
        {
            get
            {
                return canDeleteDirectory;
            }
            set
            {
                canDeleteDirectory = value;
            }
        }
        
        public bool UseRecursive
        {
            get
            {
                return useRecursive;
            }
            set
            {
                useRecursive = value;
            }
        }
    }
}
