/*
 * Handles the DNS side of a UDP flow: each reply arriving on the flow is parsed as a DNS message.
 * The parsed message and its raw bytes then go to the tunnel client's DNS handler, not to an
 * application socket. Shutdown requests are accepted as no-ops, and closing adds only a log line
 * to the base close.
 */
using System;
using VPNCommon;

namespace TunnelClient
{
    public class DNSFlow : AbstractFlow
    {
        public DNSFlow() : base(VPN_PROTOCOL.IPPROTO_UDP)
        {
        }

        public override String FlowKey
        {
            get
            {
                return String.Empty;
            }
        }

        public override void OnFlowConnectFailed()
        {
            Log.ErrorLog("FLOW#{0} DNS flow connection failed", Id);
        }

        public override VPN_RESULT SendResponseToApp(byte[] data)
        {
            try
            {
                // Parse failures appear as ArgumentException, which is logged and rethrown so the
                // caller still sees the failure; other exception types pass up unlogged.
                var res = DNS.Protocol.Response.FromArray(data);
                Log.DebugLog("FLOW#{0}*{1} Got DNS response", Id, res.Id);
                Log.DebugLog("FLOW#{0}*{1} Sending response back to application", Id, res.Id);
                TunnelClientInstance.DnsHandler.HandleInternalDNSResponse(res, data);
            }
            catch (ArgumentException ex)
            {
                Log.LogException(ex, "DNSFlow::SendResponseToApp");
                throw ex;
            }
            return VPN_RESULT.VPN_OK;
        }

        /// <summary>
        /// Both shutdown variants do nothing and report success, so a DNS flow never refuses a
        /// shutdown.
        /// </summary>
        public override VPN_RESULT ShutDown(FLOW_SHUTDOWN param)
        {
            return VPN_RESULT.VPN_OK;
        }

        public override VPN_RESULT ShutReadWrite(FLOW_SHUTDOWN param)
        {
            return VPN_RESULT.VPN_OK;
        }

        public override void CloseFlow()
        {
            base.CloseFlow();
            Log.DebugLog("FLOW#{0} DNS flow closed", Id);
        }
    }
}
