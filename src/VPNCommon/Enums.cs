namespace VPNCommon
{
    /// <summary>
    /// Log levels, lowest first. The native libraries (winscep.dll log callback) pass these numbers.
    /// </summary>
    public enum LOG_LEVEL
    {
        TRACE = 0,
        DEBUG = 1,
        INFO = 2,
        WARN = 3,
        ERROR = 4,
    }

    public enum VPN_STATE
    {
        DISCONNECTED = 0,
        CONNECTING = 1,
        CONNECTED = 2,
    }

    /// <summary>
    /// Every success name is the one value 0: results made under one name are compared with another
    /// (Authenticate/OnConnected, Send/VpnUpstream, AbstractFlow/SendInternalDns).
    /// </summary>
    public enum VPN_RESULT
    {
        SUCCESS = 0,
        RESULT_OK = SUCCESS,
        VPN_OK = SUCCESS,
        VPN_SUCCESS = SUCCESS,
        VPN_RESULT_SUCCESS = SUCCESS,
        SESSION_SERVER_OK = SUCCESS,
        OPERATION_SUCCESS = SUCCESS,
        OPERATION_FAIL = 1,
        VPN_ERROR = 2,
        ERR_FLOWCLOSED = 3,
        VPN_ERROR_TCP_DISCONNECTED = 4,
        VPN_SERVER_AUTH_FAILURE = 5,
    }

    /// <summary>
    /// What happens to a connection or a held packet. The rule engine, the driver path and the DNS
    /// handlers use different names for the same verdicts, so those names share a value. The value
    /// is handed to the driver as is.
    /// </summary>
    public enum VPN_ACTION
    {
        UNDEFINED = 0,
        UNASSIGNED = UNDEFINED,
        VPN_ACTION_NONE = UNDEFINED,
        VPN_ACTION_UNKNOWN = UNDEFINED,
        // pass through outside the tunnel
        BYPASS = 1,
        VPN_ACTION_BYPASS = BYPASS,
        ALLOW_TRAFFIC = BYPASS,
        TUNNEL = 2,
        REDIRECT_TRAFFIC = TUNNEL,
        BLOCK = 3,
        BLOCK_TRAFFIC = BLOCK,
        PROXY = 4,
        // full device: bypassed domain, resolved locally as well
        LOCAL_DNS = 5,
        VPN_ACTION_TUNNEL_AND_LOCAL_DNS = LOCAL_DNS,
    }

    public enum VPN_DISCONNECTED_REASON
    {
        NONE = 0,
        TUNNEL_DISABLED,
        USER_AUTHENTICATION_FAILED,
        GATEWAY_UNREACHABLE,
        SERVER_REQUESTED_REMOTE_DISCONNECT,
        VPN_CHECK_INTERNET_CONNECTIVITY,
        VPN_TRUSTED_NETWORK,
        VPN_USER_DISABLE,
        // Multi-auth failure status letters from the gateway (Util.GetDisconnectReasonCode).
        MULTI_AUTH_FAILURE_NOT_IN_WHITELIST,    // 'W'
        MULTI_AUTH_FAILURE_ADAPTIVE_AUTH,       // 'A'
        MULTI_AUTH_FAILURE_NON_COMPLIANT,       // 'C'
        MULTI_AUTH_FAILURE_API_FAILURE,         // 'I'
        MULTI_AUTH_FAILURE_NOT_MANAGED,         // 'M'
        MULTI_AUTH_FAILURE_BLOCKED_BY_ZTNA,     // 'Z'
        MULTI_AUTH_FAILURE_BLOCKED,             // 'B'
        MULTI_AUTH_FAILURE_DEVICE_DELETED,      // 'D'
        MULTI_AUTH_SAML_FAILURE,                // 'S'
    }

    /// <summary>
    /// Per-app (split) or full-device (terminated) tunnel. The rule engine, TunnelClient and the DNS
    /// handlers name the two modes differently.
    /// </summary>
    public enum TUNNEL_MODE
    {
        PER_APP_MODE = 0,
        TUNNEL_MODE_SPLIT = PER_APP_MODE,
        FULL_DEVICE = 1,
        TUNNEL_MODE_ALL = FULL_DEVICE,
        TUNNELED = FULL_DEVICE,
        INTERNAL = FULL_DEVICE,
    }

    public enum CERT_AUTH_TYPE
    {
        NONE = 0,
        CERT_AUTH_NONE = NONE,
        CERT_AUTH_USER = 1,
        CERT_AUTH_LOCAL_MACHINE = 2,
        DEVICE_CERT = 3,
    }

    /// <summary>
    /// What a configuration handler did with a new profile configuration (IConfigChange.OnConfigChanged).
    /// </summary>
    public enum TUNNEL_STATE
    {
        NO_CHANGE = 0,
        CONFIGURATION_CHANGED,
        CONFIG_UPDATED,
        CONNECTED,
        TUNNEL_RUNNING,
        TUNNEL_DNS_UPDATE_INPROGRESS,
        TUNNEL_CONFIGURATION_IGNORE,
    }

    /// <summary>
    /// States of the configuration sync; Util.GetConfigState maps them onto CONTINUE / ABORT / a final state.
    /// </summary>
    public enum TUNNEL_CONFIG_STATE
    {
        TUNNEL_CONFIG_STATE_NONE = 0,
        TUNNEL_CONFIG_STATE_BEACON_SENDING,
        TUNNEL_CONFIG_STATE_FETCH_CONFIG,
        TUNNEL_CONFIG_STATE_FAIL,
        TUNNEL_CONFIG_STATE_SCEP_ENROLLMENT_FAIL,
        TUNNEL_CONFIG_STATE_OTP_FETCH_FAIL,
        TUNNEL_CONFIG_STATE_SCEP_METADATA_FAIL,
        TUNNEL_CONFIG_STATE_DONE,
        TUNNEL_CONFIG_STATE_ACK,
        TUNNEL_CONFIG_STATE_CONTINUE,
        TUNNEL_CONFIG_STATE_ABORT,
    }

    /// <summary>
    /// IP protocol numbers; the driver and the native data plane get them as ints.
    /// </summary>
    public enum VPN_PROTOCOL
    {
        IPPROTO_TCP = 6,
        TCP = IPPROTO_TCP,
        IPPROTO_UDP = 17,
        UDP = IPPROTO_UDP,
    }

    /// <summary>
    /// Tunnel frame opcodes (byte 0 of a frame is opcode&lt;&lt;2 | index, so a value stays below 64).
    /// VpnDownstream/VpnUpstream accept the first name of each line; the handlers and senders use
    /// the others. The gateway stand-in uses the same numbers.
    /// </summary>
    public enum VPN_OP_CODE : byte
    {
        // flow SOCKS5 handshake and data (both ways)
        SOCKS5_UDP_PACKET_FORWARD = 1,
        TCP_SYN_ACK = SOCKS5_UDP_PACKET_FORWARD,
        AW_SOCKS5_RESPONSE = SOCKS5_UDP_PACKET_FORWARD,
        OP_Sock5_Data = SOCKS5_UDP_PACKET_FORWARD,
        SocksData = SOCKS5_UDP_PACKET_FORWARD,
        // flow close (both ways)
        CONNECTION_LESS_PACKET_FORWARD = 2,
        TCP_FIN_ACK = CONNECTION_LESS_PACKET_FORWARD,
        AW_SOCKS5_FLOW_CLOSE = CONNECTION_LESS_PACKET_FORWARD,
        OP_Sock5_Control_Command = CONNECTION_LESS_PACKET_FORWARD,
        // flow half close (both ways)
        MA_FAIL_OVER = 3,
        TCP_RST = MA_FAIL_OVER,
        AW_SOCKS5_FLOW_SHUTDOWN = MA_FAIL_OVER,
        FlowShutdown = MA_FAIL_OVER,
        // flow pause / resume (both ways)
        DTLS_HANDSHAKE = 4,
        UDP = DTLS_HANDSHAKE,
        AW_SOCKS5_FLOW_CTRL = DTLS_HANDSHAKE,
        OP_SOCK_5_Vpn = DTLS_HANDSHAKE,
        // gateway ends the session
        DISCONNECT_REQUEST_ACK = 5,
        AW_DISCONNECT = DISCONNECT_REQUEST_ACK,
        // configuration push finished
        SOCKS5_UDP_ASSOCIATE_RESPONSE = 6,
        AW_PUSH_COMPLETE = SOCKS5_UDP_ASSOCIATE_RESPONSE,
        // SAML multi-auth (both ways)
        SAML_SSO = 7,
        AW_MULTI_ATH = SAML_SSO,
        OP_Multi_AuthenticateRequest = SAML_SSO,
        // JWT multi-auth (both ways)
        JWT_REQUEST = 8,
        AW_MULTI_AUTH_JWT_TOKEN = JWT_REQUEST,
        MultiAuth = JWT_REQUEST,
        // multi-auth failure status letter
        SOCKS5_UDP_PACKET_RETRANSMIT = 9,
        AW_MULTI_AUTH_FAILED = SOCKS5_UDP_PACKET_RETRANSMIT,
        // client: config request; gateway: config push lines
        CONFIG_PROPERTIES = 32,
        AW_PUSH = CONFIG_PROPERTIES,
        AW_SAML_CONFIG_REQUEST = CONFIG_PROPERTIES,
        SOCKS5_UDP_PACKET_RETRANSMIT_ACK = CONFIG_PROPERTIES,
    }

    /// <summary>
    /// Half-close direction of a flow, sent as a 4-byte int both ways (POSIX SHUT_* numbers).
    /// </summary>
    public enum FLOW_SHUTDOWN
    {
        SHUT_RD = 0,
        SHUT_WR = 1,
        SHUT_BOTH = 2,
    }

    /// <summary>
    /// The 4-byte word of a gateway flow-control packet; any value but PAUSE resumes.
    /// </summary>
    public enum FLOW_STATE
    {
        PAUSE = 1,
    }

    // The multi-auth header bytes (one byte each on the wire).
    public enum SAML_AUTH_MODE : byte
    {
        SAML_AUTH_CLIENT_MODE = 1,
    }

    public enum MULTI_AUTH_STATE : byte
    {
        MULTI_AUTH_CONTINUE_REQUEST_IN_PROGRESS = 1,
        MULTI_AUTH_CONTINUE_REQUEST_END = 2,
        SAML_AUTHNREQUEST_REDIRECT = 3,
        SAML_JWT_AUTHNREQUEST_REDIRECT = 4,
    }

    public enum JWT_COMMAND : byte
    {
        // client to gateway
        MULTI_AUTH_CLIENT_JWT_REQ_WITHOUT_TOKEN = 1,
        MULTI_AUTH_CLIENT_JWT_REQ_WITH_TOKEN = 2,
        // gateway to client
        MULTI_AUTH_SERVER_JWT_TOKEN_SAVE = 3,
        MULTI_AUTH_JWT_TOKEN_DELETE = 4,
    }

    /// <summary>
    /// IP stacks present, ORed across the interfaces (mirrored into system_network_mode).
    /// </summary>
    [System.Flags]
    public enum NetworkModeFlags
    {
        eDisconnected = 0,
        eIp4 = 1,
        eIp6 = 2,
    }

    public enum PROFILE_CONF_STATUS
    {
        CONF_INVALID = 0,
        CONF_VALID = 1,
    }

    /// <summary>
    /// Beacon check-in reply status (d.Status).
    /// </summary>
    public enum BeaconStatus
    {
        SUCCESS = 1,
    }

    // Where a certificate entity is installed.
    public enum CertificateLocation
    {
        Local = 0,
    }

    // An entity that names no store (0, a client certificate) means My.
    public enum CertificateStore
    {
        Root = 1,
    }
}
