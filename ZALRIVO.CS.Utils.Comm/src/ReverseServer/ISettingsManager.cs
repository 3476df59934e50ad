/*
 * Implemented by SettingsManager; nothing calls it through this interface.
 */
namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    public interface ISettingsManager {
    }
}
