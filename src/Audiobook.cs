/*
 * Turns a listener's topic into a spoken audiobook. Start checks the input and allows only one
 * unfinished job at a time, then queues Run on the thread pool; callers poll the shared job
 * through Get and Info. Run asks a model for a JSON plan, writes each chapter in one or more
 * parts, and has each sentence read aloud into one 22050 Hz mono 16-bit PCM stream with pauses
 * between sentences. It can mix in a generated ambient bed, then saves MP3 through ffmpeg (or WAV
 * if that fails) plus a matching text transcript. When the job uses diary material, Material
 * gathers excerpts from the vault, and every model call goes through LocalWrite to the model
 * server on port 1234 or 11434.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // ---------------------------------------------------------
    // Audiobooks ("Hörbücher"): Spirit writes a spoken-word text about a topic the user describes (or about
    // material taken from the user's diary/notes) and reads it aloud with the app's own TTS. The text is
    // saved as a text file next to the audio. Longer audiobooks are built chapter by chapter.
    // Diary-based audiobooks are privacy-critical: they run ONLY on the locally running AI (LM Studio port
    // 1234 / Ollama port 11434) - the diary material never leaves the PC.
    // ---------------------------------------------------------
    public static class Audiobook
    {
        /// <summary>
        /// Each row holds the id, the German display name, the English display name, and the prompt
        /// fragment that Run appends after "You write ". Row order matters, because KindOf falls
        /// back to the first row.
        /// </summary>
        public static readonly string[][] Kinds = new string[][] {
            new string[] { "sleep", "Einschlafgeschichte", "Bedtime story",
                "a calm, soothing bedtime story. Slow pace, gentle images for all senses, nothing exciting or scary; it becomes calmer and quieter towards the end, and the very end gently invites the listener to sleep." },
            new string[] { "journey", "Fantasiereise / Entspannung", "Guided relaxation",
                "a guided relaxation journey spoken directly to the listener (informal 'du' in German, 'you' in English). Include calm breathing cues and invitations to relax the body, peaceful imagery, a slow pace, and a gentle return at the end." },
            new string[] { "knowledge", "Wissen verständlich erklärt", "Knowledge explained",
                "an engaging, easy-to-understand explanation for listening - like a friendly podcast host. Clear structure, vivid examples and comparisons, no jargon without explanation, a short recap at the end of each chapter." },
            new string[] { "adventure", "Abenteuer", "Adventure",
                "an exciting but family-friendly adventure story with vivid scenes, memorable characters, some suspense and a satisfying ending." },
            new string[] { "motivation", "Motivation", "Motivation",
                "a warm, encouraging motivational talk with practical, realistic ideas the listener can apply today, spoken directly to the listener." }
        };

        /// <summary>
        /// A linear search by id: an unknown id, or a null one, returns Kinds[0], so the job
        /// quietly becomes a "sleep" story.
        /// </summary>
        static string[] KindOf(string id) { foreach (string[] k in Kinds) if (k[0] == id) return k; return Kinds[0]; }
        public static List<object> KindList()
        {
            List<object> l = new List<object>();
            // Lang.T takes the English text first and the German second, as its calls elsewhere in
            // this file show, so column 2 is used in English and column 1 in German.
            foreach (string[] k in Kinds) l.Add(new Dictionary<string, object> { { "id", k[0] }, { "name", Lang.T(k[2], k[1]) } });
            return l;
        }

        // ---- jobs by id (only one audiobook is created at a time) ----
        static readonly Dictionary<string, AudiobookJob> Jobs = new Dictionary<string, AudiobookJob>();
        /// <summary>
        /// JobLock guards the private Jobs dictionary, and Get and Start touch it only inside this
        /// lock. This class adds entries but never removes them, so Get still finds a job after it
        /// has finished or failed.
        /// </summary>
        static readonly object JobLock = new object();

        public static AudiobookJob Get(string id)
        {
            // A null id becomes "" because Dictionary throws on a null key. An unknown id returns
            // null, which Info turns into an "unknown job" reply.
            lock (JobLock) { AudiobookJob j; return Jobs.TryGetValue(id ?? "", out j) ? j : null; }
        }

        public static Dictionary<string, object> Info(AudiobookJob j)
        {
            if (j == null) return new Dictionary<string, object> { { "ok", false }, { "error", "unknown job" } };
            // This is the status reply callers poll. "name" is only the file name of the saved
            // audio and stays null until Run succeeds; "error" is set only on failure.
            return new Dictionary<string, object> { { "ok", true }, { "job", j.Id }, { "state", j.State }, { "pct", j.Pct },
                { "done", j.Done }, { "name", j.File }, { "title", j.Title }, { "error", j.Error },
                { "diary", j.Diary }, { "sources", j.Sources } };
        }

        /// <summary>
        /// Overload without the diary flag; it delegates with diary set to false.
        /// </summary>
        public static AudiobookJob Start(string topic, string kind, int minutes, string voice, bool music, string vaultDir,
            Dictionary<string, object> cfg, Action<string> log, out string err)
        { return Start(topic, kind, minutes, voice, music, false, vaultDir, cfg, log, out err); }
        public static AudiobookJob Start(string topic, string kind, int minutes, string voice, bool music, bool diary,
            string vaultDir, Dictionary<string, object> cfg, Action<string> log, out string err)
        {
            err = null;
            // A topic shorter than 3 characters after trimming is rejected. A longer one is cut to
            // 1500 characters, which keeps the prompts Run builds from it bounded.
            topic = (topic ?? "").Trim();
            if (topic.Length < 3) { err = Lang.T("Please describe the topic and your wishes.", "Bitte beschreibe Thema und Wünsche."); return null; }
            if (topic.Length > 1500) topic = topic.Substring(0, 1500);
            // Any requested length is snapped to 5, 15 or 30 minutes. For example, 7 gives 5, 10
            // gives 15, 25 gives 30, and 0 or a negative number gives 5.
            minutes = (minutes <= 7 ? 5 : minutes <= 20 ? 15 : 30);
            voice = (voice ?? "").Trim();
            // An unknown or unusable voice is cleared rather than rejected, so Run falls back to
            // the voice that Tts.Resolve picks from the config.
            if (voice.Length > 0 && (!Tts.Known(voice) || !Tts.Usable(cfg, voice))) voice = "";
            lock (JobLock)
            {
                // Any job not yet Done blocks a new one. Run sets Done on both success and
                // failure, so a failed job also frees the slot.
                foreach (AudiobookJob j in Jobs.Values)
                    if (!j.Done) { err = Lang.T("An audiobook is already being created - please wait until it is finished.", "Gerade entsteht schon ein Hörbuch - bitte warte, bis es fertig ist."); return null; }
                // Diary jobs are refused up front when no local model is available. That way no
                // job is created that would later need a remote model.
                if (diary && LocalModel(cfg) == null) { err = Lang.T("Stories from your diary are written by the local AI on your PC, so nothing private goes to the internet. Please start LM Studio or Ollama on the PC.", "Geschichten aus deinem Tagebuch schreibt die lokale KI auf deinem PC – damit nichts Privates ins Internet geht. Bitte am PC LM Studio oder Ollama starten."); return null; }
                // The job id is the first 12 hex characters of a GUID in "N" format, which has no
                // dashes.
                AudiobookJob job = new AudiobookJob { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Topic = topic,
                    Kind = KindOf(kind)[0], Minutes = minutes, Voice = voice, Music = music, Diary = diary };
                job.State = Lang.T("Starting …", "Starte …"); Jobs[job.Id] = job;
                // The job is registered before Run is queued, so a caller can poll the returned id
                // at once. Run runs on a pool thread and reports only through the job's fields.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { Run(job, vaultDir, cfg, log); });
                return job;
            }
        }

        /// <summary>
        /// Four stages run in order: plan, write, read aloud, then mix and save. Any exception in
        /// them lands in the final catch, which stores the message and sets Done, so the job always
        /// finishes.
        /// </summary>
        static void Run(AudiobookJob j, string vaultDir, Dictionary<string, object> cfg, Action<string> log)
        {
            try
            {
                string[] kind = KindOf(j.Kind);
                // German is chosen if the TTS helper thinks the topic looks German, or if the UI
                // is German and the topic contains none of the listed English words. For example,
                // with a German UI, "a story about the sea" comes out in English.
                bool de = Tts.LooksGerman(j.Topic) || (Lang.De && !Regex.IsMatch(j.Topic, @"\b(the|and|about|please|story)\b", RegexOptions.IgnoreCase));
                string langWord = de ? "German" : "English";
                bool slow = j.Kind == "sleep" || j.Kind == "journey";
                // The word budget follows the speaking pace. For example, a 15-minute "knowledge"
                // book gets 15*165 = 2475 words, and a 30-minute "sleep" book gets 30*145 = 4350
                // words.
                int totalWords = j.Minutes * (slow ? 145 : 165);
                // 5 minutes gives 1 chapter, 15 gives 3, and 30 gives 5, because Start only passes
                // these three values.
                int chapters = j.Minutes <= 5 ? 1 : (j.Minutes <= 15 ? 3 : 5);
                string craft = "You are an award-winning author and narrator of audiobooks. You write "
                    + kind[3] + " Write everything in " + langWord + ". The text is meant to be READ ALOUD: natural spoken language, "
                    + "short to medium sentences, no headings, no lists, no markdown, no emojis, no stage directions, no sound effects in brackets. "
                    + "Separate paragraphs with a blank line.";

                // diary material: only ever gathered and written locally
                string material = "";
                // Diary jobs collect up to 3500 characters of material first. Fewer than 40
                // characters ends the job with an error before any model is asked.
                if (j.Diary)
                {
                    j.State = Lang.T("Looking through your diary and notes …", "Schaue in dein Tagebuch und deine Notizen …"); j.Pct = 2;
                    int n; material = Audiobook.Material(j.Topic, vaultDir, cfg, 3500, out n); j.Sources = n;
                    if (material.Length < 40) throw new Exception(Lang.T("No matching diary entries or notes found.", "Keine passenden Tagebuch-Einträge oder Notizen gefunden."));
                }
                // the brain chosen for audiobooks ('hoerbuch'); diary audiobooks stay local
                string brainNote;
                // Diary jobs keep the plain config and never use the "hoerbuch" brain choice.
                // Other jobs get that brain's config, and the returned note is not used here.
                Dictionary<string, object> abCfg = j.Diary ? cfg : BrainLibrary.For("hoerbuch", cfg, out brainNote);
                // Every model call goes through this delegate. In diary mode the material is
                // appended to every user prompt, so each part sees it again. A null answer from
                // LocalWrite throws, which fails the whole job.
                Func<string, string, string> write = delegate(string system, string user) {
                    if (!j.Diary) return BrainRouter.Plain(system, user, vaultDir, abCfg);
                    string aerr;
                    string r = LocalWrite(system, user + (material.Length > 0 ? "\n\nPRIVATE MATERIAL from the listener's diary and notes - use real places, moments and feelings as inspiration, stay warm and respectful, no dates, no addresses, no phone numbers:\n" + material : ""), cfg, out aerr);
                    if (r == null) throw new Exception(Lang.T("Local AI: ", "Lokale KI: ") + aerr);
                    return r;
                };

                // ---- 1) the plan: title + chapter list (JSON) ----
                j.State = Lang.T("Planning the audiobook …", "Plane das Hörbuch …"); j.Pct = 3;
                // The plan call asks for a title and exactly the number of chapter summaries as
                // JSON. The answer is parsed leniently below.
                string plan = write(craft + " For this step reply ONLY with JSON.",
                    "Topic and wishes of the listener: " + j.Topic + "\n\nCreate a beautiful title and exactly " + chapters +
                    " chapter(s) with a one-sentence summary each. Total listening time about " + j.Minutes +
                    " minutes. Reply only with JSON like {\"title\":\"...\",\"chapters\":[{\"title\":\"...\",\"summary\":\"...\"}]}");
                string title = ""; List<string[]> chap = new List<string[]>();
                try
                {
                    // The greedy pattern takes everything from the first "{" to the last "}", so
                    // prose around the JSON is ignored. Any parse error is swallowed, leaving the
                    // title and chapter list empty.
                    Match m = Regex.Match(plan ?? "", "\\{[\\s\\S]*\\}");
                    Dictionary<string, object> o = Ser.Deserialize<Dictionary<string, object>>(m.Success ? m.Value : "{}");
                    if (o != null && o.ContainsKey("title")) title = Convert.ToString(o["title"]);
                    ArrayList arr = o != null && o.ContainsKey("chapters") ? o["chapters"] as ArrayList : null;
                    if (arr != null) foreach (object item in arr)
                    {
                        Dictionary<string, object> c = item as Dictionary<string, object>;
                        // Entries that are not objects are skipped, and extra chapters beyond the
                        // requested count are ignored. A missing title or summary becomes "".
                        if (c != null) { chap.Add(new string[] { c.ContainsKey("title") ? Convert.ToString(c["title"]) : "", c.ContainsKey("summary") ? Convert.ToString(c["summary"]) : "" }); if (chap.Count >= chapters) break; }
                    }
                }
                catch { }
                title = Clean(title);
                // If the cleaned title is empty, the topic shortened to 60 characters is used
                // instead. Missing chapters are then padded with empty rows, so chap[ci] always
                // exists.
                if (title.Length == 0) title = ChatStore.Short(j.Topic, 60);
                while (chap.Count < chapters) chap.Add(new string[] { "", "" });
                // The title is set before writing starts, so pollers see it during the long
                // writing phase.
                j.Title = title;

                // ---- 2) the text, chapter by chapter ----
                List<string[]> parts = new List<string[]>();    // title, text
                // lastEnd is not reset between chapters, so the first call for chapter 2 also gets
                // the end of chapter 1 and continues from it.
                string lastEnd = "";
                // For example, 2475 words over 3 chapters gives 825 words per chapter. The floor
                // of 150 words only matters for very small budgets.
                int perChapter = Math.Max(150, totalWords / chapters);
                // For non-diary jobs perPart equals perChapter, so the "must" test passes on the
                // first call and each chapter is one request. Diary jobs ask for 200 words at a
                // time.
                int perPart = j.Diary ? 200 : perChapter;       // local AI writes long texts less reliably in one go
                for (int ci = 0; ci < chapters; ci++)
                {
                    StringBuilder body = new StringBuilder();
                    int got = 0; int guard = 0;
                    // Each pass writes one part of the current chapter. The loop ends when a
                    // "must" part has been written, or when a reply is too short.
                    while (true)
                    {
                        int left = perChapter - got;
                        // A part becomes final once what is left fits in 1.3 parts, or after 11
                        // extra parts. For example, with perChapter 825 and perPart 200, the
                        // threshold is 260: at got 600, left is 225, so that part is final. The
                        // guard caps a chapter at 12 calls.
                        bool must = left <= perPart * 13 / 10 || guard >= 11;
                        // A final part asks for all the remaining words, but at least 120.
                        int want = must ? Math.Max(120, left) : perPart;
                        string what = (chapters > 1 ? Lang.T("Writing chapter " + (ci + 1) + " of " + chapters, "Schreibe Kapitel " + (ci + 1) + " von " + chapters) : Lang.T("Writing the text", "Schreibe den Text"));
                        // "(part n)" is shown only when the chapter is being written in several
                        // parts.
                        j.State = what + (guard > 0 || !must ? Lang.T(" (part " + (guard + 1) + ")", " (Teil " + (guard + 1) + ")") : "") + " …";
                        // Writing covers 5 to 45 percent, with an equal share per chapter that
                        // stays one point below the next chapter's start. For example, with 3
                        // chapters and ci=1, got 400 of 825: 5 + 13 + min(12, 13*400/825 = 6) =
                        // 24.
                        j.Pct = 5 + (40 * ci / chapters) + Math.Min(40 / chapters - 1, (40 / chapters) * got / Math.Max(1, perChapter));
                        // Only the final part of the final chapter is told to end the story. Other
                        // final parts close just the chapter.
                        bool lastPart = (ci == chapters - 1 && must);
                        string user = "Audiobook title: " + title + "\nTopic and wishes: " + j.Topic + "\n\n" +
                            (guard <= 0 ? (chapters > 1 ? "Write chapter " + (ci + 1) + " of " + chapters + (chap[ci][0].Length > 0 ? " (\"" + chap[ci][0] + "\": " + chap[ci][1] + ")" : "") + (must ? "" : ", first part") + ". " : (must ? "Write the complete text. " : "Write the beginning of the text. "))
                                          : "Continue " + (chapters > 1 ? "chapter " + (ci + 1) : "the text") + ". ") +
                            "Length: about " + want + " words - please really write that much. " +
                            (lastEnd.Length > 0 ? "The text so far ended like this: \"" + lastEnd + "\" - continue seamlessly, do not repeat it. " : "") +
                            (lastPart ? "This is the last part - bring it to a calm, satisfying ending. " : (must ? "End this chapter, but not the whole story. " : "Do not end the story yet. ")) +
                            "Do not write a title, start directly with the text.";
                        // The reply is cleaned of markdown, chapter lines and bracketed notes
                        // before its length is checked.
                        string part = Clean(write(craft, user));
                        // An empty or tiny first reply of the whole book fails the job. Later, a
                        // short reply just ends the current chapter with what has been written so
                        // far.
                        if (part.Length < 50) { if (ci == 0 && guard == 0) throw new Exception(Lang.T("The brain did not write a text.", "Das Gehirn hat keinen Text geschrieben.")); break; }
                        if (body.Length > 0) body.Append("\n\n");
                        body.Append(part);
                        // Words are counted as runs of non-whitespace. This count drives the
                        // "left" calculation on the next pass.
                        got += Regex.Matches(part, @"\S+").Count;
                        // The last 400 characters are passed to the next call as the "ended like
                        // this" anchor for a seamless continuation.
                        lastEnd = part.Length > 400 ? part.Substring(part.Length - 400) : part;
                        if (must) break;
                        guard++;
                    }
                    // A chapter with no text is dropped, so parts can be shorter than chapters.
                    // Chapter numbers in the audio and the transcript follow parts.
                    if (body.Length > 0) parts.Add(new string[] { chap[ci][0].Length > 0 ? Clean(chap[ci][0]) : "", body.ToString() });
                }

                // ---- 3) read it aloud chapter by chapter ----
                string voiceId = j.Voice.Length > 0 ? j.Voice : Tts.Resolve(cfg, null);
                // cloud voices are swapped for the default local voice
                if (voiceId.StartsWith("openai:") || voiceId == "eleven")
                    voiceId = Tts.Resolve(new Dictionary<string, object>(), null);
                // The calm kinds are read at 0.92 speed. Above this line, cloud voices were
                // already replaced by the voice Resolve picks from an empty config.
                double speed = slow ? 0.92 : 1.0;
                MemoryStream pcm = new MemoryStream();
                // pieces and gaps are parallel lists: gaps[i] is the number of milliseconds of
                // silence written after pieces[i].
                List<string> pieces = new List<string>(); List<int> gaps = new List<int>();
                // The title is spoken first, followed by a 1.6 s pause.
                pieces.Add(title + "."); gaps.Add(1600);
                for (int ci = 0; ci < parts.Count; ci++)
                {
                    // A chapter is announced (with its title, if any) only when the book has more
                    // than one part, and is followed by a 1.3 s pause.
                    if (parts.Count > 1) { pieces.Add(Lang.T("Chapter ", "Kapitel ") + (ci + 1) + (parts[ci][0].Length > 0 ? ". " + parts[ci][0] + "." : ".")); gaps.Add(1300); }
                    // The text is split on blank lines and also on single line breaks, so every
                    // line becomes its own paragraph.
                    foreach (string para in Regex.Split(parts[ci][1], @"\n\s*\n|\r?\n"))
                    {
                        // Each TTS call gets at most about 1800 characters, cut at sentence ends
                        // by Split.
                        foreach (string sen in Split(para.Trim(), 1800))
                        {
                            // Pieces of 0 or 1 characters are skipped. Sentences are followed by
                            // 1.1 s of silence for calm kinds and 0.65 s otherwise.
                            if (sen.Length > 1) { pieces.Add(sen); gaps.Add(slow ? 1100 : 650); }
                        }
                    }
                    // The pause after a chapter's last piece is raised to 2.2 s to mark the
                    // chapter break.
                    if (gaps.Count > 0) gaps[gaps.Count - 1] = 2200;
                }
                for (int pi = 0; pi < pieces.Count; pi++)
                {
                    j.State = Lang.T("Reading aloud … ", "Lese vor … ") + (100 * pi / pieces.Count) + " %";
                    // Reading aloud covers 45 to 90 percent. For example, piece 50 of 200 gives 45
                    // + 11 = 56.
                    j.Pct = 45 + (45 * pi / pieces.Count);
                    string format; double seconds; string engine;
                    byte[] wav = Tts.Make(pieces[pi], cfg, voiceId, speed, "b", out format, out seconds, out engine);
                    // Audio is added only when Make returns a WAV. A failed piece still gets its
                    // silence, so the timing around it is kept.
                    if (wav != null && format.Contains("wav")) AppendWav(pcm, wav, 22050);
                    Silence(pcm, 22050, gaps[pi]);
                }
                // 44100 bytes is one second of 16-bit mono at 22050 Hz. Less than that means
                // almost no speech was made, and the last TTS error is added to the message.
                if (pcm.Length < 44100) throw new Exception(Lang.T("Reading aloud did not work.", "Vorlesen hat nicht geklappt.") + " " + Tts.LastError);

                // ---- 4) background + saving ----
                byte[] bigWav = pcm.ToArray();
                // The ambient mix adds 3 s of music before the voice and 4 s after it.
                if (j.Music) { j.State = Lang.T("Adding soft background sounds …", "Lege leise Hintergrundklänge darunter …"); j.Pct = 92; bigWav = AddAmbient(bigWav, 22050, slow); }
                j.State = Lang.T("Saving …", "Speichere …"); j.Pct = 96;
                string dir = Creator.Dir(vaultDir, "audio");
                // The name is made of the current date and time to the minute plus the cleaned
                // title, so the MP3, the WAV fallback and the transcript all share one base name.
                string baseName = "Hoerbuch_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + "_" + Safe(title);
                string tmp = Path.Combine(Path.GetTempPath(), baseName + ".wav");
                // The full WAV goes to the temp folder first, so ffmpeg has a file to read and
                // only the final format ends up in the gallery folder.
                File.WriteAllBytes(tmp, Tts.Wav(bigWav, 22050));
                string saved = null;
                string ff = FindFfmpeg();
                if (ff != null)
                {
                    string mp3 = Path.Combine(dir, baseName + ".mp3");
                    try
                    {
                        // The arguments give mono 64 kbit/s MP3 with title and artist tags. Quotes
                        // in the title become apostrophes and backslashes become slashes, so the
                        // quoted argument cannot be broken.
                        using (System.Diagnostics.Process fp = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ff,
                            "-y -loglevel error -i \"" + tmp + "\" -ac 1 -codec:a libmp3lame -b:a 64k -metadata title=\"" + title.Replace("\"", "'").Replace("\\", "/") + "\" -metadata artist=\"AI Spirit\" \"" + mp3 + "\"")
                        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true }))
                        { fp.StandardError.ReadToEnd(); fp.WaitForExit(600000); }
                        // The MP3 counts only if it exists and is larger than 1000 bytes.
                        // Otherwise, or on any exception, the WAV copy below is used.
                        if (File.Exists(mp3) && new FileInfo(mp3).Length > 1000) saved = mp3;
                    }
                    catch { saved = null; }
                }
                // The fallback copies the temp WAV into the gallery folder, overwriting a file
                // with the same name.
                if (saved == null) { saved = Path.Combine(dir, baseName + ".wav"); File.Copy(tmp, saved, true); }
                try { File.Delete(tmp); } catch { }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("🎧 " + title); sb.AppendLine(); sb.AppendLine(Lang.T("Topic: ", "Thema: ") + j.Topic); sb.AppendLine();
                for (int ci = 0; ci < parts.Count; ci++) { if (parts.Count > 1) sb.AppendLine(Lang.T("Chapter ", "Kapitel ") + (ci + 1) + (parts[ci][0].Length > 0 ? ": " + parts[ci][0] : "")); sb.AppendLine(parts[ci][1]); sb.AppendLine(); }
                // The transcript takes the audio's name with a .txt extension and is written as
                // UTF-8 without a BOM.
                File.WriteAllText(Path.ChangeExtension(saved, ".txt"), sb.ToString(), new UTF8Encoding(false));

                // Done is set last, so a poller that sees Done also sees File and the final state.
                j.File = Path.GetFileName(saved); j.State = Lang.T("Done - in your gallery.", "Fertig - in deiner Galerie."); j.Pct = 100; j.Done = true;
                if (log != null) log(Lang.T("Audiobook ready: ", "Hörbuch fertig: ") + title);
            }
            catch (Exception e) { j.Error = e.Message; j.State = Lang.T("Did not work: ", "Hat nicht geklappt: ") + e.Message; j.Done = true; }
        }

        // ---- material for diary audiobooks: notes found in the user's vault ----
        public static string Material(string topic, string vaultDir, Dictionary<string, object> cfg, int maxChars, out int count)
        {
            // Material is gathered in four stages until maxChars or the source cap is reached:
            // ranked vault search hits, diary files that contain the topic words, the newest diary
            // files, and finally the dated diary. Each later stage runs only if needed, and count
            // reports how many excerpts were added.
            count = 0;
            Dictionary<string, int> scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> words = new List<string>();
            // Search words are letter runs of at least 4 characters, lowercased, not in Stop, and
            // without duplicates. At most 6 are kept.
            foreach (Match m in Regex.Matches(topic ?? "", @"\p{L}{4,}"))
            {
                string w = m.Value.ToLowerInvariant();
                if (Array.IndexOf(Stop, w) < 0 && !words.Contains(w)) words.Add(w);
                if (words.Count >= 6) break;
            }
            // Each word asks VaultSearch for up to 25 hits, and hit[1] is used as the file path. A
            // file found by several words collects points from each.
            foreach (string w in words)
                foreach (string[] hit in VaultSearch.Search(w, vaultDir, cfg, 25))
                {
                    string f = hit[1];
                    string lf = f.ToLowerInvariant();
                    // Creation, safety and memory folders are skipped, as are .json and .log
                    // files.
                    if (lf.Contains("07_creations") || lf.Contains("99_sicherheits") || lf.Contains("02_spirit_brain_memory") || lf.EndsWith(".json") || lf.EndsWith(".log")) continue;
                    // Diary-like paths count 3 per hit and others count 1. For example, a diary
                    // note found by two words scores 6, while an ordinary note found by three
                    // words scores 3.
                    int bonus = (lf.Contains("06_diary") || lf.Contains("tagebuch") || lf.Contains("diary") || lf.Contains("05_spirit_eingang")) ? 3 : 1;
                    int cur; scores.TryGetValue(f, out cur); scores[f] = cur + bonus;
                }
            List<KeyValuePair<string, int>> ranked = new List<KeyValuePair<string, int>>(scores);
            ranked.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
            StringBuilder sb = new StringBuilder();
            // With maxChars 3500, each excerpt is up to 700 characters. The floor of 500 applies
            // when maxChars is small.
            int per = Math.Max(500, maxChars / 5);
            foreach (KeyValuePair<string, int> kv in ranked)
            {
                // This stage adds at most 6 excerpts. Previews shorter than 30 characters do not
                // count.
                if (sb.Length >= maxChars || count >= 6) break;
                string preview = Regex.Replace(VaultSearch.Preview(kv.Key, per), @"\s+", " ").Trim();
                if (preview.Length < 30) continue;
                sb.Append("--- " + Path.GetFileNameWithoutExtension(kv.Key) + " ---\n" + preview + "\n");
                count++;
            }
            // the diary folders: notes that contain the topic's words, otherwise the most recent entries
            List<KeyValuePair<string, int>> fileMatches = new List<KeyValuePair<string, int>>();
            // recent collects every .md or .txt diary file of fitting size, whatever the words. It
            // is used only if no excerpt is found at all.
            List<FileInfo> recent = new List<FileInfo>();
            foreach (string d in DiaryDirs(vaultDir, cfg))
            {
                try
                {
                    foreach (string full in Directory.GetFiles(d, "*.*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(full).ToLowerInvariant();
                        if (ext != ".md" && ext != ".txt") continue;
                        FileInfo fi = new FileInfo(full);
                        // Files under 40 bytes or over 2,000,000 bytes are ignored entirely.
                        if (fi.Length < 40 || fi.Length > 2000000) continue;
                        recent.Add(fi);
                        // Without search words, files are only gathered for the recency fallback
                        // and never read here.
                        if (words.Count == 0) continue;
                        string low;
                        try { low = File.ReadAllText(full, Encoding.UTF8).ToLowerInvariant(); }
                        catch { continue; }
                        int hits = 0;
                        foreach (string w in words)
                        {
                            int at = 0;
                            // Occurrences are counted as ordinal substrings of the lowercased
                            // text. Once the total passes 50, only the current word's scan stops,
                            // but the file's score stays above 50.
                            while ((at = low.IndexOf(w, at, StringComparison.Ordinal)) >= 0) { hits++; at += w.Length; if (hits > 50) break; }
                        }
                        if (hits > 0) fileMatches.Add(new KeyValuePair<string, int>(full, hits));
                    }
                }
                catch { }
            }
            fileMatches.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
            foreach (KeyValuePair<string, int> kv in fileMatches)
            {
                // Together with the first stage, this allows up to 7 excerpts in total.
                if (sb.Length >= maxChars || count >= 7) break;
                // ReadPart centres the excerpt on the first topic word it finds, instead of taking
                // the file's beginning.
                string preview = ReadPart(kv.Key, words, per);
                if (preview.Length < 30) continue;
                sb.Append("--- " + Path.GetFileNameWithoutExtension(kv.Key) + " ---\n" + preview + "\n");
                count++;
            }
            // The newest files come first. This runs only when neither search stage added
            // anything.
            if (count == 0)
            {
                recent.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
                foreach (FileInfo fi in recent)
                {
                    if (sb.Length >= maxChars || count >= 6) break;
                    string preview = ReadPart(fi.FullName, words, per);
                    if (preview.Length < 30) continue;
                    sb.Append("--- " + Path.GetFileNameWithoutExtension(fi.Name) + " ---\n" + preview + "\n");
                    count++;
                }
            }
            // still nothing: the AI's own dated diary
            if (count == 0)
                foreach (string d in Diary.Days(vaultDir))
                {
                    // This last fallback takes entries from Diary.Days in the order it returns
                    // them, each cut to per characters, with the day as the heading.
                    if (sb.Length >= maxChars || count >= 7) break;
                    string rawDay = Diary.Read(vaultDir, d);
                    string preview = Regex.Replace(rawDay, @"\s+", " ").Trim();
                    if (preview.Length < 30) continue;
                    sb.Append("--- " + d + " ---\n" + (preview.Length > per ? preview.Substring(0, per) : preview) + "\n");
                    count++;
                }
            // The result is cut hard to maxChars. The last excerpt can therefore end mid-word.
            return sb.Length <= maxChars ? sb.ToString() : sb.ToString().Substring(0, maxChars);
        }

        // The folders a writer keeps their diary in: the like-named folders of the vault plus any extra paths
        // the user configured (diary_dirs, ';'-separated - e.g. "D:\Tagebuecher" or the own vault's diary).
        public static List<string> DiaryDirs(string vaultDir, Dictionary<string, object> cfg)
        {
            // The vault's own diary and inbox folders are included only if they exist, then the
            // extra paths from "diary_dirs".
            List<string> l = new List<string>();
            string[] own = new string[] { Path.Combine(vaultDir, "06_Diary"), Path.Combine(vaultDir, "05_Spirit_Eingang"), SpiritPaths.P("Obsidian_Vault\\04_Tagebuch_Eintraege") };
            foreach (string d in own) if (Directory.Exists(d)) l.Add(d);
            // Extra paths must be longer than 3 characters after trimming and must exist. Exact
            // duplicates of folders already listed are skipped.
            foreach (string d in BrainRouter.S(cfg, "diary_dirs").Split(';'))
                if (d.Trim().Length > 3 && Directory.Exists(d.Trim()) && !l.Contains(d.Trim())) l.Add(d.Trim());
            return l;
        }
        // a part of a long note: the first characters, or around the first match
        static string ReadPart(string f, List<string> words, int per)
        {
            // Whitespace is collapsed before anything else, so a leading front-matter block sits
            // on one line and the non-greedy pattern removes only up to its first closing "---".
            // An unreadable file returns "".
            string t;
            try { t = Regex.Replace(File.ReadAllText(f, Encoding.UTF8), @"\s+", " ").Trim(); }
            catch { return ""; }
            t = Regex.Replace(t, @"^---.*?---\s*", "");
            if (t.Length <= per) return t;
            int at = -1; string low = t.ToLowerInvariant();
            // The first word in list order that appears sets the anchor, not the earliest match in
            // the text.
            foreach (string w in words) { at = low.IndexOf(w, StringComparison.Ordinal); if (at >= 0) break; }
            // The window starts a third of a window before the match and is clamped to the text.
            // For example, with per 700, a length of 5000 and a match at 3000, it starts at
            // min(4300, 3000-233) = 2767.
            int start = at < 0 ? 0 : Math.Max(0, Math.Min(t.Length - per, at - per / 3));
            return t.Substring(start, per);
        }

        /// <summary>The locally running model for diary audiobooks - the AI on the user's PC.</summary>
        public static string[] LocalModel(Dictionary<string, object> cfg)
        {
            // LocalModel simply passes through BrainRouter.EffectiveLocal. Start and LocalWrite
            // both rely on it returning null when no local model is available.
            return BrainRouter.EffectiveLocal(cfg);
        }
        // a loaded model; Zwilling excluded, Typhoon skipped
        public static string[] LoadedLocal()
        {
            // The port 1234 server is asked for its model list first. The first loaded llm or vlm
            // whose id contains neither "zwilling" nor "typhoon" wins. Any failure moves on to the
            // port 11434 check.
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:1234/api/v0/models");
                req.Timeout = 3000; req.Proxy = null;
                string body; using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse()) using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd();
                Dictionary<string, object> o = Ser.Deserialize<Dictionary<string, object>>(body);
                ArrayList data = o != null && o.ContainsKey("data") ? o["data"] as ArrayList : null;
                string other = null;
                if (data != null) foreach (object it in data)
                {
                    Dictionary<string, object> m = it as Dictionary<string, object>;
                    if (m == null) continue;
                    string state = BrainRouter.S(m, "state"), type = BrainRouter.S(m, "type"), id = BrainRouter.S(m, "id").ToLowerInvariant();
                    if (state != "loaded" || (type != "llm" && type != "vlm")) continue;
                    if (id.IndexOf("zwilling") >= 0) continue;
                    // An id containing "typhoon" is remembered in other but skipped, so the search
                    // goes on.
                    if (id.IndexOf("typhoon") >= 0) { if (other == null) other = BrainRouter.S(m, "id"); continue; }
                    return new string[] { "lmstudio", BrainRouter.S(m, "id") };
                }
            }
            catch { }
            try
            {
                // The port check runs first. Throwing here lets the catch skip the request when
                // the port is closed.
                if (!BrainRouter.PortOffenOeffentlich(11434))
                    throw new Exception("ollama aus");
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:11434/api/ps");
                req.Timeout = 3000; req.Proxy = null;
                string body; using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse()) using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd();
                Dictionary<string, object> o = Ser.Deserialize<Dictionary<string, object>>(body);
                ArrayList models = o != null && o.ContainsKey("models") ? o["models"] as ArrayList : null;
                if (models != null && models.Count > 0)
                {
                    // Only the first running model is looked at, and a name containing "embed" is
                    // not used as a writer. Otherwise the method returns null.
                    string name = BrainRouter.S(models[0] as Dictionary<string, object>, "name");
                    if (name.Length > 0 && !name.Contains("embed")) return new string[] { "ollama", name };
                }
            }
            catch { }
            return null;
        }

        /// <summary>Sends a system+user pair to the locally running AI and returns its answer. Always local - diary material never leaves the PC.</summary>
        public static string LocalWrite(string system, string user, Dictionary<string, object> cfg, out string err)
        {
            // LocalWrite returns the cleaned answer text, or null with err filled in. It never
            // throws, so callers such as Run's write delegate decide what a failure means.
            err = "";
            string[] m = LocalModel(cfg);
            if (m == null) { err = Lang.T("no local AI running", "keine lokale KI gestartet"); return null; }
            try
            {
                // Both servers are called through the OpenAI-style chat completions path, and only
                // the port differs.
                string url = m[0] == "ollama" ? "http://127.0.0.1:11434/v1/chat/completions" : "http://127.0.0.1:1234/v1/chat/completions";
                // Qwen3 thinks before it answers and can spend the answer budget on that - /no_think turns it off
                if (m[1].ToLowerInvariant().Contains("qwen3")) user += " /no_think";
                // some models take no system message - the rules then travel in the prompt
                object[] msgs = BrainRouter.NoSystemRole(m[1])
                    ? new object[] { new Dictionary<string, object> { { "role", "user" }, { "content", system + "\n\n" + user } } }
                    : new object[] { new Dictionary<string, object> { { "role", "system" }, { "content", system } },
                                     new Dictionary<string, object> { { "role", "user" }, { "content", user } } };
                // Each part is capped at 3000 tokens at temperature 0.8. Diary parts ask for about
                // 200 words, which fits well within this.
                Dictionary<string, object> req = new Dictionary<string, object> {
                    { "model", m[1] }, { "max_tokens", 3000 }, { "temperature", 0.8 },
                    { "messages", msgs } };
                // long timeouts: a slower local model may need many minutes for one part
                System.Net.HttpWebRequest web = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // The connection and read timeouts are 900000 ms (15 minutes) each, and no proxy
                // is used, so the request goes straight to the loopback address.
                web.Method = "POST"; web.ContentType = "application/json"; web.Timeout = 900000; web.ReadWriteTimeout = 900000; web.Proxy = null;
                byte[] payload = Encoding.UTF8.GetBytes(Ser.Serialize(req));
                using (System.IO.Stream stream = web.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                string json; using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)web.GetResponse()) using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = r.ReadToEnd();
                Dictionary<string, object> o = Ser.Deserialize<Dictionary<string, object>>(json);
                ArrayList choices = o != null && o.ContainsKey("choices") ? o["choices"] as ArrayList : null;
                // Only the first choice's message content is used. A missing content becomes "",
                // which leads to the "empty answer" error below.
                Dictionary<string, object> msg = choices != null && choices.Count > 0 ? (choices[0] as Dictionary<string, object>)["message"] as Dictionary<string, object> : null;
                string text = msg != null && msg.ContainsKey("content") && msg["content"] != null ? msg["content"].ToString() : "";
                // Reasoning blocks between think tags are removed, so only the spoken text is
                // left.
                text = Regex.Replace(text, "<think>[\\s\\S]*?</think>", "").Trim();
                if (text.Length == 0) { err = Lang.T("empty answer", "leere Antwort"); return null; }
                return text;
            }
            catch (System.Net.WebException we)
            {
                err = we.Message;
                // If the server sent an error body, its first "message" value (up to 200
                // characters) replaces the generic exception text. Parsing failures are ignored.
                try { if (we.Response != null) using (StreamReader r = new StreamReader(we.Response.GetResponseStream())) { Match mm = Regex.Match(r.ReadToEnd(), "\"message\"\\s*:\\s*\"([^\"]{0,200})"); if (mm.Success) err = mm.Groups[1].Value; } } catch { }
                return null;
            }
            catch (Exception e) { err = e.Message; return null; }
        }

        /// <summary>
        /// Clean strips model formatting. For example, "## **Chapter 2: Night**\n[soft music] The
        /// moon rose." becomes "The moon rose.": the heading hashes and asterisks go first, then
        /// the chapter line, then the bracketed note of up to 60 characters, then outer straight or
        /// curly quotes.
        /// </summary>
        static string Clean(string t)
        {
            t = t ?? "";
            t = Regex.Replace(t, @"(?m)^\s*#+\s*", "");
            t = Regex.Replace(t, @"[*_`~]+", "");
            t = Regex.Replace(t, @"(?m)^\s*(Kapitel|Chapter)\s+\d+[^\n]*\n", "");
            t = Regex.Replace(t, @"\[[^\]]{0,60}\]", "");
            return t.Trim().Trim('"', '“', '”', '„').Trim();
        }
        static string Safe(string t)
        {
            // Only letters, digits, spaces, underscores and hyphens are kept, and spaces become
            // underscores. For example, "Der Mond & die Sterne!" becomes "Der_Mond__die_Sterne".
            // The result is capped at 50 characters, and an empty result becomes "Hoerbuch".
            string s = Regex.Replace(t ?? "", @"[^\p{L}\p{N} _-]", "").Trim().Replace(' ', '_');
            return s.Length > 50 ? s.Substring(0, 50) : (s.Length > 0 ? s : "Hoerbuch");
        }
        // sentences, none longer than max
        static List<string> Split(string t, int max)
        {
            // Text up to max characters comes back as one piece. Longer text is packed greedily
            // from sentence-sized matches ending in . ! ? or an ellipsis.
            List<string> l = new List<string>();
            if (t.Length <= max) { l.Add(t); return l; }
            string acc = "";
            foreach (Match m in Regex.Matches(t, @"[^.!?…]+[.!?…]*\s*"))
            {
                // A new piece starts only when adding the next sentence would pass max and the
                // current piece is not empty. A single sentence longer than max therefore stays
                // whole.
                if (acc.Length + m.Value.Length > max && acc.Length > 0) { l.Add(acc.Trim()); acc = ""; }
                acc += m.Value;
            }
            if (acc.Trim().Length > 0) l.Add(acc.Trim());
            return l;
        }
        static void Silence(MemoryStream pcm, int rate, int ms)
        {
            // Writes zero samples, 2 bytes each. For example, 650 ms at 22050 Hz is 14332 samples,
            // or 28664 bytes.
            byte[] z = new byte[(rate * ms / 1000) * 2]; pcm.Write(z, 0, z.Length);
        }
        // appends a 16-bit WAV as 16-bit mono at the target rate
        static void AppendWav(MemoryStream pcm, byte[] wav, int target)
        {
            // The defaults mean mono 16-bit at the target rate, for files without a fmt chunk.
            // Parsing starts at offset 12, which skips the RIFF header and the WAVE tag.
            int ch = 1, rate = target, bits = 16, pos = 12, dataAt = -1, dataLen = 0;
            while (pos + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, pos, 4);
                int clen = BitConverter.ToInt32(wav, pos + 4);
                // Inside the fmt chunk, the channel count sits at offset 2, the sample rate at
                // offset 4, and bits per sample at offset 14 (counted from the chunk data).
                if (id == "fmt ") { ch = BitConverter.ToInt16(wav, pos + 10); rate = BitConverter.ToInt32(wav, pos + 12); bits = BitConverter.ToInt16(wav, pos + 22); }
                else if (id == "data") { dataAt = pos + 8; dataLen = Math.Min(clen < 0 ? wav.Length : clen, wav.Length - dataAt); break; }
                // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
                pos += 8 + clen + (clen & 1);
            }
            // Only 16-bit PCM is handled. Without a data chunk, or at any other bit depth, nothing
            // is appended and the caller's silence still follows.
            if (dataAt < 0 || bits != 16) return;
            int n = dataLen / 2 / Math.Max(1, ch);
            short[] mono = new short[n];
            for (int i = 0; i < n; i++)
            {
                // Channels are averaged into mono. For example, stereo samples 1000 and -200 give
                // 400.
                int s = 0; for (int c = 0; c < ch; c++) s += BitConverter.ToInt16(wav, dataAt + (i * ch + c) * 2);
                mono[i] = (short)(s / ch);
            }
            short[] outS = mono;
            // Resampling is linear interpolation. For example, 24000 input samples at 24000 Hz
            // become 22050 output samples, with output i reading from position i*24000/22050
            // between two neighbours.
            if (rate != target && rate > 0) { int m2 = (int)((long)n * target / rate); outS = new short[m2]; for (int i = 0; i < m2; i++) { double p = (double)i * rate / target; int k = (int)p; double f = p - k; short a = mono[Math.Min(k, n - 1)], b = mono[Math.Min(k + 1, n - 1)]; outS[i] = (short)(a + (b - a) * f); } }
            byte[] o = new byte[outS.Length * 2]; Buffer.BlockCopy(outS, 0, o, 0, o.Length);
            pcm.Write(o, 0, o.Length);
        }
        // quiet self-made music: a soft chord pad (chords change every 20 s), very soft noise,
        // fade in + out; the reader's voice stays in front.
        static byte[] AddAmbient(byte[] voice, int rate, bool calm)
        {
            // The voice is copied into a longer buffer, so 3 s of music lead in and 4 s trail out.
            // The bed is then added sample by sample.
            int n = voice.Length / 2;
            int pad = rate * 3;                       // 3 s music before the voice
            short[] mix = new short[n + pad + rate * 4];
            for (int i = 0; i < n; i++) mix[pad + i] = BitConverter.ToInt16(voice, i * 2);
            // four chords, one per 20 s
            double[][] chords = new double[][] {
                new double[] { 110.00, 164.81, 220.00, 277.18 }, new double[] { 98.00, 146.83, 196.00, 246.94 },
                new double[] { 87.31, 130.81, 174.61, 220.00 }, new double[] { 98.00, 146.83, 196.00, 293.66 } };
            // The bed's peak level is 900 for calm kinds and 650 otherwise, on the 16-bit scale.
            double level = calm ? 900 : 650;          // out of 32768
            // Each chord lasts 20 s (441000 samples at 22050 Hz), so the four chords repeat every
            // 80 s.
            double chordLen = rate * 20.0;
            // The fixed seed makes the noise the same on every run. f1 holds the filtered noise
            // value from one sample to the next.
            Random rnd = new Random(7); double f1 = 0;
            for (int i = 0; i < mix.Length; i++)
            {
                int ci = (int)(i / chordLen) % chords.Length;
                int ci2 = (ci + 1) % chords.Length;
                double tInC = (i % chordLen) / chordLen;                       // crossfade at chord change
                // During the last 15 % of each chord (3 s), blend rises from 0 to 1 and the
                // frequencies glide into the next chord.
                double blend = tInC > 0.85 ? (tInC - 0.85) / 0.15 : 0;
                double t = (double)i / rate;
                double v = 0;
                for (int k = 0; k < 4; k++)
                {
                    double fr = chords[ci][k] * (1 - blend) + chords[ci2][k] * blend;
                    // Each of the four tones has its own slow amplitude swell, between 0.2 and 1.0
                    // at 0.05 to 0.11 Hz, with different phase offsets, so the pad keeps moving.
                    v += Math.Sin(2 * Math.PI * fr * t + k) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * (0.05 + 0.02 * k) * t + k * 1.7));
                }
                // This one-pole low-pass smooths white noise into a soft rumble.
                f1 += (rnd.NextDouble() * 2 - 1 - f1) * 0.02;                  // soft noise floor
                // The four tones are averaged, and 0.8 of the filtered noise is added.
                v = v / 4 + f1 * 0.8;
                // The bed fades in over the first 3 s and out over the last 4 s, which match the
                // padding added around the voice.
                double env = Math.Min(1, i / (rate * 3.0)) * Math.Min(1, (mix.Length - i) / (rate * 4.0));
                int s = mix[i] + (int)(v * level * env);
                // The sum is clamped to the 16-bit range, so loud voice peaks clip instead of
                // wrapping around.
                mix[i] = (short)Math.Max(-32768, Math.Min(32767, s));
            }
            byte[] o = new byte[mix.Length * 2]; Buffer.BlockCopy(mix, 0, o, 0, o.Length);
            return o;
        }
        /// <summary>
        /// ffmpeg is looked up in three places in order: every PATH entry (with quotes removed),
        /// then fixed install paths, then a recursive search of FFmpeg package folders under
        /// LocalApplicationData. Null means there is no MP3 output, and Run saves WAV instead.
        /// </summary>
        public static string FindFfmpeg()
        {
            // the machine-wide ffmpeg first (PATH, the app's own copy, winget install) - shortest scans first
            try
            {
                foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                    try { if (p.Trim().Length > 0 && File.Exists(Path.Combine(p.Trim().Trim('"'), "ffmpeg.exe"))) return Path.Combine(p.Trim().Trim('"'), "ffmpeg.exe"); } catch { }
                // The app's own tools copy is checked first, then two common install paths on
                // drive C.
                foreach (string p in new string[] { SpiritPaths.P("tools\\ffmpeg\\bin\\ffmpeg.exe"), "C:\\ffmpeg\\bin\\ffmpeg.exe", "C:\\Program Files\\ffmpeg\\bin\\ffmpeg.exe" })
                    if (File.Exists(p)) return p;
                string wg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WinGet\\Packages");
                if (Directory.Exists(wg))
                    foreach (string d in Directory.GetDirectories(wg, "*FFmpeg*"))
                        foreach (string hit in Directory.GetFiles(d, "ffmpeg.exe", SearchOption.AllDirectories))
                            return hit;
            }
            catch { }
            return null;
        }

        // ---------- MCP tool ----------
        public static bool Handles(string n) { return n == "spirit_audiobook"; }
        /// <summary>
        /// This is a JSON Schema object for the tool's arguments, and only topic is required. The
        /// voice named in ToolList is not listed here, and Execute passes an empty voice.
        /// </summary>
        public static Dictionary<string, object> Schema(string n)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["topic"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Topic and wishes of the user, in their words" } };
            p["kind"] = new Dictionary<string, object> { { "type", "string" }, { "enum", new string[] { "sleep", "journey", "knowledge", "adventure", "motivation" } } };
            p["minutes"] = new Dictionary<string, object> { { "type", "integer" }, { "description", "5, 15 or 30" } };
            p["music"] = new Dictionary<string, object> { { "type", "boolean" }, { "description", "Soft background sounds (default true)" } };
            p["from_diary"] = new Dictionary<string, object> { { "type", "boolean" }, { "description", "Use the user's own diary entries and notes as material (written by the local AI only)" } };
            return new Dictionary<string, object> { { "type", "object" }, { "properties", p }, { "required", new string[] { "topic" } } };
        }
        /// <summary>
        /// Each row holds a tool name and its English description.
        /// </summary>
        public static readonly string[][] ToolList = new string[][] {
            new string[] { "spirit_audiobook", "Creates an audiobook (a pleasant text read aloud) about a topic in the background and saves it in the user's gallery. kind = sleep | journey | knowledge | adventure | motivation; minutes = 5 | 15 | 30; optional voice id (GREEN)." } };
        /// <summary>
        /// This is the tool definition for MCP clients, with a German description and the schema
        /// from Schema.
        /// </summary>
        public static Dictionary<string, object> McpDef()
        {
            return new Dictionary<string, object> { { "name", "spirit_audiobook" },
                { "description", "Erstellt im Hintergrund ein Hoerbuch (angenehmer vorgelesener Text) zu einem Thema und legt es in die Galerie des Nutzers (GRUEN)." },
                { "inputSchema", Schema("spirit_audiobook") } };
        }
        /// <summary>
        /// Execute returns null for tools it does not handle. Otherwise it starts a job and replies
        /// at once with the job id, or with the error from Start.
        /// </summary>
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (!Handles(tool)) return null;
            // Missing, null or non-string arguments are read as text, and a missing key becomes
            // "".
            Func<string, string> Str = delegate(string k) { object v; return args != null && args.TryGetValue(k, out v) && v != null ? v.ToString() : ""; };
            // Minutes that do not parse default to 15. Start then snaps any number to 5, 15 or 30.
            int minutes; if (!int.TryParse(Str("minutes"), out minutes)) minutes = 15;
            // Music is on unless the value is exactly "false" (case ignored). from_diary is on
            // only for "true".
            bool music = Str("music").ToLowerInvariant() != "false";
            string err;
            AudiobookJob job = Start(Str("topic"), Str("kind"), minutes, "", music, Str("from_diary").ToLowerInvariant() == "true", vaultDir, cfg, null, out err);
            Dictionary<string, object> r = new Dictionary<string, object> { { "tier", "GRUEN" } };
            if (job == null) { r["ok"] = false; r["error"] = err; return r; }
            r["ok"] = true; r["job"] = job.Id;
            r["message"] = Lang.T("The audiobook is being created in the background (a few minutes). It will appear in the gallery (app: Gallery).", "Das Hörbuch entsteht jetzt im Hintergrund (ein paar Minuten). Es erscheint in der Galerie (App: Galerie).");
            // The audit entry is written only after a job has started, with the topic shortened to
            // 80 characters.
            CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_audiobook", ChatStore.Short(Str("topic"), 80));
            return r;
        }

        /// <summary>
        /// Material compares these against lowercased words of at least 4 letters. Words found here
        /// never become search terms.
        /// </summary>
        static readonly string[] Stop = new string[] { "eine", "einer", "einen", "einem", "über", "ueber", "meine", "meiner", "meinem", "meinen", "mein", "geschichte",
            "hörbuch", "hoerbuch", "ruhige", "ruhig", "schöne", "schoen", "bitte", "über", "story", "about", "with", "from", "mache", "machen", "soll", "sollte",
            "einschlafgeschichte", "fantasiereise", "audiobook", "please", "this", "that", "dieser", "diese", "habe", "hatte", "aus", "zeit" };

        /// <summary>
        /// One shared serializer handles plans, model replies and request bodies. It allows JSON up
        /// to 16 MiB.
        /// </summary>
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }
}
