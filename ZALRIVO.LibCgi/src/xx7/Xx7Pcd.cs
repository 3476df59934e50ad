/*
 * A PCD whose web server knows the NT-PLC component: CreateConnection picks it when
 * readVal NT-PLC,State answers with a state (normal, startup, halt, stop).
 */
using System;
using System.Globalization;
using System.Net;

namespace ZALRIVO.LibCgi.xx7 {
    public class Xx7Pcd : CgiPcdConnection {
        public Xx7Pcd(string host) : base(host, null, null, null, null) { }
        public Xx7Pcd(string host, int? port, string configName, int? timeout, IWebProxy proxy) : base(host, port, configName, timeout, proxy) { }

        /// <summary>Reads NT-PLC,State: normal is Run, halt Halt, stop Stop, anything else (startup) Unknown.</summary>
        public override PlcState GetPlcState() {
            string state = this.SendRequestString(CgiPcdConnection.READVAL_CGI + "NT-PLC,State").Trim().ToLower(CultureInfo.InvariantCulture);
            switch (state) {
            case "normal": return PlcState.Run;
            case "halt": return PlcState.Halt;
            case "stop": return PlcState.Stop;
            default: return PlcState.Unknown;
            }
        }

        /// <summary>Writes NT-PLC,State with the state's word.</summary>
        public override void SetPlcState(PlcState state) {
            string word;
            switch (state) {
            case PlcState.Run: word = "normal"; break;
            case PlcState.Halt: word = "halt"; break;
            case PlcState.Stop: word = "stop"; break;
            default: throw new ArgumentException("The PLC cannot be set to " + state);
            }
            this.SendRequestString(CgiPcdConnection.WRITEVAL_CGI + "NT-PLC,State+" + word);
        }
    }
}
