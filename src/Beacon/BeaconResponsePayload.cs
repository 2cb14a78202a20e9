/*
 * Describes the JSON body of a beacon response and gives generic helpers that turn objects into
 * JSON bytes or streams and back. The JsonProperty attributes on the payload are read by
 * Newtonsoft.Json. The Json helpers use DataContractJsonSerializer instead, which does not read
 * those attributes. The byte-array helpers wrap the data in a MemoryStream and delegate to the
 * stream overloads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TunnelClient.Beacon
{
    public class BeaconResponsePayload
    {
        [JsonProperty("__type")]
        public string Type { get; set; }
        [JsonProperty("TransactionIdentifier")]
        public string TransactionIdentifier { get; set; }
        [JsonProperty("AgentSenttingPayload")]
        public List<int> AgentSenttingPayload { get; set; }
        [JsonProperty("ConsoleMessages")]
        public List<object> ConsoleMessages { get; set; }
        [JsonProperty("ExecutionRequests")]
        public object ExecutionRequests { get; set; }
        [JsonProperty("Status")]
        public int Status { get; set; }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static class Json
    {
        public static void Serialize<T>(T obj, System.IO.Stream stream)
        {
            System.Runtime.Serialization.Json.DataContractJsonSerializer s =
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
            s.WriteObject(stream, obj);
        }

        public static byte[] Serialize<T>(T obj)
        {
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                Serialize(obj, memoryStream);
                // ToArray copies the written bytes out before the using block disposes the stream.
                return memoryStream.ToArray();
            }
        }

        public static T Deserialize<T>(System.IO.Stream jsonStream)
        {
            System.Runtime.Serialization.Json.DataContractJsonSerializer s =
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
            return (T)s.ReadObject(jsonStream);
        }

        public static T Deserialize<T>(byte[] json)
        {
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(json))
            {
                // The stream is disposed only after ReadObject has built the whole object.
                return Deserialize<T>(memoryStream);
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class JsonResponseMessage<T>
    {
        private T d;
        public T D
        {
            get
            {
                return d;
            }
            set
            {
                d = value;
            }
        }
    }
}
