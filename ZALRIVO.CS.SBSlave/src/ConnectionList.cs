/*
 * Keeps the registered connections in a Hashtable keyed by PcdConn id, locking that table on every
 * access so that receive threads and caller threads can add, remove and look up entries
 * concurrently. Lookups of unknown ids return null rather than throwing.
 */
using System;
using System.Collections;

using ZALRIVO.CS.SBSlave.Interfaces;

namespace ZALRIVO.CS.SBSlave
{
	/// <summary>
	/// Thread-safe list of the registered connections, keyed by the PCD connection id.
	/// </summary>
	public class ConnectionList
	{
		private readonly Hashtable m_pcdConnList = new Hashtable();
		/// <summary>
		/// Adds the specified connection to the list.
		/// </summary>
		/// <param name="ipcdConn">An integer that identifies uniquely the connection.</param>
		/// <param name="iConnection">An instance of ISBSlaveConnection</param>
		public void Add(int ipcdConn, ISBSlaveConnection iConnection )
		{
			lock (m_pcdConnList)
				m_pcdConnList.Add(ipcdConn, iConnection);
		}
		/// <summary>
		/// Deletes the specified connection from the list.
		/// </summary>
		/// <param name="ipcdConn">An integer that identifies uniquely the connection.</param>
		public void Delete(int ipcdConn)
		{
			lock (m_pcdConnList)
				if (m_pcdConnList.Contains(ipcdConn))
					m_pcdConnList.Remove(ipcdConn);
		}

		/// <summary>
		/// Deletes the specified connection from the list.
		/// </summary>
		/// <param name="iConnection">The connection to be deleted.</param>
		public void Delete(ISBSlaveConnection iConnection)
		{
			// Keys are collected first because removing entries from a Hashtable while enumerating
			// its Keys throws InvalidOperationException.
			ArrayList identToDelete = new ArrayList();
			lock (m_pcdConnList)
			{
				foreach(int ident in m_pcdConnList.Keys)
				{
					// The comparison is by reference, so every id registered with this same object
					// is removed.
					if (m_pcdConnList[ident] == iConnection)
						identToDelete.Add(ident);
				}
				foreach(int ident in identToDelete)
				{
					m_pcdConnList.Remove(ident);
				}
			}
		}

		/// <summary>
		/// Deletes all connection from the list.
		/// </summary>
		public void DeleteAll()
		{
			lock (m_pcdConnList)
				m_pcdConnList.Clear();
		}
		/// <summary>
		/// Gets the <c>ISBSlaveConnection</c> stored at the specified index.
		/// </summary>
		/// <param name="index">Index of the element to get.</param>
		/// <returns>The selected <c>ISBSlaveConnection</c> at index, or null</returns>
		public ISBSlaveConnection this[int index]
		{
			get
			{
				ISBSlaveConnection result = null;
				lock (m_pcdConnList)
				{
					// Returns null when the id is not registered.
					if (m_pcdConnList.Contains(index))
						result = (ISBSlaveConnection)m_pcdConnList[index];
				}
				return result;
			}
		}

		/// <summary>
		/// Gets the count.
		/// </summary>
		/// <value>The count.</value>
		public int Count
		{
			get
			{
				int noOfConnections;
				lock (m_pcdConnList)
					noOfConnections = m_pcdConnList.Count;
				return noOfConnections;
			}
		}

		/// <summary>
		/// Gets the indexes.
		/// </summary>
		/// <value>The indexes.</value>
		public int [] Indexes
		{
			get
			{
				int [] pcdConnIds;
				lock (m_pcdConnList)
				{
					// The copy is taken under the lock, so its size matches the keys being copied;
					// the order follows the Hashtable and is not sorted.
					pcdConnIds = new int[m_pcdConnList.Count];
					m_pcdConnList.Keys.CopyTo(pcdConnIds,0);
					return pcdConnIds;
				}
			}
		}
	}
}
