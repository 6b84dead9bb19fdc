#!/usr/bin/env python3
"""Stand-in for the parent's cloud server that KidsPCGuard's SyncAgent and UpdateService talk to.

The real server, and the parent's phone app behind it, are not rebuilt: this plain server keeps
everything in memory and speaks what the program sends.

Device side (called by the program; CloudSyncUrl = http://127.0.0.1:PORT):
  POST /api/pairing                 {Code, Token, ExpiresAt, Name, Version}; X-Device-Id header
  GET  /api/pairing?device&code     {"Paired": true} once the parent has confirmed that code
  POST /api/report                  keeps the device's last report (X-Device-Token must match)
  GET  /api/commands?device&since   {"Commands": [...]} queued after `since`, each signed
                                    HMAC-SHA256(device token, "Id|Action|Payload|IssuedAt")
  GET  /api/release                 manifest {Version, Url, Sha256, Notes} of the file it serves
  GET  /files/<name>                that file
Parent side (what the phone app would do):
  POST /parent/confirm?code=C       confirm a pairing code
  POST /parent/command?device=D&action=A[&payload=P][&bad=1][&at=T]
                                    queue addtime / release / lock / schedule (bad=1 signs it wrongly;
                                    at=T issues it at Unix time T, as a server clock that runs ahead)
  GET  /parent/report?device=D      the last report of that device
  GET  /parent/devices              paired devices
  POST /parent/release?version=V&file=PATH
                                    serve PATH as release V
Run: python3 stubs/cloudstub.py [--port 29600]
"""
import hashlib, hmac, json, os, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

LOCK = threading.Lock()
PAIRINGS = {}   # code -> {"Token", "Device", "ExpiresAt", "Confirmed"}
TOKENS = {}     # device -> token (after confirmation)
REPORTS = {}    # device -> last report
COMMANDS = {}   # device -> [command]
RELEASE = {}    # {"Version", "Path"}


def sign(token, c):
    text = "%s|%s|%s|%d" % (c["Id"], c["Action"], c["Payload"], c["IssuedAt"])
    return hmac.new(token.encode(), text.encode(), hashlib.sha256).hexdigest()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("[cloudstub] " + (fmt % args) + "\n")

    def reply(self, code, obj, ctype="application/json; charset=utf-8"):
        body = obj if isinstance(obj, bytes) else json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        try:
            return json.loads(raw.decode("utf-8-sig")) if raw else {}
        except ValueError:
            return None

    def route(self, method):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        path = url.path.rstrip("/")
        device = self.headers.get("X-Device-Id", "") or q.get("device", "")
        with LOCK:
            if method == "POST" and path.endswith("/api/pairing"):
                b = self.body() or {}
                if not b.get("Code") or not b.get("Token"):
                    return self.reply(400, {"Error": "Code and Token are required"})
                PAIRINGS[b["Code"]] = {"Token": b["Token"], "Device": device,
                                       "ExpiresAt": b.get("ExpiresAt", 0), "Confirmed": False}
                return self.reply(200, {"Ok": True})
            if method == "GET" and path.endswith("/api/pairing"):
                p = PAIRINGS.get(q.get("code", ""))
                ok = bool(p and p["Confirmed"] and p["Device"] == q.get("device"))
                return self.reply(200, {"Paired": ok, "Bound": ok})
            if method == "POST" and path.endswith("/api/report"):
                if device not in TOKENS or TOKENS[device] != self.headers.get("X-Device-Token"):
                    return self.reply(401, {"Error": "device not paired"})
                b = self.body()
                if b is None:
                    return self.reply(400, {"Error": "bad JSON"})
                REPORTS[device] = b
                return self.reply(200, {"Ok": True})
            if method == "GET" and path.endswith("/api/commands"):
                token = TOKENS.get(device)
                if token is None or token != self.headers.get("X-Device-Token"):
                    return self.reply(401, {"Error": "device not paired"})
                since = int(q.get("since", "0") or 0)
                out = [dict(c) for c in COMMANDS.get(device, []) if c["IssuedAt"] > since]
                for c in out:
                    c["Signature"] = sign("wrong" + token if c.pop("Bad") else token, c)
                return self.reply(200, {"Commands": out})
            if method == "GET" and path.endswith("/api/release"):
                if not RELEASE:
                    return self.reply(404, {"Error": "no release"})
                data = open(RELEASE["Path"], "rb").read()
                host = self.headers.get("Host", "127.0.0.1")
                return self.reply(200, {"Version": RELEASE["Version"],
                                        "Url": "http://%s/files/%s" % (host, os.path.basename(RELEASE["Path"])),
                                        "Sha256": hashlib.sha256(data).hexdigest(), "Notes": "stand-in release"})
            if method == "GET" and path.startswith("/files/") and RELEASE \
                    and path[len("/files/"):] == os.path.basename(RELEASE["Path"]):
                return self.reply(200, open(RELEASE["Path"], "rb").read(), "application/octet-stream")
            if method == "POST" and path == "/parent/confirm":
                p = PAIRINGS.get(q.get("code", ""))
                if not p or p["ExpiresAt"] < time.time():
                    return self.reply(404, {"Error": "unknown or expired code"})
                p["Confirmed"] = True
                TOKENS[p["Device"]] = p["Token"]
                return self.reply(200, {"Ok": True, "Device": p["Device"]})
            if method == "POST" and path == "/parent/command":
                if q.get("device") not in TOKENS:
                    return self.reply(404, {"Error": "device not paired"})
                c = {"Id": uuid.uuid4().hex, "Action": q.get("action", ""), "Payload": q.get("payload", ""),
                     "IssuedAt": int(q.get("at") or time.time()), "Bad": q.get("bad") == "1"}
                COMMANDS.setdefault(q["device"], []).append(c)
                return self.reply(200, {"Ok": True, "Id": c["Id"]})
            if method == "GET" and path == "/parent/report":
                return self.reply(200, REPORTS.get(q.get("device", ""), {}))
            if method == "GET" and path == "/parent/devices":
                return self.reply(200, sorted(TOKENS))
            if method == "POST" and path == "/parent/release":
                if not os.path.isfile(q.get("file", "")):
                    return self.reply(400, {"Error": "file not found"})
                RELEASE.update({"Version": q.get("version", "0"), "Path": os.path.abspath(q["file"])})
                return self.reply(200, {"Ok": True})
        self.reply(404, {"Error": "no such route"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


def main():
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 29600
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    sys.stderr.write("[cloudstub] listening on http://127.0.0.1:%d\n" % port)
    server.serve_forever()


if __name__ == "__main__":
    main()
