using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // A chat turn with tool calling (--tool-test, Ask). trace collects the names of the tools used.
    // Tools go over the OpenAI-compatible chat API (OpenRouter, Groq, OpenAI, local LM Studio / Ollama);
    // Anthropic, Gemini and the Claude subscription answer without tools.
    public static class ToolBrain
    {
        /// <summary>
        /// At most six model round trips. If the model still asks for tools after the sixth, Run
        /// fails with "too many tool rounds".
        /// </summary>
        const int Runden = 6;
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 1 << 26 };

        public static string Run(string brain, string key, string model, string system, List<string[]> history, string vault, Dictionary<string, object> cfg, List<string> trace, out string err)
        {
            err = null;
            string url;
            var headers = new Dictionary<string, string>();
            if (brain == "lokal")
            {
                string[] eff = BrainRouter.EffectiveLocal(cfg);
                if (eff == null) { err = Lang.T("no local AI running", "keine lokale KI gestartet"); return null; }
                if (string.IsNullOrEmpty(model)) model = eff[1];
                url = BrainRouter.LokalUrl(eff[0]) + "/chat/completions";
            }
            else
            {
                if (string.IsNullOrEmpty(key)) key = BrainLibrary.KeyFor(cfg, brain);
                // These brains go through BrainRouter.Call after the key lookup, without tools, so
                // trace stays empty for them.
                if (brain == "anthropic" || brain == "gemini" || brain == "claude_abo")
                    return BrainRouter.Call(brain, key, model, system, history, out err);
                string basis = BrainRouter.Basis(brain, cfg);
                if (basis == null) { err = Lang.T("unknown brain: ", "unbekanntes Gehirn: ") + brain; return null; }
                if (string.IsNullOrEmpty(model)) { string[] sg = BrainRouter.ModelSuggestions(brain); model = sg.Length > 0 ? sg[0] : ""; }
                url = basis + "/chat/completions";
                if (brain == "openrouter") headers["X-Title"] = "Spirit Core Engine";
            }
            var tools = new List<object>();
            foreach (object o in McpStdioServer.ToolDefs())
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                // MCP tool definitions are rewrapped in the OpenAI function format. A definition
                // without inputSchema gets a bare object schema.
                tools.Add(new Dictionary<string, object> { { "type", "function" }, { "function", new Dictionary<string, object> {
                    { "name", d["name"] }, { "description", BrainRouter.S(d, "description") }, { "parameters", d.ContainsKey("inputSchema") ? d["inputSchema"] : new Dictionary<string, object> { { "type", "object" } } } } } });
            }
            var msgs = new List<object>(BrainRouter.Nachrichten(history, system, BrainRouter.NoSystemRole(model)));
            for (int runde = 0; runde < Runden; runde++)
            {
                var body = new Dictionary<string, object> { { "model", model }, { "messages", msgs.ToArray() }, { "tools", tools.ToArray() }, { "tool_choice", "auto" } };
                string raw = null; int status = 0;
                // Up to eight attempts. Only remote brains retry, and only on 429/401/402/403: the
                // failing key is cooled and the next key from KeyPool is tried. The loop stops
                // early when the pool has no other key.
                for (int v = 0; v < 8; v++)
                {
                    // Set inside the loop so that a retry sends the rotated key.
                    if (brain != "lokal") headers["Authorization"] = "Bearer " + key;
                    // 30 s timeout when Live, otherwise 180 s.
                    raw = BrainRouter.Http(url, headers, body, BrainRouter.Live ? 30000 : 180000, out err, out status);
                    if (raw != null || brain == "lokal" || (status != 429 && status != 401 && status != 402 && status != 403)) break;
                    KeyPool.Cool(key, KeyPool.PauseMs(status, 60000));
                    string next = KeyPool.Next(brain, key);
                    if (next == null) break;
                    KeyPool.Note(brain, key, next, status);
                    key = next;
                }
                if (raw == null) return null;
                Dictionary<string, object> msg;
                // Any deviation from choices[0].message lands in the catch as an unreadable
                // answer.
                try { msg = ((Ser.Deserialize<Dictionary<string, object>>(raw)["choices"] as ArrayList)[0] as Dictionary<string, object>)["message"] as Dictionary<string, object>; }
                catch { err = Lang.T("unreadable answer", "unlesbare Antwort"); return null; }
                ArrayList calls = msg.ContainsKey("tool_calls") ? msg["tool_calls"] as ArrayList : null;
                if (calls == null || calls.Count == 0)
                {
                    // <think> blocks are removed, so an answer that holds only thinking counts as
                    // empty.
                    string txt = System.Text.RegularExpressions.Regex.Replace(BrainRouter.S(msg, "content"), "<think>[\\s\\S]*?</think>", "").Trim();
                    if (txt.Length == 0) { err = Lang.T("empty answer", "leere Antwort"); return null; }
                    return txt;
                }
                // The assistant message with its tool_calls has to come before the tool results,
                // so that each tool_call_id refers to a call already in the history.
                msgs.Add(new Dictionary<string, object> { { "role", "assistant" }, { "content", BrainRouter.S(msg, "content") }, { "tool_calls", calls } });
                foreach (object c in calls)
                {
                    var call = c as Dictionary<string, object>;
                    var fn = call != null ? call["function"] as Dictionary<string, object> : null;
                    string name = BrainRouter.S(fn, "name");
                    Dictionary<string, object> args;
                    try { args = Ser.Deserialize<Dictionary<string, object>>(BrainRouter.S(fn, "arguments")) ?? new Dictionary<string, object>(); }
                    catch { args = new Dictionary<string, object>(); }
                    if (trace != null) trace.Add(name);
                    Dictionary<string, object> res;
                    try { res = CoreGuard.ExecuteTool(name, args, vault, cfg); }
                    catch (Exception e) { res = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
                    // The image payload is dropped before serialising, which keeps it out of the
                    // message history.
                    res.Remove("_image_jpeg_b64");
                    string json = Ser.Serialize(res);
                    // Grounding gets the full JSON. Only the copy sent to the model is cut to
                    // 12000 characters.
                    SpiritGrounding.AddTool(json);
                    if (json.Length > 12000) json = json.Substring(0, 12000);
                    msgs.Add(new Dictionary<string, object> { { "role", "tool" }, { "tool_call_id", BrainRouter.S(call, "id") }, { "content", json } });
                }
            }
            err = Lang.T("too many tool rounds", "zu viele Werkzeug-Runden");
            return null;
        }
    }
}
