using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Chooses and calls the brain (cloud provider, local LM Studio / Ollama, Claude Desktop)
    // and owns the cloud_ai / key-store part of the config.
    public static class BrainRouter
    {
        // --- per-request state (set and read on the same request thread) ---
        [ThreadStatic] public static string LokalWunsch;    // local model id wished for this request (Thai/Typhoon), null = none
        [ThreadStatic] public static bool Live;             // live conversation: short timeouts
        [ThreadStatic] public static string HelferName;     // name of the helper/friend chatting, for the prompt
        [ThreadStatic] public static bool HelferFamilie;    // the helper is family
        [ThreadStatic] public static string KiLink;         // hand-over link to a bigger AI, null = none
        [ThreadStatic] public static string KiName;         // display name for KiLink

        // --- local server probe results ---
        public static bool LastLocalUp;                     // set by LocalStatus()
        public static string[] LastLocal;                   // {server, model} last found by EffectiveLocal, or null

        // --- provider table: parallel arrays ---
        public static readonly string[] ProviderIds = { "openrouter", "gemini", "groq", "openai", "anthropic" };
        public static readonly string[] ProviderNames = { "OpenRouter", "Google Gemini", "Groq", "OpenAI", "Anthropic" };

        // --- chat and one-shot calls ---
        // hist: {role, text} pairs, may be null. label: e.g. "Groq · llama-3.3-70b-versatile".
        public static string Ask(string q, List<string[]> hist, string vault, Dictionary<string, object> cfg, out string label) { throw new NotImplementedException(); }
        // One-shot call with the brain cfg chooses; no persona, tools or vault context.
        public static string Plain(string system, string user, string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        // Text or null (then err).
        public static string Call(string provider, string key, string model, string system, List<string[]> msgs, out string err) { throw new NotImplementedException(); }
        // Raw JSON text or null; err stays null on HTTP success.
        public static string Http(string url, Dictionary<string, string> headers, Dictionary<string, object> body, out string err) { throw new NotImplementedException(); }
        // Answer to a tiny prompt, or null plus err.
        public static string Test(string provider, string key, string model, out string err) { throw new NotImplementedException(); }
        // null = let Orchester.AskCloud answer (OpenRouter); otherwise the tool result.
        public static Dictionary<string, object> AskCloudCompat(Dictionary<string, object> args, string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }

        // --- config accessors ---
        public static string S(Dictionary<string, object> d, string k) { throw new NotImplementedException(); }          // "" when missing
        public static string Mode(Dictionary<string, object> cfg) { throw new NotImplementedException(); }              // "cloud" | "lokal" | "claude_desktop"
        public static string Provider(Dictionary<string, object> cfg) { throw new NotImplementedException(); }          // never null
        public static string Key(Dictionary<string, object> cfg) { throw new NotImplementedException(); }               // never null
        public static string Model(Dictionary<string, object> cfg) { throw new NotImplementedException(); }             // never null
        public static Dictionary<string, object> Cloud(Dictionary<string, object> cfg) { throw new NotImplementedException(); }    // the live cfg["cloud_ai"], created if missing
        public static Dictionary<string, object> KeyStore(Dictionary<string, object> cfg) { throw new NotImplementedException(); } // the live provider -> key dictionary inside cfg
        public static string ProviderName(string id) { throw new NotImplementedException(); }
        public static string[] ModelSuggestions(string id) { throw new NotImplementedException(); }
        public static string KeyUrl(string id) { throw new NotImplementedException(); }                                  // "" when unknown
        public static string Describe(Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static IEnumerable<string> Reihenfolge(Dictionary<string, object> cfg) { throw new NotImplementedException(); }     // provider fallback order

        // --- local models ---
        public static string[] EffectiveLocal(Dictionary<string, object> cfg) { throw new NotImplementedException(); }  // {server, model} or null; sets LastLocal
        public static List<string[]> LocalModels() { throw new NotImplementedException(); }                              // {server, id}
        public static string LocalStatus() { throw new NotImplementedException(); }                                      // sets LastLocalUp
        public static bool NoSystemRole(string model) { throw new NotImplementedException(); }
        public static bool PortOffenOeffentlich(int port) { throw new NotImplementedException(); }
        public static void PortMerkerLeeren() { throw new NotImplementedException(); }
        public static string Typhoon() { throw new NotImplementedException(); }                                          // local Typhoon model id or null

        // --- hand-over to a bigger AI ---
        public static bool Nachdenken(string text) { throw new NotImplementedException(); }
        public static bool GrossesGehirn(Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static string KiUebergabe(string text, Dictionary<string, object> cfg, out string kiName) { throw new NotImplementedException(); }

        // --- outside apps ---
        public static bool ClaudeDesktopInstalled() { throw new NotImplementedException(); }
        public static bool ClaudeDesktopConnected() { throw new NotImplementedException(); }
        public static string TelegramBotName(string token, out string err) { throw new NotImplementedException(); }      // bot user name or null
    }
}
