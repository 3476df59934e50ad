/*
 * Declares the COM event delegate that receives every notification as an event type, reason code,
 * connection id and a variant payload, returning an int.
 */
namespace SCommXX7
{
	[System.Runtime.InteropServices.TypeIdentifier("027d63a0-5cf5-11d6-937d-00b0d0e253ea", "SCommXX7.ISCommXX7Events_AllEvtsEventHandler")]
	public delegate int ISCommXX7Events_AllEvtsEventHandler([System.Runtime.InteropServices.In] int EvtType, [System.Runtime.InteropServices.In] int Reason, [System.Runtime.InteropServices.In] int Id, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Data);
}
