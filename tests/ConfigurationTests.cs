/*
 * Runs the configuration path against the LocalMachine registry. A profile is written as XML into
 * the tunnel key, applied through ConfigurationManager, and read back through a
 * TrafficRulesEnforcer and the Configuration singleton. NrptManager's work is checked by reading
 * the NRPT table directly, and Util.GetDisconnectReasonCode is checked against status characters.
 * Both the registry and Configuration.GetInstance() outlive a test, so each test saves the values
 * it changes and restores them in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Microsoft.Win32;
using TunnelClient.Storage.DBHelper;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// The profile kept in the registry, applied through ConfigurationManager to its handlers; the
    /// NRPT rules NrptManager keeps; the disconnect reason of a multi-auth failure.
    /// </summary>
    public class ConfigurationTests
    {
        private const string TunnelKey = Util.C_TUNNEL_REG_KEY;
        /// <summary>
        /// The Windows DNS client's Name Resolution Policy Table; each rule is one subkey under it.
        /// </summary>
        private const string NrptTable = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";
        /// <summary>
        /// These values are saved and restored by the registry test. CustomConfiguration is also
        /// deleted before that test runs, so only the two values WriteProfile writes are present.
        /// </summary>
        private static readonly string[] ProfileValues = { "DeviceTrafficRules", "TunnelConfiguration", "CustomConfiguration" };

        /// <summary>
        /// StringWriter reports UTF-16, so the serialized text carries a utf-16 XML declaration.
        /// </summary>
        private static string Xml<T>(T value)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }

        /// <summary>
        /// Each rule lists exactly one Desktop application. WriteProfile gives all three rules the
        /// same app, so changing the app moves every rule at once.
        /// </summary>
        private static TrafficRule Rule(string sequence, string action, string destination, string app, string friendlyName)
        {
            return new TrafficRule
            {
                SequenceNumber = sequence,
                TrafficAction = action,
                Destination = destination,
                Applications = new Applications { ApplicationList = { new ApplicationItem { Type = "Desktop", Text = app, FriendlyName = friendlyName } } }
            };
        }

        // The profile as the configuration install writes it: one XML value per part, as a multi-string.
        private static void WriteProfile(string app, string friendlyName)
        {
            // Rule 2 mixes a host glob that has a port list with a CIDR that has a single port.
            // The test reaches the first part by hostname and the second by address alone.
            var rules = new TrafficRules
            {
                DefaultAction = "BLOCK",
                TunnelMode = "PerApp",
                TrafficRuleList =
                {
                    Rule("1", "BLOCK", "blocked.corp.example.test", app, friendlyName),
                    Rule("2", "TUNNEL", "*.corp.example.test:[80,443], 127.0.0.0/8:8080", app, friendlyName),
                    Rule("3", "BYPASS", "*.public.example.test", app, friendlyName)
                }
            };
            // Each part is stored as a one-element string array, which is the multi-string form.
            Util.ChangeRegistry(TunnelKey, "DeviceTrafficRules", new[] { Xml(rules) }, false);
            Util.ChangeRegistry(TunnelKey, "TunnelConfiguration", new[] { Xml(new TunnelConfiguration { TunnelDomainResolution = "corp.example.test" }) }, false);
        }

        private static VPN_ACTION Access(ITrafficRulesEnforcer enforcer, string app, string host, ushort port, out string friendlyName, out bool ipRuleMatched)
        {
            return enforcer.ApplyRuleOnAccess(VPN_PROTOCOL.TCP, app, out friendlyName, out _, out ipRuleMatched, host, new IPDestination("127.0.0.1", port), port);
        }

        /// <summary>
        /// Uses a fresh temporary LiteDB folder, so the profile rows saved here are removed with
        /// the folder in finally.
        /// </summary>
        [Fact]
        public void RegistryProfileReachesTrafficRulesAndGateway()
        {
            var conf = Configuration.GetInstance();
            string savedServer = conf["tunnel_server_address"], savedDbFolder = conf["litedb_folder"];
            string dbFolder = Path.Combine(Path.GetTempPath(), "tc-config-" + Guid.NewGuid().ToString("N"));
            object[] savedValues;
            RegistryValueKind[] savedKinds;
            using (var key = Registry.LocalMachine.CreateSubKey(TunnelKey))
            {
                savedValues = ProfileValues.Select(n => key.GetValue(n)).ToArray();
                // Kinds are saved next to values so the restore writes them back unchanged. A
                // missing value gets Unknown, but that entry is never used, because a null saved
                // value is deleted instead of set.
                savedKinds = ProfileValues.Select(n => key.GetValue(n) == null ? RegistryValueKind.Unknown : key.GetValueKind(n)).ToArray();
                // The false argument stops DeleteValue from throwing when the value is absent.
                key.DeleteValue("CustomConfiguration", false);
            }
            var manager = new ConfigurationManager();
            // The enforcer is never handed to the manager, yet the assertions below read the
            // manager's update through it.
            var enforcer = new TrafficRulesEnforcer();
            try
            {
                // The stored tunnel configuration of the active device profile names the gateway.
                conf["litedb_folder"] = dbFolder;
                LiteDbHelper.Instance.SaveTunnelConfigurationJson("{}", "UDID1", "c1", "og1", false, "mdm", "test", "127.0.0.1", "p1", false);
                LiteDbHelper.Instance.SaveActiveProfile("p1", false, "UDID1");
                WriteProfile("/opt/apps/alpha", "alpha");

                // Reads the registry values WriteProfile stored and applies them; everything
                // asserted below depends on this call.
                manager.UpdateConfigurationFromRegistryOnRegistryChanged(true);

                Assert.Equal("127.0.0.1", conf["tunnel_server_address"]);
                Assert.Equal(VPN_ACTION.BLOCK, enforcer.GetDefaultAction());
                Assert.Equal(TUNNEL_MODE.PER_APP_MODE, enforcer.GetTunnelMode());
                // Port 443 is in rule 2's [80,443] list. The friendly name comes from the matching
                // rule's application entry, and ipRuleMatched stays false because the host name
                // matched.
                Assert.Equal(VPN_ACTION.TUNNEL, Access(enforcer, "/opt/apps/alpha", "www.corp.example.test", 443, out string friendlyName, out bool ipRuleMatched));
                Assert.Equal("alpha", friendlyName);
                Assert.False(ipRuleMatched);
                // Rule 1 comes before rule 2, whose glob matches too.
                Assert.Equal(VPN_ACTION.BLOCK, Access(enforcer, "/opt/apps/alpha", "blocked.corp.example.test", 443, out _, out _));
                Assert.Equal(VPN_ACTION.BYPASS, Access(enforcer, "/opt/apps/alpha", "www.public.example.test", 443, out _, out _));
                Assert.Equal(VPN_ACTION.TUNNEL, Access(enforcer, "/opt/apps/alpha", null, 8080, out _, out ipRuleMatched));
                Assert.True(ipRuleMatched);
                // An app no rule lists matches nothing: TunnelClient then applies the default action.
                Assert.Equal(VPN_ACTION.UNASSIGNED, Access(enforcer, "/opt/apps/other", "www.corp.example.test", 443, out _, out _));
                // Domain lookups take no application. A tunneled glob gives TUNNEL, and an
                // unlisted name gets the BLOCK default, unlike the UNASSIGNED that
                // ApplyRuleOnAccess returns for an unlisted app.
                Assert.Equal(VPN_ACTION.TUNNEL, enforcer.ApplyRuleOnDomain("www.corp.example.test"));
                Assert.Equal(VPN_ACTION.BLOCK, enforcer.ApplyRuleOnDomain("www.unlisted.test"));

                // A changed profile that gives the rules to another app replaces the rules in force.
                WriteProfile("/opt/apps/beta", "beta");
                // The second update must replace the earlier rules, not add to them: alpha no
                // longer matches.
                manager.UpdateConfigurationFromRegistryOnRegistryChanged(true);

                Assert.Equal(VPN_ACTION.TUNNEL, Access(enforcer, "/opt/apps/beta", "www.corp.example.test", 443, out friendlyName, out _));
                Assert.Equal("beta", friendlyName);
                Assert.Equal(VPN_ACTION.UNASSIGNED, Access(enforcer, "/opt/apps/alpha", "www.corp.example.test", 443, out _, out _));
            }
            finally
            {
                enforcer.Dispose();
                conf["tunnel_server_address"] = savedServer;
                conf["litedb_folder"] = savedDbFolder;
                if (Directory.Exists(dbFolder))
                    Directory.Delete(dbFolder, true);
                // Each value is written back with its saved kind, or deleted if it did not exist
                // before. This also restores the CustomConfiguration value deleted at the start.
                using (var key = Registry.LocalMachine.CreateSubKey(TunnelKey))
                {
                    for (int i = 0; i < ProfileValues.Length; i++)
                    {
                        if (savedValues[i] == null)
                            key.DeleteValue(ProfileValues[i], false);
                        else
                            key.SetValue(ProfileValues[i], savedValues[i], savedKinds[i]);
                    }
                }
            }
        }

        // Each NRPT rule as "name=servers", sorted.
        internal static string[] NrptRules()
        {
            // CreateSubKey opens the table and creates it if missing, so a machine without NRPT
            // rules yields an empty array instead of a null key.
            using (var table = Registry.LocalMachine.CreateSubKey(NrptTable))
            {
                // Only the first entry of each rule's multi-string Name is used. A missing
                // GenericDNSServers value joins as empty, as in "other.test=". The ordinal sort
                // gives a fixed order to compare against.
                return table.GetSubKeyNames().Select(n =>
                {
                    using (var rule = table.OpenSubKey(n))
                        return ((string[])rule.GetValue("Name"))[0] + "=" + rule.GetValue("GenericDNSServers");
                }).OrderBy(r => r, StringComparer.Ordinal).ToArray();
            }
        }

        [Fact]
        public void NrptRulesFollowTunneledDomainsAndGoOnQuit()
        {
            var conf = Configuration.GetInstance();
            string[] keys = { "tunnel_server_address", "exclude_fqdn_list", "system_network_mode" };
            string[] saved = keys.Select(k => conf[k]).ToArray();
            // A rule the program did not create; it must survive both Init and Quit.
            const string foreignRule = NrptTable + @"\{TEST-FOREIGN-RULE}";
            try
            {
                conf["tunnel_server_address"] = "GW.corp.example.test";
                conf["exclude_fqdn_list"] = "public.corp.example.test";
                // Both address families are enabled, stored as the integer value of the combined
                // flags.
                conf["system_network_mode"] = ((int)(NetworkModeFlags.eIp4 | NetworkModeFlags.eIp6)).ToString();
                using (var rule = Registry.LocalMachine.CreateSubKey(foreignRule))
                    rule.SetValue("Name", new[] { "other.test" });
                // Added through the same helper before NrptManager starts; the first assertion
                // expects Init to have removed it.
                Util.AddNrptRegistry("stale.example.test", "127.0.0.1");

                var nrpt = new NrptManager();
                // The tunneled domain gets one rule per given address. The gateway name, which is
                // lowercased from GW., and the excluded name each get a single rule with both
                // servers joined by ";".
                nrpt.Init(new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }, new[] { "corp.example.test" });
                // Tunneled domains go to the loopback DNS server; the gateway inside them and the
                // excluded names go to the system DNS servers; the stale rule is gone.
                Assert.Equal(new[] { "corp.example.test=127.0.0.1", "corp.example.test=::1", "gw.corp.example.test=127.0.0.1;::1",
                    "other.test=", "public.corp.example.test=127.0.0.1;::1" }, NrptRules());

                nrpt.Quit();
                // Quit removes every rule the manager wrote and leaves the foreign one.
                Assert.Equal(new[] { "other.test=" }, NrptRules());
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++)
                    conf[keys[i]] = saved[i];
                // The false argument lets this run even if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(foreignRule, false);
            }
        }

        /// <summary>
        /// Shares its status cases with GatewayControlTests and adds three of its own; '?' shows
        /// that an unlisted character gives USER_AUTHENTICATION_FAILED.
        /// </summary>
        [Theory]
        [MemberData(nameof(GatewayControlTests.TearDownStatuses), MemberType = typeof(GatewayControlTests))]
        [InlineData('B', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_BLOCKED)]
        [InlineData('D', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_DEVICE_DELETED)]
        [InlineData('?', VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED)]
        public void DisconnectReasonForMultiAuthStatus(char status, VPN_DISCONNECTED_REASON expected)
        {
            Assert.Equal(expected, Util.GetDisconnectReasonCode(status));
        }
    }
}
