/*
 * Sends packets to the server through the NativeGo layer instead of a managed SSL client. It
 * carries control traffic only. When the send fails, it calls the onError callback that the owner
 * supplied.
 */
using System;
using VPNCommon;

namespace TunnelClient
{
    public class NativeVpnUpstream : IVpnUpstream
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        private readonly Action onError;

        public NativeVpnUpstream(Action onError)
        {
            this.onError = onError;
        }

        public void ProcessUpstreamPacket(VPN_OP_CODE opCode, byte[] data, IFlow flow = null, bool highPriority = false)
        {
            Log.DebugLog("FLOW#{0} NativeVpnUpStream sending {1} len:{2}", flow?.Id ?? 0, opCode, data.Length);
            // A flow marks flow traffic, which this path refuses. The opcode itself is only logged
            // and never checked.
            if (flow != null)
                throw new ArgumentException("native vpn upstream should only send control packets");

            if (!NativeGo.SendPacketToServer(data))
            {
                Log.DebugLog("Session not connected tear down the tunnel");
                onError();
            }
        }

        public void OnSslConnected()
        {
        }
    }
}
