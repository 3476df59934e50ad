namespace ZALRIVO.CS.Core.Interfaces.AccountManager
{
    /// <summary>
    /// Marks a component whose per-account settings the account manager's pages configure.
    /// </summary>
    public interface IAccountManagerComponentConfigProvider
    {
    }
}
