using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;
using TunnelClient;
using TunnelClient.Storage.DBHelper;
using TunnelClient.TunnelConfig;

namespace VPNCommon
{
    /// <summary>
    /// Keeps the configuration handlers (IConfigChange) and hands each of them the profile
    /// configuration whenever it is (re)loaded, from the registry (the DeviceTrafficRules,
    /// TunnelConfiguration and CustomConfiguration XML values of the tunnel key, or of its
    /// UserProfile sub key) or from LiteDB. The gateway host of the stored tunnel configuration
    /// becomes tunnel_server_address. Config fetches asked of it go to the tunnel config provider.
    /// </summary>
    public class ConfigurationManager
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        private static readonly object handlerLock = new object();
        private static readonly List<IConfigChange> configChangeHandlers = new List<IConfigChange>();

        private ITunnelConfigProvider tunnelConfigProvider;
        // The registry values last applied, so a reload of an unchanged profile can be skipped.
        private string lastRegistryProfile;
        private Action forceNetworkChange;

        /// <summary>
        /// The tunnel agent's restart of the started client: a profile that a handler puts in place
        /// only at the client's start (CONFIGURATION_CHANGED, TUNNEL_CONFIGURATION_IGNORE) runs it.
        /// </summary>
        public Action ForceNetworkChange { set { forceNetworkChange = value; } }

        public static void RegisterConfigurationHandler(IConfigChange handler)
        {
            lock (handlerLock)
            {
                configChangeHandlers.Add(handler);
            }
        }

        public static void UnRegisterConfigurationHandler(IConfigChange handler)
        {
            lock (handlerLock)
            {
                configChangeHandlers.Remove(handler);
            }
        }

        /// <summary>
        /// The profile kept under HKLM\regPath; null when the key is missing or unreadable.
        /// </summary>
        public static ProfileConfiguration GetProfileConfigurationFromRegKey(string regPath)
        {
            return ParseProfileConfiguration(ReadProfileXml(regPath));
        }

        /// <summary>
        /// Host names that resolve outside the tunnel: the comma list of the setting exclude_fqdn_list.
        /// </summary>
        public static IEnumerable<string> GetExcludeFQDNList()
        {
            return (Configuration.GetInstance()["exclude_fqdn_list"] ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(fqdn => fqdn.Trim())
                .Where(fqdn => fqdn.Length > 0)
                .ToList();
        }

        /// <summary>
        /// The provider that StartConfigFetch reaches; the provider takes this manager in its
        /// constructor, so the program sets the link back afterwards.
        /// </summary>
        public void SetTunnelConfigProvider(ITunnelConfigProvider provider)
        {
            tunnelConfigProvider = provider;
        }

        public TUNNEL_CONFIG_STATE StartConfigFetch()
        {
            if (tunnelConfigProvider == null)
            {
                Log.WarnLog("StartConfigFetch: no tunnel config provider");
                return TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE;
            }
            return tunnelConfigProvider.StartConfigFetch();
        }

        /// <summary>
        /// Applies the active profile stored in LiteDB.
        /// </summary>
        public void OnLiteDbUpdate()
        {
            bool userProfile = UseUserProfile();
            OnConfigChanged(LoadProfileConfiguration(true, ref userProfile), userProfile);
        }

        /// <summary>
        /// Applies the profile kept in the registry; unless forceUpdate, only when its values
        /// changed since they were last applied.
        /// </summary>
        public void UpdateConfigurationFromRegistryOnRegistryChanged(bool forceUpdate)
        {
            bool userProfile = UseUserProfile();
            ProfileConfiguration pc = LoadProfileConfiguration(false, ref userProfile);
            string registryProfile = pc == null ? null : string.Join("\n", ReadProfileXml(ProfileRegKey(userProfile)));
            if (!forceUpdate && registryProfile == lastRegistryProfile)
            {
                Log.DebugLog("UpdateConfigurationFromRegistryOnRegistryChanged: profile unchanged");
                return;
            }
            lastRegistryProfile = registryProfile;
            OnConfigChanged(pc, userProfile);
        }

        /// <summary>
        /// The profile of the user (userProfile) or of the device, from LiteDB or the registry. A
        /// user profile that is not there gives the device profile, and userProfile turns false.
        /// Null when there is no profile with traffic rules.
        /// </summary>
        internal static ProfileConfiguration LoadProfileConfiguration(bool fromLiteDb, ref bool userProfile)
        {
            ProfileConfiguration pc = LoadProfileConfiguration(fromLiteDb, userProfile);
            if (pc == null && userProfile)
            {
                userProfile = false;
                pc = LoadProfileConfiguration(fromLiteDb, false);
            }
            return pc;
        }

        private static ProfileConfiguration LoadProfileConfiguration(bool fromLiteDb, bool userProfile)
        {
            ProfileConfiguration pc = fromLiteDb
                ? new ConfigurationHelper().LoadConfigurationFromLiteDb(userProfile)
                : GetProfileConfigurationFromRegKey(ProfileRegKey(userProfile));
            return pc?.TrafficRules == null ? null : pc;
        }

        private static bool UseUserProfile()
        {
            return Util.IsUserProfileEnable() && Util.IsInteractiveUserLoggedIn();
        }

        private static string ProfileRegKey(bool userProfile)
        {
            return userProfile ? Util.C_USER_PROFILE_REG_KEY : Util.C_TUNNEL_REG_KEY;
        }

        /// <summary>
        /// Puts the profile's gateway into Configuration and hands the profile to every handler.
        /// </summary>
        private void OnConfigChanged(ProfileConfiguration pc, bool userProfile)
        {
            if (pc == null)
            {
                Log.DebugLog("ConfigurationManager: no profile configuration to apply");
                return;
            }

            string gatewayHost = LiteDbHelper.Instance.GetActiveTunnelConfigEntityByUserProfile(userProfile)?.GatewayHost;
            if (!string.IsNullOrEmpty(gatewayHost))
            {
                Configuration.GetInstance()["tunnel_server_address"] = gatewayHost;
            }

            List<IConfigChange> handlers;
            lock (handlerLock)
            {
                handlers = new List<IConfigChange>(configChangeHandlers);
            }
            bool restart = false;
            // A handler that fails is logged; the others still get the profile.
            foreach (IConfigChange handler in handlers)
            {
                try
                {
                    TUNNEL_STATE state = handler.OnConfigChanged(pc);
                    Log.DebugLog("ConfigurationManager: {0} => {1}", handler.GetType().Name, state);
                    restart |= state == TUNNEL_STATE.CONFIGURATION_CHANGED || state == TUNNEL_STATE.TUNNEL_CONFIGURATION_IGNORE;
                }
                catch (Exception e)
                {
                    Log.LogException(e, "ConfigurationManager::OnConfigChanged " + handler.GetType().Name);
                }
            }
            if (restart)
            {
                forceNetworkChange?.Invoke();
            }
        }

        /// <summary>
        /// The three XML values of a profile key (null for a missing value); null when the key is
        /// missing.
        /// </summary>
        private static string[] ReadProfileXml(string regPath)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    return new[] { "DeviceTrafficRules", "TunnelConfiguration", "CustomConfiguration" }.Select(name =>
                    {
                        object value = key.GetValue(name);
                        return value is string[] lines ? string.Join(Environment.NewLine, lines) : value as string;
                    }).ToArray();
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "ReadProfileXml " + regPath);
                return null;
            }
        }

        private static ProfileConfiguration ParseProfileConfiguration(string[] profileXml)
        {
            if (profileXml == null)
            {
                return null;
            }
            try
            {
                return new ProfileConfiguration
                {
                    TrafficRules = Deserialize<TrafficRules>(profileXml[0]),
                    TunnelConfiguration = Deserialize<TunnelConfiguration>(profileXml[1]),
                    CustomConfiguration = Deserialize<CustomConfiguration>(profileXml[2])
                };
            }
            catch (Exception e)
            {
                Log.LogException(e, "ParseProfileConfiguration");
                return null;
            }
        }

        private static T Deserialize<T>(string xml) where T : class
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
