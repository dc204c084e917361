/*
 * Sends phone push notifications through the app's relay service: device tokens are registered
 * there, and a background loop pushes alerts about open approvals and important notes. Tokens and
 * per-device app versions are kept in dictionaries inside MobileServer's config, guarded by its
 * config lock and saved with CoreGuard.SaveConfig after changes. SetToken stores a token and
 * queues Register, which prunes unknown devices and posts phone and helper tokens to
 * /push/register; Send re-registers first when the last registration failed. Loop only runs after
 * Start, which also sets the seen markers. Each send result goes to LastResult and to a
 * size-capped log file in the vault.
 */
using ZenvaTra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvaTra {
    // Push-Mitteilungen an das Handy - v3: über den eigenen Push-Dienst der App (103).
    // Der Desktop meldet die Handy-Adressen bei unserem Dienst an; wenn etwas wichtig ist,
    // schickt er das über den Dienst aufs Handy.
    public static class SpiritPush {
        // The tokens live in the phone server's config, so its lock guards them too.
        private static readonly object _lock = MobileServer.CfgLock;
        private static volatile bool _run;
        /// <summary>
        /// Outcome of the last Register call; while false, SetToken, Send and Loop each trigger
        /// another registration.
        /// </summary>
        private static volatile bool _registered;
        /// <summary>
        /// Highest approval id already pushed; only ids greater than this are sent.
        /// </summary>
        private static long _frgSeen;
        /// <summary>
        /// Highest note id already examined; Notes is asked for entries after this value.
        /// </summary>
        private static long _noteSeen;
        /// <summary>
        /// Open-approval count from the previous loop pass; -1 until the first pass, so that pass
        /// never sends a count-change update.
        /// </summary>
        private static int _lastOpen = -1;
        /// <summary>
        /// Read by Status; holds the local time and result, e.g. "14:05 ok" or "14:05 " followed by
        /// the error text.
        /// </summary>
        public static volatile string LastResult = "";
        /// <summary>
        /// A token must be 20 to 4096 characters of letters, digits, colon, underscore or hyphen;
        /// SetToken rejects anything else.
        /// </summary>
        private static readonly Regex TokRe = new Regex("^[A-Za-z0-9:_-]{20,4096}$");

        private static Dictionary<string, object> Cfg() { return MobileServer.CfgRef; }
        private static string Vault() { return MobileServer.VaultRef; }
        /// <summary>
        /// Returns the live push_tokens map (device hash to token), creating and inserting it when
        /// it is missing or not a dictionary. With no config loaded it returns a detached empty
        /// map, so writes to it are lost. Callers hold _lock.
        /// </summary>
        private static Dictionary<string, object> Tokens() {
            Dictionary<string, object> c = Cfg(); if (c == null) return new Dictionary<string, object>();
            Dictionary<string, object> t = c.ContainsKey("push_tokens") ? c["push_tokens"] as Dictionary<string, object> : null;
            if (t == null) { t = new Dictionary<string, object>(); c["push_tokens"] = t; }
            return t;
        }
        public static int Count() {
            int n = 0;
            // Counts only tokens whose device MobileServer still knows, so stale entries that
            // Register has not yet pruned are ignored.
            lock (_lock) { foreach (KeyValuePair<string, object> kv in Tokens()) { if (MobileServer.DeviceKnown(kv.Key)) n++; } }
            return n;
        }
        public static void Start() {
            if (_run) return; _run = true;
            // v4: Ab jetzt - nicht auf einmal alten Kram nachschicken
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            // Both markers become milliseconds since DateTime.MinValue; approval and note ids are
            // compared against this scale.
            _frgSeen = now; _noteSeen = now;
            new Thread(Loop) { IsBackground = true }.Start();
        }
        public static bool SetToken(string devHash, string token) { return SetToken(devHash, token, ""); }
        /// <summary>
        /// Same pattern as Tokens, for the push_versionen map from device hash to app version
        /// string.
        /// </summary>
        private static Dictionary<string, object> Versions() {
            Dictionary<string, object> c = Cfg(); if (c == null) return new Dictionary<string, object>();
            Dictionary<string, object> v = c.ContainsKey("push_versionen") ? c["push_versionen"] as Dictionary<string, object> : null;
            if (v == null) { v = new Dictionary<string, object>(); c["push_versionen"] = v; }
            return v;
        }
        // Anmeldung kommt vom Handy selbst (93.2): eine FCM-Adresse steht für ein Gerät
        public static bool SetToken(string devHash, string token, string version) {
            token = (token ?? "").Trim();
            if (string.IsNullOrEmpty(devHash) || !TokRe.IsMatch(token)) return false;
            // Keeps only digits and dots, then cuts to 8 characters, e.g. "v1.7.2-beta" becomes
            // "1.7.2". An empty result leaves any stored version unchanged.
            version = Regex.Replace(version ?? "", "[^0-9.]", "");
            if (version.Length > 8) version = version.Substring(0, 8);
            bool chg = false;
            lock (_lock) {
                Dictionary<string, object> vers = Versions();
                // 93.3: die App-Version dieses Geräts - nur bei Änderung speichern
                if (version.Length > 0 && (!vers.ContainsKey(devHash) || Convert.ToString(vers[devHash]) != version)) { vers[devHash] = version; chg = true; }
                Dictionary<string, object> t = Tokens();
                List<string> gone = new List<string>();
                // One token stands for one phone, so any other device hash holding the same token
                // is removed and the token moves to this hash.
                foreach (KeyValuePair<string, object> kv in t) { if (kv.Key != devHash && Convert.ToString(kv.Value) == token) gone.Add(kv.Key); }
                foreach (string g in gone) { t.Remove(g); chg = true; }
                if (!t.ContainsKey(devHash) || Convert.ToString(t[devHash]) != token) { t[devHash] = token; chg = true; }
                // Saves only when something changed. Save errors are swallowed, so the in-memory
                // config can differ from disk.
                if (chg) { try { CoreGuard.SaveConfig(Vault(), Cfg()); } catch { } }
            }
            // Registration runs on the thread pool, outside the lock. It is also repeated with no
            // change when the last registration failed.
            if (chg || !_registered) ThreadPool.QueueUserWorkItem(delegate { Register(); });
            return true;
        }
        // Geraete, die nicht mehr bekannt sind, werden hier beim Register entfernt.
        // Angemeldet werden bis zu 5 Handys und 3 Helfer.
        //
        // Die Helfer-Anmeldungen laufen ueber dieselbe Anmelde-Anfrage (109.4).
        public static bool Register() {
            try {
                List<string> phones = new List<string>();
                List<string> helfer = new List<string>();
                Dictionary<string, object> vers = new Dictionary<string, object>();
                // Token lists are gathered under the lock; the network call below runs after the
                // lock is released, so a slow relay does not hold up other config users.
                lock (_lock) {
                    Dictionary<string, object> t = Tokens();
                    List<string> gone = new List<string>();
                    Dictionary<string, object> vs = Versions();
                    foreach (KeyValuePair<string, object> kv in t) {
                        // Kind 0 marks an unknown device, which is pruned; 1 is a phone and 3 a
                        // helper. Tokens of other kinds are neither sent nor removed.
                        int kind = MobileServer.DeviceKind(kv.Key);
                        // 93.3: die App-Version dieses Geräts mit melden
                        if (kind != 0 && vs.ContainsKey(kv.Key)) vers[Convert.ToString(kv.Value)] = Convert.ToString(vs[kv.Key]);
                        if (kind == 0) gone.Add(kv.Key);
                        else if (kind == 1) { if (phones.Count < 5) phones.Add(Convert.ToString(kv.Value)); }
                        else if (kind == 3) { if (helfer.Count < 3) helfer.Add(Convert.ToString(kv.Value)); }
                    }
                    if (gone.Count > 0) { foreach (string g in gone) t.Remove(g); try { CoreGuard.SaveConfig(Vault(), Cfg()); } catch { } }
                }
                string outp = MobileServer.RelayCall("/push/register", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "tokens", phones }, { "helfer", helfer }, { "versionen", vers } }), 30000);
                // Success is judged by the raw substring "ok":true in the reply; a null reply
                // counts as failure.
                bool ok = outp != null && outp.Contains("\"ok\":true");
                _registered = ok;
                Log("register", _registered ? "ok " + phones.Count + (helfer.Count > 0 ? " + Helfer " + helfer.Count : "") : "fehler");
                return _registered;
            } catch (Exception ex) { _registered = false; Log("register", "fehler " + ex.GetType().Name); return false; }
        }
        public static Dictionary<string, object> Send(string titel, string text, string ziel, string id) { return Send(titel, text, ziel, id, false); }
        public static Dictionary<string, object> Send(string titel, string text, string ziel, string id, bool alle) { return Send(titel, text, ziel, id, alle, null); }
        // extra (93.3): zusaetzliche Felder in die Sendung - typ, anzahl, nur_daten
        public static Dictionary<string, object> Send(string titel, string text, string ziel, string id, bool alle, Dictionary<string, object> extra) {
            Dictionary<string, object> r = new Dictionary<string, object>();
            try {
                // Returns early without contacting the relay when no known device has a token.
                if (Count() == 0) { r["ok"] = false; r["error"] = Lang.T("No phone with notifications registered yet.", "Noch kein Handy mit Mitteilungen angemeldet."); return r; }
                // A single registration attempt; the send goes ahead even if it fails.
                if (!_registered) Register();
                Dictionary<string, object> body = new Dictionary<string, object> { { "titel", titel }, { "text", text }, { "ziel", ziel }, { "id", id }, { "alle", alle } };
                // Extra keys overwrite base fields of the same name, e.g. an extra "ziel" replaces
                // the argument.
                if (extra != null) { foreach (KeyValuePair<string, object> kv in extra) body[kv.Key] = kv.Value; }
                string payload = new JavaScriptSerializer().Serialize(body);
                // bewusst lange Wartezeit - der erste Druck weckt den Dienst im Ruhezustand
                // (93.5: 30 s reichten bei kaltem Dienst nicht)
                string outp = MobileServer.RelayCall("/push/send", payload, 45000);
                Dictionary<string, object> res = null;
                // A null, empty or unparseable reply leaves res null and is reported as the
                // service being unreachable.
                try { res = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(outp ?? ""); } catch { }
                if (res == null) { r["ok"] = false; r["error"] = Lang.T("Spirit Connection not reachable.", "Spirit-Verbindung nicht erreichbar."); }
                else {
                    // Compares the string form case-insensitively, so both a JSON true and the
                    // string "true" count as success.
                    r["ok"] = (res.ContainsKey("ok") && Convert.ToString(res["ok"]).ToLowerInvariant() == "true");
                    if (res.ContainsKey("sent")) r["sent"] = res["sent"];
                    if (res.ContainsKey("removed")) r["removed"] = res["removed"];
                    if (!(bool)r["ok"]) r["error"] = res.ContainsKey("error") ? Convert.ToString(res["error"]) : Lang.T("not delivered", "nicht zugestellt");
                }
                // LastResult keeps only the latest outcome, whether success or failure.
                string zeit = DateTime.Now.ToString("HH:mm"); string sep = " "; string res2 = (bool)r["ok"] ? "ok" : Convert.ToString(r["error"]);
                LastResult = zeit + sep + res2;
                Log(ziel, (bool)r["ok"] ? "gesendet " + Convert.ToString(r.ContainsKey("sent") ? r["sent"] : "") : "fehler " + Convert.ToString(r["error"]));
            } catch (Exception ex) { r["ok"] = false; r["error"] = ex.GetType().Name; Log(ziel, "fehler " + ex.GetType().Name); }
            return r;
        }
        /// <summary>
        /// A fixed test message with target and id "test"; its result comes back as from Send.
        /// </summary>
        public static Dictionary<string, object> Test() { return Send(Lang.T("AI Spirit test", "AI Spirit Test"), Lang.T("Notifications work. Tap to open Spirit.", "Mitteilungen funktionieren. Tippen öffnet Spirit."), "test", "test"); }
        /// <summary>
        /// handys is the count of tokens for known devices, and letzte is the latest send result.
        /// </summary>
        public static Dictionary<string, object> Status() { string ls; string lv = LastResult; ls = lv; return new Dictionary<string, object> { { "ok", true }, { "handys", Count() }, { "angemeldet", _registered }, { "letzte", ls } }; }

        // 60.3/70.2: kurze Mitteilung ohne Namen, Telefonnummern, Geheimzahlen und persoenliche Daten
        public static string Kurz(string t) {
            // Control characters become spaces, so the text stays on one line.
            t = Regex.Replace(t ?? "", @"[\x00-\x1f]", " ").Trim();
            // A match blanks the whole text, so the generic fallback below is sent instead.
            if (Regex.IsMatch(t, @"(?i)tagebuch|diary|privat|passwort|password|pin\b")) t = "";
            // 104: Namen und Nummern werden ersetzt, ausser im Entwicklermodus.
            if (!SpiritDev.On) { try { t = SpiritAkten.Ersetze(t); } catch { } }
            // Longer than 60 characters is cut to 57 plus "...", e.g. an 80-character title
            // becomes at most 60.
            if (t.Length > 60) t = t.Substring(0, 57).TrimEnd() + "...";
            return t.Length > 0 ? t : Lang.T("An approval is waiting.", "Eine Freigabe wartet.");
        }

        private static void Loop() {
            int n = 0;
            while (_run) {
                try {
                    // The first pass waits 15 seconds, later passes 10 seconds; n counts passes.
                    Thread.Sleep(n++ == 0 ? 15000 : 10000);
                    string root = Vault(); if (string.IsNullOrEmpty(root) || Cfg() == null) continue;
                    // 70.4: ohne erreichbaren Dienst nichts schicken
                    if (!MobileServer.RelayEnabled(Cfg()) || MobileServer.RelayState != "online") continue;
                    // With no registered phone, both markers advance to now, so items raised
                    // meanwhile are not pushed once a phone registers.
                    if (Count() == 0) { long tt = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; _frgSeen = Math.Max(_frgSeen, tt); _noteSeen = Math.Max(_noteSeen, tt); continue; }
                    // With n incremented at each sleep, this retries on passes 1, 7, 13 and so on,
                    // roughly once a minute.
                    if (!_registered && n % 6 == 1) Register();
                    int sent = 0; List<object> frg = MobileServer.OffeneFreigaben(root);
                    // cnt counts every open approval, new or not; first holds the shortened title
                    // of the first one for the quiet count update.
                    int cnt = frg.Count; string first = "";
                    foreach (object fo in frg) {
                        Dictionary<string, object> f = fo as Dictionary<string, object>; if (f == null) continue;
                        if (first.Length == 0) first = Kurz(f.ContainsKey("title") ? Convert.ToString(f["title"]) : "");
                        long id = 0L;
                        try { id = Convert.ToInt64(f["id"]); } catch { }
                        // The marker takes each new id in list order, so a later entry with a
                        // lower id is skipped.
                        if (id <= _frgSeen) continue;
                        _frgSeen = id;
                        // At most three pushes per pass; further new approvals only advance the
                        // marker, though sent still counts them.
                        if (sent++ < 3) Send(Lang.T("Please confirm in Spirit", "Bitte in Spirit bestätigen"), Kurz(f.ContainsKey("title") ? Convert.ToString(f["title"]) : ""), "freigaben", id.ToString(), true, new Dictionary<string, object> { { "typ", "freigabe_offen" }, { "anzahl", cnt }, { "nur_daten", true } });
                    }
                    // 93.3/98.05: hat sich die Zahl der offenen Freigaben ohne neue Freigabe geaendert,
                    // die Zaehlung auf dem Handy still nachfuehren
                    if (_lastOpen >= 0 && cnt != _lastOpen && sent == 0) {
                        // Example: a count going from 2 to 0 with no new approval sends
                        // freigabe_erledigt with anzahl 0; from 2 to 1 it sends a silent
                        // freigabe_offen with anzahl 1 and the first title.
                        if (cnt == 0) Send("AI Spirit", "", "freigaben", "", true, new Dictionary<string, object> { { "typ", "freigabe_erledigt" }, { "anzahl", 0 }, { "nur_daten", true }, { "min_v", 1.7 } });
                        else Send(Lang.T("Please confirm in Spirit", "Bitte in Spirit bestätigen"), first, "freigaben", "", true, new Dictionary<string, object> { { "typ", "freigabe_offen" }, { "anzahl", cnt }, { "nur_daten", true }, { "still", true }, { "min_v", 1.7 } });
                    }
                    _lastOpen = cnt;
                    // The "aus" level switches off note pushes only; approval pushes above are
                    // unaffected.
                    if (NotifyLevel.Get() != "aus") {
                        int nn = 0; long maxId = _noteSeen;
                        foreach (object no in MobileServer.Notes(root, _noteSeen, 50)) {
                            Dictionary<string, object> m = no as Dictionary<string, object>; if (m == null) continue;
                            long id = 0L; try { id = Convert.ToInt64(m["id"]); } catch { }
                            // maxId advances over every fetched note, whatever its level, so
                            // unimportant notes are not examined again.
                            if (id > maxId) maxId = id;
                            string lv = m.ContainsKey("level") ? Convert.ToString(m["level"]) : "";
                            if (lv == "wichtig" || lv == "warnung" || lv == "frage") nn++;
                        }
                        _noteSeen = maxId;
                        // One summary push per pass, carrying the highest note id seen.
                        if (nn > 0) Send("AI Spirit", nn == 1 ? Lang.T("New important message - open Spirit to read it.", "Neue wichtige Meldung - in Spirit ansehen.") : Lang.T(nn + " new important messages - open Spirit to read them.", nn + " neue wichtige Meldungen - in Spirit ansehen."), "meldungen", maxId.ToString());
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Appends "yyyy-MM-dd HH:mm:ss was: ergebnis" to the vault log. The file is emptied once
        /// it passes 200000 bytes, and every error is swallowed.
        /// </summary>
        private static void Log(string was, string ergebnis) {
            try {
                string root = Vault(); if (string.IsNullOrEmpty(root)) return;
                string path = Path.Combine(root, "02_Spirit_Brain_Memory", "push_protokoll.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && new FileInfo(path).Length > 200000) File.WriteAllText(path, "", CoreGuard.Utf8NoBom);
                string zeit = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); string dp = ": "; string ln = "\n";
                File.AppendAllText(path, zeit + " " + was + dp + ergebnis + ln, CoreGuard.Utf8NoBom);
            } catch { }
        }
    }
}
