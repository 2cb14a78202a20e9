namespace TunnelClient
{
    /// <summary>
    /// Reasons a flow closed, split by which side ended it.
    /// </summary>
    public enum Flow_Closed
    {
        FLOW_CLOSED_HOST_DISCONNECTED,
        FLOW_CLOSED_HOST_NETWORK_ERROR,  // we got error while writing packet back to application
        FLOW_CLOSED_BY_CLIENT,
        FLOW_CLOSED_SERVER_DISCONNECTED,
        FLOW_CLOSED_SERVER_NETWORK_ERROR,
        FLOW_CLOSED_BACK_END_DISCONNECTED,
        /// <summary>
        /// The server closed the flow because of access policy.
        /// </summary>
        FLOW_CLOSED_BY_SERVER_ZTNA_POLICY,
    }
}
