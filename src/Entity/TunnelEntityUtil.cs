using VPNCommon;

namespace TunnelClient.Entity
{
    /// <summary>
    /// Helpers over a parsed tunnel payload.
    /// </summary>
    public static class TunnelEntityUtil
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        /// <summary>
        /// The meta block is authoritative for organisation group, uuid and version: they are copied
        /// into the configuration, traffic rule set and gateway parts, which are stored on their own.
        /// </summary>
        public static void UpdateEntityFromMeta(TunnelPaylodRoot tunnelPayload)
        {
            if (tunnelPayload?.meta == null)
            {
                return;
            }

            CopyMeta(tunnelPayload.meta.configuration, tunnelPayload.configuration);
            CopyMeta(tunnelPayload.meta.device_traffic_rule_set, tunnelPayload.device_traffic_rule_set);
            CopyMeta(tunnelPayload.meta.gateway, tunnelPayload.gateway);
        }

        /// <summary>
        /// The SCEP urls of the payload's authentication part; null when it has none.
        /// </summary>
        public static ScepEntity ParseScepEntity(TunnelPaylodRoot tunnelPayload)
        {
            var authentication = tunnelPayload?.authentication;
            if (authentication == null || string.IsNullOrEmpty(authentication.one_time_token_url) || string.IsNullOrEmpty(authentication.scep_certificate_url))
            {
                Log.ErrorLog("ParseScepEntity: no one time token or scep url in payload");
                return null;
            }

            return new ScepEntity
            {
                OneTimeTokenUrl = authentication.one_time_token_url,
                ScepCertificateUrl = authentication.scep_certificate_url
            };
        }

        private static void CopyMeta(MetaEntity meta, MetaEntity entity)
        {
            if (meta == null || entity == null)
            {
                return;
            }

            entity.og_uuid = meta.og_uuid ?? entity.og_uuid;
            entity.uuid = meta.uuid ?? entity.uuid;
            entity.version = meta.version ?? entity.version;
        }
    }
}
