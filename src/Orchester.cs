/*
 * Lets local and cloud AIs and a human trade messages through a shared folder of JSON files, and
 * opens only allowed URLs and configured programs. Execute dispatches each tool name to a handler;
 * each handler returns a result dictionary with "ok" and a "tier" label. PostMessage writes one
 * file per message, and ProcessBoardOnce reads them in time order. ProcessBoardOnce keeps its
 * progress in brett_status.json, routes each new message to the local AI, the cloud request path
 * or Telegram, or runs its tool, and posts the reply back to the board. EnsureConfig fills in
 * missing settings and runs before each handler except the local-AI shortcut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// <summary>
    /// Teil II: der Orchester-Dreisatz.
    /// - Cloud-KI (Teil II.1): Anfragen gehen nur maskiert (als Platzhalter-Text)
    ///   an den Cloud-Anbieter, begrenzt durch ein Tageslimit.
    /// - Gespraechsbrett (Teil II.2): gemeinsames Postfach auf dem Drive; lokale KI
    ///   und Cloud-KIs kommunizieren dort reihum, Werkzeuge gehen auf den
    ///   Auftragsweg, eine Schleifenbremse stoppt zu lange KI-Runden.
    /// - Oeffnen von Programmen/URLs (Teil II.3): Programme ausschliesslich aus der
    ///   Nutzerkonfiguration, URLs nur oeffentliche http/https-Ziele.
    /// </summary>
    public static class Orchester
    {
        /// <summary>
        /// Valid values for "von" and "an" on the board. "alle" addresses everyone: ReadBoard
        /// returns such messages for any recipient filter, and "mensch" messages are left out of
        /// the loop counter in ProcessBoardOnce.
        /// </summary>
        public static readonly string[] Teilnehmer = {"lokal", "spirit", "claude", "gemini", "chatgpt", "mensch", "alle"};

        /// <summary>
        /// Held only by ProcessBoardOnce, so that at most one board pass runs at a time in this
        /// process.
        /// </summary>
        private static readonly object _brettLock = new object();

        /// <summary>
        /// Dry-run mode holds only when the variable is exactly "1". In that mode no program or URL
        /// is launched and no Telegram message is sent, but audit entries and results are still
        /// written.
        /// </summary>
        private static bool DryRun()
        {
            return Environment.GetEnvironmentVariable("SPIRIT_DRY_RUN") == "1";
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so callers can test
        /// Length instead of checking for null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return d[key].ToString();
        }

        /// <summary>
        /// Exact, case-sensitive match, so callers lowercase names first.
        /// </summary>
        private static bool IstTeilnehmer(string n)
        {
            return Array.IndexOf(Teilnehmer, n) >= 0;
        }

        // ---- Konfiguration -------------------------------------------------

        public static void EnsureConfig(string vaultDir, Dictionary<string, object> cfg)
        {
            // Set whenever a default is added, so the config is saved only when something actually
            // changed.
            bool ge = false;
            // A missing list, or a value that is not an object, is replaced by two entries with
            // empty argument lists.
            if (!cfg.ContainsKey("erlaubte_programme") || !(cfg["erlaubte_programme"] is Dictionary<string, object>))
            {
                var prog = new Dictionary<string, object>();
                prog["rechner"] = new Dictionary<string, object>{{"pfad", "calc.exe"}, {"argumente", new ArrayList()}};
                prog["editor"] = new Dictionary<string, object>{{"pfad", "notepad.exe"}, {"argumente", new ArrayList()}};
                cfg["erlaubte_programme"] = prog;
                ge = true;
            }
            // A "cloud_ai" value that is not an object yields null here and is replaced by a fresh
            // dictionary; the write-back below stores it.
            var ki = cfg.ContainsKey("cloud_ai") ? cfg["cloud_ai"] as Dictionary<string, object> : null;
            if (ki == null) { ki = new Dictionary<string, object>(); ge = true; }
            if (!ki.ContainsKey("anbieter")) { ki["anbieter"] = "openrouter"; ge = true; }
            if (!ki.ContainsKey("api_basis")) { ki["api_basis"] = "https://openrouter.ai/api/v1"; ge = true; }
            if (!ki.ContainsKey("api_key")) { ki["api_key"] = ""; ge = true; }
            if (!ki.ContainsKey("tageslimit")) { ki["tageslimit"] = 50; ge = true; }
            if (!ki.ContainsKey("modelle") || !(ki["modelle"] is Dictionary<string, object>))
            {
                ki["modelle"] = new Dictionary<string, object>{
                    {"standard", "openrouter/auto"}, {"claude", "anthropic/claude-opus-5.5"},
                    {"gemini", "google/gemini-3.8-flash"}, {"chatgpt", "openai/gpt-6.1-sol"}};
                ge = true;
            }
            cfg["cloud_ai"] = ki;
            if (!cfg.ContainsKey("dirigent")) { cfg["dirigent"] = "lokal"; ge = true; }
            if (!cfg.ContainsKey("brett_max_runden")) { cfg["brett_max_runden"] = 10; ge = true; }
            if (!cfg.ContainsKey("open_url_stufe")) { cfg["open_url_stufe"] = "GRUEN"; ge = true; }
            // Saved once after all defaults are in, so one call writes the file at most once.
            if (ge) CoreGuard.SaveConfig(vaultDir, cfg);
        }

        // ---- Oeffnen von Programmen / URLs (Teil II.3) ----------------------

        public static string PruefeUrl(string url)
        {
            Uri uri;
            // Returns null when the URL is allowed, otherwise a German reason string. Leading and
            // trailing whitespace is trimmed, and only absolute URIs are accepted.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri)) return "URL nicht lesbar";
            if (uri.Scheme != "http" && uri.Scheme != "https") return "Nur http/https erlaubt";
            // Brackets are removed so that an IPv6 literal host can be read by IPAddress.TryParse
            // below.
            string host = (uri.Host ?? "").ToLowerInvariant().Trim('[', ']');
            if (host.Length == 0) return "Kein Host in der URL";
            // Host names are judged by their text only; range checks apply only when the host is a
            // literal IP address.
            if (host == "localhost" || host.EndsWith(".local") || host.EndsWith(".localhost") || host.EndsWith(".internal") || host.EndsWith(".lan"))
                return "Lokale Adressen sind gesperrt";
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                if (IPAddress.IsLoopback(ip)) return "Private/lokale IP-Adressen sind gesperrt";
                if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                byte[] b = ip.GetAddressBytes();
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (b[0] == 10 || b[0] == 127 || b[0] == 0 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                        (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || b[0] >= 224)
                        return "Private/lokale IP-Adressen sind gesperrt";
                }
                else if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || (b[0] & 0xfe) == 0xfc)
                {
                    return "Private/lokale IP-Adressen sind gesperrt";
                }
            }
            return null; // erlaubt
        }

        private static Dictionary<string, object> OpenUrl(Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            var result = new Dictionary<string, object>();
            string target = Str(args, "url").Trim();
            if (Regex.IsMatch(target, @"^[A-Za-z0-9.-]+\.[A-Za-z]{2,}(/\S*)?$")) target = "https://" + target;
            string bad = PruefeUrl(target);
            if (bad != null)
            {
                // Blocked targets are logged cut to 120 characters and opened ones to 200, so that
                // long URLs stay short in the audit log.
                CoreGuard.AuditLog(vaultDir, "BLOCKIERT", "spirit_open_url", (target.Length > 120 ? target.Substring(0, 120) : target) + " (" + bad + ")");
                result["ok"] = false; result["tier"] = "BLOCKIERT"; result["error"] = bad; return result;
            }
            // The URL is handed to the shell, which opens it with the default handler for the
            // scheme.
            if (!DryRun()) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // The tier reported and logged comes from config, with "GRUEN" when the setting is
            // empty.
            string stufe = Str(cfg, "open_url_stufe"); if (stufe.Length == 0) stufe = "GRUEN";
            CoreGuard.AuditLog(vaultDir, stufe, "spirit_open_url", target.Length > 200 ? target.Substring(0, 200) : target);
            result["ok"] = true; result["tier"] = stufe; result["opened"] = target; result["simuliert"] = DryRun();
            return result;
        }

        private static Dictionary<string, object> Programme(Dictionary<string, object> cfg)
        {
            var s = new Dictionary<string, object>();
            var p = cfg.ContainsKey("erlaubte_programme") ? cfg["erlaubte_programme"] as Dictionary<string, object> : null;
            // Keys are lowercased so that StartProgram's lowercased lookup matches any casing in
            // the config.
            if (p != null) foreach (var kv in p) s[kv.Key.ToLowerInvariant()] = kv.Value;
            return s;
        }

        private static List<string> ProgrammNamen(Dictionary<string, object> cfg)
        {
            // Sorted so that listings and error replies show the names in a stable order.
            var namen = new List<string>(Programme(cfg).Keys);
            namen.Sort();
            return namen;
        }

        private static Dictionary<string, object> StartProgram(Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            var result = new Dictionary<string, object>();
            string name = Str(args, "name").Trim().ToLowerInvariant();
            var progs = Programme(cfg);
            // A request is refused unless its name is in the list, its entry is an object and the
            // entry has a non-empty "pfad". The refusal also returns the allowed names.
            if (!progs.ContainsKey(name) || !(progs[name] is Dictionary<string, object>) || Str(progs[name] as Dictionary<string, object>, "pfad").Length == 0)
            {
                CoreGuard.AuditLog(vaultDir, "ROT_ABGELEHNT", "spirit_start_program", "'" + name + "' nicht in erlaubte_programme");
                result["ok"] = false; result["tier"] = "ROT"; result["executed"] = false;
                result["error"] = "'" + name + "' steht nicht in deiner Programmliste. Nur der Nutzer selbst kann Programme in 'erlaubte_programme' (spirit_engine_config.json) eintragen.";
                result["erlaubt"] = ProgrammNamen(cfg);
                return result;
            }
            var eintrag = (Dictionary<string, object>)progs[name];
            var arg = new StringBuilder();
            var args0 = eintrag.ContainsKey("argumente") ? eintrag["argumente"] as IEnumerable : null;
            // A string is excluded here because it is IEnumerable and would otherwise be split
            // into characters.
            if (args0 != null && !(args0 is string))
            {
                foreach (object a in args0)
                {
                    if (a == null) continue;
                    if (arg.Length > 0) arg.Append(' ');
                    // Each argument is wrapped in quotes with inner quotes removed, so it stays
                    // one argument. For example, ["a b", "x\"y"] becomes "a b" "xy".
                    arg.Append('"').Append(a.ToString().Replace("\"", "")).Append('"');
                }
            }
            object pid = null;
            if (!DryRun())
            {
                // pid stays null in dry-run mode, or when Process.Start returns no process object.
                var proc = Process.Start(new ProcessStartInfo(Str(eintrag, "pfad"), arg.ToString()) { UseShellExecute = true });
                if (proc != null) pid = proc.Id;
            }
            CoreGuard.AuditLog(vaultDir, "GELB", "spirit_start_program", name + " -> " + Str(eintrag, "pfad"));
            result["ok"] = true; result["tier"] = "GELB"; result["gestartet"] = name; result["pid"] = pid; result["simuliert"] = DryRun();
            return result;
        }

        // ---- Cloud-KI (Teil II.1) ------------------------------------------

        internal static int CloudZaehler(string vaultDir, bool erhoehen)
        {
            // The file holds only the current day's count. Each increment rewrites it with just
            // today's key, so earlier days drop out.
            string datei = Path.Combine(vaultDir, "02_Spirit_Brain_Memory", "cloud_nutzung.json");
            string heute = DateTime.Now.ToString("yyyy-MM-dd");
            var ser = new JavaScriptSerializer();
            int n = 0;
            try
            {
                var alt = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(datei, Encoding.UTF8));
                // A missing or unreadable file, or a file without today's date, counts as 0.
                if (alt != null && alt.ContainsKey(heute)) n = Convert.ToInt32(alt[heute]);
            }
            catch { }
            // Returns the count after the increment, or the current count when erhoehen is false.
            if (erhoehen)
            {
                n++;
                File.WriteAllText(datei, ser.Serialize(new Dictionary<string, object>{{heute, n}}), CoreGuard.Utf8NoBom);
            }
            return n;
        }

        public static Dictionary<string, object> AskCloud(Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            // A non-null answer from BrainRouter replaces this whole path, including the limit
            // check and the counting.
            var prefilled = BrainRouter.AskCloudCompat(args, vaultDir, cfg);
            if (prefilled != null) return prefilled;

            var result = new Dictionary<string, object>();
            result["tier"] = "GELB";
            var ki = cfg.ContainsKey("cloud_ai") ? cfg["cloud_ai"] as Dictionary<string, object> : null;
            string apiKey = Str(ki, "api_key").Trim();
            string prompt = Str(args, "prompt"); if (prompt.Length == 0) prompt = Str(args, "query");
            string ziel = Str(args, "ziel").ToLowerInvariant();
            // Any other target, including an empty one, uses the "standard" model.
            if (ziel != "claude" && ziel != "gemini" && ziel != "chatgpt") ziel = "standard";
            if (prompt.Trim().Length == 0) { result["ok"] = false; result["error"] = "Kein Prompt angegeben."; return result; }
            if (apiKey.Length == 0) { result["ok"] = false; result["error"] = "Kein Cloud-API-Schluessel hinterlegt (cloud_ai.api_key in spirit_engine_config.json)."; return result; }
            // ki is non-null here, since a null ki gives an empty key and returns above. A missing
            // or non-numeric limit keeps 50.
            int limit = 50; try { limit = Convert.ToInt32(ki["tageslimit"]); } catch { }
            // The request is refused once today's count reaches the limit. With limit 50, a count
            // of 50 blocks the request and 49 lets it through.
            if (CloudZaehler(vaultDir, false) >= limit) { result["ok"] = false; result["error"] = "Tageslimit von " + limit + " Cloud-Anfragen erreicht."; return result; }

            int maskiert;
            // Only the masked text leaves the machine. The system prompt asks the model to keep
            // placeholders unchanged so that UnmaskText can restore them in the answer.
            string geschickt = CoreGuard.MaskSensitiveText(prompt, vaultDir, out maskiert);
            var modelle = ki.ContainsKey("modelle") ? ki["modelle"] as Dictionary<string, object> : null;
            // Model lookup falls back in order: the target's entry, then "standard", then
            // "openrouter/auto".
            string modell = Str(modelle, ziel); if (modell.Length == 0) modell = Str(modelle, "standard"); if (modell.Length == 0) modell = "openrouter/auto";
            string basis = Str(ki, "api_basis").TrimEnd('/'); if (basis.Length == 0) basis = "https://openrouter.ai/api/v1";

            var ser = new JavaScriptSerializer();
            // 16777216 is 16 × 1024 × 1024. This raises the serializer's length limit so that
            // large prompts and answers can be handled.
            ser.MaxJsonLength = 16777216;
            var body = new Dictionary<string, object>();
            body["model"] = modell;
            body["messages"] = new object[] {
                new Dictionary<string, object>{{"role", "system"}, {"content", "Du arbeitest im Team mit anderen KIs ueber die lokale Spirit Core Engine. Platzhalter wie [SPIRIT_IBAN_1] niemals veraendern. Antworte knapp."}},
                new Dictionary<string, object>{{"role", "user"}, {"content", geschickt}}};
            // The counter goes up before the request is sent, so failed or unreadable calls also
            // count toward the daily limit.
            CloudZaehler(vaultDir, true);
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(basis + "/chat/completions");
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 90000;
                req.Headers["Authorization"] = "Bearer " + apiKey;
                req.Headers["X-Title"] = "Spirit Core Engine";
                byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(body));
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                string antwort;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    antwort = sr.ReadToEnd();
                var j = ser.Deserialize<Dictionary<string, object>>(antwort);
                // The answer is read as choices[0].message.content. Any missing part throws and is
                // reported by the general catch as an unreadable reply.
                var choices = j["choices"] as ArrayList;
                var msg = (choices[0] as Dictionary<string, object>)["message"] as Dictionary<string, object>;
                string text = msg["content"].ToString().Trim();
                CoreGuard.AuditLog(vaultDir, "GELB", "spirit_ask_cloud_ai", ziel + " via " + modell + " (getarnt)");
                // "getarnt" is true only if masking changed the prompt.
                result["ok"] = true; result["ziel"] = ziel; result["modell"] = modell; result["getarnt"] = (geschickt != prompt);
                result["answer"] = CoreGuard.UnmaskText(text, vaultDir);
            }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                result["ok"] = false; result["modell"] = modell;
                // An HTTP error status gives its numeric code; network failures without a response
                // give the exception message.
                result["error"] = resp != null ? "Cloud-KI antwortet mit HTTP " + (int)resp.StatusCode : "Cloud-KI nicht erreichbar: " + e.Message;
            }
            catch (Exception e)
            {
                result["ok"] = false; result["modell"] = modell; result["error"] = "Cloud-Antwort unlesbar: " + e.Message;
            }
            return result;
        }

        // ---- Gespraechsbrett (Teil II.2) ------------------------------------

        public static string BrettDir(Dictionary<string, object> cfg)
        {
            // The board folder lives under drive_handoff_dir and is created on each call. An empty
            // setting gives a path relative to the working directory.
            string d = Path.Combine(Str(cfg, "drive_handoff_dir"), "03_Gespraechsbrett");
            Directory.CreateDirectory(d);
            return d;
        }

        private static List<Dictionary<string, object>> Nachrichten(Dictionary<string, object> cfg)
        {
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 16777216;
            var liste = new List<Dictionary<string, object>>();
            foreach (string f in Directory.GetFiles(BrettDir(cfg), "msg_*.json"))
            {
                try
                {
                    var m = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                    if (m != null && Str(m, "id").Length > 0) liste.Add(m);
                }
                catch { }
            }
            // Sorts by timestamp, then by id. Timestamps use fixed-width
            // "yyyy-MM-ddTHH:mm:ss.ffffff", so ordinal order is time order, and the id breaks ties
            // between equal timestamps.
            liste.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
            {
                int c = string.CompareOrdinal(Str(a, "zeit"), Str(b, "zeit"));
                return c != 0 ? c : string.CompareOrdinal(Str(a, "id"), Str(b, "id"));
            });
            return liste;
        }

        public static Dictionary<string, object> PostMessage(Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            var result = new Dictionary<string, object>();
            result["tier"] = "GRUEN";
            string von = Str(args, "von").Trim().ToLowerInvariant();
            string an = Str(args, "an").Trim().ToLowerInvariant();
            string text = Str(args, "text").Trim();
            // Characters outside letters, digits, "_" and "-" become "_". For example, "Plan A!"
            // becomes "Plan_A_", which keeps thread names safe to compare and store.
            string thread = System.Text.RegularExpressions.Regex.Replace(Str(args, "thread"), "[^A-Za-z0-9_-]", "_");
            if (thread.Length == 0) thread = "allgemein";
            if (thread.Length > 60) thread = thread.Substring(0, 60);
            object werkzeug = args.ContainsKey("werkzeug") ? args["werkzeug"] : null;

            // Sender and recipient must both be listed participants after lowercasing; otherwise
            // nothing is written.
            if (!IstTeilnehmer(von) || !IstTeilnehmer(an)) { result["ok"] = false; result["error"] = "von/an muss einer dieser Teilnehmer sein: " + string.Join(", ", Teilnehmer); return result; }
            if (text.Length == 0 && werkzeug == null) { result["ok"] = false; result["error"] = "Nachricht braucht 'text' oder 'werkzeug'."; return result; }
            if (werkzeug != null && !(werkzeug is Dictionary<string, object>)) { result["ok"] = false; result["error"] = "'werkzeug' muss ein Objekt {tool, arguments} sein."; return result; }

            var now = DateTime.Now;
            // The id joins the time to the second with a random token, so two messages in the same
            // second still get different file names.
            string id = "msg_" + now.ToString("yyyyMMdd_HHmmss") + "_" + CoreGuard.GenerateSecureToken(3);
            var msg = new Dictionary<string, object>();
            msg["id"] = id; msg["thread"] = thread; msg["von"] = von; msg["an"] = an;
            msg["antwort_auf"] = args.ContainsKey("antwort_auf") ? args["antwort_auf"] : null;
            msg["text"] = text.Length > 20000 ? text.Substring(0, 20000) : text;
            msg["werkzeug"] = werkzeug;
            // Microsecond time is the primary sort key in Nachrichten.
            msg["zeit"] = now.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 16777216;
            string dir = BrettDir(cfg);
            string tmp = Path.Combine(dir, id + ".json.tmp");
            // The message is written under a ".tmp" name and then renamed. Readers scanning for
            // "msg_*.json" therefore see only complete files.
            File.WriteAllText(tmp, ser.Serialize(msg), CoreGuard.Utf8NoBom);
            File.Move(tmp, Path.Combine(dir, id + ".json"));
            result["ok"] = true; result["id"] = id; result["thread"] = thread;
            return result;
        }

        private static Dictionary<string, object> ReadBoard(Dictionary<string, object> args, Dictionary<string, object> cfg)
        {
            string thread = Str(args, "thread").Trim();
            string an = Str(args, "an").Trim().ToLowerInvariant();
            int limit = 20;
            // A limit outside 1..100 is clamped; a value that cannot be converted leaves the
            // default of 20.
            try { if (args.ContainsKey("limit")) limit = Math.Max(1, Math.Min(100, Convert.ToInt32(args["limit"]))); } catch { }
            var liste = Nachrichten(cfg);
            liste = liste.FindAll(delegate(Dictionary<string, object> m)
            {
                // An empty filter matches everything. Messages to "alle" match any recipient
                // filter.
                return (thread.Length == 0 || Str(m, "thread") == thread) && (an.Length == 0 || Str(m, "an") == an || Str(m, "an") == "alle");
            });
            // Keeps the newest entries, since the list is sorted oldest first. With 30 matches and
            // limit 20, indices 10..29 are returned.
            if (liste.Count > limit) liste = liste.GetRange(liste.Count - limit, limit);
            var result = new Dictionary<string, object>();
            result["ok"] = true; result["tier"] = "GRUEN"; result["anzahl"] = liste.Count; result["nachrichten"] = liste.ToArray();
            return result;
        }

        private static Dictionary<string, object> LadeStatus(string vaultDir)
        {
            Dictionary<string, object> st = null;
            try { st = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(vaultDir, "02_Spirit_Brain_Memory", "brett_status.json"), Encoding.UTF8)); }
            catch { }
            if (st == null) st = new Dictionary<string, object>();
            var erledigt = new List<string>(); var gebremst = new List<string>();
            var reset = new Dictionary<string, object>();
            // Normalizes the loaded lists and map into List<string> and a dictionary, so callers
            // can cast them directly. A missing or unreadable file gives empty ones.
            if (st.ContainsKey("erledigt") && st["erledigt"] is IEnumerable) foreach (object o in (IEnumerable)st["erledigt"]) erledigt.Add(o.ToString());
            if (st.ContainsKey("gebremst") && st["gebremst"] is IEnumerable) foreach (object o in (IEnumerable)st["gebremst"]) gebremst.Add(o.ToString());
            if (st.ContainsKey("reset") && st["reset"] is Dictionary<string, object>) reset = (Dictionary<string, object>)st["reset"];
            st["erledigt"] = erledigt; st["gebremst"] = gebremst; st["reset"] = reset;
            return st;
        }

        private static void SpeichereStatus(string vaultDir, Dictionary<string, object> st)
        {
            var erledigt = (List<string>)st["erledigt"];
            string datei = Path.Combine(vaultDir, "02_Spirit_Brain_Memory", "brett_status.json");
            string tmp = datei + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(st), CoreGuard.Utf8NoBom);
            // The old file is deleted first because File.Move throws when the target exists; the
            // new content is already complete in the .tmp file.
            if (File.Exists(datei)) File.Delete(datei);
            File.Move(tmp, datei);
        }

        public static List<string> GebremsteThreads(string vaultDir)
        {
            // Threads currently stopped by the loop brake in ProcessBoardOnce.
            return (List<string>)LadeStatus(vaultDir)["gebremst"];
        }

        private static void Antwort(string vaultDir, Dictionary<string, object> cfg, string von, string an, string thread, string auf, string text)
        {
            var a = new Dictionary<string, object>();
            a["von"] = von; a["an"] = an; a["thread"] = thread; a["antwort_auf"] = auf;
            a["text"] = text.Length > 15000 ? text.Substring(0, 15000) : text;
            // Replies go through PostMessage and its result is discarded. If von or an is not a
            // participant, the reply is dropped without notice.
            PostMessage(a, vaultDir, cfg);
        }

        public static bool TelegramAnMensch(Dictionary<string, object> cfg, string text)
        {
            string token = Str(cfg, "tg_bot_token"), owner = Str(cfg, "tg_owner_id");
            // Returns false without sending when the token or owner id is missing, or in dry-run
            // mode.
            if (token.Length == 0 || owner.Length == 0 || DryRun()) return false;
            try
            {
                // Text is cut to 3500 characters and URL-encoded for the Telegram Bot API
                // sendMessage form post.
                string d = "chat_id=" + Uri.EscapeDataString(owner) + "&text=" + Uri.EscapeDataString(text.Length > 3500 ? text.Substring(0, 3500) : text);
                var req = (HttpWebRequest)WebRequest.Create("https://api.telegram.org/bot" + token + "/sendMessage");
                req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded"; req.Timeout = 10000;
                byte[] data = Encoding.UTF8.GetBytes(d);
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (req.GetResponse()) { }
                return true;
            }
            catch { return false; }
        }

        public static int ProcessBoardOnce(string vaultDir, Dictionary<string, object> cfg)
        {
            // Does not wait: if another pass holds the lock, this call returns 0 at once.
            if (!Monitor.TryEnter(_brettLock)) return 0; // Durchgang schon im Gang
            try
            {
                // While the pause flag file exists, no messages are processed or marked as done.
                if (File.Exists(Path.Combine(vaultDir, "02_Spirit_Brain_Memory", "SPIRIT_PAUSE.flag"))) return 0;
                EnsureConfig(vaultDir, cfg);
                var st = LadeStatus(vaultDir);
                var erledigt = (List<string>)st["erledigt"];
                var gebremst = (List<string>)st["gebremst"];
                var reset = (Dictionary<string, object>)st["reset"];
                // seen is filled before pruning. Ids removed below were not on the board, so they
                // cannot occur in this pass anyway.
                var seen = new HashSet<string>(erledigt);
                var journal = Nachrichten(cfg);
                // Eine Id bleibt erledigt, solange ihre Nachricht auf dem Brett liegt; vergessen wird nur, was dort fehlt.
                var aufBrett = new HashSet<string>();
                foreach (var nachricht in journal) aufBrett.Add(Str(nachricht, "id"));
                // Ids whose files are gone are dropped, so the status file does not grow with
                // deleted messages.
                erledigt.RemoveAll(delegate(string x) { return !aufBrett.Contains(x); });
                int maxRunden = 10; try { maxRunden = Convert.ToInt32(cfg["brett_max_runden"]); } catch { }
                var ki = cfg["cloud_ai"] as Dictionary<string, object>;
                bool cloudOk = Str(ki, "api_key").Trim().Length > 0;
                string dirigent = Str(cfg, "dirigent"); if (dirigent.Length == 0) dirigent = "lokal";
                var ser = new JavaScriptSerializer();
                int verarbeitet = 0;
                for (int i = 0; i < journal.Count; i++)
                {
                    var m = journal[i];
                    string id = Str(m, "id");
                    if (seen.Contains(id)) continue;
                    // Each message is marked done and saved before it is handled, so a failure
                    // during handling does not handle it again on the next pass. Braked messages
                    // count in the returned total too.
                    erledigt.Add(id); seen.Add(id); SpeichereStatus(vaultDir, st); verarbeitet++;
                    string thread = Str(m, "thread"); if (thread.Length == 0) thread = "allgemein";
                    string von = Str(m, "von"), an = Str(m, "an");
                    int zaehler = 0;
                    // Counts messages in this thread, up to and including this one, that did not
                    // come from "mensch". Replies posted during this pass are not in journal and
                    // are only counted on a later pass.
                    for (int k = 0; k <= i; k++) if (Str(journal[k], "thread") == thread && Str(journal[k], "von") != "mensch") zaehler++;
                    // alt is the count at the thread's last human message. The brake uses rounds
                    // since then, not the total.
                    int alt = 0; try { if (reset.ContainsKey(thread)) alt = Convert.ToInt32(reset[thread]); } catch { }
                    if (von == "mensch")
                    {
                        // A human message records the current count and lifts the brake, then is
                        // routed like any other message.
                        reset[thread] = zaehler; gebremst.Remove(thread); SpeichereStatus(vaultDir, st);
                    }
                    else if (zaehler - alt > maxRunden)
                    {
                        // Once braked, further KI messages in the thread are skipped without
                        // another notice. This includes the brake's own notice, which is a
                        // non-human message in that thread. Example: with maxRunden 10 and a reset
                        // at count 4, the brake triggers at count 15, since 15 − 4 = 11 > 10.
                        if (gebremst.Contains(thread)) continue;
                        gebremst.Add(thread); SpeichereStatus(vaultDir, st);
                        string notiz = "Schleifenbremse: Thread '" + thread + "' hat " + maxRunden + " KI-Runden erreicht. Spirit leitet nichts mehr weiter, bis du dich meldest.";
                        Antwort(vaultDir, cfg, "spirit", "mensch", thread, id, notiz);
                        TelegramAnMensch(cfg, "Spirit-Gespraechsbrett: " + notiz);
                        CoreGuard.AuditLog(vaultDir, "INFO", "brett_schleifenbremse", thread);
                        continue;
                    }
                    var werkzeug = m.ContainsKey("werkzeug") ? m["werkzeug"] as Dictionary<string, object> : null;
                    if (werkzeug != null && Str(werkzeug, "tool").Length > 0)
                    {
                        string wz = Str(werkzeug, "tool");
                        Dictionary<string, object> r;
                        // Posting and red-action requests cannot be triggered from the board; each
                        // is answered with an error result instead of being run.
                        if (wz == "spirit_post_message" || wz == "post_message" || wz == "spirit_request_red_action" || wz == "request_red")
                            r = new Dictionary<string, object>{{"ok", false}, {"error", "Werkzeug '" + wz + "' ist auf dem Brett nicht erlaubt."}};
                        else
                            r = CoreGuard.ExecuteTool(wz, werkzeug.ContainsKey("arguments") ? werkzeug["arguments"] as Dictionary<string, object> : null, vaultDir, cfg);
                        // The serialized tool result goes back to the sender, or to "alle" when
                        // the sender is not a valid participant.
                        Antwort(vaultDir, cfg, "spirit", IstTeilnehmer(von) ? von : "alle", thread, id, "Ergebnis von " + wz + ":\n" + ser.Serialize(r));
                    }
                    else
                    {
                        string text = Str(m, "text");
                        var verlauf = new StringBuilder();
                        var letzte = new List<string>();
                        for (int k = 0; k <= i; k++)
                            if (Str(journal[k], "thread") == thread)
                            {
                                string t = Str(journal[k], "text"); if (t.Length > 1500) t = t.Substring(0, 1500);
                                letzte.Add(Str(journal[k], "von") + " -> " + Str(journal[k], "an") + ": " + t);
                            }
                        // The prompt context is the last six lines of the thread up to this
                        // message, each text cut to 1500 characters.
                        for (int k = Math.Max(0, letzte.Count - 6); k < letzte.Count; k++) verlauf.Append(letzte[k]).Append('\n');
                        string frage = "Bisheriger Verlauf im Thread '" + thread + "':\n" + verlauf + "\nNeue Nachricht von " + von + ":\n" + text;
                        // Messages to "lokal", and to "spirit" when the conductor is "lokal", go
                        // to the local AI. The reply is signed as the recipient.
                        if (an == "lokal" || (an == "spirit" && dirigent == "lokal"))
                        {
                            string antwort = CoreGuard.QueryLocalAi(frage, vaultDir, cfg);
                            Antwort(vaultDir, cfg, an == "lokal" ? "lokal" : "spirit", von, thread, id, antwort ?? "");
                        }
                        else if ((an == "claude" || an == "gemini" || an == "chatgpt" || an == "spirit") && cloudOk)
                        {
                            var a = new Dictionary<string, object>();
                            // For "spirit", the conductor name becomes the target. AskCloud maps
                            // an unknown name to the "standard" model.
                            a["prompt"] = frage; a["ziel"] = an == "spirit" ? dirigent : an;
                            var r = AskCloud(a, vaultDir, cfg);
                            // Cloud failures are posted as "FEHLER:" replies so the sender sees
                            // them on the board.
                            Antwort(vaultDir, cfg, an, von, thread, id, Convert.ToBoolean(r["ok"]) ? Str(r, "answer") : "FEHLER: " + Str(r, "error"));
                        }
                        else if (an == "mensch")
                        {
                            // Messages to "mensch" go only to Telegram, with no board reply.
                            // Messages to "alle", and cloud targets without an API key, are marked
                            // done with no reply.
                            TelegramAnMensch(cfg, "Spirit-Gespraechsbrett [" + thread + "] " + von + ": " + (text.Length > 3000 ? text.Substring(0, 3000) : text));
                        }
                    }
                }
                return verarbeitet;
            }
            finally { Monitor.Exit(_brettLock); }
        }

        // ---- Aufrufer -------------------------------------------------------

        public static Dictionary<string, object> Execute(string toolName, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            // A null args becomes empty, so handlers can read keys without null checks.
            if (args == null) args = new Dictionary<string, object>();
            if (toolName == "spirit_ask_local_ai" || toolName == "ask_local" || toolName == "ask_local_ai")
            {
                string p = Str(args, "query"); if (p.Length == 0) p = Str(args, "prompt");
                // Local-AI requests are answered here without EnsureConfig, and always with ok
                // true, whatever QueryLocalAi returns.
                return new Dictionary<string, object>{{"ok", true}, {"tier", "GRUEN"}, {"answer", CoreGuard.QueryLocalAi(p, vaultDir, cfg)}};
            }
            bool ist = toolName == "spirit_open_url" || toolName == "open_url" || toolName == "spirit_list_programs" || toolName == "list_programs" || toolName == "spirit_start_program" || toolName == "start_program" || toolName == "spirit_ask_cloud_ai" || toolName == "ask_cloud" || toolName == "ask_cloud_ai" || toolName == "spirit_post_message" || toolName == "post_message" || toolName == "spirit_read_board" || toolName == "read_board";
            // Returns null for any tool name outside this set.
            if (!ist) return null;
            EnsureConfig(vaultDir, cfg);
            // Dispatch uses suffixes and "cloud", and its order matters. Anything that reaches the
            // final return must be a read_board name, because of the set check above.
            if (toolName.EndsWith("open_url")) return OpenUrl(args, vaultDir, cfg);
            if (toolName.EndsWith("list_programs")) return new Dictionary<string, object>{{"ok", true}, {"tier", "GRUEN"}, {"programme", ProgrammNamen(cfg)}, {"hinweis", "Nur diese Namen koennen gestartet werden. Liste: erlaubte_programme in spirit_engine_config.json."}};
            if (toolName.EndsWith("start_program")) return StartProgram(args, vaultDir, cfg);
            if (toolName.Contains("cloud")) return AskCloud(args, vaultDir, cfg);
            if (toolName.EndsWith("post_message")) return PostMessage(args, vaultDir, cfg);
            return ReadBoard(args, cfg);
        }
    }
}
