using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMaster_UdpPlugin
{
	/// <summary> The driver flags of a request (011 RequestFlags.FD_*) and the AT bytes of an Ether-S-Bus answer. </summary>
	public class PlugInSBMasterAPI
	{
		public const RequestFlags PCD_SBM_DESTMASK = RequestFlags.FD_MASK;
		public const RequestFlags PCD_SBM_HEADER = RequestFlags.FD_BADSEQU;
		public const RequestFlags PCD_SBM_QUIT = RequestFlags.FD_BADAT;
		public const RequestFlags PCD_SBM_PGU = RequestFlags.FD_NORESP;

		public const byte PCD_SBT_DATA = 1;
		public const byte PCD_SBT_NO_DATA = 2;
	}

	/// <summary> The ACK/NAK codes of an answer, as 011's SbusAckNak. </summary>
	public class PlugInSBMaster
	{
		public enum eSB_AckNack : byte
		{
			eNotAssigned = (byte)SbusAckNak.cACK,
			eTimeout = (byte)SbusAckNak.cNAK,
			eToReduce = (byte)SbusAckNak.cNAK_PASSWORD,
			eSentErrAck = (byte)SbusAckNak.cNAK_REDUCED,
			ePGUactive = (byte)SbusAckNak.cNAK_PGU_ACTIVE,
		}
	}
}
