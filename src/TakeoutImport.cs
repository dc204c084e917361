using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace ZenvaTra
{
    // Google Takeout import (ZIP files or one unpacked folder) through the memory import
    // (SpiritBrainImport.ImportiereDateien); progress may be null. Returns the sentence for the user.
    public static class TakeoutImport
    {
        public static string Run(string[] paths, string vault, Action<string> progress)
        {
            var cfg = CoreGuard.LoadOrCreateConfig(vault);
            var dateien = new List<string>();
            var temp = new List<string>();
            // null paths count as none; a path that is neither folder nor file is skipped.
            foreach (string p in paths ?? new string[0])
            {
                if (Directory.Exists(p))
                {
                    // An unpacked folder goes in as one ZIP, so its folder names (Keep, …) stay.
                    string zip = Path.Combine(Path.GetTempPath(), "spirit_takeout_" + Guid.NewGuid().ToString("N") + ".zip");
                    // includeBaseDirectory keeps the folder's own name as the top entry; Fastest
                    // since the ZIP is deleted afterwards.
                    ZipFile.CreateFromDirectory(p, zip, CompressionLevel.Fastest, true);
                    dateien.Add(zip); temp.Add(zip);
                }
                else if (File.Exists(p)) dateien.Add(p);
            }
            if (dateien.Count == 0) return Lang.T("No Takeout file found.", "Keine Takeout-Datei gefunden.");
            Dictionary<string, object> sim = null;
            Exception err = null;
            var fertig = new ManualResetEvent(false);
            // The import runs on its own thread so this thread can report progress every second.
            var t = new Thread(delegate () { try { sim = SpiritBrainImport.ImportiereDateien(vault, cfg, dateien.ToArray()); } catch (Exception ex) { err = ex; } finally { fertig.Set(); } });
            t.IsBackground = true; t.Start();
            while (!fertig.WaitOne(1000))
                if (progress != null) { int total; int done = SpiritBrainImport.Fortschritt(out total); progress(Lang.T("Importing … ", "Lese ein … ") + done + "/" + total); }
            // Temporary ZIPs are deleted whatever the outcome; a failed delete is ignored.
            foreach (string z in temp) try { File.Delete(z); } catch { }
            if (err != null) return Lang.T("The import failed: ", "Der Import ist fehlgeschlagen: ") + err.Message;
            // A null result without an exception is read as another import already running.
            if (sim == null) return Lang.T("Another import is running - please try again in a moment.", "Gerade läuft schon ein Import - bitte gleich noch einmal.");
            var zaehler = sim["zaehler"] as Dictionary<string, int> ?? new Dictionary<string, int>();
            var fehler = sim["fehler"] as List<string> ?? new List<string>();
            int pst = -1;
            // Vergessen comes before Berechne so the percentage is computed afresh; -1 if that
            // fails.
            try { SpiritFortschritt.Vergessen(); pst = Convert.ToInt32(SpiritFortschritt.Berechne(vault)["prozent"]); } catch { }
            return SpiritDatenRueckholer.Satz(zaehler, fehler, Convert.ToInt32(sim["abgewiesen"]), new List<string> { "Google" }, Lang.De, pst);
        }
    }
}
