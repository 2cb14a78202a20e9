/*
 * Contract for the TLS client to the tunnel server. Init supplies the server, a certificate check
 * and callbacks for success, failure, DNS failure and handshake timeout, with revocation checking
 * off unless requested; Connect takes the client certificates.
 */
namespace TunnelClient
{
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    using VPNCommon;

    public interface ISslClient
    {
        // certificate validation call back
        void Init(string server, int serverPort, RemoteCertificateValidationCallback callback, Action onSslEstablishedCallback, Action onSslFailedCallback, Action onServerDnsFailed, Action onTimeoutSslHandshake, bool checkCertRevocation = false);

        IPEndPoint GetRemoteEndPoint();

        void Connect(X509CertificateCollection clientAuthCerts);

        void ReadAsync(int maxLength, Action<byte[]> onRead);

        void WriteAsync(byte[] data, Action<int> onWrite);

        void Quit();

        void SignalShutDown();

        VPN_RESULT Send(IFlow flow, byte[] data, bool highPriority);

        CERT_AUTH_TYPE CertUsedForAuth();
    }
}
