/*
 * Creates a flow for a protocol, optionally flagged as a DNS flow.
 */
namespace TunnelClient
{
    using VPNCommon;

    public interface IFlowFactory
    {
        IFlow CreateFlow(VPN_PROTOCOL protocol, bool isDnsFlow = false);
    }
}
