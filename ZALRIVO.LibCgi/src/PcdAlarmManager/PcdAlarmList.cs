using System;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

namespace ZALRIVO.LibCgi.PcdAlarmManager
{
    public class PcdAlarmList
    {
        #region Public Const & Field

        public const int MIN_CYCLE_TIME = 50;
        public const int DEFAULT_CYCLE_TIME = 1000;

        #endregion
        #region Private Field

        // Component private members
        private PcdAlarmConnection m_PcdAlarmConnection;

        // Private members for PcdAlarmList
        private ushort m_listID;
        private String m_listName;
        private ushort m_historyEnable;
        private ushort m_autoRemoveMode;
        private ushort m_constraintRemoveMode;
        private ushort m_nbrAlarm;
        private ushort m_maxItemHistory;
        private ushort m_retrievableAlarmSize;
        private ushort m_alarmTextBaseAdr;
        private uint m_pcdAlarmListStat;
        private ushort m_currentHistorySize;

        // Alarm Objects
        protected internal List<Alarm> a_Alarm;
        private List<HistItem> a_History;

        // Alarm Scan Member
        private long m_lastDateTime;
        private Timer m_timer;
        private int m_cycleTime;

        #endregion
        #region Public Fields (Properties)

        /// <value> Returns the PcdAlarmConnection object. </value>
        public PcdAlarmConnection pcdAlarmConnection { get { return m_PcdAlarmConnection; } }
        /// <value> Returns the alarm list ID. </value>
        public ushort listID { get { return m_listID; } }
        /// <value> Returns the alarm list name. </value>
        public String listName { get { return m_listName; } }
        /// <value> 0 if disable 1 if enable. </value>
        public ushort historyEnable { get { return m_historyEnable; } }
        /// <value>
        /// 0 if manual (need acknoledgment)
        /// 1 if automatic (remove currently when go)
        /// </value>
        public ushort autoRemoveMode { get { return m_autoRemoveMode; } }
        /// <value>
        /// 0 if depend on autoRemoveMode (actually not used)
        /// 1 if automatic constraint (remove auro when autoRemove mode = 0)
        /// </value>
        public ushort contraintsRemoveMode { get { return m_constraintRemoveMode; } }
        /// <value> Number of alarm choose during configuration. </value>
        public ushort nbrAlarm { get { return m_nbrAlarm; } }
        /// <value> max item in history treatment. </value>
        public ushort maxItemHistory { get { return m_maxItemHistory; } }
        /// <value> Size for retrieved data in alarm. </value>
        public ushort retrievableAlarmSize { get { return m_retrievableAlarmSize; } }
        /// <value> Start addresse for retrieved data data in alarm. </value>
        public ushort alarmTextBaseAdr { get { return m_alarmTextBaseAdr; } }
        /// <value> Returns the alarm list machine state </value>
        public uint pcdAlarmListStat { get { ScanAlarms(0); return m_pcdAlarmListStat; } }
        /// <value> Returns the actual number of items in history. </value>
        public ushort currentHistorySize { get { ScanAlarms(0); return m_currentHistorySize; } }
        /// <value> Returns the alarms as a list. </value>
        public List<Alarm> alarmCollection { get { ScanAlarms(0); return a_Alarm; } }
        /// <value> Returns a copy of the history items as a list. </value>
        public List<HistItem> historyItemCollection { get { ScanAlarms(0); lock (a_History) { return new List<HistItem>(a_History); } } }
        /// <value> lastDateTime. </value>
        public long lastTimeCheck { get { return m_lastDateTime; } }
        public int cycleTime
        {
            set
            {
                int val = m_cycleTime;
                if (value < MIN_CYCLE_TIME) { m_cycleTime = MIN_CYCLE_TIME; }
                else { m_cycleTime = value; }
                if (m_cycleTime < val) { ScanAlarms(1); }
                OnPcdAlarmListChanged(new AlarmEventArgs(0));
            }
            get { return m_cycleTime; }
        }

        #endregion
        #region Event

        public event EventHandler Disposed;

        #endregion
        #region Context Controls

        // Dispose Flag
        private bool m_Disposing = false;

        public bool Disposing { get { return m_Disposing; } }

        internal void Dispose()
        {
            if (!m_Disposing)
            {
                // Clear User Data
                m_Disposing = true;
                // Clear Scan Timer
                Timer TmDestroying = m_timer; m_timer = null;
                TmDestroying.Change(Timeout.Infinite, Timeout.Infinite);
                TmDestroying.Dispose();
                // Raise Dispose event
                OnDisposed(EventArgs.Empty);
                // Clear Alarms
                foreach (Alarm alarm in a_Alarm)
                {
                    alarm.Dispose();
                }
                foreach (HistItem item in a_History)
                {
                    item.Dispose();
                }
                m_PcdAlarmConnection = null;
                a_Alarm.Clear();
                a_Alarm = null;
                a_History.Clear();
                a_History = null;
            }
        }

        private void OnDisposed(EventArgs e)
        {
            if (Disposed != null)
            {
                Disposed(this, e);
            }
        }

        #endregion
        #region Constructor

        // Scan Member
        private bool m_NoMonitorScan = true;
        private object m_LockScan = new object();
        
        // Constructor
        /// <summary> Create and initialize a new alarm list component. </summary>
        /// <param name="pcdAlarmConnection"> Core Connection. </param>
        /// <param name="listID"> List Identifier. </param>
        public PcdAlarmList(PcdAlarmConnection pcdAlarmConnection, ushort listID)
        {
            // Set
            m_listID = listID;
            m_PcdAlarmConnection = pcdAlarmConnection;
            m_cycleTime = DEFAULT_CYCLE_TIME;
            // Retrieve the list property
            AlarmList CgiAlarmList = m_PcdAlarmConnection.cgiPcdConnection.GetListProperty(m_listID);
            m_listName = CgiAlarmList.listName;
            m_historyEnable = CgiAlarmList.historyEnable;
            m_autoRemoveMode = CgiAlarmList.autoRemoveMode;
            m_constraintRemoveMode = CgiAlarmList.contraintRemoveMode;
            m_nbrAlarm = CgiAlarmList.nbrAlarm;
            m_maxItemHistory = CgiAlarmList.maxItemHistory;
            m_retrievableAlarmSize = CgiAlarmList.retrievableAlarmSize;
            m_alarmTextBaseAdr = CgiAlarmList.alarmTextBaseAdr;
            m_currentHistorySize = CgiAlarmList.currentItemHistorySize;

            // retrieve the list status
            m_pcdAlarmListStat = m_PcdAlarmConnection.cgiPcdConnection.GetListStatus(m_listID);
            
            // Create the alarms object
            a_Alarm = new List<Alarm>((int)m_nbrAlarm);
            ushort i = 0;
            while (i < m_nbrAlarm)
            {
                AlarmCurrent[] CgiAlarmsCurrent = m_PcdAlarmConnection.cgiPcdConnection.GetCurrentAlarms(m_listID, i, 0, 0, 0);
                for (int n = 0; n < CgiAlarmsCurrent.Length; n++)
                {
                    if (CgiAlarmsCurrent[n].cgiResult)
                    {
                        Alarm NewAlarm = new Alarm(CgiAlarmsCurrent[n], this);
                        a_Alarm.Add(NewAlarm);
                        i = NewAlarm.alarmID;
                    }
                }
            }
            a_History = new List<HistItem>();
            if (m_historyEnable != 0)
            {
                bool fetching = true;
                try
                {
                    ushort histItemOffset = 0;
                    while (fetching)
                    {
                        AlarmHistory[] CgiAlarmHistory = m_PcdAlarmConnection.cgiPcdConnection.GetHistoryAlarms(m_listID, histItemOffset, 0);
                        for (int n = 0; n < CgiAlarmHistory.Length; n++)
                        {
                            if (CgiAlarmHistory[n].cgiResult)
                            {
                                HistItem NewItem = new HistItem(CgiAlarmHistory[n], this);
                                a_History.Add(NewItem);
                                histItemOffset = CgiAlarmHistory[n].histItemID;
                            }
                            else { fetching = false; }
                        }
                    }
                }
                catch (ResponseException e)
                {
                    if (!e.Message.Equals("Empty History") && !e.Message.Equals("No history define")) { throw e; }
                }
            }
            // Start the scan thread
            m_lastDateTime = DateTime.Now.Ticks;
            m_timer = new Timer(new TimerCallback(AlarmCheck), null, m_cycleTime, Timeout.Infinite);
        }

        #endregion
        #region Scan Alarms

        public void ScanAlarms(int force)
        {
            if (force == 0) { AlarmCheck(0); }
            else { AlarmCheck(1); }
        }
        private void AlarmCheck(object force)
        {
            if (force == null && HistoryItemRemoved == null && HistoryItemAdded == null && HistoryItemChanged == null && AlarmChanged == null && PcdAlarmListChanged == null) { m_timer.Change(m_cycleTime, Timeout.Infinite); return; }
            long Away = DateTime.Now.Ticks - m_lastDateTime - m_cycleTime * 10000L;
            if (force != null && (int)force == 0) { if (Away < 0 || HistoryItemRemoved != null || HistoryItemAdded != null || HistoryItemChanged != null || AlarmChanged != null || PcdAlarmListChanged != null) { return; } }
            bool lockWatchdog = true;
            lock (m_LockScan)
            {
                if (m_NoMonitorScan)
                {
                    m_NoMonitorScan = false;
                    lockWatchdog = false;
                }
            }
            if (lockWatchdog) { return; }
            try
            {
                m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                bool scanFlag = false;
                bool statusChange = false;
                bool moduleChange = false;
                
                Exception ex = null;
                
                List<HistItem> itemRemoved = new List<HistItem>();
                List<HistItem> itemAdded = new List<HistItem>();
                List<HistItem> itemChanged = new List<HistItem>();
                List<Alarm> modifiedAlarms = new List<Alarm>();
                try
                {
                    // Get The Thread State
                    uint newStat = m_PcdAlarmConnection.cgiPcdConnection.GetListStatus(m_listID);
                    if (newStat != m_pcdAlarmListStat)
                    {
                        // Change the status
                        statusChange = true;
                        // Alarm list changed
                        m_pcdAlarmListStat = newStat;
                        // Retrieve the list property
                        AlarmList CgiAlarmList = m_PcdAlarmConnection.cgiPcdConnection.GetListProperty(m_listID);
                        // Module Changed
                        if (!(m_PcdAlarmConnection.dataStructVersion.Equals(CgiAlarmList.dataStructVersion) && m_listName.Equals(CgiAlarmList.listName) && m_historyEnable == CgiAlarmList.historyEnable && m_autoRemoveMode == CgiAlarmList.autoRemoveMode && m_constraintRemoveMode == CgiAlarmList.contraintRemoveMode && m_nbrAlarm == CgiAlarmList.nbrAlarm && m_maxItemHistory == CgiAlarmList.maxItemHistory && m_retrievableAlarmSize == CgiAlarmList.retrievableAlarmSize && m_alarmTextBaseAdr == CgiAlarmList.alarmTextBaseAdr))
                        {
                            moduleChange = true;
                        }
                        else
                        {
                            statusChange = true;

                            // Copy num Item History
                            m_currentHistorySize = CgiAlarmList.currentItemHistorySize;
                            bool getAll;
                            // Recalculate alarms
                            ushort i = 0;
                            ushort j = 0;
                            lock (a_History)
                            if (m_historyEnable != 0)
                            {
                                ushort[] alrmCnt = new ushort[m_nbrAlarm];
                                getAll = true;
                                // Create the tempory alarm list
                                List<AlarmHistory> newCgiHistory = new List<AlarmHistory>();
                                i = 0;
                                try
                                {
                                    while (true)
                                    {
                                        AlarmHistory[] CgiAlarmHistory = m_PcdAlarmConnection.cgiPcdConnection.GetHistoryAlarms(m_listID, i, 0);
                                        int j1;
                                        if (i == 0) { j = CgiAlarmHistory[0].histItemID; j1 = CgiAlarmHistory.Length; }
                                        else { j1 = newCgiHistory.Count; }
                                        newCgiHistory.AddRange(CgiAlarmHistory);
                                        for (; j1 < newCgiHistory.Count; j1++)
                                        {
                                            if (newCgiHistory[j1].histItemID == j)
                                            {
                                                newCgiHistory.RemoveRange(j1, newCgiHistory.Count - j1);
                                                getAll = false;
                                                break;
                                            }
                                        }
                                        if (!getAll) { break; } // got the last value
                                        else if (!newCgiHistory[newCgiHistory.Count - 1].cgiResult) // it's the last value
                                        {
                                            newCgiHistory.RemoveAt(newCgiHistory.Count - 1);
                                            break;
                                        }
                                        else { i = newCgiHistory[newCgiHistory.Count - 1].histItemID; }
                                    }
                                }
                                catch (Exception e) { if (!e.Message.Equals("Empty History")) { throw e; } }
                                // Compare the Old List to the New
                                if (newCgiHistory.Count == 0)
                                {
                                    while (a_History.Count > 0)
                                    {
                                        itemRemoved.Add(a_History[0]);
                                        a_History.RemoveAt(0);
                                    }
                                }
                                else if (a_History.Count == 0)
                                {
                                    foreach (AlarmHistory name in newCgiHistory)
                                    {
                                        HistItem newItem = new HistItem(name, this);
                                        a_History.Add(newItem);
                                        itemAdded.Add(newItem);
                                        alrmCnt[newItem.alarmID - 1]++;
                                    }
                                }
                                else
                                {
                                    getAll = true;
                                    // Find the starting point.
                                    j = 0;
                                    for (; (j < newCgiHistory.Count || j < a_History.Count); j++)
                                    {
                                        if (j < newCgiHistory.Count)
                                        {
                                            for (ushort n = 0; n <= j && n < a_History.Count; n++)
                                            {
                                                if (a_History[n].histItemID == newCgiHistory[j].histItemID && a_History[n].alarmID == newCgiHistory[j].alarmID && a_History[n].timerOn == newCgiHistory[j].timerOn)
                                                {
                                                    i = j;
                                                    j = n;
                                                    getAll = false;
                                                    break;
                                                }
                                            }
                                            if (!getAll) { break; }
                                        }
                                        if (j < a_History.Count)
                                        {
                                            for (ushort n = 0; n < j && n < newCgiHistory.Count; n++)
                                            {
                                                if (a_History[j].histItemID == newCgiHistory[n].histItemID && a_History[j].alarmID == newCgiHistory[n].alarmID && a_History[j].timerOn == newCgiHistory[n].timerOn)
                                                {
                                                    i = n;
                                                    getAll = false;
                                                    break;
                                                }
                                            }
                                            if (!getAll) { break; }
                                        }
                                    }
                                    // None Match, remove all
                                    if (getAll)
                                    {
                                        while (a_History.Count > 0)
                                        {
                                            itemRemoved.Add(a_History[0]);
                                            a_History.RemoveAt(0);
                                        }
                                        foreach (AlarmHistory name in newCgiHistory)
                                        {
                                            HistItem newItem = new HistItem(name, this);
                                            a_History.Add(newItem);
                                            itemAdded.Add(newItem);
                                            alrmCnt[newItem.alarmID - 1]++;
                                        }
                                    }
                                    else
                                    {
                                        // Delete any non matching Items
                                        for (ushort n = 0; n < j; n++)
                                        {
                                            itemRemoved.Add(a_History[0]);
                                            a_History.RemoveAt(0);
                                        }
                                        // Insert any added items
                                        for (ushort n = 0; n < i; n++)
                                        {
                                            HistItem newItem = new HistItem(newCgiHistory[n], this);
                                            a_History.Insert((int)n, newItem);
                                            itemAdded.Add(newItem);
                                            alrmCnt[newItem.alarmID - 1]++;
                                        }
                                        // Update the matching item
                                        if (a_History[(int)i].SetHistItem(newCgiHistory[(int)i]) > 0)
                                        {
                                            itemChanged.Add(a_History[(int)i]);
                                        }
                                        alrmCnt[a_History[(int)i].alarmID - 1]++;
                                        // Update the rest
                                        j = ++i;
                                        while (j < a_History.Count && i < newCgiHistory.Count)
                                        {
                                            // continue updating
                                            if (a_History[(int)j].histItemID == newCgiHistory[(int)i].histItemID && a_History[(int)j].alarmID == newCgiHistory[(int)i].alarmID && a_History[(int)j].timerOn == newCgiHistory[(int)i].timerOn)
                                            {
                                                // Update the matching item
                                                if (a_History[(int)j].SetHistItem(newCgiHistory[(int)i]) > 0)
                                                {
                                                    itemChanged.Add(a_History[(int)j]);
                                                }
                                                alrmCnt[a_History[(int)j].alarmID - 1]++;
                                                j++;
                                                i++;
                                            }
                                            else
                                            {
                                                // remove item
                                                itemRemoved.Add(a_History[(int)j]);
                                                a_History.RemoveAt((int)j);
                                            }
                                        }
                                        // remove the rest
                                        while (j < a_History.Count)
                                        {
                                            itemRemoved.Add(a_History[(int)j]);
                                            a_History.RemoveAt((int)j);
                                        }
                                    }
                                }
                            }
                            getAll = true;
                            // Alarms are done the same as history, but there is a slight difference.  You don't get a delete response, instead a blank respose is sent.  So once all the active histories are removed, compare with the temp list.
                            List<AlarmCurrent> newCgiAlarm = new List<AlarmCurrent>();
                            i = 0;
                            while (getAll)
                            {
                                AlarmCurrent[] CgiAlarmCurrent = m_PcdAlarmConnection.cgiPcdConnection.GetCurrentAlarms(m_listID, i, 0, 2, 0);
                                newCgiAlarm.AddRange(CgiAlarmCurrent);
                                if (!newCgiAlarm[newCgiAlarm.Count - 1].cgiResult)
                                {
                                    newCgiAlarm.RemoveAt(newCgiAlarm.Count - 1);
                                    getAll = false;
                                }
                                else { i = newCgiAlarm[newCgiAlarm.Count - 1].alarmID; }
                            }
                            // Compare to current alarms
                            j = 0;
                            i = 0;
                            for (; i < a_Alarm.Count; i++)
                            {
                                // Check that both are valid
                                if (j < newCgiAlarm.Count && newCgiAlarm[(int)j].alarmID == a_Alarm[(int)i].alarmID)
                                {
                                    int ret = a_Alarm[(int)i].SetAlarm(newCgiAlarm[(int)j]);
                                    if (ret != 0) { modifiedAlarms.Add(a_Alarm[(int)i]); }
                                    j++;
                                }
                                else if (a_Alarm[(int)i].histItem.timerOn != 0)
                                {
                                    AlarmCurrent emptierAlarm = new AlarmCurrent();
                                    emptierAlarm.alarmID = a_Alarm[(int)i].alarmID;
                                    a_Alarm[(int)i].SetAlarm(emptierAlarm);
                                    modifiedAlarms.Add(a_Alarm[(int)i]);
                                }
                            }
                        }
                    }
                    // No Exceptions so scan as been performed
                    scanFlag = true;
                }
                catch (Exception e)
                {
                    if (Disposing) { return; }
                    ex = e;
                }
                m_lastDateTime = DateTime.Now.Ticks;
                if (ex != null) { OnPcdAlarmListError(new AlarmEventArgs(ex)); }
                if (moduleChange) { OnPcdAlarmListError(new AlarmEventArgs(new Exception("Alarm Data Structure Change"))); }
                // Reverse
                itemRemoved.Reverse();
                foreach (HistItem name in itemRemoved) { OnHistItemRemoved(new AlarmEventArgs(name)); name.Dispose(); }
                itemAdded.Reverse();
                foreach (HistItem name in itemAdded) { OnHistItemAdded(new AlarmEventArgs(name)); }
                itemChanged.Reverse();
                foreach (HistItem name in itemChanged) { OnHistItemChanged(new AlarmEventArgs(name)); }
                foreach (Alarm name in modifiedAlarms) { OnAlarmChanged(new AlarmEventArgs(name)); }
                if (statusChange) { if (m_historyEnable == 0) { OnPcdAlarmListChanged(new AlarmEventArgs(modifiedAlarms.Count)); } else { OnPcdAlarmListChanged(new AlarmEventArgs(itemRemoved.Count + itemAdded.Count + itemChanged.Count)); } }
                if (scanFlag) { OnPcdAlarmListChecked(new AlarmEventArgs(m_lastDateTime)); }
                m_timer.Change(m_cycleTime, Timeout.Infinite);
                m_NoMonitorScan = true;
            }
            catch (Exception e)
            {
                if (Disposing) { return; }
                m_timer.Change(m_cycleTime, Timeout.Infinite);
                m_NoMonitorScan = true;
                if (force != null) { throw e; }
            }
        }

        #endregion
        #region Local Event Handling
        // HistoryItemRemoved Event
        public event AlarmEventHandler HistoryItemRemoved;
        private void OnHistItemRemoved(AlarmEventArgs e) { if (HistoryItemRemoved != null) { HistoryItemRemoved(this, e); } }
        // HistoryItemAdded Event
        public event AlarmEventHandler HistoryItemAdded;
        private void OnHistItemAdded(AlarmEventArgs e) { if (HistoryItemAdded != null) { HistoryItemAdded(this, e); } }
        // HistoryItemChanged Event
        public event AlarmEventHandler HistoryItemChanged;
        private void OnHistItemChanged(AlarmEventArgs e) { if (HistoryItemChanged != null) { HistoryItemChanged(this, e); } }
        // AlarmChanged Event
        public event AlarmEventHandler AlarmChanged;
        private void OnAlarmChanged(AlarmEventArgs e) { if (AlarmChanged != null) { AlarmChanged(this, e); } }
        // PcdAlarmListChecked Event
        public event AlarmEventHandler PcdAlarmListChecked;
        private void OnPcdAlarmListChecked(AlarmEventArgs e) { if (PcdAlarmListChecked != null) { PcdAlarmListChecked(this, e); } }
        // PcdAlarmListChanged Event
        public event AlarmEventHandler PcdAlarmListChanged;
        private void OnPcdAlarmListChanged(AlarmEventArgs e) { if (PcdAlarmListChanged != null) { PcdAlarmListChanged(this, e); } }
        // PcdAlarmListError Event
        public event AlarmEventHandler PcdAlarmListError;
        private void OnPcdAlarmListError(AlarmEventArgs e) { if (PcdAlarmListError != null) { PcdAlarmListError(this, e); } }

        #endregion
        #region Public Method

        /// <summary> Retrieve the Alarm text on the PCD. </summary>
        public void RetrieveAlarmsText()
        {
            this.RetrieveAlarmsText("root", "rootpasswd", false);
        }
        /// <summary> Retrieve the Alarm text on the PCD. </summary>
        /// <param name="usr"> User name for the connection. </param>
        /// <param name="pwd"> Password for the connection. </param>
        /// <param name="force"> Force the retrieval through the connection. </param>
        public void RetrieveAlarmsText(String usr, String pwd, bool force)
        {
            // Rebuild AlarmTextFile Only if Needed
            if (m_alarmTextBaseAdr <= 0 || force)
            {
                if (!m_Disposing) { m_PcdAlarmConnection.RetrieveAlarmsText(usr, pwd, true); }
            }
            // Retrieve the text of each alarm
            else
            {
                foreach (Alarm alarm in a_Alarm)
                {
                    if (m_Disposing) { break; }
                    alarm.RetrieveAlarmText();
                }
            }
        }
        /// <summary> Acknowledge an alarm. </summary>
        /// <param name="alarmID"> Identifier of the Alarm. (0 to acknowledge all alarms). </param>
        /// <returns> True if no exception are raised during the operation. </returns>
        /// <remarks>
        /// acknowledge remove the blinking appearance.
        /// the alarm remains in the alarm list.
        /// explained in Alarm Management p. 24
        /// </remarks>
        public bool AckAlarm(ushort alarmID)
        {
            bool ret = true;
            if (alarmID == 0)
            {
                if (m_historyEnable == 0)
                {
                    m_PcdAlarmConnection.cgiPcdConnection.SetCurrentAlarmAcknowledge(m_listID, 0);
                }
                else
                {
                    foreach (Alarm name in a_Alarm)
                    {
                        if (name.histItemID != 0 && !name.acknowledge)
                        {
                            try { m_PcdAlarmConnection.cgiPcdConnection.SetAlarmHistoryItemAcknowledge(m_listID, name.histItemID); }
                            catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
                        }
                    }
                }
            }
            else
            {
                try
                {
                    if (m_historyEnable == 0)
                    {
                        m_PcdAlarmConnection.cgiPcdConnection.SetCurrentAlarmAcknowledge(m_listID, alarmID);
                    }
                    else
                    {
                        m_PcdAlarmConnection.cgiPcdConnection.SetAlarmHistoryItemAcknowledge(m_listID, a_Alarm[alarmID - 1].histItemID);
                    }
                }
                catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
            }
            ScanAlarms(1);
            return ret;
        }
        /// <summary>
        /// Acknowledge an history item.
        /// </summary>
        /// <param name="histItemID"> Identifier of the hisory item. </param>
        /// <returns> True if no exception are raised during the operation. </returns>
        /// <remarks>
        /// this method is used only if th history is activated.
        /// acknowledge remove the blinking appearance.
        /// the alarm remains in the alarm list.
        /// explained in Alarm Management p. 23
        /// </remarks>
        public bool AckHistItem(ushort histItemID)
        {
            bool ret = true;
            try { m_PcdAlarmConnection.cgiPcdConnection.SetAlarmHistoryItemAcknowledge(m_listID, histItemID); }
            catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
            ScanAlarms(1);
            return ret;
        }
        /// <summary>
        /// Acknowledge an alarm's history items.
        /// </summary>
        /// <param name="alarmID"> Identifier of the Alarm </param>
        /// <returns> True if no exception are raised during the operation. </returns>
        /// <remarks>
        /// this method is used only if th history is activated.
        /// acknowledge remove the blinking appearance.
        /// the alarm remains in the alarm list.
        /// explained in Alarm Management p. 24
        /// </remarks>
        public bool AckAlarmHist(ushort alarmID)
        {
            bool ret = true;
            try { m_PcdAlarmConnection.cgiPcdConnection.SetAlarmHistoryAcknowledge(m_listID, alarmID); }
            catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
            ScanAlarms(1);
            return ret;
        }
        /// <summary> Delete an alarm. </summary>
        /// <param name="alarmID"> Identifier of the Alarm. (0 to delete all alarms). </param>
        /// <returns> True if no exception are raised during the operation. </returns>
        /// <remarks>
        /// explained in Alarm Management p. 24, p. 38
        /// </remarks>
        public bool DeleteAlarm(ushort alarmID)
        {
            bool ret = true;
            if (alarmID == 0)
            {
                if (m_historyEnable == 0)
                {
                    m_PcdAlarmConnection.cgiPcdConnection.DeleteCurrentAlarm(m_listID, 0);
                }
                else
                {
                    foreach (Alarm name in a_Alarm)
                    {
                        if (name.histItemID != 0)
                        {
                            try { m_PcdAlarmConnection.cgiPcdConnection.DeleteAlarmHistoryItem(m_listID, name.histItemID); }
                            catch (Exception e)
                            {
                                if (!e.Message.Equals("Empty History") && !e.Message.Equals("Alarm ID not found"))
                                {
                                    OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                try
                {
                    if (m_historyEnable == 0) { m_PcdAlarmConnection.cgiPcdConnection.DeleteCurrentAlarm(m_listID, alarmID); }
                    else { m_PcdAlarmConnection.cgiPcdConnection.DeleteAlarmHistoryItem(m_listID, a_Alarm[alarmID - 1].histItemID); }
                }
                catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
            }
            ScanAlarms(1);
            return ret;
        }
        /// <summary> Delete an alarm's history item. </summary>
        /// <param name="histItemID"> Identifier of the hisory item. </param>
        /// <returns> True if no exception are raised during the operation. </returns>
        /// <remarks>
        /// this method is used only if th history is activated.
        /// explained in Alarm Management p. 38
        /// </remarks>
        public bool DeleteHistItem(ushort histItemID)
        {
            bool ret = true;
            try { m_PcdAlarmConnection.cgiPcdConnection.DeleteAlarmHistoryItem(m_listID, histItemID); }
            catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
            ScanAlarms(1);
            return ret;
        }
        /// <summary> Delete all the history items for one alarm. </summary>
        /// <param name="alarmID"> Identifier of the Alarm. </param>
        /// <returns> True if no exception are raised during the operation. </returns>
        /// <remarks>
        /// this method is used only if th history is activated.
        /// explained in Alarm Management p. 38
        /// </remarks>
        public bool DeleteAlarmHist(ushort alarmID)
        {
            bool ret = true;
            try { m_PcdAlarmConnection.cgiPcdConnection.DeleteAlarmHistory(m_listID, alarmID); }
            catch (Exception e) { OnPcdAlarmListError(new AlarmEventArgs(e)); ret = false; }
            ScanAlarms(1);
            return ret;
        }

        #endregion
    }
}
