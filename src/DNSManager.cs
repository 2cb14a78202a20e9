using System;
using System.Net;
using VPNCommon;
using System.Collections.Concurrent;

namespace TunnelClient
{
    /// <summary>
    /// Driver callback data plus the raw DNS payload and its length.
    /// </summary>
    public class DnsCallbackData : DriverCallbackData
    {
        byte[] dnsData;
        int length;

        public byte[] DnsData { get => dnsData; set => dnsData = value; }
        public int Length { get => length; set => length = value; }
    }

    /*
         * Simple class to maintain DNS transaction id and respective Unigeuly identified localendpoint inforamtion.
         */
    public class DNSInfo
    {
        /// <summary>
        /// Per-transaction lock for updating this record from several response threads.
        /// </summary>
        public object Lock;
        public bool Primary;    //Primary DNS is the first server address of internal/external dns server list. Considering Primery DNS for corrolation
        public bool SentDns;    //Represents if the DNS request is already sent or not, if yes then it can't be modified
        public int TransactionId;   //DNS transaction id
        public int Index; //TPG process can send multiple DNS request with different source port but same., so mapping index is used for identification
        public IPEndPoint LocalEndPoint; //IPEndPoint from which this dns transactioon is initiated, it is unique as Bind will not allow to collide the ports

        // Added for DNS over UDP support
        public int TotalInternalDns;    //Holds total number of dns requests sent to internal dns servers
        public int TotalExternalDns;    //Holds total number of dns requests sent to external dns servers
        public bool InternalDnsReceived;    //Will be set to true once internal dns response is received
        public bool ExternalDnsReceived;    //Will be set to true once external dns response is received
        public DateTime DnsTime; //Holds dns query start time
        //Holds Dns response information sent by internal dns servers
        public ConcurrentBag<byte[]> InternalDnsResponseInfo;
        //Holds Dns response information sent by external dns servers
        public ConcurrentBag<byte[]> ExternalDnsResponseInfo;
        public WsoUdpHeader WsoUdpHeaderInfo;   //Holds Wso header info sent by AT driver
        public WsoUdpIPv6Header WsoUdpIPv6HeaderInfo;   //Holds Wso header info sent by AT driver

        public DNSInfo(int transactionId, IPEndPoint localEndPoint, WsoUdpHeader wsoUdpHeaderInfo, int index)
        {
            TransactionId = transactionId;
            LocalEndPoint = localEndPoint;
            SentDns = false;
            TotalInternalDns = 0;
            TotalExternalDns = 0;
            Lock = new object();
            InternalDnsResponseInfo = new ConcurrentBag<byte[]>();
            ExternalDnsResponseInfo = new ConcurrentBag<byte[]>();
            WsoUdpHeaderInfo = wsoUdpHeaderInfo;
            Index = index;
            // Local time when the query started, for any later timeout or age check.
            DnsTime = DateTime.Now;
        }

        public DNSInfo(int transactionId, IPEndPoint localEndPoint, WsoUdpIPv6Header wsoUdpHeaderInfo, int index)
        {
            TransactionId = transactionId;
            LocalEndPoint = localEndPoint;
            SentDns = false;
            TotalInternalDns = 0;
            TotalExternalDns = 0;
            Lock = new object();
            InternalDnsResponseInfo = new ConcurrentBag<byte[]>();
            ExternalDnsResponseInfo = new ConcurrentBag<byte[]>();
            WsoUdpIPv6HeaderInfo = wsoUdpHeaderInfo;
            Index = index;
            DnsTime = DateTime.Now;
        }

        /// <summary>
        /// Used when no driver header is attached; both header fields stay unset.
        /// </summary>
        public DNSInfo(int transactionId, IPEndPoint localEndPoint)
        {
            TransactionId = transactionId;
            LocalEndPoint = localEndPoint;
            SentDns = false;
            TotalInternalDns = 0;
            TotalExternalDns = 0;
            Lock = new object();
            InternalDnsResponseInfo = new ConcurrentBag<byte[]>();
            ExternalDnsResponseInfo = new ConcurrentBag<byte[]>();
            DnsTime = DateTime.Now;
        }
    }
}
