using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZALRIVO.LibCgi;
using ZALRIVO.LibCgi.Classic;
using ZALRIVO.LibCgi.PcdAlarmManager;
using ZALRIVO.LibCgi.xx7;
using ZALRIVO.Stubs;

namespace ZALRIVO.Tests.LibCgi {
    // 013 LibCgi against the PCD web server stand-in (stubs/PcdWebServer), one fresh stand-in per test.
    public class LibCgiTests {
        private static PcdWebServer Pcd(bool xx7) { return new PcdWebServer(0, xx7, "pw").Start(); }
        private static CgiPcdConnection Connect(PcdWebServer pcd) { return CgiPcdConnection.CreateConnection("127.0.0.1", pcd.Port, null, 5000, null); }

        [Fact]
        public void CreateConnection_TellsClassicFromXx7ByTheStateAnswer() {
            using (PcdWebServer xx7 = Pcd(true))
            using (PcdWebServer classic = Pcd(false)) {
                Assert.IsType<Xx7Pcd>(Connect(xx7));
                Assert.IsType<ClassicPcd>(Connect(classic));
            }
        }

        [Fact]
        public void ClassicPcd_TypedCallsAndPdpListsWriteAndReadBack() {
            using (PcdWebServer pcd = Pcd(false)) {
                ClassicPcd c = (ClassicPcd)Connect(pcd);
                c.WriteRegisterInt(100, -1234);
                c.WriteRegisterFloat(101, 2.5f);
                c.WriteFlag(10, true);
                c.WriteFlag(20, 4, new System.Collections.BitArray(new[] { true, false, true, true }));
                c.WriteText(5, "hello world");
                c.WriteDatablock(4000, 3, 77);
                Assert.Equal(-1234, c.ReadRegisterInt(100));
                Assert.Equal(2.5f, c.ReadRegisterFloat(101));
                Assert.True(c.ReadFlagBinary(10));
                Assert.Equal(13, c.ReadFlagInt(20, 4));
                Assert.Equal("hello world", c.ReadText(5));
                Assert.Equal(77, c.ReadDatablockInt(4000, 3));

                IPdp[] pdps = { new Pdp(MediaType.Register, 100, Format.Decimal), new Pdp(MediaType.Flag, 10, Format.Binary) };
                c.OrderValues(pdps, "list1");
                Assert.Equal(new object[] { -1234, true }, c.ReadValues(pdps, "list1"));
            }
        }

        [Fact]
        public void SetValues_AcceptsThePcdsDoneAndWritesAll() {
            using (PcdWebServer pcd = Pcd(false)) {
                ClassicPcd c = (ClassicPcd)Connect(pcd);
                c.SetValues(new IPdp[] { new Pdp(MediaType.Register, 7, Format.Decimal), new Pdp(MediaType.Text, 8, Format.Text) }, new object[] { 42, "a b+c" });
                Assert.Equal(42, c.ReadRegisterInt(7));
                Assert.Equal("a b+c", c.ReadText(8));
            }
        }

        [Fact]
        public void Xx7Pcd_ReadsAndSetsThePlcState() {
            using (PcdWebServer pcd = Pcd(true)) {
                CgiPcdConnection c = Connect(pcd);
                Assert.Equal(PlcState.Run, c.GetPlcState());
                c.SetPlcState(PlcState.Stop);
                Assert.Equal(PlcState.Stop, c.GetPlcState());
            }
        }

        [Fact]
        public void WebFtp_PutListGetDeleteAndRefusesAWrongPassword() {
            using (PcdWebServer pcd = Pcd(true)) {
                CgiPcdConnection c = Connect(pcd);
                byte[] data = { 0, 1, 2, 200, 255, 13, 10 };
                c.CreateDirectory("/FLASH/data", "root", "pw");
                c.PutFile("/FLASH/data/x.bin", new MemoryStream(data), "root", "pw");
                DirectoryEntry entry = c.ReadDirectory("/FLASH/data", "root", "pw").Single();
                Assert.True(entry.IsFile);
                Assert.Equal("x.bin", entry.Name);
                MemoryStream back = new MemoryStream();
                using (Stream s = c.GetFile("/FLASH/data/x.bin", "root", "pw")) s.CopyTo(back);
                Assert.Equal(data, back.ToArray());
                c.DeleteFile("/FLASH/data/x.bin", "root", "pw");
                Assert.Empty(c.ReadDirectory("/FLASH/data", "root", "pw"));
                Assert.Throws<ResponseException>(() => c.ReadDirectory("/FLASH", "root", "wrong"));
            }
        }

        [Fact]
        public void FileSystem_StateSizesAndFormatting() {
            using (PcdWebServer pcd = Pcd(true)) {
                CgiPcdConnection c = Connect(pcd);
                Assert.Equal(DeviceStatus.Mounted, c.GetDeviceStatus(FileSystemName.FileSystem0));
                Assert.Equal(DeviceStatus.NotMounted, c.GetDeviceStatus(FileSystemName.FileSystem1));
                Assert.Equal(1048576L, c.GetDeviceSize(FileSystemName.FileSystem0));
                c.SetBlockSize(FileSystemName.FileSystem0, 1024);
                Assert.Equal(1024, c.GetBlockSize(FileSystemName.FileSystem0));
                c.FormatFileSystem(FileSystemName.FileSystem0, false);
                Assert.Empty(c.ReadDirectory("/FLASH", "root", "pw"));
                Assert.Equal(ActionStatus.NotExecuted, Assert.Throws<ActionException>(() => c.FormatFileSystem(FileSystemName.FileSystem1, false)).Status);
            }
        }

        [Fact]
        public void AlarmManager_ListsAcknowledgesAndDeletesWithTheChangesReported() {
            using (PcdWebServer pcd = Pcd(true)) {
                PcdAlarmConnection alarms = new PcdAlarmConnection(Connect(pcd));
                alarms.RetrieveAlarmsText();
                Assert.Equal(new[] { "L1", "L2" }, alarms.pcdAlarmListCollection.Select(l => l.listName));
                PcdAlarmList l1 = alarms.GetPcdAlarmList("L1");
                Assert.Equal("Pump overload", l1.alarmCollection[0].alarmText);
                Assert.Equal(new[] { true, false, true }, l1.alarmCollection.Select(a => a.histItem.timerOn != 0));

                foreach (PcdAlarmList list in alarms.pcdAlarmListCollection) {
                    StringBuilder seen = new StringBuilder();
                    list.AlarmChanged += (s, e) => seen.Append(e.alarm.alarmID + (e.alarm.acknowledge ? "ack " : "") + (e.alarm.histItem.timerOn == 0 ? "gone " : ""));
                    Assert.True(list.AckAlarm(1));
                    Assert.True(list.DeleteAlarm(1));
                    Assert.Equal("1ack 1gone ", seen.ToString());
                }

                // a handler that throws reaches the caller once; the next scan still runs
                int checks = 0;
                l1.PcdAlarmListChecked += (s, e) => { if (checks++ == 0) throw new InvalidOperationException("handler"); };
                Assert.Throws<InvalidOperationException>(() => l1.ScanAlarms(1));
                l1.ScanAlarms(1);
                Assert.True(checks > 1, "the scan after the handler's exception did not run");
            }
        }

        [Fact]
        public async Task AlarmList_AnAlarmThatComesAndGoesStaysListedWithBothTimes() {
            using (PcdWebServer pcd = Pcd(true)) {
                CgiPcdConnection c = Connect(pcd);
                Task<PcdAlarmConnection> build = Task.Run(() => new PcdAlarmConnection(c));
                Assert.True(await Task.WhenAny(build, Task.Delay(10000)) == build, "the alarm list constructor did not end");
                PcdAlarmList l1 = (await build).GetPcdAlarmList("L1");
                Assert.Equal(new ushort[] { 1, 2, 3 }, l1.alarmCollection.Select(a => a.alarmID));

                // a handler subscribed after the first poll tick still hears of each change the PCD makes
                Thread.Sleep(1500);
                AutoResetEvent changed = new AutoResetEvent(false);
                l1.AlarmChanged += (s, e) => { if (e.alarm.alarmID == 2) changed.Set(); };
                c.WriteValue(new Pdp(MediaType.Flag, 2001, Format.Binary), "1");
                Assert.True(changed.WaitOne(5000), "no poll reported the alarm coming on");
                Assert.NotEqual(0, l1.alarmCollection[1].histItem.timerOn);
                Assert.Equal(0, l1.alarmCollection[1].histItem.timerOff);
                c.WriteValue(new Pdp(MediaType.Flag, 2001, Format.Binary), "0");
                Assert.True(changed.WaitOne(5000), "no poll reported the alarm going off");
                Assert.NotEqual(0, l1.alarmCollection[1].histItem.timerOn);
                Assert.NotEqual(0, l1.alarmCollection[1].histItem.timerOff);
            }
        }
    }
}
