using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Rotation of cloud keys after 429/401/402/403.
    public static class KeyPool
    {
        public static Dictionary<string, object> Cfg;   // set by BrainLibrary.For; may be null
        public static string ProviderOfUrl(string url) { throw new NotImplementedException(); }    // groq/openai/gemini/anthropic/openrouter or null
        public static bool Cooled(string key) { throw new NotImplementedException(); }
        public static void Cool(string key, int ms) { throw new NotImplementedException(); }
        public static int PauseMs(int httpStatus, int fallbackMs) { throw new NotImplementedException(); }
        public static string Next(string provider, string currentKey) { throw new NotImplementedException(); }   // null when exhausted
        public static void Note(string provider, string oldKey, string newKey, int status) { throw new NotImplementedException(); }
    }
}
