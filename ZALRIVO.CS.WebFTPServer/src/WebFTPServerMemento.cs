using System;
using System.Xml;

using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Configuration;

namespace ZALRIVO.CS.WebFTPServer
{
	/// <summary>
	/// Memento for the WebFTPServer Component.<br></br>
	/// It contains all settings which make this component.
	/// </summary>
	public class WebFTPServerMemento : IMemento
	{ // handle settings...
		#region constants
		private const bool DEFAULT_USE_WEBPAGE_DIRECTORY_AS_ROOT_DIRECTORY = true;
		private const string DEFAULT_ROOT_DIRECTORY = ""; // default is no root directory.
		#endregion

		#region private fields
		/// <summary>
		/// If using Web Page Location?  
		/// </summary>
		private bool useWebPageDirAsRoot = DEFAULT_USE_WEBPAGE_DIRECTORY_AS_ROOT_DIRECTORY;

		/// <summary>
		/// If use specific dir as failsafe dir, give it here.
		/// => if rootDirectory 
		/// </summary>
		private string rootDirectory = DEFAULT_ROOT_DIRECTORY;
		
		/// <summary>
		/// References to loader.
		/// </summary>
		private ILoader loader;
		
		/// <summary>
		/// Reference to the WebFTPServer component.
		/// </summary>
        private WebFTPServer webFtpServer;
		
		/// <summary>
		/// Reference to log source.
		/// </summary>
		private ILogSource logSrc;
		#endregion private fields

        #region public properties
        /// <summary>
        /// If using Web Page Location?  
        /// </summary>
        public bool UseWebPageDirAsRoot
        {
            get { return useWebPageDirAsRoot; }
            set
            {
                if (value == useWebPageDirAsRoot)
                {
                    return;
                }
                useWebPageDirAsRoot = value;
				
				// Änderung wird direkt in das Memento geschrieben.
				loader.Configuration.SetSettings(webFtpServer, this);
            }
        }
		
		/// <summary>
		/// If use specific dir as failsafe dir, give it here.
		/// => if rootDirectory 
		/// </summary>
        public string RootDirectory
        {
            get { return rootDirectory; }
            set
            {
                if (value == rootDirectory)
                {
                    return;
                }
                rootDirectory = value;
				
				// Änderung wird direkt in das Memento geschrieben.
				loader.Configuration.SetSettings(webFtpServer, this);
            }
        }
        #endregion

        #region constructor/destructor
        /// <summary>
        /// Constructs the Memento object and loads the settings.
        /// </summary>
        /// <param name="loader">Reference to loader.</param>
        /// <param name="logSrc">Reference to log source that uses this memento.</param>
        public WebFTPServerMemento(ILoader loader, WebFTPServer webFtpServer, ILogSource logSrc)
        {
        	this.loader = loader;
            this.webFtpServer = webFtpServer;
        	this.logSrc = logSrc;
			loader.Configuration.GetSettings(webFtpServer, this);
        }
		#endregion

		#region private helpers
        /// <summary>
        /// Tries to get a value by attribute name from an xml element. If unsuccessful, uses defaultVal.<br></br>
        /// You can specify MIN and MAX values.
        /// </summary>
        /// <param name="elem">The element from which to retrieve the value.</param>
        /// <param name="attribName">The attribute's name.</param>
        /// <param name="defaultVal">Default value. Used if unsuccessful.</param>
        /// <param name="minVal">Lowest possible value.</param>
        /// <param name="maxVal">Highest possible value.</param>
        /// <returns>Value found or default value.</returns>
        private int GetIntFromAttribute(XmlElement elem, string attribName, int defaultVal, int? minVal, int? maxVal)
        {
            try
            {
                XmlAttribute attrib = (XmlAttribute)elem.Attributes.GetNamedItem(attribName);
                if (attrib == null)
                {
                    return defaultVal;
                }
                int ret = int.Parse(attrib.Value);
                if (minVal.HasValue && ret < minVal)
                {
                    Log(LogMessageType.Warning,
                        "Invalid value {0} for {1} setting of WebFTPServerMemento. Below minimum of {2}. Using default: {3}.",
                        ret, attribName, minVal.Value, defaultVal);
                    return defaultVal;
                }
                if (maxVal.HasValue && ret > maxVal)
                {
                    Log(LogMessageType.Warning,
                        "Invalid value {0} for {1} setting of WebFTPServerMemento. Above maximum of {2}. Using default: {3}.",
                        ret, attribName, maxVal.Value, defaultVal);
                    return defaultVal;
                }
                Log(LogMessageType.SpecInfo3,
                    "WebFTPServer setting: {0}={1}",
                    attribName, ret);
                return ret;
            }
            catch (Exception)
            {
                Log(LogMessageType.Warning, 
                    "Invalid value for '{0}' setting of WebFTPServerMemento. Using default of: {1}",
                    attribName, defaultVal);
                return defaultVal;
            }
        }

		private string CompStringConverter(string convString, bool ignoreCase)
		{
			if (ignoreCase == false)
				return convString;
			else
				return convString.ToLower();
		}
		#endregion

		#region IMemento impl.
        /// <summary>
        /// IMemento.WriteToXmlDoc(XmlDocument doc)
        /// </summary>
        public void WriteToXmlDoc(XmlDocument doc)
        {
        	// Root element.
        	XmlElement root = doc.CreateElement("webftpserver_settings");
            doc.AppendChild(root);
        	
            // childs of root element.
			XmlAttribute newAtt = doc.CreateAttribute("useWebPageDirAsRoot");
			newAtt.Value = useWebPageDirAsRoot.ToString();
			root.Attributes.Append(newAtt);

			newAtt = doc.CreateAttribute("rootDirectory");
			newAtt.Value = rootDirectory;
			root.Attributes.Append(newAtt);
        }

        /// <summary>
        /// IMemento.RestoreFormXmlDoc(XmlDocument doc)
        /// </summary>
        public void RestoreFormXmlDoc(XmlDocument doc)
        {
        	if ((doc.DocumentElement == null))
        		return;
		
			if (doc.DocumentElement.Name != "webftpserver_settings")
				return;
			
        	XmlAttribute attrib = null;
        	// parse attributes...
        	try
        	{
        		attrib = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("useWebPageDirAsRoot");
        		if (attrib == null) {
        			useWebPageDirAsRoot = DEFAULT_USE_WEBPAGE_DIRECTORY_AS_ROOT_DIRECTORY;
        		} else {
        			useWebPageDirAsRoot = bool.Parse(attrib.Value);
        		}
        	}
        	catch
        	{
        		Log(LogMessageType.Warning, "Invalid value for useWebPageDirAsRoot setting of WebFTPServerMemento");
        		useWebPageDirAsRoot = DEFAULT_USE_WEBPAGE_DIRECTORY_AS_ROOT_DIRECTORY;
        	}
            attrib = (XmlAttribute)doc.DocumentElement.Attributes.GetNamedItem("rootDirectory");
            if (attrib == null)
			{
            	rootDirectory = DEFAULT_ROOT_DIRECTORY;
            }
			else
			{
				rootDirectory = attrib.Value;
            }
        }
		#endregion

		#region intern
		internal void Log(LogMessageType lmt, string fmtMsg, params object[] objects)
		{
			loader.Logger.Log(logSrc, lmt, fmtMsg, objects);
		}
		#endregion

	} //class WebFTPServerMemento : IMemento
}//namespace ZALRIVO.CS.WebFTPServer
