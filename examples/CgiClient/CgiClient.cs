/*
 * Example host program of 013 LibCgi: connects to a PCD's web server, writes and reads back a
 * register and a flag, reads (and, where the PCD allows, sets) the PLC state, puts a file, lists
 * its folder and fetches it back, then prints the alarm lists, acknowledges and deletes an alarm
 * of each list and prints the changes its handler receives.
 * Run: mono CgiClient.exe <host> <port> [ftpUser] [ftpPassword]
 */
using System;
using System.IO;
using System.Threading;
using ZALRIVO.LibCgi;
using ZALRIVO.LibCgi.Classic;
using ZALRIVO.LibCgi.PcdAlarmManager;

namespace ZALRIVO.Examples {
    public static class CgiClient {
        public static int Main(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("usage: CgiClient.exe <host> <port> [ftpUser] [ftpPassword]");
                return 2;
            }
            string user = args.Length > 2 ? args[2] : "root";
            string pass = args.Length > 3 ? args[3] : "rootpasswd";
            try {
                return Run(args[0], int.Parse(args[1]), user, pass);
            } catch (Exception ex) {
                Console.Error.WriteLine("Error: {0}", ex.Message);
                return 1;
            }
        }

        private static int Run(string host, int port, string user, string pass) {
            CgiPcdConnection conn = CgiPcdConnection.CreateConnection(host, port, null, 5000, null);
            Console.WriteLine("Connected to a {0} PCD: {1}, firmware {2}", conn.PcdType, conn.GetPcdType(), conn.GetFirmwareVersion());

            // process data
            ClassicPcd classic = conn as ClassicPcd;
            if (classic != null) {
                classic.WriteRegisterInt(100, 1234);
                classic.WriteFlag(10, true);
                Console.WriteLine("R100 = {0}, F10 = {1}", classic.ReadRegisterInt(100), classic.ReadFlagBinary(10));
            } else {
                IPdp register = new Pdp(MediaType.Register, 100, Format.Decimal);
                IPdp flag = new Pdp(MediaType.Flag, 10, Format.Binary);
                conn.WriteValue(register, "1234");
                conn.WriteValue(flag, "1");
                Console.WriteLine("R100 = {0}, F10 = {1}", conn.ReadValue(register), conn.ReadValue(flag));
            }

            // PLC state
            Console.WriteLine("PLC state: {0}", conn.GetPlcState());
            try {
                conn.SetPlcState(PlcState.Halt);
                Console.WriteLine("PLC state after setting Halt: {0}", conn.GetPlcState());
                conn.SetPlcState(PlcState.Run);
                Console.WriteLine("PLC state after setting Run: {0}", conn.GetPlcState());
            } catch (NotSupportedException ex) {
                Console.WriteLine("Setting the PLC state: {0}", ex.Message);
            }

            // files
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "written by CgiClient at " + DateTime.Now.ToString("s"));
            conn.PutFile("/FLASH/cgiclient.txt", local, user, pass);
            File.Delete(local);
            Console.WriteLine("Folder /FLASH:");
            foreach (DirectoryEntry entry in conn.ReadDirectory("/FLASH", user, pass))
                Console.WriteLine("  {0} {1,6} {2}", entry.IsDirectory ? "d" : "f", entry.Size, entry.Name);
            using (StreamReader reader = new StreamReader(conn.GetFile("/FLASH/cgiclient.txt", user, pass)))
                Console.WriteLine("Fetched back /FLASH/cgiclient.txt: {0}", reader.ReadToEnd());

            // alarms
            PcdAlarmConnection alarms = new PcdAlarmConnection(conn);
            alarms.RetrieveAlarmsText();
            PrintLists(alarms);
            foreach (PcdAlarmList list in alarms.pcdAlarmListCollection) {
                Alarm first = list.alarmCollection.Find(a => a.histItem.timerOn != 0);
                list.AlarmChanged += (sender, e) => Console.WriteLine("  -> {0} alarm {1} changed: {2}", ((PcdAlarmList)sender).listName, e.alarm.alarmID, Describe(e.alarm));
                if (first == null) continue;
                Console.WriteLine("Acknowledging {0} alarm {1}", list.listName, first.alarmID);
                list.AckAlarm(first.alarmID);
                Console.WriteLine("Deleting {0} alarm {1}", list.listName, first.alarmID);
                list.DeleteAlarm(first.alarmID);
            }
            Thread.Sleep(1500); // changes that a poll picks up arrive within the cycle time
            PrintLists(alarms);
            return 0;
        }

        private static void PrintLists(PcdAlarmConnection alarms) {
            foreach (PcdAlarmList list in alarms.pcdAlarmListCollection) {
                Console.WriteLine("Alarm list {0} '{1}': {2} alarms, history {3}", list.listID, list.listName, list.nbrAlarm, list.historyEnable != 0 ? "on" : "off");
                foreach (Alarm alarm in list.alarmCollection)
                    Console.WriteLine("  {0} {1,-16} {2}", alarm.alarmID, alarm.alarmText, Describe(alarm));
            }
        }

        private static string Describe(Alarm alarm) {
            HistItem h = alarm.histItem;
            if (h.timerOn == 0) return "not in the list";
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return "on since " + epoch.AddTicks(h.timerOn).ToLocalTime().ToString("T")
                + (h.timerOff != 0 ? ", off since " + epoch.AddTicks(h.timerOff).ToLocalTime().ToString("T") : "")
                + (alarm.acknowledge ? ", acknowledged" : ", not acknowledged");
        }
    }
}
