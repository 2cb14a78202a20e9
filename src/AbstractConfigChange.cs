using System;
using VPNCommon;

namespace TunnelClient
{
    /// <summary>
    /// Base class for different configuration change handler
    /// </summary>
    public abstract class AbstractConfigChange : IConfigChange, IDisposable
    {
        /// <summary>
        /// Registration happens in the base constructor, so a handler is registered before the
        /// derived constructor body has run.
        /// </summary>
        public AbstractConfigChange()
        {
            ConfigurationManager.RegisterConfigurationHandler(this);
        }

        /// <summary>
        /// Called on Configuration change
        /// </summary>
        /// <param name="pc"></param>
        /// <returns>Final Tunnel Error Result</returns>
        public abstract TUNNEL_STATE OnConfigChanged(ProfileConfiguration pc);

        /// <summary>
        /// Cleanup and unregister handler
        /// </summary>
        public void Dispose()
        {
            // Dispose only unregisters; a handler that is never disposed stays registered with
            // ConfigurationManager.
            ConfigurationManager.UnRegisterConfigurationHandler(this);
        }
    }
}
