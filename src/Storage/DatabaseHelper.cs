/*
 * Implements the device store on the registry under HKLM. Enrollment values sit directly under the
 * tunnel key, and everything kept per device sits under Storage\<key>, as chosen by DeviceKey.
 * Scalar values go through ReadValue and WriteValue. Entities are stored as JSON strings through
 * ReadEntity and WriteEntity, where writing null deletes the value and unreadable JSON reads back
 * as null. Write and delete failures are logged and reported as false or swallowed, so callers get
 * no exceptions from those paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using TunnelClient.Entity;
using TunnelClient.Storage.DBHelper;
using VPNCommon;

namespace TunnelClient.Storage
{
    /// <summary>
    /// IStorage over the registry, HKLM under the tunnel key. The enrollment writes ServerName,
    /// DeviceUdid and Hmac there; this class adds HmacV2 and ScepEntity. Everything stored per device
    /// lives in the sub key Storage\&lt;key&gt; (key = device UDID, or UDID + "UserProfile" for the user
    /// profile's gateway): Etag, UserProfileEtag, LastSyncTime, JwtToken, and the entities as JSON
    /// (ClientCertificate, Configuration, Gateway, DeviceTrafficRuleSet).
    /// </summary>
    public class DatabaseHelper : IStorage
    {
        /// <summary>
        /// Enrollment values live directly under this key. StorageKey nests the per-device data
        /// below it, so DeleteEnrollmentData can drop all of that data with one subtree delete.
        /// </summary>
        private const string TunnelKey = Util.C_TUNNEL_REG_KEY;
        private const string StorageKey = TunnelKey + "\\Storage";

        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// The single instance is created eagerly, and the private constructor keeps other code
        /// from creating more.
        /// </summary>
        public static DatabaseHelper Instance { get; } = new DatabaseHelper();

        private DatabaseHelper()
        {
        }

        public string GetServerName()
        {
            return ReadValue(TunnelKey, "ServerName");
        }

        public string GetDeviceUdId()
        {
            return ReadValue(TunnelKey, "DeviceUdid");
        }

        public string GetHmac()
        {
            return ReadValue(TunnelKey, "Hmac");
        }

        public string GetHmacV2()
        {
            return ReadValue(TunnelKey, "HmacV2");
        }

        public bool StoreHmac(string hmac)
        {
            // An empty secret (the HMAC source failed) is not stored.
            return !string.IsNullOrEmpty(hmac) && WriteValue(TunnelKey, "HmacV2", hmac);
        }

        /// <summary>
        /// The device ETag and the user-profile ETag share the device's sub key and differ only by
        /// value name, so the two syncs keep separate ETags.
        /// </summary>
        public string GetEtag(string deviceUdid, bool userProfile)
        {
            return ReadValue(DeviceKey(deviceUdid), userProfile ? "UserProfileEtag" : "Etag");
        }

        public bool SaveEtag(string etag, string deviceUdid, bool userProfile)
        {
            return WriteValue(DeviceKey(deviceUdid), userProfile ? "UserProfileEtag" : "Etag", etag);
        }

        /// <summary>
        /// A device has one client certificate, so ogUuid does not narrow the lookup.
        /// </summary>
        public CertificateEntity GetClientCertificateEntity(string deviceUdid, string ogUuid)
        {
            return ReadEntity<CertificateEntity>(DeviceKey(deviceUdid), "ClientCertificate");
        }

        public void SaveClientCertificate(CertificateEntity certificateEntity, string deviceUdid, string ogUuid)
        {
            // Passing null removes the stored certificate, because WriteEntity deletes the value
            // on null.
            WriteEntity(DeviceKey(deviceUdid), "ClientCertificate", certificateEntity);
        }

        /// <summary>
        /// The gateway's active certificates as they were installed (Root store, local machine).
        /// </summary>
        public List<CertificateEntity> GetServerCertificateEntity(string key, string ogUuid)
        {
            // Inactive certificates are skipped. Each kept one is named after the gateway host and
            // targets the local machine Root store with no password. A missing or unreadable
            // Gateway entry gives an empty list.
            var gateway = ReadEntity<Gateway>(DeviceKey(key), "Gateway");
            return (gateway?.tls_server_certificates ?? new List<TlsServerCertificate>())
                .Where(x => x.active)
                .Select(x => new CertificateEntity
                {
                    CertificateName = gateway.host,
                    CertificateData = x.certificate,
                    CertificatePassword = string.Empty,
                    StoreLocation = CertificateLocation.Local,
                    CertificateStore = CertificateStore.Root
                }).ToList();
        }

        public ScepEntityRecord GetScepEntity()
        {
            // A record is returned every time, and its ScepEntity is null when nothing is stored
            // or the stored JSON cannot be read.
            return new ScepEntityRecord { ScepEntity = ReadEntity<ScepEntity>(TunnelKey, "ScepEntity") };
        }

        public void StoreScepEntity(ScepEntity scepEntity)
        {
            WriteEntity(TunnelKey, "ScepEntity", scepEntity);
        }

        public string GetDeviceJwtToken(string deviceUdid)
        {
            return ReadValue(DeviceKey(deviceUdid), "JwtToken");
        }

        public bool SaveJWTToken(string jwtToken, string deviceUdid)
        {
            // A null token is written as an empty string, so the value still exists after the
            // save.
            return WriteValue(DeviceKey(deviceUdid), "JwtToken", jwtToken ?? string.Empty);
        }

        public void SaveConfigurationEntity(ConfigurationEntity configuration, string deviceUdid)
        {
            WriteEntity(DeviceKey(deviceUdid), "Configuration", configuration);
        }

        public void DeleteConfigurationEntity(string deviceUdid)
        {
            DeleteValue(DeviceKey(deviceUdid), "Configuration");
        }

        public void SaveGatewayEntity(Gateway gateway, string key)
        {
            WriteEntity(DeviceKey(key), "Gateway", gateway);
        }

        public void DeleteGatewayDetailsByDeviceUdid(string key)
        {
            DeleteValue(DeviceKey(key), "Gateway");
        }

        public void SaveDeviceTrafficRuleSet(DeviceTrafficRuleSetEntity deviceTrafficRuleSet, string deviceUdid)
        {
            WriteEntity(DeviceKey(deviceUdid), "DeviceTrafficRuleSet", deviceTrafficRuleSet);
        }

        public void DeleteDeviceTrafficRuleSet(string deviceUdid)
        {
            DeleteValue(DeviceKey(deviceUdid), "DeviceTrafficRuleSet");
        }

        public UuidVersion GetDtrSetUuidVersion(string ogUuid, string deviceUdid)
        {
            // Reads the stored rule set and returns its uuid and version only when ogUuid is empty
            // or matches the set's og_uuid.
            return ToUuidVersion(ReadEntity<DeviceTrafficRuleSetEntity>(DeviceKey(deviceUdid), "DeviceTrafficRuleSet"), ogUuid);
        }

        public UuidVersion GetConfigUuidVersion(string ogUuid, string deviceUdid)
        {
            return ToUuidVersion(ReadEntity<ConfigurationEntity>(DeviceKey(deviceUdid), "Configuration"), ogUuid);
        }

        public UuidVersion GetGatewayUuidVersion(string ogUuid, string deviceUdid)
        {
            return ToUuidVersion(ReadEntity<Gateway>(DeviceKey(deviceUdid), "Gateway"), ogUuid);
        }

        public string GetSyncInterval(string deviceUdid)
        {
            // The enrollment's device profile value is used only while no configuration has been
            // stored. Once one exists, a sync_interval of 0 or less gives an empty string, and a
            // value of 30, for example, gives "30" in invariant culture.
            var configuration = ReadEntity<ConfigurationEntity>(DeviceKey(deviceUdid), "Configuration");
            if (configuration == null)
            {
                // No sync has stored a configuration yet: the interval the enrollment left.
                return Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfigurationSyncInterval", string.Empty, typeof(string[]), false)?.ToString();
            }
            return configuration != null && configuration.sync_interval > 0 ? configuration.sync_interval.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        public DateTime GetLastSyncTime(string deviceUdid)
        {
            // SaveLastSyncTime writes the value in round-trip "o" format, and parsing with
            // RoundtripKind keeps its DateTimeKind. An absent or unparsable value gives
            // DateTime.MinValue.
            return DateTime.TryParse(ReadValue(DeviceKey(deviceUdid), "LastSyncTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime syncTime)
                ? syncTime : DateTime.MinValue;
        }

        public void SaveLastSyncTime(DateTime syncTime, string deviceUdid)
        {
            WriteValue(DeviceKey(deviceUdid), "LastSyncTime", syncTime.ToString("o", CultureInfo.InvariantCulture));
        }

        public void DeleteEnrollmentData()
        {
            try
            {
                // A missing tunnel key leaves nothing to remove, so the method returns early.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TunnelKey, true))
                {
                    if (key == null)
                    {
                        return;
                    }

                    // The false argument turns deleting an absent value into a no-op, so a partly
                    // enrolled device is cleared without errors.
                    foreach (var name in new[] { "ServerName", "DeviceUdid", "Hmac", "HmacV2", "ScepEntity", "EnrollmentStatus" })
                    {
                        key.DeleteValue(name, false);
                    }

                    // Removes every per-device row (ETags, JWT, sync time and the entities) in one
                    // step, and a missing Storage key is not an error.
                    key.DeleteSubKeyTree("Storage", false);
                }
                Log.DebugLog("DeleteEnrollmentData: enrollment data removed from registry");
            }
            catch (Exception ex)
            {
                // Registry failures are logged and not rethrown.
                Log.LogException(ex, "DeleteEnrollmentData");
            }
        }

        #region Private Methods

        /// <summary>
        /// Rows without a key (no UDID yet) are kept in the Storage key itself.
        /// </summary>
        private static string DeviceKey(string key)
        {
            // For example, "ABC" maps to the tunnel key plus \Storage\ABC, and "ABCUserProfile"
            // maps to its own sibling sub key.
            return string.IsNullOrEmpty(key) ? StorageKey : StorageKey + "\\" + key;
        }

        private static UuidVersion ToUuidVersion(MetaEntity entity, string ogUuid)
        {
            // An empty ogUuid matches any stored entity. Otherwise og_uuid must equal it ignoring
            // case, so "ab" matches "AB", and a stored null og_uuid never matches a given ogUuid.
            if (entity == null || (!string.IsNullOrEmpty(ogUuid) && !ogUuid.Equals(entity.og_uuid, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            return new UuidVersion { Uuid = entity.uuid, Version = entity.version };
        }

        private static string ReadValue(string path, string name)
        {
            // Passes null as the default, and the null-conditional keeps a null result null
            // instead of throwing on ToString.
            return Util.FetchConfigurationFromRegistry(path, name, null, typeof(string), false)?.ToString();
        }

        private static bool WriteValue(string path, string name, string value)
        {
            try
            {
                // Returns true only when the registry helper did not throw, and errors are logged
                // and reported as false.
                Util.ChangeRegistry(path, name, value, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "DatabaseHelper write " + name);
                return false;
            }
        }

        private static void DeleteValue(string path, string name)
        {
            try
            {
                // The null-conditional skips a key that does not exist, and the false argument
                // ignores a value that does not exist.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    key?.DeleteValue(name, false);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "DatabaseHelper delete " + name);
            }
        }

        private static T ReadEntity<T>(string path, string name) where T : class
        {
            var json = ReadValue(path, name);
            try
            {
                // An empty or absent value means no entity, and malformed JSON is logged and also
                // read as null.
                return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "DatabaseHelper parse " + name);
                return null;
            }
        }

        private static void WriteEntity(string path, string name, object entity)
        {
            // Saving null deletes the value, so callers clear an entity by saving null.
            if (entity == null)
            {
                DeleteValue(path, name);
                return;
            }

            WriteValue(path, name, JsonConvert.SerializeObject(entity));
        }

        #endregion
    }
}
