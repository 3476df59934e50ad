/*
 * The message types the ReverseServer classes log with. The values are those of
 * ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType, so a handler can pass them on to Core's
 * ILogger with a cast through int.
 */
namespace ZALRIVO.CS.Utils.Logging
{
    [System.Flags]
    public enum LogMessageType
    {
        Error = 1 << 3,
        Info = 1 << 5,
        Debug = 1 << 6,
        Trace = 1 << 17,
    }
}
