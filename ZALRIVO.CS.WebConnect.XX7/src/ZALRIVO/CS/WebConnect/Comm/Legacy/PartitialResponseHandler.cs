using System;

namespace ZALRIVO.CS.WebConnect.Comm.Legacy
{
	// Takes the answer of a PCD piece by piece: data and its length, or an error.
	public delegate void PartitialResponseHandler (byte[] data, int length, Exception e);
}
