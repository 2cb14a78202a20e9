using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using VPNCommon.OsVersion;

namespace VPNCommon
{
    /// <summary>
    /// Helpers shared by the tunnel client: the device and enrollment state kept in the registry
    /// under the tunnel key, NRPT rules and DNS search list, local addresses, WSO headers and
    /// byte helpers.
    /// </summary>
    public static class Util
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        // Device profile values live in the tunnel key, the user profile's in its UserProfile sub key.
        public const string C_TUNNEL_REG_KEY = "SOFTWARE\\Workspace ONE Tunnel\\Tunnel";
        internal const string C_USER_PROFILE_REG_KEY = C_TUNNEL_REG_KEY + "\\UserProfile";

        // NRPT rules: the local table and the group policy table. Each rule is a sub key holding the
        // namespace (Name) and the DNS servers (GenericDNSServers); Comment marks the rules of this client.
        private const string C_NRPT_REG_KEY = "SYSTEM\\CurrentControlSet\\Services\\Dnscache\\Parameters\\DnsPolicyConfig";
        private const string C_NRPT_GPO_REG_KEY = "SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\\DnsPolicyConfig";
        private const string C_NRPT_COMMENT = "TunnelClient";

        private const string C_TCPIP_REG_KEY = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters";
        private const string C_KERBEROS_REG_KEY = "SYSTEM\\CurrentControlSet\\Control\\Lsa\\Kerberos\\Parameters";

        private const int C_CONNECTIVITY_TIMEOUT_MS = 5000;

        /// <summary>
        /// Win32 PROCESS_INFORMATION, filled in by the driver library when it starts a process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr HProcess;
            public IntPtr HThread;
            public uint ProcessId;
            public uint ThreadId;
        }

        #region Device and enrollment state

        public static bool GetEnrollmentStatus()
        {
            return ReadRegistryBool(C_TUNNEL_REG_KEY, "EnrollmentStatus", false);
        }

        public static void SetEnrollmentStatus(bool enrolled)
        {
            ChangeRegistry(C_TUNNEL_REG_KEY, "EnrollmentStatus", enrolled.ToString(), true);
        }

        /// <summary>
        /// Enrolled through the hub agent (the device management agent) instead of the tunnel server.
        /// </summary>
        public static bool GetHubEnrollmentStatus()
        {
            return ReadRegistryBool(C_TUNNEL_REG_KEY, "HubEnrollmentStatus", false);
        }

        public static void SetProfileStatus(bool profileInstalled)
        {
            ChangeRegistry(C_TUNNEL_REG_KEY, "ProfileStatus", profileInstalled.ToString(), true);
        }

        /// <summary>
        /// Host name of the management server the hub agent is enrolled with.
        /// </summary>
        public static string GetHubEnrollmentUemServer()
        {
            return FetchConfigurationFromDeviceProfileRegistry("HubEnrollmentUemServer", string.Empty, typeof(string), false)?.ToString();
        }

        /// <summary>
        /// Host name of the management server: that of the enrolled server URL in STC mode, else
        /// the hub agent's.
        /// </summary>
        internal static string GetUemServerHost()
        {
            string uemServer = Configuration.GetInstance().IsStcMode() ? global::TunnelClient.Storage.DatabaseHelper.Instance.GetServerName() : GetHubEnrollmentUemServer();
            return Uri.TryCreate(uemServer, UriKind.Absolute, out Uri uemUri) ? uemUri.Host : uemServer;
        }

        /// <summary>
        /// The switch the user or the admin turns the tunnel off with; on when never set.
        /// </summary>
        public static bool IsTunnelEnabled()
        {
            return ReadRegistryBool(C_TUNNEL_REG_KEY, "TunnelEnabled", true);
        }

        /// <summary>
        /// Per-user profiles: the user's certificates and profile are used while a user is logged on.
        /// </summary>
        public static bool IsUserProfileEnable()
        {
            return ReadRegistryBool(C_TUNNEL_REG_KEY, "UserProfileEnabled", false);
        }

        /// <summary>
        /// Configuration sync through the sync url outside STC mode.
        /// </summary>
        public static bool RapidDtrEnabled()
        {
            return ReadRegistryBool(C_TUNNEL_REG_KEY, "RapidDtrEnabled", false);
        }

        public static bool IsTunVpnMode()
        {
            return Configuration.GetInstance().IsTunVpnMode();
        }

        public static string GetConfigurationMode()
        {
            return Configuration.GetInstance()["config_mode"];
        }

        /// <summary>
        /// The device's own UDID, as GenerateAndSaveDeviceUdid keeps it.
        /// </summary>
        public static string GetDeviceUdid()
        {
            return FetchConfigurationFromDeviceProfileRegistry("DeviceUdid", string.Empty, typeof(string), false)?.ToString();
        }

        /// <summary>
        /// Makes the device UDID the enrollment is done with. An existing one is kept, so an
        /// enrollment in progress keeps its UDID.
        /// </summary>
        public static void GenerateAndSaveDeviceUdid()
        {
            if (!string.IsNullOrEmpty(GetDeviceUdid()))
            {
                return;
            }
            string udid = Guid.NewGuid().ToString("N").ToUpperInvariant();
            ChangeRegistry(C_TUNNEL_REG_KEY, "DeviceUdid", udid, true);
            Log.InfoLog("GenerateAndSaveDeviceUdid: new device udid {0}", udid);
        }

        /// <summary>
        /// No user session can be had without WTS; that failure reads as nobody logged on.
        /// </summary>
        public static bool IsInteractiveUserLoggedIn()
        {
            IntPtr token = IntPtr.Zero;
            ImpersonationHelper helper = new ImpersonationHelper();
            if (!helper.GetCurrentUserToken(ref token))
            {
                return false;
            }
            Win32ApiHelper.CloseHandle(token);
            return true;
        }

        /// <summary>
        /// Maps a configuration sync state to CONTINUE (a handler moves it on), ABORT (the beacon
        /// failed: the run ends without a fetch) or the final state itself (done or failed).
        /// </summary>
        public static TUNNEL_CONFIG_STATE GetConfigState(TUNNEL_CONFIG_STATE state)
        {
            switch (state)
            {
                case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE:
                case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_BEACON_SENDING:
                case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FETCH_CONFIG:
                    return TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_CONTINUE;
                case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_ACK:
                case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_CONTINUE:
                case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_ABORT:
                    return TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_ABORT;
                default:
                    return state;
            }
        }

        /// <summary>
        /// The disconnect reason for a multi-auth failure status letter from the gateway.
        /// </summary>
        public static VPN_DISCONNECTED_REASON GetDisconnectReasonCode(char status)
        {
            switch (status)
            {
                case 'W': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_NOT_IN_WHITELIST;
                case 'A': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_ADAPTIVE_AUTH;
                case 'C': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_NON_COMPLIANT;
                case 'I': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_API_FAILURE;
                case 'M': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_NOT_MANAGED;
                case 'Z': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_BLOCKED_BY_ZTNA;
                case 'B': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_BLOCKED;
                case 'D': return VPN_DISCONNECTED_REASON.MULTI_AUTH_FAILURE_DEVICE_DELETED;
                case 'S': return VPN_DISCONNECTED_REASON.MULTI_AUTH_SAML_FAILURE;
                default: return VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED;
            }
        }

        #endregion

        #region Registry

        /// <summary>
        /// A value of the device profile (the tunnel key), or defaultValue when it is not set.
        /// </summary>
        public static object FetchConfigurationFromDeviceProfileRegistry(string valueName, object defaultValue, Type valueType, bool use32BitView)
        {
            return FetchConfigurationFromRegistry(C_TUNNEL_REG_KEY, valueName, defaultValue, valueType, use32BitView);
        }

        public static object FetchConfigurationFromUserProfileRegistry(string valueName, object defaultValue, Type valueType, bool use32BitView)
        {
            return FetchConfigurationFromRegistry(C_USER_PROFILE_REG_KEY, valueName, defaultValue, valueType, use32BitView);
        }

        /// <summary>
        /// A value under HKLM\subKeyPath, or defaultValue when the key or the value is missing. A
        /// value stored as string[] gives its first line, the text the callers read.
        /// </summary>
        public static object FetchConfigurationFromRegistry(string subKeyPath, string valueName, object defaultValue, Type valueType, bool use32BitView)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, use32BitView ? RegistryView.Registry32 : RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(subKeyPath))
                {
                    object value = key?.GetValue(valueName);
                    if (value == null)
                    {
                        return defaultValue;
                    }
                    if (valueType == typeof(string[]) && value is string[] lines)
                    {
                        return lines.Length > 0 ? lines[0] : defaultValue;
                    }
                    return value;
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "FetchConfigurationFromRegistry " + subKeyPath + "\\" + valueName);
                return defaultValue;
            }
        }

        /// <summary>
        /// Writes a value under HKLM\subKeyPath, creating the key: a string, or a multi-string when
        /// asString is false.
        /// </summary>
        public static void ChangeRegistry(string subKeyPath, string valueName, object value, bool asString)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKeyPath))
            {
                key.SetValue(valueName, value, asString ? RegistryValueKind.String : RegistryValueKind.MultiString);
            }
        }

        private static bool ReadRegistryBool(string subKeyPath, string valueName, bool defaultValue)
        {
            object value = FetchConfigurationFromRegistry(subKeyPath, valueName, null, typeof(string), false);
            return bool.TryParse(value?.ToString(), out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Kerberos over TCP only (MaxPacketSize 1), so tickets do not need UDP through the tunnel.
        /// </summary>
        public static void ForceKerberosTrafficThroughTcp()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(C_KERBEROS_REG_KEY))
                {
                    key.SetValue("MaxPacketSize", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "ForceKerberosTrafficThroughTcp");
            }
        }

        #endregion

        #region NRPT and DNS search list

        /// <summary>
        /// Adds an NRPT rule: names under name resolve through dnsServers ("a;b"). Each call
        /// adds its own rule, so one name can have a rule for each IP stack.
        /// </summary>
        public static bool AddNrptRegistry(string name, string dnsServers)
        {
            try
            {
                using (RegistryKey rule = Registry.LocalMachine.CreateSubKey(C_NRPT_REG_KEY + "\\{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"))
                {
                    rule.SetValue("Name", new string[] { name }, RegistryValueKind.MultiString);
                    rule.SetValue("GenericDNSServers", dnsServers, RegistryValueKind.String);
                    rule.SetValue("ConfigOptions", 8, RegistryValueKind.DWord);
                    rule.SetValue("Version", 2, RegistryValueKind.DWord);
                    rule.SetValue("IPSECCARestriction", string.Empty, RegistryValueKind.String);
                    rule.SetValue("Comment", C_NRPT_COMMENT, RegistryValueKind.String);
                }
                Log.DebugLog("AddNrptRegistry: {0} => {1}", name, dnsServers);
                return true;
            }
            catch (Exception e)
            {
                Log.LogException(e, "AddNrptRegistry " + name);
                return false;
            }
        }

        /// <summary>
        /// Removes the rules of this client from the local and the group policy NRPT tables.
        /// </summary>
        public static void DeleteNrptFromRegistry()
        {
            DeleteNrptRules(C_NRPT_REG_KEY);
            DeleteNrptRules(C_NRPT_GPO_REG_KEY);
        }

        /// <summary>
        /// Clears the rules of this client from the DNS client policy table. The rules are added to
        /// the local table, so the ones written in this start are kept.
        /// </summary>
        public static void DeleteDNSClientRegKey()
        {
            DeleteNrptRules(C_NRPT_GPO_REG_KEY);
        }

        private static void DeleteNrptRules(string tableKey)
        {
            try
            {
                using (RegistryKey table = Registry.LocalMachine.OpenSubKey(tableKey, true))
                {
                    if (table == null)
                    {
                        return;
                    }
                    foreach (string ruleName in table.GetSubKeyNames())
                    {
                        string comment;
                        using (RegistryKey rule = table.OpenSubKey(ruleName))
                        {
                            comment = rule?.GetValue("Comment") as string;
                        }
                        if (C_NRPT_COMMENT.Equals(comment))
                        {
                            table.DeleteSubKeyTree(ruleName, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "DeleteNrptRules " + tableKey);
            }
        }

        /// <summary>
        /// Adds the domains to, or removes them from, the system's DNS suffix search list. Empty
        /// entries are skipped.
        /// </summary>
        public static void UpdateDNSSearchDomain(List<string> domains, bool add)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(C_TCPIP_REG_KEY))
                {
                    List<string> searchList = (key.GetValue("SearchList") as string ?? string.Empty)
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (string domain in domains.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()))
                    {
                        bool present = searchList.Any(d => d.Equals(domain, StringComparison.OrdinalIgnoreCase));
                        if (add && !present)
                        {
                            searchList.Add(domain);
                        }
                        else if (!add && present)
                        {
                            searchList.RemoveAll(d => d.Equals(domain, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    key.SetValue("SearchList", string.Join(",", searchList), RegistryValueKind.String);
                    Log.DebugLog("UpdateDNSSearchDomain: SearchList {0}", string.Join(",", searchList));
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "UpdateDNSSearchDomain");
            }
        }

        /// <summary>
        /// Which IP stacks are up: the mode the network monitor keeps in system_network_mode, or the
        /// interfaces themselves before it has run.
        /// </summary>
        public static void CheckIP4orIP6Stack(ref bool ipv4, ref bool ipv6)
        {
            if (int.TryParse(Configuration.GetInstance()["system_network_mode"], out int mode))
            {
                ipv4 = (mode & (int)NetworkModeFlags.eIp4) != 0;
                ipv6 = (mode & (int)NetworkModeFlags.eIp6) != 0;
                return;
            }
            ipv4 = FindLocalAddress(AddressFamily.InterNetwork) != null;
            ipv6 = FindLocalAddress(AddressFamily.InterNetworkV6) != null;
        }

        #endregion

        #region Network

        /// <summary>
        /// The device's IPv4 address: the first one of an interface that is up and has a gateway.
        /// </summary>
        public static bool GetLocalIPEndpoint(out EndPoint endPoint)
        {
            IPAddress address = FindLocalAddress(AddressFamily.InterNetwork);
            endPoint = address == null ? null : new IPEndPoint(address, 0);
            return endPoint != null;
        }

        public static bool GetLocalIPv6Endpoint(out EndPoint endPoint)
        {
            IPAddress address = FindLocalAddress(AddressFamily.InterNetworkV6);
            endPoint = address == null ? null : new IPEndPoint(address, 0);
            return endPoint != null;
        }

        /// <summary>
        /// The device's IPv4 address as its four network-order bytes read as a uint; 0 for none.
        /// </summary>
        public static uint GetLocalIPIntValue()
        {
            IPAddress address = FindLocalAddress(AddressFamily.InterNetwork);
            return address == null ? 0 : BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        }

        /// <summary>
        /// The device's IPv6 address bytes; all zero for none.
        /// </summary>
        public static byte[] GetLocalIPv6BytesValue()
        {
            IPAddress address = FindLocalAddress(AddressFamily.InterNetworkV6);
            return address == null ? new byte[16] : address.GetAddressBytes();
        }

        private static IPAddress FindLocalAddress(AddressFamily family)
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    IPInterfaceProperties properties = ni.GetIPProperties();
                    if (properties.GatewayAddresses.Count == 0)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily == family && !unicast.Address.IsIPv6LinkLocal)
                        {
                            return unicast.Address;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "FindLocalAddress " + family);
            }
            return null;
        }

        /// <summary>
        /// Whether a TCP connection to host:port opens within a few seconds.
        /// </summary>
        public static bool GetNetworkConnectivity(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(host, port).Wait(C_CONNECTIVITY_TIMEOUT_MS) && client.Connected;
                }
            }
            catch (Exception e)
            {
                Log.DebugLog("GetNetworkConnectivity {0}:{1} failed: {2}", host, port, e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// addr holds the four network-order address bytes read as a uint.
        /// </summary>
        public static IPAddress UInt32ToIPAddress(uint addr)
        {
            return new IPAddress((long)addr);
        }

        /// <summary>
        /// The text of an IPv6 address; an IPv4-mapped one gives its IPv4 text, as the driver names
        /// such a destination.
        /// </summary>
        public static string ConvertToIPv6Address(byte[] addr)
        {
            IPAddress address = new IPAddress(addr);
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4().ToString() : address.ToString();
        }

        /// <summary>
        /// Prepends the 20-byte WSO header: destination address, destination port, source address,
        /// process id, source port, 4 bytes each. The ports come in network order already.
        /// </summary>
        public static byte[] AddWsoHeader(byte[] data, IPAddress dstAddress, uint dstPort, uint srcAddress, uint processId, uint srcPort)
        {
            byte[] packet = new byte[data.Length + 20];
            Array.Copy(dstAddress.GetAddressBytes(), 0, packet, 0, 4);
            Array.Copy(BitConverter.GetBytes(dstPort), 0, packet, 4, 4);
            Array.Copy(BitConverter.GetBytes(srcAddress), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(processId), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(srcPort), 0, packet, 16, 4);
            Buffer.BlockCopy(data, 0, packet, 20, data.Length);
            return packet;
        }

        /// <summary>
        /// Prepends the 44-byte WSO IPv6 header: destination address (16), destination port,
        /// source address (16), process id, source port. The ports come in network order already.
        /// </summary>
        public static byte[] AddWsoV6Header(byte[] data, IPAddress dstAddress, uint dstPort, IPAddress srcAddress, uint processId, uint srcPort)
        {
            byte[] packet = new byte[data.Length + 44];
            Array.Copy(dstAddress.GetAddressBytes(), 0, packet, 0, 16);
            Array.Copy(BitConverter.GetBytes(dstPort), 0, packet, 16, 4);
            Array.Copy(srcAddress.MapToIPv6().GetAddressBytes(), 0, packet, 20, 16);
            Array.Copy(BitConverter.GetBytes(processId), 0, packet, 36, 4);
            Array.Copy(BitConverter.GetBytes(srcPort), 0, packet, 40, 4);
            Buffer.BlockCopy(data, 0, packet, 44, data.Length);
            return packet;
        }

        #endregion

        #region Conversions and system details

        public static ushort ReverseBytes(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Appends the top-level items of a comma list to output; commas inside [...] (port
        /// lists, IPv6 addresses) do not split. Empty items are dropped.
        /// </summary>
        public static void SplitFirstLevelConfig(string config, List<string> output)
        {
            if (string.IsNullOrEmpty(config))
            {
                return;
            }
            int depth = 0;
            int start = 0;
            for (int i = 0; i <= config.Length; i++)
            {
                if (i == config.Length || (config[i] == ',' && depth == 0))
                {
                    string item = config.Substring(start, i - start);
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        output.Add(item);
                    }
                    start = i + 1;
                }
                else if (config[i] == '[')
                {
                    depth++;
                }
                else if (config[i] == ']' && depth > 0)
                {
                    depth--;
                }
            }
        }

        /// <summary>
        /// The profile's tunnel mode: "FullDevice" tunnels the whole device, anything else (or
        /// nothing) is per app.
        /// </summary>
        public static TUNNEL_MODE GetTunnelMode(string mode)
        {
            return string.Equals(mode?.Trim(), "FullDevice", StringComparison.OrdinalIgnoreCase) ? TUNNEL_MODE.FULL_DEVICE : TUNNEL_MODE.PER_APP_MODE;
        }

        public static int GetOsThreadID()
        {
            return AppDomain.GetCurrentThreadId();
        }

        /// <summary>
        /// The OS version for the config request (no commas).
        /// </summary>
        public static string GetOSDetails()
        {
            return OSVersion.GetOSVersion().Version.ToString();
        }

        public static string GetAgentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The hardware model, from WMI through wmic as on Windows; empty when that fails.
        /// </summary>
        public static string GetModelName()
        {
            return VPNUtils.Utilities.RunWmic("computersystem get model")?.FirstOrDefault()?.Trim() ?? string.Empty;
        }

        #endregion
    }
}
