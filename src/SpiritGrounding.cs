/*
 * Checks a chat answer against the material its request had available. Kennungen and
 * BetraegeUndDaten turn text into normalised keys (M:, I:, T:, B:, D:), and Pruefe compares the
 * answer's keys with those of the corpus that Quellen assembles, returning the first key it cannot
 * back. Per-thread fields hold the request's context and tool output, so Reset, the Kontext
 * assignment, AddTool, Quellen and Pruefe have to run on the same thread in that order. Rueckfall
 * offers a model-free quote taken from source lines. ZielSprache, IstEnglisch and SprachZusatz
 * pick the answer language, and the main chat's last language is kept in one static field shared
 * by all threads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Media;
using System.Drawing.Imaging;
using System.Speech.Synthesis;
using System.Speech.Recognition;
using System.Linq;
using System.IO.Compression;
using System.Web;
using System.Security.Cryptography;

namespace ZenvaTra
{
    // ─────────────────────────────────────────────────────────────────────
    // SPIRIT-GROUNDING — verhindert, dass Spirit FREI erfindet.
    // Konkrete Kennungen (E-Mail, IBAN, Telefonnummer) sowie Betraege und Daten
    // in einer Antwort muessen in den Quellen der Anfrage belegbar sein.
    // ─────────────────────────────────────────────────────────────────────

    public static class SpiritGrounding
    {
        // Aktuelle Anfrage + Antwort. ThreadStatic, damit parallele Anfragen
        // sich nicht gegenseitig stören.
        [ThreadStatic] public static string Kontext;
        /// <summary>
        /// Tool results gathered by AddTool for the current request, which Quellen appends to the
        /// corpus. Each thread starts with null here until Reset runs; AddTool and Quellen tolerate
        /// that through ??.
        /// </summary>
        [ThreadStatic] public static string Tools;
        [ThreadStatic] public static bool KI;
        [ThreadStatic] public static bool WerkzeugeBenutzt;

        /// <summary>
        /// Because the fields are ThreadStatic, this clears only the calling thread's state. A
        /// reused thread otherwise still holds the previous request's context and tools.
        /// </summary>
        public static void Reset()
        {
            Kontext = ""; Tools = ""; KI = false; WerkzeugeBenutzt = false;
        }

        /// <summary>
        /// Appends one tool result to Tools on its own line and sets WerkzeugeBenutzt. Null or
        /// empty input leaves both untouched.
        /// </summary>
        public static void AddTool(string raw)
        {
            try
            {
                if (string.IsNullOrEmpty(raw)) return;
                WerkzeugeBenutzt = true;
                // JSON-Escapes aus Werkzeug-Ergebnissen decodieren.
                string t = raw.Replace("\\u002b", "+").Replace("\\u0027", "'").Replace("\\u0026", "&").Replace("\\/", "/");
                Tools = (Tools ?? "") + "\n" + t;
            }
            catch { }
        }

        // Extraktiver Antwort-Rueckfall: reine Stichwort-Ueberlappung; findet die Quellenzeile, deren
        // Wörter am besten zur Frage passen, und gibt den passendsten Satz als Zitat zurueck - OHNE Modell und
        // OHNE Erfindung (jede Aussage stammt woertlich aus den Unterlagen).
        public static string Rueckfall(string frage, string ctx)
        {
            try
            {
                // Null means no fallback. It is returned for empty input, fewer than two usable
                // question words, no qualifying line among the first three source lines, or any
                // exception.
                if (string.IsNullOrEmpty(ctx) || string.IsNullOrEmpty(frage)) return null;
                var woerter = new List<string>();
                foreach (string w in frage.ToLowerInvariant().Replace("-", " ")
                    .Split(new[] { ' ', '\t', ',', ';', '?', '!', '.', ':', '"', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Keeps distinct words of at least three characters that are not in
                    // CoreGuard.StopWords. Hyphens become spaces first, so "E-Mail" contributes
                    // only "mail" because "e" is too short.
                    if (w.Length >= 3 && Array.IndexOf(CoreGuard.StopWords, w) < 0 && !woerter.Contains(w)) woerter.Add(w);
                }
                if (woerter.Count < 2) return null;
                string[] zeilen = ctx.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int treffer = 0;
                foreach (string zRoh in zeilen)
                {
                    string z = zRoh.Trim('\r', ' ');
                    // Only lines of the form "[title] content" count as source lines. The "] "
                    // must sit at index 2 or later, so the title has at least one character.
                    if (!z.StartsWith("[")) continue;
                    int quelle = z.IndexOf("] ");
                    if (quelle < 2) continue;
                    // The counter rises before the title and content filters, so only the first
                    // three source lines are ever examined, even if some of them are then skipped.
                    if (++treffer > 3) break;
                    string titel = z.Substring(1, quelle - 1), inhalt = z.Substring(quelle + 2).Replace("#", " ").Trim();
                    if (Regex.IsMatch(titel, @"(?i)^(PRODUKT|ANDERES|GRENZFALL)_|Gemini_Aktivitaet|Gemini_Verlauf|Chat_Index|Grenzfaelle|ZUSAMMENFASSUNG|LIESMICH|Sicherheits_Protokoll")) continue;
                    if (Regex.IsMatch(titel, @"(?i)steckbrief|\.json")) continue;
                    // Skips JSON-like content, meaning text that starts with { or contains a ":"
                    // pair.
                    if (inhalt.TrimStart().StartsWith("{") || inhalt.IndexOf("\":\"") >= 0) continue;
                    string zk = inhalt.ToLowerInvariant();
                    // Question words are counted as substrings of the content, so "miete" also
                    // hits inside "mieter".
                    int wtr = 0; foreach (string w in woerter) { if (zk.Contains(w)) wtr++; }
                    // mindestens 2 Worttreffer
                    if (wtr < 2) continue;
                    // With four or more question words, at least 60 percent must hit. For 5 words,
                    // 3 hits give 30 < 30, which is false, so the line passes; 2 hits give 20 <
                    // 30, so it is skipped.
                    if (woerter.Count >= 4 && wtr * 10 < woerter.Count * 6) continue;
                    // Best-passender Satz.
                    string satzBest = "";
                    int satzWtr = -1;
                    // Splits after ., ! or ? followed by whitespace, or at runs of two or more
                    // whitespace characters. The strict > keeps the first sentence among equally
                    // good ones.
                    foreach (string satz in Regex.Split(inhalt, @"(?<=[.!?])\s+|\s{2,}"))
                    {
                        string st = satz.Trim(); if (st.Length == 0) continue;
                        string stk = st.ToLowerInvariant();
                        int swr = 0; foreach (string w in woerter) { if (stk.Contains(w)) swr++; }
                        if (swr > satzWtr) { satzWtr = swr; satzBest = st; }
                    }
                    // The first qualifying line wins, and later lines are not compared. The chosen
                    // sentence falls back to the whole content and is cut to 260 characters plus
                    // an ellipsis.
                    if (satzBest.Length == 0) satzBest = inhalt;
                    if (satzBest.Length > 260) satzBest = satzBest.Substring(0, 260) + "…";
                    // An English question always gets the English prefix. Otherwise the prefix
                    // comes from Lang.T, which receives both the English and the German wording.
                    return (IstEnglisch(frage) ? "In your documents it says: " : Lang.T("In your documents it says: ", "In deinen Unterlagen steht: ")) + satzBest;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Zielsprache = letzte Nutzernachricht der Historie (+ aktuelle Frage).
        /// </summary>
        public static string ZielSprache(string frage, List<string[]> history)
        {
            try
            {
                // Starts from the shared remembered language, refines it with the most recent user
                // message in the history, then with the question itself. Each detection receives
                // the previous result as its second argument. Any exception yields "de" without
                // changing the remembered language.
                string letzter = _letzteSprache;
                if (history != null)
                {
                    for (int i = history.Count - 1; i >= 0; i--)
                    {
                        if (history[i] != null && history[i].Length > 1 && history[i][0] == "user")
                        {
                            // Removes one trailing parenthesised part before detection, e.g.
                            // "Hello there (sent from phone)" becomes "Hello there".
                            string h = Regex.Replace(history[i][1] ?? "", @"\s*\([^)]*\)\s*$", "");
                            letzter = SpiritSprache.Erkenne(h, letzter);
                            break;
                        }
                    }
                }
                string f = Regex.Replace(frage ?? "", @"\s*\([^)]*\)\s*$", "");
                // Also removes a leading "[NOTE FOR SPIRIT: ...]" or its German form, so an
                // inserted note does not decide the language.
                f = Regex.Replace(f, @"^\[(?:NOTE FOR SPIRIT|HINWEIS FÜR SPIRIT):[^\]]*\]\s*", "");
                string s = SpiritSprache.Erkenne(f, letzter);
                // Helfer-Chat hat eigene Sitzung; nicht die Hauptchat-Sprache ueberschreiben.
                if (CoreGuard.HelferChat == false)
                    _letzteSprache = s;   // Hauptchat merkt sich Deutsch/Englisch fuer spaetere Saetze
                return s;
            }
            catch { return "de"; }
        }

        // Aufrufer ohne History.
        public static bool IstEnglisch(string frage)
        {
            try
            {
                string f = Regex.Replace(frage ?? "", @"\s*\([^)]*\)\s*$", "");
                f = Regex.Replace(f, @"^\[(?:NOTE FOR SPIRIT|HINWEIS FÜR SPIRIT):[^\]]*\]\s*", "");
                // Uses the same stripping as ZielSprache but ignores history and reads the
                // remembered language without updating it. Exceptions count as not English.
                return SpiritSprache.Erkenne(f, _letzteSprache) == "en";
            }
            catch { return false; }
        }

        // Zentrale Anweisung, in der Sprache des Nutzers zu antworten.
        public static string SprachZusatz(string frage)
        {
            // The instruction starts with a newline so it can be appended directly to a prompt
            // text.
            return IstEnglisch(frage)
                ? "\n(The user wrote in English. Answer only in English, never in German.)"
                : "\n(Der Nutzer schreibt auf Deutsch. Antworte ausschliesslich auf Deutsch, niemals auf Englisch.)";
        }

        /// <summary>
        /// Matches German or English first-person pronouns, or any phone, mail or IBAN wording.
        /// Word boundaries keep "ich" from matching inside "nicht", and IgnoreCase lets "I" match.
        /// </summary>
        static readonly Regex Persoenlich = new Regex(
            @"\b(mein|meine|meiner|meinem|meinen|meines|ich|mir|mich|unser|unsere|unserer|unserem|unseren|wir|uns|my|mine|our|ours|i|me)\b"
            + @"|telefonnummer|handynummer|rufnummer|mobilnummer|e-?mail-?adresse|mail-?adresse|\biban\b"
            + @"|phone number|mobile number|e-?mail address|nummer von|number of|adresse von|\b(nummer|number|telefon|phone|handy|mobile|mail|e-?mail|iban)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IstPersoenlich(string frage)
        {
            if (string.IsNullOrEmpty(frage)) return false;
            try { return Persoenlich.IsMatch(frage); }
            catch { return false; }
        }

        // ── Harte Quellencheck-Stuetze ──────────

        // Telefonnummern als Folge aus Ziffern, Trennern (Leerzeichen / „-" / Punkt / „/").
        static readonly Regex Tel = new Regex(
            @"(?<![\w+])(?:(?:\+|0)[\d(][\d]*(?:[ \-/().]{1,3}\d+)*)|\(\d{3}\)[ \-]?\d{3}[ \-]\d{4}",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at the start, so a Tel match that begins like dd.mm.yy is treated as a date,
        /// not a phone number.
        /// </summary>
        static readonly Regex Datum = new Regex(@"^\d{1,2}\.\d{1,2}\.\d{2,4}", RegexOptions.CultureInvariant);
        static readonly Regex Mail = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches two capitals, two check digits, then three to seven blocks of four with optional
        /// single spaces and an optional short tail. Kennungen additionally demands 15 to 34
        /// characters and at least eight digits.
        /// </summary>
        static readonly Regex Iban = new Regex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){3,7}(?: ?[A-Z0-9]{1,4})?\b",
            RegexOptions.CultureInvariant);
        // Telefonnummern schluesseln: Landesvorwahl einheitlich abschneiden, fuehrende Null ignorieren.
        static readonly string[] Laender = { "49", "66", "43", "41", "44", "33", "39", "34", "31", "32",
                                             "48", "45", "46", "47", "81", "86", "91", "1", "7" };
        static readonly Regex EnW = new Regex(
            @"\b(what|how|who|which|where|when|why|your|you|is|are|do|does|did|the|my|can|could|please|me|for|i|it|this|that|of|and|with|from|have|has|tell|show|give)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex DeW = new Regex(
            @"[äöüßÄÖÜ]|\b(ich|du|dein\w*|dich|dir|mein\w*|und|ist|bist|nicht|wie|wer|wo|wann|warum|welche\w*|kannst|gibt|muss|bitte|sind|hast|habe|mir|mich|das|der|die|ein|eine|zu|auf|mit|sag|zeig|gib)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Unlike the ThreadStatic fields, this is one value shared by all threads. Only
        /// ZielSprache writes it, and only outside the helper chat.
        /// </summary>
        static string _letzteSprache = "de";

        /// <summary>
        /// Keeps only ASCII digits, e.g. "+49 (0)30-12" gives "4903012".
        /// </summary>
        static string Ziffern(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s) { if (c >= '0' && c <= '9') b.Append(c); }
            return b.ToString();
        }
        /// <summary>
        /// Normalises a phone number so national and international spellings share a key. "+49
        /// (0)30 1234567" gives the digits 490301234567; the code 49 is cut, then the leading 0,
        /// leaving 301234567, the same as for "030 1234567".
        /// </summary>
        static string Kern(string roh)
        {
            string rest = roh.TrimStart();
            bool plus = rest.StartsWith("+");
            string d = Ziffern(rest);
            // A leading 00 counts as an international prefix, the same as +.
            if (d.StartsWith("00")) { plus = true; d = d.Substring(2); }
            if (plus)
            {
                foreach (string land in Laender)
                {
                    // Codes are tried in list order, and the first match is cut only if more than
                    // six digits remain after it. The leading-zero rule below applies whether or
                    // not a code was cut.
                    if (d.StartsWith(land) && d.Length > land.Length + 6) { d = d.Substring(land.Length); break; }
                }
            }
            if (d.StartsWith("0")) d = d.Substring(1);
            return d;
        }

        // Geldbetraege/Datumsangaben.
        static readonly Regex Betrag = new Regex(
            @"(?:(?:€|EUR|USD|\$|THB|฿)\s?(\d{1,3}(?:[.,' ]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?))"
            + @"|(?:(\d{1,3}(?:[.,' ]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?)\s?(?:€|EUR|Euro|euro|USD|Dollar|THB|Baht|baht|฿))",
            RegexOptions.CultureInvariant);
        static readonly Regex DatumVoll = new Regex(
            @"\b(\d{1,2})\.\s?(\d{1,2})\.\s?(\d{4})\b|\b(\d{4})-(\d{2})-(\d{2})\b"
            + @"|\b(\d{1,2})\.\s?(Januar|Februar|März|Maerz|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember|January|February|March|May|June|July|October|December)\s+(\d{4})\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly string[] Monate = { "januar", "februar", "märz", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "dezember" };
        static readonly string[] MonateEn = { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };

        /// <summary>
        /// Normalises an amount to integer digits plus an optional two-digit decimal part after a
        /// comma. "1.234,50", "1,234.5" and "1234.50" all become 1234,50, and "12.00" becomes 12.
        /// </summary>
        static string BetragKern(string v)
        {
            v = v.Replace(" ", "").Replace("'", "");
            // The lazy prefix makes the last . or , followed by one or two digits the decimal
            // separator. A three-digit tail such as "1.234" has none and stays the integer 1234.
            var m = Regex.Match(v, @"^(.*?)[.,](\d{1,2})$");
            string g = m.Success ? m.Groups[1].Value : v;
            string k = m.Success ? m.Groups[2].Value : "";
            g = g.Replace(".", "").Replace(",", "").TrimStart('0');
            if (g.Length == 0) g = "0";
            if (k == "00" || k == "0") k = "";
            return g + (k.Length > 0 ? "," + k.PadRight(2, '0') : "");
        }
        /// <summary>
        /// Collects amount keys "B:..." and date keys "D:yyyy-MM-dd", each only once. The same day
        /// written as dd.mm.yyyy, yyyy-mm-dd or "d. Monatsname yyyy" therefore gives a single D:
        /// key.
        /// </summary>
        static List<string> BetraegeUndDaten(string text)
        {
            var erg = new List<string>();
            foreach (Match m in Betrag.Matches(text))
            {
                string raw = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                string k = "B:" + BetragKern(raw);
                if (!erg.Contains(k)) erg.Add(k);
            }
            foreach (Match m in DatumVoll.Matches(text))
            {
                int tag = 0, mon = 0, jahr = 0;
                if (m.Groups[1].Success) { tag = int.Parse(m.Groups[1].Value); mon = int.Parse(m.Groups[2].Value); jahr = int.Parse(m.Groups[3].Value); }
                else if (m.Groups[4].Success) { jahr = int.Parse(m.Groups[4].Value); mon = int.Parse(m.Groups[5].Value); tag = int.Parse(m.Groups[6].Value); }
                else
                {
                    tag = int.Parse(m.Groups[7].Value);
                    // The month name is lowercased and maerz is mapped to märz. It is then looked
                    // up in the German list first and the English list second.
                    string mo = m.Groups[8].Value.ToLowerInvariant().Replace("maerz", "märz");
                    mon = Array.IndexOf(Monate, mo) + 1;
                    if (mon == 0) mon = Array.IndexOf(MonateEn, mo) + 1;
                    jahr = int.Parse(m.Groups[9].Value);
                }
                // Only day 1-31 and month 1-12 are checked. The year and whether the day fits the
                // month are not, so day 31 in February still yields a key.
                if (tag < 1 || tag > 31 || mon < 1 || mon > 12) continue;
                string k = "D:" + jahr.ToString("0000") + "-" + mon.ToString("00") + "-" + tag.ToString("00");
                if (!erg.Contains(k)) erg.Add(k);
            }
            return erg;
        }

        /// <summary>
        /// Returns identifier keys in order of discovery, without duplicates: "M:" lowercased mail
        /// addresses, "I:" space-free IBANs and "T:" phone cores from Kern. Empty input gives an
        /// empty list, and an exception returns whatever was collected so far.
        /// </summary>
        public static List<string> Kennungen(string text)
        {
            var erg = new List<string>();
            if (string.IsNullOrEmpty(text)) return erg;
            try
            {
                foreach (Match m in Mail.Matches(text))
                {
                    string k = "M:" + m.Value.ToLowerInvariant().TrimEnd('.');
                    if (!erg.Contains(k)) erg.Add(k);
                }
                // IBAN: nur formell gültige (Länge 15-34) und mit genügend Ziffern.
                foreach (Match m in Iban.Matches(text))
                {
                    string iban = m.Value.Replace(" ", "");
                    if (iban.Length < 15 || iban.Length > 34 || Ziffern(iban).Length < 8) continue;
                    string k = "I:" + iban;
                    if (!erg.Contains(k)) erg.Add(k);
                }
                foreach (Match m in Tel.Matches(text))
                {
                    int ziffern = Ziffern(m.Value).Length;
                    // Phone candidates need 9 to 15 digits in total and must not begin like a
                    // dd.mm.yy date.
                    if (ziffern < 9 || ziffern > 15 || Datum.IsMatch(m.Value)) continue;   // Daten ausschliessen
                    string kern = Kern(m.Value);
                    // The core must keep at least seven digits and must not be one repeated digit.
                    // Replace removes every copy of the first digit, so "0000000" leaves an empty
                    // string and is dropped.
                    if (kern.Length < 7 || kern.Replace(kern.Substring(0, 1), "").Length == 0) continue;   // aaaaaaa
                    string k = "T:" + kern;
                    if (!erg.Contains(k)) erg.Add(k);
                }
            }
            catch { }
            return erg;
        }

        /// <summary>
        /// Returns the first answer key the sources do not back, checking identifiers before
        /// amounts and dates. It returns null when everything is backed, the answer has no keys, or
        /// an exception occurs.
        /// </summary>
        public static string Pruefe(string frage, string antwort, string quellen)
        {
            try
            {
                var aKen = Kennungen(antwort);
                var aBetr = BetraegeUndDaten(antwort);
                if (aKen.Count == 0 && aBetr.Count == 0) return null;
                string q = quellen ?? "", qKlein = q.ToLowerInvariant();
                // Builds three looser views of the sources: lowercase text for mails, uppercase
                // space-free text for IBANs, and all digits concatenated for phone cores. Because
                // the digits are concatenated, a core spanning two neighbouring numbers also
                // counts as found.
                string qZiff = Ziffern(q), qIban = q.Replace(" ", "").ToUpperInvariant();
                var qKen = Kennungen(q);
                foreach (string k in aKen)
                {
                    if (qKen.Contains(k)) continue;                 // 1:1 in den Quellen bestaetigt
                    string inhalt = k.Substring(2);
                    // Telefon nach Kernform, E-Mail/IBAN als nacktes Vorkommen irgendwo in den Quellen.
                    if (k[0] == 'M' && qKlein.Contains(inhalt)) continue;
                    if (k[0] == 'I' && qIban.Contains(inhalt)) continue;
                    if (k[0] == 'T' && qZiff.Contains(inhalt)) continue;
                    return k;
                }
                // Betraege/Daten: jede konkret genannte Zahl oder jedes Datum muss in den Quellen belegbar
                // sein; heute, gestern und morgen gelten immer als belegt.
                if (aBetr.Count > 0)
                {
                    var qBetr = BetraegeUndDaten(q);
                    // Every bare number in the sources is also accepted as an amount. An answer
                    // saying "€ 50" is therefore backed by a plain "50" anywhere in the sources,
                    // even without a currency.
                    foreach (Match pm in Regex.Matches(q, @"\d{1,3}(?:[.,' ]\d{3})+(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?"))
                    {
                        string pk = "B:" + BetragKern(pm.Value);
                        if (!qBetr.Contains(pk)) qBetr.Add(pk);
                    }
                    // Built from the local clock in the same D: format that BetraegeUndDaten
                    // produces.
                    string dHeute = "D:" + DateTime.Now.ToString("yyyy-MM-dd");
                    string dGestern = "D:" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                    string dMorgen = "D:" + DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
                    foreach (string b in aBetr)
                    {
                        if (qBetr.Contains(b)) continue;
                        if (b == dHeute || b == dGestern || b == dMorgen) continue;
                        return b;
                    }
                }
            }
            catch { }
            return null;
        }

        // Quellenkorpus für Pruefe(): FRAGE + Nutzernachrichten der Historie + Gedaechtnis
        // (ausser im Helfer-Chat) + Kontext der Anfrage + Tool-Ergebnisse.
        public static string Quellen(string frage, List<string[]> history)
        {
            // Each part goes on its own line. Every user message in the history is included, not
            // only the latest. Kontext and Tools are the calling thread's values.
            var sb = new StringBuilder();
            sb.AppendLine(frage ?? "");
            try { if (history != null) foreach (var m in history) if (m != null && m.Length > 1 && m[0] == "user") sb.AppendLine(m[1] ?? ""); } catch { }
            bool helfer = false;
            // If reading HelferChat throws, the memory texts are included, as in the main chat.
            try { helfer = CoreGuard.HelferChat; } catch { }
            if (!helfer)
            {
                try { sb.AppendLine(SpiritGedaechtnis.Text ?? ""); } catch { }
                try { sb.AppendLine(SpiritGedaechtnis.Familie ?? ""); } catch { }
                try { sb.AppendLine(SpiritGedaechtnis.Aktuell ?? ""); } catch { }
            }
            sb.AppendLine(Kontext ?? "");
            sb.AppendLine(Tools ?? "");
            return sb.ToString();
        }
    }
}
