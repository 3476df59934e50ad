/*
 * STAND-IN for a PCD's process data as its web server's readVal/writeVal/OrderValues/ReadFile/
 * setValues scripts serve it: inputs, outputs, flags (bits), registers, counters, timers and DB
 * elements (32-bit words), texts, the status string, and the NT-PLC and NT-FileSys components.
 * Tags: PDP,[count],<I|O|F|R|C|T|TEXT|DB|STATUS><address>[\[element\]],<b|d|h|f|s>; other formats
 * (c, k, t) answer "Invalid format (for specified area)". Limits are the stand-in's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ZALRIVO.Stubs {
    public partial class PcdWebServer {
        private const int Bits = 16384, Words = 16384, Texts = 4000, DbElems = 16384;
        private const string SyntaxError = "Syntax Error.", RangeError = "Memory range invalid", FormatError = "Invalid format (for specified area)";
        private static readonly Regex TagRx = new Regex(@"^PDP,(\d*),([A-Za-z]+?)(\d*)(?:\[(\d+)\])?,([A-Za-z])$");

        private readonly Dictionary<string, HashSet<int>> bits = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, Dictionary<int, int>> words = new Dictionary<string, Dictionary<int, int>>();
        private readonly Dictionary<int, string> texts = new Dictionary<int, string>();
        private readonly Dictionary<string, List<string>> orderedLists = new Dictionary<string, List<string>>();
        private string plcState = "normal";
        private readonly int[] blockSize = { 512, 512, 512, 512 };
        private readonly string[] actionStatus = { "Action not started", "Action not started", "Action not started", "Action not started" };

        private void SeedMedia() {
            foreach (string a in new[] { "I", "O", "F" }) this.bits[a] = new HashSet<int>();
            foreach (string a in new[] { "R", "C", "T" }) this.words[a] = new Dictionary<int, int>();
        }

        private bool Bit(string area, int addr) { return this.bits[area].Contains(addr); }
        private void SetBit(string area, int addr, bool on) { if (on) this.bits[area].Add(addr); else this.bits[area].Remove(addr); }

        private string ReadVal(string tag) {
            if (tag.StartsWith("NT-")) return this.ReadComponent(tag);
            return this.ReadPdp(tag);
        }

        private string WriteVal(string query) {
            int plus = query.IndexOf('+');
            if (plus < 0) return SyntaxError;
            string tag = Uri.UnescapeDataString(query.Substring(0, plus));
            string value = HttpUtility.UrlDecode(query.Substring(plus + 1));
            string error = tag.StartsWith("NT-") ? this.WriteComponent(tag, value) : this.WritePdp(tag, value);
            return error ?? "Done.";
        }

        // name+dummy+1000+tag+tag...
        private string OrderValues(string query) {
            string[] parts = query.Split('+');
            if (parts.Length < 4 || parts[0].Length == 0) return SyntaxError;
            List<string> tags = new List<string>();
            for (int i = 3; i < parts.Length; i++) {
                string tag = Uri.UnescapeDataString(parts[i]);
                if (!TagRx.IsMatch(tag)) return SyntaxError;
                tags.Add(tag);
            }
            this.orderedLists[Uri.UnescapeDataString(parts[0])] = tags;
            return "Done.";
        }

        private string ReadFile(string listName) {
            List<string> tags;
            if (!this.orderedLists.TryGetValue(listName, out tags)) return "No such variable found";
            StringBuilder sb = new StringBuilder();
            foreach (string tag in tags) sb.Append(tag).Append('=').Append(this.ReadPdp(tag)).Append('\n');
            return sb.ToString();
        }

        // tag=value&tag=value...
        private string SetValues(string query) {
            foreach (string pair in query.Split('&')) {
                int eq = pair.IndexOf('=');
                if (eq < 0) return SyntaxError;
                string error = this.WritePdp(Uri.UnescapeDataString(pair.Substring(0, eq)), HttpUtility.UrlDecode(pair.Substring(eq + 1)));
                if (error != null) return error;
            }
            return "Done";
        }

        private string StatusString() {
            string state = this.plcState == "normal" ? "RUN" : this.plcState.ToUpperInvariant();
            return "EMU 1.0 " + state;
        }

        // PDP,[count],<area>[address][[element]],<format>; false when the tag does not fit
        private static bool ParseTag(string tag, out bool single, out int count, out string area, out string fmt, out bool hasAddr, out int addr, out int elem) {
            Match m = TagRx.Match(tag);
            single = m.Groups[1].Value.Length == 0;
            count = single ? 1 : int.Parse(m.Groups[1].Value);
            area = m.Groups[2].Value.ToUpperInvariant();
            fmt = m.Groups[5].Value.ToLowerInvariant();
            hasAddr = m.Groups[3].Value.Length > 0;
            addr = hasAddr ? int.Parse(m.Groups[3].Value) : -1;
            elem = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : -1;
            return m.Success;
        }

        private string ReadPdp(string tag) {
            bool single, hasAddr;
            int count, addr, elem;
            string area, fmt;
            if (!ParseTag(tag, out single, out count, out area, out fmt, out hasAddr, out addr, out elem)) return SyntaxError;
            switch (area) {
            case "STATUS":
                if (hasAddr) return SyntaxError;
                return fmt == "s" ? this.StatusString() : FormatError;
            case "TEXT":
                if (!hasAddr || !single) return SyntaxError;
                if (addr >= Texts) return RangeError;
                if (fmt != "s") return FormatError;
                string text;
                return this.texts.TryGetValue(addr, out text) ? text : "";
            case "I": case "O": case "F": {
                if (!hasAddr || elem >= 0) return SyntaxError;
                if (count < 1 || count > 32 && fmt != "b" || addr + count > Bits) return RangeError;
                if (fmt == "b") {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < count; i++) sb.Append(this.Bit(area, addr + i) ? '1' : '0');
                    return sb.ToString();
                }
                long v = 0;
                for (int i = 0; i < count; i++) if (this.Bit(area, addr + i)) v |= 1L << i;
                if (fmt == "d") return v.ToString(CultureInfo.InvariantCulture);
                if (fmt == "h") return v.ToString("X", CultureInfo.InvariantCulture);
                return FormatError;
            }
            case "R": case "C": case "T": case "DB": {
                int w;
                string error = this.Word(area, addr, elem, single, out w);
                if (error != null) return error;
                switch (fmt) {
                case "b":
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < 32; i++) sb.Append(((w >> i) & 1) != 0 ? '1' : '0');
                    return sb.ToString();
                case "d": return w.ToString(CultureInfo.InvariantCulture);
                case "h": return w.ToString("X", CultureInfo.InvariantCulture);
                case "f":
                    if (area != "R" && area != "DB") return FormatError;
                    return BitConverter.ToSingle(BitConverter.GetBytes(w), 0).ToString("R", CultureInfo.InvariantCulture);
                default: return FormatError;
                }
            }
            default: return SyntaxError;
            }
        }

        // checks a word's address; DB elements live in words["DB<n>"]
        private string Word(string area, int addr, int elem, bool single, out int w) {
            w = 0;
            if (addr < 0 || !single || (area == "DB") != (elem >= 0)) return SyntaxError;
            if (addr >= Words || elem >= DbElems) return RangeError;
            Dictionary<int, int> store;
            if (!this.words.TryGetValue(area == "DB" ? "DB" + addr : area, out store)) return null;
            store.TryGetValue(area == "DB" ? elem : addr, out w);
            return null;
        }

        // returns null when written, else the PCD's error text
        private string WritePdp(string tag, string value) {
            bool single, hasAddr;
            int count, addr, elem;
            string area, fmt;
            if (!ParseTag(tag, out single, out count, out area, out fmt, out hasAddr, out addr, out elem)) return SyntaxError;
            string v = value.Trim();
            switch (area) {
            case "TEXT":
                if (!hasAddr || !single) return SyntaxError;
                if (addr >= Texts) return RangeError;
                if (fmt != "s") return FormatError;
                this.texts[addr] = value;
                return null;
            case "I": case "O": case "F": {
                if (!hasAddr || elem >= 0) return SyntaxError;
                if (count < 1 || count > 32 && fmt != "b" || addr + count > Bits) return RangeError;
                if (fmt == "b") {
                    if (v.Length != count || v.Trim('0', '1').Length != 0) return FormatError;
                    for (int i = 0; i < count; i++) this.SetBit(area, addr + i, v[i] == '1');
                    return null;
                }
                long n;
                if (!(fmt == "d" ? long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                      : fmt == "h" && long.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n))) return FormatError;
                for (int i = 0; i < count; i++) this.SetBit(area, addr + i, ((n >> i) & 1) != 0);
                return null;
            }
            case "R": case "C": case "T": case "DB": {
                int w;
                string error = this.Word(area, addr, elem, single, out w);
                if (error != null) return error;
                switch (fmt) {
                case "b":
                    if (v.Length == 0 || v.Length > 32 || v.Trim('0', '1').Length != 0) return FormatError;
                    w = 0;
                    for (int i = 0; i < v.Length; i++) if (v[i] == '1') w |= 1 << i;
                    break;
                case "d":
                    if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out w)) return FormatError;
                    break;
                case "h":
                    if (!int.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out w)) return FormatError;
                    break;
                case "f":
                    float f;
                    if (area != "R" && area != "DB" || !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return FormatError;
                    w = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
                    break;
                default: return FormatError;
                }
                string key = area == "DB" ? "DB" + addr : area;
                if (!this.words.ContainsKey(key)) this.words[key] = new Dictionary<int, int>();
                this.words[key][area == "DB" ? elem : addr] = w;
                return null;
            }
            default: return SyntaxError;
            }
        }

        private static readonly Regex FsRx = new Regex(@"^NT-FileSys,(\w+)\[(\d+)\]$");

        private string ReadComponent(string tag) {
            if (tag == "NT-PLC,State") return this.xx7 ? this.plcState : "No such component found";
            Match m = FsRx.Match(tag);
            if (!m.Success) return "No such component found";
            int fs = int.Parse(m.Groups[2].Value);
            if (fs >= this.blockSize.Length) return "No such variable found";
            switch (m.Groups[1].Value) {
            case "DeviceStatus": return fs == 0 ? "Mounted ok" : "Not mounted";
            case "DeviceBlockSize": return "Block size: " + this.blockSize[fs];
            case "DeviceSize": return "Device size: " + (fs == 0 ? 1048576 : 0);
            case "DeviceActionStatus":
                string status = this.actionStatus[fs];
                this.actionStatus[fs] = "Action not started"; // a finished action is told once
                return status;
            default: return "No such variable found";
            }
        }

        private string WriteComponent(string tag, string value) {
            if (tag == "NT-PLC,State" && this.xx7) {
                string state = value.Trim().ToLowerInvariant();
                if (state != "normal" && state != "startup" && state != "halt" && state != "stop") return SyntaxError;
                this.plcState = state;
                return null;
            }
            Match m = FsRx.Match(tag);
            if (!m.Success) return "No such component found";
            int fs = int.Parse(m.Groups[2].Value);
            int n;
            if (fs >= this.blockSize.Length) return "No such variable found";
            if (!int.TryParse(value.Trim(), out n)) return SyntaxError;
            switch (m.Groups[1].Value) {
            case "DeviceReqBlockSize":
                if (n <= 0 || n % 16 != 0) return RangeError;
                this.blockSize[fs] = n;
                return null;
            case "StartDeviceFormatting":
                if (fs == 0) this.FormatDevice();
                this.actionStatus[fs] = fs == 0 ? "Finished ok" : "Not executed";
                return null;
            case "StartDeviceCompression":
                this.actionStatus[fs] = fs == 0 ? "Finished ok" : "Not executed";
                return null;
            default: return "No such variable found";
            }
        }
    }
}
