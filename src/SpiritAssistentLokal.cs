using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ZenvaTra
{
public static class SpiritAssistentLokal
{
    /// <summary>
    /// Sentinel reply: both prompts tell the model to answer with exactly this text, and Antwort
    /// compares the reply against it with == to choose fallbacks, so the wording must stay
    /// identical in all places.
    /// </summary>
    public const string NichtGefunden = "Das habe ich in deinen Unterlagen nicht gefunden.";
    /// <summary>
    /// Action verbs such as open, send, write, install, buy or delete, in German and English. Any
    /// match makes Passt return false, because the local path only reads and answers. The \w*
    /// suffixes let inflected forms like 'schickst' match too.
    /// </summary>
    static readonly Regex Befehl = new Regex(@"\b((ö|oe)ffne\w*|starte?\w*|schick\w*|sende?|schreib\w*|erstell\w*|mach\w*|merk dir|speicher\w*|lies|vorlesen|(ü|ue)bersetz\w*|erinner\w*|ruf\w* an|install\w*|lösch\w*|loesch\w*|kauf\w*|bestell\w*|buch(e|en)\b|open|send|write|create|translate|remind|call|install|delete|buy|order)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Mentions of the assistant itself, devices, installation or backups. Passt rejects these
    /// unless a 'mein...'/'unser...' word is also present. So 'wie heißt du?' is rejected, while
    /// 'wann war mein Backup?' passes this test.
    /// </summary>
    static readonly Regex UeberSpirit = new Regex(@"\b(du|dich|dir|dein\w*|spirit|digitale\s+kopie|live-?gespr\w*|iphone|ipad|android|mac|macbook|installier\w*|backups?)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Signs of a personal lookup: first-person words, question words and phrasings like 'wie
    /// heißt' or 'was steht'.
    /// </summary>
    static readonly Regex Persoenlich = new Regex(@"\b(mein|meine|meinen|meinem|meiner|meines|ich|mich|mir|hab(e)?\s+ich|bin\s+ich|wann|wo|wer|welche[srnm]?|wie\s+(heißt|heisst|viel|lautet|alt)|was\s+(steht|ist|bin|habe|hab))\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Filler words that are never used as search terms. Antwort uses this set to pick extra
    /// full-text queries, to filter memory lines and to skip capitalised words in the place check.
    /// Entries are lowercase, and every lookup lowercases first.
    /// </summary>
    static readonly HashSet<string> Stopp = new HashSet<string>(new[] { "meine", "meinen", "meinem", "meiner", "meines", "welche", "welcher", "welches", "welchen", "habe", "hast", "haben", "nach", "wann", "lautet", "heißt", "heisst", "geflogen", "steht", "stehen", "muss", "musst", "eine", "einen", "einem", "einer", "nicht", "noch", "schon", "nächsten", "naechsten", "tage", "bitte", "kannst", "denn", "eigentlich", "gibt", "gerade", "sind", "wird", "wurde", "über", "ueber", "dies", "diese", "dieser", "dass", "auch", "mich", "mir" });

    /// <summary>
    /// Gate for the local path. It returns true only when all of these hold: cfg has lokal_zuerst
    /// as bool true or as a value whose string form is 'true' in any case; the trimmed question has
    /// 4 to 300 characters; BrainRouter.Nachdenken returns false; no action verb appears; any
    /// mention of the assistant comes with 'mein/unser'; and the text matches Persoenlich or ends
    /// with '?'. Any exception gives false.
    /// </summary>
    public static bool Passt(string q, Dictionary<string, object> cfg)
    {
        try
        {
            object lz;
            if (cfg == null || !cfg.TryGetValue("lokal_zuerst", out lz) || lz == null || !(lz is bool ? (bool)lz : lz.ToString().ToLowerInvariant() == "true")) return false;
            var t = (q ?? "").Trim();
            if (t.Length < 4 || t.Length > 300) return false;
            if (BrainRouter.Nachdenken(t)) return false;
            if (Befehl.IsMatch(t)) return false;
            if (UeberSpirit.IsMatch(t) && !Regex.IsMatch(t, @"\b(mein\w*|unser\w*)\b", RegexOptions.IgnoreCase)) return false;
            return Persoenlich.IsMatch(t) || t.EndsWith("?");
        } catch { return false; }
    }

    // internationale Schreibweise neben der nationalen = das Modell wiederholt die Nummer zweimal.
    // Nationale Form weg, internationale bleibt. Nur wenn die Zahlen dieselben Ziffern haben
    public static string NummerEinmal(string t)
    {
        // Null or empty text comes back unchanged. If an exception occurs, the text is returned as
        // far as it had been processed.
        if (string.IsNullOrEmpty(t)) return t;
        try
        {
            // Formatierung egal (+66, 066, 66 werden als dasselbe erkannt), aber NUR
            // Telefonnummern (Ziffernzahl ähnlich). Andere Zahlen (Belegnummern etc.) bleiben
            foreach (Match m in Regex.Matches(t, @"\+\d{1,3}[\d \-]{6,}\d"))
            {
                // Digits only, e.g. '+66 81 234 5678' becomes '66812345678'. Each international
                // number is compared with every national candidate in the text.
                var same = Regex.Replace(m.Value, @"\D", "");
                // A national candidate starts with 0 and has at least seven characters. A leading
                // '(' or comma is captured as well, so it is removed together with the number.
                foreach (Match m2 in Regex.Matches(t, @"(\(|,\s*)?\b0\d[\d \-]{5,}\d\)?"))
                {
                    var same2 = Regex.Replace(m2.Value, @"\D", "");
                    // The national leading 0 is dropped before comparing. '081 234 5678' gives
                    // '0812345678', whose Substring(1) is '812345678', and '66812345678' ends with
                    // that, so every occurrence of the national form is deleted. Candidates with
                    // fewer than 7 digits are never removed.
                    if (same2.Length >= 7 && same.EndsWith(same2.Substring(1), StringComparison.Ordinal)) t = t.Replace(m2.Value, "");
                }
            }
            // Removes a leftover 'international' or 'internationale Schreibweise' label, with its
            // comma or brackets, when it stands directly before a '+' number. One space is left in
            // its place.
            t = Regex.Replace(t, @"\s*[,(]?\s*international(e Schreibweise)?:?\s*\)?\s*(?=\+)", " ", RegexOptions.IgnoreCase);
            // Drops empty bracket pairs left behind by the removals above.
            t = Regex.Replace(t, @"\(\s*\)", "");
            // Collapses doubled spaces and spaces before commas or periods that the deletions
            // created.
            t = Regex.Replace(t, @"\s{2,}", " ").Replace(" ,", ",").Replace(" .", ".").Trim();
        }
        catch { }
        return t;
    }

    static string Fenster(string text, string[] woerter, int max)
    {
        var zeilen = text.Replace("\r", "").Split('\n');
        int an = -1; int best = 0;
        for (int i = 0; i < zeilen.Length; i++)
        {
            string l = zeilen[i].ToLowerInvariant();
            int t = 0;
            foreach (var w in woerter) if (l.IndexOf(w, StringComparison.Ordinal) >= 0) t++;
            if (t > best) { best = t; an = i; }
        }
        if (an < 0) an = 0;
        var b = new StringBuilder();
        // The loop stops once the builder reaches max, so the last line may overshoot; the final
        // Substring then cuts it back.
        for (int i = Math.Max(0, an - 4); i < zeilen.Length && b.Length < max; i++)
        {
            string zl = zeilen[i].Trim();
            if (zl.Length > 0) b.Append(zl).Append(' ');
        }
        string outp = Regex.Replace(b.ToString(), @"\s+", " ").Trim();
        return outp.Length > max ? outp.Substring(0, max) : outp;
    }

    /// <summary>
    /// Writes the prompt and the reply to spirit_assistent_debug.txt in the temp folder, but only
    /// when the environment variable SPIRIT_DEBUG_ASSISTENT is exactly '1'. Write errors are
    /// swallowed, so logging cannot interrupt an answer.
    /// </summary>
    static void Debug(string sys, string txt)
    {
        try
        {
            if (Environment.GetEnvironmentVariable("SPIRIT_DEBUG_ASSISTENT") == "1")
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "spirit_assistent_debug.txt"), "=====\n" + sys + "\n--- ANTWORT: " + txt + "\n", Encoding.UTF8);
        }
        catch { }
    }

    // Datumskette normalisieren: DE 17.10.2026 / 17. Oktober 2026 / ISO 2026-10-17 / EN 17 Sep 2026 / Sep 17, 2026
    static readonly string[] MonDe = { "januar", "februar", "märz", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "dezember" };
    /// <summary>
    /// Three-letter English keys. The regexes capture only the first three letters of a month, so
    /// IndexOf + 1 gives the month number, and an unknown key gives 0.
    /// </summary>
    static readonly string[] MonEn3 = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    /// <summary>
    /// Adds a date as a yyyyMMdd key, so the same day written in different notations compares
    /// equal. A two-digit year becomes 20xx, e.g. 17.10.26 gives 20261017. A month outside 1–12,
    /// including the 0 that an unknown month name produces, or a day outside 1–31 adds nothing.
    /// </summary>
    static void DatumDazu(HashSet<string> s, int j, int m, int t)
    {
        if (j < 100) j += 2000;
        if (m >= 1 && m <= 12 && t >= 1 && t <= 31) s.Add(j.ToString("0000") + m.ToString("00") + t.ToString("00"));
    }

    // quelle = false: nur deutsche Schreibweisen (Antwort).
    // quelle = true: zusätzlich ISO- und englische Schreibweisen (Quellen)
    static HashSet<string> Daten(string x, bool quelle)
    {
        var s = new HashSet<string>();
        // 'maerz' is rewritten to 'märz' so both spellings hit the German month list.
        string t = (x ?? "").ToLowerInvariant().Replace("maerz", "märz");
        // German numeric form, e.g. '17.10.2026' gives 20261017.
        foreach (Match m in Regex.Matches(t, @"\b(\d{1,2})\.(\d{1,2})\.(\d{2,4})\b"))
            DatumDazu(s, int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value));
        // Written month with an optional dot after the day, e.g. '17. Oktober 2026'.
        foreach (Match m in Regex.Matches(t, @"\b(\d{1,2})\.?\s*(januar|februar|märz|april|mai|juni|juli|august|september|oktober|november|dezember)\s*(\d{4})\b"))
            DatumDazu(s, int.Parse(m.Groups[3].Value), Array.IndexOf(MonDe, m.Groups[2].Value) + 1, int.Parse(m.Groups[1].Value));
        if (quelle)
        {
            // ISO form yyyy-mm-dd, where the year comes first.
            foreach (Match m in Regex.Matches(t, @"\b(\d{4})-(\d{2})-(\d{2})\b"))
                DatumDazu(s, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            // '17 Sep 2026' or '17 September 2026'; [a-z]* absorbs the rest of a full month name.
            foreach (Match m in Regex.Matches(t, @"\b(\d{1,2})\s?(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\s?(\d{4})\b"))
                DatumDazu(s, int.Parse(m.Groups[3].Value), Array.IndexOf(MonEn3, m.Groups[2].Value) + 1, int.Parse(m.Groups[1].Value));
            // Weekday-prefixed form such as 'Thu, 17 Sep 2026'.
            foreach (Match m in Regex.Matches(t, @"\b(?:mon|tue|wed|thu|fri|sat|sun)\w*,?\s+(\d{1,2})\s+(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\s+(\d{4})\b"))
                DatumDazu(s, int.Parse(m.Groups[3].Value), Array.IndexOf(MonEn3, m.Groups[2].Value) + 1, int.Parse(m.Groups[1].Value));
            // Month-first order such as 'Sep 17, 2026', so the day is in group 2 and the year in
            // group 3.
            foreach (Match m in Regex.Matches(t, @"\b(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+(\d{1,2}),?\s+(\d{4})\b"))
                DatumDazu(s, int.Parse(m.Groups[3].Value), Array.IndexOf(MonEn3, m.Groups[1].Value) + 1, int.Parse(m.Groups[2].Value));
        }
        return s;
    }

    // Stehen alle Daten der Antwort im Kontext (oder ist es das heutige Datum)?
    public static bool DatenBelegt(string antwort, string kontext)
    {
        // If any exception occurs, the check counts as passed.
        try
        {
            // In the answer only German notations count, since the prompt asks for German. In the
            // sources every notation counts.
            var nimm = Daten(antwort, false);
            // An answer without dates passes.
            if (nimm.Count == 0) return true;
            var belegt = Daten(kontext, true);
            // Today's date always counts as covered, so naming the current day never fails the
            // check.
            belegt.Add(DateTime.Today.ToString("yyyyMMdd"));
            // Every date in the answer must be in the source set; one date that is not returns
            // false.
            foreach (var d in nimm) if (!belegt.Contains(d)) return false;
            return true;
        }
        catch { return true; }
    }

    /// <summary>
    /// Indexed by DayOfWeek, whose values start with Sunday = 0, so Sonntag comes first.
    /// </summary>
    static readonly string[] WT = { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag" };
    /// <summary>
    /// Lowercase month names used by WochentagRichtig to turn a written month into its number.
    /// </summary>
    static readonly string[] MON = { "januar", "februar", "märz", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "dezember" };
    // tatsächlichen Wochentag des Datums setzen (das Datum selbst bleibt unverändert)
    public static string WochentagRichtig(string t)
    {
        // Null or empty text comes back unchanged. If an exception occurs, the original text is
        // returned.
        if (string.IsNullOrEmpty(t)) return t;
        try
        {
            // Matches a weekday, an optional comma and 'den'/'dem', then the day, a month written
            // as a name or as 'mm.', and a four-digit year, e.g. 'Montag, 17. Oktober 2026'.
            return Regex.Replace(t, @"\b(Montag|Dienstag|Mittwoch|Donnerstag|Freitag|Samstag|Sonntag)(,?\s+(?:den|dem)?\s*)(\d{1,2})\.\s*(Januar|Februar|März|Maerz|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember|\d{1,2}\.)\s*(\d{4})", m =>
            {
                int tag = int.Parse(m.Groups[3].Value), jahr = int.Parse(m.Groups[5].Value);
                // A numeric month such as '10.' parses once the dot is trimmed. Otherwise the name
                // is looked up, which yields 0 when it is unknown.
                string mn = m.Groups[4].Value.ToLowerInvariant().Replace("maerz", "märz"); int mo; if (!int.TryParse(mn.TrimEnd('.'), out mo)) mo = Array.IndexOf(MON, mn) + 1;
                // Impossible dates such as 31. Februar keep the original text, so no DateTime is
                // ever built from them.
                if (mo < 1 || mo > 12 || tag < 1 || tag > DateTime.DaysInMonth(jahr, mo)) return m.Value;
                // Only the weekday word is swapped; the separator and the date after group 1 stay
                // as they were. 17.10.2026 is a Saturday, so 'Montag, 17.10.2026' becomes
                // 'Samstag, 17.10.2026'.
                return WT[(int)new DateTime(jahr, mo, tag).DayOfWeek] + m.Value.Substring(m.Groups[1].Value.Length);
            });
        }
        catch { return t; }
    }

    /// <summary>
    /// Folds text for comparison: lowercase, umlauts to plain vowels, ß to ss, then ae/oe/ue to
    /// single vowels. So 'Müller' and 'Mueller' both become 'muller', and 'Straße' becomes
    /// 'strasse'. The digraph rule applies everywhere, e.g. 'neue' becomes 'neu'.
    /// </summary>
    static string Falt(string s) { s = (s ?? "").ToLowerInvariant(); return s.Replace("ä", "a").Replace("ö", "o").Replace("ü", "u").Replace("ß", "ss").Replace("ae", "a").Replace("oe", "o").Replace("ue", "u"); }
    /// <summary>
    /// Question words and fillers in folded form. FaktAntwort removes these from topic terms, and
    /// the same set, minus 'mein'/'meine', supplies its tie-break words.
    /// </summary>
    static readonly HashSet<string> FaktStopp = new HashSet<string>(new[] { "heisst", "heissen", "lautet", "lauten", "habe", "hast", "haben", "wann", "welche", "welcher", "welches", "welchen", "meine", "meiner", "meinen", "meinem", "meines", "mein", "deine", "dein", "wieviel", "viel", "wohnt", "wohne", "sind", "nochmal", "noch", "eigentlich", "gesagt", "erzaehlt", "weisst", "kennst", "bitte", "kannst", "sagen", "sag", "wer", "was", "wie", "ist", "war", "the", "what", "my", "your", "name" });

    // Persönliche Fakt-Frage: gibt die Antwort direkt aus Spirits Gedächtnis (ohne Sprachmodell)
    public static string FaktAntwort(string q, string vaultDir)
    {
        // Returns null when the memory file is missing, the question has no topic terms, no bullet
        // line reaches the required number of hits, or anything throws. Antwort then moves on to
        // its register card fallback.
        try
        {
            string fp = Path.Combine(Path.Combine(vaultDir ?? "", "02_Spirit_Brain_Memory"), "spirit_gedaechtnis.md");
            if (!File.Exists(fp)) return null;
            var themen = new List<string>();
            // Topic terms are folded tokens of at least 4 characters that are not in FaktStopp,
            // cut to their first 5 characters so inflected forms still hit. For example,
            // 'geburtstag' becomes 'gebur'.
            foreach (var tok in Regex.Split(Falt(q), "[^a-z0-9]+"))
                if (tok.Length >= 4 && !FaktStopp.Contains(tok)) themen.Add(tok.Substring(0, Math.Min(tok.Length, 5)));
            if (themen.Count == 0) return null;
            // Fragewörter als Zusatzkriterium bei Gleichstand zählen
            var eigen = new List<string>();
            // Tie-break words are stop-list tokens of at least 3 characters, such as 'wann',
            // 'wohnt' or 'heisst'.
            foreach (var tok in Regex.Split(Falt(q), "[^a-z0-9]+"))
                if (tok.Length >= 3 && FaktStopp.Contains(tok) && tok != "mein" && tok != "meine") eigen.Add(tok);
            // When the question contains a mein... word, lines starting with '- mein' are
            // preferred on ties.
            bool frage3 = Regex.IsMatch(Falt(q), @"\bmein\w*\b");
            string treffer = null; int best = 0; int bestPos = int.MaxValue; int bestEigen = -1; int bestPers = -1;
            foreach (var zeile in File.ReadAllLines(fp, Encoding.UTF8))
            {
                var l = zeile.Trim();
                // Only bullet lines starting with '- ' can be an answer.
                if (!l.StartsWith("- ")) continue;
                // Lines that look like passwords, IBANs, PINs, TANs, tokens, API keys or keys are
                // skipped, so they are never returned.
                if (Regex.IsMatch(l, @"passw|kennwort|iban|\bpin\b|\btan\b|token|api.?key|schl(ü|ue)ssel", RegexOptions.IgnoreCase)) continue;
                var n = Falt(l);
                int hits = 0; int pos2 = int.MaxValue;
                // hits counts the topic terms found as substrings. pos2 is the earliest position
                // of any of them in the line.
                foreach (var th in themen) { int ix = n.IndexOf(th, StringComparison.Ordinal); if (ix >= 0) { hits++; if (ix < pos2) pos2 = ix; } }
                int eigenHits = 0;
                // Tie-break words only count when they match as whole words.
                foreach (var ek in eigen) if (Regex.IsMatch(n, @"\b" + Regex.Escape(ek) + @"\b")) eigenHits++;
                int personal = (frage3 && Regex.IsMatch(n, @"^-\s*mein\w*\b")) ? 1 : 0;
                if (hits == 0) continue;
                // More hits wins. With equal hits, a line whose first term appears more than 3
                // characters earlier wins. Within 3 characters, the '- mein' preference decides,
                // then equal-or-more tie-break hits. So among fully tied lines the last one in the
                // file is kept.
                bool choose = hits > best || (hits == best && (pos2 < bestPos - 3 || (Math.Abs(pos2 - bestPos) <= 3 && (personal > bestPers || (personal == bestPers && eigenHits >= bestEigen)))));
                if (choose)
                { best = hits; treffer = l; bestPos = pos2; bestEigen = eigenHits; bestPers = personal; }
            }
            // One or two terms must all hit; with more terms about two thirds, rounded up, must
            // hit. For example, 3 terms give (3*2+2)/3 = 2, 4 terms give 3, and 5 terms give 4.
            int noetig = themen.Count <= 2 ? themen.Count : (themen.Count * 2 + 2) / 3; if (treffer == null || best < noetig) return null;
            string roh = treffer.Substring(2).Trim();
            // Removes a trailing bracket holding a dd.mm.yyyy date or any text ending in a
            // four-digit year. For example, '- Mein Zahnarzt ist in der Altstadt (seit 2021)'
            // becomes 'Mein Zahnarzt ist in der Altstadt'.
            string ant = Regex.Replace(roh, @"\s*\((\d{2}\.\d{2}\.\d{4}|[^)]*\d{4})\)\s*$", "");
            // The trailing period is trimmed and added back, so the sentence ends with exactly
            // one.
            return "Das hast du mir gesagt: " + ant.TrimEnd('.') + ".";
        }
        catch { return null; }
    }

    /// <summary>
    /// A single short chat-completions request, used for the second attempt: a system and a user
    /// message, at most 160 tokens, temperature 0.1, 30 s timeouts and no proxy. It returns
    /// choices[0].message.content trimmed, or "" when the response lacks that shape. Network and
    /// HTTP errors are thrown to the caller.
    /// </summary>
    static string LmKurz(string model, string sys, string user)
    {
        var ser = new JavaScriptSerializer { MaxJsonLength = 8388608 };
        var msgs = new List<object>();
        msgs.Add(new Dictionary<string, object> { { "role", "system" }, { "content", sys } });
        msgs.Add(new Dictionary<string, object> { { "role", "user" }, { "content", user } });
        var payload = new Dictionary<string, object> { { "model", model }, { "max_tokens", 160 }, { "temperature", 0.1 }, { "messages", msgs.ToArray() } };
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:1234/v1/chat/completions");
        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.Proxy = null;
        var body = System.Text.Encoding.UTF8.GetBytes(ser.Serialize(payload));
        using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        string raw;
        using (var resp = req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) raw = sr.ReadToEnd();
        var data = ser.Deserialize<Dictionary<string, object>>(raw);
        var choices = data != null && data.ContainsKey("choices") ? data["choices"] as System.Collections.ArrayList : null;
        var first = choices != null && choices.Count > 0 ? choices[0] as Dictionary<string, object> : null;
        var msg = first != null ? first["message"] as Dictionary<string, object> : null;
        return msg != null && msg["content"] != null ? msg["content"].ToString().Trim() : "";
    }

    // history: letzte Runden [["user","..."],["assistant","..."]]
    public static string Antwort(string q, List<string[]> history, string vaultDir, Dictionary<string, object> cfg, out string label)
    {
        // label is set on every path: it stays empty on null returns, is 'Spirit' for memory or
        // card answers, and holds the model name and elapsed seconds for model answers.
        label = "";
        string[] eff = null;
        try { eff = BrainRouter.EffectiveLocal(cfg); } catch { }
        // Runs only when EffectiveLocal returns at least two entries with 'lmstudio' first. eff[1]
        // is the model name for both requests, and anything else returns null.
        if (eff == null || eff.Length < 2 || eff[0] != "lmstudio") return null;
        var t0 = DateTime.Now;
        // Suchworte: alle längeren (4+) Begriffe der Frage
        var words = Regex.Split((q ?? "").ToLowerInvariant(), @"[^\wäöüß]+");
        var woerter = new List<string>();
        foreach (var w in words) if (w.Length >= 4) woerter.Add(w);

        // Fundstellen sammeln
        var fund = new StringBuilder();
        // fund collects all context for the main prompt. hits holds only the register excerpts
        // used by the second attempt, kartenTreffer holds the cards for the fallback card, quellen
        // holds the labels stored with a remembered answer, and sicher counts register hits.
        var quellen = new List<string>();
        var hits = new List<string>();

        var kartenTreffer = new List<RegKarte>();
        int sicher = 0;
        try
        {
            // Each register hit becomes one fund entry, one hits entry and one card.
            foreach (var k in SpiritRegister.Suche(q, 4))
            {
                string nah = "";
                // Fenster um die Fundstelle; nur echte Textdateien, kleine Files
                if (k.Art == "dok" && k.Ort.Length > 0 && Regex.IsMatch(k.Ort, @"\.(md|txt)$", RegexOptions.IgnoreCase) && File.Exists(k.Ort) && new FileInfo(k.Ort).Length < 400000)
                    try { nah = Fenster(File.ReadAllText(k.Ort, Encoding.UTF8), woerter.ToArray(), 700); } catch { }
                // Fallback when the card is not a small .md or .txt file, or when its window came
                // out empty.
                if (nah.Length == 0) nah = SpiritRegister.Ausschnitt(k, q, 700);
                // Prepends the card's core data unless the excerpt already has a 'Kerndaten:'
                // marker, so the data appears only once.
                if (k.Kern.Length > 0 && nah.IndexOf("Kerndaten:", StringComparison.Ordinal) < 0) nah = "Kerndaten: " + k.Kern + "\n" + nah;
                fund.Append("[").Append(k.Beschriftung()).Append("] ").AppendLine(nah);
                hits.Add("[" + k.Beschriftung() + "] " + nah);
                kartenTreffer.Add(k);
                // For 'fund' cards the location itself is stored as the source; for other cards
                // the display label is stored.
                quellen.Add(k.Art == "fund" ? k.Ort : k.Beschriftung());
                sicher++;
            }
        }
        catch { }

        string gleichHinweis = "";
        // The extra hint is only fetched when the register returned something.
        if (sicher > 0)
            try { gleichHinweis = SpiritRegister.GleichHinweis(q); } catch { }

        // wenige Register-Treffer: zusätzlich Volltextsuche mit der Frage und den längsten Wörtern
        if (sicher < 2) try
        {
            // Queries run in this order: the full question first, then up to three distinct
            // non-stop words, longest first.
            var trefferBrief = new List<string>();
            trefferBrief.Add(q ?? "");
            var wB = new List<string>();
            foreach (var wb in woerter) if (!Stopp.Contains(wb) && !wB.Contains(wb)) wB.Add(wb);
            wB.Sort((a, b) => b.Length.CompareTo(a.Length));
            for (int i = 0; i < wB.Count && i < 3; i++) trefferBrief.Add(wB[i]);
            var fenster = new List<string[]>();   // name, path, preview
            var hintergrund = new List<string[]>(); // Chatlogs: nur als Hintergrund
            // Deduplicates results by file name, ignoring case, across all queries.
            var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in trefferBrief)
            {
                // decken die bisherigen Fenster schon die zwei längsten Wörter ab, reicht es
                if (b != (q ?? "") && fenster.Count >= 2)
                {
                    var gemaessDieserStelle = new StringBuilder();
                    foreach (var anker in fenster) gemaessDieserStelle.Append(anker[0]).Append(' ').Append(anker[2]).Append(' ');
                    string vorhanden = gemaessDieserStelle.ToString().ToLowerInvariant();
                    // Before each word query, once at least two windows exist, it checks whether
                    // their names and previews already contain the two longest words. If they do,
                    // the remaining queries are skipped.
                    bool decktFrage = true;
                    for (int i = 0; i < wB.Count && i < 2; i++) if (vorhanden.IndexOf(wB[i], StringComparison.Ordinal) < 0) { decktFrage = false; break; }
                    if (decktFrage) break;
                }
                var a2 = new Dictionary<string, object>();
                // The full question asks for up to 4 matches, and each word query asks for 2.
                a2["query"] = b; a2["limit"] = (b == (q ?? "")) ? 4 : 2;
                // The result must hold a 'matches' enumerable of dictionaries with 'name' and
                // 'preview', and optionally 'path'. Other entries are skipped.
                var r2 = CoreGuard.ExecuteTool("spirit_search_files", a2, vaultDir, cfg);
                if (r2.ContainsKey("matches") && r2["matches"] is System.Collections.IEnumerable)
                    foreach (var mo in (System.Collections.IEnumerable)r2["matches"])
                    {
                        var md = mo as Dictionary<string, object>; if (md == null) continue;
                        var pth = Convert.ToString(md.ContainsKey("path") ? md["path"] : ""); var nm = Convert.ToString(md["name"]);
                        if (!gesehen.Add(nm)) continue; // frühestes Fenster für diese Stelle gewinnt
                        // Matches whose path fits the chat-log pattern are kept as background
                        // only.
                        bool roh = Regex.IsMatch(pth, @"Gemini_Aktivitaet|09_Gemini_Verlauf|Chats|ANDERES_", RegexOptions.IgnoreCase);
                        (roh ? hintergrund : fenster).Add(new[] { nm, pth, Convert.ToString(md["preview"]) });
                    }
            }
            // Background entries are appended last, so they only fill slots that regular files
            // leave free.
            fenster.AddRange(hintergrund);
            // At most four entries reach the prompt. A small .md or .txt file gets a Fenster
            // window; otherwise the search preview is used.
            for (int i = 0; i < fenster.Count && i < 4; i++)
            {
                // Fenster um die Stelle, Dateien im Limit; sonst Auszug aus der Suche
                string nah = "";
                string pth = fenster[i][1];
                try { if (pth.Length > 0 && File.Exists(pth) && new FileInfo(pth).Length < 400000 && Regex.IsMatch(pth, @"\.(md|txt)$", RegexOptions.IgnoreCase)) nah = Fenster(File.ReadAllText(pth, Encoding.UTF8), woerter.ToArray(), 700); } catch { }
                if (nah.Length == 0) nah = fenster[i][2];
                fund.Append("[").Append(fenster[i][0]).Append("] ").AppendLine(nah);
            }
        }
        catch { }

        // offene Aufgaben, wenn gefragt
        try
        {
            // The task file is added only when the question mentions a task, to-do, 'erledigen' or
            // 'liste'. Only its last 2500 characters are kept.
            if (Regex.IsMatch(q ?? "", @"aufgabe|to-?do|erledigen|liste", RegexOptions.IgnoreCase))
            {
                var ap = Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "Spirit_Aufgaben.md");
                if (File.Exists(ap)) { var at = File.ReadAllText(ap, Encoding.UTF8); if (at.Length > 2500) at = at.Substring(at.Length - 2500); fund.Append("[Spirit_Aufgaben.md] ").AppendLine(at); }
            }
        }
        catch { }

        // Immer: Spirits eigenes Gedächtnis. Bei Treffern nur die zur Frage passenden Zeilen.
        var mem = new StringBuilder();
        try
        {
            string gp = Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "spirit_gedaechtnis.md");
            if (File.Exists(gp))
                foreach (var zl in File.ReadAllLines(gp, Encoding.UTF8))
                {
                    string l = zl.Trim();
                    if (!l.StartsWith("- ")) continue;
                    // Passwörter/IBANs nie in die KI-Fundstellen
                    if (Regex.IsMatch(l, @"passw|kennwort|iban|\bpin\b|token|api.?key|schl(ü|ue)ssel", RegexOptions.IgnoreCase)) continue;
                    // The memory block is capped at about 5000 characters, and reading stops at
                    // the first line that would exceed the cap.
                    if (mem.Length + l.Length > 5000) break;
                    // When the register had hits, a line is kept only if it contains the first
                    // five letters of a non-stop question word of at least five letters. For
                    // example, 'versicherung' keeps lines containing 'versi'.
                    if (hits.Count > 0)
                    {
                        string lo = l.ToLowerInvariant(); bool nah = false;
                        foreach (var w in woerter) if (w.Length >= 5 && !Stopp.Contains(w) && lo.IndexOf(w.Substring(0, 5), StringComparison.Ordinal) >= 0) { nah = true; break; }
                        if (!nah) continue;
                        // höchstens 8 passende Zeilen
                        if (Regex.Matches(mem.ToString(), "\n").Count >= 8) break;
                    }
                    mem.AppendLine(l);
                }
        }
        catch { }
        {
            string m = mem.ToString();
            if (m.Length == 0)
                // keine Zeilen aus der Datei: Gedächtnis aus dem Speicher nehmen
                try { m = SpiritGedaechtnis.Text ?? ""; } catch { }
            // aktuelle Dokumente, gekürzt
            string akt = "";
            try { akt = SpiritGedaechtnis.Aktuell ?? ""; if (akt.Length > 1200) akt = akt.Substring(0, 1200); } catch { }
            // ctx is everything the model saw plus the hint. All later checks on numbers, places
            // and dates test the answer against it.
            string ctx = m + "\n" + akt + "\n" + fund + "\n" + gleichHinweis;

            // German culture formatting, e.g. 'Samstag, 17.10.2026'.
            string heute = DateTime.Now.ToString("dddd, dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));
            // Prompt order: rules, owner facts, current documents if any, then search findings or
            // '(keine)'.
            string sys = "Du bist Spirit, der persönliche Assistent deines Besitzers. Heute ist " + heute + ".\n"
              + "REGELN: Antworte NUR mit Informationen aus FAKTEN und FUNDSTELLEN unten. Steht die Antwort dort nicht eindeutig, antworte genau: \"" + NichtGefunden + "\" Erfinde niemals Namen, Daten, Uhrzeiten, Beträge oder Nummern. Antworte kurz (1-3 Sätze), freundlich, in der Du-Form, auf Deutsch. Nenne jede Telefonnummer nur EINMAL, im internationalen Format mit Ländervorwahl (z. B. +66 81 234 5678), nie zusätzlich die nationale Schreibweise. Kommt die Antwort aus einer Fundstelle, nenne kurz die Quelle (z. B. \"laut deinem Brief vom Finanzamt\"). Keine Listen mit Dateinamen, keine Markdown-Zeichen.\n\n"
              + "In den FAKTEN meinen \"ich\", \"mein\" und \"meine\" immer den Besitzer (nicht Spirit). Sätze über Spirit betreffen nur Spirit.\n"
              + "FAKTEN (vom Besitzer selbst, am verlässlichsten):\n" + m + "\n"
              + (akt.Length > 0 ? "AKTUELLE DOKUMENTE:\n" + akt + "\n" : "")
              + "FUNDSTELLEN IM DATENTRESOR:\n" + (fund.Length > 0 ? fund.ToString() : "(keine)\n");
            var msgs = new List<object>();
            msgs.Add(new Dictionary<string, object> { { "role", "system" }, { "content", sys } });
            // Only the last two history entries are sent, and any role other than 'assistant' is
            // sent as 'user'.
            if (history != null)
                for (int i = Math.Max(0, history.Count - 2); i < history.Count; i++)
                    msgs.Add(new Dictionary<string, object> { { "role", history[i][0] == "assistant" ? "assistant" : "user" }, { "content", history[i][1] ?? "" } });
            msgs.Add(new Dictionary<string, object> { { "role", "user" }, { "content", q ?? "" } });

            string txt;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = 8388608 };
                // Same endpoint as LmKurz, but with up to 220 tokens and 45 s timeouts.
                var payload = new Dictionary<string, object> { { "model", eff[1] }, { "max_tokens", 220 }, { "temperature", 0.1 }, { "messages", msgs.ToArray() } };
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:1234/v1/chat/completions");
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 45000; req.ReadWriteTimeout = 45000; req.Proxy = null;
                var body = System.Text.Encoding.UTF8.GetBytes(ser.Serialize(payload));
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                string raw;
                using (var resp = req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) raw = sr.ReadToEnd();
                var data = ser.Deserialize<Dictionary<string, object>>(raw);
                var choices = data != null && data.ContainsKey("choices") ? data["choices"] as System.Collections.ArrayList : null;
                var first = choices != null && choices.Count > 0 ? choices[0] as Dictionary<string, object> : null;
                var msg = first != null ? first["message"] as Dictionary<string, object> : null;
                txt = msg != null && msg["content"] != null ? msg["content"].ToString() : "";
                // Removes any <think>…</think> section and bold markers before the checks.
                txt = Regex.Replace(txt, @"<think>[\s\S]*?</think>", "").Replace("**", "").Trim();
            }
            catch (Exception e) { Debug(sys, "FEHLER " + e.GetType().Name + ": " + e.Message); return null; }
            Debug(sys, txt);
            // An empty reply returns null, as does a request error, which is written to the debug
            // log first.
            if (txt.Length == 0) return null;

            // zweiter Versuch bei "nichts gefunden" trotz Fundstellen: ein knappes Modell
            // übersieht einen Treffer manchmal im Rauschen; harte Prüfung fängt Erfundenes weiter ab
            if (txt.Length < 220 && Regex.IsMatch(txt, @"(nicht|nichts|keine?n?)[^.]{0,60}(gefunden|finden|Informationen|Angaben|Hinweise)|nicht\s+(viel|genug)", RegexOptions.IgnoreCase)) txt = NichtGefunden;
            // Second attempt, only when register excerpts exist: the first two excerpts, cut to
            // 2600 characters, go to LmKurz with a shorter prompt. A non-empty reply replaces txt
            // and still passes through every check below.
            if (txt == NichtGefunden && hits.Count > 0)
            {
                try
                {
                    string vorbereitet = DateTime.Now.ToString("dd.MM.yyyy");
                    string treffer = string.Join("\n", hits.GetRange(0, Math.Min(2, hits.Count)).ToArray());
                    if (treffer.Length > 2600) treffer = treffer.Substring(0, 2600);
                    string sys2 = "Du bist Spirit, ein persönlicher Assistent. Heute ist der " + vorbereitet + ". Beantworte die Frage aus den FUNDSTELLEN in 1-2 Sätzen auf Deutsch (Du-Form) und nenne kurz die Quelle. Erfinde nichts. Passt keine Fundstelle zur Frage, sag: " + NichtGefunden + "\nFUNDSTELLEN:\n" + treffer;
                    string txt2 = LmKurz(eff[1], sys2, q ?? "");
                    Debug(sys2, txt2);
                    if (txt2.Length > 0)
                    {
                        if (txt2.Length < 220 && Regex.IsMatch(txt2, @"(nicht|nichts|keine?n?)[^.]{0,60}(gefunden|finden|Informationen|Angaben|Hinweise)|nicht\s+(viel|genug)", RegexOptions.IgnoreCase)) txt2 = NichtGefunden;
                        txt = txt2;
                    }
                }
                catch (Exception e2) { Debug("zweiter Versuch", "FEHLER " + e2.Message); }
            }

            // harte Prüfung: Antwortzahlen gegen alle Fundstellen
            string exact = Regex.Replace(ctx, @"\s", "");
            // Every number-like run in the answer must appear in the whitespace-free context. For
            // example, '14:30' passes when the context has 'um 14:30 Uhr'.
            foreach (Match mm in Regex.Matches(txt, @"\d[\d.,:/\-]*\d"))
            {
                string zahl = mm.Value;
                if (exact.IndexOf(zahl, StringComparison.Ordinal) < 0)
                {
                    // Datumszahlen: einzeln prüfen (Kontext könnte nur einen Teil enthalten)
                    bool teilbelegt = true;
                    // Otherwise each part of two or more digits is checked alone, and a part also
                    // counts without its leading zeros. So '17.10.2026' passes against
                    // '2026-10-17', and '07' passes when the context has '7'.
                    foreach (var teil in Regex.Split(zahl, @"\D+"))
                        if (teil.Length >= 2 && ctx.IndexOf(teil, StringComparison.Ordinal) < 0 && ctx.IndexOf(teil.TrimStart('0'), StringComparison.Ordinal) < 0)
                        { teilbelegt = false; break; }
                    if (!teilbelegt)
                    {
                        // The first unsourced number writes a GELB audit entry and turns the whole
                        // answer into NichtGefunden.
                        try { CoreGuard.AuditLog(vaultDir, "GELB", "assistent_lokal", "Zahl '" + zahl + "' stand in keiner Quelle -> nicht gefunden statt raten"); } catch { }
                        txt = NichtGefunden; break;
                    }
                }
            }
            // harte Prüfung: Ortsnamen aus der Frage in der Antwort müssen belegt sein
            if (txt != NichtGefunden)
            {
                string cl = ctx.ToLowerInvariant(); string tl = txt.ToLowerInvariant();
                // Capitalised words after nach/aus/in/bei in the question are treated as places.
                // Such a word fails the check when the answer repeats it, the context lacks it,
                // and the answer contains neither 'nicht' nor 'kein'.
                foreach (Match cm in Regex.Matches(q ?? "", @"\b(nach|aus|in|bei)\s+([A-ZÄÖÜ][\wäöüß\-]{2,})"))
                {
                    var nm = cm.Groups[2]; string low = nm.Value.ToLowerInvariant();
                    if (Stopp.Contains(low)) continue;
                    if (cl.IndexOf(low, StringComparison.Ordinal) < 0 && tl.IndexOf(low, StringComparison.Ordinal) >= 0 && !Regex.IsMatch(tl, @"nicht|kein"))
                    {
                        try { CoreGuard.AuditLog(vaultDir, "GELB", "assistent_lokal", "'" + nm.Value + "' stand in keiner Quelle -> nicht gefunden statt raten"); } catch { }
                        txt = NichtGefunden; break;
                    }
                }
            }
            // Also runs on NichtGefunden, which these two functions leave unchanged because it has
            // no digits or weekday.
            txt = NummerEinmal(txt);
            txt = WochentagRichtig(txt);
            // harte Prüfung: Datum in der Antwort muss in einer Quelle stehen
            if (txt != NichtGefunden && !DatenBelegt(txt, ctx))
            {
                // Logs the failed date check, then the answer falls back like after the other
                // checks.
                try { CoreGuard.AuditLog(vaultDir, "GELB", "assistent_lokal", "Datum in der Antwort stand in keiner Quelle -> Fundkarte statt KI-Satz"); } catch { }
                txt = NichtGefunden;
            }
            if (txt == NichtGefunden)
            {
                // Fallback order after a rejection: a memory line from FaktAntwort, then a card
                // from the register hits, otherwise NichtGefunden itself with the model label.
                string ok = FaktAntwort(q, vaultDir);
                if (ok != null) { label = "Spirit"; return ok; }
            }
            // sonst Fundkarte aus den Register-Treffern
            if (txt == NichtGefunden && kartenTreffer.Count > 0)
            {
                try
                {
                    string kk = SpiritRegister.Fundkarte(q, kartenTreffer);
                    if (kk.Length > 0) { label = "Spirit"; return kk; }
                }
                catch { }
            }
            // belegte Antwort als Fund merken
            if (txt != NichtGefunden)
            {
                // Only answers that passed every check are remembered, together with the joined
                // source labels.
                try { SpiritRegister.FundMerken(vaultDir, q, txt, string.Join("; ", quellen.ToArray())); } catch { }
            }
            // verwendeten Kontext merken
            try { SpiritGrounding.Kontext = ctx; } catch { }
            // The context is stored in SpiritGrounding.Kontext only on this path, not when a
            // memory or card answer returned earlier. The label reads like 'Spirit (auf deinem PC)
            // · model · 3 s', using whole seconds since Antwort started.
            label = Lang.T("Spirit (on your PC)", "Spirit (auf deinem PC)") + " · " + eff[1] + " · " + (int)(DateTime.Now - t0).TotalSeconds + " s";
            return txt;
        }
    }
}
}
