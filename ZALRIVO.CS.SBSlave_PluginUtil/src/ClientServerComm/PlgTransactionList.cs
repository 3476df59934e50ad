using System;
using System.Collections;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave_PluginUtil.ClientServerComm
{
	/// <summary>
	/// This class provides the list of ongoing transactions
	/// The 2 synchronous services AddTransaction and AttachAnswerAndRemove are thread safe.
	/// Others must be protected by lock mechanism
	/// </summary>
	public class PlgTransactionList : TransactionList
	{
		/// <summary>Default ctor</summary>
		public PlgTransactionList()
			: base()
		{
		}

		/// <summary>
		/// Remove expired Transacations.
		/// </summary>
		public void RemoveExpiredTransaction()
		{
			PlgTransaction lTransaction;
			lock(this)
			{
				ArrayList lTransactionIDs = new ArrayList(mTransactions.Keys);
				foreach(int lTransactionID in lTransactionIDs)
				{
					lTransaction =  (PlgTransaction)mTransactions[lTransactionID];
					if(lTransaction.Expired)
					{
						mTransactions.Remove(lTransactionID);
					}
				}
			}
		}

		/// <summary>
		/// Asynchronous protocol specific exception
		/// </summary>
		public class EInvalidTransactionType : Exception
		{
			/// <summary>Default ctor</summary>
			public EInvalidTransactionType() : base() {}
		}

		/// <summary>
		/// Add a transaction with the asynchronous queue in the list.
		/// </summary>
		/// <param name="iTransaction">PlgTransaction</param>
		/// <returns>Unique transaction ID</returns>
		public override int AddTransaction(ITransaction iTransaction)
		{
			if (!(iTransaction is PlgTransaction)) 
				throw new EInvalidTransactionType();
			return base.AddTransaction(iTransaction);
		}
	}
}
