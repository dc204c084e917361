using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // The fixed document compartments in <vault>/10_Dokumente and requests like "zeig meinen Pass".
    public static class SpiritDokumente
    {
        static readonly string[] Faecher = { "Ausweis_Pass", "Fuehrerschein", "Urkunden", "Versicherungen", "Fahrzeugpapiere", "Gesundheit", "Steuern", "Vertraege", "Aktuell" };
        // {name as spoken, compartment, words in the request, words in the file name}
        static readonly string[][] Dokumente = {
            new[] { "Reisepass", "Ausweis_Pass", @"reisepass\w*|pass(es)?|passport", "reisepass|pass" },
            new[] { "Personalausweis", "Ausweis_Pass", @"personalausweis\w*|ausweis(es)?|id card", "ausweis|perso" },
            new[] { "Führerschein", "Fuehrerschein", @"f(ü|ue)hrerschein\w*|driving licen[cs]e", "fuehrerschein|führerschein" },
            new[] { "Geburtsurkunde", "Urkunden", @"geburtsurkunde\w*|birth certificate", "geburt" },
            new[] { "Heiratsurkunde", "Urkunden", @"heiratsurkunde\w*|marriage certificate", "heirat" },
            new[] { "Impfpass", "Gesundheit", @"impfpass\w*|impfausweis\w*|vaccination", "impf" },
            new[] { "Versicherungskarte", "Gesundheit", @"versicherungskarte\w*|krankenkassenkarte\w*|health insurance card", "karte|kasse" },
            new[] { "Fahrzeugpapiere", "Fahrzeugpapiere", @"fahrzeugpapiere\w*|fahrzeugschein\w*|zulassung\w*|car papers", "fahrzeug|zulassung" },
            new[] { "Steuerunterlagen", "Steuern", @"steuerbescheid\w*|steuerunterlagen|steuer-?id|tax", "steuer" },
            new[] { "Versicherungsunterlagen", "Versicherungen", @"versicherungspolice\w*|versicherungsunterlagen|police", "versicherung|police" } };
        static readonly Regex Wunsch = new Regex(@"\b(zeig\w*|gib\w*|brauch\w*|such\w*|wo (ist|sind|liegt|liegen)|öffne\w*|oeffne\w*|hast du|show|give|need|where is|open)\b", RegexOptions.IgnoreCase);
        static readonly Regex Mein = new Regex(@"\b(mein\w*|my)\b", RegexOptions.IgnoreCase);

        static string Wurzel(string vault) { return Path.Combine(vault ?? "", "10_Dokumente"); }

        public static void FaecherAnlegen(string vault)
        {
            if (string.IsNullOrEmpty(vault)) return;
            foreach (string f in Faecher) Directory.CreateDirectory(Path.Combine(Wurzel(vault), f));
        }

        // null = not a document request; {"fehlt": name} = not filed yet; else {name, pfad, fach} of the newest file.
        public static Dictionary<string, object> Finde(string text, string vault)
        {
            string t = text ?? "";
            // Longer than 160 characters, or without both a possessive ("mein…", "my") and a
            // request word, it is not a document request. "zeig meinen Pass" passes.
            if (t.Length > 160 || !Mein.IsMatch(t) || !Wunsch.IsMatch(t)) return null;
            // The first matching entry in table order decides, so a request naming two documents
            // gets only the first.
            foreach (string[] d in Dokumente)
            {
                if (!Regex.IsMatch(t, @"\b(" + d[2] + @")\b", RegexOptions.IgnoreCase)) continue;
                string fach = Path.Combine(Wurzel(vault), d[1]);
                FileInfo best = null;
                if (Directory.Exists(fach))
                    foreach (string f in Directory.GetFiles(fach, "*.*", SearchOption.AllDirectories))
                    {
                        // The file name is lowercased and umlauts are folded before d[3] is
                        // matched. d[3] may match anywhere in it: "impf" matches
                        // "Impfpass_2020.pdf".
                        string n = SpiritBM25.NormalisiereUmlaute(Path.GetFileName(f).ToLowerInvariant());
                        // Only pdf, jpg, jpeg, png, webp and heic count; subfolders are searched
                        // too.
                        if (!Regex.IsMatch(Path.GetExtension(f), @"^\.(pdf|jpe?g|png|webp|heic)$", RegexOptions.IgnoreCase) || !Regex.IsMatch(n, d[3])) continue;
                        var fi = new FileInfo(f);
                        if (best == null || fi.LastWriteTimeUtc > best.LastWriteTimeUtc) best = fi;
                    }
                // A missing compartment and a compartment without a matching file both give
                // "fehlt".
                if (best == null) return new Dictionary<string, object> { { "fehlt", d[0] } };
                // "datei" is the file name without its folder.
                return new Dictionary<string, object> { { "name", d[0] }, { "pfad", best.FullName }, { "datei", best.Name }, { "fach", d[1] } };
            }
            return null;
        }
    }
}
