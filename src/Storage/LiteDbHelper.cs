using System;
using System.IO;
using LiteDB;
using TunnelClient.Entity;
using VPNCommon;

namespace TunnelClient.Storage.DBHelper
{
    /// <summary>
    /// Profile store of the LiteDB mode, in the file TunnelClient.db in the folder of the setting
    /// litedb_folder (a relative folder is taken from the program's folder). Collections: tunnel
    /// configurations (one per profile), profile endpoints, certificate-profile mappings and single
    /// named values (HMAC, JWT, ETags, active profiles, sync time, messaging host and port). The file
    /// is opened per call, under one lock. It holds one device, so the device UDID the callers pass
    /// with a named value or a certificate mapping is not kept.
    /// </summary>
    public class LiteDbHelper
    {
        private const string C_DB_FILE_NAME = "TunnelClient.db";
        private const string TunnelConfigCollection = "tunnel_configuration";
        private const string ProfileEndpointCollection = "profile_endpoint";
        private const string CertificateMappingCollection = "certificate_profile_mapping";
        private const string DeviceValueCollection = "device_value";

        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();
        private static readonly object dbLock = new object();

        public static LiteDbHelper Instance { get; } = new LiteDbHelper();

        private LiteDbHelper()
        {
        }

        public string GetHmac()
        {
            return GetValue("Hmac");
        }

        public bool StoreHmac(string hmac)
        {
            return !string.IsNullOrEmpty(hmac) && SaveValue("Hmac", hmac);
        }

        /// <summary>
        /// Uuid of the active device or user profile; null when none was chosen.
        /// </summary>
        public string GetActiveProfile(bool userProfile)
        {
            return GetValue(userProfile ? "ActiveUserProfile" : "ActiveDeviceProfile");
        }

        public bool SaveActiveProfile(string profileUuid, bool userProfile, string deviceUdid)
        {
            return SaveValue(userProfile ? "ActiveUserProfile" : "ActiveDeviceProfile", profileUuid);
        }

        public bool SaveProfileEndpointDetails(string profileUuid, string friendlyName, string syncUrl, bool isDefault)
        {
            return Run("SaveProfileEndpointDetails", db => db.GetCollection<ProfileEndpointEntity>(ProfileEndpointCollection).Upsert(
                new ProfileEndpointEntity { Id = ProfileId(profileUuid), FriendlyName = friendlyName, SyncUrl = syncUrl, IsDefault = isDefault }));
        }

        public string GetEtag(bool userProfile)
        {
            return GetValue(userProfile ? "UserProfileEtag" : "Etag");
        }

        public bool SaveEtag(string etag, string deviceUdid, bool userProfile)
        {
            return SaveValue(userProfile ? "UserProfileEtag" : "Etag", etag);
        }

        /// <summary>
        /// Thumbprint of the client certificate enrolled for the profile; null when none.
        /// </summary>
        public string GetCertificateUserProfileMapping(string profileUuid)
        {
            CertificateProfileMappingEntity mapping = null;
            Run("GetCertificateUserProfileMapping", db => mapping = db.GetCollection<CertificateProfileMappingEntity>(CertificateMappingCollection).FindById(ProfileId(profileUuid)));
            return mapping?.Thumbprint;
        }

        public bool SaveCertificateUserProfileMapping(string thumbprint, string profileUuid, string deviceUdid)
        {
            return Run("SaveCertificateUserProfileMapping", db => db.GetCollection<CertificateProfileMappingEntity>(CertificateMappingCollection).Upsert(
                new CertificateProfileMappingEntity { Id = ProfileId(profileUuid), Thumbprint = thumbprint }));
        }

        /// <summary>
        /// Keeps the payload of the given profile with what its readers use (device UDID, gateway
        /// host, user profile switch).
        /// </summary>
        public bool SaveTunnelConfigurationJson(string tunnelConfigJson, string deviceUdid, string configUuid, string ogUuid, bool userProfile,
            string configMode, string configName, string gatewayHost, string profileUuid, bool userProfileEnabled)
        {
            return Run("SaveTunnelConfigurationJson", db => db.GetCollection<TunnelConfigEntity>(TunnelConfigCollection).Upsert(new TunnelConfigEntity
            {
                Id = TunnelConfigId(userProfile, profileUuid),
                TunnelConfigJson = tunnelConfigJson,
                DeviceUdid = deviceUdid,
                GatewayHost = gatewayHost,
                UserProfileEnabled = userProfileEnabled
            }));
        }

        /// <summary>
        /// The stored payload of the active device or user profile; null when there is none.
        /// </summary>
        public TunnelConfigEntity GetActiveTunnelConfigEntityByUserProfile(bool userProfile)
        {
            var id = TunnelConfigId(userProfile, GetActiveProfile(userProfile));
            TunnelConfigEntity entity = null;
            Run("GetActiveTunnelConfigEntityByUserProfile", db => entity = db.GetCollection<TunnelConfigEntity>(TunnelConfigCollection).FindById(id));
            return entity;
        }

        public bool SaveJWTToken(string jwtToken, string deviceUdid)
        {
            return SaveValue("JwtToken", jwtToken ?? string.Empty);
        }

        public string GetJwtToken()
        {
            return GetValue("JwtToken");
        }

        public bool SaveSyncTime(string syncTime, string deviceUdid)
        {
            return SaveValue("SyncTime", syncTime);
        }

        public bool SaveDranerioInfo(string deviceUdid, string hostname, string port)
        {
            return SaveValue("DranerioHost", hostname) && SaveValue("DranerioPort", port);
        }

        /// <summary>
        /// Messaging host (Item1) and port (Item2) last saved; empty strings when none.
        /// </summary>
        public Tuple<string, string> GetDranerioInfo()
        {
            return new Tuple<string, string>(GetValue("DranerioHost") ?? string.Empty, GetValue("DranerioPort") ?? string.Empty);
        }

        /// <summary>
        /// Drops every collection.
        /// </summary>
        public bool CleanupDBData()
        {
            return Run("CleanupDBData", db =>
            {
                foreach (var name in db.GetCollectionNames())
                {
                    db.DropCollection(name);
                }
            });
        }

        #region Private Methods

        /// <summary>
        /// Ids carry a prefix, so that a profile without uuid still has a non-empty id.
        /// </summary>
        private static string ProfileId(string profileUuid)
        {
            return "Profile:" + profileUuid;
        }

        private static string TunnelConfigId(bool userProfile, string profileUuid)
        {
            return (userProfile ? "UserProfile:" : "Device:") + profileUuid;
        }

        private string GetValue(string name)
        {
            DeviceValueEntity entity = null;
            Run("GetValue " + name, db => entity = db.GetCollection<DeviceValueEntity>(DeviceValueCollection).FindById(name));
            return entity?.Value;
        }

        private bool SaveValue(string name, string value)
        {
            return Run("SaveValue " + name, db => db.GetCollection<DeviceValueEntity>(DeviceValueCollection).Upsert(
                new DeviceValueEntity { Id = name, Value = value }));
        }

        private static bool Run(string context, Action<LiteDatabase> action)
        {
            try
            {
                lock (dbLock)
                {
                    using (var db = new LiteDatabase(GetDatabasePath()))
                    {
                        action(db);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "LiteDbHelper " + context);
                return false;
            }
        }

        private static string GetDatabasePath()
        {
            var folder = Configuration.GetInstance()["litedb_folder"];
            if (string.IsNullOrEmpty(folder))
            {
                folder = ".";
            }

            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, C_DB_FILE_NAME);
        }

        #endregion
    }
}
