using System;
using System.Globalization;
using System.Collections;
using System.Net;

namespace ZALRIVO.LibCgi.Classic
{
	public class ClassicPcd : CgiPcdConnection {

		#region Constructors

		public ClassicPcd (string host) : base(host, null, null, null, null) {}
		public ClassicPcd (string host, string config) : base(host, null, config, null, null) {}
		public ClassicPcd (string host, int port, string config) : base(host, port, config, null, null) {}		
		public ClassicPcd (string host, int? port, string configName, int? timeout, IWebProxy proxy) : base(host,port,configName,timeout,proxy) {}
		
		#endregion

		#region Read/Write Methods

		#region Inputs & Outputs

		// Inputs

		public bool  ReadInput(int input) {
			return (bool) ReadValue(new Pdp(MediaType.Input, input, Format.Binary));
		}
		public int ReadInputInt(int input, int count) {
			return (int) ReadValue(new Pdp(MediaType.Input, input, count, Format.Decimal));
		}
		public string ReadInputIntWithComma(int input, int count) {
			return (string) ReadValue(new Pdp(MediaType.Input, input, count, Format.DecimalWithComma));
		}
		public BitArray ReadInputBinary(int input, int count) {
			return (BitArray) ReadValue(new Pdp(MediaType.Input, input, count, Format.Binary));
		}
		public string ReadInputHex(int input, int count) {
			return (string) ReadValue(new Pdp(MediaType.Input, input, count, Format.Hex));
		}
		
		public void WriteInput(int input, bool val) {
			WriteValue(new Pdp(MediaType.Input, input, Format.Binary), (val ? "1" : "0"));
		}
		public void WriteInput(int input, int count, int val) {
			WriteValue(new Pdp(MediaType.Input, input, count, Format.Decimal), val.ToString());
		}
		public void WriteInputIntWithComma(int input, int count, string val) {
			WriteValue(new Pdp(MediaType.Input, input, count, Format.DecimalWithComma), val);
		}
		public void WriteInput(int input, int count, float val) {
			WriteValue(new Pdp(MediaType.Input, input, count, Format.Float), val.ToString());
		}
		public void WriteInput(int input, int count, BitArray ba) {
			WriteValue(new Pdp(MediaType.Input, input, count, Format.Binary), BitArrayToString(ba));
		}
		public void WriteInputHex(int input, int count, string val) {
			WriteValue(new Pdp(MediaType.Input, input, count, Format.Hex), val);
		}

		// Outputs

		public bool  ReadOutput(int output) {
			return (bool) ReadValue(new Pdp(MediaType.Output, output, Format.Binary));
		}
		public int ReadOutputInt(int output, int count) {
			return (int) ReadValue(new Pdp(MediaType.Output, output, count, Format.Decimal));
		}
		public string ReadOutputIntWithComma(int output, int count) {
			return (string) ReadValue(new Pdp(MediaType.Output, output, count, Format.DecimalWithComma));
		}
		public BitArray ReadOutputBinary(int output, int count) {
			return (BitArray) ReadValue(new Pdp(MediaType.Output, output, count, Format.Binary));
		}
		public string ReadOutputHex(int output, int count) {
			return (string) ReadValue(new Pdp(MediaType.Output, output, count, Format.Hex));
		}

		public void WriteOutput(int output, bool val) {
			WriteValue(new Pdp(MediaType.Output, output, Format.Binary), (val ? "1" : "0"));
		}
		public void WriteOutput(int output, int count, int val) {
			WriteValue(new Pdp(MediaType.Output, output, count, Format.Decimal), val.ToString());
		}
		public void WriteOutputIntWithComma(int output, int count, string val) {
			WriteValue(new Pdp(MediaType.Output, output, count, Format.DecimalWithComma), val);
		}
		public void WriteOutput(int output, int count, BitArray ba) {
			WriteValue(new Pdp(MediaType.Output, output, count, Format.Binary), BitArrayToString(ba));
		}
		public void WriteOutputHex(int output, int count, string val) {
			WriteValue(new Pdp(MediaType.Output, output, count, Format.Hex), val);
		}

		#endregion

		#region Flags, Registers, Counters, Timers, Texts & DBs

		// Flags
		public bool ReadFlagBinary(int flag) {
			return (bool) ReadValue(new Pdp(MediaType.Flag, flag, Format.Binary));
		}
		public int ReadFlagInt(int flag, int count) {
			return (int) ReadValue(new Pdp(MediaType.Flag, flag, count, Format.Decimal));
		}
		public string ReadFlagIntWithComma(int flag, int count) {
			return (string) ReadValue(new Pdp(MediaType.Flag, flag, count, Format.DecimalWithComma));
		}
		public BitArray ReadFlagBinary(int flag, int count) {
			return (BitArray) ReadValue(new Pdp(MediaType.Flag, flag, count, Format.Binary));
		}
		public string ReadFlagHex(int flag, int count) {
			return (string) ReadValue(new Pdp(MediaType.Flag, flag, count, Format.Hex));
		}

		public void WriteFlag(int flag, bool val) {
			WriteValue(new Pdp(MediaType.Flag, flag, Format.Binary), (val ? "1" : "0"));
		}
		public void WriteFlag(int flag, int count, int val) {
			WriteValue(new Pdp(MediaType.Flag, flag, count, Format.Decimal), val.ToString());
		}
		public void WriteFlagIntWithComma(int flag, int count, string val) {
			WriteValue(new Pdp(MediaType.Flag, flag, count, Format.DecimalWithComma), val);
		}
		public void WriteFlag(int flag, int count, BitArray ba) {
			WriteValue(new Pdp(MediaType.Flag, flag, count, Format.Binary), BitArrayToString(ba));
		}
		public void WriteFlagHex(int flag, int count, string val) {
			WriteValue(new Pdp(MediaType.Flag, flag, count, Format.Hex), val);
		}
		
		// Registers
		public int ReadRegisterInt(int register) {
			return (int) ReadValue(new Pdp(MediaType.Register, register, Format.Decimal));
		}
		public string ReadRegisterIntWithComma(int register) {
			return (string) ReadValue(new Pdp(MediaType.Register, register, Format.DecimalWithComma));
		}
		public float ReadRegisterFloat(int register) {
			return (float) ReadValue(new Pdp(MediaType.Register, register, Format.Float));
		}
		public BitArray ReadRegisterBinary(int register) {
			return (BitArray) ReadValue(new Pdp(MediaType.Register, register, Format.Binary));
		}
		public string ReadRegisterHex(int register) {
			return (string) ReadValue(new Pdp(MediaType.Register, register, Format.Hex));
		}
		public string ReadRegisterClock(int register) {
			return (string) ReadValue(new Pdp(MediaType.Register, register, Format.Clock));
		}
		public void WriteRegisterInt(int register, int val) {
			WriteValue(new Pdp(MediaType.Register, register, Format.Decimal), val.ToString());
		}
		public void WriteRegisterIntWithComma(int register, string val) {
			WriteValue(new Pdp(MediaType.Register, register, Format.DecimalWithComma), val);
		}
		public void WriteRegisterFloat(int register, float val) {
			WriteValue(new Pdp(MediaType.Register, register, Format.Float), val.ToString(CultureInfo.InvariantCulture));
		}
		public void WriteRegisterBinary(int register, BitArray bits) {
			if (bits.Count > 32) throw new ArgumentException("A register can't contain more than 32 bits.");
			string val = BitArrayToString(bits);
			WriteValue(new Pdp(MediaType.Register, register, Format.Binary), val);
		}
		public void WriteRegisterHex(int register, string val) {
			WriteValue(new Pdp(MediaType.Register, register, Format.Hex), val);
		}
		public void WriteRegisterClock(int register, string clk) {
			WriteValue(new Pdp(MediaType.Register, register, Format.Clock), clk);
		}

		// Counters
		public int ReadCounterInt(int counter) {
			return (int) ReadValue(new Pdp(MediaType.Counter, counter, Format.Decimal));
		}
		public string ReadCounterIntWithComma(int counter) {
			return (string) ReadValue(new Pdp(MediaType.Counter, counter, Format.DecimalWithComma));
		}
		public BitArray ReadCounterBinary(int counter) {
			return (BitArray) ReadValue(new Pdp(MediaType.Counter, counter, Format.Binary));
		}
		public string ReadCounterHex(int counter) {
			return (string) ReadValue(new Pdp(MediaType.Counter, counter, Format.Hex));
		}
		public void WriteCounter(int counter, int val) {
			WriteValue(new Pdp(MediaType.Counter, counter, Format.Decimal), val.ToString());
		}
		public void WriteCounterIntWithComma(int counter, string val) {
			WriteValue(new Pdp(MediaType.Counter, counter, Format.DecimalWithComma), val);
		}
		public void WriteCounter(int counter, BitArray bits) {
			if (bits.Count > 32) throw new ArgumentException("A counter can't contain more than 32 bits.");
			string val = BitArrayToString(bits);
			WriteValue(new Pdp(MediaType.Counter, counter, Format.Binary), val);
		}
		public void WriteCounterHex(int counter, string val) {
			WriteValue(new Pdp(MediaType.Counter, counter, Format.Hex), val);
		}
		
		// Timers
		public int ReadTimerInt(int timer) {
			return (int) ReadValue(new Pdp(MediaType.Timer, timer, Format.Decimal));
		}
		public string ReadTimerIntWithComma(int timer) {
			return (string) ReadValue(new Pdp(MediaType.Timer, timer, Format.DecimalWithComma));
		}
		public BitArray ReadTimerBinary(int timer) {
			return (BitArray) ReadValue(new Pdp(MediaType.Timer, timer, Format.Binary));
		}
		public string ReadTimerHex(int timer) {
			return (string) ReadValue(new Pdp(MediaType.Timer, timer, Format.Hex));
		}
		public string ReadTimerTimes(int timer) {
			return (string) ReadValue(new Pdp(MediaType.Timer, timer, Format.Times));
		}
		public void WriteTimer(int timer, int val) {
			WriteValue(new Pdp(MediaType.Timer, timer, Format.Decimal), val.ToString());
		}
		public void WriteTimerIntWithComma(int timer, string val) {
			WriteValue(new Pdp(MediaType.Timer, timer, Format.DecimalWithComma), val);
		}
		public void WriteTimer(int timer, BitArray bits) {
			if (bits.Count > 32) throw new ArgumentException("A timer can't contain more than 32 bits.");
			string val = BitArrayToString(bits);
			WriteValue(new Pdp(MediaType.Timer, timer, Format.Binary), val);
		}
		public void WriteTimerHex(int timer, string val) {
			WriteValue(new Pdp(MediaType.Timer, timer, Format.Hex), val);
		}
		public void WriteTimerTimes(int timer, string val) {
			WriteValue(new Pdp(MediaType.Timer, timer, Format.Times), val);
		}

		// Texts
		public string ReadText(int text) {
			return (string) ReadValue(new Pdp(MediaType.Text, text, Format.Text));
		}
		public void WriteText(int text, string val) {
			WriteValue(new Pdp(MediaType.Text, text, Format.Text), val);
		}

		// DBs
		public int ReadDatablockInt(int datablock, int elem) {
			return (int) ReadValue(new Pdp(MediaType.DB, datablock, elem, Format.Decimal));
		}
		public string ReadDatablockIntWithComma(int datablock, int elem) {
			return (string) ReadValue(new Pdp(MediaType.DB, datablock, elem, Format.DecimalWithComma));
		}
		public float ReadDatablockFloat(int datablock, int elem) {
			return (float) ReadValue(new Pdp(MediaType.DB, datablock, elem, Format.Float));
		}
		public BitArray ReadDatablockBinary(int datablock, int elem) {
			return (BitArray) ReadValue(new Pdp(MediaType.DB, datablock, elem, Format.Binary));
		}
		public string ReadDatablockHex(int datablock, int elem) {
			return (string) ReadValue(new Pdp(MediaType.DB, datablock, elem, Format.Hex));
		}		
		public void WriteDatablock(int datablock, int elem, int val) {
			WriteValue(new Pdp(MediaType.DB, datablock, elem, Format.Decimal), val.ToString());
		}
		public void WriteDatablockIntWithComma(int datablock, int elem, string val) {
			WriteValue(new Pdp(MediaType.DB, datablock, elem, Format.DecimalWithComma), val);
		}
		public void WriteDatablock(int datablock, int elem, float val) {
			WriteValue(new Pdp(MediaType.DB, datablock, elem, Format.Float), val.ToString());
		}
		public void WriteDatablock(int datablock, int elem, BitArray bits) {
			if (bits.Count > 32) throw new ArgumentException("A datablock can't contain more than 32 bits.");
			string val = BitArrayToString(bits);
			WriteValue(new Pdp(MediaType.DB, datablock, elem, Format.Binary), val);
		}
		public void WriteDatablockHex(int datablock, int elem, string val) {
			WriteValue(new Pdp(MediaType.DB, datablock, elem, Format.Hex), val);
		}
		#endregion

		#region Other

		// PLC Status
		public string ReadStatus() {
			IPdp pdp = new Pdp(MediaType.Status);
			return (string) ReadValue(pdp);
		}	
		
		#endregion

		#endregion

		private static string BitArrayToString(BitArray bits) {
			string result = "";
			foreach(bool b in bits) result += (b) ? "1" : "0";
			return result;
		}

	}
}
