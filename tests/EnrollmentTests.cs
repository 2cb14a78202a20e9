using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using VPNCommon;
using Xunit;
using static TunnelClient.Tests.GatewayFixture;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Issue 9 jobs 3 and 5: client certificate enrollment (PKCS#12 and SCEP) and the device data
    /// deletion on the multi-auth 'D' status, in STC mode, as Program joins the parts.
    /// </summary>
    public class EnrollmentTests
    {
        /// <summary>
        /// Device id both tests enroll with; it keys the database lookups and must appear in the
        /// SCEP request's aw-device-uid header and Authorization prefix.
        /// </summary>
        const string Udid = "H18UDID0001";

        /// <summary>
        /// Returns the first certificate with this thumbprint in the LocalMachine store, or null;
        /// validOnly false means expired or untrusted certificates are found too.
        /// </summary>
        static X509Certificate2 Find(StoreName name, string thumbprint)
        {
            using (var store = new X509Store(name, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
            }
        }

        /// <summary>Takes note of the tunnel key; the action puts its values and sub keys back.</summary>
        static Action KeepTunnelKey()
        {
            // When the key does not exist, key is null, values and subKeys stay null, and the
            // returned action deletes whatever tunnel key the test created.
            using (var key = Registry.LocalMachine.OpenSubKey(UemFixture.TunnelKey))
            {
                // Each value is kept with its registry kind, so SetValue writes it back as the
                // same type, for example a DWORD stays a DWORD.
                var values = key?.GetValueNames().ToDictionary(n => n, n => Tuple.Create(key.GetValue(n), key.GetValueKind(n)));
                var subKeys = key?.GetSubKeyNames();
                return () =>
                {
                    if (values == null)
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(UemFixture.TunnelKey, false);
                        return;
                    }
                    using (var k = Registry.LocalMachine.CreateSubKey(UemFixture.TunnelKey))
                    {
                        // Values added since the snapshot are deleted before the original values
                        // are written back.
                        foreach (var name in k.GetValueNames().Except(values.Keys))
                            k.DeleteValue(name);
                        foreach (var value in values)
                            k.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
                        // Only sub keys whose names did not exist at the snapshot are deleted,
                        // with their trees; sub keys that existed keep their current contents.
                        foreach (var name in k.GetSubKeyNames().Except(subKeys))
                            k.DeleteSubKeyTree(name);
                    }
                };
            }
        }

        /// <summary>
        /// Removes every certificate matching the thumbprint; with no match the store is left
        /// unchanged.
        /// </summary>
        static void Remove(StoreName name, string thumbprint)
        {
            using (var store = new X509Store(name, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var cert in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                    store.Remove(cert);
            }
        }

        [Fact]
        public void StcEnrollmentInstallsThePkcs12AndThenEnrollsThroughScep()
        {
            var config = Configuration.GetInstance();
            // Read before any change so the finally block can put them back; device_id is restored
            // as well.
            string mode = config["config_mode"], gateway = config["tunnel_server_address"], device = config["device_id"];
            var restoreKey = KeepTunnelKey();
            var program = new Program();
            using (var uem = new UemFixture())
            {
                string thumbprint = new X509Certificate2(Path.Combine(uem.CertDir, "client.crt")).Thumbprint;
                try
                {
                    // Clears any leftover certificate so the start sync sees no client certificate
                    // and goes the PKCS#12 way.
                    Remove(StoreName.My, thumbprint);
                    config["config_mode"] = "stc";
                    config["tunnel_server_address"] = "gateway.unset";
                    uem.EnrollStc(Udid, "h18-secret");
                    program.Start();

                    // No client certificate yet: the start sync fetches a one-time token and the
                    // metadata, which hand out the PKCS#12; it is installed with its key and recorded.
                    Assert.True(WaitFor(() => DatabaseHelper.Instance.GetClientCertificateEntity(Udid, string.Empty) != null), uem.Log);
                    Assert.Equal(thumbprint, DatabaseHelper.Instance.GetClientCertificateEntity(Udid, string.Empty).CertificateThumbprint);
                    Assert.True(Find(StoreName.My, thumbprint)?.HasPrivateKey, "client certificate with its key in LocalMachine\\My");
                    // Exactly one one-time token request may appear in the UEM log for this
                    // enrollment.
                    Assert.Equal(1, uem.Count("POST /DeviceServices/tunnel/onetimetoken HTTP/1.1 -> 200"));

                    // The certificate is gone and the console now enrolls by SCEP: winscep fetches the
                    // SCEP URL through the client's signed request and the result is installed.
                    Assert.True(uem.Send("certmode scep"));
                    // With the certificate gone and the console set to SCEP, the next config fetch
                    // has to enroll again, this time by SCEP.
                    Remove(StoreName.My, thumbprint);
                    // The condition calls StartConfigFetch on every poll, so fetches repeat until
                    // the UEM log shows a SCEP request.
                    Assert.True(WaitFor(() => { program.ConfigurationManager.StartConfigFetch(); return uem.Count("/scep?challenge=") > 0; }), uem.Log);
                    Assert.True(WaitFor(() => Find(StoreName.My, thumbprint) != null), uem.Log);
                    // Single fails if the log holds no SCEP request or more than one.
                    string scep = uem.Log.Split('\n').Single(l => l.Contains("/scep?challenge="));
                    // The logged request must have got 200 and carried the device uid header and
                    // an Authorization value beginning with the Udid and a colon.
                    Assert.Contains("-> 200 aw-device-uid=" + Udid + " Authorization=" + Udid + ":", scep);
                    Assert.True(Find(StoreName.My, thumbprint).HasPrivateKey);
                    Assert.False(program.TunnelClient.CertRevoked);
                }
                finally
                {
                    program.Stop();
                    config["config_mode"] = mode;
                    config["tunnel_server_address"] = gateway;
                    config["device_id"] = device;
                    Remove(StoreName.My, thumbprint);
                    // Clears the LiteDB records the sync wrote, so the next test starts without
                    // them.
                    LiteDbHelper.Instance.CleanupDBData();
                    restoreKey();
                }
            }
        }

        [Fact]
        public void DeviceDeletedRemovesWhatEnrollmentAndSyncRecorded()
        {
            // The connected client of an STC device whose console hands out the gateway stand-in's
            // root and client PKCS#12: a sync installs and records them, 'D' takes all of it away.
            var config = Configuration.GetInstance();
            string mode = config["config_mode"], device = config["device_id"];
            var restoreKey = KeepTunnelKey();
            // Stays null unless the fixtures came up, so the finally block removes the CA from
            // Root only once its thumbprint is known.
            string caThumbprint = null;
            config["config_mode"] = "stc";
            try
            {
                using (var gw = new GatewayFixture())
                using (var uem = new UemFixture("--p12", Path.Combine(gw.CertDir, "client.p12"), "--set-file", "GATEWAY_CA=" + Path.Combine(gw.CertDir, "gateway.crt")))
                {
                    string clientThumbprint = new X509Certificate2(Path.Combine(gw.CertDir, "client.crt")).Thumbprint;
                    string gatewayThumbprint = new X509Certificate2(Path.Combine(gw.CertDir, "gateway.crt")).Thumbprint;
                    caThumbprint = new X509Certificate2(Path.Combine(gw.CertDir, "ca.crt")).Thumbprint;
                    uem.EnrollStc(Udid, "h18-secret");
                    gw.Program.ConfigurationManager.StartConfigFetch();
                    Assert.True(WaitFor(() => DatabaseHelper.Instance.GetClientCertificateEntity(Udid, string.Empty) != null), uem.Log);
                    Assert.Equal(clientThumbprint, DatabaseHelper.Instance.GetClientCertificateEntity(Udid, string.Empty).CertificateThumbprint);
                    Assert.NotEmpty(DatabaseHelper.Instance.GetServerCertificateEntity(Udid, string.Empty));
                    Assert.NotNull(LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(false));
                    // The 'D' status reaches the client over its gateway session, so the session
                    // must be connected before the command is sent.
                    Assert.True(GatewayFixture.WaitFor(() => gw.Client.Connected, 15000), gw.GatewayLog);

                    gw.Command("authfail D");
                    // The device UDID going null is waited on as the sign that deletion ran; the
                    // asserts after it check the rest without waiting.
                    Assert.True(WaitFor(() => DatabaseHelper.Instance.GetDeviceUdId() == null));
                    Assert.Null(Find(StoreName.My, clientThumbprint));
                    Assert.Null(Find(StoreName.Root, gatewayThumbprint));
                    Assert.Null(DatabaseHelper.Instance.GetServerName());
                    Assert.Null(DatabaseHelper.Instance.GetHmac());
                    Assert.False(Util.GetEnrollmentStatus());
                    Assert.Null(DatabaseHelper.Instance.GetScepEntity().ScepEntity);
                    Assert.Null(DatabaseHelper.Instance.GetClientCertificateEntity(Udid, string.Empty));
                    Assert.Empty(DatabaseHelper.Instance.GetServerCertificateEntity(Udid, string.Empty));
                    Assert.Null(LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(false));
                }
            }
            finally
            {
                config["config_mode"] = mode;
                config["device_id"] = device;
                restoreKey();
                // ca.crt is not among what the 'D' checks cover, so it is removed here by hand.
                if (caThumbprint != null)
                    Remove(StoreName.Root, caThumbprint);
                LiteDbHelper.Instance.CleanupDBData();
            }
        }
    }
}
