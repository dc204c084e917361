#!/usr/bin/env python3
"""Stand-in for the AI servers Spirit talks to, on loopback: LM Studio (OpenAI-compatible /v1 with tool
calls, /api/v0/models), Ollama (/api/tags, /api/ps, /api/chat) and, reached through SPIRIT_KI_URL, the
cloud APIs (OpenAI-compatible chat, Anthropic /v1/messages, Gemini :generateContent) and their speech routes
(OpenAI /v1/audio/speech: WAV; Gemini generateContent with an AUDIO response: base64 16-bit PCM), whose
audio espeak-ng speaks from the request's text.
No language model runs here: each answer is computed from the request (the last user message, the
tools offered, a tool result). Keys: requests that carry a key must use one of --keys. A reply is cut to the
request's token limit (max_tokens, maxOutputTokens; about four characters a token), as the real APIs do.

    python3 stubs/ki-server/ki_server.py --port 1234 --port 11434 --keys KEY1,KEY2
--ende-mit-stdin: exit when stdin closes (the process that started it has ended).
"""
import argparse, base64, io, json, os, re, subprocess, sys, threading, wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODEL = "standin-3b"
KEYS = set()
STOP = set("""suche such finde find zeig zeige search show look in im in meinen meine meiner mein my notes notizen
unterlagen dateien datei files file nach for the der die das den dem ein eine und and bitte please was what ist is
wo where steht stands""".split())


def last_user(msgs):
    for m in reversed(msgs):
        if m.get("role") == "user":
            return text_of(m.get("content"))
    return ""


def text_of(c):
    if isinstance(c, str):
        return c
    if isinstance(c, list):
        return " ".join(p.get("text", "") for p in c if isinstance(p, dict))
    return "" if c is None else str(c)


def tool_result(msgs):
    """The content of a tool result that follows the last user message, or None."""
    for m in reversed(msgs):
        if m.get("role") == "tool":
            return text_of(m.get("content"))
        if m.get("role") == "user":
            return None
    return None


def from_tool(result, question):
    try:
        data = json.loads(result)
    except ValueError:
        return "Das Werkzeug meldet: " + result[:300]
    hits = data.get("matches") or []
    if hits:
        first = hits[0]
        preview = re.sub(r"\s+", " ", str(first.get("preview", "")))[:240]
        names = ", ".join(str(h.get("name", "")) for h in hits[:3])
        return "In deinen Notizen (%s) steht: %s" % (names, preview)
    if data.get("ok") is False:
        return "Das ging nicht: " + str(data.get("error", ""))
    return "Dazu habe ich in deinen Notizen nichts gefunden."


def words(q):
    return [w for w in re.findall(r"[\wäöüÄÖÜß]+", q) if w.lower() not in STOP and len(w) > 2]


def answer(system, msgs, tools):
    """Returns (text, tool_call) computed from the request."""
    q = last_user(msgs)
    whole = (system or "") + "\n" + q
    res = tool_result(msgs)
    if res is not None:
        return from_tool(res, q), None
    names = [t.get("function", t).get("name") for t in (tools or [])]
    if names and "spirit_search_files" in names and re.search(r"such|find|datei|notiz|search|note", q, re.I):
        query = " ".join(words(q)) or q
        return None, ("spirit_search_files", {"query": query})
    if re.search(r"Antworte nur mit OK|reply only with OK", whole, re.I):
        return "OK", None
    if '"cat"' in whole and "MESSAGE:" in whole:
        msg = whole.split("MESSAGE:")[-1].strip().strip('"').strip()
        low = msg.lower()
        if re.search(r"tagebuch|heute war|ich war|ich fühle|ich fuehle|mein tag", low):
            cat = "diary"
        elif re.search(r"\bidee\b|\bidea\b|geschichte über|story", low):
            cat = "idea"
        elif re.search(r"\bkaufen\b|\bmuss\b|erledigen|anrufen|termin|todo|aufgabe", low):
            cat = "task"
        elif msg.endswith("?"):
            cat = "question"
        else:
            cat = "note"
        return json.dumps({"cat": cat, "sure": 0.9, "title": " ".join(msg.split()[:5])}, ensure_ascii=False), None
    if '"chapters"' in whole:
        topic = q.split("\n")[0].replace("Topic and wishes of the listener:", "").strip()[:60] or "Geschichte"
        n = int((re.search(r"exactly (\d+) chapter", q) or [0, "1"])[1])
        return json.dumps({"title": topic, "chapters": [{"title": "Kapitel %d" % (i + 1), "summary": topic} for i in range(n)]}, ensure_ascii=False), None
    if "<!DOCTYPE html>" in (system or ""):
        title = q.strip().split("\n")[0][:80]
        items = "".join("<li>%s</li>" % w for w in words(q)[:8])
        return ("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
                "<title>%s</title><style>body{font-family:system-ui,sans-serif;margin:0;color:#1e293b}header{padding:4em 2em;background:linear-gradient(135deg,#0ea5e9,#6366f1);color:#fff}"
                "section{padding:2em;max-width:60em;margin:auto}.spirit-bild{width:100%%;aspect-ratio:16/9;object-fit:cover;border-radius:12px;background:linear-gradient(#e2e8f0,#cbd5e1)}"
                "footer{padding:2em;text-align:center;background:#f1f5f9}</style></head><body><header><h1>%s</h1><p>Willkommen!</p></header>"
                "<section><h2>Über uns</h2><p>%s</p><img class=\"spirit-bild\" data-spirit-bild=\"%s, bright inviting photo\" alt=\"%s\"></section>"
                "<section><h2>Das bieten wir</h2><ul>%s</ul></section><footer><a href=\"mailto:info@example.com\">info@example.com</a></footer></body></html>"
                % (title, title, q.strip(), title, title, items)), None
    if "1_Bild" in (system or ""):
        lines = []
        for s in re.split(r"(?<=[.!?])\s+", q.strip()):
            if s:
                lines.append("%s\t1_Bild: %s | 2_Bild: %s, close-up | 3_Bild: %s, wide shot\twind\tslow pan\tcalm piano" % (s, s, s, s))
        return "\n".join(lines), None
    return "Stand-in: " + q.strip()[:400], None


def cut(text, limit):
    """(text, True) when the reply is longer than the token limit allows."""
    if text and limit and len(text) > int(limit) * 4:
        return text[:int(limit) * 4], True
    return text, False


def speak(text, voice):
    """WAV bytes of the text, spoken by espeak-ng; German texts get the German voice."""
    lang = "de" if re.search(r"[äöüß]|\b(ich|und|der|die|das|ist|nicht)\b", text, re.I) else "en"
    return subprocess.run(["espeak-ng", "-v", lang, "--stdout", text], capture_output=True, check=True).stdout


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def send(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def key_ok(self):
        h = self.headers
        key = h.get("x-api-key") or h.get("x-goog-api-key") or ""
        auth = h.get("Authorization") or ""
        if auth.startswith("Bearer "):
            key = auth[7:].strip()
        if not key:
            return True          # local servers take no key
        return key in KEYS

    def send_bytes(self, data, ctype):
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        p = self.path.split("?")[0]
        if not self.key_ok():
            return self.send(401, {"error": {"message": "Invalid API key"}})
        if p.endswith("/v1beta/models"):
            return self.send(200, {"models": [{"name": "models/gemini-2.5-flash-preview-tts"}, {"name": "models/gemini-2.5-flash"}]})
        if p.endswith("/v1/models"):
            return self.send(200, {"object": "list", "data": [{"id": MODEL, "object": "model"}]})
        if p == "/api/v0/models":
            return self.send(200, {"object": "list", "data": [{"id": m, "object": "model", "type": "llm", "state": "loaded", "max_context_length": 4096}
                                                              for m in (MODEL, "zwilling-standin")]})
        if p in ("/api/tags", "/api/ps"):
            return self.send(200, {"models": [{"name": MODEL + ":latest", "model": MODEL + ":latest"}]})
        self.send(404, {"error": {"message": "not found: " + p}})

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            req = json.loads(self.rfile.read(n) or b"{}")
        except ValueError:
            return self.send(400, {"error": {"message": "bad json"}})
        p = self.path.split("?")[0]
        if not self.key_ok():
            return self.send(401, {"error": {"message": "Invalid API key"}})
        if p.endswith("/audio/speech"):
            wav = speak(req.get("input") or "", req.get("voice"))
            if req.get("response_format") == "pcm":
                with wave.open(io.BytesIO(wav)) as w:
                    wav = w.readframes(w.getnframes())
            print("speech openai %s %d bytes" % (req.get("voice"), len(wav)), flush=True)
            return self.send_bytes(wav, "audio/wav")
        if p.endswith(":generateContent") and "AUDIO" in ((req.get("generationConfig") or {}).get("responseModalities") or []):
            text = " ".join(x.get("text", "") for c in req.get("contents") or [] for x in c.get("parts", []))
            with wave.open(io.BytesIO(speak(text, None))) as w:
                rate, pcm = w.getframerate(), w.readframes(w.getnframes())
            voice = req["generationConfig"].get("speechConfig", {}).get("voiceConfig", {}).get("prebuiltVoiceConfig", {}).get("voiceName")
            print("speech gemini %s %d bytes" % (voice, len(pcm)), flush=True)
            return self.send(200, {"candidates": [{"content": {"role": "model", "parts": [{"inlineData": {
                "mimeType": "audio/L16;codec=pcm;rate=%d" % rate, "data": base64.b64encode(pcm).decode()}}]}, "finishReason": "STOP"}]})
        if p.endswith("/chat/completions") or p == "/api/chat":
            msgs = req.get("messages") or []
            system = "\n".join(text_of(m.get("content")) for m in msgs if m.get("role") == "system")
            text, call = answer(system, msgs, req.get("tools"))
            text, gekappt = cut(text, req.get("max_tokens") or req.get("max_completion_tokens"))
            if p == "/api/chat":
                return self.send(200, {"model": req.get("model", MODEL), "message": {"role": "assistant", "content": text or ""}, "done": True})
            if call:
                msg = {"role": "assistant", "content": None, "tool_calls": [{"id": "call_1", "type": "function",
                       "function": {"name": call[0], "arguments": json.dumps(call[1], ensure_ascii=False)}}]}
                reason = "tool_calls"
            else:
                msg, reason = {"role": "assistant", "content": text}, "length" if gekappt else "stop"
            return self.send(200, {"id": "standin", "object": "chat.completion", "model": req.get("model") or MODEL,
                                   "choices": [{"index": 0, "message": msg, "finish_reason": reason}],
                                   "usage": {"prompt_tokens": 0, "completion_tokens": 0, "total_tokens": 0}})
        if p.endswith("/messages"):
            msgs = req.get("messages") or []
            text, gekappt = cut(answer(text_of(req.get("system")), msgs, None)[0], req.get("max_tokens"))
            return self.send(200, {"id": "standin", "type": "message", "role": "assistant", "model": req.get("model"),
                                   "content": [{"type": "text", "text": text}], "stop_reason": "max_tokens" if gekappt else "end_turn"})
        if p.endswith(":generateContent"):
            system = " ".join(x.get("text", "") for x in (req.get("systemInstruction") or {}).get("parts", []))
            msgs = [{"role": "assistant" if c.get("role") == "model" else "user",
                     "content": " ".join(x.get("text", "") for x in c.get("parts", []))} for c in req.get("contents") or []]
            text, gekappt = cut(answer(system, msgs, None)[0], (req.get("generationConfig") or {}).get("maxOutputTokens"))
            return self.send(200, {"candidates": [{"content": {"role": "model", "parts": [{"text": text}]}, "finishReason": "MAX_TOKENS" if gekappt else "STOP"}]})
        self.send(404, {"error": {"message": "not found: " + p}})


def main():
    global MODEL, KEYS
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, action="append", help="port on 127.0.0.1 (repeat for several)")
    ap.add_argument("--keys", default="", help="comma-separated keys the cloud routes accept")
    ap.add_argument("--model", default=MODEL)
    ap.add_argument("--ende-mit-stdin", action="store_true")
    a = ap.parse_args()
    if a.ende_mit_stdin:
        threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
    MODEL, KEYS = a.model, set(k for k in a.keys.split(",") if k)
    servers = [ThreadingHTTPServer(("127.0.0.1", p), Handler) for p in (a.port or [1234])]
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
