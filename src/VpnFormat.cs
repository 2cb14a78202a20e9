/*
 * Builds and parses the byte layouts exchanged with the VPN server. Every VPN packet starts with
 * the 4-byte header from CreateHeader: the opcode in the top six bits of byte 0 with an index in
 * the low two, a zero byte, then a big-endian 16-bit count of the bytes after the header. The
 * Add...Header methods wrap a payload in that header plus an opcode-specific subheader. The Socks5
 * builders produce SOCKS5 messages that become such payloads. GetFlowId and GetSocks5Data read
 * back the layout that AddSocks5VpnHeader writes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

using VPNCommon;

namespace TunnelClient
{
    public class VpnFormat
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// Packs the opcode and index into byte 0 and the length, big-endian, into bytes 2 and 3.
        /// The index shares byte 0 with the opcode, so only 0 to 3 keep the opcode intact, and a
        /// value above 255 in byte 0 makes Convert.ToByte throw. A length of 300 gives bytes 0x01
        /// and 0x2C, and only the low 16 bits of the length are kept.
        /// </summary>
        public static byte[] CreateHeader(VPN_OP_CODE opcode, int index, int length)
        {
            var header = new byte[4];
            header[0] = Convert.ToByte(((byte)opcode << 2) | index);
            header[1] = Convert.ToByte(0);
            header[2] = Convert.ToByte((length >> 8) & 0xFF);
            header[3] = Convert.ToByte(length & 0xFF);
            return header;
        }

        /// <summary>
        /// Concatenates header then buffer into a new array without altering either input.
        /// </summary>
        public static byte[] CreateIpPacket(byte[] header, byte[] buffer)
        {
            var ipPacket = new byte[header.Length + buffer.Length];
            Array.Copy(header, 0, ipPacket, 0, header.Length);
            Array.Copy(buffer, 0, ipPacket, header.Length, buffer.Length);
            return ipPacket;
        }

        /// <summary>
        /// Entry point for native callers. It writes the config request into the unmanaged buffer
        /// at buf and its byte count, as a 32-bit integer, at len. The buffer at buf must already
        /// have room for the whole packet.
        /// </summary>
        public static void CreateConfigRequestIpPacketNative(IntPtr buf, IntPtr len)
        {
            Log.AlwaysLog("CreateConfigRequestIpPacketNative");
            var packet = CreateConfigRequestIpPacket();
            Marshal.Copy(packet, 0, buf, packet.Length);
            Marshal.WriteInt32(len, packet.Length);
        }

        public static byte[] CreateConfigRequestIpPacket()
        {
            var conf = Configuration.GetInstance();

            // Allocate maximum possible bytes.
            var ipPacket = new byte[256];
            int pos = 0;

            ipPacket[pos++] = Convert.ToByte((int)VPN_OP_CODE.CONFIG_PROPERTIES << 2);         // opcode=32 flow=0 index=0
            ipPacket[pos++] = Convert.ToByte(0);    // unused.
            ipPacket[pos++] = Convert.ToByte(0);    // packet size following header.
            ipPacket[pos++] = Convert.ToByte(0);    // packet size following header.

            Util.GetLocalIPEndpoint(out EndPoint endPoint);
            conf["device_ip"] = ((IPEndPoint)endPoint)?.Address?.ToString() ?? "127.0.0.1";
            // The body is a comma-separated list of configuration values, the literal windows, the
            // OS details and a trailing 0. A value containing a comma would shift every later
            // field.
            var sHeaderData = conf["device_id"] + "," +
                                conf["protocol_version"] + "," +
                                conf["on_demand"] + "," +
                                conf["device_name"] + "," +
                                conf["socks5_only"] + "," +
                                conf["device_ip"] + "," +
                                conf["device_src_port"] + ",windows," +
                                Util.GetOSDetails() + ",0";

            Log.DebugLog("Details : {0}", sHeaderData);

            var headerDataBytes = Encoding.UTF8.GetBytes(sHeaderData.ToCharArray());
            // The 256-byte buffer has 252 bytes left after the header, and a longer body makes
            // BlockCopy throw.
            Buffer.BlockCopy(headerDataBytes, 0, ipPacket, pos, headerDataBytes.Length);
            pos += headerDataBytes.Length;

            // Set actual packet length
            pos = pos - 4;
            // With a 40-byte body, pos is 44 and becomes 40 here. Bytes 2 and 3 then get 0 and 40,
            // and the copy below keeps 44 bytes.
            ipPacket[2] = Convert.ToByte((pos >> 8) & 0xff);
            ipPacket[3] = Convert.ToByte(pos & 0xff);

            var actualPacket = new byte[pos + 4];
            Buffer.BlockCopy(ipPacket, 0, actualPacket, 0, pos + 4);

            return actualPacket;
        }

        /// <summary>
        /// SOCKS5 CONNECT request: version, command, reserved, address type, address, then a
        /// big-endian port. The domain form takes 7 bytes plus the name: 4 fixed bytes, 1 length
        /// byte, the name, and 2 port bytes; an IPv6 literal takes its 16 address bytes. The
        /// message is cut to the bytes written.
        /// </summary>
        public static byte[] CreateSocks5Connect(string domain_name, int port)
        {
            var socks5Connectmessage = new byte[7 + Math.Max(domain_name.Length, 16)];
            int pos = 0;

            socks5Connectmessage[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_VERSION);
            socks5Connectmessage[pos++] = Convert.ToByte((byte)Socks5Cmd.SOCKS5_CMD_CONNECT);
            socks5Connectmessage[pos++] = Convert.ToByte(0);    //RESERVED = 0x00
            IPAddress address = null;

            // TryParse decides the address type. Any literal IP takes the binary form, and only
            // strings that do not parse are sent as a domain name.
            if (IPAddress.TryParse(domain_name, out address))
            {
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    socks5Connectmessage[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_IPv6);
                    Array.Copy(address.GetAddressBytes(), 0, socks5Connectmessage, pos, 16); pos += 16;
                }
                else
                {
                    socks5Connectmessage[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_IPv4);
                    Array.Copy(address.GetAddressBytes(), 0, socks5Connectmessage, pos, 4); pos += 4;
                }
                socks5Connectmessage[pos++] = Convert.ToByte(((port >> 8) & 0xff));
                socks5Connectmessage[pos++] = Convert.ToByte((port) & 0xff);
            }
            else
            {
                socks5Connectmessage[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_DOMAINNAME);
                // The length prefix is one byte, so a name longer than 255 characters makes
                // Convert.ToByte throw. The character count serves as the byte count, matching
                // ASCII's one byte per character.
                socks5Connectmessage[pos++] = Convert.ToByte(domain_name.Length);
                Array.Copy(Encoding.ASCII.GetBytes(domain_name), 0, socks5Connectmessage, pos, domain_name.Length); pos += domain_name.Length;
                socks5Connectmessage[pos++] = Convert.ToByte(((port >> 8) & 0xff));
                socks5Connectmessage[pos++] = Convert.ToByte((port) & 0xff);
            }
            // The buffer is sized for the larger case, and resizing trims it to pos. For example,
            // an 11-character name with port 443 keeps 18 of 23 bytes, ending in 0x01 and 0xBB.
            Array.Resize(ref socks5Connectmessage, pos);
            return socks5Connectmessage;
        }

        /// <summary>
        /// Uses the same layout and sizing as CreateSocks5Connect, differing only in the UDP
        /// ASSOCIATE command byte.
        /// </summary>
        public static byte[] CreateSocks5UDPAssociate(string domain_name, int port)
        {
            var udpassociateMsg = new byte[7 + Math.Max(domain_name.Length, 16)];
            int pos = 0;

            udpassociateMsg[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_VERSION);
            udpassociateMsg[pos++] = Convert.ToByte((byte)Socks5Cmd.SOCKS5_CMD_UDP_ASSOCIATE);
            udpassociateMsg[pos++] = Convert.ToByte(0);    //RESERVED = 0x00
            IPAddress address = null;

            if (IPAddress.TryParse(domain_name, out address))
            {
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    udpassociateMsg[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_IPv6);
                    Array.Copy(address.GetAddressBytes(), 0, udpassociateMsg, pos, 16); pos += 16;
                }
                else
                {
                    udpassociateMsg[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_IPv4);
                    Array.Copy(address.GetAddressBytes(), 0, udpassociateMsg, pos, 4); pos += 4;
                }
                udpassociateMsg[pos++] = Convert.ToByte(((port >> 8) & 0xff));
                udpassociateMsg[pos++] = Convert.ToByte((port) & 0xff);
            }
            else
            {
                udpassociateMsg[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_DOMAINNAME);
                udpassociateMsg[pos++] = Convert.ToByte(domain_name.Length);
                Array.Copy(Encoding.ASCII.GetBytes(domain_name), 0, udpassociateMsg, pos, domain_name.Length); pos += domain_name.Length;
                udpassociateMsg[pos++] = Convert.ToByte(((port >> 8) & 0xff));
                udpassociateMsg[pos++] = Convert.ToByte((port) & 0xff);
            }
            Array.Resize(ref udpassociateMsg, pos);
            return udpassociateMsg;
        }

        /// <summary>
        /// Builds a greeting offering one method, no authentication, followed directly by appId's
        /// ASCII bytes with no length prefix. The result is 3 plus appId.Length bytes.
        /// </summary>
        public static byte[] CreateSocks5Authenticate(string appId)
        {
            var socks5Authmessage = new byte[3 + appId.Length];
            int pos = 0;

            socks5Authmessage[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_VERSION);
            socks5Authmessage[pos++] = Convert.ToByte(1);   //Number of Methods
            socks5Authmessage[pos++] = Convert.ToByte((byte)Socks5Auth.SOCKS5_AUTH_NO_AUTHENTICATION_REQUIRED);  //Authentication
            Array.Copy(Encoding.ASCII.GetBytes(appId), 0, socks5Authmessage, pos, appId.Length); pos += appId.Length;

            return socks5Authmessage;
        }

        /// <summary>
        /// Lays out the 4-byte VPN header, an 8-byte subheader of flowId then fragmentIndex, and
        /// the SOCKS5 data. The header length counts the subheader plus data, so 20 data bytes give
        /// a 32-byte packet with length 28.
        /// </summary>
        public static byte[] AddSocks5VpnHeader(byte[] socks5packet, VPN_OP_CODE opcode,
            int flowId, int fragmentIndex)
        {
            /* 32 bits opcode/index/length */
            int packetLength = socks5packet.Length + sizeof(long);
            packetLength += 4;

            var subheader = new byte[sizeof(long)];
            // BitConverter writes in machine byte order, not network order. GetFlowId reads with
            // the same converter, so the two agree on one machine.
            var flowIdBytes = BitConverter.GetBytes(flowId);
            var fragmentIndexBytes = BitConverter.GetBytes(fragmentIndex);
            Buffer.BlockCopy(flowIdBytes, 0, subheader, 0, flowIdBytes.Length);
            Buffer.BlockCopy(fragmentIndexBytes, 0, subheader, flowIdBytes.Length, fragmentIndexBytes.Length);

            byte[] header = CreateHeader(opcode, 0, packetLength - 4);

            byte[] payload = new byte[packetLength];
            Buffer.BlockCopy(header, 0, payload, 0, sizeof(int));
            Buffer.BlockCopy(subheader, 0, payload, 4, sizeof(long));

            /* SOCKS5 packet */
            Buffer.BlockCopy(socks5packet, 0, payload, 4 + subheader.Length, socks5packet.Length);

            return payload;
        }

        /// <summary>
        /// Appends a one-byte command after the header, and a non-empty payload also gets a
        /// big-endian 16-bit length before it. A 10-byte token gives 4+3+10 = 17 bytes with header
        /// length 13. An empty one gives 5 bytes with length 1 and nothing after the command.
        /// </summary>
        public static byte[] AddMultiAuthJWTVpnHeader(byte[] multiauthpacket, VPN_OP_CODE opcode, JWT_COMMAND cmd)
        {
            var length = multiauthpacket.Length;
            int packetLength = multiauthpacket.Length + sizeof(byte) + 4;
            //Stage message length, (1 + 2 if token is requested, otherwise only message size).
            int commandLength = 1; //single byte command

            if (length != 0)
            {
                packetLength += 2;
                commandLength += 2;    //Added extra 2 bytes to indicate lenght of packet
            }

            byte[] command = new byte[commandLength];

            byte[] header = CreateHeader(opcode, 0, packetLength - 4);

            byte[] payload = new byte[packetLength];

            try
            {
                Buffer.BlockCopy(header, 0, payload, 0, sizeof(int));

                command[0] = Convert.ToByte((byte)cmd);

                if (length != 0)
                {
                    command[1] = Convert.ToByte((length >> 8) & 0xFF);
                    command[2] = Convert.ToByte(length & 0xFF);
                }

                Buffer.BlockCopy(command, 0, payload, 4, commandLength);

                /* SAML packet */
                if (length != 0)
                {
                    Buffer.BlockCopy(multiauthpacket, 0, payload, 4 + commandLength, multiauthpacket.Length);
                }
            }
            catch (Exception ex)
            {
                // An exception is logged, and the payload is returned holding whatever had been
                // copied before it.
                Log.LogException(ex, "AddMultiAuthJWTVpnHeader");
            }

            return payload;
        }

        /// <summary>
        /// The subheader holds the mode, the state and the payload length big-endian. The payload
        /// therefore starts at offset 8, and the header length is 4 plus the payload length.
        /// </summary>
        public static byte[] AddMultiAuthVpnHeader(byte[] multiauthpacket, VPN_OP_CODE opcode, SAML_AUTH_MODE mode,
            MULTI_AUTH_STATE state)
        {
            int packetLength = multiauthpacket.Length + sizeof(int);
            packetLength += 4;

            var length = multiauthpacket.Length;
            var subheader = new byte[sizeof(int)];

            subheader[0] = Convert.ToByte((byte)mode);
            subheader[1] = Convert.ToByte((byte)state);
            subheader[2] = Convert.ToByte((length >> 8) & 0xFF);
            subheader[3] = Convert.ToByte(length & 0xFF);

            byte[] header = CreateHeader(opcode, 0, packetLength - 4);

            byte[] payload = new byte[packetLength];
            Buffer.BlockCopy(header, 0, payload, 0, sizeof(int));
            Buffer.BlockCopy(subheader, 0, payload, 4, sizeof(int));

            /* SAML packet */
            Buffer.BlockCopy(multiauthpacket, 0, payload, 8, multiauthpacket.Length);

            return payload;
        }

        /// <summary>
        /// Prefixes SOCKS5 UDP request fields: two reserved bytes, a fragment number one higher
        /// than fragmentIndex, the IPv4 type, the address, then the port big-endian.
        /// </summary>
        public static byte[] AddConnectionLessHeader(byte[] socks5packet, uint dstAddr, ushort dstPort,
            int fragmentIndex)
        {
            byte[] newSocks5packet = new byte[socks5packet.Length + (int)Socks5.SOCKS5_IPV4_CONNECTIONLESS_HEADER_SIZE];
            int pos = 0;
            newSocks5packet[pos++] = Convert.ToByte(0);    //RSV = 0x00 (2 bytes)
            newSocks5packet[pos++] = Convert.ToByte(0);    //RSV = 0x00
            newSocks5packet[pos++] = Convert.ToByte(fragmentIndex + 1);    //Fragment Index
            newSocks5packet[pos++] = Convert.ToByte((byte)Socks5.SOCKS5_IPv4);        //IPv4
            // The address bytes come from BitConverter in machine order, so dstAddr must already
            // hold them in the order they should appear on the wire.
            Array.Copy(BitConverter.GetBytes(dstAddr), 0, newSocks5packet, pos, 4); pos += 4;  //IP Address
            newSocks5packet[pos++] = Convert.ToByte(((dstPort >> 8) & 0xff));
            newSocks5packet[pos++] = Convert.ToByte((dstPort) & 0xff);
            // The data goes at the offset given by the header-size constant. That constant has to
            // equal the ten bytes written above, or the result has a gap or an overlap.
            Buffer.BlockCopy(socks5packet, 0, newSocks5packet, (int)Socks5.SOCKS5_IPV4_CONNECTIONLESS_HEADER_SIZE, socks5packet.Length);

            return newSocks5packet;
        }

        public static int GetFlowId(byte[] packet)
        {
            // Reads the flowId that AddSocks5VpnHeader stores at offset 4.
            return BitConverter.ToInt32(packet, 4);
        }

        public static byte[] GetSocks5Data(byte[] packet)
        {
            // Skips 12 bytes: the header, the flow id and the fragment index. A shorter packet
            // has no data.
            var pos = (sizeof(int) * 3);
            // A packet of exactly 12 bytes yields an empty array rather than null.
            if (packet.Length < pos)
            {
                return null;
            }

            var socks5Data = new byte[packet.Length - pos];
            Buffer.BlockCopy(packet, pos, socks5Data, 0, socks5Data.Length);
            return socks5Data;
        }

        public static int GetUDPTotalHeaderSize()
        {
            // Evaluates to 16 + 2 + 4 = 22 bytes.
            return (sizeof(int) * 4) + sizeof(short) + 4;
        }
    }
}
