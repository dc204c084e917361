using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Speech output: voice catalogue, synthesis, playback. Engines: "win" (the system voice through
    // System.Speech, Voice.ToWav), "eleven" (ElevenLabs, Services.ElevenMp3), Gemini and OpenAI voices
    // (their speech APIs, keys tts_gemini_key / tts_openai_key) and offline piper voices (piper.exe and
    // the model in PiperDir, downloaded once by InstallAsync). The local voice servers (bradatro :8797,
    // kokoro :8798) are listed, but their protocol is not part of this program: they are reported as not ready.
    public static class Tts
    {
        public static volatile string LastError = "";     // never null; "" after a success
        public static volatile string InstallState = "";  // "" when no install is running
        /// <summary>
        /// Raised by every SpeakOnPc and Cancel. A background synthesis plays only if the number is
        /// still the one it started with.
        /// </summary>
        static int _generation;

        /// <summary>
        /// Null when SpiritPaths has no base, so the Kokoro and Bradatro path properties are null
        /// then.
        /// </summary>
        static string Dienst(string rel) { return SpiritPaths.Has ? SpiritPaths.P(rel) : null; }
        public static string KokoroPy { get { return Dienst("kokoro\\venv\\Scripts\\python.exe"); } }
        public static string KokoroServer { get { return Dienst("kokoro\\kokoro_server.py"); } }
        public static string BradatroPy { get { return Dienst("bradatro\\venv\\Scripts\\python.exe"); } }
        public static string BradatroServer { get { return Dienst("bradatro\\bradatro_server.py"); } }

        // {id, group, name, desc}
        static readonly string[][] Katalog = {
            new[] { "bradatro", "bradatro", "Bradatro", "Your own voice / Deine eigene Stimme" },
            new[] { "kokoro:martin", "kokoro", "Martin", "fast local voice / schnelle lokale Stimme" },
            new[] { "kokoro:anna", "kokoro", "Anna", "fast local voice / schnelle lokale Stimme" },
            new[] { "piper:de_DE-thorsten-medium", "offline", "Thorsten", "offline voice / Offline-Stimme" },
            new[] { "gemini:Puck", "gemini", "Puck", "Gemini" }, new[] { "gemini:Kore", "gemini", "Kore", "Gemini" },
            new[] { "gemini:Charon", "gemini", "Charon", "Gemini" }, new[] { "gemini:Fenrir", "gemini", "Fenrir", "Gemini" },
            new[] { "openai:alloy", "openai", "Alloy", "OpenAI" }, new[] { "openai:nova", "openai", "Nova", "OpenAI" },
            new[] { "eleven", "eleven", "ElevenLabs", "premium voice / Premium-Stimme" },
            new[] { "win", "win", "Windows", "system voice / Systemstimme" } };

        static string[] Eintrag(string id) { foreach (string[] k in Katalog) if (k[0] == id) return k; return null; }

        public static bool LooksGerman(string text) { return Voice.LooksGerman(" " + (text ?? "") + " "); }
        public static bool Known(string id) { return id != null && Eintrag(id) != null; }
        public static bool Usable(Dictionary<string, object> cfg, string id)
        {
            // The bradatro and kokoro ids match none of these cases, so they are never usable.
            if (id == "win") return true;
            if (id == "eleven") return Services.ElevenActive(cfg);
            if (id == null) return false;
            if (id.StartsWith("gemini:")) return BrainRouter.S(cfg, "tts_gemini_key").Trim().Length > 0;
            if (id.StartsWith("openai:")) return BrainRouter.S(cfg, "tts_openai_key").Trim().Length > 0;
            if (id.StartsWith("piper:")) return OfflineReady(id.Substring(6));
            return false;
        }
        public static string Selected(Dictionary<string, object> cfg)
        {
            string s = BrainRouter.S(cfg, "tts_voice");
            // A saved id that is not in the catalogue reads as "", which means automatic.
            return Known(s) ? s : "";
        }
        // The wanted or selected voice when it can speak here; with none chosen ElevenLabs when its key is set; else the system voice.
        public static string Resolve(Dictionary<string, object> cfg, string wanted)
        {
            // Null wanted falls back to the saved voice. ElevenLabs is picked only when nothing is
            // chosen; a chosen but unusable voice falls to "win".
            string w = wanted ?? Selected(cfg);
            if (w.Length > 0 && Usable(cfg, w)) return w;
            if (cfg != null && Services.ElevenActive(cfg) && w.Length == 0) return "eleven";
            return "win";
        }
        public static string Label(Dictionary<string, object> cfg, string id)
        {
            // Resolve never returns "", so this recursion goes at most one level deep.
            if (string.IsNullOrEmpty(id)) return Lang.T("Automatic", "Automatisch") + " (" + Label(cfg, Resolve(cfg, null)) + ")";
            string[] e = Eintrag(id);
            if (e == null) return id;
            if (id == "win") { string vn = BrainRouter.S(cfg, "voice_name"); return "Windows" + (vn.Length > 0 ? " · " + vn : ""); }
            return e[2] + " (" + e[1] + ")";
        }
        public static Dictionary<string, object> List(Dictionary<string, object> cfg)
        {
            var l = new List<object>();
            foreach (string[] k in Katalog)
            {
                string desc = k[3];
                // The Windows entry lists the installed system voices when there are any.
                if (k[0] == "win") { var vs = Voice.Voices(); if (vs.Count > 0) desc = string.Join(", ", vs.ToArray()); }
                l.Add(new Dictionary<string, object> { { "id", k[0] }, { "group", k[1] }, { "name", k[2] }, { "desc", desc }, { "ready", Usable(cfg, k[0]) } });
            }
            return new Dictionary<string, object> { { "voices", l }, { "selected", Selected(cfg) }, { "active", Resolve(cfg, null) } };
        }

        public static byte[] Make(string text, Dictionary<string, object> cfg, string voiceId, double speed, out string format, out double seconds, out string engine)
        {
            return Make(text, cfg, voiceId, speed, null, out format, out seconds, out engine);
        }
        public static byte[] Make(string text, Dictionary<string, object> cfg, string voiceId, double speed, string tag, out string format, out double seconds, out string engine)
        {
            format = ""; seconds = 0; engine = "";
            // Only a null voiceId is resolved automatically. An explicit id that cannot speak here
            // fails with an error instead of being replaced. This includes "", which is labelled
            // "Automatic (...)".
            string id = voiceId != null && Usable(cfg, voiceId) ? voiceId : Resolve(cfg, voiceId);
            if (voiceId != null && id != voiceId) { LastError = Label(cfg, voiceId) + Lang.T(" is not available here", " ist hier nicht verfügbar"); return null; }
            string t = Voice.Clean(text ?? "");
            if (t.Length == 0) { LastError = Lang.T("nothing to say", "nichts zu sagen"); return null; }
            // German-looking text goes through the pronunciation table before synthesis.
            if (LooksGerman(t)) t = Eindeutschen(t);
            try
            {
                byte[] audio;
                if (id == "eleven")
                {
                    double pr;
                    audio = Services.ElevenMp3(t, speed, cfg, out pr);
                    format = "audio/mpeg"; engine = "ElevenLabs";
                    // 64 kbit/s is 8000 bytes per second, so an 80000-byte MP3 counts as 10 s.
                    if (audio != null) seconds = audio.Length / 8000.0;   // 64 kbit/s
                }
                else
                {
                    format = "audio/wav";
                    if (id.StartsWith("gemini:")) { engine = "Gemini"; audio = Gemini(t, id.Substring(7), BrainRouter.S(cfg, "tts_gemini_key").Trim()); }
                    else if (id.StartsWith("openai:")) { engine = "OpenAI"; audio = OpenAi(t, id.Substring(7), BrainRouter.S(cfg, "tts_openai_key").Trim(), speed); }
                    else if (id.StartsWith("piper:")) { engine = "Piper"; audio = Piper(t, id.Substring(6)); }
                    else { engine = "Windows"; audio = Voice.ToWav(t, cfg ?? new Dictionary<string, object>(), speed); }
                    // Bytes 28..31 of a 44-byte WAV header hold the byte rate. For 24000 Hz mono
                    // 16-bit that is 48000, so 480044 bytes give 10 s. Math.Max keeps a zero rate
                    // from dividing by zero.
                    if (audio != null && audio.Length > 44) seconds = (audio.Length - 44) / (double)Math.Max(1, BitConverter.ToInt32(audio, 28));
                }
                // Under 100 bytes counts as no audio, so a bare 44-byte header is rejected.
                if (audio == null || audio.Length < 100) { LastError = engine + Lang.T(": no audio", ": kein Ton"); return null; }
                LastError = "";
                return audio;
            }
            catch (Exception e) { LastError = engine + ": " + e.Message; return null; }
        }

        // Gemini text-to-speech: raw 16-bit PCM (rate in its mimeType) in the answer's inlineData.
        static byte[] Gemini(string text, string stimme, string key)
        {
            var body = new Dictionary<string, object> {
                { "contents", new object[] { new Dictionary<string, object> { { "parts", new object[] { new Dictionary<string, object> { { "text", text } } } } } } },
                { "generationConfig", new Dictionary<string, object> { { "responseModalities", new[] { "AUDIO" } }, { "speechConfig", new Dictionary<string, object> {
                    { "voiceConfig", new Dictionary<string, object> { { "prebuiltVoiceConfig", new Dictionary<string, object> { { "voiceName", stimme } } } } } } } } } };
            string err; int st;
            string raw = BrainRouter.Http("https://generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash-preview-tts:generateContent",
                new Dictionary<string, string> { { "x-goog-api-key", key } }, body, 60000, out err, out st);
            if (raw == null) throw new Exception(err);
            // Takes the first "data" string and the rate from the mimeType. With no rate found,
            // 24000 Hz is assumed.
            Match d = Regex.Match(raw, "\"data\"\\s*:\\s*\"([^\"]+)\""), r = Regex.Match(raw, "rate=(\\d+)");
            if (!d.Success) throw new Exception(Lang.T("no audio", "kein Ton"));
            // JSON may escape "/" as "\/". It is unescaped before Base64 decoding.
            return Wav(Convert.FromBase64String(d.Groups[1].Value.Replace("\\/", "/")), r.Success ? int.Parse(r.Groups[1].Value) : 24000);
        }
        // OpenAI speech endpoint: the WAV comes back as it is.
        static byte[] OpenAi(string text, string stimme, string key, double speed)
        {
            var req = (HttpWebRequest)WebRequest.Create(BrainRouter.Umleiten("https://api.openai.com/v1/audio/speech"));
            req.Method = "POST"; req.Timeout = 60000; req.ReadWriteTimeout = 60000; req.ContentType = "application/json";
            req.Headers["Authorization"] = "Bearer " + key;
            byte[] data = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "model", "gpt-4o-mini-tts" }, { "input", text }, { "voice", stimme }, { "response_format", "wav" }, { "speed", Math.Max(0.25, Math.Min(4.0, speed)) } }));
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            try { using (WebResponse r = req.GetResponse()) using (Stream s = r.GetResponseStream()) { var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); } }
            catch (WebException we) { var r = we.Response as HttpWebResponse; throw new Exception(r != null ? "HTTP " + (int)r.StatusCode : we.Message); }
        }
        // Offline: piper.exe --model <model>.onnx --output_file <wav>, the text on stdin.
        static byte[] Piper(string text, string model)
        {
            // A fresh temp name per call, so concurrent syntheses do not share an output file.
            string aus = Path.Combine(Path.GetTempPath(), "spirit_piper_" + Guid.NewGuid().ToString("N") + ".wav");
            var psi = new ProcessStartInfo(Path.Combine(PiperDir(), "piper.exe"), "--model \"" + Path.Combine(PiperDir(), model + ".onnx") + "\" --output_file \"" + aus + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WorkingDirectory = PiperDir() };
            using (Process p = Process.Start(psi))
            {
                // Both output pipes are drained in the background so piper cannot block on a full
                // buffer. Stderr is kept for the error message.
                var fehler = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEndAsync();
                byte[] ein = new UTF8Encoding(false).GetBytes(text + "\n");
                // Closing stdin ends the input text for piper.
                p.StandardInput.BaseStream.Write(ein, 0, ein.Length); p.StandardInput.Close();
                // Piper is killed after 60 s.
                if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } throw new Exception(Lang.T("took too long", "hat zu lange gebraucht")); }
                // Without an output file, piper's stderr becomes the error. Result waits until the
                // stream ends.
                if (!File.Exists(aus)) throw new Exception(fehler.Result.Trim());
            }
            // The temp file is deleted even when reading it fails.
            try { return File.ReadAllBytes(aus); } finally { try { File.Delete(aus); } catch { } }
        }

        // 44-byte RIFF header (PCM, mono, 16 bit) + data.
        public static byte[] Wav(byte[] pcm16mono, int rate)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int n = pcm16mono == null ? 0 : pcm16mono.Length;
            // The RIFF size is 36 + data length: the 44-byte header minus the 8 bytes of "RIFF"
            // and the size field itself.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk: size 16, format 1 (PCM), 1 channel, rate, byte rate = rate*2, block align
            // 2, 16 bits. At 24000 Hz the byte rate is 48000.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n);
            if (n > 0) w.Write(pcm16mono);
            w.Flush();
            return ms.ToArray();
        }

        // null = ok, else the reason.
        public static string Select(Dictionary<string, object> cfg, string id, Action save, Action<string> progress)
        {
            // "" selects automatic and skips every check.
            id = id ?? "";
            if (id.Length > 0)
            {
                if (!Known(id)) return Lang.T("Unknown voice: ", "Unbekannte Stimme: ") + id;
                // Starts the download but returns a reason without storing the choice, so the
                // voice has to be selected again once installed.
                if (id.StartsWith("piper:") && !OfflineReady(id.Substring(6))) { InstallAsync(id.Substring(6), progress); return Lang.T("This offline voice is not installed.", "Diese Offline-Stimme ist nicht installiert."); }
                if (!Usable(cfg, id)) return id == "eleven" ? Lang.T("ElevenLabs needs its key (Connections).", "ElevenLabs braucht seinen Schlüssel (Verbindungen).")
                    : Label(cfg, id) + Lang.T(" is not available on this PC.", " ist auf diesem PC nicht verfügbar.");
            }
            // cfg changes only after all checks pass. save is optional.
            cfg["tts_voice"] = id;
            if (save != null) save();
            return null;
        }
        static string PiperDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreVia", "piper"); }
        public static bool OfflineReady(string piperModel)
        {
            // Any IO error counts as not ready.
            try { return File.Exists(Path.Combine(PiperDir(), "piper.exe")) && File.Exists(Path.Combine(PiperDir(), piperModel + ".onnx")); } catch { return false; }
        }
        // Downloads piper (once) and the voice (e.g. de_DE-thorsten-medium) from their release places into
        // PiperDir, one install at a time; progress in InstallState, a failure in LastError.
        public static void InstallAsync(string piperModel, Action<string> progress)
        {
            // A call while InstallState is set returns at once, and its progress callback is never
            // called.
            if (InstallState.Length > 0) return;
            InstallState = Lang.T("Offline voice ", "Offline-Stimme ") + piperModel + " …";
            ThreadPool.QueueUserWorkItem(delegate
            {
                string meldung;
                try
                {
                    string d = PiperDir();
                    Directory.CreateDirectory(d);
                    if (!File.Exists(Path.Combine(d, "piper.exe")))
                    {
                        string zip = Path.Combine(Path.GetTempPath(), "spirit_piper_" + Guid.NewGuid().ToString("N") + ".zip"), tmp = zip + ".d";
                        Laden("https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip", zip, "Piper");
                        ZipFile.ExtractToDirectory(zip, tmp);
                        // The release zip may hold a top-level "piper" folder. Its contents are
                        // copied into PiperDir, overwriting existing files.
                        string quelle = Directory.Exists(Path.Combine(tmp, "piper")) ? Path.Combine(tmp, "piper") : tmp;
                        foreach (string f in Directory.GetFiles(quelle, "*", SearchOption.AllDirectories))
                        {
                            string z = Path.Combine(d, f.Substring(quelle.Length + 1));
                            Directory.CreateDirectory(Path.GetDirectoryName(z));
                            File.Copy(f, z, true);
                        }
                        try { File.Delete(zip); Directory.Delete(tmp, true); } catch { }
                    }
                    // de_DE-thorsten-medium -> de/de_DE/thorsten/medium/de_DE-thorsten-medium
                    string[] t = piperModel.Split('-');
                    // The model name needs at least three '-' parts. Fewer make t[1] or t[2]
                    // throw, which is reported as an install failure.
                    string url = "https://huggingface.co/rhasspy/piper-voices/resolve/main/" + t[0].Split('_')[0] + "/" + t[0] + "/" + t[1] + "/" + t[2] + "/" + piperModel;
                    // The .onnx file is loaded last because OfflineReady checks only that file.
                    // The voice counts as installed only once it is in place.
                    Laden(url + ".onnx.json", Path.Combine(d, piperModel + ".onnx.json"), piperModel);
                    Laden(url + ".onnx", Path.Combine(d, piperModel + ".onnx"), piperModel);
                    LastError = "";
                    meldung = Lang.T("Offline voice installed: ", "Offline-Stimme installiert: ") + piperModel;
                }
                catch (Exception e)
                {
                    LastError = Lang.T("Offline voice ", "Offline-Stimme ") + piperModel + Lang.T(" could not be installed: ", " ließ sich nicht installieren: ") + e.Message;
                    meldung = LastError;
                }
                // InstallState is cleared before the callback runs, so the callback can start
                // another install.
                InstallState = "";
                if (progress != null) try { progress(meldung); } catch { }
            });
        }
        static void Laden(string url, string ziel, string was)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            using (WebResponse r = req.GetResponse())
            using (Stream s = r.GetResponseStream())
            using (FileStream f = File.Create(ziel + ".part"))
            {
                long gesamt = r.ContentLength, n = 0; var buf = new byte[81920]; int k;
                // Percent when the length is known, else megabytes. 30 MB of 60 MB shows "50 %".
                while ((k = s.Read(buf, 0, buf.Length)) > 0) { f.Write(buf, 0, k); n += k; InstallState = was + ": " + (gesamt > 0 ? n * 100 / gesamt + " %" : n / 1048576 + " MB"); }
            }
            // Downloading into .part means a broken transfer never leaves a file under the final
            // name. The old target is removed because File.Move does not overwrite.
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(ziel + ".part", ziel);
        }

        // null = the key works.
        public static string TestKey(string provider, string key)
        {
            if (string.IsNullOrEmpty(key)) return Lang.T("No key.", "Kein Schlüssel.");
            var h = new Dictionary<string, string>();
            string url;
            if (provider == "gemini") { url = "https://generativelanguage.googleapis.com/v1beta/models"; h["x-goog-api-key"] = key; }
            else { url = "https://api.openai.com/v1/models"; h["Authorization"] = "Bearer " + key; }
            string err; int st;
            // 401/403 mean an invalid key. Any other failure returns the transport error text.
            return BrainRouter.Http(url, h, null, 20000, out err, out st) != null ? null : (st == 401 || st == 403 ? Lang.T("Key not valid.", "Schlüssel ungültig.") : err);
        }

        public static void KokoroWarm()
        {
            try
            {
                // Nothing is started when port 8798 already answers.
                if (SpiritLokalHeilen.Direkt(8798)) return;
                if (KokoroPy != null) MobileServer.DienstStarten(KokoroPy, KokoroServer);
            }
            catch { }
        }

        public static string Eindeutschen(string text) { return AusspracheTabelle.Apply(text, null); }

        // Synthesises in the background and plays on the PC; without audio or playback, fallback().
        public static void SpeakOnPc(string text, Dictionary<string, object> cfg, Action fallback)
        {
            int gen = Interlocked.Increment(ref _generation);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string f; double s; string e;
                byte[] a = Make(text, cfg, null, 1.0, out f, out s, out e);
                if (gen != _generation) return;   // cancelled meanwhile
                // The file extension follows the returned format: MPEG becomes .mp3, everything
                // else .wav.
                if (a == null || !Services.PlayOnPc(a, f.Contains("mpeg") ? ".mp3" : ".wav"))
                    if (fallback != null) try { fallback(); } catch { }
            });
        }

        // Only Latin script (with its accents), digits and punctuation.
        public static string OnlyLatin(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Anything outside Latin, general punctuation and the euro sign becomes a space, then
            // runs of spaces or tabs collapse to one. Newlines stay.
            return Regex.Replace(Regex.Replace(text, @"[^\u0000-\u024F\u1E00-\u1EFF\u2000-\u206F\u20AC]", " "), @"[ \t]{2,}", " ").Trim();
        }

        public static void Cancel()
        {
            // Makes any running SpeakOnPc skip its playback. StopPc stops what is already playing.
            Interlocked.Increment(ref _generation);
            Services.StopPc();
        }
    }
}
