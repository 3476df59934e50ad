/*
 * Connects to a PCD through a CgiPcdConnection and loads its alarm lists when constructed: it
 * probes list indices from 0 upward and records each list's position under its name. Callers can
 * then look lists up by name, scan them, or fill in alarm texts. Texts come from three sources:
 * each list's own retrieval when it has a positive text base address, a fallback that searches the
 * device's HTML pages for two referenced text files, or CSV content passed to SetAlarmsText.
 * Dispose sets a flag that the text retrieval loops check, raises Disposed, and disposes every
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZALRIVO.LibCgi.PcdAlarmManager
{
    // PcdAlarmConnection is the controlling instance for all the alarm stuff

    public class PcdAlarmConnection
    {
        // 1. define the Main Objects

        private CgiPcdConnection m_CgiPcdConnection;
        public CgiPcdConnection cgiPcdConnection
        {
            get
            {
                return m_CgiPcdConnection;
            }
        }

        private string m_dataStructVersion;
        public string dataStructVersion
        {
            get
            {
                return m_dataStructVersion;
            }
        }

        private List<PcdAlarmList> a_PcdAlarmList = new List<PcdAlarmList>();
        /// <summary>
        /// Maps a list name to its index in a_PcdAlarmList, so both collections must be filled
        /// together and in the same order.
        /// </summary>
        private Dictionary<string, int> a_PcdAlarmListName = new Dictionary<string, int>();
        public List<PcdAlarmList> pcdAlarmListCollection
        {
            get
            {
                return a_PcdAlarmList;
            }
        }
        public PcdAlarmList GetPcdAlarmList(string AlarmListName)
        {
            // An unknown name throws KeyNotFoundException from the dictionary lookup.
            return a_PcdAlarmList[a_PcdAlarmListName[AlarmListName]];
        }
        public int GetPcdAlarmListIndex(string AlarmListName)
        {
            return a_PcdAlarmListName[AlarmListName];
        }

        // 2. Dispose interface


        public event EventHandler Disposed;
        private bool m_Disposing = false;
        public bool Disposing
        {
            get
            {
                return m_Disposing;
            }
        }
        internal void Dispose()
        {
            // The flag makes repeated calls do nothing and lets running retrieval loops stop
            // early.
            if (!m_Disposing)
            {
                m_Disposing = true;
                // Handlers run before the lists are disposed, so they can still reach them.
                OnDisposed(EventArgs.Empty);
                foreach (PcdAlarmList ctmp in a_PcdAlarmList)
                {
                    ctmp.Dispose();
                }

                m_CgiPcdConnection = null;
                a_PcdAlarmList.Clear();
                pcdAlarmListCollection.Clear();

            }
        }
        private void OnDisposed(EventArgs e)
        {
            if (this.Disposed != null)
            {
                this.Disposed(this, e);
            }
        }


        // Create Instance - public part
        public PcdAlarmConnection(CgiPcdConnection connection)
        {
            m_CgiPcdConnection = connection;
            // Construction fails if any request for a list fails, except for the end-of-lists
            // response.
            InitializeComponent();
        }

        // 4. Initialisierungen
        private void InitializeComponent()
        {
            AlarmList tmpLi = m_CgiPcdConnection.GetListProperty(0);
            m_dataStructVersion = tmpLi.dataStructVersion;
            ushort ind = 0;
            while (true)
            {
                PcdAlarmList tmpPdal;
                try
                {
                    tmpPdal = new PcdAlarmList(this, ind);
                }
                catch (ResponseException e)
                {
                    if (e.Message.Equals("Alarm List not present"))
                    {
                        break;
                    }
                    else
                    {
                        throw (e);
                    }
                }
                a_PcdAlarmListName.Add(tmpPdal.listName, a_PcdAlarmList.Count);
                a_PcdAlarmList.Add(tmpPdal);
                ind++;
            }
        }

        public void RetrieveAlarmsText()
        {
            // The forced scan returns true whenever it completes, so done turns false after its
            // first run. Later lists without a base address are skipped because that single scan
            // fills texts for every list at once.
            bool done = true;
            foreach (PcdAlarmList ctmp in a_PcdAlarmList)
            {
                if (Disposing)
                {
                    return;
                }
                if (ctmp.alarmTextBaseAdr > 0)
                {
                    ctmp.RetrieveAlarmsText();
                }
                else if (done)
                {
                    // Uses fixed credentials for the directory listing.
                    done = !RetrieveAlarmsText("root", "<password>", true);
                }
            }
        }

        public bool RetrieveAlarmsText(string usr, string pwd, bool force)
        {
            List<DirectoryEntry> alldirlines = new List<DirectoryEntry>();
            List<DirectoryEntry> rootdirlines = new List<DirectoryEntry>();
            string content;
            bool done = true;
            
            // regular expression to find an html file
            Regex regHtmlExt = new Regex(@"\.html?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // regular expression to find the PARAM parameter definition for InitPPOASCIIName
            Regex regInitPPOASCIIName = new Regex(@"<PARAM[ \t](.*[ \t])?NAME=((\""InitPPOASCIIName\"")|('InitPPOASCIIName'))[ \t](.*[ \t])?VALUE=((\""[^\r\n\f\\\""]+\"")|('[^\r\n\f\\']+'))([ \t].*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // regular expression to find the PARAM parameter definition for IMASTERHTMLTAGSFILEName
            Regex regIMASTERHTMLTAGSFILEName = new Regex(@"<PARAM[ \t](.*[ \t])?NAME=((\""IMASTERHTMLTAGSFILEName\"")|('IMASTERHTMLTAGSFILEName'))[ \t](.*[ \t])?VALUE=((\""[^\r\n\f\\\""]+\"")|('[^\r\n\f\\']+'))([ \t].*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // regular expression to find the labels 'A.Alarm.$1.MyName_'
            Regex regTextAlarm = new Regex(@"A\.Alarm\.(\w+)\.MyName;PDP,,TEXT\d+,S;", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // With force, only the device scan runs; without it, per-list retrieval runs, and
            // lists without a base address trigger one forced scan.
            if (force)
            {
                done = false;

                // try the crude thing scanning all the directories:
                rootdirlines.AddRange(m_CgiPcdConnection.ReadDirectory("/", usr, pwd));
                // Only directories in the root that contain a WEBPAGES subdirectory contribute
                // entries; listing errors are ignored.
                for (int tmpInt = 0; tmpInt < rootdirlines.Count; tmpInt++)
                {
                    if (rootdirlines[tmpInt].IsDirectory)
                    {
                        try
                        {
                            alldirlines.AddRange(m_CgiPcdConnection.ReadDirectory("/" + rootdirlines[tmpInt].Name + "/WEBPAGES", usr, pwd));
                        }
                        catch
                        {
                        }
                    }
                }
                for (int tmpInt = 0; tmpInt < alldirlines.Count; tmpInt++)
                {
                    if (alldirlines[tmpInt].IsFile && regHtmlExt.IsMatch(alldirlines[tmpInt].Name))
                    {
                        try
                        {
                            // Each page is requested as "/" plus the entry name. Any failure while
                            // handling the page or its referenced files skips just that page.
                            content = m_CgiPcdConnection.SendRequestString("/" + alldirlines[tmpInt].Name);
                            Match m1 = regInitPPOASCIIName.Match(content);
                            Match m2 = regIMASTERHTMLTAGSFILEName.Match(content);
                            // A page is used only when it names both the label file and the text
                            // file.
                            if (m1.Success && m2.Success)
                            {
                                // Group 6 is the quoted VALUE including its quotes; for
                                // VALUE="a.txt" the Substring yields a.txt, which is then
                                // requested as "/a.txt".
                                content = m1.Groups[6].Captures[0].Value;
                                content = content.Substring(1, content.Length - 2);
                                content = m_CgiPcdConnection.SendRequestString("/" + content);
                                // The first file supplies the list names, taken from labels such
                                // as A.Alarm.Pump.MyName;PDP,,TEXT5,S;.
                                var mcAlarmList = regTextAlarm.Matches(content);

                                content = m2.Groups[6].Captures[0].Value;
                                content = content.Substring(1, content.Length - 2);
                                // The second file holds the texts as lines of the form
                                // A.Alarm.<name>.MyName_<n>;<text>.
                                content = m_CgiPcdConnection.SendRequestString("/" + content);

                                int pos;
                                int num;
                                Regex myRegex;
                                MatchCollection mc;
                                foreach (Match m in mcAlarmList)
                                {
                                    // Names found in the label file but not among the loaded lists
                                    // are ignored.
                                    if (a_PcdAlarmListName.TryGetValue(m.Groups[1].Value, out pos))
                                    {
                                        // The list name is escaped before it is built into the
                                        // per-list pattern.
                                        myRegex = new Regex(@"A\.Alarm\." + Regex.Escape(m.Groups[1].Value) + @"\.MyName_(\d+);([^\r\n]+)", RegexOptions.IgnoreCase);
                                        mc = myRegex.Matches(content);
                                        foreach (Match m3 in mc)
                                        {
                                            // Alarm numbers are 1-based: MyName_1 maps to index 0.
                                            // Numbers beyond the list's alarm count are skipped.
                                            num = int.Parse(m3.Groups[1].Value) - 1;
                                            if (num >= 0 && num < a_PcdAlarmList[pos].a_Alarm.Count)
                                            {
                                                a_PcdAlarmList[pos].a_Alarm[num].alarmText = m3.Groups[2].Value.Trim();
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        catch
                        {
                        }
                    }
                }


            }
            else
            {

                // do it the standard way:
                foreach (PcdAlarmList ctmp in a_PcdAlarmList)
                {
                    if (Disposing)
                    {
                        break;
                    }
                    if (ctmp.alarmTextBaseAdr > 0)
                    {
                        // In this branch force is false, so each list does its own retrieval.
                        ctmp.RetrieveAlarmsText(usr, pwd, force);
                    }
                    else if (done)
                    {
                        done = !RetrieveAlarmsText(usr, pwd, true);
                    }
                }
            }
            // True only when a forced scan ran, either directly or as the fallback.
            return !done;
        }


        public void SetAlarmsText(string CSVFileContent)
        {
            // Matches the same label format as the scanned text file. For example,
            // "A.Alarm.Pump.MyName_3; Overheat" sets alarm index 2 of list Pump to "Overheat"
            // after trimming.
            Regex regTextAlarm = new Regex(@"A\.Alarm\.(\w+)\.MyName_(\d+);([^\r\n]+)", RegexOptions.IgnoreCase);
            var mc = regTextAlarm.Matches(CSVFileContent);
            int pos;
            int num;
            foreach (Match m in mc)
            {
                // Unknown list names and out-of-range numbers leave existing texts unchanged.
                if (a_PcdAlarmListName.TryGetValue(m.Groups[1].Value, out pos))
                {
                    num = int.Parse(m.Groups[2].Value) - 1;
                    if (num >= 0 && num < a_PcdAlarmList[pos].a_Alarm.Count)
                    {
                        a_PcdAlarmList[pos].a_Alarm[num].alarmText = m.Groups[3].Value.Trim();
                    }
                }
            }
        }

        public void ScanLists(int force)
        {
            foreach (PcdAlarmList ctmp in a_PcdAlarmList)
            {
                // The force value is passed unchanged to every list; this loop does not check
                // Disposing.
                ctmp.ScanAlarms(force);
            }
        }



    }
}
