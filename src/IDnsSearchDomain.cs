/*
 * Lifecycle contract for search-domain handling, notified when the gateway sends search domains.
 */
namespace TunnelClient
{
    public interface IDnsSearchDomain
    {
        void Init();

        void Quit();

        void OnGatewaySearchDomainReceived();
    }
}
