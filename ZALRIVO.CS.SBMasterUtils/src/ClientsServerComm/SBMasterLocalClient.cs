/*
 * Sends requests to a local server and blocks each caller until a matching answer arrives. Each
 * request becomes a numbered transaction holding its own event, and the transaction id is stamped
 * on the request. ForwardResponse, called with server replies, attaches each reply to the
 * transaction with that id. The waiting sender then reads the answer and decides whether to keep
 * waiting, return it or throw. Close stops new transactions, closes any pending ones and then
 * closes the base client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterUtils.ClientsServerComm
{
   public class SBMasterLocalClient : SBMasterAbstractLocalClient, ISBMasterClient_ConnectionIfc
   {
      /// <summary>
      /// Set by the constructor and cleared only once by Close; the send path reads it under the
      /// same lock to refuse new requests after shutdown.
      /// </summary>
      private bool m_ServerConnectionOpen;
      /// <summary>
      /// Shared by the sending threads and ForwardResponse: AddTransaction hands out the id,
      /// AttachAnswer stores a reply under it and GetAnswer reads it back.
      /// </summary>
      TransactionList m_TransactionList = new TransactionList();
      protected LoggerProxy m_Logger;
      public SBMasterLocalClient(ISBMasterServer iISBMasterServer, LoggerProxy iLogger) : base(iISBMasterServer)
      {
         m_ServerConnectionOpen = true;
         m_Logger = iLogger;
      }
      ~SBMasterLocalClient()
      {
         Close();
      }

      public SBMasterConnection GetConnection()
      {
         return new SBMasterConnection(this);
      }

      // No MethodTrace, as core logger has nor reentrance, and therefore it can't be mixed with other core logger methods.

      protected void SendRequest(IRequest iRequest)
      {
         if (m_ISBMasterServer != null)
         {
            m_ISBMasterServer.ForwardRequest(iRequest, this);
         }
      }

      /// <summary>
      /// The reply's own transaction id selects the pending transaction. If that transaction is no
      /// longer open, for example because the sender already gave up, the reply is only logged as a
      /// warning and dropped.
      /// </summary>
      public override void ForwardResponse(IRequest iRequest)
      {
         Logger.Log(LogMessageType.MethodTrace, "ForwardResponse {0}", iRequest.ToString());

         // Add answer to transaction
         int iTranscationID = iRequest.TransacionID;
         try
         {
            m_TransactionList.AttachAnswer(iTranscationID, iRequest);
         }
         catch (TransactionList.ETransactionNotOpen)
         {
            Logger.Log(LogMessageType.Warning, "ForwardResponse, Transaction closed -> TransactionID:{0}", iTranscationID);
         }

      }

      /// <summary>
      /// The flag is tested and cleared under the lock, so only the first of several calls,
      /// including the one from the finalizer, goes on to close transactions and the base client.
      /// </summary>
      public override void Close()
      {
         lock (this)
         {
            if (!m_ServerConnectionOpen)
               return;
            m_ServerConnectionOpen = false;
         }

         m_TransactionList.CloseAllTransactions();

         base.Close();

      }

      public LoggerProxy Logger
      {
         get
         {
            return m_Logger;
         }
      }

      /// <summary>
      /// Runs on the caller's thread and blocks until a final answer, a timeout or an error reply;
      /// the transaction is removed and its event closed on every exit path.
      /// </summary>
      IRequest ISBMasterClient_ConnectionIfc.SendRequest(ISBMasterConnection iISBMasterConnection, IRequest iRequest)
      {

         lock (this)
         {
            if (!m_ServerConnectionOpen) { throw new PcdException("", ErrorCode.NoCommunication, "Server connection closed", ""); }
         }

         // transaction open
         ManualResetEvent iManualEvent = new ManualResetEvent(false);
         int iTransactionId = m_TransactionList.AddTransaction(new Transaction(iManualEvent));
         Logger.Log(LogMessageType.Trace, "SendRequest, transaction open, transactionId:{0}", iTransactionId);

         iRequest.TransacionID = iTransactionId;


         int iTimeOutWait;
         IRequest iRequestAnswer;
         try
         {
            Logger.Log(LogMessageType.MethodTrace, "SendRequest {0}", iRequest.ToString());

            SendRequest(iRequest);

            for (;;)
            {
               // Each pass waits up to the connection's current timeout, read again on every loop.
               iTimeOutWait = iISBMasterConnection.TransactionTimeout;
               if (!iManualEvent.WaitOne(iTimeOutWait,false))
               {
                  Logger.Log(LogMessageType.Warning, "Error return from SendRequest timeout={0}", iTimeOutWait);
                  throw new PcdException("", ErrorCode.NoCommunication, "Driver not responding", "");
               }
               else
               {

                  // An answer that is missing after the event fired is reported as a closed server
                  // connection.
                  iRequestAnswer = m_TransactionList.GetAnswer(iTransactionId);
                  if (iRequestAnswer == null)
                  {
                     Logger.Log(LogMessageType.Warning, "SendReuest, answer not available for transaction (transactionID:{0})", iTransactionId);
                     throw new PcdException("", ErrorCode.NoCommunication, "Server connection closed", "");
                  }

                  Logger.Log(LogMessageType.Trace, "Return from SendRequest {0}", iRequestAnswer.ToString());

                  // An Exception reply whose data has at most one element means no error and is
                  // returned as the answer; longer data is turned into a thrown exception.
                  if (iRequestAnswer.Command == RequestType.Exception)
                  {
                     if (iRequestAnswer.Data.Length <= 1)
                     {
                        // No erros
                        break;
                     }
                     else
                     {
                        throw CExceptionData.Translate(iRequestAnswer.Data);
                     }
                  }

                  // A Wait reply sends the loop back to wait on the same transaction; any other
                  // command is the final answer.
                  if (iRequestAnswer.Command != RequestType.Wait)
                  {//if not wait, this is a data ready
                     break;
                  }

               }
            }

            return iRequestAnswer;

         }
         finally
         {
            // Removed even after a timeout or exception, so a reply that arrives later finds no
            // open transaction.
            m_TransactionList.RemoveTransaction(iTransactionId);
            iManualEvent.Close();

            Logger.Log(LogMessageType.Trace, "SendRequest, transaction closed, transactionId:{0}", iTransactionId);
         }
      }




      List<IRequest> ISBMasterClient_ConnectionIfc.SendRequests(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequests)
      {
         return null;
      }
   }
}
