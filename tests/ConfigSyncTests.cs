using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TunnelClient.DRANERIOClient;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using VPNCommon;
using Xunit;
using static TunnelClient.Tests.GatewayFixture;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Issue 9 jobs 1, 2 and 4, issue 12: the configuration sync in STC and MDM mode (the first at
    /// start after enrollment) and the messaging long poll, through the program's parts as Program
    /// joins them, against the UEM stand-in.
    /// </summary>
    public class ConfigSyncTests
    {
        const string Udid = "H17UDID0001";

        /// <summary>
        /// The body gets a Program (not started yet) and the UEM stand-in (uemArgs) in config_mode
        /// mode; then the program stops, the settings are put back and LiteDB is emptied.
        /// </summary>
        static void WithUem(string mode, Action<Program, UemFixture> body, params string[] uemArgs)
        {
            var config = Configuration.GetInstance();
            string savedMode = config["config_mode"], gateway = config["tunnel_server_address"];
            var program = new Program();
            using (var uem = new UemFixture(uemArgs))
            {
                try
                {
                    config["config_mode"] = mode;
                    body(program, uem);
                }
                finally
                {
                    program.Stop();
                    config["config_mode"] = savedMode;
                    config["tunnel_server_address"] = gateway;
                    LiteDbHelper.Instance.CleanupDBData();
                }
            }
        }

        static bool InRoot(string certFile)
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try { return store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(certFile).Thumbprint, false).Count > 0; }
            finally { store.Close(); }
        }

        [Fact]
        public void StcSyncInstallsThePayloadAndTheProfileTakesEffect()
        {
            var config = Configuration.GetInstance();
            WithUem("stc", (program, uem) =>
            {
                config["tunnel_server_address"] = "gateway.unset";
                uem.EnrollStc(Udid, "h17-secret");
                // With no sync yet, the enrollment's sync interval has the start sync at once.
                program.Start();
                var client = program.TunnelClient;
                Assert.True(WaitFor(() => client.GetActionForDomain("app.corp.example.com") == VPN_ACTION.TUNNEL), uem.Log);
                Assert.Equal(VPN_ACTION.BLOCK, client.GetActionForDomain("blocked.example.com"));
                Assert.Equal("localhost", config["tunnel_server_address"]);
                Assert.Contains("beacon check-in from " + Udid, uem.Log);
                Assert.True(uem.Count("GET /DevicesGateway/devices/tunnel/discovery") == 1, uem.Log);
                using (var key = Registry.LocalMachine.OpenSubKey(UemFixture.TunnelKey))
                    Assert.NotNull(key.GetValue("DeviceTrafficRules"));
                Assert.NotEmpty(DatabaseHelper.Instance.GetServerCertificateEntity(Udid, string.Empty));
                Assert.True(InRoot(Path.Combine(uem.CertDir, "ca.crt")));
                Assert.Equal(Tuple.Create("localhost", uem.Port.ToString()), LiteDbHelper.Instance.GetDranerioInfo());
            });
        }

        [Theory]
        [InlineData("litedb")]
        [InlineData("mdm")]
        public void MdmSyncFetchesTheDeviceAndUserProfilesAndThenGets304(string mode)
        {
            var config = Configuration.GetInstance();
            // The console's data with a user profile of its own (payload-<profile uuid>.json).
            string data = Path.Combine(Path.GetTempPath(), "h17-uem-data");
            Directory.CreateDirectory(data);
            foreach (var file in Directory.GetFiles(Path.Combine(UemFixture.RepoRoot, "stubs", "uem"), "*.json"))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)), true);
            File.WriteAllText(Path.Combine(data, "payload-user-1.json"), File.ReadAllText(Path.Combine(data, "payload.json")).Replace("*.corp.example.com", "*.user.example.com"));
            WithUem(mode, (program, uem) =>
            {
                config["tunnel_server_address"] = "gateway.unset";
                uem.EnrollHub(Udid, "h17-secret", uem.SyncUrl("device-1"), uem.SyncUrl("user-1", "User"));
                program.Start();
                var client = program.TunnelClient;
                Assert.True(WaitFor(() => client.GetActionForDomain("app.corp.example.com") == VPN_ACTION.TUNNEL), uem.Log);
                Assert.Equal("localhost", config["tunnel_server_address"]);
                Assert.True(WaitFor(() => LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(true) != null));
                string userJson = LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(true).TunnelConfigJson;
                Assert.Contains("*.user.example.com", userJson);
                Assert.Equal(1, uem.Count("profile_uuid=user-1 HTTP/1.1 -> 200"));

                // The next sync (asked again while the first one is still ending) sends the ETags
                // back; the 304s, the user profile's too, leave everything as it is.
                Assert.True(WaitFor(() =>
                {
                    if (uem.Count("-> 304") == 0)
                        program.ConfigurationManager.StartConfigFetch();
                    return uem.Count("-> 304") == 2;
                }), uem.Log);
                Assert.Equal(userJson, LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(true).TunnelConfigJson);
                Assert.Equal(VPN_ACTION.TUNNEL, client.GetActionForDomain("app.corp.example.com"));
            }, "--data", data);
        }

        [Fact]
        public void MessagingPollPollsAgainOnEmptyAnswersAndSyncsOnTheSyncCommand()
        {
            WithUem("stc", (program, uem) =>
            {
                uem.EnrollStc(Udid, "h17-secret");
                DatabaseHelper.Instance.SaveLastSyncTime(DateTime.Now, Udid);
                // The messaging host of an earlier sync, as TunnelAPIHandler keeps it.
                LiteDbHelper.Instance.SaveDranerioInfo(Udid, "localhost", uem.Port.ToString());
                program.Start();

                Assert.True(WaitFor(() => uem.Count("messaging poll from " + Udid + global::TunnelClient.DRANERIOClient.DranerioClientHandler.OriginUidAppend + " -> empty") >= 2), uem.Log);
                Assert.Equal(0, uem.Count("beacon check-in"));
                Assert.True(uem.Send("sync"));
                Assert.True(WaitFor(() => uem.Count("-> SYNCTUNNEL") == 1), uem.Log);
                Assert.True(WaitFor(() => program.TunnelClient.GetActionForDomain("app.corp.example.com") == VPN_ACTION.TUNNEL), uem.Log);
                Assert.Equal(1, uem.Count("beacon check-in from " + Udid));
                int polls = uem.Count("messaging poll");
                Assert.True(WaitFor(() => uem.Count("messaging poll") > polls), uem.Log);
            }, "--poll-wait", "0.5");
        }

        /// <summary>The messaging service answering every poll with a server error.</summary>
        sealed class FailingMessaging : IHttpClientHandler
        {
            public int Polls;
            public HttpClient Client { get; } = new HttpClient();
            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage message)
            {
                Interlocked.Increment(ref Polls);
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }
        }

        // Refused polls are failures: three quick ones in a row pause the poll.
        [Fact]
        public void RefusedMessagingPollsPauseThePoll()
        {
            using (new StorageTests.Device("stc", "http://127.0.0.1:1"))
            {
                LiteDbHelper.Instance.SaveDranerioInfo(Udid, "localhost", "1");
                var messaging = new FailingMessaging();
                var handler = new DranerioClientHandler(null, messaging);
                handler.Init();
                Thread.Sleep(5500);
                handler.Quit();
                Assert.Equal(3, messaging.Polls);
            }
        }
    }
}
