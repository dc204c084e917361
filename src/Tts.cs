using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Speech output: voice catalogue, synthesis, playback.
    public static class Tts
    {
        public static volatile string LastError = "";     // never null; "" after a success
        public static volatile string InstallState = "";  // "" when no install is running

        // Full paths of the local voice servers' python.exe and script; may be null.
        public static string KokoroPy { get { throw new NotImplementedException(); } }
        public static string KokoroServer { get { throw new NotImplementedException(); } }
        public static string BradatroPy { get { throw new NotImplementedException(); } }
        public static string BradatroServer { get { throw new NotImplementedException(); } }

        public static bool LooksGerman(string text) { throw new NotImplementedException(); }
        public static string Resolve(Dictionary<string, object> cfg, string wanted) { throw new NotImplementedException(); }
        // format is a MIME type ("audio/wav", "audio/mpeg"); null on failure (then LastError).
        public static byte[] Make(string text, Dictionary<string, object> cfg, string voiceId, double speed, out string format, out double seconds, out string engine) { throw new NotImplementedException(); }
        public static byte[] Make(string text, Dictionary<string, object> cfg, string voiceId, double speed, string tag, out string format, out double seconds, out string engine) { throw new NotImplementedException(); }
        public static byte[] Wav(byte[] pcm16mono, int rate) { throw new NotImplementedException(); }
        public static bool Known(string id) { throw new NotImplementedException(); }
        public static bool Usable(Dictionary<string, object> cfg, string id) { throw new NotImplementedException(); }
        // ["voices"]: a collection of {id, group, name, desc, ready (boxed bool)}.
        public static Dictionary<string, object> List(Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static string Selected(Dictionary<string, object> cfg) { throw new NotImplementedException(); }   // "" = automatic
        public static string Label(Dictionary<string, object> cfg, string id) { throw new NotImplementedException(); }
        public static string Select(Dictionary<string, object> cfg, string id, Action save, Action<string> progress) { throw new NotImplementedException(); }  // null = ok, else error text
        public static bool OfflineReady(string piperModel) { throw new NotImplementedException(); }
        public static void InstallAsync(string piperModel, Action<string> progress) { throw new NotImplementedException(); }
        public static string TestKey(string provider, string key) { throw new NotImplementedException(); }     // null = ok, else error text
        public static void KokoroWarm() { throw new NotImplementedException(); }
        public static string Eindeutschen(string text) { throw new NotImplementedException(); }
        public static void SpeakOnPc(string text, Dictionary<string, object> cfg, Action fallback) { throw new NotImplementedException(); }
        public static string OnlyLatin(string text) { throw new NotImplementedException(); }
        public static void Cancel() { throw new NotImplementedException(); }
    }
}
