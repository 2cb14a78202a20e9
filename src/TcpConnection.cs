/*
 * Wraps a TcpClient behind ITcpConnection, with callback-style asynchronous connect, read and
 * write built on the Begin/End pattern. The parameterless constructor prepares an unconnected
 * dual-mode socket for outgoing links, and its stream is set only once OnAsyncConnect completes.
 * The TcpClient constructor takes a client that is already connected and opens its stream at once.
 * The Stream property can be replaced, which SslConnection uses to route all later reads and
 * writes through TLS. Close nulls the stream first, so callbacks that complete afterwards see no
 * stream and report end of data or zero bytes.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using VPNCommon;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace TunnelClient
{
    public class TcpConnection : ITcpConnection
    {
        static readonly Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// Every read lands in this one buffer and is copied out in OnAsyncRead before the
        /// callback, so only one read may be outstanding at a time.
        /// </summary>
        readonly byte[] readBuffer = new byte[16384];
        readonly TcpClient client;
        Stream tcpStream = null;
        Action onConnectFailure;

        public TcpConnection()
        {
            /*
             * Create IPv6 client which by default in case of dual stack scokcet 
             * has ipv6only = 0. We will connect to IPv4 server
             */
            client = new TcpClient(System.Net.Sockets.AddressFamily.InterNetworkV6);
            // Dual mode lets this IPv6 socket also reach IPv4 servers through IPv4-mapped
            // addresses.
            client.Client.DualMode = true;
            client.NoDelay = true;
            // The keep-alive argument is three 32-bit values: enabled (1), then the idle time
            // before the first probe and the interval between probes, both 60000 ms, so a silent
            // peer is first probed after one minute.
            var size = Marshal.SizeOf((uint)0);
            var inOptionValues = new byte[size * 3];
            BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes((uint)60000).CopyTo(inOptionValues, size);
            BitConverter.GetBytes((uint)60000).CopyTo(inOptionValues, size * 2);
            client.Client.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
        }

        public TcpConnection(TcpClient client)
        {
            this.client = client;
            this.client.NoDelay = true;
            // An accepted client is already connected, so its stream is available without a
            // connect step.
            tcpStream = client.GetStream();
        }

        public IPEndPoint LocalEndPoint => (IPEndPoint)client.Client.LocalEndPoint;

        public bool Connected => client.Connected;

        public IPEndPoint RemoteEndPoint => (IPEndPoint)client.Client.RemoteEndPoint;

        public Stream Stream
        {
            get { return tcpStream; }
            set { tcpStream = value; }
        }

        public void ConnectAsync(string server, int port, Action onConnect, Action onConnectFailure)
        {
            Log.DebugLog("TcpConnectionAsync::Connect");
            this.onConnectFailure = onConnectFailure;
            // onConnect travels as the async state and onConnectFailure in a field; OnAsyncConnect
            // uses both.
            client.BeginConnect(server, port, OnAsyncConnect, onConnect);
        }

        public void ConnectAsync(IPEndPoint endpoint, Action onConnect, Action onConnectFailure)
        {
            this.onConnectFailure = onConnectFailure;
            client.BeginConnect(endpoint.Address, endpoint.Port, OnAsyncConnect, onConnect);
        }

        public void ConnectAsync(IPAddress address, int port, Action onConnect, Action onConnectFailure)
        {
            this.onConnectFailure = onConnectFailure;
            client.BeginConnect(address, port, OnAsyncConnect, onConnect);
        }


        public void ReadAsync(int len, Action<byte[]> onRead)
        {
            // For example, a 15360-byte request passes, while 16385 throws before any I/O starts.
            if(len > readBuffer.Length)
            {
                Log.ErrorLog("Read called with size {0}", readBuffer.Length);
                throw new Exception("Maximum allowed len 16k");
            }

            // With no stream, before connect or after Close, nothing is read and onRead is never
            // called.
            tcpStream?.BeginRead(readBuffer, 0, len, OnAsyncRead, onRead);
        }

        public void WriteAsync(byte[] writeData, Action<int> onWrite)
        {
            // The requested length travels with the callback because EndWrite returns no count; on
            // success that length is reported as written.
            object[] param = { onWrite, writeData.Length };
            tcpStream?.BeginWrite(writeData, 0, writeData.Length, OnAsyncWrite, param);
        }

        public void Write(byte[] writeData)
        {
            tcpStream?.Write(writeData, 0, writeData.Length);
        }

        public void Close()
        {
            tcpStream = null;
            client?.Close();
        }

        public void ShutDown(FLOW_SHUTDOWN param)
        {
            switch (param)
            {
                case FLOW_SHUTDOWN.SHUT_RD:
                    client.Client.Shutdown(SocketShutdown.Receive);
                    break;
                case FLOW_SHUTDOWN.SHUT_WR:
                    client.Client.Shutdown(SocketShutdown.Send);
                    break;
                case FLOW_SHUTDOWN.SHUT_BOTH:
                default:
                    client.Client.Shutdown(SocketShutdown.Both);
                    break;
            }
        }

        void OnAsyncConnect(IAsyncResult ar)
        {
            Log.DebugLog("TcpConnectionAsync::OnAsyncConnect");
            try
            {
                Action onConnect = (Action)ar.AsyncState;
                client.EndConnect(ar);
                tcpStream = client.GetStream();
                onConnect?.Invoke();
            }
            catch (Exception ex)
            {
                var conf = Configuration.GetInstance();
                Log.LogException(ex, "TcpConnection::OnAsyncConnect");
                Win32Exception err = ex as Win32Exception;
                if (err != null && err.ErrorCode == (int)SocketError.HostNotFound)
                {
                    Log.ErrorLog("TcpConnectionAsync::OnAsyncConnect: Exception: {0} - {1}", ex.Message, conf["tunnel_server_address"]);
                }
                else
                {
                    Log.LogException(ex, "TcpConnectionAsync::OnAsyncConnect:");
                }
                // Connect failures reach the caller only through this callback, after logging; the
                // configured tunnel server address is logged when the host could not be resolved.
                onConnectFailure();
            }
        }

        void OnAsyncRead(IAsyncResult ar)
        {
            Action<byte[]> onRead = null;
            try
            {
                onRead = (Action<byte[]>)ar.AsyncState;
                int bytesRead = tcpStream?.EndRead(ar) ?? 0;
                // Zero bytes means the peer closed its side. A missing stream also yields 0, and
                // both cases are reported as a null array so the caller can tear the flow down.
                if (bytesRead <= 0)
                {
                    Log.DebugLog("Bytes read: {0}, connection should be terminated now", bytesRead);
                    onRead?.Invoke(null);
                    return;
                }
                byte[] result = new byte[bytesRead];
                Buffer.BlockCopy(readBuffer, 0, result, 0, bytesRead);
                onRead?.Invoke(result);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TcpConnectionAsync::OnAsyncRead");
                onRead?.Invoke(null);
            }
        }

        void OnAsyncWrite(IAsyncResult ar)
        {
            Action<int> onWrite = null;
            try
            {
                object[] param = (object[])ar.AsyncState;
                onWrite = (Action<int>)param[0];
                // After Close the stream is null, and the write is reported as 0 bytes without
                // calling EndWrite.
                int bytesWritten = (tcpStream != null ? (int)param[1] : 0);
                tcpStream?.EndWrite(ar);
                // Once written, a throw is the callback's own and it is not called again below.
                Action<int> written = onWrite;
                onWrite = null;
                written?.Invoke(bytesWritten);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TcpConnectionAsync::OnAsyncWrite");
                // A failed write reports 0 bytes, so pending counts still drop.
                onWrite?.Invoke(0);
            }
        }
    }
}
