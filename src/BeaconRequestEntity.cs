/*
 * Wraps BeaconPayload so the JSON body nests it under payLoad.
 */
namespace TunnelClient
{
    using Newtonsoft.Json;
    public class BeaconRequestEntity
    {
      
        [JsonProperty("payLoad")]
        public  BeaconPayload  Payload { get; set; }
    }
}
