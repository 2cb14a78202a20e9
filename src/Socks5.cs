/*
 * Constants for the SOCKS5 exchange with the gateway: the protocol version, address types,
 * authentication methods, commands and reply codes as the SOCKS5 standard numbers them, plus flow
 * control words and per-flow states.
 */
namespace TunnelClient {
    using VPNCommon;

    public enum Socks5 {
        SOCKS5_EXTRA_HEADER_SIZE = 8,
        /// <summary>
        /// The UDP request header for IPv4 has 2 reserved bytes, 1 fragment byte, 1 address type
        /// byte, 4 address bytes and 2 port bytes, so 2+1+1+4+2 = 10.
        /// </summary>
        SOCKS5_IPV4_CONNECTIONLESS_HEADER_SIZE = 10,
        /// <summary>
        /// The layout is the same but with a 16-byte IPv6 address, so 2+1+1+16+2 = 22.
        /// </summary>
        SOCKS5_IPV6_CONNECTIONLESS_HEADER_SIZE = 22,
        SOCKS5_VERSION = 5,
        /// <summary>
        /// These are address type byte values; a domain name (3) carries a length byte in front of
        /// the name instead of a fixed-size address.
        /// </summary>
        SOCKS5_IPv4 = 1,
        SOCKS5_DOMAINNAME = 3,
        SOCKS5_IPv6 = 4,
        SOCKS5_DEBUG = 160
    }

    public enum Socks5Auth {
        SOCKS5_AUTH_NO_AUTHENTICATION_REQUIRED = 0,
        SOCKS5_AUTH_GSSAPI = 1,
        SOCKS5_AUTH_USERNAME_PASSWORD = 2,
        /// <summary>
        /// Methods 3 through 0x7F form the IANA-assigned range; these two members only mark its
        /// bounds and are not methods themselves.
        /// </summary>
        SOCKS5_AUTH_IANA_ASSIGNED_START = 3,
        SOCKS5_AUTH_IANA_ASSIGNED_ENDT = 0x7f,
        /// <summary>
        /// The server answers 255 when it accepts none of the methods the client offered.
        /// </summary>
        SOCKS5_AUTH_NO_ACCEPTABLE_METHODS = 255
    }

    public enum Socks5Cmd {
        SOCKS5_CMD_CONNECT = 1,
        SOCKS5_CMD_BIND = 2,
        SOCKS5_CMD_UDP_ASSOCIATE = 3
    }

    public enum Socks5Comm {
        SOCKS5_COMM_SUCCEEDED = 0,
        SOCKS5_COMM_SERVER_FAILURE = 1,
        SOCKS5_COMM_CONNECTION_NOT_ALLOWED_BY_RULESET = 2,
        SOCKS5_COMM_NETWORK_UNREACHABLE = 3,
        SOCKS5_COMM_HOST_UNREACHABLE = 4,
        SOCKS5_COMM_CONNECTION_REFUSED = 5,
        SOCKS5_COMM_TTL_EXPIRED = 6,
        SOCKS5_COMM_COMMAND_NOT_SUPPORTED = 7,
        SOCKS5_COMM_ADDRESS_TYPE_NOT_SUPPORTED = 8,
        /// <summary>
        /// The SOCKS5_CMD_SPECIFIC_ members share values with the reply codes above. A switch
        /// cannot list an alias and its original as separate cases, and ToString on such a value
        /// may return either name.
        /// </summary>
        SOCKS5_CMD_SPECIFIC_SUCCESS = SOCKS5_COMM_SUCCEEDED,
        SOCKS5_CMD_SPECIFIC_SOCKS_FAILURE = SOCKS5_COMM_SERVER_FAILURE,
        SOCKS5_CMD_SPECIFIC_NETWORK_UNREACHABLE = SOCKS5_COMM_NETWORK_UNREACHABLE,
        SOCKS5_CMD_SPECIFIC_HOST_UNREACHABLE = SOCKS5_COMM_HOST_UNREACHABLE,
        SOCKS5_CMD_SPECIFIC_CONNECTION_REFUSED = SOCKS5_COMM_CONNECTION_REFUSED,
        SOCKS5_CMD_SPECIFIC_TTL_EXPIRED = SOCKS5_COMM_TTL_EXPIRED,
        SOCKS5_CMD_SPECIFIC_COMMAND_NOT_SUPPORTED = SOCKS5_COMM_COMMAND_NOT_SUPPORTED,
        /// <summary>
        /// The gateway resolves domain destinations itself and reports a name it cannot resolve as
        /// host unreachable.
        /// </summary>
        SOCKS5_CMD_SPECIFIC_SERVER_DNS_FAILURE = SOCKS5_COMM_HOST_UNREACHABLE
    }

    /// <summary>
    /// Flow control words the client sends to the gateway on a flow, each as a 4-byte int payload.
    /// </summary>
    public enum Socks5_Vpn_VERSION_HEAD_LEN {
        CLIENT_SOCKS5_BYPASS_TUNNEL_PAUSE = 1,
        CLIENT_SOCKS5_UNBYPASS_TUNNEL_RESUME = 2,
        CLIENT_SOCKS5_FlOW_CLOSED = 3
    }

    /// <summary>
    /// Values 10 to 19 track the handshake and connection, and values 25 to 30 mark data and flow
    /// control events on an open flow.
    /// </summary>
    public enum Socks5State {
        SOCKS5_INIT = 10,
        SOCKS5_AUTHENTICATING = 11,
        SOCKS5_AUTHENTICATING_UDP = 12,
        SOCKS5_AUTH_FAILED = 13,
        SOCKS5_AUTH_COMPLETE = 14,
        SOCKS5_CONNECTING = 15,
        SOCKS5_CONNECT_FAILED = 16,
        SOCKS5_CONNECTED = 17,
        SOCKS5_SERVER_RESET = 18,
        SOCKS5_FLOW_CLEAR_STATE = 19,
        SOCKS5_DATA_AVAILABLE = 25,
        SOCKS5_SPACE_AVAILABLE = 26,
        SOCKS5_FLOW_CTRL_PEER_PAUSE = 27,
        SOCKS5_FLOW_CTRL_PEER_RESUME = 28,
        SOCKS5_FLOW_SHUTDOWN = 29,
        SOCKS5_FLOW_CLOSED = 30
    }
}
