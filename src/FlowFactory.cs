/*
 * Chooses the flow class from the IP protocol: TCP gets a TCPFlow, UDP gets a DNSFlow when isDns
 * is set and a UDPFlow otherwise, and any other protocol yields null.
 */
using VPNCommon;

namespace TunnelClient
{
    public class FlowFactory : IFlowFactory
    {        
        public IFlow CreateFlow(VPN_PROTOCOL protocol, bool isDns = false)
        {
            switch(protocol)
            {
                case VPN_PROTOCOL.IPPROTO_TCP:
                    return new TCPFlow();                    
                case VPN_PROTOCOL.IPPROTO_UDP:
                    IFlow flow;
                    if(isDns)
                    {
                        flow = new DNSFlow();
                    }
                    else
                    {
                        flow = new UDPFlow();
                    }
                    return flow;
            }
            return null;
        }
    }
}
