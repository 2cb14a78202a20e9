/*
 * Listens for incoming TCP clients. Bind creates the listener, Listen starts it, and each
 * AcceptAsync hands one accepted client to its callback, wrapped as an ITcpConnection by
 * ConnectionFactory. Listen or AcceptAsync before Bind fails, since the listener is still null.
 */
using VPNCommon;
using System;
using System.Net.Sockets;
using System.Net;

namespace TunnelClient
{
    public class TcpServer : ITcpServer
    {
        static readonly Log4Net Log = Log4Net.GetLogger();
        TcpListener server;

        public TcpServer()
        {
            server = null;
        }
        public void Bind(IPEndPoint endpoint)
        {
            server = new TcpListener(endpoint);
        }

        public void Bind(IPAddress address, int port)
        {
            server = new TcpListener(address, port);
        }

        public void Listen()
        {
            server.Start();
        }

        public void AcceptAsync(Action<ITcpConnection> onAccept)
        {
            // Accepts a single client; the caller must call again to take the next one.
            server.BeginAcceptTcpClient(AsyncAccept, onAccept);
        }

        public IPEndPoint GetEndPoint()
        {
            return (IPEndPoint)server.LocalEndpoint;
        }

        public void Close()
        {
            server?.Stop();
        }

        void AsyncAccept(IAsyncResult ar)
        {
            try
            {
                Action<ITcpConnection> onAccept = (Action<ITcpConnection>)ar.AsyncState;
                TcpClient tcp = server?.EndAcceptTcpClient(ar);
                onAccept?.Invoke(ConnectionFactory.GetTcpConnection(tcp));
            }
            catch (Exception ex)
            {
                // Errors from EndAcceptTcpClient, such as after Close stops the listener, are
                // logged and onAccept is not called; an exception thrown by onAccept is also only
                // logged.
                Log.LogException(ex, "TCPServer::AsyncAccept");
            }
        }
    }
}
