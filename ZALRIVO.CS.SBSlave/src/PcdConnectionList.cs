/*
 * Keeps a registry of PcdConnection objects keyed by integer handles from 1 to 32767, which Add
 * hands out round-robin and writes back into each connection's PcdConn. Every member locks the
 * same Hashtable, so handle allocation, deletion and lookups never interleave. Callers resolve a
 * handle through the indexer, or find connections by port and device, by client, or by plugin and
 * S-Bus address. SBusAddressAlreadyInUse checks whether a plugin's requested stations overlap
 * stations already registered. Deleting a single entry leaves the allocation cursor where it is,
 * so a freed handle is reused only after the cursor comes round to it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
    public class PcdConnectionList
    {
        /// <summary>
        /// Highest handle; 0 is never stored and is what Add returns when no handle is free.
        /// </summary>
        static private int m_maxIndex = 32767;
        /// <summary>
        /// Start point of the next search for a free handle; it moves past each handle Add gives
        /// out.
        /// </summary>
        private int m_nextIndex;
        /// <summary>
        /// Maps handle to PcdConnection and is also the lock object for every member.
        /// </summary>
        private Hashtable m_pcdConnList;

        public PcdConnectionList()
        {
            m_nextIndex = 1;
            m_pcdConnList = new Hashtable();
        }

        ~PcdConnectionList()
        {
            DeleteAll();
        }

        public int Add(PcdConnection p)
        {
            int position;
            int pass = 0;

            lock (m_pcdConnList)
            {
                // Scans upward from the cursor for an unused handle. Hitting an occupied 32767
                // once wraps to 1; hitting it a second time means every handle is taken and yields
                // 0. Example: cursor 32767 occupied, 1 free, so the result is 1 and the cursor
                // becomes 2.
                position = m_nextIndex;
                while (m_pcdConnList.Contains(position))
                {
                    if (position == m_maxIndex)
                    {
                        if (pass == 0)
                        {
                            position = 1;
                            pass = 1;
                            continue;
                        }
                        else
                        {
                            position = 0;
                            break;
                        }
                    }
                    position++;
                }
                // On 0 the connection is neither stored nor given a PcdConn.
                if (position != 0)
                {
                    p.PcdConn = position;
                    m_pcdConnList.Add(position, p);
                }
                // After handing out 32767, or on failure, the cursor restarts at 1.
                m_nextIndex = (position >= m_maxIndex) ? 1 : position + 1;
            }

            return position;
        }

        public void Delete(int index)
        {
            lock (m_pcdConnList)
            {
                if (m_pcdConnList.Contains(index))
                    m_pcdConnList.Remove(index);
            }
        }

        public void Delete(PcdConnection p)
        {
            // Keys are collected first because removing from a Hashtable while enumerating its
            // keys throws. Matching is by reference, so the same object stored under several
            // handles is removed under all of them.
            ArrayList arrayList = new ArrayList();

            lock (m_pcdConnList)
            {
                foreach (int i in m_pcdConnList.Keys)
                {
                    if (m_pcdConnList[i] == p)
                        arrayList.Add(i);
                }

                foreach (int j in arrayList)
                {
                    m_pcdConnList.Remove(j);
                }
            }
        }

        public void DeleteAll()
        {
            lock (m_pcdConnList)
            {
                m_pcdConnList.Clear();
                m_nextIndex = 1;
            }
        }

        /// <summary>
        /// Returns the first match in Hashtable order, which is unspecified, or null when none
        /// matches.
        /// </summary>
        public PcdConnection FindPlugin(PCDPort port, int device)
        {
            PcdConnection p = null;
            lock (m_pcdConnList)
            {
                foreach (PcdConnection c in m_pcdConnList.Values)
                {
                    if (c.Pcdopendata.Port == port && c.Pcdopendata.Device == device)
                    {
                        p = c;
                        break;
                    }
                }
            }

            return p;
        }

        public List<PcdConnection> FindConnectionsOfClient(ISBSlaveClient_ServerIfc iClient)
        {
            List<PcdConnection> pcdConnectionList = new List<PcdConnection>();

            lock (m_pcdConnList)
            {
                foreach (int key in m_pcdConnList.Keys)
                {
                    PcdConnection pcdConnection = (PcdConnection)m_pcdConnList[key];
                    if (pcdConnection.SBSlaveClient == iClient)
                        pcdConnectionList.Add(pcdConnection);
                }
            }

            return pcdConnectionList;
        }

        /// <summary>
        /// A broadcast request matches the first connection of the plugin that has at least one
        /// station. A connection with an empty station list never matches anything.
        /// </summary>
        public PcdConnection FindConnectionByPluginAndRequest(ICommPlugin iSource, IRequest iRequest)
        {
            lock (m_pcdConnList)
            {
                foreach (PcdConnection c in m_pcdConnList.Values)
                {
                    if (c.Plugin==iSource)
                    {
                        int[] addresses = c.Pcdopendata.SBusStations;
                        for (int j = 0; j < addresses.Length; j++)
                        {
                            if (Globals.PCD_BROADCAST == addresses[j] ||            // Plug-In listens to everything!
                                Globals.PCD_BROADCAST == iRequest.SBusAddress ||    // Broadcast Telegram
                                (iRequest.SBusAddress == addresses[j]))             // Address matches
                                return c;
                        }
                    }
                }    
            }
            return null;
        }

        /// <summary>
        /// Reports a conflict if any connection of this plugin listens to broadcast, if the new
        /// settings ask for broadcast, or if any station is shared. An existing connection with no
        /// stations never conflicts, because the inner loops never run for it.
        /// </summary>
        public bool SBusAddressAlreadyInUse(ICommPlugin iSource, ConnectionSettings iConnectionSettings)
        {
            lock (m_pcdConnList)
            {
                foreach (PcdConnection c in m_pcdConnList.Values)
                {
                    if (c.Plugin == iSource)
                    {
                        int[] addresses = c.Pcdopendata.SBusStations;
                        for (int j = 0; j < addresses.Length; j++)
                        {
                            if (Globals.PCD_BROADCAST == addresses[j]) // Plug-In already listens to everything!
                                return true;

                            int[] sbusStations = iConnectionSettings.SBusStations;
                            for (int k = 0; k < sbusStations.Length; k++)
                            {
                                if (Globals.PCD_BROADCAST == sbusStations[k]) // Plug-In wants to listen to everything!
                                    return true;

                                if (addresses[j] == sbusStations[k])  // Address matches
                                    return true;
                            }
                        }
                    }
                }
            }
            return false; // Nobody is listening for SBusAddress
        }

        /// <summary>
        /// Yields null for an unknown handle instead of throwing.
        /// </summary>
        public PcdConnection this[int index]
        {
            get
            {
                PcdConnection pcdConnection = null;

                lock (m_pcdConnList)
                {
                    if (m_pcdConnList.Contains(index))
                        pcdConnection = (PcdConnection)m_pcdConnList[index];
                }

                return pcdConnection;
            }
        }

        public int Count
        {
            get
            {
                int num;

                lock (m_pcdConnList)
                {
                    num = m_pcdConnList.Count;
                }

                return num;
            }
        }

        /// <summary>
        /// Returns a copy of the keys in unspecified order, taken under the lock; it can be out of
        /// date as soon as the lock is released.
        /// </summary>
        public int[] Indexes
        {
            get
            {
                int[] array;

                lock (m_pcdConnList)
                {
                    array = new int[m_pcdConnList.Count];
                    m_pcdConnList.Keys.CopyTo(array, 0);
                }

                return array;
            }
        }
    }
}
