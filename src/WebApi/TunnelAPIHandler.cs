/*
 * Fetches tunnel configuration payloads from the server through the HmacGet and HmacPost calls of
 * IApiWrapper, and installs them into the registry, the injected IStorage and the lite database.
 * The two public fetch methods pick a sync URL either through STC discovery or from profile
 * registry entries. They make sure an HMAC token is stored, refresh it and retry once on an
 * Unauthorized or Forbidden reply, and send the stored ETag. A new body goes to
 * InstallTunnelPayload, which checks the JSON, rewrites registry values, configuration and gateway
 * rows and server certificates, and flags when a client certificate must be fetched again. The
 * SCEP helpers fetch a one-time token, certificate metadata and CA details with the same udid and
 * HMAC.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Xml.Serialization;
using TunnelClient.Entity;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using VPNCommon;
using VPNUtils;

namespace TunnelClient.WebApi
{
    /// <summary>
    /// Keeps no per-call state beyond the three injected collaborators. Several methods read
    /// DatabaseHelper.Instance or LiteDbHelper.Instance directly instead of the injected fields, so
    /// which store a value comes from differs by method and by Configuration mode.
    /// </summary>
    public class TunnelAPIHandler
    {
        /// <summary>
        /// Appended directly to the server name by DiscoverTunnelEndpoint, so a server value ending
        /// in '/' gives a doubled slash.
        /// </summary>
        const string TUNNELDISCOVERY = @"/DevicesGateway/devices/tunnel/discovery";
        private IApiWrapper apiWrapper;
        /// <summary>
        /// Source of the device udid, server name, HMAC, ETags, certificate entities and
        /// configuration rows; InstallTunnelPayload clears and refills its entries.
        /// </summary>
        private IStorage storage;
        /// <summary>
        /// Read for the HMAC and the active profiles when Configuration.UseLiteDb() is on. In both
        /// modes it also receives ETag copies and the saved payload JSON.
        /// </summary>
        private LiteDbHelper liteStorage;

        private static readonly Log4Net Log = Log4Net.GetLogger();
        /// <summary>
        /// Keeps the given collaborators as they are; they are not checked for null, and later
        /// calls use them directly.
        /// </summary>
        public TunnelAPIHandler(IStorage storage, IApiWrapper apiWrapper, LiteDbHelper liteStorage)
        {
            this.storage = storage;
            this.apiWrapper = apiWrapper;
            this.liteStorage = liteStorage;
        }

        /// <summary>
        /// Appends a fixed configuration path to serverName; deviceuuid does not enter the URL.
        /// Example: server name 'srv' gives 'srv/DevicesGateway/tunnel-devices/configuration'.
        /// </summary>
        public string GetTunnelEndpointUrl(string deviceuuid, string serverName)
        {
            return serverName + @"/DevicesGateway/tunnel-devices/configuration";
        }

        /// <summary>
        /// Fetches and installs the device tunnel payload and returns whether that worked. The refs
        /// carry back the raw response body, whether a client certificate must be enrolled again,
        /// whether the server answered TooManyRequests, and whether the payload turns the user
        /// profile on. tooManyRequests is only ever set to true here, so the caller must reset it
        /// between calls. The path is STC mode, lite-db MDM mode or registry MDM mode, chosen from
        /// Configuration, and exceptions are logged and rethrown.
        /// </summary>
        public bool FetchTunnelPayLoadAndInstall(ref string response, ref bool fetchScep, ref bool tooManyRequests, ref bool isUserProfileEnabled)
        {
            bool bresult = false;
            try
            {
                Log.DebugLog("FetchTunnelPayLoadAndInstall");
                var deviceUdid = string.Empty;
                string eTagValue = string.Empty;
                string eTagHeader = string.Empty;
                bool result = false;
                Configuration config = Configuration.GetInstance();
                var isStc = config.IsStcMode();
                var useLiteDb = config.UseLiteDb();

                if (isStc)
                {
                    // InstallTunnelPayload resets isUserProfileEnabled and then sets it from the
                    // payload's user_profile flag, so this false only stands when the call stops
                    // before reaching that point.
                    isUserProfileEnabled = false; // STC will fetch only device profile
                    string serverName = storage.GetServerName();
                    deviceUdid = storage.GetDeviceUdId();
                    string hmac = storage.GetHmac();

                    // All three values come from the injected store; an empty one ends the call
                    // with false before any network request.
                    if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(deviceUdid) || string.IsNullOrEmpty(hmac))
                    {
                        Log.DebugLog("Invalid Server/deviceUdid/hmac");
                        return bresult;
                    }

                    // GetTunnelConfig runs discovery and then the configuration GET. This path has
                    // no HMAC refresh and no ETag, and InstallTunnelPayload skips its ETag
                    // shortcut in STC mode anyway.
                    result = GetTunnelConfig(serverName, deviceUdid, hmac, out response);
                    Log.DebugLog("Got Response from Tunnel Server API {0}", response);
                    bresult = InstallTunnelPayload(response, result, deviceUdid, eTagHeader, eTagValue, isStc, false, ref fetchScep, ref isUserProfileEnabled);
                }
                else
                {
                    // Returns true without any server call when Util.RapidDtrEnabled() is false,
                    // so callers see success rather than failure.
                    if (!Util.RapidDtrEnabled())
                    {
                        Log.DebugLog("Rapid DTR is not enabled, skipping api call invocation.");
                        return true;
                    }

                    if (useLiteDb) // MDM
                    {
                        deviceUdid = config.GetDeviceUdid();
                        // ProcessHmacTokenRequest, called next, requests and stores a new token
                        // only when none is stored; a stored token is used as it is.
                        IStorage dbStorage = DatabaseHelper.Instance;
                        
                        // check and handle for hmac request
                        if (!ProcessHmacTokenRequest())
                        {
                            Log.DebugLog("Hmac not found.");
                            return bresult;
                        }

                        // Read after ProcessHmacTokenRequest, which also writes any freshly
                        // fetched token to the lite store, so that token is the one used here.
                        string hmac = liteStorage.GetHmac();
                        liteStorage.GetActiveProfile(false);
                        string tunnelConfigSyncUrl = string.Empty;
                        // Device-profile sync URL from the registry; it serves both as the request
                        // URL and as the source of the profile uuid parsed below.
                        var liteDevicePolicyUrl = Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfigurationSyncEndpointUrl", string.Empty, typeof(string[]), false)?.ToString();

                        Log.DebugLog("Active Device profile Tunnel endpoint {0} with userprofile flag {1}", liteDevicePolicyUrl, false);
                        if (!string.IsNullOrEmpty(liteDevicePolicyUrl) && !string.IsNullOrEmpty(deviceUdid) && !string.IsNullOrEmpty(hmac))
                        {
                            // Takes the third '&'-separated part and the text after its first '='.
                            // Example: 'p?a=1&b=2&uuid=X7' splits into 'p?a=1', 'b=2' and
                            // 'uuid=X7', and 'uuid=X7' gives 'X7'. A URL with fewer than three
                            // parts throws IndexOutOfRangeException, which the outer catch logs
                            // and rethrows.
                            tunnelConfigSyncUrl = liteDevicePolicyUrl.Split('&')[2].Split('=')[1];
                            // Records that uuid as the active device profile and stores its
                            // endpoint under a fixed friendly name, so the lite store ties the
                            // uuid to this URL.
                            liteStorage.SaveActiveProfile(tunnelConfigSyncUrl, false, deviceUdid);
                            liteStorage.SaveProfileEndpointDetails(tunnelConfigSyncUrl, "DefaultDeviceProfileFriendlyName", liteDevicePolicyUrl, false);
                            // ETag of the last installed device payload; GetTunnelConfigForMdm
                            // passes it to HmacGet so the server can answer NotModified for an
                            // unchanged configuration.
                            eTagValue = liteStorage.GetEtag(false);
                            result = GetTunnelConfigForMdm(liteDevicePolicyUrl, deviceUdid, hmac, eTagValue, out response, out eTagHeader);
                            Log.DebugLog("Got Response from Tunnel Server API {0}", response);
                            // GetTunnelConfigForMdm rewrites 401 and 403 bodies to these exact
                            // words. On either one the HMAC is force-fetched and the request is
                            // repeated exactly once; a second failure is passed on as it is.
                            if (response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase) || response.Contains("Forbidden"))
                            {                                
                                // try force get hmac and retry api call once
                                if (!ProcessHmacTokenRequest(true))
                                {
                                    Log.DebugLog("Hmac not found.");
                                    return bresult;
                                }

                                hmac = liteStorage.GetHmac();
                                // retry api call
                                result = GetTunnelConfigForMdm(liteDevicePolicyUrl, deviceUdid, hmac, eTagValue, out response, out eTagHeader);
                            }

                            // Only sets the flag; the reply is still handled by the branches
                            // below.
                            if (response.Equals("TooManyRequests", StringComparison.OrdinalIgnoreCase))
                            {
                                tooManyRequests = true;
                            }

                            // GetTunnelConfigForMdm returns true for NotModified, so this branch
                            // installs nothing and leaves the stored ETag and payload as they are.
                            if (result && response.Equals("NotModified", StringComparison.OrdinalIgnoreCase))
                            {
                                // Unchanged: the stored device payload still tells whether the user profile is on.
                                isUserProfileEnabled = liteStorage.GetActiveTunnelConfigEntityByUserProfile(false)?.UserProfileEnabled == true;
                                bresult = true;
                            }
                            else
                            {
                                bresult = InstallTunnelPayload(response, result, deviceUdid, eTagHeader, eTagValue, isStc, false, ref fetchScep, ref isUserProfileEnabled);
                                // The new ETag is saved only after a successful install: first in
                                // the injected store, then in the lite store only if that first
                                // save succeeded. A failed install therefore keeps the old ETag.
                                if (bresult && !string.IsNullOrWhiteSpace(eTagHeader) && storage.SaveEtag(eTagHeader, deviceUdid, false))
                                {
                                    liteStorage.SaveEtag(eTagHeader, deviceUdid, false);
                                }
                            }

                        }
                        else {
                            bresult = false;
                            Log.DebugLog("Invalid tunnelConfigSyncUrl/deviceUdid/hmac");
                        }

                        return bresult;
                    }
                    else
                    {
                        // Registry MDM path. The HMAC comes from GetHmacV2 on
                        // DatabaseHelper.Instance and the ETag from the injected store, not from
                        // the lite store.
                        IStorage dbStorage = DatabaseHelper.Instance;
                        isUserProfileEnabled = false; // by default userprofile flowure should be off
                        
                        // check and handle for hmac request
                        if (!ProcessHmacTokenRequest())
                        {
                            // A missing token is only logged here; control falls through to the
                            // final return with false.
                            Log.DebugLog("Hmac not found.");
                        }
                        else 
                        { 
                            string hmac = dbStorage.GetHmacV2();
                            // Unlike the lite path, the URL is used whole and no profile uuid is
                            // parsed from it.
                            var tunnelConfigSyncUrl = Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfigurationSyncEndpointUrl", string.Empty, typeof(string[]), false)?.ToString();

                            deviceUdid = config.GetDeviceUdid();
                            if (!string.IsNullOrEmpty(tunnelConfigSyncUrl) && !string.IsNullOrEmpty(deviceUdid) && !string.IsNullOrEmpty(hmac))
                            {
                                eTagValue = storage.GetEtag(deviceUdid, false);
                                result = GetTunnelConfigForMdm(tunnelConfigSyncUrl, deviceUdid, hmac, eTagValue, out response, out eTagHeader);
                                Log.DebugLog("Got Response from Tunnel Server API {0}", response);
                                // Same single retry with a force-fetched HMAC as the lite path.
                                if (response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase) ||response.Contains("Forbidden"))
                                {
                                    // try force get hmac and retry api call once
                                    if (!ProcessHmacTokenRequest(true))
                                    {
                                        Log.DebugLog("Hmac not found.");
                                        return bresult;
                                    }

                                    hmac = dbStorage.GetHmacV2();
                                    // retry api call
                                    result = GetTunnelConfigForMdm(tunnelConfigSyncUrl, deviceUdid, hmac, eTagValue, out response, out eTagHeader);
                                }

                                if (response.Equals("TooManyRequests", StringComparison.OrdinalIgnoreCase))
                                {
                                    tooManyRequests = true;
                                }

                                if (result && response.Equals("NotModified", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Unchanged: the stored device payload still tells whether the user profile is on.
                                    isUserProfileEnabled = liteStorage.GetActiveTunnelConfigEntityByUserProfile(false)?.UserProfileEnabled == true;
                                    bresult = true;
                                }
                                else
                                {
                                    // Here the ETag is saved before the install runs, so it is
                                    // stored whether or not InstallTunnelPayload then succeeds;
                                    // the lite path saves it only after success.
                                    if (!string.IsNullOrWhiteSpace(eTagHeader))
                                    {
                                        if (storage.SaveEtag(eTagHeader, deviceUdid, false))
                                        {
                                            liteStorage.SaveEtag(eTagHeader, deviceUdid, false);
                                        }
                                    }

                                    bresult = InstallTunnelPayload(response, result, deviceUdid, eTagHeader, eTagValue, isStc, false, ref fetchScep, ref isUserProfileEnabled);
                                }

                            }
                            else
                            {
                                Log.DebugLog("Invalid tunnelConfigSyncUrl/deviceUdid/hmac");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so callers must handle exceptions from this method, unlike
                // FetchTunnelUserProfilePayloadAndInstall, which turns them into false.
                bresult = false;
                Log.LogException(ex, "GetTunnelPayLoadAndInstall");
                throw ex;
            }
            return bresult;
        }

        /// <summary>
        /// Fetches and installs the user-profile payload. deviceResponse says whether
        /// isUserProfileEnabled already holds the flag from the device fetch; when it is false, the
        /// flag is derived from whether any user-profile sync URL exists. isUserProfileEnabled is
        /// passed by value, so whatever InstallTunnelPayload writes to it never reaches the caller.
        /// Exceptions are logged and give false.
        /// </summary>
        public bool FetchTunnelUserProfilePayloadAndInstall(ref string response, ref bool fetchScep, ref bool tooManyRequests, bool deviceResponse, bool isUserProfileEnabled)
        {
            bool bresult = false;
            try
            {
                Log.DebugLog("FetchTunnelUserProfilePayloadAndInstall");
                var deviceUdid = string.Empty;
                string eTagValue = string.Empty;
                string eTagHeader = string.Empty;
                bool result = false;
                Configuration config = Configuration.GetInstance();
                var useLiteDb = config.UseLiteDb();
                var isStc = config.IsStcMode();
                List<ProfileEndpointDetailModel> profileEndpointDetailModels;
                if (useLiteDb) // MDM
                {
                    // Active user-profile uuid from the lite store, which ParseTEndpoints prefers
                    // when an entry has that uuid.
                    var profileUuid = liteStorage.GetActiveProfile(true); // get userprofile uuid
                    profileEndpointDetailModels = GetAllUserEndpointDetailsFromReg();
                    var finalProfileUuid = string.Empty;
                    deviceUdid = config.GetDeviceUdid();
                    // Picks the user-profile sync URL: an exact uuid match first, then a default
                    // profile, then the first entry that is not device context. finalProfileUuid
                    // returns which entry was chosen.
                    var tunnelConfigSyncUrl = ParseTEndpoints(profileEndpointDetailModels, true, profileUuid, out finalProfileUuid);
                    Log.DebugLog("Active profile endpoint {0} with userprofile flag {1} profileuuid {2}", tunnelConfigSyncUrl, true, finalProfileUuid);                    
                    // Saved before knowing whether a fetch happens, and saved even when
                    // finalProfileUuid is empty.
                    liteStorage.SaveActiveProfile(finalProfileUuid, true, deviceUdid);// for FIX : HUB-71963
                    // Fallback URL from the user-profile registry area, used only when
                    // ParseTEndpoints found no URL.
                    var fallbackDevicePolicyUrl = Util.FetchConfigurationFromUserProfileRegistry("TunnelConfigurationSyncEndpointUrl", string.Empty, typeof(string[]), false)?.ToString();

                    // Example: deviceResponse false, no registry profiles and no fallback URL make
                    // isUserProfileEnabled false, and the method logs and ends with false.
                    if(!deviceResponse)
                    {
                        if (string.IsNullOrEmpty(fallbackDevicePolicyUrl) && string.IsNullOrEmpty(tunnelConfigSyncUrl))
                        {
                            isUserProfileEnabled = false;
                        }
                        else
                        {
                            isUserProfileEnabled = true;
                        }
                    }


                    if (isUserProfileEnabled)
                    {
                        if (!string.IsNullOrEmpty(fallbackDevicePolicyUrl) || !string.IsNullOrEmpty(tunnelConfigSyncUrl))
                        {
                            Log.DebugLog("User Profile present. Invoking profile fetch.");
                            eTagValue = liteStorage.GetEtag(true);
                            // With no per-profile URL, the uuid is parsed from the fallback URL
                            // the same way as on the device path (third '&' part, text after '=')
                            // and stored with a fixed friendly name.
                            if (string.IsNullOrEmpty(tunnelConfigSyncUrl))
                            {
                                finalProfileUuid = fallbackDevicePolicyUrl.Split('&')[2].Split('=')[1];
                                liteStorage.SaveActiveProfile(finalProfileUuid, true, deviceUdid);
                                liteStorage.SaveProfileEndpointDetails(finalProfileUuid, "DefaultUserProfileFriendlyName", fallbackDevicePolicyUrl, false);
                            }

                            // check and handle for hmac request
                            if (!ProcessHmacTokenRequest())
                            {
                                Log.DebugLog("Hmac not found.");
                                return false;
                            }

                            string hmacKey = liteStorage.GetHmac();
                            Log.DebugLog("hmacKey {0}", string.IsNullOrEmpty(hmacKey) ? "empty" : "present");
                            // The per-profile URL is used when ParseTEndpoints returned one,
                            // otherwise the fallback; the retry below repeats the same choice.
                            result = GetTunnelConfigForMdm(string.IsNullOrEmpty(tunnelConfigSyncUrl) ? fallbackDevicePolicyUrl : tunnelConfigSyncUrl, deviceUdid, hmacKey, eTagValue, out response, out eTagHeader);
                            Log.DebugLog("Got User Profile Response from Tunnel Server API {0}", response);
                            if (response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase) || response.Contains("Forbidden"))
                            {                               

                                // try force get hmac and retry api call once
                                if (!ProcessHmacTokenRequest(true))
                                {
                                    Log.DebugLog("Hmac not found.");
                                    return false;
                                }

                                hmacKey = liteStorage.GetHmac();
                                // retry api call
                                result = GetTunnelConfigForMdm(string.IsNullOrEmpty(tunnelConfigSyncUrl) ? fallbackDevicePolicyUrl : tunnelConfigSyncUrl, deviceUdid, hmacKey, eTagValue, out response, out eTagHeader);
                            }

                            if (response.Equals("TooManyRequests", StringComparison.OrdinalIgnoreCase))
                            {
                                tooManyRequests = true;
                            }

                            // Unchanged payload: returns true at once, without touching the ETag
                            // or the installed configuration.
                            if (result && response.Equals("NotModified", StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                            else
                            {
                                // userProfile true makes InstallTunnelPayload write under the
                                // UserProfile registry subkey and key gateway and
                                // server-certificate rows by the udid plus 'UserProfile'.
                                var installResult = InstallTunnelPayload(response, result, deviceUdid, eTagHeader, eTagValue, config.IsStcMode(), true, ref fetchScep, ref isUserProfileEnabled);
                                if (installResult && !string.IsNullOrWhiteSpace(eTagHeader) && storage.SaveEtag(eTagHeader, deviceUdid, true))
                                {
                                    liteStorage.SaveEtag(eTagHeader, deviceUdid, true);
                                }
                                return installResult;
                            }
                        }
                    }
                    // Reached when the flag is off or both URLs are empty; bresult is still false.
                    Log.DebugLog("Invalid tunnelConfigSyncUrl/userprofile not enabled");
                }
                else
                {
                    // Registry MDM path: only the user-profile registry URL is fetched, and
                    // per-profile subkeys are not read.
                    IStorage dbStorage = DatabaseHelper.Instance;
                    // check and handle for hmac request
                    if (!ProcessHmacTokenRequest())
                    {
                        Log.DebugLog("Hmac not found.");
                        return false;
                    }

                    string hmac = dbStorage.GetHmacV2();
                    var defaultTunnelConfigSyncUrl = Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfigurationSyncEndpointUrl", string.Empty, typeof(string[]), false)?.ToString();
                    deviceUdid = config.GetDeviceUdid();
                    var fallbackDtrUrl = Util.FetchConfigurationFromUserProfileRegistry("TunnelConfigurationSyncEndpointUrl", string.Empty, typeof(string[]), false)?.ToString();
                    if (!deviceResponse)
                    {
                        if (string.IsNullOrEmpty(fallbackDtrUrl))
                        {
                            isUserProfileEnabled = false;
                        }
                        else
                        {
                            isUserProfileEnabled = true;
                        }
                    }

                    if (isUserProfileEnabled && !string.IsNullOrEmpty(fallbackDtrUrl))
                    {
                        Log.DebugLog("User Profile present. Invoking profile fetch.");
                        eTagValue = storage.GetEtag(deviceUdid, true);
                        result = GetTunnelConfigForMdm(fallbackDtrUrl, deviceUdid, hmac, eTagValue, out response, out eTagHeader);
                        Log.DebugLog("Got User Profile Response from Tunnel Server API {0}", response);
                        if (response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase) || response.Contains("Forbidden"))
                        {                            

                            // try force get hmac and retry api call once
                            if (!ProcessHmacTokenRequest(true))
                            {
                                Log.DebugLog("Hmac not found.");
                                return false;
                            }

                            hmac = dbStorage.GetHmacV2();
                            // retry api call 
                            result = GetTunnelConfigForMdm(fallbackDtrUrl, deviceUdid, hmac, eTagValue, out response, out eTagHeader);
                        }

                        if (response.Equals("TooManyRequests", StringComparison.OrdinalIgnoreCase))
                        {
                            tooManyRequests = true;
                        }

                        if (result && response.Equals("NotModified", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                        else
                        {
                            // The ETag is saved before the install, as on the device registry
                            // path.
                            if (!string.IsNullOrWhiteSpace(eTagHeader))
                            {
                                if (storage.SaveEtag(eTagHeader, deviceUdid, true))
                                {
                                    liteStorage.SaveEtag(eTagHeader, deviceUdid, true);
                                }
                            }
                        }
                        // Runs for every reply other than NotModified, including failures, which
                        // InstallTunnelPayload turns into false.
                        var installResult = InstallTunnelPayload(response, result, deviceUdid, eTagHeader, eTagValue, isStc, true, ref fetchScep, ref isUserProfileEnabled);

                        return installResult;
                    }
                    Log.DebugLog("Invalid tunnelConfigSyncUrl/userprofile not enabled");
                }
            }
            catch (Exception ex)
            {
                // log the exception only and return false
                Log.LogException(ex, "FetchTunnelUserProfilePayloadAndInstall");
            }
            return bresult;
        }

        /// <summary>
        /// Makes sure an HMAC token is stored and returns whether one is available. With
        /// forceRetrieveHmac it always requests a new token and writes it to both
        /// DatabaseHelper.Instance and LiteDbHelper.Instance. Otherwise it reads the token from the
        /// store that Configuration selects and requests one only when that store is empty. The
        /// request blocks through .Result, and any exception is logged and gives false.
        /// </summary>
        public bool ProcessHmacTokenRequest(bool forceRetrieveHmac = false)
        {
            bool bresult = false;
            try
            {
                Configuration config = Configuration.GetInstance();
                // This local variable hides the injected storage field, so this method always
                // works on DatabaseHelper.Instance.
                IStorage storage = DatabaseHelper.Instance;
                LiteDbHelper helper = LiteDbHelper.Instance;
                string hmacV2 = string.Empty;

                if (forceRetrieveHmac)
                {
                    hmacV2 = HmacHelper.ProcessHmacTokenRequest("com.ws1.windows-tunnel").Result;
                    bresult = storage.StoreHmac(hmacV2);
                    helper.StoreHmac(hmacV2);
                    // The return value is the result of the DatabaseHelper save alone; the
                    // lite-store save is not checked.
                    return bresult;
                }

                if (config.UseLiteDb())
                {
                    hmacV2 = helper.GetHmac();
                }
                else
                {
                    // Trimmed, so a token made only of whitespace counts as missing and is fetched
                    // again.
                    hmacV2 = storage.GetHmacV2()?.Trim();
                }

                if (string.IsNullOrEmpty(hmacV2))
                {
                    hmacV2 = HmacHelper.ProcessHmacTokenRequest("com.ws1.windows-tunnel").Result;
                    bresult = storage.StoreHmac(hmacV2);
                    helper.StoreHmac(hmacV2);
                }
                else
                {
                    Log.DebugLog("Got hmac token.");
                    // A token found in either store is copied into the lite store, so callers that
                    // read LiteDbHelper get the same value.
                    helper.StoreHmac(hmacV2);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ProcessHmacTokenRequest");
            }
            return bresult;
        }

        /// <summary>
        /// Returns true when a client certificate must be fetched again. That is the case when no
        /// thumbprint or certificate entity is stored, when the SCEP data is invalid (registry
        /// mode), when no certificate with that thumbprint is in the personal store, or when a
        /// matching one is past its NotAfter. Returns false when a match is still valid, and also
        /// when an exception occurs.
        /// </summary>
        public bool IsCertExpired(TunnelPaylodRoot tunnelPayload, string deviceUdid, string profileUuid, bool userProfileMode)
        {
            bool bresult = false;
            bool certmatch = false;
            ImpersonationHelper impersonationHelper = new ImpersonationHelper();
            try
            {
                // Called first for its side effect: for a SCEP payload it parses and stores the
                // SCEP entity before the thumbprint lookup. It returns true only for type 'SCEP'.
                bool validScepInfo = ValidateStoreScepInfo(tunnelPayload);
                Configuration config = Configuration.GetInstance();
                string cThumbprint = string.Empty;

                if (config.UseLiteDb())
                {
                    // Lite mode decides on the thumbprint mapped to the profile uuid alone.
                    cThumbprint = LiteDbHelper.Instance.GetCertificateUserProfileMapping(profileUuid);

                    if (string.IsNullOrEmpty(cThumbprint))
                    {
                        // incase there is no cert thumbprint for userprofile
                        Log.WarnLog("cert thumbprint not valid");
                        return true;
                    }
                }
                else
                {
                    // Registry mode looks the entity up by device udid and the configuration
                    // og_uuid from the payload meta. A non-SCEP payload makes validScepInfo false
                    // and so always asks for a refetch.
                    CertificateEntity cEntity = storage.GetClientCertificateEntity(deviceUdid, tunnelPayload.meta.configuration.og_uuid);

                    if (cEntity == null || cEntity.CertificateThumbprint == null || !validScepInfo)
                    {
                        Log.WarnLog("cert entity not valid");
                        return true;
                    }

                    cThumbprint = cEntity.CertificateThumbprint;
                }


                Log.DebugLog("cert entity found");
                // Local time, matching X509Certificate2.NotAfter, which is also reported in local
                // time. Example: a NotAfter one hour before dNow fails dNow < NotAfter, so the
                // certificate counts as expired.
                DateTime dNow = DateTime.Now;
                StoreLocation storeLocation = StoreLocation.LocalMachine;
                // User-profile mode reads the CurrentUser store while impersonating the logged-in
                // user. Without an interactive user, the machine store is searched even in
                // user-profile mode.
                if (userProfileMode && Util.IsInteractiveUserLoggedIn())
                {
                    storeLocation = StoreLocation.CurrentUser;
                    impersonationHelper.ImpersonateLoggedInUser();
                }

                //Certificate lookup in workplace store
                X509Store store = new X509Store("My", storeLocation);
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    Log.TraceLog("Cert match Details: DB Thumbprint: {0} Store Thumbprint: {1}",
                    cThumbprint, cert.Thumbprint);

                    // Thumbprints compare case-insensitively. The loop does not stop at a match,
                    // so if duplicates exist, any expired copy sets the result to true.
                    if (cert.Thumbprint.Equals(cThumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        certmatch = true;
                        Log.DebugLog("Cert match Details: Subject Name: {0} Issuer: {1} Thumbprint: {2}",
                            cert.SubjectName.Name, cert.Issuer, cert.Thumbprint);
                        if (dNow < cert.NotAfter)
                        {
                            Log.InfoLog("Found Matching Certificate with thumbprint {0} Expiry date {1} CurrentDateTime {2}",
                                cert.Thumbprint, cert.NotAfter, dNow);
                        }
                        else
                        {
                            Log.InfoLog("Cert with matching thumbprint {0} expired Expiry date {1}",
                                cert.Thumbprint, cert.NotAfter);
                            bresult = true;
                        }
                    }
                }
                if (!certmatch)
                {
                    bresult = true;
                }
                //Close store
                store.Close();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "IsCertExpired");
            }
            finally
            {
                // Reverts both when no impersonation started and when an exception occurred.
                impersonationHelper?.RevertImpersonation();
            }
            return bresult;
        }

        /// <summary>
        /// Calls the discovery endpoint with the HMAC headers, puts the raw body into content and
        /// returns the wrapper's Success flag. Empty arguments or a null wrapper result give false
        /// without changing content. Both 401 and 403 bodies are rewritten to 'Unauthorized', and
        /// exceptions are logged and rethrown.
        /// </summary>
        public bool DiscoverTunnelEndpoint(string server, string hmac, string udid, ref string content)
        {
            bool bresult = false;
            try
            {
                Log.DebugLog("DiscoverTunnelEndpoint");
                var url = server + TUNNELDISCOVERY;
                if (string.IsNullOrEmpty(hmac) || string.IsNullOrEmpty(udid) || string.IsNullOrEmpty(server))
                {
                    Log.ErrorLog("Invalid hmac/udid/server values");
                    return bresult;
                }

                // Blocks on the async call through Result.
                var task = apiWrapper.HmacGet(url, udid, hmac, "com.ws1.windows-tunnel", string.Empty, true, true);
                if (task.Result == null)
                {
                    return bresult;
                }

                var apiResponse = task.Result;
                content = apiResponse.Response;
                bresult = apiResponse.Success;

                Log.DebugLog("DiscoverTunnelEndpoint::Server: {0} Response {1} success: {2}", url, content, bresult);
                if (apiResponse.Response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Handling 401 from the server.");
                    content = "Unauthorized";
                    return bresult;
                }
                else if (apiResponse.Response.Equals("Forbidden", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Returning with Forbidden Error.");
                    content = "Unauthorized";
                    return bresult;
                }
            }
            catch (Exception ex)
            {
                bresult = false;
                Log.LogException(ex, "DiscoverTunnelEndpoint");
                throw ex;
            }
            return bresult;
        }

        /// <summary>
        /// Stores the gateway and installs each certificate marked active into the local machine
        /// Root store, named after the gateway host. The storage key is the device udid, with
        /// 'UserProfile' appended in user-profile mode; InstallTunnelPayload uses the same key when
        /// it deletes gateway details. A null gateway or one without server certificates gives
        /// false and stores nothing, and exceptions give false.
        /// </summary>
        public bool SaveAndInstallGatewayEntity(Gateway gateway, bool userProfile)
        {
            bool bresult = false;
            try
            {
                if (gateway == null)
                {
                    Log.WarnLog("gateway entity null");
                    return bresult;
                }

                if (gateway.tls_server_certificates == null || gateway.tls_server_certificates.Count == 0)
                {
                    Log.WarnLog("No server certificate found in gateway entity");
                    return bresult;
                }

                IStorage storage = DatabaseHelper.Instance;
                if (userProfile)
                {
                    storage.SaveGatewayEntity(gateway, storage.GetDeviceUdId() + "UserProfile");
                }
                else
                {
                    storage.SaveGatewayEntity(gateway, storage.GetDeviceUdId());
                }                

                // Inactive certificates are saved with the gateway but not installed.
                foreach (TlsServerCertificate serverCertificate in gateway.tls_server_certificates)
                {
                    if (serverCertificate.active)
                    {
                        CertificateEntity certificateEntity = new CertificateEntity();
                        certificateEntity.CertificateData = serverCertificate.certificate;
                        certificateEntity.StoreLocation = CertificateLocation.Local;
                        certificateEntity.CertificatePassword = string.Empty;
                        certificateEntity.CertificateStore = CertificateStore.Root;
                        certificateEntity.CertificateName = gateway.host;
                        Log.DebugLog("Installing certificate for gateway:{0}", gateway.host);
                        CertificateManager.InstallCertAtStoreLocation(certificateEntity);
                    }
                }

                bresult = true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "SaveandInstallGatewayEntity");
            }
            return bresult;
        }

        /// <summary>
        /// Requests a one-time token and deserializes it; oneTimeToken changes only when the
        /// request reports success. Parsing with JObject.Parse first makes any body that is not a
        /// JSON object throw. Exceptions are logged and rethrown.
        /// </summary>
        public bool GetOneTimePassword(ref one_time_token oneTimeToken, bool isUserprofileMode)
        {
            bool result = false;
            try
            {
                var response = string.Empty;
                if (GetScepOneTimePassword(ref response, isUserprofileMode))
                {
                    JToken jsonResponse = Newtonsoft.Json.Linq.JObject.Parse(response);
                    oneTimeToken = JsonConvert.DeserializeObject<one_time_token>(jsonResponse.ToString());
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                Log.LogException(ex, "GetOneTimePassword");
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Same pattern for SCEP certificate metadata. Null values and unknown JSON members are
        /// ignored, so partial metadata still deserializes.
        /// </summary>
        public bool GetScepMetaData(ref CertMetaData scepMetaDataResponse, one_time_token oneTimeToken, bool isUserprofileMode)
        {
            bool result = false;
            try
            {
                var response = string.Empty;
                if (GetScepCertMetaData(oneTimeToken, ref response, isUserprofileMode))
                {
                    JToken jsonResponse = Newtonsoft.Json.Linq.JObject.Parse(response);
                    JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };
                    scepMetaDataResponse = JsonConvert.DeserializeObject<CertMetaData>(jsonResponse.ToString(), jsonSerializerSettings);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                Log.LogException(ex, "GetTunnelPayLoadAndInstall");
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Thin wrapper over GetScepCADetailsCert, which itself returns null on missing credentials
        /// or errors.
        /// </summary>
        public HttpWebResponse GetScepCADetails(string url)
        {
            HttpWebResponse result = null;
            try
            {
                IStorage storage = DatabaseHelper.Instance;
                result = GetScepCADetailsCert(url);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetTunnelPayLoadAndInstall");
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// STC flow: discovers the configuration endpoint, then GETs server + '/' + endpoint.
        /// Example: server 'srv' and endpoint 'cfg/a' give 'srv/cfg/a'. content holds the body, or
        /// on failure 'Unauthorized', 'Forbidden' or 'Unknow Error' plus the exception message. The
        /// return value is the wrapper's Success flag, and exceptions are caught here, not
        /// rethrown.
        /// </summary>
        public bool GetTunnelConfig(string server, string deviceUdId, string hmac, out string content)
        {
            bool bresult = false;
            content = string.Empty;
            try
            {
                Log.DebugLog("GetTunnelConfig");
                var responseJson = string.Empty;
                // DiscoverTunnelEndpoint fills responseJson with the discovery body; the same
                // variable is reused below for the final URL.
                if (!DiscoverTunnelEndpoint(server, hmac, deviceUdId, ref responseJson))
                {
                    Log.DebugLog("Failed to get Tunnel Endpoint");
                    return bresult;
                }
                var tunnelEndpointValue = string.Empty;

                //Parse discovery json response
                TunnelDiscoveryRoot endpoints = JsonConvert.DeserializeObject<TunnelDiscoveryRoot>(responseJson);
                // Only the first value of the first discovery endpoint is used.
                if (string.IsNullOrEmpty(tunnelEndpointValue = ParseTEndpointValue(endpoints)))
                {
                    Log.DebugLog("Failed to Parse/get Tunnel Endpoint");
                    return bresult;
                }

                responseJson = server + "/" + tunnelEndpointValue;

                if (string.IsNullOrEmpty(hmac))
                {
                    Log.DebugLog("Empty HMAC Tocken");
                    return bresult;
                }

                var task = apiWrapper.HmacGet(responseJson, deviceUdId, hmac, "com.ws1.windows-tunnel", string.Empty, true, true);
                if (task.Result == null)
                {
                    Log.DebugLog("Null response from server");
                    return bresult;
                }
                content = task.Result.Response;
                bresult = task.Result.Success;
                if (task.Result.Response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    //Unauthorized login again.
                    Log.DebugLog("Handling 401 from the server.");
                    content = "Unauthorized";
                    return bresult;
                }
                else if (task.Result.Response.Equals("Forbidden", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Returning with Forbidden Error.");
                    content = "Forbidden";
                    return bresult;
                }

                return bresult;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetTunnelConfig");
                content = "Unknow Error" + ex.Message;
                return bresult;
            }
        }

        /// <summary>
        /// Builds one model per subkey of the Tunnel registry key (64-bit view of HKLM) that has a
        /// TunnelConfigurationSyncEndpointUrl, skipping the subkey named exactly 'UserProfile'. A
        /// missing key gives an empty list, and any exception returns the models gathered so far.
        /// </summary>
        public List<ProfileEndpointDetailModel> GetAllUserEndpointDetailsFromReg()
        {
            List<ProfileEndpointDetailModel> profileEndpointDetailModels = new List<ProfileEndpointDetailModel>();
            try
            {
                // The Registry64 view makes a 32-bit process read the same keys as a 64-bit one.
                using (Microsoft.Win32.RegistryKey localMachineKey = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (Microsoft.Win32.RegistryKey tunnelKey = localMachineKey.OpenSubKey("SOFTWARE\\Workspace ONE Tunnel\\Tunnel", true))
                    {
                        if (tunnelKey == null)
                        {
                            Log.ErrorLog("GetAllUserEndpointDetailsFromReg : Regkey {0} not present", "SOFTWARE\\Workspace ONE Tunnel\\Tunnel");
                            return profileEndpointDetailModels;
                        }

                        var allSubKeyNames = tunnelKey.GetSubKeyNames();
                        if (allSubKeyNames != null)
                        {
                            foreach (string profileuuid in allSubKeyNames)
                            {
                                if (!profileuuid.Equals(@"UserProfile")) // to handle legacy userprofile nesting
                                {
                                    var tunnelConfigSyncUrl = Util.FetchConfigurationFromRegistry($"SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\{profileuuid}", "TunnelConfigurationSyncEndpointUrl", null, typeof(string), false);
                                    if (tunnelConfigSyncUrl != null)
                                    {
                                        var isDefault = Util.FetchConfigurationFromRegistry($"SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\{profileuuid}", "IsDefaultTunnelProfile", null, typeof(string), false);
                                        var friendlyName = Util.FetchConfigurationFromRegistry($"SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\{profileuuid}", "FriendlyName", null, typeof(string), false);
                                        ProfileEndpointDetailModel profileEndpointDetailModel = new ProfileEndpointDetailModel();
                                        profileEndpointDetailModel.FriendlyName = friendlyName as string;
                                        profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl = tunnelConfigSyncUrl as string;
                                        // Convert.ToBoolean gives false for a missing value (null)
                                        // and parses 'True' or 'false' text in any case. Any other
                                        // text throws FormatException, which ends the scan through
                                        // the catch.
                                        profileEndpointDetailModel.IsDefaultTunnelProfile = Convert.ToBoolean(isDefault);
                                        profileEndpointDetailModel.ProfileUuid = profileuuid;
                                        profileEndpointDetailModels.Add(profileEndpointDetailModel);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetAllUserEndpointDetailsFromReg");
            }

            return profileEndpointDetailModels;
        }

        /// <summary>
        /// MDM sync call: GETs syncUrl with the HMAC headers and the stored ETag, returns the
        /// response ETag through etagHeader, and rewrites content to 'Unauthorized', 'NotModified',
        /// 'Forbidden' or 'TooManyRequests' for those replies. NotModified returns true whatever
        /// the wrapper's Success flag; the others return Success. An empty hmac gives false with
        /// empty content and no request.
        /// </summary>
        public bool GetTunnelConfigForMdm(string syncUrl, string deviceUdId, string hmac, string etagValue, out string content, out string etagHeader)
        {
            bool bresult = false;
            content = string.Empty;
            etagHeader = string.Empty;
            try
            {
                Log.DebugLog("GetTunnelConfigForMdm");

                if (string.IsNullOrEmpty(hmac))
                {
                    Log.DebugLog("Empty HMAC Tocken");
                    return bresult;
                }

                var task = apiWrapper.HmacGet(syncUrl, deviceUdId, hmac, "com.ws1.windows-tunnel", string.Empty, true, true, false, true, etagValue);
                if (task.Result == null)
                {
                    Log.DebugLog("Null response from server");
                    return bresult;
                }
                content = task.Result.Response;
                bresult = task.Result.Success;
                var etag = string.Empty;
                // Looks up the header under the key 'Etag'; whether other spellings match depends
                // on the wrapper's dictionary comparer. A missing header leaves etagHeader empty,
                // which callers treat as nothing to save.
                etagHeader = task.Result.ResponseHeaders.TryGetValue("Etag", out etag)
                    ? etag
                    : string.Empty;
                if (task.Result.Response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    //Unauthorized login again.
                    Log.DebugLog("Handling 401 from the server.");
                    content = "Unauthorized";
                    return bresult;
                }
                else if (task.Result.Response.Equals("NotModified", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Handling 304 from the server.");
                    content = "NotModified";
                    return true;
                }
                else if (task.Result.Response.Equals("Forbidden", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Returning with Forbidden Error.");
                    content = "Forbidden";
                    return bresult;
                }
                else if (task.Result.Response.Equals("TooManyRequests", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Returning with TooManyRequests Error.");
                    content = "TooManyRequests";
                    return bresult;
                }
                return bresult;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetTunnelConfigForMdm");
                content = "Unknow Error" + ex.Message;
                return bresult;
            }
        }

        /// <summary>
        /// Returns the endpoint of the first value of the first discovery entry, or empty when the
        /// root, its list or that entry's values are empty.
        /// </summary>
        public string ParseTEndpointValue(TunnelDiscoveryRoot root)
        {
            //Endpoint value from discovery json response
            string endpoint = string.Empty;

            if (root == null || root.endpoints.Count <= 0)
            {
                Log.ErrorLog("null root tunnel endpoint");
                return endpoint;
            }

            if (root.endpoints[0].value == null || root.endpoints[0].value.Count <= 0)
            {
                Log.ErrorLog("Null Tunnel Endpoint Value");
                return endpoint;
            }

            endpoint = root.endpoints[0].value[0].endpoint;
            return endpoint;
        }

        /// <summary>
        /// Device user profiles endpoint parser
        /// </summary>
        public string ParseTEndpoints(List<ProfileEndpointDetailModel> profileEndpointDetailModels, bool userProfile, string profileUuid, out string finalProfileUuid)
        {
            //Endpoint value from user profiles sync registry keys
            string endpoint = string.Empty;
            // Each model is first written to the lite store, whatever is chosen. User-profile mode
            // skips URLs containing 'profile_context=Device', returns an exact uuid match at once,
            // otherwise keeps the last default profile seen, otherwise takes the first entry that
            // is not device context. Device mode returns the first entry, in list order, that
            // matches the uuid or has a device-context URL. finalProfileUuid names the chosen
            // entry, and an empty list gives empty values.
            finalProfileUuid = string.Empty;
            try
            {
                if (profileEndpointDetailModels == null || profileEndpointDetailModels.Count <= 0)
                {
                    Log.ErrorLog("null root tunnel endpoint");
                    return endpoint;
                }

                Configuration.GetInstance();
                foreach (var profileEndpointDetailModel in profileEndpointDetailModels)
                {
                    liteStorage.SaveProfileEndpointDetails(
                        profileEndpointDetailModel.ProfileUuid,
                        profileEndpointDetailModel.FriendlyName,
                        profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl,
                        profileEndpointDetailModel.IsDefaultTunnelProfile);
                }

                // Example: entries A (default, user context) and B (device context) with
                // profileUuid 'C'. B is skipped; A does not match but is default, so A's URL and
                // uuid are returned.
                if (userProfile)
                {
                    foreach (var profileEndpointDetailModel in profileEndpointDetailModels)
                    {
                        if (profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl.Contains("profile_context=Device"))
                        {
                            Log.DebugLog("User profile with device context, should be ignored");
                            continue;
                        }

                        if (profileEndpointDetailModel.ProfileUuid.Equals(profileUuid, StringComparison.OrdinalIgnoreCase))
                        {
                            finalProfileUuid = profileEndpointDetailModel.ProfileUuid;
                            Log.DebugLog("Profile Uuid match {0} {1}", profileEndpointDetailModel.ProfileUuid, profileUuid);
                            return profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl;
                        }
                        else if (profileEndpointDetailModel.IsDefaultTunnelProfile)
                        {
                            finalProfileUuid = profileEndpointDetailModel.ProfileUuid;
                            endpoint = profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl;
                            Log.DebugLog("Default Profile Uuid match {0} {1}", profileEndpointDetailModel.ProfileUuid, profileUuid);
                        }
                    }

                    // Reached when neither a match nor a default was found; if every entry is
                    // device context, endpoint becomes null.
                    if (string.IsNullOrEmpty(endpoint))
                    {
                        // The first user profile; device-context entries are skipped here as above.
                        var firstUserProfile = profileEndpointDetailModels.FirstOrDefault(p => !p.TunnelConfigurationSyncEndpointUrl.Contains("profile_context=Device"));
                        endpoint = firstUserProfile?.TunnelConfigurationSyncEndpointUrl;
                        finalProfileUuid = firstUserProfile?.ProfileUuid ?? string.Empty;
                        Log.DebugLog("Endpoint is empty getting first Profile details {0} {1}", finalProfileUuid, profileUuid);
                        return endpoint;
                    }

                    return endpoint;
                }

                //device endpoint
                foreach (var profileEndpointDetailModel in profileEndpointDetailModels)
                {
                    // Order matters here: an earlier device-context entry wins over a later exact
                    // uuid match.
                    if (profileEndpointDetailModel.ProfileUuid.Equals(profileUuid, StringComparison.OrdinalIgnoreCase))
                    {
                        finalProfileUuid = profileEndpointDetailModel.ProfileUuid;
                        Log.DebugLog("Profile Uuid match {0} {1}", finalProfileUuid, profileUuid);
                        return profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl;
                    }
                    else if (profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl != null && profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl.Contains("profile_context=Device"))
                    {
                        finalProfileUuid = profileEndpointDetailModel.ProfileUuid;
                        Log.DebugLog("Device Profile Uuid {0} {1}", finalProfileUuid, profileUuid);
                        return profileEndpointDetailModel.TunnelConfigurationSyncEndpointUrl;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ParseTEndpoints");
            }

            return endpoint;
        }

        /// <summary>
        /// Registry-store variant that GETs the fixed configuration URL for the stored server name.
        /// Both 401 and 403 become 'Unauthorized' in content, exceptions become 'Unknow Error' plus
        /// the message, and the return value is the wrapper's Success flag.
        /// </summary>
        public bool GetTunnelEndpoint(out string content)
        {
            bool bresult = false;
            content = string.Empty;
            try
            {
                IStorage dbStorage = DatabaseHelper.Instance;

                string deviceUdId = dbStorage.GetDeviceUdId();
                string url = GetTunnelEndpointUrl(deviceUdId, dbStorage.GetServerName());
                string hmac = dbStorage.GetHmac();

                if (string.IsNullOrEmpty(hmac))
                {
                    Log.DebugLog("Empty HMAC Tocken");
                    return bresult;
                }

                var task = apiWrapper.HmacGet(url, deviceUdId, hmac, "com.ws1.windows-tunnel", string.Empty, true, true);
                if (task.Result == null)
                {
                    return bresult;
                }
                content = task.Result.Response;
                bresult = task.Result.Success;

                if (task.Result.Response.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    //Unauthorized login again.
                    Log.DebugLog("Handling 401 from the server.");
                    content = "Unauthorized";
                    return bresult;
                }
                else if (task.Result.Response.Equals("Forbidden", StringComparison.OrdinalIgnoreCase))
                {
                    Log.DebugLog("Returning with Forbidden Error.");
                    content = "Unauthorized";
                    return bresult;
                }

                return bresult;

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetTunnelConfig");
                content = "Unknow Error" + ex.Message;
                return bresult;
            }
        }

        /// <summary>
        /// POSTs an empty body to the one-time token URL and returns the raw response in otp along
        /// with the wrapper's Success flag. The URL comes from the lite-db authentication details
        /// or from the stored SCEP entity. A missing udid or HMAC gives false before any request,
        /// and exceptions are logged and give false.
        /// </summary>
        public bool GetScepOneTimePassword(ref string otp, bool isUserprofileMode)
        {
            bool result = false;
            try
            {
                Log.DebugLog("GetScepOneTimePassword");
                Configuration config = Configuration.GetInstance();
                var oneTimeTokenUrl = string.Empty;
                string deviceUdId = string.Empty;
                string hmac = string.Empty;
                if (config.UseLiteDb())
                {
                    deviceUdId = config.GetDeviceUdid();
                    hmac = liteStorage.GetHmac();

                    if (string.IsNullOrEmpty(deviceUdId) || string.IsNullOrEmpty(hmac))
                    {
                        Log.ErrorLog("Hmac/deviceId is null");
                        return result;
                    }
                    // User-profile details are loaded only in user-profile mode with an
                    // interactive user logged in; otherwise the device details are used. Null
                    // details leave the URL empty.
                    AuthenticationDetails authenticationDetails = Utilities.LoadAuthenticationDetailsFromLiteDb(isUserprofileMode && Util.IsInteractiveUserLoggedIn());
                    if (authenticationDetails != null)
                    {
                        oneTimeTokenUrl = authenticationDetails.OneTimeTokenUrl;
                    }
                }
                else
                {
                    deviceUdId = storage.GetDeviceUdId();
                    hmac = storage.GetHmac();

                    if (string.IsNullOrEmpty(deviceUdId) || string.IsNullOrEmpty(hmac))
                    {
                        Log.ErrorLog("Hmac/deviceId is null");
                        return result;
                    }
                    oneTimeTokenUrl = storage.GetScepEntity().ScepEntity.OneTimeTokenUrl;
                }                

                var task = apiWrapper.HmacPost(oneTimeTokenUrl, deviceUdId, string.Empty, hmac, "com.ws1.windows-tunnel", "", true);
                if (task.Result == null)
                {
                    return result;
                }
                otp = task.Result.Response;
                result = task.Result.Success;
                // The Unauthorized check is case-sensitive and Forbidden is matched by substring.
                // Both branches return the same result as falling through, with otp already
                // holding the body.
                if (task.Result.Response.Equals("Unauthorized"))
                {
                    Log.DebugLog("Handling 401 from the server.");
                    return result;
                }
                else if (task.Result.Response.Contains("Forbidden"))
                {
                    Log.DebugLog("Returning with Forbidden Error.");
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetScepOneTimePassword");
            }

            return result;
        }

        /// <summary>
        /// Builds the metadata or certificate URL by putting the one-time token in place of the
        /// '=token' placeholder, then GETs it with the HMAC headers; metadata receives the raw
        /// body.
        /// </summary>
        public bool GetScepCertMetaData(one_time_token ota, ref string metadata, bool isUserprofileMode)
        {
            bool result = false;
            try
            {
                Log.DebugLog("GetScepCertMetaData");
                Configuration config = Configuration.GetInstance();
                var metaDataUrl = string.Empty;
                var certificateUrl = string.Empty;
                var deviceUdId = string.Empty;
                string hmac = string.Empty;

                if (config.UseLiteDb())
                {
                    deviceUdId = config.GetDeviceUdid();
                    hmac = liteStorage.GetHmac();

                    if (string.IsNullOrEmpty(deviceUdId) || string.IsNullOrEmpty(hmac))
                    {
                        Log.ErrorLog("Hmac/deviceId is null");
                        return result;
                    }

                    AuthenticationDetails authenticationDetails = Utilities.LoadAuthenticationDetailsFromLiteDb(isUserprofileMode && Util.IsInteractiveUserLoggedIn());

                    if (authenticationDetails != null)
                    {
                        // Type 'SCEP' in any case uses the metadata URL; any other type uses the
                        // direct certificate URL.
                        if (authenticationDetails.Type != null && authenticationDetails.Type.Equals("SCEP", StringComparison.OrdinalIgnoreCase))
                        {
                            metaDataUrl = authenticationDetails.ScepCertificateUrl;
                        }
                        else
                        {
                            certificateUrl = authenticationDetails.GetCertificateUrl;
                        }
                    }

                }
                else
                {
                    deviceUdId = storage.GetDeviceUdId();
                    hmac = storage.GetHmac();

                    if (string.IsNullOrEmpty(deviceUdId) || string.IsNullOrEmpty(hmac))
                    {
                        Log.ErrorLog("Hmac/deviceId is null");
                        return result;
                    }

                    metaDataUrl = storage.GetScepEntity().ScepEntity.ScepCertificateUrl;
                }               

                // Example: 'x?otp=token' with token 42 becomes 'x?otp=42'. Every '=token'
                // occurrence is replaced, and the certificate URL wins whenever it is non-empty.
                var url = string.IsNullOrEmpty(certificateUrl) ? metaDataUrl.Replace("=token", "=" + ota.onetimeToken.ToString()) : certificateUrl.Replace("=token", "=" + ota.onetimeToken.ToString());

                var task = apiWrapper.HmacGet(url, deviceUdId, hmac, "com.ws1.windows-tunnel", string.Empty, true, true, true);
                if (task.Result == null)
                {
                    return result;
                }
                metadata = task.Result.Response;

                result = task.Result.Success;
                if (task.Result.Response.Equals("Unauthorized"))
                {
                    Log.DebugLog("Handling 401 from the server.");
                    return result;
                }
                else if (task.Result.Response.Contains("Forbidden"))
                {
                    Log.DebugLog("Returning with Forbidden Error.");
                    return result;
                }

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetScepCertMetaData");
            }

            return result;
        }

        /// <summary>
        /// Synchronous CA-details GET using the same udid and HMAC source as GetScepCertMetaData
        /// for the current mode. Returns null on missing credentials or any exception.
        /// </summary>
        public HttpWebResponse GetScepCADetailsCert(string url)
        {
            try
            {
                IStorage storage = DatabaseHelper.Instance;
                // Same credentials as the metadata call of this enrollment (GetScepCertMetaData).
                bool useLiteDb = Configuration.GetInstance().UseLiteDb();
                var deviceUdId = useLiteDb ? Configuration.GetInstance().GetDeviceUdid() : storage.GetDeviceUdId();
                var hmac = useLiteDb ? liteStorage.GetHmac() : storage.GetHmac();

                if (string.IsNullOrEmpty(hmac))
                {
                    Log.DebugLog("HMAC token NUll ");
                    return null;
                }
                else
                {
                    if (string.IsNullOrEmpty(deviceUdId))
                    {
                        Log.DebugLog("deviceUdid NUll ");
                        return null;
                    }
                }

                //Optimization for new gateway
                return apiWrapper.HmacGetSync(url, deviceUdId, hmac, "com.ws1.windows-tunnel", string.Empty, true, true, true);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetScepCADetailsCert");
            }
            return null;
        }

        /// <summary>
        /// XML-serializes through a StringWriter, whose UTF-16 encoding makes the declaration read
        /// utf-16; UpdateTunnelConfigToRegistry and UpdateCustomConfigToRegistry store this text.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public string Serialize<T>(T dataToSerialize)
        {
            try
            {
                var xmlStream = new StringWriter();
                var xmlSerializer = new XmlSerializer(typeof(T));
                xmlSerializer.Serialize(xmlStream, dataToSerialize);
                return xmlStream.ToString();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Serialize");
                throw ex;
            }
        }

        /// <summary>
        /// Reverses Serialize for XML text; malformed text or a type mismatch throws after logging.
        /// </summary>
        public T Deserialize<T>(string xmlText)
        {
            try
            {
                var stringReader = new StringReader(xmlText);
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(stringReader);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Deserialize");
                throw ex;
            }
        }

        /// <summary>
        /// Writes one value to the Tunnel key of HKLM, or to its UserProfile subkey, as a string or
        /// a multi-string. The key must already exist: OpenSubKey returns null for a missing key,
        /// and SetValue then throws NullReferenceException.
        /// </summary>
        public void ChangeRegistry(string key, object val, bool as_string = true, bool userProfile = false)
        {
            using (Microsoft.Win32.RegistryKey reg_key = userProfile ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\UserProfile", true) : Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Workspace ONE Tunnel\\Tunnel", true))
            {
                reg_key.SetValue(key, val, as_string ? RegistryValueKind.String : RegistryValueKind.MultiString);
                reg_key.Close();
            }
        }

        #region Private Methods

        /// <summary>
        /// Returns true when the new custom configuration differs from the registry copy, or when
        /// either side is null, so a missing registry copy forces a write. Each public instance
        /// property is compared by its ToString text, case-insensitively; two nulls count as equal,
        /// while null and an empty string differ. Example: 'True' against 'true' is no change, '5'
        /// against '6' is a change. Exceptions give false, so nothing is written.
        /// </summary>
        private bool CheckCustomConfigChange(CustomConfiguration cConfig, CustomConfiguration customConfigurationFromReg)
        {
            try
            {
                if (cConfig == null)
                {
                    Log.ErrorLog("CheckCustomConfigChange: Custom Config is null");
                    return true;
                }
                if (customConfigurationFromReg == null)
                {
                    Log.DebugLog("CheckCustomConfigChange: Custom Config in Registry is null");
                    return true;
                }
                PropertyInfo[] properties = typeof(CustomConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (PropertyInfo p in properties)
                {
                    var cVal = p.GetValue(cConfig);
                    var cRegVal = p.GetValue(customConfigurationFromReg);
                    var strcVal = cVal?.ToString();
                    var strcRegVal = cRegVal?.ToString();
                    if (string.Compare(strcVal, strcRegVal, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        Log.DebugLog("Found change in property in custom configuration {0}", p.Name);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "CheckCustomConfigChange");
                return false;
            }
        }

        /// <summary>
        /// Checks a sync response and applies it, first clearing fetchScep and
        /// isUserProfileEnabled. It returns false for a failed status, an empty body, or a payload
        /// missing traffic rules, meta, configuration or (in STC) authentication. It returns true
        /// early when the server ETag equals the one sent. Otherwise it stores the JSON and
        /// rewrites registry, configuration, gateway and certificates. Deserialization errors are
        /// not caught here and reach the caller's catch.
        /// </summary>
        private bool InstallTunnelPayload(string response, bool status, string deviceUdid, string etag, string existingEtag, bool isStc, bool userProfile, ref bool fetchScep, ref bool isUserProfileEnabled)
        {
            bool result = false;
            fetchScep = false;
            isUserProfileEnabled = false;
            Configuration config = Configuration.GetInstance();
            if (!status || string.IsNullOrEmpty(response))
            {
                Log.DebugLog("GetTunnelConfig: failed to get response ");
                return result;
            }

            //Parse tunnelpayload
            TunnelPaylodRoot tunnelPayload = JsonConvert.DeserializeObject<TunnelPaylodRoot>(response);
            if (tunnelPayload == null)
            {
                Log.ErrorLog("Unable to parse TunnelPayLoad response ");
                return result;
            }

            if (tunnelPayload.device_traffic_rule_set == null)
            {
                Log.ErrorLog("DeviceTrafficRuleSet Payload invalid/Null");
                return result;
            }

            if (tunnelPayload.meta == null)
            {
                Log.ErrorLog("Tunnel Pyalod Meta Data is invalid/Null");
                return result;
            }

            if (tunnelPayload.configuration == null)
            {
                Log.ErrorLog("Tunnel Meta Data is invalid/Null");
                return result;
            }

            if (isStc && tunnelPayload.authentication == null)
            {
                Log.ErrorLog("Tunnel Authentication is invalid/Null");
                return result;
            }

            // skip below check for stc mode
            if (!isStc && !string.IsNullOrWhiteSpace(etag) && !string.IsNullOrWhiteSpace(existingEtag) && existingEtag.Equals(etag))
            {
                Log.DebugLog("Etag matches. No changes detected. Breaking out.");
                return true;
            }

            TunnelEntityUtil.UpdateEntityFromMeta(tunnelPayload);

            //Check if we need to update configurations
            ProfileConfiguration pConfig = JsonToXMLProfileAdapter.GetProfileXMLFromTunnelPayload(tunnelPayload, deviceUdid);

            if (pConfig == null || pConfig.TrafficRules == null || pConfig.TunnelConfiguration == null)
            {
                Log.ErrorLog("Failed to convert Tunnel Payload to XML Profile");
                return result;
            }

            // Reads the current custom configuration from the registry location that matches the
            // mode, the same location UpdateCustomConfigToRegistry writes.
            var customConfigurationFromDb = (userProfile ? ConfigurationManager.GetProfileConfigurationFromRegKey("SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\UserProfile") 
                : ConfigurationManager.GetProfileConfigurationFromRegKey("SOFTWARE\\Workspace ONE Tunnel\\Tunnel"))?.CustomConfiguration;

            if (CheckCustomConfigChange(pConfig?.CustomConfiguration, customConfigurationFromDb))
            {
                // Either enrollment flag allows the write; with neither, a detected change is not
                // written.
                if (Util.GetEnrollmentStatus() || Util.GetHubEnrollmentStatus())
                {
                    Log.InfoLog("Custom config Change detected, updating changes");
                    UpdateCustomConfigToRegistry(pConfig, userProfile);
                }
            }
            // save the tunnel configuration
            var currentProfileUuid = liteStorage.GetActiveProfile(userProfile);
            // The payload JSON goes to the lite store before the deletions below, so it is kept
            // even when the registry rewrite is skipped.
            liteStorage.SaveTunnelConfigurationJson(response, deviceUdid, tunnelPayload.configuration.uuid,
                                                    tunnelPayload.configuration.og_uuid, userProfile, Util.GetConfigurationMode(),
                                                    tunnelPayload.configuration.name, tunnelPayload.gateway.host, currentProfileUuid, tunnelPayload.configuration.user_profile);
            // This is the flag the device fetch returns to its caller in both STC and MDM modes.
            isUserProfileEnabled = tunnelPayload.configuration.user_profile;

            // parse messaging dranerio and save it
            SaveDranerioInfo(deviceUdid, tunnelPayload);

            // First certificate check, made before the rewrite; when enrolled the same check runs
            // again after it, and either check can set fetchScep.
            if (tunnelPayload.authentication != null)
            {
                // for stc and lite db check if the cert is expired or not active
                if (config.IsStcMode() || config.UseLiteDb())
                {
                    if (IsCertExpired(tunnelPayload, deviceUdid, currentProfileUuid, userProfile))
                    {
                        Log.DebugLog("Client certificate expired refetch");
                        fetchScep = true;
                    }
                }
            }

            Log.DebugLog("Updating Configurations");

            List<CertificateEntity> certificateEntities = null;
            // Gateway and server-certificate rows are keyed by the injected store's udid, plus
            // 'UserProfile' in user mode, while configuration, DTR and JWT rows use the deviceUdid
            // argument.
            var deviceUdId = storage.GetDeviceUdId();
            if (!userProfile)
            {
                certificateEntities = storage.GetServerCertificateEntity(deviceUdId, string.Empty);
            }
            else
            {
                certificateEntities = storage.GetServerCertificateEntity(deviceUdId + "UserProfile", string.Empty);
            }

            // remove server certificates data
            if (certificateEntities != null && certificateEntities.Any())
            {
                // Old gateway server certificates are removed from the certificate store before
                // the new gateway's active ones are installed.
                foreach (var entity in certificateEntities)
                {
                    CertificateManager.RemoveTunnelServerCertificate(entity);
                }
            }

            // The JWT is read before the deletions and saved again after the rewrite when it is
            // non-empty.
            string existingJWT = storage.GetDeviceJwtToken(deviceUdid);
            storage.DeleteConfigurationEntity(deviceUdid);
            storage.DeleteGatewayDetailsByDeviceUdid(userProfile ? deviceUdId + "UserProfile" : deviceUdId);
            storage.DeleteDeviceTrafficRuleSet(deviceUdid);
            // Registry values, the configuration entity and the gateway are rewritten only when
            // enrolled. Otherwise the deletions above stand and the method still returns true.
            if (Util.GetEnrollmentStatus() || Util.GetHubEnrollmentStatus())
            {
                UpdateTunnelConfigToRegistry(tunnelPayload, pConfig, deviceUdid, userProfile);
                storage.SaveConfigurationEntity(tunnelPayload.configuration, deviceUdid);
                SaveAndInstallGatewayEntity(tunnelPayload.gateway, userProfile);
                if (!string.IsNullOrEmpty(existingJWT))
                {
                    storage.SaveJWTToken(existingJWT, deviceUdid);
                }

                if (tunnelPayload.authentication != null)
                {
                    // for stc and lite db check if the cert is expired or not active
                    if (config.IsStcMode() || config.UseLiteDb())
                    {
                        if (IsCertExpired(tunnelPayload, deviceUdid, currentProfileUuid, userProfile))
                        {
                            Log.DebugLog("Client certificate expired refetch");
                            fetchScep = true;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// save DRANERIO information
        /// </summary>
        /// <param name="deviceUdid"></param>
        /// <param name="tunnelPayload"></param>
        private void SaveDranerioInfo(string deviceUdid, TunnelPaylodRoot tunnelPayload)
        {
            try
            {
                // Saves the host name and port of the first messaging entry whose type is
                // 'dranerio' (any case), each taken from the first property with that key. With no
                // such entry or property the saved values are null, and a null messaging list
                // saves nothing.
                if (tunnelPayload.messaging != null)
                {
                    // filter messaging with type dranerio only
                    var dranerioMessaging = tunnelPayload.messaging.Where(x => x.type != null && x.type.Equals("dranerio", StringComparison.OrdinalIgnoreCase));
                    string hostname = string.Empty;
                    string port = string.Empty;
                    if (dranerioMessaging != null)
                    {
                        hostname = dranerioMessaging.FirstOrDefault()?.properties?.Where(x => x.key != null && x.key.Equals("hostname", StringComparison.OrdinalIgnoreCase))?.FirstOrDefault()?.value;
                        port = dranerioMessaging.FirstOrDefault()?.properties?.Where(x => x.key != null && x.key.Equals("port", StringComparison.OrdinalIgnoreCase))?.FirstOrDefault()?.value;
                    }

                    liteStorage.SaveDranerioInfo(deviceUdid, hostname, port);
                }
                else
                {
                    Log.WarnLog("DRANERIO payload is empty");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "SaveDranerioInfo");
            }
        }

        /// <summary>
        /// For a payload whose authentication type is exactly 'SCEP' (case-sensitive CompareTo),
        /// parses the SCEP entity, tags it with the configuration og_uuid and the stored device
        /// udid, and stores it; only then does it return true. The caller must ensure
        /// authentication is non-null.
        /// </summary>
        private bool ValidateStoreScepInfo(TunnelPaylodRoot tunnelPayload)
        {
            bool result = false;
            if (tunnelPayload.authentication.type.CompareTo("SCEP") == 0)
            {
                //Update the device identifier code values here.
                var scepEntity = TunnelEntityUtil.ParseScepEntity(tunnelPayload);
                if (scepEntity == null)
                {
                    Log.ErrorLog("Failed to parse scep");
                    return result;
                }
                //parse confirguration object for og_uuid
                scepEntity.OgId = tunnelPayload.meta.configuration.og_uuid;
                scepEntity.DeviceUdId = storage.GetDeviceUdId();
                storage.StoreScepEntity(scepEntity);
                result = true;
            }
            return result;
        }

        //Update DTR and Configuration XMl to registry if needed, 
        //This will update registry and trigger wind tunnel service to reload. Updating keys at the end of the key method is important.
        private bool UpdateTunnelConfigToRegistry(TunnelPaylodRoot tunnelPayload, ProfileConfiguration pConfig, string deviceUdid, bool userProfile)
        {
            // Each XML is written as a one-element multi-string: traffic rules first, tunnel
            // configuration second, then the DTR set is saved to storage. An exception after the
            // first write leaves the traffic rules updated and the rest unchanged, and returns
            // false.
            bool result = false;
            try
            {
                var rlocation = string.Empty;
                if (userProfile)
                {
                    rlocation = "SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\UserProfile";
                }
                else
                {
                    rlocation = "SOFTWARE\\Workspace ONE Tunnel\\Tunnel";
                }

                string serialized = Serialize<TrafficRules>(pConfig.TrafficRules);
                Util.ChangeRegistry(rlocation, "DeviceTrafficRules", new string[] { serialized }, false);
                Log.DebugLog("Updated DTR: {0} to registry", serialized);

                serialized = Serialize<TunnelConfiguration>(pConfig.TunnelConfiguration);
                Log.DebugLog("Updated Tunnel configuration to registry :{0}", serialized);
                Util.ChangeRegistry(rlocation, "TunnelConfiguration", new string[] { serialized }, false);

                storage.SaveDeviceTrafficRuleSet(tunnelPayload.device_traffic_rule_set, deviceUdid);
                result = true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "UpdateTunnelConfigToRegistry");
            }

            return result;
        }

        //Update Custom configuration if needed, 
        //This will update registry and trigger wind tunnel service to reload. Updating keys at the end of the key method is important.
        private bool UpdateCustomConfigToRegistry(ProfileConfiguration cConfig, bool userProfile)
        {
            // Writes the custom configuration XML as a one-element multi-string to the same
            // mode-dependent location; returns false if serialization or the write throws.
            bool result = false;
            try
            {
                var rlocation = string.Empty;
                if (userProfile)
                {
                    rlocation = "SOFTWARE\\Workspace ONE Tunnel\\Tunnel\\UserProfile";
                }
                else
                {
                    rlocation = "SOFTWARE\\Workspace ONE Tunnel\\Tunnel";
                }

                string serialized = Serialize<CustomConfiguration>(cConfig.CustomConfiguration);                
                Util.ChangeRegistry(rlocation, "CustomConfiguration", new string[] { serialized }, false);

                result = true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "UpdateCustomConfigToRegistry");
            }

            return result;
        }

        /// <summary>
        /// Change detection between sync api call payload and db <org_id, uuid,  verion> values
        /// </summary>
        private bool IsChangeDetected(TunnelPaylodRoot tunnelPayload,string deviceUdid, ref bool nodbrecord)
        {
            //STC vs MDM
            bool bResult = false;
            // Compares the stored uuid and version of the DTR set, configuration and gateway, each
            // looked up by its meta og_uuid, with the payload's top-level values. A missing or
            // partial stored record sets nodbrecord and returns true. Otherwise the first of
            // gateway, configuration and DTR set that changed makes the result true, and
            // exceptions give false.
            try
            {
                TunnelEntityUtil.UpdateEntityFromMeta(tunnelPayload);
                //Update the confirguration only if there are changes.
                UuidVersion dbUuidVersionDTRset = storage.GetDtrSetUuidVersion(tunnelPayload.meta.device_traffic_rule_set.og_uuid, deviceUdid);
                UuidVersion dbUuidVersionConfiguration = storage.GetConfigUuidVersion(tunnelPayload.meta.configuration.og_uuid, deviceUdid);
                UuidVersion dbUuidVersionGateway = storage.GetGatewayUuidVersion(tunnelPayload.meta.gateway.og_uuid, deviceUdid);

                if (dbUuidVersionDTRset == null || dbUuidVersionDTRset.Uuid == null || dbUuidVersionDTRset.Version == null ||
                    dbUuidVersionConfiguration == null || dbUuidVersionConfiguration.Uuid == null || dbUuidVersionConfiguration.Version == null ||
                    dbUuidVersionGateway == null || dbUuidVersionGateway.Version == null || dbUuidVersionGateway.Uuid == null)
                {
                    Log.InfoLog("No Database Version found update config");
                    bResult = true;
                    nodbrecord = true;
                    return true;
                }

                string payloadDTRVersion = tunnelPayload.meta.device_traffic_rule_set.version;
                string payloadConfigVersion = tunnelPayload.meta.configuration.version;
                string payloadGatewayVersion = tunnelPayload.meta.gateway.version;

                UuidVersion payloadGatewayUuidVersion = new UuidVersion();
                payloadGatewayUuidVersion.Uuid = tunnelPayload.gateway.uuid;
                payloadGatewayUuidVersion.Version = tunnelPayload.gateway.version;

                UuidVersion payloadConfigUuidVersion = new UuidVersion();
                payloadConfigUuidVersion.Uuid = tunnelPayload.configuration.uuid;
                payloadConfigUuidVersion.Version = tunnelPayload.configuration.version;

                UuidVersion payloadDTRUuidVersion = new UuidVersion();
                payloadDTRUuidVersion.Uuid = tunnelPayload.device_traffic_rule_set.uuid;
                payloadDTRUuidVersion.Version = tunnelPayload.device_traffic_rule_set.version;

                if (payloadDTRUuidVersion == null || payloadDTRUuidVersion.Uuid == null || payloadDTRUuidVersion.Version == null ||
                    payloadConfigUuidVersion == null || payloadConfigUuidVersion.Uuid == null || payloadConfigUuidVersion.Version == null ||
                    payloadGatewayUuidVersion == null || payloadGatewayUuidVersion.Version == null || payloadGatewayUuidVersion.Uuid == null)
                {
                    Log.InfoLog("Invalid/Null Payload Version found bail do not update");
                    bResult = false;
                }

                //payload,DB version check
                Log.DebugLog("OG_UUID: {0} DTRPayloadUuid: {1} DTRDBUuid:{2} DTRPayloadVersion:{3} DTRDBVersion:{4} " +
                    "ConfigPayloadUuid: {5} ConfigDBUuid: {6} ConfigDBVersion:{7} ConfigPayloadVersion:{8} " +
                    "GatewayPayloadUuid: {9} GatewayDBUuid: {10} GatewayPayloadVersion:{11} GatewayDBVersion:{12} ",
                    tunnelPayload.meta.gateway.og_uuid, tunnelPayload.meta.device_traffic_rule_set.uuid, dbUuidVersionDTRset.Uuid, tunnelPayload.meta.device_traffic_rule_set.version, dbUuidVersionDTRset.Version,
                    tunnelPayload.meta.configuration.uuid, dbUuidVersionConfiguration.Uuid, payloadConfigVersion, dbUuidVersionConfiguration.Version,
                    tunnelPayload.meta.gateway.uuid, dbUuidVersionGateway.Uuid, payloadGatewayVersion, dbUuidVersionGateway.Version
                    );

                // Checked in this order; the else-if chain stops at the first change, so only one
                // change is logged.
                if (IsVersionChanged(payloadGatewayUuidVersion, dbUuidVersionGateway))
                {
                    bResult = true;
                    Log.InfoLog("Gateway entity change detected: Gateway Uuid: {0} Version: {1} Database Uuid: {2} Version:{3}", payloadGatewayUuidVersion.Uuid,
                        payloadGatewayUuidVersion.Version, dbUuidVersionGateway.Uuid, dbUuidVersionGateway.Version);
                }
                else if (IsVersionChanged(payloadConfigUuidVersion, dbUuidVersionConfiguration))
                {
                    bResult = true;
                    Log.InfoLog("Configurtion entity change detected: Configurtion Uuid: {0} Version: {1} Database Uuid: {2} Version:{3}", payloadConfigUuidVersion.Uuid,
                        payloadConfigUuidVersion.Version, dbUuidVersionConfiguration.Uuid, dbUuidVersionConfiguration.Version);
                }
                else if (IsVersionChanged(payloadDTRUuidVersion, dbUuidVersionDTRset))
                {
                    bResult = true;
                    Log.InfoLog("DTRSet entity change detected: Gateway Uuid: {0} Version: {1} Database Uuid: {2} Version:{3}", payloadDTRUuidVersion.Uuid,
                        payloadDTRUuidVersion.Version, dbUuidVersionDTRset.Uuid, dbUuidVersionDTRset.Version);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "IsChangeDetected");
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// A null uuid or version on either side counts as unchanged. Uuids compare
        /// case-insensitively and versions with Equals. Example: 'AB'/'3' against 'ab'/'3' is
        /// unchanged, while 'AB'/'3' against 'AB'/'4' is a change.
        /// </summary>
        private bool IsVersionChanged(UuidVersion payloadUuidVersion, UuidVersion dbUuidVersion)
        {
            if (payloadUuidVersion.Uuid == null || dbUuidVersion.Uuid == null)
            {
                Log.WarnLog("One of the UUid Payload/Uuid DB Null");
                return false;
            }

            if (payloadUuidVersion.Version == null || dbUuidVersion.Version == null)
            {
                Log.WarnLog("One of the UUid Payload/Uuid DB Null");
                return false;
            }

            if (!payloadUuidVersion.Uuid.Equals(dbUuidVersion.Uuid, StringComparison.OrdinalIgnoreCase))
            {
                Log.DebugLog("Uuid changed UUid Payload: {0}, Uuid DB: {1}", payloadUuidVersion.Uuid, dbUuidVersion.Uuid);
                return true;
            }

            if (!payloadUuidVersion.Version.Equals(dbUuidVersion.Version))
            {
                Log.DebugLog("Payload Version: {0} DB Version: {1}", payloadUuidVersion.Version, dbUuidVersion.Version);
                return true;
            }

            return false;
        }
        #endregion
    }
}
