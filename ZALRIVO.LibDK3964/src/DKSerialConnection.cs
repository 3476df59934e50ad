/*
 * Builds a DKSerialPort from the serial settings at construction and hands it to the DKConnection
 * base as an IPort through GetPort.
 */
using System;
using System.IO.Ports;

namespace ZALRIVO.LibDK3964
{
	public class DKSerialConnection : DKConnection
	{
		private DKSerialPort port;

		/// <summary>
		/// Defaults: 8 data bits, no parity, one stop bit, no handshake.
		/// </summary>
		public DKSerialConnection(String comPort, int baudrate) : 
			this(comPort, baudrate, 8, Parity.None, StopBits.One, Handshake.None)
		{}

		public DKSerialConnection(String comPort, int baudrate, int dataBits, 
			Parity parity, StopBits stopBits, Handshake handShake)
		{
			port = new DKSerialPort(this, comPort, baudrate, dataBits, parity, stopBits, handShake);
		}

		internal override IPort GetPort()
		{
			return port;
		}
	}
}
