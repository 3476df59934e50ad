/*
 * Signature for log callbacks that take a message type and format arguments.
 */
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.LibDK3964
{
	public delegate void LogMessageHandler( LogMessageType lmt, string msg, params object[] objs );
}
