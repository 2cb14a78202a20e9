namespace TunnelClient {
    using VPNCommon;

    /// <summary>
    /// VpnUpstream connection-oriented interface.
    /// </summary>
    public interface IVpnUpstream {
        /// <summary>
        /// Called by TAP force-tunnel to send traffic to NPS.
        /// </summary>
        /// <param name="opCode">Opcode of the packet.</param>
        /// <param name="data">Packet data.</param>
        /// <param name="flow">Flow associated with the packet (if any).</param>
        /// <param name="highPriority">Packet to be treated as high priority or not.</param>
        void ProcessUpstreamPacket(VPN_OP_CODE opCode, byte[] data, IFlow flow = null, bool highPriority = false);

        /// <summary>
        /// Called when SSL channel is up.
        /// </summary>
        void OnSslConnected();
    }
}
