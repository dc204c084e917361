/*
 * Starts the phone-facing TCP server along with a chain of background helpers, and manages the
 * JSON-lines files for notifications, one-tap actions and yes/no approvals under the vault's
 * 02_Spirit_Brain_Memory folder. Start stores the vault path, config and log callback in shared
 * static fields, and later calls and the relay methods read those fields. Notifications and
 * approvals each get increasing millisecond ids under their own lock, so a phone can poll for
 * anything newer than the last id it saw. Each write to these files raises Changed. The relay
 * methods create and keep an id and key in the config, and RelayCall can only post to the relay
 * once RelayId has set them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvaTra {

public static partial class MobileServer {

    /// <summary>
    /// Returns null on success and also when the server is already running; otherwise it returns
    /// the exception message and clears _run. Each helper start has its own try, so one failing
    /// helper does not stop the ones after it or fail the listener.
    /// </summary>
    public static string Start(string vaultDir, Dictionary<string, object> cfg, Action<string> log) {
        if (_run) return null;
        _vault = vaultDir; _cfg = cfg; _log = log;
        try {
            // Listens on every local interface, using the port chosen by Port(cfg).
            _listener = new TcpListener(IPAddress.Any, Port(cfg));
            _listener.Start();
            NoInherit(_listener.Server);
            // The flag is set only after the listener has started, so a bind failure leaves _run
            // false and a later Start can try again.
            _run = true;
            new Thread(Loop) { IsBackground = true }.Start();
            new Thread(KoppelWache) { IsBackground = true }.Start();
            try { SpiritPush.Start(); } catch { }
            try { GastStart(); } catch { }
            try { PcNetzStart(); } catch { }

            try { GehirnStart(); } catch { }
            try { SpiritBackup.Start(_vault); } catch { }
            try { SpiritHausmeister.Start(_vault, _cfg); } catch { }

            try { VorvertonungStart(); } catch { }

            try { SpuernaseStart(); } catch { }

            try { SpiritDatenRueckholer.Start(_vault, _cfg); } catch { }

            try { SpiritStil.Start(_vault); } catch { }

            try { SpiritFeierabend.Start(_vault, _cfg); } catch { }

            try { SpiritRegister.Start(_vault, _cfg); } catch { }

            try { SpiritTraining.Start(_vault, _cfg); } catch { }

            // 20 Sekunden nach dem Start einmal "Hallo." erzeugen lassen, damit die Stimme warm ist.
            ThreadPool.QueueUserWorkItem(delegate(object state) { try { Thread.Sleep(20000); string sm, st; double min; Tts.Make("Hallo.", _cfg, null, 1.0, "a", out sm, out min, out st); } catch {} });
            // The listener and both threads are already running here; the warm-up call above runs
            // on the pool and does not delay this return.
            return null;
        } catch (Exception e) { _run = false; return e.Message; }
    }
    /// <summary>
    /// Clears the run flag first, then stops the listener; errors on an unstarted or already
    /// stopped listener are ignored.
    /// </summary>
    public static void Stop() { _run = false; try { _listener.Stop(); } catch {} }

    // -------- Benachrichtigungen: Spirit -> Handy -------------------------

    public static string NoteFile(string vaultDir) {
        // A null vault yields a path relative to the working directory.
        return Path.Combine(vaultDir ?? "", "02_Spirit_Brain_Memory", "handy_benachrichtigungen.jsonl");
    }

    /// <summary>
    /// Shortcut for a notification with no per-language title and text.
    /// </summary>
    public static void Notify(string vaultDir, string title, string text, string level) { Notify2(vaultDir, title, text, level, null, null); }

    // `tt`/`xx` = [en, de] - fehlen sie, bleiben title/text allein stehen.
    public static void Notify2(string vaultDir, string title, string text, string level, string[] tt, string[] xx) {
        // Every failure, including I/O errors, is swallowed, so a notification can be lost without
        // any error reaching the caller.
        try {
            string vault = string.IsNullOrEmpty(vaultDir) ? _vault : vaultDir;
            if (string.IsNullOrEmpty(vault) || string.IsNullOrEmpty(text)) return;
            if (NotifyLevel.Get() == "aus")
                return;

            string file = NoteFile(vault);
            long id;
            lock (_noteLock) {
                // Ids are milliseconds from DateTime ticks; if that is not above the last id, it
                // becomes last+1. For example, with last = 5000 and now = 5000, the id is 5001, so
                // ids never repeat or go backwards within a process.
                id = DateTime.UtcNow.Ticks / 10000;
                if (id <= _noteLast) id = _noteLast + 1;
                _noteLast = id;
                var item = new Dictionary<string, object> {
                    { "id", id }, { "t", DateTime.Now.ToString("yyyy-MM-dd HH:mm") },
                    { "title", string.IsNullOrEmpty(title) ? "Spirit" : title },
                    { "text", text.Length > 1500 ? text.Substring(0, 1500) + " ..." : text },
                    { "level", string.IsNullOrEmpty(level) ? "info" : level }
                };
                // Language variants are stored only when exactly two values are given, in the
                // order [en, de].
                if (tt != null && tt.Length == 2) { item["title_en"] = tt[0]; item["title_de"] = tt[1]; }
                if (xx != null && xx.Length == 2) { item["text_en"] = xx[0].Length > 1500 ? xx[0].Substring(0, 1500) + " ..." : xx[0];
                                                     item["text_de"] = xx[1].Length > 1500 ? xx[1].Substring(0, 1500) + " ..." : xx[1]; }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // wird die Datei zu groß, bleiben nur die letzten 200 Einträge
                if (File.Exists(file) && new FileInfo(file).Length > 400000) {
                    string[] old = File.ReadAllLines(file, new UTF8Encoding(false));
                    int keep = Math.Min(old.Length, 200);
                    string[] kept = new string[keep];
                    Array.Copy(old, old.Length - keep, kept, 0, keep);
                    File.WriteAllLines(file, kept, CoreGuard.Utf8NoBom);
                }
                // Each entry is one serialized object per line, which Notes reads back line by
                // line.
                File.AppendAllText(file, new JavaScriptSerializer().Serialize(item) + "\n", CoreGuard.Utf8NoBom);
            }
            // Changed is copied to a local first, so a concurrent change between the null check and
            // the call cannot cause a null call.
            Action f = Changed;
            // Subscribers run outside the note lock, and their exceptions are ignored.
            if (f != null) { try { f(); } catch {} }
        } catch {}
    }

    // Liest die Benachrichtigungen mit einer Kennung größer als `seit` (aus den letzten `max` Zeilen),
    // Titel und Text in der eingestellten Sprache.
    public static List<object> Notes(string vaultDir, long seit, int max) {
        // Any failure, including a missing file, returns what has been collected so far rather
        // than throwing.
        List<object> lst = new List<object>();
        try {
            string file = NoteFile(string.IsNullOrEmpty(vaultDir) ? _vault : vaultDir);
            if (!File.Exists(file)) return lst;
            string[] all;
            // Reading under the same lock as Notify2 means no half-written trim is ever read.
            lock (_noteLock) all = File.ReadAllLines(file, new UTF8Encoding(false));
            var ser = new JavaScriptSerializer();
            // Only the last max lines are looked at; a max of zero or less reads nothing.
            for (int i = Math.Max(0, all.Length - max); i < all.Length; i++) {
                try {
                    if (all[i].Trim().Length == 0) continue;
                    var d = ser.Deserialize<Dictionary<string, object>>(all[i]);
                    if (d != null) {
                        // The language swap is done only on the returned dictionary; the file
                        // keeps both variants.
                        string suf = Lang.De ? "_de" : "_en";
                        if (d.ContainsKey("text" + suf) && d["text" + suf] != null) d["text"] = d["text" + suf];
                        if (d.ContainsKey("title" + suf) && d["title" + suf] != null) {
                            d["title"] = d["title" + suf];
                        } else {
                            // Entries without a per-language title can still be mapped when their
                            // title matches one of these fixed pairs in either language. The
                            // pair's value for the current language is then shown.
                            string alt = Convert.ToString(d.ContainsKey("title") ? d["title"] : "");
                            string[][] bekannt = new string[][] {
                                new string[] { "👋 Helper", "👋 Helfer" },
                                new string[] { "Inbox", "Eingang" },
                                new string[] { "Spirit restarts briefly", "Spirit startet kurz neu" } };
                            foreach (string[] paar in bekannt)
                                if (alt == paar[0] || alt == paar[1]) d["title"] = Lang.De ? paar[1] : paar[0];
                        }
                    }
                    // The id filter is applied after the language swap. Lines without an id, or
                    // that fail to parse, are skipped on their own without stopping the scan.
                    if (d != null && d.ContainsKey("id") && Convert.ToInt64(d["id"]) > seit) lst.Add(d);
                } catch {}
            }
        } catch {}
        return lst;
    }

    // Der Socket wird nicht an Kindprozesse vererbt.
    public static void NoInherit(Socket sock) {
        // The arguments clear the handle's inherit flag, so processes started later, such as those
        // from DienstStarten, do not hold the listening port open.
        try { if (sock != null) SetHandleInformation(sock.Handle, 1u, 0u); } catch {}
    }

    // -------- Ein-Tipp-Aktionen -------------------------------------------
    public static List<object> EinTippKarten() {
        // The card list is built again on each call, so titles follow the current language. The id
        // is the key that EinTippPost, EinTippAusfuehren and the done file all use.
        return new List<object> {
            new Dictionary<string, object> {
                { "id", "test" }, { "titel", Lang.T("One-tap test", "Ein-Tipp-Test") },
                { "text", Lang.T("Spirit checks the PC (time, free space, voice service) and reports back here.", "Spirit prüft am PC Uhrzeit, freien Platz und Stimm-Dienst und meldet das Ergebnis hier.") },
                { "knopf", Lang.T("Run", "Ausführen") } },
            new Dictionary<string, object> {
                { "id", "dienste" }, { "titel", Lang.T("Check & repair services", "Dienste prüfen & reparieren") },
                { "text", Lang.T("Checks fast voice, Bradatro's voice and the local AI - restarts a voice service that is off.", "Prüft schnelle Stimme, Marcs Stimme und lokale KI - startet einen ausgefallenen Stimm-Dienst neu.") },
                { "knopf", Lang.T("Check now", "Jetzt prüfen") } }
        };
    }

    /// <summary>
    /// Prefers pythonw.exe from the same folder as py, so no console window appears. True means
    /// only that the process was launched, not that the service is answering; callers check its
    /// port for that.
    /// </summary>
    internal static bool DienstStarten(string py, string skript) {
        try {
            if (!File.Exists(py) || !File.Exists(skript)) return false;
            string pyw = Path.Combine(Path.GetDirectoryName(py), "pythonw.exe");
            Process.Start(new ProcessStartInfo(File.Exists(pyw) ? pyw : py, "\"" + skript + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(skript) });
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Index i ties together a name, a port and, for the first two only, a start script. The third
    /// service is only checked and never restarted.
    /// </summary>
    static Dictionary<string, object> DiensteReparieren() {
        string[] namen = { Lang.T("fast voice", "Schnelle Stimme"), Lang.T("Bradatro's voice", "Marcs Stimme"), Lang.T("local AI", "Lokale KI") };
        int[] ports = { 8798, 8797, 1234 };
        List<string> teile = new List<string>();
        bool alleOk = true;
        for (int i = 0; i < ports.Length; i++) {
            bool offen = PortOffen(ports[i]);
            // A closed port gets one start attempt and is then polled once a second for up to 30
            // tries. For example, if it opens after 4 seconds, the line reads "restarted ✓"; if
            // the launch itself fails, no polling is done and the line reads "off ✗".
            if (!offen && i < 2) {
                bool gestartet = i == 0 ? DienstStarten(Tts.KokoroPy, Tts.KokoroServer) : DienstStarten(Tts.BradatroPy, Tts.BradatroServer);
                if (gestartet) {
                    for (int w = 0; w < 30 && !offen; w++) { Thread.Sleep(1000); offen = PortOffen(ports[i]); }
                }
                teile.Add(namen[i] + (offen ? Lang.T(" restarted ✓", " neu gestartet ✓") : Lang.T(" off ✗", " aus ✗")));
            } else {
                teile.Add(namen[i] + (offen ? " ✓" : Lang.T(" off ✗", " aus ✗")));
            }
            // ok is true only when all ports are open at the end, even if some had to be
            // restarted.
            if (!offen) alleOk = false;
        }
        // The text starts with the time of day and lists every service in a fixed order.
        return new Dictionary<string, object> { { "ok", alleOk }, { "text", DateTime.Now.ToString("HH:mm") + " - " + string.Join(", ", teile.ToArray()) } };
    }

    /// <summary>
    /// A port counts as open only if a loopback connect finishes within one second and EndConnect
    /// does not throw.
    /// </summary>
    static bool PortOffen(int port) {
        try {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult ar = c.BeginConnect("127.0.0.1", port, null, null);
                bool ok = ar.AsyncWaitHandle.WaitOne(1000);
                if (ok) { try { c.EndConnect(ar); } catch { ok = false; } }
                return ok;
            }
        } catch { return false; }
    }

    static string EinTippErledigtDatei() {
        // Returns an empty string when no vault is set; EinTippErledigt then treats it as no file,
        // and nothing is marked done.
        return !string.IsNullOrEmpty(_vault) ? Path.Combine(_vault, "02_Spirit_Brain_Memory", "eintipp_erledigt.txt") : "";
    }

    /// <summary>
    /// One id per line, trimmed; blank lines are ignored, and read errors give an empty set.
    /// </summary>
    static HashSet<string> EinTippErledigt() {
        HashSet<string> set = new HashSet<string>();
        try {
            string file = EinTippErledigtDatei();
            if (file.Length > 0 && File.Exists(file)) {
                foreach (string line in File.ReadAllLines(file))
                    if (line.Trim().Length > 0) set.Add(line.Trim());
            }
        } catch {}
        return set;
    }

    /// <summary>
    /// Every outcome is logged; when erledigt is true, the id is also appended to the done file,
    /// and the card is then hidden for good by EinTippOffen.
    /// </summary>
    static void EinTippProtokoll(string id, string text, bool erledigt) {
        try {
            if (string.IsNullOrEmpty(_vault)) return;
            string file = Path.Combine(_vault, "02_Spirit_Brain_Memory", "eintipp_protokoll.log");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + id + ": " + text + "\n", CoreGuard.Utf8NoBom);
            if (erledigt) File.AppendAllText(EinTippErledigtDatei(), id + "\n", CoreGuard.Utf8NoBom);
        } catch {}
    }

    /// <summary>
    /// Lists the cards whose id is not in the done file.
    /// </summary>
    public static List<object> EinTippOffen() {
        HashSet<string> erledigt = EinTippErledigt();
        List<object> lst = new List<object>();
        foreach (object o in EinTippKarten()) {
            var karte = o as Dictionary<string, object>;
            if (karte != null && !erledigt.Contains(karte["id"].ToString())) lst.Add(karte);
        }
        return lst;
    }

    /// <summary>
    /// The checks run in this order: unknown id, already done, cancel, run. A cancel therefore
    /// needs a known card that is still pending, and it marks the card done just as a run would.
    /// </summary>
    public static Dictionary<string, object> EinTippPost(string id, bool abbrechen) {
        bool bekannt = false;
        foreach (object o in EinTippKarten()) {
            var karte = o as Dictionary<string, object>;
            if (karte != null && karte["id"].ToString() == id) bekannt = true;
        }
        if (!bekannt) return new Dictionary<string, object> { { "ok", false }, { "text", Lang.T("Unknown action.", "Unbekannte Aktion.") } };
        if (EinTippErledigt().Contains(id))
            return new Dictionary<string, object> { { "ok", true }, { "text", Lang.T("Already done.", "Schon erledigt.") }, { "weg", true } };
        if (abbrechen) {
            EinTippProtokoll(id, Lang.T("cancelled", "abgebrochen"), true);
            return new Dictionary<string, object> { { "ok", true }, { "text", Lang.T("Cancelled.", "Abgebrochen.") }, { "weg", true } };
        }
        // The card is marked done whatever the result, so a failed run is not offered again
        // either.
        Dictionary<string, object> res = EinTippAusfuehren(id);
        string text = res.ContainsKey("text") ? (res["text"] ?? "").ToString() : "";
        EinTippProtokoll(id, text, true);
        try { Notify(_vault, Lang.T("One-tap done", "Ein-Tipp erledigt"), text, "info"); } catch {}
        // "weg" tells the caller to remove the card.
        res["weg"] = true;
        return res;
    }

    /// <summary>
    /// Both actions run under _eintippLock, so only one runs at a time. The services check can hold
    /// the lock for about 30 seconds for each service it restarts.
    /// </summary>
    public static Dictionary<string, object> EinTippAusfuehren(string id) {
        if (id == "dienste") {
            lock (_eintippLock) {
                try { return DiensteReparieren(); }
                catch (Exception e) { return new Dictionary<string, object> { { "ok", false }, { "text", Lang.T("Error: ", "Fehler: ") + e.GetType().Name } }; }
            }
        }
        if (id != "test") return new Dictionary<string, object> { { "ok", false }, { "text", Lang.T("Unknown action.", "Unbekannte Aktion.") } };
        lock (_eintippLock) {
            try {
                string zeit = DateTime.Now.ToString("HH:mm:ss");
                string frei = "?";
                // 1073741824 is 2^30 bytes, so the free space is shown rounded to whole GB; if the
                // C drive cannot be read, "?" stays.
                try { frei = Math.Round(new DriveInfo("C").AvailableFreeSpace / 1073741824.0).ToString() + " GB"; } catch {}
                // Checks only the port that the second service in DiensteReparieren also uses.
                bool stimme = PortOffen(8797);
                string text = Lang.T("Done " + zeit + " - C: " + frei + " free, voice service " + (stimme ? "running" : "off"),
                                     "Erledigt " + zeit + " - C: " + frei + " frei, Stimm-Dienst " + (stimme ? "läuft" : "aus"));
                return new Dictionary<string, object> { { "ok", true }, { "text", text } };
            } catch (Exception e) {
                return new Dictionary<string, object> { { "ok", false }, { "text", Lang.T("Error: ", "Fehler: ") + e.GetType().Name } };
            }
        }
    }

    /// <summary>
    /// A null log is ignored, so the existing callback stays.
    /// </summary>
    public static void SetLog(Action<string> log) { if (log != null) _log = log; }

    // Ein Test-Relay per Umgebungsvariable, nur wenn sie dem erlaubten Muster entspricht.
    static string RelayHostWahl() {
        // With the variable unset, the empty string fails the pattern, and the default origin is
        // used.
        string env = Environment.GetEnvironmentVariable("SPIRIT_RELAY_HOST") ?? "";
        if (!Regex.IsMatch(env, "^https://spirit-relay-test\\.[a-z0-9-]+\\.workers\\.dev$")) return RelayOrigin;
        return env;
    }

    public static bool RelayOnline {
        // Counts as online when the state says so, or when the last success was less than 120
        // seconds ago, even if the state has since changed.
        get { return RelayState == "online" || (DateTime.Now - RelayOkAt).TotalSeconds < 120; }
    }

    // Handy erreichbar: Relay online oder ein Gerät in den letzten 15 Minuten gesehen
    public static bool PhoneAlive(Dictionary<string, object> cfg) {
        // A live relay is enough; otherwise the device list in the config is checked.
        if (RelayOnline) return true;
        try {
            var devs = (cfg != null && cfg.ContainsKey("mobile_devices")) ? cfg["mobile_devices"] as Dictionary<string, object> : null;
            if (devs != null) {
                foreach (var dv in devs.Values) {
                    var m = dv as Dictionary<string, object>;
                    if (m != null && m.ContainsKey("last_seen")) {
                        DateTime t;
                        // last_seen is parsed as a local time; values that fail to parse are
                        // skipped, not treated as errors.
                        if (DateTime.TryParse(Convert.ToString(m["last_seen"]), out t) && (DateTime.Now - t).TotalMinutes < 15) return true;
                    }
                }
            }
        } catch {}
        return false;
    }

    public static bool RelayEnabled(Dictionary<string, object> cfg) {
        // The relay is on by default; it is switched off only when relay_enabled reads "false", in
        // any letter case.
        return cfg == null || !cfg.ContainsKey("relay_enabled") || Convert.ToString(cfg["relay_enabled"]).ToLowerInvariant() != "false";
    }

    // Relay-Kennung + -Schlüssel - einmal angelegt, dauerhaft in der Konfiguration.
    public static string RelayId(string vaultDir, Dictionary<string, object> cfg) {
        // Under _lock, so concurrent callers cannot create two different identities.
        lock (_lock) {
            string id = cfg.ContainsKey("relay_id") ? Convert.ToString(cfg["relay_id"]) : "";
            string key = cfg.ContainsKey("relay_key") ? Convert.ToString(cfg["relay_key"]) : "";
            // If either value is too short or missing, both are replaced together, so an id never
            // pairs with a key from an earlier identity.
            if (id.Length < 16 || key.Length < 32) {
                id = Rnd(20).Replace("O", "Q");
                key = Rnd(48);
                cfg["relay_id"] = id; cfg["relay_key"] = key;
                // A failed save is ignored; the new values are still in the config dictionary and
                // used for this session.
                try { CoreGuard.SaveConfig(vaultDir, cfg); } catch { }
            }
            // These fields are what RelayCall and RelayReq read; until this has run once,
            // RelayCall returns null.
            _relayId = id; _relayKey = key;
            return id;
        }
    }

    public static string RelayUrl(string vaultDir, Dictionary<string, object> cfg) {
        // The phone-side address uses "/r/", while the PC talks to the same relay under "/pc/" in
        // RelayReq.
        return RelayHostWahl() + "/r/" + RelayId(vaultDir, cfg) + "/";
    }

    public static void RelayStart(string vaultDir, Dictionary<string, object> cfg, Action<string> log) {
        // Does nothing when already running or when the relay is switched off.
        if (_relayRun || !RelayEnabled(cfg)) return;
        // Fills the shared fields only when they are empty, so values already set by Start are
        // kept.
        if (_cfg == null) _cfg = cfg;
        if (_vault == null) _vault = vaultDir;
        if (_log  == null) _log = log;
        // Creates or loads the identity before the loop starts, so the loop's calls have a key to
        // send.
        RelayId(vaultDir, cfg);
        _relayRun = true;
        RelayState = "connecting";
        new Thread(RelayLoop) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Only clears the flag and sets the shown state; nothing here waits for the loop to end.
    /// </summary>
    public static void RelayStop() { _relayRun = false; RelayState = "off"; }

    /// <summary>
    /// Give other parts of the program the same config dictionary and vault path this class uses.
    /// </summary>
    internal static Dictionary<string, object> CfgRef { get { return _cfg; } }
    internal static string VaultRef { get { return _vault; } }
    // SpiritPush changes and saves the shared config under this lock too.
    internal static object CfgLock { get { return _lock; } }

    internal static bool DeviceKnown(string hash) {
        try {
            // Looks the hash up among the configured devices under the config lock; an empty hash
            // or a missing config gives false.
            lock (_lock) return _cfg != null && !string.IsNullOrEmpty(hash) && Devices().ContainsKey(hash);
        } catch { return false; }
    }

    static string DeviceHashOf(Dictionary<string, string> h, Dictionary<string, string> q) {
        // The x-spirit-token header wins over the t query value. Tokens shorter than 20 characters
        // give an empty hash, which DeviceKnown rejects.
        string token = h.ContainsKey("x-spirit-token") ? h["x-spirit-token"] : (q.ContainsKey("t") ? q["t"] : "");
        return token.Length >= 20 ? Hash(token) : "";
    }

    internal static string RelayCall(string path, string json, int timeoutMs) {
        // Returns null until RelayId has set both the id and the key.
        if (string.IsNullOrEmpty(_relayId) || string.IsNullOrEmpty(_relayKey)) return null;
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {}
        HttpWebRequest req = RelayReq(path, timeoutMs);
        // Turns off the keep-alive that RelayReq sets, so each call uses its own connection.
        req.KeepAlive = false;
        byte[] body = Encoding.UTF8.GetBytes(json ?? "{}");
        req.ContentType = "application/json";
        req.ContentLength = body.Length;
        try { using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length); }
        catch (WebException) { return null; }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) {
            // An HTTP error status still has a response, so its body is returned to the caller
            // like a success; null is returned only when no response came back.
            resp = e.Response as HttpWebResponse;
            if (resp == null) return null;
        }
        using (resp)
        using (Stream s = resp.GetResponseStream())
            return Encoding.UTF8.GetString(ReadAll(s));
    }

    static HttpWebRequest RelayReq(string path, int timeoutMs) {
        // The URL has the host, then "/pc/", then the relay id, then the caller's path, and the
        // key goes in a header.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(RelayHostWahl() + "/pc/" + _relayId + path);
        req.Method = "POST";
        // The same timeout covers connecting and each read or write.
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "SpiritCoreEngine/2.12";
        req.Headers["X-Spirit-Key"] = _relayKey;
        req.KeepAlive = true;
        return req;
    }

    /// <summary>
    /// Reads the whole stream into memory before returning.
    /// </summary>
    static byte[] ReadAll(Stream s) {
        using (MemoryStream ms = new MemoryStream()) {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    // ------------------------------------------------------------------

    // Freigaben: Rückfragen an das Handy, beantwortet mit Ja oder Nein
    public static string FreigabeFile(string vaultDir) { return Path.Combine(vaultDir ?? "", "02_Spirit_Brain_Memory", "handy_freigaben.jsonl"); }

    /// <summary>
    /// Last approval id handed out; read and changed only under _freigabeLock.
    /// </summary>
    static long _freigabeLast;

    /// <summary>
    /// Returns the new id, or 0 when there is no vault or the write fails. Every new entry starts
    /// with status "offen".
    /// </summary>
    public static long StelleFreigabe(string vaultDir, string title, string text, string aktion) {
        try {
            string vault = string.IsNullOrEmpty(vaultDir) ? _vault : vaultDir;
            if (string.IsNullOrEmpty(vault)) return 0;
            string file = FreigabeFile(vault);
            long id;
            lock (_freigabeLock) {
                // Like notes, approval ids are bumped to one past the last one, so two requests in
                // the same millisecond get distinct ids.
                id = DateTime.UtcNow.Ticks / 10000;
                if (id <= _freigabeLast) id = _freigabeLast + 1;
                _freigabeLast = id;
                var item = new Dictionary<string, object> { { "id", id }, { "t", DateTime.Now.ToString("yyyy-MM-dd HH:mm") },
                    { "title", string.IsNullOrEmpty(title) ? "Freigabe" : title }, { "text", text ?? "" }, { "aktion", aktion ?? "" },
                    { "status", "offen" } };
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, new JavaScriptSerializer().Serialize(item) + "\n", CoreGuard.Utf8NoBom);
                // Unlike Notify2, subscribers here run while the approval lock is still held.
                Action f = Changed;
                if (f != null) { try { f(); } catch {} }
            }
            return id;
        } catch { return 0; }
    }

    // liest den Bescheid zu einer Kennung - "offen" / "ja" / "nein" / "weg" (nicht gefunden)
    public static string FreigabeStatus(string vaultDir, long id) {
        // Returns "weg" when the file is missing, the id is not found or reading fails.
        try {
            string file = FreigabeFile(string.IsNullOrEmpty(vaultDir) ? _vault : vaultDir);
            if (!File.Exists(file)) return "weg";
            string[] lines;
            lock (_freigabeLock) lines = File.ReadAllLines(file, new UTF8Encoding(false));
            var ser = new JavaScriptSerializer();
            // Scans from the newest line backwards, so the latest entry for an id is the one found
            // first.
            for (int i = lines.Length - 1; i >= 0; i--) {
                if (lines[i].IndexOf(id.ToString(), StringComparison.Ordinal) < 0) continue;   // schneller Vor-Test
                try {
                    var d = ser.Deserialize<Dictionary<string, object>>(lines[i]);
                    // The text check above can also match other numbers that contain the id's
                    // digits; only this exact compare decides.
                    if (d != null && Convert.ToInt64(d["id"]) == id) return Convert.ToString(d["status"]);
                } catch {}
            }
        } catch {}
        return "weg";
    }

    // alle offenen Freigaben aus den letzten 100 Einträgen
    public static List<object> OffeneFreigaben(string vaultDir) {
        List<object> lst = new List<object>();
        try {
            string file = FreigabeFile(string.IsNullOrEmpty(vaultDir) ? _vault : vaultDir);
            if (!File.Exists(file)) return lst;
            string[] all;
            lock (_freigabeLock) all = File.ReadAllLines(file, new UTF8Encoding(false));
            var ser = new JavaScriptSerializer();
            // Only the last 100 lines are read, so older entries that are still open are not
            // listed.
            for (int i = Math.Max(0, all.Length - 100); i < all.Length; i++) {
                try {
                    if (all[i].Trim().Length == 0) continue;
                    var d = ser.Deserialize<Dictionary<string, object>>(all[i]);
                    if (d != null && d.ContainsKey("status") && Convert.ToString(d["status"]) == "offen") lst.Add(d);
                } catch {}
            }
        } catch {}
        return lst;
    }

    /// <summary>
    /// Returns "ja" or "nein" when an open entry was answered, or "nicht_gefunden" otherwise.
    /// </summary>
    public static string BeantworteFreigabe(string vaultDir, long id, string antwort) {
        string path = "nicht_gefunden";
        try {
            string vault = string.IsNullOrEmpty(vaultDir) ? _vault : vaultDir;
            string file = FreigabeFile(vault);
            // Any answer other than exactly "ja" is stored as "nein".
            string a = antwort == "ja" ? "ja" : "nein";
            lock (_freigabeLock) {
                if (!File.Exists(file)) return path;
                string[] lines = File.ReadAllLines(file, new UTF8Encoding(false));
                var ser = new JavaScriptSerializer();
                for (int i = 0; i < lines.Length; i++) {
                    if (lines[i].Trim().Length == 0) continue;
                    try {
                        var d = ser.Deserialize<Dictionary<string, object>>(lines[i]);
                        // Only an entry still marked "offen" changes, so a second answer to the
                        // same id returns "nicht_gefunden" and leaves the first answer in place.
                        if (d != null && d.ContainsKey("id") && Convert.ToInt64(d["id"]) == id && Convert.ToString(d["status"]) == "offen") {
                            d["status"] = a; d["beantwortet"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                            lines[i] = ser.Serialize(d);
                            path = a;
                        }
                    } catch {}
                }
                // The whole file is rewritten, under the lock, only when a line changed.
                if (path != "nicht_gefunden") File.WriteAllLines(file, lines, CoreGuard.Utf8NoBom);
            }
            // Subscribers are called even when nothing matched, but not when the file is missing,
            // since that path returns earlier.
            Action f = Changed;
            if (f != null) { try { f(); } catch {} }
        } catch {}
        return path;
    }
}
}
