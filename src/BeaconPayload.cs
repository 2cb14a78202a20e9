/*
 * Device description sent as the check-in payload. Each JsonProperty fixes the JSON field name to
 * the same spelling as the property. TransactionIdentifier is serialized as a Guid string.
 */
using System;

namespace TunnelClient
{
    using Newtonsoft.Json;
    public class BeaconPayload
    {
        [JsonProperty("AgentVersion")]
        public string AgentVersion { get; set; }

        [JsonProperty("BundleId")]
        public string BundleId { get; set; }

        [JsonProperty("DeviceIdentifier")]
        public string DeviceIdentifier { get; set; }

        [JsonProperty("DeviceType")]
        public int DeviceType { get; set; }

        [JsonProperty("FriendlyName")]
        public string FriendlyName { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("OsVersion")]
        public string OsVersion { get; set; }

        [JsonProperty("Model")]
        public string Model { get; set; }

        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Set to a fresh Guid for every request that SendBeacon builds.
        /// </summary>
        [JsonProperty("TransactionIdentifier")]
        public Guid TransactionIdentifier { get; set; }
    }
}
