using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TunnelClient.Tests
{
    /// <summary>
    /// The management console stand-in (stubs/uem/uem.py) on a free loopback port, with the test
    /// certificates of stubs/make-certs.sh (CertDir): TLS with gateway.crt, --p12 client.p12 (password
    /// "tunnel"), --scep-p12 client-nopass.p12 and GATEWAY_CA = ca.crt for the payload; extra uem.py
    /// arguments go after these (a later --data or --cert-mode wins). The test CA is made trusted for
    /// Mono's TLS. EnrollStc / EnrollHub run stubs/enroll/enroll.py into the registry of this
    /// process (MONO_REGISTRY_PATH). Dispose stops the stand-in, takes the CA out of
    /// Mono's trust file and of the LocalMachine Root store (where the client installs the payload's
    /// gateway certificate and the PKCS#12's CA), the client certificate out of LocalMachine My
    /// (with its key pair file), and deletes the tunnel registry key (the enrollment and what the
    /// syncs stored there).
    /// </summary>
    public sealed class UemFixture : IDisposable
    {
        public const string TunnelKey = VPNCommon.Util.C_TUNNEL_REG_KEY;

        public static string RepoRoot { get; } = GatewayFixture.RepoRoot;
        public string CertDir { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uem-certs");
        public int Port { get; }
        /// <summary>https://localhost:PORT (Mono's TLS does not match IP addresses in the certificate).</summary>
        public string Url { get; }
        /// <summary>What uem.py wrote to stderr so far (one line per request, with the headers it logs).</summary>
        public string Log { get { lock (log) return log.ToString(); } }

        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();
        private readonly List<string> replies = new List<string>();

        public UemFixture(params string[] args)
        {
            Run("bash", Quote(Path.Combine(RepoRoot, "stubs", "make-certs.sh")), Quote(CertDir));
            GatewayFixture.Trust(Path.Combine(CertDir, "ca.crt"));
            string Cert(string name) => Quote(Path.Combine(CertDir, name));
            var all = new[] { Quote(Path.Combine(RepoRoot, "stubs", "uem", "uem.py")), "--port", "0",
                "--cert", Cert("gateway.crt"), "--key", Cert("gateway.key"), "--data", Quote(Path.Combine(RepoRoot, "stubs", "uem")),
                "--p12", Cert("client.p12"), "--p12-password", "tunnel", "--scep-p12", Cert("client-nopass.p12"),
                "--set-file", Quote("GATEWAY_CA=" + Path.Combine(CertDir, "ca.crt")) }.Concat(args.Select(Quote));
            process = Start("python3", all);
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (replies) { replies.Add(e.Data); Monitor.PulseAll(replies); } };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            string ready = WaitReply(l => l.StartsWith("READY "));
            if (ready == null)
            {
                Dispose();
                throw new InvalidOperationException("uem.py did not start: " + Log);
            }
            Port = int.Parse(ready.Substring(6));
            Url = "https://localhost:" + Port;
        }

        /// <summary>A stdin command ("sync", "certmode scep", ...); true when the stand-in answered OK.</summary>
        public bool Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            return WaitReply(l => l == "OK " + command) != null;
        }

        /// <summary>True when the stand-in's log has the text within ms milliseconds.</summary>
        public bool WaitForLog(string text, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!Log.Contains(text))
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>How many logged requests contain the text (for example the request path).</summary>
        public int Count(string text)
        {
            return Log.Split('\n').Count(l => l.Contains(text));
        }

        /// <summary>STC enrollment: ServerName = Url, DeviceUdid, Hmac, EnrollmentStatus.</summary>
        public void EnrollStc(string udid, string hmac)
        {
            Run("python3", Quote(Path.Combine(RepoRoot, "stubs", "enroll", "enroll.py")), "--udid", Quote(udid), "--hmac", Quote(hmac), "--server", Url);
        }

        /// <summary>Hub enrollment (MDM modes): the sync URLs of the device and the user profile.</summary>
        public void EnrollHub(string udid, string hmac, string syncUrl, string userSyncUrl = null)
        {
            Run("python3", Quote(Path.Combine(RepoRoot, "stubs", "enroll", "enroll.py")), "--udid", Quote(udid), "--hmac", Quote(hmac),
                "--sync-url", Quote(syncUrl), userSyncUrl == null ? "" : "--user-sync-url " + Quote(userSyncUrl));
        }

        /// <summary>A sync URL of this stand-in for a profile (profile_uuid the third parameter).</summary>
        public string SyncUrl(string profileUuid, string context = "Device")
        {
            return Url + "/DevicesGateway/Tunnel-Devices/configuration?profile_context=" + context + "&og_uuid=og-1&profile_uuid=" + profileUuid;
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            GatewayFixture.Trust(Path.Combine(CertDir, "ca.crt"), true);
            Remove(StoreName.Root, "ca.crt");
            GatewayFixture.RemoveKeyPairs(new[] { Remove(StoreName.My, "client.crt") });
            Registry.LocalMachine.DeleteSubKeyTree(TunnelKey, false);
        }

        /// <summary>The certificate of the file, taken out of the LocalMachine store (the client installs it there).</summary>
        private X509Certificate2 Remove(StoreName name, string certFile)
        {
            var cert = new X509Certificate2(Path.Combine(CertDir, certFile));
            using (var store = new X509Store(name, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var found in store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false))
                    store.Remove(found);
            }
            return cert;
        }

        private string WaitReply(Func<string, bool> match, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            lock (replies)
            {
                while (true)
                {
                    string line = replies.FirstOrDefault(match);
                    if (line != null)
                    {
                        replies.Remove(line);
                        return line;
                    }
                    long left = ms - sw.ElapsedMilliseconds;
                    if (left <= 0 || process.HasExited) return null;
                    Monitor.Wait(replies, (int)Math.Min(left, 200));
                }
            }
        }

        private static Process Start(string file, IEnumerable<string> args)
        {
            var psi = new ProcessStartInfo(file, string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(psi);
        }

        private static string Run(string file, params string[] args)
        {
            using (var p = Start(file, args))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(60000) || p.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + string.Join(" ", args) + " failed: " + error.Result);
                return output;
            }
        }

        private static string Quote(string s)
        {
            return "\"" + s + "\"";
        }
    }
}
