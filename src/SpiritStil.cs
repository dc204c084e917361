/*
 * Builds a writing-style profile from the owner's own messages and keeps it fresh.
 * EigeneNachrichten gathers filtered user texts from stored chats, from the 05_Brain_Import
 * markdown files and, while SpiritDev.On is true, from session logs under the user profile's
 * .claude/projects folder. Erstellen passes them to SpiritCharakter.StilAuswerten and writes the
 * result to Spirit_Stil.md. Start arms a timer whose Pruefen rebuilds that file once it is at
 * least seven days old. Kurz serves one marked line from the file through a ten-minute cache,
 * which Erstellen also refills; both guard the cache with a lock on the Geheim regex object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // -----------------------------------------------------------------
    // WIE DER BESITZER SCHREIBT -- gezaehlt wird NUR der Besitzer:
    // - aus den gespeicherten Chats die Rolle "user"
    // - aus 05_Brain_Import die Dateien mit Eingegebener-Prompt- oder
    //   Nutzer-Bloecken
    // - optional aus seinen Anweisungen in Claude-Sitzungen
    // Regelbasiert, lokal. Das Ergebnis liegt unter
    // 02_Spirit_Brain_Memory.
    // -----------------------------------------------------------------
    public static class SpiritStil
    {
        /// <summary>
        /// Created once by Start; while it is non-null, later Start calls do nothing.
        /// </summary>
        static System.Threading.Timer _timer;
        /// <summary>
        /// Holds 1 while Erstellen runs and 0 otherwise, so overlapping runs from the timer and
        /// from direct callers cannot both go ahead.
        /// </summary>
        static int _laeuft;
        /// <summary>
        /// Vault path captured by the first successful Start and read by Pruefen on each tick.
        /// </summary>
        static string _vault;
        static string _cache = "";
        /// <summary>
        /// MinValue makes the first Kurz call read the file. This field and _cache are only touched
        /// under lock(Geheim).
        /// </summary>
        static DateTime _cacheAm = DateTime.MinValue;

        // Zeilen, die fast sicher Geheimes tragen, kommen NIE in die
        // Auswertung.
        static readonly Regex Geheim = new Regex(
            @"(?i)(passw|kennwort|\bpin\b|\btan\b|iban|\b\d{6,}\b|sk-[a-z0-9]|gsk_|AIza|AQ\.)");

        /// <summary>
        /// A null vault becomes an empty string, so the result is then a path relative to the
        /// current directory.
        /// </summary>
        public static string Datei(string vault)
        {
            return Path.Combine(Path.Combine(vault ?? "", "02_Spirit_Brain_Memory"), "Spirit_Stil.md");
        }

        // Regelmaessige, leise Auffrischung (alle 6 h geprueft, neu ab 7 Tagen Alter)
        public static void Start(string vault)
        {
            // Only the first call with a non-empty vault takes effect.
            if (_timer != null || String.IsNullOrEmpty(vault)) return;
            _vault = vault;
            // First tick after 180000 ms (3 minutes), then every 21600000 ms (6 hours).
            _timer = new System.Threading.Timer(delegate
            {
                // Exceptions are swallowed so a failing check cannot escape on the timer thread,
                // and the next tick still runs.
                try { Pruefen(); } catch { }
            }, null, 180000, 21600000);
        }

        static void Pruefen()
        {
            string d = Datei(_vault);
            // A missing file, or one written 7 or more days ago, triggers a rebuild. Example: a
            // file 6.5 days old is skipped, and two ticks later (6.5 + 0.25 + 0.25 = 7.0) it is
            // rebuilt.
            if (File.Exists(d) && (DateTime.Now - File.GetLastWriteTime(d)).TotalDays < 7) return;
            Erstellen(_vault);
        }

        // Eine bereinigte Nachricht aufnehmen, falls sinnvoll
        static void Dazu(List<string> l, string t)
        {
            // Null becomes empty and is then rejected by the length check.
            t = (t ?? "").Trim();
            // Accepts 2 to 600 characters after trimming, so single characters and long pastes are
            // dropped.
            if (t.Length < 2 || t.Length > 600) return;
            // Messages beginning with these markers are treated as generated or system text rather
            // than the owner's own words.
            if (t.StartsWith("🎙") || t.StartsWith("<") || t.StartsWith("[Request") || t.StartsWith("This session")) return;
            // Any match of the Geheim pattern drops the whole message, not just the matching part.
            if (Geheim.IsMatch(t)) return;
            l.Add(t);
        }

        // Sammelt die eigenen Nachrichten aus allen Quellen:
        // - die gespeicherten Spirit-Chats (rolle "user", hoechstens 120 Tage alt)
        // - 05_Brain_Import/*.md mit Eingegebener-Prompt-/Nutzer-Bloecken
        // - optional: Anweisungen aus Claude-CLI-Sitzungen der letzten 30 Tage,
        //   nur einfache Texte
        // Zu kurze/lange Nachrichten, Systemzeilen und Secrets bleiben draussen.
        public static List<string> EigeneNachrichten(string vault)
        {
            // Sources are appended in this order: chats, import files, session logs. Each block
            // has its own try, so a failure in one keeps what earlier blocks collected.
            List<string> l = new List<string>();
            // 1) Spirit-Chats
            try
            {
                foreach (ChatRecord r in ChatStore.List(vault))
                {
                    if (r.Zwilling) continue; // der Besitzer ist nicht sein eigener Spirit (sonst doppeltes Gewicht)
                    if ((DateTime.Now - r.Updated).TotalDays > 120) continue;
                    foreach (string[] m in r.Messages)
                        if (m != null && m.Length > 1 && m[0] == "user") Dazu(l, m[1]);
                    // The cap is checked only after a whole chat, so the list can pass 4000. For
                    // example, 3990 entries plus a chat with 50 user lines gives 4040 before the
                    // loop stops.
                    if (l.Count > 4000) break;
                }
            }
            catch { }
            // 2) Brain-Import: nur der benutzer-Anteil daraus
            try
            {
                string imp = Path.Combine(vault, "05_Brain_Import");
                if (Directory.Exists(imp))
                {
                    string[] files = Directory.GetFiles(imp, "*.md", SearchOption.AllDirectories);
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    // Sorted case-insensitively and then reversed, so the paths that sort last are
                    // read first and are the ones kept when the 5000 cap stops the loop.
                    Array.Reverse(files);
                    foreach (string f in files)
                    {
                        // Checked before each file. If the chats already gave more than 5000
                        // entries, no import file is read.
                        if (l.Count > 5000) break;
                        if (SpiritBrainImport.IsDiaryNameOrLabel(f)) continue;
                        string txt = null;
                        // An unreadable file is skipped silently.
                        try { txt = File.ReadAllText(f, Encoding.UTF8); } catch { continue; }
                        // Only files containing one of the two markers are evaluated.
                        if (txt.IndexOf("Eingegebener Prompt:", StringComparison.Ordinal) < 0 &&
                            txt.IndexOf("\n### Nutzer", StringComparison.Ordinal) < 0) continue;
                        // Each line that EigeneZeilen returns is trimmed. Lines starting with "# "
                        // are dropped, and a leading "- " is removed before the usual filters in
                        // Dazu apply.
                        foreach (string rohzeile in SpiritCharakter.EigeneZeilen(txt).Split('\n'))
                        {
                            string z = rohzeile.Trim();
                            if (z.StartsWith("# ")) continue;
                            if (z.StartsWith("- ")) z = z.Substring(2);
                            Dazu(l, z);
                        }
                    }
                }
            }
            catch { }
            // 3) Claude-CLI-Sitzungen (nur User-Textzeilen)
            try
            {
                if (SpiritDev.On)
                {
                    string projects = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"), "projects");
                    if (Directory.Exists(projects))
                    {
                        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        // 64 << 20 = 67,108,864 characters, which raises the serializer's limit so
                        // long session lines can still be parsed.
                        js.MaxJsonLength = 64 << 20;
                        foreach (string f in Directory.GetFiles(projects, "*.jsonl", SearchOption.AllDirectories))
                        {
                            if (l.Count > 6000) break;
                            if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays > 30) continue; // nur aktuelle Ablaeufe
                            foreach (string zeile in File.ReadLines(f))
                            {
                                // Cheap substring tests skip non-user lines and tool results
                                // before the costlier JSON parse. Lines whose JSON spacing differs
                                // from this compact form are skipped as well.
                                if (zeile.IndexOf("\"type\":\"user\"", StringComparison.Ordinal) < 0) continue;
                                if (zeile.IndexOf("\"tool_result\"", StringComparison.Ordinal) >= 0) continue;
                                Dictionary<string, object> e = null;
                                // A line that is not valid JSON is skipped without ending the
                                // file.
                                try { e = js.Deserialize<Dictionary<string, object>>(zeile); } catch { continue; }
                                Dictionary<string, object> msg = e != null && e.ContainsKey("message") ? e["message"] as Dictionary<string, object> : null;
                                if (msg == null) continue;
                                object c = msg.ContainsKey("content") ? msg["content"] : null;
                                if (c is string) Dazu(l, (string)c); // nur einfache Texte, keine Anhaenge/Tool-Ergebnisse
                            }
                        }
                    }
                }
            }
            catch { }
            return l;
        }

        // Zaehlt die eigenen Nachrichten neu und schreibt das Stil-Profil.
        public static int Erstellen(string vault)
        {
            // Returns 0 when vault is empty or another Erstellen is already running. The exchange
            // tests and sets the flag in one atomic step.
            if (String.IsNullOrEmpty(vault) || Interlocked.Exchange(ref _laeuft, 1) == 1) return 0;
            try
            {
                List<string> raw = EigeneNachrichten(vault);
                // With fewer than 20 collected messages, the existing file stays untouched.
                if (raw.Count < 20) return 0;
                string md;
                // StilAuswerten returns the file text and, through md, the value cached for Kurz.
                // An empty profile ends the run without writing.
                string profil = SpiritCharakter.StilAuswerten(raw, out md);
                if (profil.Length == 0) return 0;
                string p = Datei(vault);
                string tmp = p + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // Written without a byte-order mark to a sibling .tmp file, then swapped in with
                // File.Replace or File.Move, so the profile is replaced in one step rather than
                // rewritten in place.
                File.WriteAllText(tmp, profil, new UTF8Encoding(false));
                if (File.Exists(p)) { File.Replace(tmp, p, null); } else { File.Move(tmp, p); }
                // Refreshes the Kurz cache at once with md and restarts its ten-minute window.
                lock (Geheim) { _cache = md; _cacheAm = DateTime.Now; }
                try { CoreGuard.AuditLog(vault, "GRUEN", "stil", "Stil-Profil neu gezaehlt aus "+raw.Count+" eigenen Nachrichten"); } catch { }
                // Success returns the number of messages evaluated, and every failure returns 0.
                // The finally block always clears _laeuft.
                return raw.Count;
            }
            catch { return 0; }
            finally { Interlocked.Exchange(ref _laeuft, 0); }
        }

        // Die eine Schluesselzeile fuer den Chat-Prefix (Cache kurz)
        public static string Kurz(string vault)
        {
            lock (Geheim)
            {
                // Within ten minutes of the last refresh, the cached value is returned, even when
                // it is empty.
                if ((DateTime.Now - _cacheAm).TotalMinutes < 10) return _cache;
                // The timestamp is set before reading, so a missing file or failed read yields ""
                // for the next ten minutes instead of a retry on every call.
                _cacheAm = DateTime.Now; _cache = "";
                try
                {
                    string p = Datei(vault);
                    // The first line starting with the marker wins. The marker is cut off and the
                    // rest is trimmed.
                    if (File.Exists(p))
                        foreach (string l in File.ReadAllLines(p, Encoding.UTF8))
                            if (l.StartsWith("**Kurz für deinen persönlichen Spirit:** "))
                            { _cache = l.Substring("**Kurz für deinen persönlichen Spirit:** ".Length).Trim(); break; }
                }
                catch { }
                return _cache;
            }
        }
    }
}
