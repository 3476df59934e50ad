/*
 * Keeps objects keyed by the IAsyncResult of a pending call, so whatever was stored when the call
 * began can be fetched once and removed when it ends.
 */
using System;
using System.Collections;

namespace ZALRIVO.CS.SBUtils
{
  public class DelegateList
  {
    public void AddDelegate( IAsyncResult iIAsyncResult, object iObject )
    {
      mDelegates.Add( iIAsyncResult, iObject );
    }

    public object GetAndRemoveDelegate( IAsyncResult iIAsyncResult )
    {
      object lDeleg = mDelegates[iIAsyncResult];

      if ( lDeleg != null )
      {
        mDelegates.Remove( iIAsyncResult );
      }

      return lDeleg;
    }

    private Hashtable mDelegates = new Hashtable();
  }
}
