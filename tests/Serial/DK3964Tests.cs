using System.Collections.Generic;
using ZALRIVO.LibDK3964;
using Xunit;

namespace ZALRIVO.Tests.Serial
{
	// 014's 3964R state machine driven through DKConnection over a port the test feeds byte by byte
	// (Mono opens no pseudo-terminal as a SerialPort and raises no DataReceived).
	public class DK3964Tests
	{
		const byte STX = 0x02, ETX = 0x03, DLE = 0x10, NAK = 0x15;

		class FeedPort : IPort
		{
			public event DataReceivedHandler DataReceived;
			public List<byte> Written = new List<byte>();
			public int OutBufferFreeCount { get { return 2000; } }
			public bool IsOpen { get; private set; }
			public void Open() { IsOpen = true; }
			public void Close() { IsOpen = false; }
			public void WriteByte(byte data) { Written.Add(data); }
			public void Write(byte[] data, int index, int count) { for (int i = 0; i < count; i++) Written.Add(data[index + i]); }
			public void DiscardInBuffer() { }
			public void Feed(params byte[] data) { DataReceived(data); }
			public byte[] Take() { var a = Written.ToArray(); Written.Clear(); return a; }
		}

		class FeedConnection : DKConnection
		{
			public FeedPort port = new FeedPort();
			public List<string> events = new List<string>();
			public FeedConnection()
			{
				DataEvent += (t, o) => events.Add(t + " " + (o is byte[] ? System.BitConverter.ToString((byte[])o) : o));
			}
			internal override IPort GetPort() { return port; }
		}

		static FeedConnection Open()
		{
			var c = new FeedConnection();
			c.Open();
			return c;
		}

		[Fact]
		public void SendDoublesDleAndClosesWithDleEtxAndBlockCheck()
		{
			var c = Open();
			c.Send(new byte[] { 0x01, DLE, 0x02 });
			Assert.Equal(new byte[] { STX }, c.port.Take());
			c.port.Feed(DLE);
			// BCC = XOR over everything after STX: 01^10^10^02^10^03
			Assert.Equal(new byte[] { 0x01, DLE, DLE, 0x02, DLE, ETX, 0x10 }, c.port.Take());
			c.port.Feed(DLE);
			Assert.Equal(new[] { "Progress Data sent successfully." }, c.events);
			Assert.True(c.IsSendPossible);
		}

		[Fact]
		public void ReceiveAcknowledgesAndReportsTheUndoubledTelegram()
		{
			var c = Open();
			c.port.Feed(STX);
			Assert.Equal(new byte[] { DLE }, c.port.Take());
			c.port.Feed(0x41, DLE, DLE, 0x42, DLE, ETX, 0x10);
			Assert.Equal(new byte[] { DLE }, c.port.Take());
			Assert.Equal(new[] { "Progress Ready", "Data 41-10-42" }, c.events);
		}

		[Fact]
		public void ReceiveWithWrongBlockCheckIsNakedAndReported()
		{
			var c = Open();
			c.port.Feed(STX);
			c.port.Take();
			c.port.Feed(0x41, 0x42, DLE, ETX, 0x11);
			Assert.Equal(new byte[] { NAK }, c.port.Take());
			Assert.Equal(new[] { "Progress Ready", "Error BCC failure" }, c.events);
		}

		[Fact]
		public void NakAfterTheDataRepeatsTheTransmissionUpToTheAttemptCount()
		{
			var c = new FeedConnection();
			c.TransmissionAttemptCount = 2;
			c.Open();
			c.Send(new byte[] { 0x05 });
			c.port.Take();
			c.port.Feed(DLE);
			var first = c.port.Take();
			Assert.Equal(new byte[] { 0x05, DLE, ETX, 0x05 ^ DLE ^ ETX }, first);
			c.port.Feed(NAK);
			Assert.Equal(new byte[] { STX }, c.port.Take()); // second attempt
			c.port.Feed(DLE);
			Assert.Equal(first, c.port.Take());
			c.port.Feed(NAK);
			Assert.Equal(new byte[] { NAK }, c.port.Take());
			Assert.Equal(new[] { "Error Transmission attempt count exeeded" }, c.events);
			Assert.True(c.IsSendPossible);
		}
	}
}
