/*
 * Contract for the handler that owns local UDP and TCP ports for IPv4 and IPv6, reacts to tunnel
 * connect and disconnect, and passes UDP data between the tunnel and applications.
 */
namespace TunnelClient
{
    using System.Net;

    public interface IAppConnectionHandler
    {
        int LocalTunnelUdpPort { get; }

        int LocalTunnelIPv6UdpPort { get; }

        int RedirectTcpPort { get; }

        int RedirectIPv6TcpPort { get; }

        int BlockTcpPort { get; }

        bool UseNative { get; }

        void Init(bool useNative);

        void OnTunnelConnected();

        void OnTunnelDisconnected();

        void SendUdpToApp(byte[] data, bool isIpv6);

        void ReceiveCallback(byte[] data, IPEndPoint source);

        void ReceiveIPv6Callback(byte[] data, IPEndPoint source);

        void Quit();
    }
}
