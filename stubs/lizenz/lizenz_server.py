#!/usr/bin/env python3
"""Stand-in for the licence server, reached through SPIRIT_LIZENZ_URL=http://127.0.0.1:<port>.
It knows no key: every activation and every online check is refused (status "denied").
It also serves the sale status (GET /verkauf.json, for SPIRIT_VERKAUF_URL) with the values given on its
command line; without --verkauf nothing is on sale.
    python3 stubs/lizenz/lizenz_server.py --port 18795 [--verkauf --start 2026-12-01 --frist-tage 14 --zurueck-zur-beta]
--ende-mit-stdin: exit when stdin closes (the process that started it has ended).
"""
import argparse, json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def do_GET(self):
        if not self.path.split("?")[0].endswith("/verkauf.json"):
            self.send_response(404); self.send_header("Content-Length", "0"); self.end_headers(); return
        data = json.dumps(VERKAUF).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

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
ap.add_argument("--verkauf", action="store_true", help="the product is on sale")
ap.add_argument("--start", default="", help="first day of the sale, yyyy-MM-dd")
ap.add_argument("--frist-tage", type=int, help="days of the trial once the sale runs")
ap.add_argument("--zurueck-zur-beta", action="store_true", help="a finished sale allows the return to beta")
ap.add_argument("--ende-mit-stdin", action="store_true")
a = ap.parse_args()
VERKAUF = {"verkauf": a.verkauf, "start": a.start, "zurueck_zur_beta": a.zurueck_zur_beta}
if a.frist_tage is not None:
    VERKAUF["frist_tage"] = a.frist_tage
if a.ende_mit_stdin:
    threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
ThreadingHTTPServer(("127.0.0.1", a.port), Handler).serve_forever()
