/*
 * Keeps the system DNS search domain list in step with the profile's custom configuration and with
 * four gateway configuration entries. It hands whole lists to Util.UpdateDNSSearchDomain, with
 * true when a list is taken on and false when it is dropped. The tracked list dnsSearchDomains
 * holds what was last applied, so each change first withdraws it before adding the new one. Quit
 * withdraws both the tracked list and the gateway entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VPNCommon;

namespace TunnelClient
{
    public class DnsSearchDomain : AbstractConfigChange, IDnsSearchDomain
    {
        static readonly Log4Net Log = Log4Net.GetLogger();
        /// <summary>
        /// Holds the entries last passed with true from the custom configuration; it starts empty,
        /// so Init before any config change passes an empty list.
        /// </summary>
        readonly List<string> dnsSearchDomains = new List<string>();

        public void Init()
        {
            Util.UpdateDNSSearchDomain(dnsSearchDomains, true);
        }

        public void Quit()
        {
            var conf = Configuration.GetInstance();
            var searchDomains = new List<string> { conf["dns_search_domain_1"], conf["dns_search_domain_2"], conf["dns_search_domain_3"], conf["dns_search_domain_4"] };
            Util.UpdateDNSSearchDomain(dnsSearchDomains, false);
            Util.UpdateDNSSearchDomain(searchDomains, false);
        }

        public void OnGatewaySearchDomainReceived()
        {
            var conf = Configuration.GetInstance();
            var searchDomains = new List<string> { conf["dns_search_domain_1"], conf["dns_search_domain_2"], conf["dns_search_domain_3"], conf["dns_search_domain_4"] };
            Util.UpdateDNSSearchDomain(searchDomains, true);
        }

        public override TUNNEL_STATE OnConfigChanged(ProfileConfiguration pc)
        {
            SetDnsSearchDomain(pc);
            return TUNNEL_STATE.TUNNEL_RUNNING;
        }

        private void SetDnsSearchDomain(ProfileConfiguration pc)
        {
            if (pc.CustomConfiguration?.DnsSearchDomain != null)
            {
                List<string> newDnsSearchDomains = pc.CustomConfiguration.DnsSearchDomain.Split(',').ToList();

                // Apply trim via LINQ to data sets
                newDnsSearchDomains = newDnsSearchDomains.Select(item => item.Trim()).ToList();

                // Order is ignored and the comparison is case-sensitive: with a and b stored, a
                // new setting of "b, a" gives 2 entries on each side and no difference, so nothing
                // is re-applied.
                if (newDnsSearchDomains.Count == dnsSearchDomains.Count && !newDnsSearchDomains.Except(dnsSearchDomains).Any())
                {
                    Log.DebugLog("DNSSearch not changed");
                    return;
                }
                Util.UpdateDNSSearchDomain(dnsSearchDomains, false);

                dnsSearchDomains.Clear();
                dnsSearchDomains.AddRange(newDnsSearchDomains);
                Util.UpdateDNSSearchDomain(dnsSearchDomains, true);
                Log.DebugLog("DNS-Search domain updated");
                return;
            }
            Util.UpdateDNSSearchDomain(dnsSearchDomains, false);
            dnsSearchDomains.Clear();
            Log.DebugLog("DNS-Search domain not found in CustomConfiguration");
        }
    }
}
