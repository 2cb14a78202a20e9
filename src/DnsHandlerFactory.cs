namespace TunnelClient
{
    /// <summary>Factory class to create the dns handler</summary>
    public class DnsHandlerFactory
    {
        #region methods
        /// <summary>
        /// return Dnshandler instance based on IDnshandler
        /// </summary>
        /// <param name="flowmanager">flowmanager</param>
        /// <param name="useNrpt">flag to check is nrpt or driver dns.</param>
        /// <param name="useNative">flag to check is native dns.</param>
        /// <returns>dns handler instance</returns>
        public static IDNSHandler GetDnsHandler(IFlowManager flowmanager, bool useNrpt, bool useNative)
        {
            /* Return driver dnshandler instance is useNrpt flag false*/
            if (useNrpt)
            {
                // useNrpt true picks DNSHandler and false picks DriverDnsHandler. useNative is
                // passed on either way.
                return new DNSHandler(flowmanager, useNative);
            }

            return new DriverDnsHandler(flowmanager, useNative);
        }
        #endregion methods
    }
}
