/*
 * Sets up a local tool server for the current user in one pass. It registers an MCP server entry
 * in two client JSON config files, writes a launcher batch script, adds a per-user Run registry
 * value, and puts a token file and an OpenAPI action template into the vault. RunInstallSetup runs
 * these steps in a fixed order, and a failure in any of the first four is swallowed so the next
 * step still runs. MergeMcpConfig does the JSON work for both client files, using the one
 * serializer the caller passes in. The same exePath feeds the config entries, the script and the
 * Run value, with --mcp or --tray appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // ============================================================
    // Ein-Klick-Konfigurator
    // ------------------------------------------------------------
    // Richtet beim Spirit-Setup automatisch ein:
    //   1) Claude Desktop (Windows) - claude_desktop_config.json -> mcpServers.spirit-core-engine
    //   2) LM Studio - ~/.lmstudio/mcp.json -> mcpServers.spirit-core-engine
    //   3) MCP-Startskript unter %LOCALAPPDATA%\ZenreVia
    //   4) Autostart ueber den Tray (Eintrag Windows-Autostart, damit Spirit automatisch startet)
    //   5) Token-Datei und Action-Vorlage im Vault
    // Bestehende Config-Dateien werden ZUSAMMENGEFUEHRT: vorhandene Eintraege bleiben,
    // vorher wird eine Sicherung angelegt; unlesbare Dateien bleiben unangetastet.
    // ============================================================
    public static class OneClickConfigurator
    {
        // exePath = der Exe-Pfad (oder Startbefehl) der Host-Anwendung
        public static void RunInstallSetup(string vaultDir, Dictionary<string, object> cfg, string exePath)
        {
            // One serializer instance is shared by both MergeMcpConfig calls.
            JavaScriptSerializer ser = new JavaScriptSerializer();

            // 1) Claude Desktop
            try
            {
                string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string claudeConfig = Path.Combine(appdata, "Claude", "claude_desktop_config.json");
                MergeMcpConfig(claudeConfig, exePath, ser);
            }
            catch { }

            // 2) LM Studio
            try
            {
                string userprof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The nested Path.Combine gives <profile>\.lmstudio\mcp.json, and MergeMcpConfig
                // creates the .lmstudio folder if it is missing.
                string lms = Path.Combine(Path.Combine(userprof, ".lmstudio"), "mcp.json");
                MergeMcpConfig(lms, exePath, ser);
            }
            catch { }

            // 3) MCP-Startskript
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string logDir = Path.Combine(localAppData, "ZenreVia");
                Directory.CreateDirectory(logDir);
                string startScript = Path.Combine(logDir, "spirit-mcp.cmd");
                // exePath is quoted so a path with spaces stays one argument, and CRLF line
                // endings match what cmd.exe expects.
                string content = "@echo off\r\n\"" + exePath + "\" --mcp\r\n";
                // UTF8Encoding(false) writes no byte order mark, which cmd.exe would otherwise
                // read as part of the first command.
                File.WriteAllText(startScript, content, new UTF8Encoding(false));
            }
            catch { }

            // 4) Autostart ueber Registry (HKCU Run)
            try
            {
                // CreateSubKey opens the key if it already exists, so running setup again only
                // touches the one value below.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (rk != null)
                    {
                        // The value name is fixed, so a repeated setup replaces the entry instead
                        // of adding another one.
                        rk.SetValue("ZenreViaCoreEngine", "\"" + exePath + "\" --tray");
                    }
                }
            }
            catch { }

            // 5) Vorlagen im Vault mit Token und Actions im Ordner 04_Kunden_Verbindungen
            {
                // Unlike steps 1 to 4, this block has no catch, so any failure here reaches the
                // caller, including a missing api_token or http_port key in cfg.
                string connectionsDir = Path.Combine(vaultDir, "04_Kunden_Verbindungen");
                Directory.CreateDirectory(connectionsDir);

                // The token is written as plain text after a one-line label, and the file is
                // overwritten on every run.
                File.WriteAllText(
                    Path.Combine(connectionsDir, "Mein_Sicherheits_Token.txt"),
                    "Persoenlicher Spirit Sicherheits-Token (fuer ChatGPT Action / Tunnel):\r\n" + cfg["api_token"].ToString() + "\r\n",
                    CoreGuard.Utf8NoBom);

                string actionJson =
@"{
  ""openapi"": ""3.1.0"",
  ""info"": { ""title"": ""Spirit Core Engine Local PC Action API"", ""version"": ""2.3.1"" },
  ""servers"": [{ ""url"": ""http://127.0.0.1:" + cfg["http_port"].ToString() + @""" }],
  ""components"": { ""securitySchemes"": { ""BearerAuth"": { ""type"": ""http"", ""scheme"": ""bearer"" } } },
  ""security"": [{ ""BearerAuth"": [] }],
  ""paths"": {
    ""/api/tool"": {
      ""post"": {
        ""operationId"": ""callSpiritCoreEngineTool"",
        ""summary"": ""Fuehrt ein Werkzeug der lokalen Spirit Core Engine aus"",
        ""requestBody"": {
          ""required"": true,
          ""content"": { ""application/json"": { ""schema"": { ""type"": ""object"", ""required"": [""tool""], ""properties"": { ""tool"": { ""type"": ""string"", ""enum"": [""spirit_system_status"", ""spirit_search_files"", ""spirit_read_file"", ""spirit_write_draft"", ""spirit_mask_or_invoice"", ""spirit_investigate"", ""spirit_request_red_action""] }, ""arguments"": { ""type"": ""object"" } } } } }
        },
        ""responses"": { ""200"": { ""description"": ""OK"" } }
      }
    }
  }
}";
                File.WriteAllText(Path.Combine(connectionsDir, "ChatGPT_OpenAPI_Action.json"), actionJson, CoreGuard.Utf8NoBom);
            }
        }

        // ----------------------------------------------------------------
        // JSON-Datei um mcpServers.spirit-core-engine erweitern, ohne den Rest anzufassen.
        // ----------------------------------------------------------------
        internal static void MergeMcpConfig(string jsonPath, string exePath, JavaScriptSerializer ser)
        {
            // Creating the parent folder lets the final write succeed when the folder does not
            // exist yet.
            string dir = Path.GetDirectoryName(jsonPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            Dictionary<string, object> root = null;
            if (File.Exists(jsonPath))
            {
                string raw = File.ReadAllText(jsonPath, Encoding.UTF8);
                try { root = ser.Deserialize<Dictionary<string, object>>(raw); }
                catch { return; } // wenn nicht lesbar: niemals ueberschreiben!

                // A parse result of null also stops here, so only a file that parsed to an object
                // is ever rewritten.
                if (root == null) return;

                // Backup anlegen
                string bak = jsonPath + ".bak_spirit";
                // The backup is written only once, so it keeps the content from before the first
                // merge and later runs never replace it.
                if (!File.Exists(bak)) File.WriteAllText(bak, raw, CoreGuard.Utf8NoBom);
            }
            // When the file is missing, setup starts from an empty object, so the written file
            // holds only mcpServers.
            if (root == null) root = new Dictionary<string, object>();

            // If mcpServers exists but is not an object, the as-cast yields null and the code
            // replaces it with a new empty object.
            Dictionary<string, object> servers = root.ContainsKey("mcpServers") ? (root["mcpServers"] as Dictionary<string, object>) : null;
            if (servers == null)
            {
                servers = new Dictionary<string, object>();
                root["mcpServers"] = servers;
            }

            Dictionary<string, object> spirit = new Dictionary<string, object>();
            spirit["command"] = exePath;
            spirit["args"] = new string[] { "--mcp" };
            // Assigning by key replaces any earlier spirit-core-engine entry and leaves sibling
            // servers alone. For example, {"mcpServers":{"other":{...}}} becomes
            // {"mcpServers":{"other":{...},"spirit-core-engine":{"command":exePath,"args":["--mcp"]}}}.
            servers["spirit-core-engine"] = spirit;

            // JavaScriptSerializer writes compact JSON, so the file's original layout is lost,
            // although all other keys are kept.
            string ser2 = ser.Serialize(root);
            File.WriteAllText(jsonPath, ser2, CoreGuard.Utf8NoBom);
        }
    }
}
