namespace TunnelClient.TunnelConfig {
    using VPNCommon;

    /// <summary>
    /// A common interface to load LiteDb configurations.
    /// </summary>
    public interface IConfigurationHelper {
        /// <summary>
        /// Loads configuration from liteDb database.
        /// </summary>
        /// <param name="userProfile">true, if user profile.</param>
        /// <returns>The loaded profile configuration.</returns>
        ProfileConfiguration LoadConfigurationFromLiteDb(bool userProfile);
    }
}
