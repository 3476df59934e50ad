using ZALRIVO.CS.Utils.Data.Json;

namespace ZALRIVO.CS.Core.Interfaces.AccountManager
{
    public interface IAccountManager
    {
        /// <summary>
        /// Is access to protected content restricted?
        /// </summary>
        bool IsAccessRestricted { get; }

        bool HasAdminRights(string user, string password);

        /// <summary>
        /// Ckeck password and username
        /// </summary>
        /// <param name="user">user name</param>
        /// <param name="password">password of user in clear display</param>
        /// <returns>boolean value</returns>
        bool IsUserValid(string user, string password);

        /// <summary>
        /// Collect all the settings for one user
        /// </summary>
        /// <param name="username">user on which to apply</param>
        /// <param name="compId">component ID, that requests (need for setting access)</param>
        /// <returns>All settings a user has access to</returns>
        JsonData GetComponentData(string username, string compId);
    }
}
