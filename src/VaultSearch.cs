using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenvaTra
{
    // Vault search for the memory page and the free chat mode, without a model. Hits are {label, full path}.
    public static class VaultSearch
    {
        public static List<string[]> Search(string q, string vault, Dictionary<string, object> cfg, int max)
        {
            var l = new List<string[]>();
            if (string.IsNullOrWhiteSpace(q)) return l;
            // The limit is capped at 30 whatever max asks for.
            var res = CoreGuard.ExecuteTool("spirit_search_files", new Dictionary<string, object> { { "query", q }, { "limit", Math.Min(max, 30) } }, vault, cfg);
            // A result without a matches list gives an empty list.
            if (res.ContainsKey("matches") && res["matches"] is IEnumerable)
                foreach (object o in (IEnumerable)res["matches"])
                {
                    var m = o as Dictionary<string, object>;
                    if (m != null) l.Add(new[] { BrainRouter.S(m, "name"), BrainRouter.S(m, "path") });
                }
            return l;
        }

        // The n files of the vault written last (no system files, trash or chats).
        public static List<string[]> Recent(string vault, Dictionary<string, object> cfg, int n)
        {
            var alle = new List<FileInfo>();
            foreach (string root in CoreGuard.GetAllowedRoots(vault, cfg))
                try
                {
                    foreach (string f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                    {
                        string fw = f.Replace('/', '\\');
                        // Skips the trash folder, Chats, system files and disallowed paths.
                        // Separators are normalised first so the folder checks also match '/'.
                        if (fw.Contains("\\99_Sicherheits_Papierkorb\\") || fw.Contains("\\Chats\\") || CoreGuard.IsSpiritSystemFile(Path.GetFileName(f)) || !CoreGuard.IsPathAllowed(f, vault, cfg)) continue;
                        alle.Add(new FileInfo(f));
                    }
                }
                catch { }
            // Newest first, by UTC write time.
            alle.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            var l = new List<string[]>();
            for (int i = 0; i < alle.Count && i < n; i++) l.Add(new[] { alle[i].Name, alle[i].FullName });
            return l;
        }

        public static string Preview(string path, int maxChars)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                string ext = Path.GetExtension(path).ToLowerInvariant(), t;
                if (CoreGuard.IsTextExt(ext)) t = File.ReadAllText(path, Encoding.UTF8);
                else if (ext == ".pdf") t = SpiritPdfText.Lesen(path);
                else { var fi = new FileInfo(path); return fi.Name + " · " + (fi.Length / 1024 + 1) + " KB · " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"); }
                t = t ?? "";
                return t.Length > maxChars ? t.Substring(0, maxChars) + "…" : t;
            }
            catch { return ""; }
        }

        // Model-free answer: master data, a memory fact, else the best notes.
        public static string Answer(string q, string vault, Dictionary<string, object> cfg)
        {
            string a = null;
            // Each lookup swallows its own errors, so a failure falls through to the next source.
            try { a = CoreGuard.StammdatenAntwort(q, vault); } catch { }
            if (a == null) try { a = SpiritAssistentLokal.FaktAntwort(q, vault); } catch { }
            if (a != null) return a;
            // Unlike the two lookups above, an exception here reaches the caller.
            var res = CoreGuard.ExecuteTool("spirit_search_files", new Dictionary<string, object> { { "query", q ?? "" }, { "limit", 3 } }, vault, cfg);
            var sb = new StringBuilder();
            if (res.ContainsKey("matches") && res["matches"] is IEnumerable)
                foreach (object o in (IEnumerable)res["matches"])
                {
                    var m = o as Dictionary<string, object>;
                    if (m != null) sb.Append("\r\n[").Append(BrainRouter.S(m, "name")).Append("] ").Append(BrainRouter.S(m, "preview"));
                }
            if (sb.Length == 0) return Lang.T("I found nothing about that in your notes.", "Dazu habe ich in deinen Notizen nichts gefunden.");
            // Each hit starts with "\r\n", so every hit sits on its own line below the heading.
            return Lang.T("This is what I found in your notes:", "Das habe ich in deinen Notizen gefunden:") + sb;
        }
    }
}
