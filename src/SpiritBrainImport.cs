using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Globalization;
using System.Threading;

namespace ZenvaTra
{
    /// <summary>
    /// ALL IN ONE BRAIN IMPORT &amp; CONSOLIDATION ENGINE
    /// </summary>
    public static class SpiritBrainImport
    {
        /// <summary>
        /// Lock for the check-and-set of _running/_profileRunning in every start method, and for
        /// the read-modify-write of the proposal file in the decide, revoke and scan-merge steps.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Volatile because GetStatus and IsRunning read these flags without the lock while a pool
        /// thread clears them in its finally block.
        /// </summary>
        private static volatile bool _running;
        private static volatile bool _profileRunning;
        /// <summary>
        /// Polled between files, ZIP entries, JSON objects, MBOX lines and profile files. Each
        /// start method resets it, and after a canceled run it stays true so GetStatus can report
        /// "canceled" until the next start.
        /// </summary>
        private static volatile bool _cancelRequested;
        /// <summary>
        /// Progress pair read by GetStatus and Fortschritt. RunImportCore sets _total to at least
        /// 1, and the profile scan reuses both fields for its own file count.
        /// </summary>
        private static int _done;
        private static int _total;
        /// <summary>
        /// Name of the source last being parsed, shown as current_source in the status; parsers
        /// overwrite it as they go.
        /// </summary>
        private static string _currentSource = "";
        /// <summary>
        /// Per-run counters reset at the top of RunImportCore, reported by GetStatus and
        /// ImportiereDateien and folded into the summaries and the audit line.
        /// </summary>
        private static int _filesCreated;
        private static int _skippedDuplicates;
        private static int _skippedDiary;
        private static int _redactedItems;
        /// <summary>
        /// Counts .pst files met during the run; only used for the hint text added to both
        /// summaries.
        /// </summary>
        private static int _pstSkipped;
        /// <summary>
        /// Last run time and bilingual summaries. SaveState persists them, and LoadState restores
        /// each one only while it is still empty in memory.
        /// </summary>
        private static string _lastRun = "";
        private static string _lastSummaryDe = "";
        private static string _lastSummaryEn = "";
        /// <summary>
        /// Number of single items whose parser threw something other than InvalidDataException
        /// inside ProcessStreamItem; reset per run.
        /// </summary>
        private static int _fehlerEintraege;
        private static int _abgewiesen; // verdaechtige ZIP-Eintraege je Lauf (wird von ImportiereDateien gemeldet)
        private static List<string> _fehlerDateien = new List<string>(); // konkrete Dateinamen, die wir gar nicht öffnen konnten

        #region Öffentliche API (exposed for Bridge & MobileServer)

        /// <summary>
        /// Creates the folder on every call, so callers always get an existing path; a null vault
        /// gives a path relative to the working directory.
        /// </summary>
        public static string ImportRoot(string vaultDir)
        {
            // With vaultDir null, Path.Combine("", name) yields just the relative folder name.
            string dir = Path.Combine(vaultDir ?? "", "05_Brain_Import");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Inbox below ImportRoot; the import scans it recursively and the profile scan skips
        /// everything under it.
        /// </summary>
        public static string InboxDir(string vaultDir)
        {
            string dir = Path.Combine(ImportRoot(vaultDir), "Eingang");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Holds the imported and profile hash lists plus the last summaries; SaveState writes it
        /// via a .tmp file and File.Replace.
        /// </summary>
        public static string StateFile(string vaultDir)
        {
            string dir = Path.Combine(vaultDir ?? "", "02_Spirit_Brain_Memory");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "brain_import_state.json");
        }

        /// <summary>
        /// Proposal list in Markdown checkbox form, parsed by ReadAllProposals with RxProposalLine
        /// and rewritten whole by WriteAllProposals.
        /// </summary>
        public static string ProposalFile(string vaultDir)
        {
            string dir = Path.Combine(vaultDir ?? "", "02_Spirit_Brain_Memory");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "spirit_profil_vorschlag.md");
        }

        /// <summary>
        /// True while either an import or a profile scan holds its flag; read without the lock,
        /// hence the volatile fields.
        /// </summary>
        public static bool IsRunning { get { return _running || _profileRunning; } }

        /// <summary>
        /// Only sets the flag; running loops stop at their next poll, and the partial result is
        /// kept because seen hashes are saved per item.
        /// </summary>
        public static void CancelImport() { _cancelRequested = true; }

        /// <summary>
        /// Builds the eight source guides in a fixed order, each a dictionary with id, name, url,
        /// help_url and steps in one language. The id values are the keys that QuelleEingelesen
        /// switches on, and GetStatus adds done/done_date and rewrites the steps text.
        /// </summary>
        public static List<object> GetSourceGuides(bool de)
        {
            var list = new List<object>();
            AddGuide(list, de, "google_takeout",
                "Google Datenexport (Mail, Kalender, Kontakte, Notizen, Chrome, YouTube)",
                "Google Data Export (Mail, Calendar, Contacts, Notes, Chrome, YouTube)",
                "https://takeout.google.com/",
                "https://support.google.com/accounts/answer/3024190?hl=de",
                "1. Seite öffnen und oben 'Auswahl aufheben' klicken.\n2. Nur Mail, Kalender, Kontakte, Notizen (Keep), Chrome und YouTube-Verlauf anhaken (Fotos und eigene Videos weglassen).\n3. Format '.zip' und 'Einmal exportieren' wählen.\n4. Nach der E-Mail die ZIP-Datei in deinen Eingangs-Ordner legen.",
                "1. Open the page and click 'Deselect all' at the top.\n2. Tick only Mail, Calendar, Contacts, Keep notes, Chrome and YouTube history (leave out Photos and uploaded videos).\n3. Choose '.zip' format and 'Export once'.\n4. When the e-mail arrives, put the ZIP file into your inbox folder.");
            AddGuide(list, de, "gemini_activity",
                "Gemini-Aktivität ('Meine Aktivitäten')",
                "Gemini Activity ('My Activity')",
                "https://takeout.google.com/",
                "https://support.google.com/gemini/answer/16920332?hl=de",
                "1. Auf der Google-Exportseite 'Auswahl aufheben' klicken.\n2. 'Meine Aktivitäten' anhaken, auf 'Alle Aktivitätsdaten eingeschlossen' klicken und dort nur 'Gemini-Apps' wählen.\n3. Als '.zip' anfordern und in den Eingangs-Ordner legen.",
                "1. On the Google export page click 'Deselect all'.\n2. Tick 'My Activity', click 'All activity data included' and select only 'Gemini Apps'.\n3. Request as '.zip' and place it into your inbox folder.");
            AddGuide(list, de, "chatgpt",
                "ChatGPT-Gespräche (Datenexport)",
                "ChatGPT Conversations (Data export)",
                "https://chatgpt.com/#settings/DataControls",
                "https://help.openai.com/en/articles/20001279-exporting-data-from-a-chatgpt-edu-workspace",
                "1. In ChatGPT auf Einstellungen > Datenkontrollen gehen.\n2. Bei 'Daten exportieren' auf 'Exportieren' und 'Bestätigen' klicken.\n3. Den Download-Link aus der E-Mail innerhalb von 24 Stunden speichern und die ZIP-Datei in den Eingangs-Ordner legen.",
                "1. In ChatGPT open Settings > Data controls.\n2. Next to 'Export data' click 'Export' and confirm.\n3. Download the ZIP from the e-mail within 24 hours and drop it into your inbox folder.");
            AddGuide(list, de, "claude",
                "Claude-Gespräche (Datenexport)",
                "Claude Conversations (Data export)",
                "https://claude.ai/settings/data-privacy-controls",
                "https://support.claude.com/en/articles/9450526-export-your-claude-data",
                "1. Im Browser unter claude.ai auf Einstellungen > Datenschutz gehen.\n2. Auf 'Daten exportieren' klicken.\n3. Die ZIP-Datei über den Link in der E-Mail innerhalb von 24 Stunden herunterladen und in den Eingangs-Ordner legen.",
                "1. In your browser at claude.ai open Settings > Privacy.\n2. Click 'Export data'.\n3. Download the ZIP via the e-mail link within 24 hours and put it into your inbox folder.");
            AddGuide(list, de, "whatsapp",
                "WhatsApp-Chats (.txt ohne Medien)",
                "WhatsApp Chats (.txt without media)",
                "https://faq.whatsapp.com/1180414079177245",
                "https://faq.whatsapp.com/1180414079177245",
                "1. Auf dem Handy den gewünschten Chat öffnen.\n2. Oben auf ⋮ > Mehr > Chat exportieren tippen.\n3. 'Ohne Medien' wählen, die .txt-Datei auf deinen Computer schicken und in den Eingangs-Ordner legen.",
                "1. Open the chat on your phone.\n2. Tap ⋮ > More > Export chat.\n3. Choose 'Without media', send the .txt file to your computer and drop it into your inbox folder.");
            AddGuide(list, de, "meta",
                "Facebook & Instagram (JSON-Download)",
                "Facebook & Instagram (JSON download)",
                "https://accountscenter.facebook.com/info_and_permissions/dyi/",
                "https://www.meta.com/help/quest/874358036446582/",
                "1. Kontenübersicht > Deine Informationen herunterladen öffnen.\n2. 'Bestimmte Informationen' > Nachrichten und Beiträge wählen.\n3. Wichtig: Als Format 'JSON' (nicht HTML) und niedrige Medienqualität wählen, dann die ZIP-Datei in den Eingangs-Ordner legen.",
                "1. Open Accounts Center > Download your information.\n2. Choose 'Specific types of information' > Messages and Posts.\n3. Important: Pick format 'JSON' (not HTML) and low media quality, then put the ZIP into your inbox folder.");
            AddGuide(list, de, "outlook",
                "Microsoft / Outlook (Kalender .ics & Kontakte .csv)",
                "Microsoft / Outlook (Calendar .ics & Contacts .csv)",
                "https://support.microsoft.com/de-de/outlook/export-an-outlook-calendar-to-google-calendar",
                "https://support.microsoft.com/en-us/outlook/import-and-export-outlook-email-contacts-and-calendar",
                "1. Kalender in Outlook über Datei > Kalender speichern als '.ics' sichern.\n2. Kontakte über Datei > Öffnen und Exportieren > In Datei exportieren als '.csv' speichern.\n3. Die .ics- und .csv-Dateien in den Eingangs-Ordner legen (keine .pst-Datei nötig).",
                "1. Save your Outlook calendar via File > Save Calendar as '.ics'.\n2. Export contacts via File > Open & Export > Import/Export as '.csv'.\n3. Drop the .ics and .csv files into your inbox folder (no .pst file needed).");
            AddGuide(list, de, "apple",
                "Apple / iCloud (Kontakte .vcf, Kalender .ics, Mail .eml)",
                "Apple / iCloud (Contacts .vcf, Calendar .ics, Mail .eml)",
                "https://privacy.apple.com/",
                "https://privacy.apple.com/file-guides",
                "1. Unter privacy.apple.com anmelden und 'Kopie deiner Daten anfordern' wählen.\n2. Kontakte, Kalender und Mail auswählen (Fotos weglassen).\n3. Nach der Bereitstellung innerhalb von 14 Tagen laden und in den Eingangs-Ordner legen.",
                "1. Sign in at privacy.apple.com and choose 'Request a copy of your data'.\n2. Tick Contacts, Calendars and Mail (leave out Photos).\n3. Once ready, download within 14 days and place into your inbox folder.");
            return list;
        }

        /// <summary>
        /// Picks the German or English name and steps by the flag; urls and id are
        /// language-neutral.
        /// </summary>
        private static void AddGuide(List<object> list, bool de, string id, string nDe, string nEn, string url, string helpUrl, string stDe, string stEn)
        {
            list.Add(new Dictionary<string, object>
            {
                { "id", id },
                { "name", de ? nDe : nEn },
                { "url", url },
                { "help_url", helpUrl },
                { "steps", de ? stDe : stEn }
            });
        }

        #endregion

        #region Privacy & Diary Gates

        /// <summary>
        /// Privacy gate used on paths, titles, labels and bodies. It returns true when RxDiary
        /// matches anywhere in the trimmed text, for example "Notizen/Tagebuch_alt.txt", or when
        /// the last path segment starts with "tb_" in any case. Empty or null text is never treated
        /// as diary.
        /// </summary>
        public static bool IsDiaryNameOrLabel(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string t = s.Trim();
            if (RxDiary.IsMatch(t)) return true;
            // Path.GetFileName can throw on characters that are invalid in paths, so the fallback
            // checks the whole lowered string for the "tb_" prefix instead.
            try
            {
                // Forward slashes from ZIP names are turned into backslashes so GetFileName splits
                // on them and the prefix check sees only the last segment.
                string fn = Path.GetFileName(t.Replace('/', '\\')).ToLowerInvariant();
                if (fn.StartsWith("tb_")) return true;
            }
            catch
            {
                if (t.ToLowerInvariant().StartsWith("tb_")) return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring match, so any word containing these stems (for example
        /// "MyDiaryNotes") is treated as diary.
        /// </summary>
        private static readonly Regex RxDiary = new Regex(@"(?i)(tagebuch|tagesnotiz|diary|06_diary)", RegexOptions.Compiled);

        /// <summary>
        /// Returns the text with secrets replaced by a localized marker and adds the number of hits
        /// to redactedCount; null or empty input gives "". Callers pass ref _redactedItems so the
        /// run total grows, while the profile scan passes a local counter.
        /// </summary>
        public static string ScrubImportText(string raw, Dictionary<string, object> cfg, ref int redactedCount)
        {
            if (string.IsNullOrEmpty(raw)) return "";

            // SpiritMail.ScrubMail runs first with the caller's cfg; any change it makes counts as
            // a single hit, however many spots it replaced.
            string txt = SpiritMail.ScrubMail(raw, cfg);
            int localHits = 0;
            if (!string.Equals(txt, raw, StringComparison.Ordinal))
            {
                localHits++;
            }

            // Same marker for every rule below; the profile scan drops facts that contain either
            // language's version.
            string repl = Lang.T("[protected]", "[geschützt]");
            // Each match increments localHits inside the evaluator, so the count is per replaced
            // occurrence.
            txt = RxPemKey.Replace(txt, (Match m) => { localHits++; return repl; });
            txt = RxExtraSecrets.Replace(txt, (Match m) => { localHits++; return repl; });
            // The regex allows spaces or hyphens between groups; they are removed before the
            // length check, so a match is only replaced when 15 to 34 alphanumerics remain.
            txt = RxIban.Replace(txt, (Match m) => {
                string cleaned = m.Value.Replace(" ", "").Replace("-", "");
                if (cleaned.Length >= 15 && cleaned.Length <= 34) { localHits++; return repl; }
                return m.Value;
            });
            // Collects only the digits of the candidate, so "1234 5678-…" is judged on its digit
            // string. Replacement needs 13 to 19 digits and a passing Luhn check; other numbers
            // such as phone numbers stay unchanged.
            txt = RxCardCandidate.Replace(txt, (Match m) => {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < m.Value.Length; i++)
                {
                    char c = m.Value[i];
                    if (c >= '0' && c <= '9') sb.Append(c);
                }
                string dig = sb.ToString();
                // IBANs were already replaced above, so their digits can no longer be caught here
                // a second time.
                if (dig.Length >= 13 && dig.Length <= 19 && PassesLuhn(dig)) { localHits++; return repl; }
                return m.Value;
            });

            redactedCount += localHits;
            return txt;
        }

        /// <summary>
        /// Luhn check from the rightmost digit, doubling every second digit and subtracting 9 from
        /// results over 9. For "18", 8 stays 8 and 1 doubles to 2, so the sum is 10 and the check
        /// passes. Strings of one repeated digit are rejected even when their sum fits.
        /// </summary>
        private static bool PassesLuhn(string digits)
        {
            int sum = 0;
            bool alt = false;
            bool allSame = true;
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                if (digits[i] != digits[0]) allSame = false;
                int d = digits[i] - '0';
                if (alt) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
                alt = !alt;
            }
            // A zero sum always comes from an all-zero string, which the allSame test already
            // rejects; both guards keep digit runs like filler zeros unmasked.
            return !allSame && sum > 0 && sum % 10 == 0;
        }

        /// <summary>
        /// Two letters, two digits, then two to seven groups of four and an optional tail of one to
        /// four, which spans 12 to 36 characters without separators; the evaluator narrows this to
        /// 15 to 34.
        /// </summary>
        private static readonly Regex RxIban = new Regex(@"\b[A-Z]{2}\d{2}(?:[\s\-]?[A-Z0-9]{4}){2,7}(?:[\s\-]?[A-Z0-9]{1,4})?\b", RegexOptions.Compiled);
        // RxCardCandidate: erkennt 13-19 digit PANs
        private static readonly Regex RxCardCandidate = new Regex(@"\b(?:\d[\s\-]?){13,19}\b", RegexOptions.Compiled);
        /// <summary>
        /// Lazy body match, so two key blocks in one text are replaced separately rather than as
        /// one span that swallows the text between them.
        /// </summary>
        private static readonly Regex RxPemKey = new Regex(@"-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z0-9 ]*PRIVATE KEY-----", RegexOptions.Compiled);
        /// <summary>
        /// Needs a label followed by ":" or "=", and replaces label and value together up to the
        /// next whitespace, e.g. "api_key= abc" becomes just the marker. A bare "token" word
        /// without a separator is left alone.
        /// </summary>
        private static readonly Regex RxExtraSecrets = new Regex(@"(?i)\b(geheimschl(ü|ue)ssel|secret[_\-\s]?key|access[_\-\s]?token|refresh[_\-\s]?token|api[_\-\s]?key|bearer|seed\s*phrase|recovery\s*code|wiederherstellungscode|kartenpr(ü|ue)fnummer|cvv|cvc)\s*[:=]\s*\S+", RegexOptions.Compiled);
        /// <summary>
        /// Encoded-word form "=?charset?B|Q?payload?=": group 1 is the charset name, group 2 the
        /// mode letter, group 3 the payload; used by DecodeMimeHeader.
        /// </summary>
        private static readonly Regex RxRfc2047 = new Regex(@"=\?([^?]+)\?([BbQq])\?([^?]+)\?=");
        private static readonly Regex RxHtmlTags = new Regex(@"<[^>]+>");
        /// <summary>
        /// Matches export lines such as "12.03.21, 14:05 - Sender: text" or "[3/12/21, 2:05:30 PM]
        /// Sender: text". Group 1 is the date, 2 the time, 3 the sender (up to 60 non-colon
        /// characters), 4 the message.
        /// </summary>
        private static readonly Regex RxWaLine = new Regex(@"^(?:\[?(\d{1,2}[./\-]\d{1,2}[./\-]\d{2,4}),?\s+(\d{1,2}:\d{2}(?::\d{2})?(?:\s*[APMapm]{2})?)\]?\s*(?:\-\s*)?)([^:]{1,60}):\s*(.*)$");
        /// <summary>
        /// Parses one proposal line: group 1 the checkbox mark (space, x or -), 2 the category, 3
        /// the fact, 4 the source in backticks, 5 the date, 6 any extra fields handed to
        /// SpiritCharakter.ZusatzLesen, 7 the ID.
        /// </summary>
        private static readonly Regex RxProposalLine = new Regex(@"^\-\s*\[( |x|\-)\]\s*\*\*\[([^\]]+)\]\*\*\s*(.+?)\s*\|\s*Quelle:\s*`([^`]+)`\s*\|\s*Datum:\s*([0-9\-]+)\s*\|(.*?)\s*ID:\s*`([A-Za-z0-9_]+)`\s*$");
        /// <summary>
        /// Media and binary extensions are counted as done but never hashed or stored, so each run
        /// skips them again without reading their content.
        /// </summary>
        private static readonly string[] SkipBinaryExts = new string[] {
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".heic", ".svg", ".ico",
            ".mp4", ".mov", ".avi", ".mkv", ".webm", ".mp3", ".wav", ".ogg", ".m4a", ".flac", ".opus",
            ".exe", ".dll", ".bin", ".sqlite", ".db", ".apk", ".aab", ".dmg", ".iso", ".ttf", ".woff", ".woff2"
        };

        #endregion

        #region Status Engine
        /// <summary>
        /// Snapshot for the UI: open proposal data, counters, summary, guides with done markers,
        /// and flags. It may run while a worker thread changes the static counters, so the values
        /// can be mid-run.
        /// </summary>
        public static Dictionary<string, object> GetStatus(string vaultDir, bool de)
        {
            // After a restart the in-memory summary is empty; this reloads last_run and the
            // summaries from the state file once.
            LoadStateSummaryIfEmpty(vaultDir);

            List<BrainProfileProposal> proposals = GetProfileProposals(vaultDir, true);
            List<object> prop = new List<object>();
            foreach (var p in proposals)
            {
                prop.Add(new Dictionary<string, object>
                {
                    { "id", p.Id },
                    { "category", p.Category },
                    { "fact", p.Fact },
                    { "source", p.Source },
                    { "date", p.Date },
                    { "stufe", p.Stufe },
                    { "belege", p.Belege },
                    { "rueckfrage", p.Rueckfrage }
                });
            }

            // The stored summary in the requested language, or a ready message when no run has
            // produced one yet.
            string summary = de ? _lastSummaryDe : _lastSummaryEn;
            if (string.IsNullOrEmpty(summary))
            {
                summary = de ? "Bereit. Lege deine Export-Dateien in den Eingangs-Ordner auf deinem Computer und starte den Import." : "Ready. Drop your export files into the inbox folder on your computer and start the import.";
            }

            // Counts proposals in every state, not only open ones; read errors leave it at 0.
            int gemerkt = 0;
            try { gemerkt = GetProfileProposals(vaultDir, false).Count; } catch { }

            prop = new List<object>();

            var guides = GetSourceGuides(de);
            try
            {
                // ImportRoot also creates the folder, so the done check below never fails on a
                // missing root.
                string root = ImportRoot(vaultDir);
                foreach (object go in guides)
                {
                    Dictionary<string, object> g = go as Dictionary<string, object>;
                    if (g == null) continue;
                    DateTime when;
                    // done_date is formatted dd.MM.yyyy from the newest file time, or empty when
                    // no matching folder holds a file.
                    g["done"] = QuelleEingelesen(root, g["id"].ToString(), out when);
                    g["done_date"] = when == DateTime.MinValue ? "" : when.ToString("dd.MM.yyyy");
                    string st = g["steps"].ToString();
                    // Rewrites German step endings such as "die ZIP-Datei in den Eingangs-Ordner
                    // legen" into a download hint. The replacement language follows the flag, but
                    // the pattern only matches German wording.
                    st = Regex.Replace(st,
                        @"(?i)(und )?(die (ZIP|\.ics- und \.csv|\.txt)[^.\n]*?Datei(en)? )?(in (deinen|den) Eingangs-Ordner legen|in den Eingangs-Ordner legen)",
                        de ? "herunterladen – Spirit holt die Datei aus deinem Download-Ordner selbst" : "download it – Spirit picks the file up from your Downloads folder by itself");
                    // Englische Fassungen umschreiben
                    st = Regex.Replace(st, @"(?i)(put|drop|place)( the [^.\n]*?)? (it )?in(to)? your inbox folder",
                                      "download it – Spirit picks it up from your Downloads folder by itself");

                    g["steps"] = st;
                }
            }
            catch { }

            // "canceled" is only true once nothing runs anymore, so a stop request still being
            // honored shows as running.
            return new Dictionary<string, object> {
                { "ok", true },
                { "gemerkt", gemerkt },
                { "running", _running },
                { "profile_running", _profileRunning },
                { "canceled", _cancelRequested && !_running && !_profileRunning },
                { "done", _done },
                { "total", _total },
                { "current_source", _currentSource ?? "" },
                { "files_created", _filesCreated },
                { "skipped_duplicates", _skippedDuplicates },
                { "skipped_diary", _skippedDiary },
                { "redacted_items", _redactedItems },
                { "pst_skipped", _pstSkipped },
                { "last_run", _lastRun ?? "" },
                { "summary", summary },
                { "pending_count", 0 },
                { "proposals", prop },
                { "guides", guides }
            };
        }

        /// <summary>
        /// A source counts as imported when some top-level folder of the import root has a
        /// lowercase name matching the id's pattern and contains any file; wann receives the newest
        /// write time of those files. Unknown ids return false at once.
        /// </summary>
        private static bool QuelleEingelesen(string importRoot, string id, out DateTime wann)
        {
            wann = DateTime.MinValue;
            string pattern;
            switch (id)
            {
                case "google_takeout": pattern = "google_mail|google_aktivit|google_drive|kalender|kontakte|keep|takeout"; break;
                case "gemini_activity": pattern = "gemini"; break;
                case "chatgpt": pattern = "chatgpt|openai"; break;
                case "claude": pattern = "claude"; break;
                case "whatsapp": pattern = "whatsapp"; break;
                case "meta": pattern = "facebook|instagram|meta"; break;
                case "outlook": pattern = "outlook"; break;
                case "apple": pattern = "apple|icloud"; break;
                default: return false;
            }
            try
            {
                if (!Directory.Exists(importRoot)) return false;
                // Only direct subfolders are tested, by regex substring, so "Google_Mail" matches
                // "google_mail" and a folder named "Kalender" also counts for google_takeout.
                foreach (string d in Directory.GetDirectories(importRoot))
                {
                    string nm = Path.GetFileName(d).ToLowerInvariant();
                    if (nm == "eingang") continue; // ist die Ablageseite, nicht die Quelle
                    if (!Regex.IsMatch(nm, pattern)) continue;
                    // Recursive scan of each matching folder; any IO error ends the search and
                    // keeps whatever time was found so far.
                    foreach (string f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    {
                        DateTime t = File.GetLastWriteTime(f);
                        if (t > wann) wann = t;
                    }
                }
            }
            catch { }
            return wann != DateTime.MinValue;
        }

        #endregion

        #region Async Engine Sync

        /// <summary>
        /// Claims the run flag under the lock and returns false when an import or profile scan
        /// already holds it. Otherwise it queues RunImportCore on the thread pool and returns at
        /// once; callers poll GetStatus for progress.
        /// </summary>
        public static bool StartImportAsync(string vaultDir, Dictionary<string, object> cfg)
        {
            lock (_sync)
            {
                if (_running || _profileRunning) return false;
                _running = true;
                _cancelRequested = false;
            }

            ThreadPool.QueueUserWorkItem(delegate {
                // The finally block clears the flag even when the import throws, so a failed run
                // never blocks later starts.
                try { RunImportCore(vaultDir, cfg); }
                finally { lock (_sync) { _running = false; } }
            });

            return true;
        }

        /// <summary>
        /// Runs the import on the calling thread. When busy it returns the current status instead
        /// of waiting, so callers cannot tell "busy" from "finished" by the return value alone.
        /// </summary>
        public static Dictionary<string, object> RunImportSync(string vaultDir, Dictionary<string, object> cfg)
        {
            lock (_sync)
            {
                if (_running || _profileRunning) return GetStatus(vaultDir, Lang.De);
                _running = true;
                _cancelRequested = false;
            }
            try
            {
                RunImportCore(vaultDir, cfg);
            }
            finally
            {
                lock (_sync) { _running = false; }
            }

            return GetStatus(vaultDir, Lang.De);
        }

        /// <summary>
        /// Per-kind item counts for the current run, such as "mails", "termine", "kontakte";
        /// cleared at run start and locked on itself because ImportiereDateien copies it.
        /// </summary>
        public static Dictionary<string, int> Zaehler = new Dictionary<string, int>();

        // Z(art): eine fertige Quelle als importiert melden (für den Kasten-Fortschritt)
        public static void Z(string art, int n)
        {
            // Empty kinds and non-positive counts are ignored, so parsers that found nothing leave
            // no key behind.
            if (string.IsNullOrEmpty(art) || n <= 0) return;
            lock (Zaehler)
            {
                int v;
                // Adds to an existing count, e.g. two mbox files with 30 and 12 mails give "mails"
                // = 42.
                Zaehler[art] = (Zaehler.TryGetValue(art, out v) ? v : 0) + n;
            }
        }

        // Wieviele Dateien schon fertig sind (fuer die Fortschrittsanzeige des Import-Kastens)
        public static int Fortschritt(out int total) { total = _total; return _done; }

        // Eine einzelne Notiz sofort ins Wissens-Lager schreiben (extern genutzt, z.B. Termin-Erkennung)
        internal static void SchreibeNotiz(string vaultDir, string sourceFolder, DateTime dt, string rawTitle, string content)
        {
            // Goes through the same writer as the import, so it also increments _filesCreated,
            // even when no run is active.
            WriteMarkdownToVault(vaultDir, sourceFolder, dt, rawTitle, content);
        }

        /// <summary>
        /// Builds the trailing error text for the summary. Only the first unreadable file is named;
        /// part errors and rejected ZIP entries appear as counts.
        /// </summary>
        private static string FehlerHinweis(bool de)
        {
            string s = "";
            if (_fehlerDateien.Count > 0)
                s += de
                    ? " Die Datei „" + _fehlerDateien[0] + "“ ließ sich nicht lesen – lade sie bitte noch einmal herunter."
                    : " The file \"" + _fehlerDateien[0] + "\" could not be read – please download it once more.";
            if (_fehlerEintraege > 0)
                s += de
                    ? " " + _fehlerEintraege + " Teile ließen sich nicht lesen."
                    : " " + _fehlerEintraege + " parts could not be read.";
            if (_abgewiesen > 0)
                s += de
                    ? " " + _abgewiesen + " verdächtige Teile habe ich zur Sicherheit übersprungen."
                    : " I skipped " + _abgewiesen + " suspicious parts to be safe.";
            return s;
        }

        // Importiert Datei(en)/Ordner und meldet je Quelle, wieviel WIRKLICH angelegt wurde
        public static Dictionary<string, object> ImportiereDateien(string vaultDir, Dictionary<string, object> cfg, string[] dateien)
        {
            // Returns null when another import or profile scan holds the flag; otherwise it runs
            // synchronously over the given files or folders. It returns counters from this run
            // only, because RunImportCore resets them first.
            lock (_sync)
            {
                if (_running || _profileRunning) return null;
                _running = true;
                _cancelRequested = false;
            }
            try { RunImportCore(vaultDir, cfg, dateien); }
            finally
            {
                lock (_sync) { _running = false; }
            }
            Dictionary<string, int> snap;
            // The counter dictionary is copied under its lock, so the returned map cannot change
            // while callers read it.
            lock (Zaehler) { snap = new Dictionary<string, int>(Zaehler); }
            var res = new Dictionary<string, object>
            {
                { "zaehler", snap },
                { "fehler", new List<string>(_fehlerDateien) },
                { "fehler_eintraege", _fehlerEintraege },
                { "abgewiesen", _abgewiesen },
                { "neu", _filesCreated },
                { "doppelt", _skippedDuplicates },
                { "abgebrochen", _cancelRequested }
            };
            return res;
        }

        private static void RunImportCore(string vaultDir, Dictionary<string, object> cfg)
        {
            // A null file list means "scan the inbox".
            RunImportCore(vaultDir, cfg, null);
        }

        /// <summary>
        /// Main import loop. It resets all counters, honors the pause flag, loads the seen hashes,
        /// and processes files in sorted order with per-file or per-entry dedupe. After the loop it
        /// writes the collected contacts, builds both summaries, saves state and writes one audit
        /// line.
        /// </summary>
        private static void RunImportCore(string vaultDir, Dictionary<string, object> cfg, string[] nurDateien)
        {
            // Counters are reset before the vault check, so even a run with no vault reports zeros
            // instead of the previous run's numbers.
            _done = 0; _total = 0; _currentSource = "";
            _filesCreated = 0; _skippedDuplicates = 0; _skippedDiary = 0; _redactedItems = 0; _pstSkipped = 0;
            lock (Zaehler) { Zaehler.Clear(); }
            _fehlerDateien = new List<string>(); _fehlerEintraege = 0; _abgewiesen = 0;
            if (string.IsNullOrEmpty(vaultDir)) return;

            // SPIRIT_PAUSE.flag blockiert den Import
            string pauseFlag = Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag");
            // The pause file stops the run before anything is read and replaces the last
            // summaries; the loop below checks it again before each file.
            if (File.Exists(pauseFlag))
            {
                _lastSummaryDe = "Pausiert (Spirit Pause ist aktiv).";
                _lastSummaryEn = "Paused (Spirit Pause is active).";
                return;
            }

            string inbox = InboxDir(vaultDir);

            Dictionary<string, bool> seenHashes;
            Dictionary<string, bool> profSeen;
            // Both hash sets come from disk; profSeen is not used by the import but is passed to
            // SaveState so profile scan progress is kept.
            LoadState(vaultDir, out seenHashes, out profSeen);

            string[] inboxFiles;
            try
            {
                // An explicit list is used as given and may point outside the inbox; listing
                // errors give an empty run that still writes a summary.
                inboxFiles = nurDateien != null ? nurDateien : Directory.GetFiles(inbox, "*.*", SearchOption.AllDirectories);
            }
            catch { inboxFiles = new string[0]; }
            // Sorting makes the order deterministic, so a resumed run meets the files in the same
            // sequence and the progress count lines up.
            Array.Sort(inboxFiles, StringComparer.OrdinalIgnoreCase);

            // _total counts each non-ZIP file as one and each non-empty ZIP entry as one, matching
            // where _done is incremented below. An unreadable ZIP counts as a single item.
            int estimatedItems = 0;
            for (int i = 0; i < inboxFiles.Length; i++)
            {
                string fi = inboxFiles[i];
                if (Path.GetExtension(fi).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (ZipArchive test = ZipFile.OpenRead(fi))
                        {
                            for (int j = 0; j < test.Entries.Count; j++)
                                if (test.Entries[j].Length > 0)
                                    estimatedItems++;
                        }
                    }
                    catch { estimatedItems++; }
                }
                else
                {
                    estimatedItems++;
                }
            }
            _total = Math.Max(1, estimatedItems);

            List<string> sourcesFound = new List<string>();
            // Contacts from every .vcf and contact .csv of the run are gathered here and written
            // as a single file after the loop.
            StringBuilder contactsVcfBucket = new StringBuilder();
            int allContactsCount = 0;
            for (int fi = 0; fi < inboxFiles.Length; fi++)
            {
                // Cancel and pause are checked once per top-level file; inside a ZIP only cancel
                // is checked per entry.
                if (_cancelRequested || File.Exists(pauseFlag)) break;
                string path = inboxFiles[fi];
                // Inbox files get a path relative to the inbox, so folder names like
                // "Takeout\Keep" stay visible to the routing; files outside it are reduced to
                // their file name.
                string rel = path.StartsWith(inbox, StringComparison.OrdinalIgnoreCase) ? path.Substring(inbox.Length).TrimStart('\\', '/') : Path.GetFileName(path);
                string ext = Path.GetExtension(path).ToLowerInvariant();

                // A diary-like relative path skips the whole file or archive, unread and unhashed.
                if (IsDiaryNameOrLabel(rel)) { _skippedDiary++; _done++; continue; }

                if (ext == ".zip")
                {
                    try
                    {
                        // Each non-empty entry is filtered, hashed, checked against seenHashes,
                        // parsed and saved before the next one, so a crash or cancel loses at most
                        // the entry in progress.
                        using (ZipArchive zip = ZipFile.OpenRead(path))
                        {
                            for (int zi = 0; zi < zip.Entries.Count; zi++)
                            {
                                if (_cancelRequested) break;
                                ZipArchiveEntry entry = zip.Entries[zi];
                                if (entry.Length == 0) continue; // Ordner und leere Eintraege
                                // Entries that SpiritDatenRueckholer.PfadSicher rejects are
                                // counted in _abgewiesen and never opened.
                                if (!SpiritDatenRueckholer.PfadSicher(entry.FullName)) { _abgewiesen++; _done++; continue; }
                                if (IsDiaryNameOrLabel(entry.FullName)) { _skippedDiary++; _done++; continue; }
                                string entryExt = Path.GetExtension(entry.FullName).ToLowerInvariant();
                                if (Array.IndexOf(SkipBinaryExts, entryExt) >= 0) { _done++; continue; }

                                string entryHash;
                                // A ZIP entry stream can only be read once, so it is opened once
                                // to hash and again to parse.
                                using (Stream hs = entry.Open()) { entryHash = ComputeStreamSha256(hs); }
                                if (seenHashes.ContainsKey(entryHash)) { _skippedDuplicates++; _done++; continue; }

                                using (Stream es = entry.Open())
                                {
                                    // Entry names use "/" inside ZIPs and are converted to "\" so
                                    // the path tests in ProcessStreamItemRoh, like "\keep\", work
                                    // for both ZIP entries and loose files.
                                    string sourceName = ProcessStreamItem(entry.FullName.Replace('/', '\\'), entry.Length, es, vaultDir, cfg, seenHashes, contactsVcfBucket, ref allContactsCount);
                                    if (!string.IsNullOrEmpty(sourceName) && !sourcesFound.Contains(sourceName)) sourcesFound.Add(sourceName);
                                }
                                // An entry stopped by cancel is not marked as seen, so the next
                                // run processes it again from the start.
                                if (!_cancelRequested) seenHashes[entryHash] = true;
                                _done++;
                                // Saving after every entry is what lets "Resume" continue
                                // seamlessly, at the cost of rewriting the whole state file each
                                // time.
                                SaveState(vaultDir, seenHashes, profSeen);
                                // Short pause between items that yields the CPU to the UI and
                                // status requests.
                                Thread.Sleep(5);
                            }
                        }
                    }
                    catch
                    {
                        _done++;
                        _fehlerDateien.Add(Path.GetFileName(path));
                    }
                    continue;
                }

                // Loose binary files are skipped the same way as binary ZIP entries.
                if (Array.IndexOf(SkipBinaryExts, ext) >= 0) { _done++; continue; }
                // An empty hash means the file could not be opened for hashing; such files are
                // parsed anyway and never recorded as seen.
                string fileHash = ComputeFileSha256(path);
                if (fileHash.Length > 0 && seenHashes.ContainsKey(fileHash)) { _skippedDuplicates++; _done++; continue; }
                try
                {
                    FileInfo fInfo = new FileInfo(path);
                    // FileShare.ReadWrite allows reading exports that another program still has
                    // open.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                    {
                        string sourceName = ProcessStreamItem(rel, fInfo.Length, fs, vaultDir, cfg, seenHashes, contactsVcfBucket, ref allContactsCount);
                        if (!string.IsNullOrEmpty(sourceName) && !sourcesFound.Contains(sourceName)) sourcesFound.Add(sourceName);
                    }
                    if (!_cancelRequested && fileHash.Length > 0) seenHashes[fileHash] = true;
                }
                catch { _fehlerDateien.Add(Path.GetFileName(path)); }

                _done++;
                SaveState(vaultDir, seenHashes, profSeen);
                Thread.Sleep(5);
            }

            // One contacts note per calendar day under Kontakte/<year>; a second run on the same
            // day overwrites that day's file with the new batch and counts it as created again.
            if (allContactsCount > 0 && contactsVcfBucket.Length > 0)
            {
                string year = DateTime.Now.ToString("yyyy");
                string stamp = DateTime.Now.ToString("yyyy-MM-dd");
                string contactsDir = Path.Combine(Path.Combine(ImportRoot(vaultDir), "Kontakte"), year);
                Directory.CreateDirectory(contactsDir);
                string contactsPath = Path.Combine(contactsDir, stamp + "_Kontakte.md");
                StringBuilder contactsMd = new StringBuilder();
                contactsMd.Append("# Kontakte (").Append(allContactsCount.ToString()).Append(" Einträge)\r\n");
                contactsMd.Append("- **Quelle:** Kontakte-Export\r\n");
                contactsMd.Append("- **Stand:** ").Append(stamp).Append("\r\n\r\n");
                contactsMd.Append(contactsVcfBucket.ToString());
                File.WriteAllText(contactsPath, contactsMd.ToString(), CoreGuard.Utf8NoBom);
                _filesCreated++;
                if (!sourcesFound.Contains("Kontakte")) sourcesFound.Add("Kontakte");
            }

            DateTime nerin = DateTime.Now;
            _lastRun = nerin.ToString("yyyy-MM-dd HH:mm:ss");
            // Source list for the audit line; the fallback text is German only because the audit
            // log is.
            string writ = sourcesFound.Count > 0 ? string.Join(", ", sourcesFound.ToArray()) : "keine neuen Dateien";
            string pstHinweisDe = _pstSkipped > 0 ? " (Hinweis: " + _pstSkipped + " Outlook-.pst-Datei übersprungen – bitte Kalender als .ics und Kontakte als .csv speichern.)" : "";
            string pstHinweisEn = _pstSkipped > 0 ? " (Note: " + _pstSkipped + " Outlook .pst file skipped – please save calendar as .ics and contacts as .csv.)" : "";

            // A canceled run reports its position and points to Resume; seen-hash state already
            // holds every finished item.
            if (_cancelRequested)
            {
                _lastSummaryDe = "Angehalten bei " + _done + " von " + _total + " (" + _filesCreated + " Wissens-Dateien angelegt). Klicke auf Fortsetzen, um nahtlos weiterzumachen." + pstHinweisDe;
                _lastSummaryEn = "Paused at " + _done + " of " + _total + " (" + _filesCreated + " knowledge files created). Click Resume to continue seamlessly." + pstHinweisEn;
            }
            else
            {
                // The summary text is assembled from parts: the new-file count, known duplicates,
                // a diary note only when diary items were skipped, the .pst hint, then
                // FehlerHinweis.
                _lastSummaryDe = (_filesCreated > 0 ? "Fertig – " + _filesCreated + " neue Sachen gelernt." : "Fertig – nichts Neues gefunden.")
                    + (_skippedDuplicates > 0 ? " " + _skippedDuplicates + " kannte ich schon." : "")
                    + (_skippedDiary > 0 ? " Dein Tagebuch bleibt privat." : "")
                    + pstHinweisDe + FehlerHinweis(true);
                _lastSummaryEn = (_filesCreated > 0 ? "Done – learned " + _filesCreated + " new things." : "Done – nothing new found.")
                    + (_skippedDuplicates > 0 ? " " + _skippedDuplicates + " I already knew." : "")
                    + (_skippedDiary > 0 ? " Your diary stays private." : "")
                    + pstHinweisEn + FehlerHinweis(false);
            }
            // The final save persists the new summaries and last_run along with the hashes, so a
            // later status after restart can show them.
            SaveState(vaultDir, seenHashes, profSeen);
            CoreGuard.AuditLog(vaultDir, "GRUEN", "brain_import", (_cancelRequested ? "Teil-Import pausiert: " : "Import abgeschlossen: ") + "Quellen=" + writ + " | Neu=" + _filesCreated + " | Duplikate=" + _skippedDuplicates + " | TagebuchAusgelassen=" + _skippedDiary + " | Geschwaerzt=" + _redactedItems);
        }

        /// <summary>
        /// Gives SpiritDatenRueckholer.Sonderformat first claim on the item; a non-null result
        /// means it handled the stream, and its counter kind and amount are recorded. Otherwise the
        /// built-in parsers run. It returns the source name, or "" when nothing was stored.
        /// </summary>
        private static string ProcessStreamItem(string relPath, long length, Stream stream, string vaultDir, Dictionary<string, object> cfg,
            Dictionary<string, bool> seenHashes, StringBuilder allVcfContacts, ref int vcfContactCount)
        {
            try
            {
                string zaehlerArt; int zaehlerN;
                string sonder = SpiritDatenRueckholer.Sonderformat(relPath, length, stream, vaultDir, cfg, out zaehlerArt, out zaehlerN);
                if (sonder != null)
                {
                    Z(zaehlerArt, zaehlerN);
                    // An empty handled result counts as processed but leaves the current source
                    // label unchanged.
                    if (sonder.Length > 0) _currentSource = sonder;
                    return sonder;
                }
                return ProcessStreamItemRoh(relPath, length, stream, vaultDir, cfg, seenHashes, allVcfContacts, ref vcfContactCount);
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch
            {
                _fehlerEintraege++;
                return "";
            }
        }

        /// <summary>
        /// Routes one item by extension, then by lowercase path words, to one parser. The order of
        /// tests matters, because only the first matching rule for an extension runs. Each branch
        /// records its counter kind and returns the source name only when something was written.
        /// </summary>
        private static string ProcessStreamItemRoh(string relPath, long length, Stream stream, string vaultDir, Dictionary<string, object> cfg,
            Dictionary<string, bool> seenHashes, StringBuilder allVcfContacts, ref int vcfContactCount)
        {
            string ext = Path.GetExtension(relPath).ToLowerInvariant();
            string fileNameOnly = Path.GetFileName(relPath);
            // Lowercased full relative path with backslash separators, used for all folder and
            // source-name tests below.
            string lowerAll = relPath.ToLowerInvariant();

            // .pst files are not parsed; they only count toward the hint asking for .ics and .csv
            // exports.
            if (ext == ".pst") { _pstSkipped++; return "Outlook_PST_Hinweis"; }

            if (ext == ".mbox")
            {
                _currentSource = "Google_Mail";
                // Shares the run's seenHashes, so mails already stored in earlier runs are skipped
                // by their Message-ID key even when the mbox file itself changed.
                int mails = ImportMboxStream(stream, vaultDir, cfg, seenHashes, "Google_Mail");
                Z("mails", mails);
                return mails > 0 ? "Google_Mail" : "";
            }
            if (ext == ".eml")
            {
                // Source folder is Apple_Mail when the path mentions apple or icloud, otherwise
                // Mail.
                string sourceName = (lowerAll.Contains("apple") || lowerAll.Contains("icloud")) ? "Apple_Mail" : "Mail";
                _currentSource = sourceName;
                int mails = ImportSingleEmlStream(stream, vaultDir, cfg, sourceName);
                Z("mails", mails);
                return mails > 0 ? sourceName : "";
            }
            if (ext == ".ics")
            {
                // The source folder is decided from the path: Google words win over Apple words,
                // and anything else goes to "Kalender".
                string sourceName = (lowerAll.Contains("takeout") || lowerAll.Contains("google")) ? "Google_Kalender" : ((lowerAll.Contains("apple") || lowerAll.Contains("icloud")) ? "Apple_Kalender" : "Kalender");
                _currentSource = sourceName;
                int events = ImportIcsStream(stream, vaultDir, cfg, sourceName);
                Z("termine", events);
                return events > 0 ? sourceName : "";
            }
            if (ext == ".vcf")
            {
                _currentSource = "Kontakte";
                // Only appends to the shared contacts bucket; the contacts note itself is written
                // by RunImportCore after all files.
                int contacts = AppendVcfStream(stream, cfg, allVcfContacts);
                Z("kontakte", contacts);
                vcfContactCount += contacts;
                return contacts > 0 ? "Kontakte" : "";
            }
            if (ext == ".csv")
            {
                // Nur dedizierte Kontakt-CSVs importieren
                bool isContactsCsv = lowerAll.Contains("contact") || lowerAll.Contains("kontakt") || lowerAll.Contains("outlook");
                if (isContactsCsv)
                {
                    _currentSource = "Kontakte";
                    int contacts = AppendCsvContactsStream(stream, cfg, allVcfContacts);
                    Z("kontakte", contacts);
                    vcfContactCount += contacts;
                    return contacts > 0 ? "Kontakte" : "";
                }
            }
            // JSON tests run in this order: Keep notes, Meta messages, activity history, Chrome
            // history, then chat conversations. A path matching an earlier rule never reaches a
            // later one.
            if (ext == ".json")
            {
                if (lowerAll.Contains("\\keep\\") || lowerAll.StartsWith("keep\\") || (lowerAll.Contains("notizen") && lowerAll.Contains("keep")))
                {
                    _currentSource = "Google_Keep";
                    // Items over 16 MiB are rejected by their declared length before any byte is
                    // read; the limited read is a second guard.
                    if (length > 16L * 1024 * 1024) return "";
                    string keepRaw = ReadStreamTextLimited(stream, 16 * 1024 * 1024);
                    bool kept = ImportKeepJson(keepRaw, fileNameOnly, vaultDir, cfg);
                    if (kept) Z("notizen", 1);
                    return kept ? "Google_Keep" : "";
                }
                // Meta message files are recognised by a "message_" file name or a messages\inbox
                // folder; Instagram is chosen when the path says so, otherwise Facebook.
                if (fileNameOnly.StartsWith("message_", StringComparison.OrdinalIgnoreCase) || lowerAll.Contains("\\messages\\inbox\\"))
                {
                    string metaSrc = lowerAll.Contains("instagram") ? "Instagram" : "Facebook";
                    _currentSource = metaSrc;
                    // Same early size check as Keep, with a 32 MiB limit.
                    if (length > 32L * 1024 * 1024) return "";
                    string msgRaw = ReadStreamTextLimited(stream, 32 * 1024 * 1024);
                    bool meta = ImportMetaMessagesJson(msgRaw, relPath, vaultDir, cfg, metaSrc);
                    if (meta) Z("meta_chats", 1);
                    return meta ? metaSrc : "";
                }
                if (lowerAll.Contains("myactivity") || lowerAll.Contains("meineaktivit") || lowerAll.Contains("watch-history") || lowerAll.Contains("wiedergabeverlauf"))
                {
                    // Gemini wins over YouTube, and YouTube or a watch-history file wins over
                    // plain Google activity.
                    _currentSource = lowerAll.Contains("gemini") ? "Gemini_Aktivitaet" : (lowerAll.Contains("youtube") || lowerAll.Contains("watch-history") ? "Google_YouTube" : "Google_Aktivitaet");
                    string actSource = _currentSource;
                    int act = ImportGoogleActivityJsonStream(stream, vaultDir, cfg, actSource);
                    Z("verlauf", act);
                    return act > 0 ? actSource : "";
                }
                if (lowerAll.Contains("chrome") && lowerAll.Contains("history"))
                {
                    _currentSource = "Google_Chrome";
                    int chromeHist = ImportChromeHistoryJson(stream, vaultDir, cfg);
                    Z("verlauf", chromeHist);
                    return chromeHist > 0 ? "Google_Chrome" : "";
                }
                if (fileNameOnly.StartsWith("conversations", StringComparison.OrdinalIgnoreCase) || lowerAll.Contains("chatgpt") || lowerAll.Contains("claude"))
                {
                    // The conversation parser sets _currentSource itself once it knows whether the
                    // objects are ChatGPT or Claude.
                    return ImportConversationsJsonStream(stream, vaultDir, cfg, seenHashes);
                }
                return "";
            }
            if (ext == ".html" || ext == ".htm")
            {
                // HTML bookmarks are matched first, then activity pages, then Drive files; other
                // HTML is ignored.
                if (lowerAll.Contains("bookmarks") || lowerAll.Contains("lesezeichen"))
                {
                    _currentSource = "Google_Chrome";
                    bool book = ImportBookmarksHtml(stream, vaultDir, cfg);
                    if (book) Z("lesezeichen", 1);
                    return book ? "Google_Chrome" : "";
                }
                if (lowerAll.Contains("myactivity") || lowerAll.Contains("meineaktivit") || lowerAll.Contains("gemini"))
                {
                    string actSrc = lowerAll.Contains("gemini") ? "Gemini_Aktivitaet" : "Google_Aktivitaet";
                    _currentSource = actSrc;
                    return ImportActivityHtmlStream(stream, vaultDir, cfg, actSrc) > 0 ? actSrc : "";
                }
                // Drive HTML is stored with the same whole-page text import as activity pages.
                if (lowerAll.Contains("\\drive\\") || lowerAll.StartsWith("drive\\"))
                {
                    _currentSource = "Google_Drive";
                    return ImportActivityHtmlStream(stream, vaultDir, cfg, "Google_Drive") > 0 ? "Google_Drive" : "";
                }
                return "";
            }
            if (ext == ".txt" || ext == ".md")
            {
                // The text importer decides between WhatsApp and a plain note and returns that
                // source, which selects the counter kind.
                string resSrc = ImportTxtOrWhatsAppStream(relPath, stream, vaultDir, cfg);
                if (resSrc == "WhatsApp") Z("whatsapp", 1);
                else if (!string.IsNullOrEmpty(resSrc)) Z("notizen", 1);
                return resSrc;
            }
            return "";
        }

        #endregion

        #region JSON Object Stream Splitter & Parsers

        /// <summary>
        /// Splits a JSON stream into its outermost objects without loading the whole file. A
        /// top-level array such as [{...},{...}] yields each element, and characters outside
        /// objects (brackets, commas) are dropped. The callback returns false to stop early, and a
        /// trailing unfinished object is never delivered.
        /// </summary>
        private static void StreamTopLevelJsonObjects(Stream stream, Func<string, bool> onObject)
        {
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8, true, 65536))
            {
                char[] buffer = new char[16384];
                int read;
                bool inString = false;
                bool escape = false;
                int depth = 0;
                StringBuilder current = null;

                while ((read = sr.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancel is checked once per 16K-char buffer, so stopping takes at most one
                    // buffer of scanning after the request.
                    if (_cancelRequested) return;
                    for (int i = 0; i < read; i++)
                    {
                        char c = buffer[i];
                        // Characters are collected only while inside an object; the opening brace
                        // at depth 0 is added explicitly just below, because current is still null
                        // when it is read.
                        if (current != null) current.Append(c);

                        // Inside a string, braces are ignored and a backslash escapes the next
                        // character, so {"t":"a}\"b"} is kept as one object.
                        if (inString)
                        {
                            if (escape) { escape = false; }
                            else if (c == '\\') { escape = true; }
                            else if (c == '"') { inString = false; }
                            continue;
                        }

                        if (c == '"') { inString = true; continue; }

                        if (c == '{')
                        {
                            // A new buffer starts only at depth 0; nested braces just change depth
                            // and were already appended above.
                            if (depth == 0) { current = new StringBuilder(); current.Append('{'); }
                            depth++;
                        }
                        else if (c == '}' && depth > 0)
                        {
                            depth--;
                            // When depth returns to 0 the object is complete, with its closing
                            // brace already appended, and is handed to the callback as text.
                            if (depth == 0 && current != null)
                            {
                                string json = current.ToString();
                                current = null;
                                if (!onObject(json)) return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads ChatGPT or Claude conversation arrays object by object, recognises each
        /// conversation's format by its keys, and writes one note per conversation. Returns the
        /// last detected source name when at least one conversation was written, otherwise "".
        /// </summary>
        private static string ImportConversationsJsonStream(Stream stream, string vaultDir, Dictionary<string, object> cfg, Dictionary<string, bool> seenHashes)
        {
            // A single conversation object may be large, so the serializer limit is raised to 64M
            // characters.
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
            string detectedSource = "";
            int count = 0;

            StreamTopLevelJsonObjects(stream, delegate(string objJson) {
                if (_cancelRequested) return false;
                // The "conv:" prefix keeps per-conversation keys apart from plain file hashes in
                // the same set. A re-exported file with a few new chats then writes only the new
                // ones.
                string hash = ComputeStringSha256(objJson);
                if (seenHashes.ContainsKey("conv:" + hash)) { _skippedDuplicates++; return true; }

                Dictionary<string, object> conv = null;
                try { conv = ser.Deserialize<Dictionary<string, object>>(objJson); } catch { conv = null; }
                // Objects that fail to parse are skipped silently and the stream goes on.
                if (conv == null) return true;

                // ChatGPT objects carry a "mapping" dictionary, Claude objects a "chat_messages"
                // list; objects with neither are ignored.
                if (conv.ContainsKey("mapping") && conv["mapping"] is Dictionary<string, object>)
                {
                    detectedSource = "ChatGPT";
                    _currentSource = "ChatGPT";
                    if (WriteChatGptConversation(conv, vaultDir, cfg))
                    {
                        // Only written conversations are marked, so a diary-skipped conversation
                        // is checked and counted again on every run.
                        count++; seenHashes["conv:" + hash] = true;
                    }
                }
                else if (conv.ContainsKey("chat_messages") && conv["chat_messages"] is IEnumerable)
                {
                    detectedSource = "Claude";
                    _currentSource = "Claude";
                    if (WriteClaudeConversation(conv, vaultDir, cfg))
                    {
                        count++; seenHashes["conv:" + hash] = true;
                    }
                }
                return true;
            });

            return count > 0 ? detectedSource : "";
        }

        /// <summary>
        /// Flattens a ChatGPT conversation's mapping into user and assistant messages in time order
        /// and writes one scrubbed note into the ChatGPT folder. Returns false for diary titles or
        /// when no message has text.
        /// </summary>
        private static bool WriteChatGptConversation(Dictionary<string, object> conv, string vaultDir, Dictionary<string, object> cfg)
        {
            string title = Str(conv, "title");
            if (title.Length == 0) title = "ChatGPT_Gespraech";
            if (IsDiaryNameOrLabel(title)) { _skippedDiary++; return false; }

            // Conversation time in Unix seconds; missing or tiny values give DateTime.MinValue and
            // are filled from the messages below.
            DateTime createTime = UnixSecondsToLocal(conv.ContainsKey("create_time") ? conv["create_time"] : null);
            var mapping = conv.ContainsKey("mapping") ? conv["mapping"] as Dictionary<string, object> : null;
            if (mapping == null) return false;

            List<object[]> msgs = new List<object[]>();
            int seq = 0;
            // seq records the mapping's enumeration order and breaks ties between messages with
            // equal or missing timestamps when sorting.
            foreach (var kv in mapping)
            {
                seq++;
                var node = kv.Value as Dictionary<string, object>;
                if (node == null || !node.ContainsKey("message") || node["message"] == null) continue;
                var msg = node["message"] as Dictionary<string, object>;
                if (msg == null) continue;

                var author = msg.ContainsKey("author") ? msg["author"] as Dictionary<string, object> : null;
                string role = author != null ? Str(author, "role") : "";
                // Only user and assistant messages are kept; system and tool nodes are dropped.
                if (role != "user" && role != "assistant") continue;

                var content = msg.ContainsKey("content") ? msg["content"] as Dictionary<string, object> : null;
                if (content == null) continue;

                StringBuilder partSb = new StringBuilder();
                // Strings are also IEnumerable, so they are excluded here and a plain "text" field
                // is used instead; parts may be strings or objects with a "text" key.
                var partsArr = content.ContainsKey("parts") ? content["parts"] as System.Collections.IEnumerable : null;
                if (partsArr != null && !(partsArr is string))
                {
                    foreach (object p in partsArr)
                    {
                        if (p is string) partSb.Append((string)p);
                        else if (p is Dictionary<string, object>)
                        {
                            string t = Str((Dictionary<string, object>)p, "text");
                            if (t.Length > 0) partSb.Append(t);
                        }
                    }
                }
                else if (content.ContainsKey("text") && content["text"] != null) { partSb.Append(content["text"].ToString()); }

                string msgTxt = partSb.ToString().Trim();
                if (msgTxt.Length == 0) continue;

                double ts = ToDouble(msg.ContainsKey("create_time") ? msg["create_time"] : null, 0);
                // Row layout: [0] timestamp (0 when missing), [1] sequence, [2] role label, [3]
                // text; the sort and writer index it by these positions.
                msgs.Add(new object[] { ts, seq, role == "user" ? "Nutzer" : "ChatGPT", msgTxt });
            }

            if (msgs.Count == 0) return false;
            // Orders by timestamp, then by mapping order, e.g. two messages with time 0 keep their
            // mapping order and come before any timed message.
            msgs.Sort(delegate(object[] a, object[] b) {
				int ab = ((double)a[0]).CompareTo((double)b[0]);
				if (ab != 0) return ab;
				return ((int)a[1]).CompareTo((int)b[1]);
			});
            // Without a conversation time, the earliest message time is used when it is a real
            // Unix time (above 100000 s); otherwise the current time.
            if (createTime == DateTime.MinValue && (double)msgs[0][0] > 100000) createTime = UnixSecondsToLocal(msgs[0][0]);
            if (createTime == DateTime.MinValue) createTime = DateTime.Now;

            StringBuilder md = new StringBuilder();
            // The scrubbed title is used for both the heading and the file name, so a secret in a
            // title cannot reach the file system.
            string safeTitle = ScrubImportText(title, cfg, ref _redactedItems);
            md.Append("# ").Append(safeTitle).Append("\r\n");
            md.Append("- **Quelle:** ChatGPT\r\n"); md.Append("- **Datum:** ").Append(createTime.ToString("yyyy-MM-dd HH:mm")).Append("\r\n"); md.Append("- **Teilnehmer:** Nutzer, ChatGPT\r\n\r\n");
            for (int j = 0; j < msgs.Count; j++)
            {
                string role = (string)msgs[j][2];
                string body = ScrubImportText((string)msgs[j][3], cfg, ref _redactedItems);
                md.Append("### ").Append(role).Append("\r\n").Append(body).Append("\r\n\r\n");
            }

            WriteMarkdownToVault(vaultDir, "ChatGPT", createTime, safeTitle, md.ToString());
            return true;
        }

        /// <summary>
        /// Writes one Claude conversation note in export order; the title comes from "name", then
        /// "title", then a fixed default, and the date from "created_at" or now. Returns false for
        /// diary titles or when no message has text.
        /// </summary>
        private static bool WriteClaudeConversation(Dictionary<string, object> conv, string vaultDir, Dictionary<string, object> cfg)
        {
            string title = Str(conv, "name");
            if (title.Length == 0) title = Str(conv, "title");
            if (title.Length == 0) title = "Claude_Gespraech";
            if (IsDiaryNameOrLabel(title)) { _skippedDiary++; return false; }

            DateTime created = ParseIsoOrFallback(Str(conv, "created_at"), DateTime.Now);
            // The caller already checked that chat_messages is enumerable, so the direct index
            // lookup cannot miss.
            var msgsObj = conv["chat_messages"] as System.Collections.IEnumerable;
            if (msgsObj == null) return false;

            StringBuilder bodySb = new StringBuilder();
            int count = 0;
            foreach (object msgObj in msgsObj)
            {
                var msg = msgObj as Dictionary<string, object>;
                if (msg == null) continue;
                string sender = Str(msg, "sender").ToLowerInvariant();
                // Only "human" or "user" senders count as the owner; every other sender is
                // labelled Claude.
                string roleLabel = (sender == "human" || sender == "user") ? "Nutzer" : "Claude";

                string text = Str(msg, "text").Trim();
                // Newer exports may leave "text" empty and keep the text in a "content" list of
                // objects; their "text" fields are joined line by line.
                if (text.Length == 0 && msg.ContainsKey("content") && msg["content"] is System.Collections.IEnumerable && !(msg["content"] is string))
                {
                    StringBuilder pb = new StringBuilder();
                    foreach (object cObj in (System.Collections.IEnumerable)msg["content"])
                    {
                        var cmap = cObj as Dictionary<string, object>;
                        if (cmap != null && Str(cmap, "text").Length > 0) pb.AppendLine(Str(cmap, "text"));
                    }
                    text = pb.ToString().Trim();
                }
                if (text.Length == 0) continue;
                count++;
                bodySb.Append("### ").Append(roleLabel).Append("\r\n").Append(ScrubImportText(text, cfg, ref _redactedItems)).Append("\r\n\r\n");
            }
            if (count == 0) return false;

            string safeTitle = ScrubImportText(title, cfg, ref _redactedItems);
            StringBuilder md = new StringBuilder();
            md.Append("# ").Append(safeTitle).Append("\r\n");
            md.Append("- **Quelle:** Claude\r\n"); md.Append("- **Datum:** ").Append(created.ToString("yyyy-MM-dd HH:mm")).Append("\r\n"); md.Append("- **Teilnehmer:** Nutzer, Claude\r\n\r\n");
            md.Append(bodySb.ToString());

            WriteMarkdownToVault(vaultDir, "Claude", created, safeTitle, md.ToString());
            return true;
        }
        #endregion

        #region Raw Data Parsers (MBOX, EML, Keep, Meta, VCF, ICS, Activity, Chrome, Bookmark)

        // Mails monatsweise buendeln, damit ein grosses Postfach nicht als 100.000+ winzige Dateien endet
        private static int ImportMboxStream(Stream stream, string vaultDir, Dictionary<string, object> cfg, Dictionary<string, bool> seenHashes, string sourceName)
        {
            // Mails are grouped per yyyy-MM month into StringBuilders; monthParts counts files
            // already flushed per month so chunks get increasing part numbers.
            Dictionary<string, StringBuilder> monthBuckets = new Dictionary<string, StringBuilder>();
            Dictionary<string, int> monthParts = new Dictionary<string, int>();

            int mailCount = 0;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 65536))
            {
                List<string> rawLines = new List<string>();
                int bytesSoFar = 0;
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    if (_cancelRequested) break;
                    // An mbox line starting with "From " begins the next message, so the collected
                    // lines form one complete mail at that point.
                    if (line.StartsWith("From ") && rawLines.Count > 0)
                    {
                        if (ProcessSingleRawMail(rawLines, vaultDir, cfg, seenHashes, sourceName, monthBuckets, monthParts)) mailCount++;
                        rawLines.Clear();
                        bytesSoFar = 0;
                    }
                    // Harter Cap auf 256KB pro E-Mail verhindert OOM bei riesigen MIME-Dateien
                    if (bytesSoFar < 256 * 1024)
                    {
                        // Lines past the cap are dropped, but reading goes on so the next "From "
                        // separator is still found. The count is characters plus 2 per line, not
                        // bytes.
                        rawLines.Add(line);
                        bytesSoFar += line.Length + 2;
                    }
                }
                // The last mail has no following separator and is processed here, unless cancel
                // stopped the loop.
                if (!_cancelRequested && rawLines.Count > 0)
                {
                    if (ProcessSingleRawMail(rawLines, vaultDir, cfg, seenHashes, sourceName, monthBuckets, monthParts)) mailCount++;
                }
            }

            // All month buckets written regardless of cancellation — no data loss
            FlushMailMonthBuckets(vaultDir, sourceName, monthBuckets, monthParts);
            // Returns the number of mails written, excluding duplicates, diary, spam, trash and
            // empty-body mails.
            return mailCount;
        }

        /// <summary>
        /// Reads one .eml (first ~256K characters), parses it like a single mbox message and writes
        /// it into its month file.
        /// </summary>
        private static int ImportSingleEmlStream(Stream stream, string vaultDir, Dictionary<string, object> cfg, string sourceName)
        {
            List<string> rawLines = new List<string>();
            int bytesSoFar2 = 0;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 32768))
            {
                string line;
                while ((line = reader.ReadLine()) != null && bytesSoFar2 < 256 * 1024)
                {
                    rawLines.Add(line);
                    bytesSoFar2 += line.Length + 2;
                }
            }
            Dictionary<string, StringBuilder> monthBuckets = new Dictionary<string, StringBuilder>();
            Dictionary<string, int> monthParts = new Dictionary<string, int>();
            // A fresh hash set means the .eml path has no Message-ID dedupe across runs; only the
            // file-level hash in RunImportCore prevents a second import.
            Dictionary<string, bool> hashes = new Dictionary<string, bool>();
            bool ok = ProcessSingleRawMail(rawLines, vaultDir, cfg, hashes, sourceName, monthBuckets, monthParts);
            // New part numbers start at 1 here, so several .eml files of the same month append to
            // one "-01_Mails.md" file.
            FlushMailMonthBuckets(vaultDir, sourceName, monthBuckets, monthParts);
            return ok ? 1 : 0;
        }

        /// <summary>
        /// Parses headers, applies diary, spam and duplicate gates, extracts and scrubs the body,
        /// and appends one section to the mail's month bucket. It flushes the bucket to disk once
        /// it grows past 200,000 characters. Returns true only when the mail was added.
        /// </summary>
        private static bool ProcessSingleRawMail(List<string> rawLines, string vaultDir, Dictionary<string, object> cfg,
            Dictionary<string, bool> seenHashes, string sourceName, Dictionary<string, StringBuilder> monthBuckets, Dictionary<string, int> monthParts)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int bodyStartIdx = 0;
            // An mbox separator line is skipped so the first real header is parsed as a header.
            if (rawLines.Count > 0 && rawLines[0].StartsWith("From ")) bodyStartIdx = 1;
            string lastHdrKey = "";
            for (; bodyStartIdx < rawLines.Count; bodyStartIdx++)
            {
                string hLine = rawLines[bodyStartIdx];
                // The first empty line ends the headers; the index then points at the first body
                // line.
                if (hLine.Length == 0) { bodyStartIdx++; break; }
                // Folded header lines, starting with space or tab, are joined to the previous
                // header with one space.
                if ((hLine[0] == ' ' || hLine[0] == '\t') && lastHdrKey.Length > 0) { headers[lastHdrKey] = headers[lastHdrKey] + " " + hLine.Trim(); continue; }
                int colon = hLine.IndexOf(':');
                // Only the first occurrence of a header is kept, so with several Received or Date
                // lines the earliest one in the file wins.
                if (colon > 0) { lastHdrKey = hLine.Substring(0, colon).Trim(); string val = hLine.Substring(colon + 1).Trim(); if (!headers.ContainsKey(lastHdrKey)) headers[lastHdrKey] = val; }
            }

            string gLabels = DecodeMimeHeader(GetHdr(headers, "X-Gmail-Labels"));
            string subject = DecodeMimeHeader(GetHdr(headers, "Subject"));
            if (subject.Length == 0) subject = "(Ohne Betreff)";
            // Diary gate on Gmail labels and subject; such mails count as skipped diary items and
            // are never stored.
            if (IsDiaryNameOrLabel(gLabels) || IsDiaryNameOrLabel(subject)) { _skippedDiary++; return false; }

            string lowerLbl = gLabels.ToLowerInvariant();
            // Mails labelled spam, trash or Papierkorb are dropped without counting.
            if (lowerLbl.Contains("spam") || lowerLbl.Contains("trash") || lowerLbl.Contains("papierkorb")) return false;

            string msgIdHdr = GetHdr(headers, "Message-ID");
            string from = DecodeMimeHeader(GetHdr(headers, "From"));
            string to = DecodeMimeHeader(GetHdr(headers, "To"));
            string dateStr = GetHdr(headers, "Date");
            DateTime mailDate = ParseMailDate(dateStr);

            // Key is the Message-ID, or date|from|subject when it is missing, so the same mail in
            // a later export is recognised as a duplicate.
            string hashKey = "mail:" + ComputeStringSha256(msgIdHdr.Length > 0 ? msgIdHdr : (dateStr + "|" + from + "|" + subject));
            if (seenHashes.ContainsKey(hashKey)) { _skippedDuplicates++; return false; }

            string bodyText = ExtractMimeBodyText(headers, rawLines, bodyStartIdx);
            if (bodyText.Trim().Length == 0) return false;
            // Bodies are cut at 6000 characters with an ellipsis to keep month files readable.
            if (bodyText.Length > 6000) bodyText = bodyText.Substring(0, 6000) + " …";

            string safeSubject = ScrubImportText(subject, cfg, ref _redactedItems);
            string safeFrom = ScrubImportText(from, cfg, ref _redactedItems);
            string safeTo = ScrubImportText(to, cfg, ref _redactedItems);
            string safeBody = ScrubImportText(bodyText.Trim(), cfg, ref _redactedItems);

            string ym = mailDate.ToString("yyyy-MM");
            StringBuilder bucketSb;
            // A new month bucket starts with a heading and the source line; FlushMailMonthBuckets
            // later writes only buckets that grew beyond that.
            if (!monthBuckets.TryGetValue(ym, out bucketSb)) { bucketSb = new StringBuilder(); bucketSb.Append("# E-Mails ").Append(ym).Append("\r\n"); bucketSb.Append("- **Quelle:** ").Append(sourceName).Append("\r\n\r\n"); monthBuckets[ym] = bucketSb; }
            bucketSb.Append("## ").Append(mailDate.ToString("yyyy-MM-dd HH:mm")).Append(" – ").Append(safeSubject).Append("\r\n");
            if (safeFrom.Length > 0) bucketSb.Append("- **Von:** ").Append(safeFrom).Append("\r\n");
            if (safeTo.Length > 0) bucketSb.Append("- **An:** ").Append(safeTo).Append("\r\n");
            bucketSb.Append("\r\n").Append(safeBody).Append("\r\n\r\n");

            // Marked as seen only after the mail is in the bucket, so a mail whose body turned out
            // empty can be imported in a later run.
            seenHashes[hashKey] = true;
            // When a month passes 200,000 characters it is written as a part and the bucket
            // restarts with a continuation heading, so one busy month becomes several mid-sized
            // files.
            if (bucketSb.Length > 200000) // 200 KB Chunking (kleinere Wissensdateien = bessere Suchtreffer)
            {
                FlushSingleMonthBucket(vaultDir, sourceName, ym, bucketSb, monthParts);
                bucketSb.Length = 0;
                bucketSb.Append("# E-Mails ").Append(ym).Append(" (Fortsetzung)\r\n\r\n");
            }
            return true;
        }

        /// <summary>
        /// Writes the remaining month buckets after parsing, including after a cancel, so mails
        /// already read are not lost.
        /// </summary>
        private static void FlushMailMonthBuckets(string vaultDir, string sourceName, Dictionary<string, StringBuilder> buckets, Dictionary<string, int> parts)
        {
            foreach (KeyValuePair<string, StringBuilder> kvp in buckets)
            {
                // 80 characters is above the header-only size, e.g. "# E-Mails yyyy-MM
                // (Fortsetzung)\r\n\r\n" is 35 characters, so buckets without a mail are not
                // written.
                if (kvp.Value.Length > 80) FlushSingleMonthBucket(vaultDir, sourceName, kvp.Key, kvp.Value, parts);
            }
        }

        /// <summary>
        /// Writes one bucket into &lt;source&gt;/&lt;year&gt;/. Part 1 is "&lt;ym&gt;-01_Mails.md"
        /// and part p is "&lt;ym&gt;-01_Mails_Teil0p.md"; an existing file is appended to, so
        /// repeated runs add to the same month file.
        /// </summary>
        private static void FlushSingleMonthBucket(string vaultDir, string sourceName, string ym, StringBuilder sb, Dictionary<string, int> parts)
        {
            // The year folder comes from the "yyyy-MM" key; a shorter key falls back to the
            // current year.
            string year = ym.Length >= 4 ? ym.Substring(0, 4) : DateTime.Now.ToString("yyyy");
            int p = 1;
            // Part numbers rise per month within one call series, e.g. first flush 1, after one
            // chunk 2, giving the "Teil02" suffix.
            if (parts.ContainsKey(ym)) p = parts[ym] + 1;
            parts[ym] = p;

            string dir = Path.Combine(Path.Combine(ImportRoot(vaultDir), sourceName), year);
            Directory.CreateDirectory(dir);
            string suffix = p == 1 ? "-01_Mails.md" : "-01_Mails_Teil" + p.ToString("00") + ".md";
            string fp = Path.Combine(dir, ym + suffix);
            // Only newly created files count toward _filesCreated; appends do not.
            if (File.Exists(fp)) File.AppendAllText(fp, "\r\n" + sb.ToString(), CoreGuard.Utf8NoBom);
            else { File.WriteAllText(fp, sb.ToString(), CoreGuard.Utf8NoBom); _filesCreated++; }
        }

        /// <summary>
        /// Returns the readable body of a mail. A single-part mail is decoded as a whole and
        /// stripped of HTML when its type is text/html. A multipart mail yields the first non-empty
        /// text/plain part, or the first HTML part when no plain part exists.
        /// </summary>
        private static string ExtractMimeBodyText(Dictionary<string, string> headers, List<string> lines, int bodyStart)
        {
            string ctype = GetHdr(headers, "Content-Type");
            string cte = GetHdr(headers, "Content-Transfer-Encoding").ToLowerInvariant();
            // The boundary parameter may be quoted or bare; the capture stops at a quote or
            // semicolon.
            var boundM = Regex.Match(ctype, @"boundary=""?([^;""]+)""?", RegexOptions.IgnoreCase);
            if (!boundM.Success)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = bodyStart; i < lines.Count; i++) sb.AppendLine(lines[i]);
                string body = DecodeTransfer(sb.ToString(), cte);
                if (ctype.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0) body = StripHtml(body);
                return body;
            }
            // Boundary lines carry two leading dashes; the closing boundary adds two more at the
            // end.
            string boundary = "--" + boundM.Groups[1].Value;
            string plainText = "", htmlText = "";
            List<string> partLines = new List<string>(); bool capturing = false;
            for (int i = bodyStart; i < lines.Count; i++)
            {
                string hLine = lines[i];
                // Each boundary line closes the part collected so far and starts a new one; text
                // before the first boundary (the preamble) is never captured.
                if (hLine.StartsWith(boundary))
                {
                    if (capturing && partLines.Count > 0)
                    {
                        string pKind;
                        string pBody = ParseSingleMimePart(partLines, out pKind);
                        if (pKind == "plain" && plainText.Length == 0 && pBody.Trim().Length > 0) plainText = pBody;
                        else if (pKind == "html" && htmlText.Length == 0 && pBody.Trim().Length > 0) htmlText = pBody;
                    }
                    partLines.Clear();
                    // The closing boundary ends the scan, so an epilogue after it is ignored.
                    if (hLine.StartsWith(boundary + "--")) break;
                    capturing = true;
                }
                else if (capturing) partLines.Add(hLine);
            }
            return plainText.Length > 0 ? plainText : htmlText;
        }

        /// <summary>
        /// Parses one MIME part's own headers and decodes its body. kind reports "plain" or "html"
        /// for text parts, and non-text parts such as attachments return "".
        /// </summary>
        private static string ParseSingleMimePart(List<string> partLines, out string kind)
        {
            kind = "other";
            Dictionary<string, string> pHdrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int idx = 0; string lastKey = "";
            for (; idx < partLines.Count; idx++)
            {
                string l = partLines[idx];
                if (l.Length == 0) { idx++; break; }
                if ((l[0] == ' ' || l[0] == '\t') && lastKey.Length > 0) { pHdrs[lastKey] = pHdrs[lastKey] + " " + l.Trim(); continue; }
                int col = l.IndexOf(':');
                // Within a part a repeated header overwrites the earlier one, unlike the top-level
                // parser, which keeps the first.
                if (col > 0) { lastKey = l.Substring(0, col).Trim(); pHdrs[lastKey] = l.Substring(col + 1).Trim(); }
            }
            string pt = GetHdr(pHdrs, "Content-Type").ToLowerInvariant();
            string pcte = GetHdr(pHdrs, "Content-Transfer-Encoding").ToLowerInvariant();
            if (pt.Contains("multipart/")) return ExtractMimeBodyText(pHdrs, partLines, idx);
            // A part without Content-Type is treated as plain text, as MIME defaults to
            // text/plain.
            if (!pt.Contains("text/plain") && !pt.Contains("text/html") && pt.Length > 0) return "";
            StringBuilder pSb = new StringBuilder();
            for (int i = idx; i < partLines.Count; i++) pSb.AppendLine(partLines[i]);
            string pRaw = DecodeTransfer(pSb.ToString(), pcte);
            if (pt.Contains("text/html")) { kind = "html"; return StripHtml(pRaw); }
            kind = "plain"; return pRaw;
        }

        // --- ICS ---
        private static int ImportIcsStream(Stream stream, string vaultDir, Dictionary<string, object> cfg, string sourceName)
        {
            // Unfolds calendar lines first: a line starting with a space or tab continues the
            // previous one, minus that first character, so long summaries arrive whole.
            List<string> unfoldedLines = new List<string>();
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8, true, 32768))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if ((line.StartsWith(" ") || line.StartsWith("\t")) && unfoldedLines.Count > 0)
                    {
                        unfoldedLines[unfoldedLines.Count - 1] = unfoldedLines[unfoldedLines.Count - 1] + line.Substring(1);
                    }
                    else unfoldedLines.Add(line);
                }
            }
            // Events are grouped per start year into one Markdown list per year.
            Dictionary<string, StringBuilder> yearBuckets = new Dictionary<string, StringBuilder>();
            bool inEvent = false; string cDtstart = "", cSummary = "", cLocation = "", cDesc = ""; int evCount = 0;
            for (int i = 0; i < unfoldedLines.Count; i++)
            {
                string line = unfoldedLines[i];
                // Each BEGIN:VEVENT clears the collected fields so values never carry over from
                // the previous event.
                if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { inEvent = true; cDtstart = ""; cSummary = ""; cLocation = ""; cDesc = ""; }
                else if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
                {
                    inEvent = false;
                    // Events without SUMMARY are dropped without counting.
                    if (cSummary.Length > 0)
                    {
                        // Diary-like summaries or descriptions skip the event and count it as
                        // diary.
                        if (IsDiaryNameOrLabel(cSummary) || IsDiaryNameOrLabel(cDesc)) { _skippedDiary++; continue; }
                        DateTime evDate = ParseIcsDate(cDtstart);
                        string year = evDate.ToString("yyyy"); StringBuilder yb; if (!yearBuckets.TryGetValue(year, out yb)) { yb = new StringBuilder(); yb.Append("# Kalender ").Append(year).Append("\r\n"); yb.Append("- **Quelle:** ").Append(sourceName).Append("\r\n\r\n"); yearBuckets[year] = yb; }
                        string safeSum = ScrubImportText(UnescapeIcs(cSummary), cfg, ref _redactedItems);
                        string safeLoc = ScrubImportText(UnescapeIcs(cLocation), cfg, ref _redactedItems);
                        string safeDesc = ScrubImportText(UnescapeIcs(cDesc), cfg, ref _redactedItems);
                        yb.Append("- **").Append(evDate.ToString("yyyy-MM-dd HH:mm")).Append(":** ").Append(safeSum);
                        if (safeLoc.Length > 0) yb.Append(" _(Ort: ").Append(safeLoc).Append(")_");
                        // Description line breaks become spaces and the text is cut at 300
                        // characters so each event stays one list line.
                        if (safeDesc.Length > 0) { string shortDesc = safeDesc.Replace("\r", " ").Replace("\n", " ").Trim(); if (shortDesc.Length > 300) shortDesc = shortDesc.Substring(0, 300) + " …"; yb.Append(" — ").Append(shortDesc); }
                        yb.Append("\r\n"); evCount++;
                    }
                }
                else if (inEvent)
                {
                    // The key is the part before the first colon, parameters included, so
                    // "DTSTART;TZID=…" still starts with DTSTART.
                    int col = line.IndexOf(':'); if (col > 0) { string k = line.Substring(0, col).ToUpperInvariant(); string v = line.Substring(col + 1).Trim();
                        if (k.StartsWith("DTSTART")) cDtstart = v; else if (k.StartsWith("SUMMARY")) cSummary = v; else if (k.StartsWith("LOCATION")) cLocation = v; else if (k.StartsWith("DESCRIPTION")) cDesc = v;
                    }
                }
            }
            // One file per year, "<year>-01-01_Kalender.md", appended to when it exists, so
            // repeated imports add to the same yearly file.
            foreach (var kvp in yearBuckets)
            {
                string yFolder = Path.Combine(Path.Combine(ImportRoot(vaultDir), sourceName), kvp.Key); Directory.CreateDirectory(yFolder);
                string yPath = Path.Combine(yFolder, kvp.Key + "-01-01_Kalender.md");
                if (File.Exists(yPath)) File.AppendAllText(yPath, "\r\n" + kvp.Value.ToString(), CoreGuard.Utf8NoBom);
                else { File.WriteAllText(yPath, kvp.Value.ToString(), CoreGuard.Utf8NoBom); _filesCreated++; }
            }
            return evCount;
        }

        // --- VCF ---
        private static int AppendVcfStream(Stream stream, Dictionary<string, object> cfg, StringBuilder outContacts)
        {
            // Appends one Markdown section per vCard with a name to the shared contacts buffer and
            // returns how many were added; cards without FN or with diary-like name or note are
            // left out.
            int count = 0;
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8, true, 32768))
            {
                bool inCard = false; string fn = "", tel = "", em = "", org = "", bday = "", note = ""; string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // BEGIN:VCARD resets all fields so one card's values never leak into the next.
                    if (line.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) { inCard = true; fn = ""; tel = ""; em = ""; org = ""; bday = ""; note = ""; }
                    else if (line.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase))
                    {
                        inCard = false;
                        if (fn.Length > 0 && !IsDiaryNameOrLabel(fn) && !IsDiaryNameOrLabel(note))
                        {
                            outContacts.Append("## ").Append(ScrubImportText(fn, cfg, ref _redactedItems)).Append("\r\n");
                            if (tel.Length > 0) outContacts.Append("- **Telefon:** ").Append(tel).Append("\r\n");
                            if (em.Length > 0) outContacts.Append("- **E-Mail:** ").Append(em).Append("\r\n");
                            if (org.Length > 0) outContacts.Append("- **Firma/Organisation:** ").Append(ScrubImportText(org, cfg, ref _redactedItems)).Append("\r\n");
                            if (bday.Length > 0) outContacts.Append("- **Geburtstag:** ").Append(bday).Append("\r\n");
                            if (note.Length > 0) outContacts.Append("- **Notiz:** ").Append(ScrubImportText(note, cfg, ref _redactedItems)).Append("\r\n");
                            outContacts.Append("\r\n"); count++;
                        }
                    }
                    else if (inCard) { int col = line.IndexOf(':'); if (col > 0) { string k = line.Substring(0, col).ToUpperInvariant(); string v = line.Substring(col + 1).Trim(); if (k.Contains("QUOTED-PRINTABLE")) v = DecodeQuotedPrintable(v);
                            // Only the first TEL and EMAIL lines are kept; ORG components
                            // separated by ";" are joined with spaces, and "\n" in notes becomes a
                            // space.
                            if (k.StartsWith("FN")) fn = v; else if (k.StartsWith("TEL") && tel.Length == 0) tel = v; else if (k.StartsWith("EMAIL") && em.Length == 0) em = v; else if (k.StartsWith("ORG")) org = v.Replace(";", " ").Trim(); else if (k.StartsWith("BDAY")) bday = v; else if (k.StartsWith("NOTE")) note = v.Replace("\\n", " ");
                        }
                    }
                }
            }
            return count;
        }

        // CSV Contacts Parser (Outlook/Google Contacts)
        private static int AppendCsvContactsStream(Stream stream, Dictionary<string, object> cfg, StringBuilder outContacts)
        {
            // Reads a contacts CSV with a header row and appends one section per row with a name,
            // plus phone and e-mail when found; returns the count.
            int count = 0;
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8, true, 32768))
            {
                string header = sr.ReadLine();
                if (string.IsNullOrEmpty(header)) return 0;

                // Semicolon is chosen only when the header has semicolons and no commas, e.g.
                // "Name;Telefon" → ';', "Name,Phone" → ','.
                char sep = (header.Contains(";") && !header.Contains(",")) ? ';' : ',';
                string[] cols = SplitCsvLine(header, sep);

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    string[] vals = SplitCsvLine(line, sep);

                    // Columns are found by lowercase header substrings, so "First Name" and
                    // "E-mail 1 - Value" are matched without knowing the exact layout.
                    string name = FindCsvCol(cols, vals, "name", "first name", "vorname", "display name");
                    string last = FindCsvCol(cols, vals, "last name", "nachname");
                    string fullName = (name + " " + last).Trim();
                    // Without a name column the first field is used as the name; rows that are
                    // still empty are skipped.
                    if (fullName.Length == 0 && vals.Length > 0) fullName = vals[0].Trim();
                    if (fullName.Length == 0) continue;

                    string email = FindCsvCol(cols, vals, "e-mail", "email");
                    string phone = FindCsvCol(cols, vals, "phone", "telefon", "mobile", "mobil");

                    outContacts.Append("## ").Append(ScrubImportText(fullName, cfg, ref _redactedItems)).Append("\r\n");
                    if (phone.Length > 0) outContacts.Append("- **Telefon:** ").Append(phone).Append("\r\n");
                    if (email.Length > 0) outContacts.Append("- **E-Mail:** ").Append(email).Append("\r\n");
                    outContacts.Append("\r\n"); count++;
                }
            }
            return count;
        }

        // --- Keep ---
        private static bool ImportKeepJson(string raw, string fileName, string vaultDir, Dictionary<string, object> cfg)
        {
            // Imports one Keep note JSON as a Markdown note with text, checklist items and edit
            // time; returns false on parse errors, diary titles or labels, or when neither text
            // nor list content exists.
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                var doc = ser.Deserialize<Dictionary<string, object>>(raw);
                if (doc == null || (!doc.ContainsKey("textContent") && !doc.ContainsKey("listContent"))) return false;
                // Untitled notes take the file name without extension as title.
                string keepTitle = Str(doc, "title"); if (keepTitle.Length == 0) keepTitle = Path.GetFileNameWithoutExtension(fileName);
                if (IsDiaryNameOrLabel(keepTitle)) { _skippedDiary++; return false; }
                // Any label whose name looks like a diary excludes the whole note.
                if (doc.ContainsKey("labels") && doc["labels"] is System.Collections.IEnumerable) foreach (object lb in (System.Collections.IEnumerable)doc["labels"]) { var lmap = lb as Dictionary<string, object>; if (lmap != null && IsDiaryNameOrLabel(Str(lmap, "name"))) { _skippedDiary++; return false; } }

                DateTime ts = DateTime.Now;
                // The edit time is in microseconds; dividing by 1000 gives milliseconds from the
                // Unix epoch, converted to local time. Bad values keep the current time.
                if (doc.ContainsKey("userEditedTimestampUsec") && doc["userEditedTimestampUsec"] != null) { try { long usec = Convert.ToInt64(doc["userEditedTimestampUsec"]); ts = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(usec / 1000).ToLocalTime(); } catch { } }

                StringBuilder md = new StringBuilder();
                string safeKeepTitle = ScrubImportText(keepTitle, cfg, ref _redactedItems);
                md.Append("# ").Append(safeKeepTitle).Append("\r\n"); md.Append("- **Quelle:** Google Keep\r\n"); md.Append("- **Datum:** ").Append(ts.ToString("yyyy-MM-dd HH:mm")).Append("\r\n\r\n");
                string txtContent = Str(doc, "textContent"); if (txtContent.Length > 0) md.Append(ScrubImportText(txtContent, cfg, ref _redactedItems)).Append("\r\n");
                var listContent = doc.ContainsKey("listContent") ? doc["listContent"] as System.Collections.IEnumerable : null;
                // Checked items become "- [x]", the rest "- [ ]", matching Markdown task lists.
                if (listContent != null && !(listContent is string)) foreach (object li in listContent) { var lmap = li as Dictionary<string, object>; if (lmap != null) { bool chk = lmap.ContainsKey("isChecked") && Convert.ToBoolean(lmap["isChecked"]); md.Append(chk ? "- [x] " : "- [ ] ").Append(ScrubImportText(Str(lmap, "text"), cfg, ref _redactedItems)).Append("\r\n"); } }

                WriteMarkdownToVault(vaultDir, "Google_Keep", ts, safeKeepTitle, md.ToString());
                return true;
            }
            catch { return false; }
        }

        // --- JSON Activity (my_activity.json, payload.json) ---
        private static int ImportGoogleActivityJsonStream(Stream stream, string vaultDir, Dictionary<string, object> cfg, string sourceName)
        {
            // Streams activity entries object by object and groups them per yyyy-MM month. Each
            // entry becomes a list line with time and title, plus the text of any "safeHtmlItem"
            // HTML. Returns the number of entries written.
            JavaScriptSerializer jSer = new JavaScriptSerializer();
            var monthBuckets = new Dictionary<string, StringBuilder>();
            int count = 0;

            StreamTopLevelJsonObjects(stream, delegate(string objJson) {
                if (_cancelRequested) return false;
                Dictionary<string, object> item = null; try { item = jSer.Deserialize<Dictionary<string, object>>(objJson); } catch { item = null; }
                if (item == null) return true;
                // Entries without a title or with a diary-like title are skipped without counting.
                string title = Str(item, "title"); if (title.Length == 0 || IsDiaryNameOrLabel(title)) return true;
                DateTime ts = ParseIsoOrFallback(Str(item, "time"), DateTime.Now);
                string ym = ts.ToString("yyyy-MM");
                // The month heading uses the source name with underscores turned into spaces.
                StringBuilder sb; if (!monthBuckets.TryGetValue(ym, out sb)) { sb = new StringBuilder(); sb.Append("# ").Append(sourceName.Replace("_", " ")).Append(" ").Append(ym).Append("\r\n\r\n"); monthBuckets[ym] = sb; }
                sb.Append("- **").Append(ts.ToString("yyyy-MM-dd HH:mm")).Append(":** ").Append(ScrubImportText(title, cfg, ref _redactedItems));
                if (item.ContainsKey("safeHtmlItem") && item["safeHtmlItem"] is System.Collections.IEnumerable) {
                    foreach (object shObj in (System.Collections.IEnumerable)item["safeHtmlItem"]) { var shMap = shObj as Dictionary<string, object>; if (shMap != null && Str(shMap, "html").Length > 0) { string shTxt = StripHtml(Str(shMap, "html")).Trim(); if (shTxt.Length > 0) sb.Append("\r\n  ").Append(ScrubImportText(shTxt, cfg, ref _redactedItems)); } }
                }
                sb.Append("\r\n"); count++;
                return true;
            });

            // Month files are written with WriteAllText, so an existing file for that month and
            // source is replaced by this run's entries, unlike the appending mail and calendar
            // writers.
            foreach (var kvp in monthBuckets)
            {
                string year = kvp.Key.Substring(0, 4);
                string folder = Path.Combine(Path.Combine(ImportRoot(vaultDir), sourceName), year); Directory.CreateDirectory(folder);
                string fpath = Path.Combine(folder, kvp.Key + "-01_" + sourceName + ".md");
                File.WriteAllText(fpath, kvp.Value.ToString(), CoreGuard.Utf8NoBom); _filesCreated++;
            }
            return count;
        }

        private static int ImportActivityHtmlStream(Stream stream, string vaultDir, Dictionary<string, object> cfg, string sourceName)
        {
            // Limit am Lesen begrenzen (nicht erst nach dem Auslesen, um OOM zu vermeiden)
            string raw = ReadStreamTextLimited(stream, 16 * 1024 * 1024);
            // The page is reduced to plain text; under 20 visible characters it counts as empty
            // and nothing is written.
            string txt = StripHtml(raw);
            if (txt.Trim().Length < 20) return 0;
            // Text over 150,000 characters is cut so one large history page stays a single
            // readable note.
            if (txt.Length > 150000) txt = txt.Substring(0, 150000) + "\r\n…";

            DateTime now = DateTime.Now;
            StringBuilder md = new StringBuilder();
            md.Append("# ").Append(sourceName.Replace("_", " ")).Append("\r\n"); md.Append("- **Quelle:** ").Append(sourceName).Append("\r\n\r\n"); md.Append(ScrubImportText(txt.Trim(), cfg, ref _redactedItems)).Append("\r\n");
            // Dated now and titled by the source name; repeated imports on the same day get
            // numbered file names from WriteMarkdownToVault.
            WriteMarkdownToVault(vaultDir, sourceName, now, sourceName, md.ToString());
            return 1;
        }

        /// <summary>
        /// Turns anchor tags of a bookmarks HTML export into a Markdown link list, skipping
        /// diary-like titles; returns false when no link is found.
        /// </summary>
        private static bool ImportBookmarksHtml(Stream stream, string vaultDir, Dictionary<string, object> cfg)
        {
            string raw = ReadStreamTextLimited(stream, 16 * 1024 * 1024);
            // Matches only anchors whose HREF is quoted and whose text has no nested tags.
            var aMatches = Regex.Matches(raw, @"<A\s+[^>]*HREF=""([^""]+)""[^>]*>([^<]+)</A>", RegexOptions.IgnoreCase);
            if (aMatches.Count == 0) return false;
            StringBuilder sb = new StringBuilder(); sb.Append("# Chrome Lesezeichen (").Append(aMatches.Count).Append(")\r\n"); sb.Append("- **Quelle:** Google Chrome\r\n\r\n");
            // The heading shows the total number of links, but at most the first 1500 are written.
            int max = Math.Min(aMatches.Count, 1500);
            for (int i = 0; i < max; i++) { string url = aMatches[i].Groups[1].Value; string title = System.Net.WebUtility.HtmlDecode(aMatches[i].Groups[2].Value).Trim(); if (!IsDiaryNameOrLabel(title)) sb.Append("- [").Append(ScrubImportText(title, cfg, ref _redactedItems)).Append("](").Append(url).Append(")\r\n"); }
            WriteMarkdownToVault(vaultDir, "Google_Chrome", DateTime.Now, "Lesezeichen", sb.ToString());
            return true;
        }

        private static int ImportChromeHistoryJson(Stream stream, string vaultDir, Dictionary<string, object> cfg)
        {
            // Reads at most 24 MiB; a cut-off document fails to parse and the method returns 0.
            string raw = ReadStreamTextLimited(stream, 24 * 1024 * 1024);
            try
            {
                JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                var doc = s.Deserialize<Dictionary<string, object>>(raw);
                var histArr = doc != null && doc.ContainsKey("Browser History") ? doc["Browser History"] as System.Collections.IEnumerable : null;
                if (histArr == null) return 0;
                StringBuilder sb = new StringBuilder(); sb.Append("# Chrome Verlauf\r\n- **Quelle:** Google Chrome\r\n\r\n"); int cnt = 0;
                foreach (object itm in histArr)
                {
                    // Stops after 1000 titled entries; untitled ones do not count toward the
                    // limit.
                    if (cnt >= 1000) break;
                    var hmap = itm as Dictionary<string, object>;
                    if (hmap != null)
                    {
                        string ht = Str(hmap, "title");
                        string hu = Str(hmap, "url");
                        if (ht.Length > 0 && !IsDiaryNameOrLabel(ht))
                        {
                            sb.Append("- ").Append(ScrubImportText(ht, cfg, ref _redactedItems)).Append(" (").Append(hu).Append(")\r\n");
                            cnt++;
                        }
                    }
                }
                if (cnt > 0) { WriteMarkdownToVault(vaultDir, "Google_Chrome", DateTime.Now, "Chrome_Verlauf", sb.ToString()); }
                return cnt;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Imports one Meta message file as a chat note with participants and time-ordered
        /// messages; returns false on parse errors, diary titles or files without messages with
        /// text.
        /// </summary>
        private static bool ImportMetaMessagesJson(string raw, string relPath, string vaultDir, Dictionary<string, object> cfg, string sourceName)
        {
            try
            {
                JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                var msgFile = s.Deserialize<Dictionary<string, object>>(raw);
                if (msgFile == null || !msgFile.ContainsKey("messages")) return false;

                // Title and names go through the mojibake repair before any check or scrub, so
                // diary detection sees the real characters.
                string chatTitle = FixMetaMojibake(Str(msgFile, "title")); if (chatTitle.Length == 0) chatTitle = Path.GetFileNameWithoutExtension(relPath);
                if (IsDiaryNameOrLabel(chatTitle)) { _skippedDiary++; return false; }

                List<string> participants = new List<string>();
                if (msgFile.ContainsKey("participants") && msgFile["participants"] is System.Collections.IEnumerable) foreach (object pObj in (System.Collections.IEnumerable)msgFile["participants"]) { var pm = pObj as Dictionary<string, object>; if (pm != null) { string pn = FixMetaMojibake(Str(pm, "name")); if (pn.Length > 0 && !participants.Contains(pn)) participants.Add(pn); } }

                var msgsArr = msgFile["messages"] as System.Collections.IEnumerable;
                List<object[]> pMsgs = new List<object[]>();
                foreach (object mObj in msgsArr)
                {
                    var mm = mObj as Dictionary<string, object>;
                    if (mm == null) continue;
                    string content = FixMetaMojibake(Str(mm, "content")).Trim(); if (content.Length == 0) continue;
                    string sender = FixMetaMojibake(Str(mm, "sender_name"));
                    // A missing or unreadable timestamp becomes 0, which sorts the message first
                    // and dates it with the chat start.
                    long tms = 0; try { if (mm.ContainsKey("timestamp_ms")) tms = Convert.ToInt64(mm["timestamp_ms"]); } catch { }
                    pMsgs.Add(new object[] { tms, sender, content });
                }
                if (pMsgs.Count == 0) return false;
                // Exports list messages newest first; sorting by milliseconds puts them in reading
                // order.
                pMsgs.Sort(delegate(object[] a, object[] b) { return ((long)a[0]).CompareTo((long)b[0]); });

                // The chat date is the earliest non-zero timestamp at index 0, or now when that
                // one is 0.
                DateTime chatStart = (long)pMsgs[0][0] > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)pMsgs[0][0]).ToLocalTime() : DateTime.Now;

                StringBuilder md = new StringBuilder();
                string safeMetaTitle = ScrubImportText(chatTitle, cfg, ref _redactedItems);
                md.Append("# ").Append(safeMetaTitle).Append("\r\n"); md.Append("- **Quelle:** ").Append(sourceName).Append("\r\n"); md.Append("- **Datum:** ").Append(chatStart.ToString("yyyy-MM-dd HH:mm")).Append("\r\n");
                if (participants.Count > 0) md.Append("- **Teilnehmer:** ").Append(ScrubImportText(string.Join(", ", participants.ToArray()), cfg, ref _redactedItems)).Append("\r\n");
                md.Append("\r\n");
                // Each message line carries its own local time, falling back to the chat start
                // when its timestamp is 0.
                for (int i = 0; i < pMsgs.Count; i++) { DateTime mt = (long)pMsgs[i][0] > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)pMsgs[i][0]).ToLocalTime() : chatStart; md.Append("**[").Append(mt.ToString("yyyy-MM-dd HH:mm")).Append("] ").Append(ScrubImportText((string)pMsgs[i][1], cfg, ref _redactedItems)).Append(":** ").Append(ScrubImportText((string)pMsgs[i][2], cfg, ref _redactedItems)).Append("\r\n\r\n"); }

                WriteMarkdownToVault(vaultDir, sourceName, chatStart, safeMetaTitle, md.ToString());
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads a .txt or .md file and decides whether it is a WhatsApp chat export. A chat
        /// becomes a formatted chat note, anything else a plain note (Drive or Notizen). Returns
        /// the source name used, or "" when nothing was written.
        /// </summary>
        private static string ImportTxtOrWhatsAppStream(string relPath, Stream stream, string vaultDir, Dictionary<string, object> cfg)
        {
            string baseName = Path.GetFileNameWithoutExtension(relPath);
            // Diary-like file names are skipped before any byte is read.
            if (IsDiaryNameOrLabel(baseName)) { _skippedDiary++; return ""; }

            List<string> headLines = new List<string>();
            List<string> allLines = new List<string>();
            int charsSoFar = 0;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 32768))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The first 15 non-empty lines are kept separately for format detection, even
                    // when the content cap below has been reached.
                    if (headLines.Count < 15 && line.Trim().Length > 0) headLines.Add(line);
                    // Content stops being kept after about 2,000,000 characters, counted as line
                    // length plus 2, but reading goes on to the end of the stream.
                    if (charsSoFar < 2000000)
                    {
                        allLines.Add(line);
                        charsSoFar += line.Length + 2;
                    }
                }
            }
            if (allLines.Count == 0) return "";

            int waHits = 0;
            // Two or more header lines in chat format, or a file named like a WhatsApp export,
            // mark the file as a chat; one match alone is not enough.
            for (int i = 0; i < headLines.Count; i++) { if (RxWaLine.IsMatch(headLines[i])) waHits++; }

            bool isWhatsApp = waHits >= 2 || baseName.ToLowerInvariant().Contains("whatsapp") || baseName.Equals("_chat", StringComparison.OrdinalIgnoreCase);
            if (!isWhatsApp)
            {
                string lowerRel = relPath.ToLowerInvariant();
                bool isDrive = lowerRel.Contains("\\drive\\") || lowerRel.StartsWith("drive\\");
                // Text under a Drive folder is stored as Google_Drive, everything else as Notizen.
                string noteSource = isDrive ? "Google_Drive" : "Notizen";
                _currentSource = noteSource;
                StringBuilder note = new StringBuilder();
                string safeNoteTitle = ScrubImportText(baseName, cfg, ref _redactedItems);
                note.Append("# ").Append(safeNoteTitle).Append("\r\n- **Quelle:** ").Append(isDrive ? "Google Drive" : "Text-Import").Append("\r\n- **Datum:** ").Append(DateTime.Now.ToString("yyyy-MM-dd")).Append("\r\n\r\n");
                note.Append(ScrubImportText(string.Join("\r\n", allLines.ToArray()), cfg, ref _redactedItems)).Append("\r\n");
                WriteMarkdownToVault(vaultDir, noteSource, DateTime.Now, safeNoteTitle, note.ToString());
                return noteSource;
            }

            _currentSource = "WhatsApp";
            List<string> participants = new List<string>();
            DateTime chatDate = DateTime.MinValue;
            StringBuilder body = new StringBuilder();
            int msgCount = 0;
            for (int li = 0; li < allLines.Count; li++)
            {
                string line = allLines[li];
                Match wm = RxWaLine.Match(line);
                if (wm.Success)
                {
                    string dPart = wm.Groups[1].Value;
                    string tPart = wm.Groups[2].Value;
                    string sender = wm.Groups[3].Value.Trim();
                    string text = wm.Groups[4].Value.Trim();
                    // The export's encryption notice in German or English is dropped and does not
                    // count as a message.
                    if (text.Contains("Ende-zu-Ende-verschlüsselt") || text.Contains("end-to-end encrypted")) continue;
                    // The chat date comes from the first real message line.
                    if (chatDate == DateTime.MinValue) chatDate = ParseWhatsAppDate(dPart, tPart);
                    // Sender names up to 50 characters are listed once each as participants.
                    if (sender.Length > 0 && sender.Length <= 50 && !participants.Contains(sender)) participants.Add(sender);
                    body.Append("**[").Append(dPart).Append(" ").Append(tPart).Append("] ").Append(ScrubImportText(sender, cfg, ref _redactedItems)).Append(":** ").Append(ScrubImportText(text, cfg, ref _redactedItems)).Append("\r\n");
                    msgCount++;
                }
                else if (msgCount > 0 && line.Trim().Length > 0)
                {
                    // Lines without the timestamp prefix continue the previous message; lines
                    // before the first message are dropped.
                    body.Append(ScrubImportText(line, cfg, ref _redactedItems)).Append("\r\n");
                }
            }
            if (msgCount == 0) return "";
            if (chatDate == DateTime.MinValue) chatDate = DateTime.Now;

            // Export prefixes in German and English are removed from the file name to get the chat
            // partner as title.
            string chatTitle = ScrubImportText(baseName.Replace("WhatsApp-Chat mit ", "").Replace("WhatsApp Chat with ", "").Trim(), cfg, ref _redactedItems);
            // A generic "_chat" or empty title is replaced by the participant names joined with
            // underscores, or a fixed fallback.
            if (chatTitle.Length == 0 || chatTitle == "_chat") chatTitle = participants.Count > 0 ? string.Join("_", participants.ToArray()) : "WhatsApp_Chat";

            StringBuilder md = new StringBuilder();
            md.Append("# WhatsApp: ").Append(chatTitle).Append("\r\n");
            md.Append("- **Quelle:** WhatsApp\r\n");
            md.Append("- **Datum:** ").Append(chatDate.ToString("yyyy-MM-dd")).Append("\r\n");
            if (participants.Count > 0) md.Append("- **Teilnehmer:** ").Append(ScrubImportText(string.Join(", ", participants.ToArray()), cfg, ref _redactedItems)).Append("\r\n");
            md.Append("\r\n").Append(body.ToString());
            WriteMarkdownToVault(vaultDir, "WhatsApp", chatDate, chatTitle, md.ToString());
            return "WhatsApp";
        }

        #endregion

        #region Profil-Vorschlaege (lokale KI)

        /// <summary>
        /// Claims the profile flag under the same lock as the import and runs the scan on the
        /// thread pool; returns false when an import or scan is already active.
        /// </summary>
        public static bool StartProfileScanAsync(string vaultDir, Dictionary<string, object> cfg)
        {
            lock (_sync)
            {
                if (_running || _profileRunning) return false;
                _profileRunning = true;
                _cancelRequested = false;
            }

            ThreadPool.QueueUserWorkItem(delegate {
                // The error text is discarded here; the scan stores its user-facing message in the
                // summaries instead.
                try { string err; BuildProfileProposalsSync(vaultDir, cfg, out err); }
                finally { lock (_sync) { _profileRunning = false; } }
            });

            return true;
        }

        /// <summary>
        /// Sends each not yet scanned Markdown note of the import root to the local model, keeps
        /// grounded and plausible facts as new open proposals, and merges them into the proposal
        /// file. Returns the number of new proposals; errorMsg explains an early stop.
        /// </summary>
        public static int BuildProfileProposalsSync(string vaultDir, Dictionary<string, object> cfg, out string errorMsg)
        {
            errorMsg = "";
            if (string.IsNullOrEmpty(vaultDir)) { errorMsg = "Kein Datentresor."; return 0; }

            // The same pause file as the import stops the scan before any model is contacted.
            string pauseFlag = Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag");
            if (File.Exists(pauseFlag))
            {
                errorMsg = Lang.T("Spirit Pause is active.", "Spirit Pause ist aktiv.");
                return 0;
            }

            string endpoint = "";
            string model = "";
            if (!ResolveStrictlyLocalAi(cfg, out endpoint, out model))
            {
                errorMsg = Lang.T("For profile suggestions, the local brain on your computer must be running so nothing leaves your computer.",
                                  "Für Profil-Vorschläge muss das lokale Gehirn auf deinem Computer laufen, damit garantiert nichts deinen Computer verlässt.");
                _lastSummaryDe = errorMsg;
                _lastSummaryEn = errorMsg;
                return 0;
            }

            string root = ImportRoot(vaultDir);
            string inbox = InboxDir(vaultDir);
            string[] mdFiles;
            // Every .md below the import root is a candidate, including notes written by earlier
            // imports.
            try { mdFiles = Directory.GetFiles(root, "*.md", SearchOption.AllDirectories); }
            catch { mdFiles = new string[0]; }
            Array.Sort(mdFiles, StringComparer.OrdinalIgnoreCase);

            Dictionary<string, bool> seenHashes;
            Dictionary<string, bool> profSeen;
            LoadState(vaultDir, out seenHashes, out profSeen);

            // IDs already in the file are loaded so that the same fact from another note is not
            // proposed twice.
            List<BrainProfileProposal> allProposals = ReadAllProposals(vaultDir);
            Dictionary<string, bool> knownIds = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < allProposals.Count; i++) knownIds[allProposals[i].Id] = true;

            int added = 0;
            List<BrainProfileProposal> newProposals = new List<BrainProfileProposal>();
            // The scan reuses the import's progress fields, so GetStatus shows its progress the
            // same way.
            _done = 0;
            _total = Math.Max(1, mdFiles.Length);
            for (int fi = 0; fi < mdFiles.Length; fi++)
            {
                if (_cancelRequested) break;
                string path = mdFiles[fi];
                _done = fi + 1;
                // Inbox files and diary-like paths are never sent to the model.
                if (path.StartsWith(inbox, StringComparison.OrdinalIgnoreCase) || IsDiaryNameOrLabel(path)) continue;

                string fileHash = ComputeFileSha256(path);
                // Files whose content hash was scanned before are skipped, so only new or changed
                // notes cost a model call.
                if (fileHash.Length > 0 && profSeen.ContainsKey(fileHash)) continue;

                string text = "";
                try { text = File.ReadAllText(path, Encoding.UTF8); }
                catch { continue; }
                if (text.Trim().Length < 30) continue;

                // SpiritCharakter.EigeneZeilen filters the text; if under 30 characters remain,
                // the file is marked as scanned and skipped.
                text = SpiritCharakter.EigeneZeilen(text);
                if (text.Trim().Length < 30)
                {
                    if (fileHash.Length > 0) profSeen[fileHash] = true;
                    continue;
                }

                // Only the first 2800 characters are sent, keeping each request small enough for
                // the 45-second timeout.
                string slice = text.Length > 2800 ? text.Substring(0, 2800) : text;
                string relSource = path.StartsWith(vaultDir, StringComparison.OrdinalIgnoreCase)
                    ? path.Substring(vaultDir.Length).TrimStart('\\', '/').Replace('\\', '/')
                    : Path.GetFileName(path);
                // The first 20xx-MM-DD date in the text is used as the fact date, else the file's
                // last write day.
                string date = ExtractDateFromMd(slice, File.GetLastWriteTime(path));
                string answer = QueryStrictlyLocalAi(endpoint, model, slice);

                if (!string.IsNullOrEmpty(answer))
                {
                    string[] answerLines = answer.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int li = 0; li < answerLines.Length; li++)
                    {
                        // Leading list markers are removed so "- Arbeit | …" and "Arbeit | …"
                        // parse the same.
                        string ln = answerLines[li].Trim().TrimStart('-', '*', ' ');
                        // Short lines and any line containing KEINE (the prompt's "no facts"
                        // answer) are ignored.
                        if (ln.Length < 8 || ln.IndexOf("KEINE", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        string[] parts = ln.Split('|');
                        if (parts.Length < 2) continue;

                        // Expected form "category | fact | evidence"; without an evidence part,
                        // the fact itself is used for the grounding check.
                        string category = NormalizeCategory(parts[0].Trim());
                        string fact = parts[1].Trim().Trim('"', '„', '“');
                        string evidence = parts.Length >= 3 ? parts[2].Trim() : fact;
                        int redacted = 0;
                        fact = ScrubImportText(fact, cfg, ref redacted);
                        // Facts must be 8 to 220 characters and contain a space, which removes
                        // single words and overlong answers.
                        if (fact.Length < 8 || fact.Length > 220 || !fact.Contains(" ")) continue;
                        // A fact that needed redaction is dropped entirely rather than stored with
                        // a marker.
                        if (fact.Contains("[geschützt]") || fact.Contains("[protected]")) continue;
                        // Facts judged nonsense by SpiritCharakter.IstUnsinnFakt, or with no word
                        // found in the note, are discarded.
                        if (SpiritCharakter.IstUnsinnFakt(fact) || !IsFactGroundedInSource(fact + " " + evidence, text)) continue;

                        // The ID is "pf_" plus the first 10 hex digits of SHA-256 over
                        // "category|lowercased fact", so the same fact under the same category
                        // always gets the same ID.
                        string id = "pf_" + ComputeStringSha256(category + "|" + fact.ToLowerInvariant()).Substring(0, 10);
                        if (knownIds.ContainsKey(id)) continue;
                        knownIds[id] = true;

                        BrainProfileProposal proposal = new BrainProfileProposal();
                        proposal.Id = id;
                        proposal.State = "open";
                        proposal.Category = category;
                        proposal.Fact = fact;
                        proposal.Source = relSource;
                        proposal.Date = date;
                        newProposals.Add(proposal);
                        added++;
                    }
                }

                // The file is marked as scanned whether or not the model answered, and state is
                // saved per file so a canceled scan resumes.
                if (fileHash.Length > 0) profSeen[fileHash] = true;
                SaveState(vaultDir, seenHashes, profSeen);
                Thread.Sleep(10);
            }

            // The proposal file is re-read under the lock and only unknown IDs are appended, so
            // accept or reject decisions made while the scan ran are kept.
            lock (_sync)
            {
                // The file is read again so that decisions made during the scan are kept.
                List<BrainProfileProposal> current = ReadAllProposals(vaultDir);
                Dictionary<string, bool> currentIds = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < current.Count; i++) currentIds[current[i].Id] = true;
                for (int i = 0; i < newProposals.Count; i++)
                {
                    if (!currentIds.ContainsKey(newProposals[i].Id)) current.Add(newProposals[i]);
                }
                WriteAllProposals(vaultDir, current);
                allProposals = current;
            }
            // The summary reports all open proposals in the file, not only those added by this
            // scan.
            int openCount = 0;
            for (int i = 0; i < allProposals.Count; i++) { if (allProposals[i].State == "open") openCount++; }

            _lastSummaryDe = "Profil-Prüfung fertig: " + openCount + " offene Vorschläge zur Bestätigung bereit (nichts wurde automatisch übernommen).";
            _lastSummaryEn = "Profile check finished: " + openCount + " open suggestions ready for your review (nothing was saved automatically).";
            CoreGuard.AuditLog(vaultDir, "GRUEN", "brain_profil_scan", "Lokale Profil-Vorschlaege aktualisiert: Neu=" + added + " | Offen=" + openCount);
            return added;
        }

        // Nur ein lokal laufendes Modell (LM Studio oder Ollama) wird verwendet
        private static bool ResolveStrictlyLocalAi(Dictionary<string, object> cfg, out string endpoint, out string model)
        {
            // Looks for a chat model on two fixed local ports: first 1234 with an OpenAI-style
            // model list, then 11434 with a tag list. The first model whose name does not contain
            // "embed" is chosen. Each probe has a 2-second timeout, and errors fall through to the
            // next one.
            endpoint = "";
            model = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:1234/v1/models");
                req.Timeout = 2000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    ArrayList data = doc != null && doc.ContainsKey("data") ? doc["data"] as ArrayList : null;
                    if (data != null)
                    {
                        foreach (object o in data)
                        {
                            var m = o as Dictionary<string, object>;
                            string id = m != null && m.ContainsKey("id") && m["id"] != null ? m["id"].ToString() : "";
                            // Embedding models cannot answer chat requests, so names containing
                            // "embed" are passed over.
                            if (id.Length > 0 && !id.Contains("embed"))
                            {
                                endpoint = "http://127.0.0.1:1234/v1/chat/completions";
                                model = id;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:11434/api/tags");
                req.Timeout = 2000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    ArrayList models = doc != null && doc.ContainsKey("models") ? doc["models"] as ArrayList : null;
                    if (models != null)
                    {
                        foreach (object o in models)
                        {
                            var m = o as Dictionary<string, object>;
                            string name = m != null && m.ContainsKey("name") && m["name"] != null ? m["name"].ToString() : "";
                            if (name.Length > 0 && !name.Contains("embed"))
                            {
                                // The 11434 server gets its own chat path; QueryStrictlyLocalAi
                                // picks the payload shape from this port.
                                endpoint = "http://127.0.0.1:11434/api/chat";
                                model = name;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Posts one note slice with the extraction prompt to the chosen local endpoint and returns
        /// the model's raw text answer, or "" on any failure or non-loopback host.
        /// </summary>
        private static string QueryStrictlyLocalAi(string endpoint, string model, string docSlice)
        {
            Uri uri = new Uri(endpoint);
            if (uri.Host != "127.0.0.1") return "";

            // The prompt demands at most four lines in "KATEGORIE | sentence | literal keyword"
            // form, or just KEINE; the parser in BuildProfileProposalsSync relies on this layout.
            string systemPrompt = "Du sammelst persoenliche Fakten ueber den Besitzer aus seiner eigenen Notiz. Erfinde NICHTS. Schreibe NUR klar belegte Fakten ueber den Besitzer (maximal 4 Zeilen), genau im Format:\nKATEGORIE | ganzer Satz ueber den Besitzer | woertliches Stichwort aus seinem Text\nDer Text enthaelt nur Saetze, die der Besitzer selbst geschrieben hat. Nichts aus Geschichten oder Beispielen uebernehmen.\nErlaubte Kategorien: Name, Familie, Wohnort, Arbeit, Interessen, Termine, Vorlieben.\nNiemals Passwoerter, Codes oder Kontonummern ausgeben. Wenn kein Fakt ueber den Besitzer drin steht, antworte nur: KEINE";
            string userPrompt = "TEXTAUSSCHNITT:\n" + docSlice;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpoint);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 45000;

                // Models flagged by BrainRouter.NoSystemRole receive the instructions merged into
                // a single user message.
                bool noSystemRole = BrainRouter.NoSystemRole(model);
                object[] messages = noSystemRole
                    ? new object[] { new Dictionary<string, string> { { "role", "user" }, { "content", systemPrompt + "\n\n" + userPrompt } } }
                    : new object[] {
                        new Dictionary<string, string> { { "role", "system" }, { "content", systemPrompt } },
                        new Dictionary<string, string> { { "role", "user" }, { "content", userPrompt } }
                    };

                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["model"] = model;
                payload["messages"] = messages;
                // Port 11434 needs stream=false to return one JSON answer; the other server gets a
                // low temperature instead.
                if (endpoint.Contains(":11434")) payload["stream"] = false;
                else payload["temperature"] = 0.1;

                byte[] bytes = CoreGuard.Utf8NoBom.GetBytes(ser.Serialize(payload));
                using (Stream rs = req.GetRequestStream()) { rs.Write(bytes, 0, bytes.Length); }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var doc = ser.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    if (doc == null) return "";
                    // Reads either "choices[0].message.content" or a top-level "message.content";
                    // anything else yields "".
                    if (doc.ContainsKey("choices"))
                    {
                        ArrayList choices = doc["choices"] as ArrayList;
                        if (choices != null && choices.Count > 0)
                        {
                            var first = choices[0] as Dictionary<string, object>;
                            var msg = first != null && first.ContainsKey("message") ? first["message"] as Dictionary<string, object> : null;
                            return msg != null ? Str(msg, "content").Trim() : "";
                        }
                    }
                    if (doc.ContainsKey("message"))
                    {
                        var msg = doc["message"] as Dictionary<string, object>;
                        return msg != null ? Str(msg, "content").Trim() : "";
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Grounding test: returns true when any word of four or more letters or digits from the
        /// candidate, apart from the stop words, occurs in the lowercased source. For "Der Besitzer
        /// wohnt in Bern | Bern", "besitzer" and "wohnt" are stop words, so the test passes only if
        /// "bern" appears in the note.
        /// </summary>
        private static bool IsFactGroundedInSource(string candidateWords, string sourceText)
        {
            string lowerSource = sourceText.ToLowerInvariant();
            string[] stopWords = new string[] {
                "nutzer", "besitzer", "wohnt", "arbeitet", "heisst", "heißt", "name", "familie", "interessen", "vorlieben", "termine",
                "gerne", "sehr", "einen", "eine", "einem", "einer", "sein", "seine", "ihre", "oder", "aber", "dass"
            };
            // Substring search, so "koch" also counts as found inside "kochen".
            MatchCollection words = Regex.Matches(candidateWords.ToLowerInvariant(), @"[a-zäöüß0-9]{4,}");
            for (int i = 0; i < words.Count; i++)
            {
                string w = words[i].Value;
                if (Array.IndexOf(stopWords, w) >= 0) continue;
                if (lowerSource.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a free-form category onto the allowed set by substring tests in a fixed order, with
        /// Interessen as the default. The order decides overlaps, e.g. "Lieblingsort" becomes
        /// Wohnort because "ort" is tested before "lieblings".
        /// </summary>
        private static string NormalizeCategory(string raw)
        {
            string c = (raw ?? "").ToLowerInvariant();
            if (c.Contains("name")) return "Name";
            if (c.Contains("famil") || c.Contains("kind") || c.Contains("partner") || c.Contains("schwester") || c.Contains("bruder") || c.Contains("hund")) return "Familie";
            if (c.Contains("wohn") || c.Contains("ort") || c.Contains("stadt") || c.Contains("adresse")) return "Wohnort";
            if (c.Contains("arbeit") || c.Contains("beruf") || c.Contains("firma") || c.Contains("job")) return "Arbeit";
            if (c.Contains("termin") || c.Contains("datum") || c.Contains("geburtstag") || c.Contains("reise")) return "Termine";
            if (c.Contains("vorlieb") || c.Contains("mag") || c.Contains("lieblings")) return "Vorlieben";
            return "Interessen";
        }

        /// <summary>
        /// Returns all proposals, or only open ones whose Ueberholt flag is not set.
        /// </summary>
        public static List<BrainProfileProposal> GetProfileProposals(string vaultDir, bool onlyOpen)
        {
            List<BrainProfileProposal> all = ReadAllProposals(vaultDir);
            if (!onlyOpen) return all;
            List<BrainProfileProposal> open = new List<BrainProfileProposal>();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].State == "open" && !all[i].Ueberholt) open.Add(all[i]);
            }
            return open;
        }

        /// <summary>
        /// Marks one open proposal as accepted or rejected and rewrites the file under the lock. An
        /// accepted fact is appended to memory with its source file name and date. Returns false
        /// for missing arguments or when no open proposal has that ID.
        /// </summary>
        public static bool DecideProfileProposal(string vaultDir, string proposalId, bool accept)
        {
            if (string.IsNullOrEmpty(vaultDir) || string.IsNullOrEmpty(proposalId)) return false;
            lock (_sync)
            {
                List<BrainProfileProposal> all = ReadAllProposals(vaultDir);
                BrainProfileProposal target = null;
                for (int i = 0; i < all.Count; i++)
                {
                    // IDs match case-insensitively after trimming, and already decided proposals
                    // cannot be decided again.
                    if (string.Equals(all[i].Id, proposalId.Trim(), StringComparison.OrdinalIgnoreCase) && all[i].State == "open")
                    {
                        target = all[i];
                        break;
                    }
                }
                if (target == null) return false;

                target.State = accept ? "accepted" : "rejected";
                // The decision is written before the memory update, so a failing memory append
                // cannot leave the proposal open.
                WriteAllProposals(vaultDir, all);
                if (accept)
                {
                    string srcName = Path.GetFileName(target.Source.Replace('/', '\\'));
                    // Memory line form: "Category: Fact [Quelle: file.md, date]", where only the
                    // file name of the source path is kept.
                    SpiritGedaechtnis.AppendConfirmedFact(vaultDir, target.Category + ": " + target.Fact + " [Quelle: " + srcName + ", " + target.Date + "]");
                    CoreGuard.AuditLog(vaultDir, "GRUEN", "brain_profil", "1 Profil-Vorschlag vom Besitzer bestaetigt");
                }
                else
                {
                    CoreGuard.AuditLog(vaultDir, "GRUEN", "brain_profil", "1 Profil-Vorschlag vom Besitzer abgelehnt");
                }
                return true;
            }
        }

        /// <summary>
        /// Turns an accepted proposal back into rejected and asks SpiritGedaechtnis to remove the
        /// matching "Category: Fact" line; errors from the removal are ignored.
        /// </summary>
        public static bool WiderrufeProfileProposal(string vaultDir, string proposalId)
        {
            if (string.IsNullOrEmpty(vaultDir) || string.IsNullOrEmpty(proposalId)) return false;
            lock (_sync)
            {
                List<BrainProfileProposal> all = ReadAllProposals(vaultDir);
                BrainProfileProposal target = null;
                foreach (BrainProfileProposal p in all)
                {
                    // The loop does not break, so if several accepted proposals share the ID, the
                    // last one is revoked.
                    if (string.Equals(p.Id, proposalId.Trim(), StringComparison.OrdinalIgnoreCase) && p.State == "accepted") target = p;
                }
                if (target == null) return false;

                target.State = "rejected";
                WriteAllProposals(vaultDir, all);
                try { SpiritGedaechtnis.LetzteZeileEntfernen(vaultDir, target.Category + ": " + target.Fact); } catch { }
                CoreGuard.AuditLog(vaultDir, "GRUEN", "brain_profil", "1 bestaetigter Profil-Vorschlag vom Besitzer widerrufen");
                return true;
            }
        }

        /// <summary>
        /// Adds externally found facts as open proposals with source and today's date, skipping
        /// entries with fewer than two fields, facts under 4 characters, nonsense facts, and facts
        /// already present case-insensitively. Returns the number added and writes the file only
        /// when it changed.
        /// </summary>
        public static int VorschlaegeHinzufuegen(string vaultDir, List<string[]> fakten, string quelle)
        {
            if (fakten == null || fakten.Count == 0) return 0;
            List<BrainProfileProposal> all = ReadAllProposals(vaultDir);
            HashSet<string> existingFacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BrainProfileProposal p in all) existingFacts.Add(p.Fact.Trim());

            int added = 0;
            foreach (string[] f in fakten)
            {
                if (f == null || f.Length < 2 || f[1].Trim().Length < 4 || SpiritCharakter.IstUnsinnFakt(f[1])) continue;
                BrainProfileProposal proposal = new BrainProfileProposal();
                // "]" and "*" are removed from categories and backticks replaced in fact and
                // source, because the line format uses these characters as delimiters.
                proposal.Category = (f[0] ?? "Allgemein").Replace("]", "").Replace("*", "").Trim();
                if (proposal.Category.Length == 0) proposal.Category = "Allgemein";
                proposal.Fact = f[1].Replace("`", "'").Trim();
                if (existingFacts.Contains(proposal.Fact)) continue;
                proposal.Source = (quelle ?? "").Replace("`", "'");
                proposal.Date = DateTime.Now.ToString("yyyy-MM-dd");
                // These IDs are random ("fa" plus 10 hex characters), unlike the hash-based "pf_"
                // IDs of the scan.
                proposal.Id = "fa" + Guid.NewGuid().ToString("N").Substring(0, 10);
                proposal.State = "open";
                all.Add(proposal);
                existingFacts.Add(proposal.Fact);
                added++;
            }
            if (added > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ProposalFile(vaultDir)));
                WriteAllProposals(vaultDir, all);
            }
            return added;
        }

        /// <summary>
        /// Parses each line of the proposal file that matches RxProposalLine; other lines, such as
        /// headings, are skipped. A missing file or read error gives an empty or partial list.
        /// </summary>
        private static List<BrainProfileProposal> ReadAllProposals(string vaultDir)
        {
            List<BrainProfileProposal> list = new List<BrainProfileProposal>();
            string file = ProposalFile(vaultDir);
            if (!File.Exists(file)) return list;
            try
            {
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    Match m = RxProposalLine.Match(lines[i].Trim());
                    if (!m.Success) continue;
                    BrainProfileProposal p = new BrainProfileProposal();
                    string mark = m.Groups[1].Value;
                    // "x" means accepted, "-" rejected, and a space open, the reverse of the mark
                    // chosen in WriteAllProposals.
                    p.State = mark == "x" ? "accepted" : (mark == "-" ? "rejected" : "open");
                    p.Category = m.Groups[2].Value.Trim();
                    p.Fact = m.Groups[3].Value.Trim();
                    p.Source = m.Groups[4].Value.Trim();
                    p.Date = m.Groups[5].Value.Trim();
                    p.Id = m.Groups[7].Value.Trim();
                    // The optional middle group carries extra fields that SpiritCharakter reads
                    // into the proposal object.
                    SpiritCharakter.ZusatzLesen(p, m.Groups[6].Value);
                    list.Add(p);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Rewrites the whole proposal file in SpiritCharakter.Ordnen order, one checkbox line per
        /// proposal that RxProposalLine can read back.
        /// </summary>
        private static void WriteAllProposals(string vaultDir, List<BrainProfileProposal> list)
        {
            string file = ProposalFile(vaultDir);
            list = SpiritCharakter.Ordnen(list);
            StringBuilder sb = new StringBuilder();
            sb.Append("# Spirit Profil-Vorschläge (lokal aus deinen Importen gesammelt)\r\n");
            sb.Append("(Kein Eintrag gilt automatisch. Erst wenn du einen Vorschlag bestätigst, übernimmt Spirit ihn in sein Gedächtnis.)\r\n\r\n");
            for (int i = 0; i < list.Count; i++)
            {
                BrainProfileProposal p = list[i];
                string mark = p.State == "accepted" ? "x" : (p.State == "rejected" ? "-" : " ");
                // Pipes in facts become "/" and line breaks become spaces; otherwise a fact would
                // split the line or break the "|" field layout on re-read.
                sb.Append("- [").Append(mark).Append("] **[").Append(p.Category).Append("]** ")
                  .Append(p.Fact.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim())
                  .Append(" | Quelle: `").Append(p.Source).Append("` | Datum: ").Append(p.Date)
                  .Append(SpiritCharakter.Zusatz(p))
                  .Append(" | ID: `").Append(p.Id).Append("`\r\n");
            }
            // Written to a .tmp file first, then swapped in with File.Replace (keeping a .bak) or
            // moved when no file exists yet, so readers never see a half-written list.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), CoreGuard.Utf8NoBom);
            if (File.Exists(file)) File.Replace(tmp, file, file + ".bak");
            else File.Move(tmp, file);
        }

        #endregion

        #region Helpers (Vault, Hashes, State, Decoding)

        /// <summary>
        /// Writes one note to &lt;import
        /// root&gt;/&lt;source&gt;/&lt;year&gt;/&lt;yyyy-MM-dd&gt;_&lt;title&gt;.md and counts it
        /// as created. An existing name gets "_2", "_3" and so on, up to "_499".
        /// </summary>
        private static void WriteMarkdownToVault(string vaultDir, string sourceFolder, DateTime dt, string rawTitle, string content)
        {
            string year = dt.ToString("yyyy");
            string day = dt.ToString("yyyy-MM-dd");
            string safeTitle = SanitizeFileTitle(rawTitle);
            string dir = Path.Combine(Path.Combine(ImportRoot(vaultDir), sourceFolder), year);
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, day + "_" + safeTitle + ".md");
            // If every name up to "_499" already exists, the loop ends on that name and
            // WriteAllText writes over it.
            for (int n = 2; File.Exists(target) && n < 500; n++)
            {
                target = Path.Combine(dir, day + "_" + safeTitle + "_" + n.ToString() + ".md");
            }
            File.WriteAllText(target, content, CoreGuard.Utf8NoBom);
            _filesCreated++;
        }

        /// <summary>
        /// Makes a file-name part from a title: invalid and separator characters and whitespace
        /// become "_", runs of "_" collapse, and the result is cut at 60 characters. For example,
        /// "Plan: A/B?" becomes "Plan__A_B_", then "Plan_A_B". Empty results give "Eintrag".
        /// </summary>
        private static string SanitizeFileTitle(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Eintrag";
            StringBuilder sb = new StringBuilder();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < s.Length && sb.Length < 60; i++)
            {
                char c = s[i];
                if (Array.IndexOf(invalid, c) >= 0 || c == ':' || c == '/' || c == '\\' || c == '|' || c == '?' || c == '*') sb.Append('_');
                else if (char.IsWhiteSpace(c)) sb.Append('_');
                else sb.Append(c);
            }
            // Underscores, dots and spaces are trimmed from both ends, so titles like "..." fall
            // back to "Eintrag".
            string res = Regex.Replace(sb.ToString(), "_+", "_").Trim('_', '.', ' ');
            return res.Length > 0 ? res : "Eintrag";
        }

        /// <summary>
        /// Returns "" when the file cannot be opened; callers treat that as "no hash" and skip the
        /// dedupe for it.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                {
                    return ComputeStreamSha256(fs);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Lowercase hex of SHA-256 over the whole stream, always 64 characters; the stream is read
        /// to its end.
        /// </summary>
        private static string ComputeStreamSha256(Stream s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string; null hashes like "".
        /// </summary>
        private static string ComputeStringSha256(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Fills both hash sets from the state file, case-insensitively; a missing or broken file
        /// gives empty sets. Stored last_run and summaries are taken over only when the in-memory
        /// values are still empty.
        /// </summary>
        private static void LoadState(string vaultDir, out Dictionary<string, bool> seen, out Dictionary<string, bool> profSeen)
        {
            seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            profSeen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string file = StateFile(vaultDir);
            if (!File.Exists(file)) return;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                var doc = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
                if (doc == null) return;

                var imported = doc.ContainsKey("imported_hashes") ? doc["imported_hashes"] as IEnumerable : null;
                if (imported != null && !(imported is string))
                {
                    foreach (object h in imported) { if (h != null) seen[h.ToString()] = true; }
                }
                var profile = doc.ContainsKey("profile_hashes") ? doc["profile_hashes"] as IEnumerable : null;
                if (profile != null && !(profile is string))
                {
                    foreach (object h in profile) { if (h != null) profSeen[h.ToString()] = true; }
                }
                // Values already set in memory, such as a summary from the run just finished, are
                // never overwritten by older ones on disk.
                if (string.IsNullOrEmpty(_lastRun)) _lastRun = Str(doc, "last_run");
                if (string.IsNullOrEmpty(_lastSummaryDe)) _lastSummaryDe = Str(doc, "summary_de");
                if (string.IsNullOrEmpty(_lastSummaryEn)) _lastSummaryEn = Str(doc, "summary_en");
            }
            catch { }
        }

        /// <summary>
        /// Used by GetStatus: loads the state only while last_run is still unknown, so status calls
        /// do not re-read the file after the first success.
        /// </summary>
        private static void LoadStateSummaryIfEmpty(string vaultDir)
        {
            if (!string.IsNullOrEmpty(_lastRun) || string.IsNullOrEmpty(vaultDir)) return;
            Dictionary<string, bool> seen, profSeen;
            LoadState(vaultDir, out seen, out profSeen);
        }

        /// <summary>
        /// Writes both hash sets and the current summaries to the state file via .tmp and
        /// File.Replace with a .bak; errors are swallowed, so a failed save only loses resume
        /// progress.
        /// </summary>
        private static void SaveState(string vaultDir, Dictionary<string, bool> seen, Dictionary<string, bool> profSeen)
        {
            try
            {
                var doc = new Dictionary<string, object>
                {
                    { "version", 1 },
                    { "last_run", _lastRun },
                    { "summary_de", _lastSummaryDe },
                    { "summary_en", _lastSummaryEn },
                    { "imported_hashes", new List<string>(seen.Keys) },
                    { "profile_hashes", new List<string>(profSeen.Keys) }
                };
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                string file = StateFile(vaultDir);
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, ser.Serialize(doc), CoreGuard.Utf8NoBom);
                if (File.Exists(file)) File.Replace(tmp, file, file + ".bak");
                else File.Move(tmp, file);
            }
            catch { }
        }

        /// <summary>
        /// Reads at most maxBytes from the stream into memory and decodes them as UTF-8. With a
        /// limit of 16 MiB and a 32768-byte buffer, the last read keeps only the bytes still
        /// missing and then stops. A cut in the middle of a multi-byte character decodes as a
        /// replacement character.
        /// </summary>
        private static string ReadStreamTextLimited(Stream s, int maxBytes)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[32768];
                int read;
                while ((read = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // take is the smaller of what was read and what is still allowed, so the
                    // buffer never grows past maxBytes.
                    int take = Math.Min(read, maxBytes - (int)ms.Length);
                    if (take > 0) ms.Write(buffer, 0, take);
                    if (ms.Length >= maxBytes) break;
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        // Meta-Exporte speichern UTF-8 als Latin-1-Zeichen
        private static string FixMetaMojibake(string s)
        {
            // Repairs UTF-8 text that was stored as Latin-1 characters, e.g. "Ã¤" becomes "ä";
            // text without 'Ã' or 'â' is returned unchanged.
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf('Ã') < 0 && s.IndexOf('â') < 0) return s;
            try
            {
                // Code page 28591 maps each character back to one byte, and those bytes are
                // decoded again as UTF-8.
                byte[] bytes = Encoding.GetEncoding(28591).GetBytes(s);
                string fixedText = Encoding.UTF8.GetString(bytes);
                // If the re-decode produces replacement characters, the text was not of this form
                // and the original is kept.
                if (fixedText.IndexOf('\uFFFD') < 0) return fixedText;
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Null-safe header lookup; a missing header or a null map gives "", so callers can chain
        /// string calls.
        /// </summary>
        private static string GetHdr(Dictionary<string, string> h, string k)
        {
            string v;
            if (h == null || !h.TryGetValue(k, out v) || v == null) return "";
            return v;
        }

        /// <summary>
        /// Decodes encoded words such as "=?charset?B?…?=" in mail headers and leaves the rest of
        /// the text as is. Null gives "", and a word with an unknown charset or bad payload stays
        /// in its encoded form.
        /// </summary>
        private static string DecodeMimeHeader(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.Contains("=?")) return s ?? "";
            return RxRfc2047.Replace(s, (Match m) => {
                try
                {
                    Encoding enc = Encoding.GetEncoding(m.Groups[1].Value);
                    string mode = m.Groups[2].Value.ToUpperInvariant();
                    string payload = m.Groups[3].Value;
                    // B mode is base64 of the bytes in the named charset.
                    if (mode == "B") return enc.GetString(Convert.FromBase64String(payload));
                    // In Q mode an underscore stands for a space, so it is replaced before the =XX
                    // sequences are decoded.
                    return DecodeQuotedPrintableWithEncoding(payload.Replace('_', ' '), enc);
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Decodes a mail body by its transfer encoding. Base64 is decoded as UTF-8 whatever the
        /// declared charset, and input that fails to decode is returned raw. Quoted-printable goes
        /// through DecodeQuotedPrintable, and any other encoding passes through.
        /// </summary>
        private static string DecodeTransfer(string raw, string cte)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            if (cte.Contains("base64"))
            {
                try
                {
                    // Base64 bodies are spread over lines, so all whitespace is removed before
                    // decoding.
                    string compact = Regex.Replace(raw, @"\s+", "");
                    return Encoding.UTF8.GetString(Convert.FromBase64String(compact));
                }
                catch { return raw; }
            }
            if (cte.Contains("quoted-printable")) return DecodeQuotedPrintable(raw);
            return raw;
        }

        /// <summary>
        /// Quoted-printable decoding with UTF-8 as the byte-to-text encoding.
        /// </summary>
        private static string DecodeQuotedPrintable(string s)
        {
            return DecodeQuotedPrintableWithEncoding(s, Encoding.UTF8);
        }

        /// <summary>
        /// Quoted-printable decoding: "=XX" hex pairs become raw bytes, and other characters are
        /// encoded with enc and added. The byte sequence is then decoded once, so "=3D" gives "="
        /// and split multi-byte characters are joined correctly.
        /// </summary>
        private static string DecodeQuotedPrintableWithEncoding(string s, Encoding enc)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // "=" at the end of a line is a soft line break and is removed together with the line
            // break.
            string joined = s.Replace("=\r\n", "").Replace("=\n", "");
            using (MemoryStream ms = new MemoryStream())
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    // An "=" without two hex digits after it is kept as a literal character.
                    if (joined[i] == '=' && i + 2 < joined.Length)
                    {
                        int hi = HexVal(joined[i + 1]);
                        int lo = HexVal(joined[i + 2]);
                        if (hi >= 0 && lo >= 0)
                        {
                            ms.WriteByte((byte)((hi << 4) | lo));
                            i += 2;
                            continue;
                        }
                    }
                    byte[] chBytes = enc.GetBytes(new char[] { joined[i] });
                    ms.Write(chBytes, 0, chBytes.Length);
                }
                return enc.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Value of one hex digit in either case, or -1 for anything else, which makes the caller
        /// keep the "=" literally.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Turns HTML into plain text: script and style blocks are removed, line-ending tags become
        /// line breaks, and remaining tags become spaces. Entities are then decoded and runs of
        /// spaces and tabs collapsed, while line breaks stay.
        /// </summary>
        private static string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string t = Regex.Replace(html, @"(?is)<(script|style)[^>]*>.*?</\1>", " ");
            t = Regex.Replace(t, @"(?i)<br\s*/?>|</p>|</div>|</li>|</tr>", "\r\n");
            t = RxHtmlTags.Replace(t, " ");
            t = WebUtility.HtmlDecode(t);
            return Regex.Replace(t, @"[ \t]+", " ");
        }

        /// <summary>
        /// Converts Unix seconds to local time. Values up to 100000 seconds, including null and
        /// unparsable ones, count as missing and give DateTime.MinValue, which callers test for.
        /// </summary>
        private static DateTime UnixSecondsToLocal(object val)
        {
            double secs = ToDouble(val, 0);
            if (secs <= 100000) return DateTime.MinValue;
            try { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs).ToLocalTime(); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Culture-invariant conversion, so "1700.5" is read with a dot in any locale; null or
        /// unconvertible values give def.
        /// </summary>
        private static double ToDouble(object val, double def)
        {
            if (val == null) return def;
            try { return Convert.ToDouble(val, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        /// <summary>
        /// Parses ISO-like timestamps, treating values without a zone as UTC and returning local
        /// time; empty or unparsable input gives the fallback.
        /// </summary>
        private static DateTime ParseIsoOrFallback(string s, DateTime fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            DateTime dt;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt)) return dt.ToLocalTime();
            return fallback;
        }

        /// <summary>
        /// Parses a mail Date header after removing a trailing comment in parentheses, such as a
        /// zone name. It tries DateTimeOffset first, so the sender's offset is honored, then a
        /// local-culture parse, and falls back to now.
        /// </summary>
        private static DateTime ParseMailDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.Now;
            string cleaned = Regex.Replace(s, @"\s*\([^)]*\)\s*$", "").Trim();
            DateTimeOffset dto;
            if (DateTimeOffset.TryParse(cleaned, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dto)) return dto.LocalDateTime;
            DateTime dt;
            if (DateTime.TryParse(cleaned, out dt)) return dt;
            return DateTime.Now;
        }

        /// <summary>
        /// Reads the digits of a DTSTART value. Of "yyyyMMddTHHmmssZ" only year, month, day, hour
        /// and minute are used; a date-only value gets 00:00. A trailing Z marks UTC, which is
        /// converted to local time. Empty, short or invalid values give now.
        /// </summary>
        private static DateTime ParseIcsDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.Now;
            string digits = Regex.Replace(s, "[^0-9]", "");
            try
            {
                if (digits.Length >= 8)
                {
                    int y = int.Parse(digits.Substring(0, 4));
                    int mo = int.Parse(digits.Substring(4, 2));
                    int d = int.Parse(digits.Substring(6, 2));
                    int h = digits.Length >= 12 ? int.Parse(digits.Substring(8, 2)) : 0;
                    int mi = digits.Length >= 12 ? int.Parse(digits.Substring(10, 2)) : 0;
                    bool utc = s.EndsWith("Z");
                    DateTime dt = new DateTime(y, mo, d, h, mi, 0, utc ? DateTimeKind.Utc : DateTimeKind.Local);
                    return utc ? dt.ToLocalTime() : dt;
                }
            }
            catch { }
            return DateTime.Now;
        }

        /// <summary>
        /// Tries the common German and US chat export layouts on date plus time, then a
        /// German-culture parse of the date alone, then now.
        /// </summary>
        private static DateTime ParseWhatsAppDate(string dPart, string tPart)
        {
            string[] formats = new string[] {
                "d.M.yy H:mm", "dd.MM.yy HH:mm", "d.M.yyyy H:mm", "dd.MM.yyyy HH:mm",
                "d.M.yy H:mm:ss", "dd.MM.yy HH:mm:ss", "M/d/yy h:mm tt", "M/d/yyyy h:mm tt"
            };
            DateTime dt;
            if (DateTime.TryParseExact((dPart + " " + tPart).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
            if (DateTime.TryParse(dPart, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out dt)) return dt;
            return DateTime.Now;
        }

        /// <summary>
        /// Reverses calendar text escaping: \n or \N become line breaks, and \, \; \\ become the
        /// plain characters.
        /// </summary>
        private static string UnescapeIcs(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Finds the first 20xx-MM-DD date in the text as a string, or formats the fallback the
        /// same way.
        /// </summary>
        private static string ExtractDateFromMd(string md, DateTime fallback)
        {
            Match m = Regex.Match(md, @"\b(20\d{2}-\d{2}-\d{2})\b");
            return m.Success ? m.Groups[1].Value : fallback.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Splits one CSV line at sep outside double quotes, trimming each field. Quote characters
        /// are dropped, so "a, b",c gives [a, b] and [c]; a line never yields fewer than one field.
        /// </summary>
        private static string[] SplitCsvLine(string line, char sep)
        {
            List<string> res = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') inQuotes = !inQuotes;
                else if (c == sep && !inQuotes) { res.Add(cur.ToString().Trim()); cur.Length = 0; }
                else cur.Append(c);
            }
            res.Add(cur.ToString().Trim());
            return res.ToArray();
        }

        /// <summary>
        /// Scans columns left to right and returns the first non-empty value whose lowercase header
        /// equals or contains one of the names; only columns that have a value in this row are
        /// considered.
        /// </summary>
        private static string FindCsvCol(string[] cols, string[] vals, params string[] names)
        {
            for (int i = 0; i < cols.Length && i < vals.Length; i++)
            {
                string col = cols[i].ToLowerInvariant();
                for (int n = 0; n < names.Length; n++)
                {
                    if ((col == names[n] || col.Contains(names[n])) && vals[i].Length > 0) return vals[i];
                }
            }
            return "";
        }

        /// <summary>
        /// Null-safe lookup returning the value's ToString, or "" for a missing key, a null value
        /// or a null dictionary.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return v.ToString();
        }

        #endregion

        #region Selbsttest

        /// <summary>
        /// End-to-end self test on the given vault. It runs the import twice to check dedupe,
        /// searches every note for the test secret and diary markers, runs the search tool and a
        /// profile scan, and decides two proposals. It then checks the mobile server's access rules
        /// over HTTP and returns all results as JSON.
        /// </summary>
        public static string RunSelfCheckJson(string vaultDir, Dictionary<string, object> cfg)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            Dictionary<string, object> result = new Dictionary<string, object>();
            try
            {
                // The second run must create nothing and report at least four duplicates, which
                // proves the saved hashes work across runs.
                var run1 = RunImportSync(vaultDir, cfg);
                int run1Created = Convert.ToInt32(run1["files_created"]);
                int run1Diary = Convert.ToInt32(run1["skipped_diary"]);
                int run1Redacted = Convert.ToInt32(run1["redacted_items"]);
                var run2 = RunImportSync(vaultDir, cfg);
                int run2Created = Convert.ToInt32(run2["files_created"]);
                int run2Duplicates = Convert.ToInt32(run2["skipped_duplicates"]);

                string root = ImportRoot(vaultDir);
                string inbox = InboxDir(vaultDir);
                string[] mdFiles = Directory.GetFiles(root, "*.md", SearchOption.AllDirectories);
                List<string> createdFiles = new List<string>();
                bool secretLeaked = false;
                bool diaryLeaked = false;
                for (int i = 0; i < mdFiles.Length; i++)
                {
                    if (mdFiles[i].StartsWith(inbox, StringComparison.OrdinalIgnoreCase)) continue;
                    // Paths are listed relative to the vault for the report; inbox files are
                    // excluded because they hold the raw inputs.
                    createdFiles.Add(mdFiles[i].Substring(vaultDir.Length).TrimStart('\\', '/'));
                    string content = File.ReadAllText(mdFiles[i], Encoding.UTF8);
                    // Any of these marker strings in a written note means scrubbing failed and
                    // marks secret_leaked.
                    if (content.Contains("GeheimTest99!") || content.Contains("849201") || content.Contains("DE89370400440532013000") || content.Contains("4532015112830366"))
                        secretLeaked = true;
                    if (content.IndexOf("Geheimes Tagebuch", StringComparison.OrdinalIgnoreCase) >= 0 || content.IndexOf("Tagesnotiz privat", StringComparison.OrdinalIgnoreCase) >= 0)
                        diaryLeaked = true;
                }

                // The searches go through CoreGuard.ExecuteTool like a normal tool call, and their
                // hit counts are reported as they are.
                var searchEngadin = CoreGuard.ExecuteTool("spirit_search_files", new Dictionary<string, object> { { "query", "Engadin" } }, vaultDir, cfg);
                var searchClara = CoreGuard.ExecuteTool("spirit_search_files", new Dictionary<string, object> { { "query", "Clara" } }, vaultDir, cfg);
                var searchZahnarzt = CoreGuard.ExecuteTool("spirit_search_files", new Dictionary<string, object> { { "query", "Zahnarztpraxis" } }, vaultDir, cfg);
                var searchSecret = CoreGuard.ExecuteTool("spirit_search_files", new Dictionary<string, object> { { "query", "GeheimTest99" } }, vaultDir, cfg);

                string profileError;
                // Runs without the profile flag, directly on this thread, and needs a local model;
                // without one it reports the error and adds nothing.
                int profileAdded = BuildProfileProposalsSync(vaultDir, cfg, out profileError);
                string memoryFile = Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "spirit_gedaechtnis.md");
                bool memoryBefore = File.Exists(memoryFile);
                List<BrainProfileProposal> openBefore = GetProfileProposals(vaultDir, true);
                bool acceptOk = false;
                bool rejectOk = false;
                // Accepts the first and rejects the second open proposal, so the memory file
                // content after confirmation can be compared with before.
                if (openBefore.Count >= 1) acceptOk = DecideProfileProposal(vaultDir, openBefore[0].Id, true);
                if (openBefore.Count >= 2) rejectOk = DecideProfileProposal(vaultDir, openBefore[1].Id, false);
                string memoryAfter = File.Exists(memoryFile) ? File.ReadAllText(memoryFile, Encoding.UTF8) : "";

                int unauthGet = 0, helperGet = 0, helperPost = 0, familyGet = 0, familyPost = 0, ownerGet = 0, ownerApp = 0;
                bool appHasSmartUi = false;
                try
                {
                    // The test server runs on a fixed port and changes cfg for the caller too; the
                    // finally block stops it even when a call throws.
                    cfg["mobile_port"] = "18794";
                    string startErr = MobileServer.Start(vaultDir, cfg, null);
                    if (startErr == null)
                    {
                        string baseUrl = "http://127.0.0.1:18794";
                        // Pairs three clients, the owner, a helper and a family helper, and stores
                        // their tokens; a failed pairing gives an empty token, which makes the
                        // later calls unauthenticated.
                        string ownerToken = PairTestClient(baseUrl, MobileServer.NewPairCode(), "BesitzerHandy");
                        string helperToken = PairTestClient(baseUrl, MobileServer.NewHelperCode("HelferMax", false, ""), "HelferHandy");
                        string familyToken = PairTestClient(baseUrl, MobileServer.NewHelperCode("FamilieAnna", false, "familie"), "FamilieHandy");
                        string resp;
                        string appBody;
                        unauthGet = HttpTestCall(baseUrl + "/api/brain_import", "GET", "", null, out resp);
                        helperGet = HttpTestCall(baseUrl + "/api/brain_import", "GET", helperToken, null, out resp);
                        helperPost = HttpTestCall(baseUrl + "/api/brain_import/profil", "POST", helperToken, "{\"id\":\"x\",\"action\":\"accept\"}", out resp);
                        familyGet = HttpTestCall(baseUrl + "/api/brain_import", "GET", familyToken, null, out resp);
                        familyPost = HttpTestCall(baseUrl + "/api/brain_import/profil", "POST", familyToken, "{\"id\":\"x\",\"action\":\"accept\"}", out resp);
                        ownerGet = HttpTestCall(baseUrl + "/api/brain_import?lang=de", "GET", ownerToken, null, out resp);
                        ownerApp = HttpTestCall(baseUrl + "/", "GET", ownerToken, null, out appBody);
                        appHasSmartUi = appBody.Contains("drawSmart") && appBody.Contains("Spirit klug machen");
                    }
                }
                finally
                {
                    try { MobileServer.Stop(); } catch { }
                }

                // Expected access: no token 401, helper and family 403 for both read and decide,
                // owner 200 for the API and the app page, and the page must contain the
                // smart-import UI.
                bool rbacOk = unauthGet == 401 && helperGet == 403 && helperPost == 403 && familyGet == 403 && familyPost == 403
                              && ownerGet == 200 && ownerApp == 200 && appHasSmartUi;
                // The overall result needs no leak, at least 5 files created in run 1, none in run
                // 2, at least 4 duplicates, and the expected access codes.
                result["ok"] = !secretLeaked && !diaryLeaked && run1Created >= 5 && run2Created == 0 && run2Duplicates >= 4 && rbacOk;
                result["mobile_rbac_ok"] = rbacOk;
                result["mobile_http_codes"] = new Dictionary<string, object>
                {
                    { "unauth_get", unauthGet },
                    { "helper_get", helperGet },
                    { "helper_post", helperPost },
                    { "family_get", familyGet },
                    { "family_post", familyPost },
                    { "owner_get", ownerGet },
                    { "owner_app", ownerApp },
                    { "app_has_smart_ui", appHasSmartUi }
                };
                result["run1_created"] = run1Created;
                result["run1_skipped_diary"] = run1Diary;
                result["run1_redacted"] = run1Redacted;
                result["run2_created"] = run2Created;
                result["run2_skipped_duplicates"] = run2Duplicates;
                result["created_md_files"] = createdFiles;
                result["secret_leaked"] = secretLeaked;
                result["diary_leaked"] = diaryLeaked;
                result["search_engadin_hits"] = searchEngadin.ContainsKey("count") ? searchEngadin["count"] : 0;
                result["search_clara_hits"] = searchClara.ContainsKey("count") ? searchClara["count"] : 0;
                result["search_zahnarzt_hits"] = searchZahnarzt.ContainsKey("count") ? searchZahnarzt["count"] : 0;
                // -1 here means the search result had no count at all, which keeps it apart from a
                // real zero.
                result["search_raw_secret_hits"] = searchSecret.ContainsKey("count") ? searchSecret["count"] : -1;
                result["profile_added"] = profileAdded;
                result["profile_error"] = profileError;
                result["profile_open_before"] = openBefore.Count;
                result["gedaechtnis_before_confirm"] = memoryBefore;
                result["profile_accept_ok"] = acceptOk;
                result["profile_reject_ok"] = rejectOk;
                result["gedaechtnis_after_confirm"] = memoryAfter.Trim();
            }
            catch (Exception ex)
            {
                // Any exception marks the test failed and puts the full exception text into the
                // result.
                result["ok"] = false;
                result["exception"] = ex.ToString();
            }
            return ser.Serialize(result);
        }

        /// <summary>
        /// Posts a pairing code and device name to /api/pair and returns the "token" from the JSON
        /// answer, or "" on a non-200 status, an empty body or unreadable JSON.
        /// </summary>
        private static string PairTestClient(string baseUrl, string code, string devName)
        {
            string resp;
            int status = HttpTestCall(baseUrl + "/api/pair", "POST", "", "{\"code\":\"" + code + "\",\"name\":\"" + devName + "\"}", out resp);
            if (status != 200 || string.IsNullOrEmpty(resp)) return "";
            try
            {
                var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp);
                return Str(doc, "token");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Sends one HTTP request with an optional token header and JSON body and returns the
        /// status code with the body. Error statuses are read from the WebException response. It
        /// returns -1 when no response arrived and -2 for any other failure.
        /// </summary>
        private static int HttpTestCall(string url, string method, string token, string jsonBody, out string respBody)
        {
            respBody = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = 8000;
                if (!string.IsNullOrEmpty(token)) req.Headers["X-Spirit-Token"] = token;
                if (jsonBody != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                    using (Stream rs = req.GetRequestStream()) { rs.Write(bytes, 0, bytes.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    respBody = sr.ReadToEnd();
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException ex)
            {
                // Statuses such as 401 or 403 arrive as exceptions; their response still carries
                // the code that the self test compares.
                HttpWebResponse errResp = ex.Response as HttpWebResponse;
                if (errResp == null) return -1;
                try
                {
                    using (StreamReader sr = new StreamReader(errResp.GetResponseStream(), Encoding.UTF8))
                    {
                        respBody = sr.ReadToEnd();
                    }
                }
                catch { }
                return (int)errResp.StatusCode;
            }
            catch { return -2; }
        }

        #endregion
    }
}
