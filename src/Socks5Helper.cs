/*
 * Turns numeric flow-close reasons, SOCKS5 command results and SOCKS5 flow states into the names
 * of their enum members. Each method casts the int to its enum and switches on it. A value with no
 * matching case falls to the default and yields "UNKNOWN". The returned strings are literals, not
 * derived from the enums, so renaming an enum member does not change what these methods return.
 */
namespace TunnelClient
{
    public class Socks5Helper
    {
        /// <summary>
        /// Static, unlike the other two, so it needs no instance. Matches seven Flow_Closed members
        /// by name, and any other value of the enum also maps to UNKNOWN.
        /// </summary>
        public static string GetSocksFlowClosedReason(int status)
        {
            switch ((Flow_Closed)status)
            {
                case Flow_Closed.FLOW_CLOSED_HOST_DISCONNECTED:
                    return "FLOW_CLOSED_HOST_DISCONNECTED";
                case Flow_Closed.FLOW_CLOSED_HOST_NETWORK_ERROR:
                    return "FLOW_CLOSED_HOST_NETWORK_ERROR";
                case Flow_Closed.FLOW_CLOSED_BY_CLIENT:
                    return "FLOW_CLOSED_BY_CLIENT";
                case Flow_Closed.FLOW_CLOSED_SERVER_DISCONNECTED:
                    return "FLOW_CLOSED_SERVER_DISCONNECTED";
                case Flow_Closed.FLOW_CLOSED_SERVER_NETWORK_ERROR:
                    return "FLOW_CLOSED_SERVER_NETWORK_ERROR";
                case Flow_Closed.FLOW_CLOSED_BACK_END_DISCONNECTED:
                    return "FLOW_CLOSED_BACK_END_DISCONNECTED";
                case Flow_Closed.FLOW_CLOSED_BY_SERVER_ZTNA_POLICY:
                    return "FLOW_CLOSED_BY_SERVER_ZTNA_POLICY";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Needs an instance. Maps nine Socks5Comm results, from SOCKS5_COMM_SUCCEEDED to
        /// SOCKS5_COMM_ADDRESS_TYPE_NOT_SUPPORTED, to their names. A code with no case, such as one
        /// outside the enum, returns UNKNOWN.
        /// </summary>
        public string GetSocks5CommResultStr(int code)
        {
            switch ((Socks5Comm)code)
            {
                case Socks5Comm.SOCKS5_COMM_SUCCEEDED:
                    return "SOCKS5_COMM_SUCCEEDED";
                case Socks5Comm.SOCKS5_COMM_SERVER_FAILURE:
                    return "SOCKS5_COMM_SERVER_FAILURE";
                case Socks5Comm.SOCKS5_COMM_CONNECTION_NOT_ALLOWED_BY_RULESET:
                    return "SOCKS5_COMM_CONNECTION_NOT_ALLOWED_BY_RULESET";
                case Socks5Comm.SOCKS5_COMM_NETWORK_UNREACHABLE:
                    return "SOCKS5_COMM_NETWORK_UNREACHABLE";
                case Socks5Comm.SOCKS5_COMM_HOST_UNREACHABLE:
                    return "SOCKS5_COMM_HOST_UNREACHABLE";
                case Socks5Comm.SOCKS5_COMM_CONNECTION_REFUSED:
                    return "SOCKS5_COMM_CONNECTION_REFUSED";
                case Socks5Comm.SOCKS5_COMM_TTL_EXPIRED:
                    return "SOCKS5_COMM_TTL_EXPIRED";
                case Socks5Comm.SOCKS5_COMM_COMMAND_NOT_SUPPORTED:
                    return "SOCKS5_COMM_COMMAND_NOT_SUPPORTED";
                case Socks5Comm.SOCKS5_COMM_ADDRESS_TYPE_NOT_SUPPORTED:
                    return "SOCKS5_COMM_ADDRESS_TYPE_NOT_SUPPORTED";

                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Needs an instance. Maps sixteen Socks5State values to their names: failure states,
        /// handshake progress, data and space availability, flow-control pause and resume, and
        /// shutdown, clear and close. An unmatched status returns UNKNOWN.
        /// </summary>
        public  string GetSocksStatusString(int status)
        {
            switch ((Socks5State)status)
            {
                case Socks5State.SOCKS5_SERVER_RESET:
                    return "SOCKS5_SERVER_RESET";
                case Socks5State.SOCKS5_AUTH_FAILED:
                    return "SOCKS5_AUTH_FAILED";
                case Socks5State.SOCKS5_CONNECT_FAILED:
                    return "SOCKS5_CONNECT_FAILED";
                case Socks5State.SOCKS5_INIT:
                    return "SOCKS5_INIT";
                case Socks5State.SOCKS5_AUTHENTICATING:
                    return "SOCKS5_AUTHENTICATING";
                case Socks5State.SOCKS5_AUTH_COMPLETE:
                    return "SOCKS5_AUTH_COMPLETE";
                case Socks5State.SOCKS5_CONNECTING:
                    return "SOCKS5_CONNECTING";
                case Socks5State.SOCKS5_CONNECTED:
                    return "SOCKS5_CONNECTED";
                case Socks5State.SOCKS5_DATA_AVAILABLE:
                    return "SOCKS5_DATA_AVAILABLE";
                case Socks5State.SOCKS5_SPACE_AVAILABLE:
                    return "SOCKS5_SPACE_AVAILABLE";
                case Socks5State.SOCKS5_FLOW_CTRL_PEER_PAUSE:
                    return "SOCKS5_FLOW_CTRL_PEER_PAUSE";
                case Socks5State.SOCKS5_FLOW_CTRL_PEER_RESUME:
                    return "SOCKS5_FLOW_CTRL_PEER_RESUME";
                case Socks5State.SOCKS5_FLOW_SHUTDOWN:
                    return "SOCKS5_FLOW_SHUTDOWN";
                case Socks5State.SOCKS5_AUTHENTICATING_UDP:
                    return "SOCKS5_AUTHENTICATING_UDP";
                case Socks5State.SOCKS5_FLOW_CLEAR_STATE:
                    return "SOCKS5_FLOW_CLEAR_STATE";
                case Socks5State.SOCKS5_FLOW_CLOSED:
                    return "SOCKS5_FLOW_CLOSED";
                default:
                    return "UNKNOWN";
            }
        }
    }
}
