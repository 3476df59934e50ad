/*
 * Event data of the alarm manager's events: a change mask or count, the time of a check,
 * an error, or the history item or alarm concerned.
 */
namespace ZALRIVO.LibCgi.PcdAlarmManager
{
    using System;

    public delegate void AlarmEventHandler(object sender, AlarmEventArgs e);

    public class AlarmEventArgs : EventArgs
    {
        private int m_change;
        private long m_time;
        private Exception m_exception;
        private HistItem m_histItem;
        private Alarm m_alarm;

        /// <param name="change"> HistItem change mask, or number of changed items. </param>
        public AlarmEventArgs(int change) { m_change = change; }
        /// <param name="time"> Ticks of the check. </param>
        public AlarmEventArgs(long time) { m_time = time; }
        public AlarmEventArgs(Exception exception) { m_exception = exception; }
        public AlarmEventArgs(HistItem histItem) { m_histItem = histItem; }
        public AlarmEventArgs(Alarm alarm) { m_alarm = alarm; }

        public int change { get { return m_change; } }
        public long time { get { return m_time; } }
        public Exception exception { get { return m_exception; } }
        public HistItem histItem { get { return m_histItem; } }
        public Alarm alarm { get { return m_alarm; } }
    }
}
