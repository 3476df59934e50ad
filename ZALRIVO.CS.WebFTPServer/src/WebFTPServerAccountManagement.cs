/*
 * Decides whether a user may perform an action on a directory, using account data from the
 * IAccountManager component found through the Loader. GrantAccess checks in order: unrestricted
 * access, valid credentials, admin rights, a hasFullAccess flag in the user's
 * 'ZALRIVO.CS.WebFTPServer' component data, and then the per-directory privilege list.
 * CheckGrantAccess keeps the privileges whose directory contains the requested one, picks the one
 * whose path sorts last, and returns that entry's flag for the action. Missing data at any of
 * these steps yields false.
 */
using System;
using System.Collections.Generic;
using ZALRIVO.CS.Core.Interfaces.AccountManager;
using ZALRIVO.CS.WebFTPServer.Interfaces;
using ZALRIVO.CS.Utils.Data.Json;
using ZALRIVO.CS.Core.Loader;

namespace ZALRIVO.CS.WebFTPServer
{
    public class WebFTPServerAccountManagement : IAccountManagerComponentConfigProvider, IAccessManager
    {
        private static IAccountManager GetACM()
        {
            // The as-cast yields null if the component found is not an IAccountManager;
            // GetComponentData then returns null as well.
            return Loader.GetLoader().GetComponentByInterface(typeof(IAccountManager)) as IAccountManager;
        }

        private static JsonData GetComponentData(IAccountManager iACM, string iUsername)
        {
            if (iACM == null)
            {
                return null;
            }
            JsonData jsonData = iACM.GetComponentData(iUsername, "ZALRIVO.CS.WebFTPServer");
            return jsonData ;
        }
        private static JsonData GetComponentData(string iUsername)
        {
            return GetComponentData(GetACM(), iUsername);
        }

        private static UserPrivilege JsonToPrivileges(JsonData iJsonData)
        {
            return new UserPrivilege(iJsonData);
        }
        private static UserPrivilege[] GetUserPrivileges(IAccountManager iACM, string iUsername)
        {
            List<UserPrivilege> privileges = new List<UserPrivilege>();

            JsonData jsonData = GetComponentData(iACM, iUsername);
            if (jsonData == null)
            {
                return null;
            }

            // The privileges key must hold an array; each element becomes one UserPrivilege, in
            // array order.
            if (!jsonData.HasProperty("privileges"))
            {
                return null;
            }
            JsonData jsonPrivilegeData = jsonData["privileges"];
            if (jsonPrivilegeData == null || !jsonPrivilegeData.IsArray)
            {
                return null;
            }
            for (int i = 0; i < jsonPrivilegeData.Count; i++)
            {
                privileges.Add(JsonToPrivileges(jsonPrivilegeData[i]));
            }
            return privileges.ToArray();

        }
        
        private static UserPrivilege[] GetUserPrivileges(string iUsername)
        {
            return GetUserPrivileges(GetACM(), iUsername);
        }

        /// <summary>
        /// Examples with root 'pub': 'pub' and 'pub/a' pass; 'public' fails because the remainder
        /// 'lic' does not start at a separator; 'pub/../x' fails because of its '..' segment. Both
        /// '/' and '\\' count as separators.
        /// </summary>
        private static bool IsWithinRoot(string iRelDir, string iRoot)
        {
            if (!iRelDir.StartsWith(iRoot))
            {
                return false;
            }
            string remainder = iRelDir.Substring(iRoot.Length);
            if (remainder.Length > 0 && !iRoot.EndsWith("/") && !iRoot.EndsWith("\\")
                && remainder[0] != '/' && remainder[0] != '\\')
            {
                return false;
            }
            foreach (string segment in remainder.Split('/', '\\'))
            {
                if (segment == "..")
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// True only when the user's component data holds hasFullAccess set to true.
        /// </summary>
        public bool HasFullAccess(string iUsername)
        {
            JsonData jsonData = GetComponentData(iUsername);
            if (jsonData == null)
            {
                return false;
            }

            if (!jsonData.HasProperty("hasFullAccess"))
            {
                return false;
            }
            IJsonWrapper wrapper = jsonData["hasFullAccess"];
            return wrapper.GetBoolean();
        }
        
        /// <summary>
        /// Refuses if the user has no privilege list; a privilege JSON element that is not an
        /// object throws from the UserPrivilege constructor instead.
        /// </summary>
        public bool CheckGrantAccess(IAccountManager iACM, string iUsername, string iRelDir, EAction iAction)
        {
            UserPrivilege[] privileges = GetUserPrivileges(iACM, iUsername);
            if (privileges == null)
            {
                return false;
            }
            // Keyed by directory path, so a later entry with the same path replaces an earlier
            // one, and the entry whose path sorts last is used. Example: entries '', 'pub' and
            // 'pub/a' with request 'pub/a/b' all match, and 'pub/a' sorts last.
            SortedList<string, UserPrivilege> sortList = new SortedList<string, UserPrivilege>();
            foreach (UserPrivilege privilege in privileges)
            {
                if (privilege.RootRelativePath == null)
                {
                    privilege.RootRelativePath = "";
                }
                // An empty path is kept for every request, so it serves as the fallback when no
                // other entry contains the directory.
                if (privilege.RootRelativePath == "")
                {
                    sortList[privilege.RootRelativePath] = privilege;
                }
                else
                {
                    if (IsWithinRoot(iRelDir, privilege.RootRelativePath))
                    {
                        sortList[privilege.RootRelativePath] = privilege;
                    }
                }
            }
            // Refuses when no entry has the empty path and none contains the requested directory.
            if (sortList.Count == 0)
            {
                return false;
            }
            IList<UserPrivilege> privilegeValueList = sortList.Values;
            UserPrivilege lastPrivilege = privilegeValueList[privilegeValueList.Count - 1];
            // A non-recursive entry counts only for its exact directory: entry 'pub' with request
            // 'pub/a' refuses, even if a recursive '' entry would allow it.
            if (!lastPrivilege.UseRecursive && lastPrivilege.RootRelativePath != iRelDir)
            {
                return false;
            }
            switch (iAction)
            {
                case EAction.canBrowse:
                    return lastPrivilege.CanBrowseDirectory;
                case EAction.canPush:
                    return lastPrivilege.CanPushFile;
                case EAction.canGet:
                    return lastPrivilege.CanGetFile;
                case EAction.canDelete:
                    return lastPrivilege.CanDeleteFile;
                case EAction.canCreateDir:
                    return lastPrivilege.CanCreateDirectory;
                case EAction.canDeleteDir:
                    return lastPrivilege.CanDeleteDirectory;
                default:
                    // An action without a case here is refused by the final return.
                    break;
            }
            return false;
        }
        
        public bool GrantAccess(string iUsername, string iPassword, string iRelDir, EAction iAction)
        {
            IAccountManager accountManager = GetACM();
            // When the account manager does not restrict access, every request is granted before
            // the credentials are checked.
            if (!accountManager.IsAccessRestricted)
            {
                return true;
            }
            if (!accountManager.IsUserValid(iUsername, iPassword))
            {
                return false;
            }
            // Admin rights and then hasFullAccess grant every action and directory without looking
            // at the privilege list.
            if (accountManager.HasAdminRights(iUsername, iPassword))
            {
                return true;
            }
            if (HasFullAccess(iUsername))
            {
                return true;
            }
            JsonData jsonData = GetComponentData(iUsername);
            if (jsonData == null)
            {
                return false;
            }

            // The account manager found above is passed on, so the privilege list comes from the
            // same instance.
            bool retVal = CheckGrantAccess(accountManager, iUsername, iRelDir, iAction);
            return retVal;
        }
    }
}
