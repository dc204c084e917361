/*
 * Creates, lists, prunes and restores zip backups of a vault directory and schedules automatic
 * ones. Erstellen holds a shared lock while it writes the vault into a .tmp archive, renames the
 * archive when complete, then moves surplus "auto" backups into an "_alt" subfolder.
 * Wiederherstellen first takes a fresh backup, then overwrites vault files from the chosen zip
 * through per-file temp copies. It skips the engine config and any entry that resolves outside the
 * vault. Start arms a timer that adds an "auto" backup once the newest zip is at least 20 hours
 * old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace ZenvaTra
{
    /// <summary>
    /// Vollstaendige Zip-Sicherungen des Vaults unter Benutzerordner\Spirit_Sicherungen
    /// (SPIRIT_BACKUP_DIR ueberschreibt den Ordner). Gesichert wird alles ausser
    /// kurzlebigen Teilstuecken (05_Brain_Import), dem Sprech-Zwischenspeicher (TTS_Cache),
    /// dem Index-Cache (.obsidian\cache) und dem Sicherungsordner selbst.
    /// Die Wiederherstellung sichert den Stand davor als "vor_Wiederherstellen"-Zip,
    /// schreibt nur Dateien aus dem Zip (nichts wird geloescht), laesst spirit_engine_config.json unangeruehrt.
    /// </summary>
    public static class SpiritBackup
    {
        /// <summary>
        /// Serializes backup and restore; Wiederherstellen calls Erstellen before taking this lock
        /// itself, so the lock is never held twice by one call.
        /// </summary>
        static readonly object _lock = new object();
        static Timer _t;
        /// <summary>
        /// Number of "auto" backups left in the main folder; older ones are moved, not deleted.
        /// </summary>
        public static int Behalten = 14;
        /// <summary>
        /// Matched as whole path segments relative to the vault root; ".obsidian\cache" spans two
        /// segments.
        /// </summary>
        static readonly string[] Ohne = { "05_Brain_Import", "TTS_Cache", ".obsidian\\cache", "Spirit_Sicherungen" };
        const string Konfig = "02_Spirit_Brain_Memory\\spirit_engine_config.json";

        public static string Ordner()
        {
            string d = Environment.GetEnvironmentVariable("SPIRIT_BACKUP_DIR");
            if (string.IsNullOrEmpty(d))
                d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Spirit_Sicherungen");
            Directory.CreateDirectory(d);
            return d;
        }

        static bool Ausgeschlossen(string rel)
        {
            // Example: "TTS_Cache\a.wav" matches by prefix and "Notes\TTS_Cache\a.wav" by infix,
            // but "TTS_Cache2\a.wav" matches neither.
            foreach (var o in Ohne)
                if (rel.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase) || rel.IndexOf("\\" + o + "\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rel.Equals(o, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>art: "vor_Wiederherstellen" | "vor_Update" | "auto". Gibt den Dateinamen zurueck.</summary>
        public static string Erstellen(string vault, string art, out string err)
        {
            err = null;
            // Waits at most one second for a running backup or restore before giving up.
            if (!Monitor.TryEnter(_lock, 1000)) { err = Lang.T("A backup is already running.", "Es läuft schon eine Sicherung."); return null; }
            try
            {
                // Trimming the trailing backslash lets Substring(root.Length + 1) strip exactly
                // the separator below.
                string root = Path.GetFullPath(vault).TrimEnd('\\');
                // The minute-resolution timestamp makes name order match time order, which
                // Aufraeumen relies on.
                string nm = "Spirit_Sicherung_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + "_" + art + ".zip";
                // The archive is written under a .tmp name so the "Spirit_Sicherung_*.zip"
                // patterns do not see it until it is complete.
                string final = Path.Combine(Ordner(), nm), tmp = final + ".tmp";
                int n = 0;
                using (var fs = new FileStream(tmp, FileMode.Create))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        string rel = f.Substring(root.Length + 1);
                        // Skipping .tmp files also leaves out in-progress archives and restore
                        // temp copies if the backup folder lies inside the vault.
                        if (Ausgeschlossen(rel) || rel.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            // FileShare ReadWrite and Delete allow copying files that other
                            // processes keep open for writing.
                            using (var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                // Zip entries use forward slashes; Wiederherstellen converts them
                                // back.
                                var e = za.CreateEntry(rel.Replace('\\', '/'), CompressionLevel.Optimal);
                                e.LastWriteTime = File.GetLastWriteTime(f);
                                using (var dst = e.Open()) src.CopyTo(dst);
                            }
                            // Counts only files copied without an exception.
                            n++;
                        }
                        catch { }   // geoeffnete oder fehlende Datei im Augenblick: ueberspringen
                    }
                }
                // Runs after both using blocks have disposed the archive, so the renamed file is
                // fully written.
                File.Move(tmp, final);
                // Prunes after every backup, of any kind, but considers only "auto" files.
                Aufraeumen();
                try { CoreGuard.AuditLog(vault, "INFO", "backup", nm + " (" + n + " Dateien)"); } catch { }
                return nm;
            }
            catch (Exception e) { err = e.Message; return null; }
            finally { Monitor.Exit(_lock); }
        }

        static void Aufraeumen()
        {
            try
            {
                var alle = Directory.GetFiles(Ordner(), "Spirit_Sicherung_*_auto.zip")
                    .OrderByDescending(x => x).ToList();   // Zeitstempel im Namen: alphabetisch = zeitlich
                // Example: with Behalten 14 and 16 auto backups, the two oldest move to "_alt".
                if (alle.Count <= Behalten) return;
                string alt = Path.Combine(Ordner(), "_alt");
                Directory.CreateDirectory(alt);
                foreach (var f in alle.Skip(Behalten))
                    try { File.Move(f, Path.Combine(alt, Path.GetFileName(f))); } catch { }
            }
            catch { }
        }

        public static List<object> Liste()
        {
            var outList = new List<object>();
            try
            {
                foreach (var f in Directory.GetFiles(Ordner(), "Spirit_Sicherung_*.zip").OrderByDescending(x => File.GetLastWriteTime(x)).Take(40))
                {
                    var fi = new FileInfo(f);
                    string nm = Path.GetFileNameWithoutExtension(f);
                    // The kind is the text after the last underscore, so "..._auto" yields "auto"
                    // while "..._vor_Wiederherstellen" yields only "Wiederherstellen".
                    int k = nm.LastIndexOf('_');
                    outList.Add(new Dictionary<string, object>{
                        { "name", fi.Name }, { "zeit", fi.LastWriteTime.ToString("s") },
                        { "mb", Math.Round(fi.Length / 1048576.0, 1) }, { "art", nm.Substring(k + 1) } });
                }
            }
            catch { }
            return outList;
        }

        public static int Wiederherstellen(string vault, string name, out string err)
        {
            err = null;
            // Keeping only the file name confines the lookup to the backup folder.
            name = Path.GetFileName(name ?? "");
            string src = Path.Combine(Ordner(), name);
            if (!name.StartsWith("Spirit_Sicherung_") || !name.EndsWith(".zip") || !File.Exists(src)) { err = Lang.T("Backup not found.", "Sicherung nicht gefunden."); return -1; }
            // The restore is aborted if the safety backup fails.
            string davor = Erstellen(vault, "vor_Wiederherstellen", out err);
            if (davor == null) return -1;
            if (!Monitor.TryEnter(_lock, 5000)) { err = Lang.T("A backup is running.", "Es läuft gerade eine Sicherung."); return -1; }
            try
            {
                // The trailing backslash keeps the StartsWith test from accepting a sibling folder
                // such as "Vault2".
                string root = Path.GetFullPath(vault).TrimEnd('\\') + "\\";
                int n = 0;
                using (var za = ZipFile.OpenRead(src))
                {
                    foreach (var e in za.Entries)
                    {
                        if (string.IsNullOrEmpty(e.Name)) continue;            // Ordner-Eintrag
                        string rel = e.FullName.Replace('/', '\\');
                        if (rel.Equals(Konfig, StringComparison.OrdinalIgnoreCase)) continue;   // lokaler Config bleibt
                        string target = Path.GetFullPath(Path.Combine(root, rel));
                        // Entries resolving outside the vault root or containing ".." are skipped.
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || rel.Contains("..")) continue;
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Extracting to a temp file and then copying over the target means a
                            // failed extraction never replaces the target file.
                            string tmpf = target + ".tmp";
                            e.ExtractToFile(tmpf, true);
                            File.Copy(tmpf, target, true); File.Delete(tmpf);
                            n++;
                        }
                        catch { }   // gerade in Benutzung: ueberspringen
                    }
                }
                try { CoreGuard.AuditLog(vault, "GELB", "backup", "Wiederhergestellt: " + name + " (" + n + " Dateien, vorher gesichert als " + davor + ")"); } catch { }
                // Returns the number of restored files, or -1 with err set.
                return n;
            }
            catch (Exception e) { err = e.Message; return -1; }
            finally { Monitor.Exit(_lock); }
        }

        public static void Start(string vault)
        {
            // Only the first call with a non-empty vault arms the timer.
            if (_t != null || string.IsNullOrEmpty(vault)) return;
            // keine automatischen Sicherungen in Buildtests
            if (vault.IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0 && Environment.GetEnvironmentVariable("SPIRIT_BACKUP_TEST") != "1") return;
            _t = new Timer(_ =>
            {
                try
                {
                    // With no backups at all, MinValue makes the age huge and a backup is made at
                    // once; backups of every kind reset the 20-hour clock.
                    DateTime jung = DateTime.MinValue;
                    foreach (var f in Directory.GetFiles(Ordner(), "Spirit_Sicherung_*.zip"))
                    { DateTime t = File.GetLastWriteTime(f); if (t > jung) jung = t; }
                    string err;
                    if ((DateTime.Now - jung).TotalHours >= 20) Erstellen(vault, "auto", out err);
                }
                catch { }
            }, null, 300000, 3600000);   // nach 5 Min, dann stuendlich pruefen; gesichert wird nur, wenn die letzte >20h her ist
        }
    }
}
