/*
 * The enums, the delegate and the value types that CgiPcdConnection, ClassicPcd and the
 * alarm manager use; members as their callers name them.
 */
using System;

namespace ZALRIVO.LibCgi {
    /// <summary>Kind of PCD behind a connection; CreateConnection tells them apart.</summary>
    public enum PcdType { Classic, Xx7 }

    /// <summary>State of the PLC as read from the PCD's status.</summary>
    public enum PlcState { Run, Halt, Stop, Unknown }

    /// <summary>Weight of a debug message.</summary>
    public enum Importance { Low, High }

    /// <summary>Receives the connection's debug messages (a format string and its arguments).</summary>
    public delegate void DebugMessageHandler(Importance importance, string fmt, params object[] args);

    /// <summary>State of the device holding a file system (NT-FileSys,DeviceStatus).</summary>
    public enum DeviceStatus { NotMounted, Mounted, MountedWithErrors }

    /// <summary>State of the last format/compress action on a file system (NT-FileSys,DeviceActionStatus).</summary>
    public enum ActionStatus { NotStarted, Compressing, Formatting, FinishedOk, FinishedError, NotExecuted, Undefined, DeviceBusy }

    /// <summary>A file system of the PCD; the value is its index in the NT-FileSys arrays.</summary>
    public enum FileSystemName { FileSystem0 = 0, FileSystem1 = 1, FileSystem2 = 2, FileSystem3 = 3 }

    /// <summary>User shown in a web FTP directory listing; NOUSER where the listing names none (root).</summary>
    public enum WebFtpUserId { NOUSER, ROOT }

    /// <summary>Memory area of a PDP.</summary>
    public enum MediaType { Input, Output, Flag, Register, Counter, Timer, Text, DB, Status }

    /// <summary>Format of a PDP value.</summary>
    public enum Format { Binary, Decimal, DecimalWithComma, Hex, Float, Clock, Times, Text }

    /// <summary>Static configuration of an alarm list (alarm.exe cfg).</summary>
    public struct AlarmList {
        public string dataStructVersion;
        public string listName;
        public ushort historyEnable;
        public ushort autoRemoveMode;
        public ushort contraintRemoveMode;
        public ushort nbrAlarm;
        public ushort alarmTextBaseAdr;
        public ushort maxItemHistory;
        public ushort currentItemHistorySize;
        public ushort retrievableAlarmSize;
    }

    /// <summary>A row of an alarm list's current alarms (alarm.exe lbk def); cgiResult false marks the end row.</summary>
    public struct AlarmCurrent {
        public ushort alarmID;
        public ushort counter;
        public long timeOn;
        public long timeOff;
        public bool acknowledge;
        public ushort histItemID;
        public bool cgiResult;
    }

    /// <summary>A row of an alarm list's history (alarm.exe lbk his); cgiResult false marks the end row.</summary>
    public struct AlarmHistory {
        public ushort lineNbr;
        public ushort histItemID;
        public ushort alarmID;
        public long timerOn;
        public long timerOff;
        public bool acknowledge;
        public bool cgiResult;
    }
}
