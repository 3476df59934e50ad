/*
 * Holds the connection kinds and the settings objects that RemoteControl fills from WebConnect
 * replies and turns back into request parameters. WebConnectSettings routes every value through
 * checked setters, so a bad value throws even during construction. WebServerSettings only checks
 * values set through its properties after construction.
 */
using System;
using System.IO;

namespace ZALRIVO.CS.Remote
{
    /// <summary>
    /// Defines the type of incoming connection of a station
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// GetStationList and GetAvailableConnectionTypes turn reply text into these members by
        /// name with Enum.Parse, so renaming or removing a member changes which reply lines parse.
        /// </summary>
        EtherSBus, ProfiSBus, SerialSBus, UsbSBus, ModemSBus,
        EtherSBusSComm, ProfiSBusSComm, SerialSBusSComm, UsbSBusSComm, ModemSBusSComm,
        HttpDirect,
        SerialXx7,ModemXx7,UsbXx7,Rio
    };

    public class WebConnectSettings
    {
        private SearchOrder searchOrder;
        private CacheStrategy cacheStrategy;
        private int cacheCleanInterval;
        private long maxCacheSize;
        private String cacheDir;

        /// <summary>
        /// Assigns through the properties so their range checks apply here too; for example, a
        /// maxCacheSize of 1024 throws, and GetWebConnectSettings reports that as invalid data from
        /// WebConnect.
        /// </summary>
        public WebConnectSettings(SearchOrder searchOrder, CacheStrategy cacheStrategy, int cleanCacheInterval, long maxCacheSize, String cacheDir)
        {
            this.SearchOrder=searchOrder;
            this.CacheStrategy=cacheStrategy;
            this.CacheCleanInterval = cleanCacheInterval;
            this.MaxCacheSize = maxCacheSize;
            this.CacheDir = cacheDir;
        }

        public SearchOrder SearchOrder
        {
            get { return searchOrder; }
            set { searchOrder = value; }
        }

        public CacheStrategy CacheStrategy
        {
            get { return cacheStrategy; }
            set { cacheStrategy = value; }
        }

        public int CacheCleanInterval
        {
            get { return cacheCleanInterval; }
            set
            {
                // Zero and negative intervals are rejected; 1 is the smallest accepted value.
                if (value <= 0)
                {
                    throw new ArgumentException("Clean interval has to be at least 1min");
                }
                cacheCleanInterval = value;
            }
        }

        public long MaxCacheSize
        {
            get { return maxCacheSize; }
            set
            {
                // The bound is exclusive: 1024 throws and 1025 is accepted.
                if (value <= 1024)
                {
                    throw new ArgumentException("Cache size has to be bigger than 1024 bytes");
                }
                maxCacheSize = value;
            }
        }

        public String CacheDir
        {
            get { return cacheDir; }
            set
            {
                // Whitespace-only strings are rejected as well as null and empty ones.
                if (value == null || value.Trim().Length == 0)
                {
                    throw new ArgumentException("Cache directory cannot be null or empty");
                }
                cacheDir = value;
            }
        }
    }

    /// <summary>
    /// Bundles network settings of S/WebConnect on its internal sHTTP webserver
    /// </summary>
    public class WebServerSettings
    {
        private int port;
        private bool allowDirListing;
        private String webPagesDir;

        /// <summary>
        /// Fields are assigned directly, so the port range and directory checks are skipped; a port
        /// of 70000 parsed from a reply is kept as is.
        /// </summary>
        public WebServerSettings(int port, String webPagesDir, bool allowDirListing)
        {
            this.port = port;
            this.allowDirListing = allowDirListing;
            this.webPagesDir = webPagesDir;
        }

        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                // The accepted range is 0 to 65535 inclusive, so 0 passes.
                if (value < 0 || value > 65535)
                {
                    throw new ArgumentException("Port value not valid port number");
                }
                port = value;
            }
        }

        public bool AllowDirectoryListing
        {
            get
            {
                return allowDirListing;
            }
            set
            {
                allowDirListing = value;
            }
        }

        public String WebPagesDirectory
        {
            get
            {
                return webPagesDir;
            }
            set
            {
                try
                {
                    // Creating a DirectoryInfo only checks that the path can be formed; the
                    // directory need not exist and is not created. Any exception it throws,
                    // including one for null, comes out as ArgumentException.
                    new DirectoryInfo(value);
                    webPagesDir = value;
                }
                catch
                {
                    throw new ArgumentException("Invalid directory");
                }
            }
        }
    }
}
