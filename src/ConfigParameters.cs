namespace LMANHelper
{
    using System.Collections.Generic;

    /// <summary>
    /// The settings read from LMANConfig.xml.
    /// </summary>
    public class ConfigParameters
    {
        public int SyslogServerPort;

        /// <summary>
        /// Where the user-interface receiver listens.
        /// </summary>
        public IPAndPort UIServer;

        public List<IPAndPort> SourcesToListen = new List<IPAndPort>();

        public string DatabaseFileName;

        /// <summary>
        /// The folder that the signing service reads.
        /// </summary>
        public string TIBApplicationLogFolderPath;

        public class IPAndPort
        {
            public string IPAddress;

            public int Port;

            public string ServerName;

            public string ServerBrandModel;
        }
    }
}
