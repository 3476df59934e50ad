/*
 * Acts as an in-process client of an ISBSlaveServer, passing outgoing requests and responses
 * straight to the server's ForwardReqResp together with this client. The server delivers traffic
 * back through the ForwardReqResp override. SendRequest opens a transaction with an unsignalled
 * event, stamps its id into the request, sends it and blocks until an answer is attached to that
 * transaction or the calling connection's timeout elapses. Incoming message commands are routed by
 * PcdConn to connections registered through RegisterConnection; every other command is treated as
 * an answer to a transaction. Close clears the shared open flag once, after which SendRequest
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBSlave.Interfaces;
using LogMessageType = ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType;

namespace ZALRIVO.CS.SBSlave
{
	/// <summary>
	/// The Class SBSlaveLocalClient is facade who peering with SBSlaveServer as a
	/// local computer. is used by exedriver host
	/// </summary>
	public class SBSlaveLocalClient: SBSlaveAbstractLocalClient, ISBSlaveClient_ConnectionIfc
	{

		#region Constructors
		/// <summary>
		/// Creates a new instance of the <c>SBSlaveLocalClient</c> Class.
		/// </summary>
		/// <param name="iISBSlaveServer">An instance of an object that implements the ISBSlaveServer</param>
		/// <param name="iLogger">An instance of an object that implements the ILogger</param>
		public SBSlaveLocalClient(ISBSlaveServer iISBSlaveServer, LoggerProxy iLogger):base(iISBSlaveServer)
		{
			// The flag starts true because an in-process link has no connect step; SendRequest
			// checks it and Close clears it.
			m_ServerConnectionOpen	= true;
			m_Logger		= iLogger;
		}
		#endregion

		#region Destructor
		/// <summary>
		/// Ensures that resources are freed and other cleanup operations are performed when the garbage collector reclaims the <c>SBSlaveLocalClient</c> object.
		/// </summary>
		~SBSlaveLocalClient()
		{
			// Because Close tests and clears the open flag, this does nothing if Close already
			// ran.
			Close();
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Returns the connection of the driver's slave
		/// </summary>
		/// <returns>SBSlaveConnection</returns>
		public SBSlaveConnection GetConnection()
		{
			// Each call wraps this same client, so every connection it returns shares this
			// client's transaction and connection lists.
			return new SBSlaveConnection(this);
		}

		#endregion

		#region Protected methods
		/// <summary>
		/// This method sends the request to the out of the local client
		/// </summary>
		/// <param name="iReqResp"></param>
		protected void SendReqResp(IRequest iReqResp)
		{
			// With no server the request is not passed on, and no error is raised here.
			if (m_ISBSlaveServer!= null)
			{
				m_ISBSlaveServer.ForwardReqResp(iReqResp, this);
			}

		}

		/// <summary>
		/// This method receives the request or answers from the server, and forwards
		/// it to the client or updates the local transaction list.
		/// </summary>
		/// <param name="iRequest">The answer to be forwarded.</param>
		public override void ForwardReqResp(IRequest iRequest)
		{
			Logger.Log( LogMessageType.DebugRequestResponse, "ForwardResponse {0}", iRequest.ToString());

			// Message commands are requests addressed to a connection, so they are dispatched by
			// PcdConn instead of being matched to a transaction.
			if (iRequest.Command == RequestType.message)
			{
				// The indexer returns null for an unregistered PcdConn instead of throwing, which
				// leads to the error branch below.
				ISBSlaveConnection iSBSlaveConnection = m_ConnectionList[iRequest.PcdConn];

				if (iSBSlaveConnection != null)
				{
					try
					{
						// Exceptions from the connection's handler are logged and swallowed so
						// they do not propagate back into the server's call.
						iSBSlaveConnection.ForwardRequest(iRequest);
					}
					catch(Exception exc)
					{
						Logger.Log( LogMessageType.Error, "ForwardResponse, error during handling request -> {0}", exc.Message);
					}
				}
				else
				{
					Logger.Log( LogMessageType.Error, "ForwardResponse, no connection registered -> PcdConn:{0}", iRequest.PcdConn);
					return;
				}
				return;
			}

			//assume it's a Response, attach it to associated transaction
			int transactionId = iRequest.TransacionID;
			// Acknowledge and exception commands land here as well; TransacionID is the id that
			// SendRequest stamped into its request.
			try
			{
				m_TransactionList.AttachAnswer(transactionId, iRequest);
			}
			catch(TransactionList.ETransactionNotOpen)
			{
				// This branch is reached when AttachAnswer throws ETransactionNotOpen for the id,
				// for example after SendRequest has removed its transaction on timeout.
				Logger.Log( LogMessageType.Error, "ForwardResponse, Transaction closed -> TransactionID:{0}", transactionId);
			}
			return;
		}

		/// <summary>
		/// Closes the local client
		/// </summary>
		public override void Close()
		{
			// Only the test and clear of the flag are locked, so of several concurrent Close calls
			// only one goes on to close transactions and the base.
			lock (this)
			{
				if (!m_ServerConnectionOpen)
				{
					return;
				}
				m_ServerConnectionOpen = false;
			}
			// Runs outside the lock, after the flag is cleared and before the base class is
			// closed.
			m_TransactionList.CloseAllTransactions();

			base.Close();
		}

		/// <summary>
		/// Gets the logger.
		/// </summary>
		/// <value>The logger.</value>
		public LoggerProxy Logger 
		{
			get {return m_Logger;}
		}
		#endregion

		#region Private data
		private bool				m_ServerConnectionOpen;
		protected LoggerProxy 		m_Logger;
		/// <summary>
		/// Transactions opened by SendRequest, keyed by the id written into each request.
		/// </summary>
		private readonly TransactionList	m_TransactionList		= new TransactionList();

		/// <summary>
		/// Maps PcdConn ids to the connections that receive message commands.
		/// </summary>
		private readonly ConnectionList		m_ConnectionList		= new ConnectionList();
		#endregion

		#region ISBSlaveClient_ConnectionIfc Members
		/// <summary>
		/// Registers the connection.
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection.</param>
		/// <param name="ipcdConn">The PCD conn.</param>
		public void RegisterConnection(ISBSlaveConnection iISBSlaveConnection, int ipcdConn)
		{
			// Hashtable.Add throws ArgumentException if ipcdConn is already registered, so an id
			// must be unregistered before it is reused.
			m_ConnectionList.Add(ipcdConn, iISBSlaveConnection);
		}

		/// <summary>
		/// Unregisters the connection.
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection.</param>
		/// <param name="ipcdConn">The PCD conn.</param>
		public void UnregisterConnection(ISBSlaveConnection iISBSlaveConnection, int ipcdConn)
		{
			// Removal is by id only; the connection argument is not compared, and an unknown id is
			// ignored.
			m_ConnectionList.Delete(ipcdConn);
		}

		/// <summary>
		/// This method sends a Request and waits for an Answer/Exception.
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection of the driver that makes the call.</param>
		/// <param name="iRequest">The request to be send.</param>
		/// <returns>The answer to the Request</returns>
		IRequest ISBSlaveClient_ConnectionIfc.SendRequest(ISBSlaveConnection iISBSlaveConnection, IRequest iRequest)
		{
			// The lock covers only the open check; opening the transaction, sending and waiting
			// all happen outside it.
			lock (this)
				if (!m_ServerConnectionOpen)
				{
					throw new PcdException("",ErrorCode.cErrDriverCommunicationFailure, "Server connection closed", "");
				}
			//Open a transaction
			ManualResetEvent re = new ManualResetEvent(false);
			// Each call gets its own unsignalled event, and the id returned here is what links the
			// answer back to this wait.
			int transactionId = m_TransactionList.AddTransaction(new Transaction(re));
			Logger.Log( LogMessageType.DebugTransaction, "SendRequest, transaction open, transactionId:{0}", transactionId);

			// The id travels with the request so that ForwardReqResp can attach the answer using
			// its TransacionID.
			iRequest.TransacionID = transactionId;
			try
			{
				//Send the request
				Logger.Log( LogMessageType.DebugRequestResponse, "SendReqResp {0}", iRequest.ToString());
				SendReqResp(iRequest);
				//Wait for answer
				IRequest message;
				int timeout;
				// An acknowledge answer repeats the wait; any other command ends the loop and is
				// returned.
				do
				{
					// The timeout is reread on each pass and is given to WaitOne in milliseconds.
					timeout = iISBSlaveConnection.TransactionTimeout;

					// When WaitOne returns false the wait has timed out; the throw still runs the
					// finally block, which removes the transaction.
					if (!re.WaitOne(timeout,false))
					{
						Logger.Log( LogMessageType.Error, "Error return from SendRequest timeout={0}", timeout);
						throw new PcdException("",ErrorCode.cErrDriverCommunicationFailure, "Driver not responding","");
					}
					// A null answer after the wait is reported as a closed server connection.
					message = m_TransactionList.GetAnswer(transactionId);
					if (message == null)
					{
						Logger.Log( LogMessageType.Error, "SendReuest, answer not available for transaction (transactionID:{0})", transactionId);
						throw new PcdException("",ErrorCode.cErrDriverCommunicationFailure, "Server connection closed", "");
					}
					Logger.Log( LogMessageType.DebugTransaction, "Return from SendRequest {0}", message.ToString());
					if (message.Command == RequestType.exception)
					{
						// An exception answer whose Data has more than one element is translated
						// and thrown; with a length of 0 or 1 the loop breaks and the exception
						// message itself is returned as the answer.
						if (message.Data.Length > 1)
						{
							throw CExceptionData.Translate(message.Data);
						}
						else
						{
							break;
						}
					}
				}
				while (message.Command == RequestType.acknowledge);
				//normal return
				return message;
			}
			finally
			{
				// Runs on both return and throw, so the transaction never stays in the list after
				// this call ends.
				m_TransactionList.RemoveTransaction(transactionId);
				re.Close();
				Logger.Log( LogMessageType.DebugTransaction, "SendRequest, transaction closed, transactionId:{0}", transactionId);
			}
		}

		//Implementation of the interface
		List<IRequest> ISBSlaveClient_ConnectionIfc.SendRequests(ISBSlaveConnection iISBSlaveConnection, List<IRequest> iRequests)
		{
			//Not used for shared memory.
			return null;
		}

		/// <summary>
		/// Send a response from the driver side. (calls SendReqResp)
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection of the driver that makes the call.</param>
		/// <param name="iResponse">The Response to the request</param>
		void ISBSlaveClient_ConnectionIfc.SendResponse(ISBSlaveConnection iISBSlaveConnection, IRequest iResponse)
		{
			// A response is sent without opening a transaction or waiting for anything back.
			SendReqResp(iResponse);
		}

		#endregion
	}
}
