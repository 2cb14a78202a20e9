/*
 * Runs a background poll loop that posts a device-identified JSON message to the DRANERIO server
 * and, when the reply's first message carries the SYNCTUNNEL command, starts a configuration fetch
 * through the injected ConfigurationManager. Init starts ProcessRequestAsync on the thread pool.
 * Each round reads the server host and port from LiteDbHelper, builds the URL and session cookie
 * in PostRequestAsync, and parses the reply into DranerioResponseEntity. Failures come back as
 * empty strings or exceptions and feed a retry counter that slows the loop down. Quit disposes the
 * HttpClient and sets the disposed flag that the loop checks before each round. The agent version
 * sent in the headers is read once from the Windows uninstall registry entries.
 */
namespace TunnelClient.DRANERIOClient
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    using Microsoft.Win32;

    using Newtonsoft.Json;

    using global::TunnelClient.Storage.DBHelper;

    using VPNCommon;

    public class DranerioClientHandler : IDranerioClientHandler
    {
        private const string AwAgentClientVersionHeaderKey = "tunnel-client-version";
        private const string UserAgentHeaderKey = "User-Agent";
        private const string Uninstall32RegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string Uninstall64RegistryKey = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string ApplicationVersion = "DisplayVersion";
        private const string ApplicationName = "DisplayName";
        private const string WorkspaceONETunnel = "Workspace ONE Tunnel";

        private static readonly Log4Net Logger = Log4Net.GetLogger();

        private Task dranerioClientHandlerTask;

        /// <summary>
        /// Set once by Dispose(bool). The poll loop tests it only at the top of each round, so a
        /// round already under way runs to its end.
        /// </summary>
        private bool disposed = false;

        private ConfigurationManager configurationManager; 
        private IHttpClientHandler httpClientHandler;

        public DranerioClientHandler(ConfigurationManager configurationManager,
            IHttpClientHandler httpClientHandler)
        {
            this.configurationManager = configurationManager;

            this.httpClientHandler = httpClientHandler;

            // Added to DefaultRequestHeaders, these two values go with every request sent through
            // this HttpClient, including each DRANERIO POST.
            this.httpClientHandler.Client.DefaultRequestHeaders.TryAddWithoutValidation(AwAgentClientVersionHeaderKey, AgentVersion);
            this.httpClientHandler.Client.DefaultRequestHeaders.TryAddWithoutValidation(UserAgentHeaderKey, UserAgent);
            // HttpClient.Timeout can only be changed before the client sends its first request, so
            // it is set here in the constructor; a single send can take up to 8 minutes before it
            // times out.
            this.httpClientHandler.Client.Timeout = TimeSpan.FromMinutes(8);
        }

        /// <summary>
        /// Static initializers run in declaration order, so Logger is ready when GetTunnelVersion
        /// runs here, and AgentVersion is set before UserAgent below uses it.
        /// </summary>
        public static string AgentVersion { get; } = GetTunnelVersion();

        public static string UserAgent { get; } = $"Ws1WindowsTunnel/{AgentVersion}";

        /// <summary>
        /// Appended to the device id to form OriginUid in the request body; for device id "ABC" it
        /// gives "ABCWS1TUNNEL".
        /// </summary>
        public static string OriginUidAppend { get; } = "WS1TUNNEL";

        public void Init()
        {
            // Fire-and-forget; the loop ends at its next round once Quit has disposed the handler.
            this.dranerioClientHandlerTask = Task.Run(() => this.ProcessRequestAsync());
        }

        /// <summary>
        /// Poll loop until Quit; disabled service, missing server info and three quick failures each
        /// pause it for 5 minutes.
        /// </summary>
        public async Task ProcessRequestAsync()
        {
            // Counts consecutive failures that happened quickly. It goes back to 0 after any
            // non-empty reply, or after the 5-minute pause.
            int retries = 0;

            string response = string.Empty;

            // Restarted just before each DB read and stopped when the round ends, so its Elapsed
            // value carries the last round's duration into the next round's spacing check.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            while (!this.disposed)
            {
                if (!Configuration.GetInstance().DranerioServiceEnabled())
                {
                    Logger.DebugLog("Dranerio Service disabled, will check back after 5 mins.");
                    await Task.Delay(300000).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    // After three failures in a row, wait 5 minutes and start counting again.
                    if (retries >= 3)
                    {
                        Logger.DebugLog("Dranerio Service retry exceeded 3 times, will check back after 5 mins.");
                        await Task.Delay(300000).ConfigureAwait(false);
                        retries = 0;
                    }

                    // The stopwatch was stopped at the end of the last round, so this compares
                    // that round's duration, not the idle time since; a round shorter than one
                    // second adds a one-second wait.
                    TimeSpan elapsedTime = stopwatch.Elapsed;
                    if (elapsedTime.TotalMilliseconds < 1000)
                    {
                        await Task.Delay(1000).ConfigureAwait(false);
                    }

                    stopwatch.Restart();

                    // Item1 is the server host and Item2 its port, as GetDranerioSettingsFromDB
                    // reads them; both must be non-blank before a poll is tried.
                    var info = LiteDbHelper.Instance.GetDranerioInfo();

                    if (string.IsNullOrWhiteSpace(info.Item1) || string.IsNullOrWhiteSpace(info.Item2) || string.IsNullOrEmpty(info.Item1) || string.IsNullOrEmpty(info.Item2))
                    {
                        Logger.DebugLog("DRANERIO information is empty, will check back after 5 mins.");
                        await Task.Delay(300000).ConfigureAwait(false);
                        continue;
                    }

                    // A non-success status, a missing device id or unreadable settings come back
                    // as an empty string. A null response or a send exception reaches the catch
                    // below through the exception that PostRequestAsync rethrows.
                    response = await this.PostRequestAsync().ConfigureAwait(false);

                    // An empty string is a failed poll and counts as a retry.
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new Exception("DRANERIO poll failed");
                    }

                    retries = 0;
                    // retries is reset before deserializing, so a success-status body that fails
                    // to parse counts as one quick failure, starting from zero.
                    var parsedResponse = JsonConvert.DeserializeObject<DranerioResponseEntity>(response);

                    // Only the first message's command is handled; a null body deserializes to
                    // null and is skipped.
                    if (parsedResponse == null || (parsedResponse.Messages.Length == 0 || (parsedResponse.Messages.Length != 0 && parsedResponse.Messages[0]?.Payload?.Command == null)))
                    {
                        Logger.DebugLog("Dranerio Service response has either no message or any commands to process : {0}.", response);
                        stopwatch.Stop();
                        continue;
                    }

                    // Runs synchronously; the configuration fetch happens before the next poll.
                    this.HandlePayload(parsedResponse.Messages[0].Payload.Command);
                    Logger.DebugLog("Dranerio Service Response: {0}", response);
                    stopwatch.Stop();
                }
                catch (Exception ex)
                {
                    // Stopping here freezes Elapsed at the time from the round's restart to the
                    // failure. That value both decides whether this failure counts and feeds the
                    // next round's one-second spacing check.
                    stopwatch.Stop();

                    TimeSpan elapsedTime = stopwatch.Elapsed;

                    // Minutes is the whole-minute component of that span. For example, a failure
                    // after 30 seconds gives 0 and counts, while one after 3 minutes gives 3 and
                    // does not add to retries.
                    var minElapsed = elapsedTime.Minutes;

                    if (minElapsed < 2)
                    {
                        retries++;
                    }

                    Logger.LogException(ex, $"Failed to connect to DRANERIO Server after {retries}. Time elapsed {minElapsed} mins");
                }
            }
        }

        /// <summary>
        /// Returns the response body, or an empty string on missing device id, missing settings or
        /// a non-success status; the caller counts an empty string as a retry.
        /// </summary>
        public async Task<string> PostRequestAsync()
        {
            try
            {
                string deviceUid = VPNCommon.Util.GetDeviceUdid();

                if (string.IsNullOrWhiteSpace(deviceUid) || string.IsNullOrEmpty(deviceUid))
                {
                    Logger.TraceLog("DRANERIO PostRequestAsync:: DeviceUdid is empty");
                    return string.Empty;
                }

                // The session id is the SHA-1 hex digest of the trimmed, upper-cased device id
                // followed by an upper-cased fixed suffix; the same value goes into both the query
                // string and the Cookie header.
                var calculatedHashValue = this.CalculateSha1Hash(deviceUid.Trim().ToUpperInvariant() + "SESSION_SALT_PLACEHOLDER".ToUpperInvariant());

                // Reads the DB again rather than reusing the loop's tuple; a port that is not a
                // valid integer makes this null.
                var settings = this.GetDranerioSettings();

                if (settings == null)
                {
                    Logger.DebugLog("Failed to get DRANERIO settings from DB.");
                    return string.Empty;
                }

                var dranerioServer = settings.ServerPostUrl + "?awcmsessionid=" + calculatedHashValue;

                var headers = new Dictionary<string, string> { { "Cookie", "awcmsessionid=" + calculatedHashValue } };

                var request = this.GetDranerioRequest(deviceUid);

                var requestData = Encoding.UTF8.GetBytes(request);

                Logger.DebugLog("Sending Post DRANERIO Server Url = {0}", settings.ServerPostUrl);
                Logger.DebugLog("Post message = {0}", request);

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, dranerioServer);
                httpRequest.Content = new ByteArrayContent(requestData);
                // The JSON text is sent as raw UTF-8 bytes labelled application/octet-stream, not
                // as application/json.
                httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                this.AddHeaders(httpRequest, headers);

                // The injected handler's SendAsync may return null; that is turned into an
                // exception here so the poll loop counts it as a failure.
                using (var httpResponse = await this.httpClientHandler.SendAsync(httpRequest).ConfigureAwait(false))
                {
                    if (httpResponse == null)
                    {
                        throw new Exception("DRANERIO Response is null");
                    }

                    // A non-success status is only logged, then falls through to the empty-string
                    // return at the end.
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        Logger.DebugLog("Failed to get response from dranerio server - {0}", httpResponse.StatusCode);
                    }
                    else
                    {
                        using (var responseStream = await httpResponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            var responseData = await reader.ReadToEndAsync().ConfigureAwait(false);

                            Logger.DebugLog("Received dranerio response from server [{0}]", responseData);

                            return responseData;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the caller sees the original exception, such as the
                // null-response one above.
                Logger.DebugLog(ex.Message);
                throw;
            }

            return string.Empty;
        }

        /// <summary>
        /// Exceptions from either disposal are logged here and not rethrown. A Task.Delay pending
        /// in the loop is not cut short.
        /// </summary>
        public void Quit()
        {
            Logger.DebugLog("DranerioClientHandler: Quit");
            try
            {
                this.Dispose();

                if(this.dranerioClientHandlerTask != null)
                {
                    this.dranerioClientHandlerTask.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "DranerioClientHandler::Quit");
            }
        }

        /// <summary>
        /// Only the first call does anything; when disposing is true it also disposes the injected
        /// handler's HttpClient.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.httpClientHandler.Client.Dispose();
                }

                this.disposed = true;
            }
        }

        private static string GetTunnelVersion()
        {
            string version;
            try
            {
                version = GetWin32ApplicationVersion(WorkspaceONETunnel);
                if (string.IsNullOrEmpty(version))
                {
                    version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.WarnLog("Error occured while fetching the version. Defaulting to 24.8.0.0 {0}, {1}", ex.Message, ex.StackTrace);
                version = "24.8.0.0";
            }

            return version;
        }

        private static string GetWin32ApplicationVersion(string applicationDisplayName)
        {
            try
            {
                string registryValue = string.Empty;
                // Uninstall32RegistryKey is searched first; Uninstall64RegistryKey is searched
                // only when that search gives an empty value.
                registryValue = GetSettingValueFromRegistry(Uninstall32RegistryKey, ApplicationName, applicationDisplayName, ApplicationVersion, registryValue);
                if (string.IsNullOrEmpty(registryValue))
                {
                    registryValue = GetSettingValueFromRegistry(Uninstall64RegistryKey, ApplicationName, applicationDisplayName, ApplicationVersion, registryValue);
                }

                return registryValue;
            }
            catch (Exception ex)
            {
                // Any registry error yields an empty string, which lets GetTunnelVersion fall back
                // to the assembly version.
                Logger.LogException(ex, "Exception");
                return string.Empty;
            }
        }

        /// <summary>
        /// Scans each subkey under HKLM\registryKey for one whose referenceSettingName value equals
        /// referenceSettingValue, and returns that subkey's settingName value as a string.
        /// settingValue is the default returned when no key or subkey matches. A blank value in any
        /// other argument throws ArgumentNullException.
        /// </summary>
        private static string GetSettingValueFromRegistry(string registryKey, string referenceSettingName, string referenceSettingValue, string settingName, string settingValue)
        {
            if (string.IsNullOrEmpty(registryKey))
            {
                throw new ArgumentNullException("registryKey");
            }

            if (string.IsNullOrEmpty(referenceSettingName))
            {
                throw new ArgumentNullException("referenceSettingName");
            }

            if (string.IsNullOrEmpty(referenceSettingValue))
            {
                throw new ArgumentNullException("referenceSettingValue");
            }

            if (string.IsNullOrEmpty(settingName))
            {
                throw new ArgumentNullException("settingName");
            }

            using (var regKey = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                if (regKey != null)
                {
                    var subKeys = regKey.GetSubKeyNames();
                    foreach (var subKey in subKeys)
                    {
                        using (var key = regKey.OpenSubKey(subKey))
                        {
                            // Equals on the boxed value is an exact, case-sensitive comparison, so
                            // a DisplayName with a trailing space or different casing does not
                            // match.
                            if (key != null &&
                                IsNotNullOrEmpty(key.GetValue(referenceSettingName)) &&
                                key.GetValue(referenceSettingName).Equals(referenceSettingValue))
                            {
                                settingValue = key.GetValue(settingName).ToString();
                                // The first matching subkey wins, in the order GetSubKeyNames
                                // returns them.
                                break;
                            }
                        }
                    }
                }
            }

            return settingValue;
        }

        /// <summary>
        /// Returns false for null, the empty string and whitespace-only strings; any non-string
        /// object, such as a DWORD value, counts as present.
        /// </summary>
        private static bool IsNotNullOrEmpty(object inputVal)
        {
            if (inputVal == null || inputVal.Equals(string.Empty))
            {
                return false;
            }

            if ((inputVal is string) && string.IsNullOrWhiteSpace(inputVal as string))
            {
                return false;
            }

            return true;
        }

        private void Dispose()
        {
            this.Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        private DranerioSettings GetDranerioSettings()
        {
            // read the DRANERIO server url and port from DB
            var settings = this.GetDranerioSettingsFromDB();

            return settings;
        }

        private string CalculateSha256Hash(string input)
        {
            using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));

                return Util.ByteArrayToHexString(hashedBytes);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input and returns the 20-byte SHA-1 digest as a hex string
        /// through Util.ByteArrayToHexString.
        /// </summary>
        private string CalculateSha1Hash(string input)
        {
            using (SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var hashedBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));

                return Util.ByteArrayToHexString(hashedBytes);
            }
        }

        /// <summary>
        /// Headers already on the request are left as they are, and a null dictionary adds nothing.
        /// TryAddWithoutValidation lets the Cookie value through without header parsing.
        /// </summary>
        private void AddHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            // Process headers.
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> pair in headers)
                {
                    // TryAddWithoutValidation should be used for the request headers and collections 
                    // that return HttpRequestHeaders.
                    if (!request.Headers.Contains(pair.Key))
                    {
                        if (request.Headers.Contains(pair.Key))
                        {
                            request.Headers.Remove(pair.Key);
                        }

                        request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                    }
                }
            }
        }

        private void HandlePayload(string payloadCommand)
        {
            // The match is exact and case-sensitive; any other command, including "synctunnel", is
            // only logged.
            if (payloadCommand == "SYNCTUNNEL")
            {
                Logger.DebugLog("DRANERIO Client received request from the server to sync configuration.");
                this.FetchConfig();
            }
            else
            {
                Logger.DebugLog("Received unknown: {0} DRANERIO command", payloadCommand);
            }
        }

        private void FetchConfig()
        {
            try
            {
                Logger.DebugLog("Initiated config fetch on DRANERIO notification receive...");

                // Both status flags are set before the fetch is started. Any exception is logged
                // and swallowed, so the poll loop keeps running.
                VPNCommon.Util.SetEnrollmentStatus(true);
                VPNCommon.Util.SetProfileStatus(false);
                this.configurationManager.StartConfigFetch();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null);
            }
        }

        private string GetDranerioRequest(string deviceUid)
        {
            // A fresh MessageId GUID is made for every poll, while Version, MessageType and
            // ResponseCode stay fixed.
            var requestBody = new
            {
                MessageId = Guid.NewGuid(),
                Version = 1,
                OriginUid = deviceUid + OriginUidAppend,
                OriginSharedSecret = string.Empty,
                IsValidInput = true,
                MessageType = 0,
                ResponseCode = 0,
            };

            // Indented formatting only adds whitespace, and property names keep their C# casing,
            // for example "OriginUid".
            return JsonConvert.SerializeObject(requestBody, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Returns null when the DB read or the port conversion throws; for example, an Item2 of
        /// "abc" makes Convert.ToInt32 throw FormatException. UseSsl is fixed to true, so
        /// ServerPostUrl is always https.
        /// </summary>
        private DranerioSettings GetDranerioSettingsFromDB()
        {
            try
            {
                Logger.DebugLog("Fetching Dranerio Settings from DB.");

                var info = LiteDbHelper.Instance.GetDranerioInfo();

                DranerioSettings settings = new DranerioSettings
                {
                    Server = info.Item1,
                    Port = Convert.ToInt32(info.Item2),
                    UseSsl = true,
                };

                return settings;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Failed to get Dranerio settings from DB.");
            }

            return null;
        }
    }
}
