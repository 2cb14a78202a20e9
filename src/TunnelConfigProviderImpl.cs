/*
 * Drives the fetch of tunnel configuration, and any certificate enrollment that follows it, on a
 * dedicated poll thread. StartConfigFetch and the sync timer's Elapsed handler each reset
 * configState to NONE under startConfigSync and signal one of two AutoResetEvents. The poll thread
 * then runs the handler registered for each state in turn until Util.GetConfigState no longer
 * classes the state as CONTINUE. The handlers chain from NONE to beacon or fetch, and then to OTP,
 * SCEP metadata and either a direct certificate install or SCEP enrollment. After each run the
 * thread records the sync time and reschedules the timer.
 */
using System;
using System.Net;
using System.Collections.Generic;

using VPNCommon;
using TunnelClient.Entity;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using TunnelClient.WebApi;
using System.Runtime.InteropServices;

namespace TunnelClient
{
    public class TunnelConfigProviderImpl : ITunnelConfigProvider
    {

        /// <summary>
        /// Called once from Init, after the SCEP callbacks are registered; its return code is
        /// ignored.
        /// </summary>
        [DllImport("winscep.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 WsoInitCryptoLibrary();

        /// <summary>
        /// Called from Quit after the poll thread and timer are stopped, pairing the call in Init.
        /// </summary>
        [DllImport("winscep.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 WsoDeInitCryptoLibrary();

        #region Private data members

        private static readonly VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// Half-width of the random offset, in milliseconds, added to the next sync after a
        /// throttled response: random.Next(600000) minus this gives a value from -300000 to 299999.
        /// </summary>
        private const int Jitter  = 300000; // 300000=5*60*1000

        /// <summary>
        /// Signalled by StartConfigFetch. The poll thread's switch relies on its position 0 in the
        /// wait array, with exitEvent at 1 and synctimerEvent at 2.
        /// </summary>
        private readonly System.Threading.AutoResetEvent configStartNotification = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Set by Quit to wake the poll thread, which then sets shutdown and leaves its loop.
        /// </summary>
        private readonly System.Threading.AutoResetEvent exitEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Signalled from OnSyncTimerEvent and handled by the poll thread the same way as
        /// configStartNotification.
        /// </summary>
        private readonly System.Threading.AutoResetEvent synctimerEvent = new System.Threading.AutoResetEvent(false);

        private readonly TunnelClient tunnelClient;

        /// <summary>
        /// Maps each state to the action the poll thread runs while in that state; filled only in
        /// the constructor.
        /// </summary>
        private readonly Dictionary<TUNNEL_CONFIG_STATE, Action> stateHandler = new Dictionary<TUNNEL_CONFIG_STATE, Action>();
        /// <summary>
        /// Guards the configState reset, syncStarted and the timer swap. The poll thread holds it
        /// for a whole sync run, StartConfigFetch only tries it without waiting, and
        /// OnSyncTimerEvent blocks on it.
        /// </summary>
        private readonly object startConfigSync = new object();

        private Random random = new Random();
        /// <summary>
        /// True from a start request until the poll thread finishes that run; while it is true,
        /// StartConfigFetch signals nothing.
        /// </summary>
        private bool syncStarted = false;
        /// <summary>
        /// Set from the fetch handlers when the server throttles a request; ScheduleSyncTimer reads
        /// it, adds jitter once and clears it.
        /// </summary>
        private bool tooManyRequests = false;
        /// <summary>
        /// Outcome of the last device payload fetch. It is passed to the user-profile fetch and
        /// used as that fetch's fallback result.
        /// </summary>
        private bool deviceResponse = false;
        /// <summary>
        /// Selects device or user-profile mode for the OTP, SCEP metadata and certificate install
        /// steps. Whichever fetch found a revoked certificate sets it just before calling
        /// HandleFetchOTP.
        /// </summary>
        private bool isUserprofileMode = false;

        /// <summary>
        /// Written by the handlers on the poll thread, by the SCEP callbacks, by StartConfigFetch
        /// and by the timer handler. Only the poll thread and the last two take startConfigSync.
        /// </summary>
        private TUNNEL_CONFIG_STATE configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE;
        private System.Threading.Thread tunnelConfigServerPollThread = null;
        private System.Timers.Timer syncTimer = null;
        private TunnelAPIHandler apiHandler = new TunnelAPIHandler(DatabaseHelper.Instance,
                                                                   new ApiWrapper(),
                                                                   LiteDbHelper.Instance);
        /// <summary>
        /// Filled by GetOneTimePassword and then passed to GetScepMetaData.
        /// </summary>
        private one_time_token ota = new one_time_token();
        /// <summary>
        /// Filled by GetScepMetaData; HandleStartScepEnrollment reads the enrollment request fields
        /// from it.
        /// </summary>
        private CertMetaData certMetaDataResponse = new CertMetaData();
        private ConfigurationManager configurationManager = null;
        /// <summary>
        /// Checked by the poll thread before each wait and before each handler call.
        /// </summary>
        private bool shutdown = false;
        private bool useDranerioNotification = false;

        #endregion
        /// <summary>
        /// Registers one handler for each state the poll thread acts on. The four failure states
        /// share HandleFailedState, which only logs.
        /// </summary>
        public TunnelConfigProviderImpl(TunnelClient tcClient, ConfigurationManager configurationManager, bool useDranerioNotification = false)
        {
            this.useDranerioNotification = useDranerioNotification;
            tunnelClient = tcClient;
            this.configurationManager = configurationManager;
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE, HandleConfigNotInitialized);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_BEACON_SENDING, HandleSendBeacon);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FETCH_CONFIG, HandleFetchConfig);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL, HandleFailedState);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_ENROLLMENT_FAIL, HandleFailedState);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_OTP_FETCH_FAIL, HandleFailedState);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_METADATA_FAIL, HandleFailedState);
            RegisterStateHandler(TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE, HandleScepEnrollmentSuccess);
        }

        /// <summary>
        /// Reads and writes the field directly with no lock, so a value read while a sync runs may
        /// already be stale.
        /// </summary>
        public TUNNEL_CONFIG_STATE ConfigState { get => configState; set => configState = value; }
        /// <summary>
        /// Supplies CA details for the SCEP library. scepContext is only logged, and the HTTP
        /// response comes from apiHandler.GetScepCADetails for the given url.
        /// </summary>
        public HttpWebResponse ScepDataReqestCallBackHandler(ref IntPtr scepContext, string url)
        {
            Log.DebugLog("TunnelConfigProviderImpl: ScepDataReqestCallBackHandler context {0} url {1}", scepContext, url);
            return apiHandler.GetScepCADetails(url);
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate state, so each state can be registered only once.
        /// handler.Target is dereferenced for the log, so the handler must be an instance method.
        /// </summary>
        public void RegisterStateHandler(TUNNEL_CONFIG_STATE configState, Action handler)
        {
            Log.DebugLog("configState: {0} Handler:{1}.{2}", configState, handler.Target.ToString(), handler.Method.Name);
            stateHandler.Add(configState, handler);
        }
        /// <summary>
        /// Installs the certificate only while Util.GetEnrollmentStatus is true, but sets DONE and
        /// clears CertRevoked either way. An exception from the install leaves FAIL instead.
        /// </summary>
        public void ScepSuccessCallback(byte[] certData)
        {
            try
            {
                if (Util.GetEnrollmentStatus()) // SCEP Success callback can occur if enrollment is being cancelled.
                {
                    // The second argument is true only in user-profile mode with an interactive
                    // user logged in; the empty string is passed as the password.
                    WinScepAdapter.InstallCertAtStoreLocation(certData, isUserprofileMode && Util.IsInteractiveUserLoggedIn(), "");
                }

                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                tunnelClient.CertRevoked = false;

                Log.DebugLog("ScepSuccessCallback: Scep Success");
            }
            catch (Exception e)
            {
                Log.LogException(e, "ScepSuccessCallback");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL;
            }
        }
        /// <summary>
        /// Clears CertRevoked even on failure, so a later sync re-enrolls only when a fetch or
        /// tunnelClient reports a revoked certificate again.
        /// </summary>
        public void ScepFailCallback()
        {
            configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_ENROLLMENT_FAIL;
            tunnelClient.CertRevoked = false;
            Log.DebugLog("ScepFailCallback: Scep Failed");
        }

        /// <summary>
        /// Registers the SCEP callbacks and initializes the crypto library before the poll thread
        /// starts, since a sync run can reach SCEP enrollment. The timer is scheduled only for an
        /// enrolled device, and it uses what remains of the interval since the last sync.
        /// </summary>
        public void Init()
        {

            //register scep sdk callback handlers
            WinScepAdapter.Init(ScepDataReqestCallBackHandler, ScepSuccessCallback, ScepFailCallback);
            WsoInitCryptoLibrary();

            //Create the Poll Thread
            tunnelConfigServerPollThread = new System.Threading.Thread(TunnelServerPollThread);
            tunnelConfigServerPollThread.Start();
            if (Util.GetEnrollmentStatus() || Util.GetHubEnrollmentStatus())
            {
                if (!ScheduleSyncTimer(false))
                {
                    Log.WarnLog("failed to schedule sync-timer");
                    return;
                }
            }
            else
            {
                Log.DebugLog("Device is not enrolled");
            }
        }

        public void Quit()
        {
            Log.DebugLog("TunnelConfigProviderImpl: Quit");
            try
            {
                // Set before signalling, so both of the poll thread's loops see it even in the
                // middle of a run.
                shutdown = true;
                if (tunnelConfigServerPollThread != null)
                {
                    if (tunnelConfigServerPollThread.IsAlive)
                    {
                        // exitEvent ends the poll thread's WaitAny, and a sync in progress stops at
                        // its next handler. Abort, which under Mono can leave LiteDB half-written or
                        // crash the runtime, only ends a thread still running after 5 seconds.
                        exitEvent.Set();
                        if (!tunnelConfigServerPollThread.Join(5000))
                            tunnelConfigServerPollThread.Abort();
                    }
                }
                if (syncTimer != null)
                {
                    syncTimer.Stop();
                    // Once null, the null checks in ScheduleSyncTimer and OnSyncTimerEvent no
                    // longer touch the stopped timer.
                    syncTimer = null;
                }
                WsoDeInitCryptoLibrary();
            }
            catch (Exception e)
            {
                Log.LogException(e, "TunnelConfigProviderImpl::Quit");
            }
        }

        public TUNNEL_CONFIG_STATE GetTunnelConfigState() { return configState; }
        /// <summary>
        /// Requests a sync without blocking. In TUN VPN mode it returns DONE with no fetch. If
        /// startConfigSync is held by the poll thread or the timer handler, or a sync is already
        /// pending, it only logs and returns the current state.
        /// </summary>
        public TUNNEL_CONFIG_STATE StartConfigFetch()
        {
            try
            {
                if (Util.IsTunVpnMode())
                {
                    Log.DebugLog("VPN TUN Mode is enabled, skipping config fetch");
                    return TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                }

                Log.DebugLog($"TriggerConfigFetch configState: {configState}");
                // A zero timeout makes TryEnter return at once instead of waiting for a run in
                // progress.
                if (System.Threading.Monitor.TryEnter(startConfigSync, 0))
                {
                    if (!syncStarted)
                    {
                        Log.TraceLog("TriggerConfigFetch:: Monitor acquired");
                        // Resetting to NONE makes the next run start from
                        // HandleConfigNotInitialized.
                        configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE;

                        // The pending timer is cancelled here; the poll thread schedules a new one
                        // when this run ends.
                        if (syncTimer != null && syncTimer.Enabled)
                        {
                            Log.InfoLog($"Cancel existing timer scheduled at {syncTimer.Interval}");
                            syncTimer.Stop();
                            syncTimer.Dispose();
                        }

                        // Set while the lock is held, so the poll thread wakes but cannot start
                        // the run until this method releases the lock.
                        configStartNotification.Set();
                        syncStarted = true;
                    }
                    else
                    {
                        Log.DebugLog("Semaphore cannot be acquired or config fetch already started. Sync Started {0}", syncStarted);
                    }
                }
                else
                {
                    Log.DebugLog($"Semaphore cannot be acquired or config fetch already started. Sync Started {syncStarted}");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "TriggerConfigFetch");
                // Cleared on an exception so that a later call can signal again.
                syncStarted = false;
            }
            finally
            {
                // IsEntered checks whether this thread holds the lock, so Exit runs only when
                // TryEnter succeeded.
                if (System.Threading.Monitor.IsEntered(startConfigSync))
                {
                    System.Threading.Monitor.Exit(startConfigSync);
                }
            }
            Log.DebugLog("TriggerConfigFetch Exit");

            // Read after the lock is released, so it may already show the poll thread's progress
            // rather than NONE.
            return configState;
        }

        /// <summary>
        /// Replaces any running timer with one due when the stored sync interval, in minutes, next
        /// expires. With useDefaultTime the full interval is used; otherwise the time since the
        /// last sync is subtracted. Returns true only when a timer was created, which requires the
        /// interval to parse as an int. The configuration manager is refreshed either way.
        /// </summary>
        public bool ScheduleSyncTimer(bool useDefaultTime = false)
        {
            bool isTimerScheduled = false;

            try
            {
                if (syncTimer != null && syncTimer.Enabled)
                {
                    Log.InfoLog("stop timer ");
                    syncTimer.Stop();
                    syncTimer.Dispose();
                }

                IStorage db = DatabaseHelper.Instance;
                Configuration gConfigurationInstance = VPNCommon.Configuration.GetInstance();
                string syncInterval = String.Empty;

                DateTime lastSyncTime;

                if (gConfigurationInstance.IsStcMode())
                {
                    // In STC mode both the interval and the last sync time are keyed by the device
                    // UDID from the database.
                    syncInterval = db.GetSyncInterval(db.GetDeviceUdId());
                    lastSyncTime = db.GetLastSyncTime(db.GetDeviceUdId());
                }
                else
                {
                    syncInterval = db.GetSyncInterval(gConfigurationInstance.GetDeviceUdid());
                    // A missing, unparsable, zero or negative stored interval falls back to the
                    // value in the device profile registry.
                    if (!int.TryParse(syncInterval, out int storedSyncInterval) || storedSyncInterval <= 0)
                    {
                        syncInterval = Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfigurationSyncInterval",
                                                                           string.Empty,
                                                                           typeof(String[]), false)?.ToString();
                    }
                    var udid = gConfigurationInstance.GetDeviceUdid();
                    lastSyncTime = db.GetLastSyncTime(udid);
                }


                int nSyncInterval = 0;

                // If neither source yields an integer, no timer is created and the method returns
                // false.
                if (int.TryParse(syncInterval, out nSyncInterval))
                {
                    TimeSpan elapsedTime = DateTime.Now - lastSyncTime;
                    double dSyncIntervalMillisec = nSyncInterval * 60 * 1000;

                    // Example: an interval of 60 gives 3600000 ms. With 50 minutes elapsed the
                    // timer is due in 600000 ms; with 70 minutes elapsed it is due at once (0).
                    double timerInterval = (useDefaultTime) ? dSyncIntervalMillisec :
                                                                 (elapsedTime.TotalMilliseconds > dSyncIntervalMillisec) ? 0 : (dSyncIntervalMillisec - elapsedTime.TotalMilliseconds);

                    // After a throttled fetch, up to five minutes either way are added once. For
                    // example, 600000 plus a draw of 100000 minus 300000 gives 400000. A result
                    // that is not positive takes the immediate branch below.
                    if (tooManyRequests)
                    {
                        int randomInterval = (random.Next(600000)) - Jitter;
                        timerInterval += randomInterval;
                        tooManyRequests = false;
                    }

                    if (timerInterval > 0)
                    {
                        Log.DebugLog($"scheduling timer after millisec: {timerInterval} usedefault: {useDefaultTime} elapsedtime: {elapsedTime.TotalMilliseconds} syncinterval: {nSyncInterval}");
                        syncTimer = new System.Timers.Timer(timerInterval);
                        syncTimer.Elapsed += OnSyncTimerEvent;
                        // AutoReset is true, but OnSyncTimerEvent stops and disposes the timer
                        // when it fires, so the timer acts as a one-shot.
                        syncTimer.AutoReset = true;
                        syncTimer.Enabled = true;
                        syncTimer.Start();
                        isTimerScheduled = true;
                    }
                    else
                    {
                        Log.DebugLog($"sync interval elapsed fire timer now ElapseTime:{elapsedTime.TotalMilliseconds} syncinterval:{nSyncInterval} ");
                        // A Timer built without an interval uses the 100 ms default, so the sync
                        // starts almost at once.
                        syncTimer = new System.Timers.Timer();
                        syncTimer.Elapsed += OnSyncTimerEvent;
                        syncTimer.AutoReset = true;
                        syncTimer.Enabled = true;
                        syncTimer.Start();
                        isTimerScheduled = true;
                    }
                }

                // Runs even when no timer was scheduled. It refreshes configurationManager from
                // LiteDB when that is enabled, or otherwise from the registry in rapid DTR or STC
                // mode.
                if (gConfigurationInstance.UseLiteDb())
                {
                    configurationManager.OnLiteDbUpdate();
                }
                else if (Util.RapidDtrEnabled() || gConfigurationInstance.IsStcMode())
                {
                    configurationManager.UpdateConfigurationFromRegistryOnRegistryChanged(true);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "scheduleSyncTimer");
            }

            return isTimerScheduled;
        }
#region Event Handlers

        /// <summary>
        /// Fetches and installs the device payload. In STC mode its result alone decides DONE or
        /// FAIL; otherwise HandleUserProfileConfigFetch runs next and sets the final state. A
        /// revoked certificate, reported by the server or already flagged on tunnelClient, first
        /// starts the device-mode OTP and SCEP chain.
        /// </summary>
        private void HandleFetchConfig()
        {
            try
            {
                string responseData = String.Empty;
                bool certRevoked = false;
                bool tooManyRequest = false;
                bool isVpn = false;
                var isStc = Configuration.GetInstance().IsStcMode();
                var deviceApiStatus = apiHandler.FetchTunnelPayLoadAndInstall(ref responseData,
                                                        ref certRevoked,
                                                        ref tooManyRequest,
                                                        ref isVpn);

                // Kept for HandleUserProfileConfigFetch, which sends it with its request and falls
                // back to it when the user-profile fetch fails.
                deviceResponse = deviceApiStatus;

                if (deviceApiStatus)
                {
                    if (certRevoked || tunnelClient.CertRevoked)
                    {
                        isUserprofileMode = false;
                        HandleFetchOTP();
                    }
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                }

                // Overwrites any earlier flag; the user-profile fetch can only add to it.
                tooManyRequests = tooManyRequest;

                // On two bools, & gives the same result as &&. This FAIL applies only in STC mode,
                // where no user-profile fetch follows.
                if (!deviceApiStatus & isStc)
                {
                    Log.DebugLog("Error while retrieving data from Tunnel Server API for user profile");
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL;
                }

                if (!isStc)
                {
                    // isVpn, as set by the device fetch, becomes the isUserProfileEnabled
                    // argument.
                    HandleUserProfileConfigFetch(isVpn);
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleFetchConfig: exception {e.Message}");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL;
            }
        }

        /// <summary>
        /// Fetches the user-profile payload. Success gives DONE, a failure after a successful
        /// device fetch also gives DONE, and only both failing gives FAIL. A revoked certificate
        /// found here runs the OTP and SCEP chain in user-profile mode.
        /// </summary>
        private void HandleUserProfileConfigFetch(bool isUserProfileEnabled)
        {
            try
            {
                string responseData = string.Empty;
                bool certRevoked = false;
                bool tooManyRequest = false;

                var userProfileStatus = apiHandler.FetchTunnelUserProfilePayloadAndInstall(ref responseData,
                                                        ref certRevoked,
                                                        ref tooManyRequest,
                                                        deviceResponse,
                                                        isUserProfileEnabled);

                if (userProfileStatus)
                {
                    if (certRevoked || tunnelClient.CertRevoked)
                    {
                        isUserprofileMode = true;
                        HandleFetchOTP();
                    }
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                    
                }
                else if (deviceResponse)
                {
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                }
                else
                {
                    Log.DebugLog("Error while retrieving data from Tunnel Server API for user profile"); 
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL;
                }

                // Kept with the device fetch's flag, so a throttle on either call reaches
                // ScheduleSyncTimer.
                tooManyRequests |= tooManyRequest;
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleUserProfileConfigFetch: exception {e.Message}");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL;
            }
        }

        /// <summary>
        /// Runs on a timer thread. In TUN VPN mode it only stops the timer. Otherwise it waits for
        /// startConfigSync, even while a run is in progress, then resets the state and signals the
        /// poll thread, like StartConfigFetch but with no TryEnter shortcut and no syncStarted
        /// check.
        /// </summary>
        private void OnSyncTimerEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (Util.IsTunVpnMode())
            {
                Log.DebugLog("VPN TUN Mode is enabled, skipping sync timer event");

                if (syncTimer != null && syncTimer.Enabled)
                {
                    syncTimer.Stop();
                    syncTimer.Dispose();
                }
                return;
            }

            Log.InfoLog($"OnSyncTimerEvent:: Sync event kicked at {e.SignalTime:HH:mm:ss.fff}");

            lock (startConfigSync)
            {
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE;

                if (syncTimer != null && syncTimer.Enabled)
                {
                    Log.InfoLog("stop timer ");
                    syncTimer.Stop();
                    syncTimer.Dispose();
                }

                synctimerEvent.Set();
                syncStarted = true;
            }
        }


        /// <summary>
        /// Entry state of every run: STC mode sends a beacon first, and other modes go straight to
        /// the config fetch.
        /// </summary>
        private void HandleConfigNotInitialized()
        {
            if (Configuration.GetInstance().IsStcMode())
            {
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_BEACON_SENDING;
            }
            else
            {
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FETCH_CONFIG;
            }
        }

        /// <summary>
        /// Only logs which failure occurred; configState is left unchanged.
        /// </summary>
        private void HandleFailedState()
        {
            try
            {
                switch (configState)
                {
                    case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FAIL:
                        Log.ErrorLog("FETCH DTR Config Failed");
                        break;
                    case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_OTP_FETCH_FAIL:
                        Log.ErrorLog("FETCH OTP Failed");
                        break;
                    case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_METADATA_FAIL:
                        Log.ErrorLog("FETCH SCEP_METADATA_FAILED");
                        break;
                    case TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_ENROLLMENT_FAIL:
                        Log.ErrorLog("FETCH SCEP_ENROLLMENT_FAILED");
                        break;
                    default:
                        Log.ErrorLog($"HandleFailedState: Unknow State");
                        break;
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleFailedState: exception {e.Message}");
            }

        }

        /// <summary>
        /// First step of re-enrollment. On success the one-time token in ota feeds
        /// HandleFetchScepMetaData; on failure or an exception the state becomes OTP_FETCH_FAIL.
        /// </summary>
        private void HandleFetchOTP()
        {
            try
            {
                Log.DebugLog("Fetching One Time Token for SCEP");

                if (apiHandler.GetOneTimePassword(ref ota, isUserprofileMode))
                {
                    HandleFetchScepMetaData();
                }
                else
                {
                    Log.DebugLog("Failed to get One Time Token for SCEP");
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_OTP_FETCH_FAIL;
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleFetchOTP: exception {e.Message}");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_OTP_FETCH_FAIL;
            }
        }

        /// <summary>
        /// Sends a beacon for the database's device UDID, moving to FETCH_CONFIG on success and to
        /// ACK on failure or an exception.
        /// </summary>
        private void HandleSendBeacon()
        {
            try
            {
                BeaconProvider beaconProvider = new BeaconProvider();
                IStorage db = DatabaseHelper.Instance;
                // ServerName is static and is set from the database before each beacon.
                BeaconProvider.ServerName = db.GetServerName();

                if (beaconProvider.SendBeacon(db.GetDeviceUdId()))
                {
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_FETCH_CONFIG;
                }
                else
                {
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_ACK;
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleSendBeacon: exception {e.Message}");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_ACK;
            }
        }

        /// <summary>
        /// Requests SCEP metadata with the one-time token. A response of type Certificate, in any
        /// letter case, carries a base64 PKCS#12 and its password, which are installed directly
        /// with DONE. Any other type goes to SCEP enrollment. A failed request or any exception,
        /// including bad base64, gives SCEP_METADATA_FAIL.
        /// </summary>
        private void HandleFetchScepMetaData()
        {
            try
            {
                Log.DebugLog("Fetching SCEP metadata");
                if (apiHandler.GetScepMetaData(ref certMetaDataResponse, ota, isUserprofileMode))
                {
                    if (certMetaDataResponse != null && 
                        certMetaDataResponse.ResponseType.Equals("Certificate", StringComparison.OrdinalIgnoreCase))
                    {
                        WinScepAdapter.InstallCertAtStoreLocation(Convert.FromBase64String(certMetaDataResponse.Pkcs12), isUserprofileMode && Util.IsInteractiveUserLoggedIn(), certMetaDataResponse.Password);
                        configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                    }
                    else
                    {
                        HandleStartScepEnrollment();
                    }

                }
                else
                {
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_METADATA_FAIL;
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleStartScepEnrollment: exception {e.Message}");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_METADATA_FAIL;
            }
        }
        /// <summary>
        /// Starts SCEP enrollment with the metadata fields. A return other than 1, or an exception,
        /// sets SCEP_ENROLLMENT_FAIL. On 1 the state is not changed here; ScepSuccessCallback and
        /// ScepFailCallback are the members that set DONE or SCEP_ENROLLMENT_FAIL.
        /// </summary>
        private void HandleStartScepEnrollment()
        {
            try
            {
                Log.DebugLog("HandleStartScepEnrollment");

                if (WinScepAdapter.EnrollScep(WinScepAdapter.ScepSuccessHandler,
                                              WinScepAdapter.ScepErrorHandler,
                                              certMetaDataResponse.Url,
                                              certMetaDataResponse.Challenge,
                                              certMetaDataResponse.SubjectName,
                                              certMetaDataResponse.SubjectAlternateName,
                                              certMetaDataResponse.KeyUsage,
                                              certMetaDataResponse.KeySize,
                                              certMetaDataResponse.KeyType,
                                              certMetaDataResponse.Password) != 1)
                {
                    configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_ENROLLMENT_FAIL;
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleStartScepEnrollment: exception {e.Message}");
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_SCEP_ENROLLMENT_FAIL;
            }

            Log.DebugLog("HandleStartScepEnrollment Exit");

        }
        private void HandleScepEnrolling()
        {
            System.Threading.Thread.Sleep(2000);
        }

        /// <summary>
        /// Handler registered for DONE; it sets DONE again and logs.
        /// </summary>
        private void HandleScepEnrollmentSuccess()
        {
            try
            {
                configState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_DONE;
                Log.DebugLog("SCEP Enrollment success");
            }
            catch (Exception e)
            {
                Log.ErrorLog($"HandleScepEnrollmentSuccess: exception {e.Message}");
            }
        }

#endregion


        /// <summary>
        /// Body of the poll thread. It blocks on the three events. For a start or timer signal it
        /// runs state handlers under startConfigSync until the state stops being CONTINUE or
        /// shutdown is set. A run not ending in ABORT saves the current time as the last sync in
        /// both stores, while an ABORT in STC mode clears CertRevoked instead.
        /// </summary>
        private void TunnelServerPollThread()
        {
            IStorage db = DatabaseHelper.Instance;
            LiteDbHelper liteDb = LiteDbHelper.Instance;

            System.Threading.AutoResetEvent[] eventArray =
            {
                configStartNotification,
                exitEvent,
                synctimerEvent
            };

            while (!shutdown)
            {
                int eventIdx;
                eventIdx = System.Threading.WaitHandle.WaitAny(eventArray);
                switch (eventIdx)
                {
                    case 0:
                    case 2:
                        lock (startConfigSync)
                        {
                            // shutdown is checked before each handler so that Quit can stop a long
                            // chain between steps.
                            while (!shutdown && Util.GetConfigState(configState) == TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_CONTINUE)
                            {
                                // Each handler updates configState, and that value chooses the
                                // handler for the next pass.
                                stateHandler[configState]?.Invoke();
                            }
                            Configuration gConfigurationInstance = VPNCommon.Configuration.GetInstance();
                            if (Util.GetConfigState(configState) != TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_ABORT)
                            {
                                if (gConfigurationInstance.IsStcMode())
                                {
                                    // STC mode keys the sync time by the database's device UDID
                                    // and other modes by the configuration's UDID, matching the
                                    // keys ScheduleSyncTimer reads.
                                    db.SaveLastSyncTime(DateTime.Now, db.GetDeviceUdId());
                                    liteDb.SaveSyncTime(DateTime.Now.ToString(), db.GetDeviceUdId());
                                }
                                else
                                {
                                    var udid = gConfigurationInstance.GetDeviceUdid();
                                    db.SaveLastSyncTime(DateTime.Now, udid);
                                    liteDb.SaveSyncTime(DateTime.Now.ToString(), udid);
                                }
                            }
                            else if (gConfigurationInstance.IsStcMode())
                            {
                                tunnelClient.CertRevoked = false;
                            }

                            syncStarted = false;
                            // Every run ends here. With true, the timer waits a full interval from
                            // now, whatever the stored last sync time.
                            ScheduleSyncTimer(true);
                        }
                        break;
                    // Exit request from Quit; the loop condition then ends the thread.
                    case 1:
                        shutdown = true;
                        break;
                }
            }
            Log.DebugLog("TunnelServerPollThread Shutting down the Thread ");
        }

    }
}
