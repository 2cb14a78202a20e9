using System;
using System.Runtime.InteropServices;
using System.Text;
using TunnelClient;

namespace VPNCommon
{
    /// <summary>
    /// Wrapper over ClientRunTime.dll, the user-mode library of the callout driver. The driver
    /// reports each new connection and each held DNS packet through the callbacks given to Init,
    /// and applies the action it gets back. The static delegate fields keep every callback handed
    /// to the library reachable, so the garbage collector does not free one the driver may still
    /// call.
    /// </summary>
    public static class ClientRunTimeAdapter
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        public delegate VPN_ACTION TcIoCallBack(DriverCallbackData data);

        public delegate VPN_ACTION TcDnsIoCallback(DnsCallbackData data);

        public delegate VPN_ACTION TcResetIoCallback();

        /// <summary>
        /// TUNNEL means the index is free for a new flow.
        /// </summary>
        public delegate VPN_ACTION TcFlowIndexCallBack(int index);

        /// <summary>
        /// The forms the library calls: plain values in, the driver's own action out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate ClientRunTime.FlowAction IoCallBackNative(int protocol, string srcIp, int srcPort, string destIp, int destPort,
            int pid, int index, string processPath);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DnsIoCallbackNative(int protocol, string srcIp, int srcPort, string destIp, int destPort,
            int pid, int index, string processPath, IntPtr data, int length);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ResetIoCallbackNative();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool FlowIndexCallBackNative(int index);

        static TcIoCallBack ioCallBack;
        static TcDnsIoCallback dnsIoCallback;
        static TcResetIoCallback resetIoCallback;
        static TcFlowIndexCallBack flowIndexCallBack;

        static readonly IoCallBackNative ioCallBackNative = IoCallBackHandler;
        static readonly DnsIoCallbackNative dnsIoCallbackNative = DnsIoCallbackHandler;
        static readonly ResetIoCallbackNative resetIoCallbackNative = () => resetIoCallback();
        static readonly FlowIndexCallBackNative flowIndexCallBackNative = index => flowIndexCallBack(index) == VPN_ACTION.TUNNEL;

        [DllImport("ClientRunTime.dll", EntryPoint = "Init", CallingConvention = CallingConvention.StdCall)]
        private static extern void InitNative(IoCallBackNative io, DnsIoCallbackNative dns, ResetIoCallbackNative reset,
            FlowIndexCallBackNative flowIndex);

        /// <summary>
        /// The driver sends redirected TCP to the redirect ports, blocked TCP to the block port and
        /// redirected UDP to the UDP proxy ports. A DNS port of -1 means the driver leaves DNS alone.
        /// </summary>
        [DllImport("ClientRunTime.dll", EntryPoint = "InformLocalAddressPort", CallingConvention = CallingConvention.StdCall)]
        public static extern bool InformLocalAddressPort(int redirectTcpPort, int redirectIPv6TcpPort, int blockTcpPort,
            int localTunnelUdpPort, int localTunnelIPv6UdpPort, int dnsPort, int dnsIPv6Port, int svcHostFlag, int reserved,
            int useCacheForReauth);

        [DllImport("ClientRunTime.dll", EntryPoint = "StartIODevice", CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartIODeviceNative(int controlPort);

        [DllImport("ClientRunTime.dll", EntryPoint = "WsoEnableFiltering", CallingConvention = CallingConvention.StdCall)]
        public static extern void WsoEnableFiltering(bool enable);

        /// <summary>
        /// The verdict on the held packet index.
        /// </summary>
        [DllImport("ClientRunTime.dll", EntryPoint = "SetPacketAction", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetPacketAction(int index, ClientRunTime.FlowAction action, ClientRunTime.ProtocolType protocol);

        /// <summary>
        /// Returns a Win32 error code: 0 with the path written, 5 when access is denied. path must
        /// hold MAX_PATH characters.
        /// </summary>
        [DllImport("ClientRunTime.dll", EntryPoint = "GetProcessPath", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetProcessPath(StringBuilder path, uint pid);

        /// <summary>
        /// Expands the %VARIABLE% references of path in the environment of the user of hToken.
        /// </summary>
        [DllImport("ClientRunTime.dll", EntryPoint = "GetExpandedPath", CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetExpandedPath(string path, StringBuilder destination, int capacity, IntPtr hToken);

        /// <summary>
        /// Starts appPath with cmdLine as the user of userToken. Returns 1 when started, with the
        /// process handle in processInfo.
        /// </summary>
        [DllImport("ClientRunTime.dll", EntryPoint = "StartInteractiveProcess", CallingConvention = CallingConvention.StdCall)]
        public static extern int StartInteractiveProcess(IntPtr userToken, string appPath, string cmdLine, ref ProcessInfo processInfo);

        [DllImport("ClientRunTime.dll", EntryPoint = "TriggerDomainNetwork", CallingConvention = CallingConvention.StdCall)]
        public static extern void TriggerDomainNetwork();

        [DllImport("ClientRunTime.dll", EntryPoint = "Quit", CallingConvention = CallingConvention.StdCall)]
        public static extern void Quit();

        /// <summary>
        /// Called on every start; the new delegates replace the old ones.
        /// </summary>
        public static void Init(TcIoCallBack io, TcDnsIoCallback dns, TcResetIoCallback reset, TcFlowIndexCallBack flowIndex)
        {
            ioCallBack = io;
            dnsIoCallback = dns;
            resetIoCallback = reset;
            flowIndexCallBack = flowIndex;
            InitNative(ioCallBackNative, dnsIoCallbackNative, resetIoCallbackNative, flowIndexCallBackNative);
        }

        /// <summary>
        /// The driver takes its commands on the loopback UDP port of the driver_control_port setting.
        /// </summary>
        public static void StartIODevice()
        {
            int controlPort = Int32.Parse(Configuration.GetInstance()["driver_control_port"]);
            bool started = StartIODeviceNative(controlPort);
            Log.DebugLog("StartIODevice control port {0} returns {1}", controlPort, started);
        }

        public static void SetPacketAction(int index, VPN_ACTION action, int protocol)
        {
            SetPacketAction(index, ToFlowAction(action), (ClientRunTime.ProtocolType)protocol);
        }

        /// <summary>
        /// TUNNEL (REDIRECT_TRAFFIC) sends the traffic to a local proxy port and BLOCK
        /// (BLOCK_TRAFFIC) stops it. Anything else, UNDEFINED included, leaves it alone.
        /// </summary>
        private static ClientRunTime.FlowAction ToFlowAction(VPN_ACTION action)
        {
            if (action == VPN_ACTION.TUNNEL)
                return ClientRunTime.FlowAction.Redirect;
            if (action == VPN_ACTION.BLOCK)
                return ClientRunTime.FlowAction.Block;
            return ClientRunTime.FlowAction.Bypass;
        }

        private static ClientRunTime.FlowAction IoCallBackHandler(int protocol, string srcIp, int srcPort, string destIp, int destPort,
            int pid, int index, string processPath)
        {
            return ToFlowAction(ioCallBack(NewCallbackData<DriverCallbackData>(protocol, srcIp, srcPort, destIp, destPort, pid, index, processPath)));
        }

        /// <summary>
        /// The verdict on the DNS packet comes later through SetPacketAction.
        /// </summary>
        private static void DnsIoCallbackHandler(int protocol, string srcIp, int srcPort, string destIp, int destPort,
            int pid, int index, string processPath, IntPtr data, int length)
        {
            var dnsData = NewCallbackData<DnsCallbackData>(protocol, srcIp, srcPort, destIp, destPort, pid, index, processPath);
            dnsData.DnsData = new byte[length];
            dnsData.Length = length;
            Marshal.Copy(data, dnsData.DnsData, 0, length);
            dnsIoCallback(dnsData);
        }

        private static T NewCallbackData<T>(int protocol, string srcIp, int srcPort, string destIp, int destPort,
            int pid, int index, string processPath) where T : DriverCallbackData, new()
        {
            return new T
            {
                Protocol = (VPN_PROTOCOL)protocol,
                SrcIp = srcIp,
                SrcPort = srcPort,
                DestIp = destIp,
                DestPort = destPort,
                Pid = pid,
                Index = index,
                ProcessName = processPath
            };
        }
    }
}
