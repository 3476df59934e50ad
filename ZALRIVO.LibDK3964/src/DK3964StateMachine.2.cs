/*
 * Runs both sides of a framed serial link protocol as a state machine. Send starts a transmission,
 * bytes from the port arrive through OnDataReceived, and one-shot timers report timeouts through
 * OnTimeout; the last two hand each event to whichever state method Dispatch currently points at.
 * The sender writes STX, waits for DLE, writes the DLE-escaped data with a DLE ETX trailer and an
 * XOR check byte, then waits for a final DLE, retrying within the sac and tac limits. The receiver
 * answers STX with DLE, unescapes bytes up to DLE ETX, checks the BCC and replies DLE or NAK.
 * Shared fields are guarded by stateMutex, and results leave only through the Progress, Error and
 * DataReceived events.
 */
using System;
using System.IO;
using System.Threading;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.LibDK3964
{
	/// <summary>
	/// Constructors are internal; DKConnection.Open creates the instance and attaches its own
	/// handlers to the three events.
	/// </summary>
	public class DK3964StateMachine
	{
		/// <summary>
		/// DLE also serves as the escape byte, so a DLE inside the payload travels on the wire as
		/// two DLEs.
		/// </summary>
		private const byte NAK = 0x15;  // = 0x15
		private const byte STX = 0x02;  // = 0x02
		private const byte ETX = 0x03;  // = 0x03
		private const byte DLE = 0x10;  // = 0x10

        public event DKProgressEventHandler Progress;
        public event DKErrorEventHandler Error;
        public event DKDataEventHandler DataReceived;

        /// <summary>
        /// Every state handler has this shape; changing state means assigning a different one of
        /// these delegates to Dispatch.
        /// </summary>
        private delegate void State(DKStateMachineEvent e);

        private IPort port;

		/// <summary>
		/// sac and tac are limits, while sacCurrent and tacCurrent count attempts from 1 and are
		/// compared with &lt;=, so a limit of 6 allows six tries.
		/// </summary>
		private int sac;
		private int sacCurrent;
		private int tac;
		private int tacCurrent;
		/// <summary>
		/// Both are timer periods in milliseconds for StartTimer: adt bounds each wait for the
		/// partner's DLE, cdt the gap between received chunks.
		/// </summary>
		private int adt;
		private int cdt;

        /// <summary>
        /// Send and IsSendPossible read these flags to refuse a new transmission while either
        /// exchange is running.
        /// </summary>
        private bool receiving = false;
        private bool sending = false;
        
        private bool stxSent = false;
        /// <summary>
        /// Set when a DLE is followed by a byte other than DLE or ETX; it forces a NAK at the BCC
        /// check even when the checksum matches.
        /// </summary>
        private bool nakNoted = false;

        /// <summary>
        /// Private copy of the caller's payload made in Send and re-read by SendSendDataState on
        /// every transmission attempt.
        /// </summary>
        private byte[] dataToSend;

		/// <summary>
		/// Previous byte seen by the receiver, used to recognise DLE pairs.
		/// </summary>
		private byte lastRecvByte = 0x00;
		private MemoryStream recvBuffer;

		private Timer timer;
		/// <summary>
		/// Advanced by every StartTimer and StopTimer; each timer carries the value current when it
		/// was created, and OnTimeout ignores a callback whose value no longer matches.
		/// </summary>
		private int timerGeneration;
		/// <summary>
		/// Running XOR check byte used by both the sender and receiver paths; each path sets it to
		/// 0 before building or reading a frame.
		/// </summary>
		private byte bcc;

        /// <summary>
        /// Guards all state; the owning thread can acquire it again, so nested state calls each
        /// wait and release once while the outer caller keeps ownership.
        /// </summary>
        Mutex stateMutex = new Mutex();
		/// <summary>
		/// Current state handler; OnDataReceived and OnTimeout call it, and the state methods
		/// reassign it.
		/// </summary>
		private State Dispatch;

        private ILogger logger;

        #region State Delegate Objects

        private State idleStateDelegate;
        private State sendWaitDLE1StateDelegate;
        private State sendNoReceiveStateDelegate;
        private State sendWaitDLE2StateDelegate;
        private State recvWaitDataStateDelegate;
        private State recvWaitBCCStateDelegate;

        #endregion

        private DKConnection conn;


        #region Constructors

        /// <summary>
        /// Each state delegate is created once so Dispatch always switches between the same
        /// instances; the machine starts idle and listens to the port.
        /// </summary>
        internal DK3964StateMachine(DKConnection conn, IPort port, int sac, int tac, int adt, int cdt)
        {
            this.conn = conn;
            conn.Log(LogMessageType.LibDK, "DK: State machine create with SAC: {0}, TAC: {1}, ADT: {2}, CDT: {3}", sac, tac, adt, cdt);

            this.idleStateDelegate = new State(this.IdleState);
            this.sendWaitDLE1StateDelegate = new State(this.SendWaitDLE1State);
            this.sendNoReceiveStateDelegate = new State(this.SendNoReceiveState);
            this.sendWaitDLE2StateDelegate = new State(this.SendWaitDLE2State);
            this.recvWaitDataStateDelegate = new State(this.RecvWaitDataState);
            this.recvWaitBCCStateDelegate = new State(this.RecvWaitBCCState);
            


			this.port = port;

			this.sac = sac;
			this.tac = tac;
			this.adt = adt;
			this.cdt = cdt;

			this.Dispatch = idleStateDelegate;

			// From here on port data reaches OnDataReceived; Dispose removes this subscription.
			port.DataReceived += new DataReceivedHandler(this.OnDataReceived);
		}

		/// <summary>
		/// These write-only setters replace the constructor values and apply to the next attempt
		/// count comparison or timer started.
		/// </summary>
		public int SetupAttemptCount
		{
			set
			{
				sac = value;
			}
		}

		public int TransmissionAttemptCount
		{
			set
			{
				tac = value;
			}
		}

		public int AttemptDelayTime
		{
			set
			{
				adt = value;
			}
		}

		public int CharDelayTime
		{
			set
			{
				cdt = value;
			}
		}

		/// <summary>
		/// Defaults: six setup attempts, six transmission attempts, 4000 ms attempt delay and 1020
		/// ms character delay.
		/// </summary>
		internal DK3964StateMachine(DKConnection conn, IPort port) : this(conn, port, 6, 6, 4000, 1020)
		{
		}

		#endregion

		#region Methods

		internal void SetLogger(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// Cancels any pending timeout and detaches from the port; once port is null a repeated
		/// call only stops the timer again.
		/// </summary>
		public void Dispose()
		{
			StopTimer();
			if (port != null)
			{
				port.DataReceived -= new DataReceivedHandler(this.OnDataReceived);
				port = null;
			}
		}

		#endregion

		#region Common Sender Functions

		/// <summary>
		/// Writes the buffer in pieces no larger than the port's free output space, sleeping 1 ms
		/// while it is full; e.g. 10 bytes with 4 free go out as 4, then the other 6 as space
		/// opens. The caller holds stateMutex throughout, so other events wait until the write is
		/// done.
		/// </summary>
		private void SendDataToPort(byte[] data)
		{
			int off = 0;
			int n, datalen;
			int toSend;

			datalen = data.Length;
			conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendDataToPort ({0} bytes)", datalen);
			while (true)
			{
				n = port.OutBufferFreeCount;
				if (n == 0)
				{
					Thread.Sleep(1);
				}
				if (n != 0)
				{
					toSend = (n > datalen) ? datalen : n;
					port.Write(data, off, toSend);
					datalen -= toSend;
					off += toSend;
					if (datalen <= 0)
					{
						break;
					}
				}
			}
			conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendDataToPort");
		}

		#endregion

		#region Sender Side

		#region Sender Start

		/// <summary>
		/// Starts a whole transmission: the transmission count goes back to 1 and the setup loop
		/// begins.
		/// </summary>
		private void SendInitTACState()
		{
            conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendInitTACState");

			tacCurrent = 0x01;

			try
			{
				SendInitSACState();
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendInitTACState");
			}
		}

		/// <summary>
		/// Starts one transmission attempt with a fresh setup count; SendWaitDLE2State also calls
		/// this to retry after a failed attempt.
		/// </summary>
		private void SendInitSACState()
		{
            conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendInitSACState");

			sacCurrent = 0x01;
			
			try
			{
				SendSendSTXState();
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendInitSACState");
			}
		}

		/// <summary>
		/// Dispatch is switched before STX goes out so the reply reaches SendWaitDLE1State, and the
		/// input buffer is emptied first so an old byte cannot pass for the reply.
		/// </summary>
		private void SendSendSTXState()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendSendSTXState");

				Dispatch = sendWaitDLE1StateDelegate;
				port.DiscardInBuffer();
				port.WriteByte(STX);
				stxSent = true;
				SendStartADT1State();
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendSendSTXState");
                stateMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Arms the adt timeout for the DLE answer; if it expires, the timeout event goes to
		/// SendWaitDLE1State.
		/// </summary>
		private void SendStartADT1State()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendStartADT1State");

				StartTimer(adt);
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendStartADT1State");
                stateMutex.ReleaseMutex();
			}
		}

		#endregion
		#region Sender

		/// <summary>
		/// Handles the answer to STX: DLE starts the data phase, STX only re-arms the timer without
		/// using an attempt, and any other byte or a timeout counts as a failed setup attempt.
		/// </summary>
		private void SendWaitDLE1State(DKStateMachineEvent evnt)
		{
            stateMutex.WaitOne();
            conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendWaitDLE1State ({0})", evnt);

			try
			{
				////Cancel the timer
				StopTimer();

				// is the event a timeout
				if (!evnt.Timeout)
				{                   
					// Is the received byte the expected DLE
					if (evnt.DataByte == DLE)
					{
                        conn.Log(LogMessageType.LibDKData, "LibDK: Received DLE");
						// Set before SendSendDataState, which moves Dispatch on to the DLE2 wait
						// through SendStartADT2State before returning.
						Dispatch = sendNoReceiveStateDelegate;
						SendSendDataState();
						return;
					}
                    // It's an STX, so restart the attempt delay timer
                    else if (evnt.DataByte == STX)
                    {
                        conn.Log(LogMessageType.LibDKError, "LibDK: Received STX");
                        SendStartADT1State();
                        return;
                    }
                    else
                    {
                        conn.Log(LogMessageType.LibDKWarning, "LibDK: Received invalid character ({0})", evnt.DataByte);
                    }						
				}
				// With sac = 6 STX is sent on attempts 1 to 6; the failure that lifts sacCurrent
				// to 7 sends NAK and raises the error.
				sacCurrent++;
                conn.Log(LogMessageType.LibDKWarning, "LibDK: SAC now{0}", sacCurrent);

                if (sacCurrent <= sac)
				{
					SendSendSTXState();
				}
				else
				{
                    conn.Log(LogMessageType.LibDKError, "LibDK: Exeeded setup attempt count, send NAK");
					SendSendNAKState();
					FireErrorEvent("Setup attempt count exeeded.");
				}
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendWaitDLE1State");
                stateMutex.ReleaseMutex();
			}

		}

		/// <summary>
		/// Builds the frame from dataToSend: each DLE doubled, then DLE ETX, then the XOR of every
		/// byte before it. For 41 10 the frame is 41 10 10 10 03 52, with bcc going 41, 51, 41,
		/// then 51 after the trailing DLE and 52 after ETX.
		/// </summary>
		private void SendSendDataState()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendSendDataState");

				//Escape all DLE's in the data stream
				byte[] dataBuffer = new byte[dataToSend.Length * 2];
				// j counts bytes placed in dataBuffer and ends as the escaped length; twice the
				// payload length covers the case where every byte is a DLE.
				int j = 0;

				bcc = 0x00;

				for (int i = 0; i < dataToSend.Length; i++)
				{
					byte b = dataToSend[i];
					bcc ^= b;

					//copy the byte
					dataBuffer[j] = b;
					j++;

					//is the byte to send a DLE
					if (b == DLE)
					{
						//XOR the BCC
						bcc ^= b;

						//Add a escape DLE
						dataBuffer[j] = b;
						j++;
					}
				}

				//Prepare Buffer with room for DLE, ETX and BCC
				byte[] cdata = new byte[j + 3];
				Array.Copy(dataBuffer, cdata, j);
				
				//Add ETX
				cdata[j] = DLE;
				bcc ^= DLE;
				cdata[j+1] = ETX;
				bcc ^= ETX;

				//Add BCC
				cdata[j + 2] = bcc;
			
				// State and timer are set before writing, so the adt window includes the write
				// time and the answer is handled as the final DLE once the mutex is released.
				SendStartADT2State();
				SendDataToPort(cdata);
			}
			finally
			{                
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendSendDataState");
                stateMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Appends DLE ETX and the finished check byte to whatever bcc already holds, then waits
		/// for the final DLE as SendSendDataState does.
		/// </summary>
		private void SendEndDataState()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendEndDataState");

				byte[] endBytes = new byte[3];
						
				endBytes[0] = DLE;
				bcc ^= DLE;
				endBytes[1] = ETX;
				bcc ^= ETX;
				endBytes[2] = bcc;

				SendStartADT2State();
				SendDataToPort(endBytes);
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendEndDataState");
                stateMutex.ReleaseMutex();
			}
				
		}

		/// <summary>
		/// Arms the adt timeout and routes the next byte or timeout to SendWaitDLE2State.
		/// </summary>
		private void SendStartADT2State()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendStartADT2State");

				StartTimer(adt);
				Dispatch = sendWaitDLE2StateDelegate;
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendStartADT2State");
                stateMutex.ReleaseMutex();

			}
		}

		/// <summary>
		/// Handles the receiver's verdict on the frame: DLE completes the send; any other byte or a
		/// timeout costs one transmission attempt and, while attempts remain, starts again from STX
		/// with a fresh setup count.
		/// </summary>
		private void SendWaitDLE2State(DKStateMachineEvent evnt)
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendWaitDLE2StateDelegate");

				// Is the recevei a DLE
				if (evnt.DataByte == DLE)
				{
					// The data has been sent successfully, return to the idle state
					Dispatch = idleStateDelegate;
					// No StopTimer is needed here because OnDataReceived stops the adt timer
					// before dispatching a byte.
					stxSent = false;
					// Clearing sending is what lets Send and IsSendPossible accept the next frame.
					sending = false;

					FireProgressEvent("Data sent successfully.");
					return;
				}
				else
				{
					// No timeout so stop the sending timer
					if (!evnt.Timeout)
					{
						StopTimer();
					}
				}

					/*
					When we get here, we got a timeout, or we received a character
					which was not expected, so increment the TAC and try again
					*/
				tacCurrent++;
                conn.Log(LogMessageType.LibDKWarning, "LibDK: Transmission attempt count now: {0}", tacCurrent);

                // As with setup, tac = 6 allows six transmissions before the NAK.
                if (tacCurrent <= tac)
				{
					SendInitSACState();
				}
				else
				{
					SendSendNAKState();
					FireErrorEvent("Transmission attempt count exeeded");
				}
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendWaitDLE2StateDelegate");
                stateMutex.ReleaseMutex();
			}
		}

        /// <summary>
        /// Abandons the transmission: back to idle, NAK to the partner and sending cleared so a new
        /// Send is accepted; callers raise the reason afterwards.
        /// </summary>
        private void SendSendNAKState()
        {
            try
            {
                stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendSendNAKState");

                Dispatch = idleStateDelegate;
                port.WriteByte(NAK);
                sending = false;
            }
            finally
            {
                stateMutex.ReleaseMutex();
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendSendNAKState");
            }
        }
		#endregion

		#region Sender Sub-Funcitons
		/// <summary>
		/// Send data.
		/// </summary>
		/// <param name="data"></param>
		/// <returns>true on success.</returns>
		public bool Send(byte[] data)
		{
			// true only means the frame was accepted and STX written with its timer running;
			// delivery or failure arrives later through Progress or Error. A busy machine returns
			// false and also raises Error.
			bool returnVal = true;

			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering Send ({0} bytes)", data.Length);

				stxSent = false;

                if (sending)
                {
                    FireErrorEvent("Send not allowed, another send in progress.");
                    returnVal = false;
                }
                else if (receiving)
                {
                    FireErrorEvent("Send not allowed, receiving data.");
                    returnVal = false;
                }
                else
                {
                    // Copied so that later changes to the caller's array do not alter retries.
                    dataToSend = new byte[data.Length];
                    data.CopyTo(dataToSend, 0);
                    sending = true;
                    // Runs on the caller's thread up to the first DLE wait, then returns.
                    SendInitTACState();
                }
			}
			finally
			{
				conn.Log(LogMessageType.LibDKData, "LibDK: Leaving Send ({0} bytes)", data.Length);
                stateMutex.ReleaseMutex();
			}

			return returnVal;
		}

		/// <summary>
		/// Reads both flags under the mutex so they come from the same moment.
		/// </summary>
		public bool IsSendPossible()
		{
			stateMutex.WaitOne();
			bool b = !sending && !receiving;
			stateMutex.ReleaseMutex();
			return b;
		}
		#endregion

		#region Sender Misc States

		/// <summary>
		/// Any event arriving while this state is current aborts the send with NAK.
		/// </summary>
		private void SendNoReceiveState(DKStateMachineEvent evnt)
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering SendNoReceiveState");

				SendSendNAKState();
				FireErrorEvent("Received unexpeced charackter");
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving SendNoReceiveState");
                stateMutex.ReleaseMutex();
			}
		}

		#endregion

		#endregion
		
		#region Receiver Side

		#region Receiver Start

		/// <summary>
		/// Only STX starts a reception; every other byte is ignored while idle.
		/// </summary>
		private void IdleState(DKStateMachineEvent evnt)
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering IdleState");
                
				if (evnt.DataByte == STX)
				{
					// Cleared for each frame so a bad escape in an earlier frame cannot fail this
					// one.
					nakNoted = false;
					receiving = true;
					RecvSendDLE1State();
				}
			}
			finally
			{
				stateMutex.ReleaseMutex();
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving IdleState");
			}
		}

		/// <summary>
		/// Prepares an empty reception (buffer, check byte, pair tracking), answers STX with DLE
		/// and allows cdt ms for the first data.
		/// </summary>
		private void RecvSendDLE1State()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering RecvSendDLE1State");

				lastRecvByte = 0x00;
				Dispatch = recvWaitDataStateDelegate;
				recvBuffer = new MemoryStream(100);
				bcc = 0x00;
				port.WriteByte(DLE);
				StartTimer(cdt);
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving RecvSendDLE1State");
                stateMutex.ReleaseMutex();
			}
		}

		#endregion

		#region Receiver

		/// <summary>
		/// Unescapes incoming bytes into recvBuffer while folding every byte, escapes and DLE ETX
		/// included, into bcc. A lone DLE is held back until the next byte shows whether it is a
		/// doubled DLE, the DLE ETX end mark or an invalid pair.
		/// </summary>
		private void RecvWaitDataState(DKStateMachineEvent evnt)
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering RecvSWaitDataState");

				// Wait for data until the timer elapses
				if (evnt.Timeout)
				{
					// The timer has timed out, 
					RecvSendNAKState();
					FireErrorEvent("Timeout while receiving data.");
					return;
				}

				// Folded in before classification to match the sender, which also counts escape
				// DLEs and the trailer in the check byte.
				bcc ^= evnt.DataByte;

				byte lastByte = lastRecvByte;
				lastRecvByte = evnt.DataByte;

				// Read data
				if (lastByte == DLE)
				{
					if (evnt.DataByte == ETX)
					{
						// ETX is not stored; the next byte is the check byte.
						Dispatch = recvWaitBCCStateDelegate;
					}
					else if (evnt.DataByte == DLE)
					{
						// Reset to 0x00 right after, so a third DLE starts a new pair instead of
						// pairing with this one.
						recvBuffer.WriteByte(DLE);
						//The next time we get a DLE byte it will be a regular DLE not an end sequence
						lastRecvByte = 0x00;
					}
					else
					{
						// The bad pair is not stored; the frame is still read to its end and
						// refused at the BCC check.
						nakNoted = true;
					}
				}
				else if (evnt.DataByte != DLE)
				{
					recvBuffer.WriteByte(evnt.DataByte);
				}				

				// OnDataReceived stopped the timer for this chunk; it is re-armed only after the
				// chunk's last byte, so cdt limits the gap between chunks and also the wait for
				// the check byte after DLE ETX.
				if (evnt.IsLastByte)
				{
					StartTimer(cdt);
				}
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving RecvSWaitDataState");
                stateMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// XORing the received check byte into bcc gives 0 only when they are equal; expBCC keeps
		/// the value before that for the log. For 41 10 10 10 03 52 bcc reaches 52 before the check
		/// byte, and 52 ^ 52 = 0.
		/// </summary>
		private void RecvWaitBCCState(DKStateMachineEvent evnt)
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering RecvWaitBCCState");

				byte expBCC = bcc;

				StopTimer();
				if (evnt.Timeout)
				{
					RecvSendNAKState();
					FireErrorEvent("Timeout while receiving data.");
					return;
				}
				bcc ^= evnt.DataByte;

				if (bcc != 0)
				{
                    conn.Log(LogMessageType.LibDKError, "LibDK: BCC failure, should be {0} is {1}", expBCC, evnt.DataByte);
				}

				// A bad escape pair fails the frame even with a correct check byte.
				if (bcc != 0 || nakNoted)
				{
					RecvSendNAKState();

					if (nakNoted)
					{
						FireErrorEvent("NAK noted");
					}
					else
					{
						FireErrorEvent("BCC failure");
					}
				}
				else
				{
					
					byte[] retData = recvBuffer.ToArray();
					recvBuffer = null;
                    conn.Log(LogMessageType.LibDKData, "LibDK: Finished receiving {0} bytes", retData.Length);
					// Acknowledged and back to idle before DataReceived fires, so a handler that
					// calls Send finds receiving already cleared.
					RecvSendDLE2State();
					FireDataReceivedEvent(retData);
				}
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving RecvWaitBCCState");
                stateMutex.ReleaseMutex();
			}
		}

		#endregion
		#region Receiver End

		/// <summary>
		/// Ends a good reception: idle again, receiving cleared and DLE written as acknowledgement.
		/// </summary>
		private void RecvSendDLE2State()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering RecvSendDLE2State");

				Dispatch = idleStateDelegate;
				receiving = false;
				port.WriteByte(DLE);
				FireProgressEvent("Ready");
			}
			finally
			{
				stateMutex.ReleaseMutex();
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving RecvSendDLE2State");
			}
		}

		/// <summary>
		/// Ends a failed reception with NAK and still reports "Ready" through Progress; the caller
		/// raises the matching Error.
		/// </summary>
		private void RecvSendNAKState()
		{
			try
			{
				stateMutex.WaitOne();
                conn.Log(LogMessageType.LibDKData, "LibDK: Entering RecvSendNAKState");

				Dispatch = idleStateDelegate;
				port.WriteByte(NAK);
				receiving = false;
				FireProgressEvent("Ready");
			}
			finally
			{
                conn.Log(LogMessageType.LibDKData, "LibDK: Leaving RecvSendNAKState");
                stateMutex.ReleaseMutex();
			}
		}

		#endregion
		#endregion

		#region Event Handlers
		/// <summary>
		/// Passes the received bytes to the current state one at a time, reusing a single event
		/// object, with IsLastByte set on the final byte. The pending timeout is cancelled first
		/// because fresh input answers whatever was being waited for.
		/// </summary>
		private void OnDataReceived(byte[] data)
		{
			StopTimer();
			DKStateMachineEvent evnt = new DKStateMachineEvent();

			evnt.Timeout = false;
			int dataLen = data.Length;
			for (int i = 0; i < dataLen; i++)
			{
				evnt.DataByte = data[i];
				evnt.IsLastByte = (i == dataLen - 1);

                try
                {
                    stateMutex.WaitOne();
                    Dispatch(evnt);
                }
                catch (Exception ex)
                {
                    // A failing state handler resets the machine to idle and reports it; the loop
                    // then goes on with the remaining bytes.
                    ResetAfterError(ex);
                }
                finally
                {
                    // If WaitOne itself threw, the mutex is not held and ReleaseMutex throws; that
                    // exception is dropped so the loop can continue.
                    try
                    {
                        stateMutex.ReleaseMutex();
                    }
                    catch
                    {
                    }
                }

			}
		}

		/// <summary>
		/// Runs on a thread-pool thread when a one-shot timer fires. o holds the generation the
		/// timer was created with; a mismatch means StopTimer or a newer StartTimer has run since,
		/// so the callback is stale and discarded.
		/// </summary>
		private void OnTimeout(object o)
		{
			DKStateMachineEvent evnt = new DKStateMachineEvent();
			evnt.Timeout = true;
			
			stateMutex.WaitOne();
			try
			{
				if ((int)o != timerGeneration)
				{
					return;
				}
				Dispatch(evnt);
			}
			catch (Exception ex)
			{
				ResetAfterError(ex);
			}
			finally
			{
				stateMutex.ReleaseMutex();
			}
		}

		#endregion

		#region Helper Functions

		private void StartTimer(int msec)
		{
			StopTimer();
			// Timeout.Infinite as period makes the timer fire once. The generation moves e.g. from
			// 4 to 5 in StopTimer and to 6 here, so only the timer carrying 6 is live.
			timer = new Timer(new TimerCallback(this.OnTimeout), Interlocked.Increment(ref timerGeneration), msec, Timeout.Infinite);
		}

		private void StopTimer()
		{
			// Advanced even when no timer exists, so a callback already waiting for the mutex sees
			// a mismatch.
			Interlocked.Increment(ref timerGeneration);
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
		}

		/// <summary>
		/// Returns to idle with both busy flags cleared so the next STX or Send is accepted, and
		/// passes the exception text on through Error.
		/// </summary>
		private void ResetAfterError(Exception ex)
		{
			StopTimer();
			Dispatch = idleStateDelegate;
			stxSent = false;
			sending = false;
			receiving = false;
			FireErrorEvent("State machine error: " + ex.Message);
		}

		/// <summary>
		/// Each raiser does nothing when no handler is attached.
		/// </summary>
		private void FireDataReceivedEvent(byte[] data)
		{
			if (DataReceived != null)
			{
				DataReceived(data);
			}
		}

		private void FireProgressEvent(string msg)
		{
			if (Progress != null)
			{
				Progress(msg);
			}
		}

		private void FireErrorEvent(string msg)
		{
			if (Error != null)
			{
				Error(msg);
			}
		}
		#endregion
    }
}
