using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // The task hand-off folder (cfg "drive_handoff_dir"): tasks in 01_New_Tasks (done ones in _Done),
    // results in 02_Results; PollDriveHandoff in the cockpit works them off. Entries: {status, text, path, time}.
    public static class TaskBoard
    {
        public static string Root(Dictionary<string, object> cfg) { return BrainRouter.S(cfg, "drive_handoff_dir"); }

        // New task file, or null when no folder is set up.
        public static string Create(Dictionary<string, object> cfg, string text)
        {
            string root = Root(cfg);
            // Null both when no hand-off folder is configured and when the text is blank, so
            // callers cannot tell the two apart.
            if (root.Length == 0 || string.IsNullOrWhiteSpace(text)) return null;
            CoreGuard.EnsureHandoffDirs(root);
            // The id has one-second resolution, so a second task created in the same second gets
            // the same file name and WriteAllText replaces the first.
            string id = "TASK_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string f = Path.Combine(root, "01_New_Tasks", id + ".json");
            var task = new Dictionary<string, object> { { "id", id }, { "action", "search" }, { "query", text.Trim() }, { "created", DateTime.Now.ToString("s") } };
            // UTF8Encoding(false) writes the JSON without a byte order mark.
            File.WriteAllText(f, new JavaScriptSerializer().Serialize(task), new UTF8Encoding(false));
            return f;
        }

        public static IEnumerable<string[]> List(Dictionary<string, object> cfg)
        {
            var l = new List<KeyValuePair<DateTime, string[]>>();
            string root = Root(cfg);
            if (root.Length == 0) return new List<string[]>();
            Action<string, string, string> add = delegate (string dir, string muster, string status)
            {
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, muster))
                {
                    DateTime t = File.GetLastWriteTime(f);
                    l.Add(new KeyValuePair<DateTime, string[]>(t, new[] { status, Text(f), f, t.ToString("yyyy-MM-dd HH:mm") }));
                }
            };
            // GetFiles without AllDirectories stays at the top level, so tasks in the _Done
            // subfolder are listed only once, as done.
            add(Path.Combine(root, "01_New_Tasks"), "*.*", Lang.T("Open", "Offen"));
            add(Path.Combine(root, "01_New_Tasks", "_Done"), "*.*", Lang.T("Done", "Erledigt"));
            add(Path.Combine(root, "02_Results"), "RESULT_*.md", Lang.T("Result", "Ergebnis"));
            // Newest first across all three folders, by last write time.
            l.Sort((a, b) => b.Key.CompareTo(a.Key));
            var r = new List<string[]>();
            foreach (var e in l) r.Add(e.Value);
            return r;
        }

        // The query of a task file, else its name.
        static string Text(string f)
        {
            try
            {
                if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    string q = BrainRouter.S(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8)), "query");
                    if (q.Length > 0) return q;
                }
            }
            catch { }
            // Non-JSON files, unreadable or unparsable JSON and an empty query all fall back to
            // the file name.
            return Path.GetFileNameWithoutExtension(f);
        }
    }
}
