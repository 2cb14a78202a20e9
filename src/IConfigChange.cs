/*
 * Takes a new profile configuration and returns the tunnel state it leads to.
 */
namespace TunnelClient
{
    using VPNCommon;

    public interface IConfigChange
    {
        TUNNEL_STATE OnConfigChanged(VPNCommon.ProfileConfiguration pc);
    }
}
