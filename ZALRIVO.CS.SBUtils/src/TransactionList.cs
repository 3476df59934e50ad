/*
 * Hands out integer IDs for open request transactions and stores them in a hashtable, so that a
 * later answer can be matched by ID, attached, and signalled to the waiting thread. Looking up an
 * unknown ID throws ETransactionNotOpen, and running out of free IDs throws EListFull. All public
 * operations lock the table.
 */
using System;
using System.Collections;

namespace ZALRIVO.CS.SBUtils
{
  public class TransactionList
  {
    public class EListFull : System.Exception
    {
      public EListFull()
      {
      }
    }

    public class ETransactionNotOpen : System.Exception
    {
      public ETransactionNotOpen()
      {
      }
    }

    public TransactionList()
    {
    }

    protected const int TRANSACTIONID_COUNTER_INIT = 0;
    protected int mTransactionID_Counter = TRANSACTIONID_COUNTER_INIT;

    /// <summary>
    /// Walks forward from the last ID handed out, wrapping to 1 when the counter overflows past
    /// int.MaxValue, and returns the first ID not in the table. Example: with the counter at 0 and
    /// key 1 open, it returns 2. Coming back to the start means every ID is taken. ID 0 is never
    /// issued, and callers must hold the table lock.
    /// </summary>
    protected virtual int GetTransactionID()
    {
      int openTransaction;
      int rId = mTransactionID_Counter;

      do
      {
        mTransactionID_Counter++;
        if ( mTransactionID_Counter < 0 )
        {
          mTransactionID_Counter = 1;
        }
        openTransaction = mTransactionID_Counter;

        if ( mTransactions.ContainsKey( openTransaction ) == false )
        {
          //free transaction id found
          return openTransaction;
        }
      }
      while ( openTransaction != rId );
      
      throw new EListFull();
    }

    /// <summary>
    /// Resets the counter so that IDs restart at 1; like the other public members, it takes the
    /// lock.
    /// </summary>
    public virtual void Clear()
    {
      lock ( mTransactions )
      {
        mTransactionID_Counter = TRANSACTIONID_COUNTER_INIT;
        mTransactions.Clear();
      }
    }

    public virtual int AddTransaction( ITransaction iTransaction )
    {
      int lTransactionID = 0;

      lock ( mTransactions )
      {
        lTransactionID = GetTransactionID(); // unique
        mTransactions.Add( lTransactionID, iTransaction );
      }

      return lTransactionID;
    }

    public virtual IRequest GetAnswer( int iTransactionID )
    {
      IRequest lAnswer = null;

      lock ( mTransactions )
      {
        // Hashtable returns null for a missing key, which is how an unknown or already removed ID
        // is detected.
        ITransaction lTA = (ITransaction)mTransactions[iTransactionID];

        if ( lTA == null )
        {
          throw new ETransactionNotOpen();
        }

        lAnswer = lTA.Answer;
      }

      return lAnswer;
    }

    public virtual ITransaction RemoveTransaction( int iTransactionID )
    {
      ITransaction lTA = null;

      lock ( mTransactions )
      {
        lTA = (ITransaction)mTransactions[iTransactionID];

        if ( lTA == null )
        {
          throw new ETransactionNotOpen();
        }

        mTransactions.Remove( iTransactionID );
      }

      return lTA;
    }

    public virtual void AttachAnswer( int iTransactionID, IRequest iAnswer )
    {
      lock ( mTransactions )
      {
        ITransaction lTA = (ITransaction)mTransactions[iTransactionID];

        if ( lTA == null )
        {
          throw new ETransactionNotOpen();
        }

        lTA.Answer = iAnswer;

        // The event is set while the lock is held, and the transaction stays in the table until it
        // is removed.
        if ( lTA.Event != null )
        {
          lTA.Event.Set();
        }
      }
    }

    public virtual ITransaction AttachAnswerAndRemove( int iTransactionID, IRequest iAnswer )
    {
      ITransaction lTA = null;

      lock ( mTransactions )
      {
        lTA = (ITransaction)mTransactions[iTransactionID];

        if ( lTA == null )
        {
          throw new ETransactionNotOpen();
        }

        lTA.Answer = iAnswer;

        if ( lTA.Event != null )
        {
          lTA.Event.Set();
        }

        mTransactions.Remove( iTransactionID );
      }

      return lTA;
    }

    public virtual void CloseAllTransactions()
    {
      lock ( mTransactions )
      {
        // Only wakes the waiters; the transactions and their answers are left untouched in the
        // table.
        foreach ( ITransaction lTA in mTransactions.Values )
        {
          if ( lTA.Event != null )
          {
            lTA.Event.Set();
          }
        }
      }
    }

    protected Hashtable mTransactions = new Hashtable();
  }
}
