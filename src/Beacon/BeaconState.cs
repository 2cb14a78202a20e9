namespace TunnelClient.Beacon {
    /// <summary>
    /// Indicates the state of SSE.
    /// </summary>
    public enum BeaconState {
        /// <summary>
        /// state unknown.
        /// </summary>
        Unknown = 0,


        /// <summary>
        /// connection attempt ongoing
        /// </summary>
        InProgress,

        /// <summary>
        /// retrying connection after unsuccessful attempt, but etn terminal condition encountered yet.
        /// </summary>
        Retrying,

        /// <summary>
        /// connection failed.
        /// </summary>
        ConnectionFailed,

        /// <summary>
        /// Terminal conditing came up.
        /// </summary>
        Error,

        /// <summary>
        /// connection succesful
        /// </summary>
        Success,

        /// <summary>
        /// describes a connection failure.
        /// </summary>
        FirstTerminal = ConnectionFailed,
    }
}
