using System.Collections.Generic;

namespace TunnelClient.WebApi
{
    /// <summary>
    /// Result of a signed call: the reply JSON or a status word ("Unauthorized", "NotModified", ...),
    /// whether it succeeded, and the reply headers the caller asked to keep (the ETag).
    /// </summary>
    public class HmacResponse
    {
        public HmacResponse(string response, bool success)
        {
            Response = response;
            Success = success;
            ResponseHeaders = new Dictionary<string, string>();
        }

        public HmacResponse(string response, bool success, string headerName, string headerValue) : this(response, success)
        {
            ResponseHeaders[headerName] = headerValue;
        }

        public string Response { get; }

        public bool Success { get; }

        public IDictionary<string, string> ResponseHeaders { get; }
    }
}
