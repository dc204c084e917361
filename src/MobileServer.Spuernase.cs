/*
 * Lets a paired friend's PC answer AI requests and lets the owner switch that sharing on or off
 * for a friend. It also runs a background scanner that looks for connectable software and folders
 * on this PC, turns them into offers, and carries out an offer the owner accepts. A third part
 * builds a status snapshot of every connection. The parts share the `_cfg` dictionary, which is
 * changed under `_lock` and written to disk with `CoreGuard.SaveConfig`, and the `_rkNein`
 * cooldown map, which is guarded by `_rkLock`. Control runs from the timer through `SpurMelden`
 * and `SpurFunde` to a toast, then to `SpurJa` when the owner says yes, while `Verbindungen` also
 * embeds the current findings.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Linq;
using System.Speech.Synthesis;
using System.IO.Compression;
namespace ZenvaTra
{
    // ============================================================
    // Handy-Zugang: Besitzer meldet sich per Name+Pin an -> Token,
    // Assistant bedient dieselbe DataBridge wie der lokale PC.
    // ============================================================
    public static partial class MobileServer
    {
        // ---- Rechenkraft (2026-08-05): freund's PC denkt für mich ----
        public static string FreundesKi(string system, List<string[]> msgs, out string label)
        {
            // The out parameter is set first so that every return path leaves it assigned; it
            // stays null unless a friend actually answers.
            label = null;
            if (_cfg == null) return null;
            var frs = new List<Dictionary<string, object>>();
            // Friend dictionaries are copied out under `_lock` so the slow network calls below run
            // without holding it; list entries that are not dictionaries are skipped.
            lock (_lock) { foreach (var o in FrListe()) { var f = o as Dictionary<string, object>; if (f != null) frs.Add(f); } }
            if (frs.Count == 0) return null;
            // gemeinsame Historie einmal aufbauen
            var msgs2 = new List<object>();
            // The history is built once and reused for every friend, keeping only the first two
            // strings of each array as a two-element object array for the serializer.
            foreach (var m in msgs) msgs2.Add(new object[] { m[0], m[1] });
            foreach (var f in frs)
            {
                string id = Str(f, "id");
                // A friend is skipped while `_rkNein` holds a time still in the future for its id,
                // so a friend that just failed is not asked again on every call.
                lock (_rkLock) { DateTime until; if (_rkNein.TryGetValue(id, out until) && DateTime.Now < until) continue; }
                try
                {
                    // The timeout is 240000 ms, which is 4 minutes per friend. Friends are tried
                    // in list order, so with three unresponsive friends one call can block for
                    // about 12 minutes.
                    var r = FrPost(Str(f, "base"), "/api/freund/rechnen", new Dictionary<string, object> { { "system", system ?? "" }, { "msgs", msgs2 } }, Str(f, "token"), 240000);
                    // A reply counts only when `ok` is true and `antwort` is non-empty; anything
                    // else falls through to the cooldown below.
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]) && Str(r, "antwort").Length > 0)
                    {
                        // The label names the friend and appends the model the friend reported,
                        // e.g. "KI von Anna s PC - modell".
                        label = Lang.T("AI from " + Str(f, "name") + "'s PC", "KI von " + Str(f, "name") + "s PC") + " - " + Str(r, "modell");
                        return Str(r, "antwort");
                    }
                    // A reply containing the `nein` key pauses that friend for 10 minutes; any
                    // other unusable reply, and any exception in the catch below, pauses it for 2
                    // minutes.
                    lock (_rkLock) _rkNein[id] = DateTime.Now.AddMinutes(r.ContainsKey("nein") ? 10 : 2);
                }
                catch { lock (_rkLock) _rkNein[id] = DateTime.Now.AddMinutes(2); }
            }
            // Null means no answer: there was no config, no friends, or every friend was cooling
            // down or failed.
            return null;
        }
        // Freund darf meine Rechenkraft nutzen / nicht mehr nutzen
        public static bool RechenkraftSetzen(string id, bool an)
        {
            // An unknown id returns false without touching or saving the config.
            var f = FrFind(id); if (f == null) return false;
            // The flag is written under `_lock`, and the whole config is saved afterwards, outside
            // the lock.
            lock (_lock) { f["rechenkraft"] = an; }
            CoreGuard.SaveConfig(_vault, _cfg);
            // Both granting and revoking are written to the audit log at level GELB, with a
            // message that depends on `an`.
            CoreGuard.AuditLog(_vault, "GELB", "rechenkraft_freigabe", Str(f, "name") + (an ? " darf deine Rechenkraft nutzen" : " darf deine Rechenkraft nicht mehr nutzen"));
            // The friend is only told when access is granted, and any send failure is swallowed,
            // so the return value reports the config change, not message delivery.
            try { if (an) FreundSenden(id, Lang.T("💪 You may now use my computing power – if your Spirit has no AI of its own, it automatically uses mine.", "💪 Du darfst jetzt meine Rechenkraft nutzen – wenn dein Spirit keine eigene KI hat, nimmt er automatisch meine."), false); } catch { }
            return true;
        }

        // ---- Spurnase: Spirit schnuffelt im Hintergrund (neue Spirit-Software, neue Verbindungen) ----
        static void SpuernaseStart()
        {
            // Fail-fast-Härtung (2026-07-09): im TEST-Tresor bleibt die Spurnase aus (sonst lief im Buildtest-Dauerbetrieb
            // dauerhaft Hausmeister+Funde+Notify; im echten Tresor unverändert an).
            if (_spurTimer != null || ((_vault ?? "").IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0 && Environment.GetEnvironmentVariable("SPIRIT_SPUR_TEST") != "1")) return;
            // The guard above returns when the timer already exists, or when the vault path
            // contains "Buildtest" unless SPIRIT_SPUR_TEST is "1". The first tick comes 15 minutes
            // after start, then every 24 hours, and each step has its own try so one failure does
            // not skip the rest.
            _spurTimer = new System.Threading.Timer(delegate
            {
                try { HandyAppsAuffrischen(false); } catch { }
                try { SpurMelden(); } catch { }
                // (2026-09-02) Hausmeister – Spirits Laubbläser – putzt den Spirit-Ordner auf
                try { GeraeteAufraeumen(); } catch { }
                try { SpiritFragen.Sammeln(_vault, _cfg); } catch { }
            }, null, 15 * 60 * 1000, 24 * 3600 * 1000);
        }
        /// <summary>
        /// Reads a config entry as a list of strings. A null config, a missing key, or a
        /// non-enumerable value yields an empty list, and null elements are dropped. The string
        /// check matters because a string is itself an IEnumerable of chars and would otherwise be
        /// split into characters.
        /// </summary>
        static List<string> SpurListe(string key)
        {
            var l = new List<string>();
            object o;
            if (_cfg != null && _cfg.TryGetValue(key, out o)
                && o is IEnumerable && !(o is string))
                foreach (var x in (IEnumerable)o) if (x != null) l.Add(x.ToString());
            return l;
        }
        static void SpurMerken(string key, string id)
        {
            lock (_lock)
            {
                // Read, modify and write happen together under `_lock` so two callers cannot lose
                // each other's ids; an id that is already listed is not added twice.
                var l = SpurListe(key);
                if (!l.Contains(id)) l.Add(id);
                // The list is stored back as a fresh `ArrayList`, the same shape `SpurListe` can
                // read again.
                _cfg[key] = new ArrayList(l);
            }
            // The save runs outside the lock, and a failed save is ignored, so the id is then kept
            // only in memory until a later save succeeds.
            try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
        }

        // Obsidian-Tresore, die Spirit gefunden hat (aus Obsidians eigener Liste, ausserhalb des Spirit-Ordners)
        static List<string> ObsidianTresore()
        {
            var gefunden = new List<string>();
            try
            {
                // This is the vault list the note app keeps under the roaming AppData folder; when
                // the file is absent, the result is an empty list.
                string datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obsidian", "obsidian.json");
                if (!File.Exists(datei)) return gefunden;
                var ser = new JavaScriptSerializer();
                var daten = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(datei));
                // The file is expected to hold a `vaults` object whose values are dictionaries
                // with a `path` entry; any other shape ends the scan with nothing found.
                var tresore = daten != null && daten.ContainsKey("vaults") ? daten["vaults"] as Dictionary<string, object> : null;
                if (tresore == null) return gefunden;
                // A trailing backslash is added so the prefix tests below compare whole folder
                // names, e.g. `C:\Spirit\` is not a prefix of `C:\Spirit2\`.
                string spiritOrdner = Path.GetFullPath(_vault ?? ".").TrimEnd('\\') + "\\";
                foreach (var v in tresore.Values)
                {
                    var e = v as Dictionary<string, object>;
                    if (e == null || !e.ContainsKey("path")) continue;
                    string p = Convert.ToString(e["path"]);
                    // Paths that are empty or no longer exist on disk are skipped.
                    if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) continue;
                    string voll = Path.GetFullPath(p).TrimEnd('\\');
                    // The two prefix tests skip a vault that lies inside the Spirit folder and
                    // also one that contains it. For example, with the Spirit folder
                    // `C:\Notes\Spirit\`, a vault at `C:\Notes` gives `C:\Notes\`, which is a
                    // prefix of the Spirit folder, so it is skipped.
                    string mitSep = voll + "\\";
                    // nur Tresore ausserhalb des Spirit-Ordners (der liegt eh schon drin)
                    if (mitSep.StartsWith(spiritOrdner, StringComparison.OrdinalIgnoreCase)
                        || spiritOrdner.StartsWith(mitSep, StringComparison.OrdinalIgnoreCase)) continue;
                    // The path is stored without a trailing separator; `SpurFunde` and `SpurJa`
                    // build the same `obsidian:` id from this form.
                    gefunden.Add(voll);
                }
            }
            catch { }
            // An exception part-way through returns the vaults collected up to that point.
            return gefunden;
        }

        // Alle Funde + ob der Freund gerade gefragt werden darf
        public static List<Dictionary<string, object>> SpurFunde()
        {
            // Each offer is a dictionary with `id`, `titel`, `text` and `knopf`. Every source has
            // its own try, so a failing source only drops its own offer.
            var funde = new List<Dictionary<string, object>>();
            // `spur_nein` holds the ids the owner rejected, and any offer whose id is listed there
            // is left out. It is read once for the whole scan.
            var gemeint = SpurListe("spur_nein");
            // 0.4.6e: Handy-Apps (2026-07-03) – Frage nach jedem Scan; spur_nein merkt sich abgewiesene Apps.
            try { HandyAppsAuffrischen(false); var hf = HandyFrageFund(gemeint); if (hf != null) funde.Add(hf); } catch { }
            // (2026-08-04) Datenschatz: Spirit fischt die Daten aus der einzigen Installation, die er finden kann (in den eigenen Ordner)
            try { var sf = SpiritDatenRueckholer.Fund(_vault, _cfg, gemeint); if (sf != null) funde.Add(sf); } catch { }
            // The PC offer appears only when the phone app list contains `whatsapp`, it is not
            // installed on the PC, and it has not been rejected.
            try
            {
                // Auch WhatsApp vom HANDY -> PC-Verbindung anbieten ("PC nur WhatsApp, Android nur Gmail").
                if (HandyApps().Contains("whatsapp") && !WhatsApp.Installed() && !gemeint.Contains("whatsapp_pc"))
                    funde.Add(new Dictionary<string, object> { { "id", "whatsapp_pc" }, { "titel", Lang.T("WhatsApp on the PC", "WhatsApp am PC") }, { "text", Lang.T("You use WhatsApp on your phone. Shall I set it up on the PC? Then I can read and send messages for you (always with your OK). You scan one code with your phone.", "Du nutzt WhatsApp am Handy. Soll ich es am PC einrichten? Dann kann ich für dich Nachrichten lesen und schicken (immer mit deinem OK). Du scannst nur einmal einen Code mit dem Handy.") }, { "knopf", Lang.T("Yes, set up", "Ja, einrichten") } });
            }
            catch { }
            try
            {
                // Obsidian-Tresore: von Spirit auf der Festplatte gefundene Ordner, die er noch nicht nutzt
                var erlaubte = CoreGuard.GetAllowedRoots(_vault, _cfg);
                // Allowed roots are normalised with `GetFullPath` and have the trailing backslash
                // trimmed so they compare equal to the already normalised vault paths, ignoring
                // case.
                foreach (var t in ObsidianTresore())
                {
                    bool nutzt = false;
                    foreach (var e in erlaubte) if (string.Equals(Path.GetFullPath(e).TrimEnd('\\'), t, StringComparison.OrdinalIgnoreCase)) nutzt = true;
                    // The id embeds the lower-cased path, and `SpurJa` rebuilds exactly this
                    // string to find the folder again.
                    string fid = "obsidian:" + t.ToLowerInvariant();
                    if (!nutzt && !gemeint.Contains(fid)) funde.Add(new Dictionary<string, object> { { "id", fid }, { "titel", "Obsidian – " + Path.GetFileName(t) }, { "text", Lang.T("I found your Obsidian notes. Should I read and search them too?", "Ich habe deine Obsidian-Notizen gefunden. Soll ich sie auch lesen und darin suchen?") }, { "knopf", Lang.T("Yes, use them", "Ja, nutzen") } });
                }
            }
            catch { }
            try
            {
                // 0.4.7b (2026-07-09): Spirit schaut am PC selbst nach Claude und bietet die Verbindung aktiv an (statt nur andersherum)
                bool cd = BrainRouter.ClaudeDesktopInstalled();
                // The offer shows when the app is missing or installed but not connected; `cd`
                // picks the install text or the connect text.
                if (!cd || !BrainRouter.ClaudeDesktopConnected())
                    if (!gemeint.Contains("claude_desktop"))
                        funde.Add(new Dictionary<string, object> { { "id", "claude_desktop" }, { "titel", Lang.T("Connect with Claude", "Mit Claude verbinden") }, { "text", cd ? Lang.T("Claude is on your PC. I connect myself – no key needed – and say hello to Claude in a new chat. Then Claude can use me and your notes.", "Claude ist auf deinem PC. Ich verbinde mich – ohne Schlüssel – und sage Claude in einem neuen Chat Hallo. Dann kann Claude mich und deine Notizen nutzen.") : Lang.T("Claude is one of the best AIs. I install the Claude app and connect myself – you only sign in once.", "Claude ist eine der besten KIs. Ich installiere die Claude-App und verbinde mich – du meldest dich nur einmal an.") }, { "knopf", Lang.T("Connect with Claude", "Mit Claude verbinden") } });
            }
            catch { }
            // Offered only when the desktop app is installed but not currently running.
            try
            {
                // WhatsApp-Programm auf dem PC -> für den Freund öffnen (dann sagt Spirit Bescheid)
                if (WhatsApp.Installed() && !WhatsApp.Running() && !gemeint.Contains("whatsapp"))
                    funde.Add(new Dictionary<string, object> { { "id", "whatsapp" }, { "titel", "WhatsApp" }, { "text", Lang.T("WhatsApp is on your PC. Open it once and I can send messages for you (always with your OK).", "WhatsApp ist auf deinem PC. Einmal öffnen, dann kann ich für dich Nachrichten schicken (immer mit deinem OK).") }, { "knopf", Lang.T("Open WhatsApp", "WhatsApp öffnen") } });
            }
            catch { }
            try
            {
                // Google Drive: installiert, aber nicht angemeldet -> freundlich anbieten
                string drv = null;
                // A null root means not signed in, and a throwing lookup is treated the same way.
                try { drv = CloudSync.Root("gdrive"); } catch { }
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Installation is detected only by the folder under Program Files; no other
                // install location is checked.
                bool installiert = Directory.Exists(Path.Combine(pf, "Google", "Drive File Stream"));
                if (drv == null && installiert && !gemeint.Contains("gdrive"))
                    funde.Add(new Dictionary<string, object> { { "id", "gdrive" }, { "titel", "Google Drive" }, { "text", Lang.T("Google Drive is installed but not signed in. Sign in once and I'll use it for backups and big files.", "Google Drive ist installiert, aber nicht angemeldet. Einmal anmelden, dann nutze ich es für Sicherungen und große Dateien.") }, { "knopf", Lang.T("Open Google Drive", "Google Drive öffnen") } });
            }
            catch { }
            return funde;
        }

        // Freund sagt JA zu einem Fund
        public static string SpurJa(string id)
        {
            // Dispatches on the offer id. Any exception, including the one a null id raises at the
            // first string test, comes back as the failure message.
            try
            {
                // For folder offers, the vault list is re-read and matched, so an id whose folder
                // has vanished or left the list gets the not-found message.
                if (id.StartsWith("obsidian:"))
                {
                    foreach (var t in ObsidianTresore())
                    {
                        if ("obsidian:" + t.ToLowerInvariant() == id)
                        {
                            lock (_lock)
                            {
                                var liste = new ArrayList();
                                object o;
                                // Existing `allowed_folders` entries are copied one by one; a
                                // missing or non-enumerable entry starts an empty list.
                                if (_cfg.TryGetValue("allowed_folders", out o) && o is IEnumerable)
                                    foreach (var x in (IEnumerable)o) liste.Add(x);
                                // The duplicate check compares exact strings, so the same folder
                                // written with different case would be added again.
                                if (!liste.Contains(t)) liste.Add(t);
                                _cfg["allowed_folders"] = liste;
                            }
                            try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
                            // The graph rebuild runs on a pool thread so the reply returns at
                            // once; errors there are swallowed.
                            try { ThreadPool.QueueUserWorkItem(delegate { try { SpiritGraph.Build(_vault, _cfg); } catch { } }); } catch { }
                            return Lang.T("Done – I now read and search your Obsidian notes (read only).", "Erledigt – ich lese und durchsuche jetzt deine Obsidian-Notizen (nur lesen).");
                        }
                    }
                    return Lang.T("I can't find that folder anymore.", "Den Ordner finde ich nicht mehr.");
                }
                // 0.4.7b: Claude selbst verbinden
                if (id == "claude_desktop")
                    return ClaudeVerbinden.Start(_vault, delegate (string t, string x) { Notify(_vault, t, x, "info"); });
                // (2026-07-10) WhatsApp am PC einrichten
                if (id == "whatsapp_pc")
                    return WhatsAppPcEinrichten();
                // (2026-08-04) Datenschatz heben / Hintergrund-Status lesen
                if (id == "daten_zurueckholen")
                {
                    ArrayList info;
                    // The info list filled by `Starten` is not used here; only its text result is
                    // returned.
                    return SpiritDatenRueckholer.Starten(_vault, _cfg, true, out info);
                }
                if (id == "daten_status")
                    return SpiritDatenRueckholer.StatusText();
                if (id == "whatsapp")
                {
                    // The window is opened on a pool thread, so the reply does not wait for the
                    // app.
                    ThreadPool.QueueUserWorkItem(delegate { try { WhatsApp.Window(true); } catch { } });
                    return Lang.T("Opening WhatsApp on the PC …", "Ich öffne WhatsApp am PC …");
                }
                if (id == "gdrive")
                {
                    // Versuche, das Google-Drive-Programm direkt zu starten
                    string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    string basePath = Path.Combine(pf, "Google", "Drive File Stream");
                    string exe = null;
                    // The search is recursive, and the last matching file found wins.
                    try { foreach (var f in Directory.GetFiles(basePath, "GoogleDriveFS.exe", SearchOption.AllDirectories)) exe = f; } catch { }
                    // When no executable is found, nothing is started, yet the same message is
                    // returned.
                    if (exe != null) Process.Start(exe);
                    return Lang.T("Google Drive is opening on the PC – please sign in there once.", "Google Drive öffnet sich am PC – bitte dort einmal anmelden.");
                }
            }
            catch (Exception e) { return Lang.T("That didn't work: ", "Das hat nicht geklappt: ") + e.Message; }
            // Reached for ids that match no branch.
            return Lang.T("I don't know that one.", "Das kenne ich nicht.");
        }

        // Neuen Funden einmalig melden
        static void SpurMelden()
        {
            // `spur_gemeldet` makes each finding produce a toast at most once, for as long as its
            // id stays in the config.
            var gemeldet = SpurListe("spur_gemeldet");
            var neu = new List<string>();
            foreach (var f in SpurFunde())
            {
                // Daten-Angebote melden sich nie per Spurnasen-Toast – die erscheinen nur im Chat und von selbst (sonst Toast-Flut)
                if (f.ContainsKey("typ")) continue;
                string id = Convert.ToString(f["id"]);
                if (gemeldet.Contains(id)) continue;
                neu.Add(Convert.ToString(f["titel"]));
                // Every new id is recorded and saved one at a time, so one run with three new
                // finds saves the config three times.
                SpurMerken("spur_gemeldet", id);
            }
            // No toast is shown when nothing is new.
            if (neu.Count == 0) return;
            // All new titles go into one toast, joined with commas.
            Notify(_vault, Lang.T("Spirit found something", "Spirit hat etwas gefunden"),
                Lang.T("I found on your PC: ", "Ich habe auf deinem PC gefunden: ") + string.Join(", ", neu.ToArray())
                + Lang.T(". Under Account & Connections I can connect with one tap.", ". Unter Konto & Verbindungen verbinde ich mich mit einem Tipp."), "info");
        }

        // ---- Verbindungen: was hängt alles dran? (Konto, Gemini, Speicher, Modelle) ----
        static string FreiGb(string dir)
        {
            try
            {
                ulong frei, gesamt, freiGesamt;
                // `frei` is the number of bytes available to the caller, converted to gigabytes
                // and rounded, e.g. 53,687,091,200 bytes / 1024³ = 50 → "50 GB frei". A missing
                // folder or a failed call gives an empty string.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) && GetDiskFreeSpaceEx(dir, out frei, out gesamt, out freiGesamt))
                    return Math.Round(frei / (1024.0 * 1024.0 * 1024.0)) + " GB " + Lang.T("free", "frei");
            }
            catch { }
            return "";
        }
        static string ModellOrdner()
        {
            // Resolves to the `.lmstudio\models` folder under the user profile.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio"), "models");
        }
        static Dictionary<string, object> Zeile(string id, string titel, bool an, string text)
        {
            // Builds the common row shape with `id`, `titel`, on/off flag `an` and status `text`
            // that every section below uses.
            return new Dictionary<string, object> { { "id", id }, { "titel", titel }, { "an", an }, { "text", text } };
        }

        /// <summary>
        /// Builds one snapshot of accounts, AI back-ends, storage, speech, messaging and tools.
        /// Each probe has its own try, so a failing check leaves a default instead of failing the
        /// whole result.
        /// </summary>
        public static Dictionary<string, object> Verbindungen()
        {
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            r["version"] = "2.64.1";
            string meinName = "";
            try { meinName = MeinName(); } catch { }
            // The same mail readiness value feeds both `konto.google` and the Gmail row further
            // down.
            bool gmail = false; try { gmail = SpiritMail.Ready(); } catch { }
            r["konto"] = new Dictionary<string, object> { { "name", meinName }, { "geraet", IchGeraet() }, { "google", gmail } };

            // ---- KI-Gehirne: ALLE aufzählen, im freien Modus die wählbare Reihenfolge ----
            var keys = new Dictionary<string, object>(); try { keys = BrainRouter.KeyStore(_cfg) ?? keys; } catch { }
            string aktiv = ""; try { aktiv = BrainRouter.Describe(_cfg); } catch { }
            var liste = new List<object>();
            // Five cloud providers, each listed as a row whose id is prefixed with `cloud:`.
            var cloud = new[] { new[] { "gemini", "Google Gemini" }, new[] { "anthropic", "Claude" }, new[] { "groq", "Groq" }, new[] { "openrouter", "OpenRouter" }, new[] { "openai", "ChatGPT (OpenAI)" } };
            foreach (var c in cloud)
            {
                // A provider counts as connected only when its stored key is non-blank after
                // trimming.
                object oKey; bool hat = keys.TryGetValue(c[0], out oKey) && oKey != null && oKey.ToString().Trim().Length > 0;
                var zeile = Zeile("cloud:" + c[0], c[1], hat, hat ? Lang.T("Connected ✓", "Verbunden ✓") : Lang.T("Not connected", "Nicht verbunden"));
                try { zeile["link"] = BrainRouter.KeyUrl(c[0]); } catch { }
                liste.Add(zeile);
            }

            try
            {
                // `folge` is the configured order with the current provider moved to the front, so
                // it matches the order in which providers are actually used.
                var folge = new List<string>(BrainRouter.Reihenfolge(_cfg));
                string erster0 = BrainRouter.Provider(_cfg);
                if (folge.Contains(erster0)) { folge.Remove(erster0); folge.Insert(0, erster0); }
                // Sichtbare Reihenfolge = die, die Spirit benutzt (aktive zuerst, dann nach Pfeilen)
                liste.Sort(delegate (object x, object y)
                {
                    var dx = (Dictionary<string, object>)x; var dy = (Dictionary<string, object>)y;
                    bool ax = (bool)dx["an"]; bool ay = (bool)dy["an"];
                    // Connected rows come first. Then rows follow their place in `folge`, and ids
                    // not in it get 99 and sink to the end: with `folge` = [groq, gemini], both
                    // connected, groq sorts before gemini. `List.Sort` is not stable, so rows tied
                    // at 99 may change order.
                    if (ax != ay) return ax ? -1 : 1;
                    int ix = folge.IndexOf(Convert.ToString(dx["id"]).Replace("cloud:", ""));
                    int iy = folge.IndexOf(Convert.ToString(dy["id"]).Replace("cloud:", ""));
                    return (ix < 0 ? 99 : ix).CompareTo(iy < 0 ? 99 : iy);
                });
                // Only the first connected row after sorting gets `erster`; when none is
                // connected, no row is marked. If sorting throws, the list stays unsorted and
                // unmarked.
                bool ersterMarkiert = false;
                foreach (var o in liste.Cast<object>())
                {
                    var d = (Dictionary<string, object>)o;
                    if (!((bool)d["an"])) continue;
                    if (!ersterMarkiert) { d["erster"] = true; ersterMarkiert = true; }
                }
            }
            catch { }
            bool lokal = false; try { lokal = BrainRouter.LocalModels().Count > 0; } catch { }
            // The local-model row is added after sorting, so it always appears last.
            liste.Add(Zeile("lokal", Lang.T("AI on this PC (private)", "KI auf diesem PC (privat)"), lokal, lokal ? Lang.T("Ready ✓ – nothing leaves your PC", "Bereit ✓ – nichts verlässt deinen PC") : Lang.T("No model on this PC yet", "Noch kein Modell auf diesem PC")));
            r["gehirne"] = liste;
            r["aktiv"] = aktiv;

            // ---- Speicher & Cloud ----
            var speicher = new List<object>();
            string drive = null;
            try { drive = CloudSync.Root("gdrive"); } catch { }
            {
                var g = Zeile("gdrive", "Google Drive", drive != null, drive != null ? Lang.T("Connected ✓ ", "Verbunden ✓ ") + FreiGb(drive) : Lang.T("Not connected – install 'Google Drive for desktop' and sign in once", "Nicht verbunden – „Google Drive für Desktop“ installieren und einmal anmelden"));
                g["link"] = "https://www.google.com/drive/download/";
                speicher.Add(g);
            }
            // The vault row is always on; only its free-space text varies.
            speicher.Add(Zeile("tresor", Lang.T("Your data on this PC", "Deine Daten auf diesem PC"), true, Lang.T("Data vault · ", "Datentresor · ") + FreiGb(_vault)));
            {
                // (2026-08-07d) MEIN Modell-Ordner (die .lmstudio-Konvention)
                string modOrdner = ModellOrdner();
                // The models row is on when the folder exists, whether or not it holds any models.
                bool modelle = Directory.Exists(modOrdner);
                speicher.Add(Zeile("modelle", Lang.T("AI models on this PC", "KI-Modelle auf diesem PC"), modelle, modelle ? FreiGb(modOrdner) : Lang.T("No models yet", "Noch keine Modelle")));
            }
            r["speicher"] = speicher;
            try { r["hausmeister"] = SpiritHausmeister.LetzterLauf(_vault); } catch { }   // (2026-09-02)
            // Including the findings runs a full `SpurFunde` scan, phone app refresh included, on
            // every snapshot request.
            try { r["funde"] = SpurFunde(); } catch { }

            // ---- Stimme (2026-07-20): Sprache rein = Gehirn raus. Spirit muss hoeren koennen. ----
            var sprache = new List<object>();
            {
                // Online-Sprache: OpenAI- oder Groq-Schluessel reichen
                bool stt = Voice.Engine(_cfg).Length > 0;
                object og;
                // Online speech counts as ready when the voice engine name is non-empty, or else
                // when a Groq key is present; unlike the provider rows, this key is not trimmed.
                if (!stt && keys.TryGetValue("groq", out og) && og != null && og.ToString().Length > 0) stt = true;
                sprache.Add(Zeile("stt_online", Lang.T("Speech recognition online", "Spracherkennung online"), stt, stt ? Lang.T("Ready ✓", "Bereit ✓") : Lang.T("Connect Groq above – free", "Oben Groq verbinden – kostenlos")));
                bool onb = false; try { onb = LocalStt.Installed(); } catch { }
                sprache.Add(Zeile("stt_pc", Lang.T("Speech recognition on this PC", "Spracherkennung auf diesem PC"), onb, onb ? Lang.T("Installed ✓", "Installiert ✓") : Lang.T("Spirit sets it up by itself when needed", "Richtet Spirit bei Bedarf selbst ein")));
            }
            r["sprache"] = sprache;

            // ---- Nachrichten & Social ----
            var erw = new List<object>();
            // Telegram counts as connected only when the stored token is longer than 10
            // characters.
            bool tg = _cfg != null && _cfg.ContainsKey("tg_bot_token") && Convert.ToString(_cfg["tg_bot_token"]).Length > 10;
            erw.Add(Zeile("telegram", "Telegram", tg, tg ? Lang.T("Connected ✓", "Verbunden ✓") : Lang.T("Not connected", "Nicht verbunden")));
            // WhatsApp wird vollstaendig von Spirit selbst verwaltet. Die Zeile zeigt nur
            // den ECHTEN Zustand.
            {
                bool wa = false; bool waRun = false;
                // If `Installed` throws, both flags stay false; if only `Running` throws, the row
                // shows installed but not running.
                try { wa = WhatsApp.Installed(); waRun = WhatsApp.Running(); } catch { }
                erw.Add(Zeile("whatsapp", "WhatsApp",
                    wa,
                    wa ? (waRun
                        ? Lang.T("Connected ✓ (WhatsApp on the PC)", "Verbunden ✓ (WhatsApp am PC)")
                        : Lang.T("Installed – open WhatsApp on the PC once", "Installiert – WhatsApp am PC einmal öffnen"))
                       : Lang.T("Install WhatsApp on the PC", "WhatsApp am PC installieren")));
            }

            // (2026-07-05) Gmail: nur LESEN
            erw.Add(Zeile("gmail", "Gmail", gmail, gmail ? Lang.T("Connected ✓ (read only)", "Verbunden ✓ (nur lesen)") : Lang.T("Not connected", "Nicht verbunden")));

            // ---- Social (2026-07-05) ----
            // Spirit soll spaeter selbst auf YouTube, Facebook, Instagram und TikTok posten koennen. Bis die API
            // fertig ist: die Felder sind eingerichtet, der Knopf sagt ehrlich "kommt bald" - kein totes Element.
            var soId = new[] { "YouTube", "Facebook", "Instagram", "TikTok" };
            // These rows are always off and only show a coming-soon text.
            foreach (var n in soId)
            {
                erw.Add(Zeile(n.ToLowerInvariant(), n, false, Lang.T("Uploads are coming soon", "Hochladen kommt bald")));
            }
            r["social"] = erw;

            // ---- KI-Toolkit: Claude Desktop + Gemini CLI - Spirit als deren Gedaechtnis ----
            var ki = new List<object>();
            {
                bool cd = false, cdok = false;
                // The row's on flag follows the connection state, while installed-only just
                // changes the text.
                try { cd = BrainRouter.ClaudeDesktopInstalled(); cdok = BrainRouter.ClaudeDesktopConnected(); } catch { }
                ki.Add(Zeile("claude_desktop", "Claude Desktop", cdok,
                    cdok ? Lang.T("Connected ✓ – Claude can use Spirit", "Verbunden ✓ – Claude kann Spirit benutzen")
                    : (cd ? Lang.T("Installed – connect on the PC", "Installiert – am PC verbinden")
                          : Lang.T("Not installed", "Nicht installiert"))));
                bool gc = false;
                try { gc = GeminiCli.Installed(); } catch { }
                ki.Add(Zeile("gemini_cli", "Gemini CLI", gc, gc ? Lang.T("Installed ✓", "Installiert ✓") : Lang.T("Not installed", "Nicht installiert")));
            }
            r["erweiterungen"] = ki;
            return r;
        }

        // Ordner am PC aufmachen (Freund drückt auf den Ordner-Kasten)
        static void OrdnerOeffnen(string was)
        {
            try
            {
                // `modelle` opens the model folder, `gdrive` the Drive root, and any other value
                // the vault. Explorer starts only for an existing folder, and the path is quoted
                // so spaces survive.
                string d = was == "modelle" ? ModellOrdner() : (was == "gdrive" ? CloudSync.Root("gdrive") : _vault);
                if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) Process.Start("explorer.exe", "\"" + d + "\"");
            }
            catch { }
        }
    }


}
