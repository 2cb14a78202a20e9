using System;
using System.Linq;
using System.Net;
using System.Text;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// The tunnel frames the client sends to the gateway: 4-byte header ((opcode &lt;&lt; 2) | index, 0,
    /// big-endian body length), flow frames (flow id, sequence, SOCKS5 bytes) and the config request.
    /// </summary>
    public class VpnFormatTests
    {
        // First header byte of each upstream frame, as the gateway stand-in reads it (opcode = byte0 >> 2).
        [Theory]
        [InlineData(VPN_OP_CODE.OP_Sock5_Data, 0x04)]
        [InlineData(VPN_OP_CODE.OP_Sock5_Control_Command, 0x08)]
        [InlineData(VPN_OP_CODE.FlowShutdown, 0x0C)]
        [InlineData(VPN_OP_CODE.OP_SOCK_5_Vpn, 0x10)]
        [InlineData(VPN_OP_CODE.OP_Multi_AuthenticateRequest, 0x1C)]
        [InlineData(VPN_OP_CODE.MultiAuth, 0x20)]
        [InlineData(VPN_OP_CODE.AW_SAML_CONFIG_REQUEST, 0x80)]
        public void HeaderCarriesOpcodeAndBigEndianLength(VPN_OP_CODE opcode, byte first)
        {
            Assert.Equal(new byte[] { first, 0, 0x01, 0x2C }, VpnFormat.CreateHeader(opcode, 0, 300));
        }

        [Fact]
        public void FlowFrameCarriesFlowIdSequenceAndSocksBytes()
        {
            byte[] auth = VpnFormat.CreateSocks5Authenticate("app");
            byte[] frame = VpnFormat.AddSocks5VpnHeader(auth, VPN_OP_CODE.OP_Sock5_Data, 7, 1);
            Assert.Equal(new byte[] { 0x04, 0, 0, 14, 7, 0, 0, 0, 1, 0, 0, 0, 5, 1, 0, (byte)'a', (byte)'p', (byte)'p' }, frame);
            // What FlowManager reads back from a gateway frame of the same layout.
            Assert.Equal(7, VpnFormat.GetFlowId(frame));
            Assert.Equal(auth, VpnFormat.GetSocks5Data(frame));
            // A frame that ends inside the sequence field has no SOCKS5 data: FlowManager drops it.
            Assert.Null(VpnFormat.GetSocks5Data(frame.Take(10).ToArray()));
        }

        // CONNECT / UDP ASSOCIATE: version, command, 0, address type, address, big-endian port;
        // literal addresses go as IPv4 / IPv6 bytes, names as a length-prefixed domain.
        [Theory]
        [InlineData("::1", 443, false, "05-01-00-04-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-01-01-BB")]
        [InlineData("::1", 53, true, "05-03-00-04-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-01-00-35")]
        [InlineData("127.0.0.1", 80, false, "05-01-00-01-7F-00-00-01-00-50")]
        [InlineData("127.0.0.1", 53, true, "05-03-00-01-7F-00-00-01-00-35")]
        [InlineData("a.example.test", 443, false, "05-01-00-03-0E-61-2E-65-78-61-6D-70-6C-65-2E-74-65-73-74-01-BB")]
        public void Socks5RequestNamesTheDestination(string destination, int port, bool udp, string expected)
        {
            byte[] request = udp ? VpnFormat.CreateSocks5UDPAssociate(destination, port) : VpnFormat.CreateSocks5Connect(destination, port);
            Assert.Equal(expected, BitConverter.ToString(request));
        }

        [Fact]
        public void ConfigRequestCarriesTheDeviceLine()
        {
            var conf = Configuration.GetInstance();
            string[] keys = { "device_id", "device_name", "device_ip" };
            string[] saved = keys.Select(k => conf[k]).ToArray();
            try
            {
                conf["device_id"] = "0123456789ABCDEF";
                conf["device_name"] = "test-host";
                byte[] packet = VpnFormat.CreateConfigRequestIpPacket();

                Assert.Equal(0x80, packet[0]);
                Assert.Equal(0, packet[1]);
                Assert.Equal(packet.Length - 4, (packet[2] << 8) | packet[3]);
                string[] fields = Encoding.UTF8.GetString(packet, 4, packet.Length - 4).Split(',');
                Assert.Equal(new[] { "0123456789ABCDEF", conf["protocol_version"], conf["on_demand"], "test-host", conf["socks5_only"],
                    conf["device_ip"], conf["device_src_port"], "windows", Util.GetOSDetails(), "0" }, fields);
                Assert.True(IPAddress.TryParse(fields[5], out _));
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++)
                    conf[keys[i]] = saved[i];
            }
        }
    }
}
