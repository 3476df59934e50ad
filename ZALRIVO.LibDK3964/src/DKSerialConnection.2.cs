using System;
using System.IO.Ports;

namespace ZALRIVO.LibDK3964
{
	public class DKSerialConnection : DKConnection
	{
		private DKSerialPort port;

        /// <summary>
        /// Creates a serial connection with baudrate and COM port
        /// </summary>
        /// <param name="comPort">COM-Port e.g. "COM2"</param>
        /// <param name="baudrate">e.g. 9600</param>
		public DKSerialConnection(String comPort, int baudrate) : 
			this(comPort, baudrate, 8, Parity.None, StopBits.One, Handshake.None)
		{}


        /// <summary>
        /// Creates a serial connection with specific attributes
        /// </summary>
        /// <param name="comPort">e.g. "COM2"</param>
        /// <param name="baudrate">e.g. 9600</param>
        /// <param name="dataBits">e.g. 8</param>
        /// <param name="parity"></param>
        /// <param name="stopBits"></param>
        /// <param name="handShake"></param>
		public DKSerialConnection(String comPort, int baudrate, int dataBits, 
			Parity parity, StopBits stopBits, Handshake handShake)
		{
            port = new DKSerialPort(this, comPort, baudrate, dataBits, parity, stopBits, handShake);
		}

        ///<summary>
        /// Returns the serial port as an IPort.
        ///</summary>
		internal override IPort GetPort()
		{
			return port;
		}
	}
}
