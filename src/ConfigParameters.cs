namespace LMANHelper
{
    using System.Collections.Generic;

    public class ConfigParameters
    {
        public int SyslogServerPort;

        // Where the user-interface receiver listens.
        public IPAndPort UIServer;

        public List<IPAndPort> SourcesToListen = new List<IPAndPort>();

        public string DatabaseFileName;

        // The folder that the signing service reads.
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
