using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// <summary>Spirit inbox - "a second brain that sorts itself".
    /// Thoughts, texts and voice messages are classified (diary / idea / task / note / question)
    /// and filed: diary entries go into the diary, ideas, tasks and notes become notes in the
    /// vault's category folders under 05_Spirit_Eingang.
    /// Files from the phone drop folders are picked up in the background; the original capture
    /// is archived in _Verarbeitet_Archiv and the filed note keeps a tag + source line.</summary>
    public static class Inbox
    {
        // Categories, in the order the notifications show them.
        public static readonly string[] Cats = new string[] { "diary", "idea", "task", "note", "question" };

        // LLM prompt for everything Spirit does not clearly assign by itself. Kept strict:
        // the model only classifies, it never answers or executes the message.
        const string Prompt =
            "You sort messages for the user's personal second brain. Decide what this message (often a transcribed voice note, usually German) is:\n"
          + "diary = personal experience, feelings, what happened today, reflections about the user's own life;\n"
          + "idea = an idea for a book, story, film, video, character, scene, world or creative project;\n"
          + "task = something to do, buy, call, remember to do, an appointment;\n"
          + "note = a fact, knowledge, link, quote or information to keep (not about the user's own day);\n"
          + "question = the user asks Spirit something or wants Spirit to do something now.\n"
          + "Do NOT answer or carry out the message, only sort it. Answer ONLY with JSON: {\"cat\":\"diary|idea|task|note|question\",\"sure\":0.0-1.0,\"title\":\"max 6 words in the message's language\"}.\n"
          + "MESSAGE:\n";

        // Spirit shows a message to the user. The host sets these so the engine does not
        // depend on the UI code.
        public static Func<InboxItem, string, bool, bool> Notify;   // (item, category, askConfirm) -> true = user wants to continue
        public static Func<string, bool> NotifyText;                // short text notification

        static readonly Dictionary<string, InboxItem> _items = new Dictionary<string, InboxItem>();
        static readonly object _lock = new object();
        static readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool _baselined = false;

        static readonly Regex Sensitive = new Regex(
            "bank|iban|bic|konto|kontoauszug|passw|kennwort|\\bpin\\b|\\btan\\b|paypal|kreditkarte|creditcard|ausweis|reisepass|steuer|adresse|telefon|xoom|uob|western union|login|zugangsdaten|secret|token|api.?key", RegexOptions.IgnoreCase);

        // file types that are app/system files, never a capture to sort
        static readonly string[] SkipExt = new string[] { ".py", ".bat", ".xlsx", ".xls", ".json", ".png", ".jpg", ".jpeg", ".mp4", ".wav", ".mp3", ".zip", ".exe", ".ini", ".db", ".tmp", ".lnk", ".pdf", ".webp", ".m4a", ".ogg" };

        public static readonly string[][] ToolList = new string[][] {
            new string[] {"spirit_sort_note",
                "Spirit inbox: sorts a note or transcribed voice message into diary / book-story idea / task / note / question and files it in the vault (dry_run=true only shows the category) (GREEN)."}
        };

        public static bool Handles(string n) { return n == "spirit_sort_note"; }

        public static Dictionary<string, object> Schema(string n)
        {
            var p = new Dictionary<string, object>();
            p["text"] = new Dictionary<string, object>() { { "type", "string" }, { "description", "The note / voice message text" } };
            p["category"] = new Dictionary<string, object>() { { "type", "string" }, { "description", "Optional: force diary|idea|task|note" } };
            p["dry_run"] = new Dictionary<string, object>() { { "type", "boolean" }, { "description", "Only classify, save nothing" } };
            return new Dictionary<string, object>() { { "type", "object" }, { "properties", p }, { "required", new string[] { "text" } } };
        }
        public static Dictionary<string, object> McpDef()
        {
            return new Dictionary<string, object>() { { "name", "spirit_sort_note" }, { "description", ToolList[0][1] }, { "inputSchema", Schema("") } };
        }

        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (!Handles(tool)) return null;
            object o;
            string text = args != null && args.TryGetValue("text", out o) && o != null ? o.ToString() : "";
            string force = args != null && args.TryGetValue("category", out o) && o != null ? o.ToString() : "";
            // Only "true" (case-insensitive, which also matches a boolean's "True") or "1" turns
            // on the dry run.
            bool dry = args != null && args.TryGetValue("dry_run", out o) && o != null && (o.ToString().ToLowerInvariant() == "true" || o.ToString() == "1");
            if (text.Trim().Length == 0) return new Dictionary<string, object>() { { "ok", false }, { "error", "text missing" } };
            if (dry)
            {
                double s; string ti;
                string c = Classify(text, vaultDir, cfg, out s, out ti);
                return new Dictionary<string, object>() { { "ok", true }, { "category", c }, { "sure", s }, { "title", ti }, { "saved", false } };
            }
            return Sort(text, "Claude/MCP", force, vaultDir, cfg);
        }

        // ---------------------------------------------------------------- Labels for dialogs
        public static string Label(string cat)
        {
            switch (cat)
            {
                case "diary": return Lang.T("📖 Diary", "📖 Tagebuch");
                case "idea": return Lang.T("💡 Book/story idea", "💡 Buch-/Story-Idee");
                case "task": return Lang.T("✅ Task", "✅ Aufgabe");
                case "note": return Lang.T("📝 Note/knowledge", "📝 Notiz/Wissen");
                default: return Lang.T("❓ Question to Spirit", "❓ Frage an Spirit");
            }
        }

        // ---------------------------------------------------------------- Classification

        public static bool Enabled(Dictionary<string, object> cfg)
        {
            // on by default - set inbox_sort=false in config to switch off
            object o;
            // Anything but the text "false" leaves sorting on, including a missing config.
            return cfg == null || !cfg.TryGetValue("inbox_sort", out o) || o == null || o.ToString().ToLowerInvariant() != "false";
        }

        public static string Dir(string vaultDir, string cat)
        {
            // Every category other than idea and task, including question, maps to the notes
            // folder.
            string sub = cat == "idea" ? "Ideen_Buch_und_Story" : cat == "task" ? "Aufgaben" : "Notizen_und_Wissen";
            string d = Path.Combine(Path.Combine(vaultDir, "05_Spirit_Eingang"), sub);
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Prefix(string text, out string rest)
        {
            rest = text;
            // The keyword must be followed by ':', ',', '.' or '-'. "merke?n?" matches merk,
            // merke, merkn and merken.
            Match m = Regex.Match(text ?? "", @"^\s*(tagebuch|diary|idee|buchidee|story-?idee|idea|aufgabe|todo|to-do|task|notiz|note|merke?n?)\s*[:,.\-]\s*", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            rest = text.Substring(m.Length).Trim();
            string k = m.Groups[1].Value.ToLowerInvariant();
            if (k == "tagebuch" || k == "diary") return "diary";
            if (k.Contains("idee") || k == "idea") return "idea";
            if (k == "aufgabe" || k.StartsWith("to") || k == "task") return "task";
            return "note";
        }

        // returns the category (one of Cats), fills sure (0..1) and a short title
        public static string Classify(string text, string vaultDir, Dictionary<string, object> cfg, out double sure, out string title)
        {
            sure = 0; title = "";
            string rest;
            string p = Prefix(text, out rest);
            if (p != null) { sure = 1.0; title = Short(rest); return p; }
            // no prefix -> the model classifies (two attempts); a reply without usable JSON
            // falls through to the fallback below
            string br; var brain = BrainLibrary.For("sortieren", cfg, out br);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // The prompt is sent without its trailing "MESSAGE:\n". That marker is
                    // re-added in the user part with the text wrapped in triple quotes, so the
                    // model can tell where the message starts and ends.
                    string raw = BrainRouter.Plain(Prompt.Substring(0, Prompt.Length - "MESSAGE:\n".Length), "MESSAGE:\n\"\"\"" + text + "\"\"\"", vaultDir, brain);
                    // The reply is cut from the first '{' to the last '}', so any prose the model
                    // puts around the JSON is ignored. A reply with no such pair falls through to
                    // the next attempt.
                    int b = raw.IndexOf('{'), e = raw.LastIndexOf('}');
                    if (b >= 0 && e > b)
                    {
                        var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw.Substring(b, e - b + 1));
                        object co;
                        string cat = j.TryGetValue("cat", out co) && co != null ? co.ToString().Trim().ToLowerInvariant() : "";
                        // A decimal comma such as "0,8" is turned into "0.8" before an
                        // invariant-culture parse. If the parse fails, TryParse leaves sure at 0,
                        // which later counts as unsure.
                        if (j.TryGetValue("sure", out co) && co != null) double.TryParse(co.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out sure);
                        title = j.TryGetValue("title", out co) && co != null ? co.ToString().Trim() : "";
                        // Only a category listed in Cats is accepted. Any other value goes to the
                        // second attempt, and after that to the fallback.
                        if (Array.IndexOf(Cats, cat) >= 0)
                        {
                            if (title.Length == 0) title = Short(text);
                            return cat;
                        }
                    }
                }
                catch { }
            }
            title = Short(text);
            // unclear: a trailing question mark makes it a question, anything else an unsure note
            if (text.TrimEnd().EndsWith("?")) { sure = 0.7; return "question"; }
            sure = 0.0; return "note";
        }

        static string Short(string t)
        {
            string[] w = Regex.Split((t ?? "").Trim(), @"\s+");
            // Keeps the first six words and trims edge punctuation. For "Call mum tomorrow about
            // the trip please!" it returns "Call mum tomorrow about the trip".
            return string.Join(" ", w, 0, Math.Min(6, w.Length)).Trim(new[] { ' ', '.', ',', '!', '?' });
        }

        // ---------------------------------------------------------------- Store / file

        // a fresh inbox item with a new id; keeps at most 300 items, dropping the oldest
        public static InboxItem Remember(string text, string title, string source)
        {
            // The id is the first 10 hex characters of a new GUID.
            var it = new InboxItem() { Id = Guid.NewGuid().ToString("N").Substring(0, 10), Text = text.Trim(), Title = title, Source = source };
            lock (_lock)
            {
                _items[it.Id] = it;
                // The store holds at most 300 items, and the oldest is found by a linear scan each
                // time.
                if (_items.Count > 300)
                {
                    string oldest = null; DateTime old = DateTime.MaxValue;
                    foreach (var kv in _items) { if (kv.Value.When < old) { old = kv.Value.When; oldest = kv.Key; } }
                    if (oldest != null) _items.Remove(oldest);
                }
            }
            return it;
        }

        public static InboxItem Get(string id) { InboxItem i; lock (_lock) return _items.TryGetValue(id, out i) ? i : null; }

        // files the item into its category and returns the final file path ("" for a question)
        public static string Store(string vaultDir, InboxItem it, string cat)
        {
            // Undo runs first, so storing an item again under a new category never leaves two
            // filings of the same capture.
            Undo(vaultDir, it); // re-classifying replaces the previous filing
            it.Cat = cat;

            // keep the original capture safe in _Verarbeitet_Archiv next to it
            if (it.SourceFile.Length > 0 && File.Exists(it.SourceFile))
            {
                string folder = Path.GetDirectoryName(it.SourceFile);
                string fn = Path.GetFileName(it.SourceFile);
                // Drops the 7-character "WARTET_" marker, so the archived or TB_ name is based on
                // the capture's original name.
                if (fn.StartsWith("WARTET_")) fn = fn.Substring(7);
                if (cat == "diary")
                {
                    // a diary capture stays in its folder, marked with the TB_ prefix
                    string keep = Path.Combine(folder, "TB_" + fn);
                    File.Move(it.SourceFile, keep);
                    it.SourceFile = keep; it.Path = keep;
                    CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_inbox", "diary (Dropzone): " + fn);
                    return keep;
                }
                string arch = Path.Combine(folder, "_Verarbeitet_Archiv");
                Directory.CreateDirectory(arch);
                // The timestamp prefix keeps two captures with the same file name apart in the
                // archive.
                string keepTo = Path.Combine(arch, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + fn);
                File.Move(it.SourceFile, keepTo);
                it.SourceFile = keepTo;
            }

            if (cat == "question") { return ""; }

            if (cat == "diary")
            {
                string date = it.When.ToString("yyyy-MM-dd");
                string cur = Diary.Read(vaultDir, date);
                // An empty or missing diary day starts with a "# date" heading.
                if (cur.Length == 0) cur = "# " + date + "\r\n";
                string entry = "\r\n## " + it.When.ToString("HH:mm") + " · " + (it.Source.Length > 0 ? it.Source : Lang.T("voice message", "Sprachnachricht")) + "\r\n\r\n" + it.Text + "\r\n";
                Diary.Write(vaultDir, date, cur.TrimEnd() + "\r\n" + entry);
                it.Diary = entry;
                it.Path = Path.Combine(Diary.Dir(vaultDir), date + ".md");
            }
            else
            {
                // Removes characters that are not allowed in Windows file names, plus '#', '[' and
                // ']'. An empty title becomes "Eintrag", and the result is capped at 60
                // characters.
                string ttl = Regex.Replace(it.Title.Length > 0 ? it.Title : "Eintrag", @"[\\/:*?""<>|#\[\]]", "").Trim();
                if (ttl.Length > 60) ttl = ttl.Substring(0, 60);
                string folder = Dir(vaultDir, cat);
                // The file name is the capture time as yyyy-MM-dd_HHmm, then the title. If that
                // name is already taken, a number is appended so the earlier file is kept.
                string p = Path.Combine(folder, it.When.ToString("yyyy-MM-dd_HHmm") + " " + ttl + ".md");
                for (int n = 2; File.Exists(p); n++) p = Path.Combine(folder, it.When.ToString("yyyy-MM-dd_HHmm") + " " + ttl + " (" + n + ").md");
                string tag = cat == "idea" ? "idee" : cat == "task" ? "aufgabe" : "notiz";
                string body = "---\ntags: [" + tag + ", spirit-eingang]\nquelle: " + (it.Source.Length > 0 ? it.Source : "Sprachnachricht") + "\nerstellt: " + it.When.ToString("yyyy-MM-dd HH:mm") + "\n---\n# "
                    + (it.Title.Length > 0 ? it.Title : ttl) + "\n\n" + (cat == "task" ? "- [ ] " : "") + it.Text + "\n";
                File.WriteAllText(p, body, CoreGuard.Utf8NoBom);
                it.Path = p;
            }
            CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_inbox", cat + ": " + Path.GetFileName(it.Path));
            return it.Path;
        }

        // remove the previous filing of an item (files go to the safety bin, diary entries out of the text)
        static void Undo(string vaultDir, InboxItem it)
        {
            // A diary capture from the drop folder was only renamed to TB_ and never written into
            // the diary. Undoing it therefore just renames it back to WARTET_ and clears the
            // filing.
            if (it.Cat == "diary" && it.SourceFile.Length > 0)
            {
                // the TB_ capture goes back to WARTET_
                try
                {
                    if (File.Exists(it.SourceFile))
                    {
                        // Substring(3) removes the "TB_" prefix, so "TB_x.txt" becomes
                        // "WARTET_x.txt".
                        string f = Path.Combine(Path.GetDirectoryName(it.SourceFile), "WARTET_" + Path.GetFileName(it.SourceFile).Substring(3));
                        File.Move(it.SourceFile, f); it.SourceFile = f;
                    }
                }
                catch { }
                it.Path = ""; it.Cat = ""; return;
            }
            if (string.IsNullOrEmpty(it.Cat) || string.IsNullOrEmpty(it.Path)) return;
            try
            {
                if (it.Cat == "diary" && it.Diary.Length > 0)
                {
                    string date = it.When.ToString("yyyy-MM-dd");
                    string cur = Diary.Read(vaultDir, date);
                    int at = cur.IndexOf(it.Diary.Trim());
                    // The entry is found by its trimmed text and cut out. The text before and
                    // after it is rejoined, and the file keeps a single trailing line break.
                    if (at >= 0) Diary.Write(vaultDir, date, (cur.Substring(0, at).TrimEnd() + "\r\n" + cur.Substring(at + it.Diary.Trim().Length)).TrimEnd() + "\r\n");
                }
                else if (File.Exists(it.Path))
                {
                    string bin = Path.Combine(vaultDir, "99_Sicherheits_Papierkorb");
                    Directory.CreateDirectory(bin);
                    // Removed notes are moved into the bin under an HHmmss_ prefix rather than
                    // deleted.
                    File.Move(it.Path, Path.Combine(bin, DateTime.Now.ToString("HHmmss_") + Path.GetFileName(it.Path)));
                }
            }
            catch { }
            it.Path = ""; it.Diary = ""; it.Cat = "";
        }

        // ---------------------------------------------------------------- Phone drop-zone folders

        public static bool DropzoneEnabled(Dictionary<string, object> cfg)
        {
            // off by default, inbox_dropzone=true in config switches it on
            object o;
            // Needs both inbox sorting on and inbox_dropzone set to exactly "true".
            return Enabled(cfg) && cfg != null && cfg.TryGetValue("inbox_dropzone", out o) && o != null && o.ToString().ToLowerInvariant() == "true";
        }

        // the phone drops files into Nexus_Dropzone (or Nexus_Dropbox) on the cloud drive
        public static List<string> DropFolders()
        {
            var a = new List<string>();
            string g = CloudSync.Root("gdrive");
            if (g == null) return a;
            foreach (string name in new[] { "Nexus_Dropzone", "Nexus_Dropbox" })
            {
                string d = Path.Combine(g, name);
                if (Directory.Exists(d)) a.Add(d);
            }
            return a;
        }

        public static void StartDropzone(string vaultDir, Dictionary<string, object> cfg)
        {
            new Thread(delegate ()
            {
                // repair: captures left waiting as WARTET_ go back to their normal name
                try
                {
                    foreach (string f in DropFolders())
                        foreach (string w in Directory.GetFiles(f, "WARTET_*"))
                        {
                            // Substring(7) is the length of "WARTET_". The rename is skipped when
                            // a file with the original name already exists, so nothing is
                            // overwritten.
                            string back = Path.Combine(f, Path.GetFileName(w).Substring(7));
                            if (!File.Exists(back)) File.Move(w, back);
                        }
                }
                catch { }
                while (true)
                {
                    try
                    {
                        // Switching the drop zone off resets the baseline. Files that arrive while
                        // it is off are later recorded as seen, not sorted.
                        if (DropzoneEnabled(cfg)) DropzoneOnce(vaultDir, cfg, true);
                        else _baselined = false; // re-baseline when switched on again
                    }
                    catch { }
                    Thread.Sleep(6000);
                }
            }) { IsBackground = true }.Start();
        }

        // returns how many files were handled. onlyNewFiles = the first run only records the
        // existing folder content as seen instead of sorting it
        public static int DropzoneOnce(string vaultDir, Dictionary<string, object> cfg, bool onlyNewFiles)
        {
            int done = 0;
            var summary = new List<string>();
            // On the first pass everything already in the folders is only added to _seen. This
            // keeps a newly enabled drop zone from sorting a backlog.
            if (onlyNewFiles && !_baselined)
            {
                foreach (string f in DropFolders())
                    try { foreach (string x in Directory.GetFiles(f)) _seen.Add(x); }
                    catch { }
                _baselined = true;
                return 0;
            }
            foreach (string folder in DropFolders())
            {
                // This marker file starts with '.', so the loop below skips it.
                try { File.WriteAllText(Path.Combine(folder, ".spirit_eingang_aktiv"), DateTime.Now.ToString("o")); }
                catch { }
                foreach (string f in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(f);
                    string low = name.ToLowerInvariant();
                    if (_seen.Contains(f) || name.StartsWith(".") || name.StartsWith("~$")
                        || name.StartsWith("TB_") || name.StartsWith("WARTET_")
                        || name.StartsWith("CLAUDE_") || name.StartsWith("claude_")
                        || low == "desktop.ini" || low.EndsWith(".py.docx")) continue;
                    string ext = Path.GetExtension(low);
                    if (Array.IndexOf(SkipExt, ext) >= 0) continue;
                    DateTime t;
                    try { t = File.GetLastWriteTime(f); } catch { continue; }
                    // Files changed less than 15 seconds ago are left for a later pass.
                    if ((DateTime.Now - t).TotalSeconds < 15) continue; // cloud sync may still be writing
                    bool tracked;
                    // A file already attached to an inbox item, for example one waiting for the
                    // user, is not picked up again.
                    lock (_lock) { tracked = _items.Values.Any(x => x.SourceFile == f); }
                    if (tracked) continue;
                    string content = ReadText(f);
                    if (content == null)
                    {
                        // non-text file: mark it with TB_ so it is not read again every pass
                        try { File.Move(f, Path.Combine(folder, "TB_" + name)); }
                        catch { }
                        continue;
                    }
                    // An empty file is only recorded as seen. Because _seen lives in memory, it is
                    // looked at again after a restart.
                    if (content.Trim().Length == 0) { _seen.Add(f); continue; }

                    // sensitive content is not sent to a non-local model
                    string cat; string ti; double s;
                    var local = BrainRouter.Mode(cfg) == "lokal";
                    // Only the file name and the first 1500 characters are checked. A match files
                    // the capture as a note titled by the file name, with sure 0, so the unsure
                    // path below applies when Notify is set.
                    if (!local && (Sensitive.IsMatch(name) || Sensitive.IsMatch(content.Length > 1500 ? content.Substring(0, 1500) : content)))
                    { cat = "note"; ti = Path.GetFileNameWithoutExtension(name); s = 0; }
                    else
                    { cat = Classify(content.Length > 6000 ? content.Substring(0, 6000) : content, vaultDir, cfg, out s, out ti); }
                    // A question from the phone is filed as a note, since nobody is there to
                    // answer it.
                    if (cat == "question") cat = "note"; // only idea/task/note/diary are filed from the phone
                    var it = Remember(content, ti, Lang.T("Phone", "Handy"));
                    bool skipped = false;
                    // Below 0.6 the user is asked. A true reply from Notify continues to the
                    // filing below. A false reply restores the name and marks the file seen, so it
                    // is not asked about again in this run.
                    if (s < 0.6 && Notify != null)
                    {
                        // unsure: mark the file as WARTET_ while the user is asked; if the user
                        // does not continue, the file gets its old name back
                        string wf = Path.Combine(folder, "WARTET_" + name);
                        // If the rename fails, the file stays untouched and is retried on a later
                        // pass.
                        try { File.Move(f, wf); } catch { continue; }
                        it.SourceFile = wf; it.Cat = "";
                        skipped = Notify(it, cat, true);
                        if (!skipped) { try { File.Move(wf, f); } catch { } _seen.Add(f); continue; }
                    }
                    if (!skipped) { it.SourceFile = f; Store(vaultDir, it, cat); summary.Add(cat + "|" + it.Id); }
                    _seen.Add(f);
                    // The cap counts files across all folders. Once it is reached, each later
                    // folder stops after its first handled file.
                    if (++done >= 10) break; // max 10 per round
                }
            }
            // One or two filings each get their own notification. More than two are summed into
            // one text, such as "3 notes ... 2× Task 1× Note".
            if (summary.Count > 0 && summary.Count <= 2 && Notify != null)
                foreach (string s in summary) { var p = s.Split('|'); var it = Get(p[1]); if (it != null) Notify(it, p[0], false); }
            else if (summary.Count > 2 && NotifyText != null)
            {
                var counts = new Dictionary<string, int>();
                foreach (string s in summary) { string c = s.Split('|')[0]; counts[c] = counts.ContainsKey(c) ? counts[c] + 1 : 1; }
                var sb = new StringBuilder("📱 " + summary.Count + Lang.T(" notes from your phone sorted: ", " Notizen vom Handy einsortiert: "));
                foreach (var kv in counts) sb.Append(kv.Value + "× " + Label(kv.Key) + "  ");
                NotifyText(sb.ToString().Trim());
            }
            return done;
        }

        // text of a phone voice note / note file, null for binary, too large or unreadable files
        static string ReadText(string f)
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            try
            {
                // Word: flatten paragraphs to lines, delete the tags
                if (ext == ".docx")
                {
                    using (var z = ZipFile.OpenRead(f))
                    {
                        var e = z.GetEntry("word/document.xml");
                        if (e == null) return null;
                        string x;
                        using (var sr = new StreamReader(e.Open(), Encoding.UTF8)) x = sr.ReadToEnd();
                        // Paragraph ends become line breaks before all tags are stripped, so the
                        // paragraphs do not run together.
                        x = Regex.Replace(x, "</w:p>", "\n");
                        x = Regex.Replace(x, "<[^>]+>", "");
                        return System.Net.WebUtility.HtmlDecode(x);
                    }
                }
                if (ext == ".gdoc" || ext == ".gsheet") return null;
                byte[] by = File.ReadAllBytes(f);
                if (by.Length > 2000000) return null;
                // A zero byte in the first 4000 bytes marks the file as binary.
                for (int i = 0; i < Math.Min(by.Length, 4000); i++) if (by[i] == 0) return null; // binary
                string s;
                // Strict UTF-8 throws on invalid bytes, which sends the text to the Windows-1252
                // fallback instead.
                try { s = new UTF8Encoding(false, true).GetString(by); }
                catch { s = Encoding.GetEncoding(1252).GetString(by); }
                // Removes a leading byte-order mark that the decode may leave in.
                return s.TrimStart('\uFEFF');
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------- One-off action (MCP tool)

        public static Dictionary<string, object> Sort(string text, string source, string force, string vaultDir, Dictionary<string, object> cfg)
        {
            double s; string ti; string rest;
            // A forced category is used only if it is one of Cats. Classify's confidence and title
            // are not used here.
            string cat = !string.IsNullOrEmpty(force) && Array.IndexOf(Cats, force) >= 0 ? force : Classify(text, vaultDir, cfg, out s, out ti);
            // A leading "task:" style prefix is removed from the stored text and title, whichever
            // way the category was chosen.
            string clean = Prefix(text, out rest) != null ? rest : text;
            var it = Remember(clean, Short(clean), source ?? "");
            string went = Store(vaultDir, it, cat);
            return new Dictionary<string, object>() { { "ok", true }, { "category", cat }, { "saved_to", went }, { "id", it.Id } };
        }
    }
}
