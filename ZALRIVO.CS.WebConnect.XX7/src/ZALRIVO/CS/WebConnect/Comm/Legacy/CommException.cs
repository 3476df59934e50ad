using System;

namespace ZALRIVO.CS.WebConnect.Comm.Legacy
{
	// A failure of a PCD connection: its message, an error code (in Data ["Code"]) and the place it came from (Source).
	public class CommException : Exception
	{
		public CommException (string message, string code, string where) : base (message)
		{
			Source = where;
			Data ["Code"] = code;
		}

		// No caller shows what the last argument means; it is taken and not kept.
		public CommException (string message, string code, string where, bool flag) : this (message, code, where)
		{
		}
	}
}
