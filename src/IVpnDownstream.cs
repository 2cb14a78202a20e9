namespace TunnelClient {
    using System;
    using VPNCommon;

    /// <summary>
    /// VpnDownstream Connection-oriented interface.
    /// </summary>
    public interface IVpnDownstream {
        /// <summary>
        /// Registers the callbacks to be called when data is sent on a opcode.
        /// </summary>
        /// <param name="opCode">Opcode to be intercepted.</param>
        /// <param name="handler">Callback to be called for that opcode.</param>
        void RegisterOpCodeHandler(VPN_OP_CODE opCode, Action<VPN_OP_CODE, byte[]> handler);

        /// <summary>
        /// Called to notify that SSL channel is up.
        /// </summary>
        void OnSslConnected();
    }
}
