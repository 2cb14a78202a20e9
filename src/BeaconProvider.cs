/*
 * Reports this device to a check-in endpoint under ServerName with a single JSON POST and says
 * whether the server answered with a success status. SendBeacon gathers the machine name, OS
 * version, agent version, model and BIOS serial number into a BeaconPayload wrapped in a
 * BeaconRequestEntity, then reads the reply as a BeaconResponseRoot. ServerName must be set before
 * SendBeacon, because BeaconUrl is built from it on every call. Exceptions are logged and reported
 * as false.
 */
using System;
using System.Linq;
using VPNCommon;
using RestSharp;
using System.Net;
using VPNCommon.OsVersion;

namespace TunnelClient
{
    using Beacon;
    using Newtonsoft.Json;
    using System.Diagnostics;
    public class BeaconProvider
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();
        public const string ContentTypeJson = "application/json";

        /// <summary>
        /// ServerName is joined as is, so a ServerName ending in a slash yields a double slash in
        /// the URL.
        /// </summary>
        public static string BeaconUrl
        {
            get { return ServerName+ "/DeviceServices/LanvaRenBeacon.svc/CheckIn"; }
        }

        public static string ServerName { get; set; }
        /// <summary>
        /// Runs wmic through cmd, then strips line breaks and the SerialNumber column heading from
        /// its output and trims the value; any exception yields an empty string.
        /// </summary>
        public  string SerialNumber
        {
            get
            {
                try
                {
                    using (var process = new Process {StartInfo = {FileName = "cmd.exe", Arguments = "/c wmic bios get serialnumber", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true}})
                    {
                        process.Start();
                        process.WaitForExit();

                        return process.StandardOutput.ReadToEnd().Replace("\r", string.Empty)
                                      .Replace("\n", string.Empty)
                                      .Replace("SerialNumber", string.Empty)
                                      .Trim();
                    }
                }
                catch (Exception e)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns true only when the HTTP status is 200 and the response's d.Status equals
        /// BeaconStatus.SUCCESS; every other outcome, including any exception, returns false.
        /// </summary>
        public bool SendBeacon(string deviceIdentifier)
        {
            bool res = false;
           
            try
            {
                // Create Beacon Request JSON payload
                var machineName = Environment.MachineName;
              
                // The version is sent as major.minor.build, e.g. 10.0.19045.
                VersionInfo  osVersionInfo = OSVersion.GetOSVersion();
                string  agentVersion = VPNCommon.Util.GetAgentVersion();

                var beaconreqEntity = new BeaconRequestEntity
                {  
                    Payload = new BeaconPayload
                    {
                            AgentVersion = agentVersion,
                            BundleId = "com.ws1.windows-tunnel",
                            DeviceType = 12,
                            FriendlyName = !string.IsNullOrEmpty(machineName)? machineName: "Unknown",
                            Name = !string.IsNullOrEmpty(machineName) ? machineName : "Unknown",
                            OsVersion = osVersionInfo.Version.Major.ToString() + "."+ osVersionInfo.Version.Minor.ToString()
                            + "." + osVersionInfo.Version.Build.ToString(),
                            DeviceIdentifier= deviceIdentifier,
                            Model =  VPNCommon.Util.GetModelName(),
                            SerialNumber = SerialNumber,
                            TransactionIdentifier = Guid.NewGuid()
                        }
                };

                // ServicePointManager is process-wide, so this TLS setting affects every later
                // connection in the process, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                // Create RestClient
                var client = new RestClient(BeaconUrl);

                // No Timeout. Let it peacefully do its thing.
                client.Timeout = -1;

                // Create Request
                var request = new RestRequest(Method.POST);

                // Set Request Headers
                request.AddHeader("Content-Type", " application/json ");
                request.AddHeader("Accept", " application/json ");
                request.AddHeader("charset", "utf-8");
                request.AddHeader("Cache-Control", " no-cache");

                // Add Request Body
                string requestJsonContent = JsonConvert.SerializeObject(beaconreqEntity);
                request.AddParameter(" application/json ", requestJsonContent, ParameterType.RequestBody);

                // Excute Request
                var response = client.Execute(request);

                // ReadResponse
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Log.DebugLog("Beacon Response from Server status: OK contentType: {0}", response.StatusDescription);
                    // A body that deserializes to null or has no d object throws here; the catch
                    // below logs it and the result stays false.
                    BeaconResponseRoot beaconResponse = JsonConvert.DeserializeObject<BeaconResponseRoot>(response.Content);
                    if (beaconResponse.d.Status == (int)BeaconStatus.SUCCESS )
                    {
                        res = true;
                    }
                    Log.DebugLog("Beacon Response from Server status: {0}", beaconResponse.d.Status);
                }
                else
                {
                    Log.ErrorLog("Failed to get Beacon response: {0} statusCode:{1}", response.StatusDescription, response.StatusCode);
                }
               
            }
             catch (Exception ex)
            {
                Log.LogException(ex, "SendBeacon");
            }
            return res;
        }       
    }
}
