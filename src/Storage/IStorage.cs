using System;
using System.Collections.Generic;
using TunnelClient.Entity;

namespace TunnelClient.Storage.DBHelper
{
    /// <summary>
    /// Device store of the enrollment (server, device UDID, HMAC) and of what the configuration sync
    /// installed. Rows are kept per key: the device UDID, or the UDID with "UserProfile" appended for
    /// the user profile's gateway.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// Absolute base url of the management server (scheme and host, no trailing slash).
        /// </summary>
        string GetServerName();

        string GetDeviceUdId();

        /// <summary>
        /// HMAC secret handed out at enrollment.
        /// </summary>
        string GetHmac();

        /// <summary>
        /// HMAC secret fetched for the tunnel app (StoreHmac).
        /// </summary>
        string GetHmacV2();

        bool StoreHmac(string hmac);

        string GetEtag(string deviceUdid, bool userProfile);

        bool SaveEtag(string etag, string deviceUdid, bool userProfile);

        /// <summary>
        /// Null when no client certificate is recorded. ogUuid may be null or empty.
        /// </summary>
        CertificateEntity GetClientCertificateEntity(string deviceUdid, string ogUuid);

        void SaveClientCertificate(CertificateEntity certificateEntity, string deviceUdid, string ogUuid);

        /// <summary>
        /// The active server certificates of the gateway stored under key; empty when none.
        /// </summary>
        List<CertificateEntity> GetServerCertificateEntity(string key, string ogUuid);

        ScepEntityRecord GetScepEntity();

        void StoreScepEntity(ScepEntity scepEntity);

        string GetDeviceJwtToken(string deviceUdid);

        bool SaveJWTToken(string jwtToken, string deviceUdid);

        void SaveConfigurationEntity(ConfigurationEntity configuration, string deviceUdid);

        void DeleteConfigurationEntity(string deviceUdid);

        void SaveGatewayEntity(Gateway gateway, string key);

        void DeleteGatewayDetailsByDeviceUdid(string key);

        void SaveDeviceTrafficRuleSet(DeviceTrafficRuleSetEntity deviceTrafficRuleSet, string deviceUdid);

        void DeleteDeviceTrafficRuleSet(string deviceUdid);

        UuidVersion GetDtrSetUuidVersion(string ogUuid, string deviceUdid);

        UuidVersion GetConfigUuidVersion(string ogUuid, string deviceUdid);

        UuidVersion GetGatewayUuidVersion(string ogUuid, string deviceUdid);

        /// <summary>
        /// Sync interval in minutes from the stored configuration; empty when none.
        /// </summary>
        string GetSyncInterval(string deviceUdid);

        /// <summary>
        /// DateTime.MinValue when no sync was recorded.
        /// </summary>
        DateTime GetLastSyncTime(string deviceUdid);

        void SaveLastSyncTime(DateTime syncTime, string deviceUdid);

        /// <summary>
        /// Removes the enrollment and everything stored for it.
        /// </summary>
        void DeleteEnrollmentData();
    }
}
