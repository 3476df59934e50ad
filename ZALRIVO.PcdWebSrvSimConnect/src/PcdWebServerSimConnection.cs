/*
 * Manages stations on a remote simulator through CGI endpoints on a PCD host. Each public method
 * builds a query string of key=value pairs, each ending in '&', and creates a new Xx7Pcd
 * connection to the stored host name. It sends the request and parses the text reply. Command
 * replies are split on '|' and accepted only when the first field is "0"; otherwise a
 * ResponseException carries the raw reply. GetStations turns a multi-line listing into read-only
 * Station values, and the host name is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ZALRIVO.LibCgi;
using ZALRIVO.LibCgi.xx7;
using ZALRIVO.CS.SBMasterUtils;
using ZALRIVO.CS.SBUtils.Helpers;

namespace ZALRIVO.PcdWebSrvSimConnect
{
    /// <summary>
    /// Holds one station row as parsed by GetStations; the fields are set only by the constructor,
    /// and a default instance has null strings and State false.
    /// </summary>
    public struct Station
    {
        private string  m_Name;
        private string  m_Group;
        private PcdType m_Type;
        private bool    m_State;
        private string  m_DataDir;

        public string Name 
        {
            get { return m_Name; }
        }

        public string Group 
        {
            get { return m_Group; }
        }

        public PcdType Type 
        {
            get { return m_Type; }
        }

        public bool State 
        {
            get { return m_State ; }
        }

        public string DataDir 
        {
            get { return m_DataDir; }
        }

        public Station(string iName,
                       string iGroup,
                       PcdType iType,
                       bool    iState,
                       string   iDataDir)
        {
            m_Name = iName;
            m_Group = iGroup;
            m_Type = iType;
            m_State = iState;
            m_DataDir = iDataDir;
        }
    }

    public class PcdWebServerSimConnection
	{
        /// <summary>
        /// Each path ends with '?', so callers append the query string directly; GetStations sends
        /// its path with no variables.
        /// </summary>
        protected const string GETSTATIONS_CGI = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/GetStations?";
        protected const string ADDSTATION_CGI = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/AddStation?";
        protected const string REMOVESTATION_CGI = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/RemoveStation?";
        protected const string REMOVEALLSTATIONS_CGI = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/RemoveAllStations?";
        protected const string SETSTATIONSTATE_CGI = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/SetStationState?";
        protected const string IMPORTDATA_CGI = "/setup/comps/co/ZALRIVO.CS.PcdWebServerSim/ImportData?";

        /// <summary>
        /// Passed to every new Xx7Pcd; this class sets it only in the constructor, though derived
        /// classes can reach it.
        /// </summary>
        protected string m_pcdHostName;

        public PcdWebServerSimConnection(string pcdHostName)
        {
            m_pcdHostName = pcdHostName;
        }

        /// <summary>
        /// Expects a first line "NumberOfStations=N" followed by N lines of five '|'-separated
        /// fields: name, group, type, state and data directory. For example
        /// "NumberOfStations=1\nS1|G1|PCD3|1|D" yields one Station with State true, provided the
        /// enum has a PCD3 member; lines after the Nth are ignored.
        /// </summary>
        public virtual Station[] GetStations()
        {
            // The request is sent before the try block, so exceptions raised while sending
            // propagate unchanged rather than being wrapped into ResponseException.
            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(GETSTATIONS_CGI);
            try
            {
                string[] lines = resp.Split('\n');
                if (lines.Length == 0)
                    throw new ResponseException("GetStations without response");
                // Excludes the header line from the count; a reply ending in '\n' adds one empty
                // trailing element, which is harmless because only the first N station lines are
                // read.
                int totalLines = lines.Length - 1;
                int expectedStations = 0;
                string[] cgiVars = lines[0].Split('=');
                if ((cgiVars.Length != 2) || (cgiVars[0] != "NumberOfStations"))
                    throw new ResponseException("GetStations, invalid response (wrong NumberOfStatios):" + resp);
                try {
                    // A non-numeric or out-of-range count fails here and is reported with the same
                    // message as a malformed header.
                    expectedStations = int.Parse(cgiVars[1]);
                }
                catch {
                    throw new ResponseException("GetStations, invalid response (wrong NumberOfStatios):" + resp);
                }
                // Ensures lines[1..N] exist before indexing; a negative count passes this check,
                // then fails at array allocation and is reported through the unknown-error path.
                if (totalLines < expectedStations)
                    throw new ResponseException("GetStations, invalid response (wrong NumberOfStatios):" + resp);

                Station[] stations = new Station[expectedStations];
                for(int i = 1; i <= expectedStations; i ++)
                {
                    // A value that contains '|' produces more than five fields, so the whole reply
                    // is rejected.
                    string[] param = lines[i].Split('|');
                    if (param.Length != 5)
                        throw new ResponseException("GetStations, invalid response (station with too less values):" + resp);
                    PcdType type;
                    try {
                       // Matching ignores case, and Enum.Parse also accepts numeric text.
                       type = (PcdType)Enum.Parse(typeof (ZALRIVO.LibCgi.PcdType), param[2], true);
                    }
                    catch {
                        throw new ResponseException("GetStations, invalid response (wrong PcdType):" + resp);
                    }
                    // Only the exact text "1" means active; "true" or "01" give false.
                    bool state = (param[3] == "1") ? true : false;
                    stations[i-1] = new Station(param[0], param[1], type, state, param[4]);
                }
                return stations;
            } 
            catch (ResponseException) { throw; }
            catch 
            {
                // Errors raised inside the try that are not ResponseException end up here and are
                // wrapped together with the raw reply; the ResponseExceptions thrown above pass
                // through the preceding catch unchanged.
                throw new ResponseException("GetStations, invalid response (unknown error):" + resp);
            }
        }

        public virtual void AddStation(string iName, string iGroup, PcdType iType, string iDataDir)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            // The enum's name text is sent without escaping.
            cgiVars.Append("TYPE=" + iType +  "&");
            cgiVars.Append("DATADIR=" + Uri.EscapeDataString(iDataDir) +  "&");

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(ADDSTATION_CGI + cgiVars);

            string[] param = resp.Split('|');    
            // Success depends only on the first field: "0" or "0|ok" passes, while "5|no such
            // group" throws with the whole reply.
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("AddStation failed, error:" + resp);
        }

        public virtual void RemoveStation(string iName, string iGroup, bool iRemoveDataDir)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            string removeDataDir = iRemoveDataDir ? "1" : "0";
            // Sends "1" to ask the server to delete the station's data directory as well, and "0"
            // to keep it.
            cgiVars.Append("REMOVEDATADIR=" + removeDataDir +  "&");
            
            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(REMOVESTATION_CGI + cgiVars);
            
            string[] param = resp.Split('|');
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("RemoveStation failed, error:" + resp);
        }
        
        public virtual void RemoveAllStations(bool iRemoveDataDir)
        {
            StringBuilder cgiVars = new StringBuilder();

            string removeDataDir = iRemoveDataDir ? "1" : "0";
            // This key is plural, unlike REMOVEDATADIR in RemoveStation; the server distinguishes
            // the two.
            cgiVars.Append("REMOVEDATADIRS=" + removeDataDir +  "&");

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(REMOVEALLSTATIONS_CGI + cgiVars);

            string[] param = resp.Split('|');
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("RemoveAllStations failed, error:" + resp);
        }

        public virtual void SetStationState(string iName, string iGroup, string iDataDir, bool iState)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            // The data directory is sent along with the name and group to identify the station.
            cgiVars.Append("DATADIR=" + Uri.EscapeDataString(iDataDir) +  "&");
            string state = iState ? "1" : "0";
            cgiVars.Append("STATE=" + state +  "&");

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(SETSTATIONSTATE_CGI + cgiVars);

            string[] param = resp.Split('|');
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("SetStationState failed, error:" + resp);
        }

        /// <summary>
        /// The fixed fields come first, then each dictionary entry in enumeration order. Keys are
        /// appended unescaped and values are escaped, so a key such as STATION repeats a fixed
        /// field in the query. A null value makes Uri.EscapeDataString throw before anything is
        /// sent.
        /// </summary>
        public virtual void StartDataImport(string iName, string iGroup, Dictionary<string, string> iParameters)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            cgiVars.Append("COMMAND=START&");
            cgiVars.Append("REMOTESTATION=PCDOPENDATA&");
            foreach (string key in iParameters.Keys)
            {
                string val = iParameters[key];
                cgiVars.Append(key + "=" + Uri.EscapeDataString(val) +  "&");
            }

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(IMPORTDATA_CGI + cgiVars);

            string[] param = resp.Split('|');
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("StartDataImport failed, error:" + resp);
        }

        public virtual void StartDataImport(string iName, string iGroup, PcdOpenData iPcdOpenData)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            cgiVars.Append("COMMAND=START&");
            cgiVars.Append("REMOTESTATION=PCDOPENDATA&");
            // The object is serialized to bytes and sent as a hex string, which needs no URL
            // escaping.
            byte[] bytesPcdOpenData = iPcdOpenData.Serialize();
            string hexPcdOpenData = ByteHexConverter.BytesToHex(bytesPcdOpenData);
            cgiVars.Append("PCDOPENDATA=" + hexPcdOpenData +  "&");

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(IMPORTDATA_CGI + cgiVars);

            string[] param = resp.Split('|');
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("StartDataImport failed, error:" + resp);
        }

        public virtual void StopDataImport(string iName, string iGroup)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            // Uses the same import endpoint as start, telling the operation apart by COMMAND.
            cgiVars.Append("COMMAND=STOP&");

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(IMPORTDATA_CGI + cgiVars);

            string[] param = resp.Split('|');
            if ((param.Length == 0) || (param[0] != "0"))
                throw new ResponseException("StopDataImport failed, error:" + resp);
        }

        public virtual string GetDataImportState(string iName, string iGroup)
        {
            StringBuilder cgiVars = new StringBuilder();

            cgiVars.Append("STATION=" + Uri.EscapeDataString(iName) + "&");
            cgiVars.Append("GROUP=" + Uri.EscapeDataString(iGroup) + "&");
            // The reply is expected to be exactly "State=<value>", and the value text is returned
            // without interpretation.
            cgiVars.Append("COMMAND=GETSTATE&");

            CgiPcdConnection pcdConn = new Xx7Pcd(m_pcdHostName);
            string resp = pcdConn.SendRequestString(IMPORTDATA_CGI + cgiVars);

            string[] param = resp.Split('=');    
            // A value containing '=' splits into more than two parts and is rejected, as is any
            // reply that does not begin with the "State" key.
            if ((param.Length != 2) || ("State" != param[0]))
                throw new ResponseException("GetStations, invalid response:" + resp);

            return param[1];
        }
	}
}
