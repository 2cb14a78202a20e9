/*
 * Describes one rule: a sequence number, a VPN action, and lists of applications, IP destinations
 * and domain destinations, all three lists starting empty. Rules compare by SequenceNumber alone,
 * so sorting a list of them orders it by ascending sequence.
 */
using System;
using System.Collections.Generic;
using VPNCommon;

namespace TunnelClient
{
    public class RuleInformation : IComparable
    {
        public RuleInformation()
        {
            this.SequenceNumber = 0;
            this.Action = VPN_ACTION.VPN_ACTION_NONE;
            this.ListOfAppInfo = new List<AppInfo>();
            this.ListOfIpDestinations = new List<IDestination>();
            this.ListOfDomainDestinations = new List<IDestination>();
        }

        public int SequenceNumber { get; set; }

        public VPN_ACTION Action { get; set; }

        public List<AppInfo> ListOfAppInfo { get; set; }

        public List<IDestination> ListOfIpDestinations { get; set; }

        public List<IDestination> ListOfDomainDestinations { get; set; }

        public ProxyInfo Proxyinfo { get; } = null;

        public int CompareTo(Object obj)
        {
            // The cast is unchecked, so comparing with an object that is not a RuleInformation
            // throws.
            return SequenceNumber.CompareTo(((RuleInformation)obj).SequenceNumber);
        }
    }
}
