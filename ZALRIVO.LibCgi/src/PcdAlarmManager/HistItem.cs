/*
 * Holds one alarm history entry, copied from either a current-alarm record or a history-alarm
 * record, together with the PcdAlarmList that owns it. On each refresh, a SetHistItem overload
 * compares the five fields with the incoming record, overwrites any that differ and builds a bit
 * mask of what changed. A nonzero mask raises Changed with that mask. Through the list, the item
 * looks up its full Alarm by alarm ID and forwards acknowledge and delete requests, either by its
 * own history item ID or by its alarm ID. Dispose raises Disposed once and then clears the list
 * reference, so calls that go through the list must happen before that.
 */
namespace ZALRIVO.LibCgi.PcdAlarmManager
{
   using System;
   using System.Threading;

   /// <summary>
   /// One entry of the alarm history; its fields can only be changed from inside the library,
   /// through SetHistItem.
   /// </summary>
   public class HistItem
   {
#region public members

      //Element		                    HistItem
      //Attributes	alarmID	            mandatory	attribute	ID of an alarm		
      //            histItemID	        mandatory	attribute	ID of a history item	
      //            timerOn	            mandatory	attribute	timestamp when alarm comes on	
      //            timerOff	          mandatory	attribute	timestamp when alarm goes off	
      //            acknowledge	        mandatory	attribute	acknowledge bit	
      private ushort m_alarmID = 0;
      public ushort alarmID
      {
         get { return m_alarmID; }
      }

      private ushort m_histItemID = 0;
      public ushort histItemID
      {
         get { return m_histItemID; }
      }

      private long m_timerOn = 0; //Long or String, not UInt
      public long timerOn
      {
         get { return m_timerOn; }
      }

      private long m_timerOff = 0; //Long or String, not UInt
      public long timerOff
      {
         get { return m_timerOff; }
      }

      private bool m_acknowledge = false;
      public bool acknowledge
      {
         get { return m_acknowledge; }
      }

      /// <summary>
      /// Each flag is a distinct power of two and is added at most once per call, so adding them
      /// gives the same result as a bitwise OR; for example, a change in timerOn and acknowledge
      /// gives 1 + 4 = 5.
      /// </summary>
      public const Int32 DiffTimerOn = 1;
      public const Int32 DiffTimerOff = 2;
      public const Int32 DiffAcknowledge = 4;
      public const Int32 DiffHistItemID = 8;
      public const Int32 DiffAlarmID = 16;
      /// <summary>
      /// The mask from the most recent SetHistItem call; it is 0 after construction and is reset at
      /// the start of every call.
      /// </summary>
      private Int32 m_change = 0;
      public Int32 change
      {
         get { return m_change; }
      }

      private PcdAlarmList m_PcdAlarmList;
      public PcdAlarmList pcdAlarmList
      {
         get { return m_PcdAlarmList; }
      }
      #endregion

      #region public method declaration
      /// <summary>
      /// Copies all five values from the current-alarm record; change stays 0 and no event is
      /// raised.
      /// </summary>
      public HistItem(AlarmCurrent alarmCurrent, PcdAlarmList pcdAlarmList)
      // constructor got current alarms
      {
         this.m_alarmID = alarmCurrent.alarmID;
         this.m_histItemID = alarmCurrent.histItemID;
         this.m_timerOn = alarmCurrent.timeOn;
         this.m_timerOff = alarmCurrent.timeOff;
         this.m_acknowledge = alarmCurrent.acknowledge;
         this.m_PcdAlarmList = pcdAlarmList;
      }
      
      /// <summary>
      /// Same as the other constructor, but for a history-alarm record, whose timers are named
      /// timerOn and timerOff instead of timeOn and timeOff.
      /// </summary>
      public HistItem(AlarmHistory alarmHistory, PcdAlarmList pcdAlarmList)
      // constructor for history alarms
      {
         this.m_alarmID = alarmHistory.alarmID;
         this.m_histItemID = alarmHistory.histItemID;
         this.m_timerOn = alarmHistory.timerOn;
         this.m_timerOff = alarmHistory.timerOff;
         this.m_acknowledge = alarmHistory.acknowledge;
         this.m_PcdAlarmList = pcdAlarmList;
      }

      private AlarmEventHandler m_Changed;
      private EventHandler m_Disposed;
      /// <summary>
      /// Passes e to the Changed handlers with this item as the sender; does nothing when no
      /// handler is attached.
      /// </summary>
      private void OnTextChanged(object sender, AlarmEventArgs e)
      {
         if (m_Changed != null) m_Changed(this, e);
      }

       /// <summary>
       /// Refreshes the item from a current-alarm record and returns the change mask. For example,
       /// if only timeOff differs, the result is 2 and Changed is raised with 2; an identical
       /// record returns 0 and raises no event.
       /// </summary>
       internal Int32 SetHistItem(AlarmCurrent alarmCurrent)
      // new historyItem to store the values from the PCD
      {
         this.m_change = 0;
         if (this.m_alarmID != alarmCurrent.alarmID)
         {
            this.m_alarmID = alarmCurrent.alarmID;
            this.m_change += DiffAlarmID;
         }
         if (this.m_histItemID != alarmCurrent.histItemID)
         {
            this.m_histItemID = alarmCurrent.histItemID;
            this.m_change += DiffHistItemID;
         }
         if (this.m_timerOn != alarmCurrent.timeOn)
         {
            this.m_timerOn = alarmCurrent.timeOn;
            this.m_change += DiffTimerOn;
         }
         if (this.m_timerOff != alarmCurrent.timeOff)
         {
            this.m_timerOff = alarmCurrent.timeOff;
            this.m_change += DiffTimerOff;
         }
         if (this.m_acknowledge != alarmCurrent.acknowledge)
         {
            this.m_acknowledge = alarmCurrent.acknowledge;
            this.m_change += DiffAcknowledge;
         }
         // The event fires only after every field has been updated, so handlers read the new
         // values.
         if (this.m_change > 0) OnChanged(new AlarmEventArgs(this.m_change));
         return this.m_change;
      }

      /// <summary>
      /// Same comparison as the overload above, but reading timerOn and timerOff from the
      /// history-alarm record.
      /// </summary>
      internal Int32 SetHistItem(AlarmHistory alarmHistory)
      // new historyItem to store the values from the PCD
      {
         this.m_change = 0;
         if (this.m_alarmID != alarmHistory.alarmID)
         {
            this.m_alarmID = alarmHistory.alarmID;
            this.m_change += DiffAlarmID;
         }
         if (this.m_histItemID != alarmHistory.histItemID)
         {
            this.m_histItemID = alarmHistory.histItemID;
            this.m_change += DiffHistItemID;
         }
         if (this.m_timerOn != alarmHistory.timerOn)
         {
            this.m_timerOn = alarmHistory.timerOn;
            this.m_change += DiffTimerOn;
         }
         if (this.m_timerOff != alarmHistory.timerOff)
         {
            this.m_timerOff = alarmHistory.timerOff;
            this.m_change += DiffTimerOff;
         }
         if (this.m_acknowledge != alarmHistory.acknowledge)
         {
            this.m_acknowledge = alarmHistory.acknowledge;
            this.m_change += DiffAcknowledge;
         }
         if (this.m_change > 0) OnChanged(new AlarmEventArgs(this.m_change));
         return this.m_change;
      }

      /// <summary>
      /// Occurs when the history item was changed; the event argument
      /// shows how the alarm was changed.
      /// </summary>
      /// <value>
      /// The control information is a combination of change masks:
      /// <list type="">
      /// <item> DiffTimerOn </item>
      /// <item> DiffTimerOff </item>
      /// <item> DiffAcknowledge </item>
      /// <item> DiffHistItemID </item>
      /// <item> DiffAlarmID </item>
      /// </list>
      /// </value>
      /// 
      public event AlarmEventHandler Changed
      {
         add
         {
            // Lock-free subscribe: take the current delegate list, combine it with the new
            // handler, and publish the result only if m_Changed still holds the list that was
            // read.
            AlarmEventHandler inInityInSign;
            AlarmEventHandler initInSign = m_Changed;
            AlarmEventHandler newInitInSign;
            do
            {
               inInityInSign = initInSign;
               newInitInSign = (AlarmEventHandler)System.Delegate.Combine(inInityInSign, value);
               // CompareExchange returns the value it found; if another thread changed m_Changed
               // in the meantime, that value differs and the loop retries with it.
               initInSign = System.Threading.Interlocked.CompareExchange
                            <AlarmEventHandler>(ref m_Changed, newInitInSign, inInityInSign);
            } while ((object)initInSign != (object)inInityInSign);
         }
         // Unsubscribes with the same retry loop; Delegate.Remove takes out the last occurrence of
         // value and leaves the list unchanged if value is absent.
         remove
         {
            AlarmEventHandler inInityInSign;
            AlarmEventHandler initInSign = m_Changed;
            AlarmEventHandler newInitInSign;
            do
            {
               inInityInSign = initInSign;
               newInitInSign = (AlarmEventHandler)System.Delegate.Remove(inInityInSign, value);
               initInSign = System.Threading.Interlocked.CompareExchange
                            <AlarmEventHandler>(ref m_Changed, newInitInSign, inInityInSign);
            } while ((object)initInSign != (object)inInityInSign);
         }
      }
      /// <summary>
      /// Raises Changed with this item as the sender; with no subscribers, nothing happens.
      /// </summary>
      private void OnChanged(AlarmEventArgs e)
      {
         if (m_Changed != null)
            m_Changed(this, e);
      }

      /// <summary>
      /// Uses the same compare-and-swap subscription scheme as Changed, but for the Disposed event.
      /// </summary>
      public event EventHandler Disposed
      {
         add
         {
            EventHandler inInityInSign;
            EventHandler initInSign = m_Disposed;
            EventHandler newInitInSign;
            do
            {
               inInityInSign = initInSign;
               newInitInSign = (EventHandler)System.Delegate.Combine(inInityInSign, value);
               initInSign = System.Threading.Interlocked.CompareExchange
                            <EventHandler>(ref m_Disposed, newInitInSign, inInityInSign);
            } while ((object)initInSign != (object)inInityInSign);
         }
         remove
         {
            EventHandler inInityInSign;
            EventHandler initInSign = m_Disposed;
            EventHandler newInitInSign;
            do
            {
               inInityInSign = initInSign;
               newInitInSign = (EventHandler)System.Delegate.Remove(inInityInSign, value);
               initInSign = System.Threading.Interlocked.CompareExchange
                            <EventHandler>(ref m_Disposed, newInitInSign, inInityInSign);
            } while ((object)initInSign != (object)inInityInSign);
         }
      }

      private bool m_Disposing;
      public bool Disposing
      {
         get { return this.m_Disposing; }
      }
      /// <summary>
      /// The m_Disposing flag makes every call after the first a no-op. The list reference is
      /// cleared only after the Disposed handlers have run, so those handlers can still use the
      /// methods that go through the list.
      /// </summary>
      internal void Dispose()
      {
         if (!this.m_Disposing)
         {
            this.m_Disposing = true;
            this.GetAlarm();
            OnDisposed(EventArgs.Empty);
            this.m_PcdAlarmList = null;
         }
      }
      private void OnDisposed(EventArgs e)
      {
         if (m_Disposed != null)
            m_Disposed(this, e);
      }
      #region retreive properities from underlying Alarm
      /// <summary>
      /// Alarm IDs count from 1 while the a_Alarm index counts from 0, so alarm ID 1 maps to
      /// a_Alarm[0]; the subtraction is done in int, so an ID of 0 gives -1.
      /// </summary>
      public Alarm GetAlarm()
      // retrieve all Alarm Data, which are stored in the PcdAlarmManager.a_Alarm
      {
         return this.m_PcdAlarmList.a_Alarm[m_alarmID - 1];
      }
      /// <summary>
      /// Looks up the owning Alarm and lets it fetch its text.
      /// </summary>
      public void RetrieveAlarmText()
      {
         Alarm alarm = GetAlarm();
         alarm.RetrieveAlarmText();
      }
      /// <summary>
      /// Same as above, passing usr, pwd and force straight through to the Alarm.
      /// </summary>
      public void RetrieveAlarmText(string usr, string pwd, bool force)
      {
         Alarm alarm = GetAlarm();
         alarm.RetrieveAlarmText(usr, pwd, force);
      }
      #endregion  
      #region retreive properities from underlying PcdAlarmList
      /// <summary>
      /// Forwards the request keyed by this entry's history item ID and returns the list's result.
      /// </summary>
      public bool AckHistItem()
      // send  Acknowledge HistItem if selected for this histItem
      {
         return this.m_PcdAlarmList.AckHistItem(this.m_histItemID);
      }
      public bool DeleteHistItem()
      // send  Delete HistItem if selected for this histItem
      {
         return this.m_PcdAlarmList.DeleteHistItem(this.m_histItemID);
      }
      /// <summary>
      /// Keyed by the alarm ID rather than the history item ID, unlike AckHistItem.
      /// </summary>
      public bool AckAlarmHist()
      // send  Acknowledge HistItem if selected for this alarmID
      {
         return this.m_PcdAlarmList.AckAlarmHist(this.m_alarmID);
      }
      /// <summary>
      /// Keyed by the alarm ID rather than the history item ID, unlike DeleteHistItem.
      /// </summary>
      public bool DeleteAlarmHist()
      // send  Delete HistItem if selected for this alarmID
      {
         return this.m_PcdAlarmList.DeleteAlarmHist(this.m_alarmID);
      }
      #endregion
      #endregion
 }
}
