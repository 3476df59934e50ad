using System;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	// Write Text callback defintion
	public delegate void WriteTextCharHandler(Int32 destSBusAddr, IRequestSource reqSource, Int32 txtNumber, Int32 offset, string data);
}
