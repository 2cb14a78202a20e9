/*
 * Tracks whether a SCEP data request is done; the constructor clears the flag and starts the
 * private context, URL and content type as zero or empty.
 */
using System;

namespace TunnelClient
{
    public class SCEPDataRequest
    {
        private IntPtr requestContext;
        private string scepurl;
        private string contentType;

        public SCEPDataRequest()
        {
            this.IsDone = false;
            this.requestContext = IntPtr.Zero;
            this.scepurl = string.Empty;
            this.contentType = string.Empty;
        }

        public bool IsDone { get; set; }
    }
}
