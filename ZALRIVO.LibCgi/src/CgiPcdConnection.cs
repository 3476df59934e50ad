using System.Net;
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Net.Sockets;
using ZALRIVO.LibCgi.xx7;
using ZALRIVO.LibCgi.Classic;

namespace ZALRIVO.LibCgi {
    /// <summary>
    /// Provides access to a PCD via CGI. CreateConnection checks the PCD type and
    /// returns the appropriate subclass of this class.
    /// </summary>
    public class CgiPcdConnection
    {
        #region sub-URLs

        /// <summary>
        /// Partlay read PDP's string based cgi
        /// </summary>
        public const string READVAL_CGI = "/cgi-bin/readVal.exe?";

        /// <summary>
        /// Partlay write PDP's string based cgi
        /// </summary>
        public const string WRITEVAL_CGI = "/cgi-bin/writeVal.exe?";

        /// <summary>
        /// Partlay order PDP's string based cgi
        /// </summary>
        public const string ORDERVALUES_CGI = "/cgi-bin/OrderValues.exe?";

        /// <summary>
        /// Partlay read PDP's list string based cgi
        /// </summary>
        public const string READFILE_CGI = "/cgi-bin/ReadFile.exe?";

        /// <summary>
        /// Partlay write PDP's list string based cgi
        /// </summary>
        public const string SETVALUES_CGI = "/cgi-bin/setValues.exe?";

        /// <summary>
        /// Partlay filesytem's make dir, read dir, read file, write file and
        /// delete file based cgi
        /// </summary>
        public const string WEBFTP_CGI = "/cgi-bin/ftp.cgi?";

        /// <summary>
        /// Partlay alarm's string based cgi
        /// </summary>
        public const string ALARM_CGI = "/cgi-bin/alarm.exe?";

        #endregion

        #region Fields and Properties
        private int maxRetries = 0;

        /// <summary>
        /// Gets/Sets the delegate used to receive debug messages. A <c>null</c> reference means no debug
        /// messages are generated.
        /// </summary>
        public DebugMessageHandler DebugHandler { set { this.debugMsgHandler = value; } }

        /// <summary>
        /// Gets the type of the PCD as PcdType
        /// </summary>
        public PcdType PcdType { get { return this.pcdType; } }

        private readonly string pcdUrl;

        /// <summary>
        /// Gets the URL of the PCD's rest interface.
        /// </summary>
        public string PcdUrl { get { return this.pcdUrl; } }

        private readonly PcdType pcdType;

        private readonly Random rand = new Random();

        private IWebProxy proxy;

        /// <summary>
        /// Gets or Sets the IWeb instance used for all HTTP based communcaitons with the PCD.
        /// </summary>
        public IWebProxy Proxy { get { return this.proxy; } set { this.proxy = value; } }

        private int? timeout = null;

        /// <summary>
        /// Gets or sets the timeout to "get"/use for cgi calls (including get/download a file from the pcd)
        /// </summary>
        public int? Timeout { get { return this.timeout; } set { this.timeout = value; } }

        private bool keepAlive = false;

        /// <summary>
        /// Gets or Sets if the http pipe needs to be kept alive after the cgi call or closed
        /// </summary>
        public bool KeepAlive { get { return this.keepAlive; } set { this.keepAlive = value; } }

        /// <summary>
        /// Gets or Sets the number of retries when a CGI call fails
        /// </summary>
        public int Retries { get { return this.maxRetries; } set { this.maxRetries = value; } }

        private DebugMessageHandler debugMsgHandler;
        #endregion

        #region ctor,CreateConnection()
        /// <summary>
        /// Initializes a new instance of the <see cref="CgiPcdConnection"/> class for a specific host
        /// </summary>
        /// <param name="host">IP or Host Name of the PCD</param>
        /// <param name="port">
        /// Http Port of the PCD, if null, dfeault to 80
        /// </param>
        /// <param name="configName">config name</param>
        /// <param name="timeout">timeout</param>
        /// <param name="proxy">The IWeb to use for comunication. 
        /// If a null reference the Sytem.Net.WebRequest default is used.</param>
        protected CgiPcdConnection(String host, int? port, string configName, int? timeout, IWebProxy proxy) {
            this.pcdType = this is Xx7Pcd ? PcdType.Xx7 : PcdType.Classic;
            this.pcdUrl = BuildUrl(host, port, configName);

            if (timeout.HasValue) this.Timeout = timeout.Value;
            if (proxy != null) this.Proxy = proxy;
        }

        /// <summary>
        /// Create to PcdConnection done by reading host and element name
        /// First, will read the element state
        /// classic PCD return No such component found
        /// xx7 return a state value - normal, startup, halt, stop
        /// </summary>
        /// <param name="host">PCD host/IP</param>
        /// <param name="port">PCD port</param>
        /// <param name="configName">Config folder name</param>
        /// <param name="timeout">timeout</param>
        /// <param name="proxy">iweb</param>
        /// <returns>CgiPcdConnection</returns>
        public static CgiPcdConnection CreateConnection(string host, int? port, string configName, int? timeout, IWebProxy proxy) {
            string pcdurl = BuildUrl(host, port, configName);
            pcdurl += CgiPcdConnection.READVAL_CGI + "NT-PLC,State";

            HttpWebResponse res;
            Exception lastError = null;
            for (int i = 0; i < 3; i++) {
                try {
                    HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(pcdurl);
                    httpRequest.KeepAlive = false;
                    if (proxy == null) httpRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    else httpRequest.Proxy = proxy;
                    if (timeout.HasValue) httpRequest.Timeout = timeout.Value;

                    res = (HttpWebResponse)httpRequest.GetResponse();
                    CgiPcdConnection connection;
                    using (StreamReader read = new StreamReader(res.GetResponseStream())) {
                        string result = read.ReadToEnd();
                        if (result.IndexOf("No such component found") >= 0) {
                            //classic
                            connection = new ClassicPcd(host, port, configName, timeout, proxy);
                        } else {
                            //state found - xx7
                            connection = new Xx7Pcd(host, port, configName, timeout, proxy);
                        }
                    }
                    res.Close();
                    return connection;
                } catch (Exception ex) {
                    lastError = ex;
                    continue;
                }
            }//for 3 times

            throw new Exception("Error determining PCD type: " + lastError.Message);
        }

        private static String BuildUrl(String host, Int32? port, string configName) {
            if (port == null) port = 80;
            String url = "http://" + host + ":" + port;
            if (configName != null)
                url += "/" + configName;

            return url;
        }
        #endregion

        #region File read/write
        /// <summary>
        /// Prepares the Firmware download to uBT. 
        /// If this method returns sucessfully, some other application (<em>not part of this library!</em>)
        /// must try to connect using <em>HTTP/1.1</em> to the configuaration
        /// area (<c>/config/config_partlay</c>). The new FW image
        /// can then be downloaded using an HTTP PUT and the corresponding <c>content-range</c> header field.
        /// Download progress can be monitored by reading
        /// PDP16006.<br/>
        /// <strong>DO NOT USE THIS METHOD FOR THE INITIAL HARDWARE TEST!</strong>
        /// </summary>
        /// <exception cref="ResponseException">If FW download failed.</exception>
        public void PrepareFWDownloaduBT() {
            string resp = this.SendRequestString("/cgi-bin/writeVal.exe?NT-uBTerminal,szEnterBooter,s+1");
            if (resp.Length < 1 || resp[0] != '1')
                throw new ResponseException("Starting FW download failed.");
        }

        /// <summary>
        /// Gets a file from the PCD.
        /// </summary>
        /// <param name="filePath">The full Path and FileName</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        /// <returns>A Stream containing the File's contents</returns>
        public Stream GetFile(string filePath, string user, string pass) {
            // sepearte fileName and path name
            string fileName, pathName;
            DirectoryEntry.SplitFilePath(filePath, true, out pathName, out fileName);

            // remove trailing slash from pATHNAME. It is not  needed,except if it 
            // is the root path in which case it is needed.
            if (pathName.EndsWith("/")) pathName = pathName.Substring(0, pathName.Length - 1);

            // Send File
            Stream response;
            try {
                response = this.SendRequest("/cgi-bin/ftp.cgi?get=" + EscapeQueryValue(fileName) + "&pwd=" + EscapeQueryValue(pathName) + "&usr=" + EscapeQueryValue(user) + "," + EscapeQueryValue(pass), "GET");
            } catch (ResponseException ex) {
                CgiPcdConnection.ProcessWebFtpException(ex);
                throw;
            }
            return response;
        }

        /// <summary>
        /// Stores a new file on the PCD.
        /// </summary>
        /// <param name="filePath">The full Path and FileName</param>
        /// <param name="localFile">The local file path.</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        public void PutFile(string filePath, string localFile, string user, string pass) {
            if (localFile == null || !File.Exists(localFile)) throw new ArgumentException("localFile cannot be null and must exist");

            using (FileStream fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read))
                this.PutFile(filePath, fileStream, user, pass);
        }

        /// <summary>
        /// Stores a new file on the PCD.
        /// </summary>
        /// <param name="filePath">The full Path and FileName, in case of a folder as destiation the file name will be kept</param>
        /// <param name="data">A stream supplying the file's contents</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        public void PutFile(string filePath, Stream data, string user, string pass) {
            if (data == null) throw new ArgumentException("Data stream cannot be null");

            // sepearte fileName and path name
            string fileName, pathName;
            DirectoryEntry.SplitFilePath(filePath, true, out pathName, out fileName);

            // Create http stream
            //
            // Boundary can be any value, as long as it is unique concerning the data to be
            // mime encoded. Therefore "the recommended way is to generate a long random
            // number and append it to the string like "--nextpart" or " -=nextpart".
            String boundary = "__boundary" + this.rand.Next();
            MultiPartStream mPartStream = new MultiPartStream(boundary);
            mPartStream.AddTextPart("pwd", pathName);
            mPartStream.AddTextPart("usr", user + "," + pass);
            mPartStream.AddFilePart("file", fileName, data);

            if (this.debugMsgHandler != null)
                this.debugMsgHandler(Importance.Low, "Putting File: {0}, Size: {1}, Usr: {2}, Pass: {3}, Pwd: {4}", fileName, data.Length, user, "****", pathName);
            String contentType = "multipart/form-data; boundary=" + boundary;
            this.SendRequest(CgiPcdConnection.WEBFTP_CGI.Substring(0, CgiPcdConnection.WEBFTP_CGI.Length - 1), "POST", contentType, null, mPartStream).Close();
        }

        /// <summary>
        /// Deletes a file on the PCD.
        /// </summary>
        /// <param name="filePath">The full Path and FileName</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        public void DeleteFile(string filePath, string user, string pass) {
            // sepearte fileName and path name
            string fileName, pathName;
            DirectoryEntry.SplitFilePath(filePath, true, out pathName, out fileName);
            // Send File
            try {
                this.SendRequest("/cgi-bin/ftp.cgi?del=" + EscapeQueryValue(fileName) + "&pwd=" + EscapeQueryValue(pathName) + "&usr=" + EscapeQueryValue(user) + "," + EscapeQueryValue(pass), "GET").Close();
            } catch (ResponseException ex) {
                CgiPcdConnection.ProcessWebFtpException(ex);
            }
        }
        #endregion

        #region Directory Methods
        /// <summary>
        /// Reads the content of a directory on the PCD.
        /// </summary>
        /// <param name="dirPath">The full Path and dir name</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        /// <returns>DirectoryEntries array</returns>
        public DirectoryEntry[] ReadDirectory(string dirPath, string user, string pass) {
            // sepearte fileName and path name
            string fileName, pathName;
            DirectoryEntry.SplitFilePath(dirPath, false, out pathName, out fileName);

            // Send Dir
            Stream response;
            try {
                response = this.SendRequest("/cgi-bin/ftp.cgi?dir&pwd=" + EscapeQueryValue(dirPath) + "&usr=" + EscapeQueryValue(user) + "," + EscapeQueryValue(pass), "GET");

                // Parse result
                List<DirectoryEntry> ret = new List<DirectoryEntry>();
                using (StreamReader rr = new StreamReader(response)) {
                    string line;
                    while ((line = rr.ReadLine()) != null) {
                        if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.Low, "Line Response: '{0}'", line);
                        string[] arr = line.Split(',');
                        if ((dirPath == "/" ? arr.Length != 3 : arr.Length != 4) || (arr[0] != "d" && arr[0] != "f"))
                            throw new ResponseException("Got invalid response form PCD");
                        try {
                            bool isDir = arr[0] == "d";
                            string name = arr[1];
                            long size = long.Parse(arr[2]);
                            WebFtpUserId usrId;
                            if (arr.Length == 3)
                                usrId = WebFtpUserId.NOUSER;
                            else
                                usrId = (WebFtpUserId)Enum.Parse(typeof(WebFtpUserId), arr[3], true);

                            if (isDir)
                                ret.Add(DirectoryEntry.CreateDirectoryEntry(pathName + fileName + "/" + name, usrId));
                            else
                                ret.Add(DirectoryEntry.CreateFileEntry(pathName + fileName + "/" + name, size, usrId));
                        } catch {
                            throw new ResponseException("Got invalid response form PCD");
                        }
                    }
                }
                return ret.ToArray();
            } catch (ResponseException ex) {
                if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.High, "Message: '{0}'", ex.Message);
                CgiPcdConnection.ProcessWebFtpException(ex);
                throw;
            }
        }

        /// <summary>
        /// Create a a directory on the PCD.
        /// </summary>
        /// <param name="dirPath">The full Path and dir name</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        public void CreateDirectory(string dirPath, string user, string pass) {
            if (dirPath == null) throw new ArgumentException("dirPath cannot be null");
            if (dirPath == "/") throw new ArgumentException("The root directory cannot be created");

            // sepearte fileName and path name
            string fileName, pathName;
            DirectoryEntry.SplitFilePath(dirPath, false, out pathName, out fileName);

            // Send Dir
            try {
                this.SendRequest("/cgi-bin/ftp.cgi?mkdir=" + EscapeQueryValue(fileName) + "&pwd=" + EscapeQueryValue(pathName) + "&usr=" + EscapeQueryValue(user) + "," + EscapeQueryValue(pass), "GET").Close();
            } catch (ResponseException ex) {
                CgiPcdConnection.ProcessWebFtpException(ex);
            }
        }

        /// <summary>
        /// Deletes a directory on the PCD. The dir must be empty.
        /// </summary>
        /// <param name="dirPath">The full Path and dir name</param>
        /// <param name="user">the user</param>
        /// <param name="pass">users password</param>
        public void DeleteDirectory(string dirPath, string user, string pass) {
            if (dirPath == null) throw new ArgumentException("dirPath cannot be null");
            if (dirPath == "/") throw new ArgumentException("The root directory cannot be removed");


            // sepearte fileName and path name
            string fileName, pathName;
            DirectoryEntry.SplitFilePath(dirPath, false, out pathName, out fileName);

            // Send Dir
            try {
                this.SendRequest("/cgi-bin/ftp.cgi?rmdir=" + EscapeQueryValue(fileName) + "&pwd=" + EscapeQueryValue(pathName) + "&usr=" + EscapeQueryValue(user) + "," + EscapeQueryValue(pass), "GET").Close();
            } catch (ResponseException ex) {
                CgiPcdConnection.ProcessWebFtpException(ex);
            }
        }

        #endregion

        #region Filesystem Management
        /// <summary>
        /// Reads the status of the device used for the given filesystem.
        /// </summary>
        /// <param name="fileSystem">The filesystem whose device's state should be read.</param>
        /// <returns>The device's state.</returns>
        public DeviceStatus GetDeviceStatus(FileSystemName fileSystem) {
            int fsIndex = (int)fileSystem;
            string respStr = this.SendRequestString("/cgi-bin/readVal.exe?NT-FileSys,DeviceStatus[" + fsIndex + "]");
            respStr = respStr.ToLower(CultureInfo.InvariantCulture);
            if (respStr.IndexOf("not mounted") >= 0) return DeviceStatus.NotMounted;
            if (respStr.IndexOf("mounted ok") >= 0) return DeviceStatus.Mounted;
            if (respStr.IndexOf("mounted with error") >= 0) return DeviceStatus.MountedWithErrors;
            throw new ResponseException("Received invalid answer from PCD");
        }

        /// <summary>
        /// Gets the state of the last action (Formatting, Compresing - not both at the same time) done
        /// on the filesystem
        /// </summary>
        /// <param name="fileSystem">Filesytem</param>
        /// <returns>The status of the last action.</returns>
        public ActionStatus GetActionStatus(FileSystemName fileSystem) {
            int fsIndex = (int)fileSystem;
            string respStr = this.SendRequestString("/cgi-bin/readVal.exe?NT-FileSys,DeviceActionStatus[" + fsIndex + "]");
            respStr = respStr.ToLower(CultureInfo.InvariantCulture);
            if (respStr.IndexOf("action not started") >= 0) return ActionStatus.NotStarted;
            if (respStr.IndexOf("compressing") >= 0) return ActionStatus.Compressing;
            if (respStr.IndexOf("formatting") >= 0) return ActionStatus.Formatting;
            if (respStr.IndexOf("finished ok") >= 0) return ActionStatus.FinishedOk;
            if (respStr.IndexOf("finished with error") >= 0) return ActionStatus.FinishedError;
            if (respStr.IndexOf("not executed") >= 0) return ActionStatus.NotExecuted;
            if (respStr.IndexOf("undefined") >= 0) return ActionStatus.Undefined;
            if (respStr.IndexOf("busy") >= 0) return ActionStatus.DeviceBusy;
            throw new ResponseException("Received invalid answer from PCD");
        }

        /// <summary>
        /// Gets the size (in bytes) of the block used for the given filesystem.
        /// </summary>
        /// <param name="fileSystem">The filesystem name.</param>
        /// <returns>The size of the block in bytes.</returns>
        public int GetBlockSize(FileSystemName fileSystem) {
            int fsIndex = (int)fileSystem;
            string respStr = this.SendRequestString("/cgi-bin/readVal.exe?NT-FileSys,DeviceBlockSize[" + fsIndex + "]");
            respStr = respStr.ToLower(CultureInfo.InvariantCulture);
            try {
                respStr = respStr.Substring(respStr.LastIndexOf(':') + 1).Trim();
                return int.Parse(respStr);
            } catch {
                throw new ResponseException("Received invalid answer from PCD");
            }
        }

        /// <summary>
        /// Sets the size (in bytes) of the block used for the given filesystem.
        /// </summary>
        /// <param name="fileSystem">The filesystem name.</param>
        /// <param name="blockSize">The block size in bytes. Must be a multiple of 16</param>
        public void SetBlockSize(FileSystemName fileSystem, int blockSize) {
            int fsIndex = (int)fileSystem;
            this.SendRequestString("/cgi-bin/writeVal.exe?NT-FileSys,DeviceReqBlockSize[" + fsIndex + "]+" + blockSize);
        }

        /// <summary>
        /// Gets the size (in bytes) of the device on which the given filesystem is stored.
        /// </summary>
        /// <param name="fileSystem">The filesystem name.</param>
        /// <returns>The device size in bytes.</returns>
        public long GetDeviceSize(FileSystemName fileSystem) {
            int fsIndex = (int)fileSystem;
            string respStr = this.SendRequestString("/cgi-bin/readVal.exe?NT-FileSys,DeviceSize[" + fsIndex + "]");
            respStr = respStr.ToLower(CultureInfo.InvariantCulture);
            try {
                respStr = respStr.Substring(respStr.LastIndexOf(':') + 1).Trim();
                return long.Parse(respStr);
            } catch {
                throw new ResponseException("Received invalid answer from PCD");
            }
        }

        /// <summary>
        /// Formats the given  filesystem
        /// </summary>
        /// <param name="fileSystem">The file system.</param>
        /// <param name="force">if set to <c>true</c> forces the formatting.</param>
        /// <exception cref="ActionException">If formatting failed.</exception>
        public void FormatFileSystem(FileSystemName fileSystem, bool force) {
            // Roll Over previous action if any
            int fsIndex = (int)fileSystem;
            while (this.GetActionStatus(fileSystem) != ActionStatus.NotStarted) {
                Thread.Sleep(300);
            }
            this.SendRequestString("/cgi-bin/writeVal.exe?NT-FileSys,StartDeviceFormatting[" + fsIndex + "]+" + (force ? "2" : "1"));

            // Wait until action completes
            ActionStatus res;
            while ((res = this.GetActionStatus(fileSystem)) == ActionStatus.Formatting) {
                Thread.Sleep(500);
            }
            if (res != ActionStatus.FinishedOk) {
                if (res == ActionStatus.NotStarted) {
                    // If the action has been completed already, there is no way of finding out
                    // the result but by accessing the device. If it is accessed (e.g. mounted), it
                    // will tell us the result.
                    try {
                        DeviceStatus devStatus = this.GetDeviceStatus(fileSystem);
                        if (devStatus == DeviceStatus.Mounted) return;
                    } catch { /* Nothing to do */ }
                }

                // Return error
                throw new ActionException("Formatting failed", res);
            }
        }

        /// <summary>
        /// Compresses the given filesystem.
        /// </summary>
        /// <param name="fileSystem">The filesystem name.</param>
        /// <exception cref="ActionException">If compression failed.</exception>
        public void CompressFileSystem(FileSystemName fileSystem) {
            // Roll Over previous action if any
            int fsIndex = (int)fileSystem;
            while (this.GetActionStatus(fileSystem) != ActionStatus.NotStarted) {
                Thread.Sleep(300);
            }
            this.SendRequestString("/cgi-bin/writeVal.exe?NT-FileSys,StartDeviceCompression[" + fsIndex + "]+1");

            // Wait until action completes
            ActionStatus res;
            while ((res = this.GetActionStatus(fileSystem)) == ActionStatus.Compressing) {
                Thread.Sleep(500);
            }
            if (res != ActionStatus.FinishedOk) {
                if (res == ActionStatus.NotStarted) {
                    // If the action has been completed already, there is no way of finding out
                    // the result but by accessing the device. If it is accessed (e.g. mounted), it
                    // will tell us the result.
                    try {
                        DeviceStatus devStatus = this.GetDeviceStatus(fileSystem);
                        if (devStatus == DeviceStatus.Mounted) return;
                    } catch { /* Nothing to do */ }
                }

                // Return error
                throw new ActionException("Compressing failed", res);
            }
        }

        #endregion

        #region Error/Status Handler
        /// <summary>
        /// Processes the web FTP exception depending on the http status
        /// </summary>
        /// <param name="e">e</param>
        private static void ProcessWebFtpException(Exception e) {
            WebException webEx = e.InnerException as WebException;
            if (webEx == null) throw e;

            HttpWebResponse hResp = webEx.Response as HttpWebResponse;
            if (hResp == null) throw e;

            switch (hResp.StatusCode) {
            case HttpStatusCode.BadRequest:
                throw new ResponseException("Request syntax error or missig GID, GAC or Group.", webEx);
            case HttpStatusCode.Forbidden:
                throw new ResponseException("The provided GAC is not allowed to perform the selected action.", webEx);
            case HttpStatusCode.ServiceUnavailable:
                throw new ResponseException("The requested action can currently not be run. System is busy.", webEx);
            }

            // If no match was found above, return the whole exception.
            throw e;
        }

        /// <summary>
        /// Gets the state of the PLC running on the PCD.
        /// </summary>
        /// <returns>The state of the PLC.</returns>
        public virtual PlcState GetPlcState() {
            string strState = this.GetStatusStringElem(2).ToUpper(CultureInfo.InvariantCulture);
            switch (strState) {
            case "RUN": return PlcState.Run;
            case "HALT": return PlcState.Halt;
            case "STOP": return PlcState.Stop;
            default: return PlcState.Unknown;
            }
        }

        /// <summary>
        /// Sets the state of the PLC running on the PCD.
        /// </summary>
        /// <param name="state">The desired state.</param>
        public virtual void SetPlcState(PlcState state) {
            throw new NotSupportedException("The PCD doesn't support changing the PLC's state");
        }

        /// <summary>
        /// Gets the Firmware version of the PCD.
        /// </summary>
        /// <returns>The PCD's firmware version.</returns>
        /// <remarks><b>Be careful: the meaning of the version strings is not well documented and is different between
        /// different revisions of the PCD's hardware.</b></remarks>
        public string GetFirmwareVersion() {
            return this.GetStatusStringElem(1);
        }

        /// <summary>
        /// Gets the pcd type.
        /// </summary>
        public string GetPcdType() {
            return this.GetStatusStringElem(0);
        }

        private string GetStatusStringElem(int pos) {
            string respStr = this.SendRequestString("/cgi-bin/readVal.exe?PDP,,STATUS,s");
            string[] respElems = respStr.Split(new char[] { ' ' });
            int i = -1;
            foreach (string elem in respElems) {
                if (!string.IsNullOrEmpty(elem)) ++i;
                if (i == pos)
                    return elem;
            }
            return respElems[pos];
        }
        #endregion

        #region Open a webresource
        /// <summary>
        /// Opens a stream to an HTML resource on the PCD (e.g. /status.html)
        /// </summary>
        /// <param name="resourceName">Resource to open</param>
        /// <returns>The opened HTTP response Stream</returns>
        public Stream GetWebResource(String resourceName) {
            return this.SendRequest(resourceName, "GET");
        }
        #endregion

        #region Alarm Local
        /// <summary>
        /// Returns the internal identifier for listName. If it is the first
        /// time, the list is created.
        /// </summary>
        /// <param name="listName">Name of the alarm list</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>listID</returns>
        public ushort GetListID(string listName) {
            string listIDStr = "open&" + listName;

            listIDStr = SendRequestString(CgiPcdConnection.ALARM_CGI + listIDStr, "GET");

            int listID;
            try {
                listID = int.Parse(listIDStr);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(listIDStr, ex));
            }

            AlarmCgiError(listID, listIDStr);
            return (ushort)listID;
        }

        /// <summary>
        /// Returns status of list and nbr of alarm
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>status</returns>
        public uint GetListStatus(ushort listID) {
           String listIDStr = listID + "&sta";

            listIDStr = SendRequestString(CgiPcdConnection.ALARM_CGI + listIDStr, "GET");

            long listStatus;
            try {
                listStatus = Int64.Parse(listIDStr, NumberStyles.Integer);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(listIDStr, ex));
            }
            AlarmCgiError((int)listStatus, listIDStr);
            return (uint)listStatus;
        }

        /// <summary>
        /// Returns static configrations of the alarm list
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>alarm list configurations</returns>
        public AlarmList GetListProperty(ushort listID) {
            string listPropertyStr = listID + "&cfg";
            int listPropertyTest;

            listPropertyStr = SendRequestString(CgiPcdConnection.ALARM_CGI + listPropertyStr, "GET");

            string[] listPropertyTab = listPropertyStr.Split(new char[] { ';' });

            try {
                listPropertyTest = int.Parse(listPropertyTab[0]);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(listPropertyStr, ex));
            }
            AlarmCgiError(listPropertyTest, listPropertyStr);
            if (listPropertyTab.Length >= 10) {
                AlarmList list = default(AlarmList);
                list.dataStructVersion = listPropertyTab[0];
                list.listName = listPropertyTab[1];
                try {
                    list.historyEnable = UInt16.Parse(listPropertyTab[2]);
                    list.autoRemoveMode = UInt16.Parse(listPropertyTab[3]);
                    list.contraintRemoveMode = UInt16.Parse(listPropertyTab[4]);
                    list.nbrAlarm = UInt16.Parse(listPropertyTab[5]);
                    list.alarmTextBaseAdr = UInt16.Parse(listPropertyTab[6]);
                    list.maxItemHistory = UInt16.Parse(listPropertyTab[7]);
                    list.currentItemHistorySize = UInt16.Parse(listPropertyTab[8]);
                    list.retrievableAlarmSize = UInt16.Parse(listPropertyTab[9]);
                } catch (Exception ex) {
                    throw new ResponseException("Unknow Data Version Structure", new Exception(listPropertyStr, ex));
                }
                return list;
            } else {
                throw new ResponseException("Unknow Data Version Structure", new Exception(listPropertyStr));
            }
        }

        /// <summary>
        /// Return current alarms of a list
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="alarmID">Alarm_ID of the alarm, 0 if all alarms</param>
        /// <param name="filter">filter = 0, incomming only; filter = 1, going only; filter = 2, incomming and going</param>
        /// <param name="sort">sort = 0, from the most recent to the oldest; sort = 1, from the oldest to the most recent</param>
        /// <param name="retrieveSize">Number of lines to retrieve, 0 for all</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>AlarmCurrent</returns>
        public AlarmCurrent[] GetCurrentAlarms(ushort listID, ushort alarmID, ushort filter, ushort sort, ushort retrieveSize) {
            string[] currentAlarmsTab;
            AlarmCurrent currentAlarm;
            List<AlarmCurrent> currentAlarmsList = new List<AlarmCurrent>();

            string cgiReturn = listID + "&lbk&def&" + alarmID + "," + retrieveSize + "," + filter + "," + sort;
            cgiReturn = SendRequestString(CgiPcdConnection.ALARM_CGI + cgiReturn, "GET");
            cgiReturn = cgiReturn.Replace("\n", "");
            char[] stringSeparator = { '\r' };
            string[] currentAlarmsLine = cgiReturn.Split(stringSeparator);
            foreach (string currentAlarmLine in currentAlarmsLine) {
                char[] separator = { ';' };
                currentAlarmsTab = currentAlarmLine.Split(separator);
                if (currentAlarmsTab.Length >= 6) {
                    currentAlarm = new AlarmCurrent();
                    try {
                        currentAlarm.alarmID = UInt16.Parse(currentAlarmsTab[0]);
                        currentAlarm.counter = UInt16.Parse(currentAlarmsTab[1]);
                        long time = System.Int64.Parse(currentAlarmsTab[2], NumberStyles.AllowHexSpecifier);
                        currentAlarm.timeOn = (Int64)time * 10000000L; //time_t 100 nanosecs
                        time = System.Int64.Parse(currentAlarmsTab[3], NumberStyles.AllowHexSpecifier);
                        currentAlarm.timeOff = (Int64)time * 10000000L; //time_t 100 nanosecs
                        currentAlarm.acknowledge = currentAlarmsTab[4].Equals("1");
                        currentAlarm.histItemID = UInt16.Parse(currentAlarmsTab[5]);
                    } catch (Exception ex) {
                        throw new ResponseException("Unknow Data Version Structure", new Exception(cgiReturn, ex));
                    }
                    currentAlarm.cgiResult = true;
                    currentAlarmsList.Add(currentAlarm);
                } else {
                    if (currentAlarmsTab[0].Equals("End")) {
                        currentAlarm = new AlarmCurrent();
                        currentAlarm.cgiResult = false;
                        currentAlarmsList.Add(currentAlarm);
                        //end of table
                        break;
                    }

                    if (currentAlarmsTab[0].Trim().Equals("Done")) {
                        break;
                    }

                    int listID_test;
                    try {
                        listID_test = int.Parse(currentAlarmsTab[0]);
                    } catch (Exception ex) {
                        throw new ResponseException("Unknow Data Version Structure", new Exception(cgiReturn, ex));
                    }
                    AlarmCgiError(listID_test, cgiReturn);
                    //should not happend
                    throw new ResponseException("Unknow Data Version Structure", new Exception(cgiReturn));
                }
            }
            return currentAlarmsList.ToArray();
        }

        /// <summary>
        /// Return alarm history of a list
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="histItemID">histItemID of the item history, 0 if all items</param>
        /// <param name="retrieveSize">Number of lines to retrieve, 0 for all</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>AlarmHistory</returns>
        public AlarmHistory[] GetHistoryAlarms(ushort listID, ushort histItemID, int retrieveSize) {
            string[] historyAlarmsTab;
            AlarmHistory historyAlarm;
            List<AlarmHistory> historyAlarmsList = new List<AlarmHistory>();

            string cgiReturn = listID + "&lbk&his&" + histItemID + "," + retrieveSize;
            cgiReturn = SendRequestString(CgiPcdConnection.ALARM_CGI + cgiReturn, "GET");
            cgiReturn = cgiReturn.Replace("\n", "");
            char[] stringSeparator = { '\r' };
            string[] historyAlarmsLine = cgiReturn.Split(stringSeparator);
            foreach (string historyAlarmLine in historyAlarmsLine) {
                char[] separator = { ';' };
                historyAlarmsTab = historyAlarmLine.Split(separator);
                if (historyAlarmsTab.Length >= 6) {
                    historyAlarm = new AlarmHistory();
                    try {
                        historyAlarm.lineNbr = UInt16.Parse(historyAlarmsTab[0]);
                        historyAlarm.histItemID = UInt16.Parse(historyAlarmsTab[1]);
                        historyAlarm.alarmID = UInt16.Parse(historyAlarmsTab[2]);
                        long time = System.Int64.Parse(historyAlarmsTab[3], NumberStyles.AllowHexSpecifier);
                        historyAlarm.timerOn = (Int64)time * 10000000L; //time_t 100 nanosecs
                        time = System.Int64.Parse(historyAlarmsTab[4], NumberStyles.AllowHexSpecifier);
                        historyAlarm.timerOff = (Int64)time * 10000000L; //time_t 100 nanosecs
                    } catch (Exception ex) {
                        throw new ResponseException("Unknow Data Version Structure", new Exception(cgiReturn, ex));
                    }
                    historyAlarm.acknowledge = historyAlarmsTab[5].Equals("1");
                    historyAlarm.cgiResult = true;
                    historyAlarmsList.Add(historyAlarm);
                } else {
                    if (historyAlarmsTab[0].Equals("End")) {
                        historyAlarm = new AlarmHistory();
                        historyAlarm.cgiResult = false;
                        historyAlarmsList.Add(historyAlarm);
                        //end of table
                        break;
                    }

                    if (historyAlarmsTab[0].Trim().Equals("Done")) {
                        break;
                    }

                    int listID_test;
                    try {
                        listID_test = int.Parse(historyAlarmsTab[0]);
                    } catch (Exception ex) {
                        throw new ResponseException("Unknow Data Version Structure", new Exception(cgiReturn, ex));
                    }
                    AlarmCgiError(listID_test, cgiReturn);
                    //should not happend
                    throw new ResponseException("Unknow Data Version Structure", new Exception(cgiReturn));
                }
            }
            return historyAlarmsList.ToArray();
        }

        /// <summary>
        /// Set acknowledge for alarms
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="alarmID">Alarm_ID of the item, 0 for all items</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>exception if cgi error</returns>
        public bool SetCurrentAlarmAcknowledge(ushort listID, ushort alarmID) {
            int listID_test;

            string retCGI = listID + "&ack&def&";
            if (alarmID != 0) retCGI += "type&" + alarmID;
            else retCGI += "list";

            retCGI = SendRequestString(CgiPcdConnection.ALARM_CGI + retCGI, "GET");
            if (retCGI.Trim().Equals("Done")) {
                return true;
            }

            try {
                listID_test = int.Parse(retCGI);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI, ex));
            }
            AlarmCgiError(listID_test, retCGI);

            //should not happend
            throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI));
        }

        /// <summary>
        /// Set acknowledge for history
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="alarmID">Alarm_ID of the item, 0 for all alarms</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>exception if cgi error</returns>
        public bool SetAlarmHistoryAcknowledge(ushort listID, ushort alarmID) {
            int listID_test;

            string retCGI = listID + "&ack&his&";
            if (alarmID != 0) retCGI += "type&" + alarmID;
            else retCGI += "list";

            retCGI = SendRequestString(CgiPcdConnection.ALARM_CGI + retCGI, "GET");

            if (retCGI.Trim().Equals("Done")) {
                return true;
            }

            try {
                listID_test = int.Parse(retCGI);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI, ex));
            }
            AlarmCgiError(listID_test, retCGI);

            //should not happend
            throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI));
        }

        /// <summary>
        /// Set acknowledge for an history item
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="histItemID">Item_History_ID of the item, 0 for all items</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>exception if cgi error</returns>
        public bool SetAlarmHistoryItemAcknowledge(ushort listID, ushort histItemID) {
            int listID_test;

            string retCGI = listID + "&ack&his&";
            if (histItemID != 0) retCGI += "item&" + histItemID;
            else retCGI += "list";

            retCGI = SendRequestString(CgiPcdConnection.ALARM_CGI + retCGI, "GET");

            if (retCGI.Trim().Equals("Done")) {
                return true;
            }

            try {
                listID_test = int.Parse(retCGI);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI, ex));
            }
            AlarmCgiError(listID_test, retCGI);
            //should not happend
            throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI));
        }

        /// <summary>
        /// Delete current alarm for a list
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="alarmID">Alarm_ID of the alarm, 0 for all alarms</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>exception if cgi error</returns>
        public bool DeleteCurrentAlarm(ushort listID, ushort alarmID) {
            int listID_test;

            string retCGI = listID + "&del&def&";
            if (alarmID != 0) retCGI += "type&" + alarmID;
            else retCGI += "list";

            retCGI = SendRequestString(CgiPcdConnection.ALARM_CGI + retCGI, "GET");

            if (retCGI.Trim().Equals("Done")) {
                return true;
            }
            try {
                listID_test = int.Parse(retCGI);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI, ex));
            }
            AlarmCgiError(listID_test, retCGI);
            //should not happend
            throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI));
        }

        /// <summary>
        /// Delete all alarm history for a list
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="alarmID">Alarm_ID of the item, 0 for all items</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>exception if cgi error</returns>
        public bool DeleteAlarmHistory(ushort listID, ushort alarmID) {
            int listID_test;

            string retCGI = listID + "&del&his&";
            if (alarmID != 0) retCGI += "type&" + alarmID;
            else retCGI += "list";

            retCGI = SendRequestString(CgiPcdConnection.ALARM_CGI + retCGI, "GET");

            if (retCGI.Trim().Equals("Done")) {
                return true;
            }

            try {
                listID_test = int.Parse(retCGI);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI, ex));
            }
            AlarmCgiError(listID_test, retCGI);
            //should not happend
            throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI));
        }

        /// <summary>
        /// Delete an history item
        /// </summary>
        /// <param name="listID">list Id given by GetListID</param>
        /// <param name="histItemID">Item_History_ID of the item, 0 for all items</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>exception if cgi error</returns>
        public bool DeleteAlarmHistoryItem(ushort listID, ushort histItemID) {
            int listID_test;

            string retCGI = listID + "&del&his&";
            if (histItemID != 0) retCGI += "item&" + histItemID;
            else retCGI += "list";

            retCGI = SendRequestString(CgiPcdConnection.ALARM_CGI + retCGI, "GET");

            if (retCGI.Trim().Equals("Done")) {
                return true;
            }

            try {
                listID_test = int.Parse(retCGI);
            } catch (Exception ex) {
                throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI, ex));
            }
            AlarmCgiError(listID_test, retCGI);
            //should not happend
            throw new ResponseException("Unknow Data Version Structure", new Exception(retCGI));
        }

        private static void AlarmCgiError(int CgiError, string cgiReturn) {
            if (CgiError < 0) {
                switch (CgiError) {
                case -1:
                    throw new ResponseException("Alarm Database call failed");
                case -2:
                    throw new ResponseException("Alarm List not present");
                case -3:
                    throw new ResponseException("Alarm List full");
                case -4:
                    throw new ResponseException("Alarm ID out of range");
                case -5:
                    throw new ResponseException("Empty History");
                case -6:
                    throw new ResponseException("Alarm ID not found");
                case -7:
                    throw new ResponseException("No more data to read, empty response");
                case -8:
                    throw new ResponseException("Alarm data base could not lock access");
                case -9:
                    throw new ResponseException("Alarm data base could not be open");
                case -10:
                    throw new ResponseException("Memory address definition/history not resolved");
                case -11:
                    throw new ResponseException("Alarm data base creation failed");
                case -12:
                    throw new ResponseException("No enough memory");
                case -13:
                    throw new ResponseException("No history define");
                case -14:
                    throw new ResponseException("Delete command was blocked");
                case -50:
                    throw new ResponseException("CGI call failed");
                case -51:
                    throw new ResponseException("Sysntax error");
                default:
                    throw new ResponseException("Error Unknow '" + cgiReturn + "'");
                }
            }
        }
        #endregion
        #region read/write PDP

        /// <summary>
        /// Writes a variable on the PCD using the specialized CGI script. 
        /// </summary>
        /// <param name="pdp">Process Data.</param>
        /// <param name="value">Value in PCD's string representation.</param>
        public void WriteValue(IPdp pdp, string value) {
            String response = this.SendRequestString(CgiPcdConnection.WRITEVAL_CGI + pdp.Tag + "+" + HttpUtility.UrlEncodeUnicode(value));
        }

        /// <summary>
        /// Reads the value of a PDP via CGI.
        /// </summary>
        /// <param name="pdp">Process Data.</param>
        /// <returns>
        /// An object representing the value that was read.
        /// </returns>
        public Object ReadValue(IPdp pdp) {
            string response = this.SendRequestString(CgiPcdConnection.READVAL_CGI + pdp.Tag);
            return pdp.Parse(response);
        }

        /// <summary>
        /// Creates a List in PCD with 1000
        /// Select read or write according to PDP; R or RW
        /// </summary>
        /// <param name="pdps">IPdp[]</param>
        /// <param name="listName">PLC list unique name</param>
        /// <exception cref="ArgumentException">If PDP array is null or list has not at least one entry</exception>
        /// <exception cref="ArgumentException">If list name is null or empty</exception>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        public void OrderValues(IPdp[] pdps, string listName) {
            if (pdps == null || pdps.Length == 0)
                throw new ArgumentException("PDP array must contain at least one entry");

            foreach (IPdp pdp in pdps) {
                if (pdp.PcdType != this.PcdType)
                    throw new ArgumentException("PDP of wrong PCD type in PDP list. " + pdp.Tag + " is of type " + pdp.PcdType);
                if (pdp.Count != 1)
                    throw new ArgumentException("Only one element per PDP is allowed " + pdp.Tag);
            }

            if (string.IsNullOrEmpty(listName))
                throw new ArgumentException("listName must have a length of at least one character");

            {
                StringBuilder request = new StringBuilder();
                request.Append(CgiPcdConnection.ORDERVALUES_CGI);
                request.Append(listName);
                request.Append("+dummy+");
                request.Append("1000");

                foreach (IPdp pdp in pdps) {
                    request.Append("+" + pdp.Tag);
                }
                string response = this.SendRequestString(request.ToString());

                if (response != "Done.")
                    throw new ResponseException("Invalid response from PCD. Expected 'Done.' received: '" + response + "'");
            }
        }

        /// <summary>
        /// Reads a list defined by OrderValues (cgi)
        /// </summary>
        /// <param name="pdps">PDPs to read</param>
        /// <param name="listName">name of list defined</param>
        /// <exception cref="ArgumentException">If pdp array is null or empty</exception>
        /// <exception cref="ArgumentException">If the list name is null or empty</exception>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>If the PDP type is PT_STRING an instance of string is returned,
        /// if the PDP type is PT_INT32 or PT_FLOAT an instance of signed integer (System.Int32)
        /// or a float is returned, depending on the actual data received.
        /// </returns>
        public object[] ReadValues(IPdp[] pdps, string listName) {
            if (pdps == null || pdps.Length == 0)
                throw new ArgumentException("PDP array must contain at least one PDP");
            if (listName == null || listName.Trim() == "")
                throw new ArgumentException("listName must consist of atleast one character");

            {
                String response = SendRequestString(CgiPcdConnection.READFILE_CGI + listName);
                String[] lines = response.Split(new char[] { '\n' });

                if (pdps.Length != lines.Length - 1)
                    throw new ResponseException("The PCD returned a list with " + (lines.Length - 1) + " values but a list with " + pdps.Length + " values was requested.");

                object[] ret = new object[pdps.Length];
                for (int i = 0; i < pdps.Length; i++) {
                    int pos = lines[i].IndexOf('=');
                    if (pos == -1)
                        throw new ResponseException("Invalid response form PCD. No '=' found in answer string. " + lines[i]);

                    String strVal = lines[i].Substring(pos + 1);
                    try {
                        ret[i] = pdps[i].Parse(strVal);
                    } catch (Exception ex) {
                        throw new ResponseException("Could parse " + pdps[i].Media + " Value. Got '" + strVal + "' from PCD.", ex);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Writes a list using setvalues (cgi)
        /// </summary>
        /// <param name="pdps">list of pdps to set</param>
        /// <param name="vals">list of values corresponding to the previous pdp list</param>
        /// <exception cref="ArgumentException">If any of the arrays is null or empty, or if both arrays do not have the same length</exception>
        public void SetValues(IPdp[] pdps, object[] vals) {
            if (pdps == null) throw new ArgumentException("Array with PDPs connot be null");
            if (vals == null) throw new ArgumentException("Array with values connot be null");
            if (pdps.Length != vals.Length) throw new ArgumentException("Array with PDPs must have the same element count as the array with the values.");
            if (pdps.Length == 0) throw new ArgumentException("Array with pdps must contain at least one PDP.");

            StringBuilder resender = new StringBuilder();
            resender.Append(CgiPcdConnection.SETVALUES_CGI);

            for (int i = 0; i < pdps.Length; i++) {
                if (pdps[i] == null) throw new ArgumentException("PDP array contains null element at index " + i);
                if (vals[i] == null) throw new ArgumentException("Values array contains null element at index " + i);

                resender.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}", pdps[i].Tag, HttpUtility.UrlEncodeUnicode(vals[i].ToString()));
                if (i < pdps.Length - 1) resender.Append("&");
            }
            String response = this.SendRequestString(resender.ToString());

            if (!response.Trim().TrimEnd('.').Equals("Done"))
                throw new ResponseException("Invalid response from PCD. Expected 'Done.' received: '" + response + "'");
        }
        #endregion

        #region Communication methods
        /// <summary> 
        /// Sends an HTTP GET request to the PCD. The method checks the response from the PCD for errors.
        /// The response is NOT parsed.
        /// </summary>		
        /// <param name="request">The data to send - this data is appended to the PCD's URL
        /// </param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>The PCD's response</returns>
        public string SendRequestString(string request) {
            return this.SendRequestString(request, null);
        }

        /// <summary>
        /// Sends an HTTP Method request to the PCD.
        /// </summary>
        /// <param name="request">The data to send - this data is appended to the PCD's URL</param>
        /// <param name="method">HTTP Method</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>The PCD's response</returns>
        protected string SendRequestString(string request, string method) {
            {
                StringBuilder respBuffer = new StringBuilder();
                using (Stream response = this.SendRequest(request, method)) {
                    byte[] buffer = new byte[8192];
                    int size;
                    do {
                        size = response.Read(buffer, 0, buffer.Length);
                        if (size != 0) {
                            string str = Encoding.Default.GetString(buffer, 0, size);
                            respBuffer.Append(str);
                        }
                    } while (size > 0);
                }

                string respStr = respBuffer.ToString();
                if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.Low, "Got response string for {0}: {1}", request, respStr);

                // check for errors
                if (
                    respStr == "Syntax error in tag" || // before firmware update (cgi error when namespace is error)
                    respStr == "Syntax Error." || // After firmware update  (cgi error when namespace is error)
                    respStr == "DB not loaded" || // probably received when an sql server exe was requested
                    respStr == "No such variable found" || // PDP index error
                    respStr == "Invalid format (for specified area)" ||
                    respStr == "String cannot be read in specified memory area" ||
                    respStr == "Memory range invalid in DB" ||
                    respStr == "Memory range invalid") {
                    throw new ResponseException("PCD reported an error: " + respStr);
                }
                return respStr;
            }
        }

        /// <summary>
        /// Sends an HTTP Method request to the PCD.
        /// </summary>
        /// <param name="request">The data to send - this data is appended to the PCD's URL</param>
        /// <param name="method">HTTP Method</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>The PCD's response</returns>
        protected Stream SendRequest(string request, string method) {
            return this.SendRequest(request, method, null, null, null);
        }

        /// <summary>
        /// Sends an HTTP Method request to the PCD using the given content type.
        /// </summary>
        /// <param name="request">The data to send - this data is appended to the PCD's URL</param>
        /// <param name="method">HTTP Method</param>
        /// <param name="contentType">The mime content type of the request content</param>
        /// <param name="headers">HTTP Headers</param>
        /// <param name="requestStream">HTTPw webstream</param>
        /// <exception cref="ResponseException">If the request to the PCD fails</exception>
        /// <returns>The PCD's response</returns>
        protected Stream SendRequest(string request, string method, string contentType,
            NameValueCollection headers, Stream requestStream) {
            Uri uri = new Uri(pcdUrl + request);
            HttpWebResponse resp = null;
            int numRetries = 0;
            do {
                // Send a new request with HTTP headers
                HttpWebRequest httpRequest = this.CreateAndSetupHttpRequest(uri, method, contentType, headers);
                // Send Data
                try {
                    FeedPostDataToRequest(httpRequest, requestStream);
                    resp = (HttpWebResponse)httpRequest.GetResponse();
                    break;
                } catch (WebException wEx) {
                    if (wEx.Response != null)
                        try { wEx.Response.Close(); } catch { }

                    // wEx.Message doesn't allways contains the status code, therefore the
                    // output: "The remote server returned an error: (404) Error"
                    if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.High, "Sending Request Error: Msg: {0}, Status: {1}, Response Code: {2}, URL: {3}", wEx.Message, wEx.Status, (wEx.Response == null ? string.Empty : ((HttpWebResponse)wEx.Response).StatusCode.ToString()), uri);

                    HttpWebResponse webResponse = (HttpWebResponse)wEx.Response;
                    if (webResponse != null) {
                        if (webResponse.StatusCode == HttpStatusCode.NotFound)
                            throw new ResponseException("Received 'not found' from PCD, requested action is probably not supported.", wEx);
                    }
                    // It's a communication error -> retry
                } catch (Exception ex) {
                    if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.High, "Sending Request Error: Msg: {0}, URL: {1}", ex.Message, uri);
                    // So il not much more than a bad web exception -> retry
                } numRetries++;
            } while (numRetries <= maxRetries);

            if (resp == null) {
                if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.High, "Sending Request Error: Too many communication errors. URL: {0}", uri);
                throw new ResponseException("Error while sending request to PCD.");
            }
            return resp.GetResponseStream();
        }

        private static string EscapeQueryValue(string value) {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        private static void FeedPostDataToRequest(WebRequest httpRequest, Stream postData) {
            if (postData != null && postData.Length > 0) {
                httpRequest.ContentLength = postData.Length;
                using (Stream reqBuffer = httpRequest.GetRequestStream()) {
                    byte[] buffer = new byte[2048];
                    int size;
                    while ((size = postData.Read(buffer, 0, buffer.Length)) > 0) {
                        reqBuffer.Write(buffer, 0, size);
                    }
                    reqBuffer.Flush();
                }
            }
        }

        private HttpWebRequest CreateAndSetupHttpRequest(Uri uri, string method, string contentType, NameValueCollection headers) {
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uri);

            httpRequest.KeepAlive = this.keepAlive;

            if (method != null) httpRequest.Method = method;
            if (contentType != null) httpRequest.ContentType = contentType;
            if (headers != null) httpRequest.Headers.Add(headers);
            if (this.debugMsgHandler != null) this.debugMsgHandler(Importance.Low, "Sending Request: {0} {1}", httpRequest.Method, uri);

            if (this.Proxy != null) httpRequest.Proxy = this.Proxy;
            if (this.Timeout != null) httpRequest.Timeout = this.Timeout.Value;

            return httpRequest;
        }
        #endregion
    }
}
