/*
 * Pairs an optional event with the answer to one request; TransactionList stores the answer and
 * sets the event so that a waiting thread can read it.
 */
using System.Threading;

namespace ZALRIVO.CS.SBUtils
{
  public class Transaction : ITransaction
  {
    public Transaction( ManualResetEvent iEvent)
    {
      mEvent = iEvent;
    }

    public IRequest Answer
    {
      get
      {
        return mAnswer;
      }
      set
      {
        mAnswer = value;
      }
    }

    public ManualResetEvent Event
    {
      get
      {
        return mEvent;
      }
    }

    private IRequest mAnswer = null;
    private ManualResetEvent mEvent = null;
  }
}
