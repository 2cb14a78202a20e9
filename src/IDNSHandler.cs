/*
 * Contract for the DNS component. It holds the system DNS servers, pending requests, domain lists
 * and a name cache, listens on IPv4 and IPv6 UDP listeners, and hands server DNS replies back to
 * applications.
 */
namespace TunnelClient
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;

    using DNS.Protocol;

    public interface IDNSHandler
    {
        ReaderWriterLockSlim SystemDnsRwLock { get; }

        IFlowManager FlowManager { get; }

        IList<IPAddress> SystemDnsServers { get; }

        /// <summary>
        /// A multi-value dictionary, so one int key can hold several DNSInfo entries at once.
        /// </summary>
        MultiValueDictionary<int, DNSInfo> DnsRequests { get; }

        // IPv4 DNS Listner instance
        IUDPServer DnsListener { get; }

        // IPv6 DNS Listner instance
        IUDPServer IPv6DnsListener { get; }

        List<string> WhitelistedDomainNames { get; }

        List<string> ExcludedDomains { get; }

        List<string> SamlDomains { get; }

        WsoDnsNameCache DnsCacheTable { get; }

        TunnelClient TunnelClientInstance { get; }

        bool Shutdown { get; }

        /// <summary>
        /// The ports are passed by ref, so the implementation can write back the ports it actually
        /// used.
        /// </summary>
        void Init(TunnelClient tunnelClient, ref int dnsPort, ref int dnsIPv6Port, bool bUseNrptManager);

        void AddWhiteListDomain(IList<string> domains);

        void Quit();

        IList<IPAddress> GetDNSServers();

        void HandleInternalDNSResponse(DNS.Protocol.Response dnsResponse, byte[] data);

        void SignalShutDown();

        string GetDomain(string ipAddress);

        bool IsExcludedFqdnDomains(string strdomain);

        /// <summary>
        /// DNS response from server
        /// </summary>
        /// <param name="data">response bytes</param>
        /// <param name="source">ip/port from the data source</param>
        /// <param name="header">ws1 header</param>
        /// <param name="index">flow id</param>
        void DnsCallback(Byte[] data, IPEndPoint source, WsoUdpHeader header, int index);

        /// <summary>
        /// IPv6 counterpart of DnsCallback, taking a WsoUdpIPv6Header instead.
        /// </summary>
        void DnsV6Callback(Byte[] data, IPEndPoint source, WsoUdpIPv6Header header, int index);

        void SubmitResponse(DNSInfo dnsInfo, byte[] data, bool bIsInternal);

        void SendDnsInfoToApp(DNSInfo dnsInfo, byte[] data, bool bIsInternal);

        /// <summary>
        /// Picks one entry out of a set of DNSInfo records.
        /// </summary>
        DNSInfo GetDNSPrimaryRecord(HashSet<DNSInfo> dnsInfoSet);
    }
}
