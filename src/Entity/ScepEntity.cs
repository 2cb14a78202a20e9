using Newtonsoft.Json;

namespace TunnelClient.Entity
{
    /// <summary>
    /// Reply of the one-time token url: {"onetimeToken":"..."}.
    /// </summary>
    public class one_time_token
    {
        public string onetimeToken { get; set; }
    }

    /// <summary>
    /// Reply of the SCEP metadata url. ResponseType "Certificate" carries a ready PKCS#12 (base64) and
    /// its password; any other type carries what the native SCEP enrollment needs.
    /// </summary>
    public class CertMetaData
    {
        public string ResponseType { get; set; }
        public string Pkcs12 { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public string Challenge { get; set; }
        public string SubjectName { get; set; }
        public string SubjectAlternateName { get; set; }
        public int KeyUsage { get; set; }
        public int KeySize { get; set; }
        public string KeyType { get; set; }
    }

    /// <summary>
    /// The authentication part of a tunnel payload as the LiteDB mode reads it. The names are the
    /// payload's, so it binds straight from the "authentication" object.
    /// </summary>
    public class AuthenticationDetails
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("one_time_token_url")]
        public string OneTimeTokenUrl { get; set; }
        [JsonProperty("scep_certificate_url")]
        public string ScepCertificateUrl { get; set; }
        [JsonProperty("get_certificate_url")]
        public string GetCertificateUrl { get; set; }
    }

    /// <summary>
    /// SCEP urls of the device's configuration, kept by IStorage. ScepCertificateUrl holds the literal
    /// "=token" that the one-time token replaces.
    /// </summary>
    public class ScepEntity
    {
        public string OgId { get; set; }
        public string DeviceUdId { get; set; }
        public string OneTimeTokenUrl { get; set; }
        public string ScepCertificateUrl { get; set; }
    }

    /// <summary>
    /// What IStorage.GetScepEntity gives back; ScepEntity is null when none is stored.
    /// </summary>
    public class ScepEntityRecord
    {
        public ScepEntity ScepEntity { get; set; }
    }
}
