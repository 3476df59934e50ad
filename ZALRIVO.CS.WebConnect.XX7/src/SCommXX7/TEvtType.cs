/*
 * Event kinds passed as the first argument of the event delegate: open, data and close.
 */
using System;
namespace SCommXX7
{
	[System.Runtime.InteropServices.Guid("4C4FF3A6-CC72-4C54-A564-F8E33368F5F0")]
	[System.Runtime.InteropServices.TypeIdentifier("027d63a0-5cf5-11d6-937d-00b0d0e253ea", "SCommXX7.TEvtType")]
	public enum TEvtType
	{
		E_OPEN = 0, 
		E_DATA = 1, 
		E_CLOSE = 2, 
	}
}
