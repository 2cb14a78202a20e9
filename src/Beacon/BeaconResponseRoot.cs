/*
 * Wraps the beacon payload under the JSON key "D".
 */
using Newtonsoft.Json;

namespace TunnelClient.Beacon
{
    public class BeaconResponseRoot
    {
        [JsonProperty("D")]
        public BeaconResponsePayload d { get; set; }
    }
}
