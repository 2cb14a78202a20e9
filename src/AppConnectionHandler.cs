/*
 * Runs the local proxy endpoints that redirected app traffic arrives on and hands that traffic to
 * flows held by the flow manager. Init starts the TCP and UDP listeners either through the
 * NativeGo calls or with managed servers and exposes the resulting ports through the properties;
 * Quit stops whichever set the last Init chose. Accepted TCP connections are matched to a TCP flow
 * by loopback address and client port, and retry once a second until OnTunnelConnected sets the
 * shared connected flag. UDP datagrams start with a header naming the real destination, which
 * together with the sender forms the flow key, and the payload after it is queued on that flow.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using VPNCommon;
using System.Collections.Generic;
using System.Linq;


namespace TunnelClient
{
    using System.Threading.Tasks;

    public class AppConnectionHandler : IAppConnectionHandler
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();
        /// <summary>
        /// Listener whose accepted connections are closed straight away; OnAcceptBlock re-arms it
        /// before closing each one.
        /// </summary>
        private readonly ITcpServer blockTcpServer;
        private readonly ITcpServer redirectTcpServer;
        private readonly ITcpServer redirectIPv6TcpServer;
        private readonly IFlowManager flowManager;
        /// <summary>
        /// These three ports are filled by StartLocalTCPServer from either the managed listeners or
        /// the native server, and stay zero until Init has run.
        /// </summary>
        private int redirectTcpPort;
        private int redirectIPv6TcpPort;
        private int blockTcpPort;

        private IUDPServer localInterfaceUdpServer; // This is used to provide local endpoint to push connector for binding
        private IUDPServer localUdpInboundListener; // local udp outbound proxy
        private IUDPServer localTunnelUdpServer;    // local udp proxy port used by driver

        /// <summary>
        /// IPv6 counterparts of the three UDP servers above, set up in the same order by
        /// StartLocalIPv6UdpServerCSharp.
        /// </summary>
        private IUDPServer localIPv6InterfaceUdpServer; 
        private IUDPServer localIPv6UdpInboundListener;
        private IUDPServer localIPv6TunnelUdpServer;
        /// <summary>
        /// Port of the tunnel UDP socket for each family, read back after binding to port 0 so the
        /// system picks it.
        /// </summary>
        private int localTunnelUdpPort;
        private int localTunnelIPv6UdpPort;
        /// <summary>
        /// Written by OnTunnelConnected and OnTunnelDisconnected and read by
        /// HandleTcpAppConnection, including from retry tasks running on thread-pool threads.
        /// </summary>
        private bool isTunnelConnected = false;
        private bool useNative =false;

        

       
        /// <summary>
        /// Only creates the UDP and TCP server objects; nothing is bound until Init, so the port
        /// properties mean nothing before then.
        /// </summary>
        public AppConnectionHandler( IFlowManager flowmanager)
        {
            this.flowManager = flowmanager;
            this.localTunnelUdpServer = new UDPServer();
            this.localInterfaceUdpServer = new UDPServer();
            this.localUdpInboundListener = new UDPServer();
            this.localIPv6TunnelUdpServer = new UDPServer();
            this.localIPv6InterfaceUdpServer = new UDPServer();
            this.localIPv6UdpInboundListener = new UDPServer();
            this.blockTcpServer = ConnectionFactory.GetTcpServer();
            this.redirectTcpServer = ConnectionFactory.GetTcpServer();
            this.redirectIPv6TcpServer = ConnectionFactory.GetTcpServer();
        }

        public int LocalTunnelUdpPort { get { return this.localTunnelUdpPort;} }

        public int RedirectTcpPort { get { return this.redirectTcpPort;} }

        public int RedirectIPv6TcpPort { get { return this.redirectIPv6TcpPort;} }

        public int BlockTcpPort { get { return this.blockTcpPort; } }

        public int LocalTunnelIPv6UdpPort { get { return this.localTunnelIPv6UdpPort;} }

        public bool UseNative
        {
            get { return this.useNative; }
        }

        /// <summary>
        /// Exceptions while starting listeners are logged, not thrown, so Init returns normally on
        /// failure; because TCP starts first, a failure there also skips UDP startup.
        /// </summary>
        public void Init(bool useNative)
        {
            this.useNative = useNative;

            this.isTunnelConnected = false;

            try
            {
                StartLocalTCPServer();
                StartLocalUDPServer();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "FATAL: Local proxy cannot be started");
            }
        }


        public void OnTunnelConnected()
        {
            this.isTunnelConnected = true;
        }
        
        public void OnTunnelDisconnected()
        {
            this.isTunnelConnected = false;
        }

        /// <summary>
        /// Sends from the tunnel UDP socket of the chosen family to the port of that family's
        /// inbound loopback listener.
        /// </summary>
        public void SendUdpToApp(byte[] data,bool isIpv6)
        {  
            // write data to the tunnel proxy's local udp port from where it will be sent to the flow
            if (isIpv6)
            {
                IPEndPoint ipep = new IPEndPoint(IPAddress.IPv6Loopback, this.localIPv6UdpInboundListener.GetPort());
                this.localIPv6TunnelUdpServer.SendAsync(data, ipep);
            }
            else
            {
                IPEndPoint ipep = new IPEndPoint(IPAddress.Loopback, this.localUdpInboundListener.GetPort());
                this.localTunnelUdpServer.SendAsync(data, ipep);
            }


        }

        /// <summary>
        /// Chooses the stop path from the useNative value stored by Init, so it stops the same
        /// implementation that was started.
        /// </summary>
        public void Quit()
        {
            Log.AlwaysLog("ACH: Quit");

            if (this.useNative)
            {
                this.StopLocalTCPServerNative();
                this.StopLocalUDPServerNative();
            }
            else
            {
                this.StopLocalTCPServerCSharp();

                this.localTunnelUdpServer.Quit();
                this.localInterfaceUdpServer.Quit();
                this.localUdpInboundListener.Quit();
                this.localIPv6TunnelUdpServer.Quit();
                this.localIPv6InterfaceUdpServer.Quit();
                this.localIPv6UdpInboundListener.Quit();
            }
        }

        #region  implementations for IAppConnectionHandler

        /// <summary>
        /// Callback given to the IPv4 tunnel UDP server; each datagram is handled once, starting
        /// from a retry count of zero.
        /// </summary>
        public void ReceiveCallback(byte[] data, IPEndPoint source)
        {
            this.HandleUdpAppConnection(source, data,0);
        }

        /// <summary>
        /// Callback given to the IPv6 tunnel UDP server, routed to the 44-byte IPv6 header parser.
        /// </summary>
        public void ReceiveIPv6Callback(byte[] data, IPEndPoint source)
        {
            this.HandleIPv6UdpAppConnection(source, data, 0);
        }
        #endregion

        #region Private helper implementations

        private void HandleTcpAppConnection(ITcpConnection appClient, int retries = 0)
        {
            try
            {
                Log.DebugLog("HandleTcpAppConnection");
                TCPFlow tflow = null;
                string flowKey = string.Empty;
                Log.DebugLog("HandleTcpAppConnection {0}:{1}", appClient.RemoteEndPoint.Address.ToString(), appClient.RemoteEndPoint.Port);

                if (appClient.RemoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    Log.DebugLog("HandleTcpAppConnection IPv6");
                    flowKey = IPAddress.IPv6Loopback.ToString() + ":" + appClient.RemoteEndPoint.Port.ToString() + ":" + VPN_PROTOCOL.TCP.ToString();
                }
                else
                {
                    Log.DebugLog("HandleTcpAppConnection IPv4");
                    flowKey = IPAddress.Loopback.ToString() + ":" + appClient.RemoteEndPoint.Port.ToString() + ":" + VPN_PROTOCOL.TCP.ToString();
                }

                // The cast assumes that any flow stored under a TCP key is a TCPFlow.
                tflow = (TCPFlow)this.flowManager.FindFlow(flowKey);
                // With no flow for the port there is nothing to attach the connection to.
                if (tflow == null)
                {
                    Log.DebugLog("HandleTcpAppConnection no flow for {0}", flowKey);
                    appClient.Close();
                    return;
                }
                // This check comes before the tunnel-state check, so a connection that reaches the
                // limit is dropped even if the tunnel has just come up.
                if (retries > 30)
                {
                    Log.DebugLog("FLOW#{0} maximum retry done for this flow, close it now", tflow.Id);
                    // close the flow

                    this.flowManager.CloseFlow(tflow);
                    // The app's connection is not the flow's yet.
                    appClient.Close();

                    return;
                }

                if (this.isTunnelConnected == false)
                {
                    // Runs the retry on the thread pool after a one-second delay so the accept
                    // callback returns at once; each attempt passes a count one higher.
                    Task.Run(async () => {

                        // wait till tunnel is connected retry after 1 sec
                        await Task.Delay(1000);
                        HandleTcpAppConnection(appClient, retries += 1);
                        
                    });

                    return;
                }

                // A flow that is already closed takes no new connection; the accepted socket is
                // closed instead.
                if (tflow.IsFlowClosed)
                {
                    // Close accepted TCP connection from redirection port 
                    Log.DebugLog("FLOW#{0} Flow is closed already", tflow.Id);
                    appClient.Close();
                    return;
                }

                // The connection is handed to the flow only when the flow has no stream yet.
                if (tflow.FlowStream == null)
                {
                    this.flowManager.SetClient(tflow, appClient);
                }

                // A flow that is not yet connected only gets its connect started, and only while
                // it is in its init state; no read is scheduled on this pass.
                if (!tflow.IsFlowConnected)
                {
                    if (tflow.IsFlowInit)
                    {
                        Log.DebugLog("FLOW#{0} Flow not connected, send Auth and Connect first", tflow.Id);
                        tflow.ConnectFlow(); // will send Auth and connect
                    }
                    return;
                }

                // When FlowAppStreamReady is false nothing is scheduled and only a log line
                // records it.
                if (tflow.FlowAppStreamReady)
                {
                    // read data from app
                    tflow.ScheduleReadCall();
                }
                else
                {
                    Log.DebugLog("FLOW#{0} Queue is full ", tflow.Id);
                }
            }
            catch (Exception ex)
            {
                Log.DebugLog("HandleTcpAppConnection {0}", ex.Message);
            }
        }

        /// <summary>
        /// Handles one IPv4 datagram from the driver. The leading WsoUdpHeader, sized with
        /// Marshal.SizeOf, holds the destination IPv4 address at offset 0, the destination port in
        /// the low 16 bits of the 32-bit value at offset 4, and a process id at offset 12. A
        /// datagram no longer than the header is dropped. Everything after the header is queued on
        /// the flow keyed by sender address, sender port, destination address, destination port and
        /// protocol.
        /// </summary>
        private void HandleUdpAppConnection(IPEndPoint source, byte[] data,int retries =0)
        {
            try
            {
                Log.DebugLog("HandleUdpAppConnection");
                WsoUdpHeader wsoudpHdr = new WsoUdpHeader();

                Int32 ipHdrLen = Marshal.SizeOf(wsoudpHdr);

                // verify data is longer than the header
                if (data.Length <= ipHdrLen)
                {
                    Log.DebugLog("short UDP header");
                    return;
                }

                // For example, if Marshal.SizeOf reports 16, a 100-byte datagram carries 84
                // payload bytes.
                int payloadLen = data.Length - ipHdrLen;

                // Convert Destination Address & port

                wsoudpHdr.DstAddress = BitConverter.ToUInt32(data, 0);
                // The port is byte-reversed into host order; if the 32-bit value exceeds 65535,
                // Convert.ToUInt16 throws and the catch below drops the packet.
                wsoudpHdr.DestPort = Util.ReverseBytes(Convert.ToUInt16(BitConverter.ToUInt32(data, 4)));
                wsoudpHdr.ProcessId = BitConverter.ToUInt32(data, 12);


                UDPFlow udpflow = null;
                string flowKey = String.Format("{0}:{1}:{2}:{3}:{4}", source.Address, source.Port, Util.UInt32ToIPAddress(wsoudpHdr.DstAddress), wsoudpHdr.DestPort, VPN_PROTOCOL.UDP);
                flowKey = flowKey.ToLower();
                udpflow = (UDPFlow)this.flowManager.FindFlow(flowKey);

                // Without a matching flow the datagram is only logged and dropped.
                if (udpflow != null)
                {
                    // it must be a data packet go and copy it to the inbound buffer
                    byte[] udpPayload = new byte[payloadLen];
                    // Just exclude the WSO Header from data
                    System.Array.Copy(data, ipHdrLen, udpPayload, 0, payloadLen);
                    // The sender endpoint is recorded on every packet, so the flow follows the
                    // most recent source.
                    udpflow.LocalEndPoint = source;

                    // The first four header bytes are logged in dotted form as the destination
                    // address.
                    Log.DebugLog("FLOW#{0} DstAddress {1}.{2}.{3}.{4} Port:{5} ProcessId {6} dataLength {7}",
                                     udpflow.Id, data[0], data[1], data[2], data[3], wsoudpHdr.DestPort, wsoudpHdr.ProcessId, data.Length);

                    // When the flow is not ready the payload is dropped, but LastIoTime is still
                    // refreshed below.
                    if (udpflow.FlowAppStreamReady)
                    {
                        udpflow.EnqueueOutboundPacket(udpPayload, false);

                    
                        Log.DebugLog("FLOW#{0} DstAddress {1}.{2}.{3}.{4} Port:{5} ",
                                        udpflow.Id, data[0], data[1], data[2], data[3], wsoudpHdr.DestPort);
                    }
                    else
                    {
                      
                        Log.WarnLog("FLOW#{0} Queue is full dropping UDP data DstAddress {1}.{2}.{3}.{4} Port:{5} ",
                                        udpflow.Id, data[0], data[1], data[2], data[3], wsoudpHdr.DestPort);

                    }

                    udpflow.LastIoTime = System.DateTime.Now;
                }
                else
                {
                    Log.DebugLog("No Flow DstAddress {0}.{1}.{2}.{3} Port:{4} ProcessId {5} dataLength {6}",
                                data[0], data[1], data[2], data[3], wsoudpHdr.DestPort, wsoudpHdr.ProcessId, data.Length);
                }

            }
            catch (Exception ex)
            {
                Log.DebugLog("HandleUdpConnection {0}",ex.Message);
            }
        }

        /// <summary>
        /// IPv6 version of the UDP handler with a fixed 44-byte header: a 16-byte destination
        /// address at 0, destination port at 16, a 16-byte source address at 20, source port at 36
        /// and process id at 40. Each port is taken from the low 16 bits of a 32-bit field and
        /// byte-reversed. The source fields are parsed, but the flow key uses the datagram's
        /// sender.
        /// </summary>
        private void HandleIPv6UdpAppConnection(IPEndPoint source, byte[] data, int retries =0)
        {
            try
            {
                Log.DebugLog("HandleIPv6UdpAppConnection");
                WsoUdpIPv6Header wsoudpHdr = new WsoUdpIPv6Header();
                Int32 ipHdrLen =44;

                // verify data is longer than the header
                if (data.Length <= ipHdrLen)
                {
                    Log.DebugLog("short UDPIPv6 header");
                    return;
                }
                Int32 index = 0;
                int payloadLen = data.Length - ipHdrLen;
                System.Array.Copy(data, 0, wsoudpHdr.DstAddress, 0, 16);
                index += 16;
                wsoudpHdr.DestPort = Util.ReverseBytes(Convert.ToUInt16(BitConverter.ToUInt32(data, index)));
                index += 4;
                System.Array.Copy(data, index, wsoudpHdr.SrcAddress, 0, 16);
                index += 16;
                wsoudpHdr.SrcPort = Util.ReverseBytes(Convert.ToUInt16(BitConverter.ToUInt32(data, index)));
                index += 4;
                wsoudpHdr.ProcessId = BitConverter.ToUInt32(data, index);

                UDPFlow udpflow = null;
                // Convert Destination Address & port
                string dstAddrString = Util.ConvertToIPv6Address(wsoudpHdr.DstAddress);

                // Same key layout as the IPv4 handler, with the destination written in IPv6 text
                // form before lowercasing.
                string flowKey = String.Format("{0}:{1}:{2}:{3}:{4}", source.Address, source.Port, dstAddrString, wsoudpHdr.DestPort, VPN_PROTOCOL.UDP);
                flowKey = flowKey.ToLower();
                udpflow = (UDPFlow)this.flowManager.FindFlow(flowKey);

                if (udpflow != null)
                {
                    // it must be a data packet go and copy it to the inbound buffer
                    byte[] udpPayload = new byte[payloadLen];
                    // Just exclude the WSO Header from data
                    System.Array.Copy(data, ipHdrLen, udpPayload, 0, payloadLen);

                    udpflow.LocalEndPoint = source;

                    Log.DebugLog("FLOW#{0} DstAddress {1} Port:{2} ProcessId {3} dataLength {4}",
                                     udpflow.Id, dstAddrString, wsoudpHdr.DestPort, wsoudpHdr.ProcessId, data.Length);

                    if (udpflow.FlowAppStreamReady)
                    {
                        udpflow.EnqueueOutboundPacket(udpPayload, false);


                        Log.DebugLog("FLOW#{0} DstAddress {1} Port:{2} ",
                                        udpflow.Id, dstAddrString, wsoudpHdr.DestPort);
                    }
                    else
                    {

                        Log.WarnLog("FLOW#{0} Queue is full dropping UDP data DstAddress {1} Port:{2} ",
                                        udpflow.Id, dstAddrString, wsoudpHdr.DestPort);

                    }

                    udpflow.LastIoTime = System.DateTime.Now;
                }
                else
                {
                    Log.DebugLog("No Flow DstAddress {0} Port:{1} ProcessId {2} dataLength {3}",
                                dstAddrString, wsoudpHdr.DestPort, wsoudpHdr.ProcessId, data.Length);

                }

            }
            catch (Exception ex)
            {
                Log.DebugLog("HandleIPv6UdpAppConnection {0}", ex.Message);
            }
        }

        /// <summary>
        /// Binds the IPv4 tunnel socket on all interfaces with a system-chosen port. When a local
        /// interface endpoint is found, it binds a second socket on that interface's address with
        /// the same port number. Last it binds the inbound listener on loopback with its own
        /// system-chosen port; neither of the last two gets a receive callback.
        /// </summary>
        private void StartLocalIPv4UdpServerCSharp()
        {
            // Outbound UDP server (Between driver and tunnel process)
            localTunnelUdpServer.Init(new IPEndPoint(IPAddress.Any, 0), ReceiveCallback, false);

            this.localTunnelUdpPort = localTunnelUdpServer.GetPort();
            Log.DebugLog("Local UDP proxy started on port: {0}", this.localTunnelUdpPort);

            EndPoint localEP;
            // Without a local interface endpoint the interface socket is skipped and startup
            // carries on.
            if (Util.GetLocalIPEndpoint(out localEP))
            {
                IPEndPoint localIPEndPoint = (IPEndPoint)localEP;
                Log.DebugLog("Local Endpoint {0}", localIPEndPoint.ToString());
                IPEndPoint interfaceEndPoint = new IPEndPoint(localIPEndPoint.Address, this.localTunnelUdpPort);

                this.localInterfaceUdpServer.Init(interfaceEndPoint, null, false);


                Log.DebugLog("UDP Server started at Local Endpoint {0}", interfaceEndPoint.ToString());
            }

            //Inbound UDP server (Flow between driver and tunnel process)
            IPEndPoint loopbackep = new IPEndPoint(IPAddress.Loopback, 0);
            this.localUdpInboundListener.Init(loopbackep, null, false);
        }

        /// <summary>
        /// Same three steps as the IPv4 setup, using IPv6 any, the local IPv6 interface and IPv6
        /// loopback.
        /// </summary>
        private void StartLocalIPv6UdpServerCSharp()
        {
            // Outbound UDP server (Between driver and tunnel process)
            localIPv6TunnelUdpServer.Init(new IPEndPoint(IPAddress.IPv6Any, 0), ReceiveIPv6Callback, false);

            this.localTunnelIPv6UdpPort = localIPv6TunnelUdpServer.GetPort();
            Log.DebugLog("Local IPv6 UDP proxy started on port: {0}", this.localTunnelIPv6UdpPort);

            EndPoint localEP;
            if (Util.GetLocalIPv6Endpoint(out localEP))
            {
                IPEndPoint localIPEndPoint = (IPEndPoint)localEP;
                Log.DebugLog("Local IPV6 Endpoint {0}", localIPEndPoint.ToString());
                IPEndPoint interfaceEndPoint = new IPEndPoint(localIPEndPoint.Address, this.localTunnelIPv6UdpPort);

                this.localIPv6InterfaceUdpServer.Init(interfaceEndPoint, null, false);


                Log.DebugLog("IPv6 UDP Server started at Local Endpoint {0}", interfaceEndPoint.ToString());
            }

            //Inbound UDP server (Flow between driver and tunnel process)
            IPEndPoint loopbackep = new IPEndPoint(IPAddress.IPv6Loopback, 0);
            this.localIPv6UdpInboundListener.Init(loopbackep, null, false);
        }
       

        /// <summary>
        /// Each listener binds to port 0 so the system picks a free port, which is read back after
        /// Listen; accepting starts only after all three ports are known.
        /// </summary>
        private void StartLocalTCPServerCSharp()
        {

            //TcpClient that caught conversation with driver 
            redirectTcpServer.Bind(IPAddress.Loopback, 0);
            redirectTcpServer.Listen();

            redirectIPv6TcpServer.Bind(IPAddress.IPv6Loopback, 0);
            redirectIPv6TcpServer.Listen();

            // The block listener exists only on IPv4 loopback.
            blockTcpServer.Bind(IPAddress.Loopback, 0);
            blockTcpServer.Listen();

            this.redirectTcpPort = ((IPEndPoint)(redirectTcpServer.GetEndPoint())).Port;
            this.redirectIPv6TcpPort = ((IPEndPoint)(redirectIPv6TcpServer.GetEndPoint())).Port;
            this.blockTcpPort = ((IPEndPoint)(blockTcpServer.GetEndPoint())).Port;

            redirectTcpServer.AcceptAsync(OnAccept);
            redirectIPv6TcpServer.AcceptAsync(OnAcceptIPv6);
            blockTcpServer.AcceptAsync(OnAcceptBlock);
        }

        private void StopLocalTCPServerCSharp()
        {
            Log.DebugLog("Stopping local TCP proxy Server");
            this.redirectTcpServer.Close();

            Log.DebugLog("Stopping local IPv6 TCP proxy Server");
            this.redirectIPv6TcpServer.Close();

            Log.DebugLog("Stopping local TCP block Server");
            this.blockTcpServer.Close();
        }
        /// <summary>
        /// Ports are read from the native server after it has started, so the start call has to
        /// come first.
        /// </summary>
        private void StartLocalTCPServerNative()
        {

            // Start naitve TCP local server
            NativeGo.StartLocalTCPServer();

            // Get ipv4 TCP server port
            this.redirectTcpPort = NativeGo.GetTcpV4ServerPort();

            // Get ipv6 TCP server port
            this.redirectIPv6TcpPort = NativeGo.GetTcpV6ServerPort();

            // Get block connection TCP server port
            this.blockTcpPort = NativeGo.GetTcpBlockServerPort();

        }

        private void StopLocalTCPServerNative()
        {
            NativeGo.StopLocalTCPServer();
        }
        private void StartLocalTCPServer()
        {
            if (this.useNative)
            {
                StartLocalTCPServerNative();
                return;
            }

            StartLocalTCPServerCSharp();
        }

        /// <summary>
        /// The native UDP start only sets the two tunnel ports; the managed UDP servers stay
        /// unbound on this path.
        /// </summary>
        private void StartLocalUDPServerNative()
        {
            NativeGo.StartLocalUDPServer();

            this.localTunnelUdpPort = NativeGo.GetUdpV4ServerPort();
            this.localTunnelIPv6UdpPort = NativeGo.GetUdpV6ServerPort();

            return;
        }

        private void StopLocalUDPServerNative()
        {
            NativeGo.StopLocalUDPServer();

            return;
        }

        private void StartLocalUDPServer()
        {
            if (this.useNative)
            {
                StartLocalUDPServerNative();
                return;
            }

            StartLocalIPv4UdpServerCSharp();
            StartLocalIPv6UdpServerCSharp();
            return;
        }

        /// <summary>
        /// Re-arms the accept before handling the connection, so the next client can be accepted
        /// while this one is processed and an exception in handling leaves the listener armed.
        /// </summary>
        private void OnAccept(ITcpConnection connection)
        {
            Log.DebugLog("OnAccept");
            try
            {
                redirectTcpServer.AcceptAsync(OnAccept);
                this.HandleTcpAppConnection(connection);

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "OnAccept:");
            }
        }
        private void OnAcceptIPv6(ITcpConnection connection)
        {
            Log.DebugLog("OnAcceptIPv6");
            try
            {
                redirectIPv6TcpServer.AcceptAsync(OnAcceptIPv6);
                this.HandleTcpAppConnection(connection);

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "OnAcceptIPv6:");
            }
        }

        /// <summary>
        /// Every connection on the block port is closed at once, after the accept has been
        /// re-armed.
        /// </summary>
        private void OnAcceptBlock(ITcpConnection connection)
        {

            Log.DebugLog("OnAcceptBlock");
            try
            {
                blockTcpServer.AcceptAsync(OnAcceptBlock);

                // close the connection as the connection is blocked
                connection.Close();

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "OnAcceptBlock:");
            }
        }
        #endregion


    }
}
