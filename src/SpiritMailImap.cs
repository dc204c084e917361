/*
 * Reads a mailbox over IMAPS without changing it, and guides the user through connecting that
 * mailbox from the chat. The chat handler Befehl keeps a short-lived waiting state in static
 * fields. It maps the address to a server, then asks for a password or app code, or watches the
 * clipboard for a Google-style code on a background thread. It tests the login and stores the
 * credentials encrypted with DPAPI under the vault directory. Execute and FuerRegister later
 * decrypt those credentials, open a session through the nested Imap client, search for UIDs, fetch
 * message prefixes with BODY.PEEK and decode MIME bodies and encoded headers into dictionaries.
 * Every session opened here runs under one lock, so a login test, a tool call and a register build
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Speech.Synthesis;
using System.Speech.Recognition;

namespace ZenvaTra
{
    // ============================================================
    // IMAP – E-Mails LESEN (z. B. „Was stand in der letzten Mail von …?“)
    // ------------------------------------------------------------
    // Reiner Lesepfad: IMAPS auf Port 993, Spirit öffnet das Postfach immer nur per
    // EXAMINE (schreibgeschützt) – es wird weder etwas als gelesen markiert noch
    // verschoben noch gelöscht. Die Zugangsdaten liegen per DPAPI am eigenen
    // Windows-Konto verschlüsselt (entropie-geschützt).
    public static class SpiritMailImap
    {
        /// <summary>
        /// Used to turn the credential dictionary into JSON and back, with a 16 MB limit on the
        /// JSON length.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Ser =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Code page 28591 maps each byte 0–255 to the char with the same code and back, so raw
        /// IMAP bytes can travel as strings without loss; Mime, Teil, QpBytes and KopfDecode all
        /// rely on this round trip.
        /// </summary>
        static readonly Encoding Latin = Encoding.GetEncoding(28591); // Byte↔Zeichen 1:1
        /// <summary>
        /// Passed to both Protect and Unprotect; if the value changes, files already written can no
        /// longer be decrypted.
        /// </summary>
        static readonly byte[] Entropie = Encoding.UTF8.GetBytes("AI-Spirit-Mailzugang-v1");
        /// <summary>
        /// Held for every IMAP session (tool calls, the register build and the login test in
        /// Verbinden).
        /// </summary>
        static readonly object Lck = new object();
        /// <summary>
        /// Chat setup state shared by Befehl and the clipboard watcher thread: _warte is "",
        /// "adresse" or "code", _adresse is the address being connected, and the state only counts
        /// while DateTime.Now is before _bis.
        /// </summary>
        static string _warte = ""; static string _adresse = ""; static DateTime _bis = DateTime.MinValue;
        /// <summary>
        /// 1 while a clipboard watcher thread is running, 0 otherwise; switched with Interlocked in
        /// Waechter.
        /// </summary>
        static int _waechter = 0;
        /// <summary>
        /// Matches a connect or set-up verb followed within 40 characters by a mail word, or a mail
        /// word followed within 30 characters by a connect verb. For example, "Verbinde meine
        /// Mails" matches the first branch through "verbind…" and "mails".
        /// </summary>
        static readonly Regex Zuruf = new Regex(@"(?i)\b(verbind\w*|einricht\w*|anschlie(ß|ss)\w*|connect|set ?up|hinzuf(ü|ue)g\w*)\b.{0,40}\b(e-?mails?|mails?|postfach|gmail|gmx|web\.de|icloud)\b|\b(e-?mails?|mails?|postfach)\b.{0,30}\b(verbind\w*|einricht\w*|connect)\b");
        /// <summary>
        /// Finds the first address-shaped token anywhere in the text; the match does not need to be
        /// the whole input.
        /// </summary>
        static readonly Regex AdresseRx = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}");
        /// <summary>
        /// Accepts exactly four groups of four lowercase letters, each optionally separated by one
        /// space. For example "abcd efgh ijkl mnop" yields the groups that Befehl and Waechter join
        /// into "abcdefghijklmnop".
        /// </summary>
        static readonly Regex GoogleCode = new Regex(@"^\s*([a-z]{4})\s?([a-z]{4})\s?([a-z]{4})\s?([a-z]{4})\s*$");

        // ---------------- Zugangsdaten (DPAPI) ----------------------
        static string Datei(string v) { return Path.Combine(Path.Combine(v ?? "", "02_Spirit_Brain_Memory"), "mail_zugang.spv"); }

        /// <summary>
        /// Only checks that the credential file exists; it says nothing about whether the file
        /// decrypts or the login still works.
        /// </summary>
        public static bool Ready(string v)
        {
            try { return !string.IsNullOrEmpty(v) && File.Exists(Datei(v)); } catch { return false; }
        }

        /// <summary>
        /// Throws if the file is missing, if decryption fails for this Windows account and entropy,
        /// or if the JSON is invalid; callers depend on these exceptions to reach their error
        /// paths.
        /// </summary>
        static Dictionary<string, object> Zugang(string v)
        {
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(Datei(v)), Entropie, DataProtectionScope.CurrentUser);
            return Ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(clear));
        }

        /// <summary>
        /// Stores address, password, server and the current date as JSON, encrypts it for the
        /// current user, writes it to a .tmp file and only then swaps it in with File.Replace or
        /// File.Move, so an existing file is replaced only after the new bytes are fully written.
        /// The directory must already exist.
        /// </summary>
        static void Speichern(string v, string adresse, string pw, string host)
        {
            string json = Ser.Serialize(new Dictionary<string, object> { { "adresse", adresse }, { "passwort", pw }, { "server", host }, { "seit", DateTime.Now.ToString("yyyy-MM-dd") } });
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropie, DataProtectionScope.CurrentUser);
            string p = Datei(v); string tmp = p + ".tmp"; File.WriteAllBytes(tmp, enc);
            if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value; any other value is
        /// converted with ToString.
        /// </summary>
        static string S(Dictionary<string, object> d, string k)
        {
            object o; return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : "";
        }

        // ---------------- Welcher Server? ---------------------------
        public static string Server(string adresse, out string hinweis)
        {
            hinweis = ""; string d = (adresse ?? "").ToLowerInvariant();
            int a = d.LastIndexOf('@'); d = a >= 0 ? d.Substring(a + 1) : d;
            if (d == "gmail.com" || d == "googlemail.com") return "imap.gmail.com";
            if (d.StartsWith("gmx.")) { hinweis = "gmx"; return "imap.gmx.net"; }
            if (d == "web.de") { hinweis = "webde"; return "imap.web.de"; }
            if (d == "icloud.com" || d == "me.com" || d == "mac.com") { hinweis = "icloud"; return "imap.mail.me.com"; }
            if (d.StartsWith("yahoo.") || d == "ymail.com") return "imap.mail.yahoo.com";
            if (d == "t-online.de") return "secureimap.t-online.de";
            if (d == "freenet.de") return "mx.freenet.de";
            if (d.StartsWith("outlook.") || d.StartsWith("hotmail.") || d.StartsWith("live.") || d == "msn.com") { hinweis = "outlook"; return ""; }
            hinweis = "unbekannt"; return "imap." + d;
        }

        /// <summary>
        /// Builds an IMAP quoted string. Backslashes are escaped before quotes so the added escapes
        /// are not doubled: a"b becomes "a\"b".
        /// </summary>
        static string Q(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Logs in, chooses a mailbox and opens it with EXAMINE, then returns the live connection;
        /// the caller must dispose it. A rejected LOGIN becomes an UnauthorizedAccessException,
        /// which callers treat as a wrong password. On any failure the connection is disposed
        /// before the exception is rethrown.
        /// </summary>
        static Imap Oeffnen(string adresse, string pw, string host, out bool gmail)
        {
            // Gmail mode is decided only by the exact host string, so Gmail reached under another
            // host name is handled like any other server.
            gmail = host == "imap.gmail.com";
            var c = new Imap(host, 993);
            try
            {
                var lo = c.Befehl("LOGIN " + Q(adresse) + " " + Q(pw));
                if (lo.Status != "OK") throw new UnauthorizedAccessException(lo.Text);
                string box = "INBOX";
                if (gmail)
                {
                    // On Gmail, lists all folders and takes the quoted name at the end of a line
                    // flagged \All, so searches also cover archived mail. If several lines match,
                    // the last one wins; if the name is not quoted, INBOX stays.
                    var li = c.Befehl("LIST \"\" \"*\"");
                    foreach (string z in li.Zeilen) if (z.IndexOf("\\All", StringComparison.Ordinal) >= 0)
                        { var m = Regex.Match(z, "\"([^\"]+)\"\\s*$"); if (m.Success) box = m.Groups[1].Value; }
                }
                // EXAMINE opens the mailbox read-only. If the chosen box fails, INBOX is tried,
                // and if that fails too the session is abandoned with an IOException.
                var ic = c.Befehl("EXAMINE " + Q(box));
                if (ic.Status != "OK") { ic = c.Befehl("EXAMINE \"INBOX\""); if (ic.Status != "OK") throw new IOException("Postfach nicht lesbar"); }
                return c;
            }
            catch { c.Dispose(); throw; }
        }

        static Imap Oeffnen(string v, out bool gmail)
        {
            // Same as the overload above, but takes address, password and server from the stored
            // encrypted file; missing fields become "".
            var d = Zugang(v); return Oeffnen(S(d, "adresse"), S(d, "passwort"), S(d, "server"), out gmail);
        }

        /// <summary>
        /// Returns the matching UIDs in ascending order.
        /// </summary>
        static List<long> Suchen(Imap c, bool gmail, string query)
        {
            query = (query ?? "").Trim();
            Antwort sr;
            // An empty or whitespace query searches the whole mailbox.
            if (query.Length == 0) sr = c.Befehl("UID SEARCH ALL");
            else if (gmail) sr = c.Befehl("UID SEARCH CHARSET UTF-8 X-GM-RAW {}", Encoding.UTF8.GetBytes(query));
            else
            {
                // Servers without X-GM-RAW get a subset of Gmail-like syntax translated into
                // standard SEARCH keys. Each "{}" in a key is later filled, in order, with the
                // matching entry of lits as a UTF-8 literal.
                var keys = new List<string>(); var lits = new List<byte[]>();
                // For example newer_than:7d becomes "SINCE dd-MMM-yyyy" for seven days ago, with
                // invariant English month names. m means months and y years. A number too large
                // for int makes int.Parse throw, and the exception reaches the caller.
                var mn = Regex.Match(query, @"newer_than:(\d+)([dmy])");
                if (mn.Success)
                {
                    int n = int.Parse(mn.Groups[1].Value);
                    DateTime ab = mn.Groups[2].Value == "d" ? DateTime.Now.AddDays(-n) : mn.Groups[2].Value == "m" ? DateTime.Now.AddMonths(-n) : DateTime.Now.AddYears(-n);
                    keys.Add("SINCE " + ab.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture));
                }
                // from:, subject: and to: become FROM/SUBJECT/TO keys, with the value (surrounding
                // quotes stripped) sent as a literal, so non-ASCII text never goes through the
                // Latin-1 command line.
                foreach (Match m in Regex.Matches(query, @"(from|subject|to):(""[^""]+""|\S+)"))
                { keys.Add(m.Groups[1].Value.ToUpperInvariant() + " {}"); lits.Add(Encoding.UTF8.GetBytes(m.Groups[2].Value.Trim('"'))); }
                // Removes every operator:value token and every word starting with '-', including
                // operators that are not translated, such as in: or older_than:. Each remaining
                // word of two or more characters, other than OR and AND, becomes a TEXT key. For
                // example "from:shop rechnung -spam" gives FROM {} and TEXT {} with the literals
                // "shop" and "rechnung".
                string rest = Regex.Replace(query, @"(newer_than|older_than|from|subject|to|in|is|has|label|after|before):(""[^""]+""|\S+)|-\S+", " ");
                foreach (string w in Regex.Split(rest, @"\s+"))
                    if (w.Trim('"').Length >= 2 && !Regex.IsMatch(w, "^(OR|AND)$")) { keys.Add("TEXT {}"); lits.Add(Encoding.UTF8.GetBytes(w.Trim('"'))); }
                // If nothing survives the translation, the search falls back to ALL.
                if (keys.Count == 0) keys.Add("ALL");
                // CHARSET UTF-8 is only declared when literals are present.
                sr = lits.Count > 0 ? c.Befehl("UID SEARCH CHARSET UTF-8 " + string.Join(" ", keys), lits.ToArray()) : c.Befehl("UID SEARCH " + string.Join(" ", keys));
            }
            // Collects the numbers from untagged "* SEARCH" lines; Substring(8) skips that prefix,
            // and tokens that are not numbers are ignored.
            var liste = new List<long>();
            foreach (string z in sr.Zeilen) if (z.StartsWith("* SEARCH"))
                foreach (string t in z.Substring(8).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    long n; if (long.TryParse(t, out n)) liste.Add(n);
                }
            // Sorting ascending lets callers keep the last max entries as the highest UIDs.
            liste.Sort(); return liste;
        }

        /// <summary>
        /// Fetches at most the first `bytes` bytes of each message, in batches of 40 UIDs (95 UIDs
        /// → 40, 40, 15). It uses BODY.PEEK, which does not set the \Seen flag. A cut-off message
        /// may end inside a MIME part, which Teil then decodes as far as it goes.
        /// </summary>
        static List<Dictionary<string, object>> Holen(Imap c, List<long> uids, int bytes, Dictionary<string, object> cfg)
        {
            var erg = new List<Dictionary<string, object>>();
            for (int i = 0; i < uids.Count; i += 40)
            {
                string set = string.Join(",", uids.Skip(i).Take(40).Select(u => u.ToString()).ToArray());
                var fr = c.Befehl("UID FETCH " + set + " (UID BODY.PEEK[]<0." + bytes + ">)");
                for (int k = 0; k < fr.Zeilen.Count; k++)
                {
                    // Responses are matched to messages through "UID n" in the joined response
                    // line; untagged lines without a literal, such as flag updates, are skipped.
                    var mu = Regex.Match(fr.Zeilen[k], @"UID (\d+)");
                    if (!mu.Success || fr.Literale[k].Count == 0) continue;
                    Dictionary<string, string> kopf; string text = Mime(fr.Literale[k][0], out kopf);
                    // Sender and subject are decoded from their encoded-word form, and the subject
                    // also goes through SpiritMail.ScrubMail; the date header is passed on as
                    // sent.
                    string von = KopfDecode(Get(kopf, "from")); string betreff = KopfDecode(Get(kopf, "subject"));
                    erg.Add(new Dictionary<string, object>
                    {
                        { "id", mu.Groups[1].Value }, { "from", von },
                        { "subject", SpiritMail.ScrubMail(betreff, cfg) }, { "date", Get(kopf, "date") }, { "text", text }
                    });
                }
            }
            // Reverses the collected order, so with ascending UIDs answered in order, the highest
            // UID comes first.
            erg.Reverse(); return erg;
        }

        static string Get(Dictionary<string, string> h, string k) { string o; return h.TryGetValue(k, out o) ? o : ""; }

        // ---------------- Werkzeuge (Lesen) -------------------------
        // Jede Funktion gibt immer ein Ergebnis mit ok/error zurück.
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            // Every result is tagged "GRUEN". Errors become ok=false with an error text instead of
            // leaving as exceptions.
            Dictionary<string, object> raus = new Dictionary<string, object> { { "tier", "GRUEN" } };
            lock (Lck)
            {
                try
                {
                    // Each call opens its own session and holds Lck until it returns.
                    bool gmail; Imap c = Oeffnen(vaultDir, out gmail);
                    using (c)
                    {
                        if (tool == "spirit_mail_read")
                        {
                            // Keeps only the digits of the id, so "UID 123" becomes 123; an id
                            // with too many digits for a long fails in long.Parse and lands in the
                            // generic error branch.
                            string did = Regex.Replace(S(args, "id"), "[^0-9]", "");
                            if (did.Length == 0) { raus["ok"] = false; raus["error"] = "id missing"; return raus; }
                            // Reads up to 200000 bytes for a full read. The body is scrubbed and
                            // then capped at 6000 characters.
                            var mails = Holen(c, new List<long> { long.Parse(did) }, 200000, cfg);
                            if (mails.Count == 0) { raus["ok"] = false; raus["error"] = Lang.T("E-mail not found.", "Mail nicht gefunden."); return raus; }
                            string txt = SpiritMail.ScrubMail(S(mails[0], "text"), cfg);
                            if (txt.Length > 6000) txt = txt.Substring(0, 6000) + " …";
                            // "to" is always returned empty here.
                            raus["ok"] = true; raus["id"] = did; raus["from"] = mails[0]["from"]; raus["to"] = "";
                            raus["subject"] = mails[0]["subject"]; raus["date"] = mails[0]["date"]; raus["text"] = txt;
                            try { CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_mail_read", "IMAP " + S(mails[0], "subject")); } catch { }
                            return raus;
                        }
                        // Default is 5. A given max is clamped to 1..10 (50 → 10, 0 → 1), and a
                        // value that cannot be converted leaves 5 in place.
                        string query = S(args, "query").Trim(); int max = 5;
                        try { if (args.ContainsKey("max")) max = Math.Max(1, Math.Min(10, Convert.ToInt32(args["max"]))); } catch { }
                        var uids = Suchen(c, gmail, query);
                        // Keeps the last max UIDs of the ascending list, meaning the highest ones.
                        if (uids.Count > max) uids = uids.Skip(uids.Count - max).ToList();
                        var liste = new List<object>();
                        // Only 12000 bytes per message are fetched, enough for the 220-character
                        // preview.
                        foreach (Dictionary<string, object> m in Holen(c, uids, 12000, cfg))
                            liste.Add(new Dictionary<string, object> { { "id", m["id"] }, { "from", m["from"] }, { "subject", m["subject"] }, { "date", m["date"] }, { "preview", Vorschau(S(m, "text"), cfg) } });
                        raus["ok"] = true; raus["query"] = query; raus["mails"] = liste; raus["count"] = liste.Count;
                        if (liste.Count == 0) raus["hinweis"] = Lang.T("No e-mails found for this search.", "Keine E-Mails zu dieser Suche gefunden.");
                        // Only the first 120 characters of the query go into the audit entry.
                        try { CoreGuard.AuditLog(vaultDir, "GRUEN", "spirit_mail_search", "IMAP " + (query.Length > 120 ? query.Substring(0, 120) : query)); } catch { }
                        return raus;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Reached when Oeffnen reports a rejected login; the user is told to connect
                    // again.
                    raus["ok"] = false;
                    raus["error"] = Lang.T("The mail password no longer works (e.g. after a password change). Say \"connect my mails\" and I'll get a new one.", "Das Mail-Passwort passt nicht mehr (z. B. nach einem Passwortwechsel). Sag „Verbinde meine Mails“, dann hole ich einen neuen Code.");
                    return raus;
                }
                catch (Exception e)
                {
                    // Any other failure ends up here, including a missing or undecryptable
                    // credential file; the exception message is appended to the text.
                    raus["ok"] = false;
                    raus["error"] = Lang.T("E-mail access failed: ", "E-Mail-Zugriff fehlgeschlagen: ") + e.Message;
                    return raus;
                }
            }
        }

        /// <summary>
        /// Collapses all whitespace to single spaces and cuts to 220 characters plus an ellipsis;
        /// scrubbing happens after the cut.
        /// </summary>
        static string Vorschau(string t, Dictionary<string, object> cfg)
        {
            t = Regex.Replace(t ?? "", @"\s+", " ").Trim();
            if (t.Length > 220) t = t.Substring(0, 220) + " …";
            return SpiritMail.ScrubMail(t, cfg);
        }

        // ---------------- Hintergrund-Register (nur Kopfzeilen) ------
        // Für den täglichen Postkasten: Kopfzeilen + Anfang des Textes (Text hart gekappt).
        public static List<Dictionary<string, object>> FuerRegister(string v, int tage, int max, Dictionary<string, object> cfg)
        {
            // Returns an empty list when no credentials are stored. Unlike Execute, connection and
            // search errors propagate to the caller; the lock is still released.
            var raus = new List<Dictionary<string, object>>();
            if (!Ready(v)) return raus;
            lock (Lck)
            {
                bool gmail; Imap c = Oeffnen(v, out gmail);
                using (c)
                {
                    // Passes gmail=false even for Gmail, so "newer_than:3d" (for tage=3) is always
                    // translated into a standard SINCE search.
                    var uids = Suchen(c, false, "newer_than:" + tage + "d");
                    if (uids.Count > max) uids = uids.Skip(uids.Count - max).ToList();
                    foreach (Dictionary<string, object> m in Holen(c, uids, 8000, cfg))
                        raus.Add(new Dictionary<string, object> { { "id", m["id"] }, { "from", m["from"] }, { "subject", m["subject"] }, { "date", m["date"] }, { "preview", Vorschau(S(m, "text"), cfg) } });
                }
            }
            return raus;
        }

        // ---------------- MIME/Dekodieren ---------------------------
        // Rekursiv: bei multipart wird der Plain-Teil bevorzugt, sonst der HTML-Teil
        // als Text genommen.
        static string Mime(byte[] roh, out Dictionary<string, string> kopf) { string s = Latin.GetString(roh); return Teil(s, out kopf, 0); }

        /// <summary>
        /// Splits headers from body at the first blank line, trying CRLF first and then bare LF.
        /// Without a blank line the whole input counts as headers and the body is empty.
        /// </summary>
        static string Teil(string s, out Dictionary<string, string> kopf, int tiefe)
        {
            kopf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int sep = s.IndexOf("\r\n\r\n"); int skip = 4;
            if (sep < 0) { sep = s.IndexOf("\n\n"); skip = 2; }
            string kopfZeilen = sep >= 0 ? s.Substring(0, sep) : s;
            string rumpf = sep >= 0 ? s.Substring(sep + skip) : "";
            // Unfolds continuation lines that start with a space or tab before the headers are
            // split.
            kopfZeilen = Regex.Replace(kopfZeilen, @"\r?\n[ \t]+", " ");
            foreach (string z in kopfZeilen.Split('\n'))
            {
                int p = z.IndexOf(':');
                // Header names are matched case-insensitively, and only the first occurrence of
                // each name is kept.
                if (p > 0) { string k = z.Substring(0, p).Trim(); if (!kopf.ContainsKey(k)) kopf[k] = z.Substring(p + 1).Trim(); }
            }
            string ct = Get(kopf, "content-type").ToLowerInvariant();
            // Multipart content is only descended into up to depth 4. A deeper multipart falls
            // through to the non-text rule below and yields "".
            if (ct.StartsWith("multipart/") && tiefe < 4)
            {
                // Without a boundary parameter the parts cannot be split, so the result is "".
                var bm = Regex.Match(Get(kopf, "content-type"), @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
                if (!bm.Success) return "";
                // Splits the body on "--boundary". Part 0 is the preamble, and a part starting
                // with "--" is the closing marker.
                string[] parts = rumpf.Split(new[] { "--" + bm.Groups[1].Value }, StringSplitOptions.None);
                string html = "";
                for (int i = 1; i < parts.Length; i++)          // [0] ist der Präambel-Teil
                {
                    if (parts[i].StartsWith("--")) break;        // Endmarker
                    // Leading line breaks are trimmed so the part's headers start at position 0
                    // for the recursive call.
                    var txt = Teil(parts[i].TrimStart('\r', '\n'), out Dictionary<string, string> kk, tiefe + 1);
                    string ctk = Get(kk, "content-type").ToLowerInvariant();
                    // Parts marked as attachments are never used as body text.
                    if (Get(kk, "content-disposition").ToLowerInvariant().StartsWith("attachment")) continue;
                    // Returns the first non-empty part that is untyped, text/plain or a nested
                    // multipart; the first HTML part is kept as a fallback. In a
                    // multipart/alternative with plain and HTML parts, the plain part is returned.
                    if (txt.Length > 0 && (ctk.Length == 0 || ctk.StartsWith("text/plain") || ctk.StartsWith("multipart/"))) return txt;
                    if (html.Length == 0 && ctk.StartsWith("text/html")) html = txt;
                }
                return html;
            }
            // Single parts with a non-text type, such as images, give ""; a missing Content-Type
            // is treated as text.
            if (ct.Length > 0 && !ct.StartsWith("text/")) return "";
            string cte = Get(kopf, "content-transfer-encoding").ToLowerInvariant();
            byte[] roh;
            // Base64 bodies are stripped of characters outside the alphabet and cut to a multiple
            // of 4 before decoding; a decode error yields no text.
            if (cte == "base64") { string b = Regex.Replace(rumpf, "[^A-Za-z0-9+/=]", ""); b = b.Substring(0, b.Length - (b.Length % 4)); try { roh = Convert.FromBase64String(b); } catch { roh = new byte[0]; } }
            else if (cte == "quoted-printable") roh = QpBytes(rumpf);
            else roh = Latin.GetBytes(rumpf);
            // The charset comes from the Content-Type header, with UTF-8 as the default.
            string s2 = Zeichensatz(ct).GetString(roh);
            // HTML is turned into text by removing script and style blocks, replacing every tag
            // with a space and decoding entities.
            if (ct.StartsWith("text/html")) s2 = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(s2, @"(?is)<(script|style)[^>]*>.*?</\1>", " "), @"<[^>]+>", " "));
            // Runs of spaces and tabs collapse to one space; line breaks are kept.
            return Regex.Replace(s2, @"[ \t]+", " ").Trim();
        }

        static Encoding Zeichensatz(string ct)
        {
            // A missing charset or a name the runtime cannot resolve falls back to UTF-8.
            var m = Regex.Match(ct ?? "", @"charset=""?([^"";\s]+)", RegexOptions.IgnoreCase);
            if (m.Success) try { return Encoding.GetEncoding(m.Groups[1].Value); } catch { }
            return Encoding.UTF8;
        }

        /// <summary>
        /// Decodes quoted-printable: "=XX" hex becomes that byte, and "=" followed by a line break
        /// (soft break) is dropped. "Gr=C3=BC=\r\nsse" gives the bytes 47 72 C3 BC 73 73 65, which
        /// read as UTF-8 give "Grüsse".
        /// </summary>
        static byte[] QpBytes(string s)
        {
            var ms = new MemoryStream();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '=' && i + 2 < s.Length)
                {
                    // Soft line break: skips "=\r\n" or "=\n" entirely.
                    if (s[i + 1] == '\r' || s[i + 1] == '\n') { i += (s[i + 1] == '\r' && s[i + 2] == '\n') ? 2 : 1; continue; }
                    int n; if (int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, null, out n)) { ms.WriteByte((byte)n); i += 2; continue; }
                }
                // Every other char is written as its low byte, matching the Latin-1 string the
                // input came from.
                ms.WriteByte((byte)(c & 0xFF));
            }
            return ms.ToArray();
        }

        // Die Kopfzeile kommt rein als Byte-für-Byte-Abbild (Latin-1) – alte
        // Server senden Nicht-ASCII-Namen roh im 8-Bit-UTF-8, das wird hier
        // immer erst richtig gelesen, bevor die =?…?=-Kodierungen behandelt werden
        static string KopfDecode(string s)
        {
            // Reads the Latin-1 image as strict UTF-8; if the bytes are not valid UTF-8, the
            // decoder throws and the string stays as it was.
            try { s = (new UTF8Encoding(false, true)).GetString(Latin.GetBytes(s ?? "")); } catch { }
            // Joins adjacent encoded words separated only by whitespace, because that whitespace
            // is not part of the text under RFC 2047: "=?UTF-8?Q?a?= =?UTF-8?Q?b?=" decodes to
            // "ab".
            s = Regex.Replace(s ?? "", @"\?=\s+=\?", "?==?");
            // Decodes each =?charset?B|Q?data?= word. In Q, underscores mean spaces. An unknown
            // charset or bad data leaves the word as written.
            s = Regex.Replace(s, @"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=", m =>
            {
                try
                {
                    Encoding enc = Encoding.GetEncoding(m.Groups[1].Value);
                    byte[] b = m.Groups[2].Value.ToUpperInvariant() == "B"
                        ? Convert.FromBase64String(m.Groups[3].Value) : QpBytes(m.Groups[3].Value.Replace('_', ' '));
                    return enc.GetString(b);
                }
                catch { return m.Value; }
            });
            return s.Trim();
        }

        // ---------------- Chat-Zuruf --------------------------------
        public static string Befehl(string q, string v, Dictionary<string, object> cfg)
        {
            try
            {
                // Returning null means the message is not handled here. This happens in the helper
                // chat, without a vault directory, or after any exception.
                if (CoreGuard.HelferChat || string.IsNullOrEmpty(v)) return null;
                string t = (q ?? "").Trim();
                // Anything from the first newline followed by "(" onward is ignored when reading
                // the message.
                int nl = t.IndexOf("\n(");
                if (nl > 0) t = t.Substring(0, nl).Trim();
                // A waiting state older than its 15-minute expiry is ignored.
                bool wartet = _warte.Length > 0 && DateTime.Now < _bis;
                if (wartet && _warte == "code")
                {
                    // While a code is awaited, a Google-style code always counts. For addresses
                    // not ending in @gmail.com or @googlemail.com, any single token of 6–64
                    // characters without whitespace is also taken as the password, for example
                    // "hunter22" for a GMX address.
                    var gc = GoogleCode.Match(t);
                    string code = gc.Success ? gc.Groups[1].Value + gc.Groups[2].Value + gc.Groups[3].Value + gc.Groups[4].Value : "";
                    if (code.Length == 0 && !Regex.IsMatch(t, @"\s") && t.Length >= 6 && t.Length <= 64 && !_adresse.EndsWith("@gmail.com") && !_adresse.EndsWith("@googlemail.com"))
                        code = t;
                    if (code.Length > 0)
                    {
                        // The raw message and the joined code are both removed from chat files,
                        // because a spaced code differs from its joined form.
                        string antwort = Verbinden(v, _adresse, code, cfg);
                        AusChatsEntfernen(v, t);
                        AusChatsEntfernen(v, code);
                        return antwort;
                    }
                }
                if (wartet && _warte == "adresse")
                {
                    // While an address is awaited, any message containing an address starts setup,
                    // even without a trigger phrase.
                    var am = AdresseRx.Match(t);
                    if (am.Success) return Start(v, am.Value, cfg);
                }
                // Outside a waiting state, only a message matching Zuruf is handled.
                if (!Zuruf.IsMatch(t)) return null;
                // If SpiritMail.Funktioniert() returns true, the reply is only that mail is
                // already connected and no state changes.
                if (SpiritMail.Funktioniert())
                    return "Deine Mails sind schon verbunden ✓ – frag mich einfach, zum Beispiel „Was stand in der letzten Mail von …?“";
                // A trigger message that already contains an address skips the question and starts
                // setup directly.
                var ad = AdresseRx.Match(t);
                if (ad.Success) return Start(v, ad.Value, cfg);
                if (Ready(v))
                {
                    try
                    {
                        // With stored credentials, the saved address is shown and a new address is
                        // awaited for 15 minutes. If decryption fails, the generic prompt below is
                        // used.
                        var d = Zugang(v);
                        _warte = "adresse"; _bis = DateTime.Now.AddMinutes(15);
                        return "Deine Mails (" + S(d, "adresse") + ") sind schon eingerichtet. Zum Neu-Verbinden oder für ein anderes Postfach schreib mir einfach die Adresse.";
                    }
                    catch { }
                }
                // Otherwise asks for the address and waits 15 minutes for it.
                _warte = "adresse"; _bis = DateTime.Now.AddMinutes(15);
                return "Gern! Schreib mir kurz deine Mail-Adresse – den Rest richte ich ein.";
            }
            catch { return null; }
        }

        /// <summary>
        /// Outlook-family addresses clear the waiting state and are refused. Every other address is
        /// remembered and puts the chat into code-waiting mode for 15 minutes. Gmail opens the
        /// app-password page and starts the clipboard watcher; GMX, Web.de and iCloud open their
        /// help or account page; other domains just get a password prompt.
        /// </summary>
        static string Start(string v, string adresse, Dictionary<string, object> cfg)
        {
            string hinweis;
            string host = Server(adresse, out hinweis);
            if (hinweis == "outlook")
            {
                _warte = "";
                return "Outlook- und Hotmail-Postfächer lässt Microsoft seit 2024 nur noch über die eigene Microsoft-Anmeldung zu – das kann ich noch nicht. Es kommt in einer der nächsten Versionen. Gmail, GMX, Web.de und iCloud gehen schon.";
            }
            _adresse = adresse; _warte = "code"; _bis = DateTime.Now.AddMinutes(15);
            if (host == "imap.gmail.com")
            {
                Oeffne("https://myaccount.google.com/apppasswords");
                Waechter(v, cfg);
                return "Ich habe dir die Google-Seite für App-Passwörter geöffnet. Schreib als Namen „AI Spirit“, tipp auf „Erstellen“ und dann auf „Kopieren“ – den Code nehme ich mir selbst. (Am Handy: Code hier in den Chat einfügen.) Fragt Google nach der Bestätigung in zwei Schritten, schalte sie dort einmal ein – ohne sie gibt es keine App-Passwörter.";
            }
            if (hinweis == "gmx" || hinweis == "webde")
            {
                Oeffne(hinweis == "gmx" ? "https://hilfe.gmx.net/pop-imap/einschalten.html" : "https://hilfe.web.de/pop-imap/einschalten.html");
                return "Bei " + (hinweis == "gmx" ? "GMX" : "Web.de") + " muss im Postfach einmal „POP3/IMAP-Abruf“ eingeschaltet sein (Einstellungen › POP3/IMAP, ich habe dir die Anleitung geöffnet). Danach schreib mir hier dein Mail-Passwort – ich speichere es verschlüsselt nur auf diesem PC und lösche es gleich wieder aus dem Chat.";
            }
            if (hinweis == "icloud")
            {
                Oeffne("https://account.apple.com/account/manage");
                return "Für iCloud brauche ich ein App-Passwort von Apple: Ich habe dir die Apple-Seite geöffnet – dort unter „Anmeldung und Sicherheit › App-spezifische Passwörter“ eines für „AI Spirit“ erstellen und hier einfügen.";
            }
            return "Schreib mir hier das Passwort (oder App-Passwort) für " + adresse + " – ich speichere es verschlüsselt nur auf diesem PC und lösche es gleich wieder aus dem Chat.";
        }

        // Anmeldung einmal prüfen, dann die Zugangsdaten verschlüsselt ablegen und
        // das Register im Hintergrund neu aufbauen.
        static string Verbinden(string v, string adresse, string pw, Dictionary<string, object> cfg)
        {
            // An empty host (outlook family) is refused before any network call.
            string hinweis;
            string host = Server(adresse, out hinweis);
            if (host.Length == 0) return "Dieses Postfach kann ich noch nicht verbinden.";
            try
            {
                bool gm;
                // The login is tested on a throwaway session under Lck and disposed at once; only
                // if it succeeds are the credentials saved.
                lock (Lck) { using (Oeffnen(adresse, pw, host, out gm)) { } }
                Speichern(v, adresse, pw, host);
                // Clearing the state also stops a running clipboard watcher, whose loop checks
                // _warte.
                _warte = ""; _bis = DateTime.MinValue;
                try { CoreGuard.AuditLog(v, "GRUEN", "mail_verbunden", "IMAP " + host); } catch { }
                // The register rebuild runs on the thread pool, and its errors are swallowed so
                // they cannot affect this reply.
                ThreadPool.QueueUserWorkItem(_ => { try { SpiritRegister.Aufbauen(); } catch { } });
                return "Ich kann jetzt deine Mails lesen ✓ Ich lese sie gleich einmal ein – danach frag mich einfach, z. B. „Was stand in der letzten Mail von …?“";
            }
            catch (UnauthorizedAccessException)
            {
                // A rejected login leaves _warte at "code", so the next message or clipboard code
                // within the expiry is tried again.
                if (host == "imap.gmail.com")
                    return "Google hat den Code nicht angenommen. Bitte auf der Google-Seite einen neuen Code erstellen und kopieren – ich passe weiter auf.";
                if (hinweis == "gmx" || hinweis == "webde")
                    return "Die Anmeldung hat nicht geklappt. Meist ist „POP3/IMAP-Abruf“ im Postfach noch aus (Einstellungen › POP3/IMAP) oder das Passwort stimmt nicht. Schreib es mir einfach noch einmal.";
                return "Die Anmeldung hat nicht geklappt – stimmt das Passwort? Schreib es mir einfach noch einmal.";
            }
            catch (Exception e)
            {
                // Any other failure, including a write error in Speichern, gets this reply with
                // the exception message.
                return "Ich erreiche den Mail-Server gerade nicht (" + e.Message + "). Versuch es gleich noch einmal.";
            }
        }

        static void Oeffne(string url)
        {
            // Opens the address through the shell so the default browser handles it; any failure
            // is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // Beobachtet bis zu 3 Minuten die Zwischenablage auf einen kopierten Google-App-Code.
        static void Waechter(string v, Dictionary<string, object> cfg)
        {
            // Interlocked.Exchange returns the old value; if it was already 1, another watcher is
            // running and this call does nothing.
            if (Interlocked.Exchange(ref _waechter, 1) == 1) return;
            var th = new Thread(() =>
            {
                try
                {
                    try
                    {
                        DateTime ende = DateTime.Now.AddMinutes(3);
                        // Polls once per second for up to 3 minutes, stopping early as soon as the
                        // chat leaves code-waiting mode.
                        while (DateTime.Now < ende && _warte == "code")
                        {
                            Thread.Sleep(1000);
                            string clip = "";
                            try { if (Clipboard.ContainsText()) clip = Clipboard.GetText(); } catch { }
                            var gc = GoogleCode.Match(clip ?? "");
                            if (!gc.Success) continue;
                            string code = gc.Groups[1].Value + gc.Groups[2].Value + gc.Groups[3].Value + gc.Groups[4].Value;
                            // The clipboard is cleared before connecting, so the same code is not
                            // read again on the next poll.
                            try { Clipboard.Clear(); } catch { }
                            string antwort = Verbinden(v, _adresse, code, cfg);
                            // The reply goes out through MobileServer.Notify because no chat
                            // message is waiting for it. After a failed login the loop keeps
                            // watching for a new code.
                            try { MobileServer.Notify(v, "Mails", antwort, "info"); } catch { }
                            if (_warte != "code") break;
                        }
                    }
                    catch { }
                }
                finally { Interlocked.Exchange(ref _waechter, 0); }
            });
            // Clipboard calls need a single-threaded apartment thread. IsBackground keeps this
            // thread from holding the process open.
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        // Ersetzt ein im Chat eingegebenes Passwort in den frischen Chat-Dateien –
        // sofort und nach 20 Sekunden noch einmal.
        static void AusChatsEntfernen(string v, string geheim)
        {
            // Secrets shorter than 6 characters are never replaced.
            if (string.IsNullOrEmpty(geheim) || geheim.Length < 6) return;
            WaitCallback w = _ =>
            {
                try
                {
                    // Scans every file under Chats, including subfolders, that was written within
                    // the last 15 minutes, and replaces each ordinal occurrence of the secret with
                    // a placeholder. The file is rewritten as UTF-8 without a BOM. Errors per file
                    // are ignored.
                    string dir = Path.Combine(Path.Combine(v, "02_Spirit_Brain_Memory"), "Chats");
                    if (!Directory.Exists(dir)) return;
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            if ((DateTime.Now - File.GetLastWriteTime(f)).TotalMinutes > 15) continue;
                            string inhalt = File.ReadAllText(f, Encoding.UTF8);
                            if (inhalt.IndexOf(geheim, StringComparison.Ordinal) < 0) continue;
                            File.WriteAllText(f, inhalt.Replace(geheim, "[Passwort geschützt]"), new UTF8Encoding(false));
                        }
                        catch { }
                    }
                }
                catch { }
            };
            // Runs once right away and again after 20 seconds, so a chat file written after the
            // first pass is also cleaned.
            ThreadPool.QueueUserWorkItem(w);
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(20000); w(null); });
        }

        // ---------------- einfacher IMAP-Client über SSL ------------
        sealed class Imap : IDisposable
        {
            /// <summary>
            /// _n numbers the command tags, and _buf holds received bytes, with _pos.._len as the
            /// unread window.
            /// </summary>
            TcpClient _tcp; Stream _s; int _n;
            byte[] _buf = new byte[65536]; int _pos, _len;

            public Imap(string host, int port)
            {
                // Timeout statt unbegrenztem Warten: ein totes Postfach darf den Ablauf nicht blockieren
                _tcp = new TcpClient();
                // Send and receive time out after 30 s and 45 s, and the connect below gives up
                // after 15 s, closing the socket and throwing.
                _tcp.ReceiveTimeout = 45000; _tcp.SendTimeout = 30000;
                var ar = _tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(15000)) { try { _tcp.Close(); } catch { } throw new IOException("Server antwortet nicht: " + host); }
                _tcp.EndConnect(ar);
                var ssl = new SslStream(_tcp.GetStream(), false);
                // TLS starts right after the TCP connect (implicit TLS, as on port 993); the
                // server's greeting line is then read and discarded.
                ssl.AuthenticateAsClient(host);
                _s = ssl;
                Zeile(); // Begrüßung
            }

            int Byte()
            {
                // Refills the whole buffer when it is empty; a read of 0 bytes means the server
                // closed the connection and raises an IOException.
                if (_pos >= _len) { _len = _s.Read(_buf, 0, _buf.Length); _pos = 0; if (_len <= 0) throw new IOException("Verbindung beendet"); }
                return _buf[_pos++];
            }

            string Zeile()
            {
                // gepuffert: Byte-weises Lesen direkt vom Stream wäre zu langsam
                var ms = new MemoryStream();
                // Reads up to LF and drops CR bytes. A line is cut off after 4,000,000 bytes, and
                // the rest is returned as the next line.
                while (true) { int b = Byte(); if (b == 10) break; if (b != 13) ms.WriteByte((byte)b); if (ms.Length > 4000000) break; }
                return Latin.GetString(ms.ToArray());
            }

            byte[] Bytes(int n)
            {
                byte[] r = new byte[n];
                // Reads exactly n bytes through the same buffer, used for the raw data behind a
                // {n} literal marker.
                for (int i = 0; i < n; i++) r[i] = (byte)Byte();
                return r;
            }

            void Senden(string s)
            {
                // Commands are written as Latin-1 bytes, which is why non-ASCII search text is
                // sent separately as UTF-8 literals.
                byte[] d = Latin.GetBytes(s);
                _s.Write(d, 0, d.Length);
                _s.Flush();
            }

            // Ein Befehl; literale = zusätzliche Bytes hinter `{n}`-Markern (UTF-8-Suchtexte)
            public Antwort Befehl(string befehl, params byte[][] literale)
            {
                // Tags run S001, S002, …; past 999 they get more digits.
                string tag = "S" + (++_n).ToString("000");
                if (literale == null || literale.Length == 0)
                    Senden(tag + " " + befehl + "\r\n");
                else
                {
                    // Each "{}" in the command is filled by a synchronizing literal. The text
                    // before it is sent, followed by "{n}\r\n"; a "+" continuation from the server
                    // is awaited; then the raw bytes and the next piece are sent. "UID SEARCH
                    // CHARSET UTF-8 FROM {} TEXT {}" with two literals is sent in three pieces.
                    // The count of markers is expected to match the count of literals.
                    string[] stueck = befehl.Split(new[] { "{}" }, StringSplitOptions.None);
                    Senden(tag + " " + stueck[0]);
                    for (int i = 0; i < literale.Length; i++)
                    {
                        Senden("{" + literale[i].Length + "}\r\n");
                        string cont = Zeile();
                        // A server reply that is not a continuation aborts the command with an
                        // IOException.
                        if (!cont.StartsWith("+")) throw new IOException("Server lehnt Suche ab");
                        _s.Write(literale[i], 0, literale[i].Length);
                        Senden(i + 1 < stueck.Length ? stueck[i + 1] : "");
                    }
                    Senden("\r\n");
                }
                var erg = new Antwort();
                while (true)
                {
                    string z = Zeile();
                    var rohe = new List<byte[]>();
                    var ganz = new System.Text.StringBuilder(z);
                    // A line ending in {n} announces n raw bytes. These are read, and the line
                    // that follows is appended after a " \x01 " separator; this repeats while
                    // lines keep announcing literals. For "* 3 FETCH (UID 17 BODY[]<0> {512}"
                    // followed by ")", one entry holds the joined text and the 512 bytes.
                    var lm = Regex.Match(z, @"\{(\d+)\}$");
                    while (lm.Success)
                    {
                        rohe.Add(Bytes(int.Parse(lm.Groups[1].Value)));
                        string z2 = Zeile(); ganz.Append(" \x01 ").Append(z2);
                        lm = Regex.Match(z2, @"\{(\d+)\}$");
                    }
                    string whole = ganz.ToString();
                    // The line with this command's tag ends the response. Its first word (OK, NO
                    // or BAD) becomes Status, and the rest becomes Text.
                    if (whole.StartsWith(tag + " "))
                    {
                        string st = whole.Substring(tag.Length + 1);
                        erg.Status = st.Split(' ')[0].ToUpperInvariant(); erg.Text = st;
                        return erg;
                    }
                    // Untagged lines and their literals are stored at the same index, which Holen
                    // relies on.
                    erg.Zeilen.Add(whole); erg.Literale.Add(rohe);
                }
            }

            public void Dispose()
            {
                // LOGOUT goes out with the fixed tag Z999 and its reply is not read. Each step
                // swallows its own error, so disposing continues even on a dead connection.
                try { Senden("Z999 LOGOUT\r\n"); } catch { }
                try { _s.Close(); } catch { }
                try { _tcp.Close(); } catch { }
            }
        }

        /// <summary>
        /// Zeilen and Literale are parallel lists with one entry per untagged response. Status is
        /// the uppercased first word of the tagged line, and Text is that line without the tag.
        /// </summary>
        sealed class Antwort
        {
            public List<string> Zeilen = new List<string>();
            public List<List<byte[]>> Literale = new List<List<byte[]>>();
            public string Status = ""; public string Text = "";
        }
    }
}
