/*
 * A logging component's short tag, the message types it emits, and those enabled by default.
 */
using ZALRIVO.CS.Core.Interfaces.Component;

namespace ZALRIVO.CS.Core.Interfaces.Logger
{
    public interface ILogSource : IComponent
    {
        string ShortLogName { get; }
        LogMessageType DefaultEnabledLogMessageTypes { get; }
        LogMessageType SendsLogMessageTypes { get; }
    }
}
