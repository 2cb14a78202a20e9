namespace TunnelClient.DRANERIOClient {
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using VPNUtils;

    /// <summary>
    /// IHttpClientHandler interface creates a http client to connect to the server.
    /// </summary>
    public interface IHttpClientHandler {
        /// <summary>
        /// Gets httpClient instance for connecting to the server.
        /// </summary>
        HttpClient Client { get; }

        /// <summary>
        /// Asynchronous send.
        /// </summary>
        /// <param name="message">HttpRequestMessage.</param>
        /// <returns>HttpResponseMessage.</returns>
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage message);
    }
}
