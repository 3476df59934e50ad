/*
 * Lets a communication plugin reach the shared logger and hand each received request, with the
 * plugin that received it, to its host.
 */
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	public interface ICommPluginHost
	{
		LoggerProxy Logger { get;}

		void ForwardRequest(ICommPlugin iSource, IRequest iRequest);
	}
}
