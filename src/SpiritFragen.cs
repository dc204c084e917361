using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Getting-to-know-you question catalogue and knowledge gaps. State: one JSON line a question in
    // 02_Spirit_Brain_Memory/spirit_fragen.jsonl {id, de, en, quelle katalog|luecke, status offen|gefragt|
    // beantwortet|uebersprungen, antwort, datum}.
    public static class SpiritFragen
    {
        /// <summary>
        /// Every load, change and save of the question file happens under this lock, so two callers
        /// cannot overwrite each other's edits.
        /// </summary>
        static readonly object _lock = new object();
        // {id, German, English, words in the memory that mean it is known}
        static readonly string[][] Katalog = {
            new[] { "name", "Wie heißt du?", "What's your name?", @"ich hei(ß|ss)e|mein name ist|name:" },
            new[] { "geburtstag", "Wann hast du Geburtstag?", "When is your birthday?", @"geburtstag|geboren" },
            new[] { "wohnort", "Wo wohnst du?", "Where do you live?", @"ich wohne|wohnort|ich lebe in" },
            new[] { "beruf", "Was arbeitest du?", "What do you do for work?", @"ich arbeite|beruf|von beruf" },
            new[] { "familie", "Wer gehört zu deiner Familie?", "Who is in your family?", @"meine (frau|tochter|mutter|schwester|familie)|mein (mann|sohn|vater|bruder)" },
            new[] { "essen", "Was isst du am liebsten?", "What's your favourite food?", @"lieblingsessen|esse am liebsten" },
            new[] { "hobby", "Was machst du gern in deiner Freizeit?", "What do you like to do in your free time?", @"hobby|hobbys|freizeit" },
            new[] { "musik", "Welche Musik hörst du gern?", "What music do you like?", @"lieblingsmusik|lieblingsband|höre gern|hoere gern" },
            new[] { "haustier", "Hast du ein Haustier?", "Do you have a pet?", @"haustier|mein hund|meine katze" },
            new[] { "urlaub", "Wo machst du am liebsten Urlaub?", "Where do you like to go on holiday?", @"urlaub" } };

        /// <summary>
        /// A null vault gives a path relative to the working directory.
        /// </summary>
        static string Datei(string vault) { return Path.Combine(vault ?? "", "02_Spirit_Brain_Memory", "spirit_fragen.jsonl"); }

        static Dictionary<string, Dictionary<string, object>> Laden(string vault)
        {
            var d = new Dictionary<string, Dictionary<string, object>>();
            string f = Datei(vault);
            if (!File.Exists(f)) return d;
            var ser = new JavaScriptSerializer();
            // Lines that do not parse, or that have no id, are skipped. If an id appears twice,
            // the later line wins.
            foreach (string z in File.ReadAllLines(f, Encoding.UTF8))
                try { var e = ser.Deserialize<Dictionary<string, object>>(z); if (e != null && BrainRouter.S(e, "id").Length > 0) d[BrainRouter.S(e, "id")] = e; } catch { }
            return d;
        }
        static void Speichern(string vault, Dictionary<string, Dictionary<string, object>> d)
        {
            var ser = new JavaScriptSerializer();
            var sb = new StringBuilder();
            // The whole file is rewritten with one JSON object per line, joined by LF.
            foreach (var e in d.Values) sb.Append(ser.Serialize(e)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(Datei(vault)));
            // Written as UTF-8 without a BOM, so the first line still parses as JSON.
            File.WriteAllText(Datei(vault), sb.ToString(), new UTF8Encoding(false));
        }
        static string[] KatalogEintrag(string id) { foreach (string[] k in Katalog) if (k[0] == id) return k; return null; }
        static bool Bekannt(string vault, string[] k)
        {
            try
            {
                string g = Path.Combine(vault, "02_Spirit_Brain_Memory", "spirit_gedaechtnis.md");
                // k[3] is a regular expression matched case-insensitively against the whole memory
                // file. A missing file or a read error counts as not known.
                return File.Exists(g) && Regex.IsMatch(File.ReadAllText(g, Encoding.UTF8), k[3], RegexOptions.IgnoreCase);
            }
            catch { return false; }
        }
        /// <summary>
        /// A missing entry counts as "offen". An entry without a status gives "", which is also
        /// treated as still open.
        /// </summary>
        static string Status(Dictionary<string, object> e) { return e == null ? "offen" : BrainRouter.S(e, "status"); }

        // The question's text, or null when it no longer applies (answered, skipped, known).
        public static string KatalogText(string vault, string id, bool de)
        {
            lock (_lock)
            {
                Dictionary<string, object> e; Laden(vault).TryGetValue(id ?? "", out e);
                string st = Status(e);
                // Answered or skipped questions stay hidden, including catalogue ones.
                if (st == "beantwortet" || st == "uebersprungen") return null;
                string[] k = KatalogEintrag(id);
                // Catalogue questions take their text from the catalogue, not from the file. They
                // disappear once the memory matches their pattern.
                if (k != null) return Bekannt(vault, k) ? null : (de ? k[1] : k[2]);
                // A gap question exists only in the file, so its text is the stored de/en field.
                return e == null ? null : BrainRouter.S(e, de ? "de" : "en");
            }
        }

        public static bool NaechsteKatalogFrage(string vault, Dictionary<string, object> cfg, bool de, out string id, out string text)
        {
            id = null; text = null;
            var ids = new List<string>();
            foreach (string[] k in Katalog) ids.Add(k[0]);
            // The catalogue order comes first, then gaps in file order. A gap whose id matches a
            // catalogue id is not added twice.
            lock (_lock) foreach (var e in Laden(vault).Values) if (BrainRouter.S(e, "quelle") == "luecke" && !ids.Contains(BrainRouter.S(e, "id"))) ids.Add(BrainRouter.S(e, "id"));
            foreach (string i in ids)
            {
                // Each call reloads the file and takes the lock itself. The lock is reentrant, so
                // this also works from inside a locked section.
                string t = KatalogText(vault, i, de);
                if (t != null) { id = i; text = t; return true; }
            }
            return false;
        }

        // Marks the question as asked so the next reply can become its answer.
        public static string StarteEinzel(string vault, string id, bool de)
        {
            // An unknown id that has no stored entry returns null here. So further down, an id
            // without an entry is always a catalogue id.
            string t = KatalogText(vault, id, de);
            if (t == null) return null;
            lock (_lock)
            {
                var d = Laden(vault);
                Dictionary<string, object> e;
                if (!d.TryGetValue(id, out e)) { string[] k = KatalogEintrag(id); e = new Dictionary<string, object> { { "id", id }, { "de", k[1] }, { "en", k[2] }, { "quelle", "katalog" } }; d[id] = e; }
                // "s" format (yyyy-MM-ddTHH:mm:ss) sorts chronologically as a plain string, which
                // Beantworte relies on.
                e["status"] = "gefragt"; e["datum"] = DateTime.Now.ToString("s");
                Speichern(vault, d);
            }
            return t;
        }

        // The owner's next chat reply to a question marked "gefragt" (the latest, or the given id) becomes its answer.
        public static bool Beantworte(string vault, string antwort, string id = null)
        {
            antwort = (antwort ?? "").Trim();
            if (antwort.Length == 0) return false;
            string frage;
            lock (_lock)
            {
                var d = Laden(vault);
                Dictionary<string, object> e = null;
                // Without an id, the "gefragt" entry with the greatest datum is chosen. On equal
                // times the later entry in enumeration order wins (>=). With an id, only that
                // entry can match.
                foreach (var x in d.Values)
                    if (Status(x) == "gefragt" && (id != null ? BrainRouter.S(x, "id") == id : e == null || string.CompareOrdinal(BrainRouter.S(x, "datum"), BrainRouter.S(e, "datum")) >= 0)) e = x;
                if (e == null) return false;
                e["status"] = "beantwortet"; e["antwort"] = antwort; e["datum"] = DateTime.Now.ToString("s");
                Speichern(vault, d);
                // The stored fact always uses the German question text, whatever the UI language.
                frage = BrainRouter.S(e, "de");
            }
            // Runs outside the lock, after the file is saved. If it throws, the question stays
            // answered but the memory lacks the fact.
            SpiritGedaechtnis.AppendConfirmedFact(vault, frage + " " + antwort);
            return true;
        }

        // {id, question, answer}
        public static IEnumerable<string[]> Beantwortete(string vault, bool de)
        {
            var r = new List<string[]>();
            lock (_lock)
                foreach (var e in Laden(vault).Values)
                    if (Status(e) == "beantwortet") r.Add(new[] { BrainRouter.S(e, "id"), BrainRouter.S(e, de ? "de" : "en"), BrainRouter.S(e, "antwort") });
            return r;
        }

        public static bool AntwortZuruecknehmen(string vault, string id)
        {
            lock (_lock)
            {
                var d = Laden(vault);
                Dictionary<string, object> e;
                if (!d.TryGetValue(id ?? "", out e) || Status(e) != "beantwortet") return false;
                string antwort = BrainRouter.S(e, "antwort");
                // The question goes back to "offen" so it can be asked again. datum is left
                // unchanged.
                e["status"] = "offen"; e.Remove("antwort");
                Speichern(vault, d);
                // The memory line is removed only after the file is saved. A failure there is
                // ignored, and the status stays reset.
                if (antwort.Length > 0) try { SpiritGedaechtnis.LetzteZeileEntfernen(vault, antwort); } catch { }
                return true;
            }
        }

        // Tidies the file: gaps that the memory now answers are dropped.
        public static void Sammeln(string vault, Dictionary<string, object> cfg)
        {
            lock (_lock)
            {
                var d = Laden(vault);
                string g = Path.Combine(vault, "02_Spirit_Brain_Memory", "spirit_gedaechtnis.md");
                string mem = File.Exists(g) ? File.ReadAllText(g, Encoding.UTF8).ToLowerInvariant() : "";
                var weg = new List<string>();
                foreach (var e in d.Values)
                {
                    string thema = BrainRouter.S(e, "thema");
                    // Only open gaps are dropped, and only when their topic is longer than 3
                    // characters and appears in the memory text, ignoring case. Catalogue entries
                    // and asked or answered gaps are kept.
                    if (BrainRouter.S(e, "quelle") == "luecke" && Status(e) == "offen" && thema.Length > 3 && mem.Contains(thema.ToLowerInvariant())) weg.Add(BrainRouter.S(e, "id"));
                }
                foreach (string w in weg) d.Remove(w);
                // The file is rewritten only when something was removed.
                if (weg.Count > 0) Speichern(vault, d);
            }
        }

        // "Wie ist meine Steuer-ID?" without an answer -> the question "Was ist deine Steuer-ID?" for later.
        public static void Luecke(string vault, string frage)
        {
            // The topic is one or two words after a possessive. Hyphens count as letters, so
            // "meine Steuer-ID?" gives the topic "Steuer-ID".
            Match m = Regex.Match(frage ?? "", @"\b(mein|meine|meinen|meinem|meiner|my)\s+([\p{L}\-]+(\s+[\p{L}\-]+)?)", RegexOptions.IgnoreCase);
            if (!m.Success) return;
            string thema = m.Groups[2].Value.Trim();
            string id;
            // The id is "l_" plus the first 8 hex digits of the SHA-1 of the lowercased topic. The
            // same topic in any letter case therefore maps to one entry.
            using (var sha = SHA1.Create()) id = "l_" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(thema.ToLowerInvariant()))).Replace("-", "").Substring(0, 8).ToLowerInvariant();
            // "meine"/"meiner" get "deine". All other matches, including "my", get "dein".
            string art = Regex.IsMatch(m.Groups[1].Value, "^(meine|meiner)$", RegexOptions.IgnoreCase) ? "deine" : "dein";
            lock (_lock)
            {
                var d = Laden(vault);
                // An existing entry is left as it is, whatever its status, so a skipped or
                // answered gap is not reopened.
                if (d.ContainsKey(id)) return;
                d[id] = new Dictionary<string, object> { { "id", id }, { "de", "Was ist " + art + " " + thema + "?" }, { "en", "What is your " + thema + "?" }, { "quelle", "luecke" }, { "thema", thema }, { "status", "offen" }, { "datum", DateTime.Now.ToString("s") } };
                Speichern(vault, d);
            }
        }
    }
}
