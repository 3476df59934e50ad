/*
 * Callback signature that receives the component whose settings changed.
 */
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Loader
{
  public delegate void ComponentSettingsChangedHandler(IComponent comp);
}
