/*
 * Signs the user in to OpenRouter through the browser with PKCE and exchanges the returned code
 * for an API key. Run first builds a verifier and its challenge, then listens on a loopback port
 * and opens the sign-in page. It waits up to five minutes for the browser to hit /callback, then
 * posts the code together with the verifier. It returns the key, or null with err set to a
 * readable reason. BestFreeModel works on its own: it picks a free model id from the live model
 * list and falls back to a fixed id on any failure or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaTra {
    // PKCE login - S256, 48 random bytes as verifier, challenge = BASE64URL(SHA256(verifier)),
    // open https://openrouter.ai/auth?callback_url=...&code_challenge=...&code_challenge_method=S256,
    // the listener catches ?code=... on /callback, then POST {code, code_verifier, code_challenge_method}
    // to https://openrouter.ai/api/v1/auth/keys -> {"key":"sk-or-v1-..."}.
    public static class OpenRouterLogin {
        /// <summary>
        /// Gives base64url without padding. The 48-byte verifier becomes 64 characters with no '=',
        /// and a 32-byte SHA-256 hash gives 44 characters whose single '=' is trimmed, leaving 43.
        /// </summary>
        static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// Pick the highest-quality currently-free OpenRouter model that is online right now.
        /// The list changes daily (new model drops) - asking the live API beats a hard-coded default.
        public static string BestFreeModel() {
            string fallback = "google/gemma-4-31b-it:free";
            try {
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create("https://openrouter.ai/api/v1/models");
                q.Timeout = 15000; q.UserAgent = "ZenreVia";
                string json; using (WebResponse r = q.GetResponse()) using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd();
                List<string> free = new List<string>();
                // Ids ending in ":free" are pulled out of the raw JSON with a regex instead of a
                // parser. Duplicates are dropped and the order of first appearance is kept.
                foreach (Match m in Regex.Matches(json, "\"id\"\\s*:\\s*\"([^\"]+:free)\"")) if (!free.Contains(m.Groups[1].Value)) free.Add(m.Groups[1].Value);
                if (free.Count == 0) return fallback;
                // quality preference order (strong, key-less ":free" models first)
                string[] prefs = { "gpt-oss-120b", "llama-3.3-70b", "deepseek", "gemma-4-31b", "gemini", "gemma", "nemotron-3.5-super", "qwen3", "mistral-small", "llama", "nemotron" };
                // The outer loop runs over preferences, so the earliest matching preference wins
                // regardless of the API's order. Matching is by substring: with only
                // "a/gemma-2-9b:free" and "b/llama-3.1-8b:free" listed, "gemma" is tried before
                // "llama", so the gemma id is returned.
                foreach (string p in prefs) foreach (string f in free) if (f.ToLowerInvariant().Contains(p)) return f;
                // When no preference matches, the first free id in API order is used.
                return free[0];
            } catch { return fallback; }
        }

        public static string Run(out string err) {
            err = "";
            byte[] v = new byte[48]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(v);
            string verifier = B64Url(v); string challenge;
            // The challenge hashes the ASCII text of the encoded verifier, not the raw random
            // bytes, because S256 hashes the verifier string that is later sent.
            using (SHA256 sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            // Port 0 lets the OS pick a free port. The IPv6 listener reuses that port so
            // "localhost" works whichever address the browser resolves, and it is skipped if it
            // cannot start.
            TcpListener l4 = new TcpListener(IPAddress.Loopback, 0); l4.Start();
            int port = ((IPEndPoint)l4.LocalEndpoint).Port;
            TcpListener l6 = null; try { l6 = new TcpListener(IPAddress.IPv6Loopback, port); l6.Start(); } catch { l6 = null; }
            string code = null;
            try {
                string cb = "http://localhost:" + port + "/callback";
                // The callback URL is escaped, while the challenge needs no escaping because
                // B64Url output is already URL-safe.
                Process.Start("https://openrouter.ai/auth?callback_url=" + Uri.EscapeDataString(cb) + "&code_challenge=" + challenge + "&code_challenge_method=S256&key_label=" + Uri.EscapeDataString("Spirit Core Engine"));
                DateTime deadline = DateTime.UtcNow.AddMinutes(5);
                while (code == null && DateTime.UtcNow < deadline) {
                    // Polling with Pending and a 200 ms sleep keeps the deadline checked, since
                    // AcceptTcpClient would block with no timeout.
                    TcpListener use = l4.Pending() ? l4 : (l6 != null && l6.Pending() ? l6 : null);
                    if (use == null) { System.Threading.Thread.Sleep(200); continue; }
                    using (TcpClient c = use.AcceptTcpClient()) using (NetworkStream ns = c.GetStream()) {
                        StreamReader sr = new StreamReader(ns, Encoding.ASCII);
                        // Only the request line is read, and its second token is the path. For
                        // example, "GET /callback?code=abc HTTP/1.1" gives "/callback?code=abc".
                        string req = sr.ReadLine() ?? ""; string[] parts = req.Split(' ');
                        string path = parts.Length > 1 ? parts[1] : "/";
                        string body;
                        if (path.StartsWith("/callback")) {
                            int qi = path.IndexOf('?');
                            // If code= appears more than once, the last value wins. The value is
                            // URL-unescaped before use.
                            if (qi >= 0) foreach (string kv in path.Substring(qi + 1).Split('&')) if (kv.StartsWith("code=")) code = Uri.UnescapeDataString(kv.Substring(5));
                            body = code != null
                                ? "<html><body style='background:#060b16;color:#e2e8f0;font-family:Segoe UI;text-align:center;padding-top:80px'><h1 style='color:#00e1ff'>AI Spirit is connected!</h1><p>You can close this window and return to the Spirit Core Engine.</p></body></html>"
                                : "<html><body style='font-family:Segoe UI;padding:60px'><h2>Sign-in cancelled.</h2></body></html>";
                            // A callback without a code ends the wait at once: err is set and the
                            // deadline is moved to now.
                            if (code == null) { err = Lang.T("Sign-in cancelled.", "Anmeldung abgebrochen."); deadline = DateTime.UtcNow; }
                        } else body = "<html><body></body></html>";
                        byte[] resp = Encoding.UTF8.GetBytes(body);
                        // Content-Length is the byte count of the UTF-8 body, not its character
                        // count.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + resp.Length + "\r\nConnection: close\r\n\r\n");
                        ns.Write(head, 0, head.Length); ns.Write(resp, 0, resp.Length);
                    }
                }
            } catch (Exception ex) { err = ex.Message; }
            finally { try { l4.Stop(); } catch { } try { if (l6 != null) l6.Stop(); } catch { } }
            // err is still empty here only when the loop ran out the five minutes.
            if (code == null) { if (err.Length == 0) err = Lang.T("Timed out (5 minutes).", "Zeit abgelaufen (5 Minuten)."); return null; }

            // code -> API key
            try {
                // The OR adds TLS 1.2 without turning off protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["code"] = code; p["code_verifier"] = verifier; p["code_challenge_method"] = "S256";
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(p));
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create("https://openrouter.ai/api/v1/auth/keys");
                wr.Method = "POST"; wr.ContentType = "application/json"; wr.Timeout = 20000;
                using (Stream s = wr.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse resp = wr.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    Dictionary<string, object> j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    // The key must be longer than 10 characters. Anything else falls through to
                    // "No key received".
                    object key; if (j != null && j.TryGetValue("key", out key) && key != null && key.ToString().Length > 10) return key.ToString();
                }
                err = Lang.T("No key received.", "Kein Schlüssel erhalten.");
            } catch (WebException we) {
                // A WebException that carries a response means the server answered with an error
                // status. One without a response is reported as no connection.
                err = we.Response != null ? Lang.T("OpenRouter rejected the code.", "OpenRouter lehnt den Code ab.") : Lang.T("No internet connection.", "Keine Internetverbindung.");
            } catch (Exception ex) { err = ex.Message; }
            return null;
        }
    }
}
