using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

namespace ZALRIVO.CS.Remote
{
    /// <summary>
    /// S/WebConnect does postprocessing rules on how to find stations: PCDs in the same network first (= default) or PCDs connected via USB last.
    /// </summary>
    public enum SearchOrder
    {
        /// <summary>
        /// PCDs with direct connection, i.e. ethernet first
        /// </summary>
        PcdFirst,
        /// <summary>
        /// PCDs connected over USB first
        /// </summary>
        PcdLast
    }

    /// <summary>
    /// Defines how S/WebConnect deals with settings it gets from a station.
    /// </summary>
    public enum CacheStrategy
    {
        /// <summary>
        /// No settings will be cached
        /// </summary>
        NoCache,
        /// <summary>
        /// Settings of each station are cached the first time the station is accessed, the cache is never updated
        /// </summary>
        FillOnce,
        /// <summary>
        /// Cache is updated periodically
        /// </summary>
        FillOnceCleanPeriodic
    }

    public enum WebServerSimType
    {
        Classic = 0, Xx7
    }

    /// <summary>
    /// Entries of the station list returned by S/WebConnect contain more information than clients will most likely need.
    /// </summary>
    public class StationListEntry : IComparable
    {
        private String name;
        private String group;
        private ConnectionType connType;
        private int channel;
        private bool connected;

        internal StationListEntry(String name, String group, ConnectionType ctype, int channel, bool connected)
        {
            this.name = name;
            this.group = group;
            this.connType = ctype;
            this.channel = channel;
            this.connected = connected;
        }

        public String StationName
        {
            get { return name; }
        }

        public String GroupName
        {
            get { return group; }
        }

        public ConnectionType ConnectionType
        {
            get { return connType; }
        }

        public int ChannelNumber
        {
            get { return channel; }
        }

        public bool IsConnected
        {
            get { return connected; }
        }

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentException("obj cannot be null");
            }
            StationListEntry ruple = obj as StationListEntry;
            if (ruple == null)
            {
                throw new ArgumentException("obj must be an object of the type StationListEntry");
            }
            if(ruple.name==name && ruple.group==group && ruple.connType==connType && ruple.channel==channel)
            {
                return 0;
            }
            int c = String.CompareOrdinal(name, ruple.name);
            if (c == 0) c = String.CompareOrdinal(group, ruple.group);
            if (c == 0) c = connType.CompareTo(ruple.connType);
            if (c == 0) c = channel.CompareTo(ruple.channel);
            return c;
        }
    }

    public class RemoteControl
    {
        private IPAddress wcHost = IPAddress.Loopback;
        private int wcPort = 80;
        private String wcPasswd;
        private static String WC_CGI_PATH = "/setup/comps/se/ZALRIVO.CS.WebConnect/";
        private static String LDR_CGI_PATH = "/setup/comps/se/ZALRIVO.CS.Core.Loader/";
        private static String WS_CGI_PATH = "/setup/comps/se/ZALRIVO.CS.WebServer/";
        private static String PCD_WEB_SIM_PATH = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/";


        public IPAddress Host
        {
            get { return wcHost; }
            set { wcHost = value; }
        }

        public int Port
        {
            get { return wcPort; }
            set { wcPort = value; }
        }

        public String Password
        {
            get { return wcPasswd; }
            set { wcPasswd = value; }
        }

        /// <summary>
        /// Retrieves a list of all registrered stations
        /// </summary>
        /// <returns>array of StationListEntry</returns>
        /// <exception cref="System.Exception">Throws generic exception if http request fails or if data returned is invalid.</exception>
        public StationListEntry[] GetStationList()
        {
            String reply=RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetStationListFull", null, null);
            String[] eols = reply.Split('\n');
            List<StationListEntry> ret = new List<StationListEntry>();
            for (int i = 0; i < eols.Length; i++)
            {
                if (eols[i].Trim().Length != 0)
                {
                    String[] vals = eols[i].Split('|');
                    if (vals.Length != 5)
                    {
                        throw new Exception("Got invalid data from WebConnect");
                    }
                    try
                    {
                        StationListEntry stationRuple = new StationListEntry(vals[1], vals[0],
                            (ConnectionType)Enum.Parse(typeof(ConnectionType), vals[2]),
                            int.Parse(vals[3]), vals[4] != "0"
                            );
                        ret.Add(stationRuple);
                    }
                    catch
                    {
                    }
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Removes a registered station from WebConnect station list
        /// </summary>
        /// <param name="name">name of the station</param>
        /// <param name="group">name of the group the station is in</param>
        /// <exception cref="System.Exception">throws generic exception if http query fails</exception>
        public void RemoveStation(String name, String group)
        {
            NameValueCollection query = new NameValueCollection();
            query.Add("stations", group+"|"+name);
            RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/RemoveStations", null, query);
        }

        /// <summary>
        /// Registers a station in WebConnect.
        /// </summary>
        /// <param name="station">Settings for the station.</param>
        /// <exception cref="System.Exception">Generic exception if http query fails.</exception>
        /// <exception cref="System.ArgumentException">Exception thrown if station parameters are not consistent.</exception>
        public void AddStation(StationData station) 
        {
            NameValueCollection nvc = station.ToNVC();
            StringBuilder sb = new StringBuilder();
            sb.Append("[Station]");
            foreach (String key in nvc)
            {
                sb.Append('\n');
                sb.Append(key);
                sb.Append("=");
                sb.Append(nvc[key]);
            }
            NameValueCollection query = new NameValueCollection();
            query.Add("settings", sb.ToString());
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/AddStation", null, query);
            if (reply.Length > 0)
            {
                if (reply[0] == '0') //this means failure
                {
                    if (reply.Length > 2)
                    {
                        throw new ArgumentException(reply.Substring(2));
                    }
                    else
                    {
                        throw new Exception("WebConnect refuses to add the station");
                    }
                } //else success
            }
        }

        /// <summary>
        /// Gets station settings for a registered station.
        /// </summary>
        /// <param name="name">name of the station</param>
        /// <param name="group">group of the station</param>
        /// <returns>A StationSettings struct containing all available settings.</returns>
        public StationData GetStationSettings(String name, String group)
        {
            if (name == null)
            {
                throw new ArgumentException("Argument name cannot be null");
            }
            if (group == null)
            {
                throw new ArgumentException("Argument group cannot be null");
            }
            NameValueCollection query = new NameValueCollection();
            query.Add("name", name);
            query.Add("group", group);

            String station = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetStationSettings", query, null);
            if (!station.StartsWith("[Station]\n"))
            {
                throw new Exception("Received invalid answer from WebConnect");
            }
            station = station.Substring(10); //remove the [Station] header line
            return new StationData(ParseNameValueString(station));
        }

        /// <summary>
        /// Clears the cache entry for a given station.
        /// </summary>
        /// <param name="name">name of the station</param>
        /// <param name="group">group of the station</param>
        /// <exception cref="System.Exception">Generic exception thrown if http query fails, i.e. station entry does not exist.</exception>
        public void ClearStationCache(String name, String group)
        {
            if (name == null)
            {
                throw new ArgumentException("Argument name cannot be null");
            }
            if (group == null)
            {
                throw new ArgumentException("Argument group cannot be null");
            }
            NameValueCollection query = new NameValueCollection();
            query.Add("name", name);
            query.Add("group", group);

            RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/ClearStationCache", query, null);
        }

        /// <summary>
        /// Alters the connection state of a station.
        /// </summary>
        /// <param name="name">name of the station</param>
        /// <param name="group">group of the station</param>
        /// <param name="connected">set true to connect, false to disconnect</param>
        public void SetStationConnectionState(String name, String group, bool connected)
        {
            if (name == null)
            {
                throw new ArgumentException("Argument name cannot be null");
            }
            if (group == null)
            {
                throw new ArgumentException("Argument group cannot be null");
            }
            NameValueCollection query = new NameValueCollection();
            query.Add("station", name);
            query.Add("group", group);
            query.Add("state", connected ? "1" : "0");

            RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/SetConnectionState", query, null);
        }

        /// <summary>
        /// Retrieves the settings file of S/WebConnect
        /// </summary>
        /// <returns>A struct containing all WebConnect settings, except for the connection state</returns>
        public WebConnectSettings GetWebConnectSettings()
        {
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetWebConnectSettings", null, null);
            String[] vals = reply.Split('|');
            try
            {
                SearchOrder order = (SearchOrder)Enum.Parse(typeof(SearchOrder), vals[0], true);
                CacheStrategy strat = (CacheStrategy)Enum.Parse(typeof(CacheStrategy), vals[1], true);
                int interval=int.Parse(vals[2]);
                long maxSize = long.Parse(vals[3]);
                String dir = vals[4];
                WebConnectSettings settings = new WebConnectSettings(order, strat, interval, maxSize, dir);
                return settings;
            }
            catch
            {
                throw new Exception("WebConnect returned invalid data");
            }
        }

        /// <summary>
        /// Will write a new settings file for WebConnect
        /// </summary>
        /// <param name="settings"></param>
        public void SetWebConnectSettings(WebConnectSettings settings)
        {
            NameValueCollection query = new NameValueCollection();
            query.Add("searchOrder", settings.SearchOrder.ToString());
            query.Add("cacheStragegy", settings.CacheStrategy.ToString());
            query.Add("cacheCleanInterval", settings.CacheCleanInterval.ToString());
            query.Add("maxCacheSize", settings.MaxCacheSize.ToString());
            query.Add("cacheDir", settings.CacheDir);
            var reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/SetWebConnectSettings", query, null);
            if (reply.Length > 1)
            {
                if (reply[0] == '0') //error
                {
                    throw new Exception(reply.Substring(2));
                }
            }
        }

        /// <summary>
        /// Gets S/WebConnect web server settings
        /// </summary>
        /// <returns></returns>
        public WebServerSettings GetWebServerSettings()
        {
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebServer/GetWebServerSettings", null, null);
            return ParseWebServerSettings(reply);
        }

        /// <summary>
        /// Sets the settings of S/WebServer
        /// </summary>
        /// <param name="settings"></param>
        public WebServerSettings SetWebServerSettings(WebServerSettings settings)
        {
            NameValueCollection query = new NameValueCollection();
            query.Add("port", settings.Port.ToString());
            query.Add("allowDirListing", settings.AllowDirectoryListing ? "1" : "0");
            query.Add("webPagesDir", settings.WebPagesDirectory);
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebServer/SetWebServerSettings",query, null);
            String[] lines = reply.Split('\n');
            if (lines.Length != 2)
            {
                throw new Exception("S/WebConnect returned invalid data");
            }
            String status = lines[0];
            String[] vals = status.Split('|');
            if (vals.Length != 2)
            {
                throw new Exception("S/WebConnect returned invalid data");
            }
            if (vals[0] == "0")
            {
                throw new Exception(vals[1]);
            }
            return settings;
        }

        private static WebServerSettings ParseWebServerSettings(String settingsString)
        {
            String[] vals = settingsString.Split('|');
            if (vals.Length != 3)
            {
                throw new Exception("ZALRIVO.Net returned invalid data");
            }
            try
            {
                int port = int.Parse(vals[0]);
                String dir = vals[1];
                bool allowDirListing = vals[2][0] != '0';
                WebServerSettings settings = new WebServerSettings(port, dir, allowDirListing);
                return settings;
            }
            catch
            {
                throw new Exception("ZALRIVO.Net returned invalid data");
            }
        }

        /// <summary>
        /// calls GetAvailableConnectionTypes CGI function. Only returns list of supported connection types, specific serial IO infos are omitted, i.e. SerialSBus is supported no matter wether or not there ae serial ports available.
        /// </summary>
        /// <returns></returns>
        public ConnectionType[] GetAvailableConnectionTypes()
        {
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetAvailableConnectionTypes", null, null);
            String[] lines = reply.Split('\n');
            List<ConnectionType> list = new List<ConnectionType>();
            try
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i] != null && lines[i].Trim().Length != 0)
                    {
                        list.Add((ConnectionType)Enum.Parse(typeof(ConnectionType), lines[i], true));
                    }
                }
            }
            catch
            {
                throw new Exception("WebConnect returned invalid data");
            }
            return list.ToArray();
        }

        public String[] GetAvailableSerialPorts()
        {
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetAvailableSerialPorts", null, null);
            String[] lines = reply.Split('\n');
            List<String> list = new List<String>();
            try
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i] != null && lines[i].Trim().Length != 0)
                    {
                        list.Add(lines[i]);
                    }
                }
            }
            catch
            {
                throw new Exception("WebConnect returned invalid data");
            }
            return list.ToArray();
        }

        public String[] GetAvailableModems()
        {
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetAvailableModems", null, null);
            String[] lines = reply.Split('\n');
            List<String> list = new List<string>();
            foreach (String line in lines)
            {
                if (line != null && line.Trim().Length != 0)
                {
                    list.Add(line);
                }
            }
            return list.ToArray();
        }

        public String[] GetConnectedUsbPcds()
        {
            String reply = RunWebRequest("/setup/comps/se/ZALRIVO.CS.WebConnect/GetAvailableUsbStations", null, null);
            String[] lines = reply.Split('\n');
            List<String> list = new List<string>();
            foreach (String line in lines)
            {
                if (line!=null && line.Trim().Length != 0)
                {
                    list.Add(line);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Starts a local S/WebConnect instance located in the directory of the calling assembly.
        /// This method is useful for in-house software to use.
        /// </summary>
        public void StartLocalWebConnect(int httpPort)
        {
            Uri uri = new Uri(Assembly.GetCallingAssembly().CodeBase);
            String cd = uri.LocalPath;
            
            String dir = Directory.GetParent(cd).ToString();

            String args = "--httpPort=" + httpPort;
            StartWebConnect(dir,args);
        }

        public void StartLocalWebConnect()
        {
            StartLocalWebConnect(80);
        }

        public Process StartWebConnect(String path, String args)
        {
            String p = Path.Combine(path, "ZALRIVO.Net.exe");
            if (!File.Exists(p))
            {
                p = Path.Combine(path, "Lanverex.Net.exe");
                if (!File.Exists(p))
                {
                    p = Path.Combine(path, "swebconnect.exe");
                }
            }
            ProcessStartInfo psi = new ProcessStartInfo(p, args);
            Process proc = System.Diagnostics.Process.Start(psi);
            Thread.Sleep(3000);
            if (proc.HasExited)
            {
                throw new Exception("Could not start WebConnect");
            }
            return proc;
        }


        public void ShutdownWebConnect()
        {
            RunWebRequest(LDR_CGI_PATH + "Shutdown", null, null);
        }

        #region PCD web server simulation add-on remote control
        /// <summary>
        /// Remotely adds and enables a simulated station using the ZALRIVO.CS.PcdWebServerSim addon.
        /// </summary>
        /// <param name="stationName">Name of the station</param>
        /// <param name="group">Group to dial into</param>
        /// <param name="type">Simulator type (classic or xx7)</param>
        /// <param name="dataDir">Directory from which the simulation gets its response from. Specifiy null to use default location</param>
        public void AddAndEnableSimStation(string stationName, string group, string type, string dataDir)
        {
            if (string.IsNullOrEmpty(stationName))
            { throw new ArgumentException("Station name cannot be null or empty string."); }
            
            NameValueCollection query = new NameValueCollection();
            query.Add("station", stationName);
            query.Add("group", group);
            query.Add("type", type);
            if (dataDir != null)
            { query.Add("dataDir", dataDir); }
            
            try
            {
                RunWebRequest(PCD_WEB_SIM_PATH + "AddStation", query, null);
            }
            catch (Exception)
            {
                throw new NotSupportedException("The PCD web server simulation is not installed or not enabled");
            }
        }

        /// <summary>
        /// Remotely disables (stops) and removes a simulated station using the ZALRIVO.CS.PcdWebServerSim addon.
        /// </summary>
        /// <param name="stationName">Name of the station</param>
        /// <param name="group">Group to dial into</param>
        /// <param name="removeDataDir">Specifies wether to remove the directory the station gets its data from. Default is false.</param>
        public void DisableAndRemoveSimStation(string stationName, string group, bool removeDataDir = false)
        {
            if (string.IsNullOrEmpty(stationName))
            { throw new ArgumentException("Station name cannot be null or empty string."); }

            NameValueCollection query = new NameValueCollection(); //all query params have to be included
            query.Add("station", stationName);
            query.Add("group", group ?? "");
            query.Add("removeDataDir", removeDataDir ? "1" : "0");

            try
            {
                RunWebRequest(PCD_WEB_SIM_PATH + "RemoveStation", query, null);
            }
            catch (Exception)
            {
                throw new NotSupportedException("The PCD web server simulation is not installed or not enabled");
            }
        }
        #endregion PCD web server simulation add-on remote control

        private String RunWebRequest(String resource, NameValueCollection getQuery, NameValueCollection postQuery)
        {
            StringBuilder url = new StringBuilder();
            url.Append("http://");
            if (!string.IsNullOrEmpty(Password))
            {
                url.Append("admin:");
                url.Append(EscapeQueryComponent(Password));
                url.Append("@");
            }
            if (Host.AddressFamily == AddressFamily.InterNetworkV6)
            {
                url.Append("[" + Host + "]");
            }
            else
            {
                url.Append(Host);
            }
            if (Port != 80)
            {
                url.Append(":");
                url.Append(Port);
            }
            url.Append(resource);
            if (getQuery != null && getQuery.Count > 0)
            {
                url.Append("?");
                foreach (String key in getQuery)
                {
                    url.Append(EscapeQueryComponent(key));
                    url.Append("=");
                    url.Append(EscapeQueryComponent(getQuery[key]));
                    url.Append("&");
                }
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.ToString());
            if (!string.IsNullOrEmpty(Password))
            {
                request.Credentials = new NetworkCredential("admin", Password);
            }
            if (postQuery != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (String key in postQuery)
                {
                    sb.Append(EscapeQueryComponent(key));
                    sb.Append("=");
                    sb.Append(EscapeQueryComponent(postQuery[key]));
                    sb.Append("&");
                }
                byte[] postData = Encoding.ASCII.GetBytes(sb.ToString());
                request.Method = "POST";
                request.ContentLength = postData.Length;
                request.ContentType = "application/x-www-form-urlencoded";
                Stream s = request.GetRequestStream();
                s.Write(postData,0,postData.Length);
                s.Close();
            }

            WebResponse response = request.GetResponse();
            StreamReader sr = new StreamReader(response.GetResponseStream());
            String str = sr.ReadToEnd();
            sr.Close();
            return str;
        }

        private static String EscapeQueryComponent(String value)
        {
            return value == null ? String.Empty : Uri.EscapeDataString(value);
        }




        public NameValueCollection ParseNameValueString(String raw)
        {
            NameValueCollection coll = new NameValueCollection();
            String[] rows = raw.Split('\n');
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] != null)
                {
                    String[] vals = rows[i].Split(new char[] { '=' }, 2);
                    if (vals.Length == 2)
                    {
                        if (vals[0] != null && vals[1] != null)
                        {
                            coll.Add(vals[0],vals[1]);
                        }
                    }
                }
            }
            return coll;
        }


    }

}
