#!/usr/bin/env python3
"""Stands in for the tunnel gateway: the TLS server that TunnelClient dials on its managed data
plane (SslClient / VpnUpstream / VpnDownstream), Python 3 standard library only.

It listens on a loopback port, asks for a client certificate signed by the test CA, reads the
client's config request, pushes the `key value` lines of a file (AW_PUSH, then AW_PUSH_COMPLETE),
and relays each SOCKS5 flow the client opens inside the tunnel for real: TCP connect or UDP to
the destination, data both ways, half-close, flow control and close. Commands on stdin send the
gateway's control frames to every open session.

    gateway.py --certs DIR --push FILE [--port N] [--map HOST:PORT=HOST:PORT ...]

DIR holds gateway.crt, gateway.key and ca.crt (stubs/make-certs.sh). --map sends flows for one
destination to another, as the gateway's own network would (e.g. the pushed DNS server's port 53
to a responder on a free loopback port). stdout: `READY <port>` once listening, then one event
line each: CONFIG <csv>, PUSHED, SAML <data>, JWT <command> [token], SENT <command> <sessions>,
CLOSED. stderr: one line per frame. stdin commands:

    disconnect              AW_DISCONNECT
    authfail <letter>       AW_MULTI_AUTH_FAILED with that status letter (W A C I M Z B D S G)
    saml <url>              AW_MULTI_ATH, SAML_AUTHNREQUEST_REDIRECT to the url
    jwtchallenge <url>      AW_MULTI_ATH, SAML_JWT_AUTHNREQUEST_REDIRECT (the client answers JWT)
    jwtsave <token>         AW_MULTI_AUTH_JWT_TOKEN, MULTI_AUTH_SERVER_JWT_TOKEN_SAVE
    jwtdelete               AW_MULTI_AUTH_JWT_TOKEN, MULTI_AUTH_JWT_TOKEN_DELETE
"""

import argparse
import asyncio
import errno
import ipaddress
import os
import signal
import socket
import ssl
import struct
import sys
import threading

# ---- Wire values, mirrored from the client ----------------------------------------------------
# VPN_OP_CODE (src/VPNCommon/Enums.cs, table in DESIGN.md): byte 0 of a frame is opcode << 2.
AW_SOCKS5_RESPONSE = OP_Sock5_Data = 1
AW_SOCKS5_FLOW_CLOSE = OP_Sock5_Control_Command = 2
AW_SOCKS5_FLOW_SHUTDOWN = FlowShutdown = 3
AW_SOCKS5_FLOW_CTRL = OP_SOCK_5_Vpn = 4
AW_DISCONNECT = 5
AW_PUSH_COMPLETE = 6
AW_MULTI_ATH = OP_Multi_AuthenticateRequest = 7
AW_MULTI_AUTH_JWT_TOKEN = MultiAuth = 8
AW_MULTI_AUTH_FAILED = 9
AW_PUSH = AW_SAML_CONFIG_REQUEST = 32
# SAML_AUTH_MODE, MULTI_AUTH_STATE, JWT_COMMAND (src/VPNCommon/Enums.cs): one byte each.
SAML_AUTH_CLIENT_MODE = 1
MULTI_AUTH_CONTINUE_REQUEST_END = 2
SAML_AUTHNREQUEST_REDIRECT = 3
SAML_JWT_AUTHNREQUEST_REDIRECT = 4
MULTI_AUTH_CLIENT_JWT_REQ_WITHOUT_TOKEN = 1
MULTI_AUTH_CLIENT_JWT_REQ_WITH_TOKEN = 2
MULTI_AUTH_SERVER_JWT_TOKEN_SAVE = 3
MULTI_AUTH_JWT_TOKEN_DELETE = 4
# FLOW_SHUTDOWN, FLOW_STATE (src/VPNCommon/Enums.cs): 4-byte little-endian words; any other
# shutdown word closes both ways, any flow state word but PAUSE resumes.
SHUT_RD = 0
SHUT_WR = 1
FLOW_STATE_RESUME = 0
FLOW_STATE_PAUSE = 1
# Socks5_Vpn_VERSION_HEAD_LEN (src/Socks5.cs): 4-byte little-endian words from the client; any word
# but PAUSE resumes.
CLIENT_SOCKS5_BYPASS_TUNNEL_PAUSE = 1
CLIENT_SOCKS5_FlOW_CLOSED = 3
# Flow_Closed (src/Flow_Closed.cs): the reason word of AW_SOCKS5_FLOW_CLOSE.
FLOW_CLOSED_BACK_END_DISCONNECTED = 5
# Socks5, Socks5Cmd, Socks5Auth, Socks5Comm (src/Socks5.cs): SOCKS5 bytes.
SOCKS5_VERSION = 5
SOCKS5_IPv4, SOCKS5_DOMAINNAME, SOCKS5_IPv6 = 1, 3, 4
SOCKS5_CMD_CONNECT, SOCKS5_CMD_UDP_ASSOCIATE = 1, 3
SOCKS5_AUTH_NO_AUTHENTICATION_REQUIRED, SOCKS5_AUTH_NO_ACCEPTABLE_METHODS = 0, 255
SOCKS5_COMM_SUCCEEDED = 0
SOCKS5_COMM_SERVER_FAILURE = 1
SOCKS5_COMM_NETWORK_UNREACHABLE = 3
SOCKS5_COMM_HOST_UNREACHABLE = 4   # also SOCKS5_CMD_SPECIFIC_SERVER_DNS_FAILURE
SOCKS5_COMM_CONNECTION_REFUSED = 5
SOCKS5_COMM_TTL_EXPIRED = 6
SOCKS5_COMM_COMMAND_NOT_SUPPORTED = 7
SOCKS5_COMM_ADDRESS_TYPE_NOT_SUPPORTED = 8
# ------------------------------------------------------------------------------------------------

# VpnDownstream reads a frame's body in one read of at most 16384 bytes (TcpConnection), so every
# frame goes out in one TLS write and stays within one TLS record.
MAX_FRAME = 16384
MAX_FLOW_PAYLOAD = MAX_FRAME - 12

OP_NAMES = {1: "SOCKS5_DATA", 2: "FLOW_CLOSE", 3: "FLOW_SHUTDOWN", 4: "FLOW_CTRL", 5: "DISCONNECT",
            6: "PUSH_COMPLETE", 7: "MULTI_AUTH", 8: "JWT", 9: "MULTI_AUTH_FAILED", 32: "CONFIG"}

SESSIONS = set()
ARGS = None


def log(text):
    print("gateway: " + text, file=sys.stderr, flush=True)


def event(text):
    print(text, flush=True)


def frame(opcode, body=b""):
    return struct.pack(">BBH", opcode << 2, 0, len(body)) + body


def word(value):
    return struct.pack("<I", value)


class Flow:
    """One virtual SOCKS5 session inside the tunnel, keyed by the client's flow id."""

    def __init__(self, session, flow_id):
        self.session = session
        self.id = flow_id
        self.state = "AUTH"
        self.kind = None
        self.transport = None
        self.pending = []
        self.seq = 0
        self.client_paused = False
        self.closed = False

    def to_client(self, data):
        for i in range(0, len(data), MAX_FLOW_PAYLOAD):
            self.session.send_flow(AW_SOCKS5_RESPONSE, self.id, data[i:i + MAX_FLOW_PAYLOAD], self.seq)
            self.seq += 1

    def to_destination(self, data):
        if self.state != "CONNECTED":
            self.pending.append(data)
        elif self.kind == "tcp":
            self.transport.write(data)
        else:
            self.transport.sendto(data)

    def update_reading(self):
        if self.kind == "tcp" and self.transport is not None and not self.transport.is_closing():
            if self.client_paused or self.session.write_paused:
                self.transport.pause_reading()
            else:
                self.transport.resume_reading()

    def close(self):
        self.closed = True
        if self.transport is not None:
            self.transport.close()
        if self.session.flows.get(self.id) is self:
            del self.session.flows[self.id]


class TcpDestination(asyncio.Protocol):
    def __init__(self, flow):
        self.flow = flow

    def data_received(self, data):
        self.flow.to_client(data)

    def eof_received(self):
        # The destination finished sending: the client half-closes the app socket (SHUT_WR).
        if not self.flow.closed:
            self.flow.session.send_flow(AW_SOCKS5_FLOW_SHUTDOWN, self.flow.id, word(SHUT_WR))
        return True

    def connection_lost(self, exc):
        if not self.flow.closed:
            self.flow.session.send_flow(AW_SOCKS5_FLOW_CLOSE, self.flow.id,
                                        word(FLOW_CLOSED_BACK_END_DISCONNECTED))
            self.flow.close()

    def pause_writing(self):
        self.flow.session.send_flow(AW_SOCKS5_FLOW_CTRL, self.flow.id, word(FLOW_STATE_PAUSE))

    def resume_writing(self):
        self.flow.session.send_flow(AW_SOCKS5_FLOW_CTRL, self.flow.id, word(FLOW_STATE_RESUME))


class UdpDestination(asyncio.DatagramProtocol):
    def __init__(self, flow):
        self.flow = flow

    def datagram_received(self, data, addr):
        if len(data) > MAX_FLOW_PAYLOAD:
            log("flow=%d dropped a %d-byte datagram from %s (over one frame)" % (self.flow.id, len(data), addr))
            return
        self.flow.to_client(data)

    def error_received(self, exc):
        log("flow=%d udp error %s" % (self.flow.id, exc))


def parse_destination(req):
    """SOCKS5 request `05 CMD 00 ATYP ADDR PORT`; bytes after the port are ignored."""
    atyp = req[3]
    if atyp == SOCKS5_IPv4:
        host, end = str(ipaddress.IPv4Address(req[4:8])), 8
    elif atyp == SOCKS5_IPv6:
        host, end = str(ipaddress.IPv6Address(req[4:20])), 20
    elif atyp == SOCKS5_DOMAINNAME:
        n = req[4]
        host, end = req[5:5 + n].decode("ascii"), 5 + n
    else:
        return None
    port = struct.unpack(">H", req[end:end + 2])[0]
    return host, port


def reply_code(exc):
    if isinstance(exc, socket.gaierror):
        return SOCKS5_COMM_HOST_UNREACHABLE
    if isinstance(exc, ConnectionRefusedError):
        return SOCKS5_COMM_CONNECTION_REFUSED
    if isinstance(exc, (asyncio.TimeoutError, TimeoutError)):
        return SOCKS5_COMM_TTL_EXPIRED
    if isinstance(exc, OSError) and exc.errno == errno.ENETUNREACH:
        return SOCKS5_COMM_NETWORK_UNREACHABLE
    if isinstance(exc, OSError) and exc.errno == errno.EHOSTUNREACH:
        return SOCKS5_COMM_HOST_UNREACHABLE
    return SOCKS5_COMM_SERVER_FAILURE


def socks_reply(rep, bound=None):
    addr, port = bound if bound else ("0.0.0.0", 0)
    ip = ipaddress.ip_address(addr.split("%")[0])
    atyp = SOCKS5_IPv4 if ip.version == 4 else SOCKS5_IPv6
    return bytes([SOCKS5_VERSION, rep, 0, atyp]) + ip.packed + struct.pack(">H", port)


class Session(asyncio.Protocol):
    """One TLS session with a client."""

    def connection_made(self, transport):
        self.transport = transport
        self.buffer = bytearray()
        self.flows = {}
        self.saml = bytearray()
        self.write_paused = False
        cert = transport.get_extra_info("peercert") or {}
        subject = ",".join("%s=%s" % kv for rdn in cert.get("subject", ()) for kv in rdn)
        log("session from %s client cert %s" % (transport.get_extra_info("peername"), subject or "none"))
        SESSIONS.add(self)

    def connection_lost(self, exc):
        SESSIONS.discard(self)
        for flow in list(self.flows.values()):
            flow.close()
        log("session closed %s" % (exc or ""))
        event("CLOSED")

    def pause_writing(self):
        self.write_paused = True
        for flow in self.flows.values():
            flow.update_reading()

    def resume_writing(self):
        self.write_paused = False
        for flow in self.flows.values():
            flow.update_reading()

    # ---- sending ----
    def send(self, opcode, body=b"", note=""):
        if self.transport.is_closing():
            return
        log("-> %s len=%d%s" % (OP_NAMES.get(opcode, opcode), len(body), note))
        self.transport.write(frame(opcode, body))

    def send_flow(self, opcode, flow_id, payload, seq=0):
        self.send(opcode, struct.pack("<ii", flow_id, seq) + payload, " flow=%d" % flow_id)

    # ---- receiving ----
    def data_received(self, data):
        self.buffer += data
        while len(self.buffer) >= 4:
            length = (self.buffer[2] << 8) | self.buffer[3]
            if len(self.buffer) < 4 + length:
                break
            packet = bytes(self.buffer[:4 + length])
            del self.buffer[:4 + length]
            opcode = packet[0] >> 2
            try:
                self.on_frame(opcode, packet)
            except Exception as e:  # a malformed frame is logged, the session goes on
                log("frame %s failed: %r" % (OP_NAMES.get(opcode, opcode), e))

    def on_frame(self, opcode, packet):
        if opcode in (OP_Sock5_Data, OP_Sock5_Control_Command, FlowShutdown, OP_SOCK_5_Vpn):
            flow_id, seq = struct.unpack("<ii", packet[4:12])
            payload = packet[12:]
            log("<- %s len=%d flow=%d seq=%d" % (OP_NAMES[opcode], len(packet) - 4, flow_id, seq))
            self.on_flow_frame(opcode, flow_id, seq, payload)
            return
        log("<- %s len=%d" % (OP_NAMES.get(opcode, opcode), len(packet) - 4))
        if opcode == AW_SAML_CONFIG_REQUEST:
            self.on_config_request(packet[4:].decode("utf-8", "replace"))
        elif opcode == OP_Multi_AuthenticateRequest:
            # [4] mode [5] state [6..7] length, BE16 [8..] data fragment
            state, n = packet[5], struct.unpack(">H", packet[6:8])[0]
            self.saml += packet[8:8 + n]
            if state == MULTI_AUTH_CONTINUE_REQUEST_END:
                event("SAML " + self.saml.decode("ascii", "replace"))
                self.saml = bytearray()
        elif opcode == MultiAuth:
            # [4] command, then [5..6] token length, BE16 and [7..] the token when there is one
            cmd = packet[4]
            token = b""
            if len(packet) > 5:
                n = struct.unpack(">H", packet[5:7])[0]
                token = packet[7:7 + n]
            name = {MULTI_AUTH_CLIENT_JWT_REQ_WITH_TOKEN: "WITH_TOKEN",
                    MULTI_AUTH_CLIENT_JWT_REQ_WITHOUT_TOKEN: "WITHOUT_TOKEN"}.get(cmd, str(cmd))
            event(("JWT %s %s" % (name, token.decode("ascii", "replace"))).rstrip())
        else:
            log("ignored opcode %d" % opcode)

    def on_config_request(self, csv):
        # device_id,protocol_version,on_demand,device_name,socks5_only,device_ip,device_src_port,windows,<os>,0
        log("config request: %s" % csv)
        event("CONFIG " + csv)
        with open(ARGS.push, encoding="utf-8") as f:
            lines = [l.rstrip("\r\n") for l in f]
        # Each line must be "key value": the client throws on a line without a space.
        lines = [l for l in lines if l.strip() and not l.startswith("#")]
        body = b""
        for line in lines:
            data = line.encode("utf-8")
            if body and len(body) + 1 + len(data) > MAX_FRAME - 4:
                self.send(AW_PUSH, body)
                body = b""
            body = body + b"\n" + data if body else data
        if body:
            self.send(AW_PUSH, body)
        self.send(AW_PUSH_COMPLETE)
        event("PUSHED")

    def on_flow_frame(self, opcode, flow_id, seq, payload):
        flow = self.flows.get(flow_id)
        if opcode == OP_Sock5_Data:
            # Sequence 0 is the method selection that starts a flow (AbstractFlow.SendAuthenticate).
            if seq == 0:
                if flow is not None:
                    flow.close()
                flow = Flow(self, flow_id)
                self.flows[flow_id] = flow
                self.on_method_selection(flow, payload)
            elif flow is None:
                log("flow=%d unknown, data dropped" % flow_id)
            elif flow.state == "REQUEST":
                self.on_request(flow, payload)
            else:
                flow.to_destination(payload)
            return
        if flow is None:
            log("flow=%d unknown" % flow_id)
            return
        value = struct.unpack("<I", payload[:4])[0]
        if opcode == OP_Sock5_Control_Command:
            if value == CLIENT_SOCKS5_FlOW_CLOSED:
                flow.close()
            else:
                log("flow=%d control word %d" % (flow_id, value))
        elif opcode == OP_SOCK_5_Vpn:
            # The client asks to stop / resume sending it data on this flow.
            flow.client_paused = value == CLIENT_SOCKS5_BYPASS_TUNNEL_PAUSE
            flow.update_reading()
        elif opcode == FlowShutdown:
            if flow.kind != "tcp" or flow.transport is None:
                return
            if value == SHUT_WR:
                flow.transport.write_eof()
            elif value == SHUT_RD:
                flow.client_paused = True
                flow.update_reading()
            else:
                flow.close()

    def on_method_selection(self, flow, payload):
        # 05 NMETHODS METHODS..., then the app id in ASCII up to the end (CreateSocks5Authenticate)
        n = payload[1]
        methods = payload[2:2 + n]
        app_id = payload[2 + n:].decode("ascii", "replace")
        ok = payload[0] == SOCKS5_VERSION and SOCKS5_AUTH_NO_AUTHENTICATION_REQUIRED in methods
        log("flow=%d app=%s auth %s" % (flow.id, app_id, "ok" if ok else "refused"))
        method = SOCKS5_AUTH_NO_AUTHENTICATION_REQUIRED if ok else SOCKS5_AUTH_NO_ACCEPTABLE_METHODS
        self.send_flow(AW_SOCKS5_RESPONSE, flow.id, bytes([SOCKS5_VERSION, method]))
        flow.state = "REQUEST" if ok else "FAILED"

    def on_request(self, flow, payload):
        cmd = payload[1]
        dest = parse_destination(payload)
        if dest is None:
            return self.fail(flow, SOCKS5_COMM_ADDRESS_TYPE_NOT_SUPPORTED)
        if cmd not in (SOCKS5_CMD_CONNECT, SOCKS5_CMD_UDP_ASSOCIATE):
            return self.fail(flow, SOCKS5_COMM_COMMAND_NOT_SUPPORTED)
        flow.kind = "tcp" if cmd == SOCKS5_CMD_CONNECT else "udp"
        flow.state = "CONNECTING"
        asyncio.ensure_future(self.open_destination(flow, dest))

    def fail(self, flow, rep):
        self.send_flow(AW_SOCKS5_RESPONSE, flow.id, socks_reply(rep))
        flow.state = "FAILED"

    async def open_destination(self, flow, dest):
        host, port = ARGS.map.get(dest, dest)
        log("flow=%d %s to %s:%d%s" % (flow.id, flow.kind, dest[0], dest[1],
                                       "" if (host, port) == dest else " mapped to %s:%d" % (host, port)))
        loop = asyncio.get_running_loop()
        try:
            if flow.kind == "tcp":
                transport, _ = await asyncio.wait_for(
                    loop.create_connection(lambda: TcpDestination(flow), host, port), 10)
            else:
                transport, _ = await loop.create_datagram_endpoint(lambda: UdpDestination(flow),
                                                                   remote_addr=(host, port))
        except Exception as e:
            log("flow=%d connect failed: %r" % (flow.id, e))
            if not flow.closed:
                self.fail(flow, reply_code(e))
            return
        if flow.closed:
            transport.close()
            return
        flow.transport = transport
        flow.state = "CONNECTED"
        bound = transport.get_extra_info("sockname")[:2]
        self.send_flow(AW_SOCKS5_RESPONSE, flow.id, socks_reply(SOCKS5_COMM_SUCCEEDED, bound))
        for data in flow.pending:
            flow.to_destination(data)
        flow.pending = []
        flow.update_reading()


def command(line):
    parts = line.split(None, 1)
    if not parts:
        return
    name, arg = parts[0], (parts[1].strip() if len(parts) > 1 else "")
    if name == "disconnect":
        opcode, body = AW_DISCONNECT, b""
    elif name == "authfail" and len(arg) == 1:
        opcode, body = AW_MULTI_AUTH_FAILED, arg.encode("ascii")
    elif name in ("saml", "jwtchallenge") and arg:
        url = arg.encode("utf-8")
        state = SAML_AUTHNREQUEST_REDIRECT if name == "saml" else SAML_JWT_AUTHNREQUEST_REDIRECT
        opcode, body = AW_MULTI_ATH, struct.pack(">BBH", SAML_AUTH_CLIENT_MODE, state, len(url)) + url
    elif name == "jwtsave" and arg:
        token = arg.encode("utf-8")
        opcode, body = AW_MULTI_AUTH_JWT_TOKEN, struct.pack(">BH", MULTI_AUTH_SERVER_JWT_TOKEN_SAVE, len(token)) + token
    elif name == "jwtdelete":
        opcode, body = AW_MULTI_AUTH_JWT_TOKEN, bytes([MULTI_AUTH_JWT_TOKEN_DELETE])
    else:
        log("unknown command: %s" % line.strip())
        return
    sessions = [s for s in SESSIONS if not s.transport.is_closing()]
    for s in sessions:
        s.send(opcode, body)
    event("SENT %s %d" % (name, len(sessions)))


def read_stdin(loop):
    for line in sys.stdin:
        loop.call_soon_threadsafe(command, line)


def endpoint(text):
    host, port = text.rsplit(":", 1)
    return host.strip("[]"), int(port)


def parse_args():
    p = argparse.ArgumentParser(description="Tunnel gateway stand-in")
    p.add_argument("--port", type=int, default=0, help="loopback port (0: any free port)")
    p.add_argument("--certs", required=True, help="folder with gateway.crt, gateway.key, ca.crt")
    p.add_argument("--push", required=True, help="file of `key value` lines pushed to the client")
    p.add_argument("--map", action="append", default=[], metavar="HOST:PORT=HOST:PORT",
                   help="relay flows for one destination to another")
    args = p.parse_args()
    args.map = dict((endpoint(a), endpoint(b)) for a, b in (m.split("=", 1) for m in args.map))
    return args


async def main():
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(ARGS.certs, "gateway.crt"), os.path.join(ARGS.certs, "gateway.key"))
    ctx.load_verify_locations(os.path.join(ARGS.certs, "ca.crt"))
    ctx.verify_mode = ssl.CERT_REQUIRED
    loop = asyncio.get_running_loop()
    server = await loop.create_server(Session, "127.0.0.1", ARGS.port, ssl=ctx)
    port = server.sockets[0].getsockname()[1]
    try:
        await loop.create_server(Session, "::1", port, ssl=ctx)
    except OSError as e:
        log("no ::1 listener: %s" % e)
    stop = asyncio.Event()
    for sig in (signal.SIGINT, signal.SIGTERM):
        loop.add_signal_handler(sig, stop.set)
    threading.Thread(target=read_stdin, args=(loop,), daemon=True).start()
    event("READY %d" % port)
    await stop.wait()


if __name__ == "__main__":
    ARGS = parse_args()
    asyncio.run(main())
