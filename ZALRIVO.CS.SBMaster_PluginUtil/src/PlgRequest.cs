/*
 * Holds one request being passed between a requesting thread and the comm manager thread, together
 * with its open data, copied answer bytes, communication status and retry count. The requester
 * blocks in WaitOne on a manual-reset event until SetReady signals it. The manager calls
 * SetNotReady before each send attempt, and the receive or timeout handlers fill Answer and
 * CommStatus and then call SetReady. CloseHandle must come last, because it nulls the event.
 */
using System;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using System.Threading;
using ZALRIVO.CS.SBUtils;
using ZALRIVO.CS.SBMaster_PluginUtil.Interfaces;

namespace ZALRIVO.CS.SBMaster_PluginUtil
{
    public class PlgRequest
    {
        private ManualResetEvent        m_IsReadyEvent;
        private byte[]                  m_Answer;
        private bool                    m_IsReady;
        private int                     m_CommStatus;
        private short                   m_RetryCnt;
        private IRequest                m_IRequest;
        private IPcdOpenData            m_IPcdOpenData;
        private bool                    m_IsPcdReadStation;

        public PlgRequest( IPcdOpenData aIPcdOpenData, IRequest aIRequest )
        {
            m_IRequest = aIRequest;
            m_IPcdOpenData = aIPcdOpenData;
            this.m_IsReady = false;
            // Bit 0 of the request flags marks a read station; for example, Flags 0x41 gives true
            // and 0x40 gives false.
            m_IsPcdReadStation = (((ulong)m_IRequest.Flags & 1) != 0);
            m_IsReadyEvent = new ManualResetEvent(false);
        }
        public void CloseHandle()
        {
            this.m_IsReadyEvent.Close();
            // With the event set to null, any later WaitOne, SetReady or SetNotReady throws a
            // NullReferenceException.
            this.m_IsReadyEvent = null;
        }
        public void WaitOne()
        {
            this.m_IsReadyEvent.WaitOne();
        }
        //Telegram's requestor will waiting for answer using Telegram.WaitOne() function (it is suspened at this point)
        public byte[] Answer
        {
            get
            {
                return this.m_Answer;
            }
            set
            {
                // Stores a private copy, so later changes to the caller's array do not affect it;
                // a null or empty value is stored as null.
                if (value != null && value.Length > 0)
                {
                    this.m_Answer = new byte[value.Length];
                    Array.Copy(value, 0, this.m_Answer, 0, value.Length);
                }
                else
                    this.m_Answer = null;
            }
        }
        //if the data is ready, call this to notify requestor to resume execution
        public void SetAnswer(byte[] buffer, int offset, int count)
        {
            // Copies count bytes starting at offset; for example, offset 2 and count 3 copy bytes
            // 2 to 4. A count of zero or less stores null.
            if (count > 0)
            {
                this.m_Answer = new byte[count];
                Array.Copy(buffer, offset, this.m_Answer, 0, count);
            }
            else
                this.m_Answer = null;
        }
        public void SetReady()
        {
            // A manual-reset event stays signaled, so it releases every current and later waiter
            // until SetNotReady resets it.
            this.m_IsReadyEvent.Set();
            m_IsReady = true;
        }
        public void SetNotReady()
        {
            // Resetting before each send makes a waiter block until the new attempt finishes,
            // instead of seeing the previous attempt's signal.
            this.m_IsReadyEvent.Reset();
            m_IsReady = false;
        }
        public bool IsReady
        {
            get { lock (this) { return m_IsReady; } }
        }
        public short RetryCnt
        {
            get { return this.m_RetryCnt; }
            set { this.m_RetryCnt = value; }
        }
        /// <summary>
        /// In the manager, a status of 1, 2 or 3 triggers a retry, and 0 becomes an Ack answer.
        /// </summary>
        public int CommStatus
        {
            get { return this.m_CommStatus; }
            set { this.m_CommStatus = value; }
        }
        public IRequest iRequest
        {
            get
            {
                return this.m_IRequest;
            }
        }
        public IPcdOpenData iPcdOpenData
        {
            get
            {
                return this.m_IPcdOpenData;
            }
        }
        public byte[] Telegram
        {
            get
            {
                return iRequest.Data;
            }
        }
        public int TelegramSize
        {
            get
            {
                return iRequest.DataSize;
            }
        }
        public bool IsPcdReadStation
        {
            get { return m_IsPcdReadStation; }
            set { m_IsPcdReadStation = value; }
        }
        public override string ToString()
        {
            return string.Format("Status:{0}, RetryCnt:{1}, isReady:{2}, isRdStn:{3}\n",  m_CommStatus, RetryCnt, IsReady, IsPcdReadStation);
        }
    }
}
