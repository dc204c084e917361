/*
 * Finds data exports from online services by file name, hashes each one, and passes only content
 * it has not seen before to SpiritBrainImport. It then stores and announces a summary sentence.
 * Start arms a timer that calls Runde two minutes later and then every minute. Runde collects the
 * PC Downloads folder and, at most every five minutes, a staging folder that HandyHolen fills over
 * ADB, then calls Pruefen and NachtVorschlaege. All persistent state (processed hashes, a
 * path|size|time to hash cache, keys of pulled phone files, the night flag) lives in one JSON
 * file, read by Lade and written by Speichere under _stLock. Sonderformat with CsvLesen turns
 * Netflix, Spotify and Amazon exports into notes, while Dienste, Starten, Befehl and Fund drive
 * the chat flow that opens the services' export pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZenvaTra {
/// <summary>
/// Holt die eigenen Daten bei Google & Co. zurück. Erkennt typische Exportdateien (Google-Takeout-ZIP,
/// WhatsApp-Chat, Facebook/Instagram, Netflix, Spotify, Amazon) im Downloads-Ordner und auf dem per ADB
/// verbundenen Handy. Jede Datei wird anhand ihrer SHA-256-Prüfsumme nur einmal über SpiritBrainImport
/// eingelesen. Auf Wunsch öffnet der Helfer die offiziellen Exportseiten der Dienste.
/// </summary>
public static class SpiritDatenRueckholer {
    /// <summary>
    /// Guards the state file. Lade and Speichere take it around each file access, and HandyHolen
    /// holds it across a reload-merge-save. Monitor locks are reentrant, so the nested Lade and
    /// Speichere calls inside that block do not deadlock.
    /// </summary>
    static readonly object _stLock = new object();
    /// <summary>
    /// MinValue lets the very first HandyHolen call pass the five-minute throttle.
    /// </summary>
    static DateTime _handyZuletzt = DateTime.MinValue;   // letzter Abgleich mit dem Handy

    // Was der Nutzer in einem Wort bekommt: (artId, Einzahl DE, Mehrzahl DE, Einzahl EN, Mehrzahl EN).
    static readonly string[][] Woerter = new string[][] {
        new string[] { "kontakte",     "Kontakt",             "Kontakte",                      "contact",        "contacts" },
        new string[] { "notizen",      "Notiz",               "Notizen",                       "note",           "notes" },
        new string[] { "whatsapp",     "WhatsApp-Chat",       "WhatsApp-Chats",                "WhatsApp chat",  "WhatsApp chats" },
        new string[] { "meta_chats",   "Chat von Facebook/Instagram", "Chats von Facebook/Instagram",
                                        "Facebook/Instagram chat", "Facebook/Instagram chats" },
        new string[] { "termine",      "Termin",              "Termine",                       "appointment",    "appointments" },
        new string[] { "mails",        "E-Mail",              "E-Mails",                       "e-mail",         "e-mails" },
        new string[] { "filme",        "gesehenen Film oder Serienteil", "gesehene Filme und Serienteile",
                                        "watched show",   "watched shows" },
        new string[] { "songs",        "gehörten Song",       "gehörte Songs",                 "played song",    "played songs" },
        new string[] { "bestellungen", "Bestellung",          "Bestellungen",                  "order",          "orders" },
        new string[] { "verlauf",      "Eintrag aus deinem Verlauf", "Einträge aus deinem Verlauf", "history entry",  "history entries" },
        new string[] { "lesezeichen",  "Lesezeichen-Liste",   "Lesezeichen-Listen",            "bookmark list",  "bookmark lists" }
    };

    /// <summary>
    /// Url returns this for "google", so Starten opens it on the PC or lists it as a link.
    /// </summary>
    public const string GoogleUrl = "https://takeout.google.com/settings/takeout/custom/keep,calendar,contacts,chrome,youtube,maps,fit,gmail";

    /// <summary>
    /// Shared by every pattern. CultureInvariant keeps case-insensitive matching independent of the
    /// current UI culture.
    /// </summary>
    static RegexOptions RO { get { return RegexOptions.IgnoreCase | RegexOptions.CultureInvariant; } }

    // Dateinamen, die jeder dieser Dienste als Export herunterlädt.
    static readonly Regex RxGoogle   = new Regex(@"^takeout-.*\.zip$", RO);
    /// <summary>
    /// Allows spaces, underscores or hyphens between the parts, so both "WhatsApp Chat - Name.txt"
    /// and "whatsapp_chat.zip" match.
    /// </summary>
    static readonly Regex RxWhatsApp = new Regex(@"^whats\s*app[\s_-]*chat.*\.(zip|txt)$", RO);
    /// <summary>
    /// Only a "facebook-" or "meta-" prefix counts, so "instagram-..." names never match here.
    /// </summary>
    static readonly Regex RxFacebook = new Regex(@"^(facebook|meta)-.*\.(zip|json)$", RO);
    /// <summary>
    /// Matches names such as "instagram-user-001.zip" as well as loose JSON exports.
    /// </summary>
    static readonly Regex RxInstagram = new Regex(@"^instagram-.*\.(zip|json)$", RO);
    /// <summary>
    /// Accepts either the packed report ZIP or a bare ViewingActivity CSV.
    /// </summary>
    static readonly Regex RxNetflix  = new Regex(@"^(netflix-report.*\.zip|viewingactivity.*\.csv)$", RO);
    /// <summary>
    /// Only the ZIP form is recognised as a Spotify export.
    /// </summary>
    static readonly Regex RxSpotify  = new Regex(@"^my_spotify_data.*\.zip$", RO);
    /// <summary>
    /// Matches "Your Orders.zip", "your_amazon_orders.csv" and "Retail.OrderHistory.1.csv", among
    /// others.
    /// </summary>
    static readonly Regex RxAmazon   = new Regex(@"^(your[\s_]*(amazon[\s_]*)?orders.*\.(zip|csv)|retail\.orderhistory.*\.csv)$", RO);

    // Zeile aus "ls -l": Größe (1), Datum (2), Uhrzeit (3), Name (4).
    static readonly Regex RxLsZeile = new Regex(@"^\S+\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(\d{4}-\d\d-\d\d)\s+(\d\d:\d\d)\s+(.+)$");

    /// <summary>Erkennt die Art einer Exportdatei – oder null.</summary>
    public static string Art(string dateiname) {
        // GetFileName strips the directory, so full paths and bare names are classified the same
        // way. A null name becomes "" and yields null.
        string s = Path.GetFileName(dateiname ?? "").Trim();
        if (s.Length == 0) return null;
        // The first matching pattern wins. Callers treat null as "not an export" and skip the
        // file.
        if (RxGoogle.IsMatch(s))   return "google";
        if (RxWhatsApp.IsMatch(s)) return "whatsapp";
        if (RxInstagram.IsMatch(s)) return "instagram";   // Instagram vor Facebook prüfen
        if (RxFacebook.IsMatch(s)) return "facebook";
        if (RxNetflix.IsMatch(s))  return "netflix";
        if (RxSpotify.IsMatch(s))  return "spotify";
        if (RxAmazon.IsMatch(s))   return "amazon";
        return null;
    }

    /// <summary>
    /// Maps an art id to its display name. Unknown ids come back unchanged, and null becomes "".
    /// </summary>
    public static string ArtName(string art) {
        switch (art) {
            case "google":    return "Google";
            case "whatsapp":  return "WhatsApp";
            case "facebook":  return "Facebook";
            case "instagram": return "Instagram";
            case "netflix":   return "Netflix";
            case "spotify":   return "Spotify";
            case "amazon":    return "Amazon";
        }
        return art ?? "";
    }

    /// <summary>Verbietet Rücksprünge (..) und absolute Pfade in einem ZIP-Eintrag – Zip-Slip.</summary>
    public static bool PfadSicher(string eintrag) {
        // A null or empty entry name counts as unsafe.
        if (string.IsNullOrEmpty(eintrag)) return false;
        // Backslashes are normalised first, so Windows-style entries are split on the same
        // separator.
        string e = eintrag.Replace('\\', '/');
        // A leading slash or any colon is rejected, which covers drive-letter paths like "C:/x".
        if (e.StartsWith("/") || e.IndexOf(':') >= 0) return false;
        // Only whole segments count: "a/../b" and "a/ .. /b" are refused, while "a..b/c" passes.
        foreach (string s in e.Split('/')) if (s.Trim() == "..") return false;
        return true;
    }

    /// <summary>Startet den Hintergrundwächter einmalig. Unter einem "Buildtest"-Pfad startet er nichts.</summary>
    public static void Start(string vault, Dictionary<string, object> cfg) {
        // Once the timer exists, further calls do nothing, so only one timer is ever armed. An
        // empty vault path starts nothing.
        if (_timer != null || String.IsNullOrEmpty(vault)) return;
        // Vault paths containing "Buildtest" skip the watcher unless the environment variable
        // SPIRIT_DR_TEST is "1".
        if (vault.IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0 && Environment.GetEnvironmentVariable("SPIRIT_DR_TEST") != "1") return;
        // Setting config key "daten_waechter" to "aus" turns the watcher off.
        if (Str(cfg, "daten_waechter") == "aus") return;
        // These statics are what Runde reads. They are set before the timer is created so the
        // first tick sees them.
        _vault = vault; _cfg = cfg;
        // First round after 120 s, then every 60 s on a thread-pool thread.
        _timer = new System.Threading.Timer(delegate { Runde(); }, null,
            (int)TimeSpan.FromSeconds(120).TotalMilliseconds, (int)TimeSpan.FromSeconds(60).TotalMilliseconds);
    }
    static System.Threading.Timer _timer;
    /// <summary>
    /// 0 while idle, 1 while a round runs. Only Runde switches it, using Interlocked.
    /// </summary>
    static int _laeuft;
    static string _vault;
    static Dictionary<string, object> _cfg;

    /// <summary>Import läuft gerade – nur für die Statusanzeige.</summary>
    public static volatile bool ImportLaeuft;

    /// <summary>
    /// One watcher pass: gather folders, import new exports, then check the night run.
    /// </summary>
    static void Runde() {
        // Exchange returns the previous value. A tick that arrives while a long import is still
        // running sees 1 and leaves at once.
        if (Interlocked.Exchange(ref _laeuft, 1) == 1) return;   // nie zwei Runden gleichzeitig
        // Every exception is swallowed, and the finally block resets _laeuft so the next tick can
        // run.
        try {
            var ordner = new List<string>();
            // If no Downloads folder is found, only the phone folder (if any) is checked.
            string dl = DownloadsOrdner();
            if (dl != null) ordner.Add(dl);
            // Phone errors are swallowed so the PC folder is still checked. HandyHolen returns
            // null when throttled or when no device is connected.
            try { var handy = HandyHolen(_vault); if (handy != null) ordner.Add(handy); } catch { }
            // sofort=false means files written in the last 30 s are skipped and large imports get
            // an advance notice.
            Pruefen(_vault, _cfg, ordner, false);
            // Runs after the check, so a night flag set by this round's import can start the scan
            // in the same round.
            NachtVorschlaege();
        } catch { } finally { Interlocked.Exchange(ref _laeuft, 0); }
    }

    /// <summary>Sucht den Download-Ordner – zuerst im Windows-Zeiger, sonst im Nutzerprofil.</summary>
    public static string DownloadsOrdner() {
        // Any registry error falls through to the profile fallback.
        try {
            // The registry stores the folder with environment variables such as %USERPROFILE%, so
            // the value must be expanded before Directory.Exists.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders")) {
                // A missing key leaves v null, which also leads to the fallback below.
                object v = k == null ? null : k.GetValue("{374DE290-123F-4565-9164-39C4925E467B}");
                if (v != null) { string p = Environment.ExpandEnvironmentVariables(v.ToString()); if (Directory.Exists(p)) return p; }
            }
        } catch { }
        // Fallback is <user profile>\Downloads, but only if it exists; otherwise the method
        // returns null.
        try { string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); if (Directory.Exists(p)) return p; } catch { }
        return null;
    }

    /// <summary>
    /// Holt per ADB neue Exportdateien aus dem Downloads-Ordner des Handys in einen temporären Ordner.
    /// Jede Datei (Name und Größe) wird nur einmal gezogen, höchstens alle 5 Minuten.
    /// </summary>
    static string HandyHolen(string vault) {
        // Runde calls this every minute, but the work runs at most every five minutes. The
        // timestamp is set before any ADB call, so a failing attempt waits out the throttle too.
        if ((DateTime.Now - _handyZuletzt).TotalMinutes < 5) return null;
        _handyZuletzt = DateTime.Now;
        // Without an adb executable there is nothing to pull.
        if (PhoneLink.Adb() == null) return null;
        List<string> devices = PhoneLink.Devices();
        if (devices.Count == 0) return null;
        // The staging folder in %TEMP% keeps pulled files across rounds. Pruefen sees them every
        // time, but its hash check stops a second import.
        string stage = Path.Combine(Path.GetTempPath(), "spirit_handy_downloads");
        Directory.CreateDirectory(stage);
        int rc;
        // Only the first listed device is used; "-s serial" selects it for every following
        // command.
        string dq = "-s " + devices[0] + " ";
        // 20 s timeout for the listing.
        string ls = PhoneLink.Run(dq + "shell ls -l /sdcard/Download/", 20000, out rc);   // mit Größe und Datum
        // If listing fails, stage is still returned so files pulled earlier are checked.
        if (rc != 0) return stage;
        var stand = Lade(vault);
        // The list holds "name|size" strings of files already pulled. Lade guarantees it is an
        // ArrayList.
        var uebertr = stand["handy"] as ArrayList;   // Schluessel "name|Größe" – schon gezogen
        foreach (string zeile in (ls ?? "").Split('\n')) {
            // TrimEnd removes the CR of CRLF output. Lines that do not fit the pattern, such as
            // the "total" header or directories listed in another date format, are skipped.
            Match m = RxLsZeile.Match(zeile.TrimEnd('\r'));
            if (!m.Success) continue;
            string name = m.Groups[4].Value.Trim();
            if (Art(name) == null) continue;
            if (name.IndexOf('/') >= 0 || name.IndexOf('"') >= 0) continue;   // nur normale Dateinamen (keine Unterordner, kein Anführungszeichen im Namen)
            // The size is part of the key, so a re-downloaded export with the same name but a
            // different size, e.g. "takeout-001.zip|1048576", is pulled again.
            string schl = name + "|" + m.Groups[1].Value;
            if (uebertr.Contains(schl)) continue;
            DateTime mtime;
            // If the timestamp cannot be parsed, the age check is skipped and the file is pulled
            // at once.
            if (DateTime.TryParseExact(m.Groups[2].Value + " " + m.Groups[3].Value, "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out mtime)) {
                TimeSpan spaet = DateTime.Now - mtime;
                if (spaet.TotalMinutes < 2) continue;   // gerade heruntergeladen, noch nicht ganz fertig – nächste Runde
            }
            string ziel = Path.Combine(stage, name);
            // Pulls to "<name>.tmp" with a 30-minute timeout. That name ends in ".tmp", which no
            // export pattern matches, so Pruefen never picks up a half-copied file.
            PhoneLink.Run(dq + "pull \"/sdcard/Download/" + name + "\" \"" + ziel + ".tmp\"", 30 * 60 * 1000, out rc);
            // The key is recorded only after a successful pull and rename, so a failed pull is
            // retried on the next pass.
            if (rc == 0 && File.Exists(ziel + ".tmp")) {
                try {
                    // Removes an older staged copy with the same name so File.Move does not throw.
                    if (File.Exists(ziel)) File.Delete(ziel);
                    File.Move(ziel + ".tmp", ziel);
                    uebertr.Add(schl);
                } catch { }
            }
        }
        // The state is reloaded and saved once after the loop, adding every key from this pass.
        lock (_stLock) {
            // Merging into freshly loaded state keeps the hashes and cache entries Pruefen saved
            // since the first Lade here. Only keys still missing from the list are appended.
            var aktuell = Lade(vault);
            var liste = aktuell["handy"] as ArrayList;
            foreach (object k in uebertr) if (!liste.Contains(k)) liste.Add(k);
            Speichere(vault, aktuell);
        }
        // The stage folder is returned even if nothing new was pulled, so older staged files stay
        // in the check.
        return stage;
    }

    /// <summary>
    /// Nacht-Lauf (1:00–5:59 Uhr): Ist die Standflagge "nacht_vorschlaege" gesetzt – der erste wirksame
    /// Datenimport setzt sie (Pruefen) –, startet der Profil-Lauf. Läuft schon ein anderer Import, bleibt
    /// die Flagge für die nächste Runde stehen.
    /// </summary>
    static void NachtVorschlaege() {
        // Uses local time. Only hours 1 through 5 pass, i.e. 1:00 to 5:59.
        int st = DateTime.Now.Hour;
        if (st < 1 || st >= 6) return;
        Dictionary<string, object> stand = Lade(_vault);
        // A missing or false flag means there is nothing to start.
        if (!stand.ContainsKey("nacht_vorschlaege") || !Convert.ToBoolean(stand["nacht_vorschlaege"])) return;
        if (SpiritBrainImport.IsRunning) return;          // anderer Import laeuft: später erneut
        // The flag is cleared only when StartProfileScanAsync returns true. On false it stays set,
        // and the next minute's round tries again.
        if (SpiritBrainImport.StartProfileScanAsync(_vault, _cfg)) {
            stand["nacht_vorschlaege"] = false;           // erst verbrauchen, wenn der Lauf wirklich begann
            Speichere(_vault, stand);
        }
    }

    /// <summary>
    /// Prüft die Ordner und liest neue Exporte ein – neu heißt: Prüfsumme noch nicht verarbeitet.
    /// Im Hintergrund werden frisch geschriebene Dateien (jünger als 30 s) übersprungen.
    /// <param name="sofort">true = ausdrücklich gestartet – auch frische Dateien sofort, keine Vorab-Meldung.</param>
    /// </summary>
    public static Dictionary<string, object> Pruefen(string vault, Dictionary<string, object> cfg, List<string> ordner, bool sofort) {
        // Default result. Callers read ok, neu and doppelt, plus pause, belegt or abgebrochen when
        // the method stops early.
        var ergebnis = new Dictionary<string, object>();
        ergebnis["ok"] = true;
        ergebnis["neu"] = 0;
        ergebnis["doppelt"] = 0;
        // Without a vault, ok is false and nothing is read.
        if (string.IsNullOrEmpty(vault)) { ergebnis["ok"] = false; return ergebnis; }
        // A SPIRIT_PAUSE.flag file in the memory folder stops the whole check before any state is
        // loaded or written.
        if (File.Exists(Path.Combine(Path.Combine(vault, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag"))) {
            ergebnis["pause"] = true; return ergebnis;
        }
        // Busy importer: the result reports belegt and the files wait for a later round, since
        // nothing is recorded.
        if (SpiritBrainImport.IsRunning) { ergebnis["belegt"] = true; return ergebnis; }

        var stand = Lade(vault);
        // Values have the form "time|art|file name|ok or fehler". Only the key is checked here.
        var verarb = stand["dateien"] as Dictionary<string, object>;     // SHA-256 -> Zeile (schon gelaufen)
        // The key combines the lower-cased full path, the size and the UTC ticks of the last
        // write. Any change in size or write time forces a new hash.
        var cache  = stand["schluessel"] as Dictionary<string, object>;  // Pfad|Größe|Zeit -> SHA-256
        var neue = new List<string[]>();                                  // Pfad, Art, Hash
        // Catches identical content seen twice in one pass, e.g. the same export in Downloads and
        // in the phone staging folder. The second copy counts as doppelt.
        var imLauf = new HashSet<string>();
        int doppelt = 0;
        long gesamt = 0;
        foreach (string o in ordner) {
            string[] dateien;
            // An unreadable or empty folder path, such as "" from TestJson, is simply skipped.
            try { dateien = Directory.GetFiles(o, "*.*", SearchOption.TopDirectoryOnly); } catch { continue; }
            // Sorting fixes the order, so it is repeatable which of two identical files is
            // imported and which counts as duplicate.
            Array.Sort(dateien, StringComparer.OrdinalIgnoreCase);   // feste Reihenfolge
            foreach (string d in dateien) {
                string art = Art(d);
                if (art == null) continue;
                FileInfo fi;
                try { fi = new FileInfo(d); } catch { continue; }
                // Example: a file last written 10 s ago is skipped by the timer but taken at once
                // when sofort is true.
                if (!sofort && (DateTime.Now - fi.LastWriteTime).TotalSeconds < 30) continue;
                string schl = fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string hash = cache.ContainsKey(schl) ? Convert.ToString(cache[schl]) : null;
                if (hash == null) {
                    // FileShare.Read makes the open fail while another process still has the file
                    // open for writing. No cache entry is written then, so it is hashed again next
                    // round.
                    try { using (FileStream s = new FileStream(d, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)) { hash = Sha(s); } }
                    catch { continue; }   // noch im Schreiben (z. B. Takeout) – nächste Runde
                    cache[schl] = hash;
                }
                // Content seen in an earlier import or earlier in this pass is counted, not
                // imported.
                if (verarb.ContainsKey(hash) || imLauf.Contains(hash)) { doppelt++; continue; }
                imLauf.Add(hash);
                neue.Add(new string[] { fi.FullName, art, hash });
                // gesamt sums the sizes of new files only; it decides the advance notice below.
                gesamt += fi.Length;
            }
        }
        ergebnis["doppelt"] = doppelt;
        if (neue.Count == 0) { Speichere(vault, stand); return ergebnis; }   // Hash-Cache trotzdem sichern

        var arten = new List<string>();
        // Art ids in first-seen order, each once. Their display names feed the notice and Satz.
        // Background batches over 50 MiB (52,428,800 bytes) get the advance notice next.
        foreach (string[] x in neue) if (!arten.Contains(x[1])) arten.Add(x[1]);
        var namen = new List<string>(); foreach (string a in arten) namen.Add(ArtName(a));

        // Große Importe im Hintergrund: Meldung vorab. Bei einem ausdrücklich gestarteten Import nicht.
        if (gesamt > 50L * 1024 * 1024 && !sofort)
            MobileServer.Notify2(vault, "Spirit",
                Lang.T("I'm reading in your data now.", "Ich lese gerade deine Daten ein."),
                "info",
                new string[] { "Spirit", "Spirit" },
                new string[] { "I'm reading in your data from " + Liste(namen, false) + " now – big files take a while. You can keep using me as usual.",
                               "Ich lese gerade deine Daten von " + Liste(namen, true) + " ein – große Dateien dauern etwas. Du kannst mich ganz normal weiter benutzen." });

        string[] pfade = new string[neue.Count];
        // The paths keep the order of neue, i.e. folder order and then sorted names.
        for (int i = 0; i < neue.Count; i++) pfade[i] = neue[i][0];

        // The flag is true only for the blocking import call. finally clears it even when the call
        // throws, and Fund and StatusText read it meanwhile.
        ImportLaeuft = true;
        Dictionary<string, object> sim;
        // If this throws, nothing is recorded or saved, so the same files count as new on the next
        // round. Runde swallows the exception.
        try { sim = SpiritBrainImport.ImportiereDateien(vault, cfg, pfade); }
        finally { ImportLaeuft = false; }
        // A null result is treated like a busy importer. The hashes are not recorded, so the files
        // are retried.
        if (sim == null) { ergebnis["belegt"] = true; return ergebnis; }
        // A cancelled import records nothing, so every file in the batch is offered again later.
        if (Convert.ToBoolean(sim["abgebrochen"])) { ergebnis["abgebrochen"] = true; return ergebnis; }

        // Missing or wrongly typed keys fall back to empty collections, so the sentence and log
        // below still work.
        var fehler = sim["fehler"] as List<string> ?? new List<string>();
        var zaehler = sim["zaehler"] as Dictionary<string, int> ?? new Dictionary<string, int>();
        int abgewiesen = Convert.ToInt32(sim["abgewiesen"]);
        string jetzt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // Every file in the batch is marked processed, failed ones tagged "fehler", so the same
        // bytes are never retried; a fresh download with other content has a new hash. Failures
        // are matched by bare file name, e.g. "…|google|takeout-001.zip|ok".
        foreach (string[] x in neue) verarb[x[2]] = jetzt + "|" + x[1] + "|" + Path.GetFileName(x[0]) + "|" + (fehler.Contains(Path.GetFileName(x[0])) ? "fehler" : "ok");
        if (Convert.ToInt32(sim["neu"]) > 0) stand["nacht_vorschlaege"] = true;   // erster wirksamer Datenimport löst den Nacht-Lauf aus
        // Saves the new hash records, the cache entries and possibly the night flag in one write.
        Speichere(vault, stand);

        // Prozentstand nach diesem Import; bei einem Fehler bleibt er -1.
        int pst = -1;
        // Vergessen runs before Berechne inside the same try, so a throw from either leaves the
        // percentage out of the sentence.
        try { SpiritFortschritt.Vergessen(); pst = Convert.ToInt32(SpiritFortschritt.Berechne(vault)["prozent"]); } catch { }
        // Both languages are built: the notification carries both, and StatusText later picks one
        // by Lang.De.
        string satz  = Satz(zaehler, fehler, abgewiesen, namen, true,  pst);
        string satzE = Satz(zaehler, fehler, abgewiesen, namen, false, pst);
        // Kept in volatile statics so StatusText on another thread sees the latest sentence.
        LetzterSatzDe = satz; LetzterSatzEn = satzE;
        // Meldung bei Hintergrundläufen (oder im Test); ein ausdrücklicher Lauf gibt den Satz im Ergebnis zurück.
        if (!sofort || Environment.GetEnvironmentVariable("SPIRIT_DR_TEST") == "1")
            MobileServer.Notify2(vault, Lang.T("Your data is in", "Deine Daten sind da"), Lang.De ? satz : satzE, fehler.Count > 0 ? "warnung" : "info", new string[] { "Your data is in", "Deine Daten sind da" }, new string[] { satzE, satz });
        // A failing audit write is ignored and does not change the result.
        try { CoreGuard.AuditLog(vault, "GRUEN", "daten_rueckholer", "Eingelesen: " + string.Join(", ", arten.ToArray()) + " | Dateien=" + neue.Count + " | Fehler=" + fehler.Count + " | Abgewiesen=" + abgewiesen); } catch { }

        // neu is the number of files handed over. dateien_angelegt is the importer's own "neu"
        // count.
        ergebnis["neu"] = neue.Count;
        ergebnis["arten"] = arten;
        ergebnis["zaehler"] = zaehler;
        ergebnis["fehler"] = fehler;
        ergebnis["abgewiesen"] = abgewiesen;
        ergebnis["satz_de"] = satz;
        ergebnis["satz_en"] = satzE;
        ergebnis["dateien_angelegt"] = sim["neu"];
        return ergebnis;
    }

    /// <summary>Der erklärende Satz: "Ich habe 118 Kontakte, 192 Termine von dir eingelesen – dein Spirit kennt dich jetzt zu 75 %."
    /// (der Prozent-Teil nur, wenn ein Stand vorliegt).</summary>
    public static string Satz(Dictionary<string, int> z, List<string> fehler, int abgewiesen, List<string> dienste, bool de, int prozent) {
        // Builds one "count word" part per Woerter row, in the table's order, then adds the damage
        // and skip remarks.
        var teile = new List<string>();
        foreach (string[] w in Woerter) {
            int n;
            // A null dictionary, a missing id or a count of zero or less adds no part.
            if (z == null || !z.TryGetValue(w[0], out n) || n <= 0) continue;
            // German grouping uses a dot: 1234 becomes "1.234", while the invariant culture gives
            // "1,234".
            string zahl = n.ToString("#,0", de ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture);
            // Example: {"kontakte":118,"termine":1} in German gives "118 Kontakte" and "1 Termin".
            string wort = de ? (n == 1 ? w[1] : w[2]) : (n == 1 ? w[3] : w[4]);
            // Einzahl nach einer Zahl im Nominativ: „1 gehörter Song“.
            if (de && n == 1 && w[0] == "songs") wort = "gehörter Song";
            else if (de && n == 1 && w[0] == "filme") wort = "gesehener Film oder Serienteil";
            teile.Add(zahl + " " + wort);
        }
        string s;
        // With counts the sentence lists them; a prozent below 0 ends it with a plain period. With
        // no counts and no errors it says nothing new was found, naming the services. With no
        // counts but errors it starts empty.
        if (teile.Count > 0)
            s = de
                ? "Ich habe " + Liste(teile, true) + " von dir eingelesen" + (prozent >= 0 ? " – dein Spirit kennt dich jetzt zu " + prozent + " %." : ".")
                : "I've read in " + Liste(teile, false) + " of yours" + (prozent >= 0 ? " – your Spirit now knows you " + prozent + " % well." : ".");
        else if (fehler == null || fehler.Count == 0)
            s = de
                ? "Ich habe deine Daten von " + Liste(dienste, true) + " angeschaut – es war nichts Neues dabei."
                : "I looked at your data from " + Liste(dienste, false) + " – there was nothing new.";
        else
            s = "";
        // Only the first damaged file is named, however many failed.
        if (fehler != null && fehler.Count > 0)
            s += (s.Length > 0 ? " " : "") + (de
                ? "Die Datei „" + fehler[0] + "“ ist beschädigt – lade sie bitte noch einmal herunter, dann lese ich sie ein."
                : "The file \"" + fehler[0] + "\" is damaged – please download it once more and I'll read it in.");
        // The singular or plural of "part" is chosen from the count of rejected parts.
        if (abgewiesen > 0)
            s += de ? " " + abgewiesen + (abgewiesen == 1 ? " verdächtigen Teil" : " verdächtige Teile") + " habe ich zur Sicherheit übersprungen."
                    : " I skipped " + abgewiesen + " suspicious " + (abgewiesen == 1 ? "part" : "parts") + " to be safe.";
        return s;
    }

    /// <summary>
    /// Joins like natural language: ["A","B","C"] gives "A, B und C" in German. A null or empty
    /// list gives "dir"/"you".
    /// </summary>
    static string Liste(List<string> l, bool de) {
        if (l == null || l.Count == 0) return de ? "dir" : "you";
        if (l.Count == 1) return l[0];
        return string.Join(", ", l.GetRange(0, l.Count - 1).ToArray()) + (de ? " und " : " and ") + l[l.Count - 1];
    }

    /// <summary>Liest den Netflix-Verlauf (CSV), den Spotify-Hörverlauf (JSON) und Amazon-Bestellungen (CSV) als Notiz ein.
    /// null, wenn die Datei keines dieser Formate hat; "", wenn nichts eingelesen wurde.</summary>
    public static string Sonderformat(string relPath, long len,
                                      Stream s, string vault, Dictionary<string, object> cfg,
                                      out string zaehlArt, out int anzahl) {
        // The out values are set first, so every early return reports "" and 0.
        zaehlArt = "";
        anzahl = 0;
        // Lower-casing and switching to backslashes make the name and folder checks below
        // case-insensitive and separator-independent.
        string rel = (relPath ?? "").ToLowerInvariant().Replace('/', '\\');
        string name = Path.GetFileName(rel);
        string ext = Path.GetExtension(name);
        // Netflix: only CSV files whose name starts with "viewingactivity".
        bool netflix = name.StartsWith("viewingactivity") && ext == ".csv";
        // Three Spotify history file name styles are accepted, each as JSON.
        bool jsonArt = ext == ".json" && (name.StartsWith("streaminghistory") || name.StartsWith("streaming_history_audio") || name.StartsWith("endsong"));
        // Amazon: a retail.orderhistory CSV, or any CSV whose path contains "order" together with
        // "amazon", "your orders" or "your_orders".
        bool amazon  = ext == ".csv" && (name.StartsWith("retail.orderhistory") || (rel.Contains("order") && (rel.Contains("amazon") || rel.Contains("your orders") || rel.Contains("your_orders"))));
        // null tells the caller this entry is none of the three formats and should be handled
        // elsewhere.
        if (!netflix && !jsonArt && !amazon) return null;
        // Above 200 MiB the file is recognised but nothing is read, signalled by "".
        if (len > 200L * 1024 * 1024) return "";   // zu groß: still überspringen

        int sp = 0;

        if (netflix) {
            // Reads at most 200,000 records including the header. The BOM detection flag lets
            // UTF-16 files be read too.
            var zeilen = CsvLesen(new StreamReader(s, Encoding.UTF8, true), 200000);
            // A header plus at least one data row is needed.
            if (zeilen.Count < 2) return "";
            // Headers are found case-insensitively. Missing date or profile columns give -1, and
            // Feld then returns "".
            int c1 = Spalte(zeilen[0], "title"), c2 = Spalte(zeilen[0], "start time"), c3 = Spalte(zeilen[0], "profile name");
            // Without a title column the file yields nothing.
            if (c1 < 0) return "";
            var sb = new StringBuilder();
            sb.Append("# Netflix – gesehen\r\n- **Quelle:** Netflix\r\n- **Stand:** ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd")).Append("\r\n\r\n");
            for (int i = 1; i < zeilen.Count; i++) {
                string titel = Feld(zeilen[i], c1);
                if (titel.Length == 0) continue;
                string z = Feld(zeilen[i], c2);
                // The first 10 characters keep the date part of a timestamp: "yyyy-MM-dd HH:mm:ss"
                // becomes "yyyy-MM-dd".
                if (z.Length > 10) z = z.Substring(0, 10);
                string p = Feld(zeilen[i], c3);
                sb.Append("- ").Append(z).Append(" ").Append(titel).Append(p.Length > 0 ? " (" + p + ")" : "").Append("\r\n");
                // Counts rows with a title, so a show watched twice counts twice.
                anzahl++;
            }
            if (anzahl == 0) return "";
            // The text passes through ScrubImportText before SchreibeNotiz writes it as a note.
            SpiritBrainImport.SchreibeNotiz(vault, "Netflix", DateTime.Now, "Netflix_gesehen",
                SpiritBrainImport.ScrubImportText(sb.ToString(), cfg, ref sp));
            // zaehlArt uses the ids of Woerter, so Satz can name the count.
            zaehlArt = "filme";
            return "Netflix";
        } else if (jsonArt) {
            string text;
            // The whole file is read into memory, which the 200 MiB cap above bounds.
            using (var r = new StreamReader(s, Encoding.UTF8, true)) text = r.ReadToEnd();
            // The limit is raised because the default would reject long listening histories.
            JavaScriptSerializer jss = new JavaScriptSerializer(); jss.MaxJsonLength = int.MaxValue;
            object[] feld;
            // The top level must be a JSON array. A parse error or any other shape yields "".
            try { feld = jss.DeserializeObject(text) as object[]; } catch { return ""; }
            if (feld == null) return "";
            var artist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var track = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var lesezr = new List<string>();
            foreach (object o in feld) {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                // Each field first tries the older name and then the extended-history name.
                string ki = SD(d, "artistName"); if (ki.Length == 0) ki = SD(d, "master_metadata_album_artist_name");
                string ti = SD(d, "trackName");  if (ti.Length == 0) ti = SD(d, "master_metadata_track_name");
                string zt = SD(d, "endTime");    if (zt.Length == 0) zt = SD(d, "ts");
                // Entries without a track name are skipped; a missing artist becomes the "" key.
                if (ti.Length == 0) continue;
                anzahl++;
                // Counts plays per artist and per "artist – track" pair, case-insensitively.
                int a, b; artist[ki] = (artist.TryGetValue(ki, out a) ? a : 0) + 1;
                          string paar = ki + " – " + ti; track[paar] = (track.TryGetValue(paar, out b) ? b : 0) + 1;
                          // Cuts the timestamp to 16 characters and replaces T:
                          // "yyyy-MM-ddTHH:mm:ssZ" becomes "yyyy-MM-dd HH:mm".
                          lesezr.Add((zt.Length > 16 ? zt.Substring(0, 16) : zt).Replace("T", " ") + " " + paar);
            }
            if (anzahl == 0) return "";
            var sb = new StringBuilder();
            sb.Append("# Spotify – gehört (").Append(Path.GetFileNameWithoutExtension(name)).Append(")\r\n- **Quelle:** Spotify\r\n- **Stand:** ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd")).Append("\r\n\r\n## Lieblings-Künstler\r\n");
            // At most the 50 most played artists, then at most the 100 most played songs.
            foreach (KeyValuePair<string, int> e in Top(artist, 50)) sb.Append("- ").Append(e.Key).Append(" (").Append(e.Value).Append("×)\r\n");
            sb.Append("\r\n## Lieblings-Songs\r\n");
            foreach (KeyValuePair<string, int> e in Top(track, 100)) sb.Append("- ").Append(e.Key).Append(" (").Append(e.Value).Append("×)\r\n");
            sb.Append("\r\n## Zuletzt gehört\r\n");
            // Only the last 1,000 plays, in file order.
            for (int i = Math.Max(0, lesezr.Count - 1000); i < lesezr.Count; i++) sb.Append("- ").Append(lesezr[i]).Append("\r\n");
            // The note name includes the file name, so each history file gets its own note.
            SpiritBrainImport.SchreibeNotiz(vault, "Spotify", DateTime.Now, "Spotify_" + Path.GetFileNameWithoutExtension(name),
                SpiritBrainImport.ScrubImportText(sb.ToString(), cfg, ref sp));
            zaehlArt = "songs";
            return "Spotify";
        } else {
            var zeilen = CsvLesen(new StreamReader(s, Encoding.UTF8, true), 200000);
            if (zeilen.Count < 2) return "";
            // English headers first, then German ones.
            int cDat = Spalte(zeilen[0], "order date");    if (cDat < 0) cDat = Spalte(zeilen[0], "bestelldatum");
            int cProd = Spalte(zeilen[0], "product name"); if (cProd < 0) cProd = Spalte(zeilen[0], "title"); if (cProd < 0) cProd = Spalte(zeilen[0], "produktname");
            int cPid = Spalte(zeilen[0], "order id");      if (cPid < 0) cPid = Spalte(zeilen[0], "bestellnummer");
            // The product column is required; date and order id may be missing.
            if (cProd < 0) return "";
            var ids = new HashSet<string>();
            var sb = new StringBuilder();
            sb.Append("# Amazon – Bestellungen\r\n- **Quelle:** Amazon\r\n- **Stand:** ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd")).Append("\r\n\r\n");
            for (int i = 1; i < zeilen.Count; i++) {
                string prod = Feld(zeilen[i], cProd);
                if (prod.Length == 0) continue;
                string z = Feld(zeilen[i], cDat);
                if (z.Length > 10) z = z.Substring(0, 10);
                string pid = Feld(zeilen[i], cPid);
                // Counts distinct order ids. Rows without an id get "z" plus their row index, so
                // each counts once: rows with ids A, A and B give anzahl 2.
                ids.Add(pid.Length > 0 ? pid : ("z" + i));
                // Product names are cut to 200 characters.
                sb.Append("- ").Append(z).Append(" ").Append(prod.Length > 200 ? prod.Substring(0, 200) : prod).Append("\r\n");
            }
            anzahl = ids.Count;
            if (anzahl == 0) return "";
            SpiritBrainImport.SchreibeNotiz(vault, "Amazon", DateTime.Now, "Amazon_Bestellungen",
                SpiritBrainImport.ScrubImportText(sb.ToString(), cfg, ref sp));
            zaehlArt = "bestellungen";
            return "Amazon";
        }
    }

    /// <summary>
    /// Sorts a copy by count, highest first, and returns at most n entries. List.Sort is not
    /// stable, so ties come in no fixed order.
    /// </summary>
    static List<KeyValuePair<string, int>> Top(Dictionary<string, int> d, int n) {
        var l = new List<KeyValuePair<string, int>>(d);
        l.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
        return l.Count <= n ? l : l.GetRange(0, n);
    }

    /// <summary>
    /// A missing key or null gives "". Other values, numbers included, become trimmed text.
    /// </summary>
    static string SD(Dictionary<string, object> d, string k) {
        object v; if (!d.TryGetValue(k, out v) || v == null) return "";
        return v.ToString().Trim();
    }

    /// <summary>
    /// Trims whitespace and a leading U+FEFF, which can be left on the first header cell. Returns
    /// the first matching index or -1.
    /// </summary>
    static int Spalte(string[] kopf, string name) {
        for (int i = 0; i < kopf.Length; i++)
            if (kopf[i].Trim().Trim('\uFEFF').Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// An index of -1 or beyond a short row gives "" instead of throwing.
    /// </summary>
    static string Feld(string[] z, int i) {
        if (i < 0 || i >= z.Length) return "";
        return z[i].Trim();
    }

    /// <summary>CSV mit Anführungszeichen und eingebetteten Zeilenumbrüchen – liest bis max. maxZeilen Datensätze.</summary>
    public static List<string[]> CsvLesen(TextReader r, int maxZeilen) {
        // Reads char by char and splits on commas and newlines outside quotes.
        var zeilen = new List<string[]>();
        var zr = new List<string>();
        var sb = new StringBuilder();
        // True while inside a quoted field.
        bool einAn = false;
        int i;
        // The using disposes the passed reader when reading ends, and with it a StreamReader's
        // stream.
        using (TextReader reader = r)
        while ((i = r.Read()) >= 0) {
            char c = (char)i;
            if (einAn) {
                // A doubled quote inside quotes is an escaped quote (34 is '"'): "a ""b""" gives a
                // "b". Any other quote closes the field.
                if (c == '"') { if (r.Peek() == 34) { r.Read(); sb.Append('"'); } else einAn = false; }
                else sb.Append(c);
            } else if (c == '"') { einAn = true; }
            else if (c == ',') { zr.Add(sb.ToString()); sb.Length = 0; }
            else if (c == '\r') { }
            else if (c == '\n') {
                zr.Add(sb.ToString()); sb.Length = 0;
                zeilen.Add(zr.ToArray()); zr = new List<string>();
                // maxZeilen counts the header row too.
                if (zeilen.Count >= maxZeilen) break;
            } else { sb.Append(c); }
        }
        // A last record without a trailing newline is still added. A file ending in a newline adds
        // no empty record.
        if (sb.Length > 0 || zr.Count > 0) { zr.Add(sb.ToString()); zeilen.Add(zr.ToArray()); }
        return zeilen;
    }

    // ------------------------------------------------------------------
    // Chat-Befehl und „Daten holen“.

    /// <summary>Dienste für die Rückholung: Google immer, die übrigen nach Auswahl ("handy_apps") oder Erkennung am PC.</summary>
    public static List<string> Dienste(Dictionary<string, object> cfg) {
        // Builds the list of services to fetch data from.
        var wahl = new List<string>();
        object v;
        // gesetzt is true whenever handy_apps exists and is not null, even for an empty list.
        bool gesetzt = cfg != null && cfg.TryGetValue("handy_apps", out v) && v != null;
        // Only non-string collections are read. A plain string leaves wahl empty while gesetzt
        // stays true.
        if (gesetzt && cfg["handy_apps"] is IEnumerable && !(cfg["handy_apps"] is string)) {
            foreach (object x in (IEnumerable)cfg["handy_apps"]) if (x != null) wahl.Add(x.ToString());
        }
        var liste = new List<string>();
        // Google is always first.
        liste.Add("google");
        // WhatsApp: gewählt, am PC installiert oder noch keine Auswahl getroffen.
        bool waInst = false;
        // A failing WhatsApp detection counts as not installed.
        try { waInst = WhatsApp.Installed(); } catch { }
        // WhatsApp is also added when no selection exists at all.
        if (wahl.Contains("whatsapp") || waInst || !gesetzt) liste.Add("whatsapp");
        // Choosing "messenger" maps to the Facebook export.
        if (wahl.Contains("facebook") || wahl.Contains("messenger")) liste.Add("facebook");
        if (wahl.Contains("instagram")) liste.Add("instagram");
        // Spotify counts as present via a selection, a roaming "Spotify" folder, or a Store
        // package with that prefix.
        if (wahl.Contains("spotify") || PcHat("Spotify", "SpotifyAB.SpotifyMusic_")) liste.Add("spotify");
        // Netflix is detected only through a Store package prefix.
        if (wahl.Contains("netflix") || PcHat(null, "4DF9E0F8.Netflix_")) liste.Add("netflix");
        // Amazon is added only by explicit selection.
        if (wahl.Contains("amazon")) liste.Add("amazon");
        return liste;
    }

    /// <summary>Die App ist am PC da (im Roaming-Datenordner oder als Store-App installiert).</summary>
    static bool PcHat(string appDataOrdner, string paketAnfang) {
        // Any I/O or permission error counts as "not present".
        try {
            if (appDataOrdner != null && Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appDataOrdner))) return true;
            string pk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            // Store packages are folders under LocalAppData\Packages, matched by prefix with a
            // wildcard.
            if (paketAnfang != null && Directory.Exists(pk) && Directory.GetDirectories(pk, paketAnfang + "*").Length > 0) return true;
        } catch { }
        return false;
    }

    /// <summary>Exportseite des Dienstes (oder null, wenn es keine gibt).</summary>
    public static string Url(string art, bool de) {
        // WhatsApp has no entry, so it gets null and no link. de picks the regional Amazon site.
        switch (art) {
            case "google":    return GoogleUrl;
            case "facebook":  return "https://accountscenter.facebook.com/info_and_permissions/dyi/";
            case "instagram": return "https://accountscenter.instagram.com/info_and_permissions/dyi/";
            case "netflix":   return "https://www.netflix.com/account/getmyinfo";
            case "spotify":   return "https://www.spotify.com/account/privacy/";
            case "amazon":    return de ? "https://www.amazon.de/hz/privacy-central/data-requests/preview.html"
                                        : "https://www.amazon.com/hz/privacy-central/data-requests/preview.html";
        }
        return null;
    }

    /// <summary>
    /// Button label to click on each service's page. Services without one get "".
    /// </summary>
    static string Knopf(string art, bool de) {
        switch (art) {
            case "google":    return de ? "„Export erstellen“" : "\"Create export\"";
            case "facebook":
            case "instagram": return de ? "„Download erstellen“ (Format JSON)" : "\"Create file\" (format JSON)";
            case "netflix":   return de ? "„Anfrage senden“" : "\"Submit request\"";
            case "spotify":   return de ? "„Daten anfordern“" : "\"Request data\"";
            case "amazon":    return de ? "„Anfrage senden“" : "\"Submit request\"";
        }
        return "";
    }

    /// <summary>
    /// „Daten holen“: öffnet am PC die Exportseiten der Dienste im Browser, sonst liefert es die Links.
    /// Merkt den Start unter daten_rueckholen_start, damit der Vorschlag nicht erneut erscheint.
    /// </summary>
    public static string Starten(string vault, Dictionary<string, object> cfg, bool amPc, out ArrayList links) {
        // The language is read once so the links and the text agree.
        bool de = Lang.De;
        links = new ArrayList();
        List<string> diens = Dienste(cfg);
        var namen = new List<string>();
        foreach (string a in diens) {
            string u = Url(a, de);
            // Services without an export page, WhatsApp here, get neither a name nor a link.
            if (u == null) continue;
            namen.Add(ArtName(a));
            // Each link is a dictionary with id, name, url and knopf keys; Befehl reads name and
            // url.
            links.Add(new Dictionary<string, object> { { "id", a }, { "name", ArtName(a) }, { "url", u }, { "knopf", Knopf(a, de) } });
            // Opens pages only when called for the PC and SPIRIT_DRY_RUN is not "1". Shell execute
            // opens the default browser, and failures are ignored.
            if (amPc && Environment.GetEnvironmentVariable("SPIRIT_DRY_RUN") != "1") {
                try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
            }
        }
        try {
            // Stores the start time as a sortable ISO string. Fund stops offering the suggestion
            // once this key is non-empty.
            if (cfg != null) { cfg["daten_rueckholen_start"] = DateTime.Now.ToString("s"); CoreGuard.SaveConfig(vault, cfg); }
        } catch { }
        try { CoreGuard.AuditLog(vault, "GRUEN", "daten_rueckholer", "Anforderungsseiten: " + string.Join(", ", namen.ToArray()) + (amPc ? " (am PC geoeffnet)" : "")); } catch { }

        var sb = new StringBuilder();
        if (de) {
            sb.Append(amPc ? "Ich habe die Seiten für " + Liste(namen, true) + " am PC geöffnet."
                           : "Tipp unten auf " + Liste(namen, true) + ".");
            sb.Append(" Melde dich dort an und klick auf „Export erstellen“ bzw. „Anfordern“ – ich mache den Rest, sobald die Datei in deinen Downloads liegt.");
            // The WhatsApp steps are added whenever Dienste chose it, even though it has no link.
            if (diens.Contains("whatsapp"))
                sb.Append(" WhatsApp: Chat öffnen › ⋮ › Mehr › Chat exportieren › Ohne Medien › in „Downloads“ speichern.");
        } else {
            sb.Append(amPc ? "I opened the pages for " + Liste(namen, false) + " on the PC."
                           : "Tap " + Liste(namen, false) + " below.");
            sb.Append(" Sign in there and click \"Create export\" or \"Request\" – I'll do the rest as soon as the file is in your Downloads.");
            if (diens.Contains("whatsapp"))
                sb.Append(" WhatsApp: open a chat › ⋮ › More › Export chat › Without media › save to \"Downloads\".");
        }
        return sb.ToString();
    }

    // Kurze Formulierungen, die als „Ich will meine Daten zurück“ gelten – bewusst streng.
    static readonly Regex RxBefehl = new Regex(
        @"(hol\w*\s+(mir\s+)?(meine|alle meine)\s+daten|daten\s+zur(ü|ue)ck\s*(hol|zu\s*hol)|(take|get|bring)\s+(back\s+)?my\s+data(\s+back)?|train\w*\s+(my|your)\s+spirit\s+with\s+my\s+data|(trainier\w*|train\w*)\b.{0,30}\bmit\s+meinen\s+daten)", RO);

    /// <summary>Chat-Befehl „Hol meine Daten zurück“: Anleitung mit Links – oder null, wenn die Frage nicht dazu gehört oder gerade nicht passt.</summary>
    public static string Befehl(string q, string vault, Dictionary<string, object> cfg) {
        try {
            // No reply in helper or twin chat modes or without a vault. null lets the caller
            // answer normally.
            if (CoreGuard.HelferChat || SpiritPersona.ZwillingChat || string.IsNullOrEmpty(vault)) return null;
            string s = (q ?? "").Trim();
            // Empty text or more than 140 characters is never treated as this command.
            if (s.Length == 0 || s.Length > 140) return null;   // längere Fragen sind kein Befehl
            // Matches phrases like "hol meine Daten zurück" or "get my data back".
            if (!RxBefehl.IsMatch(s)) return null;
            ArrayList fehlt;
            // amPc=false only lists links and opens nothing, but it still records
            // daten_rueckholen_start.
            string t = Starten(vault, cfg, false, out fehlt);
            // Replaces the "tap below" wording with "open", because the links follow inline as
            // text.
            var sb = new StringBuilder(t.Replace(Lang.De ? "Tipp unten auf " : "Tap ", Lang.De ? "Öffne " : "Open ")
                                        .Replace(Lang.De ? " below." : " below.", "."));
            // Appends each link as a "• Name: url" line.
            foreach (object o in fehlt) {
                var d = (Dictionary<string, object>)o;
                sb.Append("\n• ").Append(d["name"]).Append(": ").Append(d["url"]);
            }
            return sb.ToString();
        } catch {
            return null;
        }
    }

    /// <summary>Vorschlag im nächsten Gespräch – nur ohne früheres Nein und solange die Rückholung nicht gestartet wurde.
    /// Während eines Imports stattdessen der Fortschritt.</summary>
    public static Dictionary<string, object> Fund(string vault, Dictionary<string, object> cfg, List<string> nein) {
        // While an import runs, a progress card replaces the suggestion.
        if (ImportLaeuft) {
            int g;
            int f = SpiritBrainImport.Fortschritt(out g);
            var st = new Dictionary<string, object>();
            st.Add("id", "daten_status"); st.Add("typ", "status");
            st.Add("titel", Lang.T("I'm reading in your data", "Ich lese gerade deine Daten ein"));
            st.Add("text", Lang.T("Already "+f+" of "+g+" parts – you can keep using me as usual.", "Schon "+f+" von "+g+" Teilen – du kannst mich ganz normal weiter benutzen."));
            st.Add("knopf", Lang.T("Okay", "Okay"));
            return st;
        }
        // No suggestion once the user said no to it or the fetch was started.
        if (nein.Contains("daten_zurueckholen") || Str(cfg, "daten_rueckholen_start").Length > 0) return null;
        return new Dictionary<string, object> {
            { "id", "daten_zurueckholen" },
            { "titel", Lang.T("Train your Spirit with your data", "Spirit mit deinen Daten trainieren") },
            { "text", Lang.T("Shall I get your data back from Google & Co.? I open the right pages – you only click \"Create export\", I do the rest.",
                             "Soll ich deine Daten von Google & Co. zurückholen? Ich öffne die richtigen Seiten – du klickst nur auf „Export erstellen“, den Rest mache ich.") },
            { "knopf", Lang.T("Yes, get my data back", "Ja, Daten zurückholen") }
        };
    }

    /// <summary>Statustext: Fortschritt, der Satz vom letzten Lauf oder ein Leerlauf-Satz.</summary>
    public static string StatusText() {
        // While importing, shows progress as finished parts out of the total.
        if (ImportLaeuft) {
            int gesamt;
            int fertig = SpiritBrainImport.Fortschritt(out gesamt);
            return Lang.T("Already " + fertig + " of " + gesamt + " parts read in.", "Schon " + fertig + " von " + gesamt + " Teilen eingelesen.");
        }
        // The sentence from the last Pruefen run that reached the importer; it is empty until
        // then.
        string s = Lang.De ? LetzterSatzDe : LetzterSatzEn;
        return s.Length > 0 ? s : Lang.T("Nothing new right now – as soon as an export lands in your Downloads, I'll read it in.", "Gerade nichts Neues – sobald ein Export in deinen Downloads liegt, lese ich ihn ein.");
    }

    public static volatile string LetzterSatzDe = "";
    public static volatile string LetzterSatzEn = "";

    /// <summary>
    /// The single state file shared by all the methods here.
    /// </summary>
    static string StandDatei(string vault) { return Path.Combine(Path.Combine(vault, "02_Spirit_Brain_Memory"), "daten_rueckholer.json"); }

    /// <summary>
    /// Loads under the lock. A missing or unreadable file gives empty state, so earlier hash
    /// records are then not seen.
    /// </summary>
    static Dictionary<string, object> Lade(string vault) {
        Dictionary<string, object> d = null;
        lock (_stLock) { try { string f = StandDatei(vault); if (File.Exists(f)) d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8)); } catch { } }
        if (d == null) d = new Dictionary<string, object>();
        // Ensures the three containers exist with the types callers cast to, replacing any that
        // are missing or shaped otherwise.
        if (!(d.ContainsKey("dateien") && d["dateien"] is Dictionary<string, object>)) d["dateien"] = new Dictionary<string, object>();
        if (!(d.ContainsKey("schluessel") && d["schluessel"] is Dictionary<string, object>)) d["schluessel"] = new Dictionary<string, object>();
        if (!(d.ContainsKey("handy") && d["handy"] is ArrayList)) d["handy"] = new ArrayList();   // Handy-Downloads schon gezogen
        return d;
    }

    /// <summary>
    /// Writes to ".tmp", then swaps it in with File.Replace or File.Move, so the state file is
    /// replaced in one step. Errors are swallowed.
    /// </summary>
    static void Speichere(string vault, Dictionary<string, object> d) { lock (_stLock) { try { string f = StandDatei(vault); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f + ".tmp", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(d), CoreGuard.Utf8NoBom); if (File.Exists(f)) File.Replace(f + ".tmp", f, null); else File.Move(f + ".tmp", f); } catch { } } }

    /// <summary>
    /// SHA-256 of the stream from its current position, as 64 lower-case hex characters.
    /// </summary>
    static string Sha(Stream s) { using (var h = SHA256.Create()) { byte[] sh = h.ComputeHash(s); var sb = new StringBuilder(64); foreach (byte b in sh) sb.Append(b.ToString("x2")); return sb.ToString(); } }

    /// <summary>
    /// Config or state value as text; a null dictionary, missing key or null value gives "".
    /// </summary>
    static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

    /// <summary>Test- und Wartungsweg:
    /// ordner &lt;Pfad&gt; | handy | art &lt;Dateinamen…&gt; | takeout &lt;Datei&gt; | start | befehl &lt;Text&gt; | fund.</summary>
    public static string TestJson(string[] args, string vault, Dictionary<string, object> cfg) {
        // Runs one subcommand from args[1] and returns the result as JSON.
        var o = new Dictionary<string, object>();
        string a = args.Length > 1 ? args[1] : "";
        // Checks the given folder like an explicit run, taking fresh files at once.
        if (a == "ordner" && args.Length > 2) {
            o = Pruefen(vault, cfg, new List<string> { args[2] }, true);   // wie ein ausdrücklich gestarteter Lauf (sofort)
        } else if (a == "art") {
            var d = new Dictionary<string, object>();
            // Maps each given name to its art id, or "" if unrecognised.
            for (int i = 2; i < args.Length; i++) d[args[i]] = Art(args[i]) ?? "";
            o["arten"] = d;
        } else if (a == "handy") {
            // The five-minute throttle still applies, so a second call soon after passes "" and
            // finds nothing.
            o = Pruefen(vault, cfg, new List<string> { HandyHolen(vault) ?? "" }, true);   // neue Exporte aus den Downloads des Handys (ADB)
        } else if (a == "takeout" && args.Length > 2) {
            o["text"] = TakeoutImport.Run(new string[] { args[2] }, vault, null);
        } else if (a == "start") {
            // Forces German so the output is comparable between runs.
            Lang.De = true;
            ArrayList f;
            o["text"] = Starten(vault, cfg, false, out f);
            o["links"] = f;
        } else if (a == "befehl" && args.Length > 2) {
            Lang.De = true;
            o["text"] = Befehl(args[2], vault, cfg);
        } else if (a == "fund") {
            Lang.De = true;
            o["fund"] = Fund(vault, cfg, new List<string>());
        }
        string j = new JavaScriptSerializer().Serialize(o);
        var safe = new StringBuilder(j.Length);   // Nicht-ASCII-Zeichen als \uXXXX ausgeben
        foreach (char c in j) if (c < 128) safe.Append(c); else safe.Append("\\u").Append(((int)c).ToString("x4"));
        return safe.ToString();
    }
}
}
