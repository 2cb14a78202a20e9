namespace TunnelClient
{
    /// <summary>
    /// The IPv6 form of WsoUdpHeader. A class, so both addresses exist as 16-byte arrays as soon as
    /// it is made and a header can be read into them.
    /// </summary>
    public class WsoUdpIPv6Header
    {
        private byte[] dstAddress = new byte[16];
        private uint dstPort;
        private byte[] srcAddress = new byte[16];
        private uint processId;
        private uint srcPort;
        public uint ProcessId { get => processId; set => processId = value; }
        public byte[] SrcAddress { get => srcAddress; set => srcAddress = value; }
        public byte[] DstAddress { get => dstAddress; set => dstAddress = value; }
        public uint DestPort { get => dstPort; set => dstPort = value; }
        public uint SrcPort { get => srcPort; set => srcPort = value; }
    }
}
