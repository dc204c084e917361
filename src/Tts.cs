using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenvaTra
{
    // Speech output: voice catalogue, synthesis, playback. Engines that run here: "win" (the system
    // voice through System.Speech, Voice.ToWav) and "eleven" (ElevenLabs, Services.ElevenMp3). The local
    // voice servers (bradatro :8797, kokoro :8798), offline piper voices and the Gemini/OpenAI voices
    // are listed, but their protocol is not part of this program: they are reported as not ready.
    public static class Tts
    {
        public static volatile string LastError = "";     // never null; "" after a success
        public static volatile string InstallState = "";  // "" when no install is running
        static int _generation;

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
            if (id == "win") return true;
            if (id == "eleven") return Services.ElevenActive(cfg);
            return false;
        }
        public static string Selected(Dictionary<string, object> cfg)
        {
            string s = BrainRouter.S(cfg, "tts_voice");
            return Known(s) ? s : "";
        }
        // The wanted or selected voice when it can speak here, else the best free one.
        public static string Resolve(Dictionary<string, object> cfg, string wanted)
        {
            string w = wanted ?? Selected(cfg);
            if (w.Length > 0 && Usable(cfg, w)) return w;
            if (cfg != null && Services.ElevenActive(cfg) && w == "eleven") return "eleven";
            return "win";
        }
        public static string Label(Dictionary<string, object> cfg, string id)
        {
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
            string id = voiceId != null && Usable(cfg, voiceId) ? voiceId : Resolve(cfg, voiceId);
            if (voiceId != null && id != voiceId) { LastError = Label(cfg, voiceId) + Lang.T(" is not available here", " ist hier nicht verfügbar"); return null; }
            string t = Voice.Clean(text ?? "");
            if (t.Length == 0) { LastError = Lang.T("nothing to say", "nichts zu sagen"); return null; }
            if (LooksGerman(t)) t = Eindeutschen(t);
            try
            {
                byte[] audio;
                if (id == "eleven")
                {
                    double pr;
                    audio = Services.ElevenMp3(t, speed, cfg, out pr);
                    format = "audio/mpeg"; engine = "ElevenLabs";
                    if (audio != null) seconds = audio.Length / 8000.0;   // 64 kbit/s
                }
                else
                {
                    audio = Voice.ToWav(t, cfg ?? new Dictionary<string, object>(), speed);
                    format = "audio/wav"; engine = "Windows";
                    if (audio != null && audio.Length > 44) seconds = (audio.Length - 44) / (double)Math.Max(1, BitConverter.ToInt32(audio, 28));
                }
                if (audio == null || audio.Length < 100) { LastError = engine + Lang.T(": no audio", ": kein Ton"); return null; }
                LastError = "";
                return audio;
            }
            catch (Exception e) { LastError = engine + ": " + e.Message; return null; }
        }

        // 44-byte RIFF header (PCM, mono, 16 bit) + data.
        public static byte[] Wav(byte[] pcm16mono, int rate)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int n = pcm16mono == null ? 0 : pcm16mono.Length;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n);
            if (n > 0) w.Write(pcm16mono);
            w.Flush();
            return ms.ToArray();
        }

        // null = ok, else the reason.
        public static string Select(Dictionary<string, object> cfg, string id, Action save, Action<string> progress)
        {
            id = id ?? "";
            if (id.Length > 0)
            {
                if (!Known(id)) return Lang.T("Unknown voice: ", "Unbekannte Stimme: ") + id;
                if (id.StartsWith("piper:") && !OfflineReady(id.Substring(6))) { InstallAsync(id.Substring(6), progress); return Lang.T("This offline voice is not installed.", "Diese Offline-Stimme ist nicht installiert."); }
                if (!Usable(cfg, id)) return id == "eleven" ? Lang.T("ElevenLabs needs its key (Connections).", "ElevenLabs braucht seinen Schlüssel (Verbindungen).")
                    : Label(cfg, id) + Lang.T(" is not available on this PC.", " ist auf diesem PC nicht verfügbar.");
            }
            cfg["tts_voice"] = id;
            if (save != null) save();
            return null;
        }
        static string PiperDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreVia", "piper"); }
        public static bool OfflineReady(string piperModel)
        {
            try { return File.Exists(Path.Combine(PiperDir(), "piper.exe")) && File.Exists(Path.Combine(PiperDir(), piperModel + ".onnx")); } catch { return false; }
        }
        // The offline voices have no download source in this program: the reason is reported.
        public static void InstallAsync(string piperModel, Action<string> progress)
        {
            LastError = Lang.T("Offline voice ", "Offline-Stimme ") + piperModel + Lang.T(" can't be installed here - copy piper.exe and the model into ", " lässt sich hier nicht installieren - piper.exe und das Modell bitte nach ") + PiperDir() + Lang.T(".", " kopieren.");
            InstallState = "";
            if (progress != null) try { progress(LastError); } catch { }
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
            return BrainRouter.Http(url, h, null, 20000, out err, out st) != null ? null : (st == 401 || st == 403 ? Lang.T("Key not valid.", "Schlüssel ungültig.") : err);
        }

        public static void KokoroWarm()
        {
            try
            {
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
                if (a == null || !Services.PlayOnPc(a, f.Contains("mpeg") ? ".mp3" : ".wav"))
                    if (fallback != null) try { fallback(); } catch { }
            });
        }

        // Only Latin script (with its accents), digits and punctuation.
        public static string OnlyLatin(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return Regex.Replace(Regex.Replace(text, @"[^\u0000-\u024F\u1E00-\u1EFF\u2000-\u206F\u20AC]", " "), @"[ \t]{2,}", " ").Trim();
        }

        public static void Cancel()
        {
            Interlocked.Increment(ref _generation);
            Services.StopPc();
        }
    }
}
