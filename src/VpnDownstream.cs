/*
 * Reads framed packets from the SSL client in a callback loop and hands each one to the handler
 * registered for its opcode. OnSslConnected starts the loop: ReadHeader asks for 4 bytes,
 * OnHeaderRead takes the body length from them and asks for the body, and OnDataRead rebuilds
 * header plus body, dispatches it and calls ReadHeader again. The header waits in serverHeader
 * between the two callbacks, which works because only one read is requested at a time. Any
 * exception is logged and calls onError, and that ends the loop because no further read is
 * requested.
 */
using System;
using System.Collections.Generic;
using VPNCommon;

namespace TunnelClient
{
    public class VpnDownstream : IVpnDownstream
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        private readonly Dictionary<VPN_OP_CODE, Action<VPN_OP_CODE, byte[]>> opCodeHandler;
        private readonly ISslClient sslClient;
        private readonly Action onError;
        private readonly byte[] serverHeader = new byte[4];

        public VpnDownstream(ISslClient sslClient, Action onError)
        {
            this.sslClient = sslClient;
            this.onError = onError;
            opCodeHandler = new Dictionary<VPN_OP_CODE, Action<VPN_OP_CODE, byte[]>>();
        }

        public void RegisterOpCodeHandler(VPN_OP_CODE opCode, Action<VPN_OP_CODE, byte[]> handler)
        {
            Log.DebugLog("OpCode: {0} Handler:{1}.{2}", opCode, handler.Target?.ToString(), handler.Method.Name);
            // Dictionary.Add throws if a second handler is registered for the same opcode.
            opCodeHandler.Add(opCode, handler);
        }

        public void OnSslConnected()
        {
            Log.DebugLog("VpnDownstream::OnSslConnected");
            ReadHeader();
        }

        private void ReadHeader()
        {
            try
            {
                Log.DebugLog("Reading Header");
                sslClient.ReadAsync(4, OnHeaderRead);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ReadHeader");
                onError();
            }
        }

        private void OnHeaderRead(byte[] data)
        {
            try
            {
                Log.DebugLog("Header read len:{0}", data.Length);
                Buffer.BlockCopy(data, 0, serverHeader, 0, 4);
                // Bytes 2 and 3 form a big-endian 16-bit length, so 0x01 then 0x2C gives 300. Byte
                // 1 is ignored, and a body is at most 65535 bytes.
                int packetLen = ((data[2] << 8) & 0xFF00) | (data[3] & 0xFF);
                Log.DebugLog("Packet Len:{0} from AW header", packetLen);
                // A header-only packet has no body to read, so the packet is completed at once
                // with null data.
                if (packetLen == 0)
                {
                    OnDataRead(null);
                    return;
                }

                sslClient.ReadAsync(packetLen, OnDataRead);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "OnHeaderRead");
                onError();
            }
        }

        private void OnDataRead(byte[] data)
        {
            try
            {
                Log.DebugLog("AW Data read, len:{0}", data != null ? data.Length : 0);
                var packetLen = 4 + (data != null ? data.Length : 0);
                var incomingDataPacket = new byte[packetLen];
                Buffer.BlockCopy(serverHeader, 0, incomingDataPacket, 0, serverHeader.Length);
                if (data != null)
                {
                    Buffer.BlockCopy(data, 0, incomingDataPacket, 4, data.Length);
                    Log.DebugLog("OnDataRead: Received data len: {0}", packetLen);
                }

                ProcessDownstreamPacket(incomingDataPacket);
                ReadHeader();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "OnDataRead");
                onError();
            }
        }

        private void ProcessDownstreamPacket(byte[] incomingPacket)
        {
            // The opcode sits in the top six bits of byte 0. The low two bits hold the index that
            // CreateHeader writes.
            var opCode = (VPN_OP_CODE)(incomingPacket[0] >> 2);
            Log.DebugLog("VpnDownStream Received {0} Len:{1}", opCode, incomingPacket.Length);
            switch (opCode)
            {
                case VPN_OP_CODE.SAML_SSO:
                case VPN_OP_CODE.DISCONNECT_REQUEST_ACK:
                case VPN_OP_CODE.SOCKS5_UDP_ASSOCIATE_RESPONSE:
                case VPN_OP_CODE.SOCKS5_UDP_PACKET_RETRANSMIT:
                case VPN_OP_CODE.SOCKS5_UDP_PACKET_FORWARD:
                case VPN_OP_CODE.CONNECTION_LESS_PACKET_FORWARD:
                case VPN_OP_CODE.CONFIG_PROPERTIES:
                case VPN_OP_CODE.MA_FAIL_OVER:
                case VPN_OP_CODE.JWT_REQUEST:
                case VPN_OP_CODE.DTLS_HANDSHAKE:
                    // Handlers receive the whole packet, header included. If an opcode listed here
                    // has no registered handler, the dictionary indexer throws, and the catch in
                    // OnDataRead turns that into onError.
                    opCodeHandler[opCode]?.Invoke(opCode, incomingPacket);
                    break;

                default:
                    Log.DebugLog("Received Downstream Packet with Unknown/Not-Supported Opcode: {0}", opCode);
                    break;
            }
        }
    }
}
