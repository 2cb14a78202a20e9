/*
 * Init takes the DNS servers and the domain list; Quit ends the work.
 */
namespace TunnelClient
{
    using System.Collections.Generic;
    using System.Net;

    public interface INrptManager
    {
        void Init(IList<IPAddress> dnsServers, IList<string> domains);

        void Quit();
    }
}
