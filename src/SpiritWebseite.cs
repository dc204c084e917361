/*
 * Asks a chain of language-model backends, in a fixed order, for a single-file website for the
 * user's request and saves the first usable HTML it gets. Bauen tries each backend only while no
 * HTML has been accepted yet. It passes every raw reply through Html to cut out a full document
 * and collects the errors of failed attempts into one combined message. After stripping remote
 * script tags and writing the file, it may start a background thread running FotosEinsetzen. That
 * thread generates up to three photos for the page's placeholder images and embeds them, via
 * AlsJpeg, as base64 JPEG data URIs by rewriting the saved file.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ZenvaTra
{
    // Spirit Webseite: die KI baut eine komplette, hübsche Webseite als EINE einzige HTML-Datei
    // für den jeweiligen Zweck ("bau mir eine Webseite für ..."), Spirit speichert sie unter dem angegebenen Pfad.
    public static class SpiritWebseite
    {
        /// <summary>
        /// Every backend gets this as its system text. Its img placeholder format, a spirit-bild
        /// class with a data-spirit-bild description and no src, is the markup FotosEinsetzen later
        /// searches for, so the two must change together.
        /// </summary>
        const string Auftrag = "You are an award-winning web designer and front-end developer. Build a complete, beautiful, modern, fully responsive single-file website (ONE HTML document with inline <style> and at most a little vanilla JavaScript) for the user's request. Write all visible texts in the SAME language as the request. Structure: sticky header with logo text and menu, impressive hero section with headline, subline and a call-to-action button, 3-5 sections that fit the purpose (e.g. offer/menu/services, about, gallery, opening hours or prices, testimonials), a contact section and a footer. Design: harmonious color palette that fits the topic, generous spacing, rounded cards, subtle shadows, smooth hover effects, system font stack (no Google Fonts). Visuals: do NOT use any external image URLs. Create visual richness with CSS gradients, large emoji icons, decorative shapes and small inline SVG illustrations that fit the topic. "
            + "PHOTOS: for exactly 2 or 3 key visuals (e.g. hero picture, product, location) add <img class=\"spirit-bild\" data-spirit-bild=\"<vivid English photo description, max 25 words>\" alt=\"...\"> WITHOUT src - Spirit inserts real photos later. Style .spirit-bild with width:100%; aspect-ratio:16/9; object-fit:cover; border-radius and a matching CSS gradient background so it also looks good while empty. "
            + "Rules: no external JS/CSS libraries, no tracking, no cookies, forms must not send data anywhere (use a mailto: link instead), use placeholder contact data (e.g. info@example.com) unless the user gave real ones. Output ONLY the HTML document, starting with <!DOCTYPE html> and ending with </html>.";

        // ziel = vollständiger Pfad der zu speichernden .html-Datei
        public static string Bauen(string beschreibung, string vaultDir, Dictionary<string, object> cfg, string ziel, out string err)
        {
            // html stays null until a reply passes Html, and each later step checks it, so the
            // first accepted answer wins and fehler only gathers messages from attempts that
            // actually ran.
            err = ""; List<string> fehler = new List<string>(); string html = null;

            // 0) Claude-Abo zuerst, falls angemeldet
            if (html == null && SpiritClaudeAbo.Angemeldet(vaultDir) && SpiritClaudeAbo.Exe(vaultDir) != null)
            {
                // Runs only when the subscription is signed in and its executable is found; its
                // raw output must still pass Html like every other reply.
                string aberr; string roh = SpiritClaudeAbo.Run(vaultDir, Auftrag, new List<string[]> { new string[] { "user", beschreibung } }, out aberr);
                html = Html(roh); if (html == null) fehler.Add("Claude (Abo): " + aberr);
            }
            // 1) Anthropic-API
            string akey = BrainLibrary.KeyFor(cfg, "anthropic");
            // An empty key skips this backend; it is tried only when the subscription step
            // produced no page.
            if (html == null && akey.Length > 0)
            {
                string aerr;
                string roh = BrainRouter.Call("anthropic", akey, "claude-sonnet-5-5", Auftrag, new List<string[]> { new string[] { "user", beschreibung } }, out aerr);
                html = Html(roh); if (html == null) fehler.Add("Claude: " + aerr);
            }
            // 2) Groq (Llama 3.3 70B, dann GPT-OSS 120B), 3) OpenRouter Gratis
            string[][] plan = new string[][] {
                new string[] { "groq", "https://api.groq.com/openai/v1/chat/completions", "llama-3.3-70b-versatile", "7000" },
                new string[] { "groq", "https://api.groq.com/openai/v1/chat/completions", "openai/gpt-oss-120b", "7000" },
                new string[] { "openrouter", "https://openrouter.ai/api/v1/chat/completions", "nvidia/nemotron-3-ultra-550b-a55b:free", "12000" }
            };
            // Each row holds provider, endpoint, model and max_tokens as text; rows run in order,
            // and a row whose provider has no key is skipped.
            foreach (string[] pl in plan)
            {
                if (html != null) break;
                string key = BrainLibrary.KeyFor(cfg, pl[0]); if (key.Length == 0) continue;
                Dictionary<string, string> hd = new Dictionary<string, string> { { "Authorization", "Bearer " + key } };
                // Only the openrouter row sends this extra header.
                if (pl[0] == "openrouter") hd["X-Title"] = "Spirit Core Engine";
                // OpenAI-style chat body with the system prompt, the request and temperature 0.7;
                // max_tokens is parsed from the row, so "12000" becomes 12000.
                Dictionary<string, object> body = new Dictionary<string, object> {
                    { "model", pl[2] }, { "max_tokens", int.Parse(pl[3]) }, { "temperature", 0.7 },
                    { "messages", new object[] { new Dictionary<string, object> { { "role", "system" }, { "content", Auftrag } }, new Dictionary<string, object> { { "role", "user" }, { "content", beschreibung } } } } };
                string berr; string roh = BrainRouter.Http(pl[1], hd, body, out berr);
                string txt = null;
                // A missing or malformed reply makes parsing fail silently and leaves txt null,
                // which Html rejects, so the loop moves on to the next row.
                try {
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 33554432 };
                    // A null response becomes "{}", which has no choices and so yields no text.
                    Dictionary<string, object> dv = ser.Deserialize<Dictionary<string, object>>(roh ?? "{}");
                    ArrayList ch = dv.ContainsKey("choices") ? dv["choices"] as ArrayList : null;
                    // Only the content of the first choice's message is used.
                    if (ch != null && ch.Count > 0) { Dictionary<string, object> erg = (ch[0] as Dictionary<string, object>)["message"] as Dictionary<string, object>; txt = BrainRouter.S(erg, "content"); }
                } catch { }
                // berr can be null when the request worked but no page could be extracted, hence
                // the fallback text.
                html = Html(txt); if (html == null) fehler.Add(pl[0] + ": " + (berr ?? "keine Webseite erhalten"));
            }

            // Every attempt failed: the caller gets null and a bilingual message followed by all
            // collected errors joined with " | ".
            if (html == null) { err = Lang.T("No brain could build the website right now. ", "Gerade konnte kein Gehirn die Webseite bauen. ") + string.Join(" | ", fehler.ToArray()); return null; }
            // Externe Skripte per Fernlink entfernen
            html = Regex.Replace(html, "<script[^>]+src\\s*=\\s*[\"']https?://[^>]*>\\s*</script>", "", RegexOptions.IgnoreCase);
            // Writes UTF-8 without a byte order mark and overwrites any existing file at the
            // target path.
            File.WriteAllText(ziel, html, new UTF8Encoding(false));
            // Echte Fotos im Hintergrund nachliefern, wenn die Seite data-spirit-bild-Plätze hat
            if (Regex.IsMatch(html, "data-spirit-bild=")) { string dz = ziel; new Thread(delegate() { try { FotosEinsetzen(dz, vaultDir, cfg); } catch { } }) { IsBackground = true }.Start(); }
            // The path returns at once; photos, if any placeholder exists, are added later by a
            // background thread that uses its own copy of the path and swallows all errors.
            return ziel;
        }

        // Sucht data-spirit-bild-Platzhalter, erzeugt pro Platzhalter ein echtes Foto (lokal bevorzugt, sonst Pollinations)
        // und baut es verkleinert als data:-URI (JPEG) direkt in den Platzhalter ein
        static void FotosEinsetzen(string datei, string vaultDir, Dictionary<string, object> cfg)
        {
            // Prefers the local1 generator only when its engine is local_sdxl; otherwise it falls
            // back to pollinations, and with no generator nothing happens.
            Generator g = Creator.Find(cfg, "local1"); bool lokal = g != null && g.Engine == "local_sdxl";
            if (!lokal) g = Creator.Find(cfg, "pollinations"); if (g == null) return;
            string html = File.ReadAllText(datei, Encoding.UTF8);
            // Captures double-quoted descriptions of 3 to 300 characters; placeholders outside
            // that range never match and stay empty.
            MatchCollection plätze = Regex.Matches(html, "<img[^>]*data-spirit-bild=\"([^\"]{3,300})\"[^>]*>", RegexOptions.IgnoreCase);
            int fertig = 0;
            // Generated image files are moved into a _bilder folder next to the page.
            string bdir = Path.Combine(Path.GetDirectoryName(datei), "_bilder"); Directory.CreateDirectory(bdir);
            foreach (Match pl in plätze)
            {
                // At most three photos are embedded; failed generations do not count, so later
                // placeholders can take their place.
                if (fertig >= 3) break;
                // Before every remote generation after the first, waits 47 seconds.
                if (fertig > 0 && !lokal) System.Threading.Thread.Sleep(47000);   // kostenloses Pollinations ~1 pro 47s
                // The placeholder description gets a fixed photography-style suffix appended
                // before generation.
                string err; string bild = Creator.Generate(g, pl.Groups[1].Value + ", professional photography, natural light, high detail", true, vaultDir, cfg, null, delegate() { return false; }, out err);
                // A failed generation skips this placeholder without counting it.
                if (bild == null || !File.Exists(bild)) continue;
                string b64 = AlsJpeg(bild);
                // Moving happens after AlsJpeg because the encoder reads the file from its
                // original path; a companion .txt file is moved too, and move errors are ignored.
                try { File.Move(bild, Path.Combine(bdir, Path.GetFileName(bild))); string it = Path.ChangeExtension(bild, ".txt"); if (File.Exists(it)) File.Move(it, Path.Combine(bdir, Path.GetFileName(it))); } catch { }
                if (b64 == null) continue;
                // Inserting at index 4 places src right after "<img", so <img class="spirit-bild"
                // ...> becomes <img src="data:image/jpeg;base64,..." class="spirit-bild" ...>.
                string original = pl.Value; string mit = original.Insert(4, " src=\"data:image/jpeg;base64," + b64 + "\"");
                // The file is re-read for each photo so earlier inserted photos are kept, and
                // every occurrence of the exact tag text is replaced.
                html = File.ReadAllText(datei, Encoding.UTF8).Replace(original, mit);
                // The page is overwritten from a fully written temporary file, which is then
                // deleted.
                File.WriteAllText(datei + ".tmp", html, new UTF8Encoding(false)); File.Copy(datei + ".tmp", datei, true); File.Delete(datei + ".tmp");
                fertig++;
            }
            // Notifies only when at least one photo was embedded; notification errors are ignored.
            if (fertig > 0) { try { MobileServer.Notify(vaultDir, Lang.T("🌐 Website", "🌐 Webseite"), Lang.T(fertig + " photos are now in your website (Gallery).", fertig + " Fotos sind jetzt in deiner Webseite (Galerie)."), "info"); } catch { } }
        }

        // Bild auf ≤1280px skalieren + als JPEG (Q80) → Base64
        static string AlsJpeg(string f)
        {
            try {
                using (Image img = Image.FromFile(f))
                {
                    // Width is capped at 1280 and height keeps the aspect ratio: 2048x1152 becomes
                    // 1280 and round(1152*0.625) = 720, while narrower images keep their size.
                    int neu = Math.Min(1280, img.Width), hoch = (int)Math.Round(img.Height * ((double)neu / img.Width));
                    using (Bitmap bmp = new Bitmap(neu, hoch))
                    {
                        using (Graphics gg = Graphics.FromImage(bmp)) { gg.InterpolationMode = InterpolationMode.HighQualityBicubic; gg.DrawImage(img, 0, 0, neu, hoch); }
                        // If several encoders report image/jpeg, the last one found is used.
                        ImageCodecInfo jpegCodec = null; foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") jpegCodec = c;
                        EncoderParameters ep = new EncoderParameters(1); ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                        // Any failure while loading, scaling or encoding ends in the catch and
                        // returns null, and the caller then skips that placeholder.
                        using (MemoryStream ms = new MemoryStream()) { bmp.Save(ms, jpegCodec, ep); return Convert.ToBase64String(ms.ToArray()); }
                    }
                }
            } catch { return null; }
        }

        static string Html(string roh)
        {
            if (string.IsNullOrEmpty(roh)) return null;
            // The start is the first <!DOCTYPE, or else the first <html, and the end is the last
            // </html>, so prose around the document is dropped.
            int a = roh.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase); if (a < 0) a = roh.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            int e = roh.LastIndexOf("</html>", StringComparison.OrdinalIgnoreCase);
            if (a < 0 || e < a) return null;
            // Adding 7 keeps the closing tag: with a = 10 and e = 5000 the result is 4997
            // characters ending in </html>.
            string h = roh.Substring(a, e - a + 7);
            if (h.Length <= 800) return null;   // zu kurz = bestimmt keine ganze Seite
            return h;
        }
    }
}
