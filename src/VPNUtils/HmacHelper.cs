using System.Threading.Tasks;
using VPNCommon;

namespace VPNUtils
{
    /// <summary>
    /// The HMAC secret the device management agent issued for an app (MDM mode). The agent keeps
    /// it in the registry, in the sub key HubHmac of the tunnel key, under the app's bundle id.
    /// </summary>
    public static class HmacHelper
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// The app's secret; empty when the agent has none.
        /// </summary>
        public static Task<string> ProcessHmacTokenRequest(string appId)
        {
            string hmac = Util.FetchConfigurationFromRegistry(Util.C_TUNNEL_REG_KEY + "\\HubHmac", appId, string.Empty, typeof(string), false)?.ToString();
            if (string.IsNullOrEmpty(hmac))
            {
                Log.WarnLog("ProcessHmacTokenRequest: no hmac for {0}", appId);
            }
            return Task.FromResult(hmac);
        }
    }
}
