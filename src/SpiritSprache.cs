/*
 * Decides whether text is German ("de") or English ("en"). Erkenne picks a language for an input
 * and falls back to the previous language when the evidence is weak. PasstZu checks whether an
 * answer fits a target language. Both lowercase the text, split it into letter words with
 * WortRegex and count hits in the fixed word sets, and any umlaut or ß adds 2 for German. Erkenne
 * first drops trailing parenthesised notes and honours explicit language requests. PasstZu also
 * uses short-reply words for answers of one or two words. SelbstTest runs fixed cases through both
 * and reports the totals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // Code-Switching-Erkennung (Deutsch/Englisch).
    //
    // Erkenne()/PasstZu() sind REINE Text-Funktionen: WortRegex zerlegt nur Buchstaben-Woerter,
    // die HashSets sind feste Wortlisten, und die Zaehllogik vergleicht nur.
    public static class SpiritSprache
    {
        /// <summary>
        /// Runs on lowercased text and keeps only letter runs, so apostrophes, digits and hyphens
        /// split words. "isn't" becomes "isn" and "t", and "Cloud-Backup" becomes "cloud" and
        /// "backup".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WortRegex = new System.Text.RegularExpressions.Regex("[a-zäöüß]+", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// The two sets share no word. Words in neither set, such as "was", "die", "also", "am" or
        /// "will", score nothing, so they never tip the count.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> DeEindeutig = ErstelleMenge("der", "das", "ein", "eine", "einem", "einen", "dem", "des", "kein", "keine", "keinen", "nicht", "nichts", "und", "oder", "aber", "denn", "weil", "wenn", "dass", "ob", "sondern", "ich", "du", "er", "sie", "wir", "ihr", "mir", "mich", "dir", "dich", "uns", "mein", "meine", "meiner", "meinen", "dein", "deine", "sein", "seine", "ist", "sind", "bin", "bist", "waren", "habe", "hast", "haben", "wird", "werden", "wurde", "kann", "kannst", "muss", "soll", "möchte", "wie", "wann", "wo", "warum", "wer", "welche", "mit", "von", "für", "auf", "aus", "bei");
        private static readonly System.Collections.Generic.HashSet<string> EnEindeutig = ErstelleMenge("the", "a", "this", "that", "these", "those", "no", "not", "never", "and", "or", "but", "because", "if", "when", "while", "whether", "although", "i", "you", "he", "she", "it", "we", "they", "me", "him", "her", "us", "them", "my", "your", "his", "our", "their", "mine", "yours", "myself", "is", "are", "were", "be", "been", "being", "have", "has", "had", "do", "does", "did", "would", "can", "could", "should", "must", "what", "where", "who", "why", "how", "which", "with", "from", "for", "about", "into", "between", "through", "before", "after", "under", "over");
        /// <summary>
        /// Used only by PasstZu for answers of at most two words. "keine", "nichts" and "no" also
        /// appear in the main sets, so they count there as well.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> DeKurzWoerter = ErstelleMenge("ja", "nein", "danke", "bitte", "gerne", "natürlich", "genau", "richtig", "falsch", "keine", "nichts");
        private static readonly System.Collections.Generic.HashSet<string> EnKurzWoerter = ErstelleMenge("yes", "no", "thanks", "thank", "please", "sure", "correct", "wrong", "none", "nothing", "sorry");
        /// <summary>
        /// An explicit request for a language overrides all word counting. These phrases are
        /// matched as whole words within the lowercased text.
        /// </summary>
        private static readonly string[] EnWuensche = new string[] { "auf englisch", "ins englische", "in english", "into english", "reply in english", "answer in english" };
        /// <summary>
        /// Checked only after the English requests in Erkenne, so a text holding both kinds of
        /// phrase is judged English.
        /// </summary>
        private static readonly string[] DeWuensche = new string[] { "auf deutsch", "ins deutsche", "in german", "into german", "reply in german", "answer in german" };
        /// <summary>
        /// Any of these adds 2 once in total, not once per character.
        /// </summary>
        private static readonly char[] DeutscheSonderzeichen = new char[] { 'ä', 'ö', 'ü', 'ß' };

        /// <summary>
        /// Builds a set with ordinal, case-sensitive comparison, so lookups need lowercase words.
        /// Duplicate words are ignored.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> ErstelleMenge(params string[] woerter)
        {
            System.Collections.Generic.HashSet<string> menge = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < woerter.Length; i++)
            {
                menge.Add(woerter[i]);
            }
            return menge;
        }

        /// <summary>
        /// Only "en" after trimming and lowercasing yields "en", so " EN " gives "en". Null, "",
        /// "english" and everything else give "de".
        /// </summary>
        private static string NormalisiereSprachCode(string sprache)
        {
            if (!string.IsNullOrEmpty(sprache))
            {
                string s = sprache.Trim().ToLowerInvariant();
                if (s == "en")
                {
                    return "en";
                }
            }
            return "de";
        }

        /// <summary>
        /// Repeatedly removes a parenthesised group that ends the text. "x (a) (b)" becomes "x",
        /// and "Was ist das? (Screenshot from English Chrome)" becomes "Was ist das?". For "(a
        /// (b))" the ')' after the last '(' is not the final character, so nothing is removed. A
        /// text that is entirely parenthesised becomes "".
        /// </summary>
        private static string EntferneKlammerEnde(string eingabe)
        {
            if (string.IsNullOrEmpty(eingabe))
            {
                return string.Empty;
            }
            string s = eingabe.Trim();
            while (s.EndsWith(")", System.StringComparison.Ordinal))
            {
                int start = s.LastIndexOf('(');
                if (start < 0)
                {
                    break;
                }
                int end = s.IndexOf(')', start + 1);
                if (end != s.Length - 1)
                {
                    break;
                }
                s = s.Substring(0, start).TrimEnd();
            }
            return s;
        }

        /// <summary>
        /// Finds a phrase only as whole words: the characters before and after it must not be
        /// letters. After a hit inside a longer word, it searches again from the next position. "in
        /// englishman" does not match "in english", but "bitte auf englisch zusammen" matches "auf
        /// englisch".
        /// </summary>
        private static bool EnthaeltEines(string textKlein, string[] muster)
        {
            for (int i = 0; i < muster.Length; i++)
            {
                int pos = textKlein.IndexOf(muster[i], System.StringComparison.Ordinal);
                while (pos >= 0)
                {
                    int ende = pos + muster[i].Length;
                    if ((pos == 0 || !char.IsLetter(textKlein[pos - 1])) && (ende == textKlein.Length || !char.IsLetter(textKlein[ende])))
                    {
                        return true;
                    }
                    pos = textKlein.IndexOf(muster[i], pos + 1, System.StringComparison.Ordinal);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns "de" or "en" and never anything else. Empty input, input that is only a
        /// parenthesised note, and inconclusive counts all return the previous language as
        /// normalised.
        /// </summary>
        public static string Erkenne(string text, string vorherige)
        {
            string voreingestellt = NormalisiereSprachCode(vorherige);
            if (string.IsNullOrEmpty(text))
            {
                return voreingestellt;
            }
            string bereinigt = EntferneKlammerEnde(text);
            if (string.IsNullOrEmpty(bereinigt))
            {
                return voreingestellt;
            }
            string klein = bereinigt.ToLowerInvariant();
            // An explicit request wins over counting, even in a text otherwise in the other
            // language. "Fasse meine letzte E-Mail bitte auf Englisch zusammen." gives "en".
            if (EnthaeltEines(klein, EnWuensche))
            {
                return "en";
            }
            if (EnthaeltEines(klein, DeWuensche))
            {
                return "de";
            }
            System.Text.RegularExpressions.MatchCollection woerter = WortRegex.Matches(klein);
            // One or two words keep the previous language: "Danke" after "en" stays "en". Two-word
            // requests such as "In English" were already handled above.
            if (woerter.Count <= 2)
            {
                return voreingestellt;
            }
            int de = 0;
            int en = 0;
            if (klein.IndexOfAny(DeutscheSonderzeichen) >= 0)
            {
                de += 2;
            }
            for (int i = 0; i < woerter.Count; i++)
            {
                string wort = woerter[i].Value;
                if (DeEindeutig.Contains(wort))
                {
                    de++;
                }
                if (EnEindeutig.Contains(wort))
                {
                    en++;
                }
            }
            // English needs the lead and at least two hits, or exactly one hit with no German.
            // "What was your name?" scores en 2 (what, your) against de 0. "Was my flight to
            // Lisbon confirmed?" scores en 1 (my) against de 0, and both give "en".
            if (en > de && (en >= 2 || (en == 1 && de == 0)))
            {
                return "en";
            }
            // German wins whenever it leads. "Was ist das?" scores de 2 (ist, das) against en 0.
            if (de > en && de >= 1)
            {
                return "de";
            }
            // Ties, including 0:0 for text made only of technical terms, keep the previous
            // language.
            return voreingestellt;
        }

        /// <summary>
        /// Returns true when the answer is acceptable for the target language. Empty or blank
        /// answers are rejected. Answers without letter words, such as "153", are accepted.
        /// </summary>
        public static bool PasstZu(string antwort, string sprache)
        {
            if (string.IsNullOrEmpty(antwort))
            {
                return false;
            }
            string kandidat = antwort.Trim();
            if (kandidat.Length == 0)
            {
                return false;
            }
            string ziel = NormalisiereSprachCode(sprache);
            string klein = kandidat.ToLowerInvariant();
            System.Text.RegularExpressions.MatchCollection woerter = WortRegex.Matches(klein);
            if (woerter.Count == 0)
            {
                return true;
            }
            int de = 0;
            int en = 0;
            bool deKurz = false;
            bool enKurz = false;
            if (klein.IndexOfAny(DeutscheSonderzeichen) >= 0)
            {
                de += 2;
            }
            for (int i = 0; i < woerter.Count; i++)
            {
                string wort = woerter[i].Value;
                if (DeEindeutig.Contains(wort))
                {
                    de++;
                }
                if (EnEindeutig.Contains(wort))
                {
                    en++;
                }
                if (DeKurzWoerter.Contains(wort))
                {
                    deKurz = true;
                }
                if (EnKurzWoerter.Contains(wort))
                {
                    enKurz = true;
                }
            }
            // For one or two words the short-reply flags decide. With target "de", the answer is
            // rejected when an English short word appears without a German one, or when English
            // leads with no German hit: "Sorry" fails. With target "en", a lone German short word
            // or any German lead fails, as in "Danke". "Madrid" scores nothing and passes.
            if (woerter.Count <= 2)
            {
                if (ziel == "de")
                {
                    if ((enKurz && !deKurz) || (en > de && en >= 1 && de == 0))
                    {
                        return false;
                    }
                    return true;
                }
                if ((deKurz && !enKurz) || de > en)
                {
                    return false;
                }
                return true;
            }
            // Longer answers fail only when the counts would make Erkenne pick the other language,
            // and ties pass. "That isn't in your documents." scores en 2 (that, your) against de
            // 0, so it fails for "de".
            if (ziel == "de")
            {
                if (en > de && (en >= 2 || (en == 1 && de == 0)))
                {
                    return false;
                }
                return true;
            }
            // "Das steht nicht in deinen Unterlagen." scores de 2 (das, nicht) against en 0, so it
            // fails for "en".
            if (de > en && de >= 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each row of the case table holds a label, the input, the previous language and the
        /// expected result. Returns "OK n/n", or "FEHLER failures/total" followed by one line per
        /// failed case.
        /// </summary>
        public static string SelbstTest()
        {
            int gesamt = 0;
            int ok = 0;
            System.Text.StringBuilder fehler = new System.Text.StringBuilder();
            string[][] erkenneFaelle = new string[][]
            {
                new string[] { "Pflicht 1: What was your name?", "What was your name?", "de", "en" },
                new string[] { "Pflicht 2: Was ist das?", "Was ist das?", "en", "de" },
                new string[] { "Pflicht 3a: ok behaelt de", "ok", "de", "de" },
                new string[] { "Pflicht 3b: ok behaelt en", "ok", "en", "en" },
                new string[] { "Pflicht 4a: Danke behaelt de", "Danke", "de", "de" },
                new string[] { "Pflicht 4b: Danke behaelt en (1 Wort)", "Danke", "en", "en" },
                new string[] { "Pflicht 5: Wo ist mein Flugticket?", "Wo ist mein Flugticket?", "en", "de" },
                new string[] { "Klammerzusatz EN ignorieren bei DE-Frage", "Was ist das? (Screenshot from English Chrome)", "en", "de" },
                new string[] { "Klammerzusatz bei Kurzeingabe ok", "ok (sent from mobile phone in London)", "de", "de" },
                new string[] { "Klammerzusatz DE ignorieren bei EN-Frage", "Where is my invoice from yesterday? (Notiz: Rechnung gestern)", "de", "en" },
                new string[] { "Expliziter Wunsch In English (2 Woerter)", "In English", "de", "en" },
                new string[] { "Expliziter Wunsch Auf Deutsch (2 Woerter)", "Auf Deutsch", "en", "de" },
                new string[] { "DE-Satz mit Wunsch auf Englisch", "Fasse meine letzte E-Mail bitte auf Englisch zusammen.", "de", "en" },
                new string[] { "EN-Satz mit Wunsch in German", "Please summarize my English invoice in German.", "en", "de" },
                new string[] { "Zwillingswort was am Satzanfang EN", "Was my flight to Lisbon confirmed?", "de", "en" },
                new string[] { "Zwillingswort was am Satzanfang DE", "Was steht heute auf meiner Liste?", "en", "de" },
                new string[] { "Zwillingswort die als Artikel DE", "Die Rechnung vom Zahnarzt ist bezahlt.", "en", "de" },
                new string[] { "Zwillingswort die als Verb EN", "Did my phone battery die yesterday?", "de", "en" },
                new string[] { "Zwillingswort also EN", "Also check my last invoice from Amazon.", "de", "en" },
                new string[] { "Zwillingswort also DE", "Also brauche ich noch meine Steuernummer.", "en", "de" },
                new string[] { "Zwillingswort am EN", "Am I scheduled for a call today?", "de", "en" },
                new string[] { "Zwillingswort will EN", "Will she send the contract before Friday?", "de", "en" },
                new string[] { "Lehnworte Cloud-Backup MacBook auf DE", "Wann läuft mein Cloud-Backup für das MacBook?", "en", "de" },
                new string[] { "Gleichstand 0:0 Fachbegriffe behaelt en", "Status Check 2026 PDF", "en", "en" },
                new string[] { "Leereingabe behaelt vorherige en", "   ", "en", "en" }
            };
            for (int i = 0; i < erkenneFaelle.Length; i++)
            {
                gesamt++;
                string[] fall = erkenneFaelle[i];
                string ergebnis = Erkenne(fall[1], fall[2]);
                if (ergebnis == fall[3])
                {
                    ok++;
                }
                else
                {
                    fehler.AppendFormat("FEHLER [{0}]: erwartet '{1}', erhalten '{2}'\n", fall[0], fall[3], ergebnis);
                }
            }
            // These cases share the counters and the error buffer with the Erkenne cases through
            // ref parameters, so the totals cover both functions.
            PruefePasstZu("PasstZu DE korrekt", "Das steht nicht in deinen Unterlagen.", "de", true, ref gesamt, ref ok, fehler);
            PruefePasstZu("PasstZu EN korrekt", "That isn't in your documents.", "en", true, ref gesamt, ref ok, fehler);
            PruefePasstZu("PasstZu EN-Antwort auf DE-Frage ablehnen", "That isn't in your documents.", "de", false, ref gesamt, ref ok, fehler);
            PruefePasstZu("PasstZu DE-Antwort auf EN-Frage ablehnen", "Das steht nicht in deinen Unterlagen.", "en", false, ref gesamt, ref ok, fehler);
            PruefePasstZu("PasstZu Zahl 153 neutral gueltig", "153", "de", true, ref gesamt, ref ok, fehler);
            PruefePasstZu("PasstZu Eigenname Madrid neutral gueltig", "Madrid", "en", true, ref gesamt, ref ok, fehler);
            PruefePasstZu("PasstZu leere Antwort ungueltig", "   ", "de", false, ref gesamt, ref ok, fehler);
            if (ok == gesamt)
            {
                return string.Format("OK {0}/{1}", ok, gesamt);
            }
            return string.Format("FEHLER {0}/{1}\n{2}", gesamt - ok, gesamt, fehler.ToString().TrimEnd());
        }

        /// <summary>
        /// Records one PasstZu case. It always increments gesamt, increments ok only on a match,
        /// and appends a line to fehler on a mismatch.
        /// </summary>
        private static void PruefePasstZu(string name, string antwort, string sprache, bool erwartet, ref int gesamt, ref int ok, System.Text.StringBuilder fehler)
        {
            gesamt++;
            bool ergebnis = PasstZu(antwort, sprache);
            if (ergebnis == erwartet)
            {
                ok++;
            }
            else
            {
                fehler.AppendFormat("FEHLER [{0}]: erwartet {1}, erhalten {2}\n", name, erwartet, ergebnis);
            }
        }
    }
}
