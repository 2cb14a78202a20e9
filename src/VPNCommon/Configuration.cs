using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace VPNCommon
{
    /// <summary>
    /// The tunnel client's settings, string key to string value; an absent key reads as null.
    /// The defaults come from TunnelClient.conf next to the program, written like a gateway push
    /// ("key value", one per line, only the text up to the next space is the value; lines starting
    /// with '#' are comments). Profile values and gateway pushes overwrite them at run time.
    /// </summary>
    public class Configuration
    {
        public const string C_DNS_SERVER_ADDRESS_1 = "dns_server_address_1";
        public const string C_DNS_SERVER_ADDRESS_2 = "dns_server_address_2";

        private const string C_SETTINGS_FILE = "TunnelClient.conf";
        // config_mode: "stc" (enrolled with the tunnel server, registry database), "litedb" (MDM
        // with LiteDB storage), "tunvpn" (TUN VPN mode, this client stays off), anything else
        // (default "mdm"): profile from the registry.
        private const string C_CONFIG_MODE = "config_mode";

        // Declared before Log: Log4Net reads log_folder through GetInstance while Log is set up.
        private static readonly object instanceLock = new object();
        private static Configuration instance;
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        private readonly ConcurrentDictionary<string, string> settings = new ConcurrentDictionary<string, string>();

        private Configuration()
        {
            LoadDefaults(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, C_SETTINGS_FILE));
        }

        public static Configuration GetInstance()
        {
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new Configuration();
                }
            }
            return instance;
        }

        public string this[string key]
        {
            get { return settings.TryGetValue(key, out string value) ? value : null; }
            set { settings[key] = value; }
        }

        public bool IsStcMode()
        {
            return string.Equals(this[C_CONFIG_MODE], "stc", StringComparison.OrdinalIgnoreCase);
        }

        public bool UseLiteDb()
        {
            return string.Equals(this[C_CONFIG_MODE], "litedb", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsTunVpnMode()
        {
            return string.Equals(this[C_CONFIG_MODE], "tunvpn", StringComparison.OrdinalIgnoreCase);
        }

        public bool DranerioServiceEnabled()
        {
            return bool.TryParse(this["dranerio_service_enabled"], out bool enabled) && enabled;
        }

        /// <summary>
        /// The device UDID: the enrolled one in STC mode, else the device's own. It is kept in
        /// device_id, which the config request and the JWT records use, so all of them agree. When
        /// the source has none, device_id as set is the answer.
        /// </summary>
        public string GetDeviceUdid()
        {
            string udid = IsStcMode() ? global::TunnelClient.Storage.DatabaseHelper.Instance.GetDeviceUdId() : Util.GetDeviceUdid();
            if (string.IsNullOrEmpty(udid))
                return this["device_id"];
            this["device_id"] = udid;
            return udid;
        }

        public void DumpConfiguration()
        {
            foreach (var key in settings.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                Log.InfoLog("Configuration {0} = {1}", key, this[key]);
            }
        }

        private void LoadDefaults(string path)
        {
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    var splitStr = line.Split(' ');
                    settings[splitStr[0]] = splitStr.Length > 1 ? splitStr[1] : string.Empty;
                }
            }
            catch (Exception e)
            {
                // Log is still null when this runs while Log4Net sets itself up.
                Log?.LogException(e, "Configuration: reading " + path);
            }
        }
    }
}
