// Stand-in for Microsoft's System.Speech (not part of Mono): the members src/ uses, speaking
// through espeak-ng. SPIRIT_SPEECH_OUT=<folder> writes what would go to the audio device as WAV
// files there (this machine has no sound card).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Recognition
{
    // Only the namespace is used by src/.
    public enum RecognizeMode { Single = 0, Multiple = 1 }
}

namespace System.Speech.Synthesis
{
    public enum SynthesizerState { Ready = 0, Speaking = 1, Paused = 2 }

    public class Prompt
    {
        internal Prompt() { }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) { }
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string espeakId, CultureInfo culture) { EspeakId = espeakId; Culture = culture; Name = "eSpeak " + culture.EnglishName; }
        internal string EspeakId { get; }
        public string Name { get; }
        public CultureInfo Culture { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; }
        public bool Enabled => true;
        public VoiceInfo VoiceInfo { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        static readonly string[][] Stimmen = { new[] { "de", "de-DE" }, new[] { "en-us", "en-US" }, new[] { "en-gb", "en-GB" }, new[] { "th", "th-TH" } };
        readonly List<InstalledVoice> _voices = new List<InstalledVoice>();
        VoiceInfo _voice;
        Stream _wave;          // null = audio device
        bool _null;
        Process _proc;
        volatile SynthesizerState _state = SynthesizerState.Ready;

        public SpeechSynthesizer()
        {
            foreach (var s in Stimmen) _voices.Add(new InstalledVoice(new VoiceInfo(s[0], new CultureInfo(s[1]))));
            _voice = _voices[0].VoiceInfo;
        }

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;
        /// <summary>
        /// Any Rate is taken here, while System.Speech throws for values outside -10 to 10.
        /// </summary>
        public int Rate { get; set; }
        public SynthesizerState State => _state;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => _voices.AsReadOnly();

        public void SelectVoice(string name)
        {
            foreach (var v in _voices) if (v.VoiceInfo.Name == name) { _voice = v.VoiceInfo; return; }
            throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }

        public void SetOutputToDefaultAudioDevice() { _wave = null; _null = false; }
        public void SetOutputToWaveStream(Stream audioDestination) { _wave = audioDestination ?? throw new ArgumentNullException(nameof(audioDestination)); _null = false; }
        public void SetOutputToNull() { _wave = null; _null = true; }

        public void Speak(string textToSpeak)
        {
            _state = SynthesizerState.Speaking;
            try { Sprechen(textToSpeak); } finally { _state = SynthesizerState.Ready; }
        }

        /// <summary>
        /// Each call speaks on its own pool thread, so calls can overlap, unlike System.Speech,
        /// which queues prompts in order.
        /// </summary>
        public Prompt SpeakAsync(string textToSpeak)
        {
            var p = new Prompt();
            _state = SynthesizerState.Speaking;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception fehler = null;
                try { Sprechen(textToSpeak); } catch (Exception ex) { fehler = ex; }
                _state = SynthesizerState.Ready;
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(fehler, false));
            });
            return p;
        }

        public void SpeakAsyncCancelAll()
        {
            // Only the running process is killed and its SpeakCompleted reports Cancelled false,
            // unlike System.Speech, which cancels all queued prompts and reports them cancelled.
            try { var p = _proc; if (p != null && !p.HasExited) p.Kill(); } catch { }
        }

        public void Dispose() => SpeakAsyncCancelAll();

        void Sprechen(string text)
        {
            if (_null || string.IsNullOrEmpty(text)) return;
            byte[] wav = Espeak(text);
            if (_wave != null) { _wave.Write(wav, 0, wav.Length); return; }
            string ordner = Environment.GetEnvironmentVariable("SPIRIT_SPEECH_OUT");
            if (!string.IsNullOrEmpty(ordner))
            {
                Directory.CreateDirectory(ordner);
                File.WriteAllBytes(Path.Combine(ordner, DateTime.Now.ToString("HHmmss_fff") + ".wav"), wav);
            }
            else
            {
                string tmp = Path.Combine(Path.GetTempPath(), "spirit_speech_" + Guid.NewGuid().ToString("N") + ".wav");
                File.WriteAllBytes(tmp, wav);
                try { Ausfuehren("aplay", "-q \"" + tmp + "\"", null); } catch { } finally { try { File.Delete(tmp); } catch { } }
            }
        }

        byte[] Espeak(string text)
        {
            int wpm = (int)Math.Round(175 * Math.Pow(3, Rate / 10.0));
            wpm = Math.Max(80, Math.Min(450, wpm));
            byte[] wav = Ausfuehren("espeak-ng", "-v " + _voice.EspeakId + " -s " + wpm + " -b 1 --stdin --stdout", text);
            // espeak-ng writes the sizes of a stream it cannot seek as 0x7fffffff: set the real ones.
            if (wav.Length >= 44)
            {
                BitConverter.GetBytes(wav.Length - 8).CopyTo(wav, 4);
                BitConverter.GetBytes(wav.Length - 44).CopyTo(wav, 40);
            }
            return wav;
        }

        byte[] Ausfuehren(string exe, string args, string eingabe)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardInput = eingabe != null, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                _proc = p;
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                if (eingabe != null) { var b = new System.Text.UTF8Encoding(false).GetBytes(eingabe); p.StandardInput.BaseStream.Write(b, 0, b.Length); p.StandardInput.Close(); }
                var ms = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(ms);
                p.WaitForExit();
                _proc = null;
                return ms.ToArray();
            }
        }
    }
}
