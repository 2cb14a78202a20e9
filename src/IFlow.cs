/*
 * Contract for one tunnelled flow, identified by an int id and a string key. It has readiness
 * flags and separate pause and resume controls for the upstream and app-stream directions.
 */
namespace TunnelClient
{
    using VPNCommon;

    public interface IFlow
    {
        int Id { get; }

        string FlowKey { get; }

        VPN_PROTOCOL Protocol { get; }

        bool FlowUpStreamReady { get; }

        bool FlowAppStreamReady { get; }

        bool IsFlowConnected { get; }

        bool IsFlowClosed { get; }

        bool IsFlowInit { get; }

        /// <summary>
        /// Carries the flow's process details, the remote and local endpoints, the original source
        /// IP and the remote host name.
        /// </summary>
        void Init(
            int id,
            string process,
            string friendlyName,
            string remoteAddress,
            int remotePort,
            string localAddress,
            int localPort,
            string originSourceIP,
            string remoteHostName,
            uint processId);

        VPN_RESULT SendResponseToApp(byte[] data);

        VPN_RESULT ConnectFlow();

        void OnFlowConnected();

        void OnFlowConnectFailed();

        /// <summary>
        /// highPriority defaults to false when omitted.
        /// </summary>
        VPN_RESULT SendDataToServer(byte[] data, bool highPriority = false);

        VPN_RESULT ShutDown(FLOW_SHUTDOWN param);

        VPN_RESULT ShutReadWrite(FLOW_SHUTDOWN param);

        void OnFlowTimeOut();

        void CloseFlow();

        void PauseFlowUpstream();

        void ResumeFlowUpstream();

        void PauseFlowAppStream();

        void ResumeFlowAppStream();

        void ProcessSocksResponse(byte[] packet);
    }
}
