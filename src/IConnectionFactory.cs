/*
 * Creates app connections, TCP connections around a TcpClient, and TCP servers, all as interfaces.
 */
namespace TunnelClient
{
    using System.Net.Sockets;

    public interface IConnectionFactory
    {
        IAppConnection GetAppConnection(ITcpConnection client);

        ITcpConnection GetTcpConnection(TcpClient client);

        ITcpServer GetTcpServer();
    }
}
