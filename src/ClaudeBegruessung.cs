using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // Extra text for the MCP "initialize" instructions: Claude greets the owner by first name.
    // Called without try: must never throw.
    public static class ClaudeBegruessung
    {
        public static string Zusatz(string vaultDir)
        {
            try
            {
                if (string.IsNullOrEmpty(vaultDir)) return "";
                string name = "";
                var cfg = CoreGuard.LoadOrCreateConfig(vaultDir);
                // A name set in the config wins; the memory file and then the Windows user name
                // are the fallbacks.
                name = BrainRouter.S(cfg, "besitzer_name").Trim();
                string g = Path.Combine(vaultDir, "02_Spirit_Brain_Memory", "spirit_gedaechtnis.md");
                if (name.Length == 0 && File.Exists(g))
                {
                    // Group 2 takes one capitalized word after the self-introduction; any later
                    // words are not part of the match.
                    Match m = Regex.Match(File.ReadAllText(g, Encoding.UTF8), "Ich hei(ß|ss)e ([A-ZÄÖÜ][\\wäöüß]+)");
                    if (m.Success) name = m.Groups[2].Value;
                }
                if (name.Length == 0) name = Environment.UserName;
                // Only the part before the first space is used.
                name = name.Split(' ')[0];
                string s = " Sprich den Nutzer mit seinem Vornamen " + name + " an, per du, und starte mit dem Prompt spirit_modus.";
                string flag = ClaudeVerbinden.GrussFlag(vaultDir);
                if (File.Exists(flag))
                {
                    s += " Das ist euer erstes Gespräch über Spirit: begrüße " + name + " kurz und sag, dass du jetzt seine Notizen über Spirit nutzen kannst.";
                    // Deleting the flag limits the first-talk greeting to one time; if the delete
                    // fails, the greeting comes again.
                    try { File.Delete(flag); } catch { }
                }
                return s;
            }
            catch { return ""; }
        }
    }
}
