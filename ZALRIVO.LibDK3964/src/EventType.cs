using System;

namespace ZALRIVO.LibDK3964
{
	public enum EventType
	{
		// Different type of events that can be generated
		Progress,
		Done,
		Data,
		Error
	}

}
