/*
 * Keeps a table of comm plugins keyed by port number and device number, each paired with a use
 * count that starts at 1 when the entry is added. Every public method takes a lock on the same
 * Hashtable, so adds, count changes and removals from different threads are serialized.
 * FindAndIncrement and FindAndDecrement change the count on the stored value and return that same
 * object, or null when no entry matches. A count reaching zero removes nothing by itself; an entry
 * leaves the table only through Remove.
 */
using System;
using System.Collections;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
    public class CPluginList
    {
        private readonly Hashtable m_pluginList;

        public CPluginList()
        {
            m_pluginList = new Hashtable();
        }

        public void Add(PCDPort port, int device, ICommPlugin plugin)
        {
            lock (m_pluginList)
            {
                // Hashtable.Add throws ArgumentException if an entry for the same port and device
                // already exists, so a second Add for a key never replaces the first plugin.
                m_pluginList.Add(new PluginListKey((int) port, device), new PluginListValue(plugin));
            }
        }

        public PluginListValue FindAndIncrement(PCDPort port, int device)
        {
            lock (m_pluginList)
            {
                // A fresh key object is built for each lookup; it finds the stored entry because
                // PluginListKey overrides GetHashCode and Equals on the two numbers.
                PluginListKey t = new PluginListKey((int)port, device);
                if (m_pluginList.ContainsKey(t))
                {
                    PluginListValue p = (PluginListValue)m_pluginList[t];
                    // The count is changed on the object held in the table, so every caller
                    // holding this value sees the new count.
                    p.Count++;
                    return p;
                }
                else
                {
                    return null;
                }
            }
        }

        public PluginListValue FindAndDecrement(PCDPort port, int device)
        {
            lock (m_pluginList)
            {
                PluginListKey t = new PluginListKey((int)port, device);
                if (m_pluginList.ContainsKey(t))
                {
                    PluginListValue p = (PluginListValue)m_pluginList[t];
                    // The count is not checked here and can go below zero if decrements outnumber
                    // increments.
                    p.Count--;
                    return p;
                }
                else
                {
                    return null;
                }
            }
        }

        public void Remove(PCDPort port, int device)
        {
            lock (m_pluginList)
            {
                PluginListKey t = new PluginListKey((int)port, device);
                // Removing a key that is not present is silently ignored.
                if (m_pluginList.ContainsKey(t))
                {
                    m_pluginList.Remove(t);
                }    
            }
        }
    }

    public class PluginListKey
    {
        private readonly int m_port;
        private readonly int m_device;

        public PluginListKey(int port, int device)
        {
            m_port = port;
            m_device = device;
        }

        public override int GetHashCode()
        {
            // The port remainder takes the low three bits and the device remainder is shifted
            // above them; for example port 2 and device 5 give 2 + (5 << 3) = 42.
            return (((m_port % 7) +
                  ((m_device % 536870911) << 3)));
        }

        public override bool Equals(Object o)
        {
            // The argument is cast without a type test, so null or a non-PluginListKey argument
            // throws instead of returning false.
            if (m_port == ((PluginListKey)o).m_port &&
                m_device == ((PluginListKey)o).m_device)
                return (true);
            else
                return (false);
        }
    }

    public class PluginListValue
    {
        private readonly ICommPlugin m_plugin; 
        private int m_count;

        public ICommPlugin Plugin
        {
            get { return (m_plugin); }
        }
        
        public int Count
        {
            get { return m_count; }
            set { m_count = value; }
        }

        public PluginListValue(ICommPlugin plugin)
        {
            m_plugin = plugin;
            // The count starts at 1, so the caller that adds the plugin counts as its first user.
            m_count = 1;
        }
    }
}
