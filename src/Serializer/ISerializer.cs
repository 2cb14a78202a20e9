namespace TunnelClient.Serializer {
    using global::VPNUtils;
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Serializer interface.
    /// </summary>
    public interface ISerializer {
        /// <summary>
        /// Converts string representation of a type to it instance.
        /// </summary>
        /// <typeparam name="T">Class to deserialize to.</typeparam>
        /// <param name="json">the JSON string to deserialize.</param>
        /// <returns>Object of requested class.</returns>
        T Deserialize<T>(string json, JsonSerializerSettings settings = null);

        /// <summary>
        /// Serializes an object as string.
        /// </summary>
        /// <typeparam name="T">Class to be serialized.</typeparam>
        /// <param name="value">The type of object to serialize.</param>
        /// <returns>String.</returns>
        string Serialize<T>(T value, JsonSerializerSettings settings = null);
    }
}
