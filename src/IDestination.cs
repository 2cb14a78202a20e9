/*
 * Contract for a destination with port ranges that can test whether it contains, equals, or covers
 * the ports of another destination.
 */
namespace TunnelClient
{
    using System.Collections.Generic;

    public interface IDestination
    {
        List<PortRange> PortRanges { get; set; }

        string ToString();

        bool Contains(IDestination otherdest);

        bool IsEquals(IDestination otherdest);

        bool PortRangeContains(IDestination otherdest);
    }
}
