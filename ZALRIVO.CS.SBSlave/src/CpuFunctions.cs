/*
 * Declares the callback signatures through which the telegram handlers reach the application's
 * data. Each callback receives the addressed station and the request source first, followed by the
 * decoded fields. Write callbacks return nothing and report failure by throwing, which the
 * handlers answer with NAK, while read callbacks return the values to send.
 */
using System;
using System.Collections;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	#region clock callback definition
	public delegate void OnWriteClockHandler(Int32 destSBusAddr, IRequestSource reqSource, PcdClock clock);

	public delegate PcdClock OnReadClockHandler(Int32 destSBusAddr, IRequestSource reqSource);
	#endregion

	#region Read/Write ROF/EOF(A8/E8) media definition
	/// <summary>
	/// Receives E8 or A8 and a BitArray already trimmed to the requested number of bits.
	/// </summary>
	public delegate void WriteOFHandler(Int32 destSBusAddr, IRequestSource reqSource, MediaType type, Int32 address, BitArray data);

	public delegate BitArray ReadIOFHandler(Int32 destSBusAddr, IRequestSource reqSource, MediaType type, Int32 address, Int32 count);
	#endregion

	#region Read/Write RTC definition (X1+X2+T3)

	public delegate void WriteRTCHandler(Int32 destSBusAddr, IRequestSource reqSource, MediaType type, Int32 address, Int32[] data);

	/// <summary>
	/// Must return exactly count values, otherwise the request is answered with NAK.
	/// </summary>
	public delegate Int32[] ReadRTCHandler(Int32 destSBusAddr, IRequestSource reqSource, MediaType type, Int32 address, Int32 count);
	#endregion

	#region Status/Version/StationNumber/Text/DBX callback definition

	public delegate Int32 ReadSBusStationNumberHandler(Int32 destSBusAddr, IRequestSource reqSource);

	public delegate String ReadVersionHandler(Int32 destSBusAddr, IRequestSource reqSource);

	public delegate CpuStatus ReadStatusHandler(Int32 destSBusAddr, IRequestSource reqSource, byte cpuNumber);

	/// <summary>
	/// Must return exactly count ASCII characters, otherwise NAK.
	/// </summary>
	public delegate String ReadTextCharHandler(Int32 destSBusAddr, IRequestSource reqSource, Int32 txtNumber, Int32 offset, Int32 count);

	public delegate void WriteDBItemHandler(Int32 destSBusAddr, IRequestSource reqSource, Int32 dbNumber, Int32 offset, Int32[] data);

	public delegate Int32[] ReadDBItemHandler(Int32 destSBusAddr, IRequestSource reqSource, Int32 dbNumber, Int32 offset, Int32 count);
	#endregion

	#region read block address/size callback definition

	/// <summary>
	/// Only the low 24 bits of each returned value are sent.
	/// </summary>
	public delegate Int32[] ReadBlockAddressHandler(Int32 destSBusAddr, IRequestSource reqSource, BlockType blkType, Int32 blkNumber, Int32 count);

	public delegate Int32[] ReadBlockSizeHandler(Int32 destSBusAddr, IRequestSource reqSource, BlockType blkType, Int32 blkNumber, Int32 count);

	#endregion
}
