/*
 * Wraps one HttpClient for the DRANERIO poll, exposes it for header and timeout setup, and turns
 * any send exception into a logged null result.
 */
namespace TunnelClient.DRANERIOClient
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class HttpClientHandler : IHttpClientHandler
    {
        private static HttpClient client;

        public HttpClientHandler()
        {
            client = new HttpClient();

            this.Client = client;
        }

        public HttpClient Client { get; }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message)
        {
            try
            {
                return await client.SendAsync(message).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                VPNCommon.Log4Net.GetLogger().LogException(ex, "SendAsync");
                // Callers must treat null as a failure; DranerioClientHandler turns it into an
                // exception.
                return null;
            }
        }
    }
}
