using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // Rules over profile proposals (spirit_profil_vorschlag.md) and the owner's own lines.
    // The extra part of a proposal line (Zusatz) is "" or " | Belege: N | überholt | Rückfrage":
    // it stands between "Datum: …" and " | ID: …" and must keep the line parseable.
    public static class SpiritCharakter
    {
        /// <summary>
        /// Matches placeholders (none, n/a, dashes, question marks, protected markers),
        /// [SPIRIT_…_n] tokens, statements about the assistant or a model instead of the owner, and
        /// empty ones like "ich ist ein mensch".
        /// </summary>
        static readonly Regex Unsinn = new Regex(@"^(keine?|unbekannt|unknown|none|n/?a|-+|\?+|\[geschützt\]|\[protected\])\.?$|\[SPIRIT_[A-Z]+_\d+\]|\b(spirit|die ki|der assistent|chatgpt|claude|gemini|das modell|the ai|the assistant)\b\s+(ist|hat|kann|soll|is|has|can)\b|^(der besitzer|der nutzer|ich)\s+(ist|hat)\s+(eine person|ein mensch|jemand|etwas)\.?$", RegexOptions.IgnoreCase);
        static readonly Regex Subjekt = new Regex(@"^(der besitzer|die besitzerin|der nutzer|die nutzerin|er|sie|ich)\s+(\w+)\s+(\w+)", RegexOptions.IgnoreCase);

        // Verbs of facts that have only one current value (a new place to live replaces the old one).
        static readonly Regex Einmalig = new Regex(@"^(wohnt|wohne|lebt|lebe|hei(ß|ss)t|hei(ß|ss)e|arbeitet|arbeite)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Lowercase, keeping only letters, digits and spaces: "Ich wohne in Berlin." and "ich
        /// wohne in berlin" get the same key.
        /// </summary>
        static string Kern(string fakt) { return Regex.Replace((fakt ?? "").ToLowerInvariant(), @"[^\p{L}\p{N} ]", "").Trim(); }

        // All entries: older facts of the same category and subject that a newer one replaces are
        // marked superseded, the same fact from other sources counts as further evidence; open entries
        // first, then more evidence, then the newest.
        public static List<BrainProfileProposal> Ordnen(List<BrainProfileProposal> list)
        {
            // The list is a copy, so the caller's order stays. The proposal objects are shared,
            // though: Belege and Ueberholt change on them.
            var l = new List<BrainProfileProposal>(list ?? new List<BrainProfileProposal>());
            var gleiche = new Dictionary<string, List<BrainProfileProposal>>();
            foreach (var p in l)
            {
                string k = Kern(p.Fact);
                List<BrainProfileProposal> g;
                if (!gleiche.TryGetValue(k, out g)) { g = new List<BrainProfileProposal>(); gleiche[k] = g; }
                g.Add(p);
            }
            foreach (var g in gleiche.Values)
            {
                var quellen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in g) quellen.Add(p.Source);
                // Belege only ever rises, so a higher count read from the file is kept. Sources
                // compare case-insensitively: "chat", "CHAT" and "gemini" count 2.
                foreach (var p in g) p.Belege = Math.Max(p.Belege, quellen.Count);
            }
            // "Der Besitzer wohnt in A" (old) and "Der Besitzer wohnt in B" (newer): the old one is superseded.
            foreach (var a in l)
                foreach (var b in l)
                {
                    // Every ordered pair is checked. Rejected entries neither supersede nor get
                    // superseded.
                    if (a == b || a.State == "rejected" || b.State == "rejected" || a.Category != b.Category) continue;
                    Match ma = Subjekt.Match(a.Fact.Trim()), mb = Subjekt.Match(b.Fact.Trim());
                    // Only the verb is compared, in its exact form. "Ich wohne" and "Der Besitzer
                    // wohnt" are therefore never paired.
                    if (!ma.Success || !mb.Success || !string.Equals(ma.Groups[2].Value, mb.Groups[2].Value, StringComparison.OrdinalIgnoreCase) || !Einmalig.IsMatch(ma.Groups[2].Value)) continue;
                    // Dates compare ordinally, so they must be stored in a sortable form. Equal
                    // dates supersede nothing, and accepted facts are never marked. The flag is
                    // only set here, never cleared.
                    if (Kern(a.Fact) != Kern(b.Fact) && string.CompareOrdinal(a.Date, b.Date) < 0 && a.State != "accepted") a.Ueberholt = true;
                }
            // The original position is the last tie-break; it makes the unstable List.Sort give
            // the same order every time.
            var idx = new Dictionary<BrainProfileProposal, int>();
            for (int i = 0; i < l.Count; i++) idx[l[i]] = i;
            l.Sort((x, y) =>
            {
                // Open comes before every other state, accepted and rejected alike.
                int c = (x.State == "open" ? 0 : 1).CompareTo(y.State == "open" ? 0 : 1);
                if (c == 0) c = y.Belege.CompareTo(x.Belege);
                if (c == 0) c = string.CompareOrdinal(y.Date, x.Date);
                return c != 0 ? c : idx[x].CompareTo(idx[y]);
            });
            return l;
        }

        public static string FrageSatz(BrainProfileProposal p, bool de)
        {
            string f = (p == null ? "" : p.Fact).Trim().TrimEnd('.');
            if (de) return "Stimmt das: " + (DuForm(f) ?? f) + "?";
            return "Is this right: " + f + "?";
        }

        // An open, current proposal for today's question: a follow-up question first, then the best supported.
        public static BrainProfileProposal WaehleTagesfrage(List<BrainProfileProposal> offene)
        {
            BrainProfileProposal best = null;
            foreach (var p in offene ?? new List<BrainProfileProposal>())
            {
                if (p.State != "open" || p.Ueberholt || IstUnsinnFakt(p.Fact)) continue;
                // A follow-up question beats any amount of evidence. On equal evidence the earlier
                // entry stays (strict >), so on Ordnen's output the newest wins.
                if (best == null || (p.Rueckfrage && !best.Rueckfrage) || (p.Rueckfrage == best.Rueckfrage && p.Belege > best.Belege)) best = p;
            }
            return best;
        }

        static readonly string[][] Verben = { new[] { "ist", "bist" }, new[] { "bin", "bist" }, new[] { "hat", "hast" }, new[] { "habe", "hast" }, new[] { "war", "warst" }, new[] { "kann", "kannst" }, new[] { "will", "willst" }, new[] { "mag", "magst" }, new[] { "muss", "musst" }, new[] { "darf", "darfst" }, new[] { "weiß", "weißt" } };
        static readonly string[][] Pronomen = { new[] { "sein", "dein" }, new[] { "seine", "deine" }, new[] { "seinen", "deinen" }, new[] { "seinem", "deinem" }, new[] { "seiner", "deiner" }, new[] { "seines", "deines" }, new[] { "ihr", "dein" }, new[] { "ihre", "deine" }, new[] { "ihren", "deinen" }, new[] { "ihrem", "deinem" }, new[] { "ihrer", "deiner" },
            new[] { "mein", "dein" }, new[] { "meine", "deine" }, new[] { "meinen", "deinen" }, new[] { "meinem", "deinem" }, new[] { "meiner", "deiner" }, new[] { "mir", "dir" }, new[] { "mich", "dich" }, new[] { "ihm", "dir" }, new[] { "ihn", "dich" } };

        // "Der Besitzer wohnt in Berlin." / "Ich wohne in Berlin." -> "Du wohnst in Berlin"; null when the sentence has no such subject.
        public static string DuForm(string fakt)
        {
            string f = (fakt ?? "").Trim().TrimEnd('.', '!');
            Match m = Regex.Match(f, @"^(der besitzer|die besitzerin|der nutzer|die nutzerin|er|sie|ich)\s+(\S+)(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string verb = m.Groups[2].Value, rest = m.Groups[3].Value, v = null;
            foreach (string[] x in Verben) if (string.Equals(x[0], verb, StringComparison.OrdinalIgnoreCase)) v = x[1];
            if (v == null)
            {
                // One ending is removed: "wohnt" -> "wohn" + "st", "arbeitet" -> "arbeit" + "est",
                // "heißt" -> "heiß" + "t".
                string stamm = Regex.Replace(verb, "(e|t|et)$", "");
                // The verb test has no IgnoreCase: a capitalised unknown verb, or a stem shorter
                // than 2, gives null.
                if (stamm.Length < 2 || !Regex.IsMatch(verb, "^[a-zäöüß]+$")) return null;
                v = stamm + (Regex.IsMatch(stamm, "(s|ß|x|z)$") ? "t" : Regex.IsMatch(stamm, "(d|t)$") ? "est" : "st");
            }
            // Whole words only, and case-sensitive: "Sein" at the start of a clause stays
            // unchanged.
            foreach (string[] p in Pronomen) rest = Regex.Replace(rest, @"\b" + p[0] + @"\b", p[1]);
            return "Du " + v + rest;
        }

        // Only the owner's own lines: in chat imports the blocks after "### Nutzer", in Gemini activity the
        // text after "Eingegebener Prompt:". Text without these markers comes back unchanged.
        public static string EigeneZeilen(string mdText)
        {
            string t = mdText ?? "";
            bool chat = t.IndexOf("\n### Nutzer", StringComparison.Ordinal) >= 0 || t.StartsWith("### Nutzer", StringComparison.Ordinal);
            bool gemini = t.IndexOf("Eingegebener Prompt:", StringComparison.Ordinal) >= 0;
            if (!chat && !gemini) return t;
            var sb = new StringBuilder();
            bool eigen = false;
            foreach (string roh in t.Replace("\r", "").Split('\n'))
            {
                // Any "### " heading switches the mode, and only "### Nutzer" switches it on.
                // Heading lines and text before the first heading are dropped.
                if (chat && roh.StartsWith("### ")) { eigen = roh.StartsWith("### Nutzer"); continue; }
                if (chat && eigen) { sb.Append(roh).Append('\n'); continue; }
                if (gemini)
                {
                    int i = roh.IndexOf("Eingegebener Prompt:", StringComparison.Ordinal);
                    // Only the rest of the line after the marker is kept. Further lines of a
                    // multi-line prompt are not.
                    if (i >= 0) sb.Append(roh.Substring(i + "Eingegebener Prompt:".Length).Trim()).Append('\n');
                }
            }
            return sb.ToString();
        }

        public static bool IstUnsinnFakt(string fakt)
        {
            string f = (fakt ?? "").Trim();
            // Under 4 characters, or without two letters in a row, the fact counts as nonsense.
            if (f.Length < 4 || !Regex.IsMatch(f, @"\p{L}{2}")) return true;
            return Unsinn.IsMatch(f);
        }

        public static void ZusatzLesen(BrainProfileProposal p, string rest)
        {
            if (p == null) return;
            foreach (string teil in (rest ?? "").Split('|'))
            {
                string t = teil.Trim();
                Match m = Regex.Match(t, @"^Belege:\s*(\d+)$");
                // At least 1. A digit run beyond the int range makes int.Parse throw
                // OverflowException.
                if (m.Success) p.Belege = Math.Max(1, int.Parse(m.Groups[1].Value));
                else if (t == "überholt") p.Ueberholt = true;
                else if (t == "Rückfrage") p.Rueckfrage = true;
            }
        }

        public static string Zusatz(BrainProfileProposal p)
        {
            if (p == null) return "";
            var sb = new StringBuilder();
            // Belege 1 is not written, because ZusatzLesen treats a missing count as no change.
            // The words must match those ZusatzLesen compares exactly.
            if (p.Belege > 1) sb.Append(" | Belege: ").Append(p.Belege);
            if (p.Ueberholt) sb.Append(" | überholt");
            if (p.Rueckfrage) sb.Append(" | Rückfrage");
            return sb.ToString();
        }

        // The style profile (Markdown) from the owner's own messages; kurz = the one line for the prompt.
        public static string StilAuswerten(List<string> eigene, out string kurz)
        {
            kurz = "";
            var saetze = new List<string>();
            foreach (string e in eigene ?? new List<string>()) if (!string.IsNullOrWhiteSpace(e)) saetze.Add(e.Trim());
            // Fewer than 20 non-blank messages: no profile, and kurz stays "".
            if (saetze.Count < 20) return "";
            double laenge = 0; int emojis = 0, ausruf = 0, frage = 0, klein = 0;
            var woerter = new Dictionary<string, int>();
            var gruesse = new Dictionary<string, int>();
            foreach (string s in saetze)
            {
                var w = Regex.Matches(s, @"[\p{L}']+");
                laenge += w.Count;
                // Counts surrogate pairs (emoji outside the BMP) and symbols U+2600–U+27BF. The
                // threshold below uses this total, so one message full of emojis can be enough.
                emojis += Regex.Matches(s, @"[\uD83C-\uDBFF][\uDC00-\uDFFF]|[☀-➿]").Count;
                if (s.Contains("!")) ausruf++;
                if (s.EndsWith("?")) frage++;
                // s is trimmed and not blank, so s[0] exists.
                if (char.IsLower(s[0])) klein++;
                Match g = Regex.Match(s, @"^(hallo|hi|hey|moin|servus|guten (morgen|tag|abend)|na)\b", RegexOptions.IgnoreCase);
                if (g.Success) { string k = g.Value.ToLowerInvariant(); int n; gruesse.TryGetValue(k, out n); gruesse[k] = n + 1; }
                foreach (Match x in w)
                {
                    string k = x.Value.ToLowerInvariant();
                    if (k.Length < 4 || Array.IndexOf(CoreGuard.StopWords, k) >= 0) continue;
                    int n; woerter.TryGetValue(k, out n); woerter[k] = n + 1;
                }
            }
            int anzahl = saetze.Count;
            double schnitt = laenge / anzahl;
            var typisch = new List<KeyValuePair<string, int>>(woerter);
            typisch.Sort((a, b) => b.Value.CompareTo(a.Value));
            var top = new List<string>();
            // The list is sorted in descending order, so the first word under 3 uses ends it. At
            // most 8 words.
            foreach (var x in typisch) { if (x.Value < 3 || top.Count >= 8) break; top.Add(x.Key); }
            string gruss = "";
            foreach (var x in gruesse) if (gruss.Length == 0 || x.Value > gruesse[gruss]) gruss = x.Key;
            // 93 words in 10 messages -> 9.3 -> "mittellange Sätze (im Schnitt 9 Wörter)".
            string laengeText = schnitt < 8 ? "kurze Sätze" : schnitt < 16 ? "mittellange Sätze" : "lange Sätze";
            var teile = new List<string> { laengeText + " (im Schnitt " + Math.Round(schnitt) + " Wörter)" };
            // Thresholds: emojis at least one per five messages, exclamation marks in 25 %, a
            // lowercase start in half.
            if (emojis * 5 >= anzahl) teile.Add("gern mit Emojis");
            if (ausruf * 4 >= anzahl) teile.Add("oft mit Ausrufezeichen");
            if (klein * 2 >= anzahl) teile.Add("meist klein geschrieben");
            if (gruss.Length > 0) teile.Add("grüßt mit „" + gruss + "“");
            if (top.Count > 0) teile.Add("typische Wörter: " + string.Join(", ", top.ToArray()));
            kurz = string.Join("; ", teile.ToArray());
            var md = new StringBuilder("# Spirit-Stil (selbst gezählt aus " + anzahl + " eigenen Nachrichten)\n\n");
            foreach (string t in teile) md.Append("- ").Append(t).Append('\n');
            // Integer division rounds down: 7 questions in 20 messages -> 35.
            md.Append("- Fragen: ").Append(frage * 100 / anzahl).Append(" % der Nachrichten\n\n");
            md.Append("**Kurz für deinen persönlichen Spirit:** ").Append(kurz).Append('\n');
            return md.ToString();
        }
    }
}
