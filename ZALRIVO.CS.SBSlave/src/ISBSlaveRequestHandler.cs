/*
 * Contract every telegram class implements: take one request and return the reply to send, whether
 * ACK, NAK or data.
 */
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	public interface ISBSlaveRequestHandler
	{
		IRequest HandleSBusRequest(IRequest iRequest);
	}
}
