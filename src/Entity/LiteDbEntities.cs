namespace TunnelClient.Entity
{
    /// <summary>
    /// A tunnel payload as LiteDbHelper keeps it, one per profile. Id is "Device:" or "UserProfile:"
    /// followed by the profile uuid.
    /// </summary>
    public class TunnelConfigEntity
    {
        public string Id { get; set; }
        public string TunnelConfigJson { get; set; }
        public string DeviceUdid { get; set; }
        public string GatewayHost { get; set; }
        public bool UserProfileEnabled { get; set; }
    }

    /// <summary>
    /// A tunnel profile's sync url. Id is "Profile:" followed by the profile uuid.
    /// </summary>
    public class ProfileEndpointEntity
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public string SyncUrl { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// The client certificate enrolled for a profile. Id is "Profile:" followed by the profile uuid.
    /// </summary>
    public class CertificateProfileMappingEntity
    {
        public string Id { get; set; }
        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// A single named value (HMAC, JWT, ETag, active profile, sync time, messaging host and port).
    /// </summary>
    public class DeviceValueEntity
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
