/*
 * Resolves one root folder, from the SPIRIT_NEXUS_ROOT environment variable or else the nexus_root
 * config entry, and builds paths beneath it; while no root is set, Has is false and P returns an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenvaTra
{
    // Konfigurierter Root-Ordner (nexus_root / SPIRIT_NEXUS_ROOT); ohne Root ist alles leer → Standardpfade.
    public static class SpiritPaths
    {
        public static string Root = "";

        public static void Load(Dictionary<string, object> cfg)
        {
            string r = "";
            try { r = Environment.GetEnvironmentVariable("SPIRIT_NEXUS_ROOT") ?? ""; } catch { }
            object v;
            if (r.Length == 0 && cfg != null && cfg.TryGetValue("nexus_root", out v) && v != null)
                r = v.ToString();
            // A value such as " C:\Nexus\ " becomes C:\Nexus, and Root stays empty unless that
            // folder exists.
            r = r.Trim().TrimEnd('\\', '/');
            Root = r.Length > 0 && Directory.Exists(r) ? r : "";
        }
        public static bool Has { get { return Root.Length > 0; } }
        public static string P(string rel) { return Root.Length > 0 ? Path.Combine(Root, rel) : ""; }
    }
}
