/*
 * Holds and validates the connection settings for one station that is reached over an Ethernet,
 * serial, Profi, USB or modem link, or over direct HTTP. An object comes from one of three routes.
 * The settings constructor reads a NameValueCollection of strings. The static Create factories
 * fill in one connection type's defaults in code. CreateFromString parses name=value lines and
 * hands them to the constructor. The constructor parses connectionType first and derives flags
 * that decide which other keys are mandatory, and the property setters apply their checks on every
 * route. ToNVC and ToString write the values back in the constructor's key format, and CompareTo
 * reports whether two objects hold equal settings.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALRIVO.CS.Remote
{
    /// <summary>
    /// This class represents the options available when creating a web server connection for a pcd
    /// </summary>
    public class StationData : IComparable
    {
        /// <summary>
        /// Keys are read in a fixed order because later checks depend on ConnectionType and on
        /// SBusPGU, and the ProfiIp setter reads pcdIp, so PcdIp must be assigned before profiIp.
        /// Any missing or invalid required entry throws, so the caller never receives a partly
        /// built object. Missing optional integer keys fall back to the defaults passed to
        /// ParseInt, not to the field initializers.
        /// </summary>
        public StationData(NameValueCollection settings)
        {
            //
            // REQUIRED!! --------------------------------------------------------------------
            //
            StationName = settings["stationName"];

            // An absent groupName keeps the empty-string initializer. A present value, even an
            // empty one, goes through the GroupName setter's pattern check.
            string tmp = settings["groupName"];
            if (tmp != null) GroupName = tmp;

            //
            // Extract the connectionType first, 
            // then we know about some dependencies
            //
            try
            {
                // Parsing ignores case, so "ethersbus" matches EtherSBus, and Enum.Parse also
                // accepts a numeric string. A null entry or an unknown name throws inside Parse
                // and is rethrown as a plain Exception that quotes the value.
                ConnectionType = (ConnectionType)System.Enum.Parse(
                            typeof(ConnectionType), settings["connectionType"], true);
            }
            catch
            {
                throw new Exception("Value '" + settings["connectionType"] +
                                        "  of 'connectionType' is invalid");
            }

            // These flags group the connection types by link, and every later decision about
            // whether a key is required is built from them. Each S-Comm type appears here and also
            // in its link's group; for example, EtherSBusSComm sets both isSComm and isEthern.
            bool isSComm = ConnectionType == Remote.ConnectionType.EtherSBusSComm ||
                           ConnectionType == Remote.ConnectionType.SerialSBusSComm ||
                           ConnectionType == Remote.ConnectionType.ModemSBusSComm ||
                           ConnectionType == Remote.ConnectionType.ProfiSBusSComm ||
                           ConnectionType == Remote.ConnectionType.UsbSBusSComm;

            bool isEthern = ConnectionType == Remote.ConnectionType.EtherSBus ||
                            ConnectionType == Remote.ConnectionType.EtherSBusSComm;

            bool isSerSBus = ConnectionType == Remote.ConnectionType.SerialSBus ||
                               ConnectionType == Remote.ConnectionType.SerialSBusSComm;

            bool isProfi = ConnectionType == Remote.ConnectionType.ProfiSBus ||
                                   ConnectionType == Remote.ConnectionType.ProfiSBusSComm;

            bool isUSBSBus = ConnectionType == Remote.ConnectionType.UsbSBus ||
                                    ConnectionType == Remote.ConnectionType.UsbSBusSComm;

            bool isModems = ConnectionType == Remote.ConnectionType.ModemSBus ||
                                    ConnectionType == Remote.ConnectionType.ModemSBusSComm;

            bool isHttp = ConnectionType == Remote.ConnectionType.HttpDirect;

            // The modem SBus types are left out of this flag. For them, sbusStation is governed by
            // the isSComm clause below, and sbusTimeout and sbusRetry are optional.
            bool isSBusStation = isEthern || isSerSBus || isProfi || isUSBSBus;  // With SBus S-Comm exception

            // Rio is treated as a serial Xx7 link, so it shares the baudrate and Dk requirements
            // with SerialXx7.
            bool isSerXx7 = ConnectionType == Remote.ConnectionType.SerialXx7 ||
                              ConnectionType == Remote.ConnectionType.Rio;

            bool isModXx7 = ConnectionType == Remote.ConnectionType.ModemXx7;

            tmp = settings["sbusAutoStation"];
            // Any value other than missing or "0" counts as true, so "1", "yes" and even "false"
            // all enable SBusAutoStation.
            SBusAutoStation = tmp == null || tmp == "0" ? false : true;

            tmp = settings["sbusPGU"];
            SBusPGU = tmp == null || tmp == "0" ? false : true;

            // sbusStation becomes optional (default 0) only when the type is not an Ethernet,
            // serial, Profi or USB SBus link and is either not S-Comm or has SBusPGU set. For
            // ModemSBusSComm with sbusPGU "0": canBeNull = true && (false || false) = false, so
            // the key is required. With sbusPGU "1" it becomes optional. For HttpDirect: true &&
            // true, so it is optional. This line must come after SBusPGU is read.
            SBusStation = ParseInt("sbusStation", settings, 0, 
                            !isSBusStation && (!isSComm || SBusPGU), 0, 255);

            //
            // Only mandatory if connectionType == 'ethernet' or 'http'
            //
            PcdIp = settings["pcdIp"];
            // A blank or whitespace-only address is fatal only for the two Ethernet SBus types and
            // HttpDirect. Every other type accepts it.
            if (PcdIp == null || PcdIp.Trim() == "")
            {
                if (isEthern || isHttp) throw new Exception("'pcdIp' cannot be null or empty when connectionType == Ether...");
            }
            // A missing address becomes "", but whitespace is kept as given. This is the value the
            // ProfiIp setter falls back to further down.
            if (PcdIp == null) PcdIp = "";

            // The port is required and range-checked only for Ethernet links. For any other type,
            // a missing, unparsable or out-of-range value quietly becomes 5050.
            PcdPort = ParseInt("pcdPort", settings, 5050, !isEthern, 1, 65535);

            //
            // Optional
            //
            ChannelNumber = ParseInt("channelNo", settings, 0, true, 0, 65535);

            //
            // SBus specific
            //
            SBusTimeout = ParseInt("sbusTimeout", settings, 250, !isSBusStation, 0, 65535);
            // Both SBus timing values are required for Ethernet, serial, Profi and USB SBus; other
            // types, modem SBus included, get 250 ms and 3 retries on missing or bad input. The
            // setters add their own lower bounds (10 for the timeout, 1 for retries). So "5" or
            // "0" passes ParseInt's 0–65535 range but then throws ArgumentException from the
            // property.
            SBusRetry = ParseInt("sbusRetry", settings, 3, !isSBusStation, 0, 65535);

            //
            // Profi Settings
            //
            tmp = settings["profiIp"];
            // Only the Profi types need a non-blank profiIp. For every other type the key may be
            // missing or empty.
            if (tmp == null || tmp.Trim() == "")
            {
                if (isProfi) throw new Exception("'profiIp' cannot be null or empty when connectionType == Profi...");
            }
            if (tmp != null) ProfiIp = tmp;
            // The Profi numbers are required only for the Profi types. Other types get port 1099,
            // station 1 and SAPs 12, 10 and 11 whenever the input is missing or invalid.
            ProfiPort = ParseInt("profiPort", settings, 1099, !isProfi, 1, 65535);
            ProfiStation = ParseInt("profiStation", settings, 1, !isProfi, 1, 65535);
            ProfiSourceSAP = ParseInt("profiSrcSAP", settings, 12, !isProfi, 1, 65535);
            ProfiDestinationSAP = ParseInt("profiDestSAP", settings,10, !isProfi, 1, 65535);
            // This line assigns the backing field directly, while the other Profi values pass
            // through their property setters.
            profiBcastSAP = ParseInt("profiBcastSAP", settings, 11, !isProfi, 1, 65535);
            
            //
            // SerialPort specific
            //
            SerialPortName = settings["serialPort"];
            // Baudrate is required for serial SBus and serial Xx7 (Rio included), must lie in
            // 1–115200, and otherwise defaults to 38400. For example, "230400" throws for
            // SerialSBus but becomes 38400 for EtherSBus.
            Baudrate = ParseInt("baudrate", settings, 38400, !isSerSBus && !isSerXx7, 1, 115200);
            // Ts and Tn delays are mandatory only for serial SBus. Serial Xx7 and Rio links
            // silently take 0 and 1.
            TsDelay = ParseInt("tsDelay", settings, 0, !isSerSBus, 0, 9999999);
            TnDelay = ParseInt("tnDelay", settings, 1, !isSerSBus, 0, 9999999);

            //
            // Modem
            //
            tmp = settings["modem"];
            // A blank modem is fatal for the modem SBus types and ModemXx7. For other types the
            // setter is skipped, so the field stays "", a value the setter itself would refuse.
            if (tmp == null || tmp.Trim() == "")
            {
                if (isModems || isModXx7) throw new Exception("'modem' cannot be null or empty when connectionType == modem...");
            }
            else Modem = tmp;

            tmp = settings["phoneNo"];
            // Same rule as for modem: blank is fatal only for modem links, and otherwise the empty
            // initializer stays.
            if (tmp == null || tmp.Trim() == "")
            {
                if (isModems || isModXx7) throw new Exception("'phoneNo' cannot be null or empty when connectionType == modem...");
            }
            else PhoneNumber = tmp;

            // Dial retries are mandatory only for the modem SBus types. ModemXx7 gets 3 when the
            // key is missing or invalid, and the setter still refuses "0" even though ParseInt
            // allows it.
            DialRetry = ParseInt("dialRetries", settings, 3, !isModems, 0, 65535);

            //
            // USB specific (also Ethernet and Profi)
            //
            tmp = settings["pcdSerialNo"];
            // Any non-null value, including "", is stored, because the setter refuses only null.
            if (tmp != null)
                PcdSerialNumber = tmp;


            //
            // DK specific
            //
            DkSetupAttemptCount = ParseInt("dkSetupAttCnt", settings, 6, !isSerXx7, 1, 65535);
            // All five Dk values are required only for SerialXx7 and Rio. Other types get 6, 6,
            // 2000, 220 and 2 on missing or invalid input.
            DkTransmissionAttemptCount = ParseInt("dkTransAttCnt", settings, 6, !isSerXx7, 1, 65535);
            // The Dk setters refuse zero. So a configured "0" for ADT, CDT or response delay
            // passes ParseInt's 0 lower bound and then throws ArgumentException.
            DkADT = ParseInt("dkADT", settings, 2000, !isSerXx7, 0, 65535);
            DkCDT = ParseInt("dkCDT", settings, 220, !isSerXx7, 0, 65535);
            DkResponseDelay = ParseInt("dkResponseDelay", settings, 2, !isSerXx7, 0, 65535);

            //
            // WebControl options
            //
            tmp = settings["useSystemSettings"];
            // This flag uses the opposite default to the others. Missing, or any value except "0",
            // means true; only "0" turns system settings off.
            UseSystemSettings = tmp == null || tmp != "0" ? true : false;
            // With the full int range and canBeNull true, any integer is accepted, negatives
            // included. Only missing or unparsable text falls back to -1.
            ConnectionCloseTimeout = ParseInt("connectionCloseTimeout", settings, -1,true, Int32.MinValue, Int32.MaxValue);

            tmp = settings["searchOrder"];
            // A missing searchOrder means PcdFirst. A present value must name an enum member (case
            // ignored), or the constructor throws.
            if (tmp == null)
            {
                SearchOrder = Remote.SearchOrder.PcdFirst;
            }
            else
            {
                try
                {
                    SearchOrder = (SearchOrder)System.Enum.Parse(typeof(SearchOrder),
                                            settings["searchOrder"], true);
                }
                catch
                {
                    throw new Exception("'searchOrder' value '" + tmp +
                                        "' not recognized");
                }
            }

            // Values outside 0–3000, or unparsable ones, give 2 instead of failing.
            RetriesOnCommError = ParseInt("retriesOnCommError", settings, 2, true, 0, 3000);

            tmp = settings["sendHeader"];
            // This uses the same truth rule as sbusAutoStation: only missing or "0" gives false.
            SendHeader = tmp == null || tmp == "0" ? false : true;

            //
            // web server simulation
            //
            tmp = settings["pcdWebServerSimEnabled"];
            // Only exactly "1" enables simulation, so "0", "true" or "yes" all disable it. A
            // missing or empty value leaves the field's false default untouched.
            if (!String.IsNullOrEmpty(tmp))
            {
                PcdWebServerSimEnabled = tmp == "1";
            }

            tmp = settings["pcdWebServerSimType"];
            // A missing or empty type leaves the enum's default member. An unrecognised name
            // throws.
            if (!String.IsNullOrEmpty(tmp))
            {
                try
                {
                    PcdWebServerSimType = (WebServerSimType)System.Enum.Parse(typeof(WebServerSimType),
                                            settings["pcdWebServerSimType"], true);
                }
                catch
                {
                    throw new Exception("'pcdWebServerSimType' value '" + tmp + "' not recognized");
                }
            }
        }

        // creates a dummy object
        internal StationData() {}


        //
        // Static Factory methods
        //
        public static StationData CreateSerialSBusStationData(string name,
                                                    int sbusStationNumber,
                                                    string serialPort,
                                                    int baudrate)
        {
            // All factories follow one pattern. Each starts from the empty internal constructor,
            // sets ConnectionType, then sets that type's fields, mostly through the validating
            // setters. A name containing a space or a station number above 255 therefore throws
            // here. The cross-field checks of the settings constructor, such as a non-empty pcdIp
            // for Ethernet, are not repeated. Unset fields keep their initializers, so
            // RetriesOnCommError stays 0 here while the settings constructor defaults it to 2.
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.SerialSBus;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.SerialPortName = serialPort;
            data.Baudrate = baudrate;
            data.TsDelay = 0;
            data.TnDelay = 1;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        public static StationData CreateEtherSBusStationData(string name,
                                                    int sbusStationNumber,
                                                    string pcdIp)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.EtherSBus;
            data.StationName = name;
            data.GroupName = string.Empty;
            // PcdIp has no validation, so the argument is stored as given.
            data.PcdIp = pcdIp;
            data.SBusStation = sbusStationNumber;
            data.PcdPort = 5050;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;
            return data;
        }

        public static StationData CreateProfiSBusStationData(string name,
                                                     int sbusStationNumber,
                                                     string profiIp,
                                                     int profiStation)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.ProfiSBus;
            data.StationName = name;
            data.GroupName = string.Empty;
            // ProfiIp is assigned while pcdIp still holds its initializer. An empty or null
            // profiIp argument therefore resolves to that initializer address, and any other text
            // must parse as an IP address or ArgumentException is thrown.
            data.ProfiIp = profiIp;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.ProfiPort = 1099;
            data.ProfiStation = profiStation;
            data.ProfiSourceSAP = 12;
            data.ProfiDestinationSAP = 10;
            data.ProfiBroadcastSAP = 11;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;
            
            return data;
        }

        public static StationData CreateUsbSBusStationData(string name,
                                                    int sbusStationNumber)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.UsbSBus;
            data.StationName = name;
            data.GroupName = string.Empty;
            // The empty serial number matches the field initializer, and the setter accepts it
            // because it refuses only null.
            data.PcdSerialNumber = string.Empty;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;
            return data;
        }

        public static StationData CreateSerialSBusSCommStationData(string name,
                                                    int sbusStationNumber,
                                                    string serialPort,
                                                    int baudrate)
        {
            StationData data = new StationData();

            // This is the serial SBus recipe plus explicit false values for SBusAutoStation and
            // SBusPGU. In the settings constructor those two flags decide whether sbusStation is
            // required.
            data.ConnectionType = Remote.ConnectionType.SerialSBusSComm;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.SerialPortName = serialPort;
            data.Baudrate = baudrate;
            data.TsDelay = 0;
            data.TnDelay = 1;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SBusAutoStation = false;
            data.SBusPGU = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        public static StationData CreateEtherSBusSCommStationData(string name,
                                                    int sbusStationNumber,
                                                    string pcdIp)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.EtherSBusSComm;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.PcdIp = pcdIp;
            data.SBusStation = sbusStationNumber;
            data.PcdPort = 5050;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SBusAutoStation = false;
            data.SBusPGU = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;
            return data;
        }

        public static StationData CreateProfiSBusSCommStationData(string name,
                                                     int sbusStationNumber,
                                                     string profiIp,
                                                     int profiStation)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.ProfiSBusSComm;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.ProfiIp = profiIp;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.ProfiPort = 1099;
            data.ProfiStation = profiStation;
            data.ProfiSourceSAP = 12;
            data.ProfiDestinationSAP = 10;
            data.ProfiBroadcastSAP = 11;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SBusAutoStation = false;
            data.SBusPGU = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        public static StationData CreateUsbSBusSCommStationData(string name,
                                                   int sbusStationNumber)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.UsbSBusSComm;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.PcdSerialNumber = string.Empty;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            data.SBusTimeout = 250;
            data.SBusRetry = 3;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SBusAutoStation = false;
            data.SBusPGU = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;
            return data;
        }

        public static StationData CreateModemSBusSCommStationData(string name,
                                                    int sbusStationNumber,
                                                    string modem, 
                                                    string phoneNumber)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.ModemSBusSComm;
            data.StationName = name;
            data.GroupName = string.Empty;
            // The Modem and PhoneNumber setters throw ArgumentException for null or empty
            // arguments, so this factory cannot build a modem station without both.
            data.Modem = modem;
            data.PhoneNumber = phoneNumber;
            data.SBusStation = sbusStationNumber;
            data.ChannelNumber = 0;
            // The modem S-Comm factory uses a 2000 ms SBus timeout, eight times the 250 ms the
            // other SBus factories use.
            data.SBusTimeout = 2000;
            data.SBusRetry = 3;
            data.DialRetry = 3;
            data.TsDelay = 0;
            data.TnDelay = 1;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SBusAutoStation = false;
            data.SBusPGU = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        public static StationData CreateUsbXx7StationData(string name)
        {
            StationData data = new StationData();

            // Only the name and the common web-control values are set. Every link-specific field
            // keeps its initializer.
            data.ConnectionType = Remote.ConnectionType.UsbXx7;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        public static StationData CreateHttpDirectStationData(string name, string pcdIp)
        {
            StationData data = new StationData();

            // Beyond the common values, only the address is set, and it is not validated.
            data.ConnectionType = Remote.ConnectionType.HttpDirect;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.PcdIp = pcdIp;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        public static StationData CreateSerialXx7StationData(string name,
                                                               string serialPort,
                                                               int baudrate)
        {
            StationData data = new StationData();

            data.ConnectionType = Remote.ConnectionType.SerialXx7;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.SerialPortName = serialPort;
            data.Baudrate = baudrate;
            data.TsDelay = 0;
            data.TnDelay = 1;
            // These Dk values equal the defaults the settings constructor passes to ParseInt.
            data.DkSetupAttemptCount = 6;
            data.DkTransmissionAttemptCount = 6;
            data.DkADT = 2000;
            data.DkCDT = 220;
            data.DkResponseDelay = 2;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;
            return data;
        }

        public static StationData CreateModemXx7Station(string name,
                                                        string modem,
                                                        string phoneNumber)
        {
            StationData data = new StationData();

            // ModemXx7 combines the dial settings, the serial delays and the Dk values, and sets
            // no SBus fields.
            data.ConnectionType = Remote.ConnectionType.ModemXx7;
            data.StationName = name;
            data.GroupName = string.Empty;
            data.Modem = modem;
            data.PhoneNumber = phoneNumber;
            data.DialRetry = 3;
            data.TsDelay = 0;
            data.TnDelay = 1;
            data.DkSetupAttemptCount = 6;
            data.DkTransmissionAttemptCount = 6;
            data.DkADT = 2000;
            data.DkCDT = 220;
            data.DkResponseDelay = 2;
            data.UseSystemSettings = true;
            data.SendHeader = false;
            data.SearchOrder = Remote.SearchOrder.PcdFirst;
            data.ConnectionCloseTimeout = -1;

            return data;
        }

        //
        // Helper methods
        //
        static int ParseInt(string name, NameValueCollection vals,
            int defaultVal, bool canBeNull, int min, int max)
        {
            // One rule covers all three failure modes: a missing, unparsable or out-of-range value
            // returns defaultVal when canBeNull is true and throws otherwise. So canBeNull means
            // both "optional" and "forgiving". Example: pcdPort "abc" returns 5050 for HttpDirect,
            // but for EtherSBus it throws "Value 'abc' for pcdPort is not a valid number."
            string str = vals[name];

            if (str == null)
            {
                if (!canBeNull)
                    throw new Exception(name + " is null but it should be an int value between " +
                        min + " and " + max);
                return defaultVal;
            }

            int val;
            try
            {
                // Int32.Parse(string) accepts surrounding whitespace and a leading sign. Text such
                // as "1.5" or "0x10" fails and takes the catch path.
                val = Int32.Parse(str);
            }
            catch
            {
                if (canBeNull)
                    return defaultVal;
                else
                    throw new Exception("Value '" + str + "' for " + name + " is not a valid number.");
            }

            // min and max are inclusive. With 1–65535, "65535" passes and "65536" is replaced or
            // rejected.
            if (val < min || val > max)
                if (canBeNull)
                    return defaultVal;
                else
                    throw new Exception("Value for " + name + " is " + str + " but it should be between " +
                        min + " and " + max);

            return val;
        }



        //
        // Properties
        //
        public ConnectionType ConnectionType
        {
            get { return connType; }
            set { connType = value; }
        }

        public string StationName
        {
            get
            {
                return stationName;
            }
            set
            {
                // Blank or whitespace-only names throw ArgumentException before the pattern check
                // runs.
                if (value == null || value.Trim().Length == 0)
                    throw new ArgumentException("StationName cannot be null or empty");

                // The anchored pattern needs at least one ASCII letter, digit or underscore and
                // nothing else. "Line_2" passes; "Line-2" or "Zürich" throws a plain Exception.
                if (!Regex.IsMatch(value, @"^[0-9a-zA-Z_]+$"))
                    throw new Exception("StationName '" + value + "' contains illegal characters");

                this.stationName = value;
            }
        }

        public string GroupName
        {
            get { return groupName; }
            set
            {
                if (value == null)
                    throw new ArgumentException("GroupName cannot be null");

                // Unlike StationName, the * quantifier allows an empty group. Null is refused
                // separately above.
                if (!Regex.IsMatch(value, @"^[0-9a-zA-Z_]*$"))
                    throw new Exception("GroupName '" + value + "' contains illegal characters");

                this.groupName = value;
            }
        }

        public string PcdIp
        {
            get { return pcdIp; }
            set
            { 
                // There is no validation, and the settings constructor may leave "" here.
                pcdIp = value; 
            }
        }

        public string ProfiIp
        {
            get { return profiIp; }
             set
            {
                try
                {
                    // A null or empty value falls back to the current pcdIp, so the result depends
                    // on whether PcdIp was set first.
                    string ip = String.IsNullOrEmpty(value) ? this.pcdIp : value;
                    // The stored text is IPAddress's string form, not the raw input, and IPv6 text
                    // parses as well. Any failure, including a null pcdIp fallback, is rethrown as
                    // ArgumentException.
                    profiIp = IPAddress.Parse(ip).ToString();
                }
                catch 
                {
                    throw new ArgumentException("IP address not valid. Must be formated like xxx.xxx.xxx.xxx");
                }
            }
        }

        public string PcdSerialNumber
        {
            get { return pcdSerial; }
            set
            {
                // An empty string is accepted; only null is refused.
                if (value == null)
                    throw new ArgumentException("PcdSerialNumber cannot be null");

                pcdSerial = value;
            }
        }

        public string Modem
        {
            get { return modem; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("Modem cannot be null or empty");
                modem = value;
            }
        }

        public string PhoneNumber
        {
            get { return phoneNo; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("Phone number cannot be null or empty");
                phoneNo = value;
            }
        }

        public int SBusStation
        {
            get { return sbusStation; }
            set 
            { 
                // This inclusive 0–255 range matches the one ParseInt applies in the settings
                // constructor.
                if (value > 255 || value < 0) 
                    throw new ArgumentException("SBus station has to be between 0 and 255");

                sbusStation = value; 
            }
        }

        public int PcdPort
        {
            get { return pcdPort; }
            set 
            {
                if (value > 65336 || value < 0) 
                    throw new ArgumentException("PcdPort is not a valid UDP port number");

                pcdPort = value; 
            }
        }

        public int ProfiPort
        {
            get { return profiPort; }
            set
            {
                if (value > 65336 || value < 0)
                    throw new ArgumentException("ProfiPort is not a valid UDP port number");

                profiPort = value;
            }
        }


        public int ChannelNumber
        {
            get { return channelNo; }
            set 
            {
                // Only negative numbers are refused. The upper limit of 65535 comes solely from
                // ParseInt in the settings constructor.
                if (value < 0) 
                    throw new ArgumentException("PcdPort is not a valid UDP port number");

                channelNo = value; 
            }
        }

        public int SBusTimeout
        {
            get { return sbusTimeout; }
            set 
            {
                // There is no upper bound here. Factories write 250 or 2000, which pass.
                if (value < 10) 
                    throw new ArgumentException("SBusTimeout cannot be smaller than 10 ms"); 
                sbusTimeout = value; 
            }
        }

        public int SBusRetry
        {
            get { return sbusRetry; }
            set 
            {
                // Zero retries is refused, although ParseInt in the settings constructor allows 0.
                if (value < 1) 
                    throw new ArgumentException("SBusRetry cannot be smaller than 1");

                sbusRetry = value; 
            }
        }

        public int DialRetry
        {
            get { return dialRetries; }
            set
            {
                // Zero is refused here as well. A settings value of "0" for dialRetries therefore
                // throws even for link types where the key is optional.
                if (value < 1)
                    throw new ArgumentException("DialRetry cannot be smaller than 1");

                dialRetries = value;
            }
        }

        public int ProfiStation
        {
            get { return profiStation; }
            set
            {
                if (value < 0 && value > 255)
                    throw new ArgumentException("ProfiStation number not valid.");

                profiStation = value;
            }
        }

        public int ProfiSourceSAP
        {
            get { return profiSrcSAP; }
            set
            {
                if (value < 0 && value > 255)
                    throw new ArgumentException("ProfiSourceSAP number not valid.");

                profiSrcSAP = value;
            }
        }

        public int ProfiDestinationSAP
        {
            get { return profiDestSAP; }
            set
            {
                if (value < 0 && value > 255)
                    throw new ArgumentException("ProfiDestinationSAP number not valid.");

                profiDestSAP = value;
            }
        }

        public int ProfiBroadcastSAP
        {
            get { return profiBcastSAP; }
            set
            {
                if (value < 0 && value > 255)
                    throw new ArgumentException("ProfiBroadcastSAP number not valid.");

                profiBcastSAP = value;
            }
        }

        public string SerialPortName
        {
            get { return serialPortName; }
            set 
            {
                if (value.Length == 0) 
                    throw new ArgumentException("SerialPortName not valid.");

                serialPortName = value; 
            }
        }

        public int Baudrate
        {
            get { return baudrate; }
            set 
            {
                // Only positive values are required here. The 115200 ceiling applies only when the
                // value comes through the settings constructor.
                if (value <= 0) 
                    throw new ArgumentException("Baudrate not valid.");

                baudrate = value; 
            }
        }

        public int TsDelay
        {
            get { return tsDelay; }
            set 
            {
                // Zero is allowed and is the default for TsDelay.
                if (value < 0) 
                    throw new ArgumentException("TsDelay not valid.");

                tsDelay = value; 
            }
        }

        public int TnDelay
        {
            get { return tnDelay; }
            set 
            {
                // Zero is allowed, while the default is 1.
                if (value < 0) 
                    throw new ArgumentException("TnDelay not valid.");

                tnDelay = value; 
            }
        }

        public int DkSetupAttemptCount
        {
            get { return dkSetupAttCnt; }
            set
            {
                // Each Dk count must be strictly positive, which matches ParseInt's lower bound of
                // 1 for the two attempt counts.
                if (value <= 0) 
                    throw new ArgumentException("DkSetupAttemptCount not valid.");

                dkSetupAttCnt = value; 
            }
        }

        public int DkTransmissionAttemptCount
        {
            get { return dkTransAttCnt; }
            set 
            {
                if (value <= 0) 
                    throw new ArgumentException("DkTransmissionAttemptCount not valid.");

                dkTransAttCnt = value; 
            }
        }

        public int DkADT
        {
            get { return dkADT; }
            set 
            {
                if (value <= 0) 
                    throw new ArgumentException("DkAdt not valid.");

                dkADT = value; 
            }
        }

        public int DkCDT
        {
            get { return dkCDT; }
            set 
            {
                if (value <= 0) 
                    throw new ArgumentException("DkCdt not valid.");

                dkCDT = value;
            }
        }

        public int DkResponseDelay
        {
            get { return dkResponseDelay; }
            set 
            {
                if (value <= 0) 
                    throw new ArgumentException("DkResponseDelay not valid.");
                
                dkResponseDelay = value; 
            }
        }

        //
        // Website Source (also StationData) specific
        //
        public bool UseSystemSettings
        {
            get { return wcUseSystemSettings; }
            set { wcUseSystemSettings = value; }
        }

        public bool SendHeader
        {
            get { return wcSendHeader; }
            set { wcSendHeader = value; }
        }

        public bool SBusAutoStation
        {
            get { return sbusAutoStation; }
            set { sbusAutoStation = value; }
        }

        public bool SBusPGU
        {
            get { return sbusPGU; }
            set { sbusPGU = value; }
        }

        public SearchOrder SearchOrder
        {
            get { return wcSearchOrder; }
            set { wcSearchOrder = value; }
        }

        /// <summary>
        /// Any int is accepted; -1 is the default on every creation route.
        /// </summary>
        public int ConnectionCloseTimeout
        {
            get { return wcConnectionCloseTimeout; }
            set { wcConnectionCloseTimeout = value; }
        }

        public int RetriesOnCommError
        {
            get { return retriesOnCommError; }
            // There is no range check here, unlike the 0–3000 range used when the value is read
            // from settings.
            set { retriesOnCommError = value; }
        }



        public bool PcdWebServerSimEnabled
        {
            get
            {
                return this.pcdWebServerSimEnabled;
            }
            set
            {
                this.pcdWebServerSimEnabled = value;
            }
        }

        public WebServerSimType PcdWebServerSimType
        {
            get
            {
                return this.pcdWebServerSimType;
            }
            set
            {
                this.pcdWebServerSimType = value;
            }
        }

        //
        // Utility functions
        //
        public NameValueCollection ToNVC()
        {
            // Writes every property as a string under the keys the settings constructor reads,
            // with booleans as "1"/"0" and enums by member name. Two keys, profiSrcSap and
            // profiDestSap, differ in case from what the constructor reads. A NameValueCollection
            // made with its default constructor compares keys case-insensitively, so they still
            // match.
            NameValueCollection nvc = new NameValueCollection();
            
            nvc.Add("connectionType" , ConnectionType.ToString());
            nvc.Add("stationName"    , StationName);   
            nvc.Add("groupName"      , GroupName);   
            nvc.Add("pcdIp"          , PcdIp);   
            nvc.Add("profiIp"        , ProfiIp);
            nvc.Add("pcdSerialNo"    , PcdSerialNumber);   
            nvc.Add("modem"          , Modem);   
            nvc.Add("phoneNo"        , PhoneNumber);   
            nvc.Add("sbusStation"    , SBusStation.ToString());   
            nvc.Add("pcdPort"        , PcdPort.ToString());   
            nvc.Add("channelNo"      , ChannelNumber.ToString());   
            nvc.Add("sbusTimeout"    , SBusTimeout.ToString());   
            nvc.Add("sbusRetry"      , SBusRetry.ToString());   
            nvc.Add("dialRetries"       , DialRetry.ToString());
            nvc.Add("profiPort"      , ProfiPort.ToString());
            nvc.Add("profiStation"   , ProfiStation.ToString());
            nvc.Add("profiSrcSap"    , ProfiSourceSAP.ToString());
            nvc.Add("profiDestSap"   , ProfiDestinationSAP.ToString());
            nvc.Add("profiBcastSap"  , ProfiBroadcastSAP.ToString());
            nvc.Add("serialPort"     , SerialPortName);
            nvc.Add("baudrate"       , Baudrate.ToString());
            nvc.Add("tnDelay"        , TnDelay.ToString());
            nvc.Add("tsDelay"        , TsDelay.ToString());
            nvc.Add("dkSetupAttCnt"  , DkSetupAttemptCount.ToString());
            nvc.Add("dkTransAttCnt"  , DkTransmissionAttemptCount.ToString());
            nvc.Add("dkADT"          , DkADT.ToString());
            nvc.Add("dkCDT"          , DkCDT.ToString());
            nvc.Add("dkResponseDelay", DkResponseDelay.ToString());
       
            // "1"/"0" are used because "0" is the only false value for sbusAutoStation, sbusPGU
            // and sendHeader. For useSystemSettings "0" is the only false value, and for the
            // simulation flag "1" is the only true one.
            nvc.Add("useSystemSettings", this.UseSystemSettings ? "1" : "0");
            nvc.Add("sendHeader", this.SendHeader ? "1" : "0");
            nvc.Add("sbusAutoStation", this.SBusAutoStation ? "1" : "0");
            nvc.Add("sbusPGU", this.SBusPGU ? "1" : "0");
            nvc.Add("searchOrder", this.SearchOrder.ToString());
            nvc.Add("connectionCloseTimeout", this.ConnectionCloseTimeout.ToString());
            // This reads the field directly, which holds the same value the property returns.
            nvc.Add("retriesOnCommError", this.retriesOnCommError.ToString());
            nvc.Add("pcdWebServerSimEnabled", this.PcdWebServerSimEnabled ? "1" : "0");
            nvc.Add("pcdWebServerSimType", this.PcdWebServerSimType.ToString());

            return nvc;
        }

        public override string ToString()
        {
            // Emits one name=value line per ToNVC entry, in insertion order, joined by '\n' with
            // no trailing newline. The first line is, for example, "connectionType=EtherSBus". A
            // null value prints as nothing after the '='. CreateFromString reads this format back.
            StringBuilder sb = new StringBuilder();
            NameValueCollection nvc = ToNVC();
            
            // Keys are looked up by index and their values fetched by name. ToNVC adds each key
            // once, so no value comes back comma-joined.
            for (int i = 0; i < nvc.Count; i++)
                sb.AppendFormat("{0}={1}{2}",
                    nvc.Keys[i], nvc[nvc.Keys[i]], i < nvc.Count - 1 ? "\n" : "");

            return sb.ToString();
        }

        /// <summary>
        /// Creates a station data object from a string created by the ToString() method
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static StationData CreateFromString(string data)
        {
            // Splits on '\n', skips blank lines and requires each remaining line to be name=value,
            // then leaves all validation to the settings constructor. The name part cannot contain
            // '=', so "a=b=c" yields name "a" and value "b=c". A name given on two lines is merged
            // by NameValueCollection.Add into "x,y", which then fails integer or enum parsing.
            NameValueCollection nvc = new NameValueCollection();
            string[] parts = data.Split( '\n' );
            Regex nvPair = new Regex(@"^(?<name>[a-zA-z0-9]+)=(?<value>.*)$");
            
            foreach (string p in parts)
            {
                // Whitespace-only lines are ignored, so trailing newlines or blank separators do
                // no harm.
                if (p.Trim() == string.Empty) continue;

                Match m = nvPair.Match(p);

                if (!m.Success)
                    throw new FormatException("Data string is not well formated should be name=value is: " + p);

                nvc.Add(m.Groups["name"].ToString(), m.Groups["value"].ToString());
            }


            return new StationData(nvc);
        }

        //
        // IComparable interface implementation
        //
        public int CompareTo(object obj)
        {
            // Works as an equality test: it returns 0 when every listed field matches and -1
            // otherwise, never 1. So a.CompareTo(b) and b.CompareTo(a) are both -1 for differing
            // objects, and no ordering is given. Strings are compared ordinally and
            // case-sensitively, so "Line1" and "line1" differ. retriesOnCommError and the two
            // simulation fields are not compared.
            if (obj == null) throw new ArgumentException("obj cannot be null");

            StationData other = obj as StationData;

            if (other == null) throw new ArgumentException("obj must be an object of the type StationData");

            if (connType == other.connType && 
                stationName == other.stationName             &&
                groupName == other.groupName                 &&
                pcdIp == other.pcdIp                         &&
                profiIp == other.profiIp                     &&
                pcdSerial == other.pcdSerial                 &&
                modem == other.modem                         &&
                phoneNo == other.phoneNo                     &&
                sbusStation == other.sbusStation             &&
                pcdPort == other.pcdPort                     &&
                channelNo == other.channelNo                 &&
                sbusTimeout == other.sbusTimeout             &&
                sbusRetry == other.sbusRetry                 &&
                dialRetries == other.dialRetries                 &&
                profiPort == other.profiPort                 &&
                profiStation == other.profiStation           &&
                profiSrcSAP == other.profiSrcSAP             &&
                profiDestSAP == other.profiDestSAP           &&
                profiBcastSAP == other.profiBcastSAP         &&
                serialPortName == other.serialPortName       &&
                baudrate == other.baudrate                   &&
                tsDelay == other.tsDelay                     &&
                tnDelay == other.tnDelay                     &&
                dkSetupAttCnt == other.dkSetupAttCnt         &&
                dkTransAttCnt == other.dkTransAttCnt         &&
                dkADT == other.dkADT                         &&
                dkCDT == other.dkCDT                         &&
                dkResponseDelay == other.dkResponseDelay     &&
                wcUseSystemSettings == other.wcUseSystemSettings &&
                wcSendHeader == other.wcSendHeader &&
                sbusAutoStation == other.sbusAutoStation &&
                sbusPGU == other.sbusPGU &&
                wcSearchOrder == other.wcSearchOrder &&
                wcConnectionCloseTimeout == other.wcConnectionCloseTimeout) return 0;

            return -1;
        }

        //
        // Fields
        //
        ConnectionType connType;
        /// <summary>
        /// Field initializers are the starting values for the internal constructor and the
        /// factories. The settings constructor overwrites every integer with its own ParseInt
        /// default, which can differ; for example, profiPort starts at 1 here but defaults to 1099
        /// there.
        /// </summary>
        string stationName = string.Empty;   // REQUIRED
        string groupName = string.Empty;      
        string pcdIp = "192.168.1.1";
        string profiIp = "192.168.1.1";
        string pcdSerial = string.Empty;
        string modem = string.Empty;
        string phoneNo = string.Empty;    
        int sbusStation;
        int pcdPort = 5050;
        int channelNo;
        int sbusTimeout = 250;
        int sbusRetry = 3;
        int dialRetries = 3;
        int profiPort = 1;
        int profiStation = 1;
        int profiSrcSAP = 12;
        int profiDestSAP = 10;
        int profiBcastSAP = 11;
        string serialPortName = "COM1";
        int baudrate = 38400;
        int tsDelay;
        int tnDelay = 1;
        int dkSetupAttCnt = 6;
        int dkTransAttCnt = 6;
        int dkADT = 2000;
        int dkCDT = 220;
        int dkResponseDelay = 2;
        /// <summary>
        /// True matches the settings constructor's rule that a missing useSystemSettings means
        /// true.
        /// </summary>
        bool wcUseSystemSettings = true;
        bool wcSendHeader;
        bool sbusAutoStation;
        bool sbusPGU;
        SearchOrder wcSearchOrder;
        int wcConnectionCloseTimeout = -1;
        /// <summary>
        /// The field starts at 0, so factory-built objects hold 0, while the settings constructor
        /// defaults the value to 2.
        /// </summary>
        int retriesOnCommError;

        /// <summary>
        /// Set only when the settings supply pcdWebServerSimEnabled. Otherwise it stays false, and
        /// its simulation type stays the enum's default member.
        /// </summary>
        bool pcdWebServerSimEnabled;
        WebServerSimType pcdWebServerSimType;

       
    }   // end of class
}   // end of namespace
