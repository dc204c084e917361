/*
 * Keeps a JSON registry of script pipelines inside the vault and runs their steps as child
 * processes. Load reads the registry, seeding it through WriteDefaults on first use, and Save
 * writes it back with a backup and a small indenter; Find resolves a pipeline by id or name. Start
 * runs one step or all steps on a background thread and streams every output line through Emit
 * into a timestamped log and the Output event. The static Busy, _cancel and _proc fields tie the
 * worker to Stop and to status queries. The MCP section exposes listing, running and status over
 * these same calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// <summary>Studio pipelines: registry + runner (Video, Image, Audio, Diary).
    /// Pipelines are configured on the Studio screen; Spirit (and anything over MCP) can
    /// list them and run a step. Config lives in the vault: 05_Studio\studio_pipelines.json.</summary>
    public static class Studio
    {
        // ---- paths ----

        public static string Dir(string vaultDir) { string d = Path.Combine(vaultDir, "05_Studio"); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Goes through Dir, so asking for the path also creates the 05_Studio folder.
        /// </summary>
        public static string RegistryPath(string vaultDir) { return Path.Combine(Dir(vaultDir), "studio_pipelines.json"); }

        // ---- registry io ----

        public static List<StudioPipeline> Load(string vaultDir)
        {
            // When the registry file is missing, WriteDefaults builds and saves one before it is
            // read; an exception thrown there is not caught by this method.
            string p = RegistryPath(vaultDir);
            if (!File.Exists(p)) { WriteDefaults(vaultDir); }
            var list = new List<StudioPipeline>();
            try
            {
                var j = new JavaScriptSerializer();
                var root = j.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
                // A missing or non-array 'pipelines' key yields an empty list, and entries that
                // are not JSON objects are skipped.
                ArrayList arr = root.ContainsKey("pipelines") ? root["pipelines"] as ArrayList : null;
                if (arr != null)
                {
                    foreach (object o in arr)
                    {
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        if (d == null) { continue; }
                        var pl = new StudioPipeline();
                        // S turns missing or null keys into empty strings, so every string
                        // property is non-null after loading.
                        pl.Id = S(d, "id"); pl.Name = S(d, "name"); pl.Category = S(d, "category");
                        pl.Description = S(d, "description"); pl.Notes = S(d, "notes");
                        pl.Python = S(d, "python"); pl.WorkDir = S(d, "workdir"); pl.Guide = S(d, "guide");
                        pl.Folder = S(d, "output_folder");
                        ArrayList steps = d.ContainsKey("steps") ? d["steps"] as ArrayList : null;
                        if (steps != null)
                        {
                            foreach (object so in steps)
                            {
                                Dictionary<string, object> sd = so as Dictionary<string, object>;
                                if (sd != null)
                                {
                                    pl.Steps.Add(new StudioStep { Name = S(sd, "name"), Script = S(sd, "script"), Args = S(sd, "args") });
                                }
                            }
                        }
                        // A blank id is derived from the name: "Sleep Video (Hybrid)" lowercases
                        // to "sleep video (hybrid)", each run of other characters becomes "_"
                        // giving "sleep_video_hybrid_", and the trim yields "sleep_video_hybrid".
                        if (pl.Id.Length == 0) { pl.Id = Regex.Replace(pl.Name.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_'); }
                        list.Add(pl);
                    }
                }
            }
            catch { }
            // Any read or parse failure is swallowed by the catch above, so callers get whatever
            // pipelines were collected before the error, possibly none.
            return list;
        }

        /// <summary>
        /// Rebuilds the registry as plain dictionaries under the same key names Load reads, so a
        /// Save/Load round trip keeps every field; the steps list is written even when empty.
        /// </summary>
        public static void Save(string vaultDir, List<StudioPipeline> list)
        {
            var arr = new List<object>();
            foreach (var pl in list)
            {
                var steps = new List<object>();
                foreach (var s in pl.Steps)
                {
                    steps.Add(new Dictionary<string, object> { { "name", s.Name }, { "script", s.Script }, { "args", s.Args } });
                }
                arr.Add(new Dictionary<string, object> {
                    { "id", pl.Id }, { "name", pl.Name }, { "category", pl.Category }, { "description", pl.Description },
                    { "notes", pl.Notes }, { "python", pl.Python }, { "workdir", pl.WorkDir }, { "guide", pl.Guide },
                    { "output_folder", pl.Folder }, { "steps", steps } });
            }
            var root = new Dictionary<string, object> { { "version", 1 }, { "pipelines", arr } };
            string p = RegistryPath(vaultDir);
            // The current file is first copied to studio_pipelines.json.bak, replacing any older
            // backup; a failed copy does not stop the save.
            if (File.Exists(p)) { try { File.Copy(p, p + ".bak", true); } catch { } }
            // The compact serializer output is passed through Pretty so the file stays readable
            // when edited by hand.
            File.WriteAllText(p, Pretty(new JavaScriptSerializer().Serialize(root)), CoreGuard.Utf8NoBom);
        }

        /// <summary>
        /// Returns the value's ToString, so JSON numbers or booleans come back as text; absent or
        /// null values give an empty string.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) { return ""; }
            return d[k].ToString();
        }

        // very small pretty-printer for the JSON file
        private static string Pretty(string json)
        {
            // Indents two spaces per nesting level and breaks after each opening bracket and
            // comma: {"a":[1,2]} becomes "{", then "a": [ indented two spaces, 1, and 2 indented
            // four, then ] and } dedented. Characters inside strings are copied unchanged, and
            // whitespace outside strings is copied as is.
            var sb = new StringBuilder(); int level = 0; bool inStr = false; bool esc = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // A quote preceded by an unescaped backslash is treated as escaped. esc tracks
                // whether the previous character inside a string began an escape sequence.
                if (c == '"' && !esc) { inStr = !inStr; }
                // For string content a\\ followed by a quote, the first backslash sets esc, the
                // second clears it, and the quote then closes the string.
                esc = inStr && c == '\\' && !esc;
                if (inStr) { sb.Append(c); continue; }
                // level rises before the indent after an opener and falls before the indent of a
                // closer, so balanced input ends back at zero; an empty {} still spans three
                // lines.
                if (c == '{' || c == '[') { sb.Append(c).Append("\r\n").Append(new string(' ', ++level * 2)); continue; }
                if (c == '}' || c == ']') { sb.Append("\r\n").Append(new string(' ', --level * 2)).Append(c); continue; }
                if (c == ',') { sb.Append(c).Append("\r\n").Append(new string(' ', level * 2)); continue; }
                if (c == ':') { sb.Append(": "); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- defaults (pipelines that were actually built) ----

        public static void WriteDefaults(string vaultDir)
        {
            // Builds the starter pipelines from script folders under SpiritPaths.P("pipelines"),
            // each pointing at its own working directory, guide and output folder.
            var list = new List<StudioPipeline>();
            string root = SpiritPaths.P("pipelines");
            string py = SpiritPaths.P("venv\\Scripts\\python.exe");
            // Falls back to whatever 'python' resolves to on PATH when the bundled venv
            // interpreter is absent.
            if (!File.Exists(py)) { py = "python"; }

            if (Directory.Exists(root))
            {
                // 1) trailer master pipeline (10 stages)
                var tm = P("trailer_master", Lang.T("Book & diary trailer (10 stages)", "Buch- & Tagebuch-Trailer (10 Stufen)"),
                    "Video",
                    Lang.T("Cinema/book trailer from the master Excel 'Nexus Pipeline - <project>.xlsx': images, sounds, voice, animation, music, subtitles, Premiere XML, final MP4.",
                           "Kino-/Buchtrailer aus der Master-Excel 'Nexus Pipeline - <Projekt>.xlsx': Bilder, Sounds, Stimme, Animation, Musik, Untertitel, Premiere-XML, fertiges MP4."),
                    "Excel law: see vault note 09_SPIRIT_EXCEL_TABELLEN_UND_PIPELINE_SPALTEN_GESETZ. Column C = spoken text only. Column D = exactly 3 English image prompts '1_Bild: ... | 2_Bild: ... | 3_Bild: ...' (no space before '_'). Column X/29 = image engine 1-7 (7 = Playground v2.5/Juggernaut V9, favorite; 1 SDXL-Turbo, 2 SDXL Base HQ, 3 FreeU Cinema, 4 HiRes refiner, 5 Fooocus SDE, 6 RealVisXL). Animation 1 = Ken Burns (0 MB VRAM), 2 = heat/mycel shader, 3 = SVD AI motion. Order: 0 author relay -> 1 table_to_json -> 2 images (GPU, long) -> 3 sounds -> 4 voiceovers -> 5 build video -> 6 music -> 7 subtitles -> 8 overlays -> 9 Premiere XML -> 10 final master. Heavy media go to G:\\nexus_assets\\projects\\<slug>. Never upload to protected channels automatically.",
                    py,
                    Path.Combine(root, "01_Trailer_Master_Pipeline"),
                    Path.Combine(Path.Combine(root, "01_Trailer_Master_Pipeline"), "README_Master_Pipeline.md"),
                    "G:\\nexus_assets\\projects");
                // AddSteps keeps only scripts that exist in the working directory, so the saved
                // step list, and with it the step numbers callers use, depends on which files are
                // present.
                AddSteps(tm, new[] {
                    "0  Author relay (fills Excel columns)", "autoren_crew\\run_autoren_staffel.py",
                    "1  Excel -> scene JSONs", "1_table_to_json.py",
                    "2  Generate images (GPU)", "2_generate_all_images_sdxl.py",
                    "3  Sound library", "3_generate_sounds_library.py",
                    "3b HQ sound effects", "3b_auto_download_hq_sfx.py",
                    "4  Voiceovers (Kokoro)", "4_generate_voiceovers.py",
                    "4g Voiceovers (Google)", "4_generate_voiceovers_google.py",
                    "5  Build trailer video", "5_build_trailer_video.py",
                    "6  Music master", "6_auto_music_master.py",
                    "7  Subtitles", "7_subtitle_video_mp4.py",
                    "8  Overlays (FOLIE)", "8_folie_overlays_mp4.py",
                    "9  Premiere project (XML)", "9_build_premiere_project.py",
                    "10 Final master video", "10_render_final_master_video.py"
                });
                list.Add(tm);

                // 2) diary pipeline
                var diary = P("diary", Lang.T("Diary pipeline", "Tagebuch-Pipeline"), Lang.T("Diary", "Tagebuch"),
                    Lang.T("Voice notes / texts from the phone -> diary calendar Excel -> author style -> scenes for the trailer pipeline.",
                           "Sprachnotizen / Texte vom Handy -> Tagebuch-Kalender-Excel -> Autoren-Stil -> Szenen für die Trailer-Pipeline."),
                    "Uses LM Studio (http://127.0.0.1:1234). Nexus_Tagebuch_Kalender.xlsx: only rows with 'In_Pipeline_Senden' = JA go to the video pipeline. Author profiles come from Obsidian-Autoren-Labor (e.g. Tagebuch_Chronist). Image prompts '1_Bild/2_Bild/3_Bild' without space before '_'.",
                    py, Path.Combine(root, "02_Tagebuch_Pipeline"), "", "");
                AddSteps(diary, new[] {
                    "1  Fetch phone notes into diary", "sync_dropzone_to_diary.py",
                    "2  Apply author profile", "apply_author_profile.py",
                    "3  Diary -> pipeline Excel", "tagebuch_zu_pipeline.py",
                    "   Ideas -> Obsidian", "sync_ideas_to_obsidian.py"
                });
                list.Add(diary);

                // 3) frequency & music studio
                var freq = P("frequency", Lang.T("Frequency & music maker", "Frequenz- & Musik-Maker"), "Audio",
                    Lang.T("Solfeggio/binaural tracks (432/528/639/852/963 Hz), ambient, music - license-free on your own PC.",
                           "Solfeggio-/Binaural-Tracks (432/528/639/852/963 Hz), Ambient, Musik - lizenzfrei auf dem eigenen PC."),
                    "Output: G:\\Nexus_Assets\\frequency_channel. 44.1 kHz stereo. The night uploader for Frequency Fish is NOT started from here.",
                    py, Path.Combine(root, "02_Frequency_Maker"), "",
                    "G:\\Nexus_Assets\\frequency_channel");
                AddSteps(freq, new[] {
                    "Frequency catalogue (50 tracks)", "frequency_tester.py",
                    "Ambient generator", "ambient_generator.py",
                    "Music forge", "music_forge.py",
                    "Audio forge", "audio_forge.py"
                });
                list.Add(freq);

                // 4) sleep video pipeline
                var sleep = P("sleep_hybrid", Lang.T("Sleep video (hybrid)", "Schlaf-Video (Hybrid)"), "Video",
                    Lang.T("Narrative sleep video: organic pads + voice + video + SEO texts.", "Erzähl-Schlafvideo: organische Klangflächen + Stimme + Video + SEO-Texte."),
                    "Settings in 03_Sleep_Hybrid\\config.json.",
                    py, Path.Combine(root, "03_Sleep_Hybrid"), "", "");
                AddSteps(sleep, new[] { "Run pipeline", "run_pipeline.py" });
                list.Add(sleep);
            }

            // Save runs even when the pipelines folder is missing, creating an empty registry;
            // since Load only seeds a missing file, defaults are not rebuilt after that.
            Save(vaultDir, list);
        }

        /// <summary>
        /// Argument order is id, name, category, description, notes, interpreter, working
        /// directory, guide file, output folder, matching the calls above.
        /// </summary>
        private static StudioPipeline P(string id, string name, string cat, string desc, string notes, string py, string wd, string guide, string outDir)
        {
            return new StudioPipeline { Id = id, Name = name, Category = cat, Description = desc, Notes = notes, Python = py, WorkDir = wd, Guide = guide, Folder = outDir };
        }

        private static void AddSteps(StudioPipeline p, string[] pairs)
        {
            // Walks the array two at a time, even index the display name and odd index the script
            // path relative to WorkDir; the i + 1 bound ignores a trailing unpaired name. Args
            // stays unset, Save writes it as null, and Load reads that back as an empty string.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (File.Exists(Path.Combine(p.WorkDir, pairs[i + 1]))) { p.Steps.Add(new StudioStep { Name = pairs[i], Script = pairs[i + 1] }); }
            }
        }

        // ---- action ----

        public static StudioPipeline Find(string vaultDir, string idOrName)
        {
            // The query is lowercased; the first pass compares it with lowercased id and name
            // exactly, and only if none matches does the second pass accept the first pipeline
            // whose lowercased name or whose id contains it, for queries of three or more
            // characters. Each pass rereads the registry through Load.
            string want = (idOrName ?? "").Trim().ToLowerInvariant();
            foreach (var p in Load(vaultDir)) { if (p.Id.ToLowerInvariant() == want || p.Name.ToLowerInvariant() == want) { return p; } }
            // fuzzy: contains
            foreach (var p in Load(vaultDir)) { if (want.Length > 2 && (p.Name.ToLowerInvariant().Contains(want) || p.Id.Contains(want))) { return p; } }
            return null;
        }

        /// <summary>
        /// _lock makes the Busy check and set in Start one step, so two concurrent Start calls
        /// cannot both launch a run.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Log file of the most recent run; while it is empty Emit writes nothing to disk.
        /// </summary>
        public static string CurrentLog = "";
        /// <summary>
        /// Raised for every emitted line on whichever thread emitted it; subscriber exceptions are
        /// swallowed.
        /// </summary>
        public static event Action<string> Output;
        /// <summary>
        /// Child process of the step now running, or null between steps; Stop reads it to kill the
        /// process.
        /// </summary>
        private static Process _proc = null;
        /// <summary>
        /// _cancel is read between steps and in RunStep's wait loop; Busy stays true from a
        /// successful Start until its worker thread finishes.
        /// </summary>
        private static volatile bool _cancel = false;
        public static volatile bool Busy = false;

        private static void Emit(string line)
        {
            // Emit is called from the worker thread and from the process output callbacks; a
            // failed log append does not stop the event from firing.
            try { if (CurrentLog.Length > 0) { File.AppendAllText(CurrentLog, line + "\r\n", CoreGuard.Utf8NoBom); } } catch { }
            // Copying the delegate first means a subscriber detaching between the null check and
            // the call cannot cause a null invocation.
            Action<string> a = Output;
            if (a != null) { try { a(line); } catch { } }
        }

        /// <summary>Start a pipeline step (or all steps, stepIndex = -1) in the background.</summary>
        public static string Start(string vaultDir, StudioPipeline p, int stepIndex)
        {
            // Validation and claiming Busy share one lock, and every refusal returns a message
            // without touching Busy. A negative stepIndex selects all steps, so only the upper
            // bound is checked.
            lock (_lock)
            {
                if (Busy) { return Lang.T("Another pipeline is still running. Wait or press Stop.", "Es läuft noch eine Pipeline. Warten oder 'Stopp' drücken."); }
                if (p.Steps.Count == 0) { return Lang.T("This pipeline has no steps.", "Diese Pipeline hat keine Schritte."); }
                if (stepIndex >= p.Steps.Count) { return Lang.T("Unknown step.", "Unbekannter Schritt."); }
                Busy = true; _cancel = false;
            }
            string runs = Path.Combine(Dir(vaultDir), "runs");
            Directory.CreateDirectory(runs);
            // The name starts with a yyyyMMdd_HHmmss stamp, which lets LastLogTail find the newest
            // log by sorting names.
            CurrentLog = Path.Combine(runs, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + p.Id + ".log");
            var todo = new List<StudioStep>();
            if (stepIndex < 0) { todo.AddRange(p.Steps); } else { todo.Add(p.Steps[stepIndex]); }
            // The header is written, replacing any file of that name, before the thread starts, so
            // the log opens with STATUS: running and later Emit lines append after it.
            File.WriteAllText(CurrentLog, "STATUS: running\r\nPIPELINE: " + p.Name + "\r\n", CoreGuard.Utf8NoBom);

            // Runs the selected steps in order and stops at the first nonzero code or a cancel
            // request; 0 means done, -2 stopped, -1 an exception, any other value is the failing
            // step's exit code.
            var th = new Thread(() =>
            {
                int code = 0;
                try
                {
                    foreach (var st in todo)
                    {
                        if (_cancel) { code = -2; break; }
                        Emit("=== " + st.Name + "  (" + st.Script + ")  " + DateTime.Now.ToString("HH:mm:ss"));
                        code = RunStep(p, st);
                        Emit(Lang.T("=== finished with code ", "=== beendet mit Code ") + code);
                        if (code != 0) { break; }
                    }
                }
                catch (Exception e) { Emit(Lang.T("Error: ", "Fehler: ") + e.Message); code = -1; }
                // One final STATUS line closes each run, and Busy is cleared only after it, so a
                // poller that sees running false finds the outcome already in the log.
                Emit(code == 0 ? "STATUS: done" : (code == -2 ? "STATUS: stopped" : "STATUS: failed (" + code + ")"));
                Busy = false;
            });
            // A background thread, so an unfinished run does not keep the application process
            // alive on exit.
            th.IsBackground = true;
            th.Start();
            // The message begins with the same Lang.T 'Started' text that Execute tests for
            // success.
            return Lang.T("Started: ", "Gestartet: ") + p.Name + (stepIndex < 0 ? Lang.T(" (all steps)", " (alle Schritte)") : " - " + p.Steps[stepIndex].Name);
        }

        private static int RunStep(StudioPipeline p, StudioStep s)
        {
            // Relative script paths resolve against WorkDir; a missing script is reported and
            // returns 2, which ends a run of all steps.
            string script = Path.IsPathRooted(s.Script) ? s.Script : Path.Combine(p.WorkDir, s.Script);
            if (!File.Exists(script)) { Emit(Lang.T("Script not found: ", "Skript nicht gefunden: ") + script); return 2; }
            string ext = Path.GetExtension(script).ToLowerInvariant();
            var psi = new ProcessStartInfo();
            // Python gets -u so output is unbuffered and lines arrive while the script runs; batch
            // files go through cmd /c with the whole command wrapped in an extra pair of quotes;
            // any other file is started directly. Args is appended as raw text, so it may hold
            // several arguments.
            if (ext == ".py" || ext == ".pyw") { psi.FileName = (p.Python.Length > 0 ? p.Python : "python"); psi.Arguments = "-u \"" + script + "\" " + s.Args; }
            else if (ext == ".bat" || ext == ".cmd") { psi.FileName = "cmd.exe"; psi.Arguments = "/c \"\"" + script + "\" " + s.Args + "\""; }
            else { psi.FileName = script; psi.Arguments = s.Args; }
            // Uses WorkDir when it exists, otherwise the script's own folder.
            psi.WorkingDirectory = Directory.Exists(p.WorkDir) ? p.WorkDir : Path.GetDirectoryName(script);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
            // These make Python write UTF-8 to the redirected pipes, matching the UTF-8 decoding
            // set above; SPIRIT_STUDIO=1 is set for child scripts to inspect.
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["SPIRIT_STUDIO"] = "1";

            using (var proc = new Process())
            {
                proc.StartInfo = psi;
                // Both streams feed Emit line by line, so stdout and stderr are interleaved in the
                // log in arrival order.
                proc.OutputDataReceived += (o, e) => { if (e.Data != null) { Emit(e.Data); } };
                proc.ErrorDataReceived += (o, e) => { if (e.Data != null) { Emit(e.Data); } };
                proc.Start();
                // _proc is published only after the process starts; a Stop between steps finds
                // null and relies on _cancel alone.
                _proc = proc;
                proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
                // Polls every 500 ms, so a cancel request kills the process within about half a
                // second, retrying Kill on each poll until it exits.
                while (!proc.WaitForExit(500)) { if (_cancel) { try { proc.Kill(); } catch { } } }
                // The untimed WaitForExit also waits for the asynchronous output readers to
                // finish, so trailing lines reach the log before returning.
                proc.WaitForExit();
                _proc = null;
                // A cancelled step reports -2 whatever exit code the killed process produced.
                return _cancel ? -2 : proc.ExitCode;
            }
        }

        public static void Stop()
        {
            _cancel = true;
            // Besides setting the flag that stops later steps, kills the running child at once;
            // the try covers the process ending between the check and Kill.
            try { Process p = _proc; if (p != null && !p.HasExited) { p.Kill(); } } catch { }
        }

        public static string LastLogTail(string vaultDir, int chars)
        {
            try
            {
                string runs = Path.Combine(Dir(vaultDir), "runs");
                if (!Directory.Exists(runs)) { return ""; }
                string[] files = Directory.GetFiles(runs, "*.log");
                if (files.Length == 0) { return ""; }
                // Sorting the timestamped names puts the newest run last.
                Array.Sort(files);
                string last = files[files.Length - 1];
                string t;
                // FileShare.ReadWrite lets the log be read while the worker is still appending to
                // it.
                using (var fs = new FileStream(last, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) { t = sr.ReadToEnd(); }
                // Longer text is cut to its last chars characters behind "...": chars 3000 on a
                // 5000-character log keeps characters 2000 to 4999. Any error returns the
                // exception message instead.
                return Path.GetFileName(last) + "\r\n" + (t.Length > chars ? "..." + t.Substring(t.Length - chars) : t);
            }
            catch (Exception e) { return e.Message; }
        }

        // ---- MCP plugin interface ----

        public static readonly string[][] ToolList = new string[][] {
            new string[] { "spirit_list_pipelines", "Lists the user's Studio pipelines (video, image, audio, diary) with their steps and how they work. Pass 'pipeline' to get the full guide of one pipeline (GREEN)." },
            new string[] { "spirit_run_pipeline", "Starts a Studio pipeline on the user's PC in the background - 'pipeline' = id or name from spirit_list_pipelines, 'step' = step number (0 = first) or 'all' (YELLOW)." },
            new string[] { "spirit_pipeline_status", "Shows whether a Studio pipeline is running and the last lines of its output (GREEN)." }
        };

        public static bool Handles(string name)
        {
            // Exact, case-sensitive match on the first element of each ToolList pair.
            foreach (var t in ToolList) { if (t[0] == name) { return true; } }
            return false;
        }

        public static Dictionary<string, object> Schema(string name)
        {
            // Builds a JSON-schema style argument object; spirit_pipeline_status and unknown names
            // get no properties, and 'required' is added only for spirit_run_pipeline. step is a
            // string so 'all' and numbers share one field.
            var props = new Dictionary<string, object>();
            var required = new List<string>();
            if (name == "spirit_list_pipelines")
            {
                props["pipeline"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Optional: id or name of one pipeline for its full guide" } };
            }
            if (name == "spirit_run_pipeline")
            {
                props["pipeline"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Pipeline id or name" } };
                props["step"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Step number starting at 0, or 'all'" } };
                required.Add("pipeline");
            }
            var o = new Dictionary<string, object> { { "type", "object" }, { "properties", props } };
            if (required.Count > 0) { o["required"] = required.ToArray(); }
            return o;
        }

        public static Dictionary<string, object> McpDef(string name)
        {
            foreach (var t in ToolList)
            {
                if (t[0] == name)
                {
                    return new Dictionary<string, object> { { "name", t[0] }, { "description", t[1] }, { "inputSchema", Schema(name) } };
                }
            }
            // Null for any name not in ToolList.
            return null;
        }

        public static Dictionary<string, object> Execute(string name, Dictionary<string, object> args,
            string vaultDir, Dictionary<string, object> cfg)
        {
            // Returns null rather than an error result for names outside ToolList.
            if (!Handles(name)) { return null; }
            var r = new Dictionary<string, object>();
            // The pipeline argument is taken through ToString and is empty when absent or null.
            string pname = (args != null && args.ContainsKey("pipeline") && args["pipeline"] != null) ? args["pipeline"].ToString() : "";

            if (name == "spirit_list_pipelines")
            {
                var outp = new List<object>();
                foreach (var p in Load(vaultDir))
                {
                    // With a pipeline argument only the pipeline Find resolves is kept, and that
                    // entry also gets notes, guide text, working directory and output folder;
                    // without one every pipeline is listed in summary form.
                    if (pname.Length > 0 && (Find(vaultDir, pname) == null || Find(vaultDir, pname).Id != p.Id)) { continue; }
                    var steps = new List<object>();
                    // Steps are shown as "index: name", where index is the zero-based number
                    // spirit_run_pipeline accepts.
                    for (int i = 0; i < p.Steps.Count; i++) { steps.Add(i + ": " + p.Steps[i].Name); }
                    var o = new Dictionary<string, object> { { "id", p.Id }, { "name", p.Name }, { "category", p.Category },
                                                             { "description", p.Description }, { "steps", steps } };
                    if (pname.Length > 0)
                    {
                        o["notes"] = p.Notes;
                        // The guide is read only when its path is set and the file exists, and is
                        // passed through ChatStore.Short with a 6000 limit.
                        if (p.Guide.Length > 0 && File.Exists(p.Guide)) { o["guide"] = ChatStore.Short(File.ReadAllText(p.Guide, Encoding.UTF8), 6000); }
                        o["workdir"] = p.WorkDir;
                        o["output_folder"] = p.Folder;
                    }
                    outp.Add(o);
                }
                r["ok"] = true; r["tier"] = "GRUEN"; r["pipelines"] = outp;
                if (outp.Count == 0) { r["hint"] = "No pipelines yet. The user can add them in Spirit > Studio > 'Add pipeline'."; }
                return r;
            }

            if (name == "spirit_pipeline_status")
            {
                r["ok"] = true; r["tier"] = "GRUEN";
                // running mirrors Busy; the log is the last 3000 characters of the newest run log,
                // which may belong to a finished run.
                r["running"] = Busy;
                r["log"] = LastLogTail(vaultDir, 3000);
                return r;
            }

            // run
            if (File.Exists(Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag")))
            {
                // The presence of SPIRIT_PAUSE.flag in 02_Spirit_Brain_Memory blocks every start
                // requested through this tool.
                r["ok"] = false; r["error"] = "Spirit pause is active - no pipeline starts."; return r;
            }
            var p2 = Find(vaultDir, pname);
            if (p2 == null) { r["ok"] = false; r["error"] = "Unknown pipeline: " + pname; return r; }
            // A missing, null or empty step means all steps, a number becomes the index, anything
            // else is rejected; "2" gives idx 2 and runs only the third step.
            string stepRaw = (args != null && args.ContainsKey("step") && args["step"] != null) ? args["step"].ToString().Trim().ToLowerInvariant() : "all";
            int idx = -1;
            if (stepRaw != "all" && stepRaw.Length > 0 && !int.TryParse(stepRaw, out idx)) { r["ok"] = false; r["error"] = "step must be a number or 'all'"; return r; }
            string msg = Start(vaultDir, p2, stepRaw == "all" || stepRaw.Length == 0 ? -1 : idx);
            // The audit entry is written after Start returns, whether or not the run actually
            // began.
            CoreGuard.AuditLog(vaultDir, "GELB", "spirit_run_pipeline", p2.Id + " step " + stepRaw);
            // Success is judged by the message prefix, since Start returns text rather than a
            // status flag.
            r["ok"] = msg.StartsWith(Lang.T("Started", "Gestartet"));
            r["tier"] = "GELB"; r["message"] = msg;
            r["hint"] = "Check progress with spirit_pipeline_status.";
            return r;
        }
    }
}
