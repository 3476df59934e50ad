/*
 * Reason codes passed as the delegate's second argument; members after NFY_NOP count up by one
 * from zero, so NFY_DATA is 9 and NFY_DATA_SENT 11.
 */
using System;
namespace SCommXX7
{
	[System.Runtime.InteropServices.Guid("027D63A8-5CF5-11D6-937D-00B0D0E253EA")]
	[System.Runtime.InteropServices.TypeIdentifier("027d63a0-5cf5-11d6-937d-00b0d0e253ea", "SCommXX7.TReason_Codes")]
	public enum TReason_Codes
	{
		NFY_NOP = 0, 
		NFY_OPEN, 
		NFY_OPEN_ERROR, 
		NFY_OPEN_MSG, 
		NFY_OPEN_DONE, 
		NFY_CLOSE, 
		NFY_CLOSE_ERROR, 
		NFY_CLOSE_MSG, 
		NFY_CLOSE_DONE, 
		NFY_DATA, 
		NFY_DATA_ERROR, 
		NFY_DATA_SENT, 
		NFY_DEBUG, 
		NFY_IDLE, 
	}
}
