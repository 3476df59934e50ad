/*
 * Abstract connection whose subclass provides the port via GetPort. Open opens it, creates a
 * DK3964StateMachine, passes on any settings set earlier and relays the machine's Progress, Error
 * and DataReceived events as a single DataEvent tagged by EventType. Close unhooks those relays,
 * drops the machine and closes the port, reporting success or failure through CloseEvent. Send
 * forwards to the machine, and Log passes the machine's messages to LogMessage.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.LibDK3964
{
	public abstract class DKConnection
	{
		internal abstract IPort GetPort();
		public event DataEventHandler DataEvent;
        public event OpenEventHandler OpenEvent;
        public event CloseEventHandler CloseEvent;
        public event LogMessageHandler LogMessage;


        /// <summary>
        /// Stay null unless set; Open copies only non-null values onto the new machine, so later
        /// changes affect only the next Open.
        /// </summary>
        private int? setupAttemptCount;
        private int? transAttemptCount;
        private int? attemptDelayTime;
        private int? charDelayTime;
        private DK3964StateMachine dkStateMachine;
        private IPort port;

        #region Interface

		/// <summary>
		/// Lazily fetched from GetPort once and kept for later Opens.
		/// </summary>
		internal IPort Port
		{
			get
			{
				if (port == null)
				{
					port = GetPort();
				}
				return port;
			}
		}

		public bool IsOpen
		{
			get
			{
				// Reads the field, so no port is created just by asking.
				return (port != null) && port.IsOpen;
			}
		}

		public bool IsSendPossible
		{
			get
			{
				if (dkStateMachine == null)
				{
                    return false;
				}
				return dkStateMachine.IsSendPossible();
			}
		}

		public int SetupAttemptCount
		{
			set
			{
				setupAttemptCount = value;
			}
		}

		public int TransmissionAttemptCount
		{
			set
			{
				transAttemptCount = value;
			}
		}

		public int AttemptDelayTime
		{
			set
			{
				attemptDelayTime = value;
			}
		}

		public int CharDelayTime
		{
			set
			{
				charDelayTime = value;
			}
		}

		public void Open()
        {
            Port.Open();

			// port was filled by the Port getter on the previous line.
			dkStateMachine = new DK3964StateMachine(this, port);

			// Set the atemptcounts and times if they have been set
			if (setupAttemptCount != null)
			{
				dkStateMachine.SetupAttemptCount = (int)setupAttemptCount;
			}

			if (transAttemptCount != null)
			{
				dkStateMachine.TransmissionAttemptCount = (int)transAttemptCount;
			}

			if (attemptDelayTime != null)
			{
				dkStateMachine.AttemptDelayTime = (int)attemptDelayTime;
			}

			if (charDelayTime != null)
			{
				dkStateMachine.CharDelayTime = (int)charDelayTime;
			}


			dkStateMachine.DataReceived += new DKDataEventHandler(dkStateMachine_DataReceived);
			dkStateMachine.Error += new DKErrorEventHandler(dkStateMachine_Error);
			dkStateMachine.Progress += new DKProgressEventHandler(dkStateMachine_Progress);

            FireOpenEvent(EventType.Done, "Port opened");
        }

		public void Close()
		{
			if (dkStateMachine != null)
			{
				// Removed so the dropped machine no longer reaches this connection's DataEvent.
				dkStateMachine.DataReceived -= new DKDataEventHandler(dkStateMachine_DataReceived);
				dkStateMachine.Error -= new DKErrorEventHandler(dkStateMachine_Error);
				dkStateMachine.Progress -= new DKProgressEventHandler(dkStateMachine_Progress);

				dkStateMachine = null;
			}

            try
            {
                // A failing close still raises CloseEvent, tagged Error instead of Done.
                Port.Close();
                FireCloseEvent(EventType.Done, "Port closed");
            }
            catch
            {
                FireCloseEvent(EventType.Error, "Error closing port");
            }
		}

		/// <summary>
		/// Needs a prior Open, as dkStateMachine is null before it; the result of the machine's
		/// Send is ignored, so refusals appear only as Error DataEvents.
		/// </summary>
		public void Send(byte[] data)
		{
			dkStateMachine.Send(data);
		}

		#endregion

		#region Helper Functions

		private void dkStateMachine_Progress(string msg)
		{
			FireDataEvent(EventType.Progress, msg);
        }

        private void dkStateMachine_Error(string msg)
        {
            FireDataEvent(EventType.Error, msg);
        }

        private void dkStateMachine_DataReceived(byte[] data)
        {
            FireDataEvent(EventType.Data, data);
        }

        protected void FireDataEvent(EventType type, object obj)
        {
		   if (this.DataEvent != null)
           {
                DataEvent(type, obj);
           }
        }

        /// <summary>
        /// Gives back the handler's result, or true when no handler is attached.
        /// </summary>
        protected Boolean FireOpenEvent(EventType type, String msg)
        {
            if (OpenEvent != null)
            {
                return OpenEvent(type, msg);
            }
            return true;
        }

        protected Boolean FireCloseEvent(EventType type, String msg)
        {
            if (CloseEvent != null)
            {
                return CloseEvent(type, msg);
            }
            return true;
        }

        /// <summary>
        /// Forwards the format string and its arguments as they are, only when LogMessage has a
        /// handler.
        /// </summary>
        internal void Log(LogMessageType lmt, string msg, params object[] objs)
        {
            if (LogMessage != null)
            {
                LogMessage(lmt, msg, objs);
            }
        }
		#endregion

    }
}
