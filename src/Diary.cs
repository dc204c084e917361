using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // Diary: one file a day, <vault>/06_Diary/<yyyy-MM-dd>.md.
    public static class Diary
    {
        /// <summary>
        /// Checks the shape only: 4-2-2 digits; month and day values are not range-checked.
        /// </summary>
        static readonly Regex Tag = new Regex(@"^\d{4}-\d\d-\d\d$");

        public static string Dir(string vault)
        {
            string d = Path.Combine(vault ?? "", "06_Diary");
            Directory.CreateDirectory(d);
            return d;
        }
        static string Datei(string vault, string day)
        {
            // Refusing any other shape keeps day from carrying path parts into the file name.
            if (day == null || !Tag.IsMatch(day)) throw new ArgumentException("day must be yyyy-MM-dd: " + day);
            return Path.Combine(Dir(vault), day + ".md");
        }

        // Newest first.
        public static List<string> Days(string vault)
        {
            var l = new List<string>();
            foreach (string f in Directory.GetFiles(Dir(vault), "*.md"))
            {
                string n = Path.GetFileNameWithoutExtension(f);
                if (Tag.IsMatch(n)) l.Add(n);
            }
            // yyyy-MM-dd sorts by date as plain text, so reversed ordinal order puts the newest
            // first.
            l.Sort((a, b) => string.CompareOrdinal(b, a));
            return l;
        }
        public static string Read(string vault, string day)
        {
            string f = Datei(vault, day);
            return File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8) : "";
        }
        public static void Write(string vault, string day, string text)
        {
            string f = Datei(vault, day), tmp = f + ".tmp";
            // Same .tmp-then-swap pattern as in ChatStore; null text writes an empty file.
            File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
            if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f);
        }

        // The diary calendar workbook in Google Drive or the Spirit folder, or null.
        public static string FindDiaryExcel()
        {
            // Google Drive is searched before the Spirit folder; the first match wins.
            foreach (string root in new[] { CloudSync.Root("gdrive"), SpiritPaths.Has ? SpiritPaths.Root : null })
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                string f = Suche(root, 0);
                if (f != null) return f;
            }
            return null;
        }
        static string Suche(string dir, int tiefe)
        {
            // A folder that cannot be listed ends only its own branch; the caller goes on with its
            // siblings.
            try
            {
                string f = Path.Combine(dir, "Nexus_Tagebuch_Kalender.xlsx");
                if (File.Exists(f)) return f;
                // The root has depth 0, so the file is looked for down to four levels below the
                // root.
                if (tiefe >= 4) return null;
                foreach (string d in Directory.GetDirectories(dir)) { string r = Suche(d, tiefe + 1); if (r != null) return r; }
            }
            catch { }
            return null;
        }
    }
}
