using System;
using System.Threading;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave_PluginUtil.ClientServerComm
{
	/// <summary>Transaction Entry</summary>
	public class PlgTransaction: ITransaction
	{
		private IRequest			mAnswer;
		private ManualResetEvent	mEvent;
		private object				mProtocolData;
		private DateTime			mExpireTime;


		/// <summary>Default ctor for async mode</summary>
		public PlgTransaction(ManualResetEvent iEvent, object iProtocolData, DateTime iExpireTime)
		{
			mEvent = iEvent;
			mProtocolData = iProtocolData;
			mExpireTime = iExpireTime;
		}
		/// <summary>Ctor for async mode without expirey time</summary>
		public PlgTransaction(ManualResetEvent iEvent) : this(iEvent, null, DateTime.MaxValue)
		{
		}

		/// <summary>IRequest</summary>
		public IRequest Answer
		{
			get { return mAnswer; }
			set { mAnswer = value; }
		}

		/// <summary>object</summary>
		public object ProtocolData
		{
			get { return mProtocolData; }
		}

		/// <summary>ManualResetEvent</summary>
		public ManualResetEvent Event
		{
			get { return mEvent; }
		}

		/// <summary>Returns true if transaction is expired.</summary>
		public bool Expired
		{
			get { return DateTime.Now > mExpireTime; }
		}

		/// <summary>Returns true if transaction is pending.</summary>
		public bool Pending
		{
			get { return null == mAnswer; }
		}
	}
}
