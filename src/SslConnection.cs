/*
 * Runs TLS over an internal TcpConnection. ConnectAsync opens the TCP link, OnConnect wraps its
 * stream in an SslStream and installs that stream back into the TcpConnection, and then
 * Authenticate or AuthenticateAsync performs the client handshake. Reads and writes pass straight
 * to the TcpConnection, so once OnConnect has run they travel through the TLS stream. The calls
 * must come in the order connect, authenticate, then read or write, because the authentication
 * methods use sslStream, which is null before OnConnect. The callback given to the constructor
 * decides server certificate checks.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using System.Security.Authentication;
using VPNCommon;
using System.ComponentModel;
using System.Net.Sockets;

namespace TunnelClient
{
    public class SslConnection : ISslConnection
    {
        static readonly Log4Net Log = Log4Net.GetLogger();

        private readonly ITcpConnection tcpConnection;
        private readonly RemoteCertificateValidationCallback certificateValidationCheckCallBack;
        /// <summary>
        /// Set only by OnConnect or the Stream setter; null until the TCP connect completes.
        /// </summary>
        private SslStream sslStream = null;
        private Action onConnected;
        private Action onAuthenticationFailure;
        /// <summary>
        /// Reports which certificate context the last synchronous Authenticate used; it stays at
        /// its default until Authenticate runs and becomes CERT_AUTH_NONE when the handshake fails.
        /// </summary>
        CERT_AUTH_TYPE certUsedForAuth;

        X509CertificateCollection clientCertificateCollection = null;
        bool checkCertificateRevocation = false;
        SslProtocols sslProtocols;

        public SslConnection(RemoteCertificateValidationCallback certificateValidationCallback)
        {
            certificateValidationCheckCallBack = certificateValidationCallback;
            checkCertificateRevocation = false;
            sslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
            // Each instance owns a fresh dual-mode TcpConnection with keep-alive, so one
            // SslConnection serves one connection.
            tcpConnection = new TcpConnection();
        }

        public bool Connected => tcpConnection.Connected;

        public IPEndPoint RemoteEndPoint => tcpConnection.RemoteEndPoint;

        public IPEndPoint LocalEndPoint => tcpConnection.LocalEndPoint;

        public bool IsAuthenticated => sslStream.IsAuthenticated;

        public Stream Stream
        {
            get
            {
                return sslStream;
            }

            set
            {
                // The value must be an SslStream; any other stream throws an InvalidCastException.
                sslStream = (SslStream)value;
            }
        }

        public X509CertificateCollection ClientCertificates
        {
            get
            {
                return clientCertificateCollection;
            }

            set
            {
                clientCertificateCollection = value;
            }
        }

        public bool CheckCertificateRevocation
        {
            get
            {
                return checkCertificateRevocation;
            }

            set
            {
                checkCertificateRevocation = value;
            }
        }

        public SslProtocols EnabledSslProtocols
        {
            get
            {
                return sslProtocols;
            }

            set
            {
                sslProtocols = value;
            }
        }

        public CERT_AUTH_TYPE CertUsedForAuth => certUsedForAuth;

        public void AuthenticateAsync(string server, Action onAuthenticated, Action onAuthenticationFailure)
        {
            this.onAuthenticationFailure = onAuthenticationFailure;
            // onAuthenticated rides as the async state and is invoked by OnAuthenticated after
            // EndAuthenticateAsClient succeeds; the failure callback is kept in a field because
            // the state slot is taken.
            sslStream.BeginAuthenticateAsClient(server, clientCertificateCollection, sslProtocols, checkCertificateRevocation, OnAuthenticated, onAuthenticated);
        }
        public VPN_RESULT Authenticate(string server)
        {
            VPN_RESULT result = VPN_RESULT.VPN_RESULT_SUCCESS;
            ImpersonationHelper impersonationHelper = null;
            try
            {
                // With user profiles enabled and an interactive user logged in, the handshake runs
                // under that user's identity and records CERT_AUTH_USER; otherwise it records
                // CERT_AUTH_LOCAL_MACHINE.
                if (Util.IsUserProfileEnable() && Util.IsInteractiveUserLoggedIn())
                {
                    impersonationHelper = new ImpersonationHelper();
                    impersonationHelper.ImpersonateLoggedInUser();
                    Log.DebugLog("SslConnection::UserContext Auth");
                    certUsedForAuth = CERT_AUTH_TYPE.CERT_AUTH_USER;
                }
                else
                {
                    Log.DebugLog("SslConnection::Machine Auth");
                    certUsedForAuth = CERT_AUTH_TYPE.CERT_AUTH_LOCAL_MACHINE;
                }
                sslStream.AuthenticateAsClient(server, clientCertificateCollection, SslProtocols.Tls12 | SslProtocols.Tls13, checkCertificateRevocation);
            }
            catch (Exception ex)
            {               
                Log.LogException(ex, "SslConnection::Authenticate");
                // Any handshake error, including a certificate rejected by the validation
                // callback, becomes VPN_SERVER_AUTH_FAILURE instead of an exception to the caller.
                result = VPN_RESULT.VPN_SERVER_AUTH_FAILURE;
                certUsedForAuth = CERT_AUTH_TYPE.CERT_AUTH_NONE;
            }
            finally
            {
                // Reverting in finally keeps the thread from staying impersonated, whether the
                // handshake succeeds or throws.
                impersonationHelper?.RevertImpersonation();
            }
            return result;
        }

        public void ConnectAsync(string server, int port, Action onConnect, Action onConnectFailure)
        {

            Log.DebugLog("SslConnectionAsync::Connect");
            onConnected = onConnect;
            // OnConnect stands in for the caller's callback in the TCP layer, so the TLS stream is
            // built before the caller's onConnect runs; the failure callback goes straight
            // through.
            tcpConnection.ConnectAsync(server, port, OnConnect, onConnectFailure);
        }

        public void ConnectAsync(IPEndPoint endpoint, Action onConnect, Action onConnectFailure)
        {
            ConnectAsync(endpoint.Address, endpoint.Port, onConnect, onConnectFailure);
        }

        public void ConnectAsync(IPAddress address, int port, Action onConnect, Action onConnectFailure)
        {
            ConnectAsync(address.ToString(), port, onConnect, onConnectFailure);
        }

        public void Close()
        {
            // No TLS stream before OnConnect, as after a failed connect; the TCP socket still closes.
            sslStream?.Close();
            // Closing the SslStream also closes the inner network stream, since it was created
            // without leaving that stream open; the TcpConnection then drops its stream and closes
            // the client.
            tcpConnection.Close();
        }

        public void ReadAsync(int len, Action<byte[]> onRead)
        {
            tcpConnection.ReadAsync(len, onRead);
        }

        public void ShutDown(FLOW_SHUTDOWN param)
        {
            tcpConnection.ShutDown(param);
        }

        public void WriteAsync(byte[] data, Action<int> onWrite)
        {
            tcpConnection.WriteAsync(data, onWrite);
        }
        public void Write(byte[] data)
        {
            tcpConnection.Write(data);
        }

        void OnConnect()
        {
            Log.DebugLog("SslConnectionAsync::OnConnect");
            try
            {
                sslStream = new SslStream(tcpConnection.Stream, false, new RemoteCertificateValidationCallback(certificateValidationCheckCallBack.Invoke), null);
                // From here on, TcpConnection reads and writes go through TLS; without this swap
                // the delegated ReadAsync, WriteAsync and Write would use the raw socket stream.
                tcpConnection.Stream = sslStream;
                onConnected?.Invoke();
            }
            catch (Exception ex)
            {
                var conf = Configuration.GetInstance();
                Log.LogException(ex, "SslConnectionAsync::OnConnect");
                Win32Exception err = ex as Win32Exception;
                if (err != null && err.ErrorCode == (int)SocketError.HostNotFound)
                {
                    Log.ErrorLog("SslConnectionAsync::OnConnect: Exception: {0} - {1}", ex.Message, conf["tunnel_server_address"]);
                }
                else
                {
                    Log.LogException(ex, "SslConnectionAsync::OnConnect:");
                }
            }
        }

        void OnAuthenticated(IAsyncResult ar)
        {
            try
            {
                // An exception thrown by the success callback itself also lands in the catches
                // below and triggers onAuthenticationFailure.
                sslStream.EndAuthenticateAsClient(ar);
                ((Action)ar.AsyncState)?.Invoke();
            }
            catch (AuthenticationException ex)
            {
                Log.LogException(ex, "SslConnection::OnAuthenticated Exception");
                onAuthenticationFailure?.Invoke();
                return;
            }
            catch (Exception ex)
            {
                onAuthenticationFailure?.Invoke();
                Log.LogException(ex, "SslConnection::OnAuthenticated other exception");
                return;
            }
        }
    }
}
