/*
 * Callback-based TCP connection contract. Three ConnectAsync overloads take a host name and port,
 * an endpoint, or an address and port, and report through onConnect or onConnectFailure. Reads and
 * writes also complete through callbacks, alongside a plain Write.
 */
namespace TunnelClient
{
    using System;
    using System.IO;
    using System.Net;

    using VPNCommon;

    public interface ITcpConnection
    {
        bool Connected { get; }

        IPEndPoint RemoteEndPoint { get; }

        IPEndPoint LocalEndPoint { get; }

        Stream Stream { get; set; }

        void ConnectAsync(string server, int port, Action onConnect, Action onConnectFailure);

        void ConnectAsync(IPEndPoint endpoint, Action onConnect, Action onConnectFailure);

        void ConnectAsync(IPAddress address, int port, Action onConnect, Action onConnectFailure);

        void ReadAsync(int len, Action<byte[]> onRead);

        void WriteAsync(byte[] data, Action<int> onWrite);

        void Write(byte[] data);

        void Close();

        void ShutDown(FLOW_SHUTDOWN param);
    }
}
