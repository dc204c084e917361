/*
 * Turns term-to-notes data into linked Markdown pages inside a vault folder, and into node and
 * edge dictionaries for a phone or browser view. Two sources feed it. SpiritGraph entries have
 * keys with a two-character prefix such as "p:", "k:", "t:" or "l:". SpiritGehirnKI entries have
 * keys of the form area|kind|name. KiBereit picks the source on every call, so Schreiben,
 * FuerHandy and Knoten switch to the KI path once SpiritGehirnKI.Anzahl reaches five. On that
 * path, NachKategorie sorts terms into the fixed Kategorien list and is the shared step behind
 * page writing, the phone graph and node browsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra {
    // Spirit-Gehirn: schreibt die Begriffe aus SpiritGraph bzw. SpiritGehirnKI als verlinkte
    // Notiz-Welt in den Vault (Ordner 00_Spirit_Gehirn).
    public static class SpiritGehirn {
        /// <summary>
        /// Folder under the vault root that holds every generated page; the same name is hard-coded
        /// in the graph.json colour queries written by ObsidianEinrichten.
        /// </summary>
        public const string Ordner = "00_Spirit_Gehirn";
        /// <summary>
        /// Shared options for the category regexes below: matching ignores case and the patterns
        /// are compiled once.
        /// </summary>
        const RegexOptions IO = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        /// <summary>
        /// This category and AktenKat are not in Kategorien, so NachKategorie never fills them;
        /// only Knoten answers for their "kat|" ids, and EintragKI returns ok false for them.
        /// </summary>
        public const string ArbeitKat = "Arbeitswissen";
        public const string AktenKat = "Spirits Regeln & Akten";
        /// <summary>
        /// Serializes calls to Schreiben, including its SchreibenKI branch; FuerHandy, Eintrag,
        /// NotizLesen and Knoten do not take this lock.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Anchored on both ends, so a topic is dropped only when the whole term equals one of
        /// these words: "html" is dropped, "htmlseite" is kept. Auswahl applies it only to "k:"
        /// keys.
        /// </summary>
        static readonly Regex Technik = new Regex(@"^(bitte|abend|morgen|antworten|antwort|anderes|andere|beispiel|betrag|click|admin|aktivitaet|aktivität|application|augen|chats|danke|frage|fragen|heute|gestern|immer|nochmal|wirklich|einfach|genau|vielleicht|eigentlich|natürlich|natuerlich|gerade|schon|machen|gemacht|sagen|gesagt|kommen|gehen|stehen|sehen|haben|werden|können|koennen|müssen|muessen|sollen|wollen|dinge|sachen|leute|menschen|teil|seite|zeit|jahr|jahre|tage|woche|monat|stunde|minute|minuten|sekunden|thanks|please|today|something|everything|anything|nothing|people|thing|things|time|years|class|script|search|javascript|xhtml|html|title|transitional|function|return|string|public|static|value|button|width|height|color|style|index|utf-8|http|https|const|import|false|true|null|object|array|void|private|params|example|examples|config|configuration|changelog|header|footer|module|python|json|xml|query|error|debug|version|license|default|method|class-|div|span|table|token|struct|member|members|namespace|typedef|define)$", RegexOptions.IgnoreCase);
        // Namen, die mit Anreden oder Füllwörtern beginnen, sind keine echten Namen.
        static readonly Regex NamenStop = new Regex(@"^(dein|deine|deinem|deinen|deiner|dear|dieses|diese|dieser|fragt|full|alle|eingegebener|getroffene|geplante|neue|neuer|neues|alte|alter|altes|meine|mein|unser|unsere|liebe|lieber|sehr|bitte|danke|hallo|guten)\b", RegexOptions.IgnoreCase);
        // Füllwörter ohne Aussagewert
        static readonly Regex Fuell = new Regex(@"^(dein|deine|deinem|deinen|deiner|direkt|ganzen|irgendwie|langsam|lokalen|eingegebener|information|erstellen|contact|displayname|contentmetadata|langsam|wirklich|einfach|nochmal|meinem|meinen|meiner|unsere|unseren|keine|keinen|welche|welcher|dieses|diesem|diesen|wurde|wurden|worden|sollte|sollten|könnte|koennte|hatte|hätte|haette|waren|wäre|waere)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Filters and ranks SpiritGraph entries into at most max pairs of key and qualifying vault
        /// files; Schreiben calls it with 400, Eintrag with 3000, FuerHandy with the caller's
        /// limit.
        /// </summary>
        public static List<KeyValuePair<string, List<string>>> Auswahl(string vault, int max) {
            // The trailing separator makes the prefix check stop at a folder boundary. Without it,
            // a sibling folder such as "Vault2" would also match "Vault".
            string vfull = Path.GetFullPath(vault).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Collects candidates first so that ranking in the return statement sees every
            // surviving entry before Take cuts the list.
            var treffer = new List<KeyValuePair<string, List<string>>>();
            // Each key is a two-character prefix followed by the term; the value is the list of
            // files the term was found in.
            foreach (var kv in SpiritGraph.Eintraege(3000, 2)) {
                if (kv.Key.StartsWith("k:") && Technik.IsMatch(kv.Key.Substring(2))) continue;       // Code/JS-Kauderwelsch
                // The length limit counts the prefix too, so a term may have at most 48
                // characters.
                if (kv.Key.Length > 50 || kv.Key.Contains('"')) continue;                              // zusammengelaufener Datenmatsch
                if (kv.Key.StartsWith("p:") && NamenStop.IsMatch(kv.Key.Substring(2))) continue;      // Namen, die in Wahrheit Füllwort-Anfang sind
                if (kv.Key.StartsWith("k:")) {
                    // Themen: keine Füllwörter, mindestens zwei Vokale, keine Hex-IDs oder camelCase-Bezeichner
                    string term = kv.Key.Substring(2);
                    // These checks are case-sensitive. Example: "reise" passes the two-vowel test;
                    // "abc12" is dropped as hex-like; "getValue" is dropped because "tV" is a
                    // lowercase pair followed by an uppercase letter.
                    bool okTerm = !Fuell.IsMatch(term) && Regex.IsMatch(term, "[aeiouäöü].*[aeiouäöü]") && !Regex.IsMatch(term, @"^[a-f0-9-]{5,}$|[a-z]{2}[A-Z]");
                    if (!okTerm) continue;
                }
                // Keeps only .md and .txt files whose full path lies inside the vault and whose
                // path has no "Spirit_Akten" in it anywhere; a path that makes GetFullPath throw
                // is dropped rather than aborting the whole selection.
                var dateien = kv.Value.Where(f => {
                    try {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        return (ext == ".md" || ext == ".txt")
                            && Path.GetFullPath(f).StartsWith(vfull, StringComparison.OrdinalIgnoreCase)
                            && f.IndexOf("Spirit_Akten", StringComparison.OrdinalIgnoreCase) < 0;
                    } catch { return false; }
                }).ToList();
                // Topics need at least four qualifying files, every other prefix needs two. For
                // example, "k:projekt" found in three vault notes is skipped.
                if (dateien.Count < (kv.Key.StartsWith("k:") ? 4 : 2)) continue;
                // A "k:" key shorter than 8 characters means a term of at most 5 letters. For
                // example, "k:kunst" has length 7 and is dropped.
                if (kv.Key.StartsWith("k:") && kv.Key.Length < 8) continue;   // zu kurz
                treffer.Add(new KeyValuePair<string, List<string>>(kv.Key, dateien));
            }
            // Names, tags and links weigh three times as much as topics. For example, a name in 4
            // files scores 12 and ranks above a topic in 10 files, which scores 10.
            return treffer.OrderByDescending(kv => (kv.Key.StartsWith("p:")||kv.Key.StartsWith("t:")||kv.Key.StartsWith("l:") ? 3 : 1) * kv.Value.Count).Take(max).ToList();
        }
        /// <summary>
        /// Maps the prefix to the group and folder name. Every prefix other than p:, t: and l:
        /// counts as a topic, and a key shorter than two characters makes Substring throw.
        /// </summary>
        static string Art(string e) { switch (e.Substring(0, 2)) { case "p:": return "Namen"; case "t:": return "Tags"; case "l:": return "Verknuepfungen"; default: return "Themen"; } }
        /// <summary>
        /// Display title: tags gain a leading "#", topics get an uppercase first letter ("k:reise"
        /// becomes "Reise"), and names and links stay as they are.
        /// </summary>
        static string Titel(string e) { string t = e.Substring(2); return e.StartsWith("t:") ? "#" + t : e.StartsWith("k:") ? char.ToUpperInvariant(t[0]) + t.Substring(1) : t; }
        /// <summary>
        /// Page file name and wikilink target in one. Characters that file names or Obsidian links
        /// cannot hold become spaces, the result is cut to 60 characters, and tags gain a "Tag "
        /// prefix: "t:reise" becomes "Tag reise".
        /// </summary>
        static string Datei(string e) { string t = Regex.Replace(Titel(e).TrimStart('#'), @"[\\/:*?""<>|\[\]#^]", " ").Trim(); if (t.Length > 60) t = t.Substring(0, 60); return (e.StartsWith("t:") ? "Tag " : "") + t; }
        /// <summary>Schreibt die Gehirn-Seiten; liefert die Anzahl.</summary>
        public static int Schreiben(string vault, Dictionary<string, object> cfg) {
            // The lock covers the whole method, including the KI branch, so two concurrent calls
            // never write into the folder at once.
            lock (_lock) {
                // In KI mode the graph path is skipped completely, and SpiritGraph.Frisch is not
                // called.
                if (KiBereit(vault)) return SchreibenKI(vault);
                // Must run before Auswahl, which reads SpiritGraph.Eintraege.
                SpiritGraph.Frisch(vault, cfg);
            var auswahl = Auswahl(vault, 400);
            string ordner = Path.Combine(vault, Ordner);
            Directory.CreateDirectory(ordner);
            // Creates the Obsidian settings only when missing; any failure there is swallowed and
            // writing continues.
            ObsidianEinrichten(vault);
            // Reverse index from file path to every selected key found in it; paths compare
            // case-insensitively so the same note with different casing is one entry.
            var rueckindex = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in auswahl) foreach (var f in kv.Value) { HashSet<string> s; if (!rueckindex.TryGetValue(f, out s)) { s = new HashSet<string>(); rueckindex[f] = s; } s.Add(kv.Key); }
            string vfull = Path.GetFullPath(vault).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            int geschr = 0;
            // The index page starts with the spirit_auto marker like every generated page and
            // carries the build time.
            var index = new StringBuilder("---\nspirit_auto: true\n---\n# 🧠 Spirit-Gehirn\n\nDas weiß Spirit – automatisch aus deinen Notizen verknüpft (Stand " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "). Dein Tagebuch wird nie gelesen.\n\n");
            // Fixed section order on the index; the folder stays "Verknuepfungen" while the
            // heading on the next lines shows the umlaut form.
            foreach (string art in new[] { "Namen", "Themen", "Tags", "Verknuepfungen" }) {
                var gruppe = auswahl.Where(x => Art(x.Key) == art).ToList();
                if (gruppe.Count == 0) continue;
                index.Append("## " + (art == "Verknuepfungen" ? "Verknüpfungen" : art) + "\n");
                string adir = Path.Combine(ordner, art);
                Directory.CreateDirectory(adir);
                foreach (var eintrag in gruppe) {
                    string name = Datei(eintrag.Key);
                    // Datei can come out empty when the term consists only of replaced characters;
                    // such entries get neither a page nor an index line.
                    if (name.Length == 0) continue;
                    string ziel = Path.Combine(adir, name + ".md");
                    // The marker may appear anywhere in the text; a file without it is left alone,
                    // gets no index line and does not count towards the result.
                    if (File.Exists(ziel) && !File.ReadAllText(ziel, Encoding.UTF8).Contains("spirit_auto: true")) continue; // fremde Dateien nicht überschreiben
                    // Gegenseiten: andere Begriffe, die mit diesem zusammen in denselben Notizen stehen
                    var gegen = new Dictionary<string, int>();
                    // Counts, for every other selected key, how many of this entry's files it
                    // shares. For example, if "p:Anna" appears in 3 of the notes of "k:reise",
                    // gegen["p:Anna"] ends at 3.
                    foreach (var f in eintrag.Value) { HashSet<string> ks; if (rueckindex.TryGetValue(f, out ks)) foreach (var k in ks) if (k != eintrag.Key) gegen[k] = gegen.TryGetValue(k, out int a) ? a + 1 : 1; }
                    var sb = new StringBuilder("---\nspirit_auto: true\nart: " + art + "\n---\n# " + Titel(eintrag.Key) + "\n\n");
                    // The count is the full file list, while only the first 40 files are linked
                    // below.
                    sb.Append("Kommt in " + eintrag.Value.Count + " Notizen vor:\n");
                    foreach (string f in eintrag.Value.Take(40)) {
                        string full = Path.GetFullPath(f);
                        if (!full.StartsWith(vfull, StringComparison.OrdinalIgnoreCase)) { sb.Append("- " + Path.GetFileName(f) + " (freigegebener Ordner)\n"); continue; }
                        // Builds a vault-relative link with forward slashes and drops only ".md",
                        // since Obsidian resolves Markdown notes without the extension. For
                        // example, "Vault\\05_Reisen\\Plan.md" becomes "[[05_Reisen/Plan|Plan]]",
                        // while ".txt" targets keep their extension.
                        string rel = full.Substring(vfull.Length).Replace('\\', '/');
                        if (rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) rel = rel.Substring(0, rel.Length - 3);
                        sb.Append("- [[" + rel + "|" + Path.GetFileNameWithoutExtension(f) + "]]\n");
                    }
                    if (gegen.Count > 0) {
                        sb.Append("\nHängt zusammen mit:\n");
                        // Links the eight strongest neighbours by shared-note count, using Datei
                        // so each link text matches the file name of that neighbour's page.
                        foreach (var x in gegen.OrderByDescending(y => y.Value).Take(8)) sb.Append("- [[" + Datei(x.Key) + "]]\n");
                    }
                    // Writes to a ".tmp" file first, then copies it over the target and deletes
                    // it, so the target is replaced by a fully written file.
                    string tmp = ziel + ".tmp"; File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    File.Copy(tmp, ziel, true); File.Delete(tmp);
                    // Only pages actually written are counted and listed, each with its note
                    // count.
                    index.Append("- [[" + name + "]] (" + eintrag.Value.Count + ")\n"); geschr++;
                }
                index.Append("\n");
            }
            // The index is overwritten directly, without the marker check used for term pages.
            File.WriteAllText(Path.Combine(ordner, "Spirit-Gehirn.md"), index.ToString(), new UTF8Encoding(false));
            // A failing audit log does not change the returned count.
            try { CoreGuard.AuditLog(vault, "INFO", "gehirn", geschr + " Gehirn-Seiten aktualisiert"); } catch {}
            return geschr;
            }
        }
        /// <summary>Legt die Obsidian-Grundeinstellungen an (Ignorier-Filter, Graph-Farben), falls noch keine existieren.</summary>
        static void ObsidianEinrichten(string vault) {
            try {
                string dir = Path.Combine(vault, ".obsidian");
                Directory.CreateDirectory(dir);
                string app = Path.Combine(dir, "app.json");
                // Settings are only created when the file is absent, so a user's existing app.json
                // or graph.json is never overwritten; the ignore filters include the diary and
                // trash folders.
                if (!File.Exists(app)) File.WriteAllText(app, "{\n  \"userIgnoreFilters\": [\"99_Sicherheits_Papierkorb/\", \"06_Diary/\", \"TTS_Cache/\"],\n  \"newLinkFormat\": \"shortest\"\n}", new UTF8Encoding(false));
                string graph = Path.Combine(dir, "graph.json");
                // One colour group per generated subfolder, selected by an Obsidian path query.
                if (!File.Exists(graph)) File.WriteAllText(graph, "{\n  \"colorGroups\": [\n    {\"query\": \"path:00_Spirit_Gehirn/Namen\", \"color\": {\"a\": 1, \"rgb\": 16753920}},\n    {\"query\": \"path:00_Spirit_Gehirn/Themen\", \"color\": {\"a\": 1, \"rgb\": 8388863}},\n    {\"query\": \"path:00_Spirit_Gehirn/Tags\", \"color\": {\"a\": 1, \"rgb\": 3066993}}\n  ],\n  \"showOrphans\": false\n}", new UTF8Encoding(false));
            } catch {}
        }
        /// <summary>Daten fürs Handy: Knoten + Kanten (zwischen sich überlappenden Knoten).</summary>
        public static Dictionary<string, object> FuerHandy(string vault, Dictionary<string, object> cfg, int max) {
            // In KI mode the phone gets the category-tree layout from FuerHandyKI instead of the
            // overlap graph.
            if (KiBereit(vault)) return FuerHandyKI(vault, max);
            SpiritGraph.Frisch(vault, cfg);
            var auswahl = Auswahl(vault, max);
            var knoten = new List<object>(); var kanten = new List<object>();
            // Node ids are positions in the ranked selection, and edges refer to nodes by these
            // ids.
            for (int i = 0; i < auswahl.Count; i++) {
                knoten.Add(new Dictionary<string, object> { { "id", i }, { "e", auswahl[i].Key }, { "t", Titel(auswahl[i].Key) }, { "art", Art(auswahl[i].Key) }, { "n", auswahl[i].Value.Count } });
                // Own files as a case-insensitive set, so every other node's overlap is a plain
                // membership count.
                var menge = new HashSet<string>(auswahl[i].Value, StringComparer.OrdinalIgnoreCase);
                var paare = new List<KeyValuePair<int, int>>();
                // Compares this node against every other one, so the cost grows with the square of
                // max.
                for (int j = 0; j < auswahl.Count; j++) { if (j == i) continue; int o = auswahl[j].Value.Count(f => menge.Contains(f)); if (o > 0) paare.Add(new KeyValuePair<int, int>(j, o)); }
                // Keeps at most the three strongest overlaps per node as [from, to, shared notes].
                // A pair can therefore appear in both directions, and max 50 yields up to 150
                // edges.
                foreach (var p in paare.OrderByDescending(x => x.Value).Take(3)) kanten.Add(new object[] { i, p.Key, p.Value });
            }
            // "gebaut" uses the sortable "s" format, for example "2024-01-31T14:05:00" in shape.
            return new Dictionary<string, object> { { "ok", true }, { "knoten", knoten }, { "kanten", kanten }, { "gebaut", SpiritGraph.Gebaut.ToString("s") } };
        }
        public static Dictionary<string, object> Eintrag(string vault, Dictionary<string, object> cfg, string e) {
            // Keys with three "|" parts ("area|kind|name"), the owner node "ich" and category nodes
            // "kat|name" belong to the KI brain.
            if (e != null && (e.Split('|').Length == 3 || e == "ich" || e.StartsWith("kat|"))) return EintragKI(vault, e);
            // A null key lands here and matches no selected entry, so the result is ok false.
            SpiritGraph.Frisch(vault, cfg);
            // Searches a larger pool than page writing (3000 instead of 400), so entries too weak
            // for a page can still be looked up; the first exact key match wins.
            foreach (var kv in Auswahl(vault, 3000)) {
                if (kv.Key != e) continue;
                return new Dictionary<string, object> { { "ok", true }, { "t", Titel(e) },
                    { "dateien", kv.Value.Take(30).Select(f => (object)Path.GetFileNameWithoutExtension(f)).ToList() } };
            }
            return new Dictionary<string, object> { { "ok", false } };
        }

        // Kategorien
        public static string KatIcon(string k) { switch (k) { case "Familie & Freunde": return "👪"; case "Arbeit & AI Spirit": return "💼"; case "Reisen": return "✈\uFE0F"; case "Dokumente & Unterlagen": return "📄"; case "Finanzen": return "💶"; case "Gesundheit": return "🩺"; case "Hobbys": return "🎨"; default: return "🗂"; } }
        /// <summary>
        /// Every value Kategorie returns is in this list, which NachKategorie relies on when
        /// indexing its per-category lists. Sonstiges is the fallback and is always sorted last
        /// when categories are shown.
        /// </summary>
        public static readonly string[] Kategorien = new[] { "Familie & Freunde", "Arbeit & AI Spirit", "Reisen", "Dokumente & Unterlagen", "Finanzen", "Gesundheit", "Hobbys", "Sonstiges" };
        static readonly Regex KReisen = new Regex(@"airways|airline|\bflug|flüge|fluege|flight|visum|visa\b|e-visa|reise|hotel|booking|\btrip|ticket|urlaub|airport|flughafen|gulf air|r(ü|ue)ckflug|bkk\b|\bfra\b|boarding|einreise|thailand|deutschland|bangkok|ko ?chang|koh ?chang|pattaya|phuket|chiang|insel|strand", IO);
        /// <summary>
        /// The lookarounds exclude "fernsteuer" and "steuerung", while "steuer" and "steuerberater"
        /// still count as finances.
        /// </summary>
        static readonly Regex KFinanzen = new Regex(@"(?<!fern)steuer(?!ung)|steuerberat|rechnung|invoice|\bbank|paypal|\bkonto|finanz|zahlung|payment|kredit|versicherung|\bgeld\b|budget|buchhaltung|ausgaben|einnahmen|umsatz|gehalt|miete|\beur\b|€", IO);
        static readonly Regex KGesundheit = new Regex(@"\barzt|zahnarzt|gesund|krank|klinik|hospital|medizin|apotheke|therapie|impf|blut|fitness|ern(ä|ae)hrung|schlaf|entspann|meditation|achtsam|\bruhe\b|stress|psych", IO);
        static readonly Regex KDokumente = new Regex(@"dokument|vertrag|urkunde|ausweis|reisepass|\bpass\b|zertifikat|formular|antrag|registrier|handelsregister|unterlagen|bescheinigung|nachweis|vollmacht|lizenz", IO);
        static readonly Regex KHobbys = new Regex(@"musik|\bfilm|kino|\bbuch\b|b(ü|ue)cher|roman|\bspiel|zocken|gaming|game\b|garten|kochen|rezept|\bsport|pilz|natur|fotograf|kunst|malen|frequency fish|scharlachrot|gedicht|serie|angeln|tauchen|wandern|geschichte|story|m(ä|ae)rchen|philosoph|spirituell|erkenntnis|koch|\bgta\b|playstation|xbox|steam", IO);
        static readonly Regex KFamilie = new Regex(@"mutter|vater|mama|papa|bruder|schwester|\boma\b|\bopa\b|verlobt|ehefrau|ehemann|\bhund|familie|\bkind|tochter|sohn|onkel|tante|cousin|freundin|freund\b|hochzeit|geburtstag", IO);
        static readonly Regex KArbeit = new Regex(@"spirit|\bapp\b|app[- ]|engine|pipeline|build|nvidia|groq|claude|gemini|openai|\bki\b|\bai\b|video|voice|stimme|webseite|website|web\b|nexus|tester|710|seven ten|firma|software|python|code|server|projekt|kunde|marketing|werbung|youtube|play store|animation|design|produktion|automatisier", IO);

        /// <summary>
        /// Picks one category for a KI term in three stages: keywords in the name, then the kind
        /// and area, then the majority of its source paths.
        /// </summary>
        public static string Kategorie(string bereich, string art, string name, System.Collections.Generic.IEnumerable<string> dateien) {
            // 1) Hinweis im Begriff selbst steht über allem
            string n = name ?? "";
            // The order decides overlaps. For example, a name matching both travel and finance
            // patterns, such as "hotelrechnung", becomes Reisen.
            if (KReisen.IsMatch(n)) return "Reisen";
            if (KFinanzen.IsMatch(n)) return "Finanzen";
            if (KDokumente.IsMatch(n)) return "Dokumente & Unterlagen";
            if (KFamilie.IsMatch(n)) return "Familie & Freunde";
            if (KHobbys.IsMatch(n)) return "Hobbys";
            if (KGesundheit.IsMatch(n)) return "Gesundheit";
            // 2) Namen sind meist Personen; in einem Arbeits-Transkript eher Arbeit
            if (art == "Personen") return bereich == "Arbeit" ? "Arbeit & AI Spirit" : "Familie & Freunde";
            // Work keywords are tested only on the name, never on the paths below.
            if (KArbeit.IsMatch(n)) return "Arbeit & AI Spirit";
            // 3) sonst anhand der Herkunftsseiten
            var z = new Dictionary<string, int>();
            // Examines at most 40 paths; backslashes become slashes so the "/10_Dokumente/" folder
            // check also matches Windows paths.
            foreach (var f in (dateien ?? Enumerable.Empty<string>()).Take(40)) {
                string p = (f ?? "").Replace('\\', '/');
                // On paths, health is tested before finances, unlike the name checks, and a
                // "/10_Dokumente/" folder counts as documents even without a keyword.
                string hit = KReisen.IsMatch(p) ? "Reisen" : KGesundheit.IsMatch(p) ? "Gesundheit" : KFinanzen.IsMatch(p) ? "Finanzen" : (p.IndexOf("/10_Dokumente/", StringComparison.OrdinalIgnoreCase) >= 0 || KDokumente.IsMatch(p)) ? "Dokumente & Unterlagen" : KHobbys.IsMatch(p) ? "Hobbys" : KFamilie.IsMatch(p) ? "Familie & Freunde" : null;
                if (hit != null) { z.TryGetValue(hit, out int a); z[hit] = a + 1; }
            }
            // Counts all files, even though only the first 40 were examined; the next line caps it
            // at 40 again.
            int gesamt = (dateien ?? Enumerable.Empty<string>()).Count();
            // The top category needs hits on at least half the examined files. For example, with
            // 10 files, 5 travel hits give 10 ≥ 10 and return Reisen; 4 hits give 8 < 10 and fall
            // through. On a tie, the category counted first wins.
            if (z.Count > 0) { var best = z.OrderByDescending(x => x.Value).First(); if (best.Value * 2 >= Math.Max(1, Math.Min(gesamt, 40))) return best.Key; }
            return bereich == "Arbeit" ? "Arbeit & AI Spirit" : "Sonstiges";
        }
        public static string BesitzerName() {
            // Any exception or empty value from SpiritGehirnKI yields "Ich".
            try { string v = SpiritGehirnKI.BesitzerVoll(); return string.IsNullOrEmpty(v) ? "Ich" : v; } catch { return "Ich"; }
        }
        /// <summary>Alle Begriffe nach Kategorien geordnet.</summary>
        public static Dictionary<string, List<KeyValuePair<string, List<string>>>> NachKategorie(string vault) {
            // Raw KI entries, keyed area|kind|name, each with its list of note paths.
            var a = SpiritGehirnKI.Eintraege(vault); string besitzer = BesitzerName();
            var kat = new Dictionary<string, List<KeyValuePair<string, List<string>>>>();
            // Every category gets a list up front, so categories without terms still exist as
            // empty lists for callers.
            foreach (var k in Kategorien) kat[k] = new List<KeyValuePair<string, List<string>>>();
            foreach (var kv in a) {
                string[] t = kv.Key.Split('|');
                // Keys with fewer than three parts are ignored; with more parts only the first
                // three are used.
                if (t.Length < 3) continue;
                // Topics seen in only one note are left out; people and other kinds need only one.
                if (t[1] == "Themen" && kv.Value.Count < 2) continue;
                if (t[1] == "Personen" && string.Equals(t[2], besitzer, StringComparison.OrdinalIgnoreCase)) continue; // dich selbst nie als zufälligen Gegenstand zeigen
                kat[Kategorie(t[0], t[1], t[2], kv.Value)].Add(kv);
            }
            // Doppelungen zusammenfassen (gleicher Name = ein Knoten mit allen Notizen)
            foreach (var k in Kategorien) {
                var liste = new List<KeyValuePair<string, List<string>>>();
                // Merges entries with the same name (case-insensitive) inside one category. For
                // example, "Anna" as Personen with 3 notes and as Themen with 2 keeps the Personen
                // key and the union of both note lists.
                foreach (var g in kat[k].GroupBy(x => x.Key.Split('|')[2], StringComparer.OrdinalIgnoreCase)) {
                    var best = g.OrderByDescending(x => x.Value.Count).First();
                    var alle = g.SelectMany(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    liste.Add(new KeyValuePair<string, List<string>>(best.Key, alle));
                }
                // Personen zählen doppelt, danach alphabetisch
                kat[k] = liste.OrderByDescending(x => (x.Key.Contains("|Personen|") ? 2 : 1) * x.Value.Count).ThenBy(x => x.Key.Split('|')[2]).ToList();
            }
            return kat;
        }
        /// <summary>
        /// Re-evaluated on every call, so the mode can switch as soon as the KI count crosses five.
        /// </summary>
        static bool KiBereit(string vault) { return SpiritGehirnKI.Anzahl(vault) >= 5; } // erst wenn das KI-Gehirn genug Einträge hat; sonst bleibt der Graph aktiv


        /// <summary>
        /// Same character cleanup and 60-character cap as Datei but without prefixes; null becomes
        /// an empty string.
        /// </summary>
        static string Sicher(string n) { n = Regex.Replace(n ?? "", @"[\\/:*?""<>|\[\]#^]", " ").Trim(); return n.Length > 60 ? n.Substring(0, 60) : n; }
        /// <summary>
        /// An unreadable file counts as not generated, so Schreib leaves it alone and the cleanup
        /// keeps it.
        /// </summary>
        static bool IstAuto(string f) { try { return File.ReadAllText(f, System.Text.Encoding.UTF8).Contains("spirit_auto: true"); } catch { return false; } }
        /// <summary>
        /// Skips existing files without the marker; otherwise writes to ".tmp", copies over the
        /// target and deletes the temporary file.
        /// </summary>
        static void Schreib(string ziel, string inhalt) { if (File.Exists(ziel) && !IstAuto(ziel)) return; File.WriteAllText(ziel + ".tmp", inhalt, new UTF8Encoding(false)); File.Copy(ziel + ".tmp", ziel, true); File.Delete(ziel + ".tmp"); }
        /// <summary>
        /// Returns null for paths outside the vault and strips a trailing ".md" or ".txt" for the
        /// wikilink target.
        /// </summary>
        static string Link(string vfull, string f) { string full = Path.GetFullPath(f); if (!full.StartsWith(vfull, StringComparison.OrdinalIgnoreCase)) return null; string rel = Regex.Replace(full.Substring(vfull.Length).Replace('\\', '/'), @"\.(md|txt)$", "", RegexOptions.IgnoreCase); return "[[" + rel + "|" + Path.GetFileNameWithoutExtension(f) + "]]"; }

        /// <summary>Eine Karte je Kategorie + eine je Person/Dokument in ihrem Ordner; alte, verwaiste Karten werden aussortiert.</summary>
        static int SchreibenKI(string vault) {
            // Pages go into one folder per category instead of the graph path's Namen/Themen/Tags
            // folders.
            string ordner = Path.Combine(vault, Ordner); Directory.CreateDirectory(ordner); ObsidianEinrichten(vault);
            string vfull = Path.GetFullPath(vault).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var kat = NachKategorie(vault);
            // The sanitized owner name serves both as the owner page's file name and as the link
            // target on every category page.
            string besitzer = BesitzerName(); string besitzerD = Sicher(besitzer);
            // Every page this run intends to keep must be added here before the cleanup below; any
            // marked page missing from the set is moved to the archive.
            var ziele = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // zu welcher Kategorie gehört ein Begriff
            var katVon = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Term key to its category; each key sits in exactly one category list, so the lookup
            // is unambiguous.
            foreach (var k in kat) foreach (var kv in k.Value) katVon[kv.Key] = k.Key;
            // jede Notiz -> die Begriffe, die in ihr stehen
            var rueck = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Reverse index from note path to the terms found in it, built from the merged note
            // lists; each term's list is found with a linear search in its category.
            foreach (var eintrag in katVon) foreach (var kv2 in kat[eintrag.Value].First(x => x.Key == eintrag.Key).Value) { HashSet<string> s; if (!rueck.TryGetValue(kv2, out s)) { s = new HashSet<string>(); rueck[kv2] = s; } s.Add(eintrag.Key); }
            // Categories with terms, ordered by their total note count with Sonstiges always last;
            // FuerHandyKI and Knoten use the same order.
            var reihe = Kategorien.Where(k => kat[k].Count > 0).OrderBy(k => k == "Sonstiges" ? 1 : 0).ThenByDescending(k => kat[k].Sum(x => x.Value.Count)).ToList();
            // The index lists each category and its terms in the same order as the pages, and is
            // written unconditionally at the end.
            var index = new StringBuilder("---\nspirit_auto: true\n---\n# 🧠 Spirit-Gehirn von " + besitzer + "\n\nIn der Mitte: [[" + besitzerD + "]]. Darunter die Bereiche deines Lebens, darunter alles, was Spirit aus deinen Notizen kennt – das Wichtigste (am häufigsten) zuerst. Stand " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ". Dein Tagebuch wird nie gelesen.\n\n");
            // The owner page is filled with one line per category while the loop runs and is
            // written after it.
            var besitz = new StringBuilder("---\nspirit_auto: true\nart: Ich\n---\n# " + besitzer + "\n\nDu – die Mitte deines Spirit-Gehirns.\n\n## Bereiche\n");
            int geschr = 0;
            foreach (string g in reihe) {
                // The category name is sanitized before use as a folder; "&" and spaces survive
                // the cleanup.
                string gd = Sicher(g); string gdir = Path.Combine(ordner, gd); Directory.CreateDirectory(gdir);
                besitz.Append("- " + KatIcon(g) + " [[" + gd + "]] (" + kat[g].Count + ")\n");
                index.Append("## " + KatIcon(g) + " [[" + gd + "]]\n");
                var sb = new StringBuilder("---\nspirit_auto: true\nart: Kategorie\n---\n# " + KatIcon(g) + " " + g + "\n\nGehört zu [[" + besitzerD + "]].\n\n");
                // At most 150 terms per category get pages; the rest are neither written nor kept
                // in ziele, so their old pages are archived.
                foreach (var kv in kat[g].Take(150)) {
                    string[] t = kv.Key.Split('|'); string art = t[1], name = t[2], sicherN = Sicher(name);
                    // A name that sanitizes to nothing gets no page and no index line.
                    if (sicherN.Length == 0) continue;
                    string ziel = Path.Combine(gdir, sicherN + ".md"); ziele.Add(ziel);
                    var p = new StringBuilder("---\nspirit_auto: true\nkategorie: " + g + "\nart: " + art + "\n---\n# " + name + "\n\nGehört zu " + KatIcon(g) + " [[" + gd + "]] · " + art + " · in " + kv.Value.Count + " Notizen:\n");
                    // Only notes inside the vault are linked, while the heading's count includes
                    // all notes of the term.
                    foreach (string f in kv.Value.Take(40)) { string l = Link(vfull, f); if (l != null) p.Append("- " + l + "\n"); }
                    // Gegenseiten: andere Begriffe aus dieser Kategorie, die in denselben Notizen stehen
                    var gegen = new Dictionary<string, int>();
                    // Neighbours are limited to terms from the same category; every key in rueck
                    // is in katVon, because rueck was built from it.
                    foreach (var f in kv.Value) { HashSet<string> seite; if (!rueck.TryGetValue(f, out seite)) continue; foreach (var k in seite) { if (k == kv.Key || katVon[k] != g) continue; gegen[k] = gegen.TryGetValue(k, out int a) ? a + 1 : 1; } }
                    // Links at most the five strongest neighbours by sanitized name, which matches
                    // their page file names.
                    if (gegen.Count > 0) { p.Append("\nHängt zusammen mit:\n"); foreach (var x in gegen.OrderByDescending(y => y.Value).Take(5)) { string[] pr = x.Key.Split('|'); p.Append("- [[" + Sicher(pr[2]) + "]]\n"); } }
                    Schreib(ziel, p.ToString());
                    // Each term appears both on its category page and on the index; the count
                    // rises even when Schreib skipped a foreign file.
                    sb.Append("- [[" + sicherN + "]] (" + kv.Value.Count + ")\n"); index.Append("- [[" + sicherN + "]] (" + kv.Value.Count + ")\n");
                    geschr++;
                }
                // The category page lives inside its own folder under the category's own name.
                string gziel = Path.Combine(gdir, gd + ".md"); ziele.Add(gziel);
                Schreib(gziel, sb.ToString()); index.Append("\n");
            }
            string besitzZiel = Path.Combine(ordner, besitzerD + ".md"); ziele.Add(besitzZiel);
            Schreib(besitzZiel, besitz.ToString());
            // The index is written directly, without the marker check Schreib applies.
            File.WriteAllText(Path.Combine(ordner, "Spirit-Gehirn.md"), index.ToString(), new UTF8Encoding(false));
            // aussortieren: alte Karten ins Papierkorb-Archiv, damit falsche Links aus der alten Welt nicht wiederbelebt werden
            try {
                // The archive folder name is only built when the first stale page turns up, so a
                // run without leftovers creates nothing.
                string papar = null; int aussor = 0;
                foreach (var f in Directory.GetFiles(ordner, "*.md", SearchOption.AllDirectories)) {
                    // Keeps this run's pages, the index, files whose name starts with "_" and
                    // every file without the marker; only stale generated pages move on.
                    if (ziele.Contains(f) || Path.GetFileName(f) == "Spirit-Gehirn.md" || Path.GetFileName(f).StartsWith("_") || !IstAuto(f)) continue;
                    if (papar == null) papar = Path.Combine(vault, "99_Sicherheits_Papierkorb", "Spirit_Gehirn_aussortiert_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    // Keeps the subfolder structure inside the archive. For example,
                    // ".../00_Spirit_Gehirn/Reisen/Alt.md" goes to
                    // ".../Spirit_Gehirn_aussortiert_<time>/Reisen/Alt.md".
                    string rel = f.Substring(ordner.Length).TrimStart('\\'); string ziel = Path.Combine(papar, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                    // A file that cannot be moved stays in place and is not counted.
                    try { File.Move(f, ziel); aussor++; } catch {}
                }
                // Longest paths first, so nested folders are emptied and removed before their
                // parents are checked; only empty folders are deleted, and the root folder itself
                // is not in the list.
                foreach (var d in Directory.GetDirectories(ordner, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) { try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch {} }
                if (aussor > 0) CoreGuard.AuditLog(vault, "INFO", "gehirn", aussor + " alte Gehirn-Seiten ins Archiv (99_Sicherheits_Papierkorb)");
            } catch {}
            // The reported count covers term pages only, not category, owner or index pages.
            try { CoreGuard.AuditLog(vault, "INFO", "gehirn", geschr + " Gehirn-Seiten in " + reihe.Count + " Bereichen aktualisiert"); } catch {}
            return geschr;
        }
        /// <summary>Eigenes Gehirn fürs Handy: Mitte = du, darunter die Kategorien, darunter die Begriffe.</summary>
        static Dictionary<string, object> FuerHandyKI(string vault, int max) {
            var kat = NachKategorie(vault);
            // Same category order as SchreibenKI, so phone and vault show the areas alike.
            var reihe = Kategorien.Where(k => kat[k].Count > 0).OrderBy(k => k == "Sonstiges" ? 1 : 0).ThenByDescending(k => kat[k].Sum(x => x.Value.Count)).ToList();
            var knoten = new List<object>(); var kanten = new List<object>();
            string besitzer = BesitzerName();
            // Node 0 is the owner; every category node hangs from it.
            knoten.Add(new Dictionary<string, object> { { "id", 0 }, { "e", "ich" }, { "t", besitzer }, { "art", "Ich" }, { "bereich", "" }, { "n", 0 } });
            // Splits the node budget evenly across categories with at least 3 each. For example,
            // max 100 with 4 categories gives (100−1−4)/4 = 23; max 10 with 8 categories gives 0,
            // raised to 3, so the total can exceed max.
            int proBereich = Math.Max(3, (max - 1 - reihe.Count) / Math.Max(1, reihe.Count));
            foreach (string g in reihe) {
                int gi = knoten.Count;
                knoten.Add(new Dictionary<string, object> { { "id", gi }, { "e", "kat|" + g }, { "t", KatIcon(g) + " " + g }, { "art", "Kategorie" }, { "bereich", g }, { "n", kat[g].Count } });
                // Owner-to-category edges carry a fixed weight of 10; term edges below carry the
                // term's note count.
                kanten.Add(new object[] { 0, gi, 10 });
                foreach (var kv in kat[g].Take(proBereich)) {
                    string[] t = kv.Key.Split('|');
                    int i = knoten.Count;
                    knoten.Add(new Dictionary<string, object> { { "id", i }, { "e", kv.Key }, { "t", t[2] }, { "art", t[1] }, { "bereich", g }, { "n", kv.Value.Count } });
                    kanten.Add(new object[] { gi, i, kv.Value.Count });
                }
            }
            // "sortiert" and "kategorien" let the client keep the given order instead of laying
            // out by overlap.
            return new Dictionary<string, object> { { "ok", true }, { "knoten", knoten }, { "kanten", kanten }, { "sortiert", true }, { "kategorien", reihe } };
        }

        // Inhalte, die die KI selbst schreibt: Arbeitswissen und aktuelle Akten/Gedächtnis
        // (feste Dateien, keine Zeit-Schnappschüsse). Sie bekommen je eine eigene Welt im Gehirn.
        static List<string> ArbeitsDateien(string vault) {
            // Only top-level .md files of the system-knowledge folder count, and names containing
            // "_vor_" are left out.
            var liste = new List<string>();
            try {
                string d = Path.Combine(vault, "00_Systemwissen");
                if (Directory.Exists(d)) liste.AddRange(Directory.GetFiles(d, "*.md").Where(f => Path.GetFileName(f).IndexOf("_vor_", StringComparison.OrdinalIgnoreCase) < 0));
            } catch { }
            return liste;
        }
        static List<string> AktenDateien(string vault) {
            var liste = new List<string>();
            try {
                // The Akten folder's .md files plus up to three fixed memory files, each added
                // only if it exists.
                string a = Path.Combine(vault, "02_Spirit_Brain_Memory", "Spirit_Akten");
                if (Directory.Exists(a)) liste.AddRange(Directory.GetFiles(a, "*.md"));
                foreach (var n in new[] { "spirit_gedaechtnis.md", "spirit_handbuch.md", "spirit_arbeitswissen.md" }) {
                    string p = Path.Combine(vault, "02_Spirit_Brain_Memory", n);
                    if (File.Exists(p)) liste.Add(p);
                }
            } catch { }
            return liste;
        }
        static List<string> FreundeNamen(Dictionary<string, object> cfg) {
            // Freunde aus der Konfiguration (Eintrag "freunde"): nur was wirklich dort steht.
            var liste = new List<string>();
            try {
                object fv;
                // Any enumerable is accepted; elements that are not dictionaries, such as
                // characters of a string value, are skipped, as are entries without a non-empty
                // name.
                if (cfg != null && cfg.TryGetValue("freunde", out fv) && fv is System.Collections.IEnumerable) {
                    foreach (var fo in (System.Collections.IEnumerable)fv) {
                        var d = fo as Dictionary<string, object>;
                        if (d != null && d.ContainsKey("name") && Convert.ToString(d["name"]).Length > 0) liste.Add(Convert.ToString(d["name"]));
                    }
                }
            } catch { }
            return liste;
        }
        /// <summary>
        /// Display title from a file name. For example, "03_mein_plan.md" becomes "Mein plan"; if
        /// nothing is left after cleanup, the bare file name is used.
        /// </summary>
        static string NotizTitel(string f) { string t = Path.GetFileNameWithoutExtension(f); t = Regex.Replace(t, @"^\d{2}_", "").Replace('_', ' ').Trim(); return t.Length > 0 ? char.ToUpperInvariant(t[0]) + t.Substring(1) : Path.GetFileName(f); }

        /// <summary>Volltext einer Notiz aus dem Vault, SCHREIBGESCHÜTZT: nur echte Vault-Pfade, nur .md/.txt,
        /// NIE das Tagebuch. Wird gekürzt (Platz beim Handy).</summary>
        public static Dictionary<string, object> NotizLesen(string vault, string pfad) {
            // Every failure, including a null or empty path that makes GetFullPath throw, returns
            // ok false.
            try {
                string vfull = Path.GetFullPath(vault).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string p = Path.GetFullPath(pfad ?? "");
                string ext = Path.GetExtension(p).ToLowerInvariant();
                // The prefix test runs on the normalized full path, so ".." segments are resolved
                // before the vault check.
                if (!p.StartsWith(vfull, StringComparison.OrdinalIgnoreCase) || (ext != ".md" && ext != ".txt") || !File.Exists(p)) return new Dictionary<string, object> { { "ok", false } };
                // Rejects any path with a diary folder name as a whole segment at any depth.
                if (Regex.IsMatch(p, @"[\\/](06_Diary|Diary|Tagebuch)[\\/]", RegexOptions.IgnoreCase)) return new Dictionary<string, object> { { "ok", false } };
                string txt = File.ReadAllText(p, Encoding.UTF8);
                // Without Multiline, "^" anchors at the start of the text, so only a frontmatter
                // block at the very top is removed, up to the first closing "---".
                txt = Regex.Replace(txt, @"^---\s*\n[\s\S]*?\n---\s*\n", ""); // Frontmatter raus
                // "[[Ordner/Plan|Plan]]" becomes "Plan", and "[[Plan]]" becomes "Plan".
                txt = Regex.Replace(txt, @"\[\[([^\]|]+\|)?([^\]]+)\]\]", "$2"); // Obsidian-Links sauber
                // Caps the text at 8000 characters; "mehr" tells the client that the note
                // continues.
                bool mehr = txt.Length > 8000;
                if (mehr) txt = txt.Substring(0, 8000);
                return new Dictionary<string, object> { { "ok", true }, { "t", NotizTitel(p) }, { "text", txt.Trim() }, { "mehr", mehr }, { "geaendert", File.GetLastWriteTime(p).ToString("dd.MM.yyyy") } };
            } catch { return new Dictionary<string, object> { { "ok", false } }; }
        }
        /// <summary>Ein einzelner Knoten (für den Browser: antippen, weiter hinein). e: "spirit" / "ich" / "kat|Name" / Begriff.</summary>
        public static Dictionary<string, object> Knoten(string vault, Dictionary<string, object> cfg, string e) {
            // Browsing exists only in KI mode; otherwise every node request returns ok false.
            if (!KiBereit(vault)) return new Dictionary<string, object> { { "ok", false } };
            var kat = NachKategorie(vault);
            string besitzer = BesitzerName();
            // Small factory for a node with id, title, kind and count, so every branch returns the
            // same node shape.
            Func<string, string, string, int, Dictionary<string, object>> K = (id, titel, art, n) => new Dictionary<string, object> { { "e", id }, { "t", titel }, { "art", art }, { "n", n } };
            // A null id opens the root.
            e = e ?? "spirit";
            var mitteK = K("spirit", "✨ Spirit", "Spirit", 0);
            var besitzK = K("ich", "👤 " + besitzer, "Ich", 0);
            // The root shows the owner, the Akten category and, only when friends are configured,
            // a friends node.
            if (e == "spirit") {
                var kinder = new List<object> { besitzK, K("kat|" + AktenKat, "📜 " + AktenKat, "Kategorie", AktenDateien(vault).Count) };
                var freunde = FreundeNamen(cfg); if (freunde.Count > 0) kinder.Add(K("freunde", "👥 Freunde", "Kategorie", freunde.Count));
                return new Dictionary<string, object> { { "ok", true }, { "mitte", mitteK }, { "eltern", null }, { "kinder", kinder } };
            }
            if (e == "freunde") return new Dictionary<string, object> { { "ok", true }, { "mitte", K(e, "👥 Freunde", "Kategorie", 0) }, { "eltern", mitteK },
                { "kinder", FreundeNamen(cfg).Select(n => (object)K("freund|" + n, n, "Freund", 0)).ToList() } };
            // Akten files become note nodes whose id is "datei|" plus the full path; their parent
            // is the root.
            if (e == "kat|" + AktenKat) return new Dictionary<string, object> { { "ok", true }, { "mitte", K(e, "📜 " + AktenKat, "Kategorie", 0) }, { "eltern", mitteK },
                { "kinder", AktenDateien(vault).Select(f => (object)K("datei|" + f, NotizTitel(f), "Notiz", 0)).ToList() } };
            // Arbeitswissen hangs under the owner: up to 40 files sorted by title.
            if (e == "kat|" + ArbeitKat) return new Dictionary<string, object> { { "ok", true }, { "mitte", K(e, "📚 " + ArbeitKat, "Kategorie", 0) }, { "eltern", besitzK },
                { "kinder", ArbeitsDateien(vault).OrderBy(f => NotizTitel(f)).Take(40).Select(f => (object)K("datei|" + f, NotizTitel(f), "Notiz", 0)).ToList() } };
            if (e == "ich") {
                var ks = Kategorien.Where(k => kat[k].Count > 0).OrderBy(k => k == "Sonstiges" ? 1 : 0).ThenByDescending(k => kat[k].Sum(x => x.Value.Count)).Select(k => (object)K("kat|" + k, KatIcon(k) + " " + k, "Kategorie", kat[k].Count)).ToList();
                int akten = ArbeitsDateien(vault).Count;
                // Placed second, or first when no category has terms.
                if (akten > 0) ks.Insert(Math.Min(1, ks.Count), K("kat|" + ArbeitKat, "📚 " + ArbeitKat, "Kategorie", akten));
                return new Dictionary<string, object> { { "ok", true }, { "mitte", besitzK }, { "eltern", mitteK }, { "kinder", ks } };
            }
            // Any other "kat|" id must name a key in NachKategorie's result; unknown names return
            // ok false.
            if (e.StartsWith("kat|")) {
                string name = e.Substring(4);
                List<KeyValuePair<string, List<string>>> liste;
                if (!kat.TryGetValue(name, out liste)) return new Dictionary<string, object> { { "ok", false } };
                return new Dictionary<string, object> { { "ok", true }, { "mitte", K(e, KatIcon(name) + " " + name, "Kategorie", liste.Count) }, { "eltern", besitzK },
                    { "kinder", liste.Take(30).Select(x => (object)K(x.Key, x.Key.Split('|')[2], x.Key.Split('|')[1], x.Value.Count)).ToList() } };
            }
            // Term ids must match a merged key exactly; the first match wins.
            foreach (var g in kat) foreach (var kv in g.Value) if (kv.Key == e) {
                var kinder2 = new List<object>();
                // Shows the 24 most recently changed notes; a file whose time cannot be read sorts
                // last.
                foreach (var f in kv.Value.OrderByDescending(f2 => { try { return File.GetLastWriteTime(f2); } catch { return DateTime.MinValue; } }).Take(24))
                    kinder2.Add(K("datei|" + f, NotizTitel(f), "Notiz", 0));
                return new Dictionary<string, object> { { "ok", true }, { "mitte", K(e, e.Split('|')[2], e.Split('|')[1], kv.Value.Count) }, { "eltern", K("kat|" + g.Key, KatIcon(g.Key) + " " + g.Key, "Kategorie", g.Value.Count) }, { "kinder", kinder2 } };
            }
            return new Dictionary<string, object> { { "ok", false } };
        }
        static Dictionary<string, object> EintragKI(string vault, string e) {
            // Owner and category ids are answered from the merged category lists; everything else
            // falls through to the raw KI entries.
            if (e == "ich" || (e ?? "").StartsWith("kat|")) {
                var kat = NachKategorie(vault);
                // The owner summary lists non-empty categories in Kategorien order, not by size as
                // in Knoten.
                if (e == "ich") return new Dictionary<string, object> { { "ok", true }, { "t", BesitzerName() },
                    { "dateien", Kategorien.Where(k => kat[k].Count > 0).Select(k => (object)(KatIcon(k) + " " + k + " (" + kat[k].Count + ")")).ToList() } };
                string name = e.Substring(4);
                List<KeyValuePair<string, List<string>>> liste;
                if (!kat.TryGetValue(name, out liste)) return new Dictionary<string, object> { { "ok", false } };
                return new Dictionary<string, object> { { "ok", true }, { "t", KatIcon(name) + " " + name },
                    { "dateien", liste.Take(40).Select(x => (object)(x.Key.Split('|')[2] + " (" + x.Value.Count + ")")).ToList() } };
            }
            // Raw, unmerged entries, so the note list covers this exact key only; the category is
            // computed fresh below.
            var vorh = SpiritGehirnKI.Eintraege(vault);
            List<string> noetig;
            if (!vorh.TryGetValue(e, out noetig)) return new Dictionary<string, object> { { "ok", false } };
            string[] t = e.Split('|');
            // Missing key parts become empty strings before categorizing; a key that is not found
            // has already returned ok false above.
            string kap = Kategorie(t[0], t.Length > 1 ? t[1] : "", t.Length > 2 ? t[2] : "", noetig);
            return new Dictionary<string, object> { { "ok", true }, { "t", t.Length > 2 ? t[2] + " · " + kap : e }, { "dateien", noetig.Take(30).Select(f => (object)Path.GetFileNameWithoutExtension(f)).ToList() } };
        }
    }
}
