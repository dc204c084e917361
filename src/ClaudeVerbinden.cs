using System;
using System.Diagnostics;
using System.IO;

namespace ZenvaTra
{
    // Connects Claude Desktop: MCP entry (OneClickConfigurator), greeting flag for ClaudeBegruessung,
    // Claude started again. Without Claude Desktop the install page opens. melde(title, text) may be null.
    public static class ClaudeVerbinden
    {
        /// <summary>
        /// Written by Start after a successful setup; read and deleted by ClaudeBegruessung.Zusatz.
        /// </summary>
        internal static string GrussFlag(string vault) { return Path.Combine(vault ?? "", "02_Spirit_Brain_Memory", "claude_begruessen.flag"); }

        public static string Start(string vault, Action<string, string> melde)
        {
            string text;
            if (!BrainRouter.ClaudeDesktopInstalled())
            {
                // Opening the download page is best effort; the message is returned either way.
                try { Process.Start("https://claude.ai/download"); } catch { }
                text = Lang.T("Claude is not on this PC yet. Install the Claude app and sign in once - then click again.", "Claude ist noch nicht auf diesem PC. Installier die Claude-App und melde dich einmal an - dann nochmal klicken.");
                // Errors from melde are swallowed so the text is still returned.
                if (melde != null) try { melde("Claude", text); } catch { }
                return text;
            }
            try
            {
                var cfg = CoreGuard.LoadOrCreateConfig(vault);
                OneClickConfigurator.RunInstallSetup(vault, cfg, Process.GetCurrentProcess().MainModule.FileName);
                // Only the file's existence matters to the reader; the timestamp inside is not
                // read there.
                File.WriteAllText(GrussFlag(vault), DateTime.Now.ToString("s"));
            }
            catch (Exception e) { return Lang.T("Could not connect: ", "Verbinden ging nicht: ") + e.Message; }
            // Claude reads its MCP entries at start: end it, then start it again.
            try
            {
                // Every process named Claude is ended, waiting up to 5 seconds for each before the
                // restart.
                foreach (Process p in Process.GetProcessesByName("Claude")) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude", "claude.exe");
                // Only this per-user install path is started; if it is absent, Claude stays
                // closed.
                if (File.Exists(exe)) Process.Start(exe);
            }
            catch { }
            // Checked after the restart attempt; errors while ending or starting Claude do not
            // change this text.
            text = BrainRouter.ClaudeDesktopConnected()
                ? Lang.T("✓ Connected with Claude - say hello to Claude in a new chat.", "✓ Mit Claude verbunden - sag Claude in einem neuen Chat Hallo.")
                : Lang.T("Claude's settings could not be written.", "Claudes Einstellungen ließen sich nicht schreiben.");
            if (melde != null) try { melde("Claude", text); } catch { }
            return text;
        }
    }
}
