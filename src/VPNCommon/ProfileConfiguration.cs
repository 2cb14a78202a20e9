using System.Collections.Generic;

namespace VPNCommon
{
    /// <summary>
    /// The tunnel profile handed to every IConfigChange handler. It is built from the tunnel payload
    /// or read back from the registry, where each part is kept as its own XML value
    /// (DeviceTrafficRules, TunnelConfiguration, CustomConfiguration).
    /// </summary>
    public class ProfileConfiguration
    {
        public TrafficRules TrafficRules { get; set; }
        public TunnelConfiguration TunnelConfiguration { get; set; }
        public CustomConfiguration CustomConfiguration { get; set; }
    }

    /// <summary>
    /// Comma lists: TunnelDomainResolution holds the DNS suffixes resolved through the tunnel,
    /// TrustedNetworkDetection the DNS suffixes of trusted networks. EnhancedDomainResolution is
    /// "true" or "false".
    /// </summary>
    public class TunnelConfiguration
    {
        public string TunnelDomainResolution { get; set; }
        public string EnhancedDomainResolution { get; set; }
        public string TrustedNetworkDetection { get; set; }
    }

    /// <summary>
    /// Every value is kept as text. The ageout times are seconds; DnsSearchDomain and
    /// TrustedNetworkProbeUrl are comma lists.
    /// </summary>
    public class CustomConfiguration
    {
        public string ServerCertSN { get; set; }
        public string DnsSearchDomain { get; set; }
        public string UdpFlowAgeoutTime { get; set; }
        public string KrbLdapUdpFlowAgeoutTime { get; set; }
        public string RdpUdpFlowAgeoutTime { get; set; }
        public string TrustedNetworkProbeUrl { get; set; }
    }

    /// <summary>
    /// DefaultAction and each rule's TrafficAction are TUNNEL, PROXY, BLOCK or BYPASS.
    /// </summary>
    public class TrafficRules
    {
        public string DefaultAction { get; set; }
        public string TunnelMode { get; set; }
        public List<TrafficRule> TrafficRuleList { get; set; } = new List<TrafficRule>();
    }

    /// <summary>
    /// SequenceNumber is a number in text; rules apply in ascending order. Destination is a comma
    /// list of destinations, empty for any.
    /// </summary>
    public class TrafficRule
    {
        public string SequenceNumber { get; set; }
        public string TrafficAction { get; set; }
        public string Destination { get; set; }
        public Applications Applications { get; set; }
    }

    public class Applications
    {
        public List<ApplicationItem> ApplicationList { get; set; } = new List<ApplicationItem>();
    }

    /// <summary>
    /// Text is the executable path of a classic app (it may hold %VARIABLES%) or the package family
    /// name of a store app, as Type tells.
    /// </summary>
    public class ApplicationItem
    {
        public string Type { get; set; }
        public string Text { get; set; }
        public string FriendlyName { get; set; }
        public SigningInfo SigningInfo { get; set; }
    }

    public class SigningInfo
    {
        public string SubjectName { get; set; }
    }
}
