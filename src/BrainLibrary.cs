using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    /// <summary>
    /// The AI brain ("KI-Gehirn"): the central library of AI brains.
    /// Which AI does which task is decided here, not in the individual feature.
    /// Chat, live voice conversation, interpreter, audiobook and so on each ask the library
    /// which AI they should think with: main brain, local AI or a cloud service with its own key.
    /// Private tasks are locked to the local brain and never go to the cloud.
    /// Where a task names no brain, the task's default applies.
    /// </summary>
    public static class BrainLibrary
    {
        /// <summary>
        /// Config key under which the per-task brain choices are stored as a dictionary mapping
        /// task id to brain id.
        /// </summary>
        public const string CfgKey = "gehirn_bibliothek";    // per task chosen brain

        // id, English name, German name, brain that applies without a choice,
        // 1 = local brain only (private, decided by the system).
        public static readonly string[][] Tasks = new string[][] {
            new string[] { "chat",               "Normal chat",                           "Normaler Chat",                       "auto",     "" },
            new string[] { "privat",             "Private things (diary, notes, personal documents)", "Privates (Tagebuch, Notizen, persönliche Dokumente)", "lokal",    "1" },
            new string[] { "dolmetscher",        "Interpreter & translation",             "Dolmetscher & Übersetzen",              "groq",     "" },
            new string[] { "live",               "Live voice conversation",               "Live-Gespräch per Stimme",                "auto",     "" },
            new string[] { "hoerbuch",           "Audiobook",                             "Hörbuch",                           "groq",     "" },
            new string[] { "hoerbuch_tagebuch",  "Audiobook from your diary",                "Hörbuch aus dem Tagebuch",           "lokal",    "1" },
            new string[] { "sortieren",          "Sorting, summaries, Spirit inbox",      "Sortieren, Zusammenfassen, Spirit-Eingang",        "groq",     "" },
            new string[] { "schwierig",          "Difficult things (coding, long analyses)","Schwieriges (Programmieren, lange Analysen)","anthropic","" },
            new string[] { "offline",            "No internet / offline",                 "Kein Internet / Offline",                     "lokal",    "1" }
        };

        /// <summary>
        /// Only these ids are accepted from the saved config; any other stored value falls back to
        /// the task default.
        /// </summary>
        public static readonly string[] Brains = new string[] {
            "auto", "groq", "anthropic", "openrouter", "gemini", "openai", "lokal"
        };

        /// <summary>
        /// Last text from Summary; volatile because For is called from several threads.
        /// </summary>
        public static volatile string Current = "";

        /// <summary>
        /// Word-bounded private markers in German and English, e.g. "Tagebuch", "my notes" or
        /// "private Notizen".
        /// </summary>
        private static readonly Regex RxPrivat = new Regex(@"\b(tagebuch\w*|diary|journal|meine[nmrs]?\s+notizen|my\s+notes|privat\w*\s+notiz\w*)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Coding and deep-analysis markers; a match sends the text to the "schwierig" task.
        /// </summary>
        private static readonly Regex RxHard = new Regex(
            @"(programmier\w*|\bcode\b|quellcode|\bskript\w*|\bscript\w*|\bpython\b|javascript|\bc#|\bjava\b|\bsql\b|\bregex\b|\bhtml\b|\bcss\b|\bbug\w*|debug\w*|kompilier\w*|\bcompile\w*|ausf(ü|ue)hrlich\w*\s+analy\w*|detailliert\w*\s+analy\w*|analysiere\s+ausf(ü|ue)hrlich|in-depth|step by step|schritt f(ü|ue)r schritt)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string[] TaskOf(string id)
        {
            foreach (string[] t in Tasks)
                if (t[0] == id) return t;
            return null;
        }

        public static string TaskName(string id)
        {
            string[] t = TaskOf(id);
            return t != null ? Lang.T(t[1], t[2]) : id;
        }

        // true: the system decides (local brain), the user has no say.
        public static bool Locked(string id)
        {
            string[] t = TaskOf(id);
            return t != null && t[4] == "1";
        }

        public static string BrainName(string id)
        {
            if (id == "auto") return Lang.T("Main brain (as set)", "Haupt-Gehirn (wie eingestellt)");
            if (id == "lokal") return Lang.T("Local AI (LM Studio / Ollama)", "Lokale KI (LM Studio / Ollama)");
            return BrainRouter.ProviderName(id);
        }

        private static Dictionary<string, object> Saved(Dictionary<string, object> cfg)
        {
            object o;
            // Null means no saved library; Get treats that differently from a library that has no
            // entry for the task.
            if (cfg == null || !cfg.TryGetValue(CfgKey, out o)) return null;
            return o as Dictionary<string, object>;
        }

        /// <summary>Brain the task is assigned to right now: "auto", "lokal" or a brain ID.</summary>
        public static string Get(Dictionary<string, object> cfg, string task)
        {
            string[] t = TaskOf(task);
            if (t == null) return "auto";
            // A locked task ignores any saved choice.
            if (t[4] == "1") return "lokal";
            Dictionary<string, object> lib = Saved(cfg);
            object o;
            if (lib != null && lib.TryGetValue(task, out o))
            {
                string v = o == null ? "" : o.ToString();
                if (Array.IndexOf(Brains, v) >= 0) return v;
            }
            // Without a saved library, a user whose main brain is local keeps
            // the main brain for every task.
            if (lib == null && BrainRouter.Mode(cfg) == "lokal") return "auto";
            return t[3];
        }

        public static string KeyFor(Dictionary<string, object> cfg, string pid)
        {
            object o;
            Dictionary<string, object> keys = BrainRouter.KeyStore(cfg);
            if (!keys.TryGetValue(pid, out o) || o == null) return "";
            return o.ToString().Trim();
        }

        /// <summary>Whether the brain can be used right now (auto always runs).</summary>
        public static bool Ready(Dictionary<string, object> cfg, string brain)
        {
            if (brain == "auto") return true;
            // The local brain counts as ready only after a local server has been found at some
            // point.
            if (brain == "lokal") return BrainRouter.LastLocal != null;
            return KeyFor(cfg, brain).Length > 0;
        }

        // Local brain when that is what the task wants.
        private static Dictionary<string, object> WithLocal(Dictionary<string, object> cfg)
        {
            // Shallow copy: nested values such as cloud_ai stay shared with cfg, so only the
            // top-level keys are changed here.
            Dictionary<string, object> sub = new Dictionary<string, object>(cfg);
            sub["gehirn"] = "lokal";
            return sub;
        }

        // Cloud brain with its default model and its key.
        internal static Dictionary<string, object> WithCloud(Dictionary<string, object> cfg, string pid, string key)
        {
            Dictionary<string, object> sub = new Dictionary<string, object>(cfg);
            // cloud_ai is copied as well before it is written, so the caller's cloud settings stay
            // unchanged.
            Dictionary<string, object> cl = new Dictionary<string, object>(BrainRouter.Cloud(cfg));
            // The configured model is reused only when pid is the active provider and has a key;
            // otherwise the first suggested model is used, or an empty string if there is none.
            bool isCur = BrainRouter.Provider(cfg) == pid && BrainRouter.Key(cfg).Length > 0;
            string model = isCur ? BrainRouter.Model(cfg) : "";
            if (model.Length == 0)
            {
                string[] sg = BrainRouter.ModelSuggestions(pid);
                model = sg.Length > 0 ? sg[0] : "";
            }
            cl["anbieter"] = pid;
            cl["api_key"] = key;
            cl["modell"] = model;
            // Only OpenRouter gets a custom base URL; any other provider has a leftover base
            // removed so it uses its own endpoint.
            if (pid == "openrouter") cl["api_basis"] = "https://openrouter.ai/api/v1";
            else cl.Remove("api_basis");
            sub["cloud_ai"] = cl;
            sub["gehirn"] = "cloud";
            return sub;
        }

        /// <summary>
        /// Adjusts the configuration for one task: the returned mapping carries the brain
        /// the task decided on (gehirn / cloud_ai), everything else stays untouched.
        /// 'used' says which brain really runs: "auto", "lokal" or a provider ID.
        /// </summary>
        public static Dictionary<string, object> For(string task, Dictionary<string, object> cfg, out string used)
        {
            used = "auto";
            if (cfg == null) return cfg;
            // Refreshes Current as a side effect; a failure there must not block routing.
            try { Summary(cfg); }
            catch { }
            KeyPool.Cfg = cfg;
            try
            {
                string a = Get(cfg, task);
                // Local Typhoon brain for Thai, looked up at most once per call.
                string thaiBrain = null;
                // Typhoon lookup is lazy and done once per call even though several branches ask
                // for it.
                bool thaiDone = false;
                Func<string> thai = () =>
                {
                    if (!thaiDone)
                    {
                        thaiDone = true;
                        thaiBrain = Lang.Thai ? BrainRouter.Typhoon() : null;
                    }
                    return thaiBrain;
                };
                // Live voice with a Claude subscription: Groq answers when its key is there.
                if (task == "live" && BrainRouter.Provider(cfg) == "claude_abo")
                {
                    string gq = KeyFor(cfg, "groq");
                    if (gq.Length > 0) { used = "groq"; return WithCloud(cfg, "groq", gq); }
                }
                // Locked tasks always go to the local brain; no cloud fallback, nothing is sent out.
                if (Locked(task))
                {
                    if (thai() != null) BrainRouter.LokalWunsch = thai();
                    used = "lokal";
                    Dictionary<string, object> sub = WithLocal(cfg);
                    sub["nur_lokal"] = true;
                    return sub;
                }
                // Thai live voice conversation runs on the local Typhoon brain when it is there.
                if (task == "live" && thai() != null)
                {
                    BrainRouter.LokalWunsch = thai();
                    used = "lokal";
                    return WithLocal(cfg);
                }
                // Thai: any cloud service with a key covers the task (offline stays local);
                // OpenRouter gets a free model.
                if (Lang.Thai && task != "offline")
                    foreach (string p in new string[] { "gemini", "anthropic", "openrouter", "openai", "groq" })
                    {
                        string tk = KeyFor(cfg, p);
                        if (tk.Length > 0)
                        {
                            used = p;
                            Dictionary<string, object> subT = WithCloud(cfg, p, tk);
                            if (p == "openrouter")
                            {
                                try { ((Dictionary<string, object>)subT["cloud_ai"])["modell"] = "nvidia/nemotron-3-ultra-550b-a55b:free"; } catch { }
                            }
                            return subT;
                        }
                    }
                // No Thai cloud key: the local Typhoon brain takes over.
                if (thai() != null)
                {
                    BrainRouter.LokalWunsch = thai();
                    used = "lokal";
                    return WithLocal(cfg);
                }
                // Chosen brain first, then Groq, then the main brain.
                List<string> order = new List<string>();
                order.Add(a);
                // Example: chosen "gemini" gives gemini, then groq, then auto; chosen "groq" gives
                // groq, then auto. "auto" always ends the list, so the loop always returns.
                if (a != "groq" && a != "auto") order.Add("groq");
                order.Add("auto");
                foreach (string b in order)
                {
                    if (b == "auto") { used = "auto"; return cfg; }
                    if (b == "lokal")
                    {
                        // The local brain is skipped when none is reachable, and the chain moves
                        // on to the next brain.
                        if (BrainRouter.EffectiveLocal(cfg) == null) continue;
                        used = "lokal";
                        return WithLocal(cfg);
                    }
                    string key = KeyFor(cfg, b);
                    if (key.Length == 0) continue;
                    used = b;
                    return WithCloud(cfg, b, key);
                }
            }
            catch { }
            // Any exception in routing falls back to the unchanged cfg on the main brain; a locked
            // task stays on the local brain even then, so nothing is sent out.
            if (Locked(task))
            {
                used = "lokal";
                Dictionary<string, object> loc = WithLocal(cfg);
                loc["nur_lokal"] = true;
                return loc;
            }
            used = "auto";
            return cfg;
        }

        /// <summary>
        /// Tag the chat task for this text: "privat" / "schwierig" / "chat".
        /// </summary>
        public static string ChatTask(string text)
        {
            string t = text ?? "";
            if (RxPrivat.IsMatch(t)) return "privat";
            // Any text longer than 1500 characters counts as difficult even without keywords;
            // private is checked first and wins.
            if (RxHard.IsMatch(t) || t.Length > 1500) return "schwierig";
            return "chat";
        }

        /// <summary>
        /// Task for a chat turn in the context of the conversation: 'privat' sticks
        /// while one of the recent user turns was private.
        /// </summary>
        public static string ChatTask(string text, List<string[]> hist)
        {
            string t = ChatTask(text);
            if (t == "privat" || hist == null) return t;
            // Looks only at the last 8 entries; only user turns whose text matches the private
            // pattern count, and entries with fewer than two fields are skipped.
            for (int i = Math.Max(0, hist.Count - 8); i < hist.Count; i++)
                if (hist[i] != null && hist[i].Length > 1 && hist[i][0] == "user" && RxPrivat.IsMatch(hist[i][1] ?? ""))
                    return "privat";   // in the recent flow of private things
            return t;
        }

        /// <summary>
        /// One-line summary of the brain assignment for the prompt: "Normal chat -> main brain; ...".
        /// </summary>
        public static string Summary(Dictionary<string, object> cfg)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] t in Tasks)
            {
                if (sb.Length > 0) sb.Append("; ");
                string b = Get(cfg, t[0]);
                sb.Append(t[1]).Append(" -> ").Append(b == "auto" ? "main brain" : (b == "lokal" ? "local AI" + (t[4] == "1" ? " only (private, never cloud)" : "") : BrainRouter.ProviderName(b)));
            }
            sb.Append(". If a brain has no key, the next one is used: Groq, then the main brain");
            Current = sb.ToString();
            return Current;
        }

        /// <summary>Full brain table for the UI: one row per task with chosen and effective brain.</summary>
        public static List<object> Rows(Dictionary<string, object> cfg)
        {
            List<object> list = new List<object>();
            foreach (string[] t in Tasks)
            {
                string b = Get(cfg, t[0]);
                // Runs the full routing for every task, including its side effects on KeyPool.Cfg,
                // BrainRouter.LokalWunsch and Current.
                string used; For(t[0], cfg, out used);
                list.Add(new Dictionary<string, object> {
                    {"task", t[0]}, {"name", Lang.T(t[1], t[2])}, {"brain", b}, {"brain_name", BrainName(b)},
                    {"locked", t[4] == "1"}, {"used", used}, {"used_name", used == "auto" ? BrainRouter.Describe(cfg) : BrainName(used)}
                });
            }
            return list;
        }

        /// <summary>Chat bubble note: which task of the library applied (empty for normal chat).</summary>
        public static string Label(string task)
        {
            return task == "chat" ? "" : (Lang.T(" · library: ", " · Bibliothek: ") + TaskName(task));
        }
    }
}
