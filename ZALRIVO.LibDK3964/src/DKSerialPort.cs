/*
 * Wraps a SerialPort behind IPort. The constructor only sets line parameters. Open starts a
 * background thread that polls for incoming bytes and raises DataReceived with each chunk. Close
 * stops that thread before closing the port. Port access from callers and from the reader thread
 * is serialized through portLock.
 */
using System;
using System.IO.Ports;
using System.Threading;

using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.LibDK3964
{
	internal delegate void DataReceivedHandler( byte[] data );

	/// <summary>
	/// This class is used to open and manage serial ports
	/// </summary>
	internal class DKSerialPort : IPort
	{
		/// <summary>
		/// Nothing is opened here; RTS is raised once Open runs, and line errors go to
		/// port_ErrorReceived.
		/// </summary>
		internal DKSerialPort( DKConnection conn, string name, int baudrate, int dataBits, Parity parity, StopBits stopBits, Handshake handShake )
		{
			this.conn = conn;
			this.port = new SerialPort( name );
			this.port.RtsEnable = true;
			this.port.ErrorReceived += new SerialErrorReceivedEventHandler( port_ErrorReceived );
			this.port.BaudRate = baudrate;
			this.port.Handshake = handShake;
			this.port.StopBits = stopBits;
			this.port.Parity = parity;
			this.port.DataBits = dataBits;
			this.port.ReceivedBytesThreshold = 1;
		}

		/// <summary>
		/// Line errors reach only the console, not the connection log, and reading continues.
		/// </summary>
		void port_ErrorReceived( object sender, SerialErrorReceivedEventArgs e )
		{
			Console.WriteLine( "***************************************" );
			Console.WriteLine( "*** " + e.EventType + " " + e.ToString() );
			Console.WriteLine( "***************************************" );
		}

		public event DataReceivedHandler DataReceived;

		public void DiscardInBuffer()
		{
			lock( this.portLock )
			{
				// Failures are swallowed, so this also returns quietly on a closed port.
				try
				{
					this.port.DiscardInBuffer();
				}
				catch
				{
				}
			}
			this.conn.Log( LogMessageType.Port, "LibDK: DiscardInBuffer" );
		}

		public int OutBufferFreeCount
		{
			get
			{
				lock( this.portLock )
				{
					// A fixed value, regardless of how much is queued in the port's output buffer.
					return 2000;
				}
			}
		}

		#region Properties

		public bool IsOpen
		{
			get
			{
				lock( this.portLock )
				{
					return ( this.port != null && this.port.IsOpen );
				}
			}
		}

		#endregion

		#region IPort Members

		public void Open()
		{
			lock( this.portLock )
			{
				// A second open is rejected rather than ignored, so callers must check IsOpen
				// first.
				if( this.port.IsOpen )
					throw new InvalidOperationException( "Port is already open" );

				this.port.Open();

				this.conn.Log( LogMessageType.Port, "LibDK: Serial port {0} open> Baudrate: {1}, DataBits: {2}, Parity: {3}, StopBits: {4}, Handshake: {5}",
					this.port.PortName, this.port.BaudRate, this.port.DataBits, this.port.Parity, this.port.StopBits, this.port.Handshake );

				// Drops bytes that arrived before opening, so the reader only delivers data
				// received from now on.
				this.port.DiscardInBuffer();

				StartReader();
			}
		}

		public void Close()
		{
			lock( this.portLock )
			{
				if( !this.port.IsOpen )
					throw new InvalidOperationException( "Port is not open" );

				try
				{
					// The reader is stopped before the port closes; all exceptions here are
					// swallowed.
					StopReader();

					try
					{
						this.port.Close();
					}
					catch
					{
					}
					this.conn.Log( LogMessageType.Port, "LibDK: Serial port {0} closed", this.port.PortName );
				}
				catch
				{
				}
			}
		}

        private void StartReader()
        {
            this.reader = new Thread(Reader);
            this.reader.Start();
        }

		private void StopReader()
        {
            try
            {
                this.reader.Abort();
            }
            catch
            {
            }
            this.reader = null;
        }

        private void Reader()
        {
			this.port.ReadTimeout = 100;

            while( true )
            {
				var size = 0;
				var count = 0;
				lock( this.portLock )
				{
					// Ends the thread once the port is closed or gone.
					if( this.port == null || !this.port.IsOpen )
                        break;

                    size = this.port.BytesToRead;
                }

                // Polls every 5 ms while nothing is waiting instead of blocking on a read.
                if( size == 0 )
                    Thread.Sleep( 5 );
                else
                {
                	byte[] data;
                	lock( this.portLock )
                	{
                	    data = new byte[size];
						try
						{
							// A failed read leaves count at 0, so that chunk is not delivered.
							count = this.port.Read( data, 0, data.Length );
						}
						catch {}

						this.conn.Log( LogMessageType.DataOutLibDK2, "LibDK: Read done({0:x})", data );
					}

					// Raised outside portLock on the reader thread, so a slow handler does not
					// block writers on other threads.
					if( count > 0 )
						FireDataReceived( data );
                }
            }
		}

		private void FireDataReceived( byte[] data )
		{
			if( DataReceived != null )
				DataReceived( data );
		}

		public void WriteByte( byte data )
		{
			lock( this.portLock )
			{
				if( !this.port.IsOpen )
					throw new InvalidOperationException( "Port not open" );

				this.port.Write( new byte[] { data }, 0, 1 );
			}
			this.conn.Log( LogMessageType.DataOutLibDK2, "LibDK: WriteByte ({0:x})", data );
		}

		public void Write( byte[] data, int index, int count )
		{
			lock( this.portLock )
			{
				if( !this.port.IsOpen )
					throw new InvalidOperationException( "Port not open" );

				// Logs the whole array even when only index..count is sent.
				this.conn.Log( LogMessageType.DataOutLibDK2, "LibDK: Write ({0})", ByteArrayToString( data ) );
				this.port.Write( data, index, count );
			}
		}
		#endregion

        /// <summary>
        /// Each byte becomes lowercase hex plus a space, e.g. {0x0A, 0xFF} gives "a ff "; the
        /// StringBuilder itself is returned and turned into text when formatted.
        /// </summary>
        internal object ByteArrayToString( byte[] data )
        {
            var sb = new System.Text.StringBuilder();
            foreach( var b in data )
                sb.AppendFormat( System.Globalization.CultureInfo.InvariantCulture, "{0:x} ", b );
            return sb;
        }
		
		#region Private variables
    	private object portLock = new object();
        private SerialPort port;
        private DKConnection conn;
        private Thread reader;
		#endregion
	}
}
