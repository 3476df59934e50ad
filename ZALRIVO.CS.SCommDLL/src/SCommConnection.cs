/*
 * Wraps a native PCD communication client in a connection object that holds one channel handle,
 * where zero means closed. Every command takes the same path: check the handle, call the matching
 * method on m_SCommClient.SCommNativeClient, and turn any status other than iPCD_COMCmdOK into an
 * SCommException. Each command also has a Begin/End pair that runs the synchronous method on a
 * delegate worker. The pair stores the delegate in m_ActiveDelegates under the returned
 * IAsyncResult and takes it back out in End to collect the result. A channel must be opened with
 * PcdConnectChannel or PcdComOpen before any other command, and PcdComClose resets the handle to
 * zero after a successful close.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using ZALRIVO.CS.SCommUtil;
using ZALRIVO.CS.SCommUtil.Exceptions;
using ZALRIVO.CS.SCommUtil.Interfaces;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SCommDLL
{
	/// <summary>
	/// Holds at most one open handle at a time, because both open methods throw while the handle is
	/// nonzero.
	/// </summary>
	public class SCommConnection
	{
		/// <summary>
		/// True while the private handle m_Pcdconn is nonzero. Unlike PcdConn, this reads the field
		/// without taking the lock.
		/// </summary>
		public bool Connected {
			get {
				return m_Pcdconn != 0;
			}
		}

		/// <summary>
		/// Keeps the client that supplies both the logger and the native calls. The handle starts
		/// at zero, so a new connection reports Connected as false until an open call succeeds.
		/// </summary>
		public SCommConnection (ISCommClient_ConnectionIfc iISCommClient) {
			m_SCommClient = iISCommClient;
			m_ActiveDelegates = new DelegateList ();
		}

		/// <summary>
		/// Reads the handle under lock(this). Every command checks this value for zero before it
		/// calls the native client.
		/// </summary>
		public int PcdConn {
			get {
				int conn;
				lock (this) { // thread safe
					conn = m_Pcdconn;
				}
				return conn;
			}
		}

		/// <summary>
		/// Returns the serial port names known to the system via SerialPort.GetPortNames. It needs
		/// no open channel and never touches the handle.
		/// </summary>
		public string[] FindAvailableModems ()
		{
			string [] modems = System.IO.Ports.SerialPort.GetPortNames ();
			return modems;
		}


		// asynchronous communication commands
		public void PcdConnectChannel (ref SCommPcdOpenData ioOpenData, uint wFlags, IntPtr hCallbackWnd)
		{
			// The state errors here and in every command carry iPCD_COMCmdOK as their status.
			// Callers must therefore tell them apart from native failures by the message text, not
			// by the status value.
			if (PcdConn != 0) {
				throw new SCommException ("PcdConnectChannel", SCommComStatus.iPCD_COMCmdOK, "Connection already open");
			}

			m_SCommClient.Logger.Log (Core.Interfaces.Logger.LogMessageType.Info, "{0} flags={1:X}", "PcdConnectChannel", wFlags);

			SCommComStatus comStatus;
			// The native call writes the new handle straight into m_Pcdconn through ref and may
			// update ioOpenData. Connected turns true as soon as that handle is nonzero.
			comStatus = m_SCommClient.SCommNativeClient.PcdConnectChannel (ref m_Pcdconn, ref ioOpenData, wFlags, hCallbackWnd);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdConnectChannel", comStatus, "");
			}
		}

		/// <summary>
		/// Runs PcdConnectChannel on a delegate worker and returns at once. The updated ioOpenData
		/// reaches the caller only through the ref parameter of EndPcdConnectChannel. The "already
		/// open" check runs on the worker, so that exception surfaces from the End call.
		/// </summary>
		public IAsyncResult BeginPcdConnectChannel (
			ref SCommPcdOpenData ioOpenData,
			uint wFlags, IntPtr hCallbackWnd,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdConnectChannel dpcdConnectChannel = new DPcdConnectChannel (PcdConnectChannel);

			// thread safe
			lock (m_ActiveDelegates) {
				// A callback that calls End can fire on the worker before AddDelegate runs.
				// Holding the lock across both steps makes such an End wait until the delegate is
				// stored.
				ar = dpcdConnectChannel.BeginInvoke (
					ref ioOpenData,
					wFlags,
					hCallbackWnd,
					callback,
					state
				);
				// Keyed by the IAsyncResult so the matching End method can find the delegate
				// instance that owns this call.
				m_ActiveDelegates.AddDelegate (ar, dpcdConnectChannel);
			}
			return ar;
		}

		/// <summary>
		/// Needs the IAsyncResult returned by BeginPcdConnectChannel. The lookup removes the entry,
		/// so each result can be ended only once, and the cast throws if the result came from a
		/// different Begin method.
		/// </summary>
		public void EndPcdConnectChannel (ref SCommPcdOpenData ioOpenData, IAsyncResult asyncResult)
		{
			// EndInvoke below blocks until the worker finishes. It rethrows any exception the
			// worker threw, including SCommException, so failures appear here rather than in
			// Begin.
			DPcdConnectChannel dpcdConnectChannel;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdConnectChannel = (DPcdConnectChannel) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here (maybe 35 seconds or more)
			dpcdConnectChannel.EndInvoke (ref ioOpenData, asyncResult);
		}


		/// <summary>
		/// Follows the same checks, logging and handle handling as PcdConnectChannel, but opens
		/// through the native PcdComOpen entry instead.
		/// </summary>
		public void PcdComOpen (ref SCommPcdOpenData ioOpenData, uint wFlags, IntPtr hCallbackWnd)
		{
			if (PcdConn != 0) {
				throw new SCommException ("PcdComOpen", SCommComStatus.iPCD_COMCmdOK, "Connection already open");
			}

			m_SCommClient.Logger.Log (Core.Interfaces.Logger.LogMessageType.Info, "{0} flags={1:X}", "PcdComOpen", wFlags);

			SCommComStatus comStatus;
			// As with PcdConnectChannel, the handle is written into m_Pcdconn through ref.
			comStatus = m_SCommClient.SCommNativeClient.PcdComOpen (ref m_Pcdconn, ref ioOpenData, wFlags, hCallbackWnd);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdComOpen", comStatus, "");
			}
		}

		/// <summary>
		/// Same delegate pattern as BeginPcdConnectChannel. The updated ioOpenData comes back only
		/// through EndPcdComOpen.
		/// </summary>
		public IAsyncResult BeginPcdComOpen (
			ref SCommPcdOpenData ioOpenData,
			uint wFlags, IntPtr hCallbackWnd,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdComOpen dpcdComOpen = new DPcdComOpen (PcdComOpen);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdComOpen.BeginInvoke (
					ref ioOpenData,
					wFlags,
					hCallbackWnd,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdComOpen);
			}
			return ar;
		}

		/// <summary>
		/// Pairs only with BeginPcdComOpen. It blocks until the open finishes and rethrows its
		/// exception.
		/// </summary>
		public void EndPcdComOpen (ref SCommPcdOpenData ioOpenData, IAsyncResult asyncResult)
		{
			DPcdComOpen dpcdComOpen;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdComOpen = (DPcdComOpen) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here (maybe 35 seconds or more)
			dpcdComOpen.EndInvoke (ref ioOpenData, asyncResult);
		}


		/// <summary>
		/// Needs an open handle. It throws "Connection closed" when the handle is already zero, so
		/// a second close fails instead of doing nothing.
		/// </summary>
		public void PcdComClose (uint wFlags, IntPtr hCallbackWnd)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdComClose", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			m_SCommClient.Logger.Log (Core.Interfaces.Logger.LogMessageType.Info, "{0} pcdconn={1} flags={2:X}", "PcdComClose", PcdConn, wFlags);

			SCommComStatus comStatus;
			// Passes the handle read through PcdConn. The handle is reset only after the native
			// close reports success, so a failed close throws first and leaves Connected true.
			comStatus = m_SCommClient.SCommNativeClient.PcdComClose (PcdConn, wFlags, hCallbackWnd);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdComClose", comStatus, "");
			}
			m_Pcdconn = 0;
		}

		/// <summary>
		/// Runs PcdComClose on a worker. The zero-handle check happens there, so its exception
		/// comes from EndPcdComClose.
		/// </summary>
		public IAsyncResult BeginPcdComClose (
			uint wFlags, IntPtr hCallbackWnd,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdComClose dpcdComClose = new DPcdComClose (PcdComClose);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdComClose.BeginInvoke (
					wFlags,
					hCallbackWnd,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdComClose);
			}
			return ar;
		}

		/// <summary>
		/// After this returns without an exception, the handle has been reset to zero.
		/// </summary>
		public void EndPcdComClose (IAsyncResult asyncResult)
		{
			DPcdComClose dpcdComClose;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdComClose = (DPcdComClose) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here (maybe 35 seconds or more)
			dpcdComClose.EndInvoke (asyncResult);
		}




		// access mode commands
		public SCommPCDStatus PcdRdStatus (int cpu)
		{
			// As in every access command, the handle check runs before any native call, so nothing
			// reaches the device on a closed connection.
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdStatus", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			SCommPCDStatus status;
			// The cpu argument is cast to uint unchecked, so a negative value such as -1 reaches
			// the native call as 4294967295.
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdStatus (m_Pcdconn, (uint) cpu, out status);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdStatus", comStatus, "");
			}

			return status;
		}

		/// <summary>
		/// The cpu value is captured now. The status is read later on the worker and returned by
		/// EndPcdRdStatus.
		/// </summary>
		public IAsyncResult BeginPcdRdStatus (
			int cpu,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdStatus dpcdRdStatus = new DPcdRdStatus (PcdRdStatus);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdStatus.BeginInvoke (
					cpu,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdStatus);
			}
			return ar;
		}

		public SCommPCDStatus  EndPcdRdStatus (IAsyncResult asyncResult)
		{
			DPcdRdStatus dpcdRdStatus;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdStatus = (DPcdRdStatus) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdStatus.EndInvoke (asyncResult);
		}


		/// <summary>
		/// Returns the version text exactly as the native call produced it, with no trimming or
		/// parsing.
		/// </summary>
		public string PcdRdVersion ()
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdVersion", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			string version;
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdVersion (m_Pcdconn, out version);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdVersion", comStatus, "");
			}
			return version;
		}

		/// <summary>
		/// Takes no command arguments, only the callback and state passed through to BeginInvoke.
		/// </summary>
		public IAsyncResult BeginPcdRdVersion (
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdVersion dpcdRdVersion = new DPcdRdVersion (PcdRdVersion);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdVersion.BeginInvoke (
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdVersion);
			}
			return ar;
		}

		public string  EndPcdRdVersion (IAsyncResult asyncResult)
		{
			DPcdRdVersion dpcdRdVersion;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdVersion = (DPcdRdVersion) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdVersion.EndInvoke (asyncResult);
		}




		// direct access commands
		public void PcdWrRTC (char type, int address, int[] values)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdWrRTC", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			// The char type goes over as its code point, so 'A' becomes 65. The count is taken
			// from values.Length, so the array size decides how many values are written, and a
			// null array throws before the native call.
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdWrRTC (m_Pcdconn, (uint) type, (uint) address, (uint) values.Length, values);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdWrRTC", comStatus, "");
			}
		}

		/// <summary>
		/// The values array is passed by reference to the worker. Changing it before the worker
		/// runs changes what is written.
		/// </summary>
		public IAsyncResult BeginPcdWrRTC (
			char type, int address, int[] values,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdWrRTC dpcdWrRTC = new DPcdWrRTC (PcdWrRTC);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdWrRTC.BeginInvoke (
					type,
					address,
					values,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdWrRTC);
			}
			return ar;
		}

		public void EndPcdWrRTC (IAsyncResult asyncResult)
		{
			DPcdWrRTC dpcdWrRTC;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdWrRTC = (DPcdWrRTC) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			dpcdWrRTC.EndInvoke (asyncResult);
		}




		/// <summary>
		/// Asks for nbr values starting at address. The returned array comes from the native call
		/// as is, so its length follows what that call produced.
		/// </summary>
		public int[] PcdRdRTC (char type, int address, int nbr)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdRTC", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			int[] result;
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdRTC (m_Pcdconn, (uint) type, (uint) address, (uint) nbr, out result);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdRTC", comStatus, "");
			}

			return result;
		}

		public IAsyncResult BeginPcdRdRTC (
			char type, int address, int nbr,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdRTC dpcdRdRTC = new DPcdRdRTC (PcdRdRTC);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdRTC.BeginInvoke (
					type,
					address,
					nbr,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdRTC);
			}
			return ar;
		}

		public int[] EndPcdRdRTC (IAsyncResult asyncResult)
		{
			DPcdRdRTC dpcdRdRTC;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdRTC = (DPcdRdRTC) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdRTC.EndInvoke (asyncResult);
		}




		/// <summary>
		/// Needs an open channel like the other commands. The bits are sent as text rather than as
		/// a bit array.
		/// </summary>
		public void PcdWrOF (char type, int address, BitArray values)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdWrOF", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}
			// Each bit becomes one character, so a BitArray of true, false, true becomes
			// '1','0','1', and the count passed on equals values.Length.
			char[] buffer = new char [values.Length];
			// Convert to string of 0, 1
			for (int i = 0; i < values.Length; ++i) {
				if (values[i]) buffer[i] = '1';
				else buffer[i] = '0';
			}

			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdWrOF (m_Pcdconn, (uint) type, (uint) address, (uint) buffer.Length, buffer);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdWrOF", comStatus, "");
			}

		}

		public IAsyncResult BeginPcdWrOF (
			char type, int address, BitArray values,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdWrOF dpcdWrOF = new DPcdWrOF (PcdWrOF);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdWrOF.BeginInvoke (
					type,
					address,
					values,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdWrOF);
			}
			return ar;
		}

		public void EndPcdWrOF (IAsyncResult asyncResult)
		{
			DPcdWrOF dpcdWrOF;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdWrOF = (DPcdWrOF) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			dpcdWrOF.EndInvoke (asyncResult);
		}


		/// <summary>
		/// The nbr argument is the requested count. The bit array built below takes its length from
		/// the reply.
		/// </summary>
		public BitArray PcdRdIOF (char type, int address, int nbr)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdIOF", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}
			char[] result;

			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdIOF (m_Pcdconn, (uint) type, (uint) address, (uint) nbr, out result);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdIOF", comStatus, "");
			}

			// Decodes one character per bit. Only '1' sets a bit and any other character leaves it
			// false, so a reply of "0110" gives four bits with bits 1 and 2 set.
			BitArray buffer = new System.Collections.BitArray (result.Length);
			for (int i = 0; i < result.Length; i++) {
				if ('1' == result [i]) {
					buffer [i] = true;
				}
			}

			return buffer;
		}

		/// <summary>
		/// Captures the read arguments now. The decoded BitArray is returned by EndPcdRdIOF.
		/// </summary>
		public IAsyncResult BeginPcdRdIOF (
			char type, int address, int nbr,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdIOF dpcdRdIOF = new DPcdRdIOF (PcdRdIOF);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdIOF.BeginInvoke (
					type,
					address,
					nbr,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdIOF);
			}
			return ar;
		}

		public BitArray EndPcdRdIOF (IAsyncResult asyncResult)
		{
			DPcdRdIOF dpcdRdIOF;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdIOF = (DPcdRdIOF) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdIOF.EndInvoke (asyncResult);
		}




		// real time clock commands

		public void PcdWrClock (SCommPcdClock clock)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdWrClock", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			// The clock value is passed to the native call unchanged. No conversion or range check
			// happens here.
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdWrClock (m_Pcdconn, clock);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdWrClock", comStatus, "");
			}
		}

		public IAsyncResult BeginPcdWrClock (
			SCommPcdClock clock,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdWrClock dpcdWrClock = new DPcdWrClock (PcdWrClock);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdWrClock.BeginInvoke (
					clock,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdWrClock);
			}
			return ar;
		}

		public void EndPcdWrClock (IAsyncResult asyncResult)
		{
			DPcdWrClock dpcdWrClock;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdWrClock = (DPcdWrClock) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			dpcdWrClock.EndInvoke (asyncResult);
		}


		/// <summary>
		/// Returns the clock as filled in by the native call after a successful status.
		/// </summary>
		public SCommPcdClock PcdRdClock ()
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdClock", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			SCommPcdClock clock;
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdClock (m_Pcdconn, out clock);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdClock", comStatus, "");
			}
			return clock;
		}

		public IAsyncResult BeginPcdRdClock (
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdClock dpcdRdClock = new DPcdRdClock (PcdRdClock);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdClock.BeginInvoke (
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdClock);
			}
			return ar;
		}

		public SCommPcdClock EndPcdRdClock (IAsyncResult asyncResult)
		{
			DPcdRdClock dpcdRdClock;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdClock = (DPcdRdClock) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdClock.EndInvoke (asyncResult);
		}




		// text channel commands

		public void PcdWrTextChar (int number, int offset, byte[] text)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdWrTextChar", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			// The bytes are decoded as ASCII before sending, so any byte above 127 arrives as '?'.
			// The length passed is the decoded string's length, which equals text.Length.
			string cstr = Encoding.ASCII.GetString (text, 0, text.Length);
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdWrTextChar (
				m_Pcdconn, (uint) number, (uint) offset, (uint) cstr.Length, cstr
			);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdWrTextChar", comStatus, "");
			}
		}

		/// <summary>
		/// The text array is captured by reference and decoded to ASCII only when the worker runs.
		/// </summary>
		public IAsyncResult BeginPcdWrTextChar (
			int number, int offset, byte[] text,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdWrTextChar dpcdWrTextChar = new DPcdWrTextChar (PcdWrTextChar);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdWrTextChar.BeginInvoke (
					number,
					offset,
					text,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdWrTextChar);
			}
			return ar;
		}

		public void EndPcdWrTextChar (IAsyncResult asyncResult)
		{
			DPcdWrTextChar dpcdWrTextChar;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdWrTextChar = (DPcdWrTextChar) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			dpcdWrTextChar.EndInvoke (asyncResult);
		}




		public byte[] PcdRdTextChar (int number, int offset, int nchars)	
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdTextChar", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			string text;
			// nchars goes in by ref as the requested count. Whatever the native call leaves in
			// pcount is not used afterwards.
			var pcount = (uint)nchars;
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdTextChar (
				m_Pcdconn, (uint) number, (uint) offset, ref pcount, out text
			);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdTextChar", comStatus, "");
			}

			// Encodes the returned text as ASCII, one byte per character, so the array length
			// equals the text length.
			var buffer = Encoding.ASCII.GetBytes (text);
			return buffer;
		}

		public IAsyncResult BeginPcdRdTextChar (
			int number, int offset, int nchars,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdTextChar dpcdRdTextChar = new DPcdRdTextChar (PcdRdTextChar);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdTextChar.BeginInvoke (
					number,
					offset,
					nchars,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdTextChar);
			}
			return ar;
		}

		public byte[] EndPcdRdTextChar (IAsyncResult asyncResult)
		{
			DPcdRdTextChar dpcdRdTextChar;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdTextChar = (DPcdRdTextChar) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdTextChar.EndInvoke (asyncResult);
		}




		// data block commands

		public void PcdWrDBItem (int number, int item, int[] values)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdWrDBItem", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			// The element count comes from values.Length, so an empty array sends a count of zero
			// and a null array throws before the native call.
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdWrDBItem (
				m_Pcdconn, (uint) number, (uint) item, (uint) values.Length, values
			);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdWrDBItem", comStatus, "");
			}
		}

		public IAsyncResult BeginPcdWrDBItem (
			int number, int item, int[] values,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdWrDBItem dpcdWrDBItem = new DPcdWrDBItem (PcdWrDBItem);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdWrDBItem.BeginInvoke (
					number,
					item,
					values,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdWrDBItem);
			}
			return ar;
		}

		/// <summary>
		/// Pairs with BeginPcdWrDBItem. It blocks until the write finishes and rethrows any
		/// SCommException from it.
		/// </summary>
		public void EndPcdPcdWrDBItem (IAsyncResult asyncResult)
		{
			DPcdWrDBItem dpcdWrDBItem;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdWrDBItem = (DPcdWrDBItem) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			dpcdWrDBItem.EndInvoke (asyncResult);
		}



		public int[] PcdRdDBItem (int number, int item, int nelements)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdDBItem", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			int[] items;
			// As with PcdRdTextChar, the count goes in by ref and any value written back into
			// pcount is dropped; only the items array is returned.
			var pcount = (uint)nelements;
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdDBItem (
				m_Pcdconn, (uint) number, (uint) item, ref pcount, out items
			);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdDBItem", comStatus, "");
			}

			return items;
		}

		public IAsyncResult BeginPcdRdDBItem (
			int number, int item, int nelements,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdDBItem dpcdRdDBItem = new DPcdRdDBItem (PcdRdDBItem);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdDBItem.BeginInvoke (
					number,
					item,
					nelements,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdDBItem);
			}
			return ar;
		}

		public int[] EndPcdRdDBItem (IAsyncResult asyncResult)
		{
			DPcdRdDBItem dpcdRdDBItem;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdDBItem = (DPcdRdDBItem) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdDBItem.EndInvoke (asyncResult);
		}

		/// <summary>
		/// The block type is sent as its character code. Unlike PcdRdDBItem, elements is passed by
		/// value, and the items array is returned as the native call filled it.
		/// </summary>
		public int[] PcdRdBlockSize (char blockType, int blockNumber, int elements)
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdRdBlockSize", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			int[] items;
			SCommComStatus comStatus = m_SCommClient.SCommNativeClient.PcdRdBlockSize (
				m_Pcdconn, (uint) blockType, (uint) blockNumber, (uint) elements, out items
			);

			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdRdBlockSize", comStatus, "");
			}
			return items;
		}

		public IAsyncResult BeginPcdRdBlockSize (
			char blockType, int blockNumber, int elements,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdRdBlockSize dpcdRdBlockSize = new DPcdRdBlockSize (PcdRdBlockSize);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdRdBlockSize.BeginInvoke (
					blockType,
					blockNumber,
					elements,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdRdBlockSize);
			}
			return ar;
		}

		public int[] EndPcdRdBlockSize (IAsyncResult asyncResult)
		{
			DPcdRdBlockSize dpcdRdBlockSize;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdRdBlockSize = (DPcdRdBlockSize) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdRdBlockSize.EndInvoke (asyncResult);
		}


		// Web server communication commands
		public byte[] PcdWebServer (int RidNumber, int PackN, byte[] SrcData, out int AidNumber, out int ApackN)			
		{
			if (PcdConn == 0) {
				throw new SCommException ("PcdWebServer", SCommComStatus.iPCD_COMCmdOK, "Connection closed");
			}

			// The reply buffer is fixed at 250 bytes, and aLength goes in as that capacity. The
			// code afterwards treats aLength as the number of reply bytes.
			byte[] aData = new byte[250];
			uint aLength = 250;
			uint aNumber;
			// A null SrcData is allowed and is sent with a length of zero.
			uint srcLength = (uint) (SrcData != null ? SrcData.Length : 0);

			SCommComStatus  comStatus =
				m_SCommClient.SCommNativeClient.PcdWebServerSComm (
				m_Pcdconn,
				(uint) RidNumber,
				(uint) PackN,
				SrcData,
				srcLength,
				out aNumber,
				ref aData,
				ref aLength);
			if (comStatus != SCommComStatus.iPCD_COMCmdOK) {
				throw new SCommException ("PcdWebServer", comStatus, "Error sending web telegram.");
			}
			AidNumber = (int) aNumber;
			// The first reply byte is the answer packet number and the rest is payload. With
			// aLength 5, ApackN is aData[0] and the returned array holds aData[1] to aData[4]; an
			// empty reply gives ApackN 0 and an empty array.
			if (aLength > 0) {
				ApackN = aData[0];
				var aWebData = new byte[aLength - 1];
				Array.Copy (aData, 1, aWebData, 0, (int) aLength - 1);
				return aWebData;
			} else {
				ApackN = 0;
				return new byte[0];
			}
		}

		/// <summary>
		/// The out arguments of this call are not the results. AidNumber and ApackN from the web
		/// server come back only through EndPcdWebServer.
		/// </summary>
		public IAsyncResult BeginPcdWebServer(
			int RidNumber, int PackN, byte[] SrcData, out int AidNumber, out int ApackN,
			AsyncCallback callback, object state)
		{
			IAsyncResult ar = null;
			DPcdWebServer dpcdWebServer = new DPcdWebServer (PcdWebServer);

			// thread safe
			lock (m_ActiveDelegates) {
				ar = dpcdWebServer.BeginInvoke (
					RidNumber,
					PackN,
					SrcData,
					out AidNumber,
					out ApackN,
					callback,
					state
				);
				m_ActiveDelegates.AddDelegate (ar, dpcdWebServer);
			}
			return ar;
		}

		/// <summary>
		/// Returns the payload and fills AidNumber and ApackN from the finished worker call. It
		/// rethrows the "Error sending web telegram." exception if the native call failed.
		/// </summary>
		public byte[] EndPcdWebServer (out int AidNumber, out int ApackN, IAsyncResult asyncResult)
		{
			DPcdWebServer dpcdWebServer;

			// thread safe
			lock (m_ActiveDelegates) {
				dpcdWebServer = (DPcdWebServer) m_ActiveDelegates.GetAndRemoveDelegate (asyncResult);
			}
			// caller waits here
			return dpcdWebServer.EndInvoke (out AidNumber, out ApackN, asyncResult);
		}


		// static automation telegram conversion support
		public static UInt32 PcdAToFFP (string nbr, out int status)
		{
			// These static conversions forward to PCDConv and need neither an instance nor an open
			// channel.
			return PCDConv.PcdAToFFP (nbr, out status);
		}

		/// <summary>
		/// Forwards the value unchanged to PCDConv.PcdFFPToA.
		/// </summary>
		public static string PcdFFPToA (UInt32 ffp)
		{
			return PCDConv.PcdFFPToA (ffp);
		}

		/// <summary>
		/// Forwards the value unchanged to PCDConv.PcdFFPToIEEE.
		/// </summary>
		public static float PcdFFPToIEEE (UInt32 ffp)
		{
			return PCDConv.PcdFFPToIEEE (ffp);
		}

		/// <summary>
		/// Forwards the value unchanged to PCDConv.PcdIEEEToFFP.
		/// </summary>
		public static UInt32 PcdIEEEToFFP (float f)
		{
			return PCDConv.PcdIEEEToFFP (f);
		}



		// Asynchronous Delegates
		protected delegate void DPcdConnectChannel (ref SCommPcdOpenData ioOpenData, uint wFlags, IntPtr hCallbackWnd);
		/// <summary>
		/// Each delegate mirrors the signature of the synchronous method it wraps. Its
		/// compiler-generated BeginInvoke and EndInvoke therefore carry the same parameters, with
		/// ref and out values delivered by EndInvoke.
		/// </summary>
		protected delegate void DPcdComOpen (ref SCommPcdOpenData ioOpenData, uint wFlags, IntPtr hCallbackWnd);
		protected delegate void DPcdComClose (uint wFlags, IntPtr hCallbackWnd);
		protected delegate SCommPCDStatus DPcdRdStatus (int cpu);
		protected delegate string DPcdRdVersion ();

		protected delegate void DPcdWrRTC (char type, int address, int [] values);
		protected delegate int [] DPcdRdRTC (char type, int address, int nbr);
		protected delegate void DPcdWrOF (char type, int address, BitArray values);
		protected delegate BitArray DPcdRdIOF (char type, int address, int nbr);

		protected delegate void DPcdWrClock (SCommPcdClock clock);
		protected delegate SCommPcdClock DPcdRdClock ();

		protected delegate void DPcdWrTextChar (int number, int offset, byte [] text);
		protected delegate byte [] DPcdRdTextChar (int number, int offset, int nchars);

		protected delegate void DPcdWrDBItem (int number, int item, int [] values);
		protected delegate int [] DPcdRdDBItem (int number, int item, int nelements);
		protected delegate int [] DPcdRdBlockSize (char blockType, int blockNumber, int elements);

		/// <summary>
		/// The two out parameters make both BeginInvoke and EndInvoke take out arguments, which the
		/// web server Begin/End pair passes through.
		/// </summary>
		protected delegate byte [] DPcdWebServer (int RidNumber, int PackN, byte [] SrcData, out int AidNumber, out int ApackN);



		// private variables
		private int m_Pcdconn;
		/// <summary>
		/// Shared by every command. It supplies the logger used by the open and close methods and
		/// the native client that performs each call.
		/// </summary>
		private ISCommClient_ConnectionIfc m_SCommClient;
		/// <summary>
		/// Holds the delegates of calls that were started but not yet ended, keyed by IAsyncResult,
		/// and every access takes a lock on this object. Only the End methods remove entries, so a
		/// Begin without a matching End leaves its delegate here.
		/// </summary>
		private DelegateList m_ActiveDelegates;
	}
}
