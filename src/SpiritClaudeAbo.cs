using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Claude subscription through the Claude Code CLI ("claude -p").
    public static class SpiritClaudeAbo
    {
        static string Heim() { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }

        public static bool Angemeldet(string vault)
        {
            // Counts as signed in whenever the credentials file exists; its content is not
            // checked.
            try { return File.Exists(Path.Combine(Heim(), ".claude", ".credentials.json")); } catch { return false; }
        }

        // claude(.exe/.cmd) in ~/.local/bin, the npm folder or on PATH; null when missing.
        public static string Exe(string vault)
        {
            var ordner = new List<string> { Path.Combine(Heim(), ".local", "bin"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm") };
            ordner.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            // The first hit wins: ~/.local/bin, then npm, then PATH in order. Within each folder
            // .exe comes before .cmd before the bare name.
            foreach (string o in ordner)
                foreach (string n in new[] { "claude.exe", "claude.cmd", "claude" })
                    try { string p = Path.Combine(o.Trim(), n); if (o.Trim().Length > 0 && File.Exists(p)) return p; } catch { }
            return null;
        }

        public static string Run(string vault, string system, List<string[]> msgs, out string err)
        {
            err = null;
            string exe = Exe(vault);
            if (exe == null) { err = Lang.T("Claude Code is not installed", "Claude Code ist nicht installiert"); return null; }
            var sb = new StringBuilder();
            foreach (string[] m in msgs ?? new List<string[]>())
                sb.Append(m[0] == "assistant" ? "Assistant: " : (msgs.Count > 1 ? "User: " : "")).Append(m[1]).Append("\n\n");
            try
            {
                // Double quotes in the system prompt become single quotes, so it stays one quoted
                // argument.
                var psi = new ProcessStartInfo(exe, "-p --model sonnet --output-format json" + (string.IsNullOrEmpty(system) ? "" : " --system-prompt \"" + system.Replace("\"", "'") + "\""))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                using (Process p = Process.Start(psi))
                {
                    // Stderr is read asynchronously before stdin is written, so a full error pipe
                    // cannot block the process.
                    var fehler = p.StandardError.ReadToEndAsync();
                    byte[] ein = new UTF8Encoding(false).GetBytes(sb.ToString());
                    // Closing stdin marks the end of the prompt for -p.
                    p.StandardInput.BaseStream.Write(ein, 0, ein.Length); p.StandardInput.Close();
                    var aus = p.StandardOutput.ReadToEndAsync();
                    // 300000 ms = 5 minutes. On timeout the process is killed.
                    if (!p.WaitForExit(300000)) { try { p.Kill(); } catch { } err = Lang.T("Claude took too long", "Claude hat zu lange gebraucht"); return null; }
                    // 1 << 26 = 67,108,864 characters allowed in the JSON reply.
                    var o = new JavaScriptSerializer { MaxJsonLength = 1 << 26 }.Deserialize<Dictionary<string, object>>(aus.Result);
                    string r = BrainRouter.S(o, "result").Trim();
                    // An empty result or is_error true is a failure. The message is the result
                    // text if there is one, otherwise stderr.
                    if (r.Length == 0 || BrainRouter.S(o, "is_error").ToLowerInvariant() == "true") { err = r.Length > 0 ? r : fehler.Result.Trim(); return null; }
                    return r;
                }
            }
            catch (Exception e) { err = e.Message; return null; }
        }
    }
}
