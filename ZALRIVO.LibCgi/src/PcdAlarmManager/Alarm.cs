/*
 * One alarm of a PcdAlarmList (a_Alarm[alarmID - 1]): its current row from the PCD, kept as a
 * HistItem, and its text.
 */
namespace ZALRIVO.LibCgi.PcdAlarmManager
{
    using System;

    public class Alarm
    {
        private HistItem m_histItem;
        private PcdAlarmList m_PcdAlarmList;
        private string m_alarmText = string.Empty;

        public Alarm(AlarmCurrent alarmCurrent, PcdAlarmList pcdAlarmList)
        {
            m_histItem = new HistItem(alarmCurrent, pcdAlarmList);
            m_PcdAlarmList = pcdAlarmList;
        }

        /// <value> ID of the alarm in its list (1 to nbrAlarm). </value>
        public ushort alarmID { get { return m_histItem.alarmID; } }
        /// <value> History item of the alarm's last occurrence, 0 if none. </value>
        public ushort histItemID { get { return m_histItem.histItemID; } }
        /// <value> Acknowledge bit. </value>
        public bool acknowledge { get { return m_histItem.acknowledge; } }
        /// <value> The alarm's current values (timerOn is 0 while the alarm is not in the list). </value>
        public HistItem histItem { get { return m_histItem; } }
        /// <value> The alarm's text, set by RetrieveAlarmText or the list's connection. </value>
        public string alarmText { get { return m_alarmText; } set { m_alarmText = value; } }

        /// <summary> Takes the alarm's new row; returns the HistItem change mask (0 if unchanged). </summary>
        internal int SetAlarm(AlarmCurrent alarmCurrent)
        {
            return m_histItem.SetHistItem(alarmCurrent);
        }

        internal void Dispose()
        {
            m_PcdAlarmList = null;
        }

        /// <summary> Reads the alarm's text: the text alarmTextBaseAdr + alarmID - 1, or through the connection's text files if the list has no text base. </summary>
        public void RetrieveAlarmText()
        {
            if (m_PcdAlarmList.alarmTextBaseAdr > 0)
            {
                m_alarmText = (string)m_PcdAlarmList.pcdAlarmConnection.cgiPcdConnection.ReadValue(new Pdp(MediaType.Text, m_PcdAlarmList.alarmTextBaseAdr + alarmID - 1, Format.Text));
            }
            else { m_PcdAlarmList.RetrieveAlarmsText(); }
        }

        /// <summary> As RetrieveAlarmText; with force (or no text base) the texts come from the PCD's files, read as usr/pwd. </summary>
        public void RetrieveAlarmText(string usr, string pwd, bool force)
        {
            if (m_PcdAlarmList.alarmTextBaseAdr <= 0 || force) { m_PcdAlarmList.pcdAlarmConnection.RetrieveAlarmsText(usr, pwd, true); }
            else { RetrieveAlarmText(); }
        }
    }
}
