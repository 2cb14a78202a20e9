namespace TunnelClient {
    using RestSharp;
    using VPNCommon;

    /// <summary>
    /// Interface providing the x509 certificate with tunnel configuration.
    /// </summary>
    public interface ITunnelConfigProvider   {
        /// <summary>
        /// Called to initialize the context.
        /// </summary>
        void Init();

        /// <summary>
        /// Called to deinitialize the context.
        /// </summary>
        void Quit();

        /// <summary>
        /// Gets and returns the TunnelConfigState.
        /// </summary>
        /// <returns>TunnelConfigState.</returns>
        TUNNEL_CONFIG_STATE GetTunnelConfigState();

        /// <summary>
        /// Starts the process of fetching and parsing the tunnel settings.
        /// </summary>
        /// <returns>It returns the state of the fetching process.</returns>
        TUNNEL_CONFIG_STATE StartConfigFetch();

        /// <summary>
        /// Schedules the timer and returns true, if config fetch timer needs to be updated.
        /// </summary>
        /// <param name="useDefaultTime"> Use default time.</param>
        /// <returns>It returns true. if config fetch timer needs to be updated.</returns>
        bool ScheduleSyncTimer(bool useDefaultTime = false);
    }
}
