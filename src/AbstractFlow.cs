/*
 * Carries one proxied network flow over a shared tunnel as SOCKS5 messages. Static members hold
 * state common to all flows: the upstream set by OnTunnelConnected or OnMFAReqRecieved, the
 * fragment size, and callbacks for closing and byte counting. A flow is set up by Init, then
 * ConnectFlow queues an authenticate packet and either a connect or a UDP associate packet. Each
 * server reply goes to ProcessSocksResponse, which advances flowSocks5state until data replies
 * reach the subclass's SendResponseToApp. SendDataToServer fragments outgoing data, and CloseFlow
 * and the downstream pause and resume methods send control commands over the same upstream.
 */
using System;
using System.Text;
using VPNCommon;

namespace TunnelClient
{
    /// <summary>
    /// Flows compare equal and hash by id alone, so two instances with the same id collide in sets
    /// and dictionaries whatever their addresses or ports.
    /// </summary>
    public abstract class AbstractFlow : IEquatable<AbstractFlow>, IFlow
    {

        /// <summary>
        /// Shared by every flow. Each send method except CloseFlow dereferences it, so
        /// OnTunnelConnected or OnMFAReqRecieved must have run before any flow sends.
        /// </summary>
        private static IVpnUpstream tunnelUpStream;

        /// <summary>
        /// SendAuthenticate uses it for the application id, and SendDataToServer uses it to check
        /// that the tunnel is connected, so it must be set before ConnectFlow.
        /// </summary>
        public static TunnelClient TunnelClientInstance
        {
            get => tunnelClient;
            set => tunnelClient = value;
        }

        /// <summary>
        /// Every flow shares this one callback. It is called with a flow whose handshake failed or
        /// timed out, or that tried to send while not connected.
        /// </summary>
        public static Action<IFlow> FlowClosedCallback
        {
            get => flowClosedCallback;
            set => flowClosedCallback = value;
        }

        /// <summary>
        /// Set-only. It is invoked with true and the byte count of each upstream fragment, and with
        /// false and the payload length of each downstream data reply. Null disables the counting.
        /// </summary>
        public static Action<bool, int> LogData
        {
            set => logData = value;
        }

        public static IVpnUpstream TunnelUpStream => tunnelUpStream;
        public int Id => id;
        public VPN_PROTOCOL Protocol => protocol;
        /// <summary>
        /// The send checks elsewhere rely on the numeric order of Socks5State: any state below
        /// SOCKS5_CONNECTED counts as not yet connected.
        /// </summary>
        public bool IsFlowConnected => flowSocks5state == Socks5State.SOCKS5_CONNECTED;
        public bool IsFlowClosed => flowSocks5state == Socks5State.SOCKS5_FLOW_CLOSED;
        public bool IsFlowInit => flowSocks5state == Socks5State.SOCKS5_INIT;
        public string RemoteAddress => remoteAddress;

        public int RemotePort => remotePort;

        public int LocalPort => localPort;

        public string LocalAddress => localAddress;
        public uint ProcessId => processId;
        /// <summary>
        /// The handshake and data packets share this counter. Init resets it to 0, SendAuthenticate
        /// takes 0, SendConnect or SendAssociate takes 1, and data fragments continue from 2 with
        /// one number per fragment.
        /// </summary>
        public int Socks5DataSequenceNumber
        {
            get => socks5DataSequenceNumber;
            set => socks5DataSequenceNumber = value;
        }


        public bool FlowUpStreamReady => flowUpStreamReady;
        public bool FlowAppStreamReady => flowAppStreamReady;

        protected static readonly Log4Net Log = Log4Net.GetLogger();
        private readonly VPN_PROTOCOL protocol;
        private string processName;
        private string friendlyName;
        private string remoteAddress;
        private string localAddress;
        private int remotePort;
        private int localPort;

        private string remoteHostName;
        private uint processId;

        private int socks5DataSequenceNumber;
        private Socks5State flowSocks5state;
        private int id;
        /// <summary>
        /// All three flags start true. Only flowDownStreamReady changes behaviour here, by deciding
        /// whether a pause or resume command still has to be sent. The other two are only set and
        /// exposed to callers.
        /// </summary>
        private bool flowUpStreamReady = true;
        private bool flowDownStreamReady = true;
        private bool flowAppStreamReady = true;

        /// <summary>
        /// Payload bytes per upstream fragment, shared by all flows. It stays 1350 until a tunnel
        /// or MFA callback finds a non-empty fragment_size setting, which replaces it with that
        /// value minus 12. A non-numeric setting makes Convert.ToInt32 throw.
        /// </summary>
        private static int maxFragmentSize = 1350;
        private static Action<IFlow> flowClosedCallback;
        private static Action<bool, int> logData;
        private static TunnelClient tunnelClient = null;

        protected AbstractFlow(VPN_PROTOCOL protocol)
        {
            this.protocol = protocol;
        }

        /// <summary>
        /// Records the upstream for all flows and refreshes maxFragmentSize from configuration. An
        /// empty fragment_size keeps whatever size was set before.
        /// </summary>
        public static void OnTunnelConnected(IVpnUpstream vpnUpStreamObj)
        {
            Configuration conf = Configuration.GetInstance();
            if (conf["fragment_size"].Length > 0)
            {
                maxFragmentSize = Convert.ToInt32(conf["fragment_size"]) - 12;
            }

            tunnelUpStream = vpnUpStreamObj;
        }

        /// <summary>
        /// Takes the same steps as OnTunnelConnected, so Callback_SendMultiAuthDataToServer can
        /// send once this has run.
        /// </summary>
        public static void OnMFAReqRecieved(IVpnUpstream vpnUpStreamObj)
        {
            Configuration conf = Configuration.GetInstance();
            if (conf["fragment_size"].Length > 0)
            {
                maxFragmentSize = Convert.ToInt32(conf["fragment_size"]) - 12;
            }

            tunnelUpStream = vpnUpStreamObj;
        }

        /// <summary>
        /// Sends an ASCII string to the server as multi-auth fragments with no flow attached. Each
        /// fragment is marked in progress until no bytes are left, so the last one carries the END
        /// state. Example with size 1350 and 1400 bytes: index 0 sends 1350 with 50 left
        /// (IN_PROGRESS), and index 1 sends 50 with 0 left (END). With 2700 bytes the second
        /// fragment already ends the request, and index 2 computes 0 and breaks. An empty string
        /// sends nothing and still returns SUCCESS.
        /// </summary>
        public static VPN_RESULT Callback_SendMultiAuthDataToServer(string strData, bool highPriority = true)
        {
            Log.DebugLog("Sending data to server");

            byte[] data = Encoding.ASCII.GetBytes(strData);
            // Integer division counts the full fragments, and the loop runs one extra pass for the
            // remainder.
            int fragments = data.Length / maxFragmentSize;
            int totalFlowDataLeft = data.Length;

            for (int index = 0; index <= fragments; index++)
            {
                int currentFragmentSize = index == fragments ? data.Length % maxFragmentSize : maxFragmentSize;
                totalFlowDataLeft -= currentFragmentSize;
                if (currentFragmentSize == 0)
                {
                    break;
                }

                byte[] fragmentSizedData = new byte[currentFragmentSize];

                Array.Copy(data, index * maxFragmentSize, fragmentSizedData, 0, currentFragmentSize);

                MULTI_AUTH_STATE multiAuthState = totalFlowDataLeft == 0 ? MULTI_AUTH_STATE.MULTI_AUTH_CONTINUE_REQUEST_END : MULTI_AUTH_STATE.MULTI_AUTH_CONTINUE_REQUEST_IN_PROGRESS;

                byte[] outBuff = VpnFormat.AddMultiAuthVpnHeader(fragmentSizedData, VPN_OP_CODE.OP_Multi_AuthenticateRequest, SAML_AUTH_MODE.SAML_AUTH_CLIENT_MODE, multiAuthState);
                tunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_Multi_AuthenticateRequest, outBuff, null, highPriority);

                logData?.Invoke(true, currentFragmentSize);
            }

            return VPN_RESULT.SUCCESS;
        }

        public string GetProcessName()
        {
            return processName;
        }
        public string GetDomainName()
        {
            return remoteHostName;
        }
        public override int GetHashCode()
        {
            return id;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as AbstractFlow);
        }
        public bool Equals(AbstractFlow obj)
        {
            return obj != null && obj.id == id;
        }


        public abstract string FlowKey { get; }

        /// <summary>
        /// Resets the handshake state to SOCKS5_INIT and the sequence counter to 0, so a reused
        /// instance starts its handshake afresh. The readiness and pause flags are left as they
        /// were.
        /// </summary>
        public virtual void Init(int id, string process, string friendlyName, string remoteAddress, int remotePort,
            string localAddress, int localPort, string originSourceIP, string domain, uint processId)
        {
            this.id = id;
            this.processName = process;
            this.remoteAddress = remoteAddress;
            this.friendlyName = friendlyName;
            this.remotePort = remotePort;
            this.localAddress = localAddress;
            this.localPort = localPort;
            this.socks5DataSequenceNumber = 0;
            this.flowSocks5state = Socks5State.SOCKS5_INIT;
            this.remoteHostName = domain;
            this.processId = processId;
        }

        /// <summary>
        /// Queues the authenticate packet and then the connect or associate packet back to back,
        /// without waiting for the authenticate reply. ProcessSocksResponse matches each reply to
        /// the state later. Exceptions are logged and swallowed, and SUCCESS is returned whatever
        /// happened.
        /// </summary>
        public VPN_RESULT ConnectFlow()
        {
            Log.DebugLog("FLOW#{0} ConnectFlow", Id);
            try
            {
                SendAuthenticate();
                if (protocol == VPN_PROTOCOL.TCP)
                {
                    SendConnect();
                }
                else
                {
                    SendAssociate();
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "AbstractFlow::ConnectFlow");
            }

            return VPN_RESULT.SUCCESS;
        }

        public virtual void OnFlowConnected()
        {
            Log.DebugLog("FLOW#{0} Flow connected", Id);
        }
        /// <summary>
        /// Hands the flow to FlowClosedCallback. The state stays as the caller set it, such as
        /// SOCKS5_AUTH_FAILED or SOCKS5_CONNECT_FAILED.
        /// </summary>
        public virtual void OnFlowConnectFailed()
        {
            Log.DebugLog("FLOW#{0} Flow connect failed", Id);
            FlowClosedCallback(this);
        }
        public virtual void PauseFlowUpstream()
        {
            flowUpStreamReady = false;
            Log.DebugLog("FLOW#{0} Flow paused", Id);
        }
        public virtual void ResumeFlowUpstream()
        {
            flowUpStreamReady = true;
            Log.DebugLog("FLOW#{0} Flow resumed", Id);
        }
        /// <summary>
        /// Acts only on a connected flow. flowDownStreamReady makes repeated calls harmless: the
        /// pause command goes out once, and further calls send nothing until ResumeFlowDownStream
        /// sets the flag back.
        /// </summary>
        public virtual void PauseFlowDownStream()
        {
            if (!IsFlowConnected || IsFlowClosed)
            {
                Log.DebugLog("FLOW#{0} already closed", Id);
                return;
            }
            if (flowDownStreamReady)
            {
                Log.WarnLog("FLOW#{0} downstream paused", Id);

                flowDownStreamReady = false;

                // The command is the enum value as a 4-byte integer in the machine's byte order.
                // It is sent with sequence 0 instead of the data counter, so control packets use
                // up no data sequence numbers.
                byte[] command = BitConverter.GetBytes((int)Socks5_Vpn_VERSION_HEAD_LEN.CLIENT_SOCKS5_BYPASS_TUNNEL_PAUSE);
                byte[] outBuff = VpnFormat.AddSocks5VpnHeader(command, VPN_OP_CODE.OP_SOCK_5_Vpn, Id, 0);
                TunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_SOCK_5_Vpn, outBuff, this, false);
            }
        }
        /// <summary>
        /// Mirrors PauseFlowDownStream. The flag is set back to true only after the resume command
        /// has been handed to the upstream.
        /// </summary>
        public virtual void ResumeFlowDownStream()
        {
            if (!IsFlowConnected || IsFlowClosed)
            {
                Log.DebugLog("FLOW#{0} already closed", Id);
                return;
            }
            if (!flowDownStreamReady)
            {
                byte[] command = BitConverter.GetBytes((int)Socks5_Vpn_VERSION_HEAD_LEN.CLIENT_SOCKS5_UNBYPASS_TUNNEL_RESUME);
                byte[] outBuff = VpnFormat.AddSocks5VpnHeader(command, VPN_OP_CODE.OP_SOCK_5_Vpn, Id, 0);
                TunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_SOCK_5_Vpn, outBuff, this, false);
                Log.WarnLog("FLOW#{0} downstream resumed", Id);
                flowDownStreamReady = true;
            }
        }

        public virtual void PauseFlowAppStream()
        {
            flowAppStreamReady = false;
            Log.DebugLog("FLOW#{0} Flow app stream paused", Id);
        }
        public virtual void ResumeFlowAppStream()
        {
            flowAppStreamReady = true;
            Log.DebugLog("FLOW#{0} Flow app stream resumed", Id);
        }
        /// <summary>
        /// The closed state makes this run once. The close command goes out a single time, and the
        /// flow is marked closed even when there is no upstream to send through.
        /// </summary>
        public virtual void CloseFlow()
        {
            if (flowSocks5state == Socks5State.SOCKS5_FLOW_CLOSED)
            {
                Log.DebugLog("FLOW#{0} Closed already", Id);
                return;
            }
            byte[] data = BitConverter.GetBytes((int)Socks5_Vpn_VERSION_HEAD_LEN.CLIENT_SOCKS5_FlOW_CLOSED);
            byte[] packet = VpnFormat.AddSocks5VpnHeader(data, VPN_OP_CODE.OP_Sock5_Control_Command, id, 0);
            // No session has come up yet: the gateway knows no flow to close.
            tunnelUpStream?.ProcessUpstreamPacket(VPN_OP_CODE.OP_Sock5_Control_Command, packet, this, false);
            flowSocks5state = Socks5State.SOCKS5_FLOW_CLOSED;
        }

        /// <summary>
        /// Rejects the send and reports the flow closed if the handshake has not reached
        /// SOCKS5_CONNECTED or the tunnel client is down. Otherwise the data is cut the same way as
        /// in Callback_SendMultiAuthDataToServer, and each fragment takes the next sequence number.
        /// Example: 3000 bytes with size 1350 send 1350, 1350 and 300 bytes under three consecutive
        /// numbers. An empty array sends nothing and returns SUCCESS.
        /// </summary>
        public virtual VPN_RESULT SendDataToServer(byte[] data, bool highPriority = false)
        {
            Log.DebugLog("FLOW#{0} Sending data to server.", id);
            if (flowSocks5state < Socks5State.SOCKS5_CONNECTED || !TunnelClientInstance.Connected)
            {
                Log.WarnLog("FLOW#{0} Cannot send data as flow not connected.", id);
                FlowClosedCallback(this);
                return VPN_RESULT.ERR_FLOWCLOSED;
            }
            int fragments = data.Length / maxFragmentSize;
            for (int index = 0; index <= fragments; index++)
            {
                int currentFragmentSize = index == fragments ? data.Length % maxFragmentSize : maxFragmentSize;
                if (currentFragmentSize == 0)
                {
                    break;
                }


                byte[] fragmentSizedData = new byte[currentFragmentSize];
                Array.Copy(data, index * maxFragmentSize, fragmentSizedData, 0, currentFragmentSize);

                byte[] packet = VpnFormat.AddSocks5VpnHeader(fragmentSizedData, VPN_OP_CODE.OP_Sock5_Data, id, socks5DataSequenceNumber++);
                tunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_Sock5_Data, packet, this, highPriority);
                
                logData?.Invoke(true, currentFragmentSize);
            }

            return VPN_RESULT.SUCCESS;
        }

        /// <summary>
        /// Only reports the flow through FlowClosedCallback. The state is not changed, and no close
        /// command is sent here.
        /// </summary>
        public void OnFlowTimeOut()
        {
            Log.DebugLog("FLOW#{0} Flow Connect Timeout. Sending Flow Close and Bypass IOCTL", id);
            FlowClosedCallback(this);
        }

        /// <summary>
        /// Dispatches on the current state, so replies must arrive in handshake order. The first
        /// reply is read as the authenticate answer, the next as the connect or associate answer,
        /// and later ones as data. A reply in any other state, including after a close or a
        /// failure, is only logged.
        /// </summary>
        public void ProcessSocksResponse(byte[] packet)
        {
            Log.DebugLog("FLOW#{0} state:{1}", Id, flowSocks5state.ToString());
            switch (flowSocks5state)
            {
                case Socks5State.SOCKS5_AUTHENTICATING:
                case Socks5State.SOCKS5_AUTHENTICATING_UDP:
                    HandleAuthResponse(packet);
                    break;
                case Socks5State.SOCKS5_CONNECTING:
                    HandleConnectResponse(packet);
                    break;
                case Socks5State.SOCKS5_CONNECTED:
                    HandleDataResponse(packet);
                    break;
                default:
                    Log.WarnLog("Invalid Socks State");
                    break;
            }
        }

        public abstract VPN_RESULT SendResponseToApp(byte[] data);
        public abstract VPN_RESULT ShutDown(FLOW_SHUTDOWN param);
        public abstract VPN_RESULT ShutReadWrite(FLOW_SHUTDOWN param);

        /// <summary>
        /// On success both TCP and UDP flows move to SOCKS5_CONNECTING, so a UDP associate reply is
        /// also handled by HandleConnectResponse.
        /// </summary>
        private void HandleAuthResponse(byte[] socks5Response)
        {
            // Byte 1 holds the method or status. Zero is treated as success, and any other value
            // ends in SOCKS5_AUTH_FAILED and fails the flow as a refused connect does.
            if (socks5Response[1] == 0)
            {
                Log.DebugLog("FLOW#{0} Auth Complete", id);
                flowSocks5state = Socks5State.SOCKS5_CONNECTING;
            }
            else
            {
                Log.DebugLog("FLOW#{0} Auth Failed", id);
                flowSocks5state = Socks5State.SOCKS5_AUTH_FAILED;
                OnFlowConnectFailed();
            }
        }

        /// <summary>
        /// Reads the SOCKS5 reply layout: byte 0 is the version, byte 1 the reply code, byte 2
        /// reserved and byte 3 the address type. A reply shorter than 4 bytes reports the flow
        /// closed without changing its state. A wrong version marks SOCKS5_CONNECT_FAILED, and a
        /// nonzero reserved byte is only logged.
        /// </summary>
        private void HandleConnectResponse(byte[] socks5Response)
        {
            if (socks5Response.Length < 4)
            {
                Log.WarnLog("FLOW#{0} Socks Response length less than 4", id);
                FlowClosedCallback(this);
                return;
            }
            byte sockVer = socks5Response[0];
            byte conStatCode = socks5Response[1];
            byte addrType = socks5Response[3];

            if (socks5Response[2] != 0x00)
            {
                Log.WarnLog("FLOW#{0} Something wrong with socks5 Connect Response packet format 1", id);
            }
            if (sockVer != 0x05)
            {
                Log.WarnLog("FLOW#{0} Something wrong with socks5 Connect Response packet format 2", id);
                flowSocks5state = Socks5State.SOCKS5_CONNECT_FAILED;
                FlowClosedCallback(this);
                return;
            }

            // Only SOCKS5_CMD_SPECIFIC_SUCCESS connects the flow. The listed failures and any
            // other code all end in SOCKS5_CONNECT_FAILED and OnFlowConnectFailed and differ only
            // in the log line. That line names the host name when Init received one and the
            // address otherwise.
            switch ((Socks5Comm)conStatCode)
            {
                case Socks5Comm.SOCKS5_CMD_SPECIFIC_SUCCESS:
                    {
                        Log.DebugLog("FLOW#{0} Connected", id);
                        flowSocks5state = Socks5State.SOCKS5_CONNECTED;
                        OnFlowConnected();
                    }
                    break;

                case Socks5Comm.SOCKS5_CMD_SPECIFIC_SOCKS_FAILURE:
                case Socks5Comm.SOCKS5_CMD_SPECIFIC_NETWORK_UNREACHABLE:
                case Socks5Comm.SOCKS5_CMD_SPECIFIC_HOST_UNREACHABLE:
                case Socks5Comm.SOCKS5_CMD_SPECIFIC_CONNECTION_REFUSED:
                case Socks5Comm.SOCKS5_CMD_SPECIFIC_TTL_EXPIRED:
                case Socks5Comm.SOCKS5_CMD_SPECIFIC_COMMAND_NOT_SUPPORTED:
                    {
                        Configuration conf = Configuration.GetInstance();

                        Log.WarnLog("FLOW#{0} {1}: {2} host: {3}",
                            id,
                            conStatCode == (int)Socks5Comm.SOCKS5_CMD_SPECIFIC_SERVER_DNS_FAILURE
                                ? $"SERVER_DNS_FAILURE: DNS Server: {conf[Configuration.C_DNS_SERVER_ADDRESS_1]},{conf[Configuration.C_DNS_SERVER_ADDRESS_2]}"
                                : $"CONNECT_FAILURE",
                            (Socks5Comm)conStatCode,
                            string.IsNullOrEmpty(remoteHostName) ? remoteAddress : remoteHostName
                            );
                        flowSocks5state = Socks5State.SOCKS5_CONNECT_FAILED;
                        OnFlowConnectFailed();
                    }
                    break;

                default:
                    Log.WarnLog("FLOW#{0} Connect Internal Error: {1}", id, (Socks5Comm)conStatCode);
                    flowSocks5state = Socks5State.SOCKS5_CONNECT_FAILED;
                    OnFlowConnectFailed();
                    break;
            }
        }

        /// <summary>
        /// Empty payloads are only logged. Exceptions from the subclass's SendResponseToApp are
        /// logged and do not reach the caller of ProcessSocksResponse.
        /// </summary>
        private void HandleDataResponse(byte[] socks5Response)
        {
            try
            {
                Log.DebugLog("FLOW#{0} Received {1} data for from server", id, socks5Response.Length);
                if (socks5Response.Length > 0)
                {
                    logData?.Invoke(false, socks5Response.Length);
                    Log.DebugLog("FLOW#{0} Sending {1} bytes to app: {2}", id, socks5Response.Length, processName);
                    SendResponseToApp(socks5Response);
                }
                else
                {
                    Log.DebugLog("FLOW#{0} Received data length <= 0 ", id);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "AbstractFlow::HandleDataResponse");
            }
        }

        /// <summary>
        /// The guard keeps a flow that is already at or past its protocol's authenticating state
        /// from authenticating twice. The state is set before sending, so ProcessSocksResponse
        /// routes the reply to HandleAuthResponse. The application id comes from the static tunnel
        /// client, which must already be set.
        /// </summary>
        private void SendAuthenticate()
        {
            if ((protocol == VPN_PROTOCOL.TCP && flowSocks5state >= Socks5State.SOCKS5_AUTHENTICATING)
                || (this.protocol == VPN_PROTOCOL.UDP && flowSocks5state >= Socks5State.SOCKS5_AUTHENTICATING_UDP))
            {
                Log.ErrorLog("FLOW#{0} flow already authenticated", Id);
                return;
            }

            Log.DebugLog("FLOW#{0} Sending Authenticate friendlyName: {1} processName:{2}", Id, friendlyName, processName);
            flowSocks5state = protocol == VPN_PROTOCOL.TCP ? Socks5State.SOCKS5_AUTHENTICATING : Socks5State.SOCKS5_AUTHENTICATING_UDP;

            byte[] authPayload = VpnFormat.CreateSocks5Authenticate(tunnelClient.GetAppIdForSocks5Auth(processName,friendlyName));
            byte[] packet = VpnFormat.AddSocks5VpnHeader(authPayload, VPN_OP_CODE.OP_Sock5_Data, Id, Socks5DataSequenceNumber++);
            tunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_Sock5_Data, packet, this, true);
        }

        /// <summary>
        /// Sends CONNECT with the domain when Init received a non-empty one, and with the remote
        /// address otherwise. Like all handshake packets, it goes upstream with high priority.
        /// </summary>
        private void SendConnect()
        {
            if (protocol != VPN_PROTOCOL.TCP)
            {
                Log.ErrorLog("FLOW#{0} SendConnect called on non-TCP flow", Id);
                return;
            }

            if (flowSocks5state >= Socks5State.SOCKS5_CONNECTED)
            {
                Log.ErrorLog("FLOW#{0} SendConnect called on already connected flow", Id);
                return;
            }

            Log.DebugLog("FLOW#{0} Sending TCP Connect", Id);
            byte[] connectPayload = VpnFormat.CreateSocks5Connect(string.IsNullOrEmpty(remoteHostName) ? remoteAddress : remoteHostName, remotePort);
            byte[] packet = VpnFormat.AddSocks5VpnHeader(connectPayload, VPN_OP_CODE.OP_Sock5_Data, Id, Socks5DataSequenceNumber++);
            Log.DebugLog("FLOW#{0} Sending SOCKS CONNECT Len:{1}", Id, packet.Length);
            tunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_Sock5_Data, packet, this, true);
        }

        /// <summary>
        /// Does for UDP flows what SendConnect does for TCP, sending a UDP ASSOCIATE with the
        /// domain or, if none was given, the address.
        /// </summary>
        private void SendAssociate()
        {
            if (protocol != VPN_PROTOCOL.UDP)
            {
                Log.ErrorLog("FLOW#{0} SendAssociate called on non-UDP flow", id);
                return;
            }

            if (flowSocks5state >= Socks5State.SOCKS5_CONNECTED)
            {
                Log.ErrorLog("FLOW#{0} SendAssociate called on already connected flow", Id);
                return;
            }

            Log.DebugLog("FLOW#{0} Sending UDP Associate", Id);
            byte[] associatePayload = VpnFormat.CreateSocks5UDPAssociate(string.IsNullOrEmpty(remoteHostName) ? remoteAddress : remoteHostName, remotePort);
            byte[] packet = VpnFormat.AddSocks5VpnHeader(associatePayload, VPN_OP_CODE.OP_Sock5_Data, Id, Socks5DataSequenceNumber++);
            tunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.OP_Sock5_Data, packet, this, true);
        }
    }
}
