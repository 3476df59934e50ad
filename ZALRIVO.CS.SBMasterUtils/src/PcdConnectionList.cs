/*
 * Keeps a registry of PcdConnection objects keyed by integer handles from 1 to 32767, handing out
 * the next free handle on Add and letting callers find connections by handle, by port and device,
 * or by owning client. Each lookup and change locks the same Hashtable, so calls from several
 * threads don't interleave.
 */
namespace ZALRIVO.CS.SBMasterUtils
{
	using ZALRIVO.CS.SBMasterUtils.Interfaces;
	using ZALRIVO.CS.SBUtils;
	using System;
	using System.Collections;
	using System.Collections.Generic;

	public class PcdConnectionList
	{
		private int m_nextIndex;
		private Hashtable m_pcdConnList;
		private static int m_maxIndex = 32767;

		public PcdConnectionList()
		{
			this.m_nextIndex = 1;
			this.m_pcdConnList = new Hashtable();
		}

		~PcdConnectionList()
		{
			this.DeleteAll();
		}

		/// <summary>
		/// Searches upward from m_nextIndex for a free handle, wrapping to 1 once at 32767;
		/// reaching 32767 a second time means every handle is taken, so it returns 0 and stores
		/// nothing. For example, with m_nextIndex at 5 and handles 5 and 6 taken, it returns 7 and
		/// the next call starts at 8.
		/// </summary>
		public int Add(PcdConnection p)
		{
			int index;
			bool overRun = false;
			lock (this.m_pcdConnList)
			{
				index = this.m_nextIndex;
				while (this.m_pcdConnList.Contains(index))
				{
					if (index == m_maxIndex)
					{
						if (!overRun)
						{
							index = 1;
							overRun = true;
							continue;
						}
						index = 0;
						break;
					}
					index++;
				}
				if (index != 0)
				{
					this.m_pcdConnList.Add(index, p);
				}
				this.m_nextIndex = (index >= m_maxIndex) ? 1 : index + 1;
			}
			return index;
		}

		public void Delete(int index)
		{
			lock (this.m_pcdConnList)
			{
				if (this.m_pcdConnList.Contains(index))
				{
					this.m_pcdConnList.Remove(index);
				}
			}
		}

		public void Delete(PcdConnection p)
		{
			ArrayList keysToRemove = new ArrayList();
			lock (this.m_pcdConnList)
			{
				// Keys are gathered first and removed afterwards because removing from the
				// Hashtable while enumerating its Keys would break the enumeration; every handle
				// holding p is removed.
				foreach (int key in this.m_pcdConnList.Keys)
				{
					if (this.m_pcdConnList[key] == p)
					{
						keysToRemove.Add(key);
					}
				}
				foreach (int key in keysToRemove)
				{
					this.m_pcdConnList.Remove(key);
				}
			}
		}

		public void DeleteAll()
		{
			lock (this.m_pcdConnList)
			{
				this.m_pcdConnList.Clear();
				// Resetting the counter makes the next Add start searching from handle 1 again.
				this.m_nextIndex = 1;
			}
		}

		/// <summary>
		/// Returns the first match in Hashtable order, which need not be handle order, or null when
		/// none matches.
		/// </summary>
		public PcdConnection FindPlugin(PCDPort port, int device)
		{
			PcdConnection plugin = null;
			lock (this.m_pcdConnList)
			{
				foreach (PcdConnection c in this.m_pcdConnList.Values)
				{
					if ((c.Pcdopendata.Port == port) && (c.Pcdopendata.Device == device))
					{
						plugin = c;
						break;
					}
				}
			}
			return plugin;
		}

		public List<PcdConnection> FindConnectionsOfClient(ISBMasterClient_ServerIfc iClient)
		{
			List<PcdConnection> listaConn = new List<PcdConnection>();
			lock (this.m_pcdConnList)
			{
				foreach (int c in this.m_pcdConnList.Keys)
				{
					PcdConnection pcdC = (PcdConnection)this.m_pcdConnList[c];
					if (pcdC.SBMasterClient == iClient)
					{
						listaConn.Add(pcdC);
					}
				}
			}
			return listaConn;
		}

		public PcdConnection this[int index]
		{
			get
			{
				PcdConnection pcdConnection = null;
				lock (this.m_pcdConnList)
				{
					if (this.m_pcdConnList.Contains(index))
					{
						pcdConnection = (PcdConnection)this.m_pcdConnList[index];
					}
				}
				return pcdConnection;
			}
		}

		public int Count
		{
			get
			{
				int c;
				lock (this.m_pcdConnList)
				{
					c = this.m_pcdConnList.Count;
				}
				return c;
			}
		}

		/// <summary>
		/// Returns a copy taken under the lock, so later changes to the list don't alter it; its
		/// order is unspecified.
		/// </summary>
		public int[] Indexes
		{
			get
			{
				int[] l;
				lock (this.m_pcdConnList)
				{
					l = new int[this.m_pcdConnList.Count];
					this.m_pcdConnList.Keys.CopyTo(l, 0);
				}
				return l;
			}
		}
	}
}
