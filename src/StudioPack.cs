using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ZenvaTra
{
    // Story -> master table of the video pipeline ("Nexus Pipeline - <project>.xlsx", column law of
    // the trailer_master pipeline: C spoken text, D three English image prompts, X image engine, Y animation).
    public static class StudioPack
    {
        public const string VideoPipeId = "trailer_master";
        /// <summary>
        /// A paragraph longer than this still becomes one page of its own.
        /// </summary>
        const int SeiteZeichen = 3000;   // one AI call per page of the story
        /// <summary>
        /// The TAB-separated five-field format and the "1_Bild:" marker are what Tabelle parses;
        /// change both together.
        /// </summary>
        const string Auftrag = "You turn a story into the scene table of a video pipeline. Split the text into short scenes in story order. For EACH scene write exactly one line with 5 fields separated by TAB: "
            + "1) the spoken voiceover text (in the language of the story, only words to be spoken), 2) exactly three English image prompts written as '1_Bild: ... | 2_Bild: ... | 3_Bild: ...', "
            + "3) sounds (English, short), 4) camera movement (English, short), 5) music mood (English, short). Output ONLY these lines, no heading, no numbering, no markdown.";

        // The folder of the new table, or null with rows[0] = error.
        public static string StoryToTable(string vaultDir, string name, string story, out List<string> rows)
        {
            rows = new List<string>();
            string datei = Tabelle(vaultDir, name, story, null, rows);
            // Returns the folder, not the xlsx file.
            return datei == null ? null : Path.GetDirectoryName(datei);
        }

        // The xlsx file, or null with rows[0] = error. progress may be null.
        internal static string Tabelle(string vaultDir, string name, string story, Action<string> progress, List<string> rows)
        {
            string text = (story ?? "").Trim();
            if (text.Length == 0) { rows.Add(Lang.T("The story is empty.", "Die Story ist leer.")); return null; }
            var cfg = CoreGuard.LoadOrCreateConfig(vaultDir);
            var seiten = new List<string>();
            foreach (string absatz in Regex.Split(text, @"\n\s*\n"))
            {
                // Paragraphs are packed into pages; a page of 2500 characters plus a 800-character
                // paragraph starts a new page.
                if (seiten.Count == 0 || seiten[seiten.Count - 1].Length + absatz.Length > SeiteZeichen) seiten.Add(absatz.Trim());
                else seiten[seiten.Count - 1] += "\n\n" + absatz.Trim();
            }
            var szenen = new List<string[]>();
            for (int i = 0; i < seiten.Count; i++)
            {
                if (progress != null) progress(Lang.T("Page ", "Seite ") + (i + 1) + "/" + seiten.Count + " …");
                string antwort = BrainRouter.Plain(Auftrag, seiten[i], vaultDir, cfg);
                // One missing answer aborts the whole table; scenes from earlier pages are
                // discarded.
                if (antwort == null) { rows.Clear(); rows.Add(Lang.T("No AI answered - set up a brain first.", "Keine KI hat geantwortet - bitte zuerst ein Gehirn einrichten.")); return null; }
                foreach (string z in antwort.Split('\n'))
                {
                    string[] f = z.Trim().Split('\t');
                    // Lines without text or without "1_Bild:" in the second field, such as
                    // headings, are dropped.
                    if (f.Length < 2 || f[0].Trim().Length == 0 || !f[1].Contains("1_Bild:")) continue;
                    var zeile = new string[5];
                    // Missing fields become "", extra fields are ignored.
                    for (int k = 0; k < 5; k++) zeile[k] = k < f.Length ? f[k].Trim() : "";
                    // "1 _Bild" becomes "1_Bild".
                    zeile[1] = Regex.Replace(zeile[1], @"\s+_Bild", "_Bild");
                    szenen.Add(zeile);
                    // rows holds each scene's spoken text unless a later error replaces it.
                    rows.Add(zeile[0]);
                }
            }
            if (szenen.Count == 0) { rows.Clear(); rows.Add(Lang.T("The AI gave no usable scenes.", "Die KI hat keine brauchbaren Szenen geliefert.")); return null; }
            // Keeps word characters, hyphens and spaces; the same name reuses the same folder.
            string slug = Regex.Replace((name ?? "").Trim(), @"[^\w\- ]+", "").Trim();
            if (slug.Length == 0) slug = "Story_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            string ordner = Path.Combine(Studio.Dir(vaultDir), slug);
            Directory.CreateDirectory(ordner);
            string datei = Path.Combine(ordner, "Nexus Pipeline - " + slug + ".xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Pipeline");
                string[] kopf = { "Nr", "Szene", "Sprechtext", "Bild-Prompts", "Sounds", "Kamera", "Musik" };
                for (int k = 0; k < kopf.Length; k++) ws.Cell(1, k + 1).Value = kopf[k];
                ws.Cell(1, 24).Value = "Engine"; ws.Cell(1, 25).Value = "Animation";
                for (int i = 0; i < szenen.Count; i++)
                {
                    // Row 1 is the header; scene i sits in row i + 2 with its five fields in
                    // columns C to G.
                    int r = i + 2;
                    ws.Cell(r, 1).Value = i + 1; ws.Cell(r, 2).Value = Lang.T("Scene ", "Szene ") + (i + 1);
                    for (int k = 0; k < 5; k++) ws.Cell(r, k + 3).Value = szenen[i][k];
                    // Columns X and Y get image engine 7 and animation 1, as listed in _INFO.txt.
                    ws.Cell(r, 24).Value = 7; ws.Cell(r, 25).Value = 1;
                }
                wb.SaveAs(datei);
            }
            File.WriteAllText(Path.Combine(ordner, "_INFO.txt"), "Projekt: " + slug + "\r\nTabelle: " + Path.GetFileName(datei) + "\r\nSzenen: " + szenen.Count
                + "\r\nPipeline: " + VideoPipeId + "\r\nSpalten: C = Sprechtext, D = 1_Bild | 2_Bild | 3_Bild, X = Bild-Engine (7), Y = Animation (1 = Ken Burns)\r\nErstellt: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n", new UTF8Encoding(false));
            return datei;
        }
    }
}
