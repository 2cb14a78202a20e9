namespace TunnelClient.WebApi
{
    using System;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Newtonsoft.Json.Linq;
    using VPNCommon;
    using HttpMethod = System.Net.Http.HttpMethod;
    using HttpStatusCode = System.Net.HttpStatusCode;

    /// <summary>
    /// This class contains methods which are required to sign any request and then send the request to API server
    /// </summary>
    public class TunnelHmacApiHelper
    {
        /// <summary>
        /// Instance of the logger class
        /// </summary>
        private static readonly Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// A flag to track if the call has been made to handle forbidden response; it holds only
        /// for the retry of the request that set it
        /// </summary>
        private static readonly AsyncLocal<bool> forbiddenCalled = new AsyncLocal<bool>();

        /// <summary>
        /// Sends an HMAC get request
        /// </summary>
        /// <param name="getUrl">string to pass</param>
        /// <param name="udid">the device uid to pass in get</param>
        /// <param name="hmac">the hmac string that will be used to sign the request</param>
        /// <param name="bundleId">the bundle id to pass in get</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification on forbidden error response</param>
        /// <param name="bUseDeviceServiceHeaders">Determines whether use AWDeviceServices headers to call Win10E/Win10L APIs</param>
        /// <param name="useIfNoneMatchHeader">Determines whether to send the If-None-Match header</param>
        /// <param name="ifNoneMatchHeader">The If-None-Match header value</param>
        /// <returns>returns the json string returned from the api server</returns>
        public static Task<HmacResponse> HmacGet(string getUrl, string udid, string hmac, string bundleId,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServiceHeaders = false,
            bool useIfNoneMatchHeader = false, 
            string ifNoneMatchHeader = "")
        {
            // MinValue here is a sentinel: HmacDate in TunnelWebClient replaces it with
            // DateTime.UtcNow when the request is built, so device-services calls are dated at
            // signing time rather than at this line.
            DateTime serverDateTime = bUseDeviceServiceHeaders ? DateTime.MinValue : DateTime.UtcNow;
            // A GET always goes out with an empty body array, so nothing is written to the request
            // stream and the body hash in the signature is empty.
            return HmacHttpCall(HttpMethod.Get, getUrl, udid, new byte[0], hmac, bundleId, serverDateTime, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServiceHeaders, useIfNoneMatchHeader, ifNoneMatchHeader);
        }

        /// <summary>
        /// Sends an HMAC POST request
        /// </summary>
        /// <param name="postUrl">the url to send the post request to</param>
        /// <param name="udid">the device udid to pass in the request</param>
        /// <param name="contentBytes">the objects in bytes which is to be passed in body of the request</param>
        /// <param name="hmac">the hmac string that will be used to sign the request</param>
        /// <param name="bundleId">the bundle id to pass in the request</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification on forbidden error response</param>
        /// <param name="bUseDeviceServiceHeaders">whether to be DeviceServices call or intune group</param>
        /// <returns>returns the json string returned from the api server</returns>        
        public static Task<HmacResponse> HmacPost(string postUrl, string udid, byte[] contentBytes, string hmac, string bundleId,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServiceHeaders = false)
        {
            // Same date rule as HmacGet: MinValue makes the signer take the current UTC time
            // itself.
            DateTime serverDateTime = bUseDeviceServiceHeaders ? DateTime.MinValue : DateTime.UtcNow;
            return HmacHttpCall(HttpMethod.Post, postUrl, udid, contentBytes, hmac, bundleId, serverDateTime, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServiceHeaders);
        }

        /// <summary>
        /// Sends an HMAC GET request synchronously
        /// </summary>
        /// <param name="getUrl">the url to send the get request to</param>
        /// <param name="udid">the udid to be passed in the request</param>
        /// <param name="hmac">the hmac string that will be used to sign the request</param>
        /// <param name="bundleId">the bundle id to pass in the request</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification on forbidden error response</param>
        /// <param name="bUseDeviceServiceHeaders">whether to be DeviceServices call or intune group</param>
        /// <returns>returns the HttpWebResponse</returns>
        public static HttpWebResponse HmacGetSync(string getUrl, string udid, string hmac, string bundleId,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServiceHeaders = false)
        {
            // Unlike HmacGet, this path never retries on 403 and returns null on any failure, so
            // callers must check for null.
            DateTime serverDateTime = bUseDeviceServiceHeaders ? DateTime.MinValue : DateTime.UtcNow;
            return HmacHttpSync(HttpMethod.Get, getUrl, udid, new byte[0], hmac, bundleId, serverDateTime, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServiceHeaders);
        }

        /// <summary>
        /// Sends an HMAC POST request synchronuos.
        /// </summary>
        /// <param name="postUrl">the url to send the post request to</param>
        /// <param name="udid">the device uid to pass in the request</param>
        /// <param name="contentBytes">the objects in bytes which is to be passed in body of the request</param>
        /// <param name="hmac">the hmac string that will be used to sign the request</param>
        /// <param name="bundleId">the bundle id to pass in the request</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification on forbidden error response</param>
        /// <param name="bUseDeviceServiceHeaders">whether to be DeviceServices call or intune group</param>
        /// <returns>returns the HttpWebResponse</returns>   
        public static HttpWebResponse HmacPostSynch(string postUrl, string udid, byte[] contentBytes, string hmac, string bundleId,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServiceHeaders = false)
        {
            // Returns null when the call throws, including for HTTP error statuses, because
            // HmacHttpSync swallows every exception.
            DateTime serverDateTime = bUseDeviceServiceHeaders ? DateTime.MinValue : DateTime.UtcNow;
            return HmacHttpSync(HttpMethod.Post, postUrl, udid, contentBytes, hmac, bundleId, serverDateTime, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServiceHeaders);
        }

        /// <summary>
        /// Check whether server upgrade has happen
        /// </summary>
        /// <param name="serverVersion">new server version</param>
        /// <param name="oldServerVersion">old server version</param>
        /// <returns>true if server has been upgreaded</returns>
        public static bool IsServerUpgrade(string serverVersion, string oldServerVersion)
        {
            // Versions are compared as plain ordinal strings, not numerically, so "10.0" sorts
            // below "9.0" and would not count as an upgrade.
            if (string.CompareOrdinal(serverVersion, oldServerVersion) < 0)
            {
                return false;
            }

            // Equal versions mean no upgrade; only an ordinal-greater new version returns true.
            if (string.CompareOrdinal(oldServerVersion, serverVersion) == 0)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Sends request synchornusly.
        /// </summary>
        /// <param name="postUrl">the url to send the post request to</param>
        /// <param name="content">the objects in string which is to be passed in body of the request</param>
        /// <returns>string containing the response</returns>
        public static string PostRequestSynchronous(string postUrl, string content)
        {
            // Stays empty only if the reply body is empty; every failure is rethrown, not returned
            // as an empty string.
            string responseData = string.Empty;
            try
            {
                WebRequest request = WebRequest.Create(postUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] byteArray = Encoding.UTF8.GetBytes(content);
                request.ContentLength = byteArray.Length;

                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);

                WebResponse response = request.GetResponse();
                // The version header value is read into a local that is not used further, so this
                // block has no effect on the result.
                if (response.Headers["x-aw-version"] != null && response.Headers["x-aw-version"].Length > 0)
                {
                    string serverVersion = response.Headers["x-aw-version"];
                }
                Stream datastream = response.GetResponseStream();
                StreamReader reader = new StreamReader(datastream);
                responseData = reader.ReadToEnd();
                datastream.Dispose();
                reader.Dispose();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "PostRequestSynchronous");
                // Rethrowing with "throw ex" resets the stack trace to this method; the full trace
                // is only in the log written just above.
                throw ex;
            }

            return responseData;
        }

        /// <summary>
        /// Sends request synchornusly.
        /// </summary>
        /// <param name="getUrl">the url to send the get request to</param>
        /// <param name="content">the objects in string which is to be passed in body of the request</param>
        /// <returns>string containing the response</returns>        
        public static string GetRequestSynchronous(string getUrl, string content)
        {
            string responseData = string.Empty;
            try
            {
                // A GET carries no body, so the content string is not sent.
                WebRequest request = WebRequest.Create(getUrl);
                request.Method = "GET";
                request.ContentType = "application/json";

                WebResponse response = request.GetResponse();
                Stream datastream = response.GetResponseStream();
                StreamReader reader = new StreamReader(datastream);
                responseData = reader.ReadToEnd();
                datastream.Dispose();
                reader.Dispose();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetRequestSynchronous");
                throw ex;
            }

            return responseData;
        }

        /// <summary>
        /// HMAC Http call
        /// </summary>
        /// <param name="method">The HTTP Method to use</param>
        /// <param name="url">The API endpoint</param>
        /// <param name="udid">device udid</param>
        /// <param name="contentBytes">The contents to POST in byte array format</param>
        /// <param name="hmac">The HMAC secret</param>
        /// <param name="bundleId">The caller's bundle ID</param>
        /// <param name="serverDateTime">The current server DateTime</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification on forbidden error response</param>
        /// <param name="bUseDeviceServiceHeaders">whether to be DeviceServices call or intune group</param>
        /// <returns>returns string containing the response of the request</returns>
        private static async Task<HmacResponse> HmacHttpCall(HttpMethod method, string url, string udid, byte[] contentBytes, string hmac, string bundleId, DateTime serverDateTime,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServiceHeaders = false,
            bool useIfNoneMatchHeader = false, string ifNoneMatchHeader = "")
        {
            // The URL is traced before validation so that unsupported-method failures can still be
            // matched to a request.
            Log.TraceLog("HmacHttpCall url: {0}", url);

            // Only GET and POST can be signed and sent; any other verb throws before a request is
            // built, outside the try block.
            if (method != HttpMethod.Post && method != HttpMethod.Get)
            {
                Log.ErrorLog("HmacHttpCall unsupported method url: {0}", url);
                throw new NotImplementedException(string.Format("Hmac call for method {0} is not supported", method));
            }

            try
            {
                string result;
                byte[] bytehmac;
                bytehmac = Encoding.UTF8.GetBytes(hmac);

                // The constructor signs the request, so the date, body and headers must all be
                // final here; changing any of them afterwards would invalidate the signature.
                var webClient = new TunnelWebClient(new Uri(url), method.ToString(), udid, bytehmac, "application/json", contentBytes, bundleId, serverDateTime, bUseDeviceServiceHeaders, lanvaRenAuthToken, canAddRequestBodyToSignature, useIfNoneMatchHeader, ifNoneMatchHeader);
                webClient.MWebRequest.Method = method.ToString();
                // Device-services calls sign a fixed JSON content type, so the header is set to
                // match; the other path declares JSON only through Accept.
                if (bUseDeviceServiceHeaders)
                {
                    webClient.MWebRequest.ContentType = "application/json";
                }
                else
                {
                    webClient.MWebRequest.Accept = "application/json";
                }

                // Only add the body contents to the request if we're issuing a POST
                if (method != HttpMethod.Get)
                {
                    // Writing the body must come after signing, since TunnelWebClient has already
                    // hashed contentBytes into the Authorization header.
                    using (var stream = webClient.MWebRequest.GetRequestStream())
                    {
                        stream.Write(contentBytes, 0, contentBytes.Length);
                    }
                }

                // Request has been sent to the server
                result = string.Empty;
                using (var response = webClient.MWebRequest.GetResponse() as HttpWebResponse)
                {
                    // Handle unauthorized requests
                    if (response?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return new HmacResponse(HttpStatusCode.Unauthorized.ToString(), false);
                    }

                    // Handle TooManyRequest
                    if (response?.StatusCode == (HttpStatusCode)429)
                    {
                        return new HmacResponse("TooManyRequests", false);
                    }

                    string forbiddenResponseDate = string.Empty;

                    // Get the response from the Server
                    if (response != null)
                    {
                        var reader = new StreamReader(response.GetResponseStream());
                        // Parsing and reformatting the body as a JObject makes a non-object or
                        // invalid JSON reply throw, which the general catch turns into
                        // "HttpError".
                        result = Newtonsoft.Json.Linq.JObject.Parse(reader.ReadToEnd()).ToString();
                        // The ETag is passed back with the result so callers can send it later as
                        // If-None-Match and receive 304 NotModified.
                        string eTagValue = response.GetResponseHeader("Etag");
                        if (string.IsNullOrWhiteSpace(eTagValue))
                        {
                            return new HmacResponse(result, true);
                        }
                        else
                        {
                            return new HmacResponse(result, true, "Etag", eTagValue);
                        }
                    }
                }

                // Reached only if the response was not an HttpWebResponse, giving a failed result
                // with an empty message.
                return new HmacResponse(result, false);
            }
            catch (WebException webException)
            {
                // A response on the exception means the server answered with an error status;
                // without one the failure happened at network level and is handled further down.
                if (webException.Response != null)
                {
                    using var errorResponse = webException.Response;
                    HttpStatusCode responseStatus = ((HttpWebResponse)webException.Response).StatusCode;
                    string errorMessage = string.Empty;

                    Log.DebugLog($"Error while executing API : {method} {url} \r\n Status : {responseStatus} \r\n Error : {webException.Message}");

                    switch (responseStatus)
                    {
                        // 405 is handled the same way as 403: both may come from a clock mismatch
                        // and get one retry with the server date.
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.MethodNotAllowed:
                            Log.ErrorLog("HTTP call failed with Forbidden {0}", responseStatus);
                            return await HandleForbiddenError((HttpWebResponse)webException.Response, url, udid, contentBytes, hmac, bundleId, serverDateTime, method, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServiceHeaders, useIfNoneMatchHeader, ifNoneMatchHeader);
                        case HttpStatusCode.BadRequest:
                            Log.ErrorLog("HTTP call failed with 400 bad request");
                            errorMessage = HttpStatusCode.BadRequest.ToString();
                            break;
                        case HttpStatusCode.Unauthorized:
                            Log.ErrorLog("HTTP call failed with 401 Unauthorized.");
                            errorMessage = "Unauthorized";
                            break;
                        case HttpStatusCode.InternalServerError:
                            Log.ErrorLog("HTTP call failed with 500 InternalServerError.");
                            errorMessage = "InternalServerError";
                            break;
                        case HttpStatusCode.NotFound:
                            Log.ErrorLog("HTTP call failed with 404 Not Found.");
                            errorMessage = "NotFound";
                            break;
                        case HttpStatusCode.NotModified:
                            Log.DebugLog("HTTP call returned with 304 Not Found.");
                            errorMessage = "NotModified";
                            break;
                        // 429 also arrives here, not on the success path above; callers back off on it.
                        case (HttpStatusCode)429:
                            errorMessage = "TooManyRequests";
                            break;
                        default:
                            Log.LogException(webException);
                            errorMessage = "HttpError";
                            break;
                    }

                    // Callers tell failures apart by this message string, such as "NotFound" or
                    // "NotModified", together with the false flag.
                    return new HmacResponse(errorMessage, false);
                }

                string result = string.Empty;

                // Every branch returns the exception message; the cases differ only in the log
                // text.
                switch (webException.Status)
                {
                    case WebExceptionStatus.ConnectFailure:
                        result = webException.Message;
                        Log.ErrorLog("connect failure {0}", result);
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        result = webException.Message;
                        Log.ErrorLog("NameResolutionFailure {0}", result);
                        break;
                    case WebExceptionStatus.ConnectionClosed:
                        result = webException.Message;
                        Log.ErrorLog("NameResolutionFailure {0}", result);
                        break;
                    default:
                        result = webException.Message;
                        Log.ErrorLog("Exception {0}", result);
                        break;
                }

                return new HmacResponse(result, false);
            }
            catch (Exception e)
            {
                // Any other error, including JSON parse failures and a bad URL, comes back as a
                // generic "HttpError" failure instead of throwing.
                Log.LogException(e, "HmacHttpCall");
                return new HmacResponse("HttpError", false);
            }
        }

        /// <summary>
        /// HMAC Http call synchronous
        /// </summary>
        /// <param name="method">The HTTP Method to use</param>
        /// <param name="url">The API endpoint</param>
        /// <param name="udid">device udid</param>
        /// <param name="contentBytes">The contents to POST in byte array format</param>
        /// <param name="hmac">The HMAC secret</param>
        /// <param name="bundleId">The caller's bundle ID</param>
        /// <param name="serverDateTime">The current server DateTime</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification on forbidden error response</param>
        /// <param name="bUseDeviceServiceHeaders">whether to be DeviceServices call or intune group</param>
        /// <returns>returns the HttpWebResponse</returns>
        private static HttpWebResponse HmacHttpSync(HttpMethod method, string url, string udid, byte[] contentBytes, string hmac, string bundleId, DateTime serverDateTime,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServiceHeaders = false)
        {
            // The unsupported-method check sits outside the try, so it is the only error this
            // method throws to its caller.
            if (method != HttpMethod.Post && method != HttpMethod.Get)
            {
                throw new NotImplementedException(string.Format("Hmac call for method {0} is not supported", method));
            }

            HttpWebResponse response = null;
            try
            {
                byte[] bytehmac = Encoding.UTF8.GetBytes(hmac);

                var webClient = new TunnelWebClient(new Uri(url), method.ToString(), udid, bytehmac, "application/json", contentBytes, bundleId, serverDateTime, bUseDeviceServiceHeaders, lanvaRenAuthToken, canAddRequestBodyToSignature);
                webClient.MWebRequest.Method = method.ToString();
                if (bUseDeviceServiceHeaders)
                {
                    webClient.MWebRequest.ContentType = "application/json";
                }
                else
                {
                    webClient.MWebRequest.Accept = "application/json";
                }

                // Only add the body contents to the request if we're issuing a POST
                if (method != HttpMethod.Get)
                {
                    using (var stream = webClient.MWebRequest.GetRequestStream())
                    {
                        stream.Write(contentBytes, 0, contentBytes.Length);
                    }
                }

                // Stays null on any exception, including HTTP error statuses, since both catch
                // blocks only log.
                response = webClient.MWebRequest.GetResponse() as HttpWebResponse;
            }
            catch (WebException webException)
            {
                // The status is logged when the server replied, but it is never returned to the
                // caller.
                HttpStatusCode? responseStatus = (webException.Response as HttpWebResponse)?.StatusCode;
                Log.ErrorLog($"Error while executing API : {method} {url} \r\n Status : {responseStatus} \r\n Error : {webException.Message}");
                webException.Response?.Close();
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }

            return response;
        }

        /// <summary>
        /// Handles the Forbidden Error by retrying once with the date reported by the server
        /// </summary>
        /// <param name="response">The HttpWebResponse object</param>
        /// <param name="postUrl">The API url</param>
        /// <param name="udid">device udid</param>
        /// <param name="contentBytes">The contents to POST in byte array format</param>
        /// <param name="hmac">The HMAC secret</param>
        /// <param name="bundleId">The caller's bundle ID</param>
        /// <param name="serverDateTime">The server Date Time</param>
        /// <param name="method">The HTTP method</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        /// <param name="popNotificationForForbiddenResponse">Condition to pop notification for forbidden response</param>
        /// <param name="bUseDeviceServicesHeaders">Determines whether use AWDeviceServices headers to call Win10E/Win10L APIs</param>
        /// <param name="useIfNoneMatchHeader">Determines whether use If-None-Match header to call Win10E/Win10L APIs</param>
        /// <param name="ifNoneMatchHeader">The If-None-Match header to call Win10E/Win10L APIs</param>
        /// <param name="lanvaRenAuthToken">lanvaRen AuthToken</param>
        /// <returns> The Http Response</returns>
        private static async Task<HmacResponse> HandleForbiddenError(HttpWebResponse response,
            string postUrl, string udid,
            byte[] contentBytes,
            string hmac,
            string bundleId,
            DateTime serverDateTime,
            HttpMethod method,
            string lanvaRenAuthToken = "",
            bool canAddRequestBodyToSignature = true,
            bool popNotificationForForbiddenResponse = false,
            bool bUseDeviceServicesHeaders = false,
            bool useIfNoneMatchHeader = false, 
            string ifNoneMatchHeader = "")
        {
            // Retrieve date to use
            var date = response.Headers.Get("Date");

            // Flag keeps the recursive call from going into an infinite loop
            if (forbiddenCalled.Value)
            {
                // The flag flows only into the retry below, so a second 403 in a row gives up
                // while other requests, and later ones, keep their own retry.
                forbiddenCalled.Value = false;
                return new HmacResponse("Forbidden::" + date, false);
            }

            // Without a Date header there is no server clock to re-sign with, so the 403 is
            // returned at once.
            if (string.IsNullOrWhiteSpace(date))
            {
                // If there was no date in the incorrect response, skip doing an attempt to fix it (no date?)
                return new HmacResponse("Forbidden::" + date, false);
            }
            else
            {
                // Verify that this forbidden error has not occurred because the server timezone is different
                if (!ValidateForbiddenErrorFromDateTime(date))
                {
                    // Time difference is valid, but authentication is failing.
                    // Return the forbidden date to next operation to handle retry
                    return new HmacResponse("Forbidden::" + date, false);
                }

                // A failed parse leaves MinValue, which the next check treats as "no usable date".
                // Letting MinValue through would make HmacDate fall back to the local clock.
                DateTime.TryParse(date, out serverDateTime);
                if (serverDateTime == DateTime.MinValue)
                {
                    // Problem parsing the given date in a DateTime structure
                    return new HmacResponse("Forbidden::" + date, false);
                }
                else
                {
                    // The Date header is in GMT, and TryParse gives local time, so it is turned
                    // back to UTC before signing.
                    serverDateTime = serverDateTime.ToUniversalTime();
                    Log.DebugLog("HTTP call failed with 403. Attempting with server date time : " + serverDateTime.ToString());

                    // The flag must be set before the recursive call so that a second 403 from the
                    // retry stops instead of retrying again.
                    forbiddenCalled.Value = true;
                    return await HmacHttpCall(method, postUrl, udid, contentBytes, hmac, bundleId, serverDateTime, lanvaRenAuthToken, canAddRequestBodyToSignature, popNotificationForForbiddenResponse, bUseDeviceServicesHeaders, useIfNoneMatchHeader, ifNoneMatchHeader);
                }
            }
        }

        /// <summary>
        /// A method that determines if the time difference between the server and the device is valid
        /// </summary>
        /// <param name="dateTimeString">The DateTime string</param>
        /// <returns>Whether the time difference is valid or not</returns>
        private static bool ValidateForbiddenErrorFromDateTime(string dateTimeString)
        {
            try
            {
                Log.DebugLog("Validating Server and System time Difference.");
                DateTime serverDateTime;
                // An unparsable string leaves MinValue, which is far from now, so the result is
                // true and a retry is attempted; the caller then rejects MinValue.
                DateTime.TryParse(dateTimeString, out serverDateTime);
                DateTime deviceDateTime = DateTime.Now.ToUniversalTime();

                // Add a buffer of 15 mins in the device time to avoid False Positives
                TimeSpan difference = serverDateTime.ToUniversalTime() - deviceDateTime;
                // For example, a server 20 minutes ahead gives 20 > 15, which returns true and
                // allows a retry; a gap of 10 minutes returns false.
                return Math.Abs(difference.TotalMinutes) > 15;
            }
            catch (Exception e)
            {
                Log.LogException(e, "ValidateForbiddenErrorFromDateTime");
            }

            // We cannot determine a time difference. Default to invalid.
            return true;
        }
    }
}
