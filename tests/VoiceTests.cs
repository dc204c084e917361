using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZenvaTra.Tests
{
    public class VoiceTests
    {
        // A fresh home with the whisper stand-in installed (stubs/whisper/install.sh).
        internal static Dictionary<string, string> MitWhisper()
        {
            var env = Programm.Umgebung();
            string home = Programm.NeuerOrdner("home");
            // The install script runs with HOME set to the new folder, so it installs there; the
            // program later gets the same HOME.
            var psi = new ProcessStartInfo("sh", "\"" + Path.Combine(Programm.Wurzel, "stubs", "whisper", "install.sh") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(psi)) p.WaitForExit();
            env["HOME"] = home;
            return env;
        }

        [Fact]
        public void AusspracheTestSpeaksTableWordsTheGermanWay()
        {
            Programm.Start(out string o, null, "--aussprache-test", "Das Meeting mit dem Team");
            var j = Programm.Json(o);
            Assert.True(System.Convert.ToInt32(j["woerter"]) > 10);
            // The table respells Meeting and Team as they are spoken in German; all other words
            // stay.
            Assert.Equal("Das Mieting mit dem Tiem", j["gesprochen"]);
            Programm.Start(out o, null, "--aussprache-test", "Guten Morgen, Anna");
            // With no table word in the text, it comes back unchanged.
            Assert.Equal("Guten Morgen, Anna", Programm.Json(o)["gesprochen"]);
        }

        // Recognition of a recording (--voice-test); --stt-test reports an empty text instead of crashing.
        [Fact]
        public void VoiceTestTranscribesARecordingAndSttTestReportsAnEmptyText()
        {
            var env = MitWhisper();
            string wav = Path.Combine(Programm.NeuerOrdner("wav"), "rec.wav");
            // espeak-ng writes the spoken sentence to a WAV file with -w.
            using (var p = Process.Start(new ProcessStartInfo("espeak-ng", "-v en-us -w \"" + wav + "\" \"good morning, how are you today\"") { UseShellExecute = false })) p.WaitForExit();
            Programm.Start(out string o, env, "--voice-test", wav);
            var j = Programm.Json(o);
            Assert.True((bool)j["ok"], (string)j["error"]);
            Assert.Contains("you", (string)j["text"]);
            // An empty text exits with 0 and reports ok false.
            Assert.Equal(0, Programm.Start(out o, env, "--stt-test", ""));
            Assert.False((bool)Programm.Json(o)["ok"]);
        }

        // A recording turn through the winmm stand-in: without a microphone StartRecording says so; with one
        // (SPIRIT_MIC_WAV) the saved recording is what Transcribe hears.
        [Fact]
        public void RecordingTurnIsHeardAndAMissingMicrophoneIsReported()
        {
            string v = Programm.NeuerOrdner("vault");
            string mikro = Path.Combine(v, "mikro.wav");
            using (var p = Process.Start(new ProcessStartInfo("espeak-ng", "-v en-us -w \"" + mikro + "\" \"good morning, how are you today\"") { UseShellExecute = false })) p.WaitForExit();
            // These variables are set in the test process itself, so finally clears them before
            // the next test.
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(MitWhisper()["HOME"], ".local", "share"));
            try
            {
                // No recording file has been named yet, so starting reports the missing
                // microphone.
                Assert.StartsWith("No microphone found (MCI", Voice.StartRecording(v));
                System.Environment.SetEnvironmentVariable("SPIRIT_MIC_WAV", mikro);
                // null means recording started.
                Assert.Null(Voice.StartRecording(v));
                string wav = Voice.StopRecording();
                Assert.Contains("you", Voice.Transcribe(wav, new Dictionary<string, object>(), out string err));
            }
            finally { System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); System.Environment.SetEnvironmentVariable("SPIRIT_MIC_WAV", null); }
        }

        // The table's rules: N never, A always, K only beside another known word; case of the first letter.
        [Fact]
        public void PronunciationRolesAndCaseHold()
        {
            Assert.Equal("Koll, Fiedbeck bitte", Tts.Eindeutschen("Call, Feedback bitte"));
            // Server on its own stays unchanged.
            Assert.Equal("Ein Server", Tts.Eindeutschen("Ein Server"));
            // Beside Cloud, both words are respelled.
            Assert.Equal("Klaud Sörver", Tts.Eindeutschen("Cloud Server"));
            // A lower-case first letter stays lower-case.
            Assert.Equal("mieting um null Uhr", Tts.Eindeutschen("meeting um null Uhr"));
            Assert.Equal("Spirit", Tts.Eindeutschen("Spirit"));
            // A word written in all capitals is left as it is.
            Assert.Equal("TEAM", Tts.Eindeutschen("TEAM"));
        }

        [Fact]
        public void ResolveTakesAVoiceThatCanSpeakHere()
        {
            var cfg = new Dictionary<string, object> { { "tts_voice", "kokoro:martin" } };
            // This voice cannot speak here, so "win" is taken instead.
            Assert.Equal("win", Tts.Resolve(cfg, null));
            cfg["svc_elevenlabs_key"] = "k"; cfg["tts_voice"] = "eleven";
            Assert.Equal("eleven", Tts.Resolve(cfg, null));
            // The key is still set, but the service is switched off with "0", so the choice falls
            // back to "win".
            cfg["svc_elevenlabs_on"] = "0";
            Assert.Equal("win", Tts.Resolve(cfg, null));
            Assert.Null(Tts.Select(cfg, "win", null, null));
            // Select writes the chosen voice into cfg.
            Assert.Equal("win", cfg["tts_voice"]);
        }

        // A voice of each kind speaks: WAV audio made from the text (here by the stand-ins' espeak-ng).
        static void Spricht(Dictionary<string, object> cfg, string stimme)
        {
            // 1.0 is the speaking rate.
            byte[] wav = Tts.Make("Guten Morgen, hier spricht Spirit.", cfg, stimme, 1.0, out string format, out double sek, out string engine);
            Assert.True(wav != null, Tts.LastError);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            // The sentence has to last more than one second.
            Assert.True(sek > 1, sek.ToString());
        }

        [Fact]
        public void GeminiVoiceSpeaksWithItsKeyAndAWrongKeyIsRefused()
        {
            KiServer.Sicher();
            // Tts runs inside the test process, so the server URL is set here rather than through
            // Start.
            System.Environment.SetEnvironmentVariable("SPIRIT_KI_URL", KiServer.Url);
            Spricht(new Dictionary<string, object> { { "tts_gemini_key", "gut1" } }, "gemini:Kore");
            // A wrong key gives a non-null result, while a good key gives null.
            Assert.NotNull(Tts.TestKey("gemini", "falsch"));
            Assert.Null(Tts.Make("Hallo", new Dictionary<string, object> { { "tts_gemini_key", "falsch" } }, "gemini:Kore", 1.0, out string f, out double s, out string e));
        }

        [Fact]
        public void OpenAiVoiceSpeaksWithItsKey()
        {
            KiServer.Sicher();
            System.Environment.SetEnvironmentVariable("SPIRIT_KI_URL", KiServer.Url);
            Assert.Null(Tts.TestKey("openai", "gut2"));
            Spricht(new Dictionary<string, object> { { "tts_openai_key", "gut2" } }, "openai:nova");
        }

        [Fact]
        public void OfflineVoiceSpeaksThroughPiperOnceItIsInPlace()
        {
            string daten = Programm.NeuerOrdner("daten");
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", daten);
            try
            {
                var cfg = new Dictionary<string, object>();
                // Before the piper files are in place, this voice counts as unusable.
                Assert.False(Tts.Usable(cfg, "piper:de_DE-thorsten-medium"));
                string d = Path.Combine(daten, "ZenreVia", "piper");
                Directory.CreateDirectory(d);
                foreach (string f in Directory.GetFiles(Path.Combine(Programm.Wurzel, "stubs", "piper"))) File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
                // piper.exe is executed directly, so it needs the execute bit.
                Process.Start("chmod", "+x \"" + Path.Combine(d, "piper.exe") + "\"").WaitForExit();
                Spricht(cfg, "piper:de_DE-thorsten-medium");
            }
            finally { System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        }

        [Fact]
        public void ReadAloudSpeaksThroughTheSystemVoice()
        {
            string d = Programm.NeuerOrdner("sprache");
            System.Environment.SetEnvironmentVariable("SPIRIT_SPEECH_OUT", d);
            try
            {
                Voice.Speak("Hallo, das ist ein Test.", new Dictionary<string, object>());
                // Waits up to 100 × 100 ms = 10 s, because Speak may return before the file is
                // written.
                for (int i = 0; i < 100 && Directory.GetFiles(d, "*.wav").Length == 0; i++) System.Threading.Thread.Sleep(100);
                byte[] wav = File.ReadAllBytes(Directory.GetFiles(d, "*.wav")[0]);
                // More than 10000 bytes rules out a header with no audio.
                Assert.True(wav.Length > 10000);
            }
            finally { System.Environment.SetEnvironmentVariable("SPIRIT_SPEECH_OUT", null); }
        }
    }
}
