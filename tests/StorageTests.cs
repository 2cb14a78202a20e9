/*
 * Integration tests that run TunnelAPIHandler and SamlAuthenticationHandler against the shared
 * DatabaseHelper and LiteDbHelper singletons and the Configuration instance. Device puts an
 * enrolled state into the tunnel registry key, the configuration settings and both HMAC stores,
 * and its Dispose clears storage and restores the settings. Every test acts inside its using
 * block.
 */
using System;
using System.Text;
using Microsoft.Win32;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using TunnelClient.WebApi;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Issue 4: a configuration payload installed through TunnelAPIHandler lands in storage
    /// (registry, LiteDB) and reaches the configuration handlers; the JWT token kept per device.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// Internal so WebApiTests can sign and look up with the same UDID and key.
        /// </summary>
        internal const string Udid = "H16UDID0001";
        internal const string Key = "h16-secret";

        internal const string Payload = @"{""meta"":{""configuration"":{""og_uuid"":""og"",""uuid"":""c1"",""version"":""1""},
 ""device_traffic_rule_set"":{""og_uuid"":""og"",""uuid"":""d1"",""version"":""1""},""gateway"":{""og_uuid"":""og"",""uuid"":""g1"",""version"":""1""}},
 ""configuration"":{""name"":""cfg"",""sync_interval"":45},
 ""device_traffic_rule_set"":{""default_action"":""BLOCK"",""rules"":[{""sequence_number"":1,""action"":""TUNNEL"",""destinations"":[""*.corp.test""]}]},
 ""gateway"":{""host"":""127.0.0.1""},""authentication"":{""type"":""SCEP""}}";

        /// <summary>
        /// The device as the enrollment leaves it (STC: server, UDID, HMAC; hub: sync url, rapid
        /// sync) in the given config_mode; Dispose removes it and restores the settings.
        /// </summary>
        internal sealed class Device : IDisposable
        {
            internal const string TunnelKey = Util.C_TUNNEL_REG_KEY;
            /// <summary>
            /// Registry values Dispose deletes, including some the constructor does not write, such
            /// as DeviceTrafficRules.
            /// </summary>
            private static readonly string[] Values = { "EnrollmentStatus", "HubEnrollmentStatus", "RapidDtrEnabled", "TunnelConfigurationSyncEndpointUrl", "DeviceTrafficRules", "TunnelConfiguration", "CustomConfiguration" };
            /// <summary>
            /// Read into saved in this order and written back by index, so the two arrays must stay
            /// parallel.
            /// </summary>
            private static readonly string[] Settings = { "config_mode", "device_id", "tunnel_server_address" };
            private readonly string[] saved;

            public Device(string mode, string serverUrl)
            {
                var config = Configuration.GetInstance();
                saved = Array.ConvertAll(Settings, k => config[k]);
                config["config_mode"] = mode;
                // Cleared so the JWT test runs with no device_id set.
                config["device_id"] = null;
                // Flat name/value pairs stepped by two below; the length must stay even or
                // values[i + 1] runs past the end. Twelve entries give six registry values.
                var values = new[] { "ServerName", serverUrl, "DeviceUdid", Udid, "Hmac", Key, "EnrollmentStatus", "True", "HubEnrollmentStatus", "True", "RapidDtrEnabled", "True" };
                for (int i = 0; i < values.Length; i += 2)
                    Util.ChangeRegistry(TunnelKey, values[i], values[i + 1], true);
                // The sync URL points at the same server, so a configuration fetch reaches the
                // test's LoopbackHttp.
                Util.ChangeRegistry(TunnelKey, "TunnelConfigurationSyncEndpointUrl", new[] { serverUrl + "/DevicesGateway/Tunnel-Devices/configuration?profile_context=Device&og_uuid=og&profile_uuid=P1" }, false);
                // Written to both stores because the tests switch config_mode between them.
                DatabaseHelper.Instance.StoreHmac(Key);
                LiteDbHelper.Instance.StoreHmac(Key);
            }

            public void Dispose()
            {
                DatabaseHelper.Instance.DeleteEnrollmentData();
                // The null check skips a missing key, and DeleteValue with false skips names that
                // are absent.
                using (var key = Registry.LocalMachine.OpenSubKey(TunnelKey, true))
                    foreach (var name in Values) key?.DeleteValue(name, false);
                LiteDbHelper.Instance.CleanupDBData();
                var config = Configuration.GetInstance();
                // Also restores tunnel_server_address, which the payload test changes.
                for (int i = 0; i < Settings.Length; i++) config[Settings[i]] = saved[i];
            }
        }

        [Theory]
        [InlineData("stc")]
        [InlineData("litedb")]
        public void InstalledPayloadReachesStorageAndHandlers(string mode)
        {
            // Discovery requests get an endpoint list; every other path gets Payload with ETag p1.
            // The using blocks dispose in reverse: enforcer, device, then server.
            using (var server = new LoopbackHttp(r => r.Path.EndsWith("/discovery")
                ? LoopbackHttp.Reply(200, @"{""endpoints"":[{""value"":[{""endpoint"":""DevicesGateway/tunnel-devices/configuration""}]}]}")
                : LoopbackHttp.Reply(200, Payload, "ETag: \"p1\"\r\n")))
            using (var device = new Device(mode, server.Url))
            using (var enforcer = new TrafficRulesEnforcer())
            {
                // Built on the same singletons the assertions read, so what the fetch stores is
                // what they see.
                var api = new TunnelAPIHandler(DatabaseHelper.Instance, new ApiWrapper(), LiteDbHelper.Instance);
                string response = null;
                bool fetchScep = false, tooMany = false, userProfile = false;
                // response is passed as the assertion message so a failure shows it.
                Assert.True(api.FetchTunnelPayLoadAndInstall(ref response, ref fetchScep, ref tooMany, ref userProfile), response);
                Assert.Equal("45", DatabaseHelper.Instance.GetSyncInterval(Udid));

                // As TunnelConfigProviderImpl applies a finished sync.
                var manager = new ConfigurationManager();
                // litedb applies the result through OnLiteDbUpdate; other modes take the
                // registry-change path.
                if (mode == "litedb")
                    manager.OnLiteDbUpdate();
                else
                    manager.UpdateConfigurationFromRegistryOnRegistryChanged(true);
                Assert.Equal(VPN_ACTION.BLOCK, enforcer.GetDefaultAction());
                // app.corp.test matches *.corp.test, so the single rule gives TUNNEL rather than
                // the BLOCK default.
                Assert.Equal(VPN_ACTION.TUNNEL, enforcer.ApplyRuleOnDomain("app.corp.test"));
                Assert.Equal("127.0.0.1", Configuration.GetInstance()["tunnel_server_address"]);
            }
        }

        [Fact]
        public void JwtFromGatewayIsReadBackUnderTheDeviceId()
        {
            using (new Device("stc", "http://127.0.0.1:1"))
            {
                var saml = new SamlAuthenticationHandler(() => { }, null);
                var token = Encoding.UTF8.GetBytes("header.payload.sig");
                // Frame of 7 + 18 = 25 bytes: command at index 4, token length at index 6 as one
                // byte, the token from index 7; bytes 0 to 3 and 5 stay zero.
                var packet = new byte[7 + token.Length];
                packet[4] = (byte)JWT_COMMAND.MULTI_AUTH_SERVER_JWT_TOKEN_SAVE;
                packet[6] = (byte)token.Length;
                token.CopyTo(packet, 7);

                // device_id is not set yet; the challenge reads the token under the enrolled UDID.
                Assert.True(saml.HandleJWTTokenCommandFromServer(packet));
                var store = DatabaseHelper.Instance;
                // Looked up under the stored UDID, since device_id was cleared.
                Assert.Equal("header.payload.sig", store.GetDeviceJwtToken(store.GetDeviceUdId()));
                Assert.Equal("header.payload.sig", LiteDbHelper.Instance.GetJwtToken());

                // The delete command carries no token: five bytes with the command at index 4.
                packet = new byte[5];
                packet[4] = (byte)JWT_COMMAND.MULTI_AUTH_JWT_TOKEN_DELETE;
                Assert.True(saml.HandleJWTTokenCommandFromServer(packet));
                // After deletion the lookup yields an empty string, not null.
                Assert.Equal(string.Empty, store.GetDeviceJwtToken(store.GetDeviceUdId()));
            }
        }
    }
}
