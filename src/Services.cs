/*
 * Connects the app to two external HTTP services and to Windows audio playback. Execute runs the
 * one stock-media tool. It reads the Pixabay key from the settings dictionary through Get,
 * searches Pixabay through Http, downloads up to five matches into the vault's image or video
 * folder, writes an audit entry and returns a result dictionary. ElevenMp3 turns text into MP3
 * bytes through the ElevenLabs API. SpeakOnPc and PlayOnPc write audio to a temp file and start it
 * on one shared MCI alias under PlayLock, closing the previous playback first. TestPixabay and
 * TestEleven return null for a working key and a message otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// Spirit's services hub: curated creative services the user sets up in the settings screens —
    /// Pixabay stock photos & videos, ElevenLabs premium voice. These are external-API services,
    /// so the core is NOT fully offline when one is used. The stock-media tool is also published
    /// as an MCP definition (McpDef).
    public static class Services
    {
        /// <summary>
        /// Raises the serializer's JSON length limit to 33554432 characters (32 × 1024 × 1024), so
        /// large search responses still parse.
        /// </summary>
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 33554432 };
        /// <summary>
        /// Keys into the settings dictionary, always read through Get.
        /// </summary>
        public const string PixabayKey = "svc_pixabay_key";
        public const string ElevenKey = "svc_elevenlabs_key";
        public const string ElevenVoice = "svc_elevenlabs_voice";
        public const string ElevenOn = "svc_elevenlabs_on";   // "0" = off, anything else = on

        // ---- shared config helper ----
        public static string Get(Dictionary<string, object> cfg, string k)
        {
            // Returns "" for a null dictionary, a missing key or a null value, and otherwise the
            // trimmed text, so callers test Length == 0 for "not set". For example, "  abc " comes
            // back as "abc".
            object v; return cfg == null || !cfg.TryGetValue(k, out v) || v == null ? "" : v.ToString().Trim();
        }

        // ---- hub tools ----
        public static readonly string[][] ToolList = new string[][]
        {
            new[] { "spirit_stock_media", "Finds free photos or videos on Pixabay and saves the best match in the user's gallery (needs the user's free Pixabay key) (GREEN)." },
        };

        /// <summary>
        /// Exact, case-sensitive name match. Execute uses it to return null for tools it does not
        /// own.
        /// </summary>
        public static bool Handles(string n) { return n == "spirit_stock_media"; }

        /// <summary>
        /// Ignores n and always builds the same JSON-schema dictionary. Only "query" is required.
        /// The 1–5 range of "count" is enforced in Execute, not here.
        /// </summary>
        public static Dictionary<string, object> Schema(string n)
        {
            var pr = new Dictionary<string, object>();
            pr["query"] = new Dictionary<string, object> { { "type", "string" }, { "description", "What to search, e.g. 'sunset beach'" } };
            pr["kind"] = new Dictionary<string, object> { { "type", "string" }, { "enum", new[] { "photo", "video" } } };
            pr["count"] = new Dictionary<string, object> { { "type", "integer" }, { "description", "How many to save (1-5)" } };
            return new Dictionary<string, object> { { "type", "object" }, { "properties", pr }, { "required", new[] { "query" } } };
        }

        /// <summary>
        /// Publishes the same input schema as Schema under the "inputSchema" key.
        /// </summary>
        public static Dictionary<string, object> McpDef()
        {
            return new Dictionary<string, object> { { "name", "spirit_stock_media" },
                { "description", "Sucht kostenlose Fotos oder Videos bei Pixabay und speichert die besten Treffer in der Galerie des Nutzers (GRUEN)." },
                { "inputSchema", Schema("spirit_stock_media") } };
        }

        /// <summary>
        /// Returns null for foreign tools. Otherwise it returns a dictionary with "tier" and "ok",
        /// plus either "saved" and "license" or an "error" message.
        /// </summary>
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (!Handles(tool)) return null;
            var r = new Dictionary<string, object>();
            r["tier"] = "GRUEN";
            string key = Get(cfg, PixabayKey);
            // A missing key returns before any network call is made.
            if (key.Length == 0) { r["ok"] = false; r["error"] = "No Pixabay key yet. The user can add a free key in Spirit: Connections > Generators > Pixabay."; return r; }
            object o;
            // A missing or null query becomes "" and is still sent to the search.
            string query = args != null && args.TryGetValue("query", out o) && o != null ? o.ToString() : "";
            // Only the exact text "video" selects video search. Any other value, including
            // "Video", searches photos.
            bool video = args != null && args.TryGetValue("kind", out o) && o != null && o.ToString() == "video";
            int count = 1;
            // On a failed parse, int.TryParse sets count to 0. For example, "three" gives 0, which
            // the clamp below raises to 1.
            if (args != null && args.TryGetValue("count", out o) && o != null) int.TryParse(o.ToString(), out count);
            // Clamps to 1..5: 0 becomes 1 and 9 becomes 5.
            count = Math.Max(1, Math.Min(5, count));
            try
            {
                // Asks for at least 3 hits, so spares remain when a hit has no usable link. Count
                // 1 requests 3, and count 5 requests 5. The image_type filter is added only for
                // photos.
                string url = "https://pixabay.com/api/" + (video ? "videos/" : "") + "?key=" + Uri.EscapeDataString(key)
                    + "&q=" + Uri.EscapeDataString(query) + "&safesearch=true&per_page=" + Math.Max(3, count) + (video ? "" : "&image_type=photo");
                var js = Ser.Deserialize<Dictionary<string, object>>(Http(url));
                // If "hits" is missing or not a list, the loop is skipped, "ok" becomes false and
                // the error says nothing was found.
                var hits = js != null && js.ContainsKey("hits") ? js["hits"] as System.Collections.ArrayList : null;
                var saved = new List<object>();
                if (hits != null)
                    foreach (object h in hits)
                    {
                        // Stops once count files are saved, even if more hits were fetched.
                        if (saved.Count >= count) break;
                        var it = h as Dictionary<string, object>; if (it == null) continue;
                        string link = "";
                        if (video)
                        {
                            var vids = it.ContainsKey("videos") ? it["videos"] as Dictionary<string, object> : null;
                            // Tries the renditions in the order medium, small, large, and takes
                            // the first non-empty URL.
                            foreach (string sz in new[] { "medium", "small", "large" })
                            {
                                var v = vids != null && vids.ContainsKey(sz) ? vids[sz] as Dictionary<string, object> : null;
                                if (v != null && Convert.ToString(v["url"]).Length > 0) { link = Convert.ToString(v["url"]); break; }
                            }
                        }
                        else link = Convert.ToString(it.ContainsKey("largeImageURL") ? it["largeImageURL"] : it["webformatURL"]);
                        // Hits without a link are skipped and do not count toward count.
                        if (link.Length == 0) continue;
                        // The name comes from the hit's id, so the same hit always maps to the
                        // same file. Videos get ".mp4". Photos get ".png" only when the link ends
                        // in ".png", and ".jpg" otherwise.
                        string fn = "pixabay_" + Convert.ToString(it["id"]) + (video ? ".mp4" : (link.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg"));
                        string p = System.IO.Path.Combine(Creator.Dir(vaultDir, video ? "video" : "image"), fn);
                        // Each download blocks until it finishes, so files are fetched one after
                        // another.
                        using (var wc = new WebClient()) wc.DownloadFile(link, p);
                        saved.Add(new Dictionary<string, object> { { "file", p }, { "by", Convert.ToString(it.ContainsKey("user") ? it["user"] : "") },
                            { "page", Convert.ToString(it.ContainsKey("pageURL") ? it["pageURL"] : "") } });
                    }
                // Logged even when nothing was saved, e.g. "Pixabay: sunset beach -> 0".
                CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_stock_media", "Pixabay: " + query + " -> " + saved.Count);
                // "ok" is true only when at least one file was saved.
                r["ok"] = saved.Count > 0; r["saved"] = saved;
                r["license"] = "Pixabay Content License (free to use, no attribution required)";
                if (saved.Count == 0) r["error"] = "Nothing found for: " + query;
            }
            catch (Exception e) { r["ok"] = false; r["error"] = e.Message; }
            return r;
        }

        /// <summary>
        /// Returns null when the test search answers with a "hits" field, and "?" when the JSON
        /// lacks it. HTTP 400 is reported as an invalid key through Lang.T. Any other failure
        /// returns the exception message.
        /// </summary>
        public static string TestPixabay(string key)
        {
            try
            {
                var js = Ser.Deserialize<Dictionary<string, object>>(Http("https://pixabay.com/api/?key=" + Uri.EscapeDataString(key) + "&q=test&per_page=3"));
                return js != null && js.ContainsKey("hits") ? null : "?";
            }
            catch (WebException wx) { var rsp = wx.Response as HttpWebResponse; return rsp != null && rsp.StatusCode == HttpStatusCode.BadRequest ? Lang.T("Key not valid.", "Schlüssel ungültig.") : wx.Message; }
            catch (Exception ex) { return ex.Message; }
        }

        // ---- ElevenLabs premium voice ----
        public static bool ElevenActive(Dictionary<string, object> cfg) { return Get(cfg, ElevenKey).Length > 0 && Get(cfg, ElevenOn) != "0"; }

        /// <summary>
        /// Lists voices with the key in the xi-api-key header and a 20-second timeout. HTTP 401
        /// means an invalid key. Error statuses throw and land in the catches, so "HTTP n" covers
        /// only non-200 success codes.
        /// </summary>
        public static string TestEleven(string key)
        {
            try
            {
                var q = (HttpWebRequest)WebRequest.Create("https://api.elevenlabs.io/v1/voices");
                q.Headers["xi-api-key"] = key; q.Timeout = 20000;
                using (var rsp = (HttpWebResponse)q.GetResponse()) return rsp.StatusCode == HttpStatusCode.OK ? null : "HTTP " + (int)rsp.StatusCode;
            }
            catch (WebException wx) { var rsp = wx.Response as HttpWebResponse; return rsp != null && rsp.StatusCode == HttpStatusCode.Unauthorized ? Lang.T("Key not valid.", "Schlüssel ungültig.") : wx.Message; }
            catch (Exception ex) { return ex.Message; }
        }

        /// MP3 bytes for the text, or null when no key is set. `playRate` reports how much the caller must
        /// still SPEED UP playback afterwards (the requested speed is capped at 1.2).
        public static byte[] ElevenMp3(string text, double speed, Dictionary<string, object> cfg, out double playRate)
        {
            // Without a key it returns null and leaves playRate at 1.0.
            playRate = 1.0; string key = Get(cfg, ElevenKey); if (key.Length == 0) return null;
            // Falls back to a fixed voice id when none is configured.
            string voice = Get(cfg, ElevenVoice); if (voice.Length == 0) voice = "21m00Tcm4TlvDq8ikWAM";
            // Clamps the requested speed to 0.7..1.2. Only speeds above 1.2 leave a remainder: 1.5
            // sends 1.2 and sets playRate to 1.5 / 1.2 = 1.25. A speed of 0.5 sends 0.7 and keeps
            // playRate at 1.0.
            double s = Math.Max(0.7, Math.Min(1.2, speed));
            if (speed > 1.2) playRate = speed / 1.2;
            // The text is cut to its first 2500 characters.
            var body = new Dictionary<string, object>
            {
                { "text", text.Length > 2500 ? text.Substring(0, 2500) : text }, { "model_id", "eleven_flash_v2_5" },
                { "voice_settings", new Dictionary<string, object> { { "stability", 0.5 }, { "similarity_boost", 0.75 }, { "speed", s } } }
            };
            var q = (HttpWebRequest)WebRequest.Create("https://api.elevenlabs.io/v1/text-to-speech/" + voice + "?output_format=mp3_44100_64");
            q.Method = "POST"; q.ContentType = "application/json"; q.Headers["xi-api-key"] = key; q.Timeout = 60000; q.Accept = "audio/mpeg";
            byte[] data = Encoding.UTF8.GetBytes(Ser.Serialize(body));
            // The JSON body must be written before GetResponse sends the request.
            using (var rs = q.GetRequestStream()) rs.Write(data, 0, data.Length);
            // There is no catch here, so HTTP and network errors reach the caller as exceptions.
            // SpeakOnPc catches them.
            using (var rsp = (HttpWebResponse)q.GetResponse())
            using (var s2 = rsp.GetResponseStream()) { var ms = new MemoryStream(); s2.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// Windows MCI command-string interface. A return value of 0 means success.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern int mciSendString(string cmd, System.Text.StringBuilder ret, int len, IntPtr cb);

        /// Closes the `spiritvoice` MCI alias, which stops any playback on it.
        public static void StopPc() { try { mciSendString("close spiritvoice", null, 0, IntPtr.Zero); } catch { } }

        /// Play the text as ElevenLabs MP3 through the Windows speakers. The class-level lock
        /// serialises every play/stop on this path and only ONE alias (`spiritvoice`) is used.
        /// Returns false when no audio could be produced — caller falls back.
        public static bool SpeakOnPc(string text, Dictionary<string, object> cfg)
        {
            try
            {
                // Asks for speed 1.0, so the play-rate result is not used. Audio under 200 bytes
                // counts as none.
                double pr; var mp3 = ElevenMp3(text, 1.0, cfg, out pr); if (mp3 == null || mp3.Length < 200) return false;
                // The network call above runs outside the lock, so only the swap of playback is
                // serialised.
                lock (PlayLock)
                {
                    // Closing first frees the alias, so the open below can reuse it.
                    StopPc();
                    // Clock ticks make each file name new, so the file of a closing playback is
                    // never overwritten.
                    string p = Path.Combine(Path.GetTempPath(), "spirit_voice_" + DateTime.Now.Ticks + ".mp3"); File.WriteAllBytes(p, mp3);
                    // The quotes keep paths with spaces intact. Type mpegvideo lets MCI play MP3
                    // files.
                    mciSendString("open \"" + p + "\" type mpegvideo alias spiritvoice", null, 0, IntPtr.Zero);
                    // MCI play returns at once, so true means playback started, not that it
                    // finished.
                    mciSendString("play spiritvoice", null, 0, IntPtr.Zero);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Plays given bytes the same way as SpeakOnPc, but returns false when MCI rejects open or
        /// play. ext must include its dot, e.g. ".mp3".
        /// </summary>
        public static bool PlayOnPc(byte[] audio, string ext)
        {
            try
            {
                if (audio == null || audio.Length < 200) return false;
                lock (PlayLock)
                {
                    StopPc();
                    string p = Path.Combine(Path.GetTempPath(), "spirit_voice_" + DateTime.Now.Ticks + ext);
                    File.WriteAllBytes(p, audio);
                    if (mciSendString("open \"" + p + "\" type mpegvideo alias spiritvoice", null, 0, IntPtr.Zero) != 0) return false;
                    return mciSendString("play spiritvoice", null, 0, IntPtr.Zero) == 0;
                }
            }
            catch { return false; }
        }

        // ONE playback lock for every PC voice path, so two playbacks never talk on top of one another.
        static readonly object PlayLock = new object();

        /// <summary>
        /// Plain GET with a 30-second timeout and the body read as UTF-8. Error statuses throw
        /// WebException, which TestPixabay inspects for HTTP 400.
        /// </summary>
        static string Http(string url)
        {
            var q = (HttpWebRequest)WebRequest.Create(url); q.Timeout = 30000; q.UserAgent = "ZenreVia/2.14";
            using (var rsp = (HttpWebResponse)q.GetResponse())
            using (var sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }
    }
}
