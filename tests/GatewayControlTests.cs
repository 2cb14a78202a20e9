using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Win32;
using TunnelClient.Entity;
using TunnelClient.Storage;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Issue 8 job 5: the gateway stand-in's control frames (stdin commands of gateway.py) reach
    /// the connected client through its own downstream.
    /// </summary>
    public class GatewayControlTests : IClassFixture<GatewayControlTests.Connected>
    {
        // One client and gateway for the class (xunit wants a single constructor).
        public class Connected : GatewayFixture { }

        private readonly GatewayFixture gw;
        private TunnelClient Client => gw.Client;

        public GatewayControlTests(Connected gw)
        {
            this.gw = gw;
            if (!Client.Connected)
                gw.Restart();
            Assert.True(GatewayFixture.WaitFor(() => Client.Connected, 15000), "not connected\n" + gw.GatewayLog);
        }

        private static bool WaitFor(Func<bool> condition) => GatewayFixture.WaitFor(condition, 5000);

        private bool Disconnected(VPN_DISCONNECTED_REASON reason) =>
            WaitFor(() => Client.VpnDisconnectedReason == reason && Client.VpnState == VPN_STATE.DISCONNECTED);

        // What the driver stand-in answers for a new TCP connection of this process to 127.0.0.1:9.
        private string AppConnects() => gw.DriverCommand("io tcp 127.0.0.1 40000 127.0.0.1 9 " + Process.GetCurrentProcess().Id);

        [Fact]
        public void JwtSamlAndDisconnect()
        {
            // A stale duplicate session (G): the gateway drops the older one, this one goes on.
            gw.Command("authfail G");
            // JWT saved, then a challenge is answered with it; deleted, then answered without one
            // and the redirect taken instead.
            gw.Command("jwtsave tok.en-1");
            gw.Command("jwtchallenge https://login.jwt.example/jwt");
            Assert.Equal("JWT WITH_TOKEN tok.en-1", gw.WaitEvent("JWT "));
            gw.Command("jwtdelete");
            gw.Command("jwtchallenge https://login.jwt.example/jwt");
            Assert.Equal("JWT WITHOUT_TOKEN", gw.WaitEvent("JWT "));
            Assert.True(WaitFor(() => Client.SamlAuthHandler.GetSAMLRedirectURL() == "https://login.jwt.example/jwt"));

            // SAML redirect recorded; the IdP's domains are bypassed: a host beside the IdP's,
            // here resolved to the tunneled 127.0.0.1, is no longer tunneled.
            Client.SamlAuthHandler.ResetSAMLRedirectURLandURLFlag();
            Client.DnsHandler.DnsCacheTable.AddCacheEntry(new List<DnsNameCacheEntry> { new DnsNameCacheEntry("cdn.idp.example", new[] { IPAddress.Loopback }, false) });
            Assert.StartsWith("redirect ", AppConnects());
            gw.Command("saml https://sso.idp.example/saml/login?r=1");
            Assert.True(WaitFor(() => Client.SamlAuthHandler.GetSAMLRedirectURLFlag()));
            Assert.Equal("https://sso.idp.example/saml/login?r=1", Client.SamlAuthHandler.GetSAMLRedirectURL());
            Assert.Contains("sso.idp.example", Client.DnsHandler.SamlDomains);
            Assert.Contains("*.idp.example", Client.DnsHandler.SamlDomains);
            Assert.StartsWith("bypass ", AppConnects());
            Assert.True(Client.Connected);

            gw.Command("disconnect");
            gw.WaitEvent("CLOSED");
            Assert.True(Disconnected(VPN_DISCONNECTED_REASON.SERVER_REQUESTED_REMOTE_DISCONNECT));
        }

        /// <summary>The multi-auth failure statuses that tear the session down, with their disconnect reason.</summary>
        public static readonly TheoryData<char, VPN_DISCONNECTED_REASON> TearDownStatuses = new TheoryData<char, VPN_DISCONNECTED_REASON>
        {
            { 'W', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_NOT_IN_WHITELIST },
            { 'A', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_ADAPTIVE_AUTH },
            { 'C', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_NON_COMPLIANT },
            { 'I', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_API_FAILURE },
            { 'M', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_NOT_MANAGED },
            { 'Z', VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_BLOCKED_BY_ZTNA },
            { 'S', VPN_DISCONNECTED_REASON.MULTI_AUTH_SAML_FAILURE },
        };

        [Theory]
        [MemberData(nameof(TearDownStatuses))]
        public void AuthFailureTearsDownWithItsReason(char status, VPN_DISCONNECTED_REASON reason)
        {
            gw.Command("authfail " + status);
            gw.WaitEvent("CLOSED");
            Assert.True(Disconnected(reason), Client.VpnState + " " + Client.VpnDisconnectedReason);
        }

        [Fact]
        public void AuthFailureBlockedBacksOff()
        {
            int interval = Client.NextTryInterval;
            Client.LastTryConnectTime = DateTime.Now.AddMinutes(-10);   // the session has been up a while
            gw.Command("authfail B");
            Assert.True(Disconnected(VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_BLOCKED));
            Assert.True(Client.TunnelBlocked);
            Assert.Equal(interval > 40 ? 5 : 2 * interval, Client.NextTryInterval);

            // Within the interval a tunneled app connection does not dial; after it, it does.
            DateTime blockedAt = Client.LastTryConnectTime;
            AppConnects();
            Assert.Equal(blockedAt, Client.LastTryConnectTime);
            Assert.Equal(VPN_STATE.DISCONNECTED, Client.VpnState);
            Client.LastTryConnectTime = blockedAt.AddSeconds(-Client.NextTryInterval);
            AppConnects();
            Assert.True(GatewayFixture.WaitFor(() => Client.Connected && !Client.TunnelBlocked, 15000));
        }

        [Fact]
        public void AuthFailureDeviceDeletedWipesEnrollment()
        {
            const string udid = "H14DELETEDDEVICE";
            var clientCert = new X509Certificate2(Path.Combine(gw.CertDir, "ca.crt"));
            var gatewayCert = new X509Certificate2(Path.Combine(gw.CertDir, "wrong-pin.crt"));
            string mode = Configuration.GetInstance()["config_mode"];
            try
            {
                // An STC enrollment as the enrollment and the sync record it.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GatewayFixture.ProfileKey))
                    key.SetValue("DeviceUdid", udid);
                InStore(StoreName.My, clientCert, true);
                InStore(StoreName.Root, gatewayCert, true);
                DatabaseHelper.Instance.SaveClientCertificate(new CertificateEntity { CertificateThumbprint = clientCert.Thumbprint }, udid, "");
                DatabaseHelper.Instance.SaveGatewayEntity(new Gateway { host = "localhost", tls_server_certificates = new List<TlsServerCertificate>
                    { new TlsServerCertificate { active = true, certificate = File.ReadAllText(Path.Combine(gw.CertDir, "wrong-pin.crt")) } } }, udid);
                Configuration.GetInstance()["config_mode"] = "stc";

                gw.Command("authfail D");
                Assert.True(Disconnected(VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_DEVICE_DELETED));
                Assert.Null(DatabaseHelper.Instance.GetDeviceUdId());
                Assert.Null(DatabaseHelper.Instance.GetClientCertificateEntity(udid, ""));
                Assert.False(InStore(StoreName.My, clientCert));
                Assert.False(InStore(StoreName.Root, gatewayCert));
            }
            finally
            {
                Configuration.GetInstance()["config_mode"] = mode;
                DatabaseHelper.Instance.DeleteEnrollmentData();
                InStore(StoreName.My, clientCert, false);
                InStore(StoreName.Root, gatewayCert, false);
            }
        }

        // Whether cert is in the local machine store; with add given, adds or removes it first.
        private static bool InStore(StoreName name, X509Certificate2 cert, bool? add = null)
        {
            using (var s = new X509Store(name, StoreLocation.LocalMachine))
            {
                s.Open(OpenFlags.ReadWrite);
                if (add == true) s.Add(cert);
                if (add == false) s.Remove(cert);
                return s.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
            }
        }
    }

    /// <summary>
    /// Issue 8 job 6: the native data plane dials through the winclientlib stand-in, which has no
    /// TLS; no gateway is needed.
    /// </summary>
    public class NativeDataPlaneTests
    {
        [Fact]
        public void NativeDialFailsBackToDisconnectedAndDialsAgain()
        {
            var config = Configuration.GetInstance();
            string native = config["use_native_dataplane"], onDemand = config["on_demand"], driverPort = config["driver_control_port"];
            string certs = Path.Combine(Path.GetTempPath(), "tc-native-" + Guid.NewGuid().ToString("N"));
            Process.Start("bash", "\"" + Path.Combine(GatewayFixture.RepoRoot, "stubs", "make-certs.sh") + "\" \"" + certs + "\"").WaitForExit(60000);
            // Native code loads the certificate itself by thumbprint: the certificate alone will do.
            var cert = new X509Certificate2(Path.Combine(certs, "client.crt"));
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            var program = new Program();
            try
            {
                config["use_native_dataplane"] = "true";
                config["on_demand"] = "0";
                config["driver_control_port"] = GatewayFixture.FreeUdpPort().ToString();
                program.Start();
                var client = program.TunnelClient;
                Func<bool> failed = () => client.VpnDisconnectedReason == VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED && client.VpnState == VPN_STATE.DISCONNECTED;
                Assert.True(client.ClientStarted);
                Assert.True(GatewayFixture.WaitFor(failed, 5000));

                // Each new dial reaches the native session again (the failure comes back on another
                // thread, so several rounds give a race between the two a chance to show).
                for (int i = 0; i < 5; i++)
                {
                    client.UpdateDisconnectReason(VPN_DISCONNECTED_REASON.NONE);
                    DateTime lastTry = client.LastTryConnectTime;
                    Thread.Sleep(20);
                    client.StartRunClient();
                    Assert.True(client.LastTryConnectTime > lastTry, "dial " + i + " refused");
                    Assert.True(GatewayFixture.WaitFor(failed, 5000));
                }
            }
            finally
            {
                program.Stop();
                config["use_native_dataplane"] = native;
                config["on_demand"] = onDemand;
                config["driver_control_port"] = driverPort;
                store.Remove(cert);
                store.Close();
                Directory.Delete(certs, true);
            }
        }
    }
}
