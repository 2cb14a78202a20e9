/*
 * Sends packets to the server over the SSL client once it is connected, for a fixed set of opcodes
 * only. OnSslConnected sets isSslConnected, and the first failed send clears it before onError
 * runs. Until OnSslConnected is called again, later packets are dropped with a log line.
 */
using System;
using VPNCommon;

namespace TunnelClient
{
    public class VpnUpstream : IVpnUpstream
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        private readonly ISslClient sslClient;
        private readonly Action onError;
        private bool isSslConnected;

        public VpnUpstream(ISslClient sslClient, Action onError)
        {
            this.sslClient = sslClient;
            this.onError = onError;
        }

        public void ProcessUpstreamPacket(VPN_OP_CODE opCode, byte[] data, IFlow flow = null, bool highPriority = false)
        {
            // data must not be null, because its length is read for logging.
            Log.DebugLog("FLOW#{0} VpnUpStream sending {1} len:{2}", flow?.Id ?? 0, opCode, data.Length);
            switch (opCode)
            {
                case VPN_OP_CODE.SAML_SSO:
                case VPN_OP_CODE.SOCKS5_UDP_PACKET_RETRANSMIT_ACK:
                case VPN_OP_CODE.SOCKS5_UDP_PACKET_FORWARD:
                case VPN_OP_CODE.CONNECTION_LESS_PACKET_FORWARD:
                case VPN_OP_CODE.MA_FAIL_OVER:
                case VPN_OP_CODE.JWT_REQUEST:
                case VPN_OP_CODE.DTLS_HANDSHAKE:
                    if(isSslConnected)
                    {
                        // Any result other than SESSION_SERVER_OK counts as a broken session. The
                        // flag is cleared before onError, so any call made from within onError is
                        // dropped rather than sent.
                        var result = sslClient.Send(flow, data, highPriority);
                        if(result != VPN_RESULT.SESSION_SERVER_OK)
                        {
                            Log.DebugLog("Session not connected tear down the tunnel");
                            isSslConnected = false;
                            onError();
                        }
                    }
                    else
                        Log.DebugLog("Session tearing down or not connected yet.");

                    break;

                default:
                    Log.DebugLog("Unknown Upstream Packet.");
                    break;
            }
        }

        public void OnSslConnected()
        {
            Log.DebugLog("VpnUpstream::OnSslConnected");
            isSslConnected = true;
        }
    }
}
