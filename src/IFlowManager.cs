/*
 * Contract for the component that creates, finds and closes flows, routes tunnel packets and
 * flow-control, shutdown and close messages to them, and reacts to tunnel connect and disconnect.
 */
namespace TunnelClient
{
    using VPNCommon;

    public interface IFlowManager
    {
        void SetUdpFlowTimeout(CustomConfiguration custConfig);

        void SetKrbLdapUdpFlowTimeout(CustomConfiguration custConfig);

        void OnTunnelDisconnected();

        int SendInternalDns(DNS.Protocol.Request request);

        void OnTunnelConnected();

        /// <summary>
        /// Decides on a new flow from its protocol, process, endpoints and destination domain, and
        /// returns a VPN_ACTION.
        /// </summary>
        VPN_ACTION NewFlow(
           VPN_PROTOCOL protocol,
           string processname,
           string friendlyName,
           string remoteaddress,
           int remoteport,
           string localAddress,
           int localPort,
           int index,
           string destinationDomain,
           string orignalSourceIP,
           uint processId);

        VPN_ACTION HandleDuplicateFlows(string localFlowMapKey, VPN_PROTOCOL protocol);

        /// <summary>
        /// try to find active flow by looking up the map of key -> flow. flow existence check happens separately.
        /// </summary>
        /// <param name="localFlowMapKey">key</param>
        /// <returns>flow</returns>
        IFlow FindFlow(string localFlowMapKey);

        /// <summary>
        /// Looks a flow up by numeric id, unlike the key-based overload above.
        /// </summary>
        IFlow FindFlow(int flowId, bool log);

        void ProcessResponse(byte[] response);

        void ProcessPacket(VPN_OP_CODE opCode, byte[] packet);

        void ProcessFlowControl(byte[] packet);

        void ProcessFlowShutdown(byte[] response);

        void ProcessFlowClose(byte[] response);

        void CloseFlow(IFlow flow);

        void SetClient(TCPFlow flow, ITcpConnection flowClient);
    }
}
