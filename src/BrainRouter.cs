using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Chooses and calls the brain (cloud provider, local LM Studio / Ollama, Claude Desktop)
    // and owns the cloud_ai / key-store part of the config.
    public static class BrainRouter
    {
        // --- per-request state (set and read on the same request thread) ---
        [ThreadStatic] public static string LokalWunsch;    // local model id wished for this request (Thai/Typhoon), null = none
        /// <summary>
        /// [ThreadStatic] fields start at their default on each thread and keep their value after a
        /// request ends. A pooled thread carries them into its next request unless they are
        /// assigned again.
        /// </summary>
        [ThreadStatic] public static bool Live;             // live conversation: short timeouts
        [ThreadStatic] public static string HelferName;     // name of the helper/friend chatting, for the prompt
        [ThreadStatic] public static bool HelferFamilie;    // the helper is family
        [ThreadStatic] public static string KiLink;         // hand-over link to a bigger AI, null = none
        [ThreadStatic] public static string KiName;         // display name for KiLink

        // --- local server probe results ---
        public static bool LastLocalUp;                     // set by LocalStatus()
        /// <summary>
        /// Written on every EffectiveLocal call, null included. Describe prefers it over
        /// lokal_server and lokal_modell from the config.
        /// </summary>
        public static string[] LastLocal;                   // {server, model} last found by EffectiveLocal, or null

        // --- provider table: parallel arrays ---
        public static readonly string[] ProviderIds = { "openrouter", "gemini", "groq", "openai", "anthropic" };
        /// <summary>
        /// ProviderNames, Modelle and KeyUrls are read at the index of the id in ProviderIds, so a
        /// new provider goes into all four arrays at the same position.
        /// </summary>
        public static readonly string[] ProviderNames = { "OpenRouter", "Google Gemini", "Groq", "OpenAI", "Anthropic" };
        /// <summary>
        /// The first model of each row is the default. Model(), Ask and AskCloudCompat take [0], so
        /// no row may be empty.
        /// </summary>
        static readonly string[][] Modelle = {
            new[] { "google/gemma-4-31b-it:free", "nvidia/nemotron-3-ultra-550b-a55b:free", "openrouter/auto" },
            new[] { "gemini-2.5-flash", "gemini-2.5-pro" },
            new[] { "llama-3.3-70b-versatile", "openai/gpt-oss-120b" },
            new[] { "gpt-4o-mini", "gpt-4o" },
            new[] { "claude-sonnet-5-5" } };
        static readonly string[] KeyUrls = { "https://openrouter.ai/keys", "https://aistudio.google.com/apikey", "https://console.groq.com/keys", "https://platform.openai.com/api-keys", "https://console.anthropic.com" };
        // Fixed API addresses of the providers; SPIRIT_KI_URL points all of them at another host (test servers).
        static readonly string[][] Basen = {
            new[] { "openrouter", "https://openrouter.ai/api/v1" }, new[] { "gemini", "https://generativelanguage.googleapis.com/v1beta" },
            new[] { "groq", "https://api.groq.com/openai/v1" }, new[] { "openai", "https://api.openai.com/v1" }, new[] { "anthropic", "https://api.anthropic.com/v1" } };
        /// <summary>
        /// 1 &lt;&lt; 26 = 67,108,864 characters, far above the serializer's default of 2,097,152,
        /// so long answers and large request bodies still serialize.
        /// </summary>
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 1 << 26 };

        // ------------------------------------------------------------------
        // config accessors
        // ------------------------------------------------------------------
        public static string S(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || k == null || !d.TryGetValue(k, out v) || v == null) return "";
            // Never returns null. The invariant culture keeps 0.5 as "0.5" on any locale, and a
            // JSON true arrives as "True".
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
        static bool Wahr(Dictionary<string, object> d, string k)
        {
            string v = S(d, k).ToLowerInvariant();
            // Lowercasing lets a JSON true ("True" via S) match. A missing key or any other text
            // counts as false.
            return v == "true" || v == "1";
        }
        public static string Mode(Dictionary<string, object> cfg)
        {
            // As the setup wizard reads it: no "gehirn" means cloud, any other value than cloud or claude_desktop local.
            string g = S(cfg, "gehirn");
            if (g.Length == 0) return "cloud";
            // For example, a missing value gives "cloud", "claude_desktop" stays, and "ollama" or
            // "xyz" give "lokal".
            return g == "cloud" || g == "claude_desktop" ? g : "lokal";
        }
        // Cloud first: cloud mode, or Claude Desktop mode with a cloud key (the cockpit window answers through it).
        static bool CloudZuerst(Dictionary<string, object> cfg)
        {
            // && binds before ||, so cloud mode alone is enough, while Claude Desktop mode also
            // needs a key.
            return Mode(cfg) == "cloud" || Mode(cfg) == "claude_desktop" && Key(cfg).Length > 0;
        }
        public static Dictionary<string, object> Cloud(Dictionary<string, object> cfg)
        {
            // A null config gets a detached empty dictionary, and anything written into it is
            // lost.
            if (cfg == null) return new Dictionary<string, object>();
            object o; Dictionary<string, object> cl = cfg.TryGetValue("cloud_ai", out o) ? o as Dictionary<string, object> : null;
            // Reading writes: a missing or non-dictionary cloud_ai is replaced by an empty one
            // inside cfg.
            if (cl == null) { cl = new Dictionary<string, object>(); cfg["cloud_ai"] = cl; }
            return cl;
        }
        public static Dictionary<string, object> KeyStore(Dictionary<string, object> cfg)
        {
            if (cfg == null) return new Dictionary<string, object>();
            object o; Dictionary<string, object> ks = cfg.TryGetValue("api_keys", out o) ? o as Dictionary<string, object> : null;
            if (ks == null) { ks = new Dictionary<string, object>(); cfg["api_keys"] = ks; }
            // The active provider's key always stands in the store as well (not the Claude subscription).
            Dictionary<string, object> cl = Cloud(cfg);
            string p = S(cl, "anbieter"), k = S(cl, "api_key").Trim();
            // Copies the active key into api_keys under the provider id, skipping the Claude
            // subscription and its "abo" placeholder. It only writes when the stored value
            // differs. Key() can call this, so plain reads may change cfg.
            if (p.Length > 0 && k.Length > 0 && p != "claude_abo" && k != "abo" && S(ks, p).Trim() != k) ks[p] = k;
            return ks;
        }
        public static string Provider(Dictionary<string, object> cfg)
        {
            string p = S(Cloud(cfg), "anbieter");
            return p.Length > 0 ? p : "openrouter";
        }
        public static string Key(Dictionary<string, object> cfg)
        {
            string k = S(Cloud(cfg), "api_key").Trim();
            // An empty api_key in cloud_ai falls back to the stored key of the active provider.
            if (k.Length == 0) k = S(KeyStore(cfg), Provider(cfg)).Trim();
            return k;
        }
        public static string Model(Dictionary<string, object> cfg)
        {
            string m = S(Cloud(cfg), "modell");
            if (m.Length > 0) return m;
            string[] sg = ModelSuggestions(Provider(cfg));
            return sg.Length > 0 ? sg[0] : "";
        }
        public static string ProviderName(string id)
        {
            int i = Array.IndexOf(ProviderIds, id);
            if (i >= 0) return ProviderNames[i];
            if (id == "claude_abo") return Lang.T("Claude (subscription)", "Claude (Abo)");
            if (id == "lokal") return Lang.T("Local AI", "Lokale KI");
            return id ?? "";
        }
        public static string[] ModelSuggestions(string id)
        {
            int i = Array.IndexOf(ProviderIds, id);
            if (i >= 0) return Modelle[i];
            // Unknown ids get an empty array, for which Model() yields "".
            return id == "claude_abo" ? new[] { "sonnet" } : new string[0];
        }
        public static string KeyUrl(string id)
        {
            int i = Array.IndexOf(ProviderIds, id);
            return i >= 0 ? KeyUrls[i] : "";
        }
        public static string Describe(Dictionary<string, object> cfg)
        {
            string m = Mode(cfg);
            if (m == "lokal")
            {
                string[] l = LastLocal;
                // The last probe result wins over the config. Any server other than "ollama" is
                // shown as LM Studio.
                string server = l != null ? (l[0] == "ollama" ? "Ollama" : "LM Studio") : S(cfg, "lokal_server") == "ollama" ? "Ollama" : "LM Studio";
                string model = l != null ? l[1] : S(cfg, "lokal_modell");
                return Lang.T("Local AI", "Lokale KI") + " · " + server + (model.Length > 0 ? " · " + model : "");
            }
            if (m == "claude_desktop") return "Claude Desktop";
            if (Key(cfg).Length == 0) return Lang.T("no AI set up yet", "noch keine KI eingerichtet");
            return ProviderName(Provider(cfg)) + " · " + Model(cfg);
        }
        // Active provider first, then the other providers that have a key.
        public static IEnumerable<string> Reihenfolge(Dictionary<string, object> cfg)
        {
            var l = new List<string>();
            string p = Provider(cfg);
            // The active provider comes first only when it has a key. The others follow in
            // ProviderIds order, each once: active groq with stored openrouter and groq keys gives
            // [groq, openrouter].
            if (Key(cfg).Length > 0) l.Add(p);
            Dictionary<string, object> ks = KeyStore(cfg);
            foreach (string id in ProviderIds)
                if (!l.Contains(id) && S(ks, id).Trim().Length > 0) l.Add(id);
            return l;
        }

        // ------------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------------
        internal static string Umleiten(string url)
        {
            string basis = Environment.GetEnvironmentVariable("SPIRIT_KI_URL");
            if (string.IsNullOrEmpty(basis) || url == null) return url;
            foreach (string[] b in Basen)
            {
                Uri u = new Uri(b[1]);
                string host = u.Scheme + "://" + u.Host;
                if (url.StartsWith(host, StringComparison.OrdinalIgnoreCase)) return basis.TrimEnd('/') + url.Substring(host.Length);
            }
            return url;
        }
        internal static string Basis(string provider, Dictionary<string, object> cfg)
        {
            // api_basis belongs to OpenRouter only; a leftover one must not take another provider's key.
            if (provider == "openrouter" && cfg != null && Provider(cfg) == "openrouter")
            {
                // The trailing slash is trimmed so that appending "/chat/completions" gives a
                // single slash.
                string b = S(Cloud(cfg), "api_basis").TrimEnd('/');
                if (b.Length > 0) return b;
            }
            foreach (string[] b in Basen) if (b[0] == provider) return b[1];
            // Null marks an unknown provider, which CallOnce turns into an error message.
            return null;
        }

        public static string Http(string url, Dictionary<string, string> headers, Dictionary<string, object> body, out string err)
        {
            int status;
            // Live conversations wait 30 s, all others 120 s.
            return Http(url, headers, body, Live ? 30000 : 120000, out err, out status);
        }
        internal static string Http(string url, Dictionary<string, string> headers, Dictionary<string, object> body, int ms, out string err, out int status)
        {
            err = null; status = 0;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Umleiten(url));
                // Timeout bounds the wait for the response and ReadWriteTimeout each stream read;
                // both get the same ms. No body means GET.
                req.Method = body == null ? "GET" : "POST"; req.Timeout = ms; req.ReadWriteTimeout = ms;
                if (headers != null) foreach (var h in headers) req.Headers[h.Key] = h.Value;
                if (body != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    // UTF8Encoding(false) writes no byte-order mark ahead of the JSON.
                    byte[] data = new UTF8Encoding(false).GetBytes(Ser.Serialize(body));
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)resp.StatusCode;
                    return r.ReadToEnd();
                }
            }
            catch (WebException we)
            {
                HttpWebResponse resp = we.Response as HttpWebResponse;
                // When there is no response at all (DNS failure, timeout, refused connection),
                // status stays 0, which Call does not treat as a key problem.
                if (resp == null) { err = we.Message; return null; }
                status = (int)resp.StatusCode;
                err = "HTTP " + status;
                try
                {
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        // Keeps up to 200 characters of the first "message" value in the error
                        // body. It stops at the first quote, so an escaped quote cuts it short.
                        Match m = Regex.Match(r.ReadToEnd(), "\"message\"\\s*:\\s*\"([^\"]{0,200})");
                        if (m.Success) err += ": " + m.Groups[1].Value;
                    }
                }
                catch { }
                return null;
            }
            catch (Exception e) { err = e.Message; return null; }
        }

        // ------------------------------------------------------------------
        // calls per API family
        // ------------------------------------------------------------------
        public static string Call(string provider, string key, string model, string system, List<string[]> msgs, out string err)
        {
            return Call(provider, key, model, system, msgs, null, out err);
        }
        static string Call(string provider, string key, string model, string system, List<string[]> msgs, Dictionary<string, object> cfg, out string err)
        {
            err = null;
            // The subscription and local paths have no key to rotate and return after one attempt.
            if (provider == "claude_abo") return SpiritClaudeAbo.Run(SpiritGedaechtnis.Vault, system, msgs, out err);
            if (provider == "lokal") return Lokal(system, msgs, cfg, out err);
            if (model == null || model.Length == 0) { string[] sg = ModelSuggestions(provider); model = sg.Length > 0 ? sg[0] : ""; }
            string eff = key ?? "";
            // A key that is still cooling down is swapped before the first attempt, if KeyPool has
            // another.
            if (KeyPool.Cooled(eff)) { string n = KeyPool.Next(provider, eff); if (n != null) eff = n; }
            // At most 8 attempts. Only 429, 401, 402 and 403 move on to the next key; any other
            // failure returns at once.
            for (int v = 0; v < 8; v++)
            {
                int status;
                string txt = CallOnce(provider, eff, model, system, msgs, cfg, out err, out status);
                // A null text with status 200 (an empty or unreadable answer) also returns here
                // without trying another key.
                if (txt != null || (status != 429 && status != 401 && status != 402 && status != 403)) return txt;
                KeyPool.Cool(eff, KeyPool.PauseMs(status, 60000));
                string next = KeyPool.Next(provider, eff);
                // With no other key left, this gives up with the error of this attempt.
                if (next == null) return null;
                KeyPool.Note(provider, eff, next, status);
                eff = next;
            }
            // Eight refused keys in a row end here with the last attempt's error.
            return null;
        }
        static string CallOnce(string provider, string key, string model, string system, List<string[]> msgs, Dictionary<string, object> cfg, out string err, out int status)
        {
            err = null; status = 0;
            string basis = Basis(provider, cfg);
            if (basis == null) { err = Lang.T("unknown provider: ", "unbekannter Anbieter: ") + provider; return null; }
            var headers = new Dictionary<string, string>();
            var body = new Dictionary<string, object>();
            string url;
            if (provider == "anthropic")
            {
                url = basis + "/messages";
                // The Messages API requires the anthropic-version header; this value fixes the
                // request and response format.
                headers["x-api-key"] = key; headers["anthropic-version"] = "2023-06-01";
                body["model"] = model; body["max_tokens"] = 8192;   // required here; room for a whole page (the website builder's other paths allow 7000)
                if (!string.IsNullOrEmpty(system)) body["system"] = system;
                body["messages"] = Nachrichten(msgs, null, false);
            }
            else if (provider == "gemini")
            {
                // Gemini takes the model in the path and the system text as systemInstruction, and
                // calls the assistant role "model".
                url = basis + "/models/" + model + ":generateContent";
                headers["x-goog-api-key"] = key;
                if (!string.IsNullOrEmpty(system)) body["systemInstruction"] = new Dictionary<string, object> { { "parts", new object[] { new Dictionary<string, object> { { "text", system } } } } };
                var inhalt = new List<object>();
                // Every role except "assistant" is sent as "user".
                foreach (string[] m in msgs) inhalt.Add(new Dictionary<string, object> { { "role", m[0] == "assistant" ? "model" : "user" }, { "parts", new object[] { new Dictionary<string, object> { { "text", m[1] ?? "" } } } } });
                body["contents"] = inhalt.ToArray();
            }
            else
            {
                url = basis + "/chat/completions";
                headers["Authorization"] = "Bearer " + key;
                if (provider == "openrouter") headers["X-Title"] = "Spirit Core Engine";
                body["model"] = model;
                body["messages"] = Nachrichten(msgs, system, NoSystemRole(model));
            }
            string raw = Http(url, headers, body, Live ? 30000 : 120000, out err, out status);
            if (raw == null) return null;
            string txt = Antworttext(provider, raw);
            // An answer that is empty after removing think blocks counts as a failure. Its status
            // is 200, so Call does not rotate keys for it.
            if (string.IsNullOrEmpty(txt)) { err = Lang.T("empty answer", "leere Antwort"); return null; }
            return txt;
        }
        // {role, content} list for the chat APIs; without a system role the rules travel in the first user message.
        internal static object[] Nachrichten(List<string[]> msgs, string system, bool ohneSystem)
        {
            var l = new List<object>();
            string vorne = "";
            if (!string.IsNullOrEmpty(system))
            {
                // For models without a system role, the system text is glued to the first user
                // message.
                if (ohneSystem) vorne = system + "\n\n";
                else l.Add(new Dictionary<string, object> { { "role", "system" }, { "content", system } });
            }
            foreach (string[] m in msgs ?? new List<string[]>())
            {
                // Any role other than "assistant", "system" included, is sent as "user".
                string role = m[0] == "assistant" ? "assistant" : "user";
                string c = m[1] ?? "";
                // Only the first user message gets the prefix, and with no user message the system
                // text is dropped. System "R" with [assistant "a", user "b"] gives [assistant "a",
                // user "R\n\nb"].
                if (vorne.Length > 0 && role == "user") { c = vorne + c; vorne = ""; }
                l.Add(new Dictionary<string, object> { { "role", role }, { "content", c } });
            }
            return l.ToArray();
        }
        static string Antworttext(string provider, string raw)
        {
            try
            {
                // JSON that fails to parse, or a shape that does not fit, ends in null.
                var o = Ser.Deserialize<Dictionary<string, object>>(raw);
                var sb = new StringBuilder();
                if (provider == "anthropic")
                {
                    // Only blocks of type "text" count; other block types are skipped.
                    foreach (object p in (o["content"] as ArrayList) ?? new ArrayList())
                    { var d = p as Dictionary<string, object>; if (d != null && S(d, "type") == "text") sb.Append(S(d, "text")); }
                }
                else if (provider == "gemini")
                {
                    // Only the first candidate is read, and missing keys throw into the null
                    // below.
                    var cand = ((o["candidates"] as ArrayList)[0] as Dictionary<string, object>)["content"] as Dictionary<string, object>;
                    foreach (object p in (cand["parts"] as ArrayList) ?? new ArrayList()) sb.Append(S(p as Dictionary<string, object>, "text"));
                }
                else if (o.ContainsKey("choices"))
                    sb.Append(S(((o["choices"] as ArrayList)[0] as Dictionary<string, object>)["message"] as Dictionary<string, object>, "content"));
                else if (o.ContainsKey("message"))
                    sb.Append(S(o["message"] as Dictionary<string, object>, "content"));
                // Removes each <think>…</think> block (shortest match, across lines), then trims.
                // A reply made only of thinking becomes empty.
                return Regex.Replace(sb.ToString(), "<think>[\\s\\S]*?</think>", "").Trim();
            }
            catch { return null; }
        }
        // Chat with the local model (LM Studio or Ollama, OpenAI-compatible /v1).
        static string Lokal(string system, List<string[]> msgs, Dictionary<string, object> cfg, out string err)
        {
            err = null;
            string[] eff = EffectiveLocal(cfg);
            if (eff == null) { err = Lang.T("no local AI running", "keine lokale KI gestartet"); return null; }
            // Local calls pin temperature to 0.5, while cloud calls send none.
            var body = new Dictionary<string, object> { { "model", eff[1] }, { "temperature", 0.5 }, { "messages", Nachrichten(msgs, system, NoSystemRole(eff[1])) } };
            int status;
            // Outside live talk, local models get 300 s, more than the 120 s for cloud calls.
            string raw = Http(LokalUrl(eff[0]) + "/chat/completions", null, body, Live ? 30000 : 300000, out err, out status);
            if (raw == null) return null;
            string txt = Antworttext("lokal", raw);
            if (string.IsNullOrEmpty(txt)) { err = Lang.T("empty answer", "leere Antwort"); return null; }
            return txt;
        }
        /// <summary>
        /// Any server name other than "ollama" goes to port 1234.
        /// </summary>
        internal static string LokalUrl(string server) { return server == "ollama" ? "http://127.0.0.1:11434/v1" : "http://127.0.0.1:1234/v1"; }

        public static string Test(string provider, string key, string model, out string err)
        {
            // The subscription runs without a key; every other provider needs one.
            if (string.IsNullOrEmpty(key) && provider != "claude_abo") { err = Lang.T("no key", "kein Schlüssel"); return null; }
            // Test passes no cfg, so OpenRouter's api_basis is not used and the built-in address
            // is tested.
            return Call(provider, key, model, "Antworte nur mit OK.", new List<string[]> { new[] { "user", "Test" } }, out err);
        }

        // One-shot call with the brain cfg chooses; no persona, tools or vault context.
        public static string Plain(string system, string user, string vault, Dictionary<string, object> cfg)
        {
            string err; string txt = null;
            var msgs = new List<string[]> { new[] { "user", user ?? "" } };
            // nur_lokal skips all cloud providers. The local model is always the last try.
            bool nurLokal = Wahr(cfg, "nur_lokal");
            if (!nurLokal && CloudZuerst(cfg))
                foreach (string p in Reihenfolge(cfg))
                {
                    // Non-active providers get an empty model, which Call replaces with their
                    // first suggestion.
                    txt = Call(p, p == Provider(cfg) ? Key(cfg) : S(KeyStore(cfg), p).Trim(), p == Provider(cfg) ? Model(cfg) : "", system, msgs, cfg, out err);
                    if (txt != null) return txt;
                }
            return Lokal(system, msgs, cfg, out err);
        }

        public static Dictionary<string, object> AskCloudCompat(Dictionary<string, object> args, string vault, Dictionary<string, object> cfg)
        {
            // OpenRouter: Orchester.AskCloud answers with its own model table.
            string p = Provider(cfg);
            if (p == "openrouter") return null;
            var r = new Dictionary<string, object>(); r["tier"] = "GELB";
            string prompt = S(args, "prompt"); if (prompt.Length == 0) prompt = S(args, "query");
            // The prompt comes from "prompt", else from "query"; whitespace alone is rejected.
            if (prompt.Trim().Length == 0) { r["ok"] = false; r["error"] = "Kein Prompt angegeben."; return r; }
            if (Key(cfg).Length == 0 && p != "claude_abo") { r["ok"] = false; r["error"] = "Kein Cloud-API-Schluessel hinterlegt."; return r; }
            // Same daily limit and counter as Orchester.AskCloud; ziel picks that family's provider when its key is stored.
            int limit = 50; try { limit = Convert.ToInt32(Cloud(cfg)["tageslimit"]); } catch { }
            // The limit comes from cloud_ai.tageslimit and is 50 when the key is missing or its
            // value does not convert. Here the counter is only read, not raised.
            if (Orchester.CloudZaehler(vault, false) >= limit) { r["ok"] = false; r["error"] = "Tageslimit von " + limit + " Cloud-Anfragen erreicht."; return r; }
            string ziel = S(args, "ziel").ToLowerInvariant();
            if (ziel != "claude" && ziel != "gemini" && ziel != "chatgpt") ziel = "standard";
            // Maps ziel to a provider id: claude becomes anthropic, chatgpt becomes openai, gemini
            // stays.
            string zp = ziel == "claude" ? "anthropic" : ziel == "chatgpt" ? "openai" : ziel, key = Key(cfg), model = Model(cfg);
            // Switches only when that provider has a stored key, and then takes its first
            // suggested model, not the configured one.
            if (zp != "standard" && zp != p && S(KeyStore(cfg), zp).Trim().Length > 0) { p = zp; key = S(KeyStore(cfg), zp).Trim(); model = ModelSuggestions(zp)[0]; }
            // Reports "standard" when no switch happened, e.g. ziel chatgpt without an openai key.
            // Ziel gemini with gemini already active keeps "gemini".
            if (zp != p) ziel = "standard";
            int maskiert;
            // Only the masked prompt is sent, and the answer is unmasked at the end.
            string geschickt = CoreGuard.MaskSensitiveText(prompt, vault, out maskiert);
            string err;
            // The counter is raised before the call, so failed calls use up the daily limit too.
            Orchester.CloudZaehler(vault, true);
            string txt = Call(p, key, model, "Du arbeitest im Team mit anderen KIs ueber die lokale Spirit Core Engine. Platzhalter wie [SPIRIT_IBAN_1] niemals veraendern. Antworte knapp.",
                new List<string[]> { new[] { "user", geschickt } }, cfg, out err);
            r["modell"] = model; r["ok"] = txt != null;
            if (txt == null) { r["error"] = err; return r; }
            try { CoreGuard.AuditLog(vault, "GELB", "spirit_ask_cloud_ai", ziel + " via " + model + " (getarnt)"); } catch { }
            r["ziel"] = ziel; r["getarnt"] = geschickt != prompt; r["answer"] = CoreGuard.UnmaskText(txt, vault);
            return r;
        }

        // ------------------------------------------------------------------
        // local models
        // ------------------------------------------------------------------
        public static List<string[]> LocalModels()
        {
            var l = new List<string[]>();
            int st; string err;
            // The port probe (kept 20 s) comes first, so a closed port costs no 4 s HTTP wait. LM
            // Studio models are listed before Ollama's, so EffectiveLocal's fallback prefers LM
            // Studio.
            string lm = PortOffenOeffentlich(1234) ? Http("http://127.0.0.1:1234/v1/models", null, null, 4000, out err, out st) : null;
            try
            {
                // Ids containing "embed" are skipped, and unreadable JSON just leaves this server
                // out.
                if (lm != null)
                    foreach (object o in (Ser.Deserialize<Dictionary<string, object>>(lm)["data"] as ArrayList) ?? new ArrayList())
                    { string id = S(o as Dictionary<string, object>, "id"); if (id.Length > 0 && !id.Contains("embed")) l.Add(new[] { "lmstudio", id }); }
            }
            catch { }
            string ol = PortOffenOeffentlich(11434) ? Http("http://127.0.0.1:11434/api/tags", null, null, 4000, out err, out st) : null;
            try
            {
                if (ol != null)
                    foreach (object o in (Ser.Deserialize<Dictionary<string, object>>(ol)["models"] as ArrayList) ?? new ArrayList())
                    { string id = S(o as Dictionary<string, object>, "name"); if (id.Length > 0 && !id.Contains("embed")) l.Add(new[] { "ollama", id }); }
            }
            catch { }
            return l;
        }
        public static string LocalStatus()
        {
            List<string[]> l = LocalModels();
            int lm = 0, ol = 0;
            // Any server other than "ollama" counts as LM Studio.
            foreach (string[] m in l) if (m[0] == "ollama") ol++; else lm++;
            LastLocalUp = l.Count > 0;
            string aus = Lang.T("off", "aus");
            // "off" only when the port is closed; an open port with nothing listed shows "0
            // models".
            return "LM Studio: " + (PortOffenOeffentlich(1234) ? lm + Lang.T(" models", " Modelle") : aus) + ", Ollama: " + (PortOffenOeffentlich(11434) ? ol + Lang.T(" models", " Modelle") : aus);
        }
        public static string[] EffectiveLocal(Dictionary<string, object> cfg)
        {
            string[] r = null;
            List<string[]> alle = null;
            string wunsch = LokalWunsch;
            // Order: the model wished for this request, the model Audiobook has loaded, the
            // configured model, then the first one found.
            if (!string.IsNullOrEmpty(wunsch))
            {
                alle = LocalModels();
                foreach (string[] m in alle) if (m[1] == wunsch) { r = m; break; }
            }
            if (r == null) r = Audiobook.LoadedLocal();
            if (r == null)
            {
                // LocalModels runs at most once per call.
                if (alle == null) alle = LocalModels();
                string server = S(cfg, "lokal_server"), model = S(cfg, "lokal_modell");
                // An empty lokal_server matches either server.
                foreach (string[] m in alle) if (m[1] == model && (server.Length == 0 || m[0] == server)) { r = m; break; }
                // With no match it falls back to the first model found, so a running server is
                // used even when another model is configured.
                if (r == null && alle.Count > 0) r = alle[0];
            }
            // Stored even when null, so Describe then falls back to the config.
            LastLocal = r;
            return r;
        }
        // Templates without a system role (Gemma): the rules then travel in the user message.
        public static bool NoSystemRole(string model)
        {
            // A case-insensitive substring test: "google/gemma-4-31b-it:free", OpenRouter's first
            // suggestion, counts.
            return (model ?? "").ToLowerInvariant().Contains("gemma");
        }
        static readonly Dictionary<int, KeyValuePair<bool, DateTime>> _ports = new Dictionary<int, KeyValuePair<bool, DateTime>>();
        // Is a local AI port open? The answer is kept 20 s.
        public static bool PortOffenOeffentlich(int port)
        {
            lock (_ports)
            {
                KeyValuePair<bool, DateTime> v;
                // A result younger than 20 s is reused.
                if (_ports.TryGetValue(port, out v) && (DateTime.Now - v.Value).TotalSeconds < 20) return v.Key;
            }
            // The probe runs outside the lock, so two threads may probe the same port at once; the
            // later result is kept.
            bool ok = SpiritLokalHeilen.Direkt(port);
            lock (_ports) _ports[port] = new KeyValuePair<bool, DateTime>(ok, DateTime.Now);
            return ok;
        }
        public static void PortMerkerLeeren() { lock (_ports) _ports.Clear(); }
        // The local Typhoon model (Thai), or null.
        public static string Typhoon()
        {
            // Returns the first model whose id contains "typhoon" in any case; errors count as
            // none.
            try { foreach (string[] m in LocalModels()) if (m[1].ToLowerInvariant().Contains("typhoon")) return m[1]; } catch { }
            return null;
        }

        // ------------------------------------------------------------------
        // hand-over to a bigger AI
        // ------------------------------------------------------------------
        static readonly Regex RxNachdenken = new Regex(@"\b(erkl(ä|ae)r\w*\s+(mir\s+)?ausf(ü|ue)hrlich|denk\w*\s+(gr(ü|ue)ndlich|genau)\s+nach|analysier\w*|vergleich\w*|pro\s+und\s+contra|vor-?\s+und\s+nachteile|strategie\w*|businessplan|konzept\w*|essay|aufsatz|explain\s+in\s+detail|think\s+(it\s+)?through|analy[sz]e|compare|pros\s+and\s+cons|strategy)\b", RegexOptions.IgnoreCase);
        public static bool Nachdenken(string text)
        {
            string t = text ?? "";
            // Over 600 characters, or a keyword such as "vergleich", "pros and cons" or "analyze",
            // counts as needing deeper thought.
            return t.Length > 600 || RxNachdenken.IsMatch(t);
        }
        public static bool GrossesGehirn(Dictionary<string, object> cfg)
        {
            // Only cloud mode counts; local and Claude Desktop never count as big.
            if (Mode(cfg) != "cloud") return false;
            string p = Provider(cfg), m = Model(cfg).ToLowerInvariant();
            // Matched on the lowercased model: "gpt-4o-mini" counts via "gpt-4" and
            // "gemini-2.5-pro" counts, but "gemini-2.5-flash" does not.
            return p == "anthropic" || p == "claude_abo" || Regex.IsMatch(m, @"gpt-(4|5)|gemini-[\d.]+-pro|claude|opus|sonnet|nemotron-3-ultra|gpt-oss-120b");
        }
        public static string KiUebergabe(string text, Dictionary<string, object> cfg, out string kiName)
        {
            // The hand-over always goes to Claude, whatever cfg holds.
            kiName = "Claude";
            string q = text ?? "";
            // Cut to 1500 characters before escaping. Escaping can make the URL several times
            // longer, since each "ä" becomes "%C3%A4".
            if (q.Length > 1500) q = q.Substring(0, 1500);
            return "https://claude.ai/new?q=" + Uri.EscapeDataString(q);
        }

        // ------------------------------------------------------------------
        // outside apps
        // ------------------------------------------------------------------
        static string ClaudeKonfig() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json"); }
        public static bool ClaudeDesktopInstalled()
        {
            try
            {
                // Either folder counts as installed.
                return Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"))
                    || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude"));
            }
            catch { return false; }
        }
        public static bool ClaudeDesktopConnected()
        {
            // Connected means the config file mentions "spirit-core-engine"; read errors count as
            // not connected.
            try { return File.Exists(ClaudeKonfig()) && File.ReadAllText(ClaudeKonfig()).Contains("spirit-core-engine"); } catch { return false; }
        }
        public static string TelegramBotName(string token, out string err)
        {
            int st;
            // The token sits in the URL path, and a failed request leaves its error in err.
            string raw = Http("https://api.telegram.org/bot" + token + "/getMe", null, null, 15000, out err, out st);
            if (raw == null) return null;
            try
            {
                var r = Ser.Deserialize<Dictionary<string, object>>(raw)["result"] as Dictionary<string, object>;
                string u = S(r, "username");
                if (u.Length > 0) return "@" + u;
            }
            catch { }
            err = Lang.T("no bot name in the answer", "kein Bot-Name in der Antwort");
            return null;
        }

        // ------------------------------------------------------------------
        // Ask: Spirit's whole chat turn
        // ------------------------------------------------------------------
        static string Direkt(Func<string> f) { try { return f(); } catch { return null; } }

        /// <summary>
        /// Order: direct handlers, then cloud providers (when cloud comes first), the local model,
        /// the own PC's AI, a friend's AI, and finally model-free fallbacks. The first non-null
        /// answer wins.
        /// </summary>
        public static string Ask(string q, List<string[]> hist, string vault, Dictionary<string, object> cfg, out string label)
        {
            label = "Spirit";
            if (cfg == null) cfg = new Dictionary<string, object>();
            q = q ?? "";
            SpiritSchnell.Vault = vault;
            try { SpiritPersona.Setze(q, vault); } catch { }
            // Grounding state starts fresh each turn; Kontext and Tools are read back below for
            // the fallbacks.
            SpiritGrounding.Reset();
            bool helfer = CoreGuard.HelferChat;
            bool en = SpiritGrounding.IstEnglisch(q);
            string ans = null;
            if (helfer)
            {
                // Helper chats get only the family check, none of the direct handlers below.
                if (HelferFamilie) ans = Direkt(() => SpiritGedaechtnis.FamiliePruefe(q, vault, HelferName));
            }
            else
            {
                try { SpiritFragen.Beantworte(vault, q); } catch { }
                // Answers without a model, first come first served.
                Func<string>[] direkt = {
                    () => SpiritPersona.Befehl(q, vault),
                    () => SpiritGedaechtnis.Pruefe(q, vault),
                    () => SpiritAufraeumen.Befehl(q, vault),
                    () => SpiritDatenRueckholer.Befehl(q, vault, cfg),
                    () => SpiritMailImap.Befehl(q, vault, cfg),
                    () => MobileServer.PcStatusAntwort(q),
                    () => SpiritSelbstauskunft.Antwort(q),
                    () => SpiritAkten.Antwort(q, en),
                    () => SpiritSchnell.Antwort(q, hist),
                    () => CoreGuard.StammdatenAntwort(q, vault) };
                // Direkt turns an exception into null, so a failing handler passes the turn to the
                // next; the order decides which handler wins.
                foreach (var f in direkt) { ans = Direkt(f); if (ans != null) break; }
                if (ans == null && SpiritPersona.ZwillingChat && SpiritPersona.IstZwillingsFrage(q))
                {
                    string zm = "";
                    ans = Direkt(() => SpiritPersona.Zwilling(q, hist, VaultSearch.Answer(q, vault, cfg), out zm));
                    if (ans != null) label = Lang.T("Your Spirit", "Dein Spirit") + " · " + zm;
                }
                if (ans == null && SpiritAssistentLokal.Passt(q, cfg))
                {
                    string ll = "";
                    ans = Direkt(() => SpiritAssistentLokal.Antwort(q, hist, vault, cfg, out ll));
                    if (ans != null) label = ll;
                }
            }
            if (ans == null)
            {
                // A null from Direkt joins the prompt as empty text.
                string system = helfer ? SpiritHelfer.Hinweis(HelferName ?? "", HelferFamilie) + (en ? SpiritShield.RuleEn : SpiritShield.RuleDe)
                    : (en ? SpiritShield.RuleEn : SpiritShield.RuleDe) + SpiritHandbuch.Text + SpiritPersona.Prompt + " " + BrainLibrary.Current
                      + Direkt(() => MobileServer.GeraeteKontext()) + SpiritGrounding.SprachZusatz(q);
                var msgs = new List<string[]>();
                // History entries need a role and a text; null or shorter entries are dropped.
                if (hist != null) foreach (string[] m in hist) if (m != null && m.Length > 1) msgs.Add(m);
                msgs.Add(new[] { "user", q });
                bool nurLokal = Wahr(cfg, "nur_lokal");
                string err = null;
                var trace = new List<string>();
                if (!nurLokal && CloudZuerst(cfg))
                    foreach (string p in Reihenfolge(cfg))
                    {
                        bool aktiv = p == Provider(cfg);
                        // Non-active providers use their first suggested model.
                        string key = aktiv ? Key(cfg) : S(KeyStore(cfg), p).Trim(), model = aktiv ? Model(cfg) : ModelSuggestions(p)[0];
                        // Helper chats and the Claude subscription get a plain call; everything
                        // else goes through ToolBrain with tools.
                        ans = helfer || p == "claude_abo" ? Call(p, key, model, system, msgs, cfg, out err)
                            : ToolBrain.Run(p, key, model, system, msgs, vault, cfg, trace, out err);
                        if (ans != null) { label = ProviderName(p) + " · " + model; break; }
                    }
                if (ans == null)
                {
                    // Reached in local mode, with nur_lokal, or after every cloud provider failed.
                    string[] eff = EffectiveLocal(cfg);
                    if (eff != null)
                    {
                        ans = helfer ? Lokal(system, msgs, cfg, out err) : ToolBrain.Run("lokal", "", eff[1], system, msgs, vault, cfg, trace, out err);
                        if (ans != null) label = Lang.T("Local AI", "Lokale KI") + " · " + (eff[0] == "ollama" ? "Ollama" : "LM Studio") + " · " + eff[1];
                    }
                }
                string lbl = null;
                if (ans == null) { ans = Direkt(() => MobileServer.EigenePcKi(system, msgs, out lbl)); if (ans != null) label = lbl; }
                // The friend's AI is skipped with nur_lokal; the own PC's AI is not.
                if (ans == null && !nurLokal) { ans = Direkt(() => MobileServer.FreundesKi(system, msgs, out lbl)); if (ans != null) label = lbl; }
                if (ans == null && !helfer)
                {
                    // Model-free fallback from this turn's grounding context, then a vault search.
                    ans = SpiritGrounding.Rueckfall(q, (SpiritGrounding.Kontext ?? "") + "\n" + (SpiritGrounding.Tools ?? "")) ?? Direkt(() => VaultSearch.Answer(q, vault, cfg));
                    label = Lang.T("Spirit (without AI)", "Spirit (ohne KI)");
                }
                // err holds the last failed call's error, if any.
                if (ans == null) ans = Lang.T("No AI is reachable right now. Please set up a brain in the settings.", "Gerade ist keine KI erreichbar. Bitte richte in den Einstellungen ein Gehirn ein.") + (err != null ? " (" + err + ")" : "");
                else if (!helfer)
                {
                    // Identifiers, amounts and dates must stand in the sources of this request.
                    string frei = SpiritGrounding.Pruefe(q, ans, SpiritGrounding.Quellen(q, hist));
                    // frei is the unsupported value. The answer is replaced by the fallback, and
                    // the log keeps only its first two characters.
                    if (frei != null)
                    {
                        try { CoreGuard.AuditLog(vault, "GELB", "grounding", "Unbelegte Angabe in der Antwort ersetzt: " + frei.Substring(0, 2)); } catch { }
                        ans = SpiritGrounding.Rueckfall(q, (SpiritGrounding.Kontext ?? "") + "\n" + (SpiritGrounding.Tools ?? ""))
                              ?? (en ? "I can't find that in your documents." : SpiritAssistentLokal.NichtGefunden);
                    }
                }
            }
            // Shield cleaning runs on every answer, canned messages included, before raw JSON and
            // source lines are stripped.
            ans = SpiritShield.Clean(ans, cfg);
            string roh = ans;
            // If stripping fails, the cleaned answer is kept.
            ans = Direkt(() => SpiritAkten.OhneQuellen(SpiritAkten.OhneRohJson(roh, q))) ?? roh;
            // Helper chats get no tidy-up offer.
            if (!helfer) ans += Direkt(() => SpiritAufraeumen.Angebot(vault, cfg)) ?? "";
            // The user asks to hand the question to Claude.
            if (!helfer && Regex.IsMatch(q, @"\b(frag\w*|gib\w*|an)\s+(claude|eine gr(ö|oe)(ß|ss)ere ki)\b|\bask claude\b", RegexOptions.IgnoreCase))
            { string kn; KiLink = KiUebergabe(q, cfg, out kn); KiName = kn; }
            // The hand-over check above reads the question, not the answer. "frag claude …" or
            // "ask Claude …" fills KiLink and KiName for this thread.
            return ans;
        }
    }
}
