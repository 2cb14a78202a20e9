/*
 * Carries one intercepted flow's addresses, ports, process id and name, index and protocol as a
 * plain settable record; DnsCallbackData extends it with the raw DNS bytes.
 */
using System;
using VPNCommon;

namespace TunnelClient
{

    public class DriverCallbackData
    {
        /// <summary>
        /// Addresses stay as strings, and no setter validates or parses its value.
        /// </summary>
        private string destIp;
        private int destPort;
        private string srcIp;
        private int srcPort;
        private int pid;
        private int index;
        private VPN_PROTOCOL protocol;
        private string processName;

        public string DestIp { get => destIp; set => destIp = value; }
        public int DestPort { get => destPort; set => destPort = value; }
        public string SrcIp { get => srcIp; set => srcIp = value; }
        public int SrcPort { get => srcPort; set => srcPort = value; }
        public int Pid { get => pid; set => pid = value; }
        public int Index { get => index; set => index = value; }
        public VPN_PROTOCOL Protocol { get => protocol; set => protocol = value; }
        public string ProcessName { get => processName; set => processName = value; }
    }

}
