/*
 * Builds and queries a local, text-only knowledge map over the vault's text files, with no model
 * involved. Build walks the allowed roots and reuses cached entries whose write time is unchanged.
 * It runs Extract on the rest to get prefixed entity strings per file, then Reindex inverts them
 * into an entity-to-paths map. Both maps and the build time are shared static state guarded by
 * Lck, and the result is persisted as version-2 JSON that Load reads back. Query, reached directly
 * or through Execute and Kontext, first calls EnsureFresh, then scores files one hop away from the
 * matched entities by IDF weight.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // ========================================================================
    // Spirit-Graph - Wissens-Karte des Vaults (GRUEN, reine Textanalyse)
    //
    // Vollkommen lokal, kein Modell im Spiel. Jedes Dokument trägt seine
    // "Entitäten" mit sich: [[Links]], #Tags, Personen (wiederkehrende
    // Namenspaare), Themenwörter nach Frequenz (Stoppwort-bereinigt)
    // und den Monat. Informationsgehalt pro Entität (IDF) wertet die Treffer.
    //
    // Der Index bleibt auf der Platte (spirit_graph.json); unveraenderte
    // Dateien kommen aus dem Cache, geaenderte werden neu gelesen.
    // ========================================================================
    public static class SpiritGraph
    {
        public static readonly string[][] ToolList = new[] {
            new[] { "spirit_graph", "Spirit graph (knowledge map of the vault): finds everything connected to a topic, person, project or file - related notes, people, tags and months. Use it for questions like 'what do I know about X' (GREEN)." }
        };
        /// <summary>
        /// One indexed file: P is the full path and also its key in _docs, N the file name, T the
        /// UTC last-write ticks used as the cache check, and E the distinct prefixed entities from
        /// Extract.
        /// </summary>
        private class Doc
        {
            public string P, N;
            public long   T;
            public List<string> E = new List<string>();
        }
        /// <summary>
        /// Guards _docs, _idx and _built. Build swaps both maps and reindexes inside one lock, so
        /// the readers that take it never see a new _docs paired with an old _idx.
        /// </summary>
        private static readonly object Lck       = new object();
        /// <summary>
        /// Null means "not loaded yet"; Build and EnsureFresh test for null to decide whether Load
        /// must run first.
        /// </summary>
        private static Dictionary<string, Doc>          _docs;   // Pfad (OrdinalIgnoreCase) -> Doc
        /// <summary>
        /// Uses the default ordinal, case-sensitive comparer. Extract yields distinct strings, so a
        /// list's count is the number of files carrying that entity, which Idf and the rankings use
        /// as document frequency.
        /// </summary>
        private static Dictionary<string, List<string>> _idx;    // Entitaet -> Pfade
        /// <summary>
        /// MinValue makes the first EnsureFresh after startup trigger a Build.
        /// </summary>
        private static DateTime                         _built = DateTime.MinValue;
        /// <summary>
        /// The limit is raised above the serializer default so a cache of up to 6000 files with
        /// their entity lists can be written and read back.
        /// </summary>
        private static readonly JavaScriptSerializer    Ser  = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        // Stoppwoerter (DE/EN) fuer Schluesselwoerter; Woerter, die grossgeschrieben, aber keine Namen sind
        private static readonly HashSet<string> Stop    = new HashSet<string>(
            ("aber alle allem allen aller alles also andere anderen auch auf aus bei beim bin bis bist dann darf darum dass dein deine dem den denn der des dessen die dies diese diesem diesen dieser dieses doch dort durch eine einem einen einer eines einige etwas euch euer fuer für gegen gewesen habe haben hatte hatten heute hier hinter ihre ihrem ihren ihrer immer jetzt jede jedem jeden jeder kann kannst keine keinem keinen kommt koennen können machen mehr mein meine meinem meinen meiner mich mit muss musst nach nicht nichts noch nur oder ohne schon sehr sein seine seinem seinen seiner selbst sich sie sind soll sollte sondern sowie ueber über und uns unser unsere unter viel vom von vor wann warum was weil weiter welche wenn werden wieder will wird wirst wurde wurden zum zur zwischen "
            + "about above after again against also among another because been before being below between both could does doing down during each from further have having here into itself just more most other ought ours over same should some such than that their theirs them then there these they this those through under until very were what when where which while whom with would your yours today really thing things want need make made like time first last next every"
        ).Split(' '));
        /// <summary>
        /// Compared with exact case against only the first and last word of a name candidate, so a
        /// match like "Der Neue Plan" is dropped; the middle word of a three-word match is never
        /// checked.
        /// </summary>
        private static readonly HashSet<string> NameStop = new HashSet<string>(
            ("Der Die Das Ein Eine Ich Du Er Sie Es Wir Ihr Und Oder Aber Wenn Dann Mit Von Für Fuer Auf Bei Im In Am Um Zu Zum Zur Nach Vor Heute Morgen Gestern Montag Dienstag Mittwoch Donnerstag Freitag Samstag Sonntag The This That And But When Then With From For Today Monday Tuesday Wednesday Thursday Friday Saturday Sunday Spirit Hallo Hello Hi Bitte Danke Thanks Januar Februar März Maerz April Mai Juni Juli August September Oktober November Dezember January February March June July October December"
        ).Split(' '));
        // Fuellwoerter, die in Nutzerfragen nichts ueber das Thema sagen
        private static readonly string[] _gvStopp = new[] {
            "bitte", "kannst", "machen", "sagen", "wissen", "einen", "einer", "eines", "meine", "meinen", "meinem",
            "deine", "dieser", "diese", "dieses", "haben", "warum", "welche", "welcher", "wann", "wieso",
            "about", "would", "could", "there", "where", "which", "what's"
        };

        public static bool Handles(string n) { return n == "spirit_graph"; }

        /// <summary>
        /// The name argument is ignored and no property is required, so a call may send neither
        /// query nor path; Query then has an empty start set and returns empty lists.
        /// </summary>
        public static Dictionary<string, object> Schema(string name)
        {
            var p1 = new Dictionary<string, object>();
            p1["query"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Topic, person, project or word" } };
            p1["path"]  = new Dictionary<string, object> { { "type", "string" }, { "description", "Optional: a file path - shows what is connected to this file" } };
            p1["limit"] = new Dictionary<string, object> { { "type", "integer" } };
            return new Dictionary<string, object> { { "type", "object" }, { "properties", p1 } };
        }

        public static Dictionary<string, object> McpDef()
        {
            return new Dictionary<string, object> {
                { "name", "spirit_graph" },
                { "description", "Spirit-Graph (Wissenskarte des Vaults): findet alles, was mit einem Thema, einer Person, einem Projekt oder einer Datei verbunden ist - verwandte Notizen, Personen, Tags und Monate (GRUEN)." },
                { "inputSchema", Schema("spirit_graph") }
            };
        }

        private static string GraphFile(string vaultDir)
        { return Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "spirit_graph.json"); }

        /// <summary>
        /// Reports 0 before any Load or Build has created the map.
        /// </summary>
        public static int DocCount { get { lock (Lck) { return _docs == null ? 0 : _docs.Count; } } }

        // Kompletter Neuaufbau; gibt die Zahl NEU gelesener Dateien zurueck (Cache bleibt).
        public static int Build(string vaultDir, Dictionary<string, object> cfg)
        {
            // The whole rebuild runs under the lock, so concurrent queries wait. Load runs first
            // so that unchanged files can be taken from the persisted cache.
            lock (Lck)
            {
                if (_docs == null) Load(vaultDir);
                // Starts from an empty map rather than the old one, so files that were deleted,
                // moved or are no longer allowed drop out of the graph.
                var neu = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
                int gelesen = 0;
                foreach (string root in CoreGuard.GetAllowedRoots(vaultDir, cfg))
                {
                    if (!Directory.Exists(root)) continue;
                    IEnumerable<string> files;
                    // If a root cannot be enumerated it is skipped rather than aborting the whole
                    // build.
                    try { files = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories); }
                    catch { continue; }
                    foreach (string f in files)
                    {
                        // This cap of 6000 counts files across all roots. The break leaves only
                        // the inner loop, so later roots are still visited but stop at their first
                        // file.
                        if (neu.Count >= 6000) break;
                        try
                        {
                            if (!CoreGuard.IsTextExt(Path.GetExtension(f))) continue;
                            // Diary and brain folders are excluded from the graph entirely.
                            if (f.IndexOf("06_Diary", StringComparison.OrdinalIgnoreCase) >= 0
                               || f.IndexOf("Tagebuch", StringComparison.OrdinalIgnoreCase) >= 0
                               || f.IndexOf("00_Spirit_Gehirn", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            // The trash folder, the graph's own JSON file and the engine config
                            // are skipped, so the index never indexes itself.
                            if (f.IndexOf("99_Sicherheits_Papierkorb", StringComparison.OrdinalIgnoreCase) >= 0
                               || f.IndexOf("spirit_graph.json", StringComparison.OrdinalIgnoreCase) >= 0
                               || f.IndexOf("spirit_engine_config", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            if (!CoreGuard.IsPathAllowed(f, vaultDir, cfg)) continue;
                            FileInfo fi = new FileInfo(f);
                            // Only files from 20 bytes up to 400 KB are considered.
                            if (fi.Length > 400 * 1024 || fi.Length < 20) continue;
                            long t = fi.LastWriteTimeUtc.Ticks;
                            Doc old;
                            // A cache hit needs the same path (case-insensitive) and identical UTC
                            // ticks. A file whose timestamp changed without a content change is
                            // still re-read.
                            if (_docs.TryGetValue(f, out old) && old.T == t) { neu[f] = old; continue; }   // unveraendert -> Cache
                            string txt;
                            try { txt = File.ReadAllText(f, Encoding.UTF8); } catch { continue; }
                            Doc d = new Doc();
                            d.P = f; d.N = fi.Name; d.T = t;
                            // The month fallback uses the local write time, while T stores UTC
                            // ticks.
                            d.E = Extract(txt, fi.Name, fi.LastWriteTime);
                            neu[f] = d; gelesen++;
                        }
                        catch { }
                    }
                }
                // Reindex must follow the swap, otherwise _idx would still point to paths of the
                // previous build.
                _docs = neu;
                Reindex();
                _built = DateTime.Now;
                try
                {
                    List<object> lst = new List<object>();
                    foreach (Doc d in _docs.Values)
                    {
                        Dictionary<string, object> o = new Dictionary<string, object>();
                        o["p"] = d.P; o["n"] = d.N; o["t"] = d.T.ToString(); o["e"] = d.E;
                        lst.Add(o);
                    }
                    Dictionary<string, object> root = new Dictionary<string, object>();
                    // Load accepts only v = 2. The saved "built" value is never read back, so
                    // after a restart _built is MinValue and the first refresh rebuilds; that
                    // rebuild is cheap because unchanged files come from the cache.
                    root["v"] = 2; root["built"] = _built.ToString("s"); root["docs"] = lst;
                    // A failed write is swallowed; the fresh index stays usable in memory.
                    File.WriteAllText(GraphFile(vaultDir), Ser.Serialize(root), CoreGuard.Utf8NoBom);
                }
                catch { }
                // Counts only files that were actually read, not cache hits.
                return gelesen;
            }
        }

        private static void Load(string vaultDir)
        {
            // The map is replaced with an empty one first, so a missing or broken cache file
            // leaves _docs empty but not null.
            _docs = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string g = GraphFile(vaultDir);
                if (File.Exists(g))
                {
                    var root = Ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(g, Encoding.UTF8));
                    // Convert.ToString of the number 2 gives "2". Any other or missing version
                    // loads nothing, so the next Build re-reads every file.
                    if (Convert.ToString(root.ContainsKey("v") ? root["v"] : "") == "2")
                    {
                        ArrayList arr = root["docs"] as ArrayList;
                        foreach (object o in arr)
                        {
                            Dictionary<string, object> d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            Doc doc = new Doc();
                            doc.P = Convert.ToString(d["p"]); doc.N = Convert.ToString(d["n"]);
                            // An unparsable timestamp becomes 0, which never equals real ticks, so
                            // that file is re-read on the next Build.
                            long lt; long.TryParse(Convert.ToString(d["t"]), out lt); doc.T = lt;
                            ArrayList e = d["e"] as ArrayList;
                            if (e != null) foreach (object q in e) doc.E.Add(Convert.ToString(q));
                            _docs[doc.P] = doc;
                        }
                    }
                }
            }
            catch { }
            // Runs outside the try so _idx is always non-null after Load, even when the cache
            // failed.
            Reindex();
        }

        private static void Reindex()
        {
            // The index is rebuilt from scratch, so no stale path survives from an earlier state.
            _idx = new Dictionary<string, List<string>>();
            foreach (Doc d in _docs.Values)
                foreach (string ent in d.E)
                {
                    List<string> l;
                    if (!_idx.TryGetValue(ent, out l)) { l = new List<string>(); _idx[ent] = l; }
                    l.Add(d.P);
                }
        }

        // ---------------- Extraktion ----------------
        // Liefert Entitaeten mit Präfix: l: [[Link]]  t: #Tag  p: Person  k: Thema  m: yyyy-MM
        public static List<string> Extract(string txt, string name, DateTime mtime)
        {
            // The set removes duplicates, so each entity appears at most once per file.
            HashSet<string> set = new HashSet<string>();
            // Only the first 120000 characters are analysed.
            string w = txt.Length > 120000 ? txt.Substring(0, 120000) : txt;
            // Links
            foreach (Match l in Regex.Matches(w, "\\[\\[([^\\]\\|#\\r\\n\"\\[]{2,60})(\\||\\]\\]|#)"))
                set.Add("l:" + l.Groups[1].Value.Trim());
            // Tags
            foreach (Match t in Regex.Matches(w, "(?<![\\w#&/])#([A-Za-zÄÖÜäöüß][\\wÄÖÜäöüß\\-]{2,30})"))
                set.Add("t:" + t.Groups[1].Value.ToLowerInvariant());
            {
                // Personen = wiederkehrende Doppelnamen im Text (Eigennamen)
                Dictionary<string, int> duo = new Dictionary<string, int>();
                // A candidate is a capitalised word of at least three letters followed by one or
                // two more such words, separated by spaces or tabs only. Three such words match as
                // one candidate, not as two pairs.
                foreach (Match m in Regex.Matches(w, "\\b([A-ZÄÖÜ][a-zäöüß]{2,})([ \\t]+[A-ZÄÖÜ][a-zäöüß]{2,}){1,2}\\b"))
                {
                    string[] parts = m.Value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (NameStop.Contains(parts[0]) || NameStop.Contains(parts[parts.Length - 1])) continue;
                    // Rejoining the parts with single spaces merges variants that differ only in
                    // tabs or repeated spaces.
                    string key = string.Join(" ", parts);
                    int c; duo.TryGetValue(key, out c); duo[key] = c + 1;
                }
                // The eight most frequent candidates become persons. Because there is no minimum
                // count, a candidate seen once still qualifies when fewer than eight were found.
                foreach (var top in duo.OrderByDescending(x => x.Value).Take(8))
                    set.Add("p:" + top.Key);
            }
            // Themen = haeufige Woerter (mind. 2x), Stoppwort-bereinigt
            Dictionary<string, int> kw = new Dictionary<string, int>();
            // Matches 5 to 25 characters of letters and hyphens with no word boundary, so a
            // 30-letter word yields a 25-letter chunk plus a 5-letter one. Letters outside the
            // class split words.
            foreach (Match m in Regex.Matches(w.ToLowerInvariant(), "[a-zäöüß][a-zäöüß\\-]{4,24}"))
            {
                string s = m.Value.Trim('-');
                // Trimming hyphens can shorten a match below five letters, so the length is
                // checked again.
                if (s.Length < 5 || Stop.Contains(s)) continue;
                int c; kw.TryGetValue(s, out c); kw[s] = c + 1;
            }
            // Only words occurring at least twice count, and at most ten are kept; words from the
            // file name below are added even if they occur once.
            foreach (var top in kw.Where(x => x.Value >= 2).OrderByDescending(x => x.Value).Take(10))
                set.Add("k:" + top.Key);
            // Woerter aus dem Dateinamen
            foreach (string p in Regex.Split(Path.GetFileNameWithoutExtension(name ?? "").ToLowerInvariant(), "[^a-zäöüß]+"))
                if (p.Length >= 5 && !Stop.Contains(p)) set.Add("k:" + p);
            // Monat
            Match ad = Regex.Match(w, "\\b(20\\d\\d)-(0[1-9]|1[0-2])-\\d\\d\\b");
            // The first date in yyyy-MM-dd form with a 20xx year decides the month. Without one,
            // the file's local write month is used, so every document gets exactly one m: entity.
            set.Add("m:" + (ad.Success ? ad.Groups[1].Value + "-" + ad.Groups[2].Value
                                       : mtime.ToString("yyyy-MM")));
            return set.ToList();
        }

        /// <summary>
        /// Strings shorter than three characters are returned unchanged. Keywords and unknown
        /// prefixes lose their prefix, while t:garten becomes #garten.
        /// </summary>
        public static string Label(string ent)
        {
            if (ent.Length < 3) return ent;
            string a = ent.Substring(0, 2), b = ent.Substring(2);
            if (a == "t:") return "#" + b;
            if (a == "m:") return "📅 " + b;
            if (a == "p:") return "👤 " + b;
            if (a == "l:") return "🔗 " + b;
            return b;
        }

        public static DateTime Gebaut { get { lock (Lck) { return _built; } } }

        // Öffentlicher Auffrisch-Einstieg
        public static void Frisch(string vaultDir, Dictionary<string, object> cfg) { EnsureFresh(vaultDir, cfg); }

        // Alle Einträge grob nach Wichtigkeit (Personen, Tags und Links zaehlen dreifach)
        public static List<KeyValuePair<string, List<string>>> Eintraege(int max, int minDocs)
        {
            // Month entities and entities whose body is shorter than two characters are excluded.
            // Persons, tags and links score three times their file count, so a tag in 4 files (12)
            // ranks above a keyword in 10 files (10).
            lock (Lck)
            {
                // Returns an empty list before anything is loaded.
                if (_idx == null) return new List<KeyValuePair<string, List<string>>>();
                return _idx
                  .Where(kv => kv.Value.Count >= minDocs && !kv.Key.StartsWith("m:") && kv.Key.Length > 3)
                  .OrderByDescending(kv => (kv.Key.StartsWith("p:") || kv.Key.StartsWith("t:") || kv.Key.StartsWith("l:") ? 3 : 1) * kv.Value.Count)
                  .Take(max).Select(kv => new KeyValuePair<string, List<string>>(kv.Key, new List<string>(kv.Value))).ToList();
            }
        }

        /// <summary>
        /// Falls back to the plain file name when the path is not indexed.
        /// </summary>
        public static string DateiName(string pfad)
        {
            lock (Lck) { Doc d; return _docs != null && _docs.TryGetValue(pfad, out d) ? d.N : Path.GetFileName(pfad); }
        }

        /// <summary>
        /// Computes ln(1 + N / c), where c is the entity's file count and an unknown entity counts
        /// as 1. With 100 files, c = 4 gives ln 26 ≈ 3.26 and c = 100 gives ln 2 ≈ 0.69, so rare
        /// entities weigh more. Callers hold Lck.
        /// </summary>
        private static double Idf(string ent)
        {
            List<string> l;
            int c = _idx.TryGetValue(ent, out l) ? l.Count : 1;
            return Math.Log(1.0 + Math.Max(1, _docs.Count) / (double)c);
        }

        /// <summary>
        /// Load runs under the lock; Build then takes the lock itself.
        /// </summary>
        private static void EnsureFresh(string vaultDir, Dictionary<string, object> cfg)
        {
            lock (Lck) { if (_docs == null) Load(vaultDir); }
            // After a restart _built is MinValue, so the first call always rebuilds.
            if ((DateTime.Now - _built).TotalMinutes > 30)   // hoechstens alle 30 Minuten
                Build(vaultDir, cfg);                        // billig: nur geaenderte Dateien werden neu gelesen
        }

        // ---------------- Query ----------------
        public static Dictionary<string, object> Query(string q, string path, int limit,
                                                       string vaultDir, Dictionary<string, object> cfg)
        {
            EnsureFresh(vaultDir, cfg);
            lock (Lck)
            {
                // A limit of zero or below falls back to 10.
                if (limit <= 0) limit = 10;
                // Startmenge: Entitaeten der Quelldatei + Index-Eintraege, die zur Anfrage passen
                Dictionary<string, double> start = new Dictionary<string, double>();
                Doc src;
                // The path must equal an indexed full path, compared case-insensitively. The
                // source file's entities start with their plain IDF weight.
                if (!string.IsNullOrEmpty(path) && _docs.TryGetValue(path, out src))
                    foreach (string ent in src.E) start[ent] = Idf(ent);
                string qq = (q ?? "").ToLowerInvariant().Trim();
                // A query shorter than two characters adds no entities.
                if (qq.Length >= 2)
                {
                    foreach (string ent in _idx.Keys)
                    {
                        string body = ent.Substring(2).ToLowerInvariant();
                        // An entity matches on equality, or, for queries of four or more
                        // characters, when either string contains the other; the body must have at
                        // least five characters for the reverse case. For example, the query
                        // "garten planung" matches the body "planung" through the reverse rule.
                        bool m = body == qq || (qq.Length >= 4 && (body.Contains(qq) || (body.Length >= 5 && qq.Contains(body))));
                        // As a fallback, any query token of four or more characters contained in
                        // the body also matches.
                        if (!m) foreach (string tok in qq.Split(' '))
                                  if (tok.Length >= 4 && body.Contains(tok)) { m = true; break; }
                        // An exact match doubles the weight. This assignment overwrites a weight
                        // already set from the source file.
                        if (m) start[ent] = Idf(ent) * (body == qq ? 2.0 : 1.0);
                    }
                }
                // ein Schritt durch den Graph: alle Dateien, die einen Starteintrag teilen
                Dictionary<string, double> score = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in start)
                {
                    List<string> pfade;
                    if (!_idx.TryGetValue(kv.Key, out pfade)) continue;
                    foreach (string p in pfade)
                        if (!p.Equals(path, StringComparison.OrdinalIgnoreCase))
                        { double cur; score.TryGetValue(p, out cur); score[p] = cur + kv.Value; }
                }
                List<object> related = new List<object>();
                Dictionary<string, double> conn = new Dictionary<string, double>();
                foreach (var kv in score.OrderByDescending(x => x.Value).Take(limit))
                {
                    // Scored paths come from _idx, which is built from _docs, so this lookup finds
                    // the document.
                    Doc d = _docs[kv.Key];
                    var m = new Dictionary<string, object>();
                    m["name"] = d.N; m["path"] = d.P; m["score"] = Math.Round(kv.Value, 2);
                    // Takes the first six non-month entities in the document's own entity order.
                    m["about"] = d.E.Where(x => !x.StartsWith("m:")).Take(6).Select(Label).ToArray();
                    related.Add(m);
                    // Entities of the result files that were not in the start set accumulate IDF
                    // once per result file carrying them, and these sums rank the "connected"
                    // list.
                    foreach (string ent in d.E)
                        if (!start.ContainsKey(ent)) { double c2; conn.TryGetValue(ent, out c2); conn[ent] = c2 + Idf(ent); }
                }
                var res = new Dictionary<string, object>();
                res["ok"] = true; res["tier"] = "GRUEN";
                res["matched"] = start.OrderByDescending(x => x.Value).Take(8).Select(x => Label(x.Key)).ToArray();
                res["related_files"] = related;
                res["connected"] = conn.OrderByDescending(x => x.Value).Take(12).Select(x => Label(x.Key)).ToArray();
                res["graph_files"] = _docs.Count;
                return res;
            }
        }

        // Passender Notiz-Kontext zur Nutzerfrage (Auszuege der verwandten Dateien)
        public static string Kontext(string frage, string vaultDir, Dictionary<string, object> cfg, string schon, int max)
        {
            try
            {
                // Cuts everything from the first blank line followed by "(" to the end, so only
                // the question part is searched.
                string f = Regex.Replace(frage ?? "", "\\n\\n\\([\\s\\S]*$", "");
                List<string> worte = new List<string>();
                // Keeps distinct words of four or more letters or digits that are not filler
                // words.
                foreach (string p in Regex.Split(f.ToLowerInvariant(), "[^\\p{L}\\p{Nd}]+"))
                    if (p.Length >= 4 && Array.IndexOf(_gvStopp, p) < 0 && !worte.Contains(p)) worte.Add(p);
                if (worte.Count == 0) return "";
                // Sends no path and a limit of 6, so at most six files can be returned regardless
                // of max.
                Dictionary<string, object> res = Query(string.Join(" ", worte.ToArray()), null, 6, vaultDir, cfg);
                System.Collections.IEnumerable rel = res.ContainsKey("related_files") ? res["related_files"] as System.Collections.IEnumerable : null;
                if (rel == null) return "";
                StringBuilder sb = new StringBuilder();
                int n = 0;
                foreach (object o in rel)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string p = Convert.ToString(d["path"]), nm = Convert.ToString(d["name"]);
                    if (p.IndexOf("06_Diary", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Skips files whose bracketed name already appears in the given context text.
                    if ((schon ?? "").IndexOf("[" + nm + "]", StringComparison.OrdinalIgnoreCase) >= 0) continue;   // schon im Kontext
                    string ausz = "";
                    // Reads files under about 2 MB; an unreadable file yields an empty excerpt.
                    try { if (File.Exists(p) && new FileInfo(p).Length < 2000000) ausz = File.ReadAllText(p); } catch { }
                    ausz = Regex.Replace(ausz, "\\s+", " ").Trim();
                    // The excerpt is whitespace-collapsed and cut to 420 characters.
                    if (ausz.Length > 420) ausz = ausz.Substring(0, 420) + " …";
                    // The cast works because Query stores "about" as a string array.
                    string[] about = d["about"] as string[];
                    string zus = about != null && about.Length > 0 ? " (verknüpft: " + string.Join(", ", about.Take(4).ToArray()) + ")" : "";
                    sb.AppendLine("[" + nm + "]" + zus + " " + ausz);
                    // The check follows the increment, so a max of zero or below still returns one
                    // entry.
                    if (++n >= max) break;
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // ---------------- Tool-Aufruf ----------------
        public static Dictionary<string, object> Execute(string toolName, Dictionary<string, object> args,
                                                          string vaultDir, Dictionary<string, object> cfg)
        {
            // Returns null for any other tool name, so callers can try other handlers.
            if (!Handles(toolName)) return null;
            object o;
            string q    = args != null && args.TryGetValue("query", out o) && o != null ? o.ToString() : "";
            string path = args != null && args.TryGetValue("path", out o)  && o != null ? o.ToString() : "";
            int limit = 10;
            // A failed parse sets limit to 0, which the clamp below turns into 1.
            if (args != null && args.TryGetValue("limit", out o) && o != null) int.TryParse(o.ToString(), out limit);
            // The limit is clamped to the range 1 to 30, and exceptions from Query come back as ok
            // = false with the message.
            try { return Query(q, path, Math.Min(30, Math.Max(1, limit)), vaultDir, cfg); }
            catch (Exception e) { return new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
        }

        // Netz der n wichtigsten Eintraege: Knoten, Kanten (gemeinsame Dateien) und Grad
        public static void Top(int n, out List<string> ents, out Dictionary<string, int> edges,
                               out Dictionary<string, int> deg)
        {
            lock (Lck)
            {
                deg = new Dictionary<string, int>();
                // Nodes are the non-month entities that appear in at least two files, with their
                // file count as the degree.
                foreach (var kv in _idx)
                    if (!kv.Key.StartsWith("m:") && kv.Value.Count >= 2) deg[kv.Key] = kv.Value.Count;
                // Non-keyword entities weigh 1.6 times their count, so a tag in 7 files (11.2)
                // ranks above a keyword in 10 files (10).
                ents = deg.OrderByDescending(x => x.Value * (x.Key.StartsWith("k:") ? 1.0 : 1.6))
                          .Take(n).Select(x => x.Key).ToList();
                HashSet<string> set = new HashSet<string>(ents);
                edges = new Dictionary<string, int>();
                foreach (Doc d in _docs.Values)
                {
                    // Only the chosen top entities of each file take part in edges.
                    List<string> es = d.E.Where(x => set.Contains(x)).ToList();
                    for (int i = 0; i < es.Count; i++)
                        for (int j = i + 1; j < es.Count; j++)
                        {
                            // The pair is ordered by ordinal comparison and joined with the \x1
                            // character, so both orders share one key. The edge value counts the
                            // files containing both entities.
                            string k = string.CompareOrdinal(es[i], es[j]) < 0 ? es[i] + "\x1" + es[j] : es[j] + "\x1" + es[i];
                            int c; edges.TryGetValue(k, out c); edges[k] = c + 1;
                        }
                }
            }
        }

        /// <summary>
        /// Returns name and path pairs for an entity, or an empty list when the entity is unknown
        /// or nothing is loaded.
        /// </summary>
        public static List<string[]> FilesFor(string ent)
        {
            lock (Lck)
            {
                List<string[]> r = new List<string[]>();
                List<string> l;
                if (_idx != null && _idx.TryGetValue(ent, out l))
                    foreach (string p in l) { Doc d = _docs[p]; r.Add(new[] { d.N, d.P }); }
                return r;
            }
        }
    }
}
