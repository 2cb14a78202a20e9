using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using VPNCommon;

namespace TunnelClient
{
    /// <summary>
    /// DNS Handler used with NRPT: the NRPT rules point the tunneled domains at 127.0.0.1 and ::1,
    /// so this class is the DNS server on both loopbacks. Each query is answered from the name
    /// cache, or sent to the internal DNS servers through the tunnel and/or to the system DNS
    /// servers, and the first usable answer goes back to the asker. It also holds the resolution
    /// logic that DriverDnsHandler shares.
    /// </summary>
    public class DNSHandler : IDNSHandler
    {
        protected static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// NRPT rules cannot name a port, so the loopback listeners and the system DNS servers
        /// use the DNS port.
        /// </summary>
        private const int DNSPORT = 53;

        protected TunnelClient tunnelClient;

        /// <summary>
        /// Pending queries by transaction id: the first query of an id is the primary, later ones
        /// with the same id wait for its answer.
        /// </summary>
        protected MultiValueDictionary<int, DNSInfo> dnsRequests = new MultiValueDictionary<int, DNSInfo>();

        /// <summary>
        /// Held while pending queries are added or swept.
        /// </summary>
        protected readonly object DnsRequestLock = new object();

        private readonly bool useNative;
        private readonly List<IPAddress> systemDnsServers = new List<IPAddress>();
        private bool shutdown;

        /// <summary>
        /// NRPT mode only: settles queries that got no usable answer in time.
        /// </summary>
        private System.Timers.Timer dnsQueryTimer;

        public DNSHandler(IFlowManager flowManager, bool useNative)
        {
            this.FlowManager = flowManager;
            this.useNative = useNative;
            this.DnsListener = new UDPServer();
            this.IPv6DnsListener = new UDPServer();
        }

        public ReaderWriterLockSlim SystemDnsRwLock { get; } = new ReaderWriterLockSlim();

        public IFlowManager FlowManager { get; }

        public IList<IPAddress> SystemDnsServers => systemDnsServers;

        public MultiValueDictionary<int, DNSInfo> DnsRequests => dnsRequests;

        public IUDPServer DnsListener { get; }

        public IUDPServer IPv6DnsListener { get; }

        public List<string> WhitelistedDomainNames { get; } = new List<string>();

        public List<string> ExcludedDomains { get; } = new List<string>();

        public List<string> SamlDomains { get; } = new List<string>();

        public WsoDnsNameCache DnsCacheTable { get; } = new WsoDnsNameCache();

        public TunnelClient TunnelClientInstance => tunnelClient;

        public bool Shutdown => shutdown;

        /// <summary>
        /// Reads the system DNS servers and hooks the native internal DNS answers. With NRPT the
        /// listeners are bound on 127.0.0.1 and ::1 at the DNS port; the driver is then told no
        /// DNS port, so dnsPort and dnsIPv6Port are left as they are.
        /// </summary>
        public virtual void Init(TunnelClient tunnelClient, ref int dnsPort, ref int dnsIPv6Port, bool bUseNrptManager)
        {
            this.tunnelClient = tunnelClient;
            this.shutdown = false;
            this.ReadSystemDnsServers();

            if (this.useNative)
            {
                NativeGo.SetInternalDnsResponseHandler(new NativeGo.CB1Buf2Len(this.InternalDnsResponseNative));
            }

            if (!bUseNrptManager)
            {
                return;
            }

            this.StartListener(this.DnsListener, IPAddress.Loopback);
            this.StartListener(this.IPv6DnsListener, IPAddress.IPv6Loopback);

            this.dnsQueryTimer = new System.Timers.Timer(1000);
            this.dnsQueryTimer.Elapsed += this.OnDnsQueryTimeOutEvent;
            this.dnsQueryTimer.AutoReset = true;
            this.dnsQueryTimer.Start();
        }

        /// <summary>
        /// A listener that cannot bind (port taken, no IPv6) is logged and the other one still serves.
        /// </summary>
        private void StartListener(IUDPServer listener, IPAddress address)
        {
            try
            {
                listener.Init(new IPEndPoint(address, DNSPORT), this.OnDnsQuery, true);
                Log.DebugLog("DNS Listener Server started at {0}", new IPEndPoint(address, DNSPORT));
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::Init " + address);
            }
        }

        public void AddWhiteListDomain(IList<string> domains)
        {
            foreach (string domain in domains)
            {
                if (!this.WhitelistedDomainNames.Contains(domain))
                {
                    this.WhitelistedDomainNames.Add(domain);
                }
            }
        }

        public virtual void Quit()
        {
            this.shutdown = true;
            if (this.dnsQueryTimer != null)
            {
                this.dnsQueryTimer.Stop();
                this.dnsQueryTimer.Close();
            }

            this.DnsListener.Quit();
            this.IPv6DnsListener.Quit();
            lock (this.DnsRequestLock)
            {
                this.dnsRequests.Clear();
            }
            Log.DebugLog("DNSHandler Quit");
        }

        /// <summary>
        /// System DNS servers, never a loopback one: NRPT points the excluded names at them.
        /// </summary>
        public IList<IPAddress> GetDNSServers()
        {
            this.SystemDnsRwLock.EnterReadLock();
            try
            {
                return new List<IPAddress>(this.systemDnsServers);
            }
            finally
            {
                this.SystemDnsRwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Answer of an internal DNS server, through a DNS flow or the native library.
        /// </summary>
        public void HandleInternalDNSResponse(DNS.Protocol.Response dnsResponse, byte[] data)
        {
            this.AddCacheEntries(dnsResponse, true);

            DNSInfo dnsInfo = null;
            lock (this.DnsRequestLock)
            {
                if (this.dnsRequests.TryGetValue(dnsResponse.Id, out HashSet<DNSInfo> dnsInfoSet))
                {
                    dnsInfo = this.GetDNSPrimaryRecord(dnsInfoSet);
                }
            }

            if (dnsInfo == null)
            {
                Log.DebugLog("Internal DNS response without pending request, Transaction ID: {0}", dnsResponse.Id);
                return;
            }

            lock (dnsInfo.Lock)
            {
                dnsInfo.InternalDnsResponseInfo.Add(data);
                dnsInfo.InternalDnsReceived = true;
                dnsInfo.TotalInternalDns--;
                this.SubmitResponse(dnsInfo, data, true);
            }
        }

        public void SignalShutDown()
        {
            this.shutdown = true;
            this.DnsListener.SignalShutDown();
            this.IPv6DnsListener.SignalShutDown();
        }

        /// <summary>
        /// Domain that an answered query resolved to this address, or null.
        /// </summary>
        public string GetDomain(string ipAddress)
        {
            return this.DnsCacheTable.FindDomain(ipAddress, out string domain) ? domain : null;
        }

        public bool IsExcludedFqdnDomains(string strdomain)
        {
            string domain = strdomain.TrimEnd('.');
            return ConfigurationManager.GetExcludeFQDNList().Any(fqdn => domain.Equals(fqdn.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With NRPT the driver is told no DNS port, so a query from it is passed through.
        /// </summary>
        public virtual void DnsCallback(byte[] data, IPEndPoint source, WsoUdpHeader header, int index)
        {
            ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
        }

        public virtual void DnsV6Callback(byte[] data, IPEndPoint source, WsoUdpIPv6Header header, int index)
        {
            ClientRunTimeAdapter.SetPacketAction(index, ClientRunTime.FlowAction.Bypass, ClientRunTime.ProtocolType.UDP);
        }

        /// <summary>
        /// An error, or an external answer without records, is held back while another server may
        /// still answer; the timer then sends the stored answers.
        /// </summary>
        public virtual void SubmitResponse(DNSInfo dnsInfo, byte[] data, bool bIsInternal)
        {
            Response response = Response.FromArray(data);
            bool outstanding = dnsInfo.TotalInternalDns > 0 || dnsInfo.TotalExternalDns > 0;

            if (outstanding && (response.ResponseCode != ResponseCode.NoError || (!bIsInternal && response.AnswerRecords.Count == 0)))
            {
                Log.DebugLog("{0} DNS response held, Transaction ID: {1} responseCode: {2} Answers: {3}",
                    bIsInternal ? "Internal" : "External", response.Id, response.ResponseCode, response.AnswerRecords.Count);
                return;
            }

            this.SendDnsInfoToApp(dnsInfo, data, bIsInternal);
        }

        /// <summary>
        /// Sends the answer once to the asker and to every query waiting on the same transaction
        /// id, each from the listener of its address family, then drops the transaction.
        /// </summary>
        public virtual void SendDnsInfoToApp(DNSInfo dnsInfo, byte[] data, bool bIsInternal)
        {
            if (dnsInfo.SentDns)
            {
                return;
            }

            HashSet<DNSInfo> askers = new HashSet<DNSInfo> { dnsInfo };
            if (this.dnsRequests.TryGetValue(dnsInfo.TransactionId, out HashSet<DNSInfo> dnsInfoSet))
            {
                askers.UnionWith(dnsInfoSet.ToArray());
            }

            foreach (DNSInfo asker in askers)
            {
                asker.SentDns = true;
                try
                {
                    IUDPServer listener = asker.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? this.IPv6DnsListener : this.DnsListener;
                    listener.Send(data, asker.LocalEndPoint);
                }
                catch (Exception e)
                {
                    Log.LogException(e, "DNSHandler::SendDnsInfoToApp");
                }
            }

            this.RemoveDNSResponseInfo(bIsInternal ? dnsInfo.InternalDnsResponseInfo : dnsInfo.ExternalDnsResponseInfo, data);
            this.dnsRequests.Remove(dnsInfo.TransactionId);
            Log.DebugLog("{0} DNS response sent to app transactionId {1}", bIsInternal ? "Internal" : "External", dnsInfo.TransactionId);
        }

        public DNSInfo GetDNSPrimaryRecord(HashSet<DNSInfo> dnsInfoSet)
        {
            return dnsInfoSet?.FirstOrDefault(dnsInfo => dnsInfo.Primary);
        }

        /// <summary>
        /// Names that stay with the system DNS: Windows' network connectivity probes, which must
        /// see the real network.
        /// </summary>
        protected void InitExcludedDomains()
        {
            this.ExcludedDomains.AddRange(new[] { "www.msftncsi.com", "dns.msftncsi.com", "www.msftconnecttest.com", "ipv6.msftconnecttest.com" });
        }

        protected bool IsExcludedDomains(DNS.Protocol.Request request)
        {
            string domain = request.Questions[0].Name.ToString();
            return this.ExcludedDomains.Any(excluded => domain.Equals(excluded, StringComparison.OrdinalIgnoreCase));
        }

        protected bool IsExcludedFqdnDomains(DNS.Protocol.Request request)
        {
            return this.IsExcludedFqdnDomains(request.Questions[0].Name.ToString());
        }

        protected bool IsTunnelServerDns(DNS.Protocol.Request request)
        {
            return request.Questions[0].Name.ToString().Equals(Configuration.GetInstance()["tunnel_server_address"], StringComparison.OrdinalIgnoreCase);
        }

        protected bool IsUEMServerDns(DNS.Protocol.Request request)
        {
            string uemServer = Util.GetUemServerHost();
            return !string.IsNullOrEmpty(uemServer) && request.Questions[0].Name.ToString().Equals(uemServer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SAML identity provider hosts, and "*.parent.tld" entries matching any name below them.
        /// </summary>
        protected bool IsSamlDomains(DNS.Protocol.Request request)
        {
            string domain = request.Questions[0].Name.ToString();
            return this.SamlDomains.ToArray().Any(saml => domain.Equals(saml, StringComparison.OrdinalIgnoreCase) ||
                (saml.StartsWith("*.") && domain.EndsWith(saml.Substring(1), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Sends the raw query to every system DNS server, one ExternalDNSStruct each. Each reply
        /// is cached and, when dnsInfo is given, submitted for the asker.
        /// </summary>
        protected void ResolveExternalDns(DNS.Protocol.Request request, byte[] data, DNSInfo dnsInfo)
        {
            IList<IPAddress> servers = this.GetDNSServers();
            int timeout = DnsIoTimeout();

            if (dnsInfo != null)
            {
                lock (dnsInfo.Lock)
                {
                    dnsInfo.TotalExternalDns += servers.Count;
                }
            }

            foreach (IPAddress server in servers)
            {
                ExternalDNSStruct externalDns = new ExternalDNSStruct
                {
                    DnsServer = new IPEndPoint(server, DNSPORT),
                    DnsInfoObj = dnsInfo,
                    DnsTimer = new System.Timers.Timer(timeout) { AutoReset = false },
                };
                externalDns.DnsTimer.Elapsed += externalDns.TimerElapsed;
                try
                {
                    externalDns.DnsUdpClient = new UdpClient(server.AddressFamily);
                    externalDns.DnsUdpClient.Send(data, data.Length, externalDns.DnsServer);
                    externalDns.DnsUdpClient.BeginReceive(this.OnExternalDnsResponse, externalDns);
                    externalDns.DnsTimer.Start();
                    Log.DebugLog("DNS request Transaction ID: {0} sent to external DNS server {1}", request.Id, externalDns.DnsServer);
                }
                catch (Exception e)
                {
                    Log.LogException(e, "DNSHandler::ResolveExternalDns");
                    externalDns.DnsUdpClient?.Close();
                    externalDns.DnsTimer.Dispose();
                    if (dnsInfo != null)
                    {
                        lock (dnsInfo.Lock)
                        {
                            dnsInfo.TotalExternalDns--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the query to the internal DNS servers through the tunnel.
        /// </summary>
        /// <returns>number of servers the query went to</returns>
        protected int ResolveInternalDns(DNS.Protocol.Request request)
        {
            try
            {
                return this.useNative ? NativeGo.SendInternalDns(request) : this.FlowManager.SendInternalDns(request);
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::ResolveInternalDns");
            }
            return 0;
        }

        /// <summary>
        /// ConcurrentBag has no Remove, so the bag is drained and refilled without one copy of data.
        /// </summary>
        protected void RemoveDNSResponseInfo(ConcurrentBag<byte[]> bag, byte[] data)
        {
            List<byte[]> kept = new List<byte[]>();
            bool removed = false;
            while (bag.TryTake(out byte[] item))
            {
                if (!removed && item.SequenceEqual(data))
                {
                    removed = true;
                }
                else
                {
                    kept.Add(item);
                }
            }
            kept.ForEach(bag.Add);
        }

        protected void SubmitPreferInternalResponsesAtEnd(DNSInfo dnsInfo)
        {
            this.SubmitStoredResponse(dnsInfo, true);
        }

        protected void SubmitPreferExternalResponsesAtEnd(DNSInfo dnsInfo)
        {
            this.SubmitStoredResponse(dnsInfo, false);
        }

        /// <summary>
        /// Sends a stored answer of the preferred side, else one of the other side. With none,
        /// SentDns stays false.
        /// </summary>
        private void SubmitStoredResponse(DNSInfo dnsInfo, bool preferInternal)
        {
            lock (dnsInfo.Lock)
            {
                ConcurrentBag<byte[]> preferred = preferInternal ? dnsInfo.InternalDnsResponseInfo : dnsInfo.ExternalDnsResponseInfo;
                ConcurrentBag<byte[]> other = preferInternal ? dnsInfo.ExternalDnsResponseInfo : dnsInfo.InternalDnsResponseInfo;
                if (preferred.TryPeek(out byte[] data))
                {
                    this.SendDnsInfoToApp(dnsInfo, data, preferInternal);
                }
                else if (other.TryPeek(out data))
                {
                    this.SendDnsInfoToApp(dnsInfo, data, !preferInternal);
                }
                else
                {
                    Log.DebugLog("No DNS response stored for Transaction ID: {0}", dnsInfo.TransactionId);
                }
            }
        }

        /// <summary>
        /// Query received on a loopback listener (NRPT mode).
        /// </summary>
        private void OnDnsQuery(byte[] data, IPEndPoint source)
        {
            DNS.Protocol.Request request = null;
            try
            {
                request = DNS.Protocol.Request.FromArray(data);
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::OnDnsQuery");
                return;
            }

            if (request.Questions.Count == 0)
            {
                Log.DebugLog("DNS request without question, Transaction ID: {0}", request.Id);
                return;
            }

            string domain = request.Questions[0].Name.ToString();
            Log.DebugLog("Received dns from {0}, Length: {1}, Transaction ID: {2}, Domain: {3} RequestType={4}", source, data.Length, request.Id, domain, request.Questions[0].Type);

            // Windows asks both loopback servers with the same transaction id; the first query is
            // resolved and the others get its answer.
            DNSInfo dnsInfo = new DNSInfo(request.Id, source);
            lock (this.DnsRequestLock)
            {
                dnsInfo.Primary = !this.dnsRequests.ContainsKey(request.Id);
                this.dnsRequests.Add(request.Id, dnsInfo);
            }

            if (!dnsInfo.Primary)
            {
                Log.DebugLog("Duplicate DNS detected, Transaction ID: {0}, skip it", request.Id);
                return;
            }

            try
            {
                if (this.IsExcludedDomains(request) || this.IsExcludedFqdnDomains(request) || this.IsTunnelServerDns(request) ||
                    this.IsUEMServerDns(request) || this.IsSamlDomains(request))
                {
                    Log.DebugLog("DNS request for excluded/server/saml domain {0}, Transaction ID: {1}, resolve external only", domain, request.Id);
                    this.ResolveExternalDns(request, data, dnsInfo);
                    return;
                }

                VPN_ACTION action = this.TunnelClientInstance.GetActionForDomain(domain);
                TUNNEL_MODE mode = this.TunnelClientInstance.GetTunnelMode();
                bool.TryParse(Configuration.GetInstance()["tunnel_lockdown"], out bool tunnelLockdown);

                // A blocked tunnel is dialled again only after NextTryInterval seconds.
                if (action != VPN_ACTION.VPN_ACTION_BYPASS && !this.TunnelClientInstance.Connected && !this.TunnelClientInstance.Connecting &&
                    !this.TunnelClientInstance.CertRevoked && (!this.tunnelClient.TunnelBlocked ||
                    (DateTime.Now - this.tunnelClient.LastTryConnectTime).TotalSeconds >= this.tunnelClient.NextTryInterval))
                {
                    Log.DebugLog("DNSHandler::OnDnsQuery Tunnel Not Connected, dial Tunnel Connection");
                    this.tunnelClient.StartRunClient();
                }

                // Left unanswered: the timer drops it.
                if (tunnelLockdown && mode == TUNNEL_MODE.TUNNEL_MODE_ALL && !this.TunnelClientInstance.Connected)
                {
                    Log.DebugLog("Tunnel not connected and vpn lockdown will block any DNS connections");
                    return;
                }

                if (action != VPN_ACTION.VPN_ACTION_BYPASS)
                {
                    if (this.AnswerFromCache(request, dnsInfo, mode))
                    {
                        return;
                    }

                    if (this.TunnelClientInstance.Connected)
                    {
                        // Held so that no answer is counted before the sends are.
                        lock (dnsInfo.Lock)
                        {
                            dnsInfo.TotalInternalDns += this.ResolveInternalDns(request);
                        }
                    }
                }

                // The system DNS answers bypassed names, local-DNS names in full tunnel, and in split
                // tunnel names outside the internal-DNS list or that no internal server got.
                if (action == VPN_ACTION.VPN_ACTION_BYPASS ||
                    (mode == TUNNEL_MODE.TUNNEL_MODE_ALL && action == VPN_ACTION.VPN_ACTION_TUNNEL_AND_LOCAL_DNS) ||
                    (mode == TUNNEL_MODE.TUNNEL_MODE_SPLIT && (dnsInfo.TotalInternalDns <= 0 || !this.tunnelClient.CheckIfDomainPartOfUseInternalDnsForDomains(domain))))
                {
                    this.ResolveExternalDns(request, data, dnsInfo);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::OnDnsQuery");
            }
        }

        /// <summary>
        /// With use_dns_cache, answers an A/AAAA query from a fresh cache entry, TTL 0.
        /// </summary>
        private bool AnswerFromCache(DNS.Protocol.Request request, DNSInfo dnsInfo, TUNNEL_MODE mode)
        {
            bool.TryParse(Configuration.GetInstance()["use_dns_cache"], out bool useDnsCache);
            Question question = request.Questions[0];
            if (!useDnsCache || (question.Type != RecordType.A && question.Type != RecordType.AAAA))
            {
                return false;
            }

            DnsNameCacheEntry cacheEntry = question.Type == RecordType.A ?
                this.DnsCacheTable.FindNonExpiredCacheEntry(question.Name.ToString(), mode) :
                this.DnsCacheTable.FindNonExpiredAAAACacheEntry(question.Name.ToString(), mode);
            if (cacheEntry == null)
            {
                return false;
            }

            Response response = Response.FromRequest(request);
            foreach (IPAddress address in cacheEntry.Addresses)
            {
                response.AnswerRecords.Add(new IPAddressResourceRecord(question.Name, address, TimeSpan.Zero));
            }

            Log.DebugLog("Transaction ID: {0}, Domain: {1} answered from cache {2}", request.Id, question.Name, cacheEntry);
            lock (dnsInfo.Lock)
            {
                this.SendDnsInfoToApp(dnsInfo, response.ToArray(), cacheEntry.IsInternal);
            }
            return true;
        }

        private void OnExternalDnsResponse(IAsyncResult ar)
        {
            ExternalDNSStruct externalDns = (ExternalDNSStruct)ar.AsyncState;
            try
            {
                IPEndPoint from = null;
                byte[] data = externalDns.DnsUdpClient.EndReceive(ar, ref from);
                externalDns.MessageReceived = true;
                externalDns.DnsUdpClient.Close();

                Response response = Response.FromArray(data);
                Log.DebugLog("External DNS response from {0}, Transaction ID: {1}", from, response.Id);
                this.AddCacheEntries(response, false);

                DNSInfo dnsInfo = externalDns.DnsInfoObj;
                if (dnsInfo != null)
                {
                    lock (dnsInfo.Lock)
                    {
                        dnsInfo.ExternalDnsResponseInfo.Add(data);
                        dnsInfo.ExternalDnsReceived = true;
                        dnsInfo.TotalExternalDns--;
                        this.SubmitResponse(dnsInfo, data, false);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                Log.DebugLog("No response from external DNS server {0}", externalDns.DnsServer);
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::OnExternalDnsResponse");
            }
        }

        /// <summary>
        /// Internal DNS answer handed up by the native library.
        /// </summary>
        private void InternalDnsResponseNative(IntPtr data, IntPtr lenptr)
        {
            try
            {
                int len = Marshal.ReadInt32(lenptr);
                byte[] packet = new byte[len];
                Marshal.Copy(data, packet, 0, packet.Length);
                this.HandleInternalDNSResponse(Response.FromArray(packet), packet);
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::InternalDnsResponseNative");
            }
        }

        /// <summary>
        /// Caches the A/AAAA answers under the asked name, which GetDomain then finds by address.
        /// </summary>
        private void AddCacheEntries(Response response, bool isInternal)
        {
            try
            {
                if (response.ResponseCode != ResponseCode.NoError || response.Questions.Count == 0)
                {
                    return;
                }

                string host = response.Questions[0].Name.ToString();
                foreach (var family in response.AnswerRecords.OfType<IPAddressResourceRecord>().GroupBy(record => record.IPAddress.AddressFamily))
                {
                    DnsNameCacheEntry entry = new DnsNameCacheEntry(host, family.Select(record => record.IPAddress).ToArray(), isInternal)
                    {
                        TimeToLive = family.Min(record => record.TimeToLive),
                        EntryTime = DateTime.Now,
                    };

                    // Expired entries are purged first, as a merge into them keeps their old time.
                    if (family.Key == AddressFamily.InterNetwork)
                    {
                        this.DnsCacheTable.FindOrRemoveACacheEntry(host, this.TunnelClientInstance.GetTunnelMode());
                    }
                    else
                    {
                        this.DnsCacheTable.FindOrRemoveAAAACacheEntry(host, this.TunnelClientInstance.GetTunnelMode());
                    }
                    this.DnsCacheTable.AddCacheEntry(new List<DnsNameCacheEntry> { entry });
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::AddCacheEntries");
            }
        }

        /// <summary>
        /// DNS servers of the interfaces that are up, without loopback ones (that would be this
        /// handler).
        /// </summary>
        private void ReadSystemDnsServers()
        {
            this.SystemDnsRwLock.EnterWriteLock();
            try
            {
                this.systemDnsServers.Clear();
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    foreach (IPAddress dnsServer in networkInterface.GetIPProperties().DnsAddresses)
                    {
                        if (!IPAddress.IsLoopback(dnsServer) && !this.systemDnsServers.Contains(dnsServer))
                        {
                            this.systemDnsServers.Add(dnsServer);
                        }
                    }
                }
                Log.DebugLog("System DNS servers: {0}", string.Join(";", this.systemDnsServers));
            }
            catch (Exception e)
            {
                Log.LogException(e, "DNSHandler::ReadSystemDnsServers");
            }
            finally
            {
                this.SystemDnsRwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// How long a query waits for its answers: dns_io_timeout ms, default 1000.
        /// </summary>
        private static int DnsIoTimeout()
        {
            return int.TryParse(Configuration.GetInstance()["dns_io_timeout"], out int timeout) ? timeout : 1000;
        }

        /// <summary>
        /// Every second: a primary query older than dns_io_timeout ms (default 1000) that is still
        /// unanswered gets a stored answer by preference; whatever is left is dropped.
        /// </summary>
        private void OnDnsQueryTimeOutEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                int timeout = DnsIoTimeout();
                bool.TryParse(Configuration.GetInstance()["dns_preference_internal"], out bool preferInternal);

                lock (this.DnsRequestLock)
                {
                    foreach (var dnsRequest in this.dnsRequests.ToList())
                    {
                        DNSInfo dnsInfo = this.GetDNSPrimaryRecord(dnsRequest.Value);
                        if (dnsInfo != null && (DateTime.Now - dnsInfo.DnsTime).TotalMilliseconds < timeout)
                        {
                            continue;
                        }

                        if (dnsInfo != null && !dnsInfo.SentDns)
                        {
                            if (preferInternal)
                            {
                                this.SubmitPreferInternalResponsesAtEnd(dnsInfo);
                            }
                            else
                            {
                                this.SubmitPreferExternalResponsesAtEnd(dnsInfo);
                            }
                        }

                        foreach (DNSInfo item in dnsRequest.Value.ToArray())
                        {
                            item.SentDns = true;
                        }
                        this.dnsRequests.Remove(dnsRequest.Key);
                        Log.DebugLog("DNS request Transaction ID: {0} settled at timeout", dnsRequest.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "DNSHandler::OnDnsQueryTimeOutEvent");
            }
        }
    }
}
