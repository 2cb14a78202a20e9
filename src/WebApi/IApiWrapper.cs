namespace TunnelClient.WebApi {
    using System.Net;
    using System.Net.Http;
    using System.Runtime;
    using System.Threading.Tasks;
    using VPNUtils;
    using static System.Net.Mime.MediaTypeNames;

    /// <summary>
    /// Wrapper interface for web requests.
    /// </summary>
    public interface IApiWrapper {
        /// <summary>
        /// Schedules an GET request.
        /// </summary>
        /// <param name="getUrl">The url to GET.</param>
        /// <param name="udid">Client UDID.</param>
        /// <param name="hmac">HMAC for signing the url.</param>
        /// <param name="bundleId">AppliCationID.</param>
        /// <param name="lanvaRenAuthToken">Auth Token.</param>
        /// <param name="canAddRequestBodyToSignature">Indicates inclusion of request body in hmac.</param>
        /// <param name="popNotificationForForbiddenResponse">Indicates if we have to retry if response is forbidden.</param>
        /// <param name="useDeviceServicesHeader">Indicates use of device service header.</param>
        /// <param name="useIfNoneMatchHeader">Indicates use of if none match for DC2 caching.</param>
        /// <param name="ifNoneMatchHeader">If None Match header value</param>
        /// <returns>HmacResponse.</returns>
        Task<HmacResponse> HmacGet(string getUrl, string udid, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool popNotificationForForbiddenResponse = false, bool useDeviceServicesHeader = false, bool useIfNoneMatchHeader = false, string ifNoneMatchHeader = "");

        /// <summary>
        /// Schedules an GET request.
        /// </summary>
        /// <param name="getUrl">The url to GET.</param>
        /// <param name="udid">Client UDID.</param>
        /// <param name="hmac">HMAC for signing the url.</param>
        /// <param name="bundleId">AppliCationID.</param>
        /// <param name="lanvaRenAuthToken">Auth Token.</param>
        /// <param name="canAddRequestBodyToSignature">Indicates inclusion of request body in hmac.</param>
        /// <param name="popNotificationForForbiddenResponse">Indicates if we have to retry if response is forbidden.</param>
        /// <param name="bUseDeviceServiceHeaders">Use Device Services Headers and headers for D2 Caching Support.</param>
        /// <returns>HmacResponse.</returns>
        HttpWebResponse HmacGetSync(string getUrl, string udid, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool popNotificationForForbiddenResponse = false, bool bUseDeviceServiceHeaders = false);

        /// <summary>
        /// Schedules a POST request.
        /// </summary>
        /// <param name="postUrl">The url to POST to.</param>
        /// <param name="udid">The Device UDID.</param>
        /// <param name="content">Request body.</param>
        /// <param name="hmac">The HMAC for the url and request body.</param>
        /// <param name="bundleId">The client app ID.</param>
        /// <param name="lanvaRenAuthToken">Auth Token.</param>
        /// <param name="canAddRequestBodyToSignature">Booolean flag whether the request body needs to be added to signature.</param>
        /// <returns>HmacResponse.</returns>
        /// <param name="popNotificationForForbiddenResponse">Indicates if we have to retry if response is forbidden.</param>
        /// <param name="useDeviceServicesHeader">Indicates use of device service header.</param>
        Task<HmacResponse> HmacPost(string postUrl, string udid, string content, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool popNotificationForForbiddenResponse = false, bool useDeviceServicesHeader = false);

        /// <summary>
        /// Schedules an HMAC request, when the content is in bytes.
        /// </summary>
        /// <param name="postUrl">The url to POST to.</param>
        /// <param name="udid">The Device UDID.</param>
        /// <param name="content">Request body.</param>
        /// <param name="hmac">The HMAC for the url and request body.</param>
        /// <param name="bundleId">The client app ID.</param>
        /// <param name="lanvaRenAuthToken">Auth Token.</param>
        /// <param name="canAddRequestBodyToSignature">Booolean flag whether the request body needs to be added to signature.</param>
		/// <param name="useDeviceServicesHeader">Indicates use of device service header.</param>
        /// <returns>HmacResponse.</returns>
        Task<HmacResponse> HmacPost(string postUrl, string udid, byte[] content, string hmac, string bundleId, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool useDeviceServicesHeader = false);

        /// <summary>
        /// Schedules an HTTP Post request.
        /// </summary>
        /// <param name="url">the url.</param>
        /// <param name="data">data to be posted.</param>
        /// <returns>the result of POST request.</returns>
        byte[] HttpPost(string url, byte[] data);
    }
}
