/*
 * Registry of server-side clients, through which a request or response can be forwarded together
 * with the client it concerns.
 */
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	public interface ISBSlaveServer
	{
		void RegisterClient(ISBSlaveClient_ServerIfc iSBSlaveClient);

		void UnregisterClient(ISBSlaveClient_ServerIfc iSBSlaveClient);

		void ForwardReqResp(IRequest iReqResp, ISBSlaveClient_ServerIfc iSBSlaveClient);
	}
}
