/*
 * Exposes the static TunnelHmacApiHelper calls through the IApiWrapper interface. Each HMAC method
 * passes its arguments through in the same order. The string POST first encodes its body as UTF-8,
 * and the byte-array POST fills the notification flag with false. HttpPost is the only method that
 * skips the helper: it sends an unsigned request with a WebClient.
 */
namespace TunnelClient.WebApi
{
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// IApiWrapper over TunnelHmacApiHelper, which signs each request (TunnelWebClient) and sends it.
    /// </summary>
    public class ApiWrapper : IApiWrapper
    {
        /// <summary>
        /// The If-None-Match pair exists only on this asynchronous GET; the synchronous GET below
        /// has no such parameters.
        /// </summary>
        public Task<HmacResponse> HmacGet(string getUrl, string udid, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool popNotificationForForbiddenResponse = false, bool useDeviceServicesHeader = false, bool useIfNoneMatchHeader = false, string ifNoneMatchHeader = "")
        {
            return TunnelHmacApiHelper.HmacGet(getUrl, udid, hmac, bundleId, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, useDeviceServicesHeader, useIfNoneMatchHeader, ifNoneMatchHeader);
        }

        /// <summary>
        /// Blocks until the reply arrives and hands back the raw HttpWebResponse rather than an
        /// HmacResponse.
        /// </summary>
        public HttpWebResponse HmacGetSync(string getUrl, string udid, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool popNotificationForForbiddenResponse = false, bool bUseDeviceServiceHeaders = false)
        {
            return TunnelHmacApiHelper.HmacGetSync(getUrl, udid, hmac, bundleId, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServiceHeaders);
        }

        /// <summary>
        /// The body goes out as UTF-8.
        /// </summary>
        public Task<HmacResponse> HmacPost(string postUrl, string udid, string content, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool popNotificationForForbiddenResponse = false, bool useDeviceServicesHeader = false)
        {
            return TunnelHmacApiHelper.HmacPost(postUrl, udid, Encoding.UTF8.GetBytes(content), hmac, bundleId, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, useDeviceServicesHeader);
        }

        /// <summary>
        /// This overload has no popNotificationForForbiddenResponse parameter, so the call below
        /// puts false in that position.
        /// </summary>
        public Task<HmacResponse> HmacPost(string postUrl, string udid, byte[] content, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool useDeviceServicesHeader = false)
        {
            return TunnelHmacApiHelper.HmacPost(postUrl, udid, content, hmac, bundleId, lanvaRenAuthToken, canAddRequestBodyToSignature, false, useDeviceServicesHeader);
        }

        /// <summary>
        /// Plain unsigned POST; returns the reply body.
        /// </summary>
        public byte[] HttpPost(string url, byte[] data)
        {
            // A new WebClient is made for each call and disposed by the using block, whether
            // UploadData returns or throws.
            using (var client = new WebClient())
            {
                // UploadData without a method argument sends a POST and returns the response body
                // bytes; a non-success status comes back as a WebException.
                return client.UploadData(url, data);
            }
        }
    }
}
