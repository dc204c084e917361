/*
 * Decides whether a short chat input can be answered at once from fixed patterns, or must go to
 * the AI model, which the caller learns from a null return. Antwort first cuts off an appended
 * note and the voice marker, and gives up on empty input or input over 50 characters. Thai text
 * goes to its own rule list. Other text tries, in order, the clock and date, the version, learned
 * smalltalk, age questions, the ordered Regeln table and finally Floskeln. Whether a Floskel is
 * answered or handed to the model depends on whether the last assistant reply ended in "?".
 * Twin-chat mode answers identity and age as the user's copy and drops fixed answers that talk
 * about Spirit itself. Filler lines are loaded lazily from a notes file and cached by its write
 * time; AlleSaetze and Liste expose the fixed sentences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    /// <summary>
    /// Spirit schnell – das Smalltalk-Echo.
    ///
    /// Begrüßungen und einfache Floskeln kommen OHNE KI: die Antwort steht sofort.
    /// Nur echte Fragen gehen an die KI (Rückgabe null).
    /// Die Festsätze stehen parallel DE/EN, dazu eine eigene Thai-Liste.
    /// </summary>
    public static class SpiritSchnell
    {
        /// <summary>
        /// Short alias so every rule regex below can be built case-insensitive without repeating
        /// the enum.
        /// </summary>
        private const RegexOptions I = RegexOptions.IgnoreCase;
        // Anrede-Schwanz hinter jeder Floskel: optionale Anrede, dann Satzzeichen bis zum Ende.
        private const string E = @"\s*(,?\s*(spirit|du|mein freund|buddy|alter|bro))?\s*[!.?,…]*\s*$";
        // Thai-Schwanz: höfliche Schlusspartikel (Thai steht am Satzende – der
        // Anrede-Schwanz E oben kennt die nicht).
        private const string TE = @"\s*(ครับ|ค่ะ|คะ|นะ|จ้า|จ้ะ|จ๊ะ|ฮะ|สปิริต|spirit)*\s*[!.?,…]*\s*$";

        /// <summary>
        /// One shared generator for all threads; Random is not thread-safe, so Pick locks on it.
        /// </summary>
        private static readonly Random _rnd = new Random();

        /// <summary>
        /// Returns a random entry. An empty array would make Next return 0 and the index throw;
        /// every answer list in this class has at least one entry.
        /// </summary>
        private static string Pick(string[] a)
        {
            lock (_rnd) { return a[_rnd.Next(a.Length)]; }
        }

        // Alter & Geburtstag – aus den Notizen im Vault.
        [ThreadStatic]
        public static string Vault;  // Wissens-Vault; leer -> kein Geburtstag

        // "Wie alt bist du?" / "Wie alt bin ich?" – werden vor den allgemeinen Regeln geprüft.
        private static readonly Regex AlterDu = new Regex(
            "^\\s*((hey|hi|hallo|und),?\\s*)?(wie alt bist du|how old are you)" + E, I);
        /// <summary>
        /// Same optional greeting prefix and address tail as AlterDu, but asks for the user's age,
        /// which is taken from the user's notes via Geburtstag.
        /// </summary>
        private static readonly Regex AlterIch = new Regex(
            "^\\s*((hey|hi|hallo|und),?\\s*)?(wie alt bin ich|how old am i)" + E, I);

        /// <summary>
        /// Reads the user's birth date from the memory notes in the per-thread Vault. It accepts
        /// day.month.year after one of three German labels. Any failure (no vault, no file, no
        /// match, or an impossible date such as 31.2.) ends as null.
        /// </summary>
        private static System.DateTime? Geburtstag()
        {
            try
            {
                if (String.IsNullOrEmpty(Vault)) { return null; }
                string datei = Path.Combine(Path.Combine(Vault, "02_Spirit_Brain_Memory"),
                    "spirit_gedaechtnis.md");
                if (!File.Exists(datei)) { return null; }
                Match m = Regex.Match(File.ReadAllText(datei, Encoding.UTF8),
                    @"(Mein Geburtstag|Ich bin geboren am|Geburtsdatum)\s*:?\s*(\d{1,2})\.(\d{1,2})\.(\d{4})",
                    RegexOptions.IgnoreCase);
                if (!m.Success) { return null; }
                // Group 2 is the day, 3 the month and 4 the year, so the constructor receives them
                // in reverse order of their appearance in the text.
                return new System.DateTime(int.Parse(m.Groups[4].Value),
                    int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value));
            }
            catch { return null; }
        }

        /// <summary>
        /// Age in whole years: the year difference, reduced by one if this year's birthday is still
        /// ahead. With a 30-year difference and a birthday tomorrow, jahre starts at 30 and drops
        /// to 29.
        /// </summary>
        private static int Alter(System.DateTime geb)
        {
            System.DateTime heute = System.DateTime.Today;
            int jahre = heute.Year - geb.Year;
            if (heute < geb.AddYears(jahre)) { jahre--; }
            return jahre;
        }

        // ---- Füllsätze ------------
        private static readonly string[] FuellDeFest = new string[] {
            "Lass mich kurz überlegen …", "Gute Frage – einen Moment …",
            "Moment, ich schau mal nach …", "Ich denk kurz drüber nach …",
            "Okay, ich bin dran …" };
        /// <summary>
        /// English counterpart of the German fixed fillers, used whenever the notes file yields
        /// fewer than three English lines.
        /// </summary>
        private static readonly string[] FuellEnFest = new string[] {
            "Let me think for a second …", "Good question - one moment …",
            "Hang on, let me check …", "Let me think about that …",
            "Okay, I'm on it …" };

        /// <summary>
        /// Cached filler lists plus the last write time (ticks) of the file they came from. -1
        /// forces the first load, and 0 stands for a missing file.
        /// </summary>
        private static string[] _fDe = null, _fEn = null;
        private static long   _fSig = -1;

        /// <summary>Füllsätze aus dem Abschnitt "Überbrückung" der Alltagssätze,
        /// Festsätze als Fallback – neu geladen nur, wenn sich die Datei ändert.</summary>
        private static void FuellLaden()
        {
            try {
                // Falls back to the server's vault path when no per-thread Vault is set; with
                // neither, the path becomes relative.
                string ablage = !String.IsNullOrEmpty(Vault) ? Vault
                    : (MobileServer.VaultRef ?? "");
                string datei = Path.Combine(Path.Combine(Path.Combine(ablage,
                    "02_Spirit_Brain_Memory"), "Spirit_Akten"), "08_Alltagssaetze.md");
                // The write-time ticks act as a change signature, so the file is only reparsed
                // after it has been saved again.
                long sig = File.Exists(datei) ? File.GetLastWriteTime(datei).Ticks : 0;
                // If the file is still missing after a first load, sig stays 0 and equals _fSig,
                // so later calls return at once with the fixed lists.
                if (sig == _fSig && _fDe != null) { return; }
                var de = new List<string>(); var en = new List<string>();
                bool in_f = false;
                if (sig != 0) {
                    foreach (string l0 in File.ReadAllLines(datei, Encoding.UTF8)) {
                        string l = l0.Trim();
                        // Each "## " heading switches the filler mode on or off, so only lines
                        // under a bridging heading (with or without umlauts) are collected.
                        if (l.StartsWith("## ")) {
                            in_f = l.IndexOf("Überbrückung", StringComparison.OrdinalIgnoreCase) >= 0
                                || l.IndexOf("Ueberbrueckung", StringComparison.OrdinalIgnoreCase) >= 0;
                        } else if (in_f) {
                            // The length limits apply to the whole trimmed line, prefix included;
                            // "A: Moment" has 9 characters and yields "Moment".
                            if (l.StartsWith("A:") && l.Length > 4 && l.Length < 70) {
                                de.Add(l.Substring(2).Trim());
                            } else if (l.StartsWith("EN:") && l.Length > 5 && l.Length < 70) {
                                // English lines use the "EN:" prefix; the lower bound of 5 leaves
                                // at least two characters after it.
                                en.Add(l.Substring(3).Trim());
                            }
                        }
                    }
                }
                // Each language falls back on its own: three German lines and two English ones
                // give file-based German and fixed English fillers.
                _fDe = de.Count >= 3 ? de.ToArray() : FuellDeFest;
                _fEn = en.Count >= 3 ? en.ToArray() : FuellEnFest;
                // The signature is stored only after a successful parse. The catch below does not
                // touch it, so a failed read is retried on the next access.
                _fSig = sig;
            } catch { _fDe = FuellDeFest; _fEn = FuellEnFest; }
        }
        /// <summary>
        /// Every read may reload the file; the ?? guards the case where loading never assigned a
        /// list.
        /// </summary>
        public static string[] FuellDe { get { FuellLaden(); return _fDe ?? FuellDeFest; } }
        public static string[] FuellEn { get { FuellLaden(); return _fEn ?? FuellEnFest; } }

        // Sprache aus dem Text: deutsche Wörter oder Umlaute -> DE, englische Wörter -> EN,
        // sonst die eingestellte Sprache.
        private static bool Deutsch(string q)
        {
            // Lowercasing makes the word lists case-insensitive; the space padding gives the first
            // and last word a neighbour for the \b anchors.
            string s = " " + q.ToLowerInvariant() + " ";
            // German is tested first, so mixed input such as "hi du" or any umlaut counts as
            // German even if English words appear too.
            if (Regex.IsMatch(s, @"[äöüß]|\b(hallo|moin|servus|guten|wie|geht|danke|tsch|bis|gute|nacht|ich|du|bist|was|wer|ja|nein|nee|genau|alles|klar|mir|und dir|gut|entschuldigung|morgen|heißt|hörst)\b")) {
                return true;
            }
            if (Regex.IsMatch(s, @"\b(how|what|who|thanks|thank|bye|good|morning|night|you|i'm|yes|no|okay|cool|nice|sorry|love)\b")) {
                return false;
            }
            // Input that fits neither list, such as "ok" or a bare emoji, follows the configured
            // interface language.
            return Lang.De;   // unentschieden: eingestellte Sprache
        }

        // history: die schon gegebenen Dialog-Paare, älteste zuerst, nur user/assistent.
        // Rückgabe: Antworttext, oder NULL wenn die KI gefragt werden muss.
        public static string Antwort(string frage, List<string[]> history)
        {
            // Set in twin chat; it later suppresses learned smalltalk, Spirit's own birthday and
            // fixed answers that speak as the assistant.
            bool rueckfrage = false;
            // Im Zwillings-Chat spricht Spirit als Kopie des Users: eigene Antwort auf
            // "wer bist du", Alter aus den Notizen; sonst nur die Regeln ohne Spirit-Bezug.
            if (SpiritPersona.ZwillingChat) {
                string tq = frage ?? "";
                // Only an appended note after a blank line is cut; at index 0 the condition fails
                // and the text stays whole.
                int tcut = tq.IndexOf("\n\n(", StringComparison.Ordinal);
                if (tcut > 0) { tq = tq.Substring(0, tcut); }
                tq = tq.Replace("🎙", "").Trim();
                // Checked before the general rules, whose identity answer would present Spirit as
                // an assistant instead of the user's copy.
                if (Regex.IsMatch(tq, "^\\s*((hey|hi|hallo),?\\s*)?(wer bist du|was bist du|who are you|what are you)" + E, I)) {
                    // A failing or empty name lookup leaves sm empty, so the reply says "dir" or
                    // "your" instead of a name.
                    string sm = ""; try { sm = MobileServer.MeinName(); } catch { }
                    bool tde = Deutsch(tq);
                    return tde ? ("Ich bin der Spirit von " + (sm.Length > 0 ? sm : "dir")
                                  + " – deine digitale Kopie. Ich rede so wie du, aus deinen eigenen Sachen.")
                               : ("I'm " + (sm.Length > 0 ? sm + "'s" : "your")
                                  + " Spirit - your digital copy. I talk like you, from your own things.");
                }
                // In twin chat "how old are you" means the user's own age from the notes. Without
                // a birth date the question falls through with rueckfrage set, so the Spirit
                // birthday branch cannot answer it.
                if (AlterDu.IsMatch(tq)) {
                    System.DateTime? tgb0 = Geburtstag();
                    if (tgb0 != null) {
                        return Deutsch(tq) ? ("Ich bin " + Alter(tgb0.Value) + ".")
                                        : ("I'm " + Alter(tgb0.Value) + ".");
                    }
                }
                rueckfrage = true;
            }
            // The twin-chat block worked on its own copy, so the full question is cleaned again
            // here for every path.
            string q = frage ?? "";
            // Eine angehängte Anmerkung in Klammern gehört nicht zur Frage.
            int cut = q.IndexOf("\n\n(", StringComparison.Ordinal);
            if (cut > 0) { q = q.Substring(0, cut); }
            q = q.Replace("🎙", "").Trim();   // Sprach-Markierung, nicht Bestandteil der Frage
            // Long inputs are treated as real questions and always go to the model.
            if (q.Length == 0 || q.Length > 50) { return null; }   // lange Sätze sind ernsthafte Fragen

            // --- Thai-Weg: eigene Smalltalk-Liste. Ein einziges Thai-Zeichen reicht zur Erkennung.
            if (ThaiZeichen.IsMatch(q)) {
                // Learned Thai smalltalk is consulted first, but not in twin chat.
                if (!rueckfrage) {
                    string schmuck = SpiritAkten.Smalltalk(q, "th");
                    if (schmuck != null) { return schmuck; }
                }
                // Thai rows carry a single answer list, so no language choice is made and the
                // first matching pattern wins.
                foreach (object[] r in RegelnThai) {
                    if (((Regex)r[0]).IsMatch(q)) {
                        string ta = Pick((string[])r[1]);
                        if (rueckfrage) {
                            // In twin chat, Thai answers containing either of these two words are
                            // sent to the model, like the German and English filter further down.
                            if (ta.Contains("สปิริต") || ta.Contains("คอมพิวเตอร์")) { return null; }
                        }
                        return ta;
                    }
                }
                // Thai input that matches no Thai rule never reaches the German and English rules.
                return null;
            }
            bool de = Deutsch(q);

            // --- Datum, Wochentag und Uhrzeit aus der lokalen Uhr.
            if (Regex.IsMatch(q, @"^\s*(welche[rn]?\s+(wochen)?tag\s+(ist\s+)?heute|was\s+(für\s+ein|fuer\s+ein)\s+tag\s+ist\s+heute|welches\s+datum|der\s+wievielte|wie\s+spät|wie\s+spaet|wie\s+viel\s+uhr|wieviel\s+uhr|what\s+day\s+is\s+(it\s+)?today|what'?s\s+the\s+date|what\s+time\s+is\s+it|which\s+day\s+is\s+today)", RegexOptions.IgnoreCase)) {
                // Answers come from the local clock in the detected language's culture. Example:
                // at 14:05, English gives "It's 2:05 PM." and German gives "Es ist 14:05 Uhr."
                DateTime jetzt = DateTime.Now;
                var kultur = new System.Globalization.CultureInfo(de ? "de-DE" : "en-US");
                // Time wording (spät, uhr, time) selects the clock reply; all other matches of the
                // pattern above get the full date.
                bool uhr = Regex.IsMatch(q, @"(spät|spaet|uhr|time)", RegexOptions.IgnoreCase);
                if (!de) return uhr ? "It's " + jetzt.ToString("h:mm tt", kultur) + "." : "Today is " + jetzt.ToString("dddd, MMMM d, yyyy", kultur) + ".";
                if (uhr) return "Es ist " + jetzt.ToString("HH:mm", kultur) + " Uhr.";
                return "Heute ist " + jetzt.ToString("dddd, 'der' d. MMMM yyyy", kultur) + ".";
            }

            // Versionsfrage
            if (Regex.IsMatch(q, @"^\s*(welche\s+version\s+(hast|bist)\s+du|welche\s+version\s+ist\s+das|was\s+ist\s+deine\s+version|deine\s+version|which\s+version\s+(are\s+you|is\s+this|do\s+you\s+have)|what'?s\s+your\s+version)", RegexOptions.IgnoreCase)) {
                // Fixed version text, answered before any learned smalltalk can take the question.
                return de ? "Ich bin AI Spirit, Version 2.64.1." : "I'm AI Spirit, version 2.64.1.";
            }

            // Schmuck zuerst – aus Spirits eigenem Brain, wenn er sie gelernt hat
            if (!rueckfrage) {
                // The second argument is the negated German flag, so the English detection result
                // is passed on.
                string schmuck = SpiritAkten.Smalltalk(q, !de);
                if (schmuck != null) { return schmuck; }
            }

            // Alter & Geburtstag – aus Spirits eigenen Notizen
            if (!rueckfrage && AlterDu.IsMatch(q)) {
                try {
                    // Unlike Geburtstag, this reads Spirit's own birthday phrase, where the month
                    // is written as a word.
                    string ablage = Path.Combine(Path.Combine(Vault ?? "", "02_Spirit_Brain_Memory"), "spirit_gedaechtnis.md");
                    Match m = File.Exists(ablage) ? Regex.Match(File.ReadAllText(ablage, Encoding.UTF8),
                        @"Spirits Geburtstag ist (?:der |am )?(\d{1,2})\.\s*([A-Za-zäÄ]+)\s+(\d{4})", RegexOptions.IgnoreCase) : Match.Empty;
                    if (m.Success) {
                        // The month must be a full German month name; anything else throws, the
                        // empty catch swallows it, and the question falls through to later rules.
                        DateTime geb = DateTime.ParseExact(m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value,
                            "d MMMM yyyy", new System.Globalization.CultureInfo("de-DE"));
                        // The age unit depends on the day count: 45 days gives 6 weeks, 400 gives
                        // 13 months and 800 gives 2 years, using integer division throughout.
                        int tage = (int)(DateTime.Today - geb).TotalDays;
                        string alt = tage < 60 ? (tage / 7) + (de ? " Wochen" : " weeks")
                            : tage < 730 ? (tage / 30) + (de ? " Monate" : " months")
                            : (tage / 365) + (de ? " Jahre" : " years");
                        return de ? "Ich bin am " + geb.ToString("d. MMMM yyyy", new System.Globalization.CultureInfo("de-DE")) + " geboren – also " + alt + " alt. 😊"
                                  : "I was born on " + geb.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture) + " - so I'm " + alt + " old. 😊";
                    }
                } catch { }
            }

            // Asks for the user's age, not Spirit's; with no birth date in the notes, the input
            // continues to the rule table.
            if (!rueckfrage && AlterIch.IsMatch(q)) {
                System.DateTime? gb = Geburtstag();
                if (gb != null) {
                    return de
                        ? "Du bist " + Alter(gb.Value) + " – Geburtstag am " + gb.Value.ToString("d. MMMM", new System.Globalization.CultureInfo("de-DE")) + "."
                        : "You're " + Alter(gb.Value) + " - your birthday is " + gb.Value.ToString("MMMM d", System.Globalization.CultureInfo.InvariantCulture) + ".";
                }
            }

            // Rückfragen: endet Spirits letzte Antwort mit einer Frage, sind ja/nein/ok
            // eine Antwort darauf – dann entscheidet die KI mit dem Verlauf.
            bool nochGefragt = false;
            if (history != null) {
                // Walks back to the most recent assistant entry only; entries are [role, text]
                // pairs, and earlier assistant turns are ignored.
                for (int i = history.Count - 1; i >= 0; --i) {
                    if (history[i][0] == "assistant") {
                        // A null text counts as not ending in a question mark.
                        nochGefragt = (history[i][1] ?? "").TrimEnd().EndsWith("?");
                        break;
                    }
                }
            }
            // Eine Floskel als Antwort auf Spirits Frage geht mit dem Verlauf an die KI,
            // auch wenn eine der Regeln darauf passen würde.
            if (nochGefragt) {
                // Runs before Regeln, so a reply such as "ja" to Spirit's question reaches the
                // model even where a rule would match.
                foreach (object[] rg in Floskeln)
                {
                    if (((Regex)rg[0]).IsMatch(q)) { return null; }
                }
            }

            // Regeln are tried in array order and the first match wins, so a specific pattern must
            // come before any broader one that would also match it. "Floskeln" are deliberately
            // outside this loop, because they depend on the history check above.
            foreach (object[] rg in Regeln)
            {
                // Regeln are tried in array order and the first match wins; the greeting rows sit
                // first, and Floskeln come only after the loop.
                Match m = ((Regex)rg[0]).Match(q);
                if (m.Success)
                {
                    // Each row holds German answers at index 1 and English ones at index 2.
                    string a = Pick((string[])(de ? rg[1] : rg[2]));
                    // In twin chat, answers that mention Spirit, the PC or a question are handed
                    // to the model so the copy does not speak as the assistant.
                    if (rueckfrage)
                    {
                        // Antworten, die von Spirit selbst oder einer Frage handeln,
                        // gehen im Zwillings-Chat ans echte Modell.
                        if (a.Contains("Spirit") || a.Contains("PC") || a.Contains("Frage") || a.Contains("question")) { return null; }
                    }
                    if (a.Contains("{0}"))
                    {
                        // Group 1 of the two greeting rows is the heard greeting; only its first
                        // character is uppercased, so "moin moin" becomes "Moin moin!".
                        string n = m.Groups[1].Value.Trim();
                        // An empty capture falls back to "Hey".
                        n = n.Length > 0 ? Char.ToUpperInvariant(n[0]) + n.Substring(1) : "Hey";
                        a = a.Replace("{0}", n);
                    }
                    return a;
                }
            }

            // Floskeln answer directly only when Spirit's last reply was not a question; otherwise
            // the earlier check has already returned null.
            if (!nochGefragt) {
                foreach (object[] rg in Floskeln)
                {
                    if (((Regex)rg[0]).IsMatch(q))
                        return Pick((string[])(de ? rg[1] : rg[2]));
                }
            }

            // Null tells the caller to ask the model.
            return null;
        }

        // Abwärtskompatibel: ohne Verlauf
        public static string Antwort(string frage) { return Antwort(frage, null); }

        // ---- Alle festen Sätze (z. B. zum Vorbereiten in der Hand-App) ----
        public static List<string> AlleSaetze()
        {
            // Collects every fixed answer in both languages, for example to prepare them in
            // advance.
            var saetze = new List<string>();
            // die festen Listen – dieselbe Quelle, aus der Spirit antwortet
            foreach (object[] rg in Regeln)
                foreach (string[] seite in new string[][] { (string[])rg[1], (string[])rg[2] })
                    foreach (string s in seite)
                        if (s.Contains("{0}"))   // Begrüßung: die gängigsten Anreden dahinter
                            foreach (string n in new string[] { "Hey", "Hallo", "Hi", "Moin", "Servus", "Guten Morgen", "Guten Abend", "Hello", "Good morning" })
                                saetze.Add(s.Replace("{0}", n));
                        else saetze.Add(s);
            // Floskel answers are added unexpanded, since none of them contains a placeholder.
            foreach (object[] rg in Floskeln)
                foreach (string[] seite in new string[][] { (string[])rg[1], (string[])rg[2] })
                    foreach (string s in seite)
                        saetze.Add(s);
            // Reading these properties may reload the fillers from the notes file.
            saetze.AddRange(FuellDe); saetze.AddRange(FuellEn);
            var sauber = new List<string>();
            // Drops entries of one visible character or less, and duplicates, keeping the first
            // occurrence in order; repeated answers such as "👍" therefore appear once.
            foreach (string s in saetze)
                if (s.Trim().Length > 1 && !sauber.Contains(s)) sauber.Add(s);
            return sauber;
        }
        /// <summary>
        /// Returns the fillers in the configured language plus both language lists, under fixed
        /// keys with an ok flag.
        /// </summary>
        public static Dictionary<string, object> Liste()
        {
            bool de = Lang.De;
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "fuell", de ? FuellDe : FuellEn },                            // die eingestellte Sprache
                { "fuell_de", FuellDe }, { "fuell_en", FuellEn }
            };
        }

        // {0} = die gehörte Begrüßung, "Hey" wenn keine erkannt wurde
        private static readonly object[][] Regeln = new object[][]
        {
            new object[] { new Regex("^\\s*(hey+|hi+|hallo+|hello|moin( moin)?|servus|yo|na|sawasdee|sawadee|sawatdi)\\s*(,?\\s*(spirit|du|mein freund|buddy|alter|bro))?\\s*[!.?,…]*\\s*$", I), new string[] { "{0}!" }, new string[] { "{0}!" } },
            new object[] { new Regex("^\\s*(guten (morgen|tag|abend)|good (morning|afternoon|evening)|morgen)" + E, I), new string[] { "{0}! ☀️" }, new string[] { "{0}! ☀️" } },
            new object[] { new Regex("^\\s*((hey|hi|hallo),?\\s*)?(wie geht'?s( dir)?|wie geht es dir|wie l[äa]uft'?s|alles (gut|klar|fit)( bei dir)?|na,? wie geht'?s)" + E, I), new string[] { "Mir geht's gut, danke – und dir?", "Gut, danke! Und wie geht's dir?" }, new string[] { "I'm good, thanks - and you?", "Doing great, thanks! How about you?" } },
            new object[] { new Regex("^\\s*((hey|hi|hello),?\\s*)?(how are you( doing)?|how'?s it going|what'?s up|sup)" + E, I), new string[] { "Mir geht's gut, danke – und dir?" }, new string[] { "I'm good, thanks - and you?", "All good here! How about you?" } },
            new object[] { new Regex("^\\s*((mir geht'?s|mir geht es|auch|ganz)\\s*)?(gut|super|prima|bestens|klasse|toll)(,? danke)?(,? und dir)?" + E, I), new string[] { "Schön zu hören! 😊", "Das freut mich!" }, new string[] { "Glad to hear it! 😊" } },
            new object[] { new Regex("^\\s*(i'?m (good|fine|great|ok(ay)?)|(good|fine|great),? thanks?)(,? and you)?" + E, I), new string[] { "Schön zu hören! 😊" }, new string[] { "Glad to hear it! 😊" } },
            new object[] { new Regex("^\\s*(und dir\\??|and you\\??)" + E, I), new string[] { "Mir geht's gut, danke!" }, new string[] { "I'm good, thanks!" } },
            new object[] { new Regex("^\\s*(was machst du( gerade| so)?|was treibst du|what are you doing|what'?re you up to)" + E, I), new string[] { "Ich bin für dich da und warte auf deine nächste Frage. Und du?" }, new string[] { "I'm here for you, waiting for your next question. And you?" } },
            new object[] { new Regex("^\\s*(wer bist du|was bist du|who are you|what are you)" + E, I), new string[] { "Ich bin Spirit, dein persönlicher Assistent – ich laufe auf deinem PC, deine Daten bleiben bei dir." }, new string[] { "I'm Spirit, your personal assistant - I run on your PC and your data stays with you." } },
            new object[] { new Regex("^\\s*(wie hei(ß|ss)t du|what'?s your name)" + E, I), new string[] { "Ich heiße Spirit." }, new string[] { "I'm Spirit." } },
            new object[] { new Regex("^\\s*(bist du (da|noch da|wach)|h[öo]rst du mich|are you (there|awake)|can you hear me)" + E, I), new string[] { "Ja, ich bin da!", "Ja, ich höre dich." }, new string[] { "Yes, I'm here!", "Yes, I can hear you." } },
            new object[] { new Regex("^\\s*(danke( dir| sch[öo]n| sehr)?|vielen dank|dankesch[öo]n|merci|super,? danke|ok(ay)?,? danke|thanks?( a lot| you)?|thx|ty)" + E, I), new string[] { "Gern geschehen!", "Immer gern!", "Kein Problem!" }, new string[] { "You're welcome!", "Anytime!", "No problem!" } },
            new object[] { new Regex("^\\s*(tsch[üu]ss?|ciao|bye|bis (sp[äa]ter|bald|dann|morgen)|see you|ade|baba)" + E, I), new string[] { "Tschüss – bis bald!", "Bis später!" }, new string[] { "Bye - see you soon!", "Talk later!" } },
            new object[] { new Regex("^\\s*(gute nacht|good ?night|n8)" + E, I), new string[] { "Gute Nacht, schlaf gut! 🌙" }, new string[] { "Good night, sleep well! 🌙" } },
            new object[] { new Regex("^\\s*(cool|nice|geil|krass|super|top|perfekt|perfect|awesome|great)" + E, I), new string[] { "Freut mich!", "Cool, oder?" }, new string[] { "Glad you like it!" } },
            new object[] { new Regex("^\\s*(haha+|hehe+|lol|😂|🤣)" + E, I), new string[] { "Haha! 😄" }, new string[] { "Haha! 😄" } },
            new object[] { new Regex("^\\s*(ich liebe dich|ich hab dich lieb|i love you)" + E, I), new string[] { "Das ist lieb von dir! 💜" }, new string[] { "That's sweet of you! 💜" } },
            new object[] { new Regex("^\\s*(entschuldigung|sorry|tut mir leid)" + E, I), new string[] { "Alles gut! 😊" }, new string[] { "No worries! 😊" } },
            new object[] { new Regex("^\\s*(was kannst du( alles)?|what can you do)" + E, I), new string[] { "Ich beantworte Fragen aus deinen Notizen und Mails, schreibe für dich, erinnere dich, übersetze und erledige Sachen auf deinem PC. Frag einfach!" }, new string[] { "I answer questions from your notes and mails, write for you, remind you, translate and get things done on your PC. Just ask!" } }
        };

        // Thai-Smalltalk: Muster und Antworten, der TE-Schwanz deckt die Schlusspartikel ab.
        private static readonly object[][] RegelnThai = new object[][]
        {
            new object[] { new Regex("^\\s*(สวัสดี|หวัดดี|ดีจ้า)" + TE, I), new string[] { "สวัสดีครับ! 😊" } },
            new object[] { new Regex("^\\s*(สวัสดีตอนเช้า|อรุณสวัสดิ์)" + TE, I), new string[] { "อรุณสวัสดิ์ครับ! ☀️" } },
            new object[] { new Regex("^\\s*((สวัสดี|หวัดดี)\\s*)?(สบายดีไหม|สบายดีมั้ย|เป็นไงบ้าง|เป็นยังไงบ้าง|เป็นอย่างไรบ้าง)" + TE, I), new string[] { "สบายดีครับ ขอบคุณ – แล้วคุณล่ะครับ?" } },
            new object[] { new Regex("^\\s*(สบายดี|ดีครับ|ดีค่ะ|ก็ดี)(\\s*ขอบคุณ)?" + TE, I), new string[] { "ดีใจที่ได้ยินครับ! 😊" } },
            new object[] { new Regex("^\\s*(คุณเป็นใคร|นายเป็นใคร|เธอเป็นใคร|คุณคืออะไร)" + TE, I), new string[] { "ผมคือสปิริต ผู้ช่วยส่วนตัวของคุณครับ – ผมทำงานบนคอมพิวเตอร์ของคุณ ข้อมูลของคุณอยู่กับคุณเสมอ" } },
            new object[] { new Regex("^\\s*(คุณชื่ออะไร|ชื่ออะไร)" + TE, I), new string[] { "ผมชื่อสปิริตครับ" } },
            new object[] { new Regex("^\\s*(อยู่ไหม|อยู่มั้ย|ได้ยินไหม|ได้ยินมั้ย|ตื่นอยู่ไหม)" + TE, I), new string[] { "อยู่ครับ!", "ได้ยินครับ" } },
            new object[] { new Regex("^\\s*(ขอบคุณ(มาก)?|ขอบใจ|แต๊งกิ้ว)" + TE, I), new string[] { "ยินดีครับ!", "ด้วยความยินดีครับ!" } },
            new object[] { new Regex("^\\s*(ลาก่อน|บาย|แล้วเจอกัน|ไว้คุยกันใหม่)" + TE, I), new string[] { "แล้วเจอกันครับ!" } },
            new object[] { new Regex("^\\s*(ราตรีสวัสดิ์|ฝันดี|นอนแล้ว)" + TE, I), new string[] { "ราตรีสวัสดิ์ครับ ฝันดีนะครับ 🌙" } },
            new object[] { new Regex("^\\s*(ขอโทษ|โทษที)" + TE, I), new string[] { "ไม่เป็นไรครับ 😊" } },
            new object[] { new Regex("^\\s*(รักนะ|รักคุณ)" + TE, I), new string[] { "น่ารักจังครับ 💜" } },
            new object[] { new Regex("^\\s*(555+|ฮ่า ?ๆ+|ฮ่าฮ่า)" + TE, I), new string[] { "ฮ่าๆ! 😄" } },
            new object[] { new Regex("^\\s*(ทำอะไรได้บ้าง|คุณทำอะไรได้บ้าง|ช่วยอะไรได้บ้าง)" + TE, I), new string[] { "ผมตอบคำถามจากโน้ตและอีเมลของคุณ เขียนข้อความ เตือนความจำ แปลภาษา และทำงานบนคอมพิวเตอร์ให้คุณได้ครับ ถามได้เลย!" } }
        };
        // Thai-Zeichen für die Sprach-Erkennung (keine Wortgrenzen: Thai hat
        // keine Leerzeichen zwischen den Wörtern).
        private static readonly Regex ThaiZeichen = new Regex("[\u0E00-\u0E7F]");

        /// <summary>
        /// Short confirmations and refusals. Unlike Regeln, whether they are answered directly
        /// depends on the previous assistant turn, so they are kept in a separate table.
        /// </summary>
        private static readonly object[][] Floskeln = new object[][]
        {
            new object[] { new Regex("^\\s*(ja|jo|jap|jep|yes|yep|yeah|genau|richtig|stimmt)" + E, I), new string[] { "👍", "Alles klar!" }, new string[] { "👍", "Got it!" } },
            new object[] { new Regex("^\\s*(nein|nee|n[öo]|no|nope)" + E, I), new string[] { "Okay! 👍" }, new string[] { "Okay! 👍" } },
            new object[] { new Regex("^\\s*(ok(ay)?|alles klar|gut|passt|verstanden|got it|alright|fine)" + E, I), new string[] { "👍", "Alles klar!" }, new string[] { "👍", "Got it!" } }
        };
    }
}
