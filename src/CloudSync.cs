using System;
using System.IO;
using System.Collections.Generic;

namespace ZenvaTra {
    // Where the phone task reaches your PC: Google Drive, OneDrive, Dropbox, iCloud Drive or
    // "only this PC".
    public static class CloudSync {
        public static readonly string[] Ids = { "gdrive", "onedrive", "dropbox", "icloud", "local" };
        public static string GdriveOverride = "";

        public static string Name(string id) {
            if (id == "gdrive") return "Google Drive";
            if (id == "onedrive") return "OneDrive";
            if (id == "dropbox") return "Dropbox";
            if (id == "icloud") return "iCloud Drive";
            return Lang.T("Only this PC (no cloud)", "Nur dieser PC (keine Cloud)");
        }

        /// Official download page for the client of this service.
        public static string DownloadUrl(string id) {
            if (id == "gdrive") return "https://www.google.com/drive/download/";
            if (id == "onedrive") return "https://www.microsoft.com/microsoft-365/onedrive/download";
            if (id == "dropbox") return "https://www.dropbox.com/install";
            if (id == "icloud") return "https://apps.microsoft.com/detail/9pktq5699m62"; // iCloud for Windows
            return null;
        }

        /// Root folder of the cloud client on this PC, or null if it is not installed.
        /// Newer Google Drive clients use a VIRTUAL drive letter (often E:, changes per PC)
        /// instead of ~/Google Drive - so we scan the volume label too.
        public static string Root(string id) {
            try {
                if (id == "gdrive") {
                    // Manual fallback: the user can point at the Drive folder
                    // (GdriveOverride or the SPIRIT_GDRIVE_ROOT variable).
                    string ov = Environment.GetEnvironmentVariable("SPIRIT_GDRIVE_ROOT");
                    // The environment variable wins over GdriveOverride, but only when it names an
                    // existing folder; otherwise the override is tried.
                    if (string.IsNullOrEmpty(ov) || !Directory.Exists(ov)) ov = GdriveOverride;
                    if (!string.IsNullOrEmpty(ov) && Directory.Exists(ov)) return ov;
                    foreach (DriveInfo di in DriveInfo.GetDrives()) {
                        // Optical drives are skipped so an empty tray is never queried for its
                        // label or probed for folders.
                        if (di.DriveType == DriveType.CDRom) continue;
                        // Accept a drive by its volume label OR when its root shows the
                        // typical Drive marker folder.
                        bool isDrive = false;
                        // Reading the label of a drive that is not ready can throw, so each probe
                        // is wrapped on its own and one bad drive never ends the scan.
                        try { isDrive = di.IsReady && (di.VolumeLabel ?? "").ToLowerInvariant().Contains("google drive"); } catch { }
                        if (!isDrive) { try { isDrive = Directory.Exists(Path.Combine(di.Name, ".shortcut-targets-by-id")); } catch { } }
                        if (isDrive) {
                            // The Drive root folder name differs by interface language, so each
                            // known localized name is tried in turn.
                            foreach (string sub in new[] { "My Drive", "Meine Ablage", "Mi unidad", "Mon Drive", "Il mio Drive" }) {
                                string p = Path.Combine(di.Name, sub);
                                try { if (Directory.Exists(p)) return p; } catch { }
                            }
                        }
                    }
                    string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // Older clients keep the Drive folder under the user profile; this is tried
                    // only after no drive letter matched.
                    foreach (string g in new[] { Path.Combine(prof, "Google Drive", "My Drive"),
                                                 Path.Combine(prof, "Google Drive", "Meine Ablage"),
                                                 Path.Combine(prof, "My Drive"),
                                                 Path.Combine(prof, "Google Drive") })
                        if (Directory.Exists(g)) return g;
                    return null;
                }
                if (id == "onedrive") {
                    // The consumer account is preferred, then the generic variable, and the
                    // business account last.
                    foreach (string env in new[] { "OneDriveConsumer", "OneDrive", "OneDriveCommercial" }) {
                        string o = Environment.GetEnvironmentVariable(env);
                        if (!string.IsNullOrEmpty(o) && Directory.Exists(o)) return o;
                    }
                    return null;
                }
                if (id == "icloud") {
                    string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive");
                    return Directory.Exists(p) ? p : null;
                }
                if (id == "dropbox") {
                    foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData }) {
                        string info = Path.Combine(Path.Combine(Environment.GetFolderPath(sf), "Dropbox"), "info.json");
                        if (File.Exists(info)) {
                            // The Dropbox client records its folder in info.json; the personal
                            // account is checked before business.
                            Dictionary<string, object> d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(info));
                            foreach (string acct in new[] { "personal", "business" }) {
                                Dictionary<string, object> a = (d != null && d.ContainsKey(acct)) ? d[acct] as Dictionary<string, object> : null;
                                if (a != null && a.ContainsKey("path") && a["path"] != null && Directory.Exists(a["path"].ToString())) return a["path"].ToString();
                            }
                        }
                    }
                    string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
                    return Directory.Exists(p) ? p : null;
                }
            } catch { }
            return null;
        }

        /// Currently configured provider: explicit cloud_sync, else detected from the
        /// configured handoff folder (auto-adopts Google Drive when installed).
        public static string Current(Dictionary<string, object> cfg) {
            string sc = (cfg.ContainsKey("cloud_sync") && cfg["cloud_sync"] != null) ? cfg["cloud_sync"].ToString() : "";
            // An explicit cloud_sync value is used only when it is one of Ids; an unknown value
            // falls through to detection.
            if (Array.IndexOf(Ids, sc) >= 0) return sc;
            string hd = (cfg.ContainsKey("drive_handoff_dir") && cfg["drive_handoff_dir"] != null) ? cfg["drive_handoff_dir"].ToString() : "";
            // iCloud is never inferred from the handoff folder; it is only chosen when cloud_sync
            // names it.
            foreach (string id in new[] { "gdrive", "onedrive", "dropbox" }) {
                string r = Root(id);
                if (r != null && hd.Length > 0 && hd.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return id;
            }
            // With nothing configured, Google Drive is adopted when installed, otherwise "local".
            return Root("gdrive") != null ? "gdrive" : "local";
        }

        /// The real target for a provider (reuses the configured folder when it lives there).
        public static string FolderFor(string id, string vaultDir) {
            // The local target lives inside the vault, so it never depends on a cloud client.
            if (id == "local") return Path.Combine(Path.Combine(vaultDir, "04_Kunden_Verbindungen"), "AI_Spirit_Tasks_Local");
            string r = Root(id);
            return r != null ? Path.Combine(r, "AI_Spirit_Tasks") : null;
        }

        /// Switch the handoff folder to the given provider and save the config.
        public static string Setup(string id, string vaultDir, Dictionary<string, object> cfg) {
            string hd = (cfg.ContainsKey("drive_handoff_dir") && cfg["drive_handoff_dir"] != null) ? cfg["drive_handoff_dir"].ToString() : "";
            // For "local" r stays null, so an existing folder is never reused and FolderFor builds
            // the vault path.
            string r = (id == "local") ? null : Root(id);
            string folder;
            // The configured folder is kept only when it sits under this provider's root and still
            // exists, so tasks already there are not stranded.
            if (r != null && hd.Length > 0 && hd.StartsWith(r, StringComparison.OrdinalIgnoreCase) && Directory.Exists(hd))
                folder = hd; // keep same folder
            else
                folder = FolderFor(id, vaultDir);
            // Null here means the chosen provider is not installed; the config is left unchanged.
            if (folder == null) return null;
            CoreGuard.EnsureHandoffDirs(folder);
            // The config is saved only after the folder really exists, so a failed create never
            // points the handoff at nothing.
            if (!Directory.Exists(folder)) return null;
            cfg["drive_handoff_dir"] = folder;
            cfg["cloud_sync"] = id;
            CoreGuard.SaveConfig(vaultDir, cfg);
            return folder;
        }
    }
}
