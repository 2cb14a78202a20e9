/*
 * Binds to an endpoint or to an address and port, listens, and hands accepted connections to a
 * callback.
 */
namespace TunnelClient
{
    using System;
    using System.Net;

    public interface ITcpServer
    {
        void Bind(IPEndPoint endpoint);

        void Bind(IPAddress address, int port);

        void Listen();

        void AcceptAsync(Action<ITcpConnection> onAccept);

        IPEndPoint GetEndPoint();

        void Close();
    }
}
