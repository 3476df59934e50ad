/*
 * Callback signature that receives the log sink whose settings changed.
 */
namespace ZALRIVO.CS.Core.Logger
{
  public delegate void SinkSettingsChangedHandler(ILogSink sink);
}
