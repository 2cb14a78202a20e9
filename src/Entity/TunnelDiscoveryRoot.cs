using System.Collections.Generic;

namespace TunnelClient.Entity
{
    /// <summary>
    /// Reply of the STC discovery url: {"endpoints":[{"value":[{"endpoint":"path"}]}]}. The endpoint
    /// path is relative to the server and has no leading slash.
    /// </summary>
    public class TunnelDiscoveryRoot
    {
        public List<DiscoveryEndpoint> endpoints { get; set; }
    }

    public class DiscoveryEndpoint
    {
        public List<DiscoveryEndpointValue> value { get; set; }
    }

    public class DiscoveryEndpointValue
    {
        public string endpoint { get; set; }
    }

    /// <summary>
    /// One tunnel profile from the registry (a sub key of the tunnel key named by its uuid).
    /// </summary>
    public class ProfileEndpointDetailModel
    {
        public string ProfileUuid { get; set; }
        public string FriendlyName { get; set; }
        public string TunnelConfigurationSyncEndpointUrl { get; set; }
        public bool IsDefaultTunnelProfile { get; set; }
    }
}
