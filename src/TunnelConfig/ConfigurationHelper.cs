/*
 * Loads the active tunnel configuration from the LiteDB store and turns it into a profile
 * configuration. The stored entity holds the settings as JSON. That JSON is parsed into a
 * TunnelPaylodRoot, then passed with the entity's device UDID to JsonToXMLProfileAdapter. A
 * missing entity and any exception both end in null, so callers must check for it.
 */
namespace TunnelClient.TunnelConfig
{
    using System;
    using Newtonsoft.Json;
    using global::TunnelClient.Storage.DBHelper;
    using VPNCommon;

    /// <summary>
    /// implementation of configurationhelper interface
    /// </summary>
    public class ConfigurationHelper : IConfigurationHelper
    {
        private readonly LiteDbHelper liteDbHelper;
        private static readonly Log4Net Logger = Log4Net.GetLogger();

        public ConfigurationHelper()
        {
            // Uses the shared LiteDbHelper.Instance rather than creating a helper of its own.
            liteDbHelper = LiteDbHelper.Instance;
        }

        /// <summary>
        /// Read from the database tunnel configuration 
        /// </summary>
        /// <returns>ProfileConfiguration object with the tunnel configuration</returns>
        public VPNCommon.ProfileConfiguration LoadConfigurationFromLiteDb(bool userProfile)
        {
            try
            {
                Logger.DebugLog("LoadConfigurationFromLiteDb started.");

                Configuration config = Configuration.GetInstance();
                var tunnelConfig = liteDbHelper.GetActiveTunnelConfigEntityByUserProfile(userProfile);

                if (tunnelConfig == null)
                {
                    Logger.DebugLog("Litedb returned null tunnelConfig.");
                    return null;
                }

                var root = JsonConvert.DeserializeObject<global::TunnelClient.Entity.TunnelPaylodRoot>(tunnelConfig.TunnelConfigJson);

                // We have to pass this udid to xmlClientconfiguration since it contains device id field
                var srcProfileConfiguration = global::TunnelClient.Entity.JsonToXMLProfileAdapter.GetProfileXMLFromTunnelPayload(root, tunnelConfig.DeviceUdid);

                Logger.DebugLog("LoadConfigurationFromLiteDb completed.");
                return srcProfileConfiguration;
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup, the JSON parse or the conversion are logged and not
                // rethrown.
                Logger.LogException(ex, "LoadConfigurationFromLiteDb");
                return null;
            }
        }

    }
}
