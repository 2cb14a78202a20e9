/*
 * A TCP connection with TLS added. It can authenticate to a server either asynchronously, with
 * success and failure callbacks, or synchronously, returning a VPN_RESULT; its certificates,
 * revocation checking and protocols can be set.
 */
namespace TunnelClient
{
    using System.Net.Security;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;

    using VPNCommon;

    public interface ISslConnection : ITcpConnection
    {
        bool IsAuthenticated { get; }

        CERT_AUTH_TYPE CertUsedForAuth { get; }

        X509CertificateCollection ClientCertificates { get; set; }

        bool CheckCertificateRevocation { get; set; }

        SslProtocols EnabledSslProtocols { get; set; }

        void AuthenticateAsync(string server, System.Action onAuthenticated, System.Action onAuthenticationFailure);

        VPN_RESULT Authenticate(string server);
    }
}
