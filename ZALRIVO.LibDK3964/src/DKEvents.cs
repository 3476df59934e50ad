/*
 * Delegate signatures for the library's events: open, close and data notifications with an
 * EventType, plus error, progress and raw-data callbacks.
 */
namespace ZALRIVO.LibDK3964
{
	public delegate bool OpenEventHandler( EventType type, string msg );

	public delegate bool CloseEventHandler( EventType type, string msg );

	public delegate void DataEventHandler( EventType type, object obj );

	public delegate void DKErrorEventHandler( string msg );

	public delegate void DKProgressEventHandler( string msg );

	public delegate void DKDataEventHandler( byte[] data );
}
