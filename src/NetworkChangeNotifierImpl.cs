using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using TunnelClient.Storage;
using VPNCommon;
using VPNUtils;

namespace TunnelClient
{
    ///<summary>Handles Network Connectivity Updates </summary>
    public class NetworkChangeNotifierImpl : AbstractConfigChange, INetworkChangeNotifier
    {
        /// <summary>
        /// Owner of the reconnect actions; the trusted-network check and the monitor loop both call
        /// back into it to stop the client and record the disconnect reason.
        /// </summary>
        private readonly TunnelClient tunnelClient;
        // object to hold OnNetworkConnectivityChange callback register action
        private Action networkConnectivityChanged;
        private Thread networkMonitorThread;
        // Interfaces/TrustedNetwork/Fail Over List that Needs to be excluded
        private List<NetworkInterface> allInterfaces;
        /// <summary>
        /// DNS suffixes taken from the profile. An up interface whose DNS suffix ends with one of
        /// these counts as trusted.
        /// </summary>
        private readonly List<string> trustedNetworks = new List<string>();
        /// <summary>
        /// Probe targets taken from the profile. Each entry may be an http(s) URL, "host:port" or a
        /// bare host, which gets port 80. These are tried before the suffix match.
        /// </summary>
        private readonly List<string> trustedNetworkProbeUrls = new List<string>();
        /// <summary>
        /// Substrings matched case-sensitively against the adapter description. A match removes the
        /// adapter from monitoring and from the network-mode calculation.
        /// </summary>
        private readonly List<string> interfaceExclusionList = new List<string>();

        /// <summary>
        /// Guards both trusted lists. AddTrustedNetwork rebuilds them from the config-change path
        /// while IsConnectedToTrustedNetwork reads them on the monitor thread.
        /// </summary>
        private readonly object trustedNetworkLock = new object();
        /// <summary>
        /// Guards fireNetworkChangeEvent, which ForceNetworkChangeEvent sets from other threads and
        /// the monitor thread sets and clears.
        /// </summary>
        private readonly object networkEventLock = new object();
        private static readonly Log4Net Log = Log4Net.GetLogger();
        private bool shutdown;
        private bool fireNetworkChangeEvent;
        /// <summary>
        /// Bit set of NetworkModeFlags ORed across all up, non-excluded interfaces. It is mirrored
        /// into the "system_network_mode" configuration key.
        /// </summary>
        int networkmode;

        /// <summary>  Connectivity Check Poll Interval </summary>
        private int internetConnectivityTimer = 5;

        /// <summary> 
        /// Constructor, Initialize exclusion list
        /// </summary>         
        public NetworkChangeNotifierImpl(TunnelClient tunnelClient)
        {
            /// Initial exclude list.
            interfaceExclusionList.Add("Microsoft Wi-Fi Direct Virtual Adapter"); // This a Hidden Interface for Non Admin User
            // Matching uses IndexOf, so numbered instances such as "VMnet8" are also excluded by
            // this prefix.
            interfaceExclusionList.Add("VMware Network Adapter VMnet");
            interfaceExclusionList.Add("VirtualBox Host-Only Ethernet Adapter");
            interfaceExclusionList.Add("Hyper-V Virtual Ethernet Adapter");
            interfaceExclusionList.Add("Npcap Loopback Adapter");
            interfaceExclusionList.Add("Bluetooth Device");
            interfaceExclusionList.Add("Microsoft Teredo Tunneling Adapter");
            allInterfaces = new List<NetworkInterface>();
            this.tunnelClient = tunnelClient;
            // Starts as disconnected until Init computes the real mode from the current adapters.
            this.networkmode = (int)NetworkModeFlags.eDisconnected;
        }

        /// <summary>
        /// Initalize Network Change Event and starts polling task for network info changes
        /// </summary>
        /// <param name="callback">
        /// NetworkChangeCallback as Async Call
        /// After initialzation application can register for callback func
        /// </param>
        public void Init(Action callback)
        {
            // Stored before the monitor thread starts, so a change detected on its first pass can
            // already reach the callback.
            networkConnectivityChanged = callback;
            try
            {
                /// Update all the network Interface to global list variable
                /// These will be updated on connectivity change event and returns  true
                int currntNetworkMode = (int)NetworkModeFlags.eDisconnected;
                // This snapshot becomes the baseline for the first comparison. Without it, every
                // adapter would look newly added and fire a change at once.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces().ToList())
                {
                    int mode = (int)NetworkModeFlags.eDisconnected;
                    if (ExcludeInterface(ni))
                    { // skip excluded interface
                        continue;
                    }
                    allInterfaces.Add(ni);
                    // The return value is ignored here, but a down interface leaves mode at
                    // eDisconnected (0), so the OR adds nothing for it.
                    this.DetectNetworkMode(ni, ref mode);
                    currntNetworkMode |= mode;
                }
                Log.DebugLog("Old Network mode: {0}", networkmode);
                this.networkmode = currntNetworkMode;
                Configuration config = Configuration.GetInstance();
                config["system_network_mode"] = this.networkmode.ToString();
                Log.DebugLog("New Network mode: {0}", config["system_network_mode"]);
            }
            catch (Exception e)
            {
                // The monitor thread still starts even if enumeration fails. In that case the
                // baseline stays empty and the first poll reports every adapter as added.
                Log.LogException(e, "BaseNetworkChangeNotifierImpl:Init");
            }
            // Network Monitor Thread
            networkMonitorThread = new Thread(NetworkMonitorThread);
            networkMonitorThread.Start();
        }

        /// <summary>
        /// Quit the Process, stops the network monitor thread 
        /// </summary>        
        public void Quit()
        {
            Log.DebugLog("NetworkChangeNotifier: Quit");
            try
            {
                // Set first so a loop that is between iterations exits on its next check, even if
                // the Abort below does not land.
                shutdown = true;
                allInterfaces.Clear();
                interfaceExclusionList.Clear();
                if (networkMonitorThread != null && networkMonitorThread.IsAlive)
                {
                    // The loop mainly sleeps, so Abort interrupts it there rather than waiting out
                    // a full poll interval.
                    networkMonitorThread.Abort();
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "BaseNetworkChangeNotifier::Quit");
            }
        }

        /// <summary>
        /// Force Network Change Event
        /// This will be handled in network monitor thread
        /// Call back, handled as async call by tunnel client.
        /// </summary>
        public void ForceNetworkChangeEvent()
        {
            Log.DebugLog("ForceNetworkChangeEvent");
            lock (networkEventLock)
            {
                // Only raises the flag. The monitor thread acts on it on its next pass, so the
                // callback runs on that thread and not on the caller's.
                fireNetworkChangeEvent = true;
            }
        }

        // Update Trusted Network
        // from configuration
        public void AddTrustedNetwork(ProfileConfiguration pc)
        {
            lock (trustedNetworkLock)
            {
                // Both lists are fully replaced on each profile update, so entries removed from
                // the profile stop being used.
                trustedNetworks.Clear();
                trustedNetworkProbeUrls.Clear();

                // Update trusted Network configure
                if (pc.TunnelConfiguration.TrustedNetworkDetection != null)
                {
                    // Comma-separated list. Blank entries are dropped, and entries differing only
                    // in case are kept once. For example, "corp.com, CORP.com,," gives a single
                    // entry.
                    string[] networks = pc.TunnelConfiguration.TrustedNetworkDetection.Split(',');
                    foreach (var n in networks)
                    {
                        // Trim Network which are delimited by comma       
                        string network = n.Trim();
                        if (network.Length > 0 && !trustedNetworks.Contains(network, StringComparer.CurrentCultureIgnoreCase))
                        {
                            Log.DebugLog("AddTrustedNetwork DNS-Suffix {0}", network);
                            trustedNetworks.Add(network);
                        }
                    }
                }

                // CustomConfiguration may be absent. In that case no probes are configured and
                // only the DNS suffix match applies.
                if (pc.CustomConfiguration?.TrustedNetworkProbeUrl != null)
                {
                    var probeUrls = pc.CustomConfiguration.TrustedNetworkProbeUrl.Split(',');
                    foreach (var p in probeUrls)
                    {
                        var probeUrl = p.Trim();
                        if (probeUrl.Length > 0 && !trustedNetworkProbeUrls.Contains(probeUrl, StringComparer.CurrentCultureIgnoreCase))
                        {
                            Log.DebugLog("AddTrustedNetwork Probe URL {0}", probeUrl);
                            trustedNetworkProbeUrls.Add(probeUrl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check tunnel connectivity readyness
        /// - Check Enable Status of tunnel
        /// - Check Tunnel Configuration is Present and Authenticated
        /// - Check For Trusted Network
        /// </summary>
        /// <returns>Readyness Check Status for Tunnel Connection</returns>
        public bool IsReadyToConnect()
        {
            // Order matters: a disabled tunnel or a missing profile returns before any probe
            // traffic is sent.
            Log.DebugLog("OSTID:{0} IsReadyToConnect", Util.GetOsThreadID());

            // 1. Check Tunnel Enabled Status
            if (Util.IsTunnelEnabled() == false)
            {
                Log.DebugLog("OSTID:{0} isReadyToConnect: Tunnel is disabled", Util.GetOsThreadID());
                // Records why the tunnel stays down, so the state reported to the user reflects
                // the disabled switch.
                tunnelClient.UpdateDisconnectReason(VPN_DISCONNECTED_REASON.VPN_USER_DISABLE);
                return false;
            }

            // 2. Check Tunnel Configuration.
            if (VPNUtils.ConfigurationValidator.IsDeviceConfigurationPresent(Util.IsInteractiveUserLoggedIn() && Util.IsUserProfileEnable()) != PROFILE_CONF_STATUS.CONF_VALID)

            {
                Log.DebugLog("Configuration not present");
                return false;
            }

            // 3. Check Connected to Trusted Network
            return !IsConnectedToTrustedNetwork();
        }

        /// <summary>
        /// override ConfigChange
        /// Configuration change, Configuration is managed by tunnel client        
        /// </summary>
        /// <param name="pc">Profile Configuration</param>
        /// <returns>Configuration Status</returns>
        public override TUNNEL_STATE OnConfigChanged(ProfileConfiguration pc)
        {
            // A configuration change only refreshes the trusted lists here and does not trigger a
            // reconnect by itself.
            AddTrustedNetwork(pc);
            return TUNNEL_STATE.CONFIG_UPDATED;
        }

        /// <summary>
        /// Exclude Interface specified in ExcludeList and Interface Type Loop Back Interface
        /// currently Exclude Adapter Name is Hardocded in initlization.
        /// </summary>
        /// <param name="network">Network Interface</param>
        /// <returns>Interface should be excluded or not</returns>
        private bool ExcludeInterface(NetworkInterface network)
        {
            // Filter out virtual interfaces.
            if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                // Loopback is dropped by type, independent of the description list.
                Log.TraceLog("Interface \"{0}\" is loopback skip network", network.Description);
                return true;
            }
            foreach (var exNetwork in interfaceExclusionList)
            {
                // Ordinal, case-sensitive substring test, so entries must match the adapter
                // description's capitalization.
                if (network.Description.IndexOf(exNetwork) != -1)
                {
                    Log.TraceLog("ExcludeInterface: Interface: \"{0}\" InterfaceType {1} matches with Excluded Interface List x {2}",
                        network.Description, network.NetworkInterfaceType, exNetwork);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Internal Method to make Network Changed Event
        /// Call Network Call back
        /// </summary>
        private void NetworkChanged()
        {
            Log.InfoLog("OSTID:{0} NetworkChanged, Handle Network Change event", Util.GetOsThreadID());
            // Runs on the monitor thread. If no callback was registered, the change is dropped
            // silently.
            networkConnectivityChanged?.Invoke();
        }

        /// <summary>
        /// Method to Check DNS is in Trusted Suffix.
        /// Use this to find out we are connected to Enterprise VPN or not.
        /// </summary>
        /// <returns></returns>
        private bool IsConnectedToTrustedNetwork()
        {
            // The lock is held across every probe connection, so AddTrustedNetwork blocks until
            // all probes finish.
            lock (trustedNetworkLock)
            {
                foreach (var url in trustedNetworkProbeUrls)
                {
                    try
                    {
                        Log.DebugLog("IsConnectedToTrustedNetwork: trying probe-url => {0}", url);
                        // Perform a TCP Check requests
                        string host;
                        int port = 0;
                        // Only the exact lowercase scheme prefixes are recognized; anything else
                        // falls through to the host:port or bare-host forms.
                        if (url.StartsWith("http://") || url.StartsWith("https://"))
                        {
                            Uri uri = new Uri(url);
                            host = uri.Host;
                            port = uri.Port;
                        }
                        else if (url.Contains(":"))
                        {
                            // Splits at the first colon, so an IPv6 literal without a scheme ends
                            // up in int.Parse. That throws, and this entry is skipped by the catch
                            // below.
                            host = url.Substring(0, url.IndexOf(':'));
                            port = int.Parse(url.Substring(url.IndexOf(':') + 1));
                        }
                        else
                        {
                            Log.DebugLog("IsConnectedToTrustedNetwork: trying port {0} by default", 80);
                            host = url;
                            port = 80;
                        }
                        Log.DebugLog("IsConnectedToTrustedNetwork: Performing a TCP connection to {0}:{1}", host, port);
                        // The first reachable probe decides the result. The remaining probes and
                        // the DNS suffix match are not tried.
                        if (Util.GetNetworkConnectivity(host, port))
                        {
                            // A reachable probe also tears down a running tunnel. The suffix match
                            // below only records the reason.
                            tunnelClient.DisconnectClient();
                            tunnelClient.UpdateDisconnectReason(VPN_DISCONNECTED_REASON.VPN_TRUSTED_NETWORK);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed entry or a failed connection only skips this entry; the loop
                        // moves on to the next probe.
                        Log.LogException(ex, "IsConnectedToTrustedNetwork:");
                    }
                }
            }

            Log.DebugLog("IsConnectedToTrustedNetwork: Trying DNS suffix match since all probe urls were not reachable");

            // Uses a fresh enumeration rather than the stored snapshot, so the suffix check
            // reflects the adapters as they are now.
            List<NetworkInterface> currentAllInterfaces = GetCurrentInterfaces();
            foreach (var ni in currentAllInterfaces)
            {
                // Interfaces that are down or have no suffix cannot match and are skipped.
                if ((ni.OperationalStatus != OperationalStatus.Up) ||
                      (string.IsNullOrEmpty(ni.GetIPProperties().DnsSuffix)))
                {
                    Log.DebugLog("IsConnectedToTrustedNetwork: Interface \"{0}\" detected down or has empty DNS suffix, skip it",
                        ni.Name);
                    continue;
                }
                IPInterfaceProperties p = ni.GetIPProperties();
                lock (trustedNetworkLock)
                {
                    foreach (var network in trustedNetworks)
                    {
                        // Suffix match, case-insensitive. "eng.corp.com" matches the entry
                        // "corp.com", but so would "notcorp.com", because there is no label
                        // boundary check.
                        if (p.DnsSuffix.EndsWith(network, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.DebugLog("IsConnectedToTrustedNetwork Found matching DNS Suffix {0} vs {1} on AdapterName {2}",
                                p.DnsSuffix, network, ni.Description);
                            tunnelClient.UpdateDisconnectReason(VPN_DISCONNECTED_REASON.VPN_TRUSTED_NETWORK);
                            return true;
                        }
                    }
                }
            }
            Log.InfoLog("OSTID:{0} Connected to Non-Trusted Network, start tunnel client", Util.GetOsThreadID());
            return false;
        }

        /// <summary>
        /// Compare Network Interfaces Properties
        /// </summary>
        /// <param name="oldInterface">Old Interface</param>
        /// <param name="newInterface">New Interface</param>
        /// <returns>Changes Found</returns>
        private bool CompareInterface(NetworkInterface oldInterface, NetworkInterface newInterface)
        {
            // Every difference is logged before returning, instead of stopping at the first one,
            // so the log shows the full set of changes.
            bool changed = false;
            string name = oldInterface.Name;
            // Name and description are taken from the old instance for logging; interfaces are
            // paired by Name in CompareAllInterfaces.
            string des = oldInterface.Description;

            // Check Interface State
            if (oldInterface.OperationalStatus != newInterface.OperationalStatus)
            {
                Log.InfoLog("Interface \"{0}\" description {1} State changed from {2} to {3}", name, des,
                    oldInterface.OperationalStatus, newInterface.OperationalStatus);
                changed = true;
            }

            IPInterfaceProperties oldIpProperties = oldInterface.GetIPProperties();
            IPInterfaceProperties newIpProperties = newInterface.GetIPProperties();

            // Check DNS Suffix
            if (!oldIpProperties.DnsSuffix.Equals(newIpProperties.DnsSuffix))
            {
                Log.InfoLog("Interface \"{0}\" ,{1} DNS suffix changed from {2} to {3}", name, des,
                    oldIpProperties.DnsSuffix.Length == 0 ? "EMPTY" : oldIpProperties.DnsSuffix,
                    newIpProperties.DnsSuffix.Length == 0 ? "EMPTY" : newIpProperties.DnsSuffix);
                changed = true;
            }

            // Check for Removal of DNS Address
            foreach (var dns_server in oldIpProperties.DnsAddresses)
            {
                // If the IP is not present in the new list, then it has been removed.
                if (!newIpProperties.DnsAddresses.Any(ip => ip.Equals(dns_server)))
                {
                    Log.InfoLog("Interface \"{0}\" {1} DNS Server {2} removed", name, des, dns_server.ToString());
                    changed = true;
                }
            }

            // Check for addition of DNS Address
            foreach (var dns_server in newIpProperties.DnsAddresses)
            {
                // If the IP is not present in the old list, then it has been added.
                if (!oldIpProperties.DnsAddresses.Any(ip => ip.Equals(dns_server)))
                {
                    Log.InfoLog("Interface \"{0}\" {1} DNS Server {2} Added", name, des, dns_server.ToString());
                    changed = true;
                }
            }

            // Check For Removal of Interface Address
            foreach (UnicastIPAddressInformation ipaddress in oldIpProperties.UnicastAddresses)
            {
                // Removal is checked for every address family and origin.
                if (!newIpProperties.UnicastAddresses.Any(ip => ip.Address.Equals(ipaddress.Address)))
                {
                    Log.InfoLog("Interface \"{0}\" {1} IP address {2} removed", name, des, ipaddress.Address.ToString());
                    changed = true;
                }
            }

            // Check For Addition of Interface Address
            foreach (UnicastIPAddressInformation ipaddress in newIpProperties.UnicastAddresses)
            {
                // Addresses whose suffix comes from the link-layer address are ignored when they
                // are added, so their appearance alone does not fire an event.
                bool linkLayerSuffix = false;
                try
                {
                    linkLayerSuffix = ipaddress.SuffixOrigin == SuffixOrigin.LinkLayerAddress;
                }
                catch (NotImplementedException)
                {
                    // Mono on Linux does not know the suffix origin; the address then counts.
                }
                if (!linkLayerSuffix)
                {
                    if (!oldIpProperties.UnicastAddresses.Any(ip => ip.Address.Equals(ipaddress.Address)))
                    {
                        // Only IPv4 and IPv6 additions count; other address families are ignored.
                        if (ipaddress.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            Log.InfoLog("Interface \"{0}\" {1} IP address {2} Added", name, des, ipaddress.Address.ToString());
                            changed = true;
                        }
                        else if (ipaddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            Log.InfoLog("Interface \"{0}\" {1} IPv6 address {2} Added", name, des, ipaddress.Address.ToString());
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns List<NetworkInterface> after Filtering all Excluded Interfaces 
        /// Interface which are configured in ExcludeInterface Interface List
        /// </summary>
        private List<NetworkInterface> GetCurrentInterfaces()
        {
            var nets = NetworkInterface.GetAllNetworkInterfaces();
            List<NetworkInterface> currentAllInterfaces = new List<NetworkInterface>();

            // Populate New List of Interfaces
            foreach (NetworkInterface ni in nets)
            {
                if (ExcludeInterface(ni))
                { // skip excluded interface
                    continue;
                }
                currentAllInterfaces.Add(ni);
            }
            return currentAllInterfaces;
        }

        /// <summary>
        /// Compare All Network Interfaces
        /// Trigger Network Change Event if detected
        /// </summary>
        /// <param name="currentAllInterfaces">Current Network interface List</param>
        /// <returns>Changes Found or not</returns>
        private bool CompareAllInterfaces(List<NetworkInterface> currentAllInterfaces)
        {
            bool changed = false;

            // Compare Each Interface
            foreach (NetworkInterface network in currentAllInterfaces)
            {
                // Interfaces are paired by Name. A renamed adapter shows up as one removal plus
                // one addition.
                NetworkInterface oldNi = allInterfaces.Find(x => x.Name == network.Name);
                if (oldNi != null)
                {
                    if (CompareInterface(oldNi, network))
                    {
                        Log.InfoLog("Interface \"{0}\" had connectivity change, fire up event", network.Description);
                        changed = true;
                    }
                }
                else
                {
                    Log.DebugLog("Interface \"{0}\" added, fire up the event", network.Description);
                    changed = true;
                }
            }

            // Compare if any interface got removed
            foreach (NetworkInterface network in allInterfaces)
            {
                // An interface in the baseline but gone now counts as a change, even if it was
                // down.
                if (currentAllInterfaces.Find(x => x.Name == network.Name) == null)
                {
                    Log.DebugLog("Interface \"{0}\" Removed, fire up the event", network.Description);
                    changed = true;
                }
            }

            // The mode is recomputed only when something changed. Otherwise the stored mode stays
            // as it was.
            if (changed)
            {
                int currntNetworkMode = (int)NetworkModeFlags.eDisconnected;

                // Update our interface list.
                foreach (NetworkInterface network in currentAllInterfaces)
                {
                    int mode = (int)NetworkModeFlags.eDisconnected;
                    // Only up interfaces contribute. If all interfaces are down, the mode becomes
                    // eDisconnected.
                    if (DetectNetworkMode(network, ref mode))
                    {
                        currntNetworkMode |= mode;
                    }
                }
                Log.DebugLog("Old Network mode: {0}", networkmode);
                this.networkmode = currntNetworkMode;
                Configuration config = Configuration.GetInstance();
                config["system_network_mode"] = this.networkmode.ToString();
                Log.DebugLog("New Network mode: {0}", config["system_network_mode"]);
            }
            return changed;
        }

        /// <summary>
        /// Detect IPv4/IPv6 Network Mode
        /// </summary>
        /// <param name="netInterface">Network Interface</param>
        /// <param name="mode">Network Mode Flag</param>
        /// <returns></returns>
        private bool DetectNetworkMode(NetworkInterface netInterface, ref int mode)
        {
            // Returns true only for an up, non-excluded interface. The flags are ORed into the
            // caller's mode and never cleared here.
            bool operationalState = false;
            if (netInterface.OperationalStatus != OperationalStatus.Up)
            {
                Log.DebugLog("Interface \"{0}\" description {1} state : {2}", netInterface.Name, netInterface.Description,
                    netInterface.OperationalStatus);
                return operationalState;
            }

            // Repeats the exclusion filter because callers may pass interfaces from lists that
            // were not filtered.
            if (ExcludeInterface(netInterface))
            { // skip excluded interface
                Log.DebugLog("Excluded Interface \"{0}\" description {1} state : {2}", netInterface.Name,
                    netInterface.Description,
                    netInterface.OperationalStatus);
                return operationalState;
            }

            // Found Operationa v4/v6 interface.
            foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    mode |= (int)NetworkModeFlags.eIp4;
                }
                if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Ignore link-local and site-local v6
                    if (ip.Address.IsIPv6LinkLocal || ip.Address.IsIPv6SiteLocal)
                        continue;
                    mode |= (int)NetworkModeFlags.eIp6;
                }
            }

            operationalState = true;
            Log.DebugLog("Interface Network Mode {0}", mode);
            return operationalState;
        }

        /// <summary>
        /// Network Monitor Thread
        /// Can be Abort Thread from Quit if it is sleeping
        /// </summary>
        private void NetworkMonitorThread()
        {
            // Runs till appliction shutns down
            while (!shutdown)
            {
                // The catch at the bottom keeps the loop alive. An exception skips the poll sleep,
                // so the catch waits the default poll time before the next pass.
                try
                {
                    Configuration cfg = Configuration.GetInstance();
                    // In tun mode, adapter diffs are not taken and the baseline is not refreshed,
                    // so changes made during this time are detected once tun mode ends.
                    if (Util.IsTunVpnMode())
                    {
                        Log.DebugLog("VPN Tun Mode is enabled, skipping network change event monitoring");
                        Thread.Sleep(5 * 1000);
                        continue;
                    }
                    // 1. Get Current Interfaces
                    List<NetworkInterface> currentAllInterfaces = GetCurrentInterfaces();

                    /// 2. Compare Each Interface if Something has Changed 
                    if (CompareAllInterfaces(currentAllInterfaces))
                    {
                        Log.DebugLog("OSTID:{0} Fire Network change event", Util.GetOsThreadID());
                        lock (networkEventLock)
                        {
                            // Set under the lock, while the check below reads without it. A flag
                            // forced in between is still handled on this pass or the next.
                            fireNetworkChangeEvent = true;
                        }
                    }

                    /// 3. Fire NetworkChange Event Async
                    if (fireNetworkChangeEvent)
                    {
                        // If the key is missing or unparsable, lockdown reads as false, so the
                        // running client is stopped.
                        bool.TryParse(cfg["tunnel_lockdown"], out bool tunnelLockdown);
                        if (!tunnelClient.ShutDown && !tunnelLockdown)
                        {
                            // Under lockdown the running tunnel is left up while the reconnect
                            // callback below still fires.
                            tunnelClient.SignalShutDown(false);
                            tunnelClient.StopClient(false, false);
                        }

                        // When the client is ready, the tunnel server must also be reachable
                        // before the callback fires. An invalid "port" value throws and the pass
                        // restarts through the catch after its wait.
                        if (IsReadyToConnect() && (Util.GetNetworkConnectivity(cfg["tunnel_server_address"],
                            int.Parse(cfg["port"])) == false))
                        {
                            tunnelClient.UpdateDisconnectReason(VPN_DISCONNECTED_REASON.VPN_CHECK_INTERNET_CONNECTIVITY);
                            Log.DebugLog("Tunnel Server not reachable, will retry again in {0} seconds", internetConnectivityTimer);
                            Thread.Sleep(internetConnectivityTimer * 1000);
                            // Backoff doubles and then resets: 5, 10, 20, 40, 80, and then back to
                            // 5 because 80 is greater than 60. The flag stays set, so the check
                            // repeats each pass.
                            internetConnectivityTimer = internetConnectivityTimer > 60 ? 5 : 2 * internetConnectivityTimer;
                            // Skips the baseline refresh and the poll sleep. The next pass diffs
                            // against the old baseline again.
                            continue;
                        }

                        // Takes a fresh enumeration rather than the list taken at the top of this
                        // pass, which may be older after the probes and the stop.
                        allInterfaces.Clear();
                        allInterfaces.AddRange(GetCurrentInterfaces());
                        // Resets the backoff after a successful pass so the next outage starts
                        // again at 5 seconds.
                        internetConnectivityTimer = 5;

                        lock (networkEventLock)
                        {
                            // Cleared before the callback, so a force request made during the
                            // callback fires again on the next pass.
                            fireNetworkChangeEvent = false;
                        }
                        NetworkChanged();
                    }
                    else
                    {
                        // No Changes update the global variable
                        allInterfaces.Clear();
                        // Without a change, the new snapshot still becomes the baseline, so the
                        // next diff only sees differences since this pass.
                        allInterfaces.AddRange(currentAllInterfaces.ToList());
                    }

                    // 3. Poll For every Net Info Poll Time Sec
                    int pollTimeInSec = 5;
                    // A missing or non-numeric value falls back to 5 seconds. The value is in
                    // seconds and is multiplied by 1000 below.
                    if (!int.TryParse(cfg["net_info_poll_time"], out pollTimeInSec))
                    {
                        pollTimeInSec = 5;
                    }
                    Log.TraceLog("Network Info Poll Time: {0}", pollTimeInSec);
                    pollTimeInSec = pollTimeInSec * 1000;
                    Thread.Sleep(pollTimeInSec);
                }
                catch (Exception e)
                {
                    Log.ErrorLog("NetworkChangeNotifier: network loop exception {0}", e.Message);
                    Thread.Sleep(5 * 1000);
                }
            }
            Log.DebugLog("NetworkChangeNotifier Shutting down the Thread ");
        }
    }
}
