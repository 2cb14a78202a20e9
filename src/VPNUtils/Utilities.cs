using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using TunnelClient.Entity;
using TunnelClient.Storage.DBHelper;
using VPNCommon;

namespace VPNUtils
{
    /// <summary>
    /// Process and app paths, the LiteDB authentication details, the lockdown firewall rules and
    /// the Tunnel UI launch state. The Windows tools (netsh, PowerShell, wmic) are run as on
    /// Windows; where they cannot be run the failure is logged.
    /// </summary>
    public static class Utilities
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        private const string C_FIREWALL_RULE_NAME = "TunnelClient Endpoints";

        /// <summary>
        /// The executable path of a process; null when it cannot be read.
        /// </summary>
        public static string GetProcessFullPath(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    return process.MainModule?.FileName;
                }
            }
            catch (Exception e)
            {
                Log.DebugLog("GetProcessFullPath {0}: {1}", pid, e.Message);
                return null;
            }
        }

        /// <summary>
        /// A Store app: its Text is a package family name.
        /// </summary>
        public static bool IsPublicApp(string upperCaseType)
        {
            return upperCaseType == "PUBLIC" || upperCaseType == "MODERN";
        }

        /// <summary>
        /// The executables of the installed package (the Application entries of its manifest);
        /// null when the package is not installed or cannot be looked up.
        /// </summary>
        public static List<string> GetFullFilePathsFromPFN(string pfn)
        {
            try
            {
                string installLocation = RunCommand("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"(Get-AppxPackage -AllUsers | Where-Object { $_.PackageFamilyName -eq '" + pfn + "' } | Select-Object -First 1).InstallLocation\"")?.Trim();
                if (string.IsNullOrEmpty(installLocation))
                {
                    return null;
                }
                XDocument manifest = XDocument.Load(Path.Combine(installLocation, "AppxManifest.xml"));
                return manifest.Descendants().Where(e => e.Name.LocalName == "Application")
                    .Select(e => (string)e.Attribute("Executable"))
                    .Where(exe => !string.IsNullOrEmpty(exe))
                    .Select(exe => Path.Combine(installLocation, exe))
                    .ToList();
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetFullFilePathsFromPFN " + pfn);
                return null;
            }
        }

        /// <summary>
        /// The authentication part of the active profile's stored tunnel configuration; null when
        /// there is none.
        /// </summary>
        public static AuthenticationDetails LoadAuthenticationDetailsFromLiteDb(bool userProfile)
        {
            try
            {
                TunnelConfigEntity entity = LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(userProfile);
                if (string.IsNullOrEmpty(entity?.TunnelConfigJson))
                {
                    return null;
                }
                return JObject.Parse(entity.TunnelConfigJson)["authentication"]?.ToObject<AuthenticationDetails>();
            }
            catch (Exception e)
            {
                Log.LogException(e, "LoadAuthenticationDetailsFromLiteDb");
                return null;
            }
        }

        /// <summary>
        /// Lockdown while the filters are set up: outbound traffic is blocked except to the
        /// gateway and the management server.
        /// </summary>
        public static void AddFirewallScript()
        {
            var endpoints = new List<string>();
            foreach (string host in new[] { Configuration.GetInstance()["tunnel_server_address"], Util.GetUemServerHost() }.Where(h => !string.IsNullOrEmpty(h)))
            {
                try
                {
                    endpoints.AddRange(Dns.GetHostAddresses(host).Select(address => address.ToString()));
                }
                catch (Exception e)
                {
                    Log.WarnLog("AddFirewallScript: {0} not resolved: {1}", host, e.Message);
                }
            }
            if (endpoints.Count > 0)
            {
                RunCommand("netsh.exe", "advfirewall firewall add rule name=\"" + C_FIREWALL_RULE_NAME + "\" dir=out action=allow remoteip=" + string.Join(",", endpoints.Distinct()));
            }
            RunCommand("netsh.exe", "advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
        }

        public static void RemoveFireWallScript()
        {
            RunCommand("netsh.exe", "advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
            RunCommand("netsh.exe", "advfirewall firewall delete rule name=\"" + C_FIREWALL_RULE_NAME + "\"");
        }

        public static void EnableNetworkAdapters()
        {
            RunCommand("powershell.exe", "-NoProfile -NonInteractive -Command \"Get-NetAdapter | Where-Object { $_.Status -eq 'Disabled' } | Enable-NetAdapter -Confirm:$false\"");
        }

        /// <summary>
        /// "KeyPresent" when the running Tunnel UI was started with a key on its command line,
        /// else "KeyNotPresent". When the command line cannot be read the UI is left as it is
        /// ("KeyPresent").
        /// </summary>
        public static string GetTunnelUILaunchStatus()
        {
            IEnumerable<string> commandLines = RunWmic("process where \"name='TunnelUI.exe'\" get CommandLine");
            if (commandLines == null)
            {
                return "KeyPresent";
            }
            // Each row is a command line: the quoted exe path, then the arguments.
            foreach (string line in commandLines)
            {
                string commandLine = line.Trim();
                int exeEnd = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ') + 1;
                if (exeEnd > 0 && commandLine.Substring(exeEnd).Trim().Length > 0)
                {
                    return "KeyPresent";
                }
            }
            return "KeyNotPresent";
        }

        /// <summary>
        /// The rows wmic prints after its column header; null when it cannot be run.
        /// </summary>
        internal static IEnumerable<string> RunWmic(string arguments)
        {
            return RunCommand("wmic.exe", arguments)?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1);
        }

        /// <summary>
        /// Runs a tool and gives its output; null (and a log line) when it cannot be run or fails.
        /// </summary>
        private static string RunCommand(string fileName, string arguments)
        {
            try
            {
                using (var process = new Process { StartInfo = { FileName = fileName, Arguments = arguments, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true } })
                {
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Log.DebugLog("{0} {1}: exit {2} {3}", fileName, arguments, process.ExitCode, output);
                    return process.ExitCode == 0 ? output : null;
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog("{0} {1} failed: {2}", fileName, arguments, e.Message);
                return null;
            }
        }
    }
}
