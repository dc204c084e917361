using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // BM25 index used by spirit_search_files (inverted index; the caller holds the cache lock).
    // Hits are {path, score (invariant number), preview}. Scores are BM25 times Skala, with a bonus for
    // words in the file name, so that a genuine hit in a small vault passes CoreGuard's thresholds (>= 4).
    public static class SpiritBM25
    {
        /// <summary>
        /// K1 and B are the usual BM25 constants. Skala only scales the printed score; the ranking
        /// does not change.
        /// </summary>
        const double K1 = 1.2, B = 0.75, Skala = 6.0, NamenBonus = 0.5;
        static readonly List<string> _keys = new List<string>();
        static readonly List<string> _texte = new List<string>();
        static readonly List<int> _laengen = new List<int>();
        static readonly List<HashSet<string>> _namen = new List<HashSet<string>>();
        /// <summary>
        /// word -&gt; (document id -&gt; count). An id is a position in _keys, _texte, _laengen and
        /// _namen, so these four lists must grow together and be cleared together (Leere).
        /// </summary>
        static readonly Dictionary<string, Dictionary<int, int>> _index = new Dictionary<string, Dictionary<int, int>>();
        static long _summe;
        static readonly HashSet<string> Stopp = new HashSet<string>(CoreGuard.StopWords);

        public static void Leere()
        {
            _keys.Clear(); _texte.Clear(); _laengen.Clear(); _namen.Clear(); _index.Clear(); _summe = 0;
        }

        public static string NormalisiereUmlaute(string s)
        {
            return (s ?? "").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("Ä", "ae").Replace("Ö", "oe").Replace("Ü", "ue").Replace("ß", "ss");
        }

        static List<string> Woerter(string text)
        {
            var l = new List<string>();
            foreach (Match m in Regex.Matches((text ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]+"))
            {
                string w = NormalisiereUmlaute(m.Value);
                // Stop words are checked before and after umlaut folding, so a listed word with an
                // umlaut is caught in either spelling. One-letter words are dropped.
                if (w.Length >= 2 && !Stopp.Contains(m.Value) && !Stopp.Contains(w)) l.Add(w);
            }
            return l;
        }

        // key = full path; text = "<file stem> — <content>".
        public static void Hinzu(string key, string text)
        {
            int id = _keys.Count;
            _keys.Add(key); _texte.Add(text ?? "");
            string t = text ?? "";
            // The name words are the text before the first " — ". Without that separator, the
            // whole text counts as the name.
            int trenn = t.IndexOf(" — ", StringComparison.Ordinal);
            _namen.Add(new HashSet<string>(Woerter(trenn >= 0 ? t.Substring(0, trenn) : t)));
            List<string> w = Woerter(t);
            _laengen.Add(w.Count); _summe += w.Count;
            foreach (string x in w)
            {
                Dictionary<int, int> p;
                if (!_index.TryGetValue(x, out p)) { p = new Dictionary<int, int>(); _index[x] = p; }
                int n; p.TryGetValue(id, out n); p[id] = n + 1;
            }
        }

        // Splits a compound against the index vocabulary, e.g. "zahnarztpraxis" -> "zahnarzt", "praxis".
        public static IEnumerable<string> ZerlegeKompositum(string word)
        {
            var teile = new List<string>();
            string w = NormalisiereUmlaute((word ?? "").ToLowerInvariant());
            // Only words of 8+ letters are split. Each part has at least 4 letters, and the
            // longest prefix found in the index wins. "zahnarztpraxis" (14): the prefix "zahnarzt"
            // (8) is found, and the rest "praxis" (6) ends the loop.
            while (w.Length >= 8)
            {
                int cut = -1;
                for (int i = w.Length - 4; i >= 4; i--)
                    if (_index.ContainsKey(w.Substring(0, i))) { cut = i; break; }
                if (cut < 0) break;
                teile.Add(w.Substring(0, cut));
                w = w.Substring(cut);
                if (w.StartsWith("s") && !_index.ContainsKey(w) && _index.ContainsKey(w.Substring(1))) w = w.Substring(1);   // Fugen-s
            }
            // If nothing was cut off, the result is empty. A word that cannot be split adds no
            // weights.
            if (teile.Count > 0 && w.Length >= 4) teile.Add(w);
            return teile;
        }

        public static List<string[]> Suche(string query, int n)
        {
            var treffer = new List<string[]>();
            int N = _keys.Count;
            if (N == 0) return treffer;
            // At least 1, so the length normalisation never divides by zero when every document
            // has no words.
            double avg = Math.Max(1.0, (double)_summe / N);
            var gewichte = new Dictionary<string, double>();
            foreach (string q in Woerter(query))
            {
                // An exact hit sets weight 1.0 and overrides an earlier 0.7. Parts and longer
                // forms get 0.7 and never override an entry that is already there.
                if (_index.ContainsKey(q)) gewichte[q] = 1.0;
                else foreach (string t in ZerlegeKompositum(q)) if (_index.ContainsKey(t) && !gewichte.ContainsKey(t)) gewichte[t] = 0.7;
                // inflected forms: words of the index that begin with a query word of 5+ letters
                if (q.Length >= 5)
                    foreach (string v in _index.Keys)
                        if (v.Length > q.Length && v.StartsWith(q, StringComparison.Ordinal) && !gewichte.ContainsKey(v)) gewichte[v] = 0.7;
            }
            var score = new Dictionary<int, double>();
            foreach (var g in gewichte)
            {
                Dictionary<int, int> p = _index[g.Key];
                // The +1 inside the log keeps idf positive even for a word found in every
                // document. N = 10, count 10: log(1 + 0.5/10.5) ≈ 0.047.
                double idf = Math.Log(1 + (N - p.Count + 0.5) / (p.Count + 0.5));
                foreach (var d in p)
                {
                    double tf = d.Value * (K1 + 1) / (d.Value + K1 * (1 - B + B * _laengen[d.Key] / avg));
                    double s = g.Value * idf * tf * (_namen[d.Key].Contains(g.Key) ? 1 + NamenBonus : 1);
                    double alt; score.TryGetValue(d.Key, out alt); score[d.Key] = alt + s;
                }
            }
            var liste = new List<KeyValuePair<int, double>>(score);
            // List.Sort is unstable: hits with equal scores can come out in any order.
            liste.Sort((a, b) => b.Value.CompareTo(a.Value));
            for (int i = 0; i < liste.Count && i < n; i++)
            {
                int id = liste[i].Key;
                // Invariant culture with at most three decimals, e.g. 0.8 × 6 -> "4.8".
                treffer.Add(new[] { _keys[id], (liste[i].Value * Skala).ToString("0.###", CultureInfo.InvariantCulture), Vorschau(_texte[id], gewichte.Keys) });
            }
            return treffer;
        }

        // About 500 characters around the first query word in the text.
        static string Vorschau(string text, IEnumerable<string> woerter)
        {
            string t = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            string n = NormalisiereUmlaute(t.ToLowerInvariant());
            int at = -1;
            foreach (string w in woerter) { int i = n.IndexOf(w, StringComparison.Ordinal); if (i >= 0 && (at < 0 || i < at)) at = i; }
            if (t.Length <= 500) return t;
            // n may be longer than t (umlauts fold to two letters): keep the window inside t.
            int start = at < 0 ? 0 : Math.Max(0, Math.Min(t.Length - 500, at - 150));
            return (start > 0 ? "…" : "") + t.Substring(start, 500) + "…";
        }
    }
}
