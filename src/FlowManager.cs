namespace TunnelClient
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Principal;
    using System.Threading;
    using System.Timers;
    using DNS.Protocol;
    using VPNCommon;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// FlowManager is the main class which manages all the @Flow's.
    /// </summary>
    public class FlowManager : AbstractConfigChange, IFlowManager
    {
        #region Private Members

        /// <summary>
        /// Log4Net instance for logging.
        /// </summary>
        private static readonly VPNCommon.Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// Holds a ConcurrentDictionary of active flows identified by a globally unique Flow Id.
        /// </summary>
        private readonly ConcurrentDictionary<int, IFlow> flowMap;

        /// <summary>
        /// Holds a ConcurrentDictionary of active flows identified by local address/port
        /// </summary>
        private readonly ConcurrentDictionary<string, IFlow> localFlowMap;

        /// <summary>
        /// Holds a ConcurrentDictionary of active dns flows.
        /// </summary>
        private readonly ConcurrentDictionary<int, IFlow> dnsFlowMap;

        /// <summary>
        /// Holds a list of currently active tunnel dns servers.
        /// </summary>
        private readonly IList<IPAddress> tunnelDnsServers;

        /// <summary>
        /// This member holds the global read/write lock object.
        /// The lock object ensures concurrency between DNS worker threads when the list of DNS 
        /// servers is being updated.
        /// </summary>
        private readonly ReaderWriterLockSlim tunnelDnsRwLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Holds instance of tunnel client class.
        /// </summary>
        private readonly TunnelClient tunnelClient;

        /// <summary>
        /// total bytes sent to tunnel server
        /// </summary>
        private long totalBytesSentToServer;

        /// <summary>
        /// total bytes received from tunnel server
        /// </summary>
        private long totalBytesReceivedFromServer;

        /// <summary>
        /// Holds the Flow Id of the next dns flow.
        /// </summary>
        private int nextDnsFlowId = 50001;

        /// <summary>
        /// UDP flow age-out time
        /// </summary>
        private int udpAgeoutTime = 10;

        /// <summary>
        /// KRB and LDAP UDP flow age-out time
        /// </summary>
        private int krbLdapUdpAgeoutTime = 10;

        /// <summary>
        /// RDP UDP flow age-out time
        /// </summary>
        private int rdpUdpFlowAgeoutTime = 120;

        /// <summary>
        /// UDP flow ageout timer.
        /// </summary>
        private Timer udpFlowAgeoutTimer;

        /// <summary>
        /// Flow factory for instantiating the proper flow classes
        /// </summary>
        private IFlowFactory flowFactory = new FlowFactory();

        #endregion Private Members

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowManager"/> class.
        /// Constructs a new FlowManager object.
        /// </summary>
        /// <param name="tunnelclient">Instance of tunnelclient</param>
        public FlowManager(TunnelClient tunnelclient)
        {
            // The two maps hold the same flow under different keys: flowMap by the driver's flow
            // id, localFlowMap by the local address and port key built in NewFlow.
            this.flowMap = new ConcurrentDictionary<int, IFlow>();
            this.localFlowMap = new ConcurrentDictionary<string, IFlow>();
            this.dnsFlowMap = new ConcurrentDictionary<int, IFlow>();
            this.tunnelDnsServers = new List<IPAddress>();
            // DNS flow ids start at 50001 and count up, so they share no id with driver flows as
            // long as the driver keeps its ids below that. FindFlow searches flowMap before
            // dnsFlowMap.
            this.nextDnsFlowId = 50001;
            this.udpFlowAgeoutTimer = new Timer();

            // 1. Set the flow closed callback.
            AbstractFlow.FlowClosedCallback = new Action<IFlow>(this.CloseFlow);

            // These callbacks and the tunnel client are static on AbstractFlow, so every flow
            // reports to the FlowManager built last.
            AbstractFlow.LogData = new Action<bool, int>(LogTunnelDataStats);
            AbstractFlow.TunnelClientInstance = tunnelclient;

            // The timer starts before any tunnel exists. OnTunnelDisconnected disposes it and
            // OnTunnelConnected builds a new one.
            InitAgeoutTimer();

            this.tunnelClient = tunnelclient;
        }

        #region public methods
        /// <summary>
        /// SetUdpFlowTimeout
        /// Method to Check, validate the CloudConfiguration and set the udpFlowAgeoutTime to the FlowManager class
        /// </summary>
        /// /// <param name="custConfig">CustomConfiguration.</param>
        public void SetUdpFlowTimeout(CustomConfiguration custConfig)
        {
            int tmpUdpFlowAgeoutTime;

            // A value above the 120-second ceiling is capped at 120. A value below 5 falls back to
            // the default of 10, not to 5. For example, 3 gives 10 and 500 gives 120.
            if (int.TryParse(custConfig.UdpFlowAgeoutTime, out tmpUdpFlowAgeoutTime))
            {
                if (tmpUdpFlowAgeoutTime > 120)
                {
                    Log.DebugLog("UdpFlowAgeoutTime oldvalue:{0} NewVal:{1} maxvalue allowed 120 sec", this.udpAgeoutTime, tmpUdpFlowAgeoutTime);
                    this.udpAgeoutTime = 120;
                    return;
                }

                if (tmpUdpFlowAgeoutTime < 5)
                {
                    this.udpAgeoutTime = 10;
                    return;
                }

                if (this.udpAgeoutTime != tmpUdpFlowAgeoutTime)
                {
                    Log.DebugLog("UdpFlowAgeoutTime oldvalue:: {0} NewVal:: {1}", this.udpAgeoutTime, tmpUdpFlowAgeoutTime);
                    this.udpAgeoutTime = tmpUdpFlowAgeoutTime;
                }
            }
            else
            {
                Log.DebugLog("UdpFlowAgeoutTime Invalid value {0}", custConfig.UdpFlowAgeoutTime);
                this.udpAgeoutTime = 10;
            }
        }

        /// <summary>
        /// SetKrbLdapUdpFlowTimeout
        /// Method to Check, validate the CloudConfiguration and set the Krb/LDAP time to the FlowManager class,
        /// </summary>
        /// <param name="custConfig">CustomConfiguration.</param>
        public void SetKrbLdapUdpFlowTimeout(CustomConfiguration custConfig)
        {
            int tmpUdpFlowAgeoutTime;

            // Same limits as the UDP timeout: above 120 is capped at 120, and below 5 or
            // unparsable gives 10.
            if (int.TryParse(custConfig.KrbLdapUdpFlowAgeoutTime, out tmpUdpFlowAgeoutTime))
            {
                if (tmpUdpFlowAgeoutTime > 120)
                {
                    Log.DebugLog("krbLdapUdpFlowAgeouttime oldvalue:{0} NewVal:{1} maxvalue allowed 120 sec", this.krbLdapUdpAgeoutTime, tmpUdpFlowAgeoutTime);
                    this.krbLdapUdpAgeoutTime = 120;
                    return;
                }

                if (tmpUdpFlowAgeoutTime < 5)
                {
                    this.krbLdapUdpAgeoutTime = 10;
                    return;
                }

                if (this.krbLdapUdpAgeoutTime != tmpUdpFlowAgeoutTime)
                {
                    Log.DebugLog("krbLdapUdpFlowAgeouttime oldvalue:: {0} NewVal:: {1}", this.krbLdapUdpAgeoutTime, tmpUdpFlowAgeoutTime);
                    this.krbLdapUdpAgeoutTime = tmpUdpFlowAgeoutTime;
                }
            }
            else
            {
                Log.DebugLog("KrbLdapUdpFlowAgeoutTime Invalid value {0}", custConfig.KrbLdapUdpFlowAgeoutTime);
                this.krbLdapUdpAgeoutTime = 10;
            }
        }

        /// <summary>
        /// SetRdpUdpFlowAgeoutTime
        /// Method to Check, validate the CloudConfiguration and set the Rdp Udp flow ageout time to the FlowManager class.
        /// </summary>
        /// <param name="custConfig">CustomConfiguration.</param>
        public void SetRdpUdpFlowAgeoutTime(CustomConfiguration custConfig)
        {
            int tmpUdpFlowAgeoutTime;

            // RDP has its own range: above 300 is capped at 300, and below 5 or unparsable falls
            // back to 120. For example, 400 gives 300 and 2 gives 120.
            if (int.TryParse(custConfig.RdpUdpFlowAgeoutTime, out tmpUdpFlowAgeoutTime))
            {
                if (tmpUdpFlowAgeoutTime > 300)
                {
                    Log.DebugLog("rdpUdpFlowAgeoutTime oldvalue:{0} NewVal:{1} maxvalue allowed {2} sec", this.rdpUdpFlowAgeoutTime, tmpUdpFlowAgeoutTime, 300);
                    this.rdpUdpFlowAgeoutTime = 300;
                    return;
                }

                if (tmpUdpFlowAgeoutTime < 5)
                {
                    this.rdpUdpFlowAgeoutTime = 120;
                    return;
                }

                if (this.rdpUdpFlowAgeoutTime != tmpUdpFlowAgeoutTime)
                {
                    Log.DebugLog("rdpUdpFlowAgeoutTime oldvalue: {0} NewVal: {1}", this.rdpUdpFlowAgeoutTime, tmpUdpFlowAgeoutTime);
                    this.rdpUdpFlowAgeoutTime = tmpUdpFlowAgeoutTime;
                }
            }
            else
            {
                Log.DebugLog("rdpUdpFlowAgeouttime Invalid value {0}", custConfig.RdpUdpFlowAgeoutTime);
                this.rdpUdpFlowAgeoutTime = 120;
            }
        }

        /// <summary>
        /// Called when the tunnel is disconnected.
        /// </summary>
        public void OnTunnelDisconnected()
        {
            Log.DebugLog("FlowManager::OnTunnelDisconnected");

            // 1. reset next flow id
            // 2. clear tunnel dns
            this.tunnelDnsRwLock.EnterWriteLock();
            // All teardown happens under the DNS write lock, so FindFlow cannot read dnsFlowMap
            // while it is being cleared. If any step throws, the steps after it are skipped, but
            // the lock is still released.
            try
            {
                this.tunnelDnsServers.Clear();
                // The id counter is reset here so the next OnTunnelConnected numbers its DNS flows
                // from 50001 again.
                this.nextDnsFlowId = 50001;
                this.dnsFlowMap.Clear();

                if (this.udpFlowAgeoutTimer != null)
                {
                    Log.InfoLog("stop UdpFlowAgeoutTimer");
                    this.udpFlowAgeoutTimer.Stop();
                    // The timer is disposed but the field keeps the old object. InitAgeoutTimer
                    // sees it as not enabled and replaces it.
                    this.udpFlowAgeoutTimer.Dispose();
                }

                // 3. closing Tunnel flows
                foreach (KeyValuePair<int, IFlow> kvp in this.flowMap)
                {
                    // CloseFlow on each flow may call FlowClosedCallback, which removes the flow
                    // from the maps while this loop runs. ConcurrentDictionary allows removal
                    // during enumeration, and the maps are cleared afterwards anyway.
                    kvp.Value.CloseFlow();
                }

                this.flowMap.Clear();
                this.localFlowMap.Clear();
            }
            catch (Exception e)
            {
                Log.DebugLog("FlowManager::Quit Exception while clearing Tunnel DNS {0}", e.Message);
            }
            finally
            {
                this.tunnelDnsRwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Called when an internal dns need to send.
        /// </summary>
        /// <param name="request">request class instance</param>
        /// <returns>returns the number of dns servers request sent.</returns>
        public int SendInternalDns(Request request)
        {
            // The count holds only servers whose flow is connected and accepted the send, so 0
            // means no DNS server got the request.
            int noOfDnsRequestsSent = 0;

            Log.DebugLog("FlowManager: SendInternalDns");
            foreach (KeyValuePair<int, IFlow> keyPair in this.dnsFlowMap)
            {
                // request.ToArray() runs again for every DNS flow, so each send gets its own byte
                // array.
                if (keyPair.Value.IsFlowConnected &&
                        keyPair.Value.SendDataToServer(request.ToArray(), true) == VPNCommon.VPN_RESULT.RESULT_OK)
                {
                    Log.DebugLog("FLOW#{0}*{1} DNS request sent", keyPair.Value.Id, request.Id);
                    noOfDnsRequestsSent++;
                }
                else
                {
                    Log.WarnLog("FLOW#{0}*{1} Not connected yet", keyPair.Value.Id, request.Id);
                }
            }

            return noOfDnsRequestsSent;
        }

        /// <summary>
        /// Called when the tunnel is connected.
        /// </summary>
        public void OnTunnelConnected()
        {
            Configuration configuration = Configuration.GetInstance();
            this.tunnelDnsRwLock.EnterWriteLock();
            try
            {
                // Each connect rebuilds the server list and DNS flows from configuration. Old DNS
                // flows are dropped from the map without being closed.
                this.tunnelDnsServers.Clear();
                this.dnsFlowMap.Clear();
                // Up to four IPv4 and four IPv6 servers are read. Blank entries are skipped. An
                // address that fails to parse throws, and that skips every server after it and the
                // timer setup below.
                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_1"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_1"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_2"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_2"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_3"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_3"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_4"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_4"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_ipv6_1"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_ipv6_1"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_ipv6_2"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_ipv6_2"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_ipv6_3"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_ipv6_3"]));
                }

                if (!string.IsNullOrWhiteSpace(configuration["dns_server_address_ipv6_4"]))
                {
                    this.tunnelDnsServers.Add(IPAddress.Parse(configuration["dns_server_address_ipv6_4"]));
                }

                // create dns flows
                foreach (IPAddress dnsServer in this.tunnelDnsServers)
                {
                    IFlow dnsFlow = flowFactory.CreateFlow(VPN_PROTOCOL.UDP, true);
                    // IPv4 servers use device_ip as the local address and IPv6 servers use
                    // device_ip6. Local port 1234 and remote port 53 are fixed for all DNS flows.
                    if (dnsServer.AddressFamily == AddressFamily.InterNetwork)
                    {
                        dnsFlow.Init(
                        this.nextDnsFlowId,
                        "vpnagent",
                        "vpnagent",
                        dnsServer.ToString(),
                        53,
                        configuration["device_ip"],
                        1234,
                        string.Empty,
                        null,
                        0u);
                    }
                    else if (dnsServer.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        dnsFlow.Init(
                        this.nextDnsFlowId,
                        "vpnagent",
                        "vpnagent",
                        dnsServer.ToString(),
                        53,
                        configuration["device_ip6"],
                        1234,
                        string.Empty,
                        null,
                        0u);
                    }

                    dnsFlow.ConnectFlow();
                    Log.DebugLog("FLOW#{0} Flow created for DNS : {1}", this.nextDnsFlowId, dnsServer.ToString());

                    // add dns flows into the tunnel dns flow map.
                    this.dnsFlowMap.TryAdd(this.nextDnsFlowId, dnsFlow);
                    // Each server gets the next id. For example, two servers get 50001 and 50002.
                    this.nextDnsFlowId++;
                }

                // The age-out timer restarts only here after a disconnect. If parsing or flow
                // setup threw above, it stays stopped.
                InitAgeoutTimer();
            }
            catch (Exception e)
            {
                Log.ErrorLog("DNSHandler::OnTunnelConnected Exception: {0}", e.Message);
            }
            finally
            {
                this.tunnelDnsRwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Creates a new flow based on parameters provided.
        /// </summary>
        /// <param name="protocol">protocol id for this flow.</param>
        /// <param name="processname">name of the process that is initiating the flow.</param>
        /// <param name="friendlyName">application friendly name</param>
        /// <param name="remoteaddress">remote address to which the flow will connect to.</param>
        /// <param name="remoteport">remote port to which the flow will connect to.</param>
        /// <param name="localAddress">local address for this flow.</param>
        /// <param name="localPort">local port for this flow.</param>
        /// <param name="index">flow id to be used for this flow.</param>
        /// <param name="destinationDomain">actual destination of this traffic. remoteaddress is resolved by driver.</param>
        /// <param name="orignalSourceIP">orinalSourceIP address </param>
        /// <param name="processId">ProcessID which transferring the data</param>
        /// <returns>returns success or failure</returns>
        public VPNCommon.VPN_ACTION NewFlow(VPNCommon.VPN_PROTOCOL protocol, string processname, string friendlyName,
                                                                 string remoteaddress, int remoteport,
                                                                 string localAddress, int localPort, int index, string destinationDomain, string orignalSourceIP, uint processId)
        {
            try
            {
                string flowMapKey = string.Empty;
                if (protocol == VPN_PROTOCOL.TCP)
                {
                    // An original source of "::" is keyed as "::1", so those flows share a key
                    // with loopback flows on the same port.
                    if (orignalSourceIP.Equals("::"))
                    {
                        flowMapKey = string.Format("{0}:{1}:{2}", "::1", localPort, protocol);
                    }
                    else
                    {
                        // TCP flows are keyed by local address, port and protocol only. UDP keys
                        // add the remote address and port and are lowercased, so one local UDP
                        // socket can hold one flow per remote.
                        flowMapKey = string.Format("{0}:{1}:{2}", localAddress, localPort, protocol);
                    }
                }
                else if (protocol == VPN_PROTOCOL.UDP)
                {
                    if (orignalSourceIP.Equals("::"))
                    {
                        flowMapKey = string.Format("{0}:{1}:{2}:{3}:{4}", "::1", localPort, remoteaddress, remoteport, protocol).ToLower();
                    }
                    else
                    {
                        flowMapKey = string.Format("{0}:{1}:{2}:{3}:{4}", localAddress, localPort, remoteaddress, remoteport, protocol).ToLower();
                    }
                }
                else
                {
                    Log.WarnLog("New Flow invalid protocol");
                    // Protocols other than TCP and UDP pass through outside the tunnel.
                    return VPN_ACTION.ALLOW_TRAFFIC;
                }

                // If a flow with the same key already exists, the traffic is redirected to that
                // flow and no new flow is made.
                VPN_ACTION duplicateFlowResult = this.HandleDuplicateFlows(flowMapKey, protocol);
                if (duplicateFlowResult != VPN_ACTION.ALLOW_TRAFFIC)
                {
                    return duplicateFlowResult;
                }

                IFlow flow = flowFactory.CreateFlow(protocol, false);

                flow.Init(index, processname, friendlyName, remoteaddress, remoteport,
                                  localAddress, localPort, orignalSourceIP, destinationDomain, processId);

                if (protocol == VPN_PROTOCOL.TCP || protocol == VPN_PROTOCOL.UDP)
                {
                    // The check in HandleDuplicateFlows and this TryAdd are not atomic. If two
                    // calls race, the loser's flow still goes into flowMap, but localFlowMap keeps
                    // only the first.
                    if (!localFlowMap.TryAdd(flowMapKey, flow))
                    {
                        Log.WarnLog("FLOW#{0} Already exists in localFlowMap", index);
                    }
                    else
                    {
                        Log.DebugLog("FLOW#{0} Created with in localFlowMap with key {1}", index, flowMapKey);
                    }
                }
                else
                {
                    Log.ErrorLog("Invalid Protocol");
                    return VPN_ACTION.ALLOW_TRAFFIC;
                }

                if (!this.flowMap.TryAdd(index, flow))
                {
                    Log.WarnLog("FLOW#{0} Already exists in flowMap", index);
                }

                Log.DebugLog("FLOW#{0} Flow created with flowMapKey: {1}", index, flowMapKey);

                // A flow created while the tunnel is down is registered but not connected. Traffic
                // is still redirected.
                if (tunnelClient.Connected)
                {
                    flow.ConnectFlow();
                }

                Log.DebugLog("FLOW#{0} performing a flow redirection", flow.Id);
                return VPN_ACTION.REDIRECT_TRAFFIC;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "FlowManager::NewFlow");
            }

            // Any exception lets the traffic bypass the tunnel, not block it.
            return VPN_ACTION.ALLOW_TRAFFIC;
        }

        /// <summary>
        /// Method to Handle duplicate flows with flowmap.
        /// </summary>
        /// <param name="localFlowMapKey">local flowmap key.</param>
        /// <param name="protocol">flow protocol.</param>
        /// <returns>returns matched flow</returns>
        public VPNCommon.VPN_ACTION HandleDuplicateFlows(
                                                 string localFlowMapKey, VPNCommon.VPN_PROTOCOL protocol)
        {
            if (protocol == VPN_PROTOCOL.TCP || protocol == VPN_PROTOCOL.UDP)
            {
                IFlow flow;
                // A key already in the map means this IO belongs to that live flow, so the traffic
                // is redirected to it.
                if (this.localFlowMap.TryGetValue(localFlowMapKey, out flow))
                {
                    Log.DebugLog("FLOW#{0} Flow already exist with key:{1}," +
                                    " this IO will be handled by that",
                                    flow.Id, localFlowMapKey);
                    return VPN_ACTION.REDIRECT_TRAFFIC;
                }
            }
            else
            {
                Log.WarnLog(
    "Unknown protocol received from driver {0} key {1} ",
                protocol, localFlowMapKey);
                // Unknown protocols are blocked here, while NewFlow lets them through before this
                // method is ever called.
                return VPN_ACTION.BLOCK_TRAFFIC;
            }

            return VPN_ACTION.ALLOW_TRAFFIC;
        }

        /// <summary>
        /// Method to find flow based on flowMapkey
        /// </summary>
        /// <param name="localFlowMapKey">local flowmap key</param>
        /// <returns>returns matched flow</returns>
        public IFlow FindFlow(string localFlowMapKey)
        {
            IFlow flow;
            if (!this.localFlowMap.TryGetValue(localFlowMapKey, out flow))
            {
                Log.WarnLog("Flow not found with key:{0}", localFlowMapKey);
                return null;
            }

            return flow;
        }

        /// <summary>
        /// Method to find flow based on flagId
        /// </summary>
        /// <param name="flowId">unique flow id</param>
        /// <param name="log">enable or disable logging</param>
        /// <returns>returns a IFlow object</returns>
        public IFlow FindFlow(int flowId, bool log = true)
        {
            IFlow flow = null;
            if (this.flowMap.TryGetValue(flowId, out flow) == false)
            {
                // The fallback to dnsFlowMap takes the read lock so it cannot overlap a DNS list
                // rebuild. flowMap is read without the lock.
                if (log) Log.DebugLog("FLOW#{0} Not found in flowMap, looking into dnsFlowMap", flowId);
                this.tunnelDnsRwLock.EnterReadLock();
                try
                {
                    if (this.dnsFlowMap.TryGetValue(flowId, out flow) == false)
                    {
                        if (log) Log.ErrorLog("FLOW#{0} Flow not found", flowId);
                        flow = null;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "FlowManager::FindFlow");
                }
                finally
                {
                    this.tunnelDnsRwLock.ExitReadLock();
                }
            }

            return flow;
        }

        /// <summary>
        /// Process a tcp/udp data response for a flow
        /// </summary>
        /// <param name="response">IO from server</param>
        public void ProcessResponse(byte[] response)
        {
            // 1. get flow Id from the data received.
            int flowId = VpnFormat.GetFlowId(response);
            Log.DebugLog("FLOW#{0} Got SOCKS5 Response from server Length : {1}",
                        flowId, response.Length);

            // 2. Get the flow for the response data received.
            IFlow flow = FindFlow(flowId);

            // 3. if no local flow cannot do much
            if (flow == null)
            {
                Log.WarnLog("Cannot find flow. Flow Id: {0}", flowId);
                return;
            }

            // 4. Retrieve the actual IO data.
            byte[] socks5Data = VpnFormat.GetSocks5Data(response);

            // 5. null check on data.
            if (socks5Data == null)
            {
                Log.WarnLog(
    "FlowManager:ProcessResponse Failed to process Socks5 Response");
                return;
            }

            // 6. Send data to flow.
            flow.ProcessSocksResponse(socks5Data);
        }

        /// <summary>
        /// Method to Process Socks5 packet (FlowData.)
        /// </summary>
        /// <param name="opCode">OpCode.</param>
        /// <param name="packet">Socks5 packet.</param>
        public void ProcessPacket(VPN_OP_CODE opCode, byte[] packet)
        {
            switch (opCode)
            {
                case VPN_OP_CODE.AW_SOCKS5_RESPONSE:
                    Log.DebugLog("Received AW_SOCKS5_RESPONSE Length:{0}",
                        packet.Length);
                    this.ProcessResponse(packet);
                    break;

                case VPN_OP_CODE.AW_SOCKS5_FLOW_CLOSE:
                    Log.DebugLog("Received AW_SOCKS5_FLOW_CLOSE");
                    this.ProcessFlowClose(packet);
                    break;

                case VPN_OP_CODE.AW_SOCKS5_FLOW_SHUTDOWN:
                    Log.DebugLog("Received AW_SOCKS5_FLOW_SHUTDOWN");
                    this.ProcessFlowShutdown(packet);
                    break;

                case VPN_OP_CODE.AW_SOCKS5_FLOW_CTRL:
                    Log.DebugLog("Received AW_SOCKS5_FLOW_CTRL");
                    this.ProcessFlowControl(packet);
                    break;

                default:
                    Log.WarnLog("Unknown Socks Packet Received");
                    break;
            }
        }

        /// <summary>
        /// Method to process flow control received packet.
        /// </summary>
        /// <param name="packet">flow control packet as byte array.</param>
        public void ProcessFlowControl(byte[] packet)
        {
            int flowId = VpnFormat.GetFlowId(packet);
            IFlow flow = this.FindFlow(flowId);
            if (flow != null)
            {
                // The first 4 bytes of the payload hold the state. Any value other than PAUSE
                // resumes the flow.
                uint flowState = BitConverter.ToUInt32(VpnFormat.GetSocks5Data(packet), 0);
                Log.DebugLog("FLOW#{0} Received Flow Control {1}", flow.Id,
                    (flowState == (uint)FLOW_STATE.PAUSE) ? "PAUSE" : "RESUME");
                if ((flowState == (uint)FLOW_STATE.PAUSE))
                {
                    flow.PauseFlowUpstream();
                }
                else
                {
                    flow.ResumeFlowUpstream();
                }
            }
        }

        /// <summary>
        /// Method to process flow shutdown received packet.
        /// </summary>
        /// <param name="response">flow shutdown packet as byte array.</param>
        public void ProcessFlowShutdown(byte[] response)
        {
            // 1. get flow id.
            int flowId = VpnFormat.GetFlowId(response);
            IFlow flow = this.FindFlow(flowId);
            if (flow != null)
            {
                Log.DebugLog("FLOW#{0} Shutdown. Closing Flow", flow.Id);
                // The first 4 bytes of the payload are cast straight to FLOW_SHUTDOWN with no
                // range check.
                uint shutdownOption = BitConverter.ToUInt32(VpnFormat.GetSocks5Data(response), 0);
                flow.ShutReadWrite((FLOW_SHUTDOWN)shutdownOption);
            }
        }

        /// <summary>
        /// Method to process flow close received packet.
        /// </summary>
        /// <param name="response">flow close packet as byte array.</param>
        public void ProcessFlowClose(byte[] response)
        {
            try
            {
                // 1. get flow id.
                int flowId = VpnFormat.GetFlowId(response);

                // 2. get the payload which contains close reason.
                uint reason = BitConverter.ToUInt32(VpnFormat.GetSocks5Data(response), 0);
                Log.DebugLog("FLOW#{0} Closing flow, reason: {1}", flowId,
                    Socks5Helper.GetSocksFlowClosedReason(Convert.ToInt32(reason)));

                // 3. get the flow from flow manager...
                IFlow flow = this.FindFlow(flowId);
                if (flow == null)
                {
                    Log.DebugLog("FLOW#{0} ProcessFlowClose: Flow closed already", flowId);
                    return;
                }

                // remove this flow from external map.
                this.CloseFlow(flow);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "FlowManager::ProcessFlowClose");
            }
        }

        /// <summary>
        /// Close the flows when outer layer is closing.
        /// </summary>
        /// <param name="flow">flow to be closed</param>
        public void CloseFlow(IFlow flow)
        {
            if (flow == null)
            {
                Log.WarnLog("closeFlow: Called with a null flow");
                return;
            }

            try
            {
                // The flow is closed before it is removed from the maps. If its close routes back
                // here through FlowClosedCallback, the second pass finds nothing to remove.
                flow.CloseFlow();

                // Remove flowId from dns flow map
                if (flow.GetType().Name == "DNSFlow")
                {
                    this.dnsFlowMap.TryRemove(flow.Id, out _);
                    return;
                }

                this.flowMap.TryRemove(flow.Id, out _);

                // Remove flowkey from localFlowMap
                string flowkey = flow.FlowKey;
                Log.DebugLog("closeFlow#{0}: Remove the flow for Key {1} ", flow.Id, flowkey);
                this.localFlowMap.TryRemove(flowkey, out _);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "FlowManager::CloseFlow:");
            }
        }

        /// <summary>
        /// Set the new client for an flow.
        /// This is used when an flow is asked to redirect its traffic.
        /// </summary>
        /// <param name="flow">the flow instance.</param>
        /// <param name="flowClient">the new client to be set.</param>
        public void SetClient(TCPFlow flow, ITcpConnection flowClient)
        {
            Log.DebugLog("FLOW#{0} SetClient", flow.Id);
            IAppConnection appClient = ConnectionFactory.GetAppConnection(flowClient);
            flow.FlowStream = appClient;
        }

        /// <summary>
        /// onConfigChanged
        /// When windows driver souldnotify configuration has been changed,
        /// this menthod will called to updated the vpn configuration and notify to
        /// its interested components (if any)
        /// </summary>
        /// <param name="pc">pc is Profile configuration (new)</param>
        /// <returns>tunnel state value</returns>
        public override TUNNEL_STATE OnConfigChanged(ProfileConfiguration pc)
        {

            // Updating UdpFlowAgeoutTime flow timeout
            if (pc.CustomConfiguration?.UdpFlowAgeoutTime != null)
            {
                // A config without a value resets each timeout to its default. One with a value is
                // parsed and clamped by its setter.
                this.SetUdpFlowTimeout(pc.CustomConfiguration);
            }
            else
            {
                Log.DebugLog(
                    "UdpFlowAgeoutTime changed to default {0} => {1}",
                    udpAgeoutTime, 10);
                this.udpAgeoutTime = 10;
            }

            // Updating Krb/LDAP Ageout timeout
            if (pc.CustomConfiguration?.KrbLdapUdpFlowAgeoutTime != null)
            {
                this.SetKrbLdapUdpFlowTimeout(pc.CustomConfiguration);
            }
            else
            {
                Log.DebugLog(
                    "KrbLdapUdpFlowAgeoutTime OldVal: {0} => DefaultVal:{1}",
                    this.krbLdapUdpAgeoutTime, 10);
                this.krbLdapUdpAgeoutTime = 10;
            }

            // Updating Rdp Ageout timeout
            if (pc.CustomConfiguration?.RdpUdpFlowAgeoutTime != null)
            {
                this.SetRdpUdpFlowAgeoutTime(pc.CustomConfiguration);
            }
            else
            {
                Log.DebugLog(
                    "RdpUdpFlowAgeoutTime OldVal: {0} => DefaultVal:{1}",
                    this.rdpUdpFlowAgeoutTime, 120);
                this.rdpUdpFlowAgeoutTime = 120;
            }

            // A config change always reports CONNECTED, whatever the tunnel's actual state.
            return TUNNEL_STATE.CONNECTED;
        }

        /// <summary>
        /// Method to log tunnel data traffic stats
        /// </summary>
        /// <param name="isUpStream">indicates is upstream or downstream data</param>
        /// <param name="len">incremental data length</param>
        private void LogTunnelDataStats(bool isUpStream, int len)
        {
            if (isUpStream)
            {
                // The counters are updated atomically from flow threads. The logged value is read
                // again afterwards and may already include other threads' adds.
                Interlocked.Add(ref this.totalBytesSentToServer, len);
                Log.DebugLog("Total bytes sent to Tunnel Server: {0}", this.totalBytesSentToServer);
            }
            else
            {
                Interlocked.Add(ref this.totalBytesReceivedFromServer, len);
                Log.DebugLog("Total bytes received from Tunnel Server {0}", this.totalBytesReceivedFromServer);
            }
        }

        /// <summary>
        /// Initializes the UDP Ageout Timer.
        /// </summary>
        private void InitAgeoutTimer()
        {
            Log.DebugLog("InitAgeoutTimer initialized Ageout Timer");

            // A running timer is left alone, so calling this more than once never stacks handlers
            // on one timer.
            if (udpFlowAgeoutTimer != null && udpFlowAgeoutTimer.Enabled)
            {
                Log.InfoLog("timer is schedule/enabled ");
                return;
            }

            // keep udpAgeoutTimer task running in background until driver reports tunnel disconnect
            this.udpFlowAgeoutTimer = new Timer(5000d);
            this.udpFlowAgeoutTimer.Elapsed += new ElapsedEventHandler(this.OnUdpAgeoutEvent);
            this.udpFlowAgeoutTimer.AutoReset = true;
            this.udpFlowAgeoutTimer.Enabled = true;
            this.udpFlowAgeoutTimer.Start();
        }

        /// <summary>
        /// Handles the UDP Ageout Timer event.
        /// </summary>
        /// <param name="source">event source</param>
        /// <param name="e">event argument</param>
        private void OnUdpAgeoutEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                Log.TraceLog("OnUdpAgeoutEvent {0}", e.SignalTime);

                foreach (KeyValuePair<string, IFlow> flowpair in this.localFlowMap)
                {
                    IFlow flow = flowpair.Value;
                    // Only connected UDP flows age out. TCP flows and DNS flows are never checked,
                    // because DNS flows are not in localFlowMap.
                    if (flow.Protocol == VPN_PROTOCOL.UDP && flow.IsFlowConnected)
                    {
                        UDPFlow udpFlow = (UDPFlow)flow;
                        // LastIoTime is compared with local DateTime.Now, so it must be stored in
                        // local time too.
                        TimeSpan elapsedTime = DateTime.Now - udpFlow.LastIoTime;

                        // Based on remote Port close local udp flow if udp IO is not happening for a specific duration
                        if (udpFlow.RemotePort == 88 ||
                            udpFlow.RemotePort == 389)
                        {
                            if (elapsedTime.TotalMilliseconds >= this.krbLdapUdpAgeoutTime * 1000)
                            {
                                Log.DebugLog("FLOW#{0} FlowKey {1} closing flow TimeElapsed {2} krbLdapUdpAgeoutTime:{3} sec",
                                        flow.Id, flow.FlowKey, elapsedTime, this.krbLdapUdpAgeoutTime);
                                udpFlow.OnFlowTimeOut();
                            }
                        }
                        else if (udpFlow.RemotePort == 3389)
                        {
                            if (elapsedTime.TotalMilliseconds >= this.rdpUdpFlowAgeoutTime * 1000)
                            {
                                Log.DebugLog("FLOW#{0} FlowKey {1} closing flow TimeElapsed {2} rdpUdpFlowAgeouttime:{3} sec",
                                        flow.Id, flow.FlowKey, elapsedTime, this.rdpUdpFlowAgeoutTime);
                                udpFlow.OnFlowTimeOut();
                            }
                        }
                        else
                        {
                            if (elapsedTime.TotalMilliseconds >= this.udpAgeoutTime * 1000)
                            {
                                Log.DebugLog("FLOW#{0} FlowKey {1} closing flow TimeElapsed {2} configuredTimeout:{3} sec",
                                        flow.Id, flow.FlowKey, elapsedTime, this.udpAgeoutTime);
                                udpFlow.OnFlowTimeOut();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "OnUdpAgeoutEvent");
            }

            Log.TraceLog("Exit OnUdpAgeoutEvent {0}", e.SignalTime);
        }
        #endregion public methods
    }
}
