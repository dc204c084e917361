/*
 * Runs two remote front ends for the local assistant. TelegramSmartChannel long-polls the Telegram
 * Bot API on a pool thread and handles only the owner's chat: inline-button presses for approvals
 * and inbox re-sorting, voice notes turned into text, phone inbox sorting, lock and standby
 * commands, and questions for the local model. McpStdioServer reads one JSON-RPC request per stdin
 * line and writes one response line to stdout, passing tools/call to CoreGuard.ExecuteTool. The
 * Telegram side shares the caller's config dictionary and saves token and owner id through
 * CoreGuard.SaveConfig. Start must run first, because AskApproval, NotifyOwner and InboxNotify
 * return early while the channel is stopped or has no token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Threading;

namespace ZenvaTra {
    /// <summary>
    /// Keeps the bot token, the owner chat id and a running flag with a generation number, so that
    /// at most one PollLoop started by Start keeps working after a restart.
    /// </summary>
    public class TelegramSmartChannel {
        private readonly string _vaultDir;
        private readonly Dictionary<string, object> _cfg;
        private readonly Action<string> _log;
        /// <summary>
        /// Volatile because PollLoop reads it on a pool thread while Start and Stop write it from
        /// the caller's thread.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Each Start increments this and hands the new value to its loop, which runs only while
        /// its value still matches. Example: Start gives 1, Stop, Start gives 2; the old loop
        /// finishes its pending getUpdates, sees 2 != 1 and exits.
        /// </summary>
        private volatile int _gen;
        /// <summary>
        /// Empty means no owner yet: PollLoop then adopts the first chat that writes. HandleButton
        /// also compares the presser's user id against this value.
        /// </summary>
        public string OwnerChatId = "";
        /// <summary>
        /// Stays empty until Start. The public senders check Length == 0 and do nothing before
        /// that.
        /// </summary>
        private string _token = "";

        public TelegramSmartChannel(string vaultDir, Dictionary<string, object> cfg, Action<string> logCb) {
            _vaultDir = vaultDir; _cfg = cfg; _log = logCb;
            // Restores a saved owner so that a restart does not hand ownership to the next chat
            // that writes.
            if (_cfg.ContainsKey("tg_owner_id") && _cfg["tg_owner_id"] != null) OwnerChatId = _cfg["tg_owner_id"].ToString();
        }
        public bool IsRunning { get { return _running; } }

        /// <summary>
        /// Ignored while running, so a new token only takes effect after Stop. Token and an
        /// optional chat id are saved to config before polling begins; an empty chatId keeps the
        /// current owner.
        /// </summary>
        public void Start(string botToken, string chatId) {
            if (_running) return;
            _cfg["tg_bot_token"] = botToken;
            if (!string.IsNullOrEmpty(chatId)) { OwnerChatId = chatId; _cfg["tg_owner_id"] = chatId; }
            CoreGuard.SaveConfig(_vaultDir, _cfg);
            _running = true;
            _token = botToken;
            // The captured gen ties the queued loop to this Start call (see _gen).
            int gen = ++_gen;
            ThreadPool.QueueUserWorkItem(delegate { PollLoop(botToken, gen); });
        }
        /// <summary>
        /// Only clears the flag; the loop exits once its current getUpdates call returns, which can
        /// take up to the poll timeout.
        /// </summary>
        public void Stop() { _running = false; }

        /// <summary>
        /// Sends the owner a message with an inline keyboard. Row one has Yes and, when allowDay is
        /// set, Yes-all-day; row two has No. The buttons carry "ok:", "day:" or "no:" plus the
        /// code, which HandleButton splits at the first colon. Any failure is swallowed.
        /// </summary>
        public void AskApproval(string code, string what, bool allowDay) {
            if (!_running || _token.Length == 0 || string.IsNullOrEmpty(OwnerChatId)) return;
            try {
                var row1 = new List<object>{ new Dictionary<string,object>{ {"text","✅ "+Lang.T("Yes","Ja")}, {"callback_data","ok:"+code} } };
                if (allowDay) row1.Add(new Dictionary<string,object>{ {"text","✅ "+Lang.T("Yes, all day","Ja, heute immer")}, {"callback_data","day:"+code} });
                object markup = new Dictionary<string,object>{
                    {"inline_keyboard", new List<object>{ row1,
                        new List<object>{ new Dictionary<string,object>{ {"text","❌ "+Lang.T("No","Nein")}, {"callback_data","no:"+code} } } } }
                };
                var p = new Dictionary<string,object>();
                p["chat_id"]=OwnerChatId;
                p["text"]="🛡 "+Lang.T("Spirit would like to ","Spirit möchte ")+what+Lang.T(". Allow?",". Erlauben?");
                p["reply_markup"]=markup;
                TgPost("sendMessage", p);
            } catch {}
        }

        /// <summary>
        /// Serializes p as UTF-8 JSON without BOM and POSTs it to the named Bot API method with
        /// _token. The response is discarded and every exception is swallowed, so callers cannot
        /// tell whether Telegram accepted the call.
        /// </summary>
        void TgPost(string method, Dictionary<string, object> p) {
            try {
                var ser = new JavaScriptSerializer();
                byte[] body = CoreGuard.Utf8NoBom.GetBytes(ser.Serialize(p));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.telegram.org/bot" + _token + "/" + method);
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.Timeout = 15000;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using ((HttpWebResponse)req.GetResponse()) {}
            } catch { }
        }

        /// <summary>
        /// Handles an inline-button press. Only presses whose sender id equals OwnerChatId act; any
        /// other sender only gets "Not allowed." appended to the message. Callback data is split at
        /// its first colon, e.g. "day:A7" gives action "day" and code "A7". Data without a colon,
        /// or with one at position 0, gives an empty action and code.
        /// </summary>
        void HandleButton(Dictionary<string, object> cq) {
            Dictionary<string,object> from = cq.ContainsKey("from") ? cq["from"] as Dictionary<string,object> : null;
            Dictionary<string,object> msg = cq.ContainsKey("message") ? cq["message"] as Dictionary<string,object> : null;
            string fromId = (from != null && from.ContainsKey("id")) ? Convert.ToString(from["id"]) : "";
            string data = cq.ContainsKey("data") ? Convert.ToString(cq["data"]) : "";
            string resultText;
            if (fromId != OwnerChatId) resultText = Lang.T("Not allowed.","Nicht erlaubt.");
            else {
                int colon = data.IndexOf(':');
                string action = colon > 0 ? data.Substring(0, colon) : "";
                string code = colon > 0 ? data.Substring(colon + 1) : "";
                // Inbox move: code must be "itemId:category", e.g. "X1:note". If it does not split
                // into exactly two parts, or Inbox.Get no longer knows the id, the owner is asked
                // to resend. The press is acknowledged before that check, so this early return
                // still answers the callback.
                if (action == "mv") {
                    string[] mp = code.Split(':');
                    InboxItem mi = (mp.Length == 2) ? Inbox.Get(mp[0]) : null;
                    TgPost("answerCallbackQuery", new Dictionary<string,object>{ {"callback_query_id",Convert.ToString(cq["id"])} });
                    if (mi == null) { SendMsg(_token, OwnerChatId, Lang.T("This entry is too old to move - please send it again.","Dieser Eintrag ist zu alt zum Verschieben - bitte nochmal schicken.")); return; }
                    // Stored under the chosen category first; for "question" the item is also
                    // answered by the local model, and the button message is rewritten before the
                    // answer is sent.
                    Inbox.Store(_vaultDir, mi, mp[1]);
                    if (mp[1] == "question") {
                        string used, modus;
                        string ra = BrainRouter.Ask(mi.Text, null, _vaultDir, BrainLibrary.For(BrainLibrary.ChatTask(mi.Text), _cfg, out modus), out used);
                        SendInboxButtons(OwnerChatId, mi, "❓ "+Lang.T("Not saved - my answer:","Nicht gespeichert - meine Antwort:"), "question", msg);
                        SendMsg(_token, OwnerChatId, ra);
                        return;
                    }
                    // Rewrites the pressed message in place, with buttons for every category
                    // except the new one.
                    SendInboxButtons(OwnerChatId, mi, "✔ "+Lang.T("Saved as ","Gespeichert als ")+Inbox.Label(mp[1])+" – \""+mi.Title+"\"", mp[1], msg);
                    return;
                } else if (action == "no") resultText = "❌ " + CoreGuard.DenyRedCode(code, _vaultDir, _cfg);
                else if (!SafetyLight.Online(_vaultDir)) resultText = Lang.T("Spirit is switched OFFLINE - nothing was done.","Spirit ist auf OFFLINE gestellt - nichts ausgeführt.");
                else {
                    resultText = "✅ " + CoreGuard.ApproveRedCode(code, _vaultDir, _cfg);
                    // The all-day grant is added only for "day" and only when PcControl is active;
                    // otherwise "day" acts like a plain Yes.
                    if (action == "day" && PcControl.Active(_vaultDir)) { PcControl.GrantToday(_cfg, _vaultDir); resultText += Lang.T(" (all day until 23:59)"," (heute bis 23:59)"); }
                }
            }
            // Reached by every path except the mv branch: the press is acknowledged, then the
            // result line is appended under the original message text.
            TgPost("answerCallbackQuery", new Dictionary<string,object>{ {"callback_query_id",Convert.ToString(cq["id"])} });
            if (msg != null && msg.ContainsKey("chat") && msg.ContainsKey("message_id")) {
                Dictionary<string,object> ch = msg["chat"] as Dictionary<string,object>;
                TgPost("editMessageText", new Dictionary<string,object>{
                    {"chat_id", ch != null ? Convert.ToString(ch["id"]) : OwnerChatId},
                    {"message_id", msg["message_id"]},
                    {"text", Convert.ToString(msg.ContainsKey("text") ? msg["text"] : "") + "\n\n" + resultText}
                });
            }
        }

        /// <summary>
        /// Returns false when the channel is stopped, has no token or no owner, or when NotifyLevel
        /// filters the text (the text is then only logged). True means a send was attempted;
        /// SendMsg hides network errors.
        /// </summary>
        public bool NotifyOwner(string text) {
            if (!_running || _token.Length == 0 || string.IsNullOrEmpty(OwnerChatId)) return false;
            if (!NotifyLevel.Allow(text)) { NotifyLevel.Log(text); return false; }
            SendMsg(_token, OwnerChatId, text);
            return true;
        }

        // Kurzmeldung vom Handy im Eingang - mit Knopf-Reihe zum Umsortieren
        public bool InboxNotify(InboxItem it, string cat, bool unsure) {
            if (!_running || _token.Length == 0 || string.IsNullOrEmpty(OwnerChatId)) return false;
            // At notify level "aus" nothing is sent; the entry is only logged with its title and
            // category.
            if (NotifyLevel.Get() == "aus") { NotifyLevel.Log("Eingang: " + it.Title + " -> " + cat); return false; }
            // When unsure, current is null, so every category gets a button and no "Wrong?" hint
            // is added. When sure, the saved category's button is left out.
            if (unsure) SendInboxButtons(OwnerChatId, it, "📱 " + Lang.T("New from your phone - I'm not sure where it goes", "Neu vom Handy - ich bin unsicher, wohin damit") + " (" + Lang.T("my guess: ", "mein Tipp: ") + Inbox.Label(cat) + "):\n\"" + it.Title + "\"", null, null);
            else SendInboxButtons(OwnerChatId, it, "📱 " + Lang.T("From your phone, saved as ", "Vom Handy, gespeichert als ") + Inbox.Label(cat) + " – \"" + it.Title + "\"", cat, null);
            return true;
        }

        /// <summary>
        /// Builds a keyboard from Inbox.Cats, skipping current, two buttons per row; each button
        /// carries "mv:id:category" for HandleButton. Example: five categories with one current
        /// gives four buttons in rows of 2 and 2; with current null they form rows of 2, 2 and 1.
        /// </summary>
        void SendInboxButtons(string cid, InboxItem it, string text, string current, Dictionary<string, object> editOf) {
            var kb = new List<object>();
            var row = new List<object>();
            foreach (string c in Inbox.Cats) {
                if (c == current) continue; // die Kategorie, wo's gespeichert ist, braucht keinen Knopf
                row.Add(new Dictionary<string, object>{ { "text", Inbox.Label(c) }, { "callback_data", "mv:" + it.Id + ":" + c } });
                if (row.Count == 2) { kb.Add(row); row = new List<object>(); }
            }
            // Keeps the last odd button as a row of its own.
            if (row.Count > 0) kb.Add(row);
            var p = new Dictionary<string, object>();
            p["chat_id"] = cid;
            // The re-sort hint appears only when the item was saved under a real category; it is
            // left out for null (unsure) and "question".
            p["text"] = text + (current != null && current != "question" ? Lang.T("\n\nWrong? Tap where it belongs:", "\n\nFalsch? Tipp, wohin es gehört:") : "");
            p["reply_markup"] = new Dictionary<string, object> { { "inline_keyboard", kb } };
            // With a message to edit, the message is rewritten in place with cid as its chat;
            // otherwise a new message is sent.
            if (editOf != null && editOf.ContainsKey("message_id")) { p["message_id"] = editOf["message_id"]; TgPost("editMessageText", p); }
            else TgPost("sendMessage", p);
        }

        /// <summary>
        /// Same request as TgPost, but the token is passed in, so PollLoop keeps using the token it
        /// was started with. It only sends plain text and swallows all errors.
        /// </summary>
        void SendMsg(string token, string cid, string text) {
            try {
                var ser = new JavaScriptSerializer();
                var p = new Dictionary<string, object>();
                p["chat_id"] = cid;
                p["text"] = text;
                byte[] body = CoreGuard.Utf8NoBom.GetBytes(ser.Serialize(p));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.telegram.org/bot" + token + "/sendMessage");
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.Timeout = 15000;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using ((HttpWebResponse)req.GetResponse()) {}
            } catch { }
        }

        /// <summary>
        /// Long-polls getUpdates: Telegram holds the request up to 15 s, and the 25 s client
        /// timeout outlasts that. Each handled update moves offset to update_id + 1, so the next
        /// call confirms it. Any exception from a request or a message aborts the rest of the batch
        /// and waits 3.5 s before the next poll.
        /// </summary>
        void PollLoop(string token, int gen) {
            _log("1:1 Telegram-KI-Kanal aktiv (inkl. LM Studio/Ollama & Rot-Freigabe).");
            long offset = 0;
            var ser = new JavaScriptSerializer();
            while (_running && gen == _gen) {
                try {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.telegram.org/bot" + token + "/getUpdates?timeout=15&offset=" + offset.ToString());
                    req.Method = "GET"; req.Timeout = 25000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        string json = r.ReadToEnd();
                        Dictionary<string, object> root = ser.Deserialize<Dictionary<string, object>>(json);
                        ArrayList results = (root != null && root.ContainsKey("result")) ? root["result"] as ArrayList : null;
                        // A reply without a result list goes straight to the next poll.
                        if (results == null) continue;
                        foreach (object o in results) {
                            Dictionary<string, object> upd = o as Dictionary<string, object>;
                            if (upd == null) continue;
                            // Offset moves before handling, so an update whose handler throws is
                            // not fetched again; later updates in the same batch are fetched again
                            // on the next poll.
                            offset = Convert.ToInt64(upd["update_id"]) + 1;
                            if (upd.ContainsKey("callback_query")) {
                                // Button errors are contained per update, so one bad press does
                                // not stop the rest of the batch.
                                try { HandleButton(upd["callback_query"] as Dictionary<string, object>); } catch { }
                                continue;
                            }
                            Dictionary<string, object> msg = upd.ContainsKey("message") ? upd["message"] as Dictionary<string, object> : null;
                            if (msg == null || !msg.ContainsKey("chat")) continue;
                            Dictionary<string, object> chat = msg["chat"] as Dictionary<string, object>;
                            string chatId = chat["id"].ToString();
                            string text = (msg.ContainsKey("text") && msg["text"] != null) ? msg["text"].ToString().Trim() : "";

                            // With no owner stored, the first chat to write becomes owner. It is
                            // saved to config and greeted, and that first message is not handled
                            // further.
                            if (string.IsNullOrEmpty(OwnerChatId)) {
                                OwnerChatId = chatId;
                                _cfg["tg_owner_id"] = chatId; CoreGuard.SaveConfig(_vaultDir, _cfg);
                                SendMsg(token, chatId, Lang.T("Spirit Core Engine connected! Ask me anything about your local vault, or send 'lock', 'standby', 'Spirit Pause' or 'FREIGABE #CODE'.","Spirit Core Engine verbunden! Schreib mir Fragen an deinen lokalen Datentresor, 'sperren', 'standby', 'Spirit Pause' oder 'FREIGABE #CODE'.")); continue;
                            }
                            // Messages from any other chat are dropped without a reply.
                            if (chatId != OwnerChatId) continue;

                            // Sprachnachricht vom Handy - erst in Text wandeln, dann normal weiter (auch im Eingang)
                            Dictionary<string, object> voice = msg.ContainsKey("voice") ? msg["voice"] as Dictionary<string, object>
                                : (msg.ContainsKey("audio") ? msg["audio"] as Dictionary<string, object> : null);
                            // A voice or audio note is transcribed only when the message has no
                            // text. The transcript is echoed back, then handled exactly like typed
                            // text; on failure the reason is sent and the message ends there.
                            if (text.Length == 0 && voice != null && voice.ContainsKey("file_id")) {
                                string spoken = Voice.TelegramVoice(token, voice["file_id"].ToString(), _vaultDir, _cfg, out string whyVoice);
                                if (string.IsNullOrEmpty(spoken)) { SendMsg(token, chatId, Lang.T("I could not understand the voice message: ", "Ich konnte die Sprachnachricht nicht verstehen: ") + whyVoice); continue; }
                                SendMsg(token, chatId, "🎙 " + spoken);
                                text = spoken;
                            }

                            // Eingang aus dem Handy - von Telegram direkt sortiert
                            string ingPfx; bool ing = Inbox.Prefix(text, out ingPfx) != null, voiceGot = voice != null;
                            // Only voice notes and prefixed texts go to the inbox, and only when
                            // the inbox is enabled; approval commands are kept out so they still
                            // reach the branch below.
                            if (Inbox.Enabled(_cfg) && text.Length > 0 && (voiceGot || ing) && !text.ToLowerInvariant().StartsWith("freigabe ")) {
                                string cat = Inbox.Classify(text, _vaultDir, _cfg, out double inConf, out string inRule);
                                // Records ingPfx for prefixed text, otherwise the whole text, with
                                // the source label.
                                InboxItem item = Inbox.Remember(ing ? ingPfx : text, inRule, voiceGot ? Lang.T("Telegram voice message", "Telegram-Sprachnachricht") : "Telegram");
                                // Below 0.6 confidence nothing is stored; the owner picks a
                                // category with the buttons. Example: 0.55 asks, 0.6 stores.
                                if (inConf < 0.6) { SendInboxButtons(chatId, item, "🤔 " + Lang.T("I'm not sure - where should this go?", "Ich bin unsicher - wohin damit?") + " (\"" + inRule + "\")", null, null); continue; }
                                // Questions fall through to the model below instead of being
                                // stored.
                                if (cat != "question") { Inbox.Store(_vaultDir, item, cat); SendInboxButtons(chatId, item, "✔ " + Lang.T("Saved as ", "Gespeichert als ") + Inbox.Label(cat) + " – \"" + inRule + "\"", cat, null); continue; }
                                // sonst (Frage) normal weiter unten
                            }

                            // Commands are matched on the lowercase copy, but the approval code is
                            // cut from the original text. "freigabe " is 9 characters long, so
                            // "FREIGABE #AB12" gives "#AB12".
                            string lower = text.ToLowerInvariant();
                            if (lower.StartsWith("freigabe ")) {
                                string code = text.Substring(9).Trim();
                                SendMsg(token, chatId, CoreGuard.ApproveRedCode(code, _vaultDir, _cfg));
                            } else if (lower == "sperren" || lower == "lock") {
                                SendMsg(token, chatId, Lang.T("Locking the PC.","PC wird gesperrt.")); NativeWin.LockWorkStation();
                            } else if (lower == "standby") {
                                SendMsg(token, chatId, Lang.T("PC is going to standby.","PC wechselt in Standby."));
                                // The suspend call runs on a pool thread after a 700 ms pause, so
                                // the poll loop does not wait for it.
                                ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(700); NativeWin.SetSuspendState(false, false, false); });
                            } else if (text.Length > 0) {
                                string modus;
                                string ans = BrainRouter.Ask(text, null, _vaultDir, BrainLibrary.For(BrainLibrary.ChatTask(text), _cfg, out modus), out string used);
                                SendMsg(token, chatId, ans);
                            }
                        }
                    }
                } catch { Thread.Sleep(3500); }
            }
        }
    }

    /// <summary>
    /// Serves newline-delimited JSON-RPC over the process's stdin and stdout, one line per request
    /// and reply, until stdin closes; then it returns 0.
    /// </summary>
    public static class McpStdioServer {
        public static int Run(string vaultDir, Dictionary<string, object> cfg) {
            // 1 << 24 lets requests and replies of up to 16,777,216 characters through the
            // serializer, e.g. tool results carrying base64 images.
            var ser = new JavaScriptSerializer(); ser.MaxJsonLength = 1 << 24;
            // UTF8Encoding(false) keeps a byte-order mark off the output, so the first reply line
            // starts directly with JSON.
            StreamReader stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            StreamWriter stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            string line;
            while ((line = stdin.ReadLine()) != null) {
                line = line.Trim(); if (line.Length == 0) continue;
                Dictionary<string, object> req = null;
                // Lines that do not parse as a JSON object are skipped without any reply.
                try { req = ser.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                if (req == null) continue;
                object id = req.ContainsKey("id") ? req["id"] : null;
                string method = (req.ContainsKey("method") && req["method"] != null) ? req["method"].ToString() : "";
                var pr = req.ContainsKey("params") ? req["params"] as Dictionary<string,object> : null;
                // Notifications never get a reply.
                if (method.StartsWith("notifications/")) continue;

                // The request id is echoed unchanged and is null when the request had none.
                var resp = new Dictionary<string, object>(); resp["jsonrpc"] = "2.0"; resp["id"] = id;
                if (method == "initialize") {
                    resp["result"] = new Dictionary<string, object> {
                        { "protocolVersion", "2024-11-05" },
                        { "capabilities", new Dictionary<string,object> { { "tools", new Dictionary<string,object>() }, { "prompts", new Dictionary<string,object>() } } },
                        { "instructions", "Spirit Core Engine: lokaler PC-Assistent mit Datentresor und 3-Stufen-Sicherheitsampel. Fuer die volle Anleitung den Prompt spirit_modus (Spirit-Modus starten) nutzen." + ClaudeBegruessung.Zusatz(vaultDir) },
                        { "serverInfo", new Dictionary<string,object> { { "name", "spirit-core-engine" }, { "version", "2.64.1" } } }
                    };
                } else if (method == "tools/list") {
                    resp["result"] = new Dictionary<string, object> { { "tools", ToolDefs() } };
                } else if (method == "prompts/list") {
                    resp["result"] = new Dictionary<string,object> { { "prompts", SpiritMode.List() } };
                } else if (method == "prompts/get") {
                    resp["result"] = SpiritMode.Get();
                } else if (method == "tools/call") {
                    string toolName = (pr != null && pr.ContainsKey("name")) ? pr["name"].ToString() : "";
                    var args = (pr != null && pr.ContainsKey("arguments")) ? pr["arguments"] as Dictionary<string,object> : null;
                    // Tool errors are expected inside the result dictionary; this loop has no
                    // catch around the call.
                    Dictionary<string, object> outcome = CoreGuard.ExecuteTool(toolName, args, vaultDir, cfg);
                    string imgB64 = null;
                    // The base64 image is taken out of the outcome, so the text block carries only
                    // the remaining fields and the picture goes out as a separate image content
                    // block.
                    if (outcome.ContainsKey("_image_jpeg_b64")) { imgB64 = Convert.ToString(outcome["_image_jpeg_b64"]); outcome.Remove("_image_jpeg_b64"); }
                    object[] content;
                    if (imgB64 == null) content = new object[] { new Dictionary<string,object> { { "type", "text" }, { "text", ser.Serialize(outcome) } } };
                    else content = new object[] {
                        new Dictionary<string,object> { { "type", "text" }, { "text", ser.Serialize(outcome) } },
                        new Dictionary<string,object> { { "type", "image" }, { "data", imgB64 }, { "mimeType", "image/jpeg" } } };
                    // isError is false only when the outcome has an "ok" that converts to true; a
                    // missing "ok" counts as an error.
                    resp["result"] = new Dictionary<string, object> { { "content", content }, { "isError", !(outcome.ContainsKey("ok") && Convert.ToBoolean(outcome["ok"])) } };
                } else {
                    // Unknown methods without an id get no reply; with an id they get the JSON-RPC
                    // -32601 error.
                    if (id == null) continue;
                    resp["error"] = new Dictionary<string, object> { { "code", -32601 }, { "message", "Method not found" } };
                }
                stdout.Write(ser.Serialize(resp) + "\n");
                stdout.Flush();
            }
            return 0;
        }

        // The tool list of tools/list; ToolBrain offers the same tools to a chat model.
        public static object[] ToolDefs() {
            object[] baseTools = new object[] {
                MakeToolDef("spirit_system_status", "Prueft Status und freigegebene Ordner (GRUEN)"),
                MakeToolDef("spirit_search_files", "Durchsucht Dateien im lokalen Datentresor (GRUEN)"),
                MakeToolDef("spirit_read_file", "Liest erlaubte Textdatei aus dem Datentresor (GRUEN)"),
                MakeToolDef("spirit_write_draft", "Speichert Entwurf in 03_KI_Arbeitsordner mit Backup (GELB)"),
                MakeToolDef("spirit_mask_or_invoice", "Tarnkappe und Rechnungs-Leser (GRUEN)"),
                MakeToolDef("spirit_request_red_action", "Fordert Freigabe-Code fuer kritische Aktion an (ROT)"),
                MakeToolDef("spirit_investigate", "Fragt das lokale Sprachmodell (LM Studio/Ollama) mit Wissen aus dem Datentresor (GRUEN)"),
                MakeToolDef("spirit_ask_local_ai", "Fragt das lokale Sprachmodell auf der Grafikkarte mit Wissen aus dem Datentresor (GRUEN)"),
                MakeToolDef("spirit_open_url", "Oeffnet eine Webseite (nur http/https, keine lokalen Adressen) im Browser (GRUEN)"),
                MakeToolDef("spirit_list_programs", "Listet die vom Nutzer freigegebenen Programme (GRUEN)"),
                MakeToolDef("spirit_start_program", "Startet ein Programm aus der Freigabe-Liste - nur per Name (GELB)"),
                MakeToolDef("spirit_ask_cloud_ai", "Fragt eine Cloud-KI per API-Schluessel des Nutzers, Text wird vorher getarnt (GELB, Tageslimit)"),
                MakeToolDef("spirit_post_message", "Schreibt auf das KI-Gespraechsbrett; Spirit vermittelt an lokal/claude/gemini/chatgpt/mensch (GRUEN)"),
                MakeToolDef("spirit_read_board", "Liest Nachrichten vom KI-Gespraechsbrett (GRUEN)")
            };
            var list = new List<object>(baseTools);
            // Each Studio.ToolList entry is a string array whose first element is used as the tool
            // name.
            foreach (string[] st in Studio.ToolList) list.Add(Studio.McpDef(st[0]));
            list.Add(PhoneLink.McpDef("spirit_phone"));
            list.Add(Creator.McpDef());
            list.Add(PcControl.McpDef());
            list.Add(SpiritGraph.McpDef());
            list.Add(Services.McpDef());
            list.Add(StoryMode.McpDef());
            list.Add(Inbox.McpDef());
            list.Add(WhatsApp.McpDef());
            list.Add(Audiobook.McpDef());
            foreach (var mdef in SpiritMail.McpDefs()) list.Add(mdef);
            return list.ToArray();
        }

        static Dictionary<string, object> PropStr(string desc) { return new Dictionary<string, object>{ { "type", "string" }, { "description", desc } }; }

        /// <summary>
        /// Builds an MCP tool entry whose inputSchema is a JSON Schema object. Names without a
        /// branch below get an empty property map. The "required" key is added only when at least
        /// one field is required, e.g. spirit_read_board has none, and spirit_request_red_action
        /// requires only operation.
        /// </summary>
        public static Dictionary<string, object> MakeToolDef(string name, string desc) {
            var propsMap = new Dictionary<string, object>();
            List<string> req = new List<string>();
            if (name == "spirit_search_files") {
                propsMap["query"] = PropStr("Suchbegriff fuer Dateiname oder Inhalt"); propsMap["limit"] = new Dictionary<string, object>{{"type","integer"},{"default",10}}; propsMap["mask_pii"] = new Dictionary<string, object>{{"type","boolean"},{"default",false}}; req.Add("query");
            } else if (name == "spirit_read_file") {
                propsMap["path"] = PropStr("Pfad zur Textdatei im lokalen Datentresor"); propsMap["mask_pii"] = new Dictionary<string, object>{{"type","boolean"},{"default",false}}; req.Add("path");
            } else if (name == "spirit_write_draft") {
                propsMap["filename"] = PropStr("Dateiname fuer 03_KI_Arbeitsordner"); propsMap["content"] = PropStr("Textinhalt des Entwurfs"); req.Add("filename"); req.Add("content");
            } else if (name == "spirit_mask_or_invoice") {
                propsMap["mode"] = new Dictionary<string, object>{{"type","string"},{"enum",new string[]{"mask","unmask","invoice"}}}; propsMap["text"] = PropStr("Zu tarnender oder auszulesender Text"); req.Add("mode"); req.Add("text");
            } else if (name == "spirit_request_red_action") {
                propsMap["operation"] = new Dictionary<string, object>{{"type","string"},{"enum",new string[]{"delete_draft","lock","sleep"}}}; propsMap["target"] = PropStr("Ziel-Dateiname"); propsMap["reason"] = PropStr("Grund der Anfrage"); req.Add("operation");
            } else if (name == "spirit_investigate" || name == "spirit_ask_local_ai") {
                propsMap["query"] = PropStr("Frage an das lokale Modell"); req.Add("query");
            } else if (name == "spirit_open_url") {
                propsMap["url"] = PropStr("http/https-Adresse"); req.Add("url");
            } else if (name == "spirit_start_program") {
                propsMap["name"] = PropStr("Name aus spirit_list_programs"); req.Add("name");
            } else if (name == "spirit_ask_cloud_ai") {
                propsMap["prompt"] = PropStr("Frage an die Cloud-KI"); propsMap["ziel"] = new Dictionary<string, object>{{"type","string"},{"enum",new string[]{"standard","claude","gemini","chatgpt"}}}; req.Add("prompt");
            } else if (name == "spirit_post_message") {
                // Sender and receiver are limited to the participant names in
                // Orchester.Teilnehmer.
                propsMap["von"] = new Dictionary<string, object>{{"type","string"},{"enum",Orchester.Teilnehmer}};
                propsMap["an"] = new Dictionary<string, object>{{"type","string"},{"enum",Orchester.Teilnehmer}};
                propsMap["text"] = PropStr("Nachrichtentext"); propsMap["thread"] = PropStr("Gespraechsfaden, z. B. rechnungen_november"); propsMap["antwort_auf"] = PropStr("ID der Nachricht, auf die geantwortet wird");
                propsMap["werkzeug"] = new Dictionary<string, object>{{"type","object"},{"description","Optional: {tool, arguments} - Spirit fuehrt das Werkzeug aus und antwortet"}};
                req.Add("von"); req.Add("an");
            } else if (name == "spirit_read_board") {
                propsMap["thread"] = PropStr("Optional: nur dieser Faden"); propsMap["an"] = PropStr("Optional: nur Nachrichten an diesen Teilnehmer"); propsMap["limit"] = new Dictionary<string, object>{{"type","integer"},{"default",20}};
            }
            var inputSchema = new Dictionary<string, object> { { "type", "object" }, { "properties", propsMap } };
            if (req.Count > 0) inputSchema["required"] = req.ToArray();
            return new Dictionary<string, object> { { "name", name }, { "description", desc }, { "inputSchema", inputSchema } };
        }
    }
}
