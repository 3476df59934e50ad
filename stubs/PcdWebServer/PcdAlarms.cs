/*
 * STAND-IN for a PCD's alarm lists as its web server's alarm.exe serves them (open, sta, cfg,
 * lbk def/his, ack and del). Alarm n of a list follows flag (flag base + n - 1): it comes on when
 * the flag goes 1 and goes off when it goes 0. A list with history keeps an item per occurrence,
 * newest first. sta counts the list's changes. Alarm texts are the texts from the list's text base.
 * Rows: def "id;counter;on;off;ack;histItem", his "line;histItem;id;on;off;ack" (times are hex
 * time_t), each ended by CR LF, the listing by "End". Errors are the negative codes LibCgi knows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZALRIVO.Stubs {
    public partial class PcdWebServer {
        private class AlarmState { public int Counter; public long On, Off; public bool Ack; public int HistId; public bool Flag; }
        private class HistState { public int Id, AlarmId; public long On, Off; public bool Ack; }
        private class ListState {
            public string Name; public bool History; public int TextBase, MaxHistory, FlagBase, Status, NextHist = 1;
            public AlarmState[] Alarms;
            public List<HistState> Hist = new List<HistState>();
        }

        private readonly List<ListState> lists = new List<ListState>();

        private void SeedAlarms() {
            this.AddList("L1", false, 3, 100, 2000, new[] { "Pump overload", "Tank level high", "Door open" });
            this.AddList("L2", true, 2, 110, 2100, new[] { "Heating failure", "Sensor fault" });
            this.SetBit("F", 2000, true);
            this.SetBit("F", 2002, true);
            this.SetBit("F", 2100, true);
            this.UpdateAlarms();
        }

        private void AddList(string name, bool history, int count, int textBase, int flagBase, string[] alarmTexts) {
            ListState l = new ListState { Name = name, History = history, TextBase = textBase, MaxHistory = history ? 20 : 0, FlagBase = flagBase, Alarms = new AlarmState[count] };
            for (int i = 0; i < count; i++) { l.Alarms[i] = new AlarmState(); this.texts[textBase + i] = alarmTexts[i]; }
            this.lists.Add(l);
        }

        private static string Hex(long t) { return t.ToString("X"); }

        // follows the alarm flags: a rising flag brings its alarm on, a falling one takes it off
        private void UpdateAlarms() {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (ListState l in this.lists) {
                for (int i = 0; i < l.Alarms.Length; i++) {
                    AlarmState a = l.Alarms[i];
                    bool flag = this.Bit("F", l.FlagBase + i);
                    if (flag == a.Flag) continue;
                    a.Flag = flag;
                    if (flag) {
                        a.Counter++; a.On = now; a.Off = 0; a.Ack = false; a.HistId = 0;
                        if (l.History) {
                            HistState h = new HistState { Id = l.NextHist, AlarmId = i + 1, On = now };
                            l.NextHist = l.NextHist % 65535 + 1;
                            l.Hist.Insert(0, h);
                            if (l.Hist.Count > l.MaxHistory) this.RemoveHist(l, l.Hist[l.Hist.Count - 1]);
                            a.HistId = h.Id;
                        }
                        l.Status++;
                    } else if (a.On != 0 && a.Off == 0) {
                        a.Off = now;
                        HistState h = l.Hist.FirstOrDefault(x => x.Id == a.HistId);
                        if (h != null) h.Off = now;
                        l.Status++;
                    }
                }
            }
        }

        // removing an alarm's current history item takes the alarm out of the list
        private void RemoveHist(ListState l, HistState h) {
            l.Hist.Remove(h);
            foreach (AlarmState a in l.Alarms.Where(x => x.HistId == h.Id)) { a.On = 0; a.Off = 0; a.Ack = false; a.HistId = 0; }
        }

        private void AckHist(ListState l, HistState h) {
            h.Ack = true;
            foreach (AlarmState a in l.Alarms.Where(x => x.HistId == h.Id)) a.Ack = true;
        }

        private string AlarmCgi(string query) {
            string[] p = query.Split('&').Select(Uri.UnescapeDataString).ToArray();
            if (p[0] == "open") {
                int found = p.Length > 1 ? this.lists.FindIndex(x => x.Name == p[1]) : -1;
                return found >= 0 ? found.ToString() : "-2";
            }
            int id;
            if (!int.TryParse(p[0], out id) || p.Length < 2) return "-51";
            if (id < 0 || id >= this.lists.Count) return "-2";
            ListState l = this.lists[id];
            switch (p[1]) {
            case "sta": return l.Status.ToString();
            case "cfg": return "1;" + l.Name + ";" + (l.History ? 1 : 0) + ";0;0;" + l.Alarms.Length + ";" + l.TextBase + ";" + l.MaxHistory + ";" + l.Hist.Count + ";0";
            case "lbk": return p.Length < 4 ? "-51" : p[2] == "def" ? this.ListCurrent(l, p[3]) : p[2] == "his" ? this.ListHistory(l, p[3]) : "-51";
            case "ack": case "del": return p.Length < 4 ? "-51" : this.AckOrDelete(l, p[1] == "ack", p[2], p[3], p.Length > 4 ? p[4] : null);
            default: return "-51";
            }
        }

        // start,size,filter,sort: the alarms of the list after alarm "start", in ID order; filter 0 (what
        // PcdAlarmList passes) lists every alarm, one that is not on with zero times, 1 those gone, 2 those on or gone
        private string ListCurrent(ListState l, string args) {
            int[] a = ParseArgs(args, 4);
            if (a == null) return "-51";
            StringBuilder sb = new StringBuilder();
            int rows = 0;
            for (int i = a[0]; i < l.Alarms.Length; i++) {
                AlarmState s = l.Alarms[i];
                if (a[2] == 1 && s.Off == 0 || a[2] == 2 && s.On == 0) continue;
                if (a[1] > 0 && rows == a[1]) return sb.ToString();
                sb.Append(i + 1).Append(';').Append(s.Counter).Append(';').Append(Hex(s.On)).Append(';').Append(Hex(s.Off)).Append(';').Append(s.Ack ? 1 : 0).Append(';').Append(s.HistId).Append("\r\n");
                rows++;
            }
            return sb.Append("End").ToString();
        }

        // histItem,size: the history items after item "histItem" (all from 0), newest first
        private string ListHistory(ListState l, string args) {
            int[] a = ParseArgs(args, 2);
            if (a == null) return "-51";
            if (!l.History) return "-13";
            if (l.Hist.Count == 0) return "-5";
            int start = 0;
            if (a[0] != 0) {
                start = l.Hist.FindIndex(h => h.Id == a[0]) + 1;
                if (start == 0) return "-6";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < l.Hist.Count; i++) {
                if (a[1] > 0 && i - start == a[1]) return sb.ToString();
                HistState h = l.Hist[i];
                sb.Append(i + 1).Append(';').Append(h.Id).Append(';').Append(h.AlarmId).Append(';').Append(Hex(h.On)).Append(';').Append(Hex(h.Off)).Append(';').Append(h.Ack ? 1 : 0).Append("\r\n");
            }
            return sb.Append("End").ToString();
        }

        private static int[] ParseArgs(string args, int count) {
            string[] s = args.Split(',');
            int[] a = new int[count];
            if (s.Length != count) return null;
            for (int i = 0; i < count; i++) if (!int.TryParse(s[i], out a[i]) || a[i] < 0) return null;
            return a;
        }

        // def|his, type <alarm>|item <histItem>|list
        private string AckOrDelete(ListState l, bool ack, string table, string what, string arg) {
            int n = 0;
            if (what != "list" && (arg == null || !int.TryParse(arg, out n))) return "-51";
            if (table == "def") {
                if (what == "item") return "-51";
                if (what == "type" && (n < 1 || n > l.Alarms.Length)) return "-4";
                AlarmState[] alarms = what == "list" ? l.Alarms.Where(x => x.On != 0).ToArray() : new[] { l.Alarms[n - 1] };
                if (what == "type" && alarms[0].On == 0) return "-6";
                foreach (AlarmState a in alarms) {
                    if (ack) { a.Ack = true; HistState h = l.Hist.FirstOrDefault(x => x.Id == a.HistId); if (h != null) h.Ack = true; }
                    else { a.On = 0; a.Off = 0; a.Ack = false; a.HistId = 0; }
                }
            } else if (table == "his") {
                if (!l.History) return "-13";
                if (what == "type" && (n < 1 || n > l.Alarms.Length)) return "-4";
                List<HistState> items = l.Hist.Where(h => what == "list" || what == "type" && h.AlarmId == n || what == "item" && h.Id == n).ToList();
                if (items.Count == 0) return what == "list" ? "-5" : "-6";
                foreach (HistState h in items) { if (ack) this.AckHist(l, h); else this.RemoveHist(l, h); }
            } else return "-51";
            l.Status++;
            return "Done";
        }
    }
}
