/*
 * Answers JSON-RPC requests for an MCP-style tool server that exposes a fixed table of five tools.
 * Handle takes an already-parsed request dictionary and reads its id, method and params. It
 * returns null for notifications and dispatches initialize, ping, tools/list and tools/call; any
 * other method gets a method-not-found error. Definition and Liste build the advertised tool
 * definitions from the Werkzeuge table, and the same table decides which names tools/call may run.
 * Permitted calls go to CoreGuard.ExecuteTool with the caller's vault directory and config, and
 * each result is serialized into one text content item.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    public static class SpiritConnector
    {
        public const string Version = "1.0";

        /// <summary>
        /// The protocol versions the server accepts; the first entry is the fallback offered during
        /// initialize.
        /// </summary>
        static readonly string[] Unterstuetzt = new string[] { "2025-06-18", "2025-03-26", "2024-11-05" };

        // name, title, read-only, description — the only tools reachable externally
        static readonly string[][] Werkzeuge = new string[][]
        {
            new string[] { "spirit_system_status", "Spirit status", "1",
                "Shows whether the user's Spirit is running and which folders it may read. Read-only." },
            new string[] { "spirit_search_files", "Search notes and files", "1",
                "Searches the user's own notes and files that they shared with Spirit (file names and contents). Returns names, short previews and paths. Read-only." },
            new string[] { "spirit_read_file", "Read a note or file", "1",
                "Reads one text file the user shared with Spirit (path from spirit_search_files). Read-only." },
            new string[] { "spirit_graph", "Knowledge map", "1",
                "Finds everything in the user's notes connected to a topic, person, project or file (related notes, people, tags, months). Read-only." },
            new string[] { "spirit_write_draft", "Save a draft", "0",
                "Saves a NEW text draft into the user's Spirit work folder (03_KI_Arbeitsordner). Never overwrites without a backup, never deletes. Use only when the user asks to save something." }
        };

        /// <summary>
        /// Matches the name exactly and case-sensitively against the first column of Werkzeuge, so
        /// only tools listed there can be called.
        /// </summary>
        static bool Erlaubt(string n)
        {
            foreach (string[] w in Werkzeuge) if (w[0] == n) return true;
            return false;
        }

        static Dictionary<string, object> Definition(string[] w)
        {
            // spirit_graph takes its base definition from SpiritGraph.McpDef, and every other tool
            // from McpStdioServer.MakeToolDef.
            Dictionary<string, object> h = w[0] == "spirit_graph"
                ? SpiritGraph.McpDef()
                : McpStdioServer.MakeToolDef(w[0], w[3]);
            // Copy, then override description and title and add annotations
            h = new Dictionary<string, object>(h);
            h["description"] = w[3];
            h["title"] = w[1];
            // The third column drives every hint. "1" gives readOnly true, destructive false and
            // idempotent true. "0", used only by spirit_write_draft, gives destructive true and
            // idempotent false.
            bool ro = w[2] == "1";
            h["annotations"] = new Dictionary<string, object>
            {
                { "title", w[1] }, { "readOnlyHint", ro }, { "destructiveHint", !ro },
                { "idempotentHint", ro }, { "openWorldHint", false }
            };
            return h;
        }

        /// <summary>
        /// Builds one definition per table row in table order, and tools/list returns them in that
        /// order.
        /// </summary>
        public static List<object> Liste()
        {
            List<object> r = new List<object>();
            foreach (string[] w in Werkzeuge) r.Add(Definition(w));
            return r;
        }

        // Returns the JSON-RPC response, or null for notifications (no id)
        public static Dictionary<string, object> Handle(Dictionary<string, object> rpc, string vaultDir, Dictionary<string, object> cfg)
        {
            JavaScriptSerializer rd = new JavaScriptSerializer();
            // Raises the serializer's length cap to 16,777,216 characters so that large tool
            // results can still be turned into text content.
            rd.MaxJsonLength = 16777216;
            // A missing id and an id that is JSON null both leave id as null, so either kind of
            // request is treated as a notification.
            object id = (rpc != null && rpc.ContainsKey("id")) ? rpc["id"] : null;
            string method = (rpc != null && rpc.ContainsKey("method")) ? Convert.ToString(rpc["method"]) : "";
            Dictionary<string, object> par = (rpc != null && rpc.ContainsKey("params")) ? rpc["params"] as Dictionary<string, object> : null;
            // A method starting with "notifications/" gets no response even when it carries an id.
            if (id == null || method.StartsWith("notifications/")) return null;

            Dictionary<string, object> resp = new Dictionary<string, object>();
            resp["jsonrpc"] = "2.0";
            resp["id"] = id;

            if (method == "initialize")
            {
                string wunsch = (par != null && par.ContainsKey("protocolVersion")) ? Convert.ToString(par["protocolVersion"]) : "";
                // For example, a request for "2025-03-26" is echoed back, while "2023-01-01" or a
                // missing version gets "2025-06-18".
                string v = Array.IndexOf(Unterstuetzt, wunsch) >= 0 ? wunsch : Unterstuetzt[0];
                Dictionary<string, object> caps = new Dictionary<string, object>();
                caps["tools"] = new Dictionary<string, object> { { "listChanged", false } };
                Dictionary<string, object> info = new Dictionary<string, object>();
                info["name"] = "ai-spirit"; info["title"] = "AI Spirit"; info["version"] = Version;
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["protocolVersion"] = v;
                res["capabilities"] = caps;
                res["serverInfo"] = info;
                res["instructions"] = "AI Spirit is the user's personal assistant on their own Windows PC. Through these tools you can search and read the notes and files the user shared with Spirit, and save drafts. Everything stays on the user's PC. Never spend money and never claim to control the PC through these tools.";
                resp["result"] = res;
            }
            else if (method == "ping")
            {
                // A ping succeeds with an empty result object.
                resp["result"] = new Dictionary<string, object>();
            }
            else if (method == "tools/list")
            {
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["tools"] = Liste().ToArray();
                resp["result"] = res;
            }
            else if (method == "tools/call")
            {
                string name = (par != null && par.ContainsKey("name")) ? Convert.ToString(par["name"]) : "";
                Dictionary<string, object> a = (par != null && par.ContainsKey("arguments")) ? par["arguments"] as Dictionary<string, object> : null;
                // A name outside the table returns a JSON-RPC error with code -32602 rather than a
                // tool result with isError set.
                if (!Erlaubt(name))
                {
                    Dictionary<string, object> err = new Dictionary<string, object>();
                    err["code"] = -32602; err["message"] = "Unknown tool: " + name;
                    resp["error"] = err;
                    return resp;
                }
                Dictionary<string, object> erg;
                // Missing or non-object arguments become an empty dictionary. An exception becomes
                // an ok=false result, so the caller still receives a tool result.
                try { erg = CoreGuard.ExecuteTool(name, a ?? new Dictionary<string, object>(), vaultDir, cfg); }
                catch (Exception e) { erg = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
                // Removes any entry under this key so that it does not appear in the serialized
                // text.
                erg.Remove("_image_jpeg_b64");
                // spirit_write_draft is logged as "GELB" and every other tool as "GRUEN". Logging
                // failures are ignored so that they cannot turn a finished call into an error.
                try { CoreGuard.AuditLog(vaultDir, name == "spirit_write_draft" ? "GELB" : "GRUEN", "connector", name); } catch { }
                Dictionary<string, object> tr = new Dictionary<string, object>();
                tr["type"] = "text"; tr["text"] = rd.Serialize(erg);
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["content"] = new object[] { tr };
                // isError is true when "ok" is missing or false. For example, {"ok":true} gives
                // false and {} gives true.
                res["isError"] = !erg.ContainsKey("ok") || !Convert.ToBoolean(erg["ok"]);
                resp["result"] = res;
            }
            else
            {
                // Any method not handled above gets the JSON-RPC method-not-found code -32601.
                Dictionary<string, object> err = new Dictionary<string, object>();
                err["code"] = -32601; err["message"] = "Method not found";
                resp["error"] = err;
            }
            return resp;
        }
    }
}
