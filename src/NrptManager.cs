using System;
using System.Collections.Generic;
using System.Net;
using TunnelClient.Storage;
using VPNCommon;


namespace TunnelClient
{
    /// <summary>
    /// Keeps NRPT rules in step with the configured domains and system DNS servers. Init rebuilds
    /// the rules from scratch and Quit removes them.
    /// </summary>
    public class NrptManager : INrptManager
    {
        /// <summary>
        /// Serializes reads of the exclude-FQDN list from configuration while rules are written for
        /// it.
        /// </summary>
        private readonly object excludeListLock = new object();
        private readonly static Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// DNS servers used for excluded names; they are joined with ";" into one rule value.
        /// </summary>
        private List<IPAddress> systemDnsServers = new List<IPAddress>();
        private List<string> whiteListedDomains = new List<string>();

        /// <summary>
        /// The inputs are copied into the member lists, so later changes to the caller's lists have
        /// no effect here.
        /// </summary>
        public void Init(IList<IPAddress> dnsServers, IList<string> domains)
        {
            systemDnsServers.Clear();
            whiteListedDomains.Clear();

            systemDnsServers.AddRange(dnsServers);
            // Steps run in order: delete, server exclusion, FQDN exclusions, domain rules, DS
            // server exclusion. All existing rules are deleted first so rules from an older domain
            // list do not remain.
            whiteListedDomains.AddRange(domains);

            /// 1. Delete All existing NRPT Entries
            this.DeleteNrptRules();

            /// 2. Exclude Tunnel server Host in NRPT
            this.ExcludeTunnelServerDNSNRPT();

            /// 3. Exclude Configure FQDN List in NRPT
            this.ExcludeFQDN();

            /// 4. Add Enterprise Routes and EPS Routes
            this.AddNrptRules();

            /// 5. Exclude dS Server from NRPT entries
            this.ExcludeDeviceServiceServerDNSNRPT();
        }

        /// <summary>
        /// Quit from NRPT
        /// Delete all NRPT entries from NRPT regkey and from Group Policies
        /// </summary>
        public void Quit()
        {
            systemDnsServers.Clear();
            whiteListedDomains.Clear();
            // Clears the lists before deleting, so any later rule call sees no domains and no DNS
            // servers.
            this.DeleteNrptRules();
        }

        /// <summary>
        /// Exclude FQDN from Configuration,
        /// which are values of excludeFQDNList property in Settings
        /// </summary>
        private void ExcludeFQDN()
        {
            lock (excludeListLock)
            {
                foreach (var fqdn in ConfigurationManager.GetExcludeFQDNList())
                {
                    try
                    {
                        // Each excluded name is pointed at the system DNS servers, so it resolves
                        // outside the tunnel even when it falls under a tunneled domain.
                        if (!Util.AddNrptRegistry(fqdn, string.Join(";", systemDnsServers)))
                        {
                            Log.WarnLog("ExcludeFQDN: NRPT rule cannot be added for {0}", fqdn);
                        }

                        // Logged even when the add above failed; the warning just before it is the
                        // failure signal.
                        Log.DebugLog("Added {0} in NRPT as excluded domain", fqdn);
                    }
                    catch (Exception ex)
                    {
                        // A failure for one FQDN does not stop the remaining ones.
                        Log.LogException(ex, "NrptManager::ExcludeFQDN");
                    }
                }
            }
        }

        /// <summary>
        /// Exclude Tunnel Server DNS in NRPT Entries,
        /// Tunnel Server is stored in profile store during client registration.
        /// </summary>
        private void ExcludeTunnelServerDNSNRPT()
        {
            Log.DebugLog("ExcludeTunnelServerDNSNRPT");
            // Lowercased because the collision test below lowercases only the domain side.
            string tunnelServerDNS = Configuration.GetInstance()["tunnel_server_address"].ToLower();
            ExcludeServerDNSNRPT(tunnelServerDNS);
        }

        /// <summary>
        /// Exclude Server entries from the possible NRPT entries.
        /// </summary>
        /// <param name="serverAddress">The server address to be excluded from NRPT</param>
        private void ExcludeServerDNSNRPT(string serverAddress)
        {
            bool serverHasCollision = false;

            // The empty check happens before any domain comparison, so a missing address never
            // produces a rule.
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                Log.WarnLog("Empty or Null serverAddress provided, skip NRPT for Server");
                return;
            }

            foreach (var domain in whiteListedDomains)
            {
                // Substring match, so "vpn.corp.com" collides with the domain "corp.com". Only a
                // server inside a tunneled domain needs its own rule.
                if (serverAddress.Contains(domain.ToLower()))
                {
                    Log.DebugLog("Server address: {0} collides with Configured domain: {1}",
                        serverAddress, domain);
                    serverHasCollision = true;
                    break;
                }
            }

            // With no collision, default DNS already resolves the server outside the tunnel, so no
            // rule is added.
            if (serverHasCollision == false)
            {
                Log.DebugLog("No Server address collision with Configured domains, skip NRPT for Server");
                return;
            }

            try
            {
                if (Util.AddNrptRegistry(serverAddress, string.Join(";", systemDnsServers)))
                {
                    Log.DebugLog("Server DNS excluded");
                }
                else
                {
                    Log.WarnLog("NRPT rule cannot be added for server {0}", serverAddress);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ExcludeServerDNSNRPT");
            }
        }

        /// <summary>
        /// Exclude Device Services server DNS in NRPT Entries,
        /// Device Services server is stored in tunnel profile store during DS registration.
        /// </summary>
        private void ExcludeDeviceServiceServerDNSNRPT()
        {
            Configuration config = Configuration.GetInstance();
            string dsServer = string.Empty;
            Log.DebugLog("ExcludeDeviceServiceServerDNSNRPT");

            if (config.IsStcMode())
            {
                dsServer = DatabaseHelper.Instance.GetServerName()?.ToLower();

                if (!string.IsNullOrWhiteSpace(dsServer))
                {
                    // The stored name must be an absolute URI. A bare host makes the Uri
                    // constructor throw, and Init has no catch around this call.
                    var serverUrl = new Uri(dsServer);

                    ExcludeServerDNSNRPT(serverUrl.Host);
                }
            }
            else
            {
                // In the non-STC branch, the value is passed on as a host name with no URI
                // parsing.
                dsServer = Util.GetHubEnrollmentUemServer()?.ToLower();
                if (!string.IsNullOrEmpty(dsServer))
                {
                    ExcludeServerDNSNRPT(dsServer);
                }
            }
        }

        /// <summary>
        /// Internal Method to Add NRPT Entries in Reg Key.
        /// </summary>
        private void AddNrptRules()
        {
            // Clears the DNS client key before the domain rules are written.
            Util.DeleteDNSClientRegKey();
            bool nrptIpV4Stack = false;
            bool nrptIpV6Stack = false;
            // Rules are added only for the IP stacks that are present. If neither stack is found,
            // no domain gets a rule.
            Util.CheckIP4orIP6Stack(ref nrptIpV4Stack, ref nrptIpV6Stack);

            foreach (string domain in whiteListedDomains)
            {
                if (nrptIpV4Stack)
                {
                    // The tunneled domains resolve through the local loopback address, on both the
                    // IPv4 and IPv6 stacks.
                    if (!Util.AddNrptRegistry(domain, "127.0.0.1"))
                    {
                        Log.WarnLog("NRPT rule cannot be added for domain {0}", domain);
                    }
                }
                if (nrptIpV6Stack)
                {
                    if (!Util.AddNrptRegistry(domain, "::1"))
                    {
                        Log.WarnLog("IPv6 NRPT rule cannot be added for domain {0}", domain);
                    }
                }
            }
        }

        /// <summary>
        /// Internal Method to Remove NRPT Entries in Reg Key.
        /// Remove Enterprise Routes
        /// Remove Exclusion for Trusted Network
        /// </summary>
        private void DeleteNrptRules()
        {
            Util.DeleteNrptFromRegistry();
        }
    }
}
