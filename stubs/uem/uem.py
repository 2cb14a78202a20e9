#!/usr/bin/env python3
"""Stand-in for the management console (UEM) and its messaging service, on loopback HTTPS.

It plays the console's part for TunnelClient: tunnel discovery, the tunnel configuration payload
(device and user-profile sync URLs, ETag / 304 with If-None-Match), the one-time token, the client
certificate metadata (a PKCS#12 from a file, or SCEP), the SCEP URL (answers the PKCS#12), the device
check-in beacon and the messaging long poll (SYNCTUNNEL when told so, else an empty answer).
It plays the console; it does not check the HMAC signatures, it logs the Authorization header.

  uem.py --port N --cert CERT --key KEY [--data DIR] [--p12 FILE --p12-password PW]
         [--scep-p12 FILE] [--poll-wait SECONDS] [--set-file NAME=PATH ...]

DIR holds discovery.json, payload.json (payload-<profile_uuid>.json, when present, for that profile),
metadata-certificate.json and metadata-scep.json. Strings in them may name ${UEM_URL}, ${UEM_HOST},
${UEM_PORT}, ${P12_BASE64}, ${P12_PASSWORD}, ${CHALLENGE} and the --set-file names (the file's text).
It listens on 127.0.0.1 and hands out https://localhost:<port> URLs. Port 0 takes a free port.
Prints "READY <port>" when listening; logs requests to stderr. stdin commands: "sync" (the next
long poll answers SYNCTUNNEL), "certmode certificate|scep" (the metadata handed out; certificate
at first), "quit".
"""
import argparse, base64, hashlib, http.server, json, os, re, secrets, ssl, sys, threading
from urllib.parse import urlsplit, parse_qsl

BEACON_SUCCESS = 1  # D.Status of a successful check-in: VPNCommon.BeaconStatus.SUCCESS


class Console:
    def __init__(self, args):
        self.args, self.lock, self.cond = args, threading.Lock(), threading.Condition()
        self.cert_mode = "certificate"
        self.tokens, self.challenges = set(), set()  # one-time token and SCEP challenge, each good once
        self.pending_sync = 0
        self.vars = {}
        for kv in args.set_file:
            name, path = kv.split("=", 1)
            self.vars[name] = open(path).read()
        p12 = open(args.p12, "rb").read() if args.p12 else b""
        self.vars.update(P12_BASE64=base64.b64encode(p12).decode(), P12_PASSWORD=args.p12_password)
        self.scep_p12 = open(args.scep_p12, "rb").read() if args.scep_p12 else None

    def template(self, name, **extra):
        """A JSON file of the data folder with ${NAME} put in its strings; None when absent."""
        path = os.path.join(self.args.data, name)
        if not os.path.isfile(path):
            return None
        names = dict(self.vars, **extra)
        sub = lambda s: re.sub(r"\$\{(\w+)\}", lambda m: names.get(m.group(1), m.group(0)), s)
        def walk(v):
            if isinstance(v, str):
                return sub(v)
            if isinstance(v, list):
                return [walk(x) for x in v]
            if isinstance(v, dict):
                return {k: walk(x) for k, x in v.items()}
            return v
        with open(path) as f:
            return walk(json.load(f))

    def mint(self, pool):
        value = secrets.token_hex(16)
        with self.lock:
            pool.add(value)
        return value

    def spend(self, pool, values):
        with self.lock:
            for v in values:
                if v in pool:
                    pool.discard(v)
                    return v
        return None

    def command(self, line):
        words = line.split()
        if not words:
            return
        if words[0] == "sync":
            with self.cond:
                self.pending_sync += 1
                self.cond.notify_all()
        elif words[0] == "certmode" and len(words) == 2 and words[1] in ("certificate", "scep"):
            self.cert_mode = words[1]
        elif words[0] == "quit":
            threading.Thread(target=self.server.shutdown).start()
        else:
            print("ERR unknown command: " + line.strip(), flush=True)
            return
        print("OK " + line.strip(), flush=True)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "UemStandIn/1"

    def log_message(self, fmt, *args):
        sys.stderr.write("uem: %s\n" % (fmt % args))

    def log_request(self, code="-", size="-"):
        self.log_message("%s -> %s aw-device-uid=%s Authorization=%s If-None-Match=%r", self.requestline, code,
                         self.headers.get("aw-device-uid"), self.headers.get("Authorization"), self.headers.get("If-None-Match"))

    def answer(self, status, payload=None, ctype="application/json", headers=()):
        data = payload if isinstance(payload, bytes) else (b"" if payload is None else json.dumps(payload, indent=1).encode())
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        if status != 304:
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if status != 304:
            self.wfile.write(data)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, verb):
        c = self.server.console
        url = urlsplit(self.path)
        path, query = url.path.lower().rstrip("/"), parse_qsl(url.query)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        routes = {
            ("GET", "/devicesgateway/devices/tunnel/discovery"): lambda: self.file_answer("discovery.json"),
            ("GET", "/devicesgateway/tunnel-devices/configuration"): lambda: self.payload(dict(query)),
            ("POST", "/deviceservices/tunnel/onetimetoken"): lambda: self.answer(200, {"onetimeToken": c.mint(c.tokens)}),
            ("GET", "/deviceservices/tunnel/certificate"): lambda: self.metadata(query, "certificate"),
            ("GET", "/deviceservices/tunnel/scepmetadata"): lambda: self.metadata(query, c.cert_mode),
            ("GET", "/scep"): lambda: self.scep(),
            ("POST", "/deviceservices/lanvarenbeacon.svc/checkin"): lambda: self.beacon(body),
            ("POST", "/dranerio"): lambda: self.long_poll(body),
        }
        handler = routes.get((verb, path))
        if handler is None:
            return self.answer(404, {"error": "no such endpoint"})
        handler()

    def file_answer(self, name):
        doc = self.server.console.template(name)
        self.answer(200, doc) if doc is not None else self.answer(404, {"error": name + " not in data folder"})

    def payload(self, query):
        """The tunnel configuration of the profile named by profile_uuid, with its ETag."""
        c = self.server.console
        uuid = query.get("profile_uuid", "")
        doc = (c.template("payload-%s.json" % uuid) if re.fullmatch(r"[\w.-]+", uuid) else None) or c.template("payload.json")
        if doc is None:
            return self.answer(404, {"error": "payload.json not in data folder"})
        data = json.dumps(doc, indent=1).encode()
        etag = '"%s"' % hashlib.sha1(data).hexdigest()
        if self.headers.get("If-None-Match", "").strip() == etag:
            return self.answer(304, headers=[("ETag", etag)])
        self.answer(200, data, headers=[("ETag", etag)])

    def metadata(self, query, mode):
        """Certificate metadata for a one-time token the console gave out (spent here)."""
        c = self.server.console
        if not c.spend(c.tokens, [v for _, v in query]):
            return self.answer(400, {"error": "unknown or spent one-time token"})
        extra = {"CHALLENGE": c.mint(c.challenges)} if mode == "scep" else {}
        doc = c.template("metadata-%s.json" % mode, **extra)
        self.answer(200, doc) if doc is not None else self.answer(404, {"error": "no metadata-%s.json" % mode})

    def scep(self):
        """SCEP enrollment: for a challenge the console gave out, the client PKCS#12 (no password)."""
        c = self.server.console
        if c.scep_p12 is None:
            return self.answer(404, {"error": "no PKCS#12 without password given (--scep-p12)"})
        if not c.spend(c.challenges, re.findall(r"challenge=([0-9a-f]+)", self.path)):
            return self.answer(400, {"error": "unknown or spent challenge"})
        self.answer(200, c.scep_p12, ctype="application/x-pkcs12")

    def beacon(self, body):
        try:
            payload = json.loads(body)["payLoad"]
            udid, transaction = payload["DeviceIdentifier"], payload.get("TransactionIdentifier")
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {"error": "bad check-in body"})
        sys.stderr.write("uem: beacon check-in from %s (%s)\n" % (udid, payload.get("Name")))
        self.answer(200, {"D": {"__type": "BeaconResponse", "TransactionIdentifier": transaction,
                                "AgentSenttingPayload": [], "ConsoleMessages": [],
                                "ExecutionRequests": None, "Status": BEACON_SUCCESS}})

    def long_poll(self, body):
        """Messaging: holds the poll until a sync command is queued or poll-wait seconds pass."""
        c = self.server.console
        try:
            origin = json.loads(body).get("OriginUid")
        except ValueError:
            return self.answer(400, {"error": "bad message"})
        with c.cond:
            c.cond.wait_for(lambda: c.pending_sync > 0, timeout=c.args.poll_wait)
            send = c.pending_sync > 0
            if send:
                c.pending_sync -= 1
        sys.stderr.write("uem: messaging poll from %s -> %s\n" % (origin, "SYNCTUNNEL" if send else "empty"))
        self.answer(200, {"Messages": [{"Payload": {"Command": "SYNCTUNNEL"}}] if send else []})


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        try:  # the TLS handshake runs on the connection's own thread
            request = self.tls.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write("uem: TLS handshake with %s failed: %s\n" % (client_address[0], e))
            return
        try:
            super().finish_request(request, client_address)
        finally:
            request.close()


def main():
    ap = argparse.ArgumentParser(description="UEM console and messaging stand-in (loopback HTTPS).")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    ap.add_argument("--data", default=os.path.dirname(os.path.abspath(__file__)))
    ap.add_argument("--p12")
    ap.add_argument("--p12-password", default="")
    ap.add_argument("--scep-p12")
    ap.add_argument("--poll-wait", type=float, default=2.0)
    ap.add_argument("--set-file", action="append", default=[])
    args = ap.parse_args()

    server = Server(("127.0.0.1", args.port), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(args.cert, args.key)
    port = server.server_address[1]
    console = server.console = Console(args)
    console.server = server
    # Mono's TLS matches no IP address in a certificate, so the URLs name localhost.
    console.vars.update(UEM_URL="https://localhost:%d" % port, UEM_HOST="localhost", UEM_PORT=str(port))

    def read_commands():
        for line in sys.stdin:
            console.command(line)
    threading.Thread(target=read_commands, daemon=True).start()
    print("READY %d" % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    server.server_close()


if __name__ == "__main__":
    main()
