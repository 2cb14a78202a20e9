/*
 * Receives DNS queries that a packet driver hands over and decides for each whether the packet is
 * bypassed, blocked, answered from the cache or resolved through internal and/or external
 * resolvers. Answers go back to the app with a WSO header in front, sent over loopback UDP to an
 * inbound listener. The IPv4 and IPv6 callbacks run the same decision chain and record pending
 * queries in DnsRequests by transaction ID: one primary plus any duplicates. SubmitResponse
 * filters resolver answers before SendDnsInfoToApp delivers them. A one-second timer finalizes
 * stale transactions, and Quit flushes the rest. Init must run before queries arrive.
 */
namespace TunnelClient
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using System.Timers;
    using DNS.Protocol;
    using VPNCommon;
    using VPNUtils;

    /// <summary>
    /// DNS Handler to handle DNS Query from App, send those DNS query to remote
    /// DNS Server, and send the response from DNS Server to App.
    /// </summary>
    public class DriverDnsHandler : DNSHandler
    {
        /// <summary>
        /// DNS query name offset from buffer of RFC 1035
        /// bytes 0 & 1 for transaction ID. bytes 2 & 3 for flags. bytes 4 & 5 for questions/qdcont
        /// bytes 6 & 7 for answer/ancount. byte 8 & 9 for authority/nscount.
        /// byte 10 & 11 for addition/arcount. bytes 12+ for query name/qname.
        /// </summary>
        private const int DNSQUERYDOMAINNAMEOFFSET = 12;

        /// <summary>
        /// Local listener receiving IPv4 DNS responses sent to the app
        /// </summary>
        private IUDPServer localDnsInboundListener;

        /// <summary>
        /// Local listener receiving IPv6 DNS responses sent to the app
        /// </summary>
        private IUDPServer localIPv6DnsInboundListener;

        /// <summary>
        /// Timer checking DNS queries for missed responses
        /// </summary>
        private System.Timers.Timer dnsIoTimer;

        /// <summary>
        /// Initializes a new instance of the DriverDnsHandler class.
        /// </summary>
        /// <param name="flowmanager">Flow Manager</param>
        /// <param name="useNative">use windows native calls or dotnet calls</param>
        public DriverDnsHandler(IFlowManager flowmanager, bool useNative)
                :base(flowmanager, useNative)
        {
            // This timer instance is replaced by the one InitDNSQueryTimer creates during Init.
            // Quit stops and closes whichever instance the field holds at that moment, which is
            // this unstarted one if Init never ran.
            this.dnsIoTimer = new System.Timers.Timer();
            // The two inbound listeners are only constructed here. Init binds them to ephemeral
            // loopback ports, and SendDnsInfoToApp and SubmitGeneratedResponse read those ports
            // back as the destination for every reply sent to the app.
            this.localDnsInboundListener = new UDPServer();
            this.localIPv6DnsInboundListener = new UDPServer();
            this.InitExcludedDomains();
        }

        /// <summary>
        /// Initialize DNS handler
        /// </summary>
        /// <param name="tunnelClient">tunnel client</param>
        /// <param name="dnsPort">dns port</param>
        /// <param name="dnsIPv6Port">ipv6 dns port</param>
        /// <param name="useNrptManager">use nrpt manager</param>
        public override void Init(TunnelClient tunnelClient, ref int dnsPort, ref int dnsIPv6Port, bool useNrptManager)
        {
            // The base class receives the same ref ports first. Whatever it writes into them is
            // overwritten below with the ports of the listeners bound in this method.
            base.Init(tunnelClient, ref dnsPort, ref dnsIPv6Port, useNrptManager);

            // Port 0 lets the operating system pick a free port. GetPort reads back the port
            // actually bound, and that value is returned to the caller through the ref parameter.
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
            this.DnsListener.Init(localEndPoint, null, false);
            dnsPort = this.DnsListener.GetPort();
            Log.DebugLog("DNS Listener Server started at Local Endpoint {0}:{1}", localEndPoint.ToString(), dnsPort);

            // This listener is where replies for the app are delivered: responses are sent from
            // DnsListener to this loopback port. Its port is only logged, not returned to the
            // caller.
            IPEndPoint localInboundEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
            this.localDnsInboundListener.Init(localInboundEndPoint, null, false);
            Log.DebugLog("DNS Inbound Listner Server started at Local Endpoint {0}:{1}", 
                localInboundEndPoint.ToString(), this.localDnsInboundListener.GetPort());

            // Same setup as above, on the IPv6 loopback address. The chosen port comes back
            // through dnsIPv6Port.
            IPEndPoint localEndPointV6 = new IPEndPoint(IPAddress.IPv6Loopback, 0);
            this.IPv6DnsListener.Init(localEndPointV6, null, false);
            dnsIPv6Port = this.IPv6DnsListener.GetPort();
            Log.DebugLog("IPv6 DNS Listener Server started at Local Endpoint {0}:{1}", localEndPointV6.ToString(), dnsIPv6Port);

            // This is the IPv6 counterpart of the inbound listener. It receives replies built with
            // the 44-byte IPv6 WSO header.
            IPEndPoint localIPv6InboundEndPoint = new IPEndPoint(IPAddress.IPv6Loopback, 0);
            this.localIPv6DnsInboundListener.Init(localIPv6InboundEndPoint, null, false);
            Log.DebugLog("IPv6 DNS Inbound Listner Server started at Local Endpoint {0}:{1}",
                localEndPointV6.ToString(), this.localIPv6DnsInboundListener.GetPort());
            // The timer starts only after all four listeners are bound. From here on,
            // OnDnsIoTimeOutEvent fires about once per second on a thread-pool thread.
            this.InitDNSQueryTimer();
        }

        /// <summary>
        /// quit method.
        /// </summary>
        public override void Quit()
        {
            // The inbound listeners are shut down first, so no further replies are received
            // locally.
            this.localDnsInboundListener.Quit();
            this.localIPv6DnsInboundListener.Quit();
            // The timer is stopped before CompleteDnsIo so that no new timeout pass starts while
            // pending queries are flushed. Both paths take DnsRequestLock, so a pass that is
            // already running cannot interleave with the flush.
            this.dnsIoTimer.Stop();
            this.dnsIoTimer.Close();
            // Every tracked query that has not been answered is released as Bypass and removed.
            // The base class is shut down last, after this flush has used its listeners and
            // request map.
            this.CompleteDnsIo();
            base.Quit();
        }

        /// <summary>
        /// Native DNS callback to handle DNS request forwarded from driver.
        /// </summary>
        /// <param name="data">DNS packet from driver</param>
        /// <param name="source">source IP and port</param>
        /// <param name="header">WSO UDP header</param>
        /// <param name="index">index</param>
        public override void DnsCallback(byte[] data, IPEndPoint source, WsoUdpHeader header, int index)
        {
            // Once parsing succeeds, request is non-null for the rest of the method.
            DNS.Protocol.Request request = null;

            try
            {
                // A packet that fails to parse is bypassed and not tracked at all. The exception
                // is logged and goes no further.
                request = DNS.Protocol.Request.FromArray(data);
            }
            catch (Exception e)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                Log.LogException(e, "DnsCallback");
                return;
            }

            // A query without questions is bypassed here because every later step reads
            // Questions[0].
            if (request.Questions.Count == 0)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                Log.DebugLog("DNS request without question, Transaction ID: {0}", request.Id);
                return;
            }
            Log.DebugLog("Received dns from {0}=>{1}:{2}, Length: {3}, Transaction ID: {4}, Domain: {5} RequestType={6}", source.ToString(), header.DstAddress, header.DestPort, data.Length, request.Id, request.Questions[0].Name.ToString(), request.Questions[0].Type);

            // DNSInfo keeps the transaction ID, the source endpoint, the driver header and the
            // packet index. The index is what later SetPacketAction calls use to release or block
            // this exact packet. The header is echoed back in front of the reply by AddWsoHeader.
            DNSInfo dnsInfo = new DNSInfo(request.Id, source, header, index);

            var config = VPNCommon.Configuration.GetInstance();
            Boolean configTunnelLockdown;
            bool.TryParse(config["tunnel_lockdown"], out configTunnelLockdown);

            // A domain excluded by FQDN, in full-tunnel mode with lockdown on, is resolved
            // externally by this handler. Every other excluded match is simply bypassed. In both
            // cases the method returns here, before any tunnel connect attempt.
            if (this.IsExcludedDomains(request) || this.IsExcludedFqdnDomains(request))
            {
                if (this.IsExcludedFqdnDomains(request) && this.TunnelClientInstance.GetTunnelMode() == VPNCommon.TUNNEL_MODE.TUNNEL_MODE_ALL && configTunnelLockdown)
                {
                    Log.DebugLog("DNS request is for excluded domain {0} bypass is taken for transaction {1} externally resolving the request", request.Questions[0].Name.ToString(), request.Id);
                    // The first query with this ID becomes the primary and starts external
                    // resolution. A later query with the same ID is only recorded;
                    // SendDnsInfoToApp later sends it the primary's answer.
                    if (!this.DnsRequests.TryGetValue(request.Id, out HashSet<DNSInfo> dnsRequestsOld))
                    {
                        dnsInfo.Primary = true;
                        this.DnsRequests.Add(request.Id, dnsInfo);
                        this.ResolveExternalDns(request, data, dnsInfo);
                    }
                    else
                    {
                        // A query repeating a pending transaction ID gets the primary's answer.
                        dnsInfo.Primary = false;
                        this.DnsRequests.Add(request.Id, dnsInfo);
                    }
                }
                else
                {
                    Log.DebugLog("DNS request is for excluded domain {0} bypass is taken for transaction {1}", request.Questions[0].Name.ToString(), request.Id);
                    ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                }

                return;
            }

            // Names of the tunnel or UEM server are bypassed and also resolved externally with a
            // null DNSInfo. Nothing is added to DnsRequests for them, so the timer does not track
            // them.
            if(this.IsTunnelServerDns(request) || this.IsUEMServerDns(request))
            {
                Log.ErrorLog("DNS request for Tunnel/UEM Server Received");
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                this.ResolveExternalDns(request, data, null);
                return;
            }

            // The action is taken from the first question whose lookup is not UNKNOWN.
            // internalSplitDns looks only at the first question's name.
            VPNCommon.VPN_ACTION action = this.GetActionForDomain(request);
            bool internalSplitDns = this.tunnelClient.CheckIfDomainPartOfUseInternalDnsForDomains(request.Questions[0].Name.ToString());

            // With lockdown explicitly "false", BYPASS domains are released before any connection
            // attempt. With lockdown on, they continue so a dial can happen and the lockdown block
            // at 208 takes precedence.
            if (VPNCommon.Configuration.GetInstance()["tunnel_lockdown"] == "false"
                    && action == VPNCommon.VPN_ACTION.VPN_ACTION_BYPASS)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                return;
            }

            // Backoff while the tunnel is blocked. A dial is allowed only once NextTryInterval
            // seconds have passed since LastTryConnectTime. Example: with an interval of 30 and a
            // last try 10 s ago, 10 < 30, so there is no dial; 40 s ago, the dial is allowed.
            bool canTryConnect = true;

            if (this.tunnelClient.TunnelBlocked)
            {
                Log.DebugLog("Tunnel is blocked lasttryconnecttime: {0}: NextTryInterval: {1}", this.tunnelClient.LastTryConnectTime, this.tunnelClient.NextTryInterval);
                if ((DateTime.Now - this.tunnelClient.LastTryConnectTime).TotalSeconds < this.tunnelClient.NextTryInterval)
                {
                    // do not try to connect yet
                    canTryConnect = false;
                }
            }

            // A dial starts only when the tunnel is neither connected nor connecting, the backoff
            // permits it, and the certificate is not revoked. The checks that follow read
            // Connected again after the dial call.
            if ((!this.TunnelClientInstance.Connected && !this.TunnelClientInstance.Connecting) && canTryConnect && !this.TunnelClientInstance.CertRevoked)
            {
                Log.DebugLog("DNSHandler::DnsCallback Tunnel Not Connected, dial Tunnel Connection");
                tunnelClient.StartRunClient();
            }

            Log.DebugLog("DNSHandler::DnsCallback configTunnelLockdown {0}, mode {1}, connected {2}, connecting {3}", 
                configTunnelLockdown, this.TunnelClientInstance.GetTunnelMode(), this.TunnelClientInstance.Connected, this.TunnelClientInstance.Connecting);

            // Full-tunnel lockdown with no connected tunnel blocks the packet outright. This check
            // comes before the BYPASS test at 216, so it also blocks BYPASS domains.
            if (configTunnelLockdown && this.TunnelClientInstance.GetTunnelMode() == VPNCommon.TUNNEL_MODE.TUNNEL_MODE_ALL && !this.TunnelClientInstance.Connected)
            {
                Log.DebugLog("Tunnel not connected and vpn lockdown will block any DNS connections");

                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Block, ClientRunTime.ProtocolType.UDP);
                return;
            }

            // A BYPASS action reaches this point only when lockdown parsed as true, or the raw
            // value differs from "false", and the full-tunnel lockdown block above did not apply.
            if (action == VPNCommon.VPN_ACTION.VPN_ACTION_BYPASS)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                return;
            }

            //Should we use dns cache
            Boolean useDnsCache = false;
            // The cache is used only when use_dns_cache parses as true. A missing or malformed
            // value leaves useDnsCache false, and the failure is only logged.
            if (!Boolean.TryParse(config["use_dns_cache"], out useDnsCache))
            {
                Log.DebugLog("Failed to get useDnsCache");
            }

            //Check the response in cache
            if (request.Questions[0].Type == DNS.Protocol.RecordType.A)
            {
                Log.DebugLog("DNSHandler::DnsCallback check cache for A Name {0} ", request.Questions[0].Name.ToString());
                DnsNameCacheEntry cacheEntry = DnsCacheTable.FindNonExpiredCacheEntry(request.Questions[0].Name.ToString(), TunnelClientInstance.GetTunnelMode());
                if (cacheEntry != null && useDnsCache == true)
                {
                    // GetQueryBuffer returns null for a name it cannot walk, for example a
                    // compression pointer or a label running past the packet end. In that case the
                    // query falls through to normal resolution.
                    byte[] queryBuff = this.GetQueryBuffer(data);

                    if (queryBuff != null)
                    {
                        // A cache-served query is answered here and not added to DnsRequests. The
                        // timer and the duplicate fan-out in SendDnsInfoToApp therefore do not see
                        // it.
                        this.HandleADnsFromCache(cacheEntry, dnsInfo, request, queryBuff);
                        return;
                    }
                }
                else
                {
                    Log.DebugLog("DNSHandler::DnsCallback No valid cache for A Name {0} ", request.Questions[0].Name.ToString());
                }
            }

            //Check the response in cache
            if (request.Questions[0].Type == DNS.Protocol.RecordType.AAAA)
            {
                Log.DebugLog("DNSHandler::DnsCallback check cache for AAAA Name {0} ", request.Questions[0].Name.ToString());
                DnsNameCacheEntry cacheEntry = DnsCacheTable.FindNonExpiredAAAACacheEntry(request.Questions[0].Name.ToString(), TunnelClientInstance.GetTunnelMode());
                if (cacheEntry != null && useDnsCache == true)
                {
                    byte[] queryBuff = this.GetQueryBuffer(data);

                    if (queryBuff != null)
                    {
                        this.HandleAAAADnsFromCache(cacheEntry, dnsInfo, request, queryBuff);
                        return;
                    }
                }
                else
                {
                    Log.DebugLog("DNSHandler::DnsCallback No valid cache for AAAA Name {0} ", request.Questions[0].Name.ToString());
                }
            }

            // The primary is recorded before any resolution starts. If no answer arrives,
            // OnDnsIoTimeOutEvent can then find it by its DnsTime and finalize it.
            if (!this.DnsRequests.TryGetValue(request.Id, out HashSet<DNSInfo> dnsRequests))
            {
                dnsInfo.Primary = true;
                this.DnsRequests.Add(request.Id, dnsInfo);
                Log.DebugLog("Total DNS requests in progress:{0}, DNS request Transaction ID: {1}", this.DnsRequests.Count, request.Id);

                // SAML domains go only to the external resolver, even with the tunnel connected,
                // because the method returns before internal resolution.
                if (this.IsSamlDomains(request))
                {
                    Log.DebugLog("Saml Domain detected Transaction ID: {0}, resolve external only", request.Id);
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }

                // Internal resolution runs whenever the tunnel is connected. Its return value
                // becomes TotalInternalDns, which SubmitResponse checks before forwarding error or
                // empty answers.
                if (this.TunnelClientInstance.Connected && action != VPN_ACTION.VPN_ACTION_BYPASS)
                {
                    dnsInfo.TotalInternalDns = this.ResolveInternalDns(request);
                }

                // In full-tunnel mode with TUNNEL_AND_LOCAL_DNS, external resolution runs in
                // addition to any internal one. The first answer that passes SubmitResponse is
                // delivered.
                if (this.TunnelClientInstance.GetTunnelMode() == TUNNEL_MODE.TUNNEL_MODE_ALL && action == VPNCommon.VPN_ACTION.VPN_ACTION_TUNNEL_AND_LOCAL_DNS)
                {
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }

                // In split mode, names not marked for internal DNS also go external. Example: in
                // full-tunnel mode with a plain tunnel action and no connected tunnel, no resolver
                // is asked, and the query waits for the timer.
                if (this.TunnelClientInstance.GetTunnelMode() == TUNNEL_MODE.TUNNEL_MODE_SPLIT && !internalSplitDns)
                {
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }
            }
            else
            {
                // Duplicates are matched by transaction ID alone; the question name is not
                // compared. The entry is recorded as non-primary and gets no resolution of its
                // own.
                Log.DebugLog("Duplicate DNS detected, Transaction ID: {0}, skip it", request.Id);
                dnsInfo.Primary = false;
                this.DnsRequests.Add(request.Id, dnsInfo);
                return;
            }
        }

        /// <summary>
        /// DNS V6 callback to handle DNS V6 request forwarded from driver.
        /// </summary>
        /// <param name="data">DNS packet from driver</param>
        /// <param name="source">source IP and port</param>
        /// <param name="header">WSO UDP IPV6 header</param>
        /// <param name="index">index</param>
        public override void DnsV6Callback(byte[] data, IPEndPoint source, WsoUdpIPv6Header header, int index)
        {
            // destinationIp exists only for the log line below.
            DNS.Protocol.Request request = null;
            IPAddress destinationIp = null;

            try
            {
                // As in DnsCallback, a parse failure bypasses the packet without tracking it.
                request = DNS.Protocol.Request.FromArray(data);
            }
            catch (Exception e)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                Log.LogException(e, "DnsCallback");
                return;
            }
            // An empty question section is bypassed because the rest of the method reads
            // Questions[0].
            if (request.Questions.Count == 0)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                Log.DebugLog("DNS V6 request without question, Transaction ID: {0}", request.Id);
                return;
            }
            // In the IPv6 header, DstAddress is a byte array, so it is wrapped in an IPAddress for
            // logging.
            destinationIp = new IPAddress(header.DstAddress);
            Log.DebugLog("Received dns V6 from {0}=>{1}:{2}, Length: {3}, Transaction ID: {4}, Domain: {5} RequestType={6}", source.ToString(), destinationIp.ToString(), header.DestPort, data.Length, request.Id, request.Questions[0].Name.ToString(), request.Questions[0].Type);

            // This DNSInfo carries the IPv6 header. SendDnsInfoToApp picks the IPv6 framing and
            // listener from the address family of LocalEndPoint.
            DNSInfo dnsInfo = new DNSInfo(request.Id, source, header, index);

            var config = VPNCommon.Configuration.GetInstance();
            Boolean configTunnelLockdown;
            bool.TryParse(config["tunnel_lockdown"], out configTunnelLockdown);

            // The excluded-domain handling is identical to the IPv4 path: only FQDN exclusions
            // under full-tunnel lockdown are resolved externally; every other match is bypassed.
            if (this.IsExcludedDomains(request) || this.IsExcludedFqdnDomains(request))
            {
                if (this.IsExcludedFqdnDomains(request) && this.TunnelClientInstance.GetTunnelMode() == VPNCommon.TUNNEL_MODE.TUNNEL_MODE_ALL && configTunnelLockdown)
                {
                    Log.DebugLog("DNS request is for excluded domain {0} bypass is taken for transaction {1} externally resolving the request", request.Questions[0].Name.ToString(), request.Id);
                    if (!this.DnsRequests.TryGetValue(request.Id, out HashSet<DNSInfo> dnsRequestsOld))
                    {
                        dnsInfo.Primary = true;
                        this.DnsRequests.Add(request.Id, dnsInfo);
                        this.ResolveExternalDns(request, data, dnsInfo);
                    }
                    else
                    {
                        // A query repeating a pending transaction ID gets the primary's answer.
                        dnsInfo.Primary = false;
                        this.DnsRequests.Add(request.Id, dnsInfo);
                    }
                }
                else
                {
                    Log.DebugLog("DNS request is for excluded domain {0} bypass is taken for transaction {1}", request.Questions[0].Name.ToString(), request.Id);
                    ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                }

                return;
            }

            // The tunnel or UEM server names are bypassed and resolved externally without being
            // recorded in DnsRequests.
            if (this.IsTunnelServerDns(request) || this.IsUEMServerDns(request))
            {
                Log.ErrorLog("DNS request for Tunnel/UEM Server Received");
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                this.ResolveExternalDns(request, data, null);
                return;
            }

            VPNCommon.VPN_ACTION action = this.GetActionForDomain(request);
            bool internalSplitDns = false;

            if(this.TunnelClientInstance.GetTunnelMode() == VPNCommon.TUNNEL_MODE.TUNNEL_MODE_SPLIT)
            {
                internalSplitDns = this.tunnelClient.CheckIfDomainPartOfUseInternalDnsForDomains(request.Questions[0].Name.ToString());
            }

            if (VPNCommon.Configuration.GetInstance()["tunnel_lockdown"] == "false"
                    && action == VPNCommon.VPN_ACTION.VPN_ACTION_BYPASS)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                return;
            }

            // The backoff before dialing is the same as in DnsCallback: no dial until
            // NextTryInterval seconds have passed since LastTryConnectTime.
            bool canTryConnect = true;

            if (this.tunnelClient.TunnelBlocked)
            {
                Log.DebugLog("Tunnel is blocked lasttryconnecttime: {0}: NextTryInterval: {1}", this.tunnelClient.LastTryConnectTime, this.tunnelClient.NextTryInterval);
                if ((DateTime.Now - this.tunnelClient.LastTryConnectTime).TotalSeconds < this.tunnelClient.NextTryInterval)
                {
                    // do not try to connect yet
                    canTryConnect = false;
                }
            }

            if ((!this.TunnelClientInstance.Connected && !this.TunnelClientInstance.Connecting) && canTryConnect && !this.TunnelClientInstance.CertRevoked)
            {
                Log.DebugLog("DNSHandler::DnsCallback Tunnel Not Connected, dial Tunnel Connection");
                tunnelClient.StartRunClient();
            }

            Log.DebugLog("DNSHandler::DnsCallback configTunnelLockdown {0}, mode {1}, connected {2}, connecting {3}", 
                configTunnelLockdown, this.TunnelClientInstance.GetTunnelMode(), this.TunnelClientInstance.Connected, this.TunnelClientInstance.Connecting);

            // Full-tunnel lockdown without a connection blocks the packet, including BYPASS
            // domains.
            if (configTunnelLockdown && this.TunnelClientInstance.GetTunnelMode() == VPNCommon.TUNNEL_MODE.TUNNEL_MODE_ALL && !this.TunnelClientInstance.Connected)
            {
                Log.DebugLog("Tunnel not connected and vpn lockdown will block any DNS connections");

                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Block, ClientRunTime.ProtocolType.UDP);
                return;
            }

            if (action == VPNCommon.VPN_ACTION.VPN_ACTION_BYPASS)
            {
                ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                return;
            }

            //Should we use dns cache
            Boolean useDnsCache = false;
            // The cache flag has the same parsing rule as the IPv4 path; anything other than a
            // parsable true disables it.
            if (!Boolean.TryParse(config["use_dns_cache"], out useDnsCache))
            {
                Log.DebugLog("Failed to get useDnsCache");
            }

            //Check the response in cache
            if (request.Questions[0].Type == DNS.Protocol.RecordType.A)
            {
                Log.DebugLog("DNSHandler::DnsCallback check cache for A Name {0} ", request.Questions[0].Name.ToString());
                DnsNameCacheEntry cacheEntry = DnsCacheTable.FindNonExpiredCacheEntry(request.Questions[0].Name.ToString(), TunnelClientInstance.GetTunnelMode());
                if (cacheEntry != null && useDnsCache == true)
                {
                    byte[] queryBuff = this.GetQueryBuffer(data);

                    if (queryBuff != null)
                    {
                        this.HandleADnsFromCache(cacheEntry, dnsInfo, request, queryBuff);
                        return;
                    }
                }
                else
                {
                    Log.DebugLog("DNSHandler::DnsCallback No valid cache for A Name {0} ", request.Questions[0].Name.ToString());
                }
            }

            //Check the response in cache
            if (request.Questions[0].Type == DNS.Protocol.RecordType.AAAA)
            {
                Log.DebugLog("DNSHandler::DnsCallback check cache for AAAA Name {0} ", request.Questions[0].Name.ToString());
                DnsNameCacheEntry cacheEntry = DnsCacheTable.FindNonExpiredAAAACacheEntry(request.Questions[0].Name.ToString(), TunnelClientInstance.GetTunnelMode());
                if (cacheEntry != null && useDnsCache == true)
                {
                    byte[] queryBuff = this.GetQueryBuffer(data);

                    if (queryBuff != null)
                    {
                        this.HandleAAAADnsFromCache(cacheEntry, dnsInfo, request, queryBuff);
                        return;
                    }
                }
                else
                {
                    Log.DebugLog("DNSHandler::DnsCallback No valid cache for AAAA Name {0} ", request.Questions[0].Name.ToString());
                }
            }

            // The primary and duplicate bookkeeping shares the same DnsRequests map as IPv4
            // queries. An IPv4 and an IPv6 query with the same ID count as duplicates of each
            // other.
            if (!this.DnsRequests.TryGetValue(request.Id, out HashSet<DNSInfo> dnsRequests))
            {
                dnsInfo.Primary = true;
                this.DnsRequests.Add(request.Id, dnsInfo);
                Log.DebugLog("Total DNS requests in progress:{0}, DNS request Transaction ID: {1}", this.DnsRequests.Count, request.Id);

                if (this.IsSamlDomains(request))
                {
                    Log.DebugLog("Saml Domain detected Transaction ID: {0}, resolve external only", request.Id);
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }

                if (this.TunnelClientInstance.Connected && action != VPN_ACTION.VPN_ACTION_BYPASS)
                {
                    dnsInfo.TotalInternalDns = this.ResolveInternalDns(request);
                }

                if (this.TunnelClientInstance.GetTunnelMode() == TUNNEL_MODE.TUNNEL_MODE_ALL && action == VPNCommon.VPN_ACTION.VPN_ACTION_TUNNEL_AND_LOCAL_DNS)
                {
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }

                if (this.TunnelClientInstance.GetTunnelMode() == TUNNEL_MODE.TUNNEL_MODE_SPLIT && !internalSplitDns)
                {
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }
            }
            else
            {
                // A duplicate ID is recorded as non-primary and answered through the primary's
                // response.
                Log.DebugLog("Duplicate DNS detected, Transaction ID: {0}, skip it", request.Id);
                dnsInfo.Primary = false;
                this.DnsRequests.Add(request.Id, dnsInfo);
                return;
            }
        }

        /// <summary>
        /// Method to submit response to app
        /// </summary>
        /// <param name="dnsInfo">dns info</param>
        /// <param name="data">dns response</param>
        /// <param name="bIsInternal">is internal</param>
        public override void SubmitResponse(DNSInfo dnsInfo, byte[] data, bool bIsInternal)
        {
            // A response that cannot be parsed throws out of this method; there is no catch here.
            Response response = Response.FromArray(data);

            string responseType = bIsInternal ? "Internal" : "External";
            // questionName is null when the response has no question section. It is used only in
            // log lines.
            var questionName = response.Questions.Count > 0 ? response.Questions[0].Name : null;

            // An error response code is forwarded only when both TotalInternalDns and
            // TotalExternalDns are zero or below. Example: with TotalInternalDns = 2, an NXDOMAIN
            // answer is dropped, leaving the transaction to another answer or to the timer.
            if (response.ResponseCode != ResponseCode.NoError)
            {
                Log.DebugLog("FLOW#{{*}}*{0} {1} dns resolution failed for domain {2} responseCode {3} Answers {4} " +
                "AuthorityRecords {5} AdditionalRecords {6}",
                response.Id, responseType, questionName, response.ResponseCode, response.AnswerRecords.Count(), response.AuthorityRecords.Count(), response.AdditionalRecords.Count());
                if ((dnsInfo.TotalInternalDns <= 0) && (dnsInfo.TotalExternalDns <= 0))
                {
                    Log.DebugLog("FLOW#{{*}}*{0} Submit Negative Response ", response.Id);
                }
                else
                {
                    return;
                }
            }
            else
            {
                // TxnNODATA holds when both counters are zero or below. An external NOERROR reply
                // with no answer records is dropped unless TxnNODATA; empty internal replies are
                // forwarded. Example: external, 0 answers, TotalInternalDns 1 gives dropped; with
                // both counters 0 it is forwarded.
                bool TxnNODATA = ((dnsInfo.TotalInternalDns <= 0) && !(dnsInfo.TotalExternalDns > 0));
                if ((response.AnswerRecords.Count() <= 0) && (!bIsInternal) && (!TxnNODATA))
                {
                    Log.DebugLog("FLOW#{{*}}*{0} Ignore external response with NODATA ", response.Id);
                    return;
                }

                Log.DebugLog("FLOW#{{*}}*{0} {1} dns resolution result for domain {2} "+
                "responseCode: {3} Total-Answers: {4} AuthorityRecords: {5} AdditionalRecords: {6}",
                response.Id, responseType, questionName, 
                response.ResponseCode, response.AnswerRecords.Count(), response.AuthorityRecords.Count(), response.AdditionalRecords.Count());
            }
            // Reached by error replies when no counters remain, and by every non-error reply not
            // filtered out above.
            this.SendDnsInfoToApp(dnsInfo, data, bIsInternal);
        }

        /// <summary>
        /// Method to send DNS response to App
        /// </summary>
        /// <param name="dnsInfo">dns info</param>
        /// <param name="data">dns response</param>
        /// <param name="bIsInternal">is internal or split dns</param>
        public override void SendDnsInfoToApp(DNSInfo dnsInfo, byte[] data, bool bIsInternal)
        {
            string responseType = bIsInternal ? "Internal" : "External";

            // we could receive inbetween, but already sent DNS
            if (!dnsInfo.SentDns)
            {
                dnsInfo.SentDns = true;
                byte[] sendBytes = null;
                IPEndPoint endpoint = null;

                // LocalEndPoint's address family selects the framing: IPv4 gets the 20-byte
                // header, IPv6 the 44-byte header. With any other family nothing is sent, but the
                // packet is still blocked and the transaction removed below.
                if (dnsInfo.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork)
                {
                    Log.DebugLog("DNS response sent to app DestPort:{0} SrcPort:{1}", dnsInfo.WsoUdpHeaderInfo.DestPort, dnsInfo.WsoUdpHeaderInfo.SrcPort);
                    sendBytes = this.AddWsoHeader(dnsInfo.WsoUdpHeaderInfo, data);
                    endpoint = new IPEndPoint(IPAddress.Loopback, localDnsInboundListener.GetPort());
                    // The reply goes from DnsListener to the local inbound listener on loopback.
                    // The WSO header in front carries the original query's addresses, ports and
                    // process ID.
                    this.DnsListener.Send(sendBytes, endpoint);
                }
                else if (dnsInfo.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    Log.DebugLog("DNS response sent to app DestPort:{0} SrcPort:{1}", dnsInfo.WsoUdpIPv6HeaderInfo.DestPort, dnsInfo.WsoUdpIPv6HeaderInfo.SrcPort);
                    sendBytes = this.AddWsoV6Header(dnsInfo.WsoUdpIPv6HeaderInfo, data);
                    endpoint = new IPEndPoint(IPAddress.IPv6Loopback, this.localIPv6DnsInboundListener.GetPort());
                    this.IPv6DnsListener.Send(sendBytes, endpoint);
                }
                
                // The original driver packet is set to Block asynchronously. This method returns
                // without waiting for that to happen.
                Task.Run(async () =>
                {
                    //wait multithread operation done
                    await Task.Delay(50);
                    ClientRunTimeAdapter.SetPacketAction(dnsInfo.Index, ClientRunTime.FlowAction.Block, ClientRunTime.ProtocolType.UDP);
                });

                // The delivered bytes are removed from the internal or the external response list,
                // depending on which resolver produced them.
                RemoveDNSResponseInfo(bIsInternal ? dnsInfo.InternalDnsResponseInfo : dnsInfo.ExternalDnsResponseInfo, data);

                Log.DebugLog("{0} DNS response sent to app transactionId {1} ", responseType, dnsInfo.TransactionId);

                //Mark all the dns requests submitted so far for the same transactionId and not marked as primary dns  
                //as sent to avoid a second dnsResponse callback for them in OnDnsIoTimeOutEvent
                dnsRequests.TryGetValue(dnsInfo.TransactionId, out HashSet<DNSInfo> dnsRequestsOld);
                // Each non-primary entry receives the same response bytes, wrapped in its own
                // header, so each duplicate's source port gets an answer. Each is sent under that
                // entry's own lock.
                foreach (DNSInfo dnsinfoItem in dnsRequestsOld)
                {
                    if (!dnsinfoItem.Primary)
                    {  
                        lock (dnsinfoItem.Lock)
                        {
                            Log.DebugLog("{0} DNS response sent to app nonprimary record transactionId {1}", responseType, dnsinfoItem.TransactionId);

                            if (dnsinfoItem.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork)
                            {
                                sendBytes = this.AddWsoHeader(dnsinfoItem.WsoUdpHeaderInfo, data);
                                this.DnsListener.Send(sendBytes, new IPEndPoint(IPAddress.Loopback, localDnsInboundListener.GetPort()));
                            }
                            else if (dnsinfoItem.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                sendBytes = this.AddWsoV6Header(dnsinfoItem.WsoUdpIPv6HeaderInfo, data);
                                this.IPv6DnsListener.Send(sendBytes, new IPEndPoint(IPAddress.IPv6Loopback, this.localIPv6DnsInboundListener.GetPort()));
                            }

                            Task.Run(async () =>
                            {
                                //wait multithread operation done
                                await Task.Delay(50);
                                // Each duplicate's packet is blocked after the same 50 ms delay as
                                // the primary.
                                ClientRunTimeAdapter.SetPacketAction(dnsinfoItem.Index, ClientRunTime.FlowAction.Block, ClientRunTime.ProtocolType.UDP);
                            });

                            RemoveDNSResponseInfo(bIsInternal ? dnsinfoItem.InternalDnsResponseInfo : dnsinfoItem.ExternalDnsResponseInfo, data);
                        }
                    }
                }
                // The whole transaction key, primary included, leaves the map, so later timer
                // passes no longer see it.
                dnsRequests.Remove(dnsInfo.TransactionId);
            }
        }

        /// <summary>
        /// Add Wso header to data
        /// </summary>
        /// <param name="header">wso udp header</param>
        /// <param name="appdata">app data</param>
        /// <returns>byte array of wso header and app data</returns>
        private byte[] AddWsoHeader(WsoUdpHeader header, byte[] appdata)
        {
            // The header is five 4-byte fields in this order: DstAddress, DestPort, SrcAddress,
            // ProcessId, SrcPort. These are the query's own values; source and destination are not
            // swapped for the reply.
            byte[]  wsoheader = new byte[20];

            // add 20 bytes of Wso header
            byte[] retbytes = new byte[appdata.Length + 20];

            // Index
            int index = 0;

            // Fix-up UDP Header
            List<uint> headerItems = new List<uint> { header.DstAddress,
                VPNCommon.Util.ReverseBytes((ushort)header.DestPort),
                header.SrcAddress,
                header.ProcessId,
                VPNCommon.Util.ReverseBytes((ushort)header.SrcPort) };

            // Each uint is written with BitConverter, which uses the machine's byte order. Each
            // port passes through Util.ReverseBytes as a ushort and is then widened to 4 bytes.
            headerItems.ForEach(
                item =>
                {
                    Array.Copy(BitConverter.GetBytes(item), 0, wsoheader, index, 4);
                    index += 4;
                }
            );

            Buffer.BlockCopy(wsoheader, 0, retbytes, 0, wsoheader.Length);
            // The output is 20 bytes longer than the DNS payload. Example: a 45-byte response
            // becomes 65 bytes.
            Buffer.BlockCopy(appdata, 0, retbytes, wsoheader.Length, appdata.Length);

            return retbytes;
        }

        /// <summary>
        /// Add Wso v6 header to data
        /// </summary>
        /// <param name="header">wso udp v6 header</param>
        /// <param name="appdata">app data</param>
        /// <returns>byte array of wso v6 header and app data</returns>
        private byte[] AddWsoV6Header(WsoUdpIPv6Header header, byte[] appdata)
        {
            // The IPv6 header is 44 bytes: 16 (destination IP) + 4 (port) + 16 (source IP) + 4
            // (process ID) + 4 (port). Example: a 50-byte response becomes 94 bytes.
            byte[] retbytes = new byte[appdata.Length + 44];

            // Index
            int index = 0;

            // Store 44 bytes of WSO V6 header
            byte[]  wsoheader = new byte[44];

            // Dest IP
            Array.Copy(header.DstAddress, 0, wsoheader, index, 16);
            // The address copies assume DstAddress and SrcAddress hold at least 16 bytes;
            // Array.Copy throws otherwise.
            index += 16;

            // Dest port
            Array.Copy(BitConverter.GetBytes((uint)VPNCommon.Util.ReverseBytes((ushort)header.DestPort)), 0, wsoheader, index, 4);
            // The port fields take 4 bytes each even though a port value is 16 bits, matching the
            // layout of the IPv4 header.
            index += 4;

            // Source IP
            Array.Copy(header.SrcAddress, 0, wsoheader, index, 16);
            index += 16;

            // Process ID
            Array.Copy(BitConverter.GetBytes(header.ProcessId), 0, wsoheader, index, 4);
            // No index advance follows the last field, because it ends exactly at byte 44.
            index += 4;

            // Source port
            Array.Copy(BitConverter.GetBytes((uint)VPNCommon.Util.ReverseBytes((ushort)header.SrcPort)), 0, wsoheader, index, 4);

            // The header comes first and the DNS payload follows unchanged.
            Buffer.BlockCopy(wsoheader, 0, retbytes, 0, wsoheader.Length);
            Buffer.BlockCopy(appdata, 0, retbytes, wsoheader.Length, appdata.Length);

            return retbytes;
        }

        /// <summary>
        /// Get dns query byte buffer
        /// </summary>
        /// <param name="buf">query buffer</param>
        /// <returns>byte buffer of dns query</returns>
        private byte[] GetQueryBuffer(byte[] buf)
        {
            // index counts the bytes still unread. A null buffer, or one no longer than the
            // 12-byte DNS header, yields null.
            int index = (buf != null) ? buf.Length : 0;
            int arrayIndex = 0;
            byte[] queryBytes = null;

            if ((buf != null) && (buf.Length > DNSQUERYDOMAINNAMEOFFSET))
            {
                index -= DNSQUERYDOMAINNAMEOFFSET;

                int nameLength = 0;
                int queryLength = 0;
                bool terminated = false;

                arrayIndex += DNSQUERYDOMAINNAMEOFFSET;

                // The loop walks the length-prefixed labels of the first question name, starting
                // right after the header. Example: 01 'a' 02 'b' 'c' 00 gives lengths 1, 2, 0, so
                // queryLength = 2 + 3 + 1 = 6, and the name ends at the terminator.
                while (index > 0)
                {
                    // A first byte above 63, such as the top bits 11 of a compression pointer (192
                    // or more), stops the walk. The result is then null.
                    nameLength = buf[arrayIndex];

                    // labels are at most 63 bytes and must lie within the buffer
                    if (nameLength > 63 || nameLength + 1 > index)
                        break;

                    // queryLength counts each label's length byte plus its content, including the
                    // final zero byte.
                    queryLength = queryLength + nameLength + 1;

                    Log.DebugLog("DNS resolution NameLength {0}", nameLength);
                
                    if (nameLength == 0)
                    {
                        terminated = true;
                        break;
                    }

                    // Both cursors advance past the label; the remaining count and the array
                    // offset stay in step.
                    index = index - nameLength - 1;
                    arrayIndex = arrayIndex + nameLength + 1;

                    Log.DebugLog("DNS resolution Offset {0}", arrayIndex);
                }

                Log.DebugLog("DNS resolution queryLength {0}", queryLength);

                // The name is returned only when a zero terminator was reached. The type and class
                // fields after it are not included; the response builders write them from the
                // parsed request.
                if (terminated && queryLength > 0)
                {
                    queryBytes = new byte[queryLength];
                    Array.Copy(buf, DNSQUERYDOMAINNAMEOFFSET, queryBytes, 0, queryLength);
                }
            }

            return queryBytes;
        }

        /// <summary>
        /// Generate the A record response for the dns request based on the cached response
        /// </summary>
        /// <param name="request">dns request</param>
        /// <param name="cacheEntry">cached entry</param>
        /// <param name="queryBuff">query buffer</param>
        /// <param name="buf">generated response buffer</param>
        /// <returns>dns response</returns>
        private bool GenerateAResponse(DNS.Protocol.Request request, DnsNameCacheEntry cacheEntry, byte[] queryBuff, out byte[] buf)
        {
            uint uIndex = 0;
            // The size is 12 header bytes + the name + 4 bytes of type and class + 16 bytes per
            // answer (2 name pointer, 2 type, 2 class, 4 TTL, 2 length, 4 address). Example: a
            // 6-byte name with 2 addresses gives 16 + 6 + 32 = 54.
            uint uLength = (uint) (16 + queryBuff.Length + 16 * cacheEntry.NumAddr);

            buf = new byte[uLength];

            if (buf == null)
            {
                return false;
            }

            //Transaction ID
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short) request.Id)), 0, buf, 0, 2);
            uIndex += 2;


            //Dns response flags standard response with no errors
            //1000 0000 0000 0000 = 2 bytes
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(unchecked((short)0x8000))), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Number of questions
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)0x0001)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Number of answers
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)cacheEntry.NumAddr)), 0, buf, (int) uIndex, 2);
            uIndex += 2;
            
            //Number of Authority Records
            short authrRecords = 0x0000;
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(authrRecords)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Number of Additional Records
            short adnlRecords = 0x0000;
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(adnlRecords)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Query name
            Array.Copy(queryBuff, 0, buf, (int)uIndex, queryBuff.Length);
            uIndex += (uint) queryBuff.Length;

            //Query type
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Type)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Query class
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Class)), 0, buf, (int) uIndex, 2);
            uIndex += 2;


            for (int i=0; i<cacheEntry.NumAddr; i++)
            {
                //Resolved Answer Record Name: Ignore
                Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(unchecked((short) 0xC00C))), 0, buf, (int)uIndex, 2);
                uIndex += 2;

                //Answer Record Type:

                Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Type)), 0, buf, (int)uIndex, 2);
                uIndex += 2;

                //Answer Record Class

                Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Class)), 0, buf, (int)uIndex, 2);
                uIndex += 2;

                //Answer TTL 
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0)), 0, buf, (int)uIndex, 4);
                uIndex += 4;

                //Answer IP address length  & answer Ipaddr
                if (request.Questions[0].Type == DNS.Protocol.RecordType.A)
                {
                    //IP Address length
                    Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)4)), 0, buf, (int)uIndex, 2);
                    uIndex += 2;
                    // The first 4 bytes of each cached address are written as RDATA, matching the
                    // RDLENGTH of 4 written above.
                    Array.Copy(cacheEntry.Addresses[i].GetAddressBytes(), 0, buf, (int)uIndex, 4);
                    uIndex += 4;
                }
            }

          return true;
        }

        /// <summary>
        /// Handle dns qeury if cache is hit
        /// </summary>
        /// <param name="cacheEntry">cached entry</param>
        /// <param name="dnsInfo">dns info</param>
        /// <param name="request">dns request</param>
        /// <param name="queryBuff">query buffer</param>
        private void HandleADnsFromCache(DnsNameCacheEntry cacheEntry, DNSInfo dnsInfo, DNS.Protocol.Request request, byte[] queryBuff)
        {
            if (cacheEntry != null)
            {
                // Serving from the cache counts as one internal resolution on this DNSInfo.
                dnsInfo.TotalInternalDns++;

                for (int i = 0; i < cacheEntry.NumAddr; i ++)
                {
                    // Each cached address is rebuilt from its bytes only for the log line.
                    var ipaddr = new IPAddress(cacheEntry.Addresses[i].GetAddressBytes()).ToString();
                    Log.DebugLog("Transaction ID: {0}, Domain: {1} RequestType: {2} CacheHit Address: {3} isInternal: {4}", request.Id, request.Questions[0].Name.ToString(), request.Questions[0].Type, ipaddr, cacheEntry.IsInternal);
                }

                //Generate Response bytes
                byte[] data;
                bool responseGenerated = this.GenerateAResponse(request, cacheEntry, queryBuff, out data);
                if(responseGenerated == true)
                {
                    Log.DebugLog("Generate Response Transaction ID: {0}, Domain: {1} Response Bytes {2}", request.Id, request.Questions[0].Name.ToString(), data.ToString());

                    // The generated bytes are added to the internal response list and marked
                    // received. SubmitGeneratedResponse removes them from that list again once
                    // they are sent.
                    dnsInfo.InternalDnsReceived = true;
                    dnsInfo.InternalDnsResponseInfo.Add(data);

                    this.SubmitGeneratedResponse(dnsInfo, data, true);
                }
            }
        }

        /// <summary>
        ///  Method to submit Generated Response after cache hit
        /// </summary>
        /// <param name="dnsInfo">dns info</param>
        /// <param name="data">dns response</param>
        /// <param name="bIsInternal">is internal</param>
        private void SubmitGeneratedResponse(DNSInfo dnsInfo, byte[] data, bool bIsInternal)
       {
            // we could receive inbetween, but already sent DNS
            if (!dnsInfo.SentDns)
            {
                // This works like SendDnsInfoToApp but has no duplicate fan-out and no removal
                // from DnsRequests, because cache-served queries are never recorded there.
                dnsInfo.SentDns = true;
                byte[] sendBytes = null;
                IPEndPoint endpoint = null;

                if (dnsInfo.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork)
                {
                    Log.DebugLog("DNS response sent to app DestPort:{0} SrcPort:{1}", dnsInfo.WsoUdpHeaderInfo.DestPort, dnsInfo.WsoUdpHeaderInfo.SrcPort);
                    sendBytes = this.AddWsoHeader(dnsInfo.WsoUdpHeaderInfo, data);
                    endpoint = new IPEndPoint(IPAddress.Loopback, localDnsInboundListener.GetPort());
                    // The reply is sent from DnsListener to the inbound IPv4 listener, exactly as
                    // for a resolver answer.
                    this.DnsListener.Send(sendBytes, endpoint);
                }
                else if (dnsInfo.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    Log.DebugLog("DNS response sent to app DestPort:{0} SrcPort:{1}", dnsInfo.WsoUdpIPv6HeaderInfo.DestPort, dnsInfo.WsoUdpIPv6HeaderInfo.SrcPort);
                    sendBytes = this.AddWsoV6Header(dnsInfo.WsoUdpIPv6HeaderInfo, data);
                    endpoint = new IPEndPoint(IPAddress.IPv6Loopback, this.localIPv6DnsInboundListener.GetPort());
                    IPv6DnsListener.Send(sendBytes, endpoint);
                }

                // As with resolver answers, the original packet is blocked 50 ms later, without
                // waiting.
                Task.Run(async () =>
                {
                    //wait multithread operation done
                    await Task.Delay(50);
                    ClientRunTimeAdapter.SetPacketAction(dnsInfo.Index, ClientRunTime.FlowAction.Block, ClientRunTime.ProtocolType.UDP);
                });
                // This removes the entry the cache handler added to InternalDnsResponseInfo just
                // before this call.
                RemoveDNSResponseInfo(bIsInternal ? dnsInfo.InternalDnsResponseInfo : dnsInfo.ExternalDnsResponseInfo, data);

                Log.DebugLog("Generated DNS response sent to app transactionId {0}", dnsInfo.TransactionId);
            }
        }

        /// <summary>
        /// Handle aaaa dns qeury if cache is hit
        /// </summary>
        /// <param name="cacheEntry">cached entry</param>
        /// <param name="dnsInfo">dns info</param>
        /// <param name="request">dns request</param>
        /// <param name="queryBuff">query buffer</param>
        private void HandleAAAADnsFromCache(DnsNameCacheEntry cacheEntry, DNSInfo dnsInfo, DNS.Protocol.Request request, byte[] queryBuff)
        {
            if (cacheEntry != null)
            {
                // The cached AAAA answer also counts as one internal resolution.
                dnsInfo.TotalInternalDns++;

                for (int i = 0; i < cacheEntry.NumAddr; i++)
                {
                    Log.DebugLog("Transaction ID: {0}, Domain: {1} RequestType: {2} CacheHit Address: {3}", request.Id, request.Questions[0].Name.ToString(), request.Questions[0].Type, cacheEntry.Addresses[i].ToString());
                }

                //Generate Response bytes
                byte[] data;
                // As in the A path, the response is built first; it is recorded and sent only when
                // the builder reports success.
                bool responseGenerated = this.GenerateAAAAResponse(request, cacheEntry, queryBuff, out data);
                if(responseGenerated == true)
                {
                    Log.DebugLog("Generated Response Transaction ID: {0}, Domain: {1} Response Bytes {2}", request.Id, request.Questions[0].Name.ToString(), data.ToString());

                    // The response is recorded as an internal answer, then delivered; delivery
                    // removes it from the list again.
                    dnsInfo.InternalDnsReceived = true;
                    dnsInfo.InternalDnsResponseInfo.Add(data);

                    this.SubmitGeneratedResponse(dnsInfo, data, true);
                }
            }
        }

        /// <summary>
        /// Generate the AAAA record response for the dns request based on the cached response
        /// </summary>
        /// <param name="request">dns request</param>
        /// <param name="cacheEntry">cached entry</param>
        /// <param name="queryBuff">query buffer</param>
        /// <param name="buf">generated response buffer</param>
        /// <returns>dns response</returns>
        private bool GenerateAAAAResponse(DNS.Protocol.Request request, DnsNameCacheEntry cacheEntry, byte[] queryBuff, out byte[] buf)
        {
            uint uIndex = 0;

            //rfc 1035: 16
            //rfc 3596: 28
            uint uLength = (uint) (16 + queryBuff.Length + 28 * cacheEntry.NumAddr);

            buf = new byte[uLength];

            if (buf == null)
            {
                return false;
            }

            //Transaction ID
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Id)), 0, buf, 0, 2);
            uIndex += 2;


            //Dns response flags standard response with no errors
            //1000 0000 0000 0000 = 2 bytes
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(unchecked((short)0x8000))), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Number of questions
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)0x0001)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Number of answers
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)cacheEntry.NumAddr)), 0, buf, (int) uIndex, 2);
            uIndex += 2;
            
            //Number of Authority Records
            short authrRecords = 0x0000;
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(authrRecords)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Number of Additional Records
            short adnlRecords = 0x0000;
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(adnlRecords)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Query name
            Array.Copy(queryBuff, 0, buf, (int) uIndex, queryBuff.Length);
            uIndex += (uint) queryBuff.Length;

            //Query type
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Type)), 0, buf, (int) uIndex, 2);
            uIndex += 2;

            //Query class
            Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Class)), 0, buf, (int) uIndex, 2);
            uIndex += 2;


            for (int i=0; i<cacheEntry.NumAddr; i++)
            {
                //Resolved Answer Record Name: Ignore
                Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder(unchecked((short) 0xC00C))), 0, buf, (int)uIndex, 2);
                uIndex += 2;

                //Answer Record Type:

                Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Type)), 0, buf, (int)uIndex, 2);
                uIndex += 2;

                //Answer Record Class

                Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)request.Questions[0].Class)), 0, buf, (int)uIndex, 2);
                uIndex += 2;

                //Answer TTL 
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0)), 0, buf, (int)uIndex, 4);
                uIndex += 4;

                //Answer IP address length  & answer Ipaddr
                if (request.Questions[0].Type == DNS.Protocol.RecordType.AAAA)
                {
                    // The RDLENGTH is 16, and 16 bytes of each cached address follow. Cached
                    // entries must hold IPv6 addresses, or this copy throws.
                    Array.Copy(BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)16)), 0, buf, (int)uIndex, 2);
                    uIndex += 2;
                    Array.Copy(cacheEntry.Addresses[i].GetAddressBytes(), 0, buf, (int)uIndex, 16);
                    uIndex += 16;
                }
            }

          return true;
        }

        /// <summary>
        /// Event call back of DNS query timer for response missed
        /// </summary>
        /// <param name="source">timer obj</param>
        /// <param name="e">event args</param>
        private void OnDnsIoTimeOutEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                // The whole pass holds DnsRequestLock, which CompleteDnsIo also takes, so the two
                // never walk the map at the same time.
                lock (this.DnsRequestLock)
                {
                    double configuredtimeout = 0.0;
                    int intTimeout;
                    // dns_io_timeout is in milliseconds. A missing or non-integer value falls back
                    // to 1000.
                    if (int.TryParse(VPNCommon.Configuration.GetInstance()["dns_io_timeout"], out intTimeout))
                    {
                        configuredtimeout = intTimeout;
                    }
                    else
                    {
                        configuredtimeout = 1000.0;
                    }

                    Log.DebugLog("OnDnsIoTimeOutEvent");
                    // The pass iterates over a snapshot of the map, because ProcessResponseAtEnd
                    // removes entries during the loop.
                    foreach (var dnsRequest in this.DnsRequests.ToList<KeyValuePair<int, HashSet<DNSInfo>>>())
                    {
                        Log.DebugLog("DnsRequest TransactionID:{0}", dnsRequest.Key);
                        // Only the primary's DnsTime decides whether the transaction timed out;
                        // duplicates share its deadline.
                        DNSInfo dnsInfo = GetDNSPrimaryRecord(DnsRequests[dnsRequest.Key]);
                        if (dnsInfo != null)
                        {
                            TimeSpan elapsedTime = DateTime.Now - dnsInfo.DnsTime;
                            Log.DebugLog("DNSInfo TransactionId {0} TimeElapsed {1} configuredTimeout: {2} IoIndex:{3} Primary:{4}", dnsInfo.TransactionId, elapsedTime, configuredtimeout, dnsInfo.Index, dnsInfo.Primary);
                            // With a 1000 ms tick and a 1000 ms timeout, a query is finalized 1 to
                            // 2 s after DnsTime. Example: DnsTime at 0.3 s gives 0.7 s elapsed at
                            // the 1 s tick (kept) and 1.7 s at the 2 s tick (finalized).
                            if (elapsedTime.TotalMilliseconds >= configuredtimeout) //Configurable InMilliseconds
                            {
                                if (!dnsInfo.SentDns)
                                {
                                    Log.DebugLog("Processing SubmitResponseInTimer TransactionId {0} TimeElapsed {1} IoIndex:{2} Primary:{3}", dnsInfo.TransactionId, elapsedTime, dnsInfo.Index, dnsInfo.Primary);
                                    this.ProcessResponseAtEnd(dnsInfo, dnsRequest.Key);
                                }
                                else
                                {
                                    Log.WarnLog("Already Sent DNS request from map, Transaction ID: {0} IoIndex:{1} response already send ", dnsInfo.TransactionId, dnsInfo.Index);
                                }
                            }
                        }
                        else
                        {
                            // A key with no primary entry is only logged and stays in the map, so
                            // it is logged again on each tick.
                            Log.WarnLog("No Primary Record for TransactionID:{0}", dnsRequest.Key);
                        }

                    }                    
                }
            }
            catch (Exception ex)
            {
                // An exception ends the current pass; the remaining transactions wait for the next
                // tick, since the timer auto-resets.
                Log.LogException(ex, "OnDnsIoTimeOutEvent");
            }
            Log.DebugLog("Exit OnDnsIoTimeOutEvent");
        }

        /// <summary>
        /// This method will send the dns resposne at end based upon the preference configured.
        /// </summary>
        /// <param name="dnsInfoPrimary">primary dns info</param>
        /// <param name="key">transaction Id</param>
        private void ProcessResponseAtEnd(DNSInfo dnsInfoPrimary, int key)
        {
            Log.DebugLog("ProcessResponseAtEnd");
            var config = VPNCommon.Configuration.GetInstance();
            // Boolean.Parse throws on a value other than true or false, and ToLower throws on a
            // missing value. Either exception reaches the catch in OnDnsIoTimeOutEvent, ending
            // that pass.
            bool preferExternal = Boolean.Parse(config["dns_preference_external"].ToLower());
            bool preferInternal = Boolean.Parse(config["dns_preference_internal"].ToLower());
            // When dns_preference_internal is true, the internal-preferring submission runs;
            // otherwise the external-preferring one runs, whatever dns_preference_external says.
            if (preferInternal)
            {
                this.SubmitPreferInternalResponsesAtEnd(dnsInfoPrimary);
            }
            else
            {
                this.SubmitPreferExternalResponsesAtEnd(dnsInfoPrimary);
            }

            // If the primary is still unanswered after that submission, every unanswered entry for
            // the key is released here. In full-tunnel mode its packet is blocked; in other modes
            // it is bypassed.
            if (!dnsInfoPrimary.SentDns)
            {
                // The set is copied first because Remove changes it during the loop.
                foreach (var dnsinfoItem in this.DnsRequests[key].ToArray<DNSInfo>())
                {
                    if (!dnsinfoItem.SentDns)
                    {
                        if (TunnelClientInstance.GetTunnelMode() == VPNCommon.TUNNEL_MODE.TUNNEL_MODE_ALL)
                        {
                            Log.DebugLog("Removed DNS request from map, Transaction ID: {0} IoIndex:{1} block packet", dnsinfoItem.TransactionId, dnsinfoItem.Index);
                            ClientRunTimeAdapter.SetPacketAction(dnsinfoItem.Index, ClientRunTime.FlowAction.Block, ClientRunTime.ProtocolType.UDP);
                        }
                        else
                        {
                            Log.DebugLog("Removed DNS request from map, Transaction ID: {0} IoIndex:{1} bypass packet", dnsinfoItem.TransactionId, dnsinfoItem.Index);
                            ClientRunTimeAdapter.SetPacketAction(dnsinfoItem.Index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                        }

                        // Each entry is marked sent before removal, so a late answer reaching
                        // SendDnsInfoToApp for this DNSInfo is ignored.
                        dnsinfoItem.SentDns = true;
                        this.DnsRequests.Remove(dnsinfoItem.TransactionId, dnsinfoItem);
                    }
                    else
                    {
                        Log.WarnLog("Already Sent DNS request from map, Transaction ID: {0} IoIndex:{1} response already send ", dnsinfoItem.TransactionId, dnsinfoItem.Index);
                    }
                }
            }
            Log.DebugLog("ProcessResponseAtEnd Exit");
        }

        /// <summary>
        /// Method to complete dns io
        /// </summary>
        private void CompleteDnsIo()
        {
            try
            {
                Log.DebugLog("CompleteDnsIo");

                lock (this.DnsRequestLock)
                {
                    // Unlike the timeout path, this flush bypasses every unanswered entry
                    // regardless of tunnel mode, so no packet stays held at shutdown.
                    foreach (var dnsRequest in this.DnsRequests.ToList<KeyValuePair<int, HashSet<DNSInfo>>>())
                    {
                        Log.DebugLog("DnsRequest TransactionID:{0}", dnsRequest.Key);
                        // A copy of each set is iterated because entries are removed from it
                        // inside the loop.
                        foreach (var dnsInfo in this.DnsRequests[dnsRequest.Key].ToArray<DNSInfo>())
                        {
                            if (!dnsInfo.SentDns)
                            {
                                Log.DebugLog("Removed DNS request from map, Transaction ID: {0} IoIndex:{1} bypass packet", dnsInfo.TransactionId, dnsInfo.Index);
                                ClientRunTimeAdapter.SetPacketAction(dnsInfo.Index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
                                dnsInfo.SentDns = true;
                                // Entries are removed one by one; an entry already marked sent
                                // stays in the map and is only logged.
                                this.DnsRequests.Remove(dnsInfo.TransactionId, dnsInfo);
                            }
                            else
                            {
                                Log.WarnLog("Already Sent DNS request from map, Transaction ID: {0} IoIndex:{1} response already send ", dnsInfo.TransactionId, dnsInfo.Index);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "CompleteDnsIo");
            }
            Log.TraceLog("Exit CompleteDnsIo");
        }

        /// <summary>
        /// Method to initialize dns query timer
        /// </summary>
        private void InitDNSQueryTimer()
        {
            Log.DebugLog("InitDNSQueryTimer initialized DNS Timer");
            // A new one-second timer replaces the instance made in the constructor. Elapsed runs
            // on a thread-pool thread, and AutoReset makes it fire repeatedly until Quit stops it.
            this.dnsIoTimer = new System.Timers.Timer(1000);
            this.dnsIoTimer.Elapsed += OnDnsIoTimeOutEvent;
            this.dnsIoTimer.AutoReset = true;
            this.dnsIoTimer.Enabled = true;
            this.dnsIoTimer.Start();
        }

        /// <summary>
        /// Method to get action for domain. Internally calls the method in Tunnel Client.
        /// </summary>
        /// <param name="request">dns request</param>
        /// <returns>vpn action</returns>
        private VPNCommon.VPN_ACTION GetActionForDomain(DNS.Protocol.Request request)
        {
            VPNCommon.VPN_ACTION action = VPNCommon.VPN_ACTION.VPN_ACTION_UNKNOWN;

            // The questions are tried in order, and the first non-UNKNOWN action wins. Example: if
            // the first name maps to UNKNOWN and the second to TUNNEL, the result is TUNNEL.
            // UNKNOWN is returned only when every name maps to UNKNOWN.
            foreach (DNS.Protocol.Question q in request.Questions)
            {
                var domain = q.Name.ToString();
                action = this.TunnelClientInstance.GetActionForDomain(domain);

                if (action != VPNCommon.VPN_ACTION.VPN_ACTION_UNKNOWN)
                {
                    break;
                }
            }

            return action;
        }

        /// <summary>
        /// Method to get default action
        /// </summary>
        /// <returns>default action</returns>
        private VPNCommon.VPN_ACTION GetDefaultAction()
        {
            return this.TunnelClientInstance.GetDefaultAction();
        }
    }
}
