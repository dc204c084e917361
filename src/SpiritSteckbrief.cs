using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenvaTra
{
    // "Lern mich kennen": profile facts from the owner's own lines (vault notes, own lines of the
    // imports in 05_Brain_Import, the memory file), found by rules without a model. Unless Trocken, the
    // new facts go into the proposal file (SpiritBrainImport.VorschlaegeHinzufuegen) for the owner's review.
    public static class SpiritSteckbrief
    {
        /// <summary>
        /// Starten resets this to false, so background runs always write.
        /// </summary>
        public static bool Trocken;                                 // dry run: nothing is written
        public static List<string> Letztes = new List<string>();    // log of the last run
        /// <summary>
        /// 1 while a run is active; a second Lauf returns an empty list meanwhile.
        /// </summary>
        static int _laeuft;

        // {category, pattern with group "x", sentence with {0}}
        static readonly string[][] Regeln = {
            new[] { "Name", @"\b(ich hei(ß|ss)e|mein name ist)\s+(?<x>[A-ZÄÖÜ][\wäöüß]+(\s+[A-ZÄÖÜ][\wäöüß]+)?)", "Der Besitzer heißt {0}." },
            new[] { "Wohnort", @"\bich (wohne|lebe) (in|im)\s+(?<x>[A-ZÄÖÜ][\wäöüß\-]+(\s+[A-ZÄÖÜ][\wäöüß\-]+)?)", "Der Besitzer wohnt in {0}." },
            new[] { "Arbeit", @"\bich arbeite (als|bei)\s+(?<x>[^.,!?\n]{3,60})", "Der Besitzer arbeitet {1} {0}." },
            new[] { "Familie", @"\bmein(e)?\s+(?<r>frau|mann|tochter|sohn|schwester|bruder|mutter|vater|freundin|freund)\s+hei(ß|ss)t\s+(?<x>[A-ZÄÖÜ][\wäöüß]+)", "Der Besitzer hat eine Bezugsperson ({1}) namens {0}." },
            new[] { "Termine", @"\b(mein geburtstag ist am\s+(?<x>\d{1,2}\.\s*(\d{1,2}\.|[A-ZÄÖÜ][a-zäöü]+))|ich habe am\s+(?<x>\d{1,2}\.\s*(\d{1,2}\.|[A-ZÄÖÜ][a-zäöü]+))\s+geburtstag|ich bin am\s+(?<x>\d{1,2}\.\s*(\d{1,2}\.|[A-ZÄÖÜ][a-zäöü]+))(\s*\d{4})?\s+geboren)", "Der Besitzer hat am {0} Geburtstag." },
            new[] { "Interessen", @"\b(mein hobby ist|meine hobbys sind|ich spiele gern|ich spiele gerne)\s+(?<x>[^.,!?\n]{3,60})", "Der Besitzer mag {0}." },
            new[] { "Vorlieben", @"\b(ich liebe|ich mag|mein lieblings\w+ ist)\s+(?<x>[^.,!?\n]{3,60})", "Der Besitzer mag {0}." } };

        public static void Starten(string vault, Dictionary<string, object> cfg, bool melden)
        {
            ThreadPool.QueueUserWorkItem(delegate { try { Trocken = false; Lauf(vault, cfg, melden); } catch { } });
        }

        // New "Kategorie: Fakt" lines.
        public static List<string> Lauf(string vault, Dictionary<string, object> cfg, bool melden)
        {
            var neu = new List<string>();
            if (string.IsNullOrEmpty(vault) || Interlocked.Exchange(ref _laeuft, 1) == 1) return neu;
            // log becomes Letztes in the finally, even when the run throws.
            var log = new List<string>();
            try
            {
                var bekannt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Seeded with facts already proposed; compared case-insensitively, so a fact is
                // proposed only once across runs and files.
                foreach (var p in SpiritBrainImport.GetProfileProposals(vault, false)) bekannt.Add(p.Fact.Trim());
                var fakten = new List<string[]>();
                foreach (string f in Dateien(vault))
                {
                    string text;
                    // Only the owner's own lines are searched; files that cannot be read are
                    // skipped.
                    try { text = SpiritCharakter.EigeneZeilen(File.ReadAllText(f, Encoding.UTF8)); } catch { continue; }
                    foreach (string[] r in Regeln)
                        foreach (Match m in Regex.Matches(text, r[1], RegexOptions.IgnoreCase))
                        {
                            string x = m.Groups["x"].Value.Trim();
                            // {1} is "als" or "bei" for Arbeit and the relation for Familie; "ich
                            // arbeite als Lehrerin" gives "Der Besitzer arbeitet als Lehrerin."
                            string rolle = r[0] == "Arbeit" ? m.Groups[1].Value.ToLowerInvariant() : m.Groups["r"].Value;
                            string satz = string.Format(r[2], x, rolle);
                            // Sentences rejected by IstUnsinnFakt or already known are dropped
                            // before counting.
                            if (SpiritCharakter.IstUnsinnFakt(satz) || bekannt.Contains(satz)) continue;
                            bekannt.Add(satz);
                            fakten.Add(new[] { r[0], satz });
                            neu.Add(r[0] + ": " + satz);
                            log.Add(Path.GetFileName(f) + " → " + r[0] + ": " + satz);
                        }
                }
                if (!Trocken && fakten.Count > 0)
                {
                    int n = SpiritBrainImport.VorschlaegeHinzufuegen(vault, fakten, "Steckbrief");
                    log.Add(n + " Vorschläge eingetragen");
                    // The owner is notified only when asked to and at least one proposal was
                    // entered; a failed notice is ignored.
                    if (melden && n > 0) try { MobileServer.Notify(vault, Lang.T("Get to know me", "Lern mich kennen"), Lang.T(n + " new things about you - please check them in My Spirit.", n + " neue Dinge über dich - bitte prüf sie unter „Mein Spirit“."), "info"); } catch { }
                }
                else if (Trocken) log.Add(Lang.T("Dry run - nothing written.", "Trockenlauf - nichts eingetragen."));
                // Audited on dry runs too, with the number of facts found rather than entered.
                try { CoreGuard.AuditLog(vault, "GRUEN", "steckbrief", fakten.Count + " Fakten" + (Trocken ? " (Trockenlauf)" : "")); } catch { }
            }
            finally { Letztes = log; Interlocked.Exchange(ref _laeuft, 0); }
            return neu;
        }

        // The owner's text files: vault notes (not system, trash, chats or diary), imports and the memory file.
        static List<string> Dateien(string vault)
        {
            var l = new List<string>();
            try
            {
                // Any listing error ends the search and returns the files gathered so far.
                foreach (string f in Directory.GetFiles(vault, "*.*", SearchOption.AllDirectories))
                {
                    // Paths are compared with backslashes, so the folder checks work with either
                    // separator.
                    string ext = Path.GetExtension(f).ToLowerInvariant(), fw = f.Replace('/', '\\');
                    if (ext != ".md" && ext != ".txt") continue;
                    if (fw.Contains("\\99_Sicherheits_Papierkorb\\") || fw.Contains("\\06_Diary\\") || fw.Contains("\\Spirit_Akten\\") || fw.Contains("\\00_Spirit_Gehirn\\") || fw.Contains("\\05_Brain_Import\\Eingang\\")) continue;
                    // From the memory folder only spirit_gedaechtnis.md is read.
                    if (fw.Contains("\\02_Spirit_Brain_Memory\\") && !Path.GetFileName(f).Equals("spirit_gedaechtnis.md", StringComparison.OrdinalIgnoreCase)) continue;
                    // Diary files by name or label and files over 2,000,000 bytes are skipped.
                    if (SpiritBrainImport.IsDiaryNameOrLabel(f) || new FileInfo(f).Length > 2000000) continue;
                    l.Add(f);
                    // At most 3000 files per run.
                    if (l.Count >= 3000) break;
                }
            }
            catch { }
            return l;
        }
    }
}
