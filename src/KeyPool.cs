using System;
using System.Collections.Generic;

namespace ZenvaTra
{
    // Rotation of cloud keys after 429/401/402/403. A provider's pool: its key-store entry (one key, as
    // BrainRouter sends it), cloud_ai.api_key when it is the active provider, and voice_groq_key for Groq. Cooled keys are kept in memory.
    public static class KeyPool
    {
        public static Dictionary<string, object> Cfg;   // set by BrainLibrary.For; may be null
        static readonly Dictionary<string, DateTime> _kalt = new Dictionary<string, DateTime>();

        public static string ProviderOfUrl(string url)
        {
            string u = (url ?? "").ToLowerInvariant();
            if (u.Contains("groq.com")) return "groq";
            if (u.Contains("openai.com")) return "openai";
            if (u.Contains("googleapis.com")) return "gemini";
            if (u.Contains("anthropic.com")) return "anthropic";
            if (u.Contains("openrouter.ai")) return "openrouter";
            return null;
        }
        public static bool Cooled(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (_kalt) { DateTime bis; return _kalt.TryGetValue(key, out bis) && bis > DateTime.Now; }
        }
        public static void Cool(string key, int ms)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (_kalt) _kalt[key] = DateTime.Now.AddMilliseconds(ms);
        }
        // 429 waits as long as the caller says; a refused key (401/402/403) rests for a day.
        public static int PauseMs(int httpStatus, int fallbackMs)
        {
            return httpStatus == 401 || httpStatus == 402 || httpStatus == 403 ? 24 * 3600 * 1000 : fallbackMs;
        }
        static List<string> Pool(string provider)
        {
            var l = new List<string>();
            var cfg = Cfg;
            if (cfg == null || string.IsNullOrEmpty(provider)) return l;
            var roh = new List<string> { BrainRouter.S(BrainRouter.KeyStore(cfg), provider) };
            if (BrainRouter.Provider(cfg) == provider) roh.Add(BrainRouter.S(BrainRouter.Cloud(cfg), "api_key"));
            if (provider == "groq") roh.Add(BrainRouter.S(cfg, "voice_groq_key"));
            foreach (string r in roh)
                if (r.Trim().Length > 0 && !l.Contains(r.Trim())) l.Add(r.Trim());
            return l;
        }
        public static string Next(string provider, string currentKey)
        {
            foreach (string k in Pool(provider))
                if (k != currentKey && !Cooled(k)) return k;
            return null;
        }
        public static void Note(string provider, string oldKey, string newKey, int status)
        {
            try { CoreGuard.AuditLog(SpiritGedaechtnis.Vault, "GELB", "schluessel", provider + ": HTTP " + status + ", " + Maske(oldKey) + " -> " + Maske(newKey)); } catch { }
        }
        static string Maske(string k) { return string.IsNullOrEmpty(k) ? "-" : "…" + (k.Length > 4 ? k.Substring(k.Length - 4) : k); }
    }
}
