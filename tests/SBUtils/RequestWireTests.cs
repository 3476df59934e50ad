using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ZALRIVO.CS.SBUtils;
using Xunit;

namespace ZALRIVO.Tests.SBUtils
{
	// Requests and answers between the client libraries (019, 010), the drivers (004, 021) and the
	// plug-ins (016, 020) as they cross TCP: built by the sender, serialised, split by
	// PcdRequestFactory and decoded, then told apart by the names the receiver switches on.
	public class RequestWireTests
	{
		static List<CRequest> Transfer(params IRequest[] requests)
		{
			var stream = new List<byte>();
			foreach (IRequest r in requests)
				stream.AddRange(r.ToByteArray());
			var got = new List<CRequest>();
			var factory = new PcdRequestFactory(got.Add, new LoggerProxy());
			for (int i = 0; i < stream.Count; i += 7) // in pieces that cut through headers and data
			{
				byte[] piece = stream.Skip(i).Take(7).ToArray();
				factory.add(piece, piece.Length);
			}
			Assert.Equal(requests.Length, got.Count);
			return got;
		}

		// the cases of 004 SBMasterDrv.ForwardRequest
		static string MasterDriver(CRequest r)
		{
			switch (r.Command)
			{
				case RequestType.PCD_COM_OPEN: return "open";
				case RequestType.PCD_COM_CLOSE: return "close";
				case RequestType.PCD_COM_MSG: return "msg";
				case RequestType.DRV_UNLOAD: return "unload";
				case RequestType.SPECIAL_CMD: return "scmd";
				default: return "dropped";
			}
		}

		// the cases of 021 SBSlaveDrv.ForwardReqResp
		static string SlaveDriver(CRequest r)
		{
			switch (r.Command)
			{
				case RequestType.COM_OPEN: return "open";
				case RequestType.COM_CLOSE: return "close";
				case RequestType.DRV_UNLOAD: return "unload";
				case RequestType.DRV_MSG: return "rejected";
				case RequestType.SCMD: return "scmd";
				case RequestType.DLL_MSG: return "rejected";
				case RequestType.ASYNCRESP_SENDMSG_DRV_TO_DLL: return "answer";
				case RequestType.COM_SENDMSG: return "answer";
				default: return "dropped";
			}
		}

		[Fact]
		public void MasterClientRequestsReachTheDriverAndItsAnswersTheClient()
		{
			// as 019 builds them: open, a register read (PCDRTC), the clock (PI), the status, a
			// text write (PCD_CYCLIC), the web-server pass-through, the plug-in ports, close
			var open = new CRequest(RequestType.ComOpen, 0, RequestFlags.F_NONE, new byte[] { 1, 2, 3 });
			var read = new CRequest(RequestType.ePCD, 5, Globals.m_RF, new byte[0]);
			var builder = new CRequestBuilder(read, 4);
			builder.push((byte)6);
			builder.push((byte)3);
			builder.push((short)100);
			read.RxCount = 16;
			read.TransacionID = 42;
			var scmd = new CRequest(RequestType.PCDMaster, 0, 0, null);
			var ex = new CRequestBuilderEx(scmd);
			ex.push((short)1);
			ex.push(3);
			ex.update();
			var got = Transfer(open, read,
				new CRequest(RequestType.PI, 5, Globals.m_RF, new byte[] { 4 }),
				new CRequest(RequestType.PCD_IOlevel, 5, Globals.m_RF, new byte[] { 20 }),
				new CRequest(RequestType.PCD_CYCLIC, 5, Globals.m_RF, new byte[] { 37, 4, 0, 1, 0, 0, 65 }),
				new CRequest(RequestType.ExtendedCommand, 5, Globals.m_RF, new byte[0]),
				scmd, new CRequest(RequestType.ComClose, 5, RequestFlags.F_NONE, new byte[0]));
			Assert.Equal(new[] { "open", "msg", "msg", "msg", "msg", "msg", "scmd", "close" }, got.Select(MasterDriver));
			Assert.True(read == got[1]);
			Assert.Equal(42, got[1].TransacionID);
			short cmd = 0;
			int plugin = 0;
			var decoder = new CRequestDecoder(got[6]);
			decoder.pop(ref cmd);
			decoder.pop(ref plugin);
			Assert.Equal(SpecialCommands.GET_VENDOR_PORTS, (SpecialCommands)(ushort)cmd);
			Assert.Equal(3, plugin);

			// back: the driver's open answer and an error; 016's answers to a write (the ACK or NAK
			// byte, status DRV_ACK / NAK) and to a read (data)
			var opened = new CRequest(got[0], RequestType.PCD_RESPONSE, new byte[0]);
			opened.PcdConn = 5;
			var back = Transfer(opened,
				new CRequest(got[7], RequestType.PCD_COM_ERROR, new CExceptionData(new PcdException("PcdComClose", ErrorCode.PORT_NOT_OPEN, "Port not open")).ToByteArray()),
				new CRequest(got[1], RequestType.Err, new byte[] { (byte)SbusAckNak.cACK }),
				new CRequest(got[1], RequestType.Err, new byte[] { (byte)SbusAckNak.cNAK }),
				new CRequest(got[1], RequestType.Ack, new byte[16]));
			// 019's SendRequest: PCD_RETURN_DATA waits on, PCD_RETURN with more than one byte is thrown
			Assert.DoesNotContain(back, a => a.Command == RequestType.PCD_RETURN_DATA || a.Command == RequestType.Wait);
			Assert.Equal(5, back[0].PcdConn);
			Assert.NotEqual(RequestType.PCD_RETURN, back[0].Command);
			Assert.Equal(RequestType.PCD_RETURN, back[1].Command);
			var error = Assert.IsType<PcdException>(CExceptionData.Translate(back[1].Data));
			Assert.Equal(ErrorCode.PCD_NOTOPEN, error.PcdErrCode);
			// the telegram classes check a write's answer
			Assert.Equal(RequestType.eNAK, back[2].Command);
			PcdUtils.ProcessAckNak("PcdWrRTC", back[2]);
			Assert.Throws<PcdException>(() => PcdUtils.ProcessAckNak("PcdWrRTC", back[3]));
			Assert.NotEqual(RequestType.PCD_RETURN, back[4].Command);
			Assert.NotEqual(RequestType.eNAK, back[4].Command);
		}

		[Fact]
		public void SlaveRequestsAndAnswersReachTheCasesTheirReceiversSwitchOn()
		{
			// 010's StartListening; 020's S-Bus request with its UDP source, as the driver passes it on
			var sbus = new CRequest(RequestType.Send, 3, RequestFlags.None, new byte[] { 6, 3, 0, 100 });
			sbus.SBusAddress = 10;
			sbus.Source = new UdpRequestSource(new IPEndPoint(IPAddress.Loopback, 5050));
			var got = Transfer(new CRequest(RequestType.StartListening, 0, RequestFlags.F_NONE, new byte[] { 7 }), sbus);
			Assert.Equal("open", SlaveDriver(got[0]));
			Assert.Equal(RequestType.message, got[1].Command); // 010's clients pass it to the connection
			Assert.Equal(RequestType.SBus, got[1].Command);    // which serves S-Bus requests
			Assert.Equal(10, got[1].SBusAddress);
			Assert.Equal(5050, ((UdpRequestSource)got[1].Source).Port);

			// the connection's answers (CpuCommands' data, PcdUtils' ACK) and the driver's refusal
			var back = Transfer(new CRequest(got[1], RequestType.Response, new byte[16]),
				PcdUtils.CreateAckResponse(got[1]),
				new CRequest(got[0], RequestType.ERROR, new CExceptionData("StartListening", ErrorCode.PCD_ADRESS_ALREADY_IN_USE, "in use").ToByteArray()));
			Assert.Equal(new[] { "answer", "answer" }, back.Take(2).Select(SlaveDriver));
			// 020 sends the ACK/NAK with attribute 2, data with 1
			Assert.NotEqual(RequestType.Status, back[0].Command);
			Assert.Equal(RequestType.Status, back[1].Command);
			// 010's SendRequest: an exception answer is thrown, acknowledge waits on
			Assert.Equal(RequestType.exception, back[2].Command);
			Assert.NotEqual(RequestType.acknowledge, back[2].Command);
			Assert.Equal(ErrorCode.PCD_ADRESS_ALREADY_IN_USE, ((PcdException)CExceptionData.Translate(back[2].Data)).PcdErrCode);
		}
	}
}
