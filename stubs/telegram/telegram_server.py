#!/usr/bin/env python3
"""Stand-in for Telegram's Bot API (https://api.telegram.org) for one bot, on loopback over HTTPS.
Bot routes (/bot<token>/<method>, parameters in the query, a JSON body or a form): getMe, getUpdates
(long poll with offset and timeout), sendMessage, answerCallbackQuery, editMessageText, getFile, and the
file download /file/bot<token>/<path>. A token other than --token gets 401, as the real API answers.
To play the user, control routes of its own (plain JSON, no token):
  POST /_control/message {"chat_id":111,"text":"Hallo","first_name":"Anna"}   a text from that chat
  POST /_control/voice   {"chat_id":111,"file":"/path/voice.oga"}             a voice message (the file is served)
  POST /_control/press   {"chat_id":111,"message_id":5,"data":"ok:#AB12"}    a button press on a bot message
  GET  /_control/sent                                                        everything the bot sent or edited
Setup and start: sh stubs/telegram/setup.sh, then
  python3 stubs/telegram/telegram_server.py --host 127.0.0.2 --port 443 --token 12345:TEST \
      --cert /tmp/spirit-telegram/api.crt --key /tmp/spirit-telegram/api.key
"""
import argparse, json, ssl, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TOKEN = ""
LOCK = threading.Condition()
UPDATES, SENT, MESSAGES, FILES = [], [], {}, {}
NEXT = {"update": 1, "message": 1, "file": 1}


def update(kind, obj):
    with LOCK:
        UPDATES.append({"update_id": NEXT["update"], kind: obj})
        NEXT["update"] += 1
        LOCK.notify_all()


def message(chat_id, frm, **fields):
    with LOCK:
        m = {"message_id": NEXT["message"], "date": int(time.time()),
             "chat": {"id": int(chat_id), "type": "private"}, "from": frm}
        NEXT["message"] += 1
    m.update(fields)
    MESSAGES[m["message_id"]] = m
    return m


def user(chat_id, name=None):
    return {"id": int(chat_id), "is_bot": False, "first_name": name or "User %s" % chat_id}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def send(self, code, obj, ctype="application/json", raw=None):
        data = raw if raw is not None else json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def params(self):
        u = urllib.parse.urlparse(self.path)
        p = {k: v[0] for k, v in urllib.parse.parse_qs(u.query).items()}
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n) if n else b""
        if body:
            if "json" in (self.headers.get("Content-Type") or ""):
                p.update(json.loads(body))
            else:
                p.update({k: v[0] for k, v in urllib.parse.parse_qs(body.decode()).items()})
        return u.path, p

    def do_GET(self):
        self.handle_any()

    def do_POST(self):
        self.handle_any()

    def handle_any(self):
        path, p = self.params()
        if path.startswith("/_control/"):
            return self.control(path[10:], p)
        parts = path.split("/")
        if len(parts) >= 3 and parts[1] == "file" and parts[2] == "bot" + TOKEN:
            f = FILES.get("/".join(parts[3:]))
            if f is None:
                return self.send(404, {"ok": False, "error_code": 404, "description": "Not Found"})
            with open(f, "rb") as h:
                return self.send(200, None, "application/octet-stream", h.read())
        if len(parts) != 3 or not parts[1].startswith("bot"):
            return self.send(404, {"ok": False, "error_code": 404, "description": "Not Found"})
        if parts[1] != "bot" + TOKEN:
            return self.send(401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
        method = parts[2]
        if method == "getMe":
            return self.ok({"id": int(TOKEN.split(":")[0]), "is_bot": True, "first_name": "Spirit Test", "username": "spirit_test_bot"})
        if method == "getUpdates":
            offset, timeout = int(p.get("offset") or 0), int(p.get("timeout") or 0)
            ende = time.time() + timeout
            with LOCK:
                UPDATES[:] = [u for u in UPDATES if u["update_id"] >= offset]
                while not UPDATES and time.time() < ende:
                    LOCK.wait(ende - time.time())
                return self.ok(list(UPDATES))
        if method == "sendMessage":
            m = message(p["chat_id"], {"id": int(TOKEN.split(":")[0]), "is_bot": True, "first_name": "Spirit Test"},
                        text=p.get("text", ""), reply_markup=p.get("reply_markup"))
            SENT.append({"method": method, "chat_id": int(p["chat_id"]), "message_id": m["message_id"], "text": m["text"], "reply_markup": m["reply_markup"]})
            return self.ok(m)
        if method == "editMessageText":
            m = MESSAGES.get(int(p.get("message_id") or 0))
            if m is None:
                return self.send(400, {"ok": False, "error_code": 400, "description": "Bad Request: message to edit not found"})
            m["text"] = p.get("text", "")
            m["reply_markup"] = p.get("reply_markup")
            SENT.append({"method": method, "chat_id": m["chat"]["id"], "message_id": m["message_id"], "text": m["text"], "reply_markup": m["reply_markup"]})
            return self.ok(m)
        if method == "answerCallbackQuery":
            SENT.append({"method": method, "callback_query_id": p.get("callback_query_id")})
            return self.ok(True)
        if method == "getFile":
            fid = p.get("file_id", "")
            path = next((k for k, v in FILES.items() if k.endswith("/" + fid + ".oga")), None)
            if path is None:
                return self.send(400, {"ok": False, "error_code": 400, "description": "Bad Request: invalid file_id"})
            return self.ok({"file_id": fid, "file_unique_id": fid, "file_path": path})
        return self.send(404, {"ok": False, "error_code": 404, "description": "Not Found: method not found"})

    def ok(self, result):
        self.send(200, {"ok": True, "result": result})

    def control(self, what, p):
        chat = p.get("chat_id", 0)
        if what == "message":
            update("message", message(chat, user(chat, p.get("first_name")), text=p.get("text", "")))
        elif what == "voice":
            with LOCK:
                fid = "voice%d" % NEXT["file"]
                NEXT["file"] += 1
            FILES["voice/" + fid + ".oga"] = p["file"]
            update("message", message(chat, user(chat), voice={"file_id": fid, "file_unique_id": fid, "duration": 3, "mime_type": "audio/ogg"}))
        elif what == "press":
            m = MESSAGES.get(int(p.get("message_id") or 0))
            if m is None:
                return self.send(404, {"ok": False, "description": "no such message"})
            with LOCK:
                qid = str(NEXT["update"] * 1000 + int(chat))
            update("callback_query", {"id": qid, "from": user(chat), "message": dict(m), "chat_instance": str(chat), "data": p.get("data", "")})
        elif what == "sent":
            return self.send(200, {"ok": True, "sent": SENT})
        else:
            return self.send(404, {"ok": False})
        self.send(200, {"ok": True})


def main():
    global TOKEN
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.2")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--token", required=True, help="the bot's token, e.g. 12345:TEST")
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    a = ap.parse_args()
    TOKEN = a.token
    srv = ThreadingHTTPServer((a.host, a.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
