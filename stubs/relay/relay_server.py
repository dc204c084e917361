#!/usr/bin/env python3
"""Stand-in for the Spirit relay ("Spirit-Brücke"): the PC long-polls it, the phone talks to it.

PC side (header X-Spirit-Key; the first key seen for a room binds it, another key gets 403):
  POST /pc/<id>/poll          -> JSON array of envelopes {id, m, p, h:{x-spirit-token, content-type}, b: base64}
  POST /pc/<id>/reply         {id, s, ct, b}
  POST /pc/<id>/push/register {tokens, helfer, versionen} -> {"ok":true}
  POST /pc/<id>/push/send     {...} -> {"ok":true,"sent":n} (n = registered phone tokens; nothing leaves this machine)
Phone side:
  GET  /r/<id>/               the app page (fetched from the PC's own server, --app)
  ANY  /r/<id>/api/...        queued for the PC, the PC's reply is returned (waits up to 120 s)

The program reaches it through SPIRIT_RELAY_HOST=https://spirit-relay-test.<name>.workers.dev, a name that
/etc/hosts points at 127.0.0.1; TLS with a certificate of a local test CA (see README).
    python3 stubs/relay/relay_server.py --port 443 --cert relay.crt --key relay.key
"""
import argparse, base64, json, queue, ssl, threading, urllib.request, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOMS = {}          # id -> {"key", "q": Queue of envelopes, "tokens": []}
WAIT = {}           # envelope id -> [Event, reply]
LOCK = threading.Lock()
APP_URL = "http://127.0.0.1:8790/"


def room(rid):
    with LOCK:
        return ROOMS.setdefault(rid, {"key": None, "q": queue.Queue(), "tokens": []})


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def send(self, code, data, ct="application/json; charset=utf-8"):
        if isinstance(data, str):
            data = data.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ct)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def pc(self, rid, what):
        r = room(rid)
        key = self.headers.get("X-Spirit-Key") or ""
        with LOCK:
            if r["key"] is None:
                r["key"] = key
        if key != r["key"]:
            return self.send(403, '{"ok":false,"error":"key"}')
        data = self.body()
        if what == "poll":
            items = []
            try:
                items.append(r["q"].get(timeout=5))
                while True:
                    items.append(r["q"].get_nowait())
            except queue.Empty:
                pass
            return self.send(200, json.dumps(items))
        msg = json.loads(data or b"{}")
        if what == "reply":
            w = WAIT.get(msg.get("id"))
            if w:
                w[1] = msg
                w[0].set()
            return self.send(200, '{"ok":true}')
        if what == "push/register":
            r["tokens"] = list(msg.get("tokens") or []) + list(msg.get("helfer") or [])
            return self.send(200, '{"ok":true}')
        if what == "push/send":
            return self.send(200, '{"ok":true,"sent":%d}' % len(r["tokens"]))
        self.send(404, '{"ok":false}')

    def phone(self, rid, rest):
        if rest in ("", "index.html"):
            with urllib.request.urlopen(APP_URL, timeout=20) as f:
                return self.send(200, f.read(), "text/html; charset=utf-8")
        r = room(rid)
        eid = uuid.uuid4().hex
        ev = [threading.Event(), None]
        WAIT[eid] = ev
        h = {"x-spirit-token": self.headers.get("X-Spirit-Token") or "", "content-type": self.headers.get("Content-Type") or ""}
        r["q"].put({"id": eid, "m": self.command, "p": "/" + rest, "h": h, "b": base64.b64encode(self.body()).decode()})
        ok = ev[0].wait(120)
        WAIT.pop(eid, None)
        if not ok:
            return self.send(504, '{"ok":false,"error":"PC not reachable"}')
        rep = ev[1]
        self.send(int(rep.get("s", 502)), base64.b64decode(rep.get("b", "")), rep.get("ct") or "application/octet-stream")

    def route(self):
        path = self.path.split("?")[0]
        parts = path.split("/", 3)      # ['', 'pc'|'r', id, rest]
        if len(parts) >= 3 and parts[1] == "pc" and self.command == "POST":
            return self.pc(parts[2], parts[3] if len(parts) > 3 else "")
        if len(parts) >= 3 and parts[1] == "r":
            rest = self.path.split("/", 3)[3] if len(parts) > 3 else ""
            return self.phone(parts[2], rest)
        self.send(404, '{"ok":false}')

    do_GET = route
    do_POST = route


def main():
    global APP_URL
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    ap.add_argument("--app", default=APP_URL, help="where the PC serves the app page")
    a = ap.parse_args()
    APP_URL = a.app
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
