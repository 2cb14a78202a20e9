/*
 * Sets up an end-to-end run in the constructor and reverts it in Dispose, recording what it
 * changes so teardown touches only that: configuration values saved before their first overwrite,
 * whether the profile registry key already existed, the certificates found in My after certmgr
 * ran, the pinned Root certificate, and whether the CA was trusted. Gateway stdout lines flow from
 * a handler thread into a blocking queue that WaitEvent drains in order, while stderr collects in
 * a locked log that failure messages quote. The constructor must read READY before writing the
 * port setting, and settings and profile must be in place before Program starts. A setup failure
 * calls Dispose, whose null checks and flags cope with partial state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using VPNCommon;

namespace TunnelClient.Tests
{
    /// <summary>
    /// The client, as Program joins it, connected to stubs/gateway/gateway.py on loopback. Makes the
    /// certificates (stubs/make-certs.sh) in a temp folder and installs them as enrollment would:
    /// client.p12 in LocalMachine\My (certmgr), the CA in Mono's TLS trust, gateway.crt pinned in
    /// LocalMachine\Root. Writes a FullDevice profile tunnelling 127.0.0.1, starts the gateway and
    /// Program, waits for CONNECTED. Dispose undoes all of it. WaitEvent reads gateway stdout events
    /// (CONFIG, PUSHED, SENT, CLOSED, ...); Command sends a stdin command and waits for its SENT.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        // The registry key the client reads its device profile from.
        public const string ProfileKey = Util.C_TUNNEL_REG_KEY;
        public const string TunnelLoopbackRules =
            "<TrafficRules><DefaultAction>BYPASS</DefaultAction><TunnelMode>FullDevice</TunnelMode><TrafficRuleList>" +
            "<TrafficRule><SequenceNumber>1</SequenceNumber><TrafficAction>TUNNEL</TrafficAction>" +
            "<Destination>127.0.0.1</Destination></TrafficRule></TrafficRuleList></TrafficRules>";
        private const string TunnelConfiguration = "<TunnelConfiguration />";

        /// <summary>
        /// Computed once when the type is first used; if FindRepoRoot throws, the type initializer
        /// fails and so does every fixture.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// Mono's machine-wide store folder: Trust edits new-certs/Trust beneath it and
        /// RemoveKeyPairs scans its keypairs folder.
        /// </summary>
        private static readonly string MonoDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono");
        /// <summary>
        /// A new GUID per fixture keeps the certificate folders of concurrent fixtures apart;
        /// Dispose deletes it.
        /// </summary>
        public string CertDir { get; } = Path.Combine(Path.GetTempPath(), "tc-gateway-" + Guid.NewGuid().ToString("N"));
        public int GatewayPort { get; private set; }
        public int DriverControlPort { get; private set; }
        public Program Program { get; private set; }
        public TunnelClient Client => Program.TunnelClient;

        /// <summary>
        /// Save keeps only the first value seen per key, so Dispose restores the original even if
        /// Set or a push changed the key several times.
        /// </summary>
        private readonly Dictionary<string, string> savedSettings = new Dictionary<string, string>();
        /// <summary>
        /// WaitEvent discards the lines it skips, so a later wait never sees an event that an
        /// earlier wait passed over.
        /// </summary>
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private readonly StringBuilder gatewayLog = new StringBuilder();
        /// <summary>
        /// Filled by thumbprint match after certmgr runs; Dispose removes exactly these from My and
        /// deletes their key pair files.
        /// </summary>
        private readonly List<X509Certificate2> addedToMy = new List<X509Certificate2>();
        private X509Certificate2 pin;
        private Process gateway;
        /// <summary>
        /// hadProfileKey starts true so a failure before the registry check never makes Dispose
        /// delete the profile key; trusted likewise guards removal of the CA from Mono's trust.
        /// </summary>
        private bool hadProfileKey = true, trusted;

        public GatewayFixture() : this(null, null) { }

        /// <param name="push">lines pushed after stubs/gateway/push.conf's</param>
        /// <param name="maps">gateway.py --map values (HOST:PORT=HOST:PORT)</param>
        /// <param name="customConfiguration">the profile's CustomConfiguration XML, if any</param>
        public GatewayFixture(IEnumerable<string> push, IEnumerable<string> maps, string trafficRules = TunnelLoopbackRules, string customConfiguration = null)
        {
            try
            {
                Directory.CreateDirectory(CertDir);
                Run("bash", Quote(Path.Combine(RepoRoot, "stubs", "make-certs.sh")) + " " + Quote(CertDir));
                InstallCertificates();
                string pushFile = Path.Combine(CertDir, "push.conf");
                // The stub's default push lines come first, then the extra ones; e.g. push {
                // "max_packet_size 60000" } is appended after the defaults.
                var lines = File.ReadAllLines(Path.Combine(RepoRoot, "stubs", "gateway", "push.conf")).Concat(push ?? new string[0]).ToList();
                File.WriteAllLines(pushFile, lines);
                // The first word of each non-blank line not starting with # is taken as a
                // configuration key the push may overwrite, so its current value is saved;
                // "max_packet_size 60000" saves max_packet_size.
                foreach (string line in lines.Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
                    Save(line.Split(' ')[0]);

                string args = Quote(Path.Combine(RepoRoot, "stubs", "gateway", "gateway.py")) + " --certs " + Quote(CertDir) + " --push " + Quote(pushFile)
                    + string.Concat((maps ?? new string[0]).Select(m => " --map " + m));
                gateway = new Process { StartInfo = new ProcessStartInfo("python3", args)
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
                // Handlers are attached before Start and reading begins straight after, so the
                // READY line is queued for WaitEvent; a null Data marks end of stream and is
                // dropped.
                gateway.OutputDataReceived += (s, e) => { if (e.Data != null) events.Add(e.Data); };
                gateway.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (gatewayLog) gatewayLog.AppendLine(e.Data); };
                gateway.Start();
                gateway.BeginOutputReadLine();
                gateway.BeginErrorReadLine();
                // The second space-separated word of the READY line is the gateway's listening
                // port: "READY 40123" gives 40123.
                GatewayPort = int.Parse(WaitEvent("READY").Split(' ')[1]);

                // The port is only probed and released; the client gets it through
                // driver_control_port, and DriverCommand sends to it.
                DriverControlPort = FreeUdpPort();
                Set("tunnel_server_address", "localhost");
                Set("port", GatewayPort.ToString());
                Set("use_native_dataplane", "false");
                Set("on_demand", "0");
                Set("driver_control_port", DriverControlPort.ToString());
                // Recorded so Dispose deletes the whole key only when this fixture created it.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProfileKey))
                    hadProfileKey = key != null;
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProfileKey))
                {
                    key.SetValue("DeviceTrafficRules", trafficRules);
                    key.SetValue("TunnelConfiguration", TunnelConfiguration);
                    if (customConfiguration != null)
                        key.SetValue("CustomConfiguration", customConfiguration);
                }

                Program = new Program();
                Program.Start();
                // The client must reach Connected within 15 s; otherwise the exception carries its
                // state, disconnect reason and the gateway's stderr.
                if (!WaitFor(() => Client.Connected, 15000))
                    throw new InvalidOperationException("client did not connect: " + Client.VpnState + " " + Client.VpnDisconnectedReason + "\n" + GatewayLog);
            }
            catch
            {
                // Dispose reverts whatever steps completed before the failure; the bare throw then
                // rethrows the original exception.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Locked because the stderr handler appends on another thread.
        /// </summary>
        public string GatewayLog { get { lock (gatewayLog) return gatewayLog.ToString(); } }

        /// <summary>The next gateway stdout line that starts with prefix (earlier lines are dropped).</summary>
        public string WaitEvent(string prefix, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The remaining time is recomputed on each take and clamped at zero, so non-matching
            // lines never extend the total wait past timeoutMs; a false TryTake means the deadline
            // passed.
            while (events.TryTake(out string line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (line.StartsWith(prefix))
                    return line;
            }
            throw new TimeoutException("no gateway event " + prefix + "\n" + GatewayLog);
        }

        /// <summary>Sends a gateway stdin command and returns its SENT event.</summary>
        public string Command(string command)
        {
            // Flush delivers the line at once; the awaited event is SENT plus the command's first
            // word, so "X a b" waits for a line starting "SENT X".
            gateway.StandardInput.WriteLine(command);
            gateway.StandardInput.Flush();
            return WaitEvent("SENT " + command.Split(' ')[0]);
        }

        /// <summary>One command to the driver stand-in's control port (stubs/native/ClientRunTime.c) and its answer.</summary>
        public string DriverCommand(string command)
        {
            // A fresh socket on an ephemeral loopback port per call isolates each answer; with
            // ReceiveTimeout set, Receive throws a SocketException after 10 s of silence.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 10000;
                byte[] data = Encoding.ASCII.GetBytes(command);
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, DriverControlPort));
                IPEndPoint from = null;
                return Encoding.ASCII.GetString(udp.Receive(ref from));
            }
        }

        /// <summary>Pins another certificate of CertDir as the gateway's root (wrong-pin.crt).</summary>
        public void Pin(string fileName)
        {
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadWrite);
                // The previous pin is removed first, so the Root store holds one fixture pin at a
                // time and the pin field names the one Dispose removes.
                if (pin != null)
                    root.Remove(pin);
                pin = new X509Certificate2(Path.Combine(CertDir, fileName));
                root.Add(pin);
            }
        }

        /// <summary>Stops the client and starts it again (on_demand 0: it dials at once).</summary>
        public void Restart()
        {
            Client.StopClient(true);
            Client.StartClient();
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            // The condition is checked before the deadline, so a condition already true returns at
            // once; checks repeat every 50 ms, so the wait may run one sleep past timeoutMs.
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs); !condition(); Thread.Sleep(50))
            {
                if (DateTime.UtcNow > end)
                    return false;
            }
            return true;
        }

        public static int FreeUdpPort()
        {
            // Binding port 0 lets the OS choose a free port; the socket closes on return, so the
            // port is free only at that moment.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        private void Set(string key, string value)
        {
            // Saving precedes writing so the value kept for Dispose is the one before the
            // fixture's change.
            Save(key);
            Configuration.GetInstance()[key] = value;
        }

        private void Save(string key)
        {
            if (!savedSettings.ContainsKey(key))
                savedSettings[key] = Configuration.GetInstance()[key];
        }

        private void InstallCertificates()
        {
            // trusted is set only after Trust returns, so Dispose removes the CA only once it was
            // added.
            Trust(Path.Combine(CertDir, "ca.crt"));
            trusted = true;
            Pin("gateway.crt");

            // client.p12 holds the client certificate and the CA; certmgr adds both to My.
            Run("certmgr", "-add -c -p tunnel -m My " + Quote(Path.Combine(CertDir, "client.p12")));
            // The client certificate's and the CA's thumbprints identify the entries certmgr
            // placed in My.
            var ours = new[] { "client.crt", "ca.crt" }.Select(f => new X509Certificate2(Path.Combine(CertDir, f)).Thumbprint).ToList();
            using (var my = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                my.Open(OpenFlags.ReadOnly);
                addedToMy.AddRange(my.Certificates.Cast<X509Certificate2>().Where(c => ours.Contains(c.Thumbprint)));
            }
        }

        /// <summary>
        /// Adds a test CA to Mono's TLS trust, or takes it out again (remove). Mono's TLS (btls)
        /// trusts the PEM files &lt;subject hash&gt;.0 of new-certs/Trust (cert-sync would drop every CA
        /// not in its list): the CA joins the file beside other test CAs of the same subject. Other
        /// test runs may edit the same file: a lock file made with O_EXCL keeps edits whole.
        /// </summary>
        public static void Trust(string caFile, bool remove = false)
        {
            // Trimmed and ended with one newline so the block appended here matches exactly when
            // Replace removes it.
            string caPem = File.ReadAllText(caFile).Trim() + "\n";
            // openssl's subject hash names the <hash>.0 file, so test CAs with the same subject
            // share one file.
            string hash = Run("openssl", "x509 -noout -subject_hash -in " + Quote(caFile)).Trim();
            string trustFile = Path.Combine(MonoDir, "new-certs", "Trust", hash + ".0");
            string lockPath = Path.Combine(Path.GetTempPath(), "tc-mono-trust.lock");
            FileStream lockFile = null;
            // CreateNew fails while another run holds the lock file, so this retries every 100 ms
            // up to 100 times; if every attempt fails, lockFile stays null and the edit proceeds.
            for (int i = 0; lockFile == null && i < 100; i++)
            {
                try { lockFile = new FileStream(lockPath, FileMode.CreateNew); }
                catch (IOException) { Thread.Sleep(100); }
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(trustFile));
                string text = File.Exists(trustFile) ? File.ReadAllText(trustFile) : string.Empty;
                // Removal takes out every copy of the block; if no certificate is left the file is
                // deleted rather than written empty.
                text = remove ? text.Replace(caPem, string.Empty) : text + caPem;
                if (text.Contains("BEGIN CERTIFICATE"))
                    File.WriteAllText(trustFile, text);
                else
                    File.Delete(trustFile);
            }
            finally
            {
                // Only the run that created the lock file closes and deletes it.
                if (lockFile != null)
                {
                    lockFile.Dispose();
                    File.Delete(lockPath);
                }
            }
        }

        public void Dispose()
        {
            // The client stops before the gateway is killed; a stop error is only printed, so the
            // rest of the cleanup still runs.
            try { Program?.Stop(); } catch (Exception e) { Console.WriteLine("GatewayFixture: stop " + e); }
            try
            {
                // Kill throws InvalidOperationException when the process never started or has
                // already exited; that case is ignored.
                gateway?.Kill();
                gateway?.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            // Writes back pre-fixture values, including keys that the gateway's push lines may
            // have changed.
            foreach (var setting in savedSettings)
                Configuration.GetInstance()[setting.Key] = setting.Value;
            // The key is opened writable and may be null if absent; only the three profile values
            // the fixture wrote are removed.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProfileKey, true))
            {
                foreach (string name in new[] { "DeviceTrafficRules", "TunnelConfiguration", "CustomConfiguration" })
                    key?.DeleteValue(name, false);
            }
            if (!hadProfileKey)
                Registry.LocalMachine.DeleteSubKeyTree(ProfileKey, false);
            using (var my = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                my.Open(OpenFlags.ReadWrite);
                // Removes just the certificates matched after certmgr ran, then deletes the
                // private key files Mono stored for them.
                addedToMy.ForEach(my.Remove);
            }
            RemoveKeyPairs(addedToMy);
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadWrite);
                if (pin != null)
                    root.Remove(pin);
            }
            if (trusted)
                Trust(Path.Combine(CertDir, "ca.crt"), true);
            // An IOException while deleting the folder is ignored so Dispose completes.
            try { Directory.Delete(CertDir, true); } catch (IOException) { }
        }

        /// <summary>Deletes the key pair files in which Mono's store kept the certificates' private keys (each names its modulus).</summary>
        public static void RemoveKeyPairs(IEnumerable<X509Certificate2> certificates)
        {
            string keypairs = Path.Combine(MonoDir, "keypairs");
            // Each certificate's RSA modulus in base64 is searched for in the text of every
            // keypairs file, and any file containing it is deleted; the cast requires RSA public
            // keys.
            foreach (var modulus in certificates.Select(c => Convert.ToBase64String(((RSA)c.PublicKey.Key).ExportParameters(false).Modulus)))
            {
                foreach (string file in Directory.Exists(keypairs) ? Directory.GetFiles(keypairs) : new string[0])
                {
                    if (File.ReadAllText(file).Contains(modulus))
                        File.Delete(file);
                }
            }
        }

        private static string Run(string file, string args)
        {
            // Both output streams are read to the end before WaitForExit; a non-zero exit code
            // becomes an exception carrying that output, otherwise stdout is returned.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + args + " failed: " + output + error);
                return output;
            }
        }

        private static string Quote(string path) => "\"" + path + "\"";

        // From the test dll up; a build outside the repo (TC_BUILD_DIR) starts at this source file.
        private static string FindRepoRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
        {
            // The test binary's folder is tried first, then this source file's folder; the first
            // ancestor with a stubs subfolder is the root.
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(source) })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                        return dir.FullName;
                }
            }
            throw new DirectoryNotFoundException("no stubs/ above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
