using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Card index over letters and documents (08_Briefe, 10_Dokumente), mail headers (where a mailbox is
    // connected) and "Fundzettel" (answers found before). Cards: RegKarte; the index is kept in
    // 02_Spirit_Brain_Memory/register_karten.jsonl, the found answers in register_funde.jsonl.
    public static class SpiritRegister
    {
        /// <summary>
        /// Guards the _karten reference, which is always replaced by a new list and never changed
        /// in place, so a reader may iterate its copy without the lock.
        /// </summary>
        static readonly object _lock = new object();
        static string _vault; static Dictionary<string, object> _cfg;
        static List<RegKarte> _karten = new List<RegKarte>();
        /// <summary>
        /// 1 while a build runs; a second Aufbauen during that time returns at once.
        /// </summary>
        static int _baut;
        /// <summary>
        /// Matches markdown lines like "**Frist:** value"; group 1 is the label, group 2 the rest
        /// of that line.
        /// </summary>
        static readonly Regex Frist = new Regex(@"\*\*(Frist|Betrag):\*\*\s*(.+)");

        static string Datei(string name) { return Path.Combine(_vault ?? "", "02_Spirit_Brain_Memory", name); }
        /// <summary>
        /// Both queries and card text go through this, so matching ignores case and umlaut
        /// spelling; null becomes "".
        /// </summary>
        static string Falt(string s) { return SpiritBM25.NormalisiereUmlaute((s ?? "").ToLowerInvariant()); }

        public static void Start(string vault, Dictionary<string, object> cfg)
        {
            _vault = vault; _cfg = cfg;
            // Exceptions are swallowed here, so a failed build leaves the previous cards in place.
            ThreadPool.QueueUserWorkItem(delegate { try { Aufbauen(); } catch { } });
        }

        public static void Aufbauen()
        {
            if (string.IsNullOrEmpty(_vault) || Interlocked.Exchange(ref _baut, 1) == 1) return;
            try
            {
                var neu = new List<RegKarte>();
                foreach (string ordner in new[] { "08_Briefe", "10_Dokumente" })
                {
                    string d = Path.Combine(_vault, ordner);
                    if (!Directory.Exists(d)) continue;
                    foreach (string f in Directory.GetFiles(d, "*.*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext != ".md" && ext != ".txt" && ext != ".pdf") continue;
                        var k = new RegKarte { Id = "dok:" + f, Art = "dok", Ort = f, Titel = Path.GetFileNameWithoutExtension(f).Replace('_', ' '), Ticks = File.GetLastWriteTime(f).Ticks, Datum = File.GetLastWriteTime(f).ToString("yyyy-MM-dd") };
                        string t = ext == ".pdf" ? (SpiritPdfText.Lesen(f) ?? "") : File.ReadAllText(f, Encoding.UTF8);
                        // Only the first 20000 characters are indexed, searched for core data and
                        // scanned for a heading.
                        if (t.Length > 20000) t = t.Substring(0, 20000);
                        var kern = new List<string>();
                        foreach (Match m in Frist.Matches(t)) kern.Add(m.Groups[1].Value + ": " + m.Groups[2].Value.Trim());
                        k.Kern = string.Join(", ", kern.ToArray());
                        // Multiline lets ^ match at any line; the first "# " heading replaces the
                        // file-name title.
                        Match kopf = Regex.Match(t, @"^#\s*(.+)$", RegexOptions.Multiline);
                        if (kopf.Success) k.Titel = kopf.Groups[1].Value.Trim();
                        k.Text = t;
                        neu.Add(k);
                    }
                }
                var mails = new List<Dictionary<string, object>>();
                try { mails.AddRange(SpiritMailImap.FuerRegister(_vault, 365, 300, _cfg)); } catch { }
                // The second mail source is asked only when the IMAP source gave nothing; errors
                // from either just leave no mail cards.
                try { if (mails.Count == 0) mails.AddRange(SpiritMail.FuerRegister("newer_than:1y", 300, _cfg)); } catch { }
                foreach (var m in mails)
                    neu.Add(new RegKarte { Id = "mail:" + BrainRouter.S(m, "id"), Art = "mail", Titel = BrainRouter.S(m, "subject"), Von = BrainRouter.S(m, "from"), Datum = BrainRouter.S(m, "date"), Text = BrainRouter.S(m, "preview") });
                neu.AddRange(Funde());
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var sb = new StringBuilder();
                // Found answers stay in memory but are left out of this file, since they live in
                // register_funde.jsonl.
                foreach (RegKarte k in neu) if (k.Art != "fund") sb.Append(ser.Serialize(k)).Append('\n');
                File.WriteAllText(Datei("register_karten.jsonl"), sb.ToString(), new UTF8Encoding(false));
                // Swapped only after the file is written; if writing throws, the old cards stay
                // and the finally still clears _baut.
                lock (_lock) _karten = neu;
            }
            finally { Interlocked.Exchange(ref _baut, 0); }
        }

        static List<RegKarte> Funde()
        {
            var l = new List<RegKarte>();
            string f = Datei("register_funde.jsonl");
            if (!File.Exists(f)) return l;
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Unreadable lines are skipped one by one, so one bad line does not lose the rest.
            foreach (string z in File.ReadAllLines(f, Encoding.UTF8)) try { l.Add(ser.Deserialize<RegKarte>(z)); } catch { }
            return l;
        }

        static List<string> Woerter(string q)
        {
            var l = new List<string>();
            // Words of four or more letters or digits, folded, without stop words or repeats;
            // "Brief vom Amt" keeps only "brief", unless it is a stop word.
            foreach (Match m in Regex.Matches(Falt(q), @"[\p{L}\p{N}]{4,}"))
                if (Array.IndexOf(CoreGuard.StopWords, m.Value) < 0 && !l.Contains(m.Value)) l.Add(m.Value);
            return l;
        }

        // Confident hits only: at least two query words (or the only one) in title, sender, core data or text.
        public static IEnumerable<RegKarte> Suche(string q, int n)
        {
            List<RegKarte> karten; lock (_lock) karten = _karten;
            List<string> w = Woerter(q);
            var wertung = new List<KeyValuePair<RegKarte, int>>();
            // A query with no usable word finds nothing.
            if (w.Count == 0) return new List<RegKarte>();
            foreach (RegKarte k in karten)
            {
                string kopf = Falt(k.Titel + " " + k.Von + " " + k.Kern), text = Falt(k.Text);
                int p = 0, treffer = 0;
                // A word in title, sender or core data scores 3, in the text 1; e.g. "finanzamt"
                // in both and "bescheid" only in text gives p = 5, treffer = 2.
                foreach (string x in w) { bool t = text.Contains(x), h = kopf.Contains(x); if (t || h) treffer++; p += (h ? 3 : 0) + (t ? 1 : 0); }
                // One matching word is enough only for a one-word query; otherwise at least two
                // must match.
                if (treffer >= Math.Min(2, w.Count)) wertung.Add(new KeyValuePair<RegKarte, int>(k, p));
            }
            // Highest score first; on equal scores the newer card (larger Ticks) comes first.
            wertung.Sort((a, b) => b.Value != a.Value ? b.Value.CompareTo(a.Value) : b.Key.Ticks.CompareTo(a.Key.Ticks));
            var r = new List<RegKarte>();
            for (int i = 0; i < wertung.Count && i < n; i++) r.Add(wertung[i].Key);
            return r;
        }

        // Up to max characters of the card's text around the first query word.
        public static string Ausschnitt(RegKarte k, string q, int max)
        {
            string t = Regex.Replace(k.Text ?? "", @"\s+", " ").Trim();
            if (t.Length <= max) return t;
            string f = Falt(t); int at = -1;
            foreach (string w in Woerter(q)) { int i = f.IndexOf(w, StringComparison.Ordinal); if (i >= 0 && (at < 0 || i < at)) at = i; }
            // Window starts a third of max before the first word and is clamped inside t; length
            // 1000, max 200, word at 500 gives start 434.
            int start = at < 0 ? 0 : Math.Max(0, Math.Min(t.Length - max, at - max / 3));
            return t.Substring(start, max);
        }

        // A hint when several cards with the same title answer the question (e.g. two letters of one sender).
        public static string GleichHinweis(string q)
        {
            var titel = new Dictionary<string, int>();
            // Counts exact, case-sensitive titles among the top 8 hits.
            foreach (RegKarte k in Suche(q, 8)) { int c; titel.TryGetValue(k.Titel, out c); titel[k.Titel] = c + 1; }
            // Only the first repeated title is reported; "" when all titles differ.
            foreach (var t in titel) if (t.Value > 1) return "Hinweis: Es gibt " + t.Value + " Unterlagen mit dem Titel \"" + t.Key + "\" - nenne Datum und Absender, damit klar ist, welche gemeint ist.";
            return "";
        }

        // Model-free card of the hits, or "".
        public static string Fundkarte(string q, List<RegKarte> hits)
        {
            if (hits == null || hits.Count == 0) return "";
            var sb = new StringBuilder(Lang.T("This is what I found:", "Das habe ich dazu gefunden:"));
            foreach (RegKarte k in hits)
                sb.Append("\n• ").Append(k.Beschriftung()).Append(" – ").Append(k.Kern.Length > 0 ? k.Kern : Ausschnitt(k, q, 200));
            return sb.ToString();
        }

        public static void FundMerken(string vault, string q, string answer, string sources)
        {
            if (string.IsNullOrEmpty(vault)) return;
            var k = new RegKarte { Id = "fund:" + DateTime.Now.Ticks, Art = "fund", Titel = q ?? "", Text = answer ?? "", Ort = sources ?? "", Datum = DateTime.Now.ToString("yyyy-MM-dd"), Ticks = DateTime.Now.Ticks };
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(vault, "02_Spirit_Brain_Memory", "register_funde.jsonl"), new JavaScriptSerializer().Serialize(k) + "\n", new UTF8Encoding(false));
                // A copy with the new card replaces the list, and only when this vault is the one
                // indexed.
                if (vault == _vault) _karten = new List<RegKarte>(_karten) { k };
            }
        }
    }
}
