namespace VPNCommon
{
    /// <summary>
    /// Values of the callout driver's interface (ClientRunTime.dll).
    /// </summary>
    public static class ClientRunTime
    {
        /// <summary>
        /// What the driver does with a connection or a held packet.
        /// </summary>
        public enum FlowAction
        {
            Bypass = 0,
            Block = 1,
            Redirect = 2,
        }

        /// <summary>
        /// IP protocol numbers.
        /// </summary>
        public enum ProtocolType
        {
            UDP = 17,
        }
    }
}
