#!/usr/bin/env python3
# NORRORIO VPN stub server.
#
# A stand-in for the project's servers and public origins, used for runs and tests on this
# machine only (see /work/shared/hosts.md, section 4). It is not the real service and holds no
# real data: every reply is computed from the requests it receives and from its in-memory state
# (optionally saved to a state directory so issued tokens survive a restart).
#
# One HTTPS listener (TLS 1.2 and 1.3, HTTP/1.1; default 127.0.0.1:443) picks the certificate by
# SNI and routes by the Host header (or SNI when Host is missing). Connections without SNI, such as
# DNS-over-HTTPS to the IP 1.1.1.1, get the default certificate. What it serves:
#   service.example, norrorio.tech        account API under /project/vpn/ and /project/vpn/guest/
#   cabinet.service.example,
#   cabinet.norrorio.tech                 /vpn-login.html?code=... approves a pending sign-in
#   cabinet.example                       a small account-cabinet page
#   updates.example, downloads.example    /vpn/updates/<platform>/<file> from a release folder
#   vpn-service.example                   /project/vpn/telemetry/events
#   www.cloudflare.com, chatgpt.com,
#   claude.ai                             /cdn-cgi/trace
#   www.gstatic.com                       /generate_204
#   speed.cloudflare.com                  /__down?bytes=N
#   antizapret.prostovpn.org              /domains-export.txt (generated, deterministic)
#   1.1.1.1                               /dns-query (RFC 8484, POST or GET)
#   plain TCP on the same port            DNS over TCP, as the VPN node's resolver
#   any host, loopback clients only       /__stub/... test hooks, below
#
# Test hooks (JSON bodies; from 127.0.0.1 only):
#   GET  /__stub/ping, GET /__stub/state  liveness; config, accounts, sessions, sign-ins,
#                                         telemetry received, pending fails, recent requests
#   POST /__stub/fail   {"path", "status", "error"?, "retry_after"?, "count"?, "delay"?, "method"?}
#        the next <count> (default 1) requests to <path> answer <status> {"error": <error>};
#        <path> is a full path ("/project/vpn/telemetry/events") or an account endpoint name
#        ("connect", "login/token") matched under both /project/vpn/ and /project/vpn/guest/
#   POST /__stub/clear-fails
#   POST /__stub/config {"connection_limit", "guest_connection_limit", "expires_in",
#        "pending_beats", "available": {"de": false}, "loc", "trace_ip", "blocklist_count", "dns_a",
#        "dns", "release_dir" (the folder the update host serves; null for none)}
#   POST /__stub/approve {"code", "email"?, "admin"?, "deny"?}  same as opening the login page
#   POST /__stub/reset  forget everything (also the state file)
#
# Python 3.8+ standard library only. Run: python3 stubs/server.py --help
# Usually started through stubs/setup.sh start, which also creates the certificates.

import argparse
import base64
import collections
import hashlib
import html
import http.server
import json
import os
import re
import secrets
import signal
import socket
import socketserver
import ssl
import struct
import sys
import threading
import time
import uuid
from urllib.parse import parse_qs, quote, urlsplit

# ---------------------------------------------------------------------------------------------
# Names and limits taken from the client (hosts.md section 4).

ACCOUNT_HOSTS = {"service.example": "cabinet.service.example", "norrorio.tech": "cabinet.norrorio.tech"}
LOGIN_HOSTS = {cabinet: api for api, cabinet in ACCOUNT_HOSTS.items()}
CABINET_HOSTS = {"cabinet.example"}
UPDATE_HOSTS = {"updates.example", "downloads.example", "vpn-updates.example"}
TELEMETRY_HOSTS = {"vpn-service.example"}
TRACE_HOSTS = {"www.cloudflare.com", "chatgpt.com", "claude.ai", "speed.cloudflare.com"}
GSTATIC_HOSTS = {"www.gstatic.com"}
SPEED_HOSTS = {"speed.cloudflare.com"}
BLOCKLIST_HOSTS = {"antizapret.prostovpn.org"}
DOH_HOSTS = {"1.1.1.1", "cloudflare-dns.com", "one.one.one.one"}

API_BASE = "/project/vpn/"
GUEST_OPS = {"start", "me", "servers", "connect", "heartbeat", "disconnect"}
FULL_OPS = {"login/start", "login/token", "me", "servers", "connect", "heartbeat", "disconnect"}
PROTOCOL = "vless-reality-xhttp"
GUEST_SPEED_BPS = 1_000_000
ACCOUNT_REPLY_LIMIT = 65_536 - 1      # the client rejects more than 65,536 bytes
TELEMETRY_BODY_LIMIT = 32 * 1024
REQUEST_BODY_LIMIT = 1 << 20
SPEED_MAX_BYTES = 256 << 20
DEVICE_CODE_LIFETIME = 600
LEASE_GRACE = 15                        # seconds a session outlives its lease
TOKEN_RE = re.compile(r"\A[A-Za-z0-9_-]{43}\Z")
TELEMETRY_TOKEN_RE = re.compile(r"\A(?:axm|norrorio)[vg]_[A-Za-z0-9_-]{43}\Z")
SAFE_NAME_RE = re.compile(r"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\Z")

# Countries offered by the stub: id, display name, camouflage name put in the link's sni.
COUNTRIES = [
    ("de", "Германия", "www.cloudflare.com"),
    ("nl", "Нидерланды", "www.cloudflare.com"),
]

# Route catalogue sent with GET servers?routing=1; every entry passes RouteCatalog.Checked
# (VpnCore.cs) and the guard range passes FirewallGuard.Valid (/8 or narrower).
ROUTING = {
    "version": 1,
    "proxy": ["domain:chatgpt.com", "domain:claude.ai", "domain:openai.com"],
    "direct": ["domain:service.example", "domain:updates.example", "domain:vpn-service.example"],
    "proxy_ip": [],
    "direct_ip": ["10.0.0.0/8", "192.168.0.0/16"],
    "guard_ip": ["198.18.0.0/15"],
    "direct_apps": [],
}

COLO = {"NL": "AMS", "DE": "FRA", "FI": "HEL", "GB": "LHR", "US": "IAD", "RU": "DME", "FR": "CDG"}

DEFAULT_CONFIG = {
    "loc": "NL",                  # loc= in /cdn-cgi/trace
    "trace_ip": None,             # ip= in /cdn-cgi/trace; None means the client's address
    "connection_limit": 5,        # sessions per full account (admins are unlimited)
    "guest_connection_limit": 1,  # sessions per guest; a new guest connect supersedes the oldest
    "expires_in": 60,             # heartbeat lease, 1..180
    "pending_beats": 0,           # first N heartbeats of a session answer state "pending", no links
    "available": {},              # {"de": false} marks a country unavailable
    "blocklist_count": 1500,      # domains in domains-export.txt
    "dns_a": "127.0.0.1",         # address in DoH A answers
    "dns": None,                  # {"address", "plain", "filter"}: the node resolver in heartbeat profiles
}


def b64url(raw):
    return base64.urlsafe_b64encode(raw).rstrip(b"=").decode("ascii")


def new_token(prefix):
    return prefix + b64url(secrets.token_bytes(32))  # 32 bytes -> exactly 43 characters


def digest(*parts):
    return hashlib.sha256("\x1f".join(str(p) for p in parts).encode("utf-8")).hexdigest()


def is_int(value):
    return isinstance(value, int) and not isinstance(value, bool)


# ---------------------------------------------------------------------------------------------
# Generated blocked-domain list (BlockedSites.cs: 1,000-300,000 distinct valid domains).

SYLLABLES = ["ba", "ce", "di", "fo", "gu", "ka", "le", "mi", "no", "pu", "ra", "se", "ti", "vo",
             "za", "be", "ko", "lu", "ma", "ne", "ri", "so", "tu", "ve", "zo", "xa"]
TLDS = ["ru", "com", "net", "org", "info", "io", "su", "me", "tv", "online", "site", "org.ru"]


def stem(index):
    # Bijective base-26 numbering over syllables, offset so every stem has at least 3 syllables;
    # distinct indices give distinct stems, so the list has no duplicates by construction.
    n = index + len(SYLLABLES) ** 2 + len(SYLLABLES) + 1
    out = []
    while n > 0:
        n -= 1
        out.append(SYLLABLES[n % len(SYLLABLES)])
        n //= len(SYLLABLES)
    return "".join(reversed(out))


def blocklist_text(count):
    # Distinct stems make distinct domains; a few lines use the forms the client also accepts
    # ("www." subdomains, "*." wildcards, a trailing root dot, hyphenated labels).
    lines = ["# NORRORIO VPN stub: generated blocked-domain list for local tests",
             "# count=%d" % count, ""]
    for i in range(count):
        label = stem(i)
        if i % 5 == 3:
            label = label[:2] + "-" + label[2:]
        domain = label + "." + TLDS[i % len(TLDS)]
        if i % 9 == 4:
            domain = "www." + domain
        elif i % 13 == 7:
            domain = "*." + domain
        elif i % 17 == 11:
            domain = domain + "."
        lines.append(domain)
    return ("\n".join(lines) + "\n").encode("utf-8")


# ---------------------------------------------------------------------------------------------
# DNS over HTTPS (TunnelResolver.cs Matches/Positive: same ID, QR=1, TC=0, RCODE=0, QDCOUNT=1,
# ANCOUNT>=1, question echoed byte for byte).

def dns_reply(query, a_address):
    if len(query) < 12:
        return None
    ident, flags, qdcount, _an, _ns, _ar = struct.unpack(">HHHHHH", query[:12])
    if flags & 0x8000:
        return None                               # a response, not a query
    opcode = (flags >> 11) & 0x0F
    pos = 12
    qname = []
    question = b""
    qtype = qclass = 0
    if qdcount >= 1:
        while True:
            if pos >= len(query):
                return None
            length = query[pos]
            if length == 0:
                pos += 1
                break
            if length & 0xC0 or pos + 1 + length > len(query):
                return None                       # no compression in a question we echo
            qname.append(query[pos + 1:pos + 1 + length])
            pos += 1 + length
        if pos + 4 > len(query):
            return None
        qtype, qclass = struct.unpack(">HH", query[pos:pos + 4])
        pos += 4
        question = query[12:pos]
    rcode = 0
    answers = b""
    ancount = 0
    if opcode != 0:
        rcode = 4                                 # NOTIMP
    elif qdcount != 1:
        rcode = 1                                 # FORMERR
    elif qtype in (1, 255) and qclass in (1, 255):
        answers = struct.pack(">HHHIH", 0xC00C, 1, 1, 60, 4) + socket.inet_aton(a_address)
        ancount = 1
    # Other types (AAAA, MX, ...) get NOERROR with no answers.
    out_flags = 0x8000 | (opcode << 11) | (flags & 0x0100) | 0x0080 | rcode
    header = struct.pack(">HHHHHH", ident, out_flags, 1 if question else 0, ancount, 0, 0)
    return header + question + answers


# ---------------------------------------------------------------------------------------------
# State

class StubState:
    def __init__(self, state_dir, node_host, node_port, release_dir, loc):
        self.lock = threading.RLock()
        self.state_dir = state_dir
        self.node_host = node_host
        self.node_port = node_port
        self.release_dir = release_dir
        self.config = json.loads(json.dumps(DEFAULT_CONFIG))
        if loc:
            self.config["loc"] = loc
        self.accounts = {}        # account id -> {"kind", "email", "admin", "name"}
        self.tokens = {}          # access token -> account id
        self.guests = {}          # sha256(installation secret) -> access token
        self.generation = int(time.time())
        self.devices = {}         # device code -> pending sign-in
        self.sessions = {}        # generation -> session
        self.telemetry = {}       # stream id -> {"batches", "events", "ack_seq"}
        self.events = collections.deque(maxlen=200)
        self.fails = []
        self.requests = collections.deque(maxlen=300)
        self.started = time.time()
        self._blocklist = (None, b"")
        self.load()

    # persistence ---------------------------------------------------------------------------
    def _file(self):
        return os.path.join(self.state_dir, "state.json") if self.state_dir else None

    def load(self):
        path = self._file()
        if not path or not os.path.exists(path):
            return
        try:
            with open(path, "r", encoding="utf-8") as handle:
                saved = json.load(handle)
            self.accounts = dict(saved.get("accounts", {}))
            self.tokens = dict(saved.get("tokens", {}))
            self.guests = dict(saved.get("guests", {}))
            self.generation = max(self.generation, int(saved.get("generation", 0)))
        except (OSError, ValueError, TypeError) as error:
            log("state: ignoring unreadable %s: %s" % (path, error))

    def save(self):
        path = self._file()
        if not path:
            return
        os.makedirs(self.state_dir, exist_ok=True)
        temp = path + ".%d.tmp" % os.getpid()
        with open(temp, "w", encoding="utf-8") as handle:
            json.dump({"accounts": self.accounts, "tokens": self.tokens, "guests": self.guests,
                       "generation": self.generation}, handle)
        os.chmod(temp, 0o600)
        os.replace(temp, path)

    def reset(self):
        with self.lock:
            self.config = json.loads(json.dumps(DEFAULT_CONFIG))
            self.accounts.clear()
            self.tokens.clear()
            self.guests.clear()
            self.devices.clear()
            self.sessions.clear()
            self.telemetry.clear()
            self.events.clear()
            self.fails.clear()
            self.requests.clear()
            self.save()

    # accounts -------------------------------------------------------------------------------
    def account_for(self, token):
        with self.lock:
            account_id = self.tokens.get(token)
            return (account_id, self.accounts.get(account_id)) if account_id else (None, None)

    def guest_start(self, secret, name):
        with self.lock:
            key = digest("guest", secret)
            token = self.guests.get(key)
            if token is None or token not in self.tokens:
                token = new_token("axmg_")
                account_id = "guest:" + key[:16]
                self.accounts[account_id] = {"kind": "guest", "email": None, "admin": False, "name": name}
                self.tokens[token] = account_id
                self.guests[key] = token
                self.save()
            return token

    def login_start(self, name, api_host):
        with self.lock:
            self._purge_devices()
            device_code = b64url(secrets.token_bytes(32))
            alphabet = "BCDFGHJKLMNPQRSTVWXZ"
            user_code = "".join(secrets.choice(alphabet) for _ in range(8))
            user_code = user_code[:4] + "-" + user_code[4:]
            self.devices[device_code] = {"user_code": user_code, "name": name, "api_host": api_host,
                                         "created": time.time(), "status": "pending", "email": None,
                                         "admin": False}
            return device_code, user_code

    def _purge_devices(self):
        now = time.time()
        for code in [c for c, d in self.devices.items() if now - d["created"] > DEVICE_CODE_LIFETIME + 300]:
            del self.devices[code]

    def approve(self, user_code, email, admin, deny):
        with self.lock:
            for device in self.devices.values():
                if device["user_code"] == user_code:
                    if device["status"] != "pending":
                        return device, "already " + device["status"]
                    if time.time() - device["created"] > DEVICE_CODE_LIFETIME:
                        return device, "expired"
                    if deny:
                        device["status"] = "denied"
                        return device, "denied"
                    slug = re.sub(r"[^a-z0-9]+", "-", (device["name"] or "device").lower()).strip("-") or "device"
                    domain = device["api_host"]
                    device["email"] = email or "%s@%s" % (slug, domain)
                    device["admin"] = admin
                    device["status"] = "approved"
                    return device, "approved"
            return None, "unknown"

    def login_token(self, device_code):
        with self.lock:
            device = self.devices.get(device_code)
            if device is None:
                return 400, {"error": "invalid_grant"}
            if time.time() - device["created"] > DEVICE_CODE_LIFETIME:
                return 400, {"error": "expired_token"}
            if device["status"] == "pending":
                return 202, {"error": "authorization_pending"}
            if device["status"] == "denied":
                return 403, {"error": "access_denied"}
            if device["status"] == "consumed":
                return 400, {"error": "invalid_grant"}
            account_id = "user:" + device["email"].lower()
            account = self.accounts.setdefault(account_id, {"kind": "full", "email": device["email"],
                                                            "admin": False, "name": device["name"]})
            account["admin"] = bool(account.get("admin") or device["admin"])
            token = new_token("axmv_")
            self.tokens[token] = account_id
            device["status"] = "consumed"
            self.save()
            return 200, {"access_token": token, "token_type": "Bearer", "email": account["email"]}

    # sessions -------------------------------------------------------------------------------
    def _purge_sessions(self):
        now = time.time()
        for generation in [g for g, s in self.sessions.items() if s["expires_at"] < now]:
            del self.sessions[generation]

    def connect(self, account_id, account, manual):
        with self.lock:
            self._purge_sessions()
            mine = sorted((s for s in self.sessions.values() if s["account"] == account_id),
                          key=lambda s: s["generation"])
            if account["kind"] == "guest":
                limit = max(1, int(self.config["guest_connection_limit"]))
                while len(mine) >= limit:          # one installation: the newest connect wins
                    del self.sessions[mine.pop(0)["generation"]]
            elif not account.get("admin"):
                if len(mine) >= int(self.config["connection_limit"]):
                    return 409, {"error": "connection_limit"}
            self.generation += 1
            lease = int(self.config["expires_in"])
            self.sessions[self.generation] = {"generation": self.generation, "account": account_id,
                                              "created": time.time(), "beats": 0, "manual": manual,
                                              "expires_at": time.time() + lease + LEASE_GRACE}
            self.save()
            return 200, {"generation": self.generation}

    def heartbeat(self, account_id, generation):
        with self.lock:
            self._purge_sessions()
            session = self.sessions.get(generation)
            if session is None or session["account"] != account_id:
                return None
            lease = int(self.config["expires_in"])
            session["beats"] += 1
            session["expires_at"] = time.time() + lease + LEASE_GRACE
            return session, lease, session["beats"] <= int(self.config["pending_beats"])

    def disconnect(self, account_id, generation):
        with self.lock:
            session = self.sessions.get(generation)
            if session is not None and session["account"] == account_id:
                del self.sessions[generation]
                return True
            return False

    # servers --------------------------------------------------------------------------------
    def available(self, country_id):
        value = self.config["available"].get(country_id, True)
        return bool(value)

    def node(self):
        host = self.node_host
        return ("[%s]" % host if ":" in host else host), self.node_port

    def pbk(self, country_id):
        return b64url(hashlib.sha256(("pbk:" + country_id).encode()).digest())

    def revision(self, country_id, name):
        host, port = self.node()
        return digest(country_id, name, host, port, self.pbk(country_id))[:16]

    def link(self, account_id, country_id, name, sni, transport):
        host, port = self.node()
        user = uuid.uuid5(uuid.NAMESPACE_URL, "norrorio-stub:%s:%s" % (account_id, country_id))
        query = "security=reality&type=xhttp" if transport == "xhttp" else \
            "security=reality&type=tcp&flow=xtls-rprx-vision"
        return "vless://%s@%s:%d?%s&pbk=%s&sni=%s#%s" % (
            user, host, port, query, self.pbk(country_id), sni, quote(name, safe=""))

    def blocklist(self):
        with self.lock:
            count = int(self.config["blocklist_count"])
            if self._blocklist[0] != count:
                self._blocklist = (count, blocklist_text(count))
            return self._blocklist[1]


def log(message):
    sys.stderr.write("%s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), message))
    sys.stderr.flush()


# ---------------------------------------------------------------------------------------------
# TLS: default certificate plus optional per-name certificates chosen by SNI.

class Certificates:
    def __init__(self, cert_dir):
        self.cert_dir = cert_dir
        self.default = self._context(os.path.join(cert_dir, "server.crt"), os.path.join(cert_dir, "server.key"))
        self.by_name = {}
        sni_dir = os.path.join(cert_dir, "sni")
        if os.path.isdir(sni_dir):
            for entry in sorted(os.listdir(sni_dir)):
                if entry.endswith(".crt"):
                    name = entry[:-4].lower()
                    key = os.path.join(sni_dir, name + ".key")
                    if os.path.exists(key):
                        self.by_name[name] = self._context(os.path.join(sni_dir, entry), key)
        self.default.sni_callback = self._choose

    @staticmethod
    def _context(cert, key):
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.minimum_version = ssl.TLSVersion.TLSv1_2
        context.load_cert_chain(cert, key)
        context.set_alpn_protocols(["http/1.1"])
        context.options |= ssl.OP_NO_COMPRESSION
        return context

    def _choose(self, sock, server_name, _context):
        # Remember the SNI for routing; switch certificate when a per-name one exists.
        try:
            sock.stub_sni = server_name.lower().rstrip(".") if server_name else None
        except AttributeError:
            pass
        if server_name:
            specific = self.by_name.get(server_name.lower().rstrip("."))
            if specific is not None:
                sock.context = specific
        return None

    def wrap(self, raw):
        return self.default.wrap_socket(raw, server_side=True)


class StubServer(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True
    request_queue_size = 128

    def __init__(self, address, handler, certificates, state, quiet):
        if ":" in address[0]:
            self.address_family = socket.AF_INET6
        self.certificates = certificates
        self.state = state
        self.quiet = quiet
        super().__init__(address, handler)

    def finish_request(self, request, client_address):
        # The TLS handshake runs here, on the connection's own thread.
        request.settimeout(20)
        try:
            # The node also answers DNS over TCP (RFC 7766), which the core relays to it when the
            # client asks the profile's resolver; a TLS connection starts with 0x16.
            first = request.recv(1, socket.MSG_PEEK)
            if first and first != b"\x16":
                return self.dns_over_tcp(request)
            connection = self.certificates.wrap(request)
        except (ssl.SSLError, OSError) as error:
            if not self.quiet:
                log("%s tls handshake failed: %s" % (client_address[0], error))
            try:
                request.close()
            except OSError:
                pass
            return
        try:
            self.RequestHandlerClass(connection, client_address, self)
        finally:
            try:
                connection.close()
            except OSError:
                pass

    def dns_over_tcp(self, request):
        try:
            while True:
                head = request.recv(2, socket.MSG_WAITALL)
                if len(head) < 2:
                    return
                query = request.recv(struct.unpack(">H", head)[0], socket.MSG_WAITALL)
                answer = dns_reply(query, self.state.config["dns_a"])
                if answer is None:
                    return
                if not self.quiet:
                    log("dns over tcp: %d-byte query answered" % len(query))
                request.sendall(struct.pack(">H", len(answer)) + answer)
        except OSError:
            pass
        finally:
            request.close()

    def handle_error(self, request, client_address):
        error = sys.exc_info()[1]
        if isinstance(error, (ConnectionError, ssl.SSLError, socket.timeout, TimeoutError)):
            return
        super().handle_error(request, client_address)


# ---------------------------------------------------------------------------------------------
# HTTP handler

class Reply(Exception):
    def __init__(self, status, payload, headers=None):
        super().__init__(status)
        self.status = status
        self.payload = payload
        self.headers = headers or {}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "norrorio-stub/1"
    sys_version = ""
    timeout = 120

    # plumbing -------------------------------------------------------------------------------
    def log_message(self, fmt, *args):
        pass

    def version_string(self):
        return self.server_version

    def do_GET(self):
        self.dispatch()

    do_POST = do_HEAD = do_PUT = do_DELETE = do_PATCH = do_OPTIONS = do_GET

    @property
    def state(self):
        return self.server.state

    def client_ip(self):
        ip = self.client_address[0]
        return ip[7:] if ip.startswith("::ffff:") else ip

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = bytearray()
            while True:
                size_line = self.rfile.readline(1024)
                if not size_line:
                    raise Reply(400, {"error": "bad_chunk"})
                size = int(size_line.split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline(1024) not in (b"\r\n", b"\n", b""):
                        pass
                    return bytes(data)
                if len(data) + size > REQUEST_BODY_LIMIT:
                    self.close_connection = True
                    raise Reply(413, {"error": "too_large"})
                data += self.rfile.read(size)
                self.rfile.readline(1024)
        length = self.headers.get("Content-Length")
        if not length:
            return b""
        try:
            length = int(length)
        except ValueError:
            self.close_connection = True
            raise Reply(400, {"error": "bad_length"})
        if length < 0 or length > REQUEST_BODY_LIMIT:
            self.close_connection = True
            raise Reply(413, {"error": "too_large"})
        return self.rfile.read(length)

    def send(self, status, body=b"", content_type="application/json; charset=utf-8", headers=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        elif isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        if status != 204 and status != 304:
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
        else:
            body = b""
        self.send_header("Cache-Control", "no-store")
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        if self.close_connection:
            self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD" and body:
            self.wfile.write(body)
        self.status_sent = status

    def send_stream(self, status, length, chunks, content_type, headers=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(length))
        self.send_header("Cache-Control", "no-store")
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.status_sent = status
        if self.command == "HEAD":
            return
        for chunk in chunks:
            self.wfile.write(chunk)

    def json_body(self, raw):
        if not raw:
            raise Reply(400, {"error": "invalid_request"})
        try:
            value = json.loads(raw.decode("utf-8"))
        except (UnicodeDecodeError, ValueError):
            raise Reply(400, {"error": "invalid_json"})
        if not isinstance(value, dict):
            raise Reply(400, {"error": "invalid_request"})
        return value

    def bearer(self):
        value = self.headers.get("Authorization") or ""
        if value[:7].lower() == "bearer ":
            return value[7:].strip()
        return None

    def require(self, method):
        if self.command != method and not (method == "GET" and self.command == "HEAD"):
            raise Reply(405, {"error": "method_not_allowed"}, {"Allow": method})

    # dispatch -------------------------------------------------------------------------------
    def dispatch(self):
        self.status_sent = None
        started = time.time()
        split = urlsplit(self.path)
        path, query = split.path or "/", parse_qs(split.query, keep_blank_values=True)
        host_header = (self.headers.get("Host") or "").strip().lower()
        if host_header.startswith("["):
            host = host_header[1:].split("]", 1)[0]
        else:
            host = host_header.rsplit(":", 1)[0] if host_header.count(":") == 1 else host_header
        host = host.rstrip(".")
        sni = getattr(self.connection, "stub_sni", None)
        host = host or sni or ""
        try:
            body = self.read_body()
            if sni and host != sni and not path.startswith("/__stub/"):
                raise Reply(421, {"error": "misdirected_request"})
            if path.startswith("/__stub/"):
                self.control(path, body)
            else:
                self.apply_fail(path)
                self.route(host, path, query, body)
        except Reply as reply:
            payload = reply.payload
            content_type = "application/json; charset=utf-8"
            if isinstance(payload, str):
                content_type = "text/plain; charset=utf-8"
            self.send(reply.status, payload, content_type, reply.headers)
        except (ConnectionError, ssl.SSLError, socket.timeout, TimeoutError):
            self.close_connection = True
        except Exception as error:  # a stub bug must not kill the connection thread silently
            log("error %s %s%s: %r" % (self.command, host, path, error))
            if self.status_sent is None:
                self.close_connection = True
                self.send(500, {"error": "stub_internal_error"})
        finally:
            entry = {"t": round(started, 3), "client": self.client_ip(), "method": self.command,
                     "host": host, "path": path, "status": self.status_sent}
            with self.state.lock:
                self.state.requests.append(entry)
            if not self.server.quiet:
                log("%s %s https://%s%s -> %s (%.0f ms)" % (self.client_ip(), self.command, host, path,
                                                            self.status_sent, (time.time() - started) * 1000))

    def route(self, host, path, query, body):
        if host in ACCOUNT_HOSTS:
            return self.account(host, path, query, body)
        if host in LOGIN_HOSTS:
            return self.login_page(host, path, query)
        if host in CABINET_HOSTS:
            return self.cabinet(host, path)
        if host in UPDATE_HOSTS:
            return self.updates(path)
        if host in TELEMETRY_HOSTS and path == API_BASE + "telemetry/events":
            return self.telemetry_events(body)
        if host in TRACE_HOSTS and path == "/cdn-cgi/trace":
            self.require("GET")
            return self.trace(host)
        if host in GSTATIC_HOSTS and path == "/generate_204":
            self.require("GET")
            return self.send(204)
        if host in SPEED_HOSTS and path == "/__down":
            self.require("GET")
            return self.speed(query)
        if host in BLOCKLIST_HOSTS and path == "/domains-export.txt":
            self.require("GET")
            return self.send(200, self.state.blocklist(), "text/plain; charset=utf-8")
        if host in DOH_HOSTS and path == "/dns-query":
            return self.doh(query, body)
        raise Reply(404, "not found: https://%s%s\n" % (host, path))

    # test hooks -----------------------------------------------------------------------------
    def apply_fail(self, path):
        state = self.state
        with state.lock:
            for index, fail in enumerate(state.fails):
                if fail["method"] and fail["method"] != self.command:
                    continue
                target = fail["path"]
                if target.startswith("/"):
                    hit = path == target
                else:
                    hit = path in (API_BASE + target, API_BASE + "guest/" + target)
                if not hit:
                    continue
                fail["count"] -= 1
                if fail["count"] <= 0:
                    del state.fails[index]
                break
            else:
                return
        if fail["delay"]:
            time.sleep(fail["delay"])
        headers = {}
        if fail["retry_after"] is not None:
            headers["Retry-After"] = str(fail["retry_after"])
        payload = {"error": fail["error"]} if fail["error"] else {}
        if fail["status"] == 204:
            payload = b""
        raise Reply(fail["status"], payload, headers)

    def control(self, path, body):
        ip = self.client_ip()
        if ip not in ("127.0.0.1", "::1") and not ip.startswith("127."):
            raise Reply(403, {"error": "loopback_only"})
        state = self.state
        if path == "/__stub/ping":
            return self.send(200, {"ok": True, "pid": os.getpid()})
        if path == "/__stub/state":
            self.require("GET")
            with state.lock:
                state._purge_sessions()
                now = time.time()
                snapshot = {
                    "uptime": round(now - state.started, 1),
                    "node": "%s:%d" % state.node(),
                    "release_dir": state.release_dir,
                    "config": state.config,
                    "accounts": [dict(a, id=i, tokens=sum(1 for v in state.tokens.values() if v == i))
                                 for i, a in state.accounts.items()],
                    "sessions": [{"generation": s["generation"], "account": s["account"], "beats": s["beats"],
                                  "expires_in": round(s["expires_at"] - now, 1)}
                                 for s in state.sessions.values()],
                    "devices": [{"user_code": d["user_code"], "status": d["status"], "email": d["email"],
                                 "age": round(now - d["created"], 1)} for d in state.devices.values()],
                    "telemetry": state.telemetry,
                    "telemetry_events": list(state.events),
                    "fails": state.fails,
                    "requests": list(state.requests),
                }
            return self.send(200, snapshot)
        self.require("POST")
        data = self.json_body(body) if body else {}
        if path == "/__stub/reset":
            state.reset()
            return self.send(200, {"ok": True})
        if path == "/__stub/fail":
            target = data.get("path")
            status = data.get("status")
            if not isinstance(target, str) or not target or not is_int(status) or not 200 <= status <= 599:
                raise Reply(400, {"error": "need path (string) and status (200-599)"})
            fail = {"path": target, "status": status,
                    "error": data.get("error") if isinstance(data.get("error"), str) else None,
                    "count": data.get("count") if is_int(data.get("count")) and data.get("count") > 0 else 1,
                    "retry_after": data.get("retry_after") if is_int(data.get("retry_after")) else None,
                    "delay": float(data.get("delay") or 0) if isinstance(data.get("delay"), (int, float)) else 0.0,
                    "method": data.get("method").upper() if isinstance(data.get("method"), str) else None}
            if fail["delay"] > 120:
                raise Reply(400, {"error": "delay at most 120 s"})
            with state.lock:
                if data.get("clear"):
                    state.fails.clear()
                state.fails.append(fail)
                pending = list(state.fails)
            return self.send(200, {"ok": True, "fails": pending})
        if path == "/__stub/clear-fails":
            with state.lock:
                state.fails.clear()
            return self.send(200, {"ok": True})
        if path == "/__stub/config":
            with state.lock:
                self.apply_config(data)
                return self.send(200, {"ok": True, "config": state.config})
        if path == "/__stub/approve":
            code = data.get("code")
            if not isinstance(code, str):
                raise Reply(400, {"error": "need code"})
            device, outcome = state.approve(code.upper(), data.get("email"), bool(data.get("admin")),
                                            bool(data.get("deny")))
            return self.send(200 if device else 404, {"ok": device is not None, "outcome": outcome})
        raise Reply(404, {"error": "unknown_hook"})

    def apply_config(self, data):
        config = self.state.config
        checks = {
            "loc": lambda v: isinstance(v, str) and re.fullmatch(r"[A-Za-z]{2}", v),
            "trace_ip": lambda v: v is None or isinstance(v, str),
            "connection_limit": lambda v: is_int(v) and v >= 0,
            "guest_connection_limit": lambda v: is_int(v) and v >= 1,
            "expires_in": lambda v: is_int(v),
            "pending_beats": lambda v: is_int(v) and v >= 0,
            "available": lambda v: isinstance(v, dict),
            "blocklist_count": lambda v: is_int(v) and 0 <= v <= 400000,
            "dns_a": lambda v: isinstance(v, str) and re.fullmatch(r"\d{1,3}(\.\d{1,3}){3}", v),
            "dns": lambda v: v is None or isinstance(v, dict),
            "release_dir": lambda v: v is None or isinstance(v, str) and os.path.isdir(v),
        }
        for key, value in data.items():
            if key not in checks or not checks[key](value):
                raise Reply(400, {"error": "bad config key or value: %s" % key})
        for key, value in data.items():
            if key == "loc":
                value = value.upper()
            if key == "release_dir":
                self.state.release_dir = value and os.path.abspath(value)
                continue
            if key == "available":
                merged = dict(config["available"])
                merged.update({str(k): bool(v) for k, v in value.items()})
                value = merged
            config[key] = value

    # account API ----------------------------------------------------------------------------
    def account_reply(self, status, payload):
        raw = json.dumps(payload, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        if len(raw) > ACCOUNT_REPLY_LIMIT:
            raise Reply(500, {"error": "reply_too_large"})
        self.send(status, raw)

    def account(self, host, path, query, body):
        if not path.startswith(API_BASE):
            raise Reply(404, {"error": "not_found"})
        op = path[len(API_BASE):]
        guest_route = op.startswith("guest/")
        if guest_route:
            op = op[len("guest/"):]
            if op not in GUEST_OPS:
                raise Reply(404, {"error": "not_found"})
        elif op not in FULL_OPS:
            raise Reply(404, {"error": "not_found"})

        if op == "start":
            self.require("POST")
            data = self.json_body(body)
            secret = data.get("installation_secret")
            if not isinstance(secret, str) or not TOKEN_RE.match(secret) or data.get("platform") != "windows":
                raise Reply(400, {"error": "invalid_request"})
            name = data.get("name") if isinstance(data.get("name"), str) else ""
            token = self.state.guest_start(secret, name[:120])
            return self.account_reply(200, {"access_token": token, "guest": True,
                                            "speed_limit_bps": GUEST_SPEED_BPS})
        if op == "login/start":
            self.require("POST")
            data = self.json_body(body)
            if data.get("platform") != "windows":
                raise Reply(400, {"error": "invalid_request"})
            name = data.get("name") if isinstance(data.get("name"), str) else ""
            device_code, user_code = self.state.login_start(name[:120], host)
            cabinet = ACCOUNT_HOSTS[host]
            return self.account_reply(200, {
                "device_code": device_code,
                "user_code": user_code,
                "verification_uri": "https://%s/vpn-login.html" % cabinet,
                "verification_uri_complete": "https://%s/vpn-login.html?code=%s" % (cabinet, user_code),
                "expires_in": DEVICE_CODE_LIFETIME,
                "interval": 5,
            })
        if op == "login/token":
            self.require("POST")
            data = self.json_body(body)
            if not isinstance(data.get("device_code"), str):
                raise Reply(400, {"error": "invalid_request"})
            status, payload = self.state.login_token(data["device_code"])
            return self.account_reply(status, payload)

        token = self.bearer()
        account_id, account = self.state.account_for(token) if token else (None, None)
        if account is None:
            raise Reply(401, {"error": "invalid_token"}, {"WWW-Authenticate": 'Bearer error="invalid_token"'})
        guest = account["kind"] == "guest"
        if guest != guest_route:
            raise Reply(403, {"error": "wrong_route"})

        if op == "me":
            self.require("GET")
            if guest:
                return self.account_reply(200, {"guest": True, "speed_limit_bps": GUEST_SPEED_BPS})
            me = {"email": account["email"], "admin": bool(account.get("admin"))}
            if not account.get("admin"):
                me["connection_limit"] = int(self.state.config["connection_limit"])
            return self.account_reply(200, me)
        if op == "servers":
            self.require("GET")
            return self.servers(query, guest)
        if op == "connect":
            self.require("POST")
            data = self.json_body(body or b"{}")
            status, payload = self.state.connect(account_id, account, data.get("manual") is True)
            return self.account_reply(status, payload)
        if op == "heartbeat":
            self.require("POST")
            data = self.json_body(body)
            generation = data.get("generation")
            if not is_int(generation) or generation <= 0:
                raise Reply(400, {"error": "invalid_generation"})
            return self.heartbeat(account_id, account, generation, data.get("transports") is True,
                                  data.get("dns") is True)
        if op == "disconnect":
            self.require("POST")
            data = self.json_body(body)
            generation = data.get("generation")
            released = is_int(generation) and self.state.disconnect(account_id, generation)
            return self.account_reply(200, {"ok": True, "released": bool(released)})
        raise Reply(404, {"error": "not_found"})

    def servers(self, query, guest):
        flag = lambda name: query.get(name, [""])[0] == "1"
        state = self.state
        host, port = state.node()
        items = []
        with state.lock:
            for country_id, name, _sni in COUNTRIES:
                item = {"id": country_id, "name": name, "revision": state.revision(country_id, name),
                        "available": state.available(country_id), "protocol": PROTOCOL}
                if flag("manual"):
                    item["manual"] = False
                if flag("catalog") or guest:
                    item["probe"] = {"host": host.strip("[]"), "port": port}
                items.append(item)
        payload = {"servers": items}
        if flag("routing") and not guest:
            payload["routing"] = ROUTING
        return self.account_reply(200, payload)

    def heartbeat(self, account_id, account, generation, transports, dns=False):
        state = self.state
        result = state.heartbeat(account_id, generation)
        if result is None:
            raise Reply(409, {"error": "session_expired"})
        _session, lease, pending = result
        guest = account["kind"] == "guest"
        servers = []
        if not pending:
            with state.lock:
                for country_id, name, sni in COUNTRIES:
                    if not state.available(country_id):
                        continue
                    entry = {"id": country_id, "name": name, "revision": state.revision(country_id, name),
                             "link": state.link(account_id, country_id, name, sni, "xhttp"),
                             "protocol": PROTOCOL}
                    if dns and not guest and state.config["dns"]:
                        entry["dns"] = state.config["dns"]
                    if transports and not guest:
                        entry["transports"] = [
                            {"type": "xhttp", "link": entry["link"]},
                            {"type": "tcp", "link": state.link(account_id, country_id, name, sni, "tcp")},
                        ]
                    servers.append(entry)
                    if guest:
                        break                      # guests get at most one profile
        payload = {"generation": generation, "expires_in": lease,
                   "state": "pending" if pending else "ready", "servers": servers}
        if not guest:
            payload["email"] = account["email"]
            payload["admin"] = bool(account.get("admin"))
        return self.account_reply(200, payload)

    def login_page(self, host, path, query):
        self.require("GET")
        if path != "/vpn-login.html":
            raise Reply(404, "not found\n")
        code = query.get("code", [""])[0].strip().upper()
        email = query.get("email", [""])[0].strip() or None
        if email is not None and not re.fullmatch(r"[^@\s]{1,64}@[A-Za-z0-9.-]{1,190}", email):
            email = None
        admin = query.get("admin", [""])[0] == "1"
        deny = query.get("deny", [""])[0] == "1"
        if not code:
            status, title, text = 400, "Нет кода входа", "Откройте ссылку из приложения NORRORIO VPN."
        else:
            device, outcome = self.state.approve(code, email, admin, deny)
            if device is None:
                status, title, text = 404, "Код не найден", "Код %s неизвестен или устарел." % code
            elif outcome == "approved":
                status, title = 200, "Вход подтверждён"
                text = "Устройство «%s» привязано к аккаунту %s. Вернитесь в NORRORIO VPN." % (
                    device["name"] or "без имени", device["email"])
            elif outcome == "denied":
                status, title, text = 200, "Вход отклонён", "Приложение получит отказ."
            else:
                status, title, text = 409, "Код уже использован", "Состояние кода: %s." % outcome
        page = ("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>NORRORIO · %s</title>"
                "</head><body><h1>%s</h1><p>%s</p><p><small>Тестовый сервер (stub) на этой машине.</small></p>"
                "</body></html>\n") % (html.escape(title), html.escape(title), html.escape(text))
        self.send(status, page, "text/html; charset=utf-8")

    def cabinet(self, host, path):
        self.require("GET")
        if path not in ("/", "/index.html"):
            raise Reply(404, "not found\n")
        with self.state.lock:
            accounts = sum(1 for a in self.state.accounts.values() if a["kind"] == "full")
        page = ("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>Кабинет NORRORIO</title>"
                "</head><body><h1>Кабинет NORRORIO</h1><p>Тестовый сервер (stub): аккаунтов — %d.</p>"
                "</body></html>\n") % accounts
        self.send(200, page, "text/html; charset=utf-8")

    # updates --------------------------------------------------------------------------------
    def updates(self, path):
        self.require("GET")
        parts = path.split("/")
        # ["", "vpn", "updates", "<platform>", "<file>"]
        if len(parts) != 5 or parts[1:3] != ["vpn", "updates"] or not SAFE_NAME_RE.match(parts[3]) \
                or not SAFE_NAME_RE.match(parts[4]) or ".." in parts[3] or ".." in parts[4]:
            raise Reply(404, {"error": "not_found"})
        release = self.state.release_dir
        if not release:
            raise Reply(404, {"error": "no_release"})
        candidates = [os.path.join(release, parts[3], parts[4]), os.path.join(release, parts[4])]
        target = next((c for c in candidates if os.path.isfile(c)), None)
        if target is None:
            raise Reply(404, {"error": "not_found"})
        size = os.path.getsize(target)
        content_type = "application/json" if target.endswith(".json") else \
            "application/zip" if target.endswith(".zip") else "application/octet-stream"

        def chunks():
            with open(target, "rb") as handle:
                left = size
                while left > 0:
                    chunk = handle.read(min(65536, left))
                    if not chunk:
                        raise ConnectionError("file shrank while sending")
                    left -= len(chunk)
                    yield chunk
        self.send_stream(200, size, chunks(), content_type)

    # telemetry ------------------------------------------------------------------------------
    def telemetry_events(self, body):
        self.require("POST")
        token = self.bearer()
        if not token or not TELEMETRY_TOKEN_RE.match(token):
            raise Reply(401, {"error": "invalid_token"})
        if len(body) > TELEMETRY_BODY_LIMIT:
            raise Reply(413, {"error": "too_large"})
        data = self.json_body(body)
        stream = data.get("stream_id")
        events = data.get("events")
        if data.get("schema") != 1 or not isinstance(stream, str) or not 0 < len(stream) <= 100 \
                or data.get("platform") != "windows" or not isinstance(data.get("app_version"), str) \
                or not isinstance(events, list) or not 0 < len(events) <= 32 \
                or not all(isinstance(e, dict) and is_int(e.get("seq")) and e["seq"] > 0 for e in events):
            raise Reply(400, {"error": "invalid_batch"})
        ack = max(e["seq"] for e in events)
        with self.state.lock:
            record = self.state.telemetry.setdefault(stream, {"batches": 0, "events": 0, "ack_seq": 0,
                                                              "owner": digest(token)[:12]})
            record["batches"] += 1
            record["events"] += len(events)
            record["ack_seq"] = max(record["ack_seq"], ack)
            for event in events:
                self.state.events.append({"stream_id": stream, "event": event})
        self.send(200, {"ok": True, "stream_id": stream, "ack_seq": ack})

    # public origins -------------------------------------------------------------------------
    def trace(self, host):
        config = self.state.config
        ip = config["trace_ip"] or self.client_ip()
        loc = config["loc"]
        try:
            tls = self.connection.version() or "off"
        except (AttributeError, ValueError):
            tls = "off"
        agent = (self.headers.get("User-Agent") or "").replace("\n", " ")
        lines = [
            "fl=%s" % digest(host, os.getpid())[:6],
            "h=%s" % host,
            "ip=%s" % ip,
            "ts=%.3f" % time.time(),
            "visit_scheme=https",
            "uag=%s" % agent,
            "colo=%s" % COLO.get(loc, "AMS"),
            "sliver=none",
            "http=http/1.1",
            "loc=%s" % loc,
            "tls=%s" % tls,
            "sni=%s" % ("plaintext" if getattr(self.connection, "stub_sni", None) else "off"),
            "warp=off",
            "gateway=off",
            "rbi=off",
        ]
        self.send(200, "\n".join(lines) + "\n", "text/plain")

    def speed(self, query):
        raw = query.get("bytes", [""])[0]
        if not raw.isdigit() or int(raw) > SPEED_MAX_BYTES:
            raise Reply(400, {"error": "bytes must be 0..%d" % SPEED_MAX_BYTES})
        total = int(raw)
        block = hashlib.sha256(raw.encode()).digest() * 2048     # 64 KiB of varied bytes

        def chunks():
            left = total
            while left > 0:
                piece = block[:min(len(block), left)]
                left -= len(piece)
                yield piece
        self.send_stream(200, total, chunks(), "application/octet-stream")

    def doh(self, query, body):
        if self.command == "POST":
            content_type = (self.headers.get("Content-Type") or "").split(";")[0].strip().lower()
            if content_type != "application/dns-message":
                raise Reply(415, {"error": "content type must be application/dns-message"})
            message = body
        elif self.command == "GET":
            encoded = query.get("dns", [""])[0]
            try:
                message = base64.urlsafe_b64decode(encoded + "=" * (-len(encoded) % 4))
            except (ValueError, TypeError):
                raise Reply(400, {"error": "bad dns parameter"})
        else:
            raise Reply(405, {"error": "method_not_allowed"}, {"Allow": "GET, POST"})
        answer = dns_reply(message, self.state.config["dns_a"])
        if answer is None:
            raise Reply(400, {"error": "malformed dns query"})
        self.send(200, answer, "application/dns-message")


# ---------------------------------------------------------------------------------------------

def main():
    env = os.environ.get
    parser = argparse.ArgumentParser(description="NORRORIO VPN stub server (local tests only).")
    parser.add_argument("--host", default=env("STUB_HOST", "127.0.0.1"), help="bind address (STUB_HOST)")
    parser.add_argument("--port", type=int, default=int(env("STUB_PORT", "443")), help="bind port (STUB_PORT)")
    parser.add_argument("--cert-dir", default=env("STUB_CERT_DIR", "/var/lib/norrorio-stub/cert"),
                        help="folder with server.crt/server.key and optional sni/<name>.crt|.key (STUB_CERT_DIR)")
    parser.add_argument("--release-dir", default=env("STUB_RELEASE_DIR"),
                        help="folder served under /vpn/updates/<platform>/ (STUB_RELEASE_DIR)")
    parser.add_argument("--state-dir", default=env("STUB_STATE_DIR"),
                        help="keep accounts and tokens in <dir>/state.json across restarts (STUB_STATE_DIR)")
    parser.add_argument("--node-host", default=env("STUB_NODE_HOST"),
                        help="VPN node address put in links and probes (default: the bind address)")
    parser.add_argument("--node-port", type=int, default=int(env("STUB_NODE_PORT", "0")),
                        help="VPN node port put in links and probes (default: the bind port)")
    parser.add_argument("--loc", default=env("STUB_LOC"), help="loc= country in traces (default NL)")
    parser.add_argument("--quiet", action="store_true", default=env("STUB_QUIET") == "1")
    args = parser.parse_args()

    node_host = args.node_host or (args.host if args.host not in ("0.0.0.0", "::", "") else "127.0.0.1")
    node_port = args.node_port or args.port
    release = os.path.abspath(args.release_dir) if args.release_dir else None
    state = StubState(os.path.abspath(args.state_dir) if args.state_dir else None, node_host, node_port,
                      release, args.loc.upper() if args.loc else None)
    certificates = Certificates(args.cert_dir)
    server = StubServer((args.host, args.port), Handler, certificates, state, args.quiet)

    def stop(_signum, _frame):
        threading.Thread(target=server.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    log("norrorio stub listening on https://%s:%d (pid %d, certs %s, release %s, state %s, node %s:%d)" % (
        args.host, args.port, os.getpid(), args.cert_dir, release or "-", args.state_dir or "memory",
        node_host, node_port))
    try:
        server.serve_forever(poll_interval=0.5)
    finally:
        server.server_close()
        log("norrorio stub stopped")


if __name__ == "__main__":
    main()
