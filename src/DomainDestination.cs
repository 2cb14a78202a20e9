/*
 * Describes a destination matched by domain text plus the port ranges held in the base class.
 */
using System.Collections.Generic;
using VPNCommon;

namespace TunnelClient
{
    public class DomainDestination : AbstractDestination
    {
        static readonly Log4Net Log = Log4Net.GetLogger();
        private string domain;

        public DomainDestination(string domain, PortRange range)
            : base(range)
        {
            this.domain = domain.Trim();
        }

        public DomainDestination(string domain, List<PortRange> rangelist)
            : base(rangelist)
        {
            this.domain = domain.Trim();
        }

        public string Domain
        {
            get
            {
                return this.domain;
            }
        }

        public override string ToString()
        {
            return domain + ":" + base.ToString();
        }

        public override bool IsEquals(IDestination otherdest)
        {
            // Mutual containment means the domains are equal ignoring case and each set of port
            // ranges covers the other.
            return (this.Contains(otherdest) && otherdest.Contains(this));
        }

        public override bool Contains(IDestination otherdest)
        {
            Log.DebugLog("DomainDestination: Comparing this: {0} against that {1}", this.ToString(), otherdest.ToString());
            return ((domain.IndexOf(((DomainDestination)otherdest).Domain, System.StringComparison.OrdinalIgnoreCase) >= 0) && PortRangeContains(otherdest));
        }
    }
}
