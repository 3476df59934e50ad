using System.Runtime.InteropServices;

namespace SCommXX7
{
	// COM interop declaration of the SCommXX7 server's class (CLSID 027D63A5-5CF5-11D6-937D-00B0D0E253EA,
	// type library 027d63a0-5cf5-11d6-937d-00b0d0e253ea), an out-of-process server program on Windows.
	// The IIDs of its interfaces are in the server's type library, which no file holds: this declaration
	// binds late through IDispatch, each call by its member name. Only the members the code calls.
	[ComImport, Guid ("00020400-0000-0000-C000-000000000046"), InterfaceType (ComInterfaceType.InterfaceIsIDispatch)]
	public interface COSCommXX7
	{
		void Send (int Id, [MarshalAs (UnmanagedType.Struct)] object Data);
		void Close (int Id);
	}
}
