using System;
using VPNCommon;

namespace TunnelClient.Entity
{
    /// <summary>
    /// A certificate the client installed: the client certificate (thumbprint, validity and PKCS#12
    /// password) or a gateway server certificate (the certificate text and the store it goes to).
    /// </summary>
    public class CertificateEntity
    {
        public string CertificateName { get; set; }
        public string CertificateThumbprint { get; set; }
        public string CertificateData { get; set; }
        public string CertificatePassword { get; set; }
        public CertificateLocation StoreLocation { get; set; }
        public CertificateStore CertificateStore { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUpto { get; set; }
    }
}
