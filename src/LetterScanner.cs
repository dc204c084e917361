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
    // ------------------------------------------------------------------
    // Local letter scanner: photo -> vision model on LM Studio (offline,
    // on this PC) -> translation + summary + todo-list (same local chat
    // model the audiobook translation already uses) -> .md saved in the
    // vault. Jobs run async and are polled by the phone page.
    // ------------------------------------------------------------------
    public static class LetterScanner
    {
        /// <summary>
        /// Jobs are keyed by their 12-character id. Start and Get reach the map only under JobLock,
        /// while Run writes to a job's fields without taking the lock. Old entries are purged only
        /// inside Start.
        /// </summary>
        private static readonly Dictionary<string, LetterJob> Jobs = new Dictionary<string, LetterJob>();
        private static readonly object JobLock = new object();

        /// <summary>
        /// The chat endpoint (/v1/chat/completions) and the model list (/api/v0/models) are both
        /// built on this local base address.
        /// </summary>
        private const string LmBase = "http://127.0.0.1:1234";
        /// <summary>
        /// 33554432 characters is 32 MiB. The chat request carries the photo as base64, and a 15
        /// MiB image grows to about 20 MiB of text. That is far above the serializer's default
        /// limit but fits here.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 33554432 };

        /// <summary>
        /// A null id is mapped to the empty string because Dictionary.TryGetValue throws on a null
        /// key. An unknown id yields null, which Info reports as "unknown job".
        /// </summary>
        public static LetterJob Get(string id)
        {
            lock (JobLock)
            {
                LetterJob j;
                return Jobs.TryGetValue(id ?? "", out j) ? j : null;
            }
        }

        /// <summary>
        /// Builds the poll payload. secs is the time elapsed since Started, and "result" is present
        /// only after Run has stored a result, which happens on success.
        /// </summary>
        public static Dictionary<string, object> Info(LetterJob j)
        {
            if (j == null) return new Dictionary<string, object> { { "ok", false }, { "error", "unknown job" } };
            Dictionary<string, object> d = new Dictionary<string, object>
            {
                { "ok", true }, { "job", j.Id }, { "state", j.State }, { "pct", j.Pct },
                { "done", j.Done }, { "error", j.Error }, { "model", j.Model },
                { "secs", (int)(DateTime.Now - j.Started).TotalSeconds }
            };
            if (j.Result != null) d["result"] = j.Result;
            return d;
        }

        /// <summary>
        /// Returns the new job, or null with err set when the request is refused. The job's work
        /// continues on a pool thread after this returns.
        /// </summary>
        public static LetterJob Start(byte[] img, string mime, string lang, string vaultDir,
                                      Dictionary<string, object> cfg, Action<string> log, out string err)
        {
            err = null;
            // Anything under 2000 bytes is treated as no photo at all. The upper bound is 15 MiB.
            if (img == null || img.Length < 2000) { err = Lang.T("No photo received.", "Kein Foto angekommen."); return null; }
            if (img.Length > 15 * 1024 * 1024) { err = Lang.T("The photo is too large.", "Das Foto ist zu groß."); return null; }
            mime = (mime ?? "").ToLowerInvariant();
            // Any MIME string containing "png" or "webp" is mapped to that type, and everything
            // else, including empty, becomes image/jpeg. For example "IMAGE/PNG; x" becomes
            // image/png. Save later chooses the file extension from these three exact values.
            if (mime.IndexOf("png") >= 0) mime = "image/png"; else if (mime.IndexOf("webp") >= 0) mime = "image/webp"; else mime = "image/jpeg";
            // An unknown language falls back to German or English according to Lang.De. This
            // guarantees that Run's Translator.Names lookup finds the key.
            if (!Translator.Known(lang)) lang = Lang.De ? "de" : "en";

            lock (JobLock)
            {
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, LetterJob> kv in Jobs)
                {
                    // Any unfinished job blocks a new one, so at most one letter is processed at a
                    // time. Returning here also skips the stale purge for this call.
                    if (!kv.Value.Done) { err = Lang.T("A letter is already being read - please wait a moment.", "Gerade wird schon ein Brief gelesen - bitte kurz warten."); return null; }
                    if ((DateTime.Now - kv.Value.Started).TotalHours > 6) stale.Add(kv.Key);
                }
                // Stale keys are collected first and removed after the loop, because removing from
                // a Dictionary while enumerating it throws.
                foreach (string k in stale) Jobs.Remove(k);
                // The "N" format gives 32 hex digits without hyphens, and the first 12 of them
                // become the id.
                LetterJob j = new LetterJob { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Lang = lang };
                j.State = Lang.T("Starting …", "Starte …");
                Jobs[j.Id] = j;
                // The job is stored before it is queued, so a poll right after Start already finds
                // it. The closure captures the job and all arguments for Run.
                ThreadPool.QueueUserWorkItem(delegate { Run(j, img, mime, vaultDir, cfg, log); });
                return j;
            }
        }

        /// <summary>
        /// Runs the whole pipeline on a pool thread and reports only through the job's Pct, State,
        /// Model, Error, Result and File fields. Every early return still passes through the outer
        /// finally, which marks the job Done.
        /// </summary>
        private static void Run(LetterJob j, byte[] img, string mime, string vaultDir,
                                Dictionary<string, object> cfg, Action<string> log)
        {
            try
            {
                j.Pct = 5; j.State = Lang.T("Looking for the image model in LM Studio …", "Suche das Bild-Modell in LM Studio …");
                // ALL vision-capable models, best first; if a model cannot be
                // loaded on this PC (e.g. a 30B one on a small GPU) the next is
                // tried.
                List<string> vms = VisionModels(cfg);
                if (vms.Count == 0) { j.Error = Lang.T("No image-capable model found. Please start LM Studio on the PC and download a vision model (one that can read images).", "Kein Bild-Modell gefunden. Bitte am PC LM Studio starten und ein Bild-Modell laden (eines, das Bilder lesen kann)."); return; }
                j.Pct = 15; j.State = Lang.T("Reading the letter (offline on your PC) …", "Lese den Brief (offline auf deinem PC) …");
                // tn is the display name of the target language, used in both prompts. It comes
                // from the language already validated in Start.
                string tn = Translator.Names[j.Lang];
                string prompt =
                    "/no_think Transcribe this photographed letter or document exactly and completely (it can contain several languages, e.g. German, English, Thai). " +
                    "Reply ONLY with one JSON object (no markdown) with exactly these keys: " +
                    "\"language\" (ISO 639-1 code of the main language), \"sender\" (who sent it, short), \"subject\" (short subject in " + tn + "), " +
                    "\"text\" (complete transcription in the original language(s), keep line breaks).";
                // "model" is left empty here and filled in for each candidate inside the loop
                // below. Temperature 0 asks for a deterministic transcription.
                Dictionary<string, object> body = new Dictionary<string, object>
                {
                    { "model", "" },
                    { "temperature", 0.0 },
                    { "max_tokens", 2500 },
                    { "messages", new object[] { new Dictionary<string, object> {
                        { "role", "user" },
                        { "content", new object[] {
                            new Dictionary<string, object> { { "type", "text" }, { "text", prompt } },
                            new Dictionary<string, object> { { "type", "image_url" }, { "image_url", new Dictionary<string, object> {
                                { "url", "data:" + mime + ";base64," + Convert.ToBase64String(img) } } } }
                    } }
                    } } }
                };
                // Keeps the polled progress moving during long model calls. Every 6 seconds Pct
                // rises by 2 while it is below 88, so starting at 15 it goes 17, 19 … 87, 89 and
                // then stops.
                TimerCallback tick = delegate { if (!j.Done && j.Pct < 88) j.Pct += 2; };
                Timer pctTimer = new Timer(tick, null, 6000, 6000);
                string resp = null, lastErr = "", lastResp = "";
                // A null value means no model swap happened, so there is nothing to restore
                // afterwards. It is set at most once, from the first swap.
                List<string> reload = null;
                try
                {
                    // try the vision models in order until one answers
                    foreach (string m in vms)
                    {
                        body["model"] = m; j.Model = m;
                        if (!IsLoaded(m))
                        {
                            j.State = Lang.T("Loading the image model (about 1-2 minutes) …", "Lade das Bild-Modell (ca. 1-2 Minuten) …");
                            // The snapshot is taken only before the first unload. This way it
                            // records the text models that were loaded originally, not a vision
                            // model that an earlier attempt loaded.
                            if (reload == null) reload = LoadedModels();
                            // Everything is unloaded first to free GPU memory, with a 2-minute
                            // limit. Loading the model may then take up to 400 seconds.
                            Lms("unload --all", 120000);
                            Lms("load \"" + m + "\" --yes", 400000);
                        }
                        j.State = Lang.T("Reading the letter (offline on your PC) …", "Lese den Brief (offline auf deinem PC) …");
                        // The completion call may take up to 15 minutes, since reading a large
                        // photo locally is slow.
                        resp = Post(LmBase + "/v1/chat/completions", body, 900000, out lastErr);
                        if (resp != null) break;
                        // Only the first error is kept. If every model fails, the user sees why
                        // the first choice failed rather than the last.
                        if (lastResp.Length == 0) lastResp = lastErr;
                        if (!IsLoadError(lastErr)) break;
                        j.State = Lang.T("Model does not fit, trying the next one …", "Modell passt nicht, probiere das nächste …");
                    }
                    if (resp == null && lastResp.Length > 0) lastErr = lastResp;
                }
                finally
                {
                    // Restoring runs even if the loop threw, and any failure while restoring is
                    // swallowed so it cannot replace the job's real outcome.
                    if (reload != null)
                    {
                        j.State = Lang.T("Loading the text AI again …", "Lade die Text-KI wieder …");
                        try
                        {
                            Lms("unload --all", 120000);
                            List<string> done = new List<string>();
                            foreach (string m in reload)
                            {
                                // Strips a trailing ":<digits>" instance suffix, so "model-x:2"
                                // becomes "model-x". The list of finished names then ensures a
                                // model that was loaded twice is reloaded only once.
                                string bare = Regex.Replace(m, @":\d+$", "");
                                if (done.Contains(bare)) continue;
                                done.Add(bare);
                                Lms("load \"" + bare + "\" --yes", 400000);
                            }
                        }
                        catch { }
                    }
                }
                if (resp == null)
                {
                    // The progress timer is disposed on this exit path, on the short-text path
                    // below, and after the translation call.
                    pctTimer.Dispose();
                    j.Error = Lang.T("LM Studio did not answer: ", "LM Studio hat nicht geantwortet: ") + lastErr;
                    return;
                }
                // Content pulls choices[0].message.content, and ParseResult turns it into the
                // fixed key set. A transcription shorter than 5 characters counts as unreadable.
                Dictionary<string, object> r = ParseResult(Content(resp));
                if (r == null || Str(r, "text").Length < 5)
                {
                    pctTimer.Dispose();
                    j.Error = Lang.T("No text could be read on the photo.", "Auf dem Foto konnte kein Text gelesen werden.");
                    return;
                }
                // Math.Max stops the bar from jumping back if the timer has already pushed it past
                // 60.
                j.Pct = Math.Max(j.Pct, 60); j.State = Lang.T("Translating and summarising (local AI) …", "Übersetze und fasse zusammen (lokale KI) …");

                // Thai Buddhist year -> explicit Gregorian note for the model.
                string gregHint = "";
                // Matches standalone four-digit numbers from 2540 to 2599 that are not part of a
                // longer number. Each becomes a note such as 2567 → 2024, and repeated years are
                // added only once.
                foreach (Match ym in Regex.Matches(Str(r, "text"), @"(?<!\d)(25[4-9]\d)(?!\d)"))
                {
                    string note = ym.Groups[1].Value + " (Thai Buddhist era) = " + (int.Parse(ym.Groups[1].Value) - 543) + " (Gregorian)";
                    if (gregHint.IndexOf(note) < 0) gregHint += (gregHint.Length > 0 ? "; " : "") + note;
                }
                string sys =
                    "You help the reader understand a letter or document. Reply ONLY with one JSON object (no markdown, no comments) with exactly these keys: " +
                    "\"translation\" (complete translation into " + tn + " of EVERY part of the document that is not already in " + tn + " - if it mixes languages, translate each such part completely; empty only if everything is already in " + tn + "), " +
                    "\"summary\" (2-4 short, clear sentences in " + tn + " covering ALL parts: what is it about and is it important), " +
                    "\"todo\" (array of ALL concrete actions the reader must take, from every part, in " + tn + ", each with its date or amount if given; empty array only if there is nothing to do), " +
                    "\"deadline\" (the most important due date as YYYY-MM-DD in the Gregorian calendar, or empty), " +
                    "\"amount\" (main money amount with currency, or empty), " +
                    "\"urgent\" (true if something must be done within 14 days or there are consequences like fines). " +
                    "Use only facts from the document." +
                    (gregHint.Length > 0 ? " IMPORTANT year conversion: " + gregHint + " - always write the Gregorian year." : "");
                string up = null;
                string err;
                // Exceptions from LocalWrite are caught into err, so a failed translation leaves
                // up null instead of ending the job.
                try { up = Audiobook.LocalWrite(sys, "DOCUMENT (sender: " + Str(r, "sender") + "):\n" + Str(r, "text"), cfg, out err); }
                catch (Exception ex) { err = ex.Message; }
                pctTimer.Dispose();

                // For non-empty text ParseResult always returns a dictionary. A reply that is not
                // JSON therefore arrives as a summary with empty other fields, and tr is null only
                // when there was no usable reply.
                Dictionary<string, object> tr = up != null ? ParseResult(up) : null;
                if (tr != null)
                {
                    foreach (string k in new string[] { "translation", "summary", "deadline", "amount" }) r[k] = Str(tr, k);
                    r["todo"] = tr["todo"];
                    r["urgent"] = tr["urgent"];
                }
                else
                {
                    r["summary"] = Lang.T("The text was read; the local AI could not summarise it (", "Der Text wurde gelesen; die lokale KI konnte ihn nicht zusammenfassen (") + err + ").";
                }
                // make sure deadlines are Gregorian (model sometimes echoes +543)
                Match dm = Regex.Match(Str(r, "deadline"), @"^(\d{4})-(\d{2})-(\d{2})$");
                // The deadline already matches YYYY-MM-DD or is empty. Any year of 2400 or more is
                // shifted by 543, so 2567-05-31 becomes 2024-05-31.
                if (dm.Success && int.Parse(dm.Groups[1].Value) >= 2400) r["deadline"] = (int.Parse(dm.Groups[1].Value) - 543) + "-" + dm.Groups[2].Value + "-" + dm.Groups[3].Value;

                j.Pct = 95; j.State = Lang.T("Preparing the result …", "Bereite das Ergebnis auf …");
                // A failed save is ignored: the result is still delivered, just without the
                // "saved" file name.
                try { j.File = Save(vaultDir, r, img, mime); r["saved"] = Path.GetFileName(j.File); } catch { }
                j.Result = r;
                if (log != null) log(Lang.T("Phone app: letter read - ", "Handy-App: Brief gelesen - ") + Str(r, "subject"));
            }
            catch (Exception ex) { j.Error = ex.Message; }
            finally
            {
                // On failure State shows the error text and Pct stays where it stopped. Only
                // success sets it to 100.
                if (j.Error.Length > 0) j.State = j.Error;
                else { j.Pct = 100; j.State = Lang.T("Done.", "Fertig."); }
                j.Done = true;
            }
        }


        /// <summary>
        /// Returns the first candidate in VisionModels order, or null when there is none.
        /// </summary>
        public static string VisionModel(Dictionary<string, object> cfg)
        {
            List<string> all = VisionModels(cfg);
            return all.Count > 0 ? all[0] : null;
        }

        // All vision-capable models: configured first, then loaded, then
        // others SMALLEST first (small ones are quick and fit on a small
        // GPU). The caller tries them in this order.
        public static List<string> VisionModels(Dictionary<string, object> cfg)
        {
            List<string> found = new List<string>();
            List<string> small = new List<string>();
            List<string> big = new List<string>();
            // The configured "brief_modell" value goes first, even if the server does not list it
            // or it cannot read images.
            string cfgm = cfg != null && cfg.ContainsKey("brief_modell") && cfg["brief_modell"] != null ? cfg["brief_modell"].ToString().Trim() : "";
            if (cfgm.Length > 0) found.Add(cfgm);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LmBase + "/api/v0/models");
                req.Timeout = 5000;
                string json;
                using (WebResponse wr = req.GetResponse())
                using (StreamReader rd = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) json = rd.ReadToEnd();
                Dictionary<string, object> root = Ser.Deserialize<Dictionary<string, object>>(json);
                ArrayList data = root.ContainsKey("data") ? root["data"] as ArrayList : null;
                if (data != null)
                    foreach (object o in data)
                    {
                        Dictionary<string, object> m = o as Dictionary<string, object>;
                        // Only entries whose type is "vlm" are considered. A model that is already
                        // listed, including the configured one, is skipped.
                        if (m == null || Str(m, "type") != "vlm") continue;
                        string id = Str(m, "id");
                        if (id.Length == 0 || found.Contains(id)) continue;
                        // Loaded models go straight after the configured one. The regex marks a
                        // model as big when a number from 24 to 99, or any three digits, is
                        // followed by "b": "x-32b" is big, while "x-4b" and "x-12b" are small.
                        // Each group keeps the server's order.
                        if (Str(m, "state") == "loaded") found.Add(id);
                        else if (Regex.IsMatch(id, @"(2[4-9]|[3-9]\d|\d{3})b", RegexOptions.IgnoreCase)) big.Add(id);
                        else small.Add(id);
                    }
            }
            catch { }
            found.AddRange(small);
            found.AddRange(big);
            return found;
        }

        // true if LM Studio said the model cannot be used (too big, not found)
        private static bool IsLoadError(string e)
        {
            e = e ?? "";
            return e.IndexOf("load model", StringComparison.OrdinalIgnoreCase) >= 0
                || e.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                || e.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0
                || e.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // is this model already loaded? - then there is nothing to load and
        // nothing to restore afterwards.
        private static bool IsLoaded(string id)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LmBase + "/api/v0/models");
                req.Timeout = 5000;
                string json;
                using (WebResponse wr = req.GetResponse())
                using (StreamReader rd = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) json = rd.ReadToEnd();
                Dictionary<string, object> root = Ser.Deserialize<Dictionary<string, object>>(json);
                ArrayList data = root.ContainsKey("data") ? root["data"] as ArrayList : null;
                if (data != null)
                    foreach (object o in data)
                    {
                        Dictionary<string, object> mm = o as Dictionary<string, object>;
                        if (mm != null && Str(mm, "id") == id) return Str(mm, "state") == "loaded";
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collects only loaded entries of type "llm", so only text models are reloaded after the
        /// vision step.
        /// </summary>
        private static List<string> LoadedModels()
        {
            List<string> l = new List<string>();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LmBase + "/api/v0/models");
                req.Timeout = 5000;
                string json;
                using (WebResponse wr = req.GetResponse())
                using (StreamReader rd = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) json = rd.ReadToEnd();
                Dictionary<string, object> root = Ser.Deserialize<Dictionary<string, object>>(json);
                ArrayList data = root.ContainsKey("data") ? root["data"] as ArrayList : null;
                if (data != null)
                    foreach (object o in data)
                    {
                        Dictionary<string, object> m = o as Dictionary<string, object>;
                        if (m != null && Str(m, "state") == "loaded" && Str(m, "type") == "llm") l.Add(Str(m, "id"));
                    }
            }
            catch { }
            return l;
        }

        // run lms.exe with a timeout (loading big models can take minutes)
        private static void Lms(string args, int timeoutMs)
        {
            // Looks for the tool under the user profile and does nothing if it is missing. The
            // load and unload calls then have no effect.
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", "bin", "lms.exe");
            if (!File.Exists(exe)) return;
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // The empty handlers with asynchronous reads drain the redirected pipes, so the
                // child cannot stall on a full output buffer. The exit code is never checked.
                p.OutputDataReceived += delegate { }; p.ErrorDataReceived += delegate { };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // On timeout the process is killed, and a failed kill is ignored.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
            }
        }

        /// <summary>
        /// Returns the response body, or null with err set. For HTTP error statuses the server's
        /// body, cut to 300 characters, is appended to the message, and that combined text is what
        /// IsLoadError inspects.
        /// </summary>
        private static string Post(string url, object body, int timeoutMs, out string err)
        {
            err = "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(Ser.Serialize(body));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json";
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse wr = (HttpWebResponse)req.GetResponse())
                using (StreamReader rd = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
            }
            catch (WebException we)
            {
                string body2 = "";
                try { if (we.Response != null) using (StreamReader rd = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) body2 = rd.ReadToEnd(); }
                catch { }
                err = we.Message + (body2.Length > 0 ? " - " + (body2.Length > 300 ? body2.Substring(0, 300) : body2) : "");
                return null;
            }
            catch (Exception e) { err = e.Message; return null; }
        }

        /// <summary>
        /// Returns the first choice's message content, or "" when the reply is malformed or has no
        /// content.
        /// </summary>
        private static string Content(string txt)
        {
            try
            {
                Dictionary<string, object> root = Ser.Deserialize<Dictionary<string, object>>(txt);
                ArrayList choices = root.ContainsKey("choices") ? root["choices"] as ArrayList : null;
                if (choices != null && choices.Count > 0)
                {
                    Dictionary<string, object> msg = (choices[0] as Dictionary<string, object>)["message"] as Dictionary<string, object>;
                    if (msg != null && msg.ContainsKey("content") && msg["content"] != null) return msg["content"].ToString();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Removes &lt;think&gt;…&lt;/think&gt; blocks and parses the span from the first "{" to
        /// the last "}". Without such a span, or if parsing fails, the whole text (up to 4000
        /// characters) becomes the summary. Empty input gives null.
        /// </summary>
        public static Dictionary<string, object> ParseResult(string content)
        {
            content = Regex.Replace(content ?? "", @"<think>[\s\S]*?</think>", "").Trim();
            if (content.Length == 0) return null;
            int s = content.IndexOf('{'), e = content.LastIndexOf('}');
            Dictionary<string, object> d = null;
            if (s >= 0 && e > s)
            {
                try { d = Ser.Deserialize<Dictionary<string, object>>(content.Substring(s, e - s + 1)); }
                catch { d = null; }
            }
            if (d == null) d = new Dictionary<string, object> { { "summary", content.Length > 4000 ? content.Substring(0, 4000) : content } };
            Dictionary<string, object> r = new Dictionary<string, object>();
            foreach (string k in new string[] { "language", "sender", "subject", "text", "translation", "summary", "deadline", "amount" })
                r[k] = Str(d, k);
            List<string> td = new List<string>();
            object to;
            if (d.TryGetValue("todo", out to) && to != null)
            {
                ArrayList a = to as ArrayList;
                if (a != null) foreach (object x in a) { string t = Flat(x).Trim(); if (t.Length > 0) td.Add(t); }
                else if (to.ToString().Trim().Length > 0) td.Add(to.ToString().Trim());
            }
            r["todo"] = td;
            object un;
            // urgent accepts a real bool or the string "true" in any case, and anything else
            // counts as false.
            r["urgent"] = d.TryGetValue("urgent", out un) && un != null && (un is bool ? (bool)un : un.ToString().ToLowerInvariant() == "true");
            // Any deadline that is not exactly YYYY-MM-DD, for example "31.05.2024", is blanked.
            if (!Regex.IsMatch(Str(r, "deadline"), @"^\d{4}-\d{2}-\d{2}$")) r["deadline"] = "";
            return r;
        }

        // Save photo + Markdown note in the vault (08_Briefe). Returns .md path.
        private static string Save(string vaultDir, Dictionary<string, object> r, byte[] img, string mime)
        {
            // Save errors propagate to Run, which ignores them.
            string dir = Path.Combine(vaultDir, "08_Briefe");
            Directory.CreateDirectory(dir);
            string subj = Str(r, "subject").Length > 0 ? Str(r, "subject") : Str(r, "sender").Length > 0 ? Str(r, "sender") : "Brief";
            // Keeps only letters, digits, spaces, underscores and hyphens. "Rechnung: 12/2024"
            // becomes "Rechnung 122024", and its spaces later turn into underscores.
            subj = Regex.Replace(subj, @"[^\p{L}\p{N} _-]", "").Trim();
            if (subj.Length > 50) subj = subj.Substring(0, 50).Trim();
            if (subj.Length == 0) subj = "Brief";
            // The image and the note share this minute-stamped base name and differ only by
            // extension.
            string baseName = DateTime.Now.ToString("yyyy-MM-dd_HHmm") + "_" + subj.Replace(' ', '_');
            string ext = mime == "image/png" ? ".png" : mime == "image/webp" ? ".webp" : ".jpg";
            File.WriteAllBytes(Path.Combine(dir, baseName + ext), img);

            StringBuilder md = new StringBuilder();
            md.AppendLine("# " + (Str(r, "subject").Length > 0 ? Str(r, "subject") : "Brief") + (Str(r, "sender").Length > 0 ? " – " + Str(r, "sender") : ""));
            md.AppendLine();
            md.AppendLine("_Gescannt am " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " mit dem Spirit-Brief-Scanner · Foto: " + baseName + ext + "_");
            md.AppendLine();
            if (Str(r, "deadline").Length > 0) md.AppendLine("- **Frist:** " + Str(r, "deadline"));
            if (Str(r, "amount").Length > 0) md.AppendLine("- **Betrag:** " + Str(r, "amount"));
            md.AppendLine("- **Sprache:** " + Str(r, "language"));
            md.AppendLine();
            md.AppendLine("## Zusammenfassung");
            md.AppendLine(Str(r, "summary"));
            md.AppendLine();
            List<string> todo = r["todo"] as List<string>;
            if (todo != null && todo.Count > 0)
            {
                md.AppendLine("## Zu tun");
                foreach (string t in todo) md.AppendLine("- [ ] " + t);
                md.AppendLine();
            }
            if (Str(r, "translation").Length > 0)
            {
                md.AppendLine("## Übersetzung");
                md.AppendLine(Str(r, "translation"));
                md.AppendLine();
            }
            md.AppendLine("## Originaltext");
            md.AppendLine(Str(r, "text"));

            string mdPath = Path.Combine(dir, baseName + ".md");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(mdPath, md.ToString(), new UTF8Encoding(false));
            return mdPath;
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            // A missing key or null value gives "", and anything else is flattened and trimmed.
            return d != null && d.TryGetValue(k, out o) && o != null ? Flat(o).Trim() : "";
        }

        /// <summary>
        /// Flattens nested JSON values into text: dictionary values are joined by blank lines (keys
        /// are dropped), ArrayList and object[] items by newlines, and empty pieces are skipped.
        /// For example {"de":"Hallo","th":""} gives "Hallo".
        /// </summary>
        private static string Flat(object v)
        {
            if (v == null) return "";
            Dictionary<string, object> dd = v as Dictionary<string, object>;
            if (dd != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, object> kv in dd)
                {
                    string t = Flat(kv.Value).Trim();
                    if (t.Length > 0) sb.Append(sb.Length > 0 ? "\n\n" : "").Append(t);
                }
                return sb.ToString();
            }
            ArrayList al = v as ArrayList;
            if (al != null)
            {
                List<string> parts = new List<string>();
                foreach (object o in al) { string t = Flat(o).Trim(); if (t.Length > 0) parts.Add(t); }
                return string.Join("\n", parts.ToArray());
            }
            object[] oa = v as object[];
            if (oa != null)
            {
                List<string> parts = new List<string>();
                foreach (object o in oa) { string t = Flat(o).Trim(); if (t.Length > 0) parts.Add(t); }
                return string.Join("\n", parts.ToArray());
            }
            return v.ToString();
        }
    }
}
