namespace TunnelClient.Serializer
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class to implement serialization
    /// </summary>
    public class JsonSerializer : ISerializer
    {
        /// <summary>
        /// Serializes an object
        /// </summary>
        /// <param name="value">The object to serialize</param>
        /// <param name="settings">The specific JSON serialization settings</param>
        /// <typeparam name="T">The type of object</typeparam>
        /// <returns>A JSON string</returns>
        public string Serialize<T>(T value, JsonSerializerSettings settings = null)
        {
            // With no settings given, output is indented and null members are left out; any
            // settings passed in replace both defaults.
            return settings != null ? JsonConvert.SerializeObject(value, settings) : JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Deserializes an object
        /// </summary>
        /// <typeparam name="T">The type of object</typeparam>
        /// <param name="json">The json string to deserialize</param>
        /// <param name="settings">Settings for JSON deserialization</param>
        /// <returns>A deserialized object</returns>
        public T Deserialize<T>(string json, JsonSerializerSettings settings = null)
        {
            // Without settings, Json.NET's default settings are used for deserialization.
            return settings != null ? JsonConvert.DeserializeObject<T>(json, settings) : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
