/*
 * Records microphone audio to WAV files, turns audio into text through online Whisper-compatible
 * or Gemini endpoints with a local Windows recognizer as fallback, and reads text aloud through an
 * online voice or the Windows synthesizer. Recording is a StartRecording/StopRecording pair that
 * shares the static _rec flag and _recFile path, and the file from StopRecording is typically
 * handed to Transcribe. Transcribe checks size and silence, tries TranscribeCloud's ordered list
 * of provider keys, and falls back to LocalStt. Whisper rotates keys through KeyPool on quota or
 * auth errors, and WhisperSmart repeats recognition with a forced language when the detected one
 * looks foreign. For output, Clean strips markup, links, emoji and file references and spells
 * phone numbers digit by digit before Speak, SpeakSapi or ToWav voice the text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenvaTra {
    // ---- SPEECH: recognition / Whisper / speech output ----
    public static class Voice {
        /// <summary>
        /// winmm's MCI string interface: a non-zero return is an MCI error code, and any text reply
        /// is written into the StringBuilder.
        /// </summary>
        [DllImport("winmm.dll", CharSet=CharSet.Unicode)] private static extern int mciSendString(string command, StringBuilder ret, int retLen, IntPtr callback);

        /// <summary>
        /// Fired from the SpeakCompleted handler wired up in Synth, so only output through the
        /// shared synthesizer raises it; ToWav uses its own synthesizer and never does.
        /// </summary>
        public static event System.Action SpeakDone;
        /// <summary>
        /// Because of ThreadStatic each thread sees its own value, which starts as null on every
        /// new thread; WhisperSmart honours it only when it is exactly two lowercase letters.
        /// </summary>
        [ThreadStatic]
        public static string FesteSprache;     // pro Thread: feste Erkennungssprache, überschreibt die Optionen-Eingabesprache
        /// <summary>
        /// True from a successful StartRecording until the next StopRecording; it keeps a second
        /// start from reopening the MCI device.
        /// </summary>
        private static bool _rec = false;
        /// <summary>
        /// Chosen when recording starts and only written to disk by the MCI save in StopRecording.
        /// </summary>
        private static string _recFile = "";
        /// <summary>
        /// Held as object and created lazily by Synth; every use casts it back to
        /// SpeechSynthesizer.
        /// </summary>
        private static object _synth = null;

        /// <summary>
        /// Reflects only the _rec flag, not whether the MCI device is actually still capturing.
        /// </summary>
        public static bool Recording { get { return _rec; } }

        private static readonly Regex Halluz = new Regex(@"^\W*(untertitel(ung)?\b.*|.*im auftrag des (zdf|ard|swr|wdr).*|(vielen )?dank(e)?( sch(ö|oe)n)? f(ü|ue)rs zuschauen|bis zum n(ä|ae)chsten mal\W*(tsch(ü|ue)ss)?|thank you for watching|thanks for watching|subtitles by.*|amara\.org.*|copyright.*|\[?\(?(musik|music|applaus|applause|lachen|laughter|ger(ä|ae)usch|noise|stille|silence)\)?\]?|\*.*\*|\.+|♪+)\W*$", RegexOptions.IgnoreCase);
        // Anhängsel am ECHTEN Aufnahme-Ende -- niemals mitten in einem Satz löschen.
        private static readonly Regex Anhang = new Regex(@"((?<=[.!?…])\s*(stille|silence)[.!…]*|\s*[\(\[\*]\s*(stille|silence|musik|music|applaus|applause|lachen|laughter)\s*[\)\]\*][.!…]*|(?<=[.!?…])\s*untertitel(ung)?\b[^.]{0,60}[.!…]*|(?<=[.!?…])\s*(vielen dank fürs zuschauen|thanks for watching)[.!…]*)+\s*$", RegexOptions.IgnoreCase);

        // ---- MICROPHONE / SPEECH RECOGNITION -------------------------------
        // Recording headless via MCI (winmm, mciSendString).

        public static string Dir(string vaultDir) {
            // The folder is <vault>/02_Spirit_Brain_Memory/Voice; CreateDirectory does nothing if
            // it already exists, so every caller can write into the returned path.
            string d = Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "Voice");
            System.IO.Directory.CreateDirectory(d); return d;
        }
        /// <summary>
        /// Returns null on success and "MCI &lt;code&gt;" on failure; the reply text collected in
        /// sb is discarded, so callers only learn success or the numeric error.
        /// </summary>
        private static string Mci(string cmd) {
            StringBuilder sb = new StringBuilder(256);
            int err = mciSendString(cmd, sb, sb.Capacity, IntPtr.Zero);
            return err == 0 ? null : "MCI " + err;
        }

        /// <summary>
        /// Returns null when recording started or was already running, otherwise a user-facing
        /// error text or an exception message.
        /// </summary>
        public static string StartRecording(string vaultDir) {
            if (_rec) return null;
            try {
                // Closes any leftover device still holding the alias so the following open cannot
                // fail on it; an error here (nothing open) is ignored.
                Mci("close spiritrec");
                string open = Mci("open new Type waveaudio Alias spiritrec");
                if (open != null) return Lang.T("No microphone found (","Kein Mikrofon gefunden (") + open + ").";
                // 16 kHz, mono, 16-bit: 16000 samples times 2 bytes gives 32000 bytes per second,
                // and alignment 2 is one sample frame. WavPegel relies on this layout; errors from
                // this call are ignored.
                Mci("set spiritrec time format ms bitspersample 16 channels 1 samplespersec 16000 bytespersec 32000 alignment 2");
                string rec = Mci("record spiritrec");
                // Closing after a failed record frees the alias so the next attempt can open it
                // again.
                if (rec != null) { Mci("close spiritrec"); return Lang.T("Recording failed (","Aufnahme fehlgeschlagen (") + rec + ").";}
                // The name comes from the local time at start, to the second, and the file only
                // appears once StopRecording saves it.
                _recFile = Path.Combine(Dir(vaultDir), "mic_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wav");
                // The flag is set only after record succeeded, so after a failed start
                // StopRecording stays a no-op.
                _rec = true; return null;
            } catch (System.Exception ex) { return ex.Message; }
        }
        // Ist der Windows-Datenschutz 'Mikrofon' (CapabilityAccessManager-ConsentStore) für Desktop-Apps gesperrt? Dann liefert winmm nur stumme Aufnahmen.
        public static bool MikroGesperrt() {
            // Reads the consent value under both HKCU and HKLM, for the general key and its
            // NonPackaged (desktop app) subkey; the first "Deny" found returns true. Missing keys
            // or values count as allowed, and any registry exception yields false.
            try {
                string[] pfade = {
                  @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone",
                  @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged" };
                foreach (var wurzel in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
                    foreach (string pfad in pfade) {
                        using (RegistryKey k = wurzel.OpenSubKey(pfad)) {
                            // Convert.ToString turns a missing value into "", which never equals
                            // "Deny".
                            if (k != null && string.Equals(Convert.ToString(k.GetValue("Value")), "Deny", StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                }
            } catch { }
            return false;
        }
        // Freundliche Hilfe bei gesperrtem Mikrofon, Englisch/Deutsch über Lang.T.
        public static string MikroHilfeText() {
            // Two-language text chosen by Lang.T; Transcribe shows it when a silent recording
            // coincides with a blocked microphone.
            return Lang.T(
              "I can't hear you – Windows is not letting me use the microphone yet. I'm opening the setting for you: switch on 'Microphone access' and 'Let desktop apps access your microphone', then talk to me again.",
              "Ich höre dich nicht – Windows lässt mich noch nicht ans Mikrofon. Ich öffne dir die Einstellung: dort „Zugriff auf das Mikrofon“ und „Desktop-Apps Zugriff auf das Mikrofon erlauben“ einschalten, dann sprich nochmal mit mir.");
        }
        // Gibt das Mikrofon für den aktuellen Windows-Benutzer frei. Rückgabe: "ok" | "geraet" (für das ganze Gerät gesperrt) | "fehler".
        public static string MikroErlauben() {
            // Writes "Allow" into both HKCU keys, creating them if needed, then checks the
            // machine-wide key. A machine-level "Deny" cannot be lifted from the user hive, hence
            // "geraet". Any exception, such as missing write rights, gives "fehler" even if
            // earlier writes succeeded.
            try {
                foreach (var pfad in new[] { @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone",
                                              @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged" }) {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(pfad)) k.SetValue("Value", "Allow");
                }
                using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone")) {
                    if (machine != null && string.Equals(Convert.ToString(machine.GetValue("Value")), "Deny", StringComparison.OrdinalIgnoreCase)) return "geraet";
                }
                return "ok";
            } catch { return "fehler"; }
        }
        // Öffnet die Windows-Datenschutzeinstellung für das Mikrofon.
        public static void MikroEinstellungOeffnen() {
            // The ms-settings URI opens the Windows Settings privacy page; a failure to launch it
            // is swallowed.
            try { System.Diagnostics.Process.Start("ms-settings:privacy-microphone"); } catch { }
        }

        // Effektivpegel (0..1) eines 16-bit-PCM-Mono-WAV (wie von der MCI-Aufnahme). Unter 1000 Bytes = 0, bei Lesefehler 1.
        public static double WavPegel(string file) {
            // Skips the canonical 44-byte WAV header and treats the rest as little-endian signed
            // 16-bit samples; the RMS is normalised by 32768. Example: a steady amplitude of 328
            // gives about 0.01, well above the 0.002 silence limit in Transcribe, while about 65
            // or less counts as silence. A read error returns 1 so an unreadable file is never
            // judged silent.
            try {
                byte[] b = File.ReadAllBytes(file);
                if (b.Length < 1000) return 0;
                double sum = 0; long n = 0;
                // The i + 1 < Length test guarantees two bytes per sample; an odd trailing byte is
                // ignored.
                for (int i = 44; i + 1 < b.Length; i += 2) { short s = BitConverter.ToInt16(b, i); sum += (double)s*s; n++; }
                return n == 0 ? 0 : Math.Sqrt(sum/n) / 32768.0;
            } catch { return 1; }
        }
        // Übersetzt eine rohe Fehlermeldung der Online-Erkennung in Umgangssprache; andere Meldungen bleiben unverändert.
        public static string FehlerAlltag(string err) {
            // An empty or null error simply asks the user to repeat.
            if (string.IsNullOrEmpty(err)) return Lang.T("Please say it once more.","Sag es bitte nochmal.");
            // Substring checks: "Remote" as in remote-server exception texts, "(4" and "(5" for
            // HTTP statuses in parentheses such as "(429)" or "(503)", plus connection wording in
            // German and English. Any hit gives the unreachable message; every other text passes
            // through unchanged.
            if (err.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0 || err.IndexOf("(4", StringComparison.Ordinal) >= 0 || err.IndexOf("(5", StringComparison.Ordinal) >= 0 || err.IndexOf("Verbindung", StringComparison.OrdinalIgnoreCase) >= 0 || err.IndexOf("connect", StringComparison.OrdinalIgnoreCase) >= 0)
                return Lang.T("The online speech recognition is not reachable right now. Please say it once more – I'm switching to the recognition on this PC.","Die Online-Spracherkennung ist gerade nicht erreichbar. Sag es bitte nochmal – ich nehme jetzt die Erkennung auf diesem PC.");
            return err;
        }
        // Aufnahme beenden; gibt den WAV-Dateipfad zurück (null wenn zu kurz/leer).
        public static string StopRecording() {
            if (!_rec) return null;
            // Cleared before the MCI calls, so even if they throw, the next StartRecording can
            // open the device again.
            _rec = false;
            try {
                Mci("stop spiritrec");
                // Quotes keep a path with spaces intact as one MCI argument.
                Mci("save spiritrec \"" + _recFile + "\"");
                Mci("close spiritrec");
                // 2000 bytes is the 44-byte header plus about 61 ms of audio at 32000 bytes per
                // second; anything smaller returns null, but the file stays on disk.
                return (File.Exists(_recFile) && new FileInfo(_recFile).Length > 2000) ? _recFile : null;
            } catch { return null; }
        }

        // MIME-Typ für ein Whisper-kompatibles Audio (WhatsApp-Sprachnachrichten sind OGG/Opus, Telegram-Sprachnachrichten ebenso OGG).
        public static string Mime(string file) {
            // Decided by extension alone, case-insensitively; any unknown extension, or none,
            // falls back to audio/wav.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".ogg" || ext == ".oga" || ext == ".opus") return "audio/ogg";
            if (ext == ".mp3" || ext == ".mpeg" || ext == ".mpga") return "audio/mpeg";
            if (ext == ".m4a" || ext == ".mp4" || ext == ".aac") return "audio/mp4";
            if (ext == ".webm") return "audio/webm";
            if (ext == ".flac") return "audio/flac";
            return "audio/wav";
        }
        public static bool IsAudio(string file) {
            // Accepts exactly the extensions Mime maps, plus .wav.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            return Array.IndexOf(new[] { ".ogg", ".oga", ".opus", ".mp3", ".mpeg", ".mpga", ".m4a", ".mp4", ".aac", ".webm", ".flac", ".wav" }, ext) >= 0;
        }

        private static string Cfg(Dictionary<string, object> cfg, string k) {
            // Missing keys, a null dictionary and null values all become "", so callers can just
            // test Length.
            if (cfg == null || !cfg.ContainsKey(k) || cfg[k] == null) return "";
            return cfg[k].ToString().Trim();
        }
        // "" | "Groq Whisper" | "OpenAI Whisper" | "Gemini"
        public static string Engine(Dictionary<string, object> cfg) {
            // Names the online engine by checking, in order, the dedicated voice Groq key, the
            // main key of a groq, openai or gemini provider, and a Groq entry in the key store; ""
            // means none of these, though Transcribe can still use the local recognizer.
            if (Cfg(cfg, "voice_groq_key").Length > 0) return "Groq Whisper";
            string prov = BrainRouter.Provider(cfg);
            bool keyIsMine = BrainRouter.Key(cfg).Length > 0;
            if (keyIsMine && prov == "groq") return "Groq Whisper";
            if (keyIsMine && prov == "openai") return "OpenAI Whisper";
            if (keyIsMine && prov == "gemini") return "Gemini";
            // Sonst: Groq-Schlüssel im Schlüsselspeicher.
            try {
                var ks = BrainRouter.KeyStore(cfg);
                // Key-store failures are swallowed so this stays a simple query.
                object g; if (ks != null && ks.TryGetValue("groq", out g) && g != null && g.ToString().Trim().Length > 0) return "Groq Whisper";
            } catch { }
            return "";
        }

        // Transkribiert eine Audiodatei: zuerst online (Groq/OpenAI Whisper, Gemini Audio), sonst lokale Windows-Erkennung (LocalStt).
        public static string Transcribe(string file, Dictionary<string, object> cfg, out string err) {
            // err is "" on success and a user-facing reason whenever null is returned; every
            // exception ends in FehlerAlltag.
            err = "";
            try {
                // This reason stays a raw English text, unlike the translated ones below.
                if (!File.Exists(file)) { err = "file missing"; return null; }
                // The 24 MB limit applies to the raw file and is checked before any upload.
                if (new FileInfo(file).Length > 24 * 1024 * 1024) { err = Lang.T("Audio file is larger than 24 MB.", "Audiodatei ist größer als 24 MB."); return null; }
                // Nur Stille aufgenommen: kurzer Hinweis statt einer Anfrage.
                if (file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && WavPegel(file) < 0.002) {
                    // Only .wav files get the silence check, since WavPegel assumes raw PCM;
                    // compressed voice messages go straight to recognition.
                    err = MikroGesperrt() ? MikroHilfeText() : Lang.T("I heard only silence. Is the right microphone switched on? Please speak once more.", "Ich habe nur Stille gehört. Ist das richtige Mikrofon an? Sprich bitte nochmal.");
                    return null;
                }
                // From TranscribeCloud, err "-" means no provider is configured, any other
                // non-empty value means every configured provider failed.
                string txt = TranscribeCloud(file, cfg, out err);
                if (!string.IsNullOrEmpty(txt)) return txt;
                // After an online failure the local recognizer is tried; if it is not installed,
                // AutoInstallieren may start setup and AutoText tells the user. Local exceptions
                // are swallowed, and then the cloud error is translated by FehlerAlltag.
                if (err != null && err.Length > 0 && err != "-") {
                    // Online-Erkennung fehlgeschlagen -> lokale Windows-Erkennung als Rückfall.
                    try { if (LocalStt.Installed()) { string loc = LocalStt.Transcribe(file, out _); if (!string.IsNullOrEmpty(loc)) { err = ""; return loc; } } else if (LocalStt.AutoInstallieren()) { err = LocalStt.AutoText; return null; } } catch { }
                    err = FehlerAlltag(err); return null;
                }
                // Kein Online-Anbieter eingerichtet: lokale Erkennung.
                err = "";
                // On this path LocalStt's own error text is passed through unchanged.
                try { if (LocalStt.Installed()) return LocalStt.Transcribe(file, out err); } catch { }
                if (LocalStt.AutoInstallieren()) { err = LocalStt.AutoText; return null; }
                // Reached when the local recognizer is missing and automatic setup did not start.
                err = Lang.T("Speech recognition is being set up – please try again in a few minutes.", "Die Spracherkennung wird gerade eingerichtet – probier es bitte in ein paar Minuten nochmal.");
                return null;
            } catch (System.Exception ex) { err = FehlerAlltag(ex.Message); return null; }
        }
        // Online-Weg: Groq/OpenAI Whisper, dann Gemini Audio. Rückgabe: Transkript oder null (err = Grund; "-" = kein Anbieter eingerichtet).
        private static string TranscribeCloud(string file, Dictionary<string, object> cfg, out string err) {
            // Builds an ordered list of (kind, key) routes: dedicated voice Groq key, main key if
            // the provider is groq, Groq key-store slot, then OpenAI main key and slot, then
            // Gemini main key and slot. The first non-empty transcript wins; each failure is
            // audit-logged and err ends as the last "kind: reason", or "-" if the list stayed
            // empty.
            err = "-";
            string prov = BrainRouter.Provider(cfg);
            string key = BrainRouter.Key(cfg);
            Dictionary<string, object> ks = new Dictionary<string, object>();
            // A failing or null key store leaves the empty dictionary, so slot simply returns "".
            try { ks = BrainRouter.KeyStore(cfg) ?? ks; } catch { }
            Func<string, string> slot = delegate (string n) { object o; return (ks.TryGetValue(n, out o) && o != null) ? o.ToString().Trim() : ""; };
            // Wege in fester Reihenfolge, jeder Schlüssel nur einmal
            var wege = new List<string[]>();   // [art, schlüssel] : art = groq|openai|gemini
            // Empty keys are skipped and a key already listed is not added again, whatever its
            // kind. Example: voice key "A", provider groq with key "A", Groq slot "B" gives the
            // routes groq:A and groq:B.
            Action<string, string> add = delegate (string art, string k) { if (!string.IsNullOrEmpty(k) && !wege.Exists(w => w[1] == k)) wege.Add(new[] { art, k }); };
            add("groq", Cfg(cfg, "voice_groq_key"));
            if (prov == "groq") add("groq", key);
            add("groq", slot("groq"));
            // dann OpenAI, zuletzt Gemini
            if (prov == "openai") add("openai", key);
            add("openai", slot("openai"));
            if (prov == "gemini") add("gemini", key);
            add("gemini", slot("gemini"));
            string lastWhy = "-";
            foreach (var w in wege) {
                string why = ""; string txt;
                try {
                    // Groq and OpenAI share the same Whisper-compatible endpoint shape and differ
                    // only in URL and model.
                    if (w[0] == "groq") txt = WhisperSmart("https://api.groq.com/openai/v1/audio/transcriptions", w[1], "whisper-large-v3", file, cfg, out why);
                    else if (w[0] == "openai") txt = WhisperSmart("https://api.openai.com/v1/audio/transcriptions", w[1], "whisper-1", file, cfg, out why);
                    else txt = GeminiAudio(w[1], (prov == "gemini" ? BrainRouter.Model(cfg) : "gemini-2.5-flash"), file, out why);
                } catch (System.Exception ex) { txt = null; why = ex.Message; }
                if (!string.IsNullOrEmpty(txt)) { err = ""; return txt; }
                // An empty reason is recorded as "leer".
                lastWhy = w[0] + ": " + (string.IsNullOrEmpty(why) ? "leer" : why);
                // Logging is best effort and can never break the loop.
                try { CoreGuard.AuditLog(null, "INFO", "stt", "Online-Erkennung " + lastWhy); } catch { }
            }
            err = lastWhy; return null;
        }
        // Transkribiert und liefert die von Whisper erkannte Sprache (englischer Name) in 'detected'.
        public static string TranscribeDetect(string file, Dictionary<string, object> cfg, out string err, out string detected) {
            // Chooses the Groq key by the same priority as TranscribeCloud, else the main OpenAI
            // key, and calls Whisper without a forced language so 'detected' gets Whisper's
            // language name. There is no silence check, size limit or provider fallback on this
            // path; with no such key it falls back to Transcribe and 'detected' stays "". Any
            // exception, including from the key-store lookup, gives null and the raw message.
            err = ""; detected = "";
            try {
                string groqK = Cfg(cfg, "voice_groq_key");
                string prov = BrainRouter.Provider(cfg);
                string key = BrainRouter.Key(cfg);
                if (groqK.Length == 0 && prov == "groq") groqK = key;
                if (groqK.Length == 0) { object o; var ks = BrainRouter.KeyStore(cfg); if (ks.TryGetValue("groq", out o) && o != null) groqK = o.ToString().Trim(); }
                if (groqK.Length > 0) return Whisper("https://api.groq.com/openai/v1/audio/transcriptions", groqK, "whisper-large-v3", file, "", out err, out detected);
                if (prov == "openai" && key.Length > 0) return Whisper("https://api.openai.com/v1/audio/transcriptions", key, "whisper-1", file, "", out err, out detected);
                // Kein Whisper-Schlüssel: normale Erkennung, Sprache bleibt leer.
                return Transcribe(file, cfg, out err);
            } catch (System.Exception ex) { err = ex.Message; return null; }
        }
        // Transkribiert mit vorgegebener Sprache (ISO-Code).
        public static string TranscribeLang(string file, Dictionary<string, object> cfg, string lang, out string err) {
            // The requested language is sent only if it is two or three lowercase letters;
            // anything else, such as "DE", sends none and lets Whisper detect. The key priority
            // matches TranscribeDetect, and the Transcribe fallback ignores the language.
            err = "";
            try {
                if (!File.Exists(file)) { err = "file missing"; return null; }
                if (new FileInfo(file).Length > 24 * 1024 * 1024) { err = Lang.T("Audio file is larger than 24 MB.", "Audiodatei ist größer als 24 MB."); return null; }
                string lg = Regex.IsMatch(lang ?? "", "^[a-z]{2,3}$") ? lang : "";
                string groqK = Cfg(cfg, "voice_groq_key");
                string prov = BrainRouter.Provider(cfg);
                string key = BrainRouter.Key(cfg);
                if (groqK.Length == 0 && prov == "groq") groqK = key;
                if (groqK.Length == 0) { object o; var ks = BrainRouter.KeyStore(cfg); if (ks.TryGetValue("groq", out o) && o != null) groqK = o.ToString().Trim(); }
                if (groqK.Length > 0) return Whisper("https://api.groq.com/openai/v1/audio/transcriptions", groqK, "whisper-large-v3", file, lg, out err);
                if (prov == "openai" && key.Length > 0) return Whisper("https://api.openai.com/v1/audio/transcriptions", key, "whisper-1", file, lg, out err);
                return Transcribe(file, cfg, out err); // kein Whisper-Anbieter: normale Erkennung
            } catch (System.Exception ex) { err = ex.Message; return null; }
        }

        // Sprache der Windows-Oberfläche als ISO-2-Code ("de"/"en"/"fr"…), sonst "".
        public static string HomeLang() {
            // Cultures without a two-letter code report a longer one, which the length check turns
            // into "".
            try { string t = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant(); return t.Length == 2 ? t : ""; } catch { return ""; }
        }
        // System-Sprache als englischer Name der neutralen Kultur ("german","thai",…), wie Whisper sie in verbose_json 'language' meldet.
        private static string HomeLangName() {
            // Walks up the parent chain to the neutral culture, stopping before the invariant one,
            // e.g. de-DE to de, whose English name gives "german".
            try {
                var c = System.Globalization.CultureInfo.CurrentUICulture;
                while (!c.IsNeutralCulture && c.Parent != null && c.Parent != System.Globalization.CultureInfo.InvariantCulture) c = c.Parent;
                return c.EnglishName.ToLowerInvariant();
            } catch { return ""; }
        }
        // Whisper mit Sprachwahl: feste Sprache, "auto", ISO-Code aus den Optionen oder Standard (erkennen, bei fremder Sprache mit der eingestellten wiederholen).

        private static string WhisperSmart(string url, string key, string model, string file, Dictionary<string, object> cfg, out string err) {
            // Three tiers: a per-thread fixed language, then the voice_language option ("auto" or
            // an ISO code), then detect-and-retry against the program language.
            string inLang = Cfg(cfg, "voice_language").ToLowerInvariant();
            // 1) Feste Erkennungssprache: erst frei erkennen; nur bei einer anderen Sprache als Englisch/Deutsch/Thai/der festen erneut mit der festen Sprache.
            if (!string.IsNullOrEmpty(FesteSprache) && Regex.IsMatch(FesteSprache, "^[a-z]{2}$")) {
                // The free run is kept if Whisper detected English, German, Thai or the fixed code
                // itself. Whisper reports names, so a fixed "fr" with detected "french" does not
                // match and triggers the forced second run.
                string a; string first = Whisper(url, key, model, file, "", out err, out a);
                string an = (a ?? "").ToLowerInvariant();
                bool ok = an == "english" || an == "en" || an == "german" || an == "de" || an == "thai" || an == "th" || an == FesteSprache;
                if (first != null && ok) return first;
                // Declares fix as the forced run's error and fe as its text; if that run returns
                // text it replaces the first result and its err.
                string fix, fe = Whisper(url, key, model, file, FesteSprache, out fix);
                if (!string.IsNullOrEmpty(fe)) { err = fix; return fe; }
                return first;
            }
            // 2) "auto" oder ISO-Sprache aus den Optionen.
            if (inLang == "auto") return Whisper(url, key, model, file, "", out err);
            // A plain ISO code is forced on the single request.
            if (Regex.IsMatch(inLang, "^[a-z]{2,3}$")) return Whisper(url, key, model, file, inLang, out err);
            // 3) Standard: frei erkennen; ist die erkannte Sprache weder Englisch/Deutsch noch die eingestellte, mit der eingestellten Sprache erneut transkribieren.
            string raw0; string best = Whisper(url, key, model, file, "", out err, out raw0);
            // The program language comes from the "sprache" option, or the Windows UI language if
            // that is not two letters.
            string set = Cfg(cfg, "sprache").ToLowerInvariant();
            if (!Regex.IsMatch(set, "^[a-z]{2}$")) set = HomeLang();
            // Only German and the UI language get an English name; any other setting is compared
            // by code alone. Example: setting "th" on a Thai UI gives "thai", so a detected "thai"
            // needs no retry, while "japanese" triggers a retry with "th".
            string setFull = set == "de" ? "german" : (set == HomeLang() ? HomeLangName() : "");   // englischer Name der eingestellten Sprache
            // No retry when the first run failed, no program language is known or no language was
            // reported.
            if (best == null || set.Length == 0 || string.IsNullOrEmpty(raw0)) return best;
            string dn = raw0.ToLowerInvariant();
            bool same = (dn == "english" || dn == "en" || dn == "german" || dn == "de" || dn == set || (setFull.Length > 0 && dn == setFull));
            if (same) return best;
            // If the forced retry yields nothing, the free result is returned.
            string rowsErneut; string re = Whisper(url, key, model, file, set, out rowsErneut);
            if (!string.IsNullOrEmpty(re)) return re;
            return best;
        }
        /// <summary>
        /// Convenience overload that drops the detected language.
        /// </summary>
        private static string Whisper(string url, string key, string model, string file, string lang, out string err) { string sprache; return Whisper(url, key, model, file, lang, out err, out sprache); }
        private static string Whisper(string url, string key, string model, string file, string lang, out string err, out string sprache) {
            // Only URLs that KeyPool maps to a provider take part in key rotation; for the rest a
            // failure returns at once.
            string prov = KeyPool.ProviderOfUrl(url);
            string eff = key;
            err = ""; sprache = "";
            // Abgekühlten Schlüssel gleich durch den nächsten im Pool ersetzen.
            if (prov != null && KeyPool.Cooled(eff)) { string one = KeyPool.Next(prov, eff); if (one != null) eff = one; }
            // Up to 12 attempts. A 429, 401, 402 or 403 cools the current key for a status-based
            // pause (default 60 s), moves to the next pool key and records the swap; success, any
            // other status (0 for network errors) or an exhausted pool ends the loop.
            for (int v = 0; v < 12; v++) {
                int status; string rows = WhisperOnce(url, eff, model, file, lang, out err, out sprache, out status);
                if (rows != null || prov == null || (status != 429 && status != 401 && status != 403 && status != 402)) return rows;
                KeyPool.Cool(eff, KeyPool.PauseMs(status, 60000));
                string next = KeyPool.Next(prov, eff);
                if (next == null) return rows;
                KeyPool.Note(prov, eff, next, status);
                eff = next;
            }
            // Reached after 12 rotations; err still holds the last attempt's reason.
            return null;
        }
        /// <summary>
        /// Sends one multipart/form-data request by hand and returns the transcript, or null with
        /// err and the HTTP status in code.
        /// </summary>
        private static string WhisperOnce(string url, string key, string model, string file, string lang, out string err, out string sprache, out int code) {
            err = ""; sprache = ""; code = 0;
            // The boundary comes from the current tick count in hex, so each request gets its own
            // separator.
            string boundary = "----spirit" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.Timeout = 120000; req.ReadWriteTimeout = 120000;
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Headers["Authorization"] = "Bearer " + key;
            req.UserAgent = "SpiritCoreEngine/2.9";
            Action<string> part;
            using (Stream s = req.GetRequestStream()) {
                // Each header chunk is written as UTF-8 directly into the request stream.
                part = delegate(string t) { byte[] b = Encoding.UTF8.GetBytes(t); s.Write(b, 0, b.Length); };
                part("--" + boundary + "\r\nContent-Disposition: form-data; name=\"model\"\r\n\r\n" + model + "\r\n");
                // verbose_json liefert die erkannte Sprache und die Segmentwerte.
                part("--" + boundary + "\r\nContent-Disposition: form-data; name=\"response_format\"\r\n\r\nverbose_json\r\n");
                // The language field is sent only when one is given; without it the service
                // detects the language itself.
                if (!string.IsNullOrEmpty(lang)) part("--" + boundary + "\r\nContent-Disposition: form-data; name=\"language\"\r\n\r\n" + lang + "\r\n");
                part("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(file) + "\"\r\nContent-Type: " + Mime(file) + "\r\n\r\n");
                // The whole file is loaded into memory and written as the file part's body.
                byte[] fb = File.ReadAllBytes(file);
                s.Write(fb, 0, fb.Length);
                // The final boundary ends with "--", which closes the multipart body.
                part("\r\n--" + boundary + "--\r\n");
            }
            // Segmente, die Whisper als wahrscheinlich stumm einstuft, werden verworfen (Halluzinationen in Stille).
            try {
                // Only WebException is caught below; other exceptions, such as one from reading
                // the file above, reach the caller.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    // The limit is raised to 16 MB because verbose_json with per-segment data can
                    // exceed the serializer's default.
                    Dictionary<string, object> row = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                    if (row != null && row.ContainsKey("language") && row["language"] != null) sprache = Convert.ToString(row["language"]);
                    object segObj; if (row != null && row.TryGetValue("segments", out segObj) && segObj is IEnumerable) {
                        StringBuilder keep = new StringBuilder();
                        int total = 0, nuked = 0;
                        foreach (object o in (IEnumerable)segObj) {
                            var seg = o as Dictionary<string, object>; if (seg == null) continue;
                            total++;
                            double nsp = 0, logp = 0;
                            // A missing or unparsable value stays 0, so such a segment is kept.
                            try { nsp = Convert.ToDouble(seg["no_speech_prob"], System.Globalization.CultureInfo.InvariantCulture); } catch { }
                            try { logp = Convert.ToDouble(seg["avg_logprob"], System.Globalization.CultureInfo.InvariantCulture); } catch { }
                            // verwerfen bei no_speech > 0.75 oder no_speech > 0.45 mit avg_logprob < -0.8
                            if (nsp > 0.75 || (nsp > 0.45 && logp < -0.8)) { nuked++; continue; }
                            var txtObj = seg.ContainsKey("text") ? seg["text"] : "";
                            keep.Append(Convert.ToString(txtObj)).Append(" ");
                        }
                        // Nur wenn Segmente verworfen wurden, den gefilterten Text liefern.
                        if (total > 0 && nuked > 0) return Regex.Replace(keep.ToString(), "\\s+", " ").Trim();
                    }
                    // With nothing dropped, the service's own "text" field is used; a response
                    // without it gives null.
                    return row != null && row.ContainsKey("text") ? Convert.ToString(row["text"]).Trim() : null;
                }
            } catch (WebException wex) {
                err = wex.Message;
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                // The status code lets Whisper decide whether to rotate keys; network failures
                // have no response and leave code 0.
                if (hr != null) code = (int)hr.StatusCode; // Statuscode für die Schlüsselrotation
                // Up to 200 characters of the error body are appended for the user and the audit
                // log; reading it is best effort.
                try { if (wex.Response != null) using (var rr = new StreamReader(wex.Response.GetResponseStream())) err += " " + ChatStore.Short(rr.ReadToEnd(), 200); } catch { }
                return null;
            }
        }
        // Entfernt Halluzinations-Anhängsel am Ende eines Transkripts.
        public static string Saeubern(string text) {
            // Anhang removes one or more noise tags only at the very end: bare words like "Stille"
            // only after sentence punctuation, bracketed tags anywhere before the end. Example:
            // "Bis morgen. (Musik)" becomes "Bis morgen.".
            if (string.IsNullOrEmpty(text)) return text;
            string s = Anhang.Replace(text.Trim(), "").Trim();
            // If stripping leaves fewer than two characters, the untouched text is returned.
            return s.Length >= 2 ? s : text; // falls der Abschnitt nur Musikrauschen war: nicht den reinen Satz verlieren
        }
        // Besteht das Transkript nur aus Geräusch- oder Halluzinationstext?
        public static bool IstGeraeusch(string text) {
            string t = (text ?? "").Trim();
            // Fewer than two letters of any script, e.g. "..." or "1 2", count as noise outright.
            if (Regex.Replace(t, "[^\\p{L}]", "").Length < 2) return true;
            return Halluz.IsMatch(t);
        }

        // ---------------------------------------------------------------------
        // Google Gemini Audio -> Text
        // ---------------------------------------------------------------------
        // Audio inline als Base64 an generateContent; Schlüssel im Header x-goog-api-key.
        private static string GeminiAudio(string key, string model, string file, out string err) {
            // Sends the audio inline as Base64 with a transcription instruction to
            // generateContent; returns the concatenated text parts, "" if none, or null with err
            // on an HTTP error.
            err = "";
            // Any model name not starting with "gemini" is replaced by the default, which accepts
            // audio.
            if (string.IsNullOrEmpty(model) || !model.StartsWith("gemini")) model = "gemini-2.5-flash"; // audiofähiges Standardmodell
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "contents", new object[] { new Dictionary<string, object> {
                    { "parts", new object[] {
                        new Dictionary<string, object> { { "text", "Transcribe this audio exactly in its original language. Return only the transcript." } },
                        new Dictionary<string, object> { { "inline_data", new Dictionary<string, object> { { "mime_type", Mime(file) }, { "data", Convert.ToBase64String(File.ReadAllBytes(file)) } } } }
                    } }
                } } }
            };
            // Base64 grows data by a third, so a 24 MB file becomes about 32 MB of JSON; the 64 MB
            // limit leaves room.
            JavaScriptSerializer ser = new JavaScriptSerializer(); ser.MaxJsonLength = 64*1024*1024;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://generativelanguage.googleapis.com/v1beta/models/" + model + ":generateContent");
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 120000;
            // The key travels in a header rather than in the URL.
            req.Headers["x-goog-api-key"] = key;
            byte[] b = Encoding.UTF8.GetBytes(ser.Serialize(body));
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            try {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    Dictionary<string, object> row = ser.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                    // Walks candidates[0].content.parts; a missing level at any point leaves parts
                    // null and the result "".
                    ArrayList candidates = row.ContainsKey("candidates") ? row["candidates"] as ArrayList : null;
                    Dictionary<string, object> cand0 = (candidates != null && candidates.Count > 0) ? candidates[0] as Dictionary<string, object> : null;
                    Dictionary<string, object> content = (cand0 != null && cand0.ContainsKey("content")) ? cand0["content"] as Dictionary<string, object> : null;
                    ArrayList parts = (content != null && content.ContainsKey("parts")) ? content["parts"] as ArrayList : null;
                    StringBuilder sb = new StringBuilder();
                    if (parts != null) foreach (object pobj in parts) { var pd = pobj as Dictionary<string, object>; if (pd != null && pd.ContainsKey("text")) sb.Append(pd["text"]); }
                    // "" is not null, so TranscribeCloud treats it as a failure with reason
                    // "leer".
                    return sb.ToString().Trim();
                }
            } catch (WebException wex) { err = wex.Message; return null; }
        }

        // ---------------------------------------------------------------------
        // Voice output
        // ---------------------------------------------------------------------
        private static SpeechSynthesizer Synth() {
            // One synthesizer is created lazily and reused; it plays on the default audio device
            // and forwards completion to SpeakDone.
            if (_synth == null) {
                SpeechSynthesizer s = new SpeechSynthesizer();
                s.SetOutputToDefaultAudioDevice();
                s.SpeakCompleted += delegate(object sender, SpeakCompletedEventArgs e) {
                    // The event is copied to a local first so a concurrent unsubscribe cannot make
                    // it null between check and call; handler exceptions are swallowed.
                    System.Action done = SpeakDone;
                    if (done != null) { try { done(); } catch { } }
                };
                _synth = s;
            }
            return (SpeechSynthesizer)_synth;
        }
        public static List<string> Voices() {
            // Entries have the form "Name (culture)", the same form SpeakSapi and ToWav compare
            // against the voice_name option.
            List<string> list = new List<string>();
            try { foreach (InstalledVoice v in Synth().GetInstalledVoices()) { if (v.Enabled) list.Add(v.VoiceInfo.Name + " (" + v.VoiceInfo.Culture.Name + ")"); } } catch { }
            return list;
        }
        internal static bool LooksGerman(string t) {
            // Padding with spaces lets whole-word markers match at the start and end; each marker
            // counts once. Example: "Das ist gut" hits " das " and " ist ", reaching the threshold
            // of 2. A word followed by punctuation, such as "ist,", does not match.
            string lt = " " + t.ToLowerInvariant() + " ";
            int h = 0;
            foreach (string w in new[] { " der ", " die ", " und ", " ist ", " ich ", " nicht ", " du ", " das ", " mit ", " für ", "ä", "ö", "ü", "ß" }) if (lt.Contains(w)) h++;
            return h >= 2;
        }
        // Entfernt eine angehängte Werkzeug-Zeile "(Tools: …)" / "(Werkzeuge: …)" – sie wird nicht vorgelesen.
        public static string StripToolLine(string t) {
            if (string.IsNullOrEmpty(t)) return t ?? "";
            // With Multiline, $ matches at every line end, so such a note is removed at the end of
            // any line; the result is then trimmed at the end.
            return Regex.Replace(t, @"\s*\((?:Werkzeuge|Tools)\s*:[^)\n]*\)\s*$", "", RegexOptions.Multiline).TrimEnd();
        }
        // Telefonnummern -> Ziffern als Wörter, Blöcke durch Komma getrennt; Datumsangaben bleiben unverändert.
        private static readonly Regex TelDatumRe = new Regex(@"^\d{1,2}\.\d{1,2}\.(?:\d{2}|\d{4})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Used with the day.month.year pattern above so dates and month/year values like 03/2024
        /// are never read as phone numbers.
        /// </summary>
        private static readonly Regex TelMonatJahrRe = new Regex(@"^(?:0[1-9]|1[0-2])[/-](?:19|20)\d{2}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Indexed by digit value, c - '0' gives the word.
        /// </summary>
        private static readonly string[] ZiffDe = { "null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun" };
        private static readonly string[] ZiffEn = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };
        /// <summary>
        /// Speaks a number as digit words, with each separator-delimited block joined by ", ".
        /// Example German "+49 30 1234" becomes "plus vier neun, drei null, eins zwei drei vier".
        /// </summary>
        private static string ZiffernFolge(string raw, bool de, int minDigits) {
            // Überzählige schließende Klammern am Ende abtrennen und zum Schluss wieder anhängen.
            string schluss = ""; while (raw.EndsWith(")")) {
                int opn0 = 0, cls0 = 0;
                for (int z = 0; z < raw.Length; z++) { if (raw[z] == '(') opn0++; else if (raw[z] == ')') cls0++; }
                if (opn0 >= cls0) break;
                raw = raw.Substring(0, raw.Length - 1); schluss = ")" + schluss;
            }
            string t = raw.Trim();
            // Dates match first and are returned unchanged.
            if (TelDatumRe.IsMatch(t) || TelMonatJahrRe.IsMatch(t)) return raw + schluss;
            int n = 0; for (int i = 0; i < raw.Length; i++) if (raw[i] >= '0' && raw[i] <= '9') n++;
            // Fewer digits than the caller's minimum, or more than 16, leave the text as it was.
            if (n < minDigits || n > 16) return raw + schluss;
            string[] wort = de ? ZiffDe : ZiffEn;
            List<string> gruppen = new List<string>();
            List<string> akt = new List<string>();
            int istart = 0;
            // A leading "+" is spoken as "plus" and belongs to the first block.
            if (raw.StartsWith("+")) { akt.Add("plus"); istart = 1; }
            for (int i = istart; i < raw.Length; i++) {
                char c = raw[i];
                if (c >= '0' && c <= '9') { akt.Add(wort[c - '0']); }
                else if (akt.Count > 0) { gruppen.Add(String.Join(" ", akt.ToArray())); akt.Clear(); }
            }
            if (akt.Count > 0) gruppen.Add(String.Join(" ", akt.ToArray()));
            return String.Join(", ", gruppen.ToArray()) + schluss;
        }
        // Sprache der Zahlwörter: Umlaute oder mehr deutsche als englische Wörter -> Deutsch; bei Gleichstand die Programmsprache.
        private static readonly Regex TelLabelRe = new Regex(@"(\b(?:Tel(?:efon(?:nummer)?)?|Rufnummer|Handy(?:nummer)?|Mobil(?:nummer)?|Durchwahl|Notruf|Fax|Phone(?:\s+number)?|Mobile(?:\s+number)?)[.:\s]{1,4})(\+?(?:\(\d+\)|\d)(?:[ \-/()]+\(?\d+\)?|\d){2,24})(?![\p{L}\d_]|[.,:]\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Catches 5 to 15 bare digits up to 40 characters after a phone-number noun in the same
        /// sentence, unless glued to letters, part of a decimal, or followed by a currency, time or
        /// percent word.
        /// </summary>
        private static readonly Regex TelKontextRe = new Regex(@"(\b(?:Telefonnummer|Rufnummer|Handynummer|Mobilnummer|Phone\s+number|Mobile\s+number)\b[^.!?\n]{0,40}?)(?<![\p{L}\d_+.,:])(\d{5,15})(?![\p{L}\d_]|[.,:]\d|\s*(?:Euro|EUR|€|Dollar|Baht|Uhr|Prozent|%))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Free-standing numbers: international +code forms, a bracketed area code starting with 0,
        /// the (123) 456-7890 layout, or 0-prefixed numbers with separators; never when glued to
        /// letters or digits or part of a decimal.
        /// </summary>
        private static readonly Regex TelFreiRe = new Regex(@"(?<![\p{L}\d_+])(?<!\d[.,:])(?:\+\d{1,3}(?:[ \-/().]+\(?\d+\)?|\d)+|\(0\d{1,5}\)(?:[ \-/]*\d+)+|\(\d{3}\)[ \-]?\d{3}[ \-]\d{4}|0\d(?:[ \-/]+(?:\(\d+\)|\d+)|\d)+)(?![\p{L}\d_]|[.,:]\d)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Umlauts decide German at once; otherwise whole-word German and English markers are
        /// counted and a tie falls back to the program language. Example: "Call me under 030
        /// 1234567" has two English markers and no German one, so English.
        /// </summary>
        private static bool TelDeutsch(string t) {
            string lt = " " + (t ?? "").ToLowerInvariant() + " ";
            if (Regex.IsMatch(lt, @"[äöüß]")) return true;
            int d = Regex.Matches(lt, @"\b(der|die|das|und|ist|ich|nicht|du|mit|fuer|von|auf|unter|lautet|nummer|telefon|telefonnummer|rufnummer|handy|handynummer|bitte|hier|dein|deine|mein|meine|uhr|heute|morgen|buero|anrufen)\b").Count;
            int en = Regex.Matches(lt, @"\b(the|and|you|your|is|are|my|phone|number|call|please|here|under|from|with|for|reach|mobile|office)\b").Count;
            if (d > en) return true;
            if (en > d) return false;
            return Lang.De;
        }
        /// <summary>
        /// The language is decided once for the whole text, then three passes run in order:
        /// labelled numbers, numbers after a phone noun, then free patterns with at least 7 digits.
        /// Digits already turned into words are invisible to later passes.
        /// </summary>
        public static string TelefonZiffern(string t) {
            if (string.IsNullOrEmpty(t)) return t ?? "";
            bool de = TelDeutsch(t);
            t = TelLabelRe.Replace(t, delegate(Match m) { string lab = m.Groups[1].Value;   // Notruf/Durchwahl dürfen kürzer sein
              // Emergency and extension numbers may be shorter, e.g. "Notruf: 112" becomes
              // "Notruf: eins eins zwei".
              int minDigits = Regex.IsMatch(lab, @"Notruf|Durchwahl", RegexOptions.IgnoreCase) ? 3 : 5;
              return lab + ZiffernFolge(m.Groups[2].Value, de, minDigits); });
            t = TelKontextRe.Replace(t, delegate(Match m) { return m.Groups[1].Value + ZiffernFolge(m.Groups[2].Value, de, 5); });
            t = TelFreiRe.Replace(t, delegate(Match m) { return ZiffernFolge(m.Value, de, 7); });
            return t;
        }
        public static string Clean(string t) {
            // Code blocks go first, before the markdown pass would strip their backticks and leave
            // the code to be read.
            t = Regex.Replace(t ?? "", @"```[\s\S]*?```", " ");       // Codeblöcke
            t = StripToolLine(t ?? "");                               // Werkzeug-Zeile
            // Links are removed before phone conversion so digits inside URLs are never spelled
            // out.
            t = Regex.Replace(t, @"https?://\S+", " ");                // Links
            t = Regex.Replace(t, @"[*_#`>|~]", " ");                   // Markdown-Zeichen
            // Covers the BMP symbol block from ☀ to ➿ and any surrogate pair, which holds most
            // emoji.
            t = Regex.Replace(t, @"[☀-➿]|[\uD83C-\uDBFF][\uDC00-\uDFFF]", " ");   // Emojis und Symbole
            t = TelefonZiffern(t);                                     // Telefonnummern Ziffer für Ziffer
            // Parenthesised references up to 120 characters ending in a document extension are
            // dropped.
            t = Regex.Replace(t, @"\s*\([^()]{0,120}\.(md|txt|pdf|json|docx?|xlsx?|csv|html?)\)", " ", RegexOptions.IgnoreCase); // Dateiverweise in Klammern
            t = t.Replace("«", " ").Replace("»", " ");
            t = Regex.Replace(t, @"\bKI\b", "Ka I"); // 'KI' buchstabiert vorlesen
            // All whitespace runs, including those left by the removals, collapse to single
            // spaces.
            return Regex.Replace(t, @"\s+", " ").Trim();
        }
        // Zentrale Sprachausgabe: Stimme nach Optionen (Tts.Resolve), sonst die Windows-Stimme.
        public static void Speak(string text, Dictionary<string, object> cfg) {
            // Any mode other than "win" stops current output, skips text that cleans to nothing,
            // and hands the text to Tts.SpeakOnPc with SpeakSapi as its fallback callback.
            string mode = Tts.Resolve(cfg, null);
            if (mode != "win") {
                StopSpeaking();                                        // laufende Ausgabe beenden
                if (Clean(text).Length == 0) return;
                // Rückfall: Windows-Stimme
                Tts.SpeakOnPc(text, cfg, delegate() { SpeakSapi(text, cfg); });
                return;
            }
            // On the Windows-voice path SpeakSapi cancels its own earlier output; the online
            // output is not stopped here.
            SpeakSapi(text, cfg);
        }
        private static void SpeakSapi(string text, Dictionary<string, object> cfg) {
            // Only Latin script is passed to the Windows voice; results shorter than two
            // characters are not spoken.
            text = Tts.OnlyLatin(Clean(text));   // nur lateinische Schrift an die Windows-Stimme
            if (text.Length < 2) return;
            try {
                SpeechSynthesizer s = Synth();
                s.SpeakAsyncCancelAll(); // vorherige Wiedergabe beenden
                string cleaned = Clean(text);
                if (cleaned.Length == 0) return;
                string vname = Cfg(cfg, "voice_name");
                // Stimme passend zur Sprache: die gewählte, sonst die erste deutsche bzw. englische.
                bool deMod = LooksGerman(cleaned) || (Lang.De && !Regex.IsMatch(cleaned, @"\b(the|and|you|is|zero|one|two|three|four|five|six|seven|eight|nine)\b"));
                string pick = null;
                // The configured voice wins only if its culture matches the chosen language;
                // otherwise the first enabled voice of that language. With no match the current
                // voice stays.
                foreach (InstalledVoice v in s.GetInstalledVoices()) {
                    if (!v.Enabled) continue;
                    string nm = v.VoiceInfo.Name + " (" + v.VoiceInfo.Culture.Name + ")";
                    bool rightLang = v.VoiceInfo.Culture.TwoLetterISOLanguageName == (deMod ? "de" : "en");
                    if (vname.Length > 0 && nm == vname && rightLang) { pick = v.VoiceInfo.Name; break; }
                    if (pick == null && rightLang) pick = v.VoiceInfo.Name;
                }
                if (pick != null) s.SelectVoice(pick);
                // The option is clamped to -5..5 within SAPI's -10..10 range; a missing or
                // unparsable value gives 0.
                int r; s.Rate = (Int32.TryParse(Cfg(cfg, "voice_rate"), out r)) ? Math.Max(-5, Math.Min(5, r)) : 0;
                // At most 6000 characters are spoken; SpeakAsync returns at once and SpeakDone
                // fires when playback ends.
                s.SpeakAsync(cleaned.Length > 6000 ? cleaned.Substring(0, 6000) : cleaned);
            } catch { }
        }

        // Text als WAV-Bytes mit der Windows-Stimme; speed 1.0–3.0 wird auf die Sprechrate abgebildet.
        public static byte[] ToWav(string text, Dictionary<string, object> cfg) { return ToWav(text, cfg, 1.0); }
        /// <summary>
        /// Uses its own synthesizer per call, disposed afterwards, so it neither interrupts the
        /// shared one nor raises SpeakDone; text is capped at 3000 characters and null is returned
        /// if nothing is left after cleaning.
        /// </summary>
        public static byte[] ToWav(string text, Dictionary<string, object> cfg, double speed) {
            string cleaned = Clean(text);
            if (cleaned.Length == 0) return null;
            if (cleaned.Length > 3000) cleaned = cleaned.Substring(0, 3000); // Länge begrenzen
            using (SpeechSynthesizer s = new SpeechSynthesizer())
            using (MemoryStream ms = new MemoryStream()) {
                string vname = Cfg(cfg, "voice_name");
                bool deMod = LooksGerman(cleaned) || (Lang.De && !Regex.IsMatch(cleaned, @"\b(the|and|you|is|zero|one|two|three|four|five|six|seven|eight|nine)\b"));
                string pick = null;
                foreach (InstalledVoice v in s.GetInstalledVoices()) {
                    if (!v.Enabled) continue;
                    string nm = v.VoiceInfo.Name + " (" + v.VoiceInfo.Culture.Name + ")";
                    bool rightLang = v.VoiceInfo.Culture.TwoLetterISOLanguageName == (deMod ? "de" : "en");
                    if (vname.Length > 0 && nm == vname && rightLang) { pick = v.VoiceInfo.Name; break; }
                    if (pick == null && rightLang) pick = v.VoiceInfo.Name;
                }
                if (pick != null) s.SelectVoice(pick);
                if (speed < 1.0) speed = 1.0;
                if (speed > 3.0) speed = 3.0;
                // Rate = round(log3(speed) × 10): 1.0 gives 0, 1.5 gives 4, 2.0 gives 6, 3.0 gives
                // 10.
                s.Rate = (int)Math.Round(Math.Log(speed) / Math.Log(3.0) * 10);   // 1x -> Rate 0, 3x -> Rate 10
                s.SetOutputToWaveStream(ms);
                // Speak is synchronous, so the stream is complete when it returns.
                s.Speak(cleaned);
                // Detaches the synthesizer from the memory stream before its bytes are copied.
                s.SetOutputToNull();
                return ms.ToArray();
            }
        }

        public static void StopSpeaking() {
            // Stops all three outputs; the SAPI cancel runs only if the synthesizer already
            // exists, so calling this never creates it.
            Tts.Cancel();            // Online-Ausgabe abbrechen
            Services.StopPc(); // Wiedergabe auf dem PC ebenso beenden
            try { if (_synth != null) ((SpeechSynthesizer)_synth).SpeakAsyncCancelAll(); } catch { }
        }
        /// <summary>
        /// Reports only the shared Windows synthesizer; online or PC playback is not reflected, and
        /// any error reads as false.
        /// </summary>
        public static bool Speaking { get { try { return _synth != null && ((SpeechSynthesizer)_synth).State == SynthesizerState.Speaking; } catch { return false; } } }

        // ---------------------------------------------------------------------
        // Telegram voice
        // ---------------------------------------------------------------------
        // Lädt eine Telegram-Sprachnachricht herunter und transkribiert sie; bei Fehler null und err.
        public static string TelegramVoice(string token, string fileId, string vaultDir, Dictionary<string, object> cfg, out string err) {
            // Asks the Bot API getFile for the file path, downloads the audio into the Voice
            // folder with a time-stamped name and the remote extension (.ogg if none), then runs
            // Transcribe on it. The local copy stays on disk.
            err = "";
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string path;
                using (WebClient wc = new WebClient()) {
                    Dictionary<string, object> resp = ser.Deserialize<Dictionary<string, object>>(wc.DownloadString("https://api.telegram.org/bot" + token + "/getFile?file_id=" + Uri.EscapeDataString(fileId)));
                    Dictionary<string, object> fi = (resp != null && resp.ContainsKey("result")) ? resp["result"] as Dictionary<string, object> : null;
                    path = (fi != null && fi.ContainsKey("file_path")) ? fi["file_path"].ToString() : "";
                    // A response without result.file_path gives "getFile failed"; any other
                    // exception, including HTTP errors, returns its raw message.
                    if (path.Length == 0) { err = "getFile failed"; return null; }
                    string ext = Path.GetExtension(path); if (ext.Length == 0) ext = ".ogg";
                    string local = Path.Combine(Dir(vaultDir), "tg_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ext);
                    wc.DownloadFile("https://api.telegram.org/file/bot" + token + "/" + path, local);
                    return Transcribe(local, cfg, out err);
                }
            } catch (System.Exception ex) { err = ex.Message; return null; }
        }
    }
}
