/*
 * Runs a small hand-written HTTP/1.1 server. Loop accepts TCP clients and passes each one to
 * Handle on a thread-pool thread. Handle parses the request line, headers, body and query string,
 * settles the CORS origin and hands everything to Route. Authed matches a device token against the
 * stored devices and records the match in static fields. Send, Json, Body and Str are the response
 * and request helpers. DirectUrl returns an HTTPS address that a background probe works out and
 * caches, and ClaudeAboUmschalten rewrites the cloud brain configuration once, guarded by a marker
 * key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace ZenvaTra {
    public static partial class MobileServer {

        // Claude-Abo automatisch zum Hauptgehirn machen, sobald das Abo angemeldet ist
        // (kein Klick, keine Abfrage - die richtige Grundstellung von selbst). Ab jetzt arbeitet die ganze
        // App per Claude Abo; der Groq-Schluessel bleibt fuer Live im Spiegel erhalten. Einmalig.
        static void ClaudeAboUmschalten() {
            try {
              if (!SpiritDev.On) return;
              // Once the marker key exists, every later call returns at once, so a provider the
              // user picks afterwards is not overridden.
              if (_cfg.ContainsKey("claude_abo_umgestellt")) return;
              if (BrainRouter.Provider(_cfg) == "claude_abo") { lock (_lock) { _cfg["claude_abo_umgestellt"] = DateTime.Now.ToString("s"); CoreGuard.SaveConfig(_vault, _cfg); } return; }     // schon so gewaehlt
              // No marker is written on these early returns, so a later call tries the switch
              // again.
              if (!SpiritClaudeAbo.Angemeldet(_vault)) return;
              if (SpiritClaudeAbo.Exe(_vault) == null) return;
              lock (_lock) {
                var cl = BrainRouter.Cloud(_cfg);
                var ks = BrainRouter.KeyStore(_cfg);
                cl["anbieter"] = "claude_abo"; cl["api_key"] = "abo"; cl["modell"] = "sonnet";
                // Removing api_basis and the key store entry drops any custom endpoint and stored
                // key left over for this provider.
                cl.Remove("api_basis");
                ks.Remove("claude_abo");
                // Setting gehirn to cloud makes the cloud section the active brain for the app.
                _cfg["gehirn"] = "cloud";
                _cfg["claude_abo_umgestellt"] = DateTime.Now.ToString("s");
                CoreGuard.SaveConfig(_vault, _cfg);
              }
              CoreGuard.AuditLog(_vault, "GELB", "gehirn", "Claude-Abo angemeldet -> Hauptgehirn Claude (Abo); Live bleibt Groq");
            } catch {}
        }

        // Remote: Geraet zugelassen? Setzt _dev (erkanntes Geraet).
        static bool Authed(Dictionary<string, string> h, Dictionary<string, string> q) {
            // Cleared first, so a rejected request never keeps the device of an earlier request.
            _dev = null; _devHash = null;
            // The header wins over the query parameter t, and a missing token becomes "", which
            // fails the length check.
            string tok = h.ContainsKey("x-spirit-token") ? h["x-spirit-token"] : (q.ContainsKey("t") ? q["t"] : "");
            if (tok.Length < 20) return false;
            var devs = Devices();
            // Devices are keyed by the token's hash, not by the raw token.
            string hash = Hash(tok);
            Dictionary<string, object> d;
            lock (_lock) {
              if (!devs.ContainsKey(hash)) return false;
              d = devs[hash] as Dictionary<string, object>;
            }
            if (d != null) d["last_seen"] = DateTime.Now.ToString("s");
            // An entry that is not a dictionary still authenticates, but with an empty device
            // dictionary.
            _dev = d ?? new Dictionary<string, object>();
            _devHash = hash;
            return true;
        }

        static void Loop() { // 34D: Arbeit real nebenläufig - jede Verbindung auf einen ThreadPool-Thread
            while (_run) {
                try {
                    var cli = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(delegate { Handle(cli); }));
                } catch {
                    // Accept throws once the listener stops. If _run is false the loop ends,
                    // otherwise the short pause keeps repeated errors from spinning.
                    if (!_run) break;
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Reads byte by byte up to LF and drops CR, so the body that follows the headers stays
        /// unread on the stream.
        /// </summary>
        static string ReadLine(System.IO.Stream s) {
            var b = new List<byte>();
            int x;
            while ((x = s.ReadByte()) != -1) {
                if (x == 10) break;
                if (x != 13) b.Add((byte)x);
                // The check comes after the add, so an overlong line is cut at 16385 bytes.
                if (b.Count > 16384) break;
            }
            return Encoding.UTF8.GetString(b.ToArray());
        }

        static void Handle(System.Net.Sockets.TcpClient client) {
            using (client) try {
                client.ReceiveTimeout = 30000; client.SendTimeout = 120000;
                var s = client.GetStream();
                string first = ReadLine(s);
                var pp = first.Split(' ');
                // The request line needs at least a method and a target.
                if (pp.Length < 2) return;
                string method = pp[0].ToUpperInvariant(), path = pp[1];
                var h = new Dictionary<string, string>();
                string ln;
                // Headers end at the first empty line. Names are lowercased for lookup, and a
                // repeated header overwrites the earlier one.
                while ((ln = ReadLine(s)).Length > 0) {
                    int c = ln.IndexOf(':');
                    if (c > 0) h[ln.Substring(0, c).Trim().ToLowerInvariant()] = ln.Substring(c + 1).Trim();
                }
                int len = 0;
                // An unparsable length leaves len at 0, so no body is read.
                if (h.ContainsKey("content-length")) int.TryParse(h["content-length"], out len);
                // 41943040 is 40 × 1024 × 1024 bytes.
                if (len > 41943040) { Send(s, 413, "text/plain", Encoding.UTF8.GetBytes("too large")); return; }
                // Math.Max guards a negative length, and in that case the read loop below does not
                // run.
                var body = new byte[Math.Max(0, len)];
                int got = 0;
                while (got < len) {
                    int n = s.Read(body, got, len - got);
                    // If the peer closes early, the rest of the body stays zero bytes.
                    if (n <= 0) break;
                    got += n;
                }
                string pure = path; string qs = "";
                int qIdx = path.IndexOf('?');
                // For example, "/api?x=1&ul=de" gives pure "/api" and qs "x=1&ul=de".
                if (qIdx >= 0) { pure = path.Substring(0, qIdx); qs = path.Substring(qIdx + 1); }
                var q = new Dictionary<string, string>();
                foreach (var kv in qs.Split('&')) {
                    int eq = kv.IndexOf('=');
                    // Pairs without '=' or with an empty name are skipped. The '+' in values is
                    // replaced before unescaping, so "b+c%2B" becomes "b c+".
                    if (eq > 0) q[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace("+", " "));
                }
                string remoteAddr = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                try { LokaleAdresse = ((System.Net.IPEndPoint)client.Client.LocalEndPoint).Address.ToString(); } catch { LokaleAdresse = ""; }
                // Only the relay origin or an accepted bridge origin is echoed. Otherwise _cors is
                // null and Send adds no CORS headers.
                _cors = h.ContainsKey("origin") && h["origin"] == RelayOrigin ? RelayOrigin
                      : h.ContainsKey("origin") && IstBruecke(h["origin"], remoteAddr) ? h["origin"] : null;
                // A preflight is answered without routing: 204 if the origin is allowed, 403 if
                // not.
                if (method == "OPTIONS") { Send(s, _cors != null ? 204 : 403, "text/plain", new byte[0]); return; }
                try {
                  // These settings are static, so each request resets them before Route runs.
                  BrainRouter.LokalWunsch = null; // lokal/cloud nur von der gewaehlten Spur leiten
                  Lang.SetRequest(q.ContainsKey("ul") ? q["ul"] : ""); // 20B: Sprache der Anfrage aus "ul"
                  Route(s, method, pure, q, h, body, remoteAddr);
                } finally { Lang.SetRequest(""); }
            } catch { }
        }

        // Bruecke: nur die bekannte Browser-Erweiterung, nur von diesem PC aus.
        static bool IstBruecke(string origin, string remote) {
            // Only a browser-extension origin reached from the loopback address qualifies.
            if (string.IsNullOrEmpty(origin) || !origin.StartsWith("chrome-extension://", StringComparison.Ordinal)) return false;
            if (remote != "127.0.0.1" && remote != "::1") return false;
            string id = origin.Substring("chrome-extension://".Length).TrimEnd('/');
            foreach (var b in BrueckeIds) if (b == id) return true;
            try {
                object extra;
                // The configured list is wrapped in commas and stripped of spaces, so "abc"
                // matches "x, abc" but not "abcd".
                if (_cfg != null && _cfg.TryGetValue("bruecke_ids", out extra) && extra != null
                    && ("," + Convert.ToString(extra) + ",").Replace(" ", "").IndexOf("," + id + ",", StringComparison.Ordinal) >= 0) return true;
            } catch {}
            return false;
        }

        // ---- Direktverbindung: robuste URL ermitteln, NIE per Handshake-Versuch raten ----
        public static string DirectUrl(Dictionary<string, object> cfg) { // asynchron ermitteln (Cache 5 min)
            // Within five minutes of the last probe, the cached value is returned unchecked.
            if ((DateTime.Now - _directChecked).TotalMinutes < 5) return _directUrl;
            // The time is stamped before the probe runs, so calls inside the window start no
            // second probe. The caller that starts a probe still gets the previous value, which is
            // null on the first call.
            _directChecked = DateTime.Now;
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate {
                try {
                    string exe = TsExe();
                    if (exe == null) { _directUrl = null; return; }
                    string js = TsRun(exe, "status --json", 15000);
                    var st = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(js);
                    var self = st != null && st.ContainsKey("Self") ? st["Self"] as Dictionary<string, object> : null;
                    string dns = self != null && self.ContainsKey("DNSName") ? Convert.ToString(self["DNSName"]).TrimEnd('.') : "";
                    string serve = TsRun(exe, "serve status", 15000);
                    _directUrl = (dns.EndsWith(".ts.net") && serve.Contains(dns + ":" + TsHttpsPort) && serve.Contains("127.0.0.1:" + Port(cfg)))
                        ? "https://" + dns + ":" + TsHttpsPort : null;
                } catch { _directUrl = null; }
            }));
            return _directUrl;
        }

        static void Send(System.IO.Stream s, int code, string type, byte[] data) {
            string cors = _cors == null ? "" :
                "\r\nAccess-Control-Allow-Origin: " + _cors + "\r\nAccess-Control-Allow-Headers: X-Spirit-Token, Content-Type" +
                "\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Private-Network: true" +
                "\r\nAccess-Control-Max-Age: 600\r\nVary: Origin";
            // Every response closes the connection and forbids caching. Codes other than 200 and
            // 204 get the reason phrase "Error".
            string head = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 204 ? "No Content" : "Error") +
                "\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length +
                "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer" + cors + "\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            s.Write(hb, 0, hb.Length);
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        static void Json(System.IO.Stream s, int code, object o) {
            var js = new JavaScriptSerializer();
            // The limit is raised to 32 MiB because the serializer's default is much smaller and
            // large replies would throw.
            js.MaxJsonLength = 32 * 1024 * 1024;
            Send(s, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(js.Serialize(o)));
        }

        /// <summary>
        /// Invalid, empty or non-object JSON, and JSON null, all yield an empty dictionary, so
        /// callers need no null checks.
        /// </summary>
        static Dictionary<string, object> Body(byte[] b) {
            try {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(b));
                return d ?? new Dictionary<string, object>();
            } catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// A missing key or a null value gives "".
        /// </summary>
        static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null ? d[k].ToString() : ""; }
    }
}
