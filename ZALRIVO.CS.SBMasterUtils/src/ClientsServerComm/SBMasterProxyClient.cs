/*
 * Carries requests to a remote server over TCP and blocks each caller until its answer arrives.
 * Each request gets a transaction ID from the transaction list and is sent as bytes; the caller
 * then waits on an event created for that transaction. Received bytes go from the socket callback
 * into the request factory, and OnPcdRequestCreated files each complete answer under its
 * transaction ID. Clearing the open flag, by Close or by the peer closing, makes new SendRequest
 * calls fail; a peer close also closes every open transaction.
 */
namespace ZALRIVO.CS.SBMasterUtils.ClientsServerComm
{
	using System.Collections.Generic;
	using System.Net;
	using System.Threading;
	using ZALRIVO.CS.Core.Interfaces.Logger;
	using ZALRIVO.CS.SBMasterUtils;
	using ZALRIVO.CS.SBMasterUtils.Interfaces;
	using ZALRIVO.CS.SBUtils;

	public class SBMasterProxyClient : ISBMasterClient_ConnectionIfc
	{
		protected TCPSocketClient m_SocketClient;
		protected PcdRequestFactory m_PcdRequestFactory;
		protected bool m_ServerConnectionOpen;
		protected LoggerProxy m_Logger;
		protected TransactionList m_TransactionList = new TransactionList();

		public SBMasterProxyClient(IPEndPoint iRemoteEndPoint, LoggerProxy iLogger)
		{
			this.m_Logger = iLogger;
			this.m_PcdRequestFactory = new PcdRequestFactory(new PcdRequestFactory.PcdRequestCreated(this.OnPcdRequestCreated), iLogger);
			this.m_SocketClient = new TCPSocketClient(iRemoteEndPoint, new TCPSocketClient.OnDataReceived(this.OnDataReceived), new TCPSocketClient.OnConnectionClosed(this.OnConnectionClosed), false);
			// Set before receiving starts, so an immediate OnConnectionClosed callback is not
			// undone by this assignment.
			this.m_ServerConnectionOpen = true;
			this.m_SocketClient.StartReceiving();
		}

		~SBMasterProxyClient()
		{
			this.Close();
		}

		public virtual void Close()
		{
			lock (this)
			{
				this.m_ServerConnectionOpen = false;
				if (this.m_SocketClient != null)
				{
					this.m_SocketClient.Close();
				}
			}
		}

		public virtual SBMasterConnection GetConnection()
		{
			return new SBMasterConnection(this);
		}

		protected virtual void OnDataReceived(byte[] iBuffer, int iNBytes)
		{
			this.m_PcdRequestFactory.add(iBuffer, iNBytes);
		}

		protected virtual void OnConnectionClosed()
		{
			this.m_ServerConnectionOpen = false;
			// A waiter woken here finds no answer in SendRequest and reports the server connection
			// as closed.
			this.m_TransactionList.CloseAllTransactions();
		}

		protected virtual void OnPcdRequestCreated(CRequest iRequestAnswer)
		{
			this.Logger.Log(LogMessageType.Trace, "MessageHandler {0}", new object[] { iRequestAnswer.ToString() });
			int transacionID = iRequestAnswer.TransacionID;
			try
			{
				// Throws ETransactionNotOpen when the ID is no longer open, for example after
				// SendRequest timed out and removed it in its finally block; such late answers are
				// logged and dropped.
				this.m_TransactionList.AttachAnswer(transacionID, iRequestAnswer);
			}
			catch (TransactionList.ETransactionNotOpen)
			{
				this.Logger.Log(LogMessageType.Warning, "MessageHandler, Transaction closed -> TransactionID:{0}", new object[] { transacionID });
			}
		}

		public LoggerProxy Logger
		{
			get
			{
				return this.m_Logger;
			}
		}

		public IRequest SendRequest(ISBMasterConnection iISBMasterConnection, IRequest iRequest)
		{
			byte[] buffer;
			int nTransMaxTime;
			// The lock covers only the flag check, so the connection can still close after it
			// passes.
			lock (this)
			{
				if (!this.m_ServerConnectionOpen)
				{
					throw new PcdException("", ErrorCode.CommunicationNotOpen, "Server connection closed", "");
				}
			}
			ManualResetEvent trransWaitHandle = new ManualResetEvent(false);
			int transactionID = this.m_TransactionList.AddTransaction(new Transaction(trransWaitHandle));
			this.Logger.Log(LogMessageType.Debug, "SendRequest, transaction open, transactionId:{0}", new object[] { transactionID });
			// The answer carries this ID back, which is how OnPcdRequestCreated routes it to this
			// transaction.
			iRequest.TransacionID = transactionID;
			try
			{
				this.Logger.Log(LogMessageType.Trace, "SendRequest {0}", new object[] { iRequest.ToString() });
				buffer = iRequest.ToByteArray();
				this.m_SocketClient.Send(buffer);
				IRequest iTransAnswer;
				// The timeout is re-read on each pass, so a changed TransactionTimeout applies to
				// later waits. A PCD_RETURN_DATA answer loops for another wait. A PCD_RETURN whose
				// Data has 0 or 1 bytes ends in success, while a longer Data becomes a thrown
				// exception. Any other command leaves the loop and is returned.
				do
				{
					nTransMaxTime = iISBMasterConnection.TransactionTimeout;
					if (!trransWaitHandle.WaitOne(nTransMaxTime, false))
					{
						this.Logger.Log(LogMessageType.Warning, "Error return from SendRequest timeout={0}", new object[] { nTransMaxTime });
						throw new PcdException("", ErrorCode.CommunicationNotOpen, "Driver not responding", "");
					}
					iTransAnswer = this.m_TransactionList.GetAnswer(transactionID);
					if (iTransAnswer == null)
					{
						this.Logger.Log(LogMessageType.Warning, "SendReuest, answer not available for transaction (transactionID:{0})", new object[] { transactionID });
						throw new PcdException("", ErrorCode.CommunicationNotOpen, "Server connection closed", "");
					}
					this.Logger.Log(LogMessageType.Debug, "Return from SendRequest {0}", new object[] { iTransAnswer.ToString() });
					if (iTransAnswer.Command == RequestType.PCD_RETURN)
					{
						if (iTransAnswer.Data.Length <= 1)
						{
							break;
						}
						throw CExceptionData.Translate(iTransAnswer.Data);
					}
				}
				while (iTransAnswer.Command == RequestType.PCD_RETURN_DATA);
				return iTransAnswer;
			}
			finally
			{
				// Runs on success, timeout and exception alike, so no transaction outlives its
				// caller and the wait handle is always released.
				this.m_TransactionList.RemoveTransaction(transactionID);
				trransWaitHandle.Close();
				this.Logger.Log(LogMessageType.Debug, "SendRequest, transaction closed, transactionId:{0}", new object[] { transactionID });
			}
		}

		public List<IRequest> SendRequests(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequests)
		{
			return null;
		}
	}
}
