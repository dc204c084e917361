/*
 * Turns a text prompt into an image, a short video or a web page, and stores the result as a file
 * under the vault's creation folders. Available builds the generator list from the local GPU
 * pipeline and the configured keys, and Find resolves an id or a kind to one entry. Generate then
 * dispatches on the entry's Engine to a per-engine method that returns the saved path, or null
 * with an error text. The cloud video engines submit a job and poll it until it is done, cancelled
 * or timed out. Execute is the chat-tool entry point: paid generators wait on a background thread
 * for the user's Yes, videos run in the background, and finished files are announced through the
 * Created event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// Spirit-Creations: an image, a short video or a website. Works without a key where
    ///   possible (local_sdxl on the user's own GPU;
    ///   pollinations = one click, no key, internet only), otherwise the user's own
    ///   Google (Gemini/Veo) or OpenAI (gpt-image-1/Sora) key. Videos are polled until they are ready.
    public static class Creator
    {
        /// <summary>
        /// Each inner array is a tool name followed by its description; McpDef reads the first
        /// pair, and Execute only answers to that name.
        /// </summary>
        public static readonly string[][] ToolList = new string[][] {
            new string[] { "spirit_create", "Creates an image or a short video from a prompt and saves it in the user's gallery (Spirit > Create). kind = image | video; optional generator id; wide = true for 16:9. Images take seconds to a minute; videos run in the background (YELLOW)." }
        };

        /// <summary>
        /// Available offers the local generators only when this pipeline folder has an
        /// image_generators subfolder and the Python interpreter below exists.
        /// </summary>
        public static string TrailerDir { get { return SpiritPaths.P(@"pipelines\01_Trailer_Master_Pipeline"); } }
        /// <summary>
        /// Interpreter that LocalSdxl launches; its presence is the second condition for listing
        /// the local generators.
        /// </summary>
        public static string NexusPy { get { return SpiritPaths.P(@"venv\Scripts\python.exe"); } }

        /// <summary>
        /// Maps a kind to a subfolder of 07_Creations: "video", "audio" and "web" get their own
        /// folders, and every other value, including "image", lands in Images. The folder is
        /// created on every call, so callers can write into the returned path directly.
        /// </summary>
        public static string Dir(string vaultDir, string kind)
        {
            string d = Path.Combine(Path.Combine(vaultDir, "07_Creations"), kind == "video" ? "Videos" : kind == "audio" ? "Audio" : kind == "web" ? "Webseiten" : "Images");
            Directory.CreateDirectory(d); return d;
        }

        /// <summary>
        /// Config lookup that yields a trimmed string, or an empty one when the dictionary is null
        /// or the key is absent or null, so callers only need a Length check.
        /// </summary>
        static string C(Dictionary<string, object> cfg, string k) { return cfg == null || !cfg.ContainsKey(k) || cfg[k] == null ? "" : cfg[k].ToString().Trim(); }
        /// <summary>
        /// A dedicated create_google_key wins; the chat key is reused only when that key is empty
        /// and the chat provider is gemini. An empty result means no Google engine can run.
        /// </summary>
        public static string GoogleKey(Dictionary<string, object> cfg)
        {
            string k = C(cfg, "create_google_key");
            if (k.Length == 0 && BrainRouter.Provider(cfg) == "gemini") { k = BrainRouter.Key(cfg); }
            return k;
        }
        /// <summary>
        /// Same rule as GoogleKey: create_openai_key first, otherwise the chat key when the chat
        /// provider is openai.
        /// </summary>
        public static string OpenAiKey(Dictionary<string, object> cfg)
        {
            string k = C(cfg, "create_openai_key");
            if (k.Length == 0 && BrainRouter.Provider(cfg) == "openai") { k = BrainRouter.Key(cfg); }
            return k;
        }

        /// <summary>
        /// Builds a fresh list on every call. Paid cloud entries are listed even without a key,
        /// with a "needs key" suffix on the name; Find skips them when it picks automatically.
        /// </summary>
        public static List<Generator> Available(Dictionary<string, object> cfg)
        {
            List<Generator> r = new List<Generator>();
            // These flags only choose the name suffix; key checks for running happen in Find and
            // in each engine method.
            bool g = GoogleKey(cfg).Length > 0, o = OpenAiKey(cfg).Length > 0;
            // Free on the user's own GPU: the pipeline's 7 SDXL methods.
            if (Directory.Exists(Path.Combine(TrailerDir, "image_generators")) && File.Exists(NexusPy))
            {
                // Index 0 is an empty placeholder, so names[i] lines up with the method number i
                // that is passed to the pipeline.
                string[] names = new string[] { "", "SDXL Turbo (fast preview)", "SDXL Base HQ", "FreeU Cinema",
                    "HiRes Refiner (macro)", "Fooocus SDE (dark/night)", "RealVis XL (photo)", "NextGen Cinema (favorite)" };
                // Counting down puts local7 first, which makes it the automatic image choice in
                // Find whenever the local pipeline is present.
                for (int i = 7; i >= 1; i--)
                {
                    // Param carries the method number as text; LocalSdxl passes it on to the
                    // Python dispatcher as sys.argv[1].
                    r.Add(new Generator { Id = "local" + i, Name = Lang.T("Image · my GPU · ", "Bild · meine Grafikkarte · ") + i + " " + names[i],
                        Kind = "image", Engine = "local_sdxl", Param = i.ToString(),
                        Note = Lang.T("Free, on your graphics card. The first run loads the model and takes longer.", "Kostenlos, auf deiner Grafikkarte. Der erste Lauf lädt das Modell und dauert länger.") });
                }
            }
            // Needs neither the local pipeline nor a key, so Find falls back to it for images when
            // the GPU entries are absent.
            r.Add(new Generator { Id = "pollinations", Name = Lang.T("Image · free (Pollinations)", "Bild · kostenlos (Pollinations)"), Kind = "image", Engine = "pollinations",
                Note = Lang.T("Free, no key. Your prompt is sent to pollinations.ai.", "Kostenlos, ohne Schlüssel. Dein Prompt wird an pollinations.ai geschickt.") });
            // Paid = true routes this generator through the Yes/No confirmation in Execute.
            r.Add(new Generator { Id = "gemini_image", Name = Lang.T("Image · Google Gemini", "Bild · Google Gemini") + (g ? "" : Lang.T("  (needs Google key)", "  (braucht Google-Schlüssel)")), Kind = "image", Engine = "gemini_image", Paid = true,
                Note = Lang.T("Google 'Nano Banana' image model with your Google key - PAID: about 4-12 cents per image from your Google credit.", "Googles Bildmodell ('Nano Banana') mit deinem Google-Schlüssel - KOSTET GELD: etwa 4-12 Cent pro Bild von deinem Google-Guthaben.") });
            r.Add(new Generator { Id = "openai_image", Name = Lang.T("Image · OpenAI", "Bild · OpenAI") + (o ? "" : Lang.T("  (needs OpenAI key)", "  (braucht OpenAI-Schlüssel)")), Kind = "image", Engine = "openai_image", Paid = true,
                Note = Lang.T("OpenAI image model with your OpenAI key - PAID: about 4-20 cents per image.", "OpenAI-Bildmodell mit deinem OpenAI-Schlüssel - KOSTET GELD: etwa 4-20 Cent pro Bild.") });
            r.Add(new Generator { Id = "veo", Name = Lang.T("Video · Google Veo", "Video · Google Veo") + (g ? "" : Lang.T("  (needs Google key)", "  (braucht Google-Schlüssel)")), Kind = "video", Engine = "veo", Paid = true,
                Note = Lang.T("Short video (about 8 s) with your Google key - PAID: about 1-3 EUR per video, takes 1-5 minutes.", "Kurzes Video (ca. 8 s) mit deinem Google-Schlüssel - KOSTET GELD: etwa 1-3 € pro Video, dauert 1-5 Minuten.") });
            r.Add(new Generator { Id = "sora", Name = Lang.T("Video · OpenAI Sora", "Video · OpenAI Sora") + (o ? "" : Lang.T("  (needs OpenAI key)", "  (braucht OpenAI-Schlüssel)")), Kind = "video", Engine = "sora", Paid = true,
                Note = Lang.T("Short video with your OpenAI key - PAID: about 1-4 EUR per video, takes a few minutes.", "Kurzes Video mit deinem OpenAI-Schlüssel - KOSTET GELD: etwa 1-4 € pro Video, dauert ein paar Minuten.") });
            // Website: works without any key.
            r.Add(new Generator { Id = "webseite", Name = Lang.T("Website · Spirit builds it", "Webseite · Spirit baut sie"), Kind = "web", Engine = "webseite",
                Note = Lang.T("Describe your website (e.g. 'Website for my café on Koh Chang with menu and opening hours') - Spirit builds a complete, modern page. Takes about 1 minute.", "Beschreibe deine Webseite (z. B. „Webseite für mein Café auf Ko Chang mit Speisekarte und Öffnungszeiten“) – Spirit baut eine komplette, moderne Seite. Dauert etwa 1 Minute.") });
            return r;
        }

        /// <summary>
        /// Resolves in three passes: an exact Id match; then the aliases "web", "webseite" and
        /// "website" mapped to the website generator; then an automatic pick by kind. In the last
        /// pass any value other than "video" counts as image, so "audio" picks an image generator.
        /// Returns null only when no generator of that kind is usable.
        /// </summary>
        public static Generator Find(Dictionary<string, object> cfg, string idOrKind)
        {
            List<Generator> all = Available(cfg);
            // An exact Id match is returned even when its key is missing; the engine method then
            // reports the missing key in err.
            foreach (Generator g in all) { if (g.Id == idOrKind) { return g; } }
            if (idOrKind == "web" || idOrKind == "webseite" || idOrKind == "website") { idOrKind = "webseite"; }
            foreach (Generator g in all) { if (g.Id == idOrKind) { return g; } }
            string kind = idOrKind == "video" ? "video" : "image";
            // Automatic pick: the first usable generator of that kind, in list order.
            foreach (Generator g in all)
            {
                if (g.Kind != kind) { continue; }
                // Cloud entries whose key is empty are skipped. For example, with only an OpenAI
                // key set, "video" skips veo and returns sora.
                if (g.Engine == "gemini_image" && GoogleKey(cfg).Length == 0) { continue; }
                if ((g.Engine == "openai_image" || g.Engine == "sora") && OpenAiKey(cfg).Length == 0) { continue; }
                if (g.Engine == "veo" && GoogleKey(cfg).Length == 0) { continue; }
                return g;
            }
            // Reached for "video" when neither key is set, since only key-based engines make
            // video.
            return null;
        }

        /// <summary>
        /// The file name is a timestamp to the second plus a slug from the shortened prompt.
        /// Example: "A Red Fox!" becomes "a_red_fox": it is lowercased, each run of characters
        /// outside a-z, digits and äöüß collapses to one underscore, and edge underscores are
        /// trimmed. A prompt made only of symbols uses the kind as its slug.
        /// </summary>
        static string NewFile(string vaultDir, string kind, string prompt, string ext)
        {
            string slug = Regex.Replace(ChatStore.Short(prompt, 40).ToLowerInvariant(), "[^a-z0-9äöüß]+", "_").Trim('_');
            if (slug.Length == 0) { slug = kind; }
            return Path.Combine(Dir(vaultDir, kind), DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + slug + ext);
        }
        /// <summary>
        /// Writes a .txt beside the creation with the prompt, the generator name and the time;
        /// Gallery skips .txt files, so the note never shows as an item. Write failures are
        /// ignored, so a missing note never fails a finished creation.
        /// </summary>
        static void Sidecar(string file, Generator g, string prompt)
        {
            try { File.WriteAllText(Path.ChangeExtension(file, ".txt"), "Prompt: " + prompt + "\r\nGenerator: " + g.Name + "\r\nTime: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n", CoreGuard.Utf8NoBom); }
            catch { }
        }

        /// Synchronous generation. Returns path or null.
        public static string Generate(Generator g, string prompt, bool wide, string vaultDir,
                                      Dictionary<string, object> cfg, Action<string> progress, Func<bool> cancelled, out string err)
        {
            // Each engine method returns the saved path or null and fills err itself. Exceptions
            // that an engine does not catch (file writes, base64 decoding, downloads after
            // polling) are turned into err here, so Generate does not throw.
            err = "";
            // ORs TLS 1.2 into the process-wide protocol set before any HTTPS call, keeping the
            // protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                string file;
                // The website engine gets its target path computed here by NewFile and writes the
                // page itself.
                if (g.Engine == "pollinations") { file = Pollinations(prompt, wide, vaultDir, out err); }
                else if (g.Engine == "local_sdxl") { file = LocalSdxl(g.Param, prompt, wide, vaultDir, progress, out err); }
                else if (g.Engine == "gemini_image") { file = GeminiImage(prompt, wide, vaultDir, cfg, out err); }
                else if (g.Engine == "openai_image") { file = OpenAiImage(prompt, wide, vaultDir, cfg, out err); }
                else if (g.Engine == "veo") { file = Veo(prompt, wide, vaultDir, cfg, progress, cancelled, out err); }
                else if (g.Engine == "sora") { file = Sora(prompt, wide, vaultDir, cfg, progress, cancelled, out err); }
                else if (g.Engine == "webseite") { file = SpiritWebseite.Bauen(prompt, vaultDir, cfg, NewFile(vaultDir, "web", prompt, ".html"), out err); }
                else { file = null; }
                // The sidecar note and the audit entry are written only on success.
                if (file != null) { Sidecar(file, g, prompt); CoreGuard.AuditLog(vaultDir, "GELB", "spirit_create", g.Id + " -> " + Path.GetFileName(file)); }
                return file;
            }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>
        /// Appends up to 300 characters of the error response body to the exception message, so the
        /// server's error text reaches the user. A failure while reading the body leaves just the
        /// message.
        /// </summary>
        static string ReadErr(WebException wex)
        {
            string msg = wex.Message;
            try { if (wex.Response != null) { using (StreamReader r = new StreamReader(wex.Response.GetResponseStream())) { msg += " " + ChatStore.Short(r.ReadToEnd(), 300); } } }
            catch { }
            return msg;
        }

        /// <summary>
        /// Serializes body to UTF-8 JSON, POSTs it with the given headers, and deserializes the
        /// reply into nested dictionaries. JSON arrays come back as ArrayList, which is why callers
        /// cast to ArrayList. The timeout, in milliseconds, covers both the request and stream
        /// reads. A non-success status throws WebException, which callers turn into err through
        /// ReadErr.
        /// </summary>
        static Dictionary<string, object> PostJson(string url, Dictionary<string, string> headers, object body, int timeout)
        {
            // The raised JSON length limit lets large replies with inline base64 images
            // deserialize; the default limit is far smaller.
            JavaScriptSerializer ser = new JavaScriptSerializer(); ser.MaxJsonLength = 268435456;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = timeout; req.ReadWriteTimeout = timeout;
            req.UserAgent = "SpiritCoreEngine/2.10";
            foreach (KeyValuePair<string, string> kv in headers) { req.Headers[kv.Key] = kv.Value; }
            byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(body));
            using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            { return ser.Deserialize<Dictionary<string, object>>(r.ReadToEnd()); }
        }
        /// <summary>
        /// Polling read with a fixed 60-second timeout; the reply has the same dictionary and
        /// ArrayList shape as in PostJson.
        /// </summary>
        static Dictionary<string, object> GetJson(string url, Dictionary<string, string> headers)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer(); ser.MaxJsonLength = 67108864;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url); req.Timeout = 60000;
            req.UserAgent = "SpiritCoreEngine/2.10";
            foreach (KeyValuePair<string, string> kv in headers) { req.Headers[kv.Key] = kv.Value; }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            { return ser.Deserialize<Dictionary<string, object>>(r.ReadToEnd()); }
        }
        /// <summary>
        /// Streams the response straight into the file, following redirects, with a five-minute
        /// timeout. The headers let Veo and Sora send their key to protected download URLs.
        /// </summary>
        static void Download(string url, Dictionary<string, string> headers, string file)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url); req.Timeout = 300000; req.ReadWriteTimeout = 300000;
            req.UserAgent = "SpiritCoreEngine/2.10"; req.AllowAutoRedirect = true;
            foreach (KeyValuePair<string, string> kv in headers) { req.Headers[kv.Key] = kv.Value; }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = File.Create(file)) { s.CopyTo(fs); }
        }

        /// <summary>
        /// Uses no key and no JSON: the whole prompt goes, escaped, into the URL path, and the
        /// reply body is the image itself.
        /// </summary>
        static string Pollinations(string prompt, bool wide, string vaultDir, out string err)
        {
            err = "";
            string file = NewFile(vaultDir, "image", prompt, ".jpg");
            // Wide is 1344x768, otherwise 1024x1024. A random seed from 1 to 999998 makes the same
            // prompt give a new image each time.
            string url = "https://image.pollinations.ai/prompt/" + Uri.EscapeDataString(prompt)
                         + "?width=" + (wide ? 1344 : 1024) + "&height=" + (wide ? 768 : 1024) + "&nologo=true&seed=" + new Random().Next(1, 999999);
            try { Download(url, new Dictionary<string, string>(), file); }
            catch (WebException wex) { err = ReadErr(wex); return null; }
            // A reply under 2000 bytes is treated as no image rather than returned as a creation.
            if (new FileInfo(file).Length < 2000) { err = "empty image"; return null; }
            return file;
        }

        /// <summary>
        /// Runs the pipeline's dispatcher in a child Python process through -c. The script receives
        /// the method, prompt, output path, width and height as sys.argv[1..5], plus a fixed
        /// negative prompt. Success is judged only by whether the output file exists afterwards,
        /// not by the exit code.
        /// </summary>
        static string LocalSdxl(string method, string prompt, bool wide, string vaultDir, Action<string> progress, out string err)
        {
            err = "";
            string file = NewFile(vaultDir, "image", prompt, ".png");
            string code = "import sys; sys.path.insert(0, r'" + TrailerDir + "'); "
                + "from image_generators import dispatch_image_generation as d; "
                + "d(sys.argv[1], sys.argv[2], 'blurry, low quality, watermark, text', sys.argv[3], int(sys.argv[4]), int(sys.argv[5]))";
            // Trailing backslashes are doubled so they cannot escape the closing quote.
            string promptArg = Regex.Replace(prompt.Replace("\"", "'"), @"(\\+)$", "$1$1");
            ProcessStartInfo psi = new ProcessStartInfo(NexusPy);
            // Double quotes in the prompt were turned into single quotes, so the prompt cannot end
            // its quoted argument. The -u flag makes Python flush each line, so progress arrives
            // as it is printed.
            psi.Arguments = "-u -c \"" + code + "\" " + method + " \"" + promptArg + "\" \"" + file + "\" " + (wide ? "1344 768" : "1024 1024");
            psi.WorkingDirectory = TrailerDir; psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            // Forces UTF-8 on the child's streams, so non-ASCII prompt text and log lines can be
            // encoded.
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            StringBuilder log = new StringBuilder();
            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                // One handler serves both stdout and stderr. Every line goes into log, and each
                // non-blank line, shortened to 90 characters, goes to progress. Handlers run on
                // pool threads while this method waits.
                DataReceivedEventHandler h = (s, e) =>
                {
                    if (e.Data != null) { log.AppendLine(e.Data); if (progress != null && e.Data.Trim().Length > 0) { progress(ChatStore.Short(e.Data, 90)); } }
                };
                proc.OutputDataReceived += h; proc.ErrorDataReceived += h;
                proc.Start(); proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
                // The child gets 30 minutes; after that it is killed and the call fails with
                // "timeout".
                if (!proc.WaitForExit(1800000)) { try { proc.Kill(); } catch { } err = "timeout"; return null; }
                // The parameterless WaitForExit also waits until the asynchronous readers have
                // delivered their last lines, so log is complete before it is read below.
                proc.WaitForExit();
            }
            // The error text is the last 600 characters of the log, shortened to 400, so it shows
            // the most recent output.
            if (!File.Exists(file)) { string o = log.ToString(); err = ChatStore.Short(o.Length > 600 ? o.Substring(o.Length - 600) : o, 400); return null; }
            return file;
        }

        /// <summary>
        /// Sends one text part and asks for an image-only response; wide maps to 16:9, otherwise
        /// 1:1. The model can be overridden by create_gemini_image_model.
        /// </summary>
        static string GeminiImage(string prompt, bool wide, string vaultDir, Dictionary<string, object> cfg, out string err)
        {
            err = "";
            string key = GoogleKey(cfg);
            if (key.Length == 0) { err = Lang.T("No Google key - click 'Keys' on the Create page.", "Kein Google-Schlüssel - auf der Seite Erstellen auf 'Schlüssel' klicken."); return null; }
            string model = C(cfg, "create_gemini_image_model"); if (model.Length == 0) { model = "gemini-2.5-flash-image"; }
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "contents", new object[] { new Dictionary<string, object> { { "parts", new object[] { new Dictionary<string, object> { { "text", prompt } } } } } } },
                { "generationConfig", new Dictionary<string, object> { { "responseModalities", new string[] { "IMAGE" } }, { "imageConfig", new Dictionary<string, object> { { "aspectRatio", wide ? "16:9" : "1:1" } } } } }
            };
            Dictionary<string, object> resp;
            try { resp = PostJson("https://generativelanguage.googleapis.com/v1beta/models/" + model + ":generateContent",
                      new Dictionary<string, string> { { "x-goog-api-key", key } }, body, 180000); }
            catch (WebException wex) { err = ReadErr(wex); return null; }
            // Walks candidates, then content.parts, and saves the first part that has inline data,
            // accepting both the camelCase and snake_case key spellings. Text-only parts are
            // skipped.
            ArrayList cands = resp.ContainsKey("candidates") ? resp["candidates"] as ArrayList : null;
            if (cands != null)
            {
                foreach (object c0 in cands)
                {
                    Dictionary<string, object> cand = c0 as Dictionary<string, object>;
                    Dictionary<string, object> content = cand != null && cand.ContainsKey("content") ? cand["content"] as Dictionary<string, object> : null;
                    ArrayList parts = content != null && content.ContainsKey("parts") ? content["parts"] as ArrayList : null;
                    if (parts == null) { continue; }
                    foreach (object p in parts)
                    {
                        Dictionary<string, object> part = p as Dictionary<string, object>;
                        Dictionary<string, object> inl = part == null ? null : (part.ContainsKey("inlineData") ? part["inlineData"] as Dictionary<string, object> : (part.ContainsKey("inline_data") ? part["inline_data"] as Dictionary<string, object> : null));
                        if (inl != null && inl.ContainsKey("data"))
                        {
                            string mime = inl.ContainsKey("mimeType") ? Convert.ToString(inl["mimeType"]) : "image/png";
                            // A MIME type containing "jpeg" gives .jpg; anything else, including a
                            // missing type, gives .png.
                            string file = NewFile(vaultDir, "image", prompt, mime.Contains("jpeg") ? ".jpg" : ".png");
                            File.WriteAllBytes(file, Convert.FromBase64String(Convert.ToString(inl["data"])));
                            return file;
                        }
                    }
                }
            }
            // Reached when no candidate carried inline image data.
            err = Lang.T("Google returned no image (maybe blocked by its safety filter).", "Google hat kein Bild geliefert (evtl. vom Sicherheitsfilter blockiert).");
            return null;
        }

        /// <summary>
        /// Requests one image; wide maps to 1536x1024, otherwise 1024x1024. The model can be
        /// overridden by create_openai_image_model.
        /// </summary>
        static string OpenAiImage(string prompt, bool wide, string vaultDir, Dictionary<string, object> cfg, out string err)
        {
            err = "";
            string key = OpenAiKey(cfg);
            if (key.Length == 0) { err = Lang.T("No OpenAI key - click 'Keys' on the Create page.", "Kein OpenAI-Schlüssel - auf der Seite Erstellen auf 'Schlüssel' klicken."); return null; }
            string model = C(cfg, "create_openai_image_model"); if (model.Length == 0) { model = "gpt-image-1"; }
            Dictionary<string, object> resp;
            try { resp = PostJson("https://api.openai.com/v1/images/generations",
                      new Dictionary<string, string> { { "Authorization", "Bearer " + key } },
                      new Dictionary<string, object> { { "model", model }, { "prompt", prompt }, { "size", wide ? "1536x1024" : "1024x1024" }, { "n", 1 } }, 240000); }
            catch (WebException wex) { err = ReadErr(wex); return null; }
            ArrayList data = resp.ContainsKey("data") ? resp["data"] as ArrayList : null;
            Dictionary<string, object> item = data != null && data.Count > 0 ? data[0] as Dictionary<string, object> : null;
            if (item == null) { err = "no image"; return null; }
            string file = NewFile(vaultDir, "image", prompt, ".png");
            // Base64 data in the reply is preferred; otherwise the image is fetched from the
            // returned url.
            if (item.ContainsKey("b64_json") && item["b64_json"] != null) { File.WriteAllBytes(file, Convert.FromBase64String(item["b64_json"].ToString())); }
            else if (item.ContainsKey("url")) { Download(item["url"].ToString(), new Dictionary<string, string>(), file); }
            // Checks for the file, because the item may carry neither field.
            return File.Exists(file) ? file : null;
        }

        /// <summary>
        /// Starts a long-running job and polls the returned operation name every 10 seconds for up
        /// to 12 minutes. Wide maps to 16:9, otherwise portrait 9:16. The model can be overridden
        /// by create_veo_model.
        /// </summary>
        static string Veo(string prompt, bool wide, string vaultDir, Dictionary<string, object> cfg, Action<string> progress, Func<bool> cancelled, out string err)
        {
            err = "";
            string key = GoogleKey(cfg);
            if (key.Length == 0) { err = Lang.T("No Google key - click 'Keys' on the Create page.", "Kein Google-Schlüssel - auf der Seite Erstellen auf 'Schlüssel' klicken."); return null; }
            string model = C(cfg, "create_veo_model"); if (model.Length == 0) { model = "veo-3.0-fast-generate-001"; }
            Dictionary<string, string> h = new Dictionary<string, string> { { "x-goog-api-key", key } };
            Dictionary<string, object> op;
            try { op = PostJson("https://generativelanguage.googleapis.com/v1beta/models/" + model + ":predictLongRunning", h,
                      new Dictionary<string, object> {
                          { "instances", new object[] { new Dictionary<string, object> { { "prompt", prompt } } } },
                          { "parameters", new Dictionary<string, object> { { "aspectRatio", wide ? "16:9" : "9:16" } } }
                      }, 120000); }
            catch (WebException wex) { err = ReadErr(wex); return null; }
            string name = op.ContainsKey("name") ? op["name"].ToString() : "";
            // Without an operation name there is nothing to poll.
            if (name.Length == 0) { err = "no operation"; return null; }
            DateTime deadline = DateTime.Now.AddMinutes(12);
            while (DateTime.Now < deadline)
            {
                // Cancellation is checked before each 10-second sleep, so a cancel takes effect
                // within about one poll interval.
                if (cancelled != null && cancelled()) { err = Lang.T("cancelled", "abgebrochen"); return null; }
                Thread.Sleep(10000);
                if (progress != null) { progress(Lang.T("Google is rendering the video ...", "Google rendert das Video ...")); }
                Dictionary<string, object> r;
                try { r = GetJson("https://generativelanguage.googleapis.com/v1beta/" + name, h); }
                catch (WebException wex) { err = ReadErr(wex); return null; }
                // The job counts as finished only when done is true. An error object is then
                // returned as serialized JSON text; otherwise the first http URI anywhere in the
                // reply is downloaded with the same key header.
                if (r.ContainsKey("done") && Convert.ToBoolean(r["done"]))
                {
                    if (r.ContainsKey("error")) { err = new JavaScriptSerializer().Serialize(r["error"]); return null; }
                    string uri = FindUri(r);
                    if (uri == null) { err = Lang.T("Video blocked or empty (safety filter?).", "Video blockiert oder leer (Sicherheitsfilter?)."); return null; }
                    string file = NewFile(vaultDir, "video", prompt, ".mp4");
                    Download(uri, h, file);
                    return file;
                }
            }
            // Reached after 12 minutes without done; no cancel request is sent for the job.
            err = "timeout";
            return null;
        }

        /// <summary>
        /// Depth-first search through nested dictionaries and ArrayLists for the first "uri" value
        /// that starts with "http". A dictionary's own uri is checked before its children, and any
        /// other value yields null. For example, a uri under response, then a videos list, then its
        /// first entry, is found after descending through two dictionaries and one list.
        /// </summary>
        static string FindUri(object o)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d != null)
            {
                if (d.ContainsKey("uri") && d["uri"] != null && d["uri"].ToString().StartsWith("http")) { return d["uri"].ToString(); }
                foreach (object v in d.Values) { string f = FindUri(v); if (f != null) { return f; } }
            }
            ArrayList a = o as ArrayList;
            if (a != null) { foreach (object v in a) { string f = FindUri(v); if (f != null) { return f; } } }
            return null;
        }

        /// <summary>
        /// Creates an 8-second job, 1280x720 when wide and otherwise 720x1280, and polls the job id
        /// every 10 seconds for up to 15 minutes. The model can be overridden by create_sora_model.
        /// </summary>
        static string Sora(string prompt, bool wide, string vaultDir, Dictionary<string, object> cfg, Action<string> progress, Func<bool> cancelled, out string err)
        {
            err = "";
            string key = OpenAiKey(cfg);
            if (key.Length == 0) { err = Lang.T("No OpenAI key - click 'Keys' on the Create page.", "Kein OpenAI-Schlüssel - auf der Seite Erstellen auf 'Schlüssel' klicken."); return null; }
            string model = C(cfg, "create_sora_model"); if (model.Length == 0) { model = "sora-2"; }
            Dictionary<string, string> h = new Dictionary<string, string> { { "Authorization", "Bearer " + key } };
            Dictionary<string, object> job;
            try { job = PostJson("https://api.openai.com/v1/videos", h, new Dictionary<string, object> { { "model", model }, { "prompt", prompt }, { "size", wide ? "1280x720" : "720x1280" }, { "seconds", "8" } }, 120000); }
            catch (WebException wex) { err = ReadErr(wex); return null; }
            string id = job.ContainsKey("id") ? job["id"].ToString() : "";
            if (id.Length == 0) { err = "no job id"; return null; }
            DateTime deadline = DateTime.Now.AddMinutes(15);
            while (DateTime.Now < deadline)
            {
                if (cancelled != null && cancelled()) { err = Lang.T("cancelled", "abgebrochen"); return null; }
                Thread.Sleep(10000);
                Dictionary<string, object> st;
                try { st = GetJson("https://api.openai.com/v1/videos/" + id, h); }
                catch (WebException wex) { err = ReadErr(wex); return null; }
                string status = st.ContainsKey("status") ? st["status"].ToString() : "";
                // Progress shows the raw status, plus the percentage when the reply has one, e.g.
                // "Sora: in_progress 40%".
                if (progress != null) { progress("Sora: " + status + (st.ContainsKey("progress") ? " " + st["progress"] + "%" : "")); }
                // "failed" ends with the serialized error, or the text "failed". "completed"
                // downloads the content endpoint with the key header. Any other status keeps
                // polling.
                if (status == "failed") { err = st.ContainsKey("error") ? new JavaScriptSerializer().Serialize(st["error"]) : "failed"; return null; }
                if (status == "completed")
                {
                    string file = NewFile(vaultDir, "video", prompt, ".mp4");
                    Download("https://api.openai.com/v1/videos/" + id + "/content", h, file);
                    return file;
                }
            }
            err = "timeout";
            return null;
        }

        // ----------------- gallery -----------------
        public static List<string[]> Gallery(string vaultDir)
        {
            // Collects files from all four creation folders, skipping the .txt sidecars; Dir
            // creates any missing folder, and a folder that cannot be read is skipped.
            List<FileInfo> all = new List<FileInfo>();
            string[] kinds = new string[] { "image", "video", "audio", "web" };
            for (int k = 0; k < kinds.Length; k++)
            {
                string kind = kinds[k];
                try { foreach (string f in Directory.GetFiles(Dir(vaultDir, kind))) { string ext = Path.GetExtension(f).ToLowerInvariant(); if (ext != ".txt") { all.Add(new FileInfo(f)); } } }
                catch { }
            }
            // Sorts newest first by last write time.
            all.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
            List<string[]> r = new List<string[]>();
            foreach (FileInfo fi in all)
            {
                string ext = fi.Extension.ToLowerInvariant();
                // Each entry is { full path, kind }, with the kind taken from the extension: .mp4,
                // .mov and .webm are video; .wav, .mp3 and .ogg are audio; .html is web; anything
                // else is image.
                r.Add(new string[] { fi.FullName, ext == ".mp4" || ext == ".mov" || ext == ".webm" ? "video" : ext == ".wav" || ext == ".mp3" || ext == ".ogg" ? "audio" : ext == ".html" ? "web" : "image" });
            }
            return r;
        }

        // ----------------- chat tool -----------------
        public static Dictionary<string, object> Schema()
        {
            // JSON Schema for the tool's arguments: only prompt is required, and kind is limited
            // to image or video.
            Dictionary<string, object> props = new Dictionary<string, object>();
            props["prompt"] = new Dictionary<string, object> { { "type", "string" }, { "description", "What to create - detailed, in English works best" } };
            props["kind"] = new Dictionary<string, object> { { "type", "string" }, { "enum", new string[] { "image", "video" } } };
            // Lists ids that Find matches exactly; any other value goes through Find's alias and
            // kind passes.
            props["generator"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Optional: local7, local1..6, pollinations, gemini_image, openai_image, veo, sora" } };
            props["wide"] = new Dictionary<string, object> { { "type", "boolean" } };
            return new Dictionary<string, object> { { "type", "object" }, { "properties", props }, { "required", new string[] { "prompt" } } };
        }
        public static Dictionary<string, object> McpDef()
        {
            // Tool definition with name, description and input schema, built from the first
            // ToolList entry.
            return new Dictionary<string, object> { { "name", ToolList[0][0] }, { "description", ToolList[0][1] }, { "inputSchema", Schema() } };
        }

        // Raised with the file path whenever a creation is ready.
        public static event Action<string> Created;

        // What one of the paid renderings costs, as a short human price.
        public static string Preis(Generator g)
        {
            // The price texts match the Note texts in Available; any other engine gets the generic
            // text.
            if (g.Engine == "gemini_image") { return Lang.T("about 4-12 cents per image", "etwa 4-12 Cent pro Bild"); }
            if (g.Engine == "openai_image") { return Lang.T("about 4-20 cents per image", "etwa 4-20 Cent pro Bild"); }
            if (g.Engine == "veo") { return Lang.T("about 1-3 EUR per video", "etwa 1-3 € pro Video"); }
            if (g.Engine == "sora") { return Lang.T("about 1-4 EUR per video", "etwa 1-4 € pro Video"); }
            return Lang.T("costs money", "kostet Geld");
        }

        // After a Yes/No question was opened for a paid creation: make it only when the
        // user actually taps Yes.
        // Waits on a background thread; No - or an hour without an answer - and nothing is made.
        static void NachFreigabe(long fid, Generator g, string prompt, bool wide, string vaultDir, Dictionary<string, object> cfg)
        {
            // Runs on a background thread, so Execute can answer the chat at once and the wait
            // cannot keep the process alive.
            new Thread(delegate()
            {
                // Polls the confirmation status every 2 seconds, for up to 60 minutes, while it
                // reads "offen".
                DateTime deadline = DateTime.Now.AddMinutes(60);
                string a = "offen";
                while (DateTime.Now < deadline && a == "offen") { Thread.Sleep(2000); a = MobileServer.FreigabeStatus(vaultDir, fid); }
                // Anything other than "ja" ends here: "nein" is logged as declined, and any other
                // value as no answer.
                if (a != "ja")
                {
                    try { CoreGuard.AuditLog(vaultDir, "INFO", "kostenwaechter", (a == "nein" ? "abgelehnt: " : "keine Antwort, verworfen: ") + g.Id); } catch { }
                    // A question still open at the deadline is answered "nein" on the user's
                    // behalf, so it does not stay open.
                    if (a == "offen") { MobileServer.BeantworteFreigabe(vaultDir, fid, "nein"); }  // no answer -> declined
                    return;
                }
                try { CoreGuard.AuditLog(vaultDir, "GELB", "kostenwaechter", "Ja erhalten: " + g.Id); } catch { }
                string emsg;
                // Runs without progress or cancellation, because no caller is waiting on this
                // thread.
                string file = Generate(g, prompt, wide, vaultDir, cfg, null, null, out emsg);
                // The event is copied to a local first, so the null check and the call see the
                // same handler list; exceptions from handlers are swallowed.
                Action<string> cb = Created;
                if (cb != null && file != null) { try { cb(file); } catch { } }
                // The user is notified either way; on failure the message is the error text, or
                // empty.
                try { MobileServer.Notify(vaultDir, file != null ? Lang.T("Ready", "Fertig") : Lang.T("Did not work", "Hat nicht geklappt"),
                          file != null ? Lang.T("Your paid creation is in Spirit > Create.", "Dein bezahltes Bild/Video liegt unter Erstellen.") : (emsg ?? ""), "info"); } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Tool entry point: returns null for any other tool name, and every answer it builds
        /// carries tier GELB.
        /// </summary>
        public static Dictionary<string, object> Execute(string name, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (name != "spirit_create") { return null; }
            Dictionary<string, object> res = new Dictionary<string, object>();
            res["tier"] = "GELB";
            // A missing or blank prompt fails before any generator is chosen; this check also
            // covers a null args dictionary.
            string prompt = args != null && args.ContainsKey("prompt") && args["prompt"] != null ? args["prompt"].ToString() : "";
            if (prompt.Trim().Length == 0) { res["ok"] = false; res["error"] = "prompt missing"; return res; }
            string kind = args.ContainsKey("kind") && args["kind"] != null ? args["kind"].ToString() : "image";
            string want = args.ContainsKey("generator") && args["generator"] != null ? args["generator"].ToString() : "";
            // wide defaults to true when it is absent or null.
            bool wide = !args.ContainsKey("wide") || args["wide"] == null || Convert.ToBoolean(args["wide"]);
            // An explicit generator id is tried first; when it resolves to nothing, the requested
            // kind picks one automatically.
            Generator g = want.Length > 0 ? Find(cfg, want) : null;
            if (g == null) { g = Find(cfg, kind); }
            // The video message points to the keys, since only key-based engines make video.
            if (g == null) { res["ok"] = false; res["error"] = kind == "video" ? "No video generator available - the user needs a Google or OpenAI key (Spirit > Create > Keys)." : "No image generator available."; return res; }

            // Pay only on yes: a paid render never starts on the
            // model's word alone. Without the user's own confirmation Spirit names the
            // price, asks Yes/No, and only a real Ja turns the question into a creation.
            // (The model's own arguments never count as that confirmation.)
            if (g.Paid)
            {
                // The same price text goes into the question and into the reply to the model.
                string preis = Preis(g);
                // Opens the Yes/No question with the generator name, up to 120 characters of the
                // prompt and the price; the returned id is what NachFreigabe polls.
                long fid = MobileServer.StelleFreigabe(vaultDir, Lang.T("Costs money: ", "Kostet Geld: ") + g.Name,
                    "„" + ChatStore.Short(prompt, 120) + "“ – " + preis + "." + Lang.T(" Only made after your Yes.", " Wird nur nach deinem Ja erstellt."),
                    "bezahlt_erstellen");
                try { CoreGuard.AuditLog(vaultDir, "GELB", "kostenwaechter", "wartet auf Ja: " + g.Id + " (" + preis + ")"); } catch { }
                // Waiting starts only for an id above zero; either way, the reply below says
                // nothing has been created yet.
                if (fid > 0) { NachFreigabe(fid, g, prompt, wide, vaultDir, cfg); }
                // ok is false and needs_ok is true, so the chat model reports the price instead of
                // a result.
                res["ok"] = false;
                res["needs_ok"] = true;
                res["generator"] = g.Name;
                res["price"] = preis;
                res["message"] = "NOT created yet. This costs money (" + preis + "). A Yes/No question with the price appeared in the user's app - it is made only after Yes. Tell the user the price in one short sentence and that they can tap Yes or No. Never call this again for the same wish.";
                return res;
            }

            // Videos take minutes, so they run on a background thread and Execute returns at once
            // with started = true; the finished file reaches the app only through Created.
            if (g.Kind == "video")
            {   // never block a chat turn for minutes: background, gallery when ready
                ThreadStart job = delegate()
                {
                    string e2;
                    string fil = Generate(g, prompt, wide, vaultDir, cfg, null, null, out e2);
                    Action<string> cb = Created;
                    if (cb != null && fil != null) { try { cb(fil); } catch { } }
                };
                new Thread(job) { IsBackground = true }.Start();
                res["ok"] = true; res["started"] = true; res["generator"] = g.Name;
                res["message"] = "The video is being made in the background (1-5 minutes). It will appear in Spirit > Create (gallery).";
                return res;
            }
            // Images and websites run synchronously, so the reply can carry the file path or the
            // error text.
            string e;
            string file = Generate(g, prompt, wide, vaultDir, cfg, null, null, out e);
            res["ok"] = file != null;
            res["generator"] = g.Name;
            if (file != null) { res["file"] = file; Action<string> cb = Created; if (cb != null) { try { cb(file); } catch { } } }
            else { res["error"] = e; }
            return res;
        }
    }
}
