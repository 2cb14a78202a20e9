/*
 * Runs one VPN tunnel client. It reads settings from the shared Configuration and installs driver
 * callbacks that decide, for each connection, whether traffic is bypassed, blocked or tunneled. It
 * dials the gateway through either the native library or the C# SSL client, depending on
 * use_native_dataplane. StartClient takes the start/stop lock and runs Init to wire up DNS, NRPT,
 * the driver ports and the filters; it then either dials at once or leaves dialing to the first
 * flow that needs the tunnel. A dial goes StartRunClient, then RunClient, then the native or C#
 * path, and results come back through callbacks such as OnSslEstablished and
 * OnConfigurationReceived, which set vpnState to CONNECTED. Server control messages reach
 * ProcessPacket, while disconnect messages, stream failures and StopClient reach CleanUpClient,
 * which closes the stream and resets state so another dial can run.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using VPNCommon;
using VPNUtils;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;

namespace TunnelClient
{
    sealed public class TunnelClient : AbstractConfigChange
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();
        /// <summary>
        /// Holds the last constructed client. The static Ctrl+C handler has no instance of its own,
        /// so it raises shutdown through this reference.
        /// </summary>
        private static TunnelClient instance = null;
        // TCTriggerConfigSync used to signal Tunnel Clients
        public delegate TUNNEL_CONFIG_STATE TiggerConfigSync();
        // Fields //////////
        private readonly ITrafficRulesEnforcer trafficRulesEnforcer;
        //Upstream
        private readonly IVpnUpstream vpnUpstream;
        private readonly IVpnUpstream nativeVpnUpstream;  // this is temporary until native gives us a proper sendUp
        //Downstream
        private readonly IVpnDownstream vpnDownstream;

        /// <summary>
        /// Used only when use_native_dataplane is false. In native mode the session is driven
        /// through NativeGo instead, and SignalShutDown and CloseServerStream leave this client
        /// alone.
        /// </summary>
        private readonly ISslClient sslClient;
        private readonly INrptManager nrptManager;
        private readonly IDnsSearchDomain dnsSearchDomain;

        /// <summary>
        /// StartRunClient takes this with a zero-timeout TryEnter, so at most one dial runs and
        /// concurrent callers return at once instead of waiting. OnSSLAuthenticationFailure takes
        /// it with a plain lock so that its reset comes after the dial.
        /// </summary>
        private readonly object startRunclient = new object();
        /// <summary>
        /// Serializes StartClient and StopClient. Init may call StopClient and StartClient again
        /// while this lock is held; that works because a C# lock is re-entrant on the same thread.
        /// </summary>
        private readonly object startStopClientLock = new object();
        /// <summary>
        /// Guards the check-and-set of vpnState in RunClient, so only one caller can move the state
        /// from DISCONNECTED to CONNECTING.
        /// </summary>
        private readonly object runClientLock = new object();

        /// <summary>
        /// CleanUpClient takes this with a zero-timeout TryEnter. Overlapping cleanup requests from
        /// the streams, the native disconnect handler and ProcessPacket are dropped rather than
        /// queued.
        /// </summary>
        private readonly object startcleanup = new object();
        private readonly IAppConnectionHandler appConnectionHandler;
        private readonly IFlowManager flowManager;
        private readonly RecentActivity recentActivity = new RecentActivity();
        private IDNSHandler dnsHandler;
        private SamlAuthenticationHandler samlAuthHandler;

        /// <summary>
        /// Fallback subject name for gateway certificate pinning, set in OnConfigChanged from the
        /// profile's custom configuration. Empty means there is no fallback, so
        /// ValidateServerCertificate fails when the tunnel server address finds no root
        /// certificate.
        /// </summary>
        private string serverCertSn = string.Empty;

        /// <summary>
        /// Set by SignalShutDown, StopClient and Ctrl+C. RunClient refuses to dial while it is
        /// true, and StartClient clears it before Init.
        /// </summary>
        private bool shutdown;
        private bool shutdownInProgress;
        /// <summary>
        /// True once a dial has returned success, and StartRunClient skips dialing while it is set.
        /// Authentication failures, handshake timeouts, cleanup and StopClient reset it so a later
        /// flow can dial again.
        /// </summary>
        private bool runClientStarted;
        /// <summary>
        /// Set on the first Init pass under tunnel lockdown. It lets the restarted Init initialize
        /// the DNS handler and skip the restart cycle.
        /// </summary>
        private bool clientAlreadyInitialized;
        /// <summary>
        /// Set by StartClient and cleared at the end of StopClient. Together with the shutdown
        /// flags, it tells StartClient whether a second start would be redundant.
        /// </summary>
        private bool clientStarted;

        //Data Filled in by OnConfigurationReceived() and reset on connect.
        private int maxPacketSize;
        /// <summary>
        /// RunClient's switch works on DISCONNECTED, CONNECTING and CONNECTED.
        /// OnConfigurationReceived is where the state becomes CONNECTED, and DisconnectClient sets
        /// it back to DISCONNECTED.
        /// </summary>
        private VPN_STATE vpnState;
        private VPN_DISCONNECTED_REASON vpnDisconnectedReason;
        /// <summary>
        /// Holds DateTime.MinValue while not connected and is stamped in UTC when configuration
        /// arrives.
        /// </summary>
        private DateTime connectedSinceUtc = DateTime.MinValue;

        // Callback fields
        private Action forceNetworkChange;
        /// <summary>
        /// In STC mode, FetchClientCertFromStore calls this without a null check when the stored
        /// certificate has expired, so SetTriggerSyncCallback must have run before then.
        /// ProcessPacket uses a null-conditional call.
        /// </summary>
        private TiggerConfigSync tiggerConfigSync;

        /// <summary>
        /// Time of the last dial attempt or the last blocked response. IoCallbackHandler compares
        /// it with NextTryInterval while TunnelBlocked is set.
        /// </summary>
        public DateTime LastTryConnectTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Seconds to wait after a blocked response before dialing again. It starts at 10, and each
        /// block doubles it until it has passed 40, after which it drops to 5: 10 gives 20, 40, 80,
        /// then 5.
        /// </summary>
        public int NextTryInterval { get; set; } = 10;
        /// <summary>
        /// Once set, IoCallbackHandler no longer dials for new tunneled flows. ProcessPacket sets
        /// it when an STC device is reported as not whitelisted.
        /// </summary>
        public bool CertRevoked { get; set; }
        /// <summary>
        /// Set by a blocked authentication failure in ProcessPacket and cleared when configuration
        /// is received.
        /// </summary>
        public bool TunnelBlocked { get; set; }
        /// <summary>
        /// When true, certificate lookups stay in the machine store even if a user with an enabled
        /// user profile is logged in.
        /// </summary>
        public bool UseDeviceCertAuth { get; set; }
        public bool EnableDesktopNotification { get; set; }

        /// <summary>
        /// Chooses between NRPT rules and the local DNS proxy ports. HandleEnhancedDomainResolution
        /// changes it, and Init reads it when it builds the DNS handler and tells the driver its
        /// DNS ports.
        /// </summary>
        private bool useNrptManager = true;
        private DateTime lastTryConnectTime = DateTime.Now;
        bool cleanupStarted;

        //Flag to indicate if the tunnelagent should initialize native or csharp path
        private bool useNative = true;

        /// <summary>
        /// Builds every collaborator once. The streams, the native upstream and the SAML handler
        /// receive CleanUpClient, so any of them can tear the session down. useNative is read here
        /// and again in Init, so a setting changed before StartClient takes effect at start.
        /// </summary>
        public TunnelClient()
        {
            instance = this;
            if (!NativeGo.Check())
            {
                Log.ErrorLog("failed to load native");
            }
            Log.AlwaysLog("native library loaded successfully");

            Configuration config = Configuration.GetInstance();
            // Boolean.Parse throws on a null or non-boolean value, so construction needs
            // use_native_dataplane set to true or false.
            useNative = Boolean.Parse(config["use_native_dataplane"]);

            dnsSearchDomain = new DnsSearchDomain();

            nrptManager = new NrptManager();
            flowManager = new FlowManager(this);
            trafficRulesEnforcer = new TrafficRulesEnforcer();

            vpnState = VPN_STATE.DISCONNECTED;
            UpdateDisconnectReason(VPN_DISCONNECTED_REASON.NONE);

            sslClient = new SslClient();

            // Default size used until max_packet_size arrives in OnConfigurationReceived.
            maxPacketSize = 65535;
            vpnDownstream = new VpnDownstream(sslClient, CleanUpClient);
            vpnUpstream = new VpnUpstream(sslClient, CleanUpClient);
            nativeVpnUpstream = new NativeVpnUpstream(CleanUpClient);

            samlAuthHandler = new SamlAuthenticationHandler(CleanUpClient, this);
            appConnectionHandler = new AppConnectionHandler(flowManager);

            // Registration happens only here, so opcode routing on the C# downstream stays fixed
            // for the life of the object.
            RegisterDownStreamHandlers();
        }

        public VPN_STATE VpnState => vpnState;

        public SamlAuthenticationHandler SamlAuthHandler => samlAuthHandler;

        public IAppConnectionHandler AppConnectionHandler => appConnectionHandler;

        public VPN_DISCONNECTED_REASON VpnDisconnectedReason => vpnDisconnectedReason;

        public bool Connected => vpnState == VPN_STATE.CONNECTED;

        public DateTime ConnectedSinceUtc => connectedSinceUtc;

        public bool Connecting => vpnState == VPN_STATE.CONNECTING;

        public int MaxPacketSize => maxPacketSize;

        public bool ShutDown => shutdown;

        public bool ClientStarted => clientStarted;

        public bool ShutDownInProgress => shutdownInProgress;

        /// <summary>
        /// Invoked after gateway DNS failures, failed dials and driver errors. Every call site
        /// checks it for null first.
        /// </summary>
        public Action ForceNetworkChange { set { forceNetworkChange = value; } }

        public IDNSHandler DnsHandler => dnsHandler;

        public RecentActivity RecentActivity => recentActivity;

        public void SetTriggerSyncCallback(TiggerConfigSync value)
        {
            tiggerConfigSync = value;
        }

        /// <summary>
        /// Overwrites vpnState directly and leaves connectedSinceUtc and runClientStarted
        /// unchanged.
        /// </summary>
        public void SetVpnState(VPN_STATE value)
        {
            vpnState = value;
        }

        /// <summary>
        /// Flows and the MFA handler send through whichever upstream matches the data plane chosen
        /// at construction or at the last Init.
        /// </summary>
        public IVpnUpstream GetVpnUpStream()
        {
            if (useNative)
            {
                return nativeVpnUpstream; //temporary workaround until we have a proper sendUp for windows
            }
            return vpnUpstream;
        }

        /// <summary>
        /// With tunnel lockdown on and the tunnel mode TUNNELED, nothing is signalled unless
        /// forceQuit is set. Otherwise both shutdown flags are raised so RunClient refuses new
        /// dials, and the DNS handler and, on the C# path, the SSL client are told to stop.
        /// </summary>
        public void SignalShutDown(bool forceQuit = false)
        {
            Log.DebugLog("TunnelClient SignalShutdown");
            Configuration configuration = Configuration.GetInstance();
            TUNNEL_MODE mode = GetTunnelMode();

            // A missing or unparsable value leaves tunnelLockdown false, so only an explicit true
            // enables the lockdown guard.
            bool.TryParse(configuration["tunnel_lockdown"], out bool tunnelLockdown);

            if (tunnelLockdown && mode == TUNNEL_MODE.TUNNELED && !forceQuit)
            {
                return;
            }
            shutdownInProgress = shutdown = true;
            // we can choose not to shutdown Dnshandler to keep this process running
            if (dnsHandler != null)
            {
                dnsHandler.SignalShutDown();
            }
            if (!useNative)
            {
                sslClient.SignalShutDown();
            }
        }

        public CERT_AUTH_TYPE CertUsedForAuth()
        {
            if (sslClient != null)
                return sslClient.CertUsedForAuth();
            return CERT_AUTH_TYPE.DEVICE_CERT;
        }

        /// <summary>
        /// The zero-timeout TryEnter makes a second concurrent caller return at once, and
        /// runClientStarted prevents any further dial once one has succeeded. On the C# path the
        /// connect call blocks, so a caller from IoCallbackHandler waits for the dial to finish.
        /// </summary>
        public void StartRunClient()
        {
            try
            {
                VPN_RESULT result = VPN_RESULT.OPERATION_FAIL;
                // If TryEnter fails the lock is not held. For that reason the finally block checks
                // IsEntered before calling Exit, so it never releases a lock it did not take.
                if (Monitor.TryEnter(startRunclient, TimeSpan.Zero) && !runClientStarted)
                {
                    // move LastTryConnect time before runclient, to avoid tunnel connect blocked during MFA
                    LastTryConnectTime = DateTime.Now;
                    result = RunClient();
                    if (result == VPN_RESULT.OPERATION_SUCCESS)
                    {
                        runClientStarted = true;
                        Log.DebugLog("RunClient started successfully");
                    }
                }
                else
                {
                    Log.TraceLog("Semaphore cannot be acquired or RunClient already started");
                }

            }
            catch (Exception e)
            {
                Log.LogException(e, "StartRunClient");
                // An exception leaves the dial unmarked, so the next trigger can try again.
                runClientStarted = false;
            }
            finally
            {
                if (Monitor.IsEntered(startRunclient)) Monitor.Exit(startRunclient);
            }
        }

        /// <summary>
        /// Returns early when the client is already running. Otherwise it clears shutdown, marks
        /// the client started and runs Init under the start/stop lock. Dialing happens outside the
        /// lock: at once when on_demand is 0 or less, otherwise on the first flow that
        /// IoCallbackHandler routes to the tunnel.
        /// </summary>
        public void StartClient()
        {
            Log.DebugLog("StartClient");
            Configuration configuration = Configuration.GetInstance();

            lock (startStopClientLock)
            {
                if (clientStarted && !shutdown && !shutdownInProgress)
                {
                    Log.DebugLog("StartClient Client already started Shutdown {0}, ShutdownInProgress {1}", shutdown, shutdownInProgress);
                    return;
                }

                // Boolean.Parse throws if tunnel_state is null or not a boolean. A disabled tunnel
                // or TUN VPN mode records TUNNEL_DISABLED and returns without marking the client
                // started.
                if (!Boolean.Parse(configuration["tunnel_state"]) || configuration.IsTunVpnMode())
                {
                    Log.DebugLog("StartClient:: Tunnel Disabled, isTunVpnMode {0}", configuration.IsTunVpnMode());
                    UpdateDisconnectReason(VPN_DISCONNECTED_REASON.TUNNEL_DISABLED);
                    return;
                }

                // Force Reset to initial state before init
                shutdown = false;
                clientStarted = true;
                // Cleared so that a dial left marked by a previous session does not block the new
                // one.
                runClientStarted = false;

                Init();
                // Ctrl+C only raises shutdown through CtlCEventHandler; nothing is torn down by
                // that handler itself.
                Console.CancelKeyPress += new ConsoleCancelEventHandler(CtlCEventHandler);
                Log.DebugLog("StartClient Client started successfully");
            }

            // Int32.Parse throws on a null or non-numeric on_demand value. For example, 0 dials
            // now, while 1 waits for tunneled traffic.
            if (Int32.Parse(configuration["on_demand"]) <= 0)
            {
                Log.DebugLog("StartClient: OnDemand set to false : {0}, fire up the connection", configuration["on_demand"]);
                StartRunClient();
            }
            Log.DebugLog("StartClient Exit");
        }

        /// <summary>
        /// Applies the same lockdown guard as SignalShutDown. Then, under the start/stop lock, it
        /// raises the shutdown flags, runs Quit to tear down the driver, DNS and session, and
        /// clears clientStarted. shutdownInProgress is true only while Quit runs; shutdown stays
        /// true until the next StartClient.
        /// </summary>
        public void StopClient(bool forceQuit = false, bool invokedfromServiceOnStop = false)
        {
            Log.DebugLog("StopClient");
            Configuration configuration = Configuration.GetInstance();
            TUNNEL_MODE mode = GetTunnelMode();

            bool.TryParse(configuration["tunnel_lockdown"], out bool tunnelLockdown);

            if (tunnelLockdown && mode == TUNNEL_MODE.TUNNELED && !forceQuit)
            {
                return;
            }

            lock (startStopClientLock)
            {
                shutdown = true;
                shutdownInProgress = true;
                runClientStarted = false;

                Quit();

                clientStarted = false;
                shutdownInProgress = false;
            }
            // The forced collection is skipped when the service itself is stopping.
            if (!invokedfromServiceOnStop)
            {
                GC.Collect();
            }
            Log.DebugLog("StopClient Exit");
        }

        public void ClearTrafficRules()
        {
            Log.DebugLog("ClearTrafficRules");
            if (trafficRulesEnforcer != null)
            {
                trafficRulesEnforcer.ClearTrafficRules();
            }
            Log.DebugLog("ClearTrafficRules Exit");
        }

        public void SendUdpToApp(byte[] data, bool isipv6endpoint)
        {
            appConnectionHandler.SendUdpToApp(data, isipv6endpoint);
        }

        /// <summary>
        /// Resets only the state fields. Closing the gateway stream is left to CleanUpClient and
        /// CloseServerStream.
        /// </summary>
        public void DisconnectClient()
        {
            vpnState = VPN_STATE.DISCONNECTED;
            connectedSinceUtc = DateTime.MinValue;
        }

        public void UpdateDisconnectReason(VPN_DISCONNECTED_REASON reason)
        {
            Log.DebugLog("Tunnel Disconnected. Reason: {0}", reason);
            vpnDisconnectedReason = reason;
        }

        /// <summary>
        /// Refreshes the pinning fallback name on every profile change and clears it when the
        /// profile has none. When the tunnel configuration carries the enhanced resolution setting,
        /// the decision comes from HandleEnhancedDomainResolution; otherwise a DNS update in
        /// progress is reported.
        /// </summary>
        public override TUNNEL_STATE OnConfigChanged(ProfileConfiguration pc)
        {
            if (pc.CustomConfiguration?.ServerCertSN != null)
            {
                serverCertSn = pc.CustomConfiguration.ServerCertSN;
            }
            else
            {
                serverCertSn = string.Empty;
            }
            Log.DebugLog("Server Cert CN {0}", serverCertSn);

            if (pc.TunnelConfiguration?.EnhancedDomainResolution != null)
                return HandleEnhancedDomainResolution(pc.TunnelConfiguration);
            return TUNNEL_STATE.TUNNEL_DNS_UPDATE_INPROGRESS;
        }

        // Exposed for UI
        public TUNNEL_MODE GetTunnelMode()
        {
            return trafficRulesEnforcer.GetTunnelMode();
        }

        // Exposed for UI
        public string GetAppIdForSocks5Auth(string processName, string friendlyName)
        {
            // In TUNNELED mode the SOCKS5 app ID is the process name. In every other mode it is
            // the friendly name.
            return GetTunnelMode() != TUNNEL_MODE.TUNNELED ? friendlyName : processName;
        }

        // Exposed for UI
        public VPN_ACTION GetActionForDomain(string domain)
        {
            return trafficRulesEnforcer.ApplyRuleOnDomain(domain);
        }

        public bool CheckIfDomainPartOfUseInternalDnsForDomains(string domain)
        {
            return trafficRulesEnforcer.CheckIfDomainPartOfUseInternalDnsForDomains(domain);
        }

        // Exposed for UI
        public VPN_ACTION GetDefaultAction()
        {
            return trafficRulesEnforcer.GetDefaultAction();
        }

        // On Password change or user session changed, reconnect if needed
        public bool DoReconnectTunnel()
        {
            bool doReconnectTunnel = false;
            try
            {
                //reconnect the tunnel if parameter clear_bind_cache is set
                if (Boolean.TryParse(Configuration.GetInstance()["clear_bind_cache"].ToLower(), out bool clearBindCache))
                {
                    if (Connected && clearBindCache)
                    {
                        Log.DebugLog("Reconnect the tunnel on UserLoggedIn Event clearbind cache");
                        doReconnectTunnel = true;
                    }
                }
                bool prelogonRules = trafficRulesEnforcer.GetPrelogonStatus();
                doReconnectTunnel = doReconnectTunnel || (Connected && !prelogonRules);
                Log.DebugLog("Reconnect the tunnel re-evaluate traffic rules connected: {0} : prelogontrafficrules: {1}",
                    Connected, prelogonRules);
            }
            catch (Exception e) { Log.LogException(e, "DoReconnectTunnel"); }
            return doReconnectTunnel;
        }

        /// <summary>
        /// Called by AW_PUSH_COMPLETE with null, after AW_PUSH has already stored the settings, or
        /// by the native configuration handler with the whole configuration text. It marks the
        /// tunnel CONNECTED, stamps the connect time, clears TunnelBlocked and notifies DNS search
        /// domains and app connections. On the C# path, flows are also told that the upstream is
        /// ready.
        /// </summary>
        public void OnConfigurationReceived(string config)
        {
            Log.AlwaysLog("OnConfigurationReceived");

            if (config != null)

            {
                Log.DebugLog("configurtions {0}", config);
                SetConfigurationStr(config);
            }

            Configuration configuration = Configuration.GetInstance();
            configuration.DumpConfiguration();

            vpnState = VPN_STATE.CONNECTED;
            connectedSinceUtc = DateTime.UtcNow;

            dnsSearchDomain.OnGatewaySearchDomainReceived();

            // Convert.ToInt32 turns a null string into 0 and throws on a non-numeric one.
            maxPacketSize = Convert.ToInt32(configuration["max_packet_size"]);
            appConnectionHandler.OnTunnelConnected();
            TunnelBlocked = false;

            if (!useNative)
            {
                AbstractFlow.OnTunnelConnected(vpnUpstream);
                flowManager.OnTunnelConnected();
            }
        }

        //Static Methods
        static void CtlCEventHandler(object sender, ConsoleCancelEventArgs args)
        {
            Log.InfoLog("Caught Ctl C. Cleaning Up Application.");
            instance.shutdown = true;
        }

        // Private methods ////////////
        private TUNNEL_STATE HandleEnhancedDomainResolution(TunnelConfiguration tunnelConfig)
        {
            TUNNEL_STATE ret = TUNNEL_STATE.TUNNEL_DNS_UPDATE_INPROGRESS;
            if (!string.IsNullOrEmpty(tunnelConfig.EnhancedDomainResolution) &&
                Boolean.TryParse(tunnelConfig.EnhancedDomainResolution, out bool val))
            {
                if (val == useNrptManager)
                {
                    Log.DebugLog("HandleEnhancedDomainResolution Changed {0} => {1}", useNrptManager, val);
                    useNrptManager = !val;
                    ret = TUNNEL_STATE.TUNNEL_CONFIGURATION_IGNORE;
                }
            }
            else
            {
                Log.DebugLog("HandleEnhancedDomainResolution set to default: false");
                // Use default dns handlers
                useNrptManager = true;
            }
            return ret;
        }

        //CB
        private void OnSslEstablished()
        {
            Log.DebugLog("OnSslEstablished");
            Configuration configuration = Configuration.GetInstance();

            Log.InfoLog("Device Id:{0} Device Name:{1}", configuration["device_id"], configuration["device_name"]);

            if (!useNative)
            {
                vpnUpstream.OnSslConnected();

                byte[] configReq = VpnFormat.CreateConfigRequestIpPacket();
                // The AW_PUSH and AW_PUSH_COMPLETE handlers in ProcessPacket later fill in and
                // confirm the configuration this request asks for.
                vpnUpstream.ProcessUpstreamPacket(VPN_OP_CODE.AW_SAML_CONFIG_REQUEST, configReq, null, true);

                //Initiate Downstream
                //OnSslConnected has to be called from here, after sent Config request Upstream
                //OnSslConnected start the read thread for Downstream
                //If packet received before Upstream, then we will receive AW_RECONNECT message, as gateway will not be able to find the session
                vpnDownstream.OnSslConnected();
            }


            bool clearBindCache = false;
            // A failed parse and a false value both skip the purge.
            if (Boolean.TryParse(configuration["clear_bind_cache"], out clearBindCache)) if (clearBindCache) { Log.DebugLog("Clearing bind cache"); PurgeKlistBind(); }

            ClientRunTimeAdapter.TriggerDomainNetwork();
        }
        //CB
        private void OnSSLAuthenticationFailure()
        {
            Log.DebugLog("OnSSLAuthenticationFailure");
            DisconnectClient();
            UpdateDisconnectReason(VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED);
            // The native session reports on a pool thread, possibly before StartRunClient has
            // marked the dial as started; taking its lock makes this reset come after that.
            lock (startRunclient) runClientStarted = false;
        }

        /// <summary>
        /// Runs klist query_bind and then klist purge_bind through cmd.exe as the logged-in user,
        /// logging each output. Returns true only when a user is logged in, impersonation succeeds
        /// and both commands run without an exception. The finally block reverts impersonation on
        /// every path, including the early returns.
        /// </summary>
        private bool PurgeKlistBind()
        {
            // Run K list query and klist purge commands.
            bool returnVal = false;
            ImpersonationHelper impersonationHelper = new ImpersonationHelper();
            Log.DebugLog("PurgeKlistBind Entry");
            try
            {
                if (!Util.IsInteractiveUserLoggedIn())
                {
                    Log.DebugLog("Interactive User not logged in");
                    return returnVal;
                }
                if (!impersonationHelper.ImpersonateLoggedInUser())
                {
                    Log.ErrorLog("Unable to impersonate User");
                    return returnVal;
                }

                Process klistQuery = new Process();
                klistQuery.StartInfo.FileName = "cmd.exe";
                klistQuery.StartInfo.Arguments = "/c klist query_bind";
                klistQuery.StartInfo.UseShellExecute = false;
                //use the output stream from the process
                klistQuery.StartInfo.RedirectStandardOutput = true;
                klistQuery.StartInfo.CreateNoWindow = true; //Hide the window

                // WaitForExit stops waiting after two seconds, but ReadToEnd then keeps reading
                // until the process closes its output, so a klist that does not exit still holds
                // up this call.
                klistQuery.Start();
                //wait 2 seconds for it to exit
                klistQuery.WaitForExit(2000);
                //use the output
                string output = klistQuery.StandardOutput.ReadToEnd();
                Log.DebugLog("PurgeKlistBind: klist_query output {0}", output);

                // The purge runs whatever the query printed; the query output is only logged.
                Process klistPurge = new Process();
                klistPurge.StartInfo.FileName = "cmd.exe";
                klistPurge.StartInfo.Arguments = "/c klist purge_bind";
                klistPurge.StartInfo.UseShellExecute = false;
                //use the output stream from the process
                klistPurge.StartInfo.RedirectStandardOutput = true;
                klistPurge.StartInfo.CreateNoWindow = true; //Hide the window
                klistPurge.Start();
                //wait 2 seconds for it to exit
                klistPurge.WaitForExit(2000);
                //use the output
                output = klistPurge.StandardOutput.ReadToEnd();
                Log.DebugLog("PurgeKlistBind: klist purge_bind output {0}", output);
                returnVal = true;

            }
            catch (Exception e) { Log.LogException(e, "PurgeKlistBind"); }
            finally
            {
                impersonationHelper.RevertImpersonation();
            }
            Log.DebugLog("Exit PurgeKlistBind");
            return returnVal;

        }

        //CB
        private void OnServerDnsFailure()
        {
            Log.DebugLog("OnServerDnsFailure");
            DisconnectClient();
            UpdateDisconnectReason(VPN_DISCONNECTED_REASON.GATEWAY_UNREACHABLE);

            // call callback in tunnelagent
            if (forceNetworkChange != null)
            {
                forceNetworkChange();
            }
        }

        /// <summary>
        /// Reports a handshake timeout as an authentication failure. Unlike
        /// OnSSLAuthenticationFailure, it clears runClientStarted without taking the dial lock.
        /// </summary>
        private void OnSslHandshakeTimeOut()
        {
            Log.ErrorLog("OnSslHandshakeTimeOut");
            DisconnectClient();
            UpdateDisconnectReason(VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED);
            runClientStarted = false;
        }

        /// <summary>
        /// Pins the gateway by public key. Any TLS policy error fails at once. Otherwise the
        /// presented key must equal, ignoring case, the key of a valid Trusted Root certificate
        /// whose subject matches tunnel_server_address, or, failing that, serverCertSn. The current
        /// user's store is used when a user profile is enabled and a user is logged in, and the
        /// machine store otherwise. Each return path closes the store and reverts impersonation;
        /// exceptions revert it and are rethrown.
        /// </summary>
        bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            bool returnValue = false;
            ImpersonationHelper impersonationHelper = null;
            Configuration configuration = Configuration.GetInstance();

            try
            {
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    Log.ErrorLog("Certificate error: {0}", sslPolicyErrors);
                }
                else
                {
                    StoreLocation location = StoreLocation.LocalMachine;
                    bool isuserprofileEnabled = Util.IsUserProfileEnable();
                    if (isuserprofileEnabled && Util.IsInteractiveUserLoggedIn())
                    {
                        impersonationHelper = new ImpersonationHelper();
                        location = StoreLocation.CurrentUser;
                        impersonationHelper.ImpersonateLoggedInUser();
                    }
                    X509Store x509CertStore =
                        new X509Store(StoreName.Root,
                                      location);

                    // OpenExistingOnly makes Open throw rather than create the store, and that
                    // exception goes to the catch, which rethrows it.
                    x509CertStore.Open(OpenFlags.OpenExistingOnly);
                    X509Certificate2Collection listOfValidServerCerts =
                        x509CertStore.Certificates.Find(X509FindType.FindBySubjectName, configuration["tunnel_server_address"], true);

                    // if we don't find the certificate in the store using the server hostname,
                    // we will use the pinned serverCertSN value set in the registry or customconfiguration
                    if (listOfValidServerCerts.Count <= 0)
                    {
                        Log.ErrorLog("No valid pinned Server cert found in Trusted Root Store for tunnel server {0}"
                            , configuration["tunnel_server_address"]);
                        if (string.IsNullOrEmpty(serverCertSn))
                        {
                            Log.ErrorLog("Empty serverCertSN from customConfiguration");
                            x509CertStore.Close();
                            impersonationHelper?.RevertImpersonation();
                            return returnValue;
                        }

                        listOfValidServerCerts = x509CertStore.Certificates.Find(X509FindType.FindBySubjectName, serverCertSn, true);
                        if (listOfValidServerCerts.Count <= 0)
                        {
                            Log.ErrorLog("No valid pinned Server cert found in Trusted Root Store for Custom config Name {0}", serverCertSn);
                            x509CertStore.Close();
                            impersonationHelper?.RevertImpersonation();
                            return returnValue;
                        }
                    }

                    // GetPublicKeyString returns the key as hexadecimal text, so comparing the
                    // strings compares the key bytes. The case-insensitive comparison accepts
                    // either hex case.
                    string hostPublicKeyString = certificate.GetPublicKeyString();

                    if (string.IsNullOrEmpty(hostPublicKeyString))
                    {
                        Log.ErrorLog("No public key in the certificate that the server presented during handshake");
                        x509CertStore.Close();
                        impersonationHelper?.RevertImpersonation();
                        return returnValue;
                    }

                    // The first store certificate with an equal key ends the loop with true. If
                    // none matches, returnValue stays false.
                    foreach (X509Certificate2 validCert in listOfValidServerCerts)
                    {
                        X509Certificate2 serverCert = certificate as X509Certificate2;
                        Log.InfoLog("Validating certificate with thumbprint {0} from the store against server cert {1}"
                        , validCert.Thumbprint, serverCert.Thumbprint);
                        string storeCertPublicKeyString = validCert.GetPublicKeyString();

                        if (!string.IsNullOrEmpty(storeCertPublicKeyString) &&
                            hostPublicKeyString.Equals(storeCertPublicKeyString, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.DebugLog("Matching pinned Server certificate with thumbprint {0} found in store: {1}", validCert.Thumbprint, location);
                            x509CertStore.Close();
                            returnValue = true;
                            break;
                        }
                    }

                    x509CertStore.Close();
                    impersonationHelper?.RevertImpersonation();
                }
            }
            catch (Exception e)
            {
                impersonationHelper?.RevertImpersonation();
                throw e;
            }

            return returnValue;
        }

        /// <summary>
        /// Selects the client certificate with the same rules as the C# path and hands its
        /// thumbprint to the native library, which loads it from the machine or user store. The
        /// store choice repeats the impersonation condition of FetchClientCertFromStore, so the
        /// native side looks in the store where the certificate was found. Finding no certificate
        /// records an authentication failure and throws; a failed native load also throws.
        /// </summary>
        private void FetchClientCertFromStoreNative()
        {
            X509Certificate2Collection listOfValidCertificate = FetchClientCertFromStore();
            if (listOfValidCertificate.Count == 0)
            {
                DisconnectClient();
                UpdateDisconnectReason(VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED);
                throw new Exception("no certificate found");
            }
            // Only the first entry is used. Every addition in the selection loop follows a Clear,
            // so the collection holds at most one certificate.
            string thumbprint = listOfValidCertificate[0].Thumbprint;

            // now open the store and impersonate ourselves
            ImpersonationHelper impersonationHelper = null;
            StoreLocation location = StoreLocation.LocalMachine;

            // A device certificate was fetched from the machine store, as in FetchClientCertFromStore.
            if (Util.IsUserProfileEnable() && Util.IsInteractiveUserLoggedIn() && !UseDeviceCertAuth)
            {
                impersonationHelper = new ImpersonationHelper();
                location = StoreLocation.CurrentUser;
                impersonationHelper.ImpersonateLoggedInUser();
            }

            bool certLoaded = false;
            if (location == StoreLocation.LocalMachine)
            {
                certLoaded = NativeGo.LoadCertificateFromStore("machine", thumbprint);
            }
            else
            {
                certLoaded = NativeGo.LoadCertificateFromStore("user", thumbprint);
            }
            impersonationHelper?.RevertImpersonation();

            if (!certLoaded)
            {
                throw new Exception("loading cert from store in native failed");
            }
        }

        /// <summary>
        /// Returns at most one certificate from the personal store: the user's store when a user
        /// profile is enabled, a user is logged in and UseDeviceCertAuth is false, and the machine
        /// store otherwise. With an STC certificate on record, only that thumbprint counts, and
        /// only if it has not expired. With LiteDB credentials, both the subject fragment and the
        /// profile's mapped thumbprint must match. Otherwise any certificate containing the subject
        /// fragment qualifies, and the latest NotAfter wins.
        /// </summary>
        private X509Certificate2Collection FetchClientCertFromStore()
        {
            DateTime latestExpiryDate = DateTime.MinValue;
            X509Certificate2Collection listOfValidCertificate = new X509Certificate2Collection();
            ImpersonationHelper impersonationHelper = null;
            try
            {
                StoreLocation location = StoreLocation.LocalMachine;

                Configuration config = Configuration.GetInstance();
                string thumbprint = string.Empty;
                bool isStcEnabled = false;
                var isUseLiteDb = config.UseLiteDb();
                var impersonateUser = Util.IsUserProfileEnable() && Util.IsInteractiveUserLoggedIn() && !UseDeviceCertAuth;
                bool authCredentials = true;
                // isStcEnabled is set only when the database holds a certificate for this device;
                // otherwise STC mode falls through to the subject-name rules.
                if (config.IsStcMode())
                {
                    IStorage deviceStorageHelper = DatabaseHelper.Instance;
                    var tunnelCertificate = deviceStorageHelper.GetClientCertificateEntity(deviceStorageHelper.GetDeviceUdId(), null);
                    if (tunnelCertificate != null)
                    {
                        thumbprint = tunnelCertificate.CertificateThumbprint;
                        isStcEnabled = true;
                    }
                }

                if (impersonateUser)
                {
                    impersonationHelper = new ImpersonationHelper();
                    location = StoreLocation.CurrentUser;
                    impersonationHelper.ImpersonateLoggedInUser();
                }

                // Missing credentials switch the loop to subject-only matching. Credentials
                // without an active profile leave the thumbprint empty, so no certificate passes
                // the thumbprint comparison on that path.
                if (isUseLiteDb)
                {
                    LiteDbHelper litedbHelper = LiteDbHelper.Instance;
                    var credentials = Utilities.LoadAuthenticationDetailsFromLiteDb(impersonateUser);
                    if (credentials == null)
                    {
                        authCredentials = false;
                    }
                    else
                    {
                        string activeProfileUuid = litedbHelper.GetActiveProfile(impersonateUser);
                        if(!string.IsNullOrEmpty(activeProfileUuid))
                            thumbprint = litedbHelper.GetCertificateUserProfileMapping(activeProfileUuid);
                    }
                }


                X509Store x509CertStore =
                    new X509Store(StoreName.My,
                                  location);
                x509CertStore.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 certificate in x509CertStore.Certificates)
                {
                    Log.DebugLog("TunnelClient::FetchClientCertFromStore: Cert Details: Subject Name: {0} Issuer: {1} Thumbprint: {2}",
                               certificate.SubjectName.Name, certificate.Issuer, certificate.Thumbprint);
                    if (!isStcEnabled)
                    {
                        if (isUseLiteDb && authCredentials)
                        {
                            // latestExpiryDate only moves forward, so a match that expires later
                            // replaces an earlier one, but never the other way round. Clear keeps
                            // the collection at a single entry.
                            if (certificate.SubjectName.Name.Contains("vpn.gateway-vendor.example") && certificate.Thumbprint.CompareTo(thumbprint) == 0 && latestExpiryDate < certificate.NotAfter)
                            {
                                latestExpiryDate = certificate.NotAfter;
                                listOfValidCertificate.Clear();
                                listOfValidCertificate.Add(certificate);
                                Log.InfoLog("Found Matching Certificate with thumbprint {0} Expiry date {1}", certificate.Thumbprint, certificate.NotAfter);
                            }
                        }
                        else if (certificate.SubjectName.Name.Contains("vpn.gateway-vendor.example") && latestExpiryDate < certificate.NotAfter)
                        {
                            latestExpiryDate = certificate.NotAfter;
                            listOfValidCertificate.Clear();
                            listOfValidCertificate.Add(certificate);
                            Log.InfoLog("Found Matching Certificate with thumbprint {0} Expiry date {1}", certificate.Thumbprint, certificate.NotAfter);
                        }
                    }
                    else
                    {
                        // In STC mode latestExpiryDate holds the current time, so the test below
                        // accepts the thumbprint match only if it has not yet expired.
                        latestExpiryDate = DateTime.Now;
                        if (certificate.Thumbprint.CompareTo(thumbprint) == 0)
                        {                        
                            if (latestExpiryDate < certificate.NotAfter)
                            {
                                listOfValidCertificate.Clear();
                                listOfValidCertificate.Add(certificate);
                                Log.InfoLog("STC Mode Found Matching Certificate with thumbprint {0} Expiry date {1} CurrentDateTime {2}", certificate.Thumbprint, certificate.NotAfter, latestExpiryDate);
                                break;
                            }
                            // An expired match asks for a configuration sync and stops the search,
                            // leaving the collection empty.
                            Log.InfoLog("STC Mode Cert with matching thumbprint {0} expired Expiry date {1} Trigger Sync", certificate.Thumbprint, certificate.NotAfter);
                            tiggerConfigSync();
                            break;
                        }
                    }
                }

                if (listOfValidCertificate.Count <= 0)
                {
                    Log.ErrorLog("TunnelClient::FetchClientCertFromStore: No Certificate found.");
                }

                x509CertStore.Close();
                impersonationHelper?.RevertImpersonation();

            }
            catch (Exception e)
            {
                Log.LogException(e, "FetchClientCertFromStore");
                impersonationHelper?.RevertImpersonation();
                throw (e);
            }
            return listOfValidCertificate;
        }

        //Internal Methods ////////////
        VPN_RESULT RunClientLockedNative()
        {
            Log.AlwaysLog("RunClientLockedNative");

            Configuration configuration = Configuration.GetInstance();

            try
            {
                FetchClientCertFromStoreNative();
            }
            catch
            {
                // A failed certificate load ends this dial, so the next one isn't refused as still
                // in progress.
                DisconnectClient();
                UpdateDisconnectReason(VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED);
                throw;
            }

            if (!NativeGo.StartSession(
                    configuration["tunnel_server_address"],
                    Int32.Parse(configuration["port"]),
                    new NativeGo.CB0(OnSslEstablished),
                    new NativeGo.CB0(OnSSLAuthenticationFailure),
                    ValidateServerCertificate))
            {
                Log.AlwaysLog("RunClientLockedNative:StartSessionFailed");
                DisconnectClient();
                UpdateDisconnectReason(VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED);
                if (forceNetworkChange != null)
                {
                    forceNetworkChange();
                }
                return VPN_RESULT.OPERATION_FAIL;
            }

            Log.AlwaysLog("RunClientLockedNative:StartSession Successful");
            return VPN_RESULT.OPERATION_SUCCESS;
        }

        /// <summary>
        /// Initializes the SSL client with the gateway address, port and callbacks, then connects
        /// with the certificate from FetchClientCertFromStore. Any exception resets to disconnected
        /// with USER_AUTHENTICATION_FAILED; if it is a Win32Exception whose error code equals
        /// SocketError.HostNotFound, the reason becomes GATEWAY_UNREACHABLE. The method then asks
        /// for a network change and returns OPERATION_FAIL.
        /// </summary>
        VPN_RESULT RunClientLockedCSharp()
        {
            Configuration configuration = Configuration.GetInstance();

            try
            {
                // initialize ssl client
                sslClient.Init(
                        configuration["tunnel_server_address"],
                        Int32.Parse(configuration["port"]),
                        ValidateServerCertificate,
                        OnSslEstablished,
                        OnSSLAuthenticationFailure,
                        OnServerDnsFailure,
                        OnSslHandshakeTimeOut,
                        false);
                // this is blocking
                sslClient.Connect(FetchClientCertFromStore());
            }
            catch (Exception e)
            {
                DisconnectClient();
                UpdateDisconnectReason(VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED);
                if (e is Win32Exception win32ex && win32ex.ErrorCode == (int)System.Net.Sockets.SocketError.HostNotFound)
                {
                    Log.ErrorLog("RunClient: Exception: {0} - {1}", e.Message, configuration["tunnel_server_address"]);
                    UpdateDisconnectReason(VPN_DISCONNECTED_REASON.GATEWAY_UNREACHABLE);
                }
                else
                {
                    Log.LogException(e, "RunClient:");
                }
                if (forceNetworkChange != null)
                {
                    forceNetworkChange();
                }
                return VPN_RESULT.OPERATION_FAIL;
            }

            return VPN_RESULT.OPERATION_SUCCESS;
        }

        /// <summary>
        /// Refuses while shutdown is set. Otherwise, under runClientLock, it moves DISCONNECTED to
        /// CONNECTING and runs the native or C# dial. CONNECTING fails, so two dials never overlap.
        /// CONNECTED reports success without dialing again; for example, a flow that arrives after
        /// configuration was received gets OPERATION_SUCCESS at once.
        /// </summary>
        VPN_RESULT RunClient()
        {
            Log.DebugLog("RunClient");
            if (shutdown)
            {
                Log.WarnLog("Shutdown in progress; RunClient cannot execute at this point.");
                return VPN_RESULT.OPERATION_FAIL;
            }

            lock (runClientLock)
            {
                switch (vpnState)
                {
                    case VPN_STATE.CONNECTING:
                        Log.WarnLog("RunClient: Connection already in progress");
                        return VPN_RESULT.OPERATION_FAIL;
                    case VPN_STATE.CONNECTED:
                        Log.DebugLog("Tunnel Already Connected");
                        return VPN_RESULT.OPERATION_SUCCESS;
                    case VPN_STATE.DISCONNECTED:
                        vpnState = VPN_STATE.CONNECTING;
                        break;
                    default:
                        Log.ErrorLog("RunClient: Invalid state");
                        return VPN_RESULT.OPERATION_FAIL;
                }


                // The dial runs while runClientLock is still held, so the state check and the dial
                // cannot interleave with another RunClient call.
                if (useNative)
                {
                    return RunClientLockedNative();
                }
                return RunClientLockedCSharp();
            }
        }

        /// <summary>
        /// In native mode, stopping the native session is the whole teardown. On the C# path, an
        /// exception from quitting the SSL client is logged and swallowed, so the rest of the
        /// cleanup continues.
        /// </summary>
        void CloseServerStream()
        {
            if (useNative)
            {
                NativeGo.StopSession();
                Log.InfoLog("CloseServerStream: native gateway connection terminated");
                return;
            }
            try
            {
                sslClient.Quit();
                Log.InfoLog("CloseServerStream: gateway connection terminated");
            }
            catch (Exception e)
            {
                Log.LogException(e, "CloseServerStream:");
            }
        }

        /// <summary>
        /// Tears down one session: it closes the gateway stream, resets state to disconnected and
        /// notifies flows and app connections. The zero-timeout TryEnter drops a call that overlaps
        /// a running cleanup. The finally block clears cleanupStarted when the owner leaves, so
        /// each later disconnect gets its own cleanup.
        /// </summary>
        void CleanUpClient()
        {
            try
            {
                if (Monitor.TryEnter(startcleanup, TimeSpan.Zero) && !cleanupStarted)
                {
                    Log.InfoLog("CleanUpClient: start");
                    // Clearing the dial flag first lets the next tunneled flow start a new dial
                    // after this cleanup.
                    runClientStarted = false;
                    cleanupStarted = true;
                    CloseServerStream();
                    DisconnectClient();
                    flowManager.OnTunnelDisconnected();
                    appConnectionHandler.OnTunnelDisconnected();
                }
                else
                {
                    Log.DebugLog("Cleanup Semaphore cannot be acquired or Cleanup already started");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "CleanUpClient");
                cleanupStarted = false;
            }
            finally
            {
                if (Monitor.IsEntered(startcleanup))
                {
                    cleanupStarted = false;
                    Monitor.Exit(startcleanup);
                }
            }
            Log.InfoLog("CleanUpClient: done");
        }

        /// <summary>
        /// Decides the action for each new connection the driver reports, in this order. SAML
        /// endpoints are bypassed, as are the tunnel and UEM servers in TUNNELED mode and excluded
        /// FQDNs under lockdown. Everything else is blocked under lockdown while disconnected, and
        /// the rest goes through the traffic rules, with the default action as fallback. A TUNNEL
        /// result may dial first and then registers the flow with the native library or the C# flow
        /// manager. Any exception, including a process that has already exited, gives UNDEFINED.
        /// </summary>
        VPN_ACTION IoCallbackHandler(DriverCallbackData driverCallbackData)
        {
            bool isIpv6Request = false;
            string originalsourceIP = driverCallbackData.SrcIp;

            if (driverCallbackData.SrcPort == 0)
                Log.WarnLog("Source port is 0, Protocol : {0}", driverCallbackData.Protocol);

            try
            {

                string loopbackAddress = string.Empty;
                // An IPv6 destination, or an IPv4 destination from the unspecified IPv6 source
                // "::", is treated as IPv6 and paired with the IPv6 loopback. An unparsable
                // destination leaves loopbackAddress empty.
                if (IPAddress.TryParse(driverCallbackData.DestIp, out IPAddress ip))
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    || (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && originalsourceIP.Equals("::")))
                    {
                        isIpv6Request = true;
                        loopbackAddress = "::1";
                    }
                    else
                    { 
                        loopbackAddress = "127.0.0.1";
                    }
                }

                // resolve process information
                Process process = Process.GetProcessById(driverCallbackData.Pid);

                VPN_ACTION action = VPN_ACTION.UNDEFINED;
                string processName = driverCallbackData.ProcessName;
                Log.DebugLog("Received IO Control App: {0} - {1}:{2} => {3}:{4} Protocol:{5} Index: {6} orignalsourceIP: {7}",
                    process.ProcessName, loopbackAddress, driverCallbackData.SrcPort, driverCallbackData.DestIp, driverCallbackData.DestPort, driverCallbackData.Protocol, driverCallbackData.Index, originalsourceIP);

                // Increase the traffic rule evaluation performance
                Thread.CurrentThread.Priority = ThreadPriority.Highest;

                // resolve IP address => domains known mappings only
                string domain = dnsHandler.GetDomain(driverCallbackData.DestIp);

                // resolve the full process path when the driver did not provide one
                if (string.IsNullOrEmpty(processName))
                {
                    // Fallbacks in order: the full path from Utilities, then the path from the
                    // runtime adapter, then the bare process name. A result of 5 keeps the bare
                    // name, except for lsass and svchost, which get a System32 path. Any other
                    // non-zero result also keeps the bare name.
                    processName = Utilities.GetProcessFullPath(driverCallbackData.Pid);
                    if (string.IsNullOrEmpty(processName))
                    {
                        StringBuilder processPath = new StringBuilder();
                        processPath.EnsureCapacity(261);
                        processName = process.ProcessName;
                        int pathResult = ClientRunTimeAdapter.GetProcessPath(processPath, (uint)driverCallbackData.Pid);
                        if (pathResult == 5)
                        {
                            // access denied for protected system processes
                            if (string.Compare(processName, "lsass", true) == 0 || string.Compare(processName, "svchost", true) == 0)
                            {
                                processName += ".exe";
                                processName = "C:\\Windows\\System32\\" + processName;
                            }
                        }
                        else if (pathResult == 0)
                        {
                            processName = processPath.ToString();
                        }
                    }
                }

                //Saml endpint bypass; "*.parent" entries stand for any host below parent (as in DNSHandler.IsSamlDomains)
                if (!string.IsNullOrEmpty(domain) && dnsHandler.SamlDomains.ToArray().Any(saml => domain.Equals(saml, StringComparison.OrdinalIgnoreCase) ||
                    (saml.StartsWith("*.") && domain.EndsWith(saml.Substring(1), StringComparison.OrdinalIgnoreCase))))
                {
                    // Wildcard example: "*.corp.example" becomes ".corp.example" after
                    // Substring(1), so "app.corp.example" matches, but "corp.example" matches only
                    // if it is listed without the wildcard.
                    Log.DebugLog("Saml endpoint connection bypass");
                    action = VPN_ACTION.BYPASS;
                    return action;
                }
                //Check for tunnel/uem sever name
                if (!string.IsNullOrEmpty(domain) && GetTunnelMode() == TUNNEL_MODE.TUNNELED)
                {
                    // Both names are compared ignoring case. GetUemServerName returns empty on
                    // failure, and an empty name never equals the non-empty domain checked here.
                    if (domain.Equals(Configuration.GetInstance()["tunnel_server_address"], StringComparison.OrdinalIgnoreCase) ||
                        domain.Equals(GetUemServerName(), StringComparison.OrdinalIgnoreCase))
                    {
                        Log.DebugLog("IO request for Tunnel/UEM Server Received, bypassing the request");
                        action = VPN_ACTION.BYPASS;
                        return action;
                    }
                }

                // Fqdn domain connection bypass
                bool.TryParse(Configuration.GetInstance()["tunnel_lockdown"], out bool tunnelLockdown);

                if (tunnelLockdown && GetTunnelMode() == TUNNEL_MODE.TUNNELED &&
                        !string.IsNullOrEmpty(domain) && dnsHandler.IsExcludedFqdnDomains(domain))
                {
                    // Only under lockdown in TUNNELED mode do excluded FQDNs skip the tunnel ahead
                    // of the block below.
                    Log.DebugLog("Excluded FQDN endpoint connection bypass");
                    action = VPN_ACTION.BYPASS;
                    return action;
                }

                Log.DebugLog("IOCallback configTunnelLockdown {0}, mode {1}, connected {2}, connecting {3}",
                    tunnelLockdown, GetTunnelMode(), Connected, Connecting);
                // Under lockdown in TUNNELED mode, a tunnel that is not connected blocks every
                // connection that reaches this point; the bypasses above are the only ways
                // through.
                if (tunnelLockdown && GetTunnelMode() == TUNNEL_MODE.TUNNELED && !Connected)
                {
                    Log.DebugLog("Tunnel not connected and vpn lockdown will block any IO connections");
                    action = VPN_ACTION.BLOCK;
                    return action;
                }

                var dest = new IPDestination(driverCallbackData.DestIp, (ushort)driverCallbackData.DestPort);
                string friendlyName = string.Empty;

                bool usedIpForRuleEval = false;

                ProxyInfo proxyInfo;
                // usedIpForRuleEval reports that an IP rule decided the action, and in that case
                // the flow below is created without a domain.
                action = trafficRulesEnforcer.ApplyRuleOnAccess(driverCallbackData.Protocol, processName, out friendlyName,
                                                                out proxyInfo, out usedIpForRuleEval, domain, dest, (ushort)driverCallbackData.DestPort);

                // Recorded before the default action is applied, so recent activity shows
                // UNDEFINED when no rule matched.
                AddRecentActivity(friendlyName, action, domain);

                if (action == VPN_ACTION.UNDEFINED)
                {
                    action = trafficRulesEnforcer.GetDefaultAction();
                }
                Log.DebugLog("Destination {0} mapped to domain {1} and action {2} is taken", driverCallbackData.DestIp, domain ?? "NULL", action);

                if (usedIpForRuleEval)
                {
                    domain = null;
                    Log.DebugLog("IP Rule was matched, this flow will be created without a domain/hostname");
                }

                if (action == VPN_ACTION.TUNNEL)
                {
                    bool isAllowed = true;
                    // While blocked, a dial is allowed only once NextTryInterval seconds have
                    // passed since LastTryConnectTime. For example, with an interval of 20, a flow
                    // 15 seconds after the block does not dial, while one at 25 seconds does.
                    if (TunnelBlocked)
                    {
                        Log.DebugLog("Tunnel is blocked lasttryconnecttime: {0}: NextTryInterval: {1}", LastTryConnectTime, NextTryInterval);
                        if ((DateTime.Now - LastTryConnectTime).TotalSeconds < NextTryInterval)
                        {
                            isAllowed = false;
                        }
                    }
                    // CertRevoked suppresses dialing entirely, and a tunnel that is connected or
                    // connecting needs no new dial.
                    if (!Connected && !Connecting && isAllowed && !CertRevoked)
                    {
                        Log.DebugLog("New Flow (action: Tunnel) received, Tunnel Not Connected, dial Tunnel Connection");
                        // Blocking call - Will connect to tunnel and once the tunnel is connected it will return.
                        // Also as its using separate thread for STC timer its not blocked for other traffic....
                        StartRunClient();
                    }
                    if (useNative)
                    {
                        //sending AppId for socks proxy Auth
                        string appIdForSocksProxyAuth = GetAppIdForSocks5Auth(process.ProcessName, friendlyName)
                                + "|" + (domain ?? string.Empty) + "|" + driverCallbackData.DestIp + "|" + driverCallbackData.DestPort;
                        Log.DebugLog("adding data to cache: " + driverCallbackData.SrcPort + ": " + appIdForSocksProxyAuth);
                        if (isIpv6Request)
                        {
                            Log.DebugLog("using ipv6");
                            NativeGo.AddV6Flow((int)driverCallbackData.Protocol, driverCallbackData.SrcPort, appIdForSocksProxyAuth);
                        }
                        else
                        {
                            Log.DebugLog("using ipv4");
                            NativeGo.AddV4Flow((int)driverCallbackData.Protocol, driverCallbackData.SrcPort, appIdForSocksProxyAuth);
                        }
                    }
                    else
                    {
                        // On the C# path, the flow manager's result is returned in place of the
                        // rule's action.
                        return flowManager.NewFlow(driverCallbackData.Protocol, process.ProcessName, friendlyName, driverCallbackData.DestIp,
                                                    driverCallbackData.DestPort, loopbackAddress, driverCallbackData.SrcPort, driverCallbackData.Index,
                                                    domain, originalsourceIP, (uint)driverCallbackData.Pid);
                    }
                }
                //Let driver bypass the traffic via it v4/v6
                return action;
            }
            catch (Exception e)
            {
                Log.LogException(e, "IoCallbackHandler");
            }
            return VPN_ACTION.UNDEFINED;
        }

        /// <summary>
        /// Keeps a list, oldest first, of at most 100 entries for connections with a known domain.
        /// An entry with the same application, action and destination is moved to the end with a
        /// fresh time, and the oldest entries are dropped once the list passes 100. The list itself
        /// is the lock object, so readers who lock it see a consistent list.
        /// </summary>
        void AddRecentActivity(string friendlyName, VPN_ACTION action, string domain)
        {
            try
            {
                if (string.IsNullOrEmpty(domain))
                    return;
                var newItem = new RecentActivityItem
                {
                    Time = DateTime.Now.ToString("HH:mm:ss"),
                    Application = friendlyName,
                    Tunnel = action.ToString(),
                    Destination = domain,
                };
                lock (recentActivity.RecentActivityList)
                {
                    var dup = recentActivity.RecentActivityList.FirstOrDefault(x => x.Application == newItem.Application && x.Tunnel == newItem.Tunnel && x.Destination == newItem.Destination);
                    if (dup != null)
                    {
                        recentActivity.RecentActivityList.Remove(dup);
                    }
                    recentActivity.RecentActivityList.Add(newItem);
                    while (recentActivity.RecentActivityList.Count > 100)
                    {
                        recentActivity.RecentActivityList.RemoveAt(0);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "AddRecentActivity");
            }
        }

        private string GetUemServerName()
        {
            // Empty when neither source yields a name or an exception is logged.
            string uemServer = string.Empty;
            try
            {
                if (Configuration.GetInstance().IsStcMode())
                {
                    uemServer = DatabaseHelper.Instance.GetServerName();
                }
                else
                {
                    uemServer = Util.GetHubEnrollmentUemServer();
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetUemServerName");
            }
            return uemServer;
        }
        /// <summary>
        /// Passes an intercepted DNS query to the DNS handler with a header built from the driver's
        /// addresses and ports, picking the IPv4 or IPv6 path by the source address family. It
        /// returns UNDEFINED once the handler has the query. An unparsable address or any exception
        /// gives BYPASS, and only BYPASS is reported back to the driver here. A source family that
        /// is neither IPv4 nor IPv6 gives UNDEFINED without a handler call.
        /// </summary>
        VPN_ACTION DnsCallbackHandler(DnsCallbackData dnsCallbackData)
        {
            VPN_ACTION action = VPN_ACTION.UNDEFINED;
            if (dnsCallbackData.SrcPort == 0)
                Log.WarnLog("Source port is 0, Protocol : {0}", dnsCallbackData.Protocol);

            Log.DebugLog("DnsCallbackHandler");

            try
            {
                Process process = Process.GetProcessById(dnsCallbackData.Pid);

                Thread.CurrentThread.Priority = ThreadPriority.Highest;

                if (IPAddress.TryParse(dnsCallbackData.DestIp, out IPAddress ip) && IPAddress.TryParse(dnsCallbackData.SrcIp, out IPAddress sourceip))
                {
                    if (sourceip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        var destHeader = new WsoUdpHeader();
                        // BitConverter reads the four network-order address bytes in host byte
                        // order, without swapping.
                        destHeader.SrcAddress = BitConverter.ToUInt32(sourceip.GetAddressBytes(), 0);
                        destHeader.DstAddress = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                        destHeader.DestPort = Convert.ToUInt16(dnsCallbackData.DestPort);
                        destHeader.SrcPort = Convert.ToUInt16(dnsCallbackData.SrcPort);
                        var from = new IPEndPoint(sourceip, dnsCallbackData.SrcPort);
                        dnsHandler.DnsCallback(dnsCallbackData.DnsData, from, destHeader, dnsCallbackData.Index);
                    }
                    else if (sourceip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        var destV6Header = new WsoUdpIPv6Header();
                        destV6Header.SrcAddress = sourceip.GetAddressBytes();
                        destV6Header.DstAddress = ip.GetAddressBytes();
                        destV6Header.DestPort = Convert.ToUInt16(dnsCallbackData.DestPort);
                        destV6Header.SrcPort = Convert.ToUInt16(dnsCallbackData.SrcPort);
                        var from = new IPEndPoint(sourceip, dnsCallbackData.SrcPort);
                        dnsHandler.DnsV6Callback(dnsCallbackData.DnsData, from, destV6Header, dnsCallbackData.Index);
                    }
                }
                else
                {
                    action = VPN_ACTION.BYPASS;

                    Log.DebugLog("DnsCallbackHandler::Invalid destinationIP");
                }
            }
            catch (Exception e)
            {
                action = VPN_ACTION.BYPASS;
                Log.LogException(e, "dnsCallbackHandler");
            }

            if (action == VPN_ACTION.BYPASS)
            {
                ClientRunTimeAdapter.SetPacketAction(dnsCallbackData.Index,
                                     action, (int)dnsCallbackData.Protocol);
            }
            return action;
        }

        /// <summary>
        /// Handles a driver reset only by asking for a network change; the driver gets UNDEFINED
        /// back.
        /// </summary>
        VPN_ACTION DriverErrorHandler()
        {
            VPN_ACTION action = VPN_ACTION.UNDEFINED;
            Log.ErrorLog("DriverErrorHandler Received Resetting Tunnel");
            // call callback in tunnelagent
            if (forceNetworkChange != null)
            {
                forceNetworkChange();
            }

            return action;
        }

        /// <summary>
        /// Tells the driver whether a flow index is free: TUNNEL means no flow uses it, and
        /// UNDEFINED means it is taken.
        /// </summary>
        VPN_ACTION FlowIndexCallbackHandler(int index)
        {
            VPN_ACTION result = VPN_ACTION.UNDEFINED;
            if (flowManager.FindFlow(index, false) == null)
            {
                Log.DebugLog("Flow Index available for use {0}", index);
                result = VPN_ACTION.TUNNEL;
            }
            else
            {
                Log.DebugLog("Flow Index in use {0}", index);
            }
            return result;
        }

        /// <summary>
        /// Handles gateway control messages for both data planes: the C# downstream routes its
        /// registered opcodes here, and MfaCbNative routes native MFA packets here. AW_PUSH stores
        /// settings and AW_PUSH_COMPLETE completes the connection. AW_DISCONNECT and most
        /// authentication failures tear the session down through CleanUpClient, and the multi-auth
        /// opcodes go to the SAML handler.
        /// </summary>
        private void ProcessPacket(VPN_OP_CODE opCode, byte[] data)
        {
            Configuration configuration = Configuration.GetInstance();

            switch (opCode)
            {
                case VPN_OP_CODE.AW_PUSH:
                    Log.DebugLog("Received PUSH Data");
                    //Set the pushlist in TunnelConfiguration and Custom/Profile 
                    SetConfigurationRaw(data);
                    break;
                case VPN_OP_CODE.AW_PUSH_COMPLETE:
                    Log.DebugLog("Received AW_PUSH_COMPLETE");
                    //Call the confirm on pushlist which will validate and update the enrollment entity/RuleSet
                    OnConfigurationReceived(null);
                    // Clearing the reason after a completed push marks the session as connected
                    // without error.
                    UpdateDisconnectReason(VPN_DISCONNECTED_REASON.NONE);
                    break;
                case VPN_OP_CODE.AW_DISCONNECT:
                    Log.DebugLog("Received AW_DISCONNECT");
                    UpdateDisconnectReason(VPN_DISCONNECTED_REASON.SERVER_REQUESTED_REMOTE_DISCONNECT);
                    CleanUpClient();
                    break;
                case VPN_OP_CODE.AW_MULTI_ATH:
                    Log.DebugLog("Received AW_MULTI_ATH");
                    // Flows are told that an MFA request arrived before the SAML handler processes
                    // it.
                    AbstractFlow.OnMFAReqRecieved(GetVpnUpStream());
                    if (SamlAuthHandler != null)
                    {
                        SamlAuthHandler.HandleAuthenticationRequest(data);
                    }
                    break;
                case VPN_OP_CODE.AW_MULTI_AUTH_JWT_TOKEN:
                    {
                        Log.DebugLog("Received AW_MULTI_AUTH_JWT_TOKEN");
                        if (SamlAuthHandler != null)
                        {
                            SamlAuthHandler.HandleJWTTokenCommandFromServer(data);
                        }
                    }
                    break;
                case VPN_OP_CODE.AW_MULTI_AUTH_FAILED:
                    {
                        Log.DebugLog("Received AW_MULTI_AUTH_FAILED");
                        //Fetch the MFA_STATUS and Map it to Authfailure message in profileconfig. 
                        if (data.Length != 0)
                        {
                            Log.DebugLog("AW_MULTI_AUTH_FAILED data {0}", BitConverter.ToString(data));
                            // The failure code is the fifth byte, right after the 4-byte opcode
                            // header, so a non-empty payload must hold at least five bytes.
                            char result = Convert.ToChar(data[4]);
                            switch (result)
                            {
                                case 'W':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE_NOT_IN_WHITELIST");
                                    // In STC mode, a not-whitelisted result requests a
                                    // configuration sync and sets CertRevoked, which stops
                                    // IoCallbackHandler from dialing again.
                                    if (configuration.IsStcMode())
                                    {
                                        tiggerConfigSync?.Invoke();
                                        CertRevoked = true;
                                    }
                                    break;
                                case 'A':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE_ADAPTIVE_AUTH");
                                    break;
                                case 'C':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE_NON_COMPLIANT");
                                    break;
                                case 'I':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE_API_FAILURE");
                                    break;
                                case 'M':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE_NOT_MANAGED");
                                    break;
                                case 'Z':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE BLOCKED_BY_ZTNA");
                                    break;
                                case 'B':
                                    Log.DebugLog("Received MULTI_AUTH_FAILURE_BLOCKED");
                                    TunnelBlocked = true;
                                    LastTryConnectTime = DateTime.Now;
                                    // Back-off per block: starting from 10, repeated blocks set
                                    // the interval to 20, 40, 80, then 5, because only a value
                                    // above 40 wraps around.
                                    NextTryInterval = NextTryInterval > 40 ? 5 : 2 * NextTryInterval;
                                    break;
                                case 'D':
                                    Log.ErrorLog("Received MULTI_AUTH_FAILURE DEVICE_DELETED");
                                    if (configuration.IsStcMode())
                                    {
                                        DeleteDeviceData();
                                    }
                                    break;
                                case 'S':
                                    Log.DebugLog("Received MULTI_AUTH_SAML_FAILURE");
                                    break;
                                case 'G':
                                    Log.DebugLog("Received MULTI_AUTH_STALE_DUPLICATE_DEVICE. Older duplicate session will be removed by tunnel server, continue with latest session");
                                    break;
                                default:
                                    Log.DebugLog("Received Unknow Packet with {0}", Convert.ToString(data[0]));
                                    break;
                            }

                            // Every code except G, including unknown ones, closes the session and
                            // stores the reason mapped from the code; G keeps the current session.
                            if (!result.Equals('G'))
                            {
                                //Reset SSL/TCP, Clean up client to avoid waiting till the keepalive response is timedout to indicate network outage.
                                CleanUpClient();
                                UpdateDisconnectReason(Util.GetDisconnectReasonCode(result));
                            }
                        }

                        break;
                    }

                default:
                    Log.WarnLog("TunnelClient::ProcessPacket cannot handle opCode:{0}",
                        opCode);
                    break;
            }
        }

        /// <summary>
        /// Runs when the gateway reports the device deleted in STC mode. It removes the client
        /// certificate and every gateway certificate recorded for this device, deletes the
        /// enrollment data and clears the LiteDB data. Empty server, HMAC or UDID values are only
        /// logged, and deletion still proceeds. Any exception stops the remaining steps and is
        /// logged.
        /// </summary>
        private void DeleteDeviceData()
        {
            try
            {
                Log.ErrorLog("DeleteDeviceData: Deleting device data from registry and database");
                IStorage storage = DatabaseHelper.Instance;
                LiteDbHelper litedbHelper = LiteDbHelper.Instance;

                string serverName = storage.GetServerName();
                string hmacKey = storage.GetHmac();
                string deviceUdid = storage.GetDeviceUdId();

                if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(hmacKey) || string.IsNullOrEmpty(deviceUdid))
                {
                    Log.ErrorLog("DeleteDeviceData : invalid server/deviceUdid/hmac.");
                }

                //Delete Client Certificate
                var clientCert = storage.GetClientCertificateEntity(storage.GetDeviceUdId(), string.Empty);
                CertificateManager.RemoveClientCertificate(clientCert);

                //Gateway Certificate
                var serverCerts = storage.GetServerCertificateEntity(storage.GetDeviceUdId(), string.Empty);
                foreach (var cert in serverCerts)
                {
                    CertificateManager.RemoveTunnelServerCertificate(cert);
                }

                //Removing enrollment data
                storage.DeleteEnrollmentData();

                //Clean up the all the data
                litedbHelper.CleanupDBData();

                Log.ErrorLog("DeleteDeviceData: Deleted device data from registry and database");
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "DeleteDeviceData::UnenrollDevice.");
            }
        }

        /// <summary>
        /// Drops the 4-byte opcode header and decodes the rest as UTF-8 configuration text. The
        /// buffer is as long as the whole packet, so its last four bytes stay zero, and the Replace
        /// removes them along with any other NUL characters. A packet shorter than four bytes makes
        /// Array.Copy throw.
        /// </summary>
        private void SetConfigurationRaw(byte[] packet)
        {
            //publishedProperties: byte[] --> string
            byte[] receivedData = new byte[packet.Length];
            Array.Copy(packet, 4, receivedData, 0, packet.Length - 4); //Skip the first 4 bytes opCode
            string receivedStr = System.Text.Encoding.UTF8.GetString(receivedData).Replace("\0", string.Empty);

            Log.DebugLog("SetConfiguration::AW_PUSH");
            SetConfigurationStr(receivedStr);
        }

        /// <summary>
        /// Each line holds a key and a value separated by a space, and overwrites that key in the
        /// shared Configuration. Text after a second space is dropped, so "mode a b" stores "a"
        /// under "mode". A line without a space, including an empty line, throws
        /// IndexOutOfRangeException, while an empty string stores nothing.
        /// </summary>
        private void SetConfigurationStr(string receivedData)
        {
            Configuration configuration = Configuration.GetInstance();

            StringReader reader = new StringReader(receivedData);
            string s = reader.ReadLine();

            while (s != null)
            {
                var splitStr = s.Split(' ');
                configuration[splitStr[0]] = splitStr[1];
                s = reader.ReadLine();
            }
        }

        /// <summary>
        /// Prepares a session without dialing. It reads the data-plane choice, registers native
        /// handlers if needed, installs the driver callbacks and builds the DNS handler. It then
        /// sets up either NRPT rules or local DNS proxy ports before telling the driver its
        /// redirect ports. Filters are registered and the IO device started only if the driver
        /// accepts those ports.
        /// </summary>
        private void Init()
        {
            Configuration configuration = Configuration.GetInstance();
            useNative = Boolean.Parse(configuration["use_native_dataplane"]);
            bool.TryParse(configuration["tunnel_lockdown"], out bool tunnelLockdown);
            if (useNative)
            {
                Log.AlwaysLog("StartRunClient using native library.");
                // These route native session events into the methods the C# path uses: disconnects
                // go to CleanUpClient, configuration text to OnConfigurationReceived, and MFA
                // packets to ProcessPacket through MfaCbNative.
                NativeGo.SetDisconnectHandler(new NativeGo.CB0(CleanUpClient));
                NativeGo.SetNewConfigurationHandler(new NativeGo.CB1Str(OnConfigurationReceived));
                NativeGo.SetClientInfoHandler(VpnFormat.CreateConfigRequestIpPacketNative);
                NativeGo.SetMfaHandler(new NativeGo.CB1Buf2Len(MfaCbNative));
            }
            else
            {
                Log.AlwaysLog("StartRunClient using csharp.");
            }

            int port = 0;
            int ipv6port = 0;

            Log.AlwaysLog("Log Level set to {0}", Log.LogLevel);

            //Setup delegates
            ClientRunTimeAdapter.Init(
                new ClientRunTimeAdapter.TcIoCallBack(IoCallbackHandler),
                new ClientRunTimeAdapter.TcDnsIoCallback(DnsCallbackHandler),
                new ClientRunTimeAdapter.TcResetIoCallback(DriverErrorHandler),
                new ClientRunTimeAdapter.TcFlowIndexCallBack(FlowIndexCallbackHandler));

            Util.ForceKerberosTrafficThroughTcp();

            vpnState = VPN_STATE.DISCONNECTED;
            connectedSinceUtc = DateTime.MinValue;
            UpdateDisconnectReason(VPN_DISCONNECTED_REASON.NONE);

            //Dns Handler can be reloaded hence initializing it early
            dnsHandler = DnsHandlerFactory.GetDnsHandler(flowManager, useNrptManager, useNative);
            // On the first lockdown pass in TUNNELED mode, the DNS handler is built but not
            // initialized, so port and ipv6port stay 0 until the restarted Init runs with
            // clientAlreadyInitialized set.
            if (!tunnelLockdown || GetTunnelMode() != TUNNEL_MODE.TUNNELED || clientAlreadyInitialized)
            {
                dnsHandler.Init(this, ref port, ref ipv6port, useNrptManager);
            }

            // Domains that the rules need resolved are whitelisted in the DNS handler in both DNS
            // modes.
            dnsHandler.AddWhiteListDomain(trafficRulesEnforcer.GetDomainResolutionList());

            appConnectionHandler.Init(useNative);

            // Register dns search domains
            dnsSearchDomain.Init();

            trafficRulesEnforcer.SetNrptFlag(useNrptManager);

            if (useNrptManager)
            {
                // add nrpt rules
                port = -1;
                // With NRPT, the driver is given -1 for both DNS ports in place of the proxy ports
                // that dnsHandler.Init may have filled in.
                ipv6port = -1;
                Log.DebugLog("NRPT enabled");
                nrptManager.Init(dnsHandler.GetDNSServers(), trafficRulesEnforcer.GetDomainResolutionList());
            }
            else
            {
                Log.DebugLog("EnhancedDNS enabled dnsPort:{0} dnsIPv6Port:{1}", port, ipv6port);
            }

            bool success = false;
            try
            {
                // inform driver of dns proxy port
                int reserved = 0;
                int useCacheForReauth = 0;
                // Only an explicit true turns the reauth cache flag into 1 for the driver; missing
                // or invalid values leave 0.
                if(Boolean.TryParse(configuration["use_cache_for_reauth_packet"], out bool useCacheForReauthPacket))
                {
                    if(useCacheForReauthPacket)
                    {
                        useCacheForReauth = 1;
                        Log.DebugLog("useCacheForReauth enabled");
                    }
                }
                WfpInterfaceAdapter.InitializeWindowsFilteringPlatform();
                
                // An exception while initializing WFP or sharing the ports leaves success false,
                // which skips filter registration and the IO device start.
                success = (ClientRunTimeAdapter.InformLocalAddressPort(appConnectionHandler.RedirectTcpPort,
                        appConnectionHandler.RedirectIPv6TcpPort, appConnectionHandler.BlockTcpPort, appConnectionHandler.LocalTunnelUdpPort,
                        appConnectionHandler.LocalTunnelIPv6UdpPort , port, ipv6port, trafficRulesEnforcer.GetSvcHostFlag(), reserved, useCacheForReauth));
            }
            catch (Exception e)
            {
                Log.LogException(e, "FATAL Error: Local TCP/UDP proxy port cannot be shared with driver");
            }

            if (success)
            {
                // First lockdown pass: firewall rules are added, adapters enabled, and the client
                // is stopped and started again inside this call. The nested StartClient runs Init
                // with clientAlreadyInitialized set, which initializes DNS and reaches the
                // registration below, and the return then ends this outer Init.
                if (tunnelLockdown && GetTunnelMode() == TUNNEL_MODE.TUNNELED)
                {
                    //Add firewall rules for the endpoints
                    Utilities.AddFirewallScript();
                    if (!clientAlreadyInitialized)
                    {
                        clientAlreadyInitialized = true;
                        Utilities.EnableNetworkAdapters();
                        SignalShutDown(true);
                        StopClient(true);
                        StartClient();
                        return;
                    }
                }
                Log.DebugLog("Registering Applications for callout Driver");
                trafficRulesEnforcer.RegisterAllTestFilters();
                ClientRunTimeAdapter.StartIODevice();
                ClientRunTimeAdapter.WsoEnableFiltering(true);
                // Under lockdown, the firewall script is removed only after driver filtering has
                // been enabled.
                if (tunnelLockdown && GetTunnelMode() == TUNNEL_MODE.TUNNELED)
                {
                    Utilities.RemoveFireWallScript();
                }
            }
        }

        /// <summary>
        /// Control opcodes go to ProcessPacket and TCP/UDP data opcodes go to the flow manager.
        /// These registrations apply to the C# downstream only.
        /// </summary>
        private void RegisterDownStreamHandlers()
        {
            // Register Control OpCode Handlers
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.AW_PUSH, ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.AW_PUSH_COMPLETE, ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.AW_DISCONNECT, ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.AW_MULTI_AUTH_FAILED, ProcessPacket);
            // AW_MULTI_ATH used in saml authentication
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.AW_MULTI_ATH, ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.AW_MULTI_AUTH_JWT_TOKEN, ProcessPacket);
            // Classifier
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.TCP_SYN_ACK, flowManager.ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.TCP_FIN_ACK, flowManager.ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.TCP_RST, flowManager.ProcessPacket);
            vpnDownstream.RegisterOpCodeHandler(VPN_OP_CODE.UDP, flowManager.ProcessPacket);
        }

        /// <summary>
        /// Copies a native buffer whose length is read from lenptr, takes the opcode from the upper
        /// six bits of the first byte, and passes the whole packet, header included, to
        /// ProcessPacket. For example, a first byte of 0x1C gives opcode 7. A zero length makes
        /// packet[0] throw.
        /// </summary>
        private void MfaCbNative(IntPtr data, IntPtr lenptr)
        {
            Log.AlwaysLog("MfaCbNative called");
            int len = Marshal.ReadInt32(lenptr);

            byte[] packet = new byte[len];
            Marshal.Copy(data, packet, 0, packet.Length);
            VPN_OP_CODE opCode = (VPN_OP_CODE)(packet[0] >> 2);
            ProcessPacket(opCode, packet);
        }

        /// <summary>
        /// Tears down in order: the driver adapter, the session cleanup, NRPT rules, filters and
        /// callouts, the app connection handler, a one-second pause, then the DNS handler and
        /// search domains. dnsHandler is set to null, so SignalShutDown skips it until Init builds
        /// a new one.
        /// </summary>
        void Quit()
        {
            ClientRunTimeAdapter.Quit();

            //CleanUp, Stop SSL, Stop Downstream and upstream
            CleanUpClient();

            //NRPTManager - Remove the rules
            Log.DebugLog("Removing NRPT rules");
            nrptManager.Quit();

            //WfpManager - Deregister from wfp
            Log.DebugLog("Removing all Callouts.");
            trafficRulesEnforcer?.UnregisterAllFiltersAndCallout();

            appConnectionHandler.Quit();
            Thread.Sleep(1000);


            //Stop DNSHandler
            if (dnsHandler != null)
            {
                dnsHandler.Quit();
                dnsHandler = null;
            }

            dnsSearchDomain.Quit();
        }
    }
}
