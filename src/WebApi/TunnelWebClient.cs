namespace TunnelClient.WebApi
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web;
    using VPNCommon;

    /// <summary>
    /// Class that has methods to Handle the WebRequest and Add headers to the WebClient.
    /// </summary>
    public class TunnelWebClient
    {
        /// <summary>
        /// Instance of the logger class
        /// </summary>
        private static readonly Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// Json content type sent.
        /// </summary>
        internal const string ContentTypeJson = "application/json";

        /// <summary>
        /// Default version for device service
        /// </summary>
        private const string Version = "1";

        /// <summary>
        /// HTTP Header format
        /// </summary>
        private const string CHeaderFormat = "aw-device-uid:{0}\n";

        /// <summary>
        /// The request
        /// </summary>
        private HttpWebRequest mWebRequest;

        /// <summary>
        /// Request Date
        /// </summary>
        private string date;

        /// <summary>
        /// hmac key in byte form
        /// </summary>
        private byte[] hmacKeyBytes;

        /// <summary>
        /// hmac key
        /// </summary>
        private string key;

        /// <summary>
        /// bundle Id
        /// </summary>
        private string group;

        /// <summary>
        /// device UID
        /// </summary>
        private string deviceUid;

        /// <summary>
        /// was any content sent along with the API request
        /// </summary>
        private byte[] requestBody;

        /// <summary>
        /// POST or GET method
        /// </summary>
        private string verb;

        /// <summary>
        /// string url of the request
        /// </summary>
        private Uri requestUrl;

        /// <summary>
        /// canonicalized headers
        /// </summary>
        private string canonicalizedHeaders;

        /// <summary>
        /// canonicalized resource
        /// </summary>
        private string canonicalizedResource;

        /// <summary>
        /// Condition to add request body for the post request while signing the API, default value is true
        /// </summary>
        private bool canAddRequestBodyToSignature;

        /// <summary>
        /// Determines whether to use headers for DeviceServices for Win10E API calls
        /// </summary>
        private bool bUseDeviceServicesHeaders;

        /// <summary>
        /// lanvaRen AuthToken
        /// </summary>
        private string lanvaRenAuthToken;

        /// <summary>
        /// Determines whether to use the If-None-Match header for ETag based API calls
        /// </summary>
        private bool useIfNoneMatchHeader = false;

        /// <summary>
        /// If-None-Match header for providing Etag value for win10 APIs
        /// </summary>
        private string ifNoneMatchHeader;

        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelWebClient" /> class.
        /// </summary>
        /// <param name="pRequestUrl">the url to send the request to</param>
        /// <param name="pRequestMethod">the GET/POST method</param>
        /// <param name="deviceUdid">the device uid to pass in the headers</param>
        /// <param name="hmacbytes">the hmac string which will be used to sign the request</param>
        /// <param name="contentType">string specifying whether it is a json or xml request</param>
        /// <param name="requestBody">the objects in bytes which is to be passed in body of the request</param>
        /// <param name="bundleId">the bundle id which is to be passed in the headers</param>
        /// <param name="serverDateTime">the current server date and time</param>
        /// <param name="bUseDeviceServicesHeaders">Determines whether to use AWDeviceServices headers to call Win10E/Win10L APIs</param>
        /// <param name="lanvaRenAuthToken">the awAuthToken</param>
        /// <param name="canAddRequestBodyToSignature">Condition to add request body for the post request while signing the API, default value is true</param>
        ///  <param name="useIfNoneMatchHeader">Determines whether to use the If-None-Match header for ETag based API calls</param>
        ///  <param name="ifNoneMatchHeader">If-None-Match header for providing Etag value for win10 APIs</param>
        public TunnelWebClient(Uri pRequestUrl, string pRequestMethod, string deviceUdid, byte[] hmacbytes, string contentType, byte[] requestBody, string bundleId, DateTime serverDateTime, bool bUseDeviceServicesHeaders = false, string lanvaRenAuthToken = "", bool canAddRequestBodyToSignature = true, bool useIfNoneMatchHeader = false, string ifNoneMatchHeader = "")
        {
            // Fields are reset before the request exists; InitializeAwWebRequest sets them all
            // again.
            key = string.Empty;
            group = string.Empty;
            deviceUid = string.Empty;
            verb = string.Empty;
            canonicalizedHeaders = string.Empty;
            canonicalizedResource = string.Empty;
            this.lanvaRenAuthToken = string.Empty;
            this.ifNoneMatchHeader = string.Empty;

            // Enable TLS1.2 and TLS1.3
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            if (this.mWebRequest == null)
            {
                // The field is always null in a fresh instance, so a new request is created every
                // time.
                this.mWebRequest = WebRequest.Create(pRequestUrl) as HttpWebRequest;
            }

            this.bUseDeviceServicesHeaders = bUseDeviceServicesHeaders;
            this.canAddRequestBodyToSignature = canAddRequestBodyToSignature;

            if (this.bUseDeviceServicesHeaders)
            {
                // This result is never used; the call that matters is repeated in
                // AddDeviceServicesAuthHeaders.
                var methodInfo = mWebRequest.Headers.GetType().GetMethod("AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            this.InitializeAwWebRequest(pRequestUrl, pRequestMethod, deviceUdid, hmacbytes, contentType, requestBody, serverDateTime, bundleId, lanvaRenAuthToken, useIfNoneMatchHeader, ifNoneMatchHeader);
        }

        /// <summary>
        /// Gets MWebRequest
        /// </summary>
        public HttpWebRequest MWebRequest
        {
            get { return this.mWebRequest; }
            set { this.mWebRequest = value; }
        }

        /// <summary>
        /// Initialize the request with the required header entries
        /// </summary>
        /// <param name="pRequestUrl">the url to send the request to</param>
        /// <param name="pRequestMethod">the GET/POST method</param>
        /// <param name="deviceUdid">the device uid to pass in the headers</param>
        /// <param name="hmacKeyBytes">the hmac string which will be used to sign the request</param>
        /// <param name="contentType">string specifying whether it is a json or xml request</param>
        /// <param name="requestBody">the objects in bytes which is to be passed in body of the request</param>
        /// <param name="serverDateTime">the current server date and time</param>
        /// <param name="bundleId">the bundle id which is to be passed in the headers</param>
        /// <param name="lanvaRenAuthToken">the awAuthToken</param>
        /// <param name="useIfNoneMatchHeader">Determines whether to use the If-None-Match header for ETag based API calls</param>
        /// <param name="ifNoneMatchHeader">If-None-Match header for providing Etag value for win10 APIs</param>
        public void InitializeAwWebRequest(Uri pRequestUrl, string pRequestMethod, string deviceUdid, byte[] hmacKeyBytes, string contentType, byte[] requestBody, DateTime serverDateTime, string bundleId = "", string lanvaRenAuthToken = "", bool useIfNoneMatchHeader = false, string ifNoneMatchHeader = "")
        {
            this.requestUrl = pRequestUrl;
            this.verb = pRequestMethod;
            // The date is fixed once here and used both in a header and in the signed string; the
            // two must stay the same.
            this.date = this.HmacDate(serverDateTime);
            this.deviceUid = deviceUdid;
            this.hmacKeyBytes = hmacKeyBytes;
            // key is never set from a parameter, so the ComputeSignature fallback to key only ever
            // sees an empty string.
            this.key = this.key ?? string.Empty;
            this.group = bundleId;
            // The device-services signature lists only the device UID header, in the form
            // "aw-device-uid:<udid>\n".
            this.canonicalizedHeaders = string.Format(CHeaderFormat, this.deviceUid);
            this.canonicalizedResource = this.GetCanonicalizedResource();
            this.requestBody = requestBody;
            this.lanvaRenAuthToken = lanvaRenAuthToken;
            this.useIfNoneMatchHeader = useIfNoneMatchHeader;
            this.ifNoneMatchHeader = ifNoneMatchHeader;

            // The two header sets use different signature schemes; mixing headers from both would
            // break verification on the server.
            if (!this.bUseDeviceServicesHeaders)
            {
                this.AddTunnelAPIAuthHeaders(this.verb, this.date);
            }
            else
            {
                this.AddDeviceServicesAuthHeaders();
            }
        }

        /// <summary>
        /// Add an HTTP header to the request
        /// </summary>
        /// <param name="key">the name of the header</param>
        /// <param name="value">the value of the header</param>
        private void AddHeader(string key, string value)
        {
            // The indexer replaces any earlier value, so adding the same header twice keeps only
            // the last one.
            this.mWebRequest.Headers[key] = value;
        }

        /// <summary>
        /// Add all HTTP header required for API request
        /// </summary>
        /// <param name="httpMethod">the GET/POST method</param>
        /// <param name="date">Request Date</param>
        private void AddTunnelAPIAuthHeaders(string httpMethod, string date)
        {
            this.AddHeader("aw-auth-signature-version", Version);
            this.AddHeader("aw-auth-signature-method", "HmacSha256");
            this.AddHeader("aw-device-uid", this.deviceUid);
            this.AddHeader("aw-auth-group-id", this.group);
            // All aw- headers must be set before the signing string is built, because it reads
            // them back from the request.
            this.AddHeader("aw-date", date);

            if (this.useIfNoneMatchHeader)
            {
                this.AddHeader("If-None-Match", this.ifNoneMatchHeader);
            }

            // No body stream is passed, so tunnel API signatures never cover the body, whatever
            // canAddRequestBodyToSignature says.
            string contentStringToSign = this.GetStringToSignFromRequest(this.mWebRequest.Headers, httpMethod, null, this.mWebRequest.RequestUri, false);

            string hmacSignature = string.Empty;
            using (var encoder = new HMACSHA256(this.hmacKeyBytes))
            {

                hmacSignature = Convert.ToBase64String(encoder.ComputeHash(Encoding.UTF8.GetBytes(contentStringToSign)));
            }

            // devicePasscode is not used; the Authorization header below is built on its own.
            string devicePasscode = "'" + this.deviceUid + ":" + hmacSignature + "'";
            this.AddHeader("Authorization", this.deviceUid + ":" + hmacSignature);
        }

        /// <summary>
        /// Add all HTTP headers required for Device Services API according to the new signature computation algorithm. Apart from the authorization header, other headers are similar on Win 10 and Win 8.1 devices.
        /// </summary>
        private void AddDeviceServicesAuthHeaders()
        {
            this.AddHeader("aw-auth-signature-version", Version);
            this.AddHeader("aw-auth-signature-method", "HMAC-SHA256");
            this.AddHeader("aw-auth-realm", "device");
            this.AddHeader("aw-device-uid", this.deviceUid);
            this.AddHeader("aw-auth-group-id", this.group);
            // Date is a restricted header that the normal WebHeaderCollection indexer rejects, so
            // the internal AddWithoutValidate method is called by reflection. This depends on .NET
            // Framework internals.
            var methodInfo = mWebRequest.Headers.GetType().GetMethod("AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic);
            methodInfo.Invoke(mWebRequest.Headers, new object[] { "Date", this.date });
            if (this.useIfNoneMatchHeader)
            {
                this.AddHeader("If-None-Match", this.ifNoneMatchHeader);
            }

            // Authorization is computed after Date, If-None-Match and the aw- headers are set, but
            // Accept-Language and the auth token come later and so are not signed.
            this.AddHeader("Authorization", this.deviceUid + ":" + this.ComputeSignature());
            this.AddHeader("Accept-Language", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            this.AddHeader("x-lanvaren-authtoken", this.lanvaRenAuthToken);
        }

        /// <summary>
        /// Computes the signature based on request parameters to use in Authorization header.
        /// </summary>
        /// <returns>String containing the signature</returns>
        private string ComputeSignature()
        {
            if (this.hmacKeyBytes == null)
            {
                this.hmacKeyBytes = Encoding.UTF8.GetBytes(this.key);
            }

            using (HMAC hmac = new HMACSHA256(this.hmacKeyBytes))
            {
                string stringToSign = this.GenerateSignature();
                byte[] stringToSignBytes = Encoding.UTF8.GetBytes(stringToSign);
                return Convert.ToBase64String(hmac.ComputeHash(stringToSignBytes));
            }
        }

        /// <summary>
        /// Builds the string to sign from the request method, standard headers, aw- headers, URL and optional body hash.
        /// </summary>
        /// <param name="headers">The request headers</param>
        /// <param name="httpMethod">Request method</param>
        /// <param name="inputStream">Request body</param>
        /// <param name="url">Request URL</param>
        /// <param name="skipContentIntegrityCheck">Skip body validation</param>
        /// <returns>String containing the string sign</returns>
        private string GetStringToSignFromRequest(NameValueCollection headers, string httpMethod, Stream inputStream, Uri url, bool skipContentIntegrityCheck)
        {
            string[] strStandardHeaderNames = new String[] { "Content-Encoding", "Content-Language", "Content-Type", "Date", "If-Modified-Since", "If-Match", "If-None-Match", "If-Unmodified-Since", "Range" };
            var strbuff = new StringBuilder(1024);
            strbuff.Append(httpMethod + "\n");

            for (int i = 0; i < strStandardHeaderNames.Length; i++)
            {
                string strHeaderName = strStandardHeaderNames[i];
                strbuff.Append(headers[strHeaderName] ?? string.Empty);
                strbuff.Append("\n");
            }

            var headerValues = new List<string>(headers.AllKeys.Length);
            for (int i = 0; i < headers.AllKeys.Length; i++)
            {
                string headerName = headers.AllKeys[i];
                // Only aw- headers are signed, and aw-auth-* are left out, so the
                // signature-version and method headers are not covered.
                if (!headerName.ToLowerInvariant().StartsWith("aw-auth-") && headerName.ToLowerInvariant().StartsWith("aw-"))
                {
                    String value = headerName.Trim('\n', '\t', '\r').ToLowerInvariant();
                    headerValues.Add(value + ":" + headers[headerName] + "\n");
                }
            }

            // Sorting gives a fixed order no matter the insertion order, so the server can rebuild
            // the same string.
            headerValues.Sort();

            for (int i = 0; i < headerValues.Count; i++)
            {
                strbuff.Append(headerValues[i]);
            }

            string canonResource = HttpUtility.UrlDecode(url.ToString());
            canonResource = canonResource.Replace(url.Scheme + "://", string.Empty);

            if (canonResource.IndexOf('?') >= 0)
            {
                canonResource = canonResource.Substring(0, canonResource.IndexOf('?'));
            }

            strbuff.Append(canonResource.ToLower());
            if (skipContentIntegrityCheck && !string.IsNullOrEmpty(headers["aw-content-hash"]))
            {
                strbuff.Append(headers["aw-content-hash"]);
            }
            else if (inputStream != null && inputStream.CanRead && inputStream.Length > 0)
            {
                // The stream is rewound before hashing and again afterwards, so the body can still
                // be sent after signing.
                inputStream.Position = 0;

                try
                {
                    using (var hasher = new SHA256CryptoServiceProvider())
                    {
                        byte[] hashcode = hasher.ComputeHash(inputStream);
                        strbuff.Append(Convert.ToBase64String(hashcode));
                    }
                }
                finally
                {
                    inputStream.Position = 0;
                }
            }

            return strbuff.ToString();
        }

        /// <summary>
        /// Generates the stringtosign(Signature) for device services
        /// </summary>
        /// <returns>The generated Signature</returns>
        private string GenerateSignature()
        {
            var signatureBuilder = new StringBuilder();
            signatureBuilder.Append(this.verb + "\n");
            // Because of operator precedence, "\n" is added only when the header is missing; a
            // present value is appended with no newline. The server must build the string the same
            // way, so this must not be changed alone.
            signatureBuilder.Append(this.mWebRequest.Headers["Content-Encoding"] ?? string.Empty + "\n");
            signatureBuilder.Append(this.mWebRequest.Headers["Content-Language"] ?? string.Empty + "\n");
            // The content type in the signature is always JSON, which is why HmacHttpCall sets
            // that exact ContentType on device-services calls.
            signatureBuilder.Append(ContentTypeJson);
            signatureBuilder.Append("\n");

            signatureBuilder.Append(this.date + "\n");

            // Same precedence rule as above: each missing header adds only "\n", and a present one
            // adds its value with no separator.
            signatureBuilder.Append(this.mWebRequest.Headers["If-Modified-Since"] ?? string.Empty + "\n");
            signatureBuilder.Append(this.mWebRequest.Headers["If-Match"] ?? string.Empty + "\n");
            signatureBuilder.Append(this.mWebRequest.Headers["If-None-Match"] ?? string.Empty + "\n");
            signatureBuilder.Append(this.mWebRequest.Headers["If-Unmodified-Since"] ?? string.Empty + "\n");
            signatureBuilder.Append(this.mWebRequest.Headers["Range"] ?? string.Empty + "\n");

            signatureBuilder.Append(this.canonicalizedHeaders);
            signatureBuilder.Append(this.canonicalizedResource);
            if (this.canAddRequestBodyToSignature)
            {
                // A null or empty body adds nothing, so a GET signs the same with or without this
                // flag.
                signatureBuilder.Append(this.GenerateSignedBody());
            }

            return signatureBuilder.ToString();
        }

        /// <summary>
        /// Used to get HMAC date
        /// </summary>
        /// <param name="serverDateTime">Server Date Time</param>
        /// <returns>The UTC Formatted Date</returns>
        private string HmacDate(DateTime serverDateTime)
        {
            // MinValue means "no server time given", so the current UTC time is used instead.
            if (serverDateTime == DateTime.MinValue)
            {
                serverDateTime = DateTime.UtcNow;
            }

            // The format is fixed to "MM/dd/yyyy HH:mm:ss" in any culture. For example, 5 March
            // 2024 14:07:09 becomes "03/05/2024 14:07:09". The server must parse this same format.
            string utcDateString = serverDateTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

            Log.DebugLog("DateTime being used : " + serverDateTime.ToString());

            return utcDateString;
        }

        /// <summary>
        /// This will return a hash derived from the <see cref="requestBody"/>
        /// </summary>
        /// <returns>A string containing the signed body</returns>
        private string GenerateSignedBody()
        {
            Log.DebugLog("Generating Signed Body.");
            if (this.requestBody != null && this.requestBody.Length != 0)
            {
                try
                {
                    var hasher = new SHA256CryptoServiceProvider();
                    return Convert.ToBase64String(hasher.ComputeHash(this.requestBody));
                }
                catch (Exception exception)
                {
                    // If hashing fails, an empty string is signed, and the server is then likely
                    // to reject the request.
                    Log.ErrorLog("Hash Computation for the Request Body failed. {0}", exception.Message);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the HTTP resource to be hashed
        /// </summary>
        /// <returns>A string containing the host and absolute path in lower case</returns>
        private string GetCanonicalizedResource()
        {
            // Only the host and path are used, lowercased. The query string is not signed, so
            // changing it does not change the signature.
            return this.requestUrl.Host.ToLowerInvariant() + this.requestUrl.AbsolutePath.ToLowerInvariant();
        }

    }
}
