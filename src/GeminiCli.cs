/// <summary>
/// One-click MCP wiring for the Gemini CLI, Google's terminal coding assistant.
///
/// The Gemini CLI is opted into MCP servers explicitly - a server must be
/// configured under "mcpServers" in ~/.gemini/settings.json.
///
/// SAFETY RULES:
///   - Only the "spirit-core-engine" entry under "mcpServers" is touched -
///     every other setting and server survives untouched.
///   - The original file is kept as a .bak_spirit backup.
///   - A settings file that cannot be parsed is not overwritten.
/// </summary>

using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZenvaTra {
    public static class GeminiCli {
        public static string SettingsPath() {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini"), "settings.json");
        }
        public static bool Installed() { return Directory.Exists(Path.GetDirectoryName(SettingsPath())); }
        public static bool Connected() {
            // This is a plain text search, so the name appearing anywhere in the file, even
            // outside "mcpServers", counts as connected.
            try { return File.Exists(SettingsPath()) && File.ReadAllText(SettingsPath()).Contains("spirit-core-engine"); }
            catch { return false; }
        }

        public static string Connect(string exePath) {
            try {
                JavaScriptSerializer js = new JavaScriptSerializer();
                string path = SettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Dictionary<string, object> settings = new Dictionary<string, object>();
                if (File.Exists(path)) {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    // An empty or whitespace-only file is treated as no settings and gets no
                    // backup.
                    if (text.Trim().Length > 0) {
                        // A parse failure returns before the backup or write, so an unreadable
                        // file is never overwritten.
                        try { settings = js.Deserialize<Dictionary<string, object>>(text); }
                        catch { return Lang.T("The Gemini CLI settings could not be read - nothing changed, to be safe.", "Die Gemini-CLI-Einstellungen sind nicht lesbar - zur Sicherheit nichts geändert."); }
                        // Input of the literal null deserializes to null; start from an empty
                        // object so the server entry can still be added.
                        if (settings == null) { settings = new Dictionary<string, object>(); }
                        // The backup is written only once, so later runs never replace the first
                        // original with an already modified copy.
                        if (!File.Exists(path + ".bak_spirit")) { File.WriteAllText(path + ".bak_spirit", text, new UTF8Encoding(false)); }
                    }
                }
                // If "mcpServers" exists but is not a JSON object, it is replaced with a new one
                // holding only this entry.
                Dictionary<string, object> servers = settings.ContainsKey("mcpServers") ? settings["mcpServers"] as Dictionary<string, object> : null;
                if (servers == null) { servers = new Dictionary<string, object>(); settings["mcpServers"] = servers; }
                servers["spirit-core-engine"] = new Dictionary<string, object> { { "command", exePath }, { "args", new []{"--mcp"} } };
                // UTF8Encoding(false) writes no byte order mark, matching the backup.
                File.WriteAllText(path, js.Serialize(settings), new UTF8Encoding(false));
                return null;
            } catch (Exception ex) { return ex.Message; }
        }
    }
}
