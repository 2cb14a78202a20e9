/*
 * Maps a parsed tunnel payload onto a ProfileConfiguration in one pass. The traffic rule set
 * becomes the traffic rules, and the configuration part feeds both the tunnel section and the
 * custom section. List fields go through JoinList, which trims entries, drops blank ones and gives
 * null when nothing is left. A missing required part or any exception during the mapping gives
 * null instead of a partial profile, so callers only have to test for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VPNCommon;

namespace TunnelClient.Entity
{
    /// <summary>
    /// Turns a tunnel payload into the profile configuration that is kept as XML in the registry and
    /// handed to the configuration handlers. The payload's lists become the profile's comma lists; a
    /// setting the payload leaves out stays null.
    /// </summary>
    public static class JsonToXMLProfileAdapter
    {
        /// <summary>
        /// Shared logger for the missing-part case, the debug trace and caught exceptions.
        /// </summary>
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// Null when the payload has no traffic rule set or no configuration.
        /// </summary>
        public static ProfileConfiguration GetProfileXMLFromTunnelPayload(TunnelPaylodRoot tunnelPayload, string deviceUdid)
        {
            // A throw anywhere in the mapping, such as a null entry inside a rule or application
            // list, is logged and becomes the same null as a missing part.
            try
            {
                // The null-conditional reads send a null payload down the same path as a payload
                // that lacks either part.
                var ruleSet = tunnelPayload?.device_traffic_rule_set;
                var configuration = tunnelPayload?.configuration;
                if (ruleSet == null || configuration == null)
                {
                    Log.ErrorLog("GetProfileXMLFromTunnelPayload: payload without rule set or configuration");
                    return null;
                }

                Log.DebugLog("GetProfileXMLFromTunnelPayload: configuration {0} rule set {1} device {2}", configuration.uuid, ruleSet.uuid, deviceUdid);
                // Defaults inside the mapping: absent rules give an empty rule list, and a rule
                // without applications keeps Applications null. A missing signer becomes an empty
                // subject name, the enhanced flag is written as the string "true" or "false", and
                // each unset age-out time stays null. Sequence numbers are written as decimal
                // text, so 10 becomes "10".
                return new ProfileConfiguration
                {
                    TrafficRules = new TrafficRules
                    {
                        DefaultAction = ruleSet.default_action,
                        TunnelMode = ruleSet.tunnel_mode,
                        TrafficRuleList = (ruleSet.rules ?? new List<TrafficRuleEntity>()).Select(rule => new TrafficRule
                        {
                            SequenceNumber = rule.sequence_number.ToString(),
                            TrafficAction = rule.action,
                            Destination = JoinList(rule.destinations),
                            Applications = rule.applications == null ? null : new Applications
                            {
                                ApplicationList = rule.applications.Select(app => new ApplicationItem
                                {
                                    Type = app.type,
                                    Text = app.identifier,
                                    FriendlyName = app.name,
                                    SigningInfo = new SigningInfo { SubjectName = app.signer ?? string.Empty }
                                }).ToList()
                            }
                        }).ToList()
                    },
                    TunnelConfiguration = new TunnelConfiguration
                    {
                        TunnelDomainResolution = JoinList(configuration.tunnel_domain_resolution),
                        EnhancedDomainResolution = configuration.enhanced_domain_resolution ? "true" : "false",
                        TrustedNetworkDetection = JoinList(configuration.trusted_network_detection)
                    },
                    CustomConfiguration = new CustomConfiguration
                    {
                        ServerCertSN = configuration.server_cert_sn,
                        DnsSearchDomain = JoinList(configuration.dns_search_domains),
                        UdpFlowAgeoutTime = configuration.udp_flow_ageout_time?.ToString(),
                        KrbLdapUdpFlowAgeoutTime = configuration.krb_ldap_udp_flow_ageout_time?.ToString(),
                        RdpUdpFlowAgeoutTime = configuration.rdp_udp_flow_ageout_time?.ToString(),
                        TrustedNetworkProbeUrl = JoinList(configuration.trusted_network_probe_urls)
                    }
                };
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetProfileXMLFromTunnelPayload");
                return null;
            }
        }

        /// <summary>
        /// Null for an absent or empty list, so that the handlers keep their defaults.
        /// </summary>
        private static string JoinList(List<string> items)
        {
            // Blank entries are dropped and the rest are trimmed, so [" a.com ", "", "b.com"]
            // gives "a.com,b.com", while null, [] or ["  "] give null rather than an empty string.
            var values = items?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            return values == null || values.Count == 0 ? null : string.Join(",", values);
        }
    }
}
