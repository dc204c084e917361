using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;

namespace ZenvaTra
{
    public static partial class MobileServer
    {
        // --- lock objects ---
        static readonly object _lock = new object();
        static readonly object _rkLock = new object();
        static readonly object _frLock = new object();
        static readonly object _feedLock = new object();
        static readonly object _pnLock = new object();
        static readonly object _noteLock = new object();
        static readonly object _eintippLock = new object();
        static readonly object _freigabeLock = new object();
        static readonly object _chatLock = new object();

        // --- relay ---
        public static volatile string RelayState = "off";   // "off", "connecting", "online", "offline", "key rejected"
        static DateTime RelayOkAt = DateTime.MinValue;       // last good poll

        // --- pairing and helper invites (one slot each, 10 minutes) ---
        static string _pairCode = "";
        static DateTime _pairUntil = DateTime.MinValue;
        static string _helpCode = "";
        static DateTime _helpUntil = DateTime.MinValue;
        static string _helpName = "";
        static string _helpArt = "";

        // --- friends, feed, computing power ---
        static string _frCode = "";
        static DateTime _frUntil = DateTime.MinValue;
        static string _frPendingId = "";
        static DateTime _feedHolZeit = DateTime.MinValue;
        static readonly Dictionary<string, DateTime> _rkNein = new Dictionary<string, DateTime>();
        static int _rkLaeuft;          // Interlocked
        static int _gpuGb = -1;        // -1 = not asked yet

        // --- chat support ---
        static readonly Dictionary<string, Dictionary<string, object>> _msgIdCache = new Dictionary<string, Dictionary<string, object>>();
        static readonly List<string> _msgIdReihenfolge = new List<string>();
        static readonly Dictionary<string, string[]> _teile = new Dictionary<string, string[]>();   // mid -> {heard, text}
        static readonly Dictionary<string, DateTime> _teileZeit = new Dictionary<string, DateTime>();
        static readonly Random _witzRnd = new Random();
        static readonly string[] WitzThemen = { "Alltag", "Tiere", "Computer", "Essen", "Urlaub", "Schule", "Sport", "Familie", "Wetter", "Musik" };   // joke topics; indexed at random, so never empty
        static readonly Regex WitzFrage = new Regex(@"(?i)\b(witz\w*|joke\w*|lustig\w*|funny)\b");  // a request for a joke

        // --- phone apps ---
        static readonly string[][] HandyKatalog = {   // rows {id, name, icon, "pkg1|pkg2"}
            new[] { "whatsapp", "WhatsApp", "💬", "com.whatsapp|com.whatsapp.w4b" },
            new[] { "gmail", "Gmail", "✉️", "com.google.android.gm" },
            new[] { "telegram", "Telegram", "✈️", "org.telegram.messenger" },
            new[] { "outlook", "Outlook", "📧", "com.microsoft.office.outlook" },
            new[] { "facebook", "Facebook", "👍", "com.facebook.katana" },
            new[] { "messenger", "Messenger", "💭", "com.facebook.orca" },
            new[] { "instagram", "Instagram", "📷", "com.instagram.android" },
            new[] { "spotify", "Spotify", "🎵", "com.spotify.music" },
            new[] { "netflix", "Netflix", "🎬", "com.netflix.mediaclient" },
            new[] { "amazon", "Amazon", "📦", "com.amazon.mShop.android.shopping" },
            new[] { "youtube", "YouTube", "▶️", "com.google.android.youtube" } };
        static readonly Regex NutzZeile = new Regex(@"package=(\S+)\s+totalTimeUsed=""([\d:]+)""");   // a line of "dumpsys usagestats": group 1 package, group 2 [H:]MM:SS
        static DateTime _handyGeschaut = DateTime.MinValue;

        // --- status questions (PcStatusAntwort) ---
        static readonly Regex PcFrageRx = new Regex(@"(?i)\b(pcs?|computer\w*|rechner\w*|laptops?|ger(ä|ae)te?n?|devices?|machines?)\b");     // a question about which PCs Spirit runs on / which are on
        static readonly Regex KiFrageRx = new Regex(@"(?i)\b(ki|ai|modell\w*|models?|gehirn|brain|llm|geheimnis|secret|prompt)\b");     // a question about the AI itself (model, ...)
        static readonly Regex StatusWortRx = new Regex(@"(?i)\b(l(ä|ae)uf\w*|running|online|offline|verbunden|connected|an|aus|on|off|eingeschaltet|wach)\b");  // status words (läuft, online, verbunden, an, aus)

        // --- browser bridge, direct URL, brain timer ---
        static readonly string[] BrueckeIds = new string[0];      // ids of the known browser extension
        static DateTime _directChecked = DateTime.MinValue;
        static DateTime _gehirnZuletzt = DateTime.MinValue;

        // --- PC network over Tailscale ---
        static readonly Dictionary<string, object> _pnHallo = new Dictionary<string, object>();
        static readonly Dictionary<string, DateTime> _pnGesehen = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, DateTime> _pnErreicht = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, KeyValuePair<bool, DateTime>> _pnWhois = new Dictionary<string, KeyValuePair<bool, DateTime>>();
        static readonly Dictionary<string, Dictionary<string, object>> _pnJobs = new Dictionary<string, Dictionary<string, object>>();
        static readonly Dictionary<string, DateTime> _pnRechnenNein = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, DateTime> _pnUpdGesendet = new Dictionary<string, DateTime>();
        static readonly List<string> _pnFehler = new List<string>();
        static int _pnUpdLaeuft;       // Interlocked
        static DateTime _pnHalloZeit = DateTime.MinValue;
        static DateTime _pnGetFehlerZeit = DateTime.MinValue;
        static DateTime WachBis = DateTime.MinValue;

        // --- methods ---
        // The HTTP dispatcher called by Handle for every request.
        static void Route(Stream s, string method, string path, Dictionary<string, string> q, Dictionary<string, string> h, byte[] body, string remoteAddr)
        {
            // 1) Without a token: the app page, pairing with a one-time code, friends (their own
            //    token), and the window token for an own PC in the same Tailscale account.
            if (method == "GET" && (path == "/" || path == "/index.html"))
            { Send(s, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(MobileApp.Seite())); return; }
            if (method == "GET" && path == "/face.png")
            { byte[] f = MobileApp.Face(); if (f == null) Json(s, 404, new Dictionary<string, object> { { "ok", false } }); else Send(s, 200, "image/png", f); return; }
            if (path == "/api/pair" && method == "POST") { Koppeln(s, Body(body)); return; }
            if (path.StartsWith("/api/freund/", StringComparison.Ordinal))
            { if (!FreundeRoute(s, method, path, h, body)) Json(s, 404, new Dictionary<string, object> { { "ok", false } }); return; }
            if (path == "/api/pcnetz/fenster_token" && method == "POST")
            {
                // Only a PC in the same Tailscale account gets a window token without pairing; any
                // other caller receives 403.
                if (!GleichesKonto(remoteAddr)) { Json(s, 403, new Dictionary<string, object> { { "ok", false } }); return; }
                string pc = Str(Body(body), "name");
                // When the body has no name, the caller's address names the token.
                var ft = new Dictionary<string, object> { { "ok", true }, { "token", FernToken(pc.Length > 0 ? pc : remoteAddr) }, { "port", Port(_cfg) } };
                // The same addresses as the PC network's hallo message.
                if (RelayEnabled(_cfg)) ft["fern_url"] = RelayUrl(_vault, _cfg);
                try { string du = DirectUrl(_cfg); if (!string.IsNullOrEmpty(du)) ft["fern_direkt"] = du.TrimEnd('/') + "/"; } catch { }
                Json(s, 200, ft);
                return;
            }
            // 2) Every other route needs a paired device's token (a request forwarded from loopback gains nothing).
            if (!Authed(h, q)) { Json(s, 401, new Dictionary<string, object> { { "ok", false }, { "error", "token" } }); return; }
            // 3) Helpers only reach their allow-list.
            if (SpiritHelfer.IstHelfer(_dev) && !SpiritHelfer.Darf(path, method, _dev))
            { Json(s, 403, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Not allowed for helpers.", "Für Helfer nicht erlaubt.") } }); return; }
            // 4) Per request: twin chat, language of the live conversation.
            _zwReq = q.ContainsKey("zw") && q["zw"] == "1";
            _liveLang = q.ContainsKey("ll") ? q["ll"] : "";
            // Only POST bodies are parsed; a GET works with an empty dictionary.
            var b = method == "POST" ? Body(body) : new Dictionary<string, object>();
            // Each sub-router returns true once it has answered. They run only after the token and
            // helper checks, so moving them above step 2 or 3 would expose their paths without
            // authentication.
            if (BackupRoute(s, method, path, q, body) || FeedRoute(s, method, path, q, body) || FreundeBesitzerRoute(s, method, path, q, body) || GehirnRoute(s, method, path, q, body)) return;
            switch (path)
            {
                case "/api/status":
                    var st = new Dictionary<string, object> { { "ok", true }, { "version", "2.64.1" }, { "rolle", SpiritHelfer.IstHelfer(_dev) ? (SpiritHelfer.IstFamilie(_dev) ? "familie" : "helfer") : "besitzer" },
                        { "name", MeinName() }, { "pc", Environment.MachineName }, { "relay", RelayState }, { "online", SafetyLight.Online(_vault) }, { "gehirn", BrainRouter.Describe(_cfg) } };
                    // A failing connection summary only drops that field from the status.
                    try { var cs = ConnSummary; if (cs != null) st["verbindungen"] = cs(); } catch { }
                    Json(s, 200, st); return;
                case "/api/push_token":
                    Json(s, 200, new Dictionary<string, object> { { "ok", SpiritPush.SetToken(_devHash, Str(b, "token"), Str(b, "version")) } }); return;
                case "/api/acting":
                    if (method == "POST")
                    {
                        // Only "true", in any case, switches online on; every other value switches
                        // it off.
                        SafetyLight.SetOnline(_vault, Str(b, "online").ToLowerInvariant() == "true");
                        // The delegate is copied before it is called, and its exceptions are
                        // swallowed, so the response is still sent.
                        Action ac = ActingChanged; if (ac != null) { try { ac(); } catch { } }
                    }
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "online", SafetyLight.Online(_vault) } }); return;
                case "/api/tts":
                    {
                        string fmt, eng; double sec, tempo;
                        // Invariant culture makes "1.5" parse the same on every system locale. A
                        // missing or unparsable speed falls back to 1.0.
                        if (!double.TryParse(Str(b, "speed"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tempo)) tempo = 1.0;
                        byte[] a = Tts.Make(Str(b, "text"), _cfg, Str(b, "voice").Length > 0 ? Str(b, "voice") : null, tempo, out fmt, out sec, out eng);
                        if (a == null) Json(s, 500, new Dictionary<string, object> { { "ok", false }, { "error", Tts.LastError } });
                        else Send(s, 200, fmt, a);
                        return;
                    }
                case "/api/voices":
                    if (method == "POST")
                    {
                        string e = Tts.Select(_cfg, Str(b, "id"), () => CoreGuard.SaveConfig(_vault, _cfg), null);
                        Json(s, 200, new Dictionary<string, object> { { "ok", e == null }, { "error", e ?? "" } }); return;
                    }
                    Json(s, 200, Tts.List(_cfg)); return;
                case "/api/brains":
                case "/api/brain":
                    if (method == "POST")
                    {
                        string g = Str(b, "gehirn"), an = Str(b, "anbieter");
                        lock (_lock)
                        {
                            // Only "lokal" and "cloud" are accepted; any other value leaves the
                            // mode unchanged.
                            if (g == "lokal" || g == "cloud") _cfg["gehirn"] = g;
                            // The provider only switches if a key for it is stored. It then takes
                            // that key and the first suggested model, and api_basis survives only
                            // for openrouter.
                            if (an.Length > 0 && BrainRouter.S(BrainRouter.KeyStore(_cfg), an).Length > 0)
                            { var cl = BrainRouter.Cloud(_cfg); cl["anbieter"] = an; cl["api_key"] = BrainRouter.S(BrainRouter.KeyStore(_cfg), an); cl["modell"] = BrainRouter.ModelSuggestions(an)[0]; if (an != "openrouter") cl.Remove("api_basis"); }
                            CoreGuard.SaveConfig(_vault, _cfg);
                        }
                    }
                    var anbieter = new List<object>();
                    foreach (string id in BrainRouter.Reihenfolge(_cfg)) anbieter.Add(new Dictionary<string, object> { { "id", id }, { "name", BrainRouter.ProviderName(id) } });
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "gehirn", BrainRouter.Mode(_cfg) }, { "anbieter", BrainRouter.Provider(_cfg) }, { "text", BrainRouter.Describe(_cfg) }, { "mit_schluessel", anbieter } }); return;
                case "/api/chats":
                    {
                        var l = new List<object>();
                        bool helfer = SpiritHelfer.IstHelfer(_dev);
                        foreach (ChatRecord c in ChatStore.List(_vault))
                            if (!helfer || HelferChatErlaubt(c.Id))
                                l.Add(new Dictionary<string, object> { { "id", c.Id }, { "title", c.Title }, { "updated", c.Updated.ToString("s") }, { "zwilling", c.Zwilling } });
                        Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "chats", l } }); return;
                    }
                case "/api/chat":
                    if (method == "GET")
                    {
                        ChatRecord c = FindChat(q.ContainsKey("id") ? q["id"] : "");
                        // A chat a helper may not see gets the same 404 as a chat that does not
                        // exist.
                        if (c == null || (SpiritHelfer.IstHelfer(_dev) && !HelferChatErlaubt(c.Id))) { Json(s, 404, new Dictionary<string, object> { { "ok", false } }); return; }
                        Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "id", c.Id }, { "title", c.Title }, { "messages", c.Messages } }); return;
                    }
                    {
                        string mid = Str(b, "mid");
                        // A retry that carries the same mid gets the cached answer instead of a
                        // second Ask. A request repeated after a dropped connection therefore does
                        // not produce a duplicate reply.
                        var alt = mid.Length > 0 ? HoleAntwortAusCache(mid) : null;
                        if (alt != null) { Json(s, 200, alt); return; }
                        string text = Str(b, "text");
                        // A text that is empty or only whitespace is rejected before Ask runs.
                        if (text.Trim().Length == 0) { Json(s, 400, new Dictionary<string, object> { { "ok", false }, { "error", "text" } }); return; }
                        var r = Ask(Str(b, "id"), text, Wahr(b, "free"), Wahr(b, "offline"), Wahr(b, "kurz"));
                        if (mid.Length > 0) MerkeAntwortImCache(mid, r);
                        Json(s, 200, r); return;
                    }
                case "/api/voice":
                    {
                        string mid = q.ContainsKey("mid") ? q["mid"] : "";
                        string ct = h.ContainsKey("content-type") ? h["content-type"] : "";
                        // The content type is matched by substring, in this order. For example,
                        // "audio/webm;codecs=opus" becomes .webm, and anything unrecognised is
                        // saved as .wav.
                        string ext = ct.Contains("ogg") ? ".ogg" : ct.Contains("webm") ? ".webm" : ct.Contains("mp4") || ct.Contains("m4a") ? ".m4a" : ct.Contains("mpeg") ? ".mp3" : ".wav";
                        string datei = Path.Combine(Path.GetTempPath(), "spirit_handy_" + Guid.NewGuid().ToString("N") + ext);
                        File.WriteAllBytes(datei, body);
                        string err, heard;
                        // The temporary recording is deleted even when transcription throws.
                        try { heard = Voice.Transcribe(datei, _cfg, out err); } finally { try { File.Delete(datei); } catch { } }
                        if (string.IsNullOrEmpty(heard)) { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", err ?? "" } }); return; }
                        if (mid.Length > 0) TeilSetzen(mid, heard, "");
                        var r = Ask(q.ContainsKey("id") ? q["id"] : "", heard, false, q.ContainsKey("offline") && q["offline"] == "1", q.ContainsKey("kurz") && q["kurz"] == "1");
                        r["heard"] = heard;
                        if (mid.Length > 0) TeilSetzen(mid, heard, Str(r, "answer"));
                        Json(s, 200, r); return;
                    }
                case "/api/teil":
                    {
                        // A mid that is not stored answers with ok false and empty fields.
                        string[] t; lock (_teile) _teile.TryGetValue(q.ContainsKey("mid") ? q["mid"] : "", out t);
                        Json(s, 200, new Dictionary<string, object> { { "ok", t != null }, { "heard", t != null ? t[0] : "" }, { "text", t != null ? t[1] : "" } }); return;
                    }
                case "/api/helfer": HelferApi(s, method, q, body); return;
                case "/api/benachrichtigungen":
                case "/api/notifications":
                    {
                        // A missing or unparsable seit counts as 0. At most 50 notes are returned.
                        long seit = 0; if (q.ContainsKey("seit")) long.TryParse(q["seit"], out seit);
                        Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "items", Notes(_vault, seit, 50) } }); return;
                    }
                case "/api/freigaben":
                    if (method == "POST")
                    {
                        // An unparsable id becomes 0.
                        long fid; long.TryParse(Str(b, "id"), out fid);
                        Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "text", BeantworteFreigabe(_vault, fid, Str(b, "antwort")) } }); return;
                    }
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "freigaben", OffeneFreigaben(_vault) } }); return;
                case "/api/brain_import":
                    // The answer is in German unless lang is exactly "en".
                    Json(s, 200, SpiritBrainImport.GetStatus(_vault, !(q.ContainsKey("lang") && q["lang"] == "en"))); return;
                case "/api/brain_import/profil":
                    Json(s, 200, new Dictionary<string, object> { { "ok", SpiritBrainImport.DecideProfileProposal(_vault, Str(b, "id"), Str(b, "action") == "accept") } }); return;
                case "/api/eintipp":
                    if (method == "POST") { Json(s, 200, EinTippPost(Str(b, "id"), Wahr(b, "abbrechen"))); return; }
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "karten", EinTippOffen() } }); return;
                case "/api/verbindungen": Json(s, 200, Verbindungen()); return;
                case "/api/spur":
                    if (method == "POST") { Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "text", SpurJa(Str(b, "id")) } }); return; }
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "funde", SpurFunde() } }); return;
                case "/api/ordner": OrdnerOeffnen(Str(b, "was")); Json(s, 200, new Dictionary<string, object> { { "ok", true } }); return;
                case "/api/handy_apps":
                    {
                        var ids = new List<string>();
                        // ids is only read when it is a list; each entry is converted to a string.
                        if (b.ContainsKey("ids") && b["ids"] is System.Collections.IEnumerable) foreach (object o in (System.Collections.IEnumerable)b["ids"]) ids.Add(Convert.ToString(o));
                        if (method == "POST") HandyAppsSetzen(ids, "app");
                        Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "apps", HandyApps() } }); return;
                    }
                case "/api/geraete":
                    if (method == "POST") { Json(s, 200, new Dictionary<string, object> { { "ok", GeraetEntfernen(Str(b, "id"), Str(b, "grund")) } }); return; }
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "geraete", EigeneGeraete() }, { "computer", MeineComputer() }, { "fehler", PnFehlerListe() } }); return;
                case "/api/pc_fenster":
                    { var pf = PcFensterZeigen; if (pf != null) pf(Str(b, "seite")); Json(s, 200, new Dictionary<string, object> { { "ok", pf != null } }); return; }
                case "/api/brief":
                    if (method == "POST")
                    {
                        string err;
                        // Without a content type the upload counts as JPEG; without lang the
                        // language is "de".
                        LetterJob j = LetterScanner.Start(body, h.ContainsKey("content-type") ? h["content-type"] : "image/jpeg", q.ContainsKey("lang") ? q["lang"] : "de", _vault, _cfg, _log, out err);
                        if (j == null) Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", err ?? "" } }); else Json(s, 200, LetterScanner.Info(j));
                        return;
                    }
                    { LetterJob j = LetterScanner.Get(q.ContainsKey("id") ? q["id"] : ""); if (j == null) Json(s, 404, new Dictionary<string, object> { { "ok", false } }); else Json(s, 200, LetterScanner.Info(j)); return; }
                case "/api/hoerbuch":
                    if (method == "POST")
                    {
                        // A missing, zero or negative minuten means 10 minutes.
                        string err; int min; int.TryParse(Str(b, "minuten"), out min);
                        AudiobookJob j = Audiobook.Start(Str(b, "thema"), Str(b, "art"), min > 0 ? min : 10, Str(b, "stimme"), Wahr(b, "musik"), Wahr(b, "tagebuch"), _vault, _cfg, _log, out err);
                        if (j == null) Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", err ?? "" } }); else Json(s, 200, Audiobook.Info(j));
                        return;
                    }
                    // With an id this reports that job; without one it lists the available kinds.
                    if (q.ContainsKey("id")) { AudiobookJob j = Audiobook.Get(q["id"]); if (j == null) Json(s, 404, new Dictionary<string, object> { { "ok", false } }); else Json(s, 200, Audiobook.Info(j)); return; }
                    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "arten", Audiobook.KindList() } }); return;
            }
            // Every authenticated path without a handler ends here.
            Json(s, 404, new Dictionary<string, object> { { "ok", false }, { "error", "not found: " + path } });
        }

        /// <summary>
        /// Only "true" in any case, or "1", counts as true.
        /// </summary>
        static bool Wahr(Dictionary<string, object> b, string k) { string v = Str(b, k).ToLowerInvariant(); return v == "true" || v == "1"; }

        // POST /api/pair {code, name}: the owner's pairing code or a helper's invitation code, each usable once within 10 minutes.
        static void Koppeln(Stream s, Dictionary<string, object> b)
        {
            // The code is trimmed and upper-cased, so a typed lower-case code still matches. The
            // name is cut to 40 characters.
            string code = Str(b, "code").Trim().ToUpperInvariant(), name = ChatStore.Short(Str(b, "name"), 40);
            if (name.Length == 0) name = Lang.T("Phone", "Handy");
            Dictionary<string, object> dev = null;
            string tok = null;
            lock (_lock)
            {
                // The code.Length > 0 test keeps an empty request from matching a slot that was
                // already used and cleared. Each slot is single-use: the code is blanked on
                // success, and DateTime.Now must still be before the deadline.
                if (code.Length > 0 && code == _pairCode && DateTime.Now < _pairUntil)
                { _pairCode = ""; dev = new Dictionary<string, object> { { "name", name }, { "created", DateTime.Now.ToString("s") } }; }
                else if (code.Length > 0 && code == _helpCode && DateTime.Now < _helpUntil)
                {
                    _helpCode = "";
                    // The name set in the invitation takes precedence over the name the phone
                    // sends.
                    dev = new Dictionary<string, object> { { "name", _helpName.Length > 0 ? _helpName : name }, { "created", DateTime.Now.ToString("s") }, { "rolle", SpiritHelfer.Rolle }, { "freigaben", _helpFrg }, { "chats", new System.Collections.ArrayList() } };
                    if (_helpArt.Length > 0) dev["art"] = _helpArt;
                }
                if (dev != null)
                {
                    tok = Rnd(40);
                    dev["last_seen"] = DateTime.Now.ToString("s");
                    // Only Hash(tok) is stored as the device key. The plain token exists solely in
                    // this response, so a lost token cannot be recovered; the phone has to pair
                    // again.
                    Devices()[Hash(tok)] = dev;
                    CoreGuard.SaveConfig(_vault, _cfg);
                }
            }
            if (dev == null) { Json(s, 403, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Code wrong or expired.", "Code falsch oder abgelaufen.") } }); return; }
            if (SpiritHelfer.IstHelfer(dev))
            {
                string hn = SpiritHelfer.Name(dev);
                SpiritHelfer.Protokoll(_vault, "GEKOPPELT: " + hn);
                SpiritHelfer.MeldeF(_vault, () => hn + Lang.T(" is now connected as a helper.", " ist jetzt als Helfer verbunden."), true);
            }
            else CoreGuard.AuditLog(_vault, "GELB", "handy_koppeln", name);
            // Listeners and push registration run after the lock is released. Registration happens
            // on the thread pool, so it cannot delay or fail the pairing response.
            Action c = Changed; if (c != null) { try { c(); } catch { } }
            ThreadPool.QueueUserWorkItem(delegate { try { SpiritPush.Register(); } catch { } });
            Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "token", tok }, { "rolle", SpiritHelfer.IstHelfer(dev) ? "helfer" : "besitzer" } });
        }
        static System.Threading.Timer _pnTimer;

        // PC network: every 15 s the hallo to the own PCs (it throttles itself) and the Taildrop inbox.
        static void PcNetzStart()
        {
            // The method is idempotent and does nothing unless the PC network is on and the
            // tailscale executable exists. The first tick comes after 10 s, and the next ones
            // every 15 s.
            if (_pnTimer != null || !PcNetzAn() || TsExe() == null) return;
            _pnTimer = new System.Threading.Timer(delegate
            {
                // A tick that finds the previous one still running returns at once, so slow
                // tailscale calls never pile up.
                if (_pnLaeuft) return;
                _pnLaeuft = true;
                try { PnHalloSenden(); PnDateiEingang(); } catch { } finally { _pnLaeuft = false; }
            }, null, 10000, 15000);
        }

        // Speech pre-rendering: the short bridging sentences (SpiritSchnell) are voiced once into
        // 02_Spirit_Brain_Memory/TTS_Cache, so they can play at once.
        static void VorvertonungStart()
        {
            if (_vorTimer != null) return;
            // The first pass runs 5 minutes after start, then every 6 hours. Sentences that
            // already have a file are skipped, so later passes only voice new sentences.
            _vorTimer = new System.Threading.Timer(delegate
            {
                if (_voLaeuft || _vault == null) return;
                _voLaeuft = true;
                try
                {
                    string dir = Path.Combine(_vault, "02_Spirit_Brain_Memory", "TTS_Cache");
                    Directory.CreateDirectory(dir);
                    string stimme = Tts.Resolve(_cfg, null);
                    var saetze = new List<string>(SpiritSchnell.FuellDe); saetze.AddRange(SpiritSchnell.FuellEn);
                    foreach (string satz in saetze)
                    {
                        // The file name hashes voice and sentence together. Changing the voice
                        // therefore produces new files instead of reusing audio in the old voice.
                        string f = Path.Combine(dir, "vor_" + Hash(stimme + "|" + satz).Substring(0, 16));
                        // Either extension counts as done, because the format depends on the
                        // engine that produced it.
                        if (File.Exists(f + ".wav") || File.Exists(f + ".mp3")) continue;
                        string fmt, eng; double sec;
                        byte[] a = Tts.Make(satz, _cfg, null, 1.0, "a", out fmt, out sec, out eng);
                        if (a != null) File.WriteAllBytes(f + (fmt.Contains("mpeg") ? ".mp3" : ".wav"), a);
                    }
                }
                catch { }
                finally { _voLaeuft = false; }
            }, null, 300000, 6 * 3600000);
        }

        static string PnEingang()
        {
            // Each call also makes sure the _senden subfolder exists, so callers can write into it
            // without checking.
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI-Spirit", "PcNetz");
            Directory.CreateDirectory(Path.Combine(d, "_senden"));
            return d;
        }

        // Output of the tailscale command, or null when it is missing or reports an error.
        static string PnTs(string args, int ms)
        {
            string exe = TsExe();
            if (exe == null) return null;
            try
            {
                string o = TsRun(exe, args, ms);
                // Output containing an error word is reported as null, which is the same as the
                // command failing. Callers only test for null.
                return Regex.IsMatch(o ?? "", @"(?i)\b(error|failed|not found|unknown command)\b") ? null : (o ?? "");
            }
            catch { return null; }
        }

        static bool PnDateiSenden(string ip, string name, string json)
        {
            string f = Path.Combine(PnEingang(), "_senden", name);
            try
            {
                // The JSON is written as UTF-8 without a BOM. The temporary copy is deleted in
                // finally whether the send worked or not.
                File.WriteAllText(f, json, new UTF8Encoding(false));
                // The target "ip:" with a trailing colon is the form tailscale file cp expects for
                // a peer.
                return PnTs("file cp \"" + f + "\" " + ip + ":", 60000) != null;
            }
            catch { return false; }
            finally { try { File.Delete(f); } catch { } }
        }

        static void PnFehler(string text)
        {
            lock (_pnFehler)
            {
                // Only the 20 newest entries are kept; the oldest is dropped first.
                _pnFehler.Add(DateTime.Now.ToString("HH:mm:ss") + " " + text);
                while (_pnFehler.Count > 20) _pnFehler.RemoveAt(0);
            }
        }

        // A browser download carries the Zone.Identifier stream; where that cannot be checked, the file counts as from the internet.
        static bool AusDemInternet(string path)
        {
            // GetFileAttributes returns 0xFFFFFFFF when the path does not exist, so any other
            // value means the Zone.Identifier stream is present. An exception also counts as "from
            // the internet", so an unreadable file is treated the same as a downloaded one.
            try { return GetFileAttributes(path + ":Zone.Identifier") != 0xFFFFFFFF; } catch { return true; }
        }

        // A job from an own PC: "rechnen" = answer with the local AI here.
        static void PnAusfuehren(Dictionary<string, object> job, string von, Action<string> fertig)
        {
            var erg = new Dictionary<string, object> { { "ok", false } };
            try
            {
                string[] lokal = BrainRouter.EffectiveLocal(_cfg);
                // Any case of "aus" in pcnetz_rechnen turns off computing for other PCs. When the
                // setting is absent, computing stays allowed.
                bool aus = _cfg != null && _cfg.ContainsKey("pcnetz_rechnen") && Convert.ToString(_cfg["pcnetz_rechnen"]).ToLowerInvariant() == "aus";
                if (D(job, "art") != "rechnen") erg["fehler"] = "art";
                else if (aus || lokal == null) erg["fehler"] = Lang.T("no local AI here", "hier keine lokale KI");
                else
                {
                    // This keeps the machine awake for 5 minutes while the local model works on a
                    // job from another PC.
                    WachBis = DateTime.Now.AddMinutes(5); WachStart();
                    string err; string a = Audiobook.LocalWrite(D(job, "system"), D(job, "user"), _cfg, out err);
                    erg["ok"] = a != null; erg["antwort"] = a ?? ""; erg["modell"] = lokal[1]; if (a == null) erg["fehler"] = err;
                    CoreGuard.AuditLog(_vault, "GRUEN", "pcnetz_rechnen", "Auftrag von " + von);
                }
            }
            catch (Exception e) { erg["fehler"] = e.Message; }
            // This always runs, even after an exception, so the caller always gets exactly one
            // result. The 64 MiB limit (67,108,864 characters) raises JavaScriptSerializer's
            // smaller default so that long answers still serialize.
            fertig(new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Serialize(new Dictionary<string, object> { { "id", D(job, "id") }, { "ergebnis", erg } }));
        }

        static void PnAuftragPerDatei(Dictionary<string, object> job)
        {
            string ip = null;
            // The peer name is compared case-insensitively, and if several peers share a name, the
            // last one in the list wins.
            foreach (var p in PcNetzPeers()) if (string.Equals(D(p, "name"), D(job, "pc"), StringComparison.OrdinalIgnoreCase)) ip = D(p, "ip");
            string json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Serialize(new Dictionary<string, object> {
                { "id", D(job, "id") }, { "art", D(job, "art") }, { "system", D(job, "system") }, { "user", D(job, "user") }, { "von", Environment.MachineName }, { "antwort_an", _pnMeineIp ?? "" } });
            // A missing peer and a failed copy are treated alike. The job is marked "fertig" so
            // nothing keeps waiting for a result that will never come, and the reason goes to the
            // error list.
            if (ip == null || !PnDateiSenden(ip, "spirit-pcnetz-auftrag-" + D(job, "id") + ".json", json))
            {
                lock (_pnLock) job["status"] = "fertig";
                PnFehler("Auftrag an " + D(job, "pc") + " nicht gesendet");
            }
        }
    }
}
