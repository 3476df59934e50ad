using System;
using System.Collections.Generic;
using ZALRIVO.CS.SBMaster_PluginUtil;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;
using ZALRIVO.CS.SBMaster_SerialPlugin;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SB_PluginUtils;
using Xunit;

namespace ZALRIVO.Tests.Serial
{
	// 005's frames built by SerialComm and answers fed byte by byte to SerialDispatcher
	// (Mono opens no pseudo-terminal as a SerialPort and raises no DataReceived).
	public class SerialPluginTests
	{
		// B5 00/C5 00, C5/C5 01
		static void Stuff(List<byte> to, byte b)
		{
			if (b == 0xB5 || b == 0xC5) { to.Add(0xC5); to.Add(b == 0xB5 ? (byte)0 : (byte)1); }
			else to.Add(b);
		}

		// an answer as a PCD sends it: FS, stuffed AT and data, the CRC of those wire bytes, stuffed
		static List<byte> Answer(params byte[] atAndData)
		{
			var wire = new List<byte> { 0xB5 };
			foreach (byte b in atAndData) Stuff(wire, b);
			ushort crc = PlgGlobals.SCCrcCalc(0, wire.ToArray(), 0, wire.Count);
			Stuff(wire, (byte)(crc >> 8));
			Stuff(wire, (byte)crc);
			return wire;
		}

		static PlgRequest Request(DataMode mode, int rxCount, params byte[] telegram)
		{
			var open = new PcdOpenData();
			open.InitSerial(1, BaudRates.CBR_9600, 0xC5);
			open.DataMode = mode;
			var request = new CRequest(RequestType.DRV_MSG, 0, RequestFlags.F_NONE, telegram);
			request.RxCount = rxCount;
			return new PlgRequest(open, request);
		}

		static bool Feed(SerialDispatcher dispatcher, IEnumerable<byte> bytes)
		{
			bool more = true;
			foreach (byte b in bytes)
				more = dispatcher.DispatchByte(b);
			return more;
		}

		[Fact]
		public void DataModeFrameStuffsFrameStartAndDleAndEndsWithTheCrc()
		{
			var comm = new SerialComm();
			byte[] frame = ((IComm)comm).FormatTelegram(Request(DataMode.DM_Standard_DataMode, 4, 0x06, 0xB5, 0x00));
			// station C5 and data B5 go out as C5 01 and C5 00; the CRC of the bytes before it is 4E1D
			Assert.Equal(new byte[] { 0xB5, 0x00, 0xC5, 0x01, 0x06, 0xC5, 0x00, 0x00, 0x4E, 0x1D }, frame);
		}

		[Fact]
		public void SecureDataModeWrapsTheFrameWithItsLengthAndASequenceSkippingB5AndC5()
		{
			var comm = new SerialComm();
			var request = Request(DataMode.Secure, 4, 0x06, 0x00);
			byte[] frame = ((IComm)comm).FormatTelegram(request);
			// B5 10, the data-mode frame's length less one, sequence 1, the data-mode frame (CRC 2ADA)
			Assert.Equal(new byte[] { 0xB5, 0x10, 0x07, 0x01, 0xB5, 0x00, 0xC5, 0x01, 0x06, 0x00, 0x2A, 0xDA }, frame);
			request.RetryCnt = 1; // a retry keeps the sequence
			Assert.Equal(0x01, ((IComm)comm).FormatTelegram(request)[3]);
			while (comm.GetSequence(false) < 0xB4) comm.GetSequence(true);
			Assert.Equal(0xB6, comm.GetSequence(true));
			while (comm.GetSequence(false) < 0xC4) comm.GetSequence(true);
			Assert.Equal(0xC6, comm.GetSequence(true));
		}

		[Fact]
		public void DataAnswerIsUnstuffedAndCrcChecked()
		{
			var request = Request(DataMode.DM_Standard_DataMode, 4, 0x06, 0x00);
			var dispatcher = new SerialDispatcher(new SerialComm());
			dispatcher.InitDispatcher(ref request, 4);
			Assert.False(Feed(dispatcher, Answer(0x01, 0x12, 0xB5, 0xC5, 0x34)));
			Assert.Equal(Constants.PCD_CFM_OK, request.CommStatus);
			Assert.Equal(new byte[] { 0x12, 0xB5, 0xC5, 0x34 }, request.Answer);

			var bad = Answer(0x01, 0x12, 0x13, 0x14, 0x15);
			bad[bad.Count - 1] ^= 1;
			dispatcher.InitDispatcher(ref request, 4);
			var e = Assert.Throws<PcdException>(() => Feed(dispatcher, bad));
			Assert.Equal(ErrorCode.E_COMM_INVALIDSBUSFRAME, e.PcdErrCode);
		}

		[Fact]
		public void AckIsConfirmedAndNakRaisesAnError()
		{
			var request = Request(DataMode.DM_Standard_DataMode, 0, 0x0B, 0x00);
			var dispatcher = new SerialDispatcher(new SerialComm());
			dispatcher.InitDispatcher(ref request, 0);
			Assert.False(Feed(dispatcher, Answer(0x02, 0x00, 0x00)));
			Assert.Equal(Constants.PCD_CFM_OK, request.CommStatus);
			Assert.Null(request.Answer);

			dispatcher.InitDispatcher(ref request, 0);
			var e = Assert.Throws<PcdException>(() => Feed(dispatcher, Answer(0x02, 0x00, 0x01)));
			Assert.Equal(ErrorCode.E_SERIAL_RECEIVE, e.PcdErrCode);
			Assert.Equal(1, request.CommStatus);
		}

		[Fact]
		public void SecureAnswerIsTakenOnlyWithTheRequestsSequence()
		{
			var comm = new SerialComm();
			var request = Request(DataMode.Secure, 2, 0x06, 0x00);
			((IComm)comm).FormatTelegram(request); // sequence 1
			var inner = Answer(0x01, 0xAB, 0xCD);
			var dispatcher = new SerialDispatcher(comm);

			var answer = new List<byte> { 0xB5, 0x10, (byte)inner.Count, 0x01 };
			answer.AddRange(inner);
			dispatcher.InitDispatcher(ref request, 2);
			Assert.False(Feed(dispatcher, answer));
			Assert.Equal(new byte[] { 0xAB, 0xCD }, request.Answer);

			answer[3] = 0x02;
			dispatcher.InitDispatcher(ref request, 2);
			Assert.Throws<PcdException>(() => Feed(dispatcher, answer));
			Assert.Equal(2, request.CommStatus);
		}
	}
}
