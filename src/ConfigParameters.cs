namespace LMANHelper
{
    using System.Collections.Generic;

    /// <summary>
    /// The settings read from LMANConfig.xml.
    /// </summary>
    public class ConfigParameters
    {
        public int SyslogServerPort { get; set; }

        /// <summary>
        /// Where the user-interface receiver listens.
        /// </summary>
        public IPAndPort UIServer { get; set; }

        public List<IPAndPort> SourcesToListen { get; set; } = new List<IPAndPort>();

        public string DatabaseFileName { get; set; }

        /// <summary>
        /// The folder that the signing service reads.
        /// </summary>
        public string TIBApplicationLogFolderPath { get; set; }

        public class IPAndPort
        {
            public string IPAddress { get; set; }

            public int Port { get; set; }

            public string ServerName { get; set; }

            public string ServerBrandModel { get; set; }
        }
    }
}
