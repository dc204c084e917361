/*
 * Periodically tidies the vault's memory folder. Stale temporary files, old voice recordings,
 * excess TTS cache and oversized logs are moved into a dated bin folder, then the graph is rebuilt
 * and a status file written. Start arms an hourly timer; its callback reads that status through
 * LetzterLauf and calls Lauf once the last recorded run is at least 22 hours old. Lauf can also be
 * called directly and is serialised by a lock. Every move goes through Weg, which counts files and
 * bytes by reference. Only KorbLeeren deletes, and only bin date folders older than 30 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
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
    // ============================================================
    // HAUSMEISTER — Selbstpflege
    // Die Maschine räumt Zwischendateien (.tmp/.part), alte Sprachaufnahmen,
    // große/alte TTS-Cachestücke und übergroße Protokolle auf und
    // baut den Wissensgraphen neu (SpiritGraph.Build).
    // SICHERHEIT: NIE löschen — ausschliesslich in 99_Sicherheits_Papierkorb/Hausmeister/<Datum>/;
    // Leeren löscht nur Ordner >30 Tage.
    // ============================================================
    public static class SpiritHausmeister
    {
        static readonly object _l = new object();
        /// <summary>
        /// The single timer. Start creates it once and never replaces it, so later Start calls only
        /// update _cfg.
        /// </summary>
        static System.Threading.Timer _t;
        /// <summary>
        /// Set by Start even when the timer already exists. Lauf rebuilds the graph only when this
        /// is set, so a direct Lauf before any Start skips that step.
        /// </summary>
        static Dictionary<string, object> _cfg;

        static string Mem(string vault) { return Path.Combine(vault, "02_Spirit_Brain_Memory"); }
        static string Korb(string vault) { return Path.Combine(Path.Combine(vault, "99_Sicherheits_Papierkorb"), "Hausmeister"); }
        static string Status(string vault) { return Path.Combine(Mem(vault), "hausmeister_status.json"); }

        public static void Start(string vault, Dictionary<string, object> cfg)
        {
            _cfg = cfg;
            if (_t != null || string.IsNullOrEmpty(vault)) return;
            // A vault path containing "Buildtest" is skipped unless SPIRIT_HAUSMEISTER_TEST is
            // exactly "1".
            if (vault.IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0 && Environment.GetEnvironmentVariable("SPIRIT_HAUSMEISTER_TEST") != "1") return;
            // The first check runs 20 minutes (1,200,000 ms) after Start, then every hour
            // (3,600,000 ms).
            _t = new System.Threading.Timer(delegate
            {
                try
                {
                    var s = LetzterLauf(vault);
                    // A run happens when the status has no zeit, zeit does not parse, or it is at
                    // least 22 hours old. With hourly ticks, a run at 03:10 makes the first tick
                    // from 01:10 onward the next run.
                    DateTime alt; if (!s.ContainsKey("zeit") || !DateTime.TryParse(Convert.ToString(s["zeit"]), out alt) || (DateTime.Now - alt).TotalHours >= 22) Lauf(vault, true);
                }
                catch { }
            }, null, 1200000, 3600000);
        }

        /// <summary>
        /// Moves one file into bin/&lt;today&gt;/&lt;bereich&gt;/; on a name clash, _1, _2 and so
        /// on are added before the extension. Any failure is swallowed and leaves the file where it
        /// was.
        /// </summary>
        static void Weg(string vault, string datei, string bereich, ref int n, ref long bytes)
        {
            try
            {
                FileInfo fi = new FileInfo(datei);
                if (!fi.Exists) return;
                string zielordner = Path.Combine(Path.Combine(Korb(vault), DateTime.Now.ToString("yyyy-MM-dd")), bereich);
                Directory.CreateDirectory(zielordner);
                string ziel = Path.Combine(zielordner, fi.Name); int z = 1;
                while (File.Exists(ziel)) ziel = Path.Combine(zielordner, Path.GetFileNameWithoutExtension(fi.Name) + "_" + (z++) + fi.Extension);
                // The size is read before the move, and n and bytes grow only after File.Move
                // succeeds.
                long g = fi.Length; File.Move(fi.FullName, ziel); n++; bytes += g;
            }
            catch { }
        }

        /// <summary>
        /// Returns the status text. The lock keeps a timer run and a direct call from working on
        /// the same files at once.
        /// </summary>
        public static string Lauf(string vault, bool melden)
        {
            lock (_l)
            {
                int n = 0; long bytes = 0;
                string mem = Mem(vault);
                try
                {
                    // One try covers all four clean-up steps. An exception, such as a missing
                    // memory folder, skips the remaining steps, but the graph is still rebuilt and
                    // the status still written.
                    foreach (string f in Directory.GetFiles(mem, "*.*", SearchOption.AllDirectories))
                    {
                        string e = Path.GetExtension(f).ToLowerInvariant();
                        // Temporary .tmp and .part files anywhere below the memory folder qualify
                        // after more than one day without writes.
                        if (e == ".tmp" || e == ".part")
                        {
                            TimeSpan alt = DateTime.Now - File.GetLastWriteTime(f);
                            if (alt.TotalDays > 1) Weg(vault, f, "Zwischendateien", ref n, ref bytes);
                        }
                    }
                    string voice = Path.Combine(mem, "Voice");
                    // Only top-level files in Voice qualify, after more than 14 days without
                    // writes.
                    if (Directory.Exists(voice))
                        foreach (string f in Directory.GetFiles(voice))
                            if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays > 14) Weg(vault, f, "Sprachaufnahmen", ref n, ref bytes);
                    string tts = Path.Combine(mem, "TTS_Cache");
                    if (Directory.Exists(tts))
                    {
                        // Oldest files go first until the cache is at most 250 MB. For example,
                        // 300 MB in total moves the oldest files until at least 50 MB have gone.
                        var files = new DirectoryInfo(tts).GetFiles("*", SearchOption.AllDirectories).OrderBy(x => x.LastWriteTime).ToList();
                        long gesamt = files.Sum(x => x.Length);
                        long ziel = 250L * 1024 * 1024;
                        foreach (var f in files)
                        {
                            if (gesamt <= ziel) break;
                            long g = f.Length;
                            Weg(vault, f.FullName, "Vorlese_Speicher", ref n, ref bytes);
                            gesamt -= g;
                        }
                    }
                    // Only top-level .log files in the memory folder are checked, and any over 20
                    // MB is moved whole.
                    foreach (string f in Directory.GetFiles(mem, "*.log"))
                        if (new FileInfo(f).Length > 20L * 1024 * 1024) Weg(vault, f, "Protokolle", ref n, ref bytes);
                }
                catch { }
                int graph = -1;
                // graph stays -1 when no config is set or either call throws. The status text then
                // has no graph sentence.
                try { if (_cfg != null) { SpiritGraph.Build(vault, _cfg); SpiritGehirn.Schreiben(vault, _cfg); graph = SpiritGraph.DocCount; } }
                catch { }
                string text;
                if (n > 0)
                {
                    text = Lang.T("🧹 Tidied up " + n + " leftover files (" + Mb(bytes) + "). Nothing deleted – everything is in the bin and can be restored.", "🧹 " + n + " liegengebliebene Dateien aufgeräumt (" + Mb(bytes) + "). Nichts gelöscht – alles liegt im Papierkorb und ist wiederherstellbar.");
                }
                else text = Lang.T("Everything tidy – nothing to clear up.", "Alles ordentlich – nichts aufzuräumen.");
                // Sums bin folders older than 30 days, the same age at which KorbLeeren deletes,
                // and reports the total as korb_alt_mb.
                long korb = KorbGroesse(vault, 30);
                var stat = new Dictionary<string, object> {
                    { "zeit", DateTime.Now.ToString("s") }, { "dateien", n }, { "mb", Math.Round(bytes / 1048576.0, 1) },
                    { "korb_alt_mb", Math.Round(korb / 1048576.0, 1) }, { "graph_dateien", graph }, { "text", text + (graph >= 0 ? Lang.T(" Spirit graph rebuilt: " + graph + " files.", " Spirit-Graph neu aufgebaut: " + graph + " Dateien.") : "") } };
                // The timer reads this file on its next tick. zeit uses the sortable "s" format,
                // and the file is written without a byte-order mark.
                try { File.WriteAllText(Status(vault), new JavaScriptSerializer().Serialize(stat), new UTF8Encoding(false)); } catch { }
                try { CoreGuard.AuditLog(vault, "INFO", "hausmeister", n + " Dateien in den Papierkorb (" + Mb(bytes) + ")"); } catch { }
                // A notification goes out only when requested and something was moved. The timer
                // always requests it.
                if (melden && n > 0) { try { MobileServer.Notify(vault, "Spirit", text, "info"); } catch { } }
                return Convert.ToString(stat["text"]);
            }
        }

        /// <summary>
        /// From 1 MiB upward, sizes show megabytes with one decimal; smaller sizes show whole
        /// kilobytes with a floor of 1. So 0 bytes reads "1 KB" and 3,145,728 bytes reads "3 MB".
        /// </summary>
        static string Mb(long b) { return b >= 1048576 ? Math.Round(b / 1048576.0, 1) + " MB" : Math.Max(1, b / 1024) + " KB"; }

        /// <summary>
        /// Sums file sizes in bin folders whose names parse as dates older than tage days. Other
        /// folders are ignored, and an error returns what was summed so far.
        /// </summary>
        static long KorbGroesse(string vault, int tage)
        {
            long s = 0;
            try
            {
                if (Directory.Exists(Korb(vault)))
                    foreach (string d in Directory.GetDirectories(Korb(vault)))
                    {
                        DateTime dt;
                        // A folder named yyyy-MM-dd parses to midnight of that day, so its age
                        // counts from then.
                        if (DateTime.TryParse(Path.GetFileName(d), out dt))
                            if ((DateTime.Now - dt).TotalDays > tage) s += new DirectoryInfo(d).GetFiles("*", SearchOption.AllDirectories).Sum(x => x.Length);
                    }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Permanently deletes every bin date folder older than 30 days, counting its files and
        /// bytes first. The audit entry is written even when nothing was deleted.
        /// </summary>
        public static string KorbLeeren(string vault)
        {
            int n = 0; long bytes = 0;
            try
            {
                if (Directory.Exists(Korb(vault)))
                    foreach (string d in Directory.GetDirectories(Korb(vault)))
                    {
                        DateTime dt;
                        if (DateTime.TryParse(Path.GetFileName(d), out dt) && (DateTime.Now - dt).TotalDays > 30)
                        {
                            foreach (FileInfo fi in new DirectoryInfo(d).GetFiles("*", SearchOption.AllDirectories)) { bytes += fi.Length; n++; }
                            Directory.Delete(d, true);
                        }
                    }
            }
            catch { }
            try { CoreGuard.AuditLog(vault, "GELB", "hausmeister_leeren", "Besitzer hat geleert: " + n + " Dateien (" + Mb(bytes) + ") endgültig gelöscht"); } catch { }
            return Lang.T(n + " old files permanently removed (" + Mb(bytes) + ").", n + " alte Dateien endgültig gelöscht (" + Mb(bytes) + ").");
        }

        public static Dictionary<string, object> LetzterLauf(string vault)
        {
            // A missing, unreadable or invalid status file, or a null result, gives an empty
            // dictionary, which the timer callback treats as due.
            try { if (File.Exists(Status(vault))) return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Status(vault))) ?? new Dictionary<string, object>(); }
            catch { }
            return new Dictionary<string, object>();
        }
    }
}
