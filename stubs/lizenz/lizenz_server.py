#!/usr/bin/env python3
"""Stand-in for the licence server, reached through SPIRIT_LIZENZ_URL=http://127.0.0.1:<port>.
It knows no key: every activation and every online check is refused (status "denied").
    python3 stubs/lizenz/lizenz_server.py --port 18795
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(n)
        if self.path.split("?")[0] != "/api/activate":
            self.send_response(404); self.send_header("Content-Length", "0"); self.end_headers(); return
        data = json.dumps({"spirit_lizenz": 1, "ok": False, "status": "denied"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18795)
ThreadingHTTPServer(("127.0.0.1", ap.parse_args().port), Handler).serve_forever()
