/*
 * Holds a proxy host, port and SSL flag, defaulting to an empty host, port -1 and SSL enabled.
 */
namespace TunnelClient
{
    public class ProxyInfo
    {        
            
        public ProxyInfo()
        {
            this.HostName = string.Empty;
            this.Port = -1;
            this.IsSsl = true;
        }

        public string HostName { get; set; }

        public int Port { get; set; }

        public bool IsSsl { get; set; }
    }
}
