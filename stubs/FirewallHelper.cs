// Stand-in for the widely copied Windows Firewall helper class, which authorizes applications
// through the firewall's COM interface. There is no Windows Firewall here: the authorized
// applications are kept in memory.
namespace LMANHelper
{
    using System.Collections.Generic;

    public class FirewallHelper
    {
        public static readonly FirewallHelper Instance = new FirewallHelper();

        private readonly Dictionary<string, string> authorizedApplications = new Dictionary<string, string>();

        public bool HasAuthorization(string applicationFullPath) => this.authorizedApplications.ContainsKey(applicationFullPath);

        public void GrantAuthorization(string applicationFullPath, string applicationName)
        {
            this.authorizedApplications[applicationFullPath] = applicationName;
        }
    }
}
