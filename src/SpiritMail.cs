/*
 * Gives an assistant two read-only Gmail tools, a search and a full read, plus a bulk metadata
 * listing for other callers. Execute first refuses in locked modes, then hands off to
 * SpiritMailImap when no Gmail token exists but IMAP is ready, and otherwise gets an access token
 * and calls the Gmail REST API. Access trades the refresh token stored in the token file for a
 * short-lived access token and caches it in static fields guarded by _lock. A rejected refresh
 * grant sets a flag that makes Ready report false from then on. Subjects, previews and bodies go
 * through ScrubMail before they are returned, and Collect and BodyText flatten a message's MIME
 * tree into text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// Gmail-Zugriff ('e-Mails lesen') — nur LESEND. Eigene OAuth-Anmeldung mit einem
    /// im Projekt hinterlegten Nutzer-Zugang (Desktop-App): im Browser einmal zustimmen,
    /// Token landet in config/token_gmail.json.
    public static class SpiritMail
    {
        // ---------------- MCP-Tools ----------------

        /// <summary>
        /// Behandelt die Tools spirit_mail_* lokal.
        /// </summary>
        public static bool Handles(string n)
        {
            // Only these two exact names are handled, and Execute relies on this to return null
            // for any other tool.
            return n == "spirit_mail_search" || n == "spirit_mail_read";
        }

        /// <summary>
        /// JSON-Schema der E-Mail-Tools.
        /// </summary>
        public static Dictionary<string, object> Schema(string n)
        {
            // Any name other than spirit_mail_read gets the search schema, so the shared property
            // map is filled differently depending on the branch taken.
            var p = new Dictionary<string, object>();
            if (n == "spirit_mail_read")

            {
                p["id"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Message id from spirit_mail_search" } };

                // The read tool requires only an id.
                return new Dictionary<string, object> { { "type", "object" }, { "properties", p }, { "required", new[] { "id" } } };

            }



            p["query"] = new Dictionary<string, object> { { "type", "string" }, { "description", "Gmail search, e.g. 'Geburtsdatum OR date of birth', 'from:lufthansa', 'Rechnung newer_than:60d'" } };

            p["max"] = new Dictionary<string, object> { { "type", "integer" }, { "description", "How many mails (1-10, default 5)" } };

            // max is optional in the schema. Execute clamps it to 1–10 and defaults to 5.
            return new Dictionary<string, object> { { "type", "object" }, { "properties", p }, { "required", new[] { "query" } } };
        }

        /// <summary>
        /// Each entry is a name and description pair, and its order sets the order of the tool
        /// definitions McpDefs produces.
        /// </summary>
        public static readonly string[][] ToolList = new[] {

            new[]{"spirit_mail_search","Searches the user's e-mails (Gmail, read-only). Use Gmail search words, e.g. 'Flugticket', 'from:amazon', 'subject:Rechnung', 'newer_than:30d'. Returns sender, subject, date, short preview and id (GREEN)."},

            new[]{"spirit_mail_read","Reads one e-mail completely (by id from spirit_mail_search) (GREEN)."}

        };

        /// <summary>
        /// Builds one MCP tool definition per ToolList entry, pairing its name and description with
        /// the schema from Schema.
        /// </summary>
        public static List<Dictionary<string, object>> McpDefs()
        {
            var l = new List<Dictionary<string, object>>();
            foreach (var t in ToolList)
            {
                l.Add(new Dictionary<string, object> { { "name", t[0] }, { "description", t[1] }, { "inputSchema", Schema(t[0]) } });
            }
            return l;
        }

        // ---------------- Zugangsdaten (genau ein Ort: config/token_gmail.json)
        private static string TokenFile { get { return SpiritPaths.P("config\\token_gmail.json"); } }
        /// <summary>
        /// Set only when the token endpoint answers with invalid_grant. Once set, Ready stays false
        /// for the rest of the process, because nothing in this class clears it.
        /// </summary>
        private static bool _abgelaufen = false; // Refresh-Token widerrufen -> neuer Code noetig
        /// <summary>
        /// Serialises refreshing and clearing of the cached access token in _at and _atUntil.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _at = ""; private static DateTime _atUntil = DateTime.MinValue;
        /// <summary>
        /// The raised MaxJsonLength lets large full-format message responses deserialize without
        /// hitting the serializer's default size limit.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>Refresh-Token fuer Gmail liegt vor.</summary>
        public static bool Ready() { try { return !_abgelaufen && File.Exists(TokenFile); } catch { return false; } }

        /// <summary>Liegt ein Token — und funktioniert der Abruf wirklich?</summary>
        public static bool Funktioniert()
        {
            // Unlike Ready, this makes a real token request, so it can reach the network and can
            // itself set _abgelaufen.
            if (!Ready()) { return false; }
            try { return Access().Length > 0; } catch { return false; }
        }

        /// <summary>Frisches Access-Token holen (im Speicher cachen, Ablauf ~50 Min).</summary>
        private static string Access()
        {
            lock (_lock)
            {
                // Returns the cached token until _atUntil, so repeated tool calls within its
                // lifetime cause no token request.
                if (_at.Length > 0 && DateTime.UtcNow < _atUntil) { return _at; }
                var t = Ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(TokenFile, Encoding.UTF8));
                string body = "client_id=" + Uri.EscapeDataString(S(t, "client_id")) + "&client_secret=" + Uri.EscapeDataString(S(t, "client_secret"))
                            + "&refresh_token=" + Uri.EscapeDataString(S(t, "refresh_token")) + "&grant_type=refresh_token";
                // An empty or absent token_uri in the file falls back to the standard Google OAuth
                // token endpoint.
                string url = S(t, "token_uri"); if (url.Length == 0) url = "https://oauth2.googleapis.com/token";
                string res;
                try { res = Http(url, "POST", body, "application/x-www-form-urlencoded", null); }
                catch (WebException we)
                {
                    // An error body that cannot be read leaves raw empty, so the expiry flag is
                    // not set and the exception is only rethrown.
                    string raw = ""; try { using (var r = new StreamReader(we.Response.GetResponseStream())) raw = r.ReadToEnd(); } catch { }
                    // invalid_grant means the refresh token itself is no longer accepted. Flagging
                    // it makes Ready false, so Execute reports that access is not set up, or uses
                    // IMAP if IMAP is ready.
                    if (raw.IndexOf("invalid_grant", StringComparison.Ordinal) >= 0) _abgelaufen = true;
                    throw;
                }
                var o = Ser.Deserialize<Dictionary<string, object>>(res);
                _at = S(o, "access_token");
                // Subtracts a 120-second margin from the reported lifetime, for example 3599 gives
                // 3479. A missing or unparsable expires_in keeps 3000.
                int sec = 3000; try { sec = Convert.ToInt32(o["expires_in"]) - 120; } catch { }
                // Enforces a 60-second floor, so expires_in 100 (which gives -20) still caches the
                // token for 60 seconds.
                _atUntil = DateTime.UtcNow.AddSeconds(Math.Max(60, sec));
                return _at;
            }
        }

        /// <summary>
        /// Sends a UTF-8 request with 30-second timeouts and returns the whole response as text. A
        /// non-success HTTP status surfaces as a WebException from GetResponse, which callers read
        /// for the error body.
        /// </summary>
        private static string Http(string url, string method, string body, string ctype, string bearer)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            if (bearer != null) { req.Headers["Authorization"] = "Bearer " + bearer; }
            if (body != null)
            {
                var b = Encoding.UTF8.GetBytes(body);
                req.ContentType = ctype;
                using (var s = req.GetRequestStream()) { s.Write(b, 0, b.Length); }
            }
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { return r.ReadToEnd(); }
        }

        /// <summary>
        /// Returns an empty string for a null map, a missing key or a null value, so callers can
        /// chain lookups without null checks.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : ""; }
        /// <summary>
        /// Looks up a header by case-insensitive name and returns the first match, or an empty
        /// string when the payload or header list is absent.
        /// </summary>
        private static string Header(Dictionary<string, object> payload, string name)
        {
            object hs; if (payload == null || !payload.TryGetValue("headers", out hs) || !(hs is IEnumerable)) { return ""; }
            foreach (var h in (IEnumerable)hs)
            {
                var e = h as Dictionary<string, object>;
                if (e != null && string.Equals(S(e, "name"), name, StringComparison.OrdinalIgnoreCase)) { return S(e, "value"); }
            }
            return "";
        }

        // Geheimnisse (Passwoerter, Codes, PIN/TAN) gehoeren nie in Tool-Ausgaben.
        private static readonly Regex MailGeheim = new Regex(@"(?i)\b(passwort|password|kennwort|zugangscode|sicherheitscode|einmalcode|verification\s+code|2fa|pin|tan)\s*[:=]\s*\S+");
        /// <summary>
        /// First applies SpiritShield.Clean with the given configuration. MailGeheim then replaces
        /// each keyword together with its separator and following token, so "PIN: 1234" becomes the
        /// localized protected marker.
        /// </summary>
        internal static string ScrubMail(string s, Dictionary<string, object> cfg)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            var clean = SpiritShield.Clean(s, cfg);
            return MailGeheim.Replace(clean, Lang.T("[protected]", "[geschützt]"));
        }

        /// <summary>Eine Mail-Suchfunktion ausfuehren. null = fremdes Tool. tier immer GRUEN.</summary>
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            // A null result tells the caller the tool belongs to another handler.
            if (!Handles(tool)) { return null; }
            var res = new Dictionary<string, object> { { "tier", "GRUEN" } };
            // Access is refused in helper chat, when no vault is given, when the vault path
            // contains "Buildtest", or when the pause flag file exists in the vault's memory
            // folder.
            if (CoreGuard.HelferChat || string.IsNullOrEmpty(vaultDir)
                || vaultDir.IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0
                || File.Exists(Path.Combine(Path.Combine(vaultDir, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag")))
            { res["ok"] = false; res["error"] = Lang.T("Personal e-mail access is locked in this mode.", "Der Zugriff auf persönliche E-Mails ist in diesem Modus gesperrt."); return res; }

            // IMAP is used only when no Gmail token is usable, so a working Gmail setup always
            // takes precedence.
            if (!Ready() && SpiritMailImap.Ready(vaultDir)) { return SpiritMailImap.Execute(tool, args, vaultDir, cfg); }
            if (!Ready()) { res["ok"] = false; res["error"] = Lang.T("E-mail access is not set up on this PC yet. Say \"connect my mails\".", "Der E-Mail-Zugang ist auf diesem PC noch nicht eingerichtet. Sag einfach „Verbinde meine Mails“."); return res; }
            try
            {
                var tok = Access();
                if (tool == "spirit_mail_read")
                {
                    // Drops every character that is not an ASCII letter or digit before the id
                    // goes into the URL, so "18c-2f!" becomes "18c2f".
                    string id = Regex.Replace(S(args, "id"), "[^A-Za-z0-9]", "");
                    if (id.Length == 0) { res["ok"] = false; res["error"] = "id missing"; return res; }
                    var m = Ser.Deserialize<Dictionary<string, object>>(Http("https://gmail.googleapis.com/gmail/v1/users/me/messages/" + id + "?format=full", "GET", null, null, tok));
                    var payload = m.ContainsKey("payload") ? m["payload"] as Dictionary<string, object> : null;
                    string body = BodyText(payload);
                    body = ScrubMail(body, cfg);
                    // Caps the text returned to the caller at 6000 characters and marks the cut
                    // with an ellipsis.
                    if (body.Length > 6000) { body = body.Substring(0, 6000) + " …"; }
                    res["ok"] = true; res["id"] = id;
                    res["from"] = Header(payload, "From"); res["to"] = Header(payload, "To"); res["subject"] = ScrubMail(Header(payload, "Subject"), cfg); res["date"] = Header(payload, "Date");
                    res["text"] = body;
                    // The audit entry receives the raw subject rather than the scrubbed one. A
                    // failing audit log never fails the read.
                    try { CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_mail_read", Header(payload, "Subject")); } catch { }
                    return res;
                }
                string query = S(args, "query").Trim();
                // Clamps max to the range 1 to 10, so 25 becomes 10 and 0 becomes 1. A value that
                // cannot be converted throws inside the try and leaves max at 5.
                int max = 5; try { if (args.ContainsKey("max")) { max = Math.Max(1, Math.Min(10, Convert.ToInt32(args["max"]))); } } catch { }
                // The list call returns only ids, so each hit needs a second, metadata-only
                // request below to get From, Subject and Date.
                var lst = Ser.Deserialize<Dictionary<string, object>>(Http("https://gmail.googleapis.com/gmail/v1/users/me/messages?maxResults=" + max + "&q=" + Uri.EscapeDataString(query), "GET", null, null, tok));
                var mails = new List<object>();
                object mo;
                if (lst.TryGetValue("messages", out mo) && mo is IEnumerable)
                {
                    foreach (var e in (IEnumerable)mo)
                    {
                        var it = e as Dictionary<string, object>; if (it == null) { continue; }
                        string id = S(it, "id");
                        // One request per hit, asking only for the three headers shown in the
                        // results.
                        var mm = Ser.Deserialize<Dictionary<string, object>>(Http("https://gmail.googleapis.com/gmail/v1/users/me/messages/" + id + "?format=metadata&metadataHeaders=From&metadataHeaders=Subject&metadataHeaders=Date", "GET", null, null, tok));
                        var payload = mm.ContainsKey("payload") ? mm["payload"] as Dictionary<string, object> : null;
                        mails.Add(new Dictionary<string, object> {
                            { "id", id }, { "from", Header(payload, "From") }, { "subject", ScrubMail(Header(payload, "Subject"), cfg) }, { "date", Header(payload, "Date") },
                            { "preview", ScrubMail(WebUtility.HtmlDecode(S(mm, "snippet")), cfg) } });
                    }
                }
                res["ok"] = true; res["query"] = query; res["mails"] = mails; res["count"] = mails.Count;
                // An empty result is still ok=true. The hint only adds a readable note.
                if (mails.Count == 0) { res["hinweis"] = Lang.T("No e-mails found for this search.", "Keine E-Mails zu dieser Suche gefunden."); }
                // Queries are logged cut to 120 characters.
                try { CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_mail_search", query.Length > 120 ? query.Substring(0, 120) : query); } catch { }
                return res;
            }
            catch (WebException we)
            {
                string det = we.Message;
                // Prefers the server's error body over the exception message when it can be read.
                try { using (var r = new StreamReader(we.Response.GetResponseStream())) { det = r.ReadToEnd(); } } catch { }
                // Clearing the cached token forces the next Access call to request a fresh one, in
                // case the failure came from an expired or revoked token.
                lock (_lock) { _at = ""; } // Token ggf. erneuern lassen
                // The error detail is cut to 200 characters before it reaches the caller.
                res["ok"] = false; res["error"] = Lang.T("E-mail access failed: ", "E-Mail-Zugriff fehlgeschlagen: ") + (det.Length > 200 ? det.Substring(0, 200) : det);
                return res;
            }
            catch (Exception ex) { res["ok"] = false; res["error"] = ex.Message; return res; }
        }

        /// <summary>Gezielte SUCHE im Postfach. Gmail-Suchsyntax z.B. "subject:(Geburtsdatum OR birthday) newer_than:3y".</summary>
        public static List<Dictionary<string, object>> FuerRegister(string query, int max, Dictionary<string, object> cfg)
        {
            // Unlike Execute, this applies no mode lock or IMAP fallback, and a failing token or
            // list request throws to the caller.
            var outList = new List<Dictionary<string, object>>();
            if (!Ready()) { return outList; }
            string tok = Access();
            var ids = new List<string>();
            string page = "";
            // Requests pages until max ids have been gathered or no nextPageToken remains. For max
            // 1200, the maxResults values are 500, 500 and then 200.
            while (ids.Count < max)
            {
                string url = "https://gmail.googleapis.com/gmail/v1/users/me/messages?maxResults=" + Math.Min(500, max - ids.Count)
                           + "&q=" + Uri.EscapeDataString(query ?? "") + (page.Length > 0 ? "&pageToken=" + Uri.EscapeDataString(page) : "");
                var lst = Ser.Deserialize<Dictionary<string, object>>(Http(url, "GET", null, null, tok));
                object mo;
                if (lst != null && lst.TryGetValue("messages", out mo) && mo is IEnumerable)
                {
                    foreach (var e in (IEnumerable)mo) { var it = e as Dictionary<string, object>; if (it != null) { ids.Add(S(it, "id")); } }
                }
                page = S(lst, "nextPageToken");
                if (page.Length == 0) { break; }
            }
            foreach (string id in ids)
            {
                try
                {
                    // Calls Access again when the cached expiry is within 30 seconds, so a long
                    // run over many ids keeps a usable token.
                    if (DateTime.UtcNow > _atUntil.AddSeconds(-30)) { tok = Access(); } // Token fuer langen Lauf erneuern
                    var mm = Ser.Deserialize<Dictionary<string, object>>(Http("https://gmail.googleapis.com/gmail/v1/users/me/messages/" + id + "?format=metadata&metadataHeaders=From&metadataHeaders=Subject&metadataHeaders=Date", "GET", null, null, tok));
                    var payload = mm.ContainsKey("payload") ? mm["payload"] as Dictionary<string, object> : null;
                    outList.Add(new Dictionary<string, object> {
                        { "id", id }, { "from", Header(payload, "From") }, { "subject", ScrubMail(Header(payload, "Subject"), cfg) }, { "date", Header(payload, "Date") },
                        { "preview", ScrubMail(WebUtility.HtmlDecode(S(mm, "snippet")), cfg) } });
                }
                catch { /* einzelne Mail ueberspringen */ }
            }
            return outList;
        }

        /// <summary>
        /// Converts Gmail's URL-safe base64 to standard base64 and pads it to a multiple of 4, so
        /// "abc" becomes "abc=". Input that cannot be decoded yields an empty string.
        /// </summary>
        private static string B64(string s) { s = (s ?? "").Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) { s += "="; } try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; } }
        /// <summary>
        /// Walks the MIME tree depth-first and appends every text/plain and text/html body, each
        /// followed by a newline. Parts of other types add nothing, but their child parts are still
        /// visited.
        /// </summary>
        private static void Collect(Dictionary<string, object> p, StringBuilder plain, StringBuilder html)
        {
            if (p == null) { return; }
            string mime = S(p, "mimeType").ToLowerInvariant();
            var body = p.ContainsKey("body") ? p["body"] as Dictionary<string, object> : null;
            string data = S(body, "data");
            if (data.Length > 0)
            {
                if (mime == "text/plain") { plain.Append(B64(data)).Append("\n"); }
                else if (mime == "text/html") { html.Append(B64(data)).Append("\n"); }
            }
            object pp;
            if (p.TryGetValue("parts", out pp) && pp is IEnumerable)
            {
                foreach (var part in (IEnumerable)pp) { Collect(part as Dictionary<string, object>, plain, html); }
            }
        }
        private static string BodyText(Dictionary<string, object> pl)
        {
            var plain = new StringBuilder(); var html = new StringBuilder();
            Collect(pl, plain, html);
            // Plain text wins whenever any text/plain part exists. HTML is used only when there
            // are none.
            string t = plain.Length > 0 ? plain.ToString() : html.ToString();
            if (plain.Length == 0)
            {
                // Script and style blocks go first, so their contents do not survive as text after
                // the tags are stripped.
                t = Regex.Replace(t, "<(script|style)[\\s\\S]*?</\\1>", " ", RegexOptions.IgnoreCase);
                // Line breaks and the ends of paragraphs, divs and table rows become newlines,
                // which keeps some layout. All other tags become spaces, and entities are decoded
                // after the tags are removed.
                t = Regex.Replace(t, "<br\\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase);
                t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]+>", " "));
            }
            t = Regex.Replace(t, "[ \\t]+", " ");
            // Collapses runs of three or more newlines, including whitespace between them, into
            // one blank line, so "a\n \n\nb" becomes "a\n\nb".
            return Regex.Replace(t, "\\n\\s*\\n\\s*\\n+", "\n\n").Trim();
        }
    }
}
