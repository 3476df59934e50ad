/*
 * Provides the same connection contract over TCP for callers whose slave server is remote.
 * Requests and responses are serialized with ToByteArray and written through a TCPSocketClient;
 * received bytes go to a PcdRequestFactory, which reports each assembled request through
 * OnPcdRequestCreated. Message commands are dispatched by PcdConn to registered connections, and
 * all other commands are attached to the transaction whose id they carry. SendRequest blocks per
 * call on its own transaction event and the connection's timeout. When the socket reports the link
 * closed, all open transactions are closed, and Close shuts the socket and clears the open flag
 * that SendRequest checks.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using ZALRIVO.CS.Core.Interfaces;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBSlave.Interfaces;
using LogMessageType = ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType;

namespace ZALRIVO.CS.SBSlave.ClientsServerComm
{
	/// <summary>
	/// The Class SBSlaveProxyClient is facade who peering with SBSlaveServer as a client. It is used for
	/// communication between PcdConnect and the shared memory Slave <c>SBSlaveServer</c>.
	/// </summary>
	public class SBSlaveProxyClient: ISBSlaveClient_ConnectionIfc
	{
		#region Constructors

		/// <summary>
		/// Creates a new instance of the <c>SBSlaveProxyClient</c> Class.
		/// </summary>
		/// <param name="iRemoteEndPoint">The endpoint where the <c>SBSlaveServer</c>s socket is bound.</param>
		/// <param name="iLogger">An instance of the object that implements the ILogger</param>
		public SBSlaveProxyClient(IPEndPoint iRemoteEndPoint, LoggerProxy iLogger)
		{
			m_Logger		= iLogger;
			// The factory is created before the socket client because the socket's data callback
			// feeds it.
			m_PcdRequestFactory	= new PcdRequestFactory(new PcdRequestFactory.PcdRequestCreated(OnPcdRequestCreated), iLogger);
			m_SocketClient		= new TCPSocketClient( iRemoteEndPoint, new TCPSocketClient.OnDataReceived( OnDataReceived ),
				new TCPSocketClient.OnConnectionClosed( OnConnectionClosed),false);
			// The flag is set and receiving is started last, so callbacks only arrive once every
			// field is assigned.
			m_ServerConnectionOpen	= true;
			m_SocketClient.StartReceiving();
		}
		#endregion

		#region Destructor
		/// <summary>
		/// Ensures that resources are freed and other cleanup operations are performed when the garbage collector reclaims the <c>SBSlaveProxyClient</c> object.
		/// </summary>
		~SBSlaveProxyClient()
		{
			// If the constructor threw before m_SocketClient was assigned, the finalizer still
			// runs, which is why Close checks it for null.
			Close();
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Close the socket.
		/// </summary>
		/// <returns>Nothing.</returns>
		public virtual void Close()
		{
			// There is no early return here; each call clears the flag and reaches
			// m_SocketClient.Close.
			lock (this)
			{
				m_ServerConnectionOpen	= false;
				if(m_SocketClient != null)
					m_SocketClient.Close();
			}
		}
		
		/// <summary>
		/// Returns a connection.
		/// </summary>
		/// <returns></returns>
		public virtual SBSlaveConnection GetConnection()
		{
			return new SBSlaveConnection(this);
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// Method invoked when data is received.
		/// </summary>
		/// <param name="iBuffer">The buffer containing the data.</param>
		/// <param name="iNBytes">The number of bytes.</param>
		/// <returns></returns>
		protected virtual void OnDataReceived( byte[] iBuffer, int iNBytes )
		{
			// The byte count is passed along with the buffer; the factory turns the bytes into
			// requests and reports each one through OnPcdRequestCreated.
			m_PcdRequestFactory.add(iBuffer, iNBytes);
		}

		/// <summary>
		/// Method invoked when server connection is closed.
		/// All outstanding transactions are closed.
		/// </summary>
		/// <returns></returns>
		protected virtual void OnConnectionClosed()
		{
			// Runs when the socket reports the link closed; it clears the open flag and closes
			// the transaction list.
			m_ServerConnectionOpen	= false;
			m_TransactionList.CloseAllTransactions();
		}

		/// <summary>
		/// Method invoked when a <c>IRequest</c> has been received from the TCP Channel.
		/// This method will either:
		///		notify the associated Transaction in the Transaction list
		///		raise the event Request as the result of a Request sent by the server.
		/// </summary>
		/// <param name="iRequestAnswer">The <c>IRequest</c> received.</param>
		/// <returns>Nothing</returns>
		protected virtual void OnPcdRequestCreated(CRequest iRequestAnswer)
		{
			Logger.Log( LogMessageType.DebugRequestResponse, "MessageHandler {0}", iRequestAnswer.ToString());
			// Message commands are pushed by the server for a particular connection, so they are
			// routed by PcdConn rather than by transaction.
			if (iRequestAnswer.Command == RequestType.message)
			{
				// Lookup returns null for an unregistered id, which leads to the error log below.
				ISBSlaveConnection iSBSlaveConnection = m_ConnectionList[iRequestAnswer.PcdConn];

				if (iSBSlaveConnection != null)
				{
					try
					{
						// A handler exception is logged and swallowed so it does not escape into
						// the factory's callback.
						iSBSlaveConnection.ForwardRequest(iRequestAnswer);
					}
					catch(Exception exc)
					{
						Logger.Log( LogMessageType.Error, "ForwardResponse, error during handling request -> {0}", exc.Message);
					}
				}
				else
				{
					Logger.Log( LogMessageType.Error, "ForwardResponse, no connection registered -> PcdConn:{0}", iRequestAnswer.PcdConn);
					return;
				}
				return;
			}

			//assume it's a Response, attach it to associated transaction
			int transactionId = iRequestAnswer.TransacionID;
			try
			{
				m_TransactionList.AttachAnswer(transactionId, iRequestAnswer);
			}
			catch(TransactionList.ETransactionNotOpen)
			{
				// This branch is reached when AttachAnswer throws ETransactionNotOpen, as happens
				// when SendRequest already removed the transaction after a timeout or failure.
				Logger.Log( LogMessageType.Error, "MessageHandler, Transaction closed -> TransactionID:{0}", transactionId);
			}
			return;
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

		#region Protected data
		/// <summary>
		/// Created and started in the constructor; every send goes through it.
		/// </summary>
		protected TCPSocketClient	m_SocketClient;
		protected PcdRequestFactory	m_PcdRequestFactory;
		/// <summary>
		/// Guarded by lock(this) in Close and in the open check of SendRequest.
		/// </summary>
		protected bool			m_ServerConnectionOpen;
		protected LoggerProxy		m_Logger;
		/// <summary>
		/// Transactions opened by SendRequest, keyed by the id carried in each request and its
		/// answer.
		/// </summary>
		protected TransactionList 	m_TransactionList = new TransactionList();

		/// <summary>
		/// Maps PcdConn ids to the connections that receive message commands.
		/// </summary>
		protected ConnectionList	m_ConnectionList = new ConnectionList();
		#endregion

		#region ISBSlaveClient_ConnectionIfc Members

		/// <summary>
		/// Registers the connection.
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection.</param>
		/// <param name="ipcdConn">The PCD conn.</param>
		public void RegisterConnection(ISBSlaveConnection iISBSlaveConnection, int ipcdConn)
		{
			// Hashtable.Add throws ArgumentException if ipcdConn is already registered.
			m_ConnectionList.Add(ipcdConn, iISBSlaveConnection);
		}

		/// <summary>
		/// Unregisters the connection.
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection.</param>
		/// <param name="ipcdConn">The PCD conn.</param>
		public void UnregisterConnection(ISBSlaveConnection iISBSlaveConnection, int ipcdConn)
		{
			// The connection argument is not used; an unknown id is ignored.
			m_ConnectionList.Delete(ipcdConn);
		}

		/// <summary>
		/// This method sends a Request and waits for an Answer/Exception.
		/// </summary>
		/// <param name="iISBSlaveConnection">The connection of the driver that makes the call.</param>
		/// <param name="iRequest">The request to be send.</param>
		/// <returns>The answer to the Request</returns>
		public IRequest SendRequest(ISBSlaveConnection iISBSlaveConnection, IRequest iRequest)
		{
			// Only the check is locked; several threads can have transactions outstanding at once,
			// each waiting on its own event.
			lock (this)
				if (!m_ServerConnectionOpen)
				{
					throw new PcdException("",ErrorCode.cErrDriverCommunicationFailure, "Server connection closed", "");
				}
			//Open a transaction
			ManualResetEvent re = new ManualResetEvent(false);
			// The returned id is the key that OnPcdRequestCreated uses to attach the answer.
			int transactionId = m_TransactionList.AddTransaction(new Transaction(re));
			Logger.Log( LogMessageType.DebugTransaction, "SendRequest, transaction open, transactionId:{0}", transactionId);
			
			// The id has to be set before ToByteArray, so that it is part of the bytes sent.
			iRequest.TransacionID = transactionId;
			try
			{
				//Send the request
				Logger.Log( LogMessageType.DebugRequestResponse, "SendRequest {0}", iRequest.ToString());
				byte[] buffer = iRequest.ToByteArray();
				// If Send throws, the finally block still removes the transaction and closes the
				// event.
				m_SocketClient.Send(buffer);
				//Wait for answer
				IRequest message;
				int timeout;
				// An acknowledge answer repeats the wait below; any other command ends the loop
				// and is returned to the caller.
				do
				{
					// The timeout is reread on each pass and is given to WaitOne in milliseconds.
					timeout = iISBSlaveConnection.TransactionTimeout;

					// A false result means the timeout elapsed with no answer attached.
					if (!re.WaitOne(timeout,false))
					{
						Logger.Log( LogMessageType.Error, "Error return from SendRequest timeout={0}", timeout);
						throw new PcdException("",ErrorCode.cErrDriverCommunicationFailure, "Driver not responding","");
					}
					// A null answer after the event fired is reported as a closed server
					// connection.
					message = m_TransactionList.GetAnswer(transactionId);
					if (message == null)
					{
						Logger.Log( LogMessageType.Error, "SendReuest, answer not available for transaction (transactionID:{0})", transactionId);
						throw new PcdException("",ErrorCode.cErrDriverCommunicationFailure, "Server connection closed", "");
					}
					Logger.Log( LogMessageType.DebugTransaction, "Return from SendRequest {0}", message.ToString());
					if (message.Command == RequestType.exception)
					{
						// Example: an exception answer whose Data has 3 elements is translated and
						// thrown, while one with 1 element breaks the loop and is returned as the
						// answer.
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
				// Runs on every exit, so finished transactions never accumulate in the list.
				m_TransactionList.RemoveTransaction(transactionId);
				re.Close();
				Logger.Log( LogMessageType.DebugTransaction, "SendRequest, transaction closed, transactionId:{0}", transactionId);
			}
		}

		//Implementation of the interface
		public System.Collections.Generic.List<IRequest> SendRequests(ISBSlaveConnection iISBSlaveConnection, System.Collections.Generic.List<IRequest> iRequests)
		{
			//Not used for shared memory.
			return null;
		}

		//Implementation of the interface
		public void SendResponse(ISBSlaveConnection iISBSlaveConnection, IRequest iResponse)
		{
			// Responses go out directly with no transaction and no wait.
			byte[] buffer = iResponse.ToByteArray();
			m_SocketClient.Send(buffer);
		}
		#endregion
	}

}
