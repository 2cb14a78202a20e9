/*
 * Implements one UDP flow with its own background sender thread. EnqueueOutboundPacket queues app
 * datagrams and signals sendEvent. UdpFlowProcessor wakes on that event, on exitEvent or every 200
 * ms, and drains the queue through ProcessOutboundPacketsData into SendDataToServer, which adds a
 * Socks5 data header and passes the datagram upstream. Datagrams from the server go through
 * SendResponseToApp, which adds a WSO header with the remote and original source addresses and
 * hands them to the tunnel client. Init must run before enqueueing, because it creates the queue
 * and starts the thread.
 */
using System;
using VPNCommon;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TunnelClient
{
    public class UDPFlow : AbstractFlow
    {
        IPEndPoint localEndPoint;
        /// <summary>
        /// Set by Init and used as the source address in the WSO header of datagrams sent back to
        /// the app.
        /// </summary>
        String originSourceIP;
        /// <summary>
        /// Refreshed by each send, enqueue and response, and exposed through LastIoTime.
        /// </summary>
        DateTime lastIoTime;
        ConcurrentQueue<byte[]> outBoundDataQueue;
        Thread sendThread;
        /// <summary>
        /// Set by CloseFlow and by the exit event; both the sender loop and the drain loop check it
        /// between datagrams.
        /// </summary>
        bool shutdown = false;
        /// <summary>
        /// Auto-reset, so several enqueues before the thread waits collapse into one wakeup; the
        /// drain loop makes up for this by emptying the whole queue.
        /// </summary>
        AutoResetEvent sendEvent;
        AutoResetEvent exitEvent;

        public UDPFlow() : base(VPNCommon.VPN_PROTOCOL.IPPROTO_UDP)
        {
            sendEvent = new AutoResetEvent(false);
            exitEvent = new AutoResetEvent(false);
        }

        public DateTime LastIoTime
        {
            get
            {
                return this.lastIoTime;
            }
            set
            {
                this.lastIoTime = value;
            }
        }

        public IPEndPoint LocalEndPoint
        {
            get
            {
                return localEndPoint;
            }
            set
            {
                localEndPoint = value;
            }
        }

        /// <summary>
        /// Unlike the TCP key, this includes the remote endpoint, so one local port can map to
        /// several UDP flows. Lowercased like the keys the flow maps hold.
        /// </summary>
        public override string FlowKey
        {
            get
            {
                return string.Format("{0}:{1}:{2}:{3}:{4}", this.LocalAddress, this.LocalPort, this.RemoteAddress,
                    this.RemotePort, Protocol).ToLower();
            }
        }

        /// <summary>
        /// Resets the endpoint, source address and I/O time before base.Init, then replaces the
        /// queue and any earlier sender thread. The queue is created before the new thread starts.
        /// Datagrams still queued from an earlier use are dropped.
        /// </summary>
        public override void Init(Int32 id, String process, String friendlyName, String remoteAddress, Int32 remotePort,
            String localAddress, Int32 localPort, String originSourceIP, String domain, UInt32 processId)
        {
            this.localEndPoint = null;
            this.originSourceIP = originSourceIP;
            this.lastIoTime = DateTime.Now;

            base.Init(id, process, friendlyName, remoteAddress, remotePort, localAddress, localPort, originSourceIP, domain, processId);

            outBoundDataQueue = new ConcurrentQueue<byte[]>();

            if(sendThread != null)
            {
                sendThread.Abort();
                sendThread = null;
            }

            sendThread = new Thread(UdpFlowProcessor);
            sendThread.IsBackground = true;
            sendThread.Start();
        }

        /// <summary>
        /// Returns VPN_ERROR when no WSO header could be built, which happens when either address
        /// fails to parse or the remote address is neither IPv4 nor IPv6. Any exception is logged,
        /// closes the flow through FlowClosedCallback and returns VPN_ERROR.
        /// </summary>
        public override VPNCommon.VPN_RESULT SendResponseToApp(byte[] data)
        {
            try
            {
                Log.DebugLog("FLOW#{0} Sending data length: {1} to app LocalEndpoint-address: {2} OriginalDestAddress: {3}", 
                    this.Id, data.Length, this.originSourceIP, this.localEndPoint.ToString());

                this.lastIoTime = DateTime.Now;

                Byte[] wso_payload = this.GetUDPWsoHeader(data, originSourceIP);

                if (wso_payload != null)
                {
                    IPAddress dstIP = null;
                    IPAddress.TryParse(this.RemoteAddress, out dstIP);
                    // The IPv6 flag passed to SendUdpToApp follows the remote address family, the
                    // same one that picked the header in GetUDPWsoHeader.
                    if (dstIP.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        AbstractFlow.TunnelClientInstance.SendUdpToApp(wso_payload, true);
                    }
                    else
                    {
                        AbstractFlow.TunnelClientInstance.SendUdpToApp(wso_payload, false);
                    }

                    return VPNCommon.VPN_RESULT.VPN_OK;
                }
                else
                {
                    return VPNCommon.VPN_RESULT.VPN_ERROR;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "UDPFlow::SendResponseToApp");
                AbstractFlow.FlowClosedCallback.Invoke(this);

                return VPNCommon.VPN_RESULT.VPN_ERROR;
            }
        }

        public override void OnFlowConnected()
        {
            base.OnFlowConnected();
        }

        /// <summary>
        /// Order matters here. Set shutdown and signal exit first so the sender loop stops, then
        /// drop the queued datagrams and stop the thread, and only then close the base flow. The
        /// queue is swapped for an empty one, as the sender thread or an enqueuing thread may
        /// still reach it.
        /// </summary>
        public override void CloseFlow()
        {
            this.shutdown = true;
            this.exitEvent.Set();

            outBoundDataQueue = new ConcurrentQueue<byte[]>();

            if (this.sendThread != null)
            {
                sendThread.Abort();
                sendThread.Join(1000);
                sendThread = null;
            }
            
            base.CloseFlow();

            Log.DebugLog("UDP flow closed {0}", this.localEndPoint != null ? this.localEndPoint.ToString() : "NULL");
        }

        /// <summary>
        /// Refuses the datagram and closes the flow when the tunnel is not connected. Otherwise the
        /// size limit is MaxPacketSize minus 348: with 1500 the limit is 1152 bytes. A larger
        /// datagram is logged and dropped, not split, and the call returns VPN_ERROR.
        /// </summary>
        public override VPNCommon.VPN_RESULT SendDataToServer(byte[] data, bool highPriority = false)
        {
            VPNCommon.VPN_RESULT status = VPNCommon.VPN_RESULT.VPN_ERROR;
            Log.DebugLog("FLOW#{0} Sending data to server. Length: {1}", this.Id, data.Length);

            if (!AbstractFlow.TunnelClientInstance.Connected)
            {
                Log.WarnLog("FLOW#{0} Cannot send data as Tunnel not connected, drop it now and close the flow",
                    this.Id);

                AbstractFlow.FlowClosedCallback.Invoke(this);
                return status;
            }


            this.lastIoTime = DateTime.Now;

            int nMaxAppDataSize = AbstractFlow.TunnelClientInstance.MaxPacketSize - 348;

            if (data.Length <= nMaxAppDataSize)
            {
                // A zero address and port select the plain connected-flow header in
                // GetConstructedPacket, with no connectionless header.
                Byte[] tunnel_payload = this.GetConstructedPacket(data, 0, 0);
                
                Log.DebugLog("FLOW#{0} sending data packet of Length {1} full packet Length {2} ", this.Id, data.Length, tunnel_payload.Length);

                /* Send to Server*/
                AbstractFlow.TunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.SocksData, tunnel_payload, this, highPriority);

                status = VPNCommon.VPN_RESULT.VPN_OK;
            }
            else
            {
                Log.ErrorLog("FLOW#{0} Dropping the packet Length: {1} max_packet_size: {2} nMaxAppDataSize: {3} ",
                    this.Id,
                    data.Length,
                    AbstractFlow.TunnelClientInstance.MaxPacketSize, nMaxAppDataSize);
            }

            return status;
        }

        /// <summary>
        /// Queues the datagram for the sender thread and wakes it. VPN_OK means the datagram was
        /// queued.
        /// </summary>
        public  VPNCommon.VPN_RESULT EnqueueOutboundPacket(byte[] data, bool highPriority = false)
        {
            Log.DebugLog("FLOW#{0} EnqueueOutboundPacket", this.Id);
            VPNCommon.VPN_RESULT status = VPNCommon.VPN_RESULT.VPN_ERROR;
            
            // When the tunnel is down, the datagram is not queued and the flow is closed at once.
            if (!AbstractFlow.TunnelClientInstance.Connected)
            {
                Log.WarnLog("FLOW#{0} Cannot send data as Tunnel not connected, drop it now and close the flow",
                    this.Id);

                AbstractFlow.FlowClosedCallback.Invoke(this);
                return status;
            }

            this.lastIoTime = DateTime.Now;
            this.outBoundDataQueue.Enqueue(data);
            this.sendEvent.Set();
            status = VPNCommon.VPN_RESULT.VPN_OK;

            return status;
        }

        /// <summary>
        /// Both shutdown calls do nothing for UDP and always report VPN_OK.
        /// </summary>
        public override VPNCommon.VPN_RESULT ShutReadWrite(VPNCommon.FLOW_SHUTDOWN param)
        {
            return VPNCommon.VPN_RESULT.VPN_OK;
        }

        public override VPNCommon.VPN_RESULT ShutDown(VPNCommon.FLOW_SHUTDOWN param)
        {
            return VPNCommon.VPN_RESULT.VPN_OK;
        }

        /// <summary>
        /// A connectionless header with the given address and port is added first only when both
        /// are nonzero, and either way the result gets a Socks5 data header. Each call uses the
        /// current Socks5DataSequenceNumber and then increments it.
        /// </summary>
        public Byte[] GetConstructedPacket(Byte[] data, UInt32 dstAddr, UInt16 dstPort)
        {
            Byte[] client_payload = null;

            if (dstAddr != 0 && dstPort != 0)
            {
                Byte[] final_data = VpnFormat.AddConnectionLessHeader(data, dstAddr, dstPort, 1);

                Log.TraceLog("FLOW#{0} connectionlessheader {1}",this.Id, BitConverter.ToString(final_data));

                client_payload = VpnFormat.AddSocks5VpnHeader(final_data, VPN_OP_CODE.SocksData, Id, Socks5DataSequenceNumber++);
            }
            else
            {
                Log.TraceLog("FLOW#{0}  Socks5 connected flow", this.Id);
                client_payload = VpnFormat.AddSocks5VpnHeader(data, VPN_OP_CODE.SocksData, Id, Socks5DataSequenceNumber++);
            }

            return client_payload;
        }

        public override void PauseFlowUpstream()
        {
            base.PauseFlowUpstream();
            Log.DebugLog("FLOW#{0} UDP pause send queue", this.Id);
        }

        public override void ResumeFlowUpstream()
        {
            base.ResumeFlowUpstream();
            Log.DebugLog("FLOW#{0} UDP resume send queue", this.Id);
        }

        /// <summary>
        /// WaitAny returns 0 for sendEvent, 1 for exitEvent and WaitHandle.WaitTimeout after 200
        /// ms; a timeout matches no case and only rechecks shutdown. After a data wakeup it keeps
        /// draining while ProcessOutboundPacketsData reports leftovers. Any exception is logged and
        /// ends the thread.
        /// </summary>
        void UdpFlowProcessor()
        {
            Log.DebugLog("UdpFlowProcessor");

            try
            {
                while (!this.shutdown)
                {
                    int ev = WaitHandle.WaitAny(new WaitHandle[] { sendEvent, exitEvent }, TimeSpan.FromMilliseconds(200));
                    bool send_more = false;

                    switch (ev)
                    {
                        case 0: //data
                            {
                                Log.DebugLog("UdpFlowProcessor data event {0} osthread: {1}",
                                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                                    VPNCommon.Util.GetOsThreadID());

                                do
                                {
                                    if (this.shutdown)
                                    {
                                        break;
                                    }

                                    send_more = ProcessOutboundPacketsData();

                                } while (send_more);
                            }
                            break;
                        case 1:
                            {
                                Log.DebugLog("FlowProcessor Shutdown event signalled thread:{0}",
                                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                                // With shutdown set, the outer loop ends on its next check and the
                                // thread returns.
                                this.shutdown = true;
                            }
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.DebugLog("UdpFlowProcessor: Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Sends until the queue is empty or shutdown is set, and skips any failed dequeue. Returns
        /// true when datagrams remain, such as when shutdown stopped the loop or a datagram arrived
        /// after the loop's last emptiness check.
        /// </summary>
        Boolean ProcessOutboundPacketsData()
        {
            while (!this.outBoundDataQueue.IsEmpty && !this.shutdown)
            {
                byte[] data = null;

                bool bRet = outBoundDataQueue.TryDequeue(out data);

                if (bRet)
                {
                    SendDataToServer(data);
                }
            }

            return !this.outBoundDataQueue.IsEmpty;
        }

        /// <summary>
        /// Passes the remote address and port, the original source address, the process id and the
        /// local port to the Util header builder. Both ports go through Convert.ToUInt16, which
        /// throws for values outside 0 to 65535, and then Util.ReverseBytes. An IPv4 source is
        /// passed as a UInt32 read from its four address bytes in machine byte order, and an IPv6
        /// source as the IPAddress itself. Returns null when either address fails to parse or the
        /// remote address is neither IPv4 nor IPv6.
        /// </summary>
        private Byte[] GetUDPWsoHeader(byte[] data, string originalSourceIp)
        {
            IPAddress dstIP = null;
            if (IPAddress.TryParse(this.RemoteAddress, out dstIP))
            {
                if (dstIP.AddressFamily == AddressFamily.InterNetwork)
                {
                    Log.DebugLog("FLOW#{0} Sending data to app => OriginalDestAddress: {1}:{2}  Srcaddress: {3}:{4}",
                                     this.Id,
                                     this.RemoteAddress,
                                     this.RemotePort,
                                     originalSourceIp,
                                     this.LocalPort);


                    IPAddress srcIP = null;
                    if (IPAddress.TryParse(originalSourceIp, out srcIP))
                    {
                        return Util.AddWsoHeader(data,
                                                 dstIP,
                                                 (uint)Util.ReverseBytes(Convert.ToUInt16(this.RemotePort)),
                                                BitConverter.ToUInt32(srcIP.GetAddressBytes(), 0),
                                                ProcessId,
                                                (uint)Util.ReverseBytes(Convert.ToUInt16(this.LocalPort)));
                    }
                }
                else if (dstIP.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    Log.DebugLog("FLOW#{0} Sending data to app => OriginalDestAddress: {1}:{2}  Srcaddress: {3}:{4}",
                                     this.Id,
                                     this.RemoteAddress,
                                     this.RemotePort,
                                     originalSourceIp,
                                     this.LocalPort);
                    IPAddress srcIP = null;
                    if (IPAddress.TryParse(originalSourceIp, out srcIP))
                    {
                        return Util.AddWsoV6Header(data,
                                                 dstIP,
                                                 (uint)Util.ReverseBytes(Convert.ToUInt16(this.RemotePort)),
                                                srcIP,
                                                ProcessId,
                                                (uint)Util.ReverseBytes(Convert.ToUInt16(this.LocalPort)));
                    }
                }
            }
            
            return null;
        }
    }
}
