/*
 * Rewrites words in finished speech text using a pronunciation table that is decoded once from
 * Base64, gunzipped, parsed as tab-separated rows and then cached. Apply splits the text into
 * letter tokens and looks each one up in lowercase. The role decides the outcome: "N" is never
 * replaced, "A" or "S" always is, and any other role only when an adjacent known or fixed token is
 * close by. A replacement takes the first-letter case of the original word, and all text between
 * tokens is copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    /// <summary>
    /// Eingebaute Aussprache-Regeln aus einer gepackten Tabelle
    /// (Schreibung -&gt; Rolle und Sprechschreibung).
    /// Rolle "N": nie umschreiben, "A"/"S": immer, sonst nur direkt neben einem anderen bekannten Wort.
    /// </summary>
    public static partial class AusspracheTabelle
    {
        /// <summary>
        /// Guards the one-time table load so that concurrent first callers build it only once.
        /// </summary>
        private static readonly object L = new object();
        /// <summary>
        /// Matches runs of ASCII letters, umlauts and ß, optionally chained by hyphen or apostrophe
        /// to further ASCII-letter groups, so "Wi-Fi" is one token while digits and periods end a
        /// token.
        /// </summary>
        private static readonly Regex Tok = new Regex(
            "[A-Za-z\\u00C4\\u00D6\\u00DC\\u00E4\\u00F6\\u00FC\\u00DF]+(?:[-'][A-Za-z]+)*",
            RegexOptions.Compiled);

        /// <summary>
        /// Reading this triggers the load; zero means the table is empty or could not be decoded.
        /// </summary>
        public static int Count { get { return T().Count; } }

        /// <summary>
        /// Keys compare ordinally and Apply looks them up lowercased, so only table keys without
        /// uppercase letters can ever match.
        /// </summary>
        static Dictionary<string, string[]> T()
        {
            lock (L)
            {
                if (_t != null) return _t;
                var d = new Dictionary<string, string[]>(StringComparer.Ordinal);
                try
                {
                    byte[] bytes = Convert.FromBase64String(Daten);
                    using (var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                    using (var r = new StreamReader(gz, Encoding.UTF8))
                    {
                        string ln;
                        while ((ln = r.ReadLine()) != null)
                        {
                            if (ln.Length == 0 || ln[0] == '#') continue;
                            string[] c = ln.Split('\t');
                            // A row is kept only with exactly three columns and a non-empty
                            // replacement; column 1 is the role, column 2 the spoken spelling, and
                            // a later duplicate key overwrites an earlier one.
                            if (c.Length == 3 && c[2].Length > 0) d[c[0]] = new string[] { c[1], c[2] };
                        }
                    }
                }
                catch { }
                // The dictionary is cached even after a decoding exception, so a partial or empty
                // table stays in use and loading is not retried.
                _t = d;
                return d;
            }
        }

        // Abkuerzungen (nur Grossbuchstaben) werden nicht umgeschrieben.
        static bool Acronym(string w)
        {
            // A single capital such as "A" is not an acronym; "ABC" or "ÄÖ" is, because
            // char.IsUpper covers umlauts.
            if (w.Length < 2) return false;
            foreach (char ch in w) if (!char.IsUpper(ch)) return false;
            return true;
        }

        static bool Near(string text, Match a, Match b)
        {
            // Example: a at index 0 with length 4 and b at index 6 give a gap of 2; a gap above 3
            // or an overlap is never near.
            int gap = b.Index - (a.Index + a.Length);
            if (gap < 0 || gap > 3) return false;
            for (int k = a.Index + a.Length; k < b.Index; k++)
            {
                char c = text[k];
                // Only whitespace, commas and hyphens may separate the two words, so "Haus. Tür"
                // is not near because of the period.
                if (!char.IsWhiteSpace(c) && c != ',' && c != '-') return false;
            }
            return true;
        }

        static string Case(string orig, string r)
        {
            if (r.Length == 0) return r;
            // Only the first character is adjusted: original "Abc" with replacement "xyz" gives
            // "Xyz", and the rest of the replacement keeps the table's case.
            return (char.IsUpper(orig[0]) ? char.ToUpperInvariant(r[0]) : char.ToLowerInvariant(r[0])) + r.Substring(1);
        }

        /// <summary>
        /// Wendet die eingebaute Tabelle auf fertigen Sprechtext an. Woerter aus "fest"
        /// und Abkuerzungen bleiben unveraendert, zaehlen aber als Nachbarwort.
        /// </summary>
        public static string Apply(string text, ICollection<string> fest)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var aus = T();
            if (aus.Count == 0) return text;
            MatchCollection ms = Tok.Matches(text);
            int n = ms.Count;
            if (n == 0) return text;

            // roles[i] null means the token stays unchanged; named[i] marks tokens that make a
            // neighbour eligible for replacement.
            var roles = new string[n][];
            var fix = new bool[n];
            var named = new bool[n];
            for (int i = 0; i < n; i++)
            {
                string t = ms[i].Value;
                // "null"/"plus" bewusst nie umschreiben und nicht als Nachbarwort zaehlen.
                if (t.Equals("null", StringComparison.OrdinalIgnoreCase) || t.Equals("plus", StringComparison.OrdinalIgnoreCase))
                    { roles[i] = null; named[i] = false; continue; }
                bool f = fest != null && fest.Contains(t);
                string[] r;
                aus.TryGetValue(t.ToLowerInvariant(), out r);
                // Fixed words and acronyms are never replaced but still count as neighbours when
                // fixed or present in the table.
                roles[i] = (f || Acronym(t)) ? null : r;
                fix[i] = f;
                named[i] = f || (r != null);
            }

            var sb = new StringBuilder(text.Length + 32);
            int copied = 0;
            for (int i = 0; i < n; i++)
            {
                Match m = ms[i];
                string[] rl = roles[i];
                bool doit = false;
                if (rl != null)
                {
                    string role = rl[0];
                    if (role == "N") doit = false;
                    else if (role == "A" || role == "S") doit = true;
                    else
                    {
                        // Neighbourship looks only at the directly preceding or following token,
                        // so an unknown word in between blocks it.
                        bool after = i > 0 && named[i - 1] && Near(text, ms[i - 1], m);
                        bool before = i + 1 < n && named[i + 1] && Near(text, m, ms[i + 1]);
                        doit = after || before;
                    }
                }
                // Text between tokens, including punctuation and whitespace, is copied verbatim.
                sb.Append(text, copied, m.Index - copied);
                sb.Append(doit ? Case(m.Value, rl[1]) : m.Value);
                copied = m.Index + m.Length;
            }
            // Appends whatever follows the last token.
            sb.Append(text, copied, text.Length - copied);
            return sb.ToString();
        }
    }
}
