/*
 * Tests traffic-rule destination handling in memory, with no registry or agent. A Destination
 * string is split and parsed into separate IP and domain lists, whose printed forms are checked.
 * IP destinations are then matched against endpoints and against each other, and IPv6 text is
 * validated. Whole profiles are also run through a TrafficRulesEnforcer to check actions, change
 * detection and signer checks. The one setting changed on the shared Configuration instance is put
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Traffic-rule destinations: the profile's Destination text split and parsed as the enforcer
    /// does it, then matched against the accessed endpoint.
    /// </summary>
    public class RulesTests
    {
        // What ImportRulesFromProfileConfiguration does with a rule's Destination.
        private static void Parse(string destination, List<IDestination> ips, List<IDestination> domains)
        {
            // Per the second destination case, a comma inside brackets does not split, so "[80,
            // 443,8000-8080]" stays attached to its domain as one item.
            var items = new List<string>();
            Util.SplitFirstLevelConfig(destination, items);
            // Trim matters because items after ", " keep a leading space.
            RuleParser.GetDestinationsObjectListFromConfig(items.Select(i => i.Trim()).ToList(), ips, domains);
        }

        /// <summary>
        /// Expected strings are the parser's output: no port gives 0-65535, a bare IPv4 gets /32
        /// and each port becomes a range such as 80-80. An unreadable port gives 0-0 on a domain
        /// but 0-65535 on an IP.
        /// </summary>
        [Theory]
        [InlineData("*", "", "*:0-65535")]
        [InlineData("*.example.test:[80, 443,8000-8080], 127.0.0.0/8", "127.0.0.0/8:0-65535", "*.example.test:80-80,443-443,8000-8080")]
        [InlineData("example.test[80,443]", "", "example.test:80-80,443-443")]
        [InlineData("example.test:abc, 127.0.0.1:abc", "127.0.0.1/32:0-65535", "example.test:0-0")]
        [InlineData("127.0.0.0/8:443,127.0.0.1:80-90", "127.0.0.0/8:443-443|127.0.0.1/32:80-90", "")]
        [InlineData("[::1]:53", "::1/128:53-53", "")]
        [InlineData("[::1/128][80,443]", "::1/128:80-80,443-443", "")]
        [InlineData("127.0.0.0x1", "", "127.0.0.0x1:0-65535")]
        public void ParsesRuleDestinations(string destination, string expectedIps, string expectedDomains)
        {
            var ips = new List<IDestination>();
            var domains = new List<IDestination>();
            Parse(destination, ips, domains);
            // Joining with "|" compares count and order at once; an empty list joins to "".
            Assert.Equal(expectedIps, string.Join("|", ips.Select(d => d.ToString())));
            Assert.Equal(expectedDomains, string.Join("|", domains.Select(d => d.ToString())));
        }

        // The IP half of the enforcer's GetAction: rule.Contains(new IPDestination(destIp, destPort)).
        [Theory]
        [InlineData("127.0.0.0/8:[80,443]", "127.0.0.1", 443, true)]
        [InlineData("127.0.0.0/8:[80,443]", "127.0.0.1", 22, false)]
        [InlineData("127.0.16.0/20", "127.0.31.1", 22, true)]
        [InlineData("127.0.16.0/20", "127.0.32.1", 22, false)]
        [InlineData("127.0.0.0/8", "::1", 22, false)]
        [InlineData("[::1]:53", "::1", 53, true)]
        [InlineData("0.0.0.0/1", "127.0.0.1", 22, true)]
        [InlineData("[2001:db8::/32]", "2001::1", 22, false)]
        public void IpDestinationMatchesPrefixAndPort(string rule, string destIp, int destPort, bool expected)
        {
            var ips = new List<IDestination>();
            Parse(rule, ips, new List<IDestination>());
            // Each rule here must parse to exactly one IP entry, so ips[0] is that rule and not a
            // leftover.
            Assert.Single(ips);
            Assert.Equal(expected, ips[0].Contains(new IPDestination(destIp, (ushort)destPort)));
        }

        // A network contains the networks inside it, not the wider ones around it.
        [Theory]
        [InlineData("127.0.0.0/8", "127.0.0.0/16", true)]
        [InlineData("127.0.0.1", "127.0.0.0/8", false)]
        public void IpDestinationContainsOnlyNarrowerNetworks(string rule, string other, bool expected)
        {
            var ips = new List<IDestination>();
            // Both are parsed in one call, so this relies on the list keeping input order: ips[0]
            // is the rule and ips[1] is the other network.
            Parse(rule + "," + other, ips, new List<IDestination>());
            Assert.Equal(expected, ips[0].Contains(ips[1]));
        }

        // Every group of an IPv6 address must be valid hex; the empty ones "::" leaves are.
        [Theory]
        [InlineData("1::zz", false)]
        [InlineData("::1", true)]
        public void IPv6TextNeedsEveryGroupValid(string address, bool expected)
        {
            Assert.Equal(expected, RuleParser.ValidateIPv6AddressString(address));
        }

        // The domain half: a rule's domain globs match the whole host name, any case, and its ports.
        [Theory]
        [InlineData("WWW.Example.Test", 443, VPN_ACTION.TUNNEL)]
        [InlineData("host7.example.test", 8080, VPN_ACTION.TUNNEL)]
        [InlineData("example.test", 443, VPN_ACTION.UNASSIGNED)]
        [InlineData("www.example.test", 80, VPN_ACTION.UNASSIGNED)]
        [InlineData(null, 443, VPN_ACTION.UNASSIGNED)]
        public void DomainGlobMatchesWholeNameAndPort(string hostname, int port, VPN_ACTION expected)
        {
            // Both globs are domains, so nothing lands in the IP list and only hostname matching
            // can decide the action.
            var pc = new ProfileConfiguration
            {
                TrafficRules = new TrafficRules
                {
                    DefaultAction = "BYPASS",
                    TunnelMode = "FullDevice",
                    TrafficRuleList = { new TrafficRule { SequenceNumber = "1", TrafficAction = "TUNNEL", Destination = "*.example.test:443,host?.example.test:8080" } }
                },
                TunnelConfiguration = new TunnelConfiguration()
            };
            using (var enforcer = new TrafficRulesEnforcer())
            {
                Assert.True(enforcer.ImportRulesFromProfileConfiguration(pc));
                // The hostname is passed on its own; the IPDestination built from it carries the
                // same port.
                var action = enforcer.ApplyRuleOnAccess(VPN_PROTOCOL.TCP, "/usr/bin/app", out _, out _, out bool ipMatched,
                    hostname, new IPDestination("127.0.0.1", (ushort)port), (ushort)port);
                // UNASSIGNED, not the BYPASS default, is the expected result when no rule matches.
                // "example.test" needs a label before it to match "*.example.test", and port 80 is
                // on neither glob.
                Assert.Equal(expected, action);
                // No IP rule exists, so a match must never be reported as an IP match.
                Assert.False(ipMatched);
            }
        }

        private static ProfileConfiguration Profile(string mode, string destination, ApplicationItem app = null)
        {
            var rule = new TrafficRule { SequenceNumber = "1", TrafficAction = "TUNNEL", Destination = destination };
            // Without an app, the rule gets no Applications list at all.
            if (app != null)
                rule.Applications = new Applications { ApplicationList = { app } };
            return new ProfileConfiguration
            {
                TrafficRules = new TrafficRules { DefaultAction = "BYPASS", TunnelMode = mode, TrafficRuleList = { rule } },
                TunnelConfiguration = new TunnelConfiguration { TunnelDomainResolution = "corp.example.test, example.test" }
            };
        }

        // The same profile again is no change, spaces after the commas included; another prefix is.
        [Fact]
        public void RulesChangeOnPrefixNotOnSpacing()
        {
            using (var enforcer = new TrafficRulesEnforcer())
            {
                Assert.True(enforcer.ImportRulesFromProfileConfiguration(Profile("FullDevice", "127.0.0.0/8")));
                // A fresh but equal profile is built for each call, so the comparison is by
                // content and not by reference.
                Assert.False(enforcer.IsTrafficRulesChanged(Profile("FullDevice", "127.0.0.0/8")));
                Assert.True(enforcer.IsTrafficRulesChanged(Profile("FullDevice", "127.0.0.0/16")));
            }
        }

        // An app whose path holds a variable keeps its signer: an unsigned file there is blocked.
        [Theory]
        [InlineData("/opt/apps/signed")]
        [InlineData("%HOME%/signed")]
        public void SignerCheckedForEveryAppPath(string path)
        {
            var conf = Configuration.GetInstance();
            // The setting lives on the shared instance and would leak into other tests unless it
            // is restored.
            string saved = conf["application_integrity_check_enabled"];
            var app = new ApplicationItem { Type = "Desktop", Text = path, FriendlyName = "signed", SigningInfo = new SigningInfo { SubjectName = "CN=Signer" } };
            try
            {
                conf["application_integrity_check_enabled"] = "true";
                using (var enforcer = new TrafficRulesEnforcer())
                {
                    Assert.True(enforcer.ImportRulesFromProfileConfiguration(Profile("PerApp", "*", app)));
                    // The rule keeps the unexpanded text such as "%HOME%/signed", while the access
                    // reports the expanded path.
                    var action = enforcer.ApplyRuleOnAccess(VPN_PROTOCOL.TCP, Environment.ExpandEnvironmentVariables(path), out _, out _, out _,
                        "www.example.test", new IPDestination("127.0.0.1", 443), 443);
                    Assert.Equal(VPN_ACTION.BLOCK, action);
                }
            }
            finally
            {
                conf["application_integrity_check_enabled"] = saved;
            }
        }
    }
}
