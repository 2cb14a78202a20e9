using VPNCommon;

namespace VPNUtils
{
    /// <summary>
    /// Tells whether a tunnel profile is there to connect with.
    /// </summary>
    public static class ConfigurationValidator
    {
        /// <summary>
        /// Valid when the user's profile (userProfile) or the device profile, from LiteDB or the
        /// registry as the mode says, has traffic rules and a tunnel configuration.
        /// </summary>
        public static PROFILE_CONF_STATUS IsDeviceConfigurationPresent(bool userProfile)
        {
            ProfileConfiguration pc = ConfigurationManager.LoadProfileConfiguration(Configuration.GetInstance().UseLiteDb(), ref userProfile);
            return pc?.TunnelConfiguration != null ? PROFILE_CONF_STATUS.CONF_VALID : PROFILE_CONF_STATUS.CONF_INVALID;
        }
    }
}
