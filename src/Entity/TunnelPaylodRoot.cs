using System.Collections.Generic;

namespace TunnelClient.Entity
{
    /// <summary>
    /// The tunnel configuration payload the console serves (discovered endpoint in STC mode, sync url
    /// otherwise). The member names are the payload's JSON names.
    /// </summary>
    public class TunnelPaylodRoot
    {
        public TunnelMeta meta { get; set; }
        public ConfigurationEntity configuration { get; set; }
        public DeviceTrafficRuleSetEntity device_traffic_rule_set { get; set; }
        public Gateway gateway { get; set; }
        public AuthenticationEntity authentication { get; set; }
        public List<MessagingEntity> messaging { get; set; }
    }

    /// <summary>
    /// Organisation group, uuid and version of each part of the payload.
    /// </summary>
    public class TunnelMeta
    {
        public MetaEntity configuration { get; set; }
        public MetaEntity device_traffic_rule_set { get; set; }
        public MetaEntity gateway { get; set; }
    }

    public class MetaEntity
    {
        public string og_uuid { get; set; }
        public string uuid { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// Tunnel settings. sync_interval is in minutes; the lists become the comma lists of the profile.
    /// </summary>
    public class ConfigurationEntity : MetaEntity
    {
        public string name { get; set; }
        public bool user_profile { get; set; }
        public int sync_interval { get; set; }
        public List<string> tunnel_domain_resolution { get; set; }
        public bool enhanced_domain_resolution { get; set; }
        public List<string> trusted_network_detection { get; set; }
        public List<string> trusted_network_probe_urls { get; set; }
        public List<string> dns_search_domains { get; set; }
        public string server_cert_sn { get; set; }
        public int? udp_flow_ageout_time { get; set; }
        public int? krb_ldap_udp_flow_ageout_time { get; set; }
        public int? rdp_udp_flow_ageout_time { get; set; }
    }

    /// <summary>
    /// Traffic rules: default_action and each rule's action are TUNNEL, PROXY, BLOCK or BYPASS.
    /// </summary>
    public class DeviceTrafficRuleSetEntity : MetaEntity
    {
        public string default_action { get; set; }
        public string tunnel_mode { get; set; }
        public List<TrafficRuleEntity> rules { get; set; }
    }

    public class TrafficRuleEntity
    {
        public int sequence_number { get; set; }
        public string action { get; set; }
        public List<string> destinations { get; set; }
        public List<RuleApplicationEntity> applications { get; set; }
    }

    /// <summary>
    /// identifier is the executable path of a classic app or the package family name of a store app;
    /// signer is the signer's subject name, if any.
    /// </summary>
    public class RuleApplicationEntity
    {
        public string type { get; set; }
        public string identifier { get; set; }
        public string name { get; set; }
        public string signer { get; set; }
    }

    public class Gateway : MetaEntity
    {
        public string host { get; set; }
        public List<TlsServerCertificate> tls_server_certificates { get; set; }
    }

    /// <summary>
    /// certificate is the gateway's root certificate (PEM or base64 DER).
    /// </summary>
    public class TlsServerCertificate
    {
        public bool active { get; set; }
        public string certificate { get; set; }
    }

    /// <summary>
    /// type "SCEP" enrolls through scep_certificate_url (AuthenticationDetails reads the other
    /// urls of this part).
    /// </summary>
    public class AuthenticationEntity
    {
        public string type { get; set; }
        public string one_time_token_url { get; set; }
        public string scep_certificate_url { get; set; }
    }

    /// <summary>
    /// A messaging service; type "dranerio" with the properties hostname and port.
    /// </summary>
    public class MessagingEntity
    {
        public string type { get; set; }
        public List<MessagingProperty> properties { get; set; }
    }

    public class MessagingProperty
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class UuidVersion
    {
        public string Uuid { get; set; }
        public string Version { get; set; }
    }
}
