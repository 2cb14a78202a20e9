/*
 * Creates the concrete connection, TLS connection and listener objects behind their interfaces, so
 * callers such as TcpServer get an ITcpConnection without naming TcpConnection.
 */
using TunnelClient;

namespace TunnelClient
{
    public class ConnectionFactory
    {
        public static IAppConnection GetAppConnection(ITcpConnection client)
        {
            return new TcpAppConnection(client);
        }

        /// <summary>
        /// Wraps a client that is already connected, as handed out by a listener accept.
        /// </summary>
        public static ITcpConnection GetTcpConnection(System.Net.Sockets.TcpClient client)
        {
            return new TcpConnection(client);
        }

        public static ISslConnection GetSslConnection(System.Net.Security.RemoteCertificateValidationCallback certCallback)
        {
            return new SslConnection(certCallback);
        }

        public static ITcpServer GetTcpServer()
        {
            return new TcpServer();
        }
    }
}
