/*
 * Sends an HTTP request to a station through the SCommXX7 COM component and streams the reply back
 * through a partial-response callback. GetResource builds the request bytes, sends the first
 * packet and blocks in Wait on waitEvent. Meanwhile scommXX7_AllEvts handles COM events: it sends
 * further request chunks after each "OK", forwards response data, acknowledges it with DK_OK and
 * signals waitEvent when the exchange ends. Both sides share request, requestPtr, expectOk,
 * sendingRequest, waitingForDataSent, errorMsg and lastEvent, and idle, guarded by stateLock,
 * makes the handler drop events outside a GetResource call.
 */
using System;
using System.Text;
using ZALRIVO.CS.WebConnect;
using ZALRIVO.CS.WebConnect.Comm.Legacy;
using SCommXX7;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Core.Interfaces.Logger;
using System.Threading;

namespace ZALRIVO.CS.WebConnect.XX7
{
	public partial class XX7SCommConnection : IXX7PcdConnection, IPcdConnectionForConnectionDispatcher, IDisposable
	{
		#region Fields

		/// <summary>
		/// Largest packet in bytes, including the five-byte header SendRequest puts before each
		/// chunk, so one chunk carries at most 225 request bytes.
		/// </summary>
		private const int MAX_XX7_FRAME = 230;

		/// <summary>
		/// Static, so it guards the shared conn counter across all instances.
		/// </summary>
		private static object connLock = new object ();

		/// <summary>
		/// Written to header byte 4 of an outgoing packet: 0 marks the final chunk, 1 says more
		/// chunks follow.
		/// </summary>
		private const byte LAST_PACKET = 0;
		private const byte NOT_LAST_PACKET = 1;

		private const int RESPONSE_TIMEOUT_MODEM = 70000;
		private const int RESPONSE_TIMEOUT = 3000;

		private SCommXX7.COSCommXX7 scommXX7;
		private int xx7conn;
		private int noResponseTimeout;
		private int retires;
		private bool expectOk;
		private bool sendingRequest;
		private bool waitingForDataSent = false;
		private byte[] request;
		private int requestPtr;

		/// <summary>
		/// Acknowledgement sent after each received data packet: the same four header bytes as
		/// outgoing packets, a 0 flag, then "OK" and a zero byte.
		/// </summary>
		private byte[] DK_OK = new byte[] {0, 12, (byte)127, (byte)127, 0, 79, 75, 0};

		private System.String errorMsg;
		private System.DateTime lastEvent;
		/// <summary>
		/// Auto-reset, so each Set releases one WaitOne in Wait and resets by itself.
		/// </summary>
		private AutoResetEvent waitEvent = new AutoResetEvent (false);

		private WebConnect wc;
		private PcdConnectionDispatcher disp;
		private ConnectionState connState;
		private PartitialResponseHandler responseHandler;

		/// <summary>
		/// True outside GetResource; while true, scommXX7_AllEvts drops every event.
		/// </summary>
		private bool idle = true;

		#endregion // Fields

		object stateLock = new object ();

		#region Constructor

		public XX7SCommConnection()
		{
			try {
				// Any failure creating the COM object is rethrown as a CommException with code
				// "1".
				scommXX7 = (COSCommXX7) Activator.CreateInstance (Type.GetTypeFromCLSID (new Guid ("027D63A5-5CF5-11D6-937D-00B0D0E253EA")));
				connState = ConnectionState.CreatedIConnectionPointContainer;
			} catch (Exception e) {
				throw new CommException (e.Message, "1", "CreateXX7SComm");
			}
		}
		#endregion // Constructor	
		#region Accessors
		public ConnectionState ConnectionState {
			get { return connState; }
		}
		#endregion
		#region Methods

		/// <summary>
		/// Increments, wraps modulo 65000 and increments again, so results stay in 1..65000 and
		/// never 0: from 0 the first call returns 2, and from 64999 it returns 1.
		/// </summary>
		private int GetConnectionNo ()
		{
			lock (connLock) {
				conn ++;
				conn %= 65000;
				return ++ conn;
			}
		}

		/// <summary>
		/// Send and wait failures are not thrown but passed to responseHandler as CommExceptions
		/// with codes "2" and "3".
		/// </summary>
		public void GetResource(IHttpRequest request, PartitialResponseHandler responseHandler)
		{
			this.responseHandler = responseHandler;
			// Cleared so a flag left over from an earlier exchange cannot end this one early.
			waitingForDataSent = false;
			idle = false;
			wc.Log (LogMessageType.Extended, "xx7: Entering GetResource of XX7SCommConnection");
			try {
				byte [] req = RequestBuilder.BuildRequest (request, RequestFeatures.RemovePortalCode | RequestFeatures.RemovePrefix |
					RequestFeatures.ReplaceCrLf, disp.StationSettings.Name);

				Exception xe = null;

				try {
					// Resets lastEvent and errorMsg before sending, so Wait measures silence and
					// errors for this exchange only.
					StartWait ();
					SendRequest (req);
				} catch (Exception ee) {
					wc.Log (LogMessageType.Error, "xx7: GetResource failed: {0}", ee.Message);
					xe = new CommException ("xx7 Communnication Error - Send failure",
					        "2", "XX7SCommConnection::GetResource()->SendRequest()", false);
				}
				if (xe != null) {
					responseHandler (null, 0, xe);
					return;
				}
				wc.Log (LogMessageType.Extended, "xx7: First request packet sent");

				try {
					// A COM Send failure inside SendRequest does not throw; it sets errorMsg,
					// which Wait raises after its first timeout slice.
					Wait (noResponseTimeout);
				} catch (Exception ee) {
					responseHandler (null, 0, new CommException ("xx7 Communnication Error: " + ee.Message, "3",
						"XX7SCommConnection::GetResource()->Wait ()", false));
				}

			} finally {
				// Set under the same lock the event handler takes, so no event is forwarded to
				// responseHandler once this call leaves.
				lock (stateLock) {
					idle = true;
				}
				Thread.Sleep (50);
				wc.Log (LogMessageType.Extended, "xx7: Leaving GetResource of XX7SCommConnection");
			}
		}

		/// <summary>
		/// "COM3" gives 3; null, a name not starting with "COM", or a suffix that does not parse,
		/// such as "COMx", gives 0.
		/// </summary>
		public int GetSerialPort (string serialPortName)
		{
			if (serialPortName == null || ! serialPortName.StartsWith ("COM"))
				return 0;
			try {
				return int.Parse (serialPortName.Substring (3));
			} catch {
				return 0;
			}
		}


		/// <summary>
		/// Drops the COM reference and kills every process whose lowercased name contains
		/// "scommxx7", ignoring all errors.
		/// </summary>
		public void KillSCommXX7 ()
		{
			scommXX7 = null;
			try{
				foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses()) {
					try {
						if (p.ProcessName.ToLower().Contains ("scommxx7")) {
							p.Kill ();
						}
					} catch {}
				}
			} catch {}
		}


		#endregion // Methods

		#region Event Handlers

		private void StartWait()
		{
			lastEvent = DateTime.Now;
			errorMsg = null;
		}


		/// <summary>
		/// Returns once waitEvent is signalled. After each timed-out slice it throws if an error
		/// was recorded, or if no event came within the last timeout ms; otherwise it waits again,
		/// so a steady flow of events keeps extending the wait.
		/// </summary>
		private void Wait (int timeout)
		{
			while (! waitEvent.WaitOne (timeout, false)) {
				// Timeout occured - maybe ok, maybe not
				TimeSpan diff = DateTime.Now - lastEvent;
				if (errorMsg != null) {
					if (wc != null)
						wc.Log (LogMessageType.Error, "xx7: Got Error event: {0}", errorMsg);
					throw new Exception (errorMsg);
				}
				if (diff.TotalMilliseconds > timeout) {
					if (wc != null)
						wc.Log (LogMessageType.Error, "xx7: No reaction from SCommXX7 within {0}ms", timeout);
					throw new Exception ("No response");
				}
			}
		}


		/// <summary>
		/// A non-null req starts a new request; null sends the next chunk from requestPtr. A
		/// 500-byte request goes out as 225, 225 and 50 bytes, and only the third packet is flagged
		/// as last.
		/// </summary>
		private void SendRequest (byte[] req)
		{
			if (req != null) {
				request = req;
				requestPtr = 0;
				wc.Log (LogMessageType.Debug, "xx7: -> Sending request with length of {0} bytes", req.Length);
			} else {
				wc.Log (LogMessageType.Debug, "xx7: -> Sending next part of request starting from {0}", requestPtr);
			}

			bool lastPacket = false;
			int l = Math.Min (MAX_XX7_FRAME, request.Length - requestPtr + 5);
			lastPacket = (request.Length - requestPtr + 5 <= MAX_XX7_FRAME);
			byte [] packet = new byte [l];
			packet [0] = 0;
			packet [1] = 12;
			packet [2] = 127;
			packet [3] = 127;
			packet [4] = lastPacket ? LAST_PACKET : NOT_LAST_PACKET;
			for (int i = 0; i < l - 5; i ++)
				packet [5 + i] = request [i + requestPtr];
			requestPtr += (l - 5);
			// Every chunk expects an "OK" back, and only when more chunks follow does that "OK"
			// trigger the next one.
			expectOk = true;
			sendingRequest = ! lastPacket;
			wc.Log (LogMessageType.Debug, "xx7: -> Packet: '{0}'", Encoding.ASCII.GetString (packet, 5, l - 5));
			try {
				scommXX7.Send (xx7conn, packet);
			} catch (Exception e) {
				wc.Log (LogMessageType.Debug, "xx7: -> Send failed: '{0}'", e.Message);
				errorMsg = "Send failed. SCommXX7 busy, retry later.";
			}
		}

		/// <summary>
		/// Runs under stateLock; returns 1, except 0 for an NFY_DATA event without a byte array.
		/// </summary>
		int scommXX7_AllEvts (int evtTypeNum, int Reason, int id, object dataObj)
		{
			lock (stateLock) {
				if (idle) {
					return 1;
				}
				lastEvent = DateTime.Now;
				TEvtType evtType = (TEvtType) evtTypeNum;
				TReason_Codes reason = (TReason_Codes) Reason;
				wc.Log (LogMessageType.Debug, "xx7: <- Event: Type:{0} Reason: {1}, Id: {2}, data: {3}", evtType, reason, id, dataObj);
				// Events for any other connection id are ignored.
				if (id != xx7conn) {
					wc.Log (LogMessageType.Debug, "xx7: x- Ignoring cause of id (curr: {4}) missmatch: Event: Type:{0} Reason: {1}, Id: {2}, data: {3}",
						evtType, reason, id, dataObj, xx7conn);
					return 1;
				}
				switch (reason) {
				case TReason_Codes.NFY_DATA_SENT:
					// Ends the wait only once the acknowledgement for the final response packet
					// has gone out.
					if (waitingForDataSent) {
						waitingForDataSent = false;
						waitEvent.Set ();
					}
					break;
				case TReason_Codes.NFY_OPEN_DONE:
				case TReason_Codes.NFY_CLOSE_DONE:
					waitEvent.Set ();
					break;
				case TReason_Codes.NFY_DATA:
					// A payload that is not a byte array just wakes the waiting GetResource.
					if (! (dataObj is byte[])) {
						waitEvent.Set ();
						return 0;
					}
					byte[] bytes = (byte []) dataObj;
					// Empty packets and bare five-byte headers with flag 128 carry no data.
					if (bytes.Length == 0 || (bytes.Length == 5 && bytes [4] == 128)) {
						wc.Log (LogMessageType.Debug, "xx7: Packet is contains no data or is 0x80 packet.. Ignoring");
						break;
					}
					// Kernel does respond with single "OK" after last packet of request
					if (bytes.Length >= 7 && bytes [5] == 79 && bytes [6] == 75) {	// "OK" back in
						wc.Log (LogMessageType.Debug, "xx7: Packet is 'O' 'K'");
						// An expected "OK" sends the next chunk if one remains; an unexpected one
						// ends the wait.
						if (expectOk) {
							expectOk = false;
							if (sendingRequest)
								SendRequest (null);
						} else
							waitEvent.Set ();
						break;
					}
					wc.Log (LogMessageType.Debug, "xx7: Packet contains data of size : {0}", bytes.Length - 5);
					// Strips the five-byte header before passing the data on.
					byte [] data = new byte [bytes.Length - 5];
					Array.Copy (bytes, 5, data, 0, data.Length);
					try {
						if (!idle)
							responseHandler (data, data.Length, null);
					} catch (Exception e) {
						wc.Log (LogMessageType.Critical, "xx7: PartitialResponseHandler failed!!!" + e.Message + "\n" + e.StackTrace);
					}
					wc.Log (LogMessageType.Debug, "xx7: -> Sending OK");
					try {
						scommXX7.Send (xx7conn, DK_OK);
						// Flag byte 0 marks the final response packet, so the next NFY_DATA_SENT
						// ends the wait; the flag is set only after a Send that did not throw.
						if (bytes [4] == 0)
							waitingForDataSent = true;
					} catch (Exception e) {
						wc.Log (LogMessageType.Debug, "xx7: -> Send failed: '{0}'", e.Message);
						errorMsg = "Send failed. SCommXX7 busy, retry later.";
					}
					break;
				case TReason_Codes.NFY_OPEN_ERROR:
				case TReason_Codes.NFY_CLOSE_ERROR:
				case TReason_Codes.NFY_DATA_ERROR:
					// Recorded rather than signalled; Wait throws it after its current timeout
					// slice.
					errorMsg = dataObj.ToString ();
					break;
				}
			}
			return 1;
		}		

		#endregion // Event Handlers


		#region Attributes

		/// <summary>
		/// Static counter shared by all instances, changed only inside GetConnectionNo under
		/// connLock.
		/// </summary>
		private static int conn;

		#endregion // Attributes

		#region IDisposable Members

		public void Dispose ()
		{
			// Skipped after KillSCommXX7 has cleared scommXX7; errors from Disconnect are ignored.
			if (scommXX7 != null) {
				try {
					Disconnect ();
				} catch {}
			}
		}

		#endregion


		public bool WillRespondedContentLengthBeCorrect (IHttpRequest request)
		{
			throw new Exception ("The method or operation is not implemented.");
		}


	}
}
