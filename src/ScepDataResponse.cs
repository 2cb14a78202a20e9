namespace TunnelClient {
    using System;
    using VPNCommon;

    /// <summary>
    /// This is a value type, so assigning or passing it copies every field. The two length fields
    /// are stored, not computed from ContentType and ContentEncoding, so whoever fills the struct
    /// must keep them in step.
    /// </summary>
    public struct ScepDataResponse {
        /// <summary>
        /// The content length of a response from the server.
        /// </summary>
        public long                      Length;

        /// <summary>
        /// Gets the content type to a request from the server.
        /// </summary>
        public string       ContentType;

        /// <summary>
        /// Length of Content type.
        /// </summary>
        public int ContentTypeLength;

        /// <summary>
        /// Content encoding of the response from the server.
        /// </summary>
        public string ContentEncoding;

        /// <summary>
        /// Length of Encoding Type.
        /// </summary>
        public int ContentEncodingLength;

        /// <summary>
        /// Status Code.
        /// </summary>
        public int                 StatusCode;

        /// <summary>
        /// Error Description as a string.
        /// </summary>
        public string ErrorDescription;
    }
}
