namespace TunnelClient {
    using System;
    using System.Net;
    using VPNUtils;

    /// <summary>
    /// Connection-less UDP interface.
    /// </summary>
    public interface IUDPServer {
        /// <summary>
        /// Delivered by first step of SIGTERM handling process: preventing new classes from being created.
        /// </summary>
        void SignalShutDown();

        /// <summary>
        /// Initializes the UDP socket on specified port and IP
        /// </summary>
        /// <param name="addr">
        /// Endpoint for the UDP socket
        /// If null, "0.0.0.0" and port 0 will be used.
        /// </param>
        /// <param name="callback">
        /// Delegate to be called whenever some data is received on this socket.
        /// </param>
        /// <param name="bIsDns">
        /// true, if this UDP server is intended for passing DNS traffic. 
        /// This causes heavier logging.
        /// </param>
        void Init(IPEndPoint addr, Action<byte[], IPEndPoint> callback, bool bIsDns = false);

        /// <summary>
        /// Uninitializes the UDP socket
        /// </summary>
        void Quit();

        /// <summary>
        /// Sends the data on the UDP socket
        /// </summary>
        /// <param name="data">Data to be sent</param>
        /// <param name="destination">Endpoint</param>
        void SendAsync(byte[] data, IPEndPoint destination);

        /// <summary>
        /// Sends the data on the UDP socket
        /// </summary>
        /// <param name="data">Data to be sent</param>
        /// <param name="address">Destination IP as string - IPv4 or IPv6.</param>
        /// <param name="port">Destination port</param>
        void Send(byte[] data, string address, int port);

        /// <summary>
        /// Sends the data on the UDP socket
        /// </summary>
        /// <param name="data">Data to be sent</param>
        /// <param name="destination">Destination IP and port</param>
        void Send(byte[] data, IPEndPoint destination);

        /// <summary>
        /// Obtains the port bound to the socket.
        /// </summary>
        /// <returns>Port bound to the UDP socket.</returns>
        int GetPort();
    }
}
