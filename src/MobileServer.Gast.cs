/*
 * Serves the owner-side HTTP routes for connecting this PC with friends' PCs, and keeps the state
 * that decides whether a friend may currently use this PC as a guest. FreundeBesitzerRoute sends
 * each /api/freunde request to a helper that reads or changes the friend list from FrListe, the
 * inbound-code map from FrIn and the per-friend chat logs; changes are made under _lock and saved
 * with CoreGuard.SaveConfig. Calls to a friend go through FrPost, using the base address and token
 * stored for that friend. A timer started by GastStart runs GastWache every minute, which creates
 * or deletes zocken_frei.flag based on friend permissions, setup files, the pause flag and whether
 * the owner is away. The Sunshine helpers decrypt credentials from gast.dat and pass a Moonlight
 * pairing PIN to the local Sunshine API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net;
using System.Diagnostics;

namespace ZenvaTra
{
    public static partial class MobileServer
    {
        // ── Freundes-Modus: PC↔PC ──
        static bool FreundeBesitzerRoute(Stream s, string method, string path, Dictionary<string, string> q, byte[] body)
        {
            // Returns false only for paths outside the prefix, so the caller can try other routes.
            // Every path under /api/freunde writes a response and returns true, including the 404
            // and 405 cases.
            if (!path.StartsWith("/api/freunde")) return false;
            // The body is parsed once before any branch runs, even for GET requests, and all POST
            // branches share the result.
            Dictionary<string, object> b = Body(body);
            if (path == "/api/freunde" && method == "GET")
            {
                var liste = new List<object>();
                foreach (object o in FrListe())
                {
                    Dictionary<string, object> f = o as Dictionary<string, object>;
                    if (f == null) continue;
                    List<object> ch = FrChatLaden(Str(f, "id"));
                    // The last chat entry counts as the newest one. An empty chat gives null here,
                    // and the summary then gets empty "zuletzt" and "vorschau" values.
                    Dictionary<string, object> last = ch.Count > 0 ? ch[ch.Count - 1] as Dictionary<string, object> : null;
                    // A missing group is reported as "freunde". The lending flags come from
                    // RkErlaubt and ZkErlaubt, so only stored booleans count.
                    liste.Add(new Dictionary<string, object> {
                        { "id", Str(f, "id") }, { "name", Str(f, "name") }, { "seit", Str(f, "seit") },
                        { "zuletzt", last != null ? Str(last, "t") : "" },
                        { "vorschau", last != null ? ChatStore.Short(Str(last, "text"), 60) : "" },
                        { "gruppe", Str(f, "gruppe").Length > 0 ? Str(f, "gruppe") : "freunde" },
                        { "rechenkraft", RkErlaubt(f) },
                        { "zocken", ZkErlaubt(f) }
                    });
                }
                // Includes GastBereit so the panel can show whether lending the computer can be
                // switched on at all.
                Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "freunde", liste }, { "ich", MeinName() }, { "freigabe", CommunityFreigabe() }, { "gast_bereit", GastBereit() } });
                return true;
            }
            if (path == "/api/freunde/chat" && method == "GET")
            {
                // A missing id becomes "". An unknown id gives ok false, but the chat log for that
                // id is still returned.
                string id = q.ContainsKey("id") ? q["id"] : "";
                Json(s, 200, new Dictionary<string, object> { { "ok", FrFind(id) != null }, { "nachrichten", FrChatLaden(id) } });
                return true;
            }
            // Every route below requires POST. Any other method gets 405 before the path is
            // checked, so an unknown GET path under the prefix also gets 405, not 404.
            if (method != "POST") { Json(s, 405, new Dictionary<string, object> { { "ok", false } }); return true; }

            if (path == "/api/freunde/einladen")
            {
                // The id in "an" is not used here. The code is appended to this PC's base as a
                // #freund= fragment, which is the form FreundAnnehmen's pattern accepts.
                string an, link = NeuerFreundesCode(out an);
                string link2 = MeineBasis() + "/#freund=" + link;
                CoreGuard.AuditLog(_vault, "GELB", "freund_einladung", "Einladung erstellt (10 Min, einmalig)");
                // "text" holds a ready-to-paste localized invitation that ends with the link.
                Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "link", link2 }, { "text", Lang.T("Hi! Let's connect our Spirits in the Spirit Community. Open your Spirit, go to Community › Add friend and paste this link (valid for 10 minutes): ", "Hey! Lass uns unsere Spirits in der Spirit Community verbinden. Öffne deinen Spirit, geh auf Community › Freund hinzufügen und füge diesen Link ein (10 Minuten gültig): ") + link2 } });
                return true;
            }
            if (path == "/api/freunde/annehmen")
            {
                var r = FreundAnnehmen(Str(b, "link"));
                // Any failure from FreundAnnehmen, including an unreachable friend, is sent as
                // 400.
                Json(s, Convert.ToBoolean(r["ok"]) ? 200 : 400, r);
                return true;
            }
            if (path == "/api/freunde/senden")
            {
                // "kopie" goes to FreundKopie, "frage" goes to FreundSenden as a question, and any
                // other value sends a plain message. A failed result is sent as 502.
                var r = Str(b, "art") == "kopie" ? FreundKopie(Str(b, "id"), Str(b, "text")) : FreundSenden(Str(b, "id"), Str(b, "text"), Str(b, "art") == "frage");
                Json(s, Convert.ToBoolean(r["ok"]) ? 200 : 502, r);
                return true;
            }
            if (path == "/api/freunde/zocken")
            {
                // Only "1" or "true" (any case) switches lending on. Anything else, including a
                // missing value, switches it off.
                bool an = Str(b, "an") == "1" || Str(b, "an").ToLowerInvariant() == "true";
                bool ok = ZockenSetzen(Str(b, "id"), an);
                // Whenever ZockenSetzen returns false, the client gets the not-set-up message,
                // whatever the cause was.
                Json(s, ok ? 200 : 400, new Dictionary<string, object> { { "ok", ok }, { "error", ok ? "" : Lang.T("Lending your computer isn't set up on this PC yet.", "Computer leihen ist auf diesem PC noch nicht eingerichtet.") } });
                return true;
            }
            if (path == "/api/freunde/spielen")
            {
                // Always 200. The dictionary returned by Spielen carries its own ok field.
                Json(s, 200, Spielen(Str(b, "id"), Str(b, "aktion"), Str(b, "pin")));
                return true;
            }
            if (path == "/api/freunde/gpu_alle")
            {
                // parallel abfragen, damit langsame Freunde das Panel nicht blockieren
                List<Dictionary<string, object>> fs = FreundeFuerPc();
                // Worker threads add to this shared list at the same time, so each add is done
                // under a lock on the list.
                var erg = new List<object>();
                var ts = new List<Thread>();
                foreach (Dictionary<string, object> f in fs)
                {
                    // Each thread captures its own friend entry.
                    var f2 = f;
                    Thread t = new Thread(() => {
                        var d = FreundGpuStatus(Str(f2, "id"));
                        d["id"] = Str(f2, "id"); d["name"] = Str(f2, "name");
                        lock (erg) erg.Add(d);
                    }) { IsBackground = true }; ts.Add(t); t.Start();
                }
                // The joins run one after another, each waiting up to 16 s. A friend whose query
                // is still running when its join times out is left out of erg. The threads are
                // background threads, so a stalled one does not keep the process alive.
                foreach (Thread t in ts) t.Join(16000);
                Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "freunde", erg } });
                return true;
            }
            if (path == "/api/freunde/gpu")
            {
                // The id from the body wins. If it is empty, the query string is used, and
                // otherwise "".
                Json(s, 200, FreundGpuStatus(Str(b, "id").Length > 0 ? Str(b, "id") : (q.ContainsKey("id") ? q["id"] : "")));
                return true;
            }
            if (path == "/api/freunde/aufgabe" && method == "POST")
            {
                Json(s, 200, FreundAufgabe(Str(b, "id"), Str(b, "text")));
                return true;
            }
            if (path == "/api/freunde/rechenkraft")
            {
                // Parsed the same way as the lending switch: only "1" or "true" means on.
                bool an = Str(b, "an") == "1" || Str(b, "an").ToLowerInvariant() == "true";
                bool ok = RechenkraftSetzen(Str(b, "id"), an);
                Json(s, ok ? 200 : 400, new Dictionary<string, object> { { "ok", ok } });
                return true;
            }
            if (path == "/api/freunde/gruppe")
            {
                string g = Str(b, "gruppe");
                var f = FrFind(Str(b, "id"));
                // Only these four group names are accepted. An unknown friend or any other group
                // gets 400 and nothing is saved.
                if (f == null || Array.IndexOf(new[] { "familie", "freunde", "bekannte", "arbeit" }, g) < 0) { Json(s, 400, new Dictionary<string, object> { { "ok", false } }); return true; }
                // The entry is changed in place under _lock, and the whole config is saved
                // afterwards, outside the lock.
                lock (_lock) f["gruppe"] = g;
                CoreGuard.SaveConfig(_vault, _cfg);
                Json(s, 200, new Dictionary<string, object> { { "ok", true } });
                return true;
            }
            if (path == "/api/freunde/entfernen")
            {
                string fid = Str(b, "id");
                lock (_lock)
                {
                    var li = FrListe();
                    // The loop runs backwards so RemoveAt does not skip the next entry, and it
                    // removes every entry with this id, duplicates included.
                    for (int i = li.Count - 1; i >= 0; i--)
                    {
                        Dictionary<string, object> f = li[i] as Dictionary<string, object>;
                        if (f != null && Str(f, "id") == fid) li.RemoveAt(i);
                    }
                    // Inbound codes tied to this friend through "fid" are also removed. Their keys
                    // are collected first, because the map cannot be changed while it is being
                    // enumerated.
                    var io = FrIn();
                    var weg = new List<string>();
                    foreach (var kv in io)
                    {
                        Dictionary<string, object> d = kv.Value as Dictionary<string, object>;
                        if (d != null && Str(d, "fid") == fid) weg.Add(kv.Key);
                    }
                    foreach (string w in weg) io.Remove(w);
                }
                // The save, the audit entry and the ok response happen even if no entry matched
                // the id.
                CoreGuard.SaveConfig(_vault, _cfg);
                CoreGuard.AuditLog(_vault, "GELB", "freund_entfernt", fid);
                Json(s, 200, new Dictionary<string, object> { { "ok", true } });
                return true;
            }
            // Unknown POST paths under the prefix end here with 404.
            Json(s, 404, new Dictionary<string, object> { { "ok", false } });
            return true;
        }

        // ── Freundes-Funktionen ──
        // Link eines Freundes annehmen: Handschlag bei ihm, dann lokal als Freund speichern.
        public static Dictionary<string, object> FreundAnnehmen(string link)
        {
            var m = System.Text.RegularExpressions.Regex.Match((link ?? "").Trim(), @"^(" + System.Text.RegularExpressions.Regex.Escape(RelayHostWahl()) + @"/r/[A-Za-z0-9]{16,40}|http://127\.0\.0\.1:\d{2,5})/?#freund=(F[A-Za-z0-9]{15})$");
            if (!m.Success) return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("That is not a Spirit friend link.", "Das ist kein Spirit-Freundes-Link.") } };
            string theirBase = m.Groups[1].Value, code = m.Groups[2].Value;
            // Stops the user from adding their own invitation as a friend.
            if (theirBase == MeineBasis()) return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("That's your own invitation.", "Das ist deine eigene Einladung.") } };
            // The local id rid becomes this friend's key here. The matching code goes out as
            // "rueck" so the friend's side has a code of its own for this PC.
            string rid, back = NeuerFreundesCode(out rid);   // eigener Rückruf-Code + zugehörige id
            Dictionary<string, object> r;
            // Waits up to 120 s. On any exception the error shows only the exception's type name
            // after the localized text.
            try { r = FrPost(theirBase, "/api/freund/annehmen", new Dictionary<string, object> { { "code", code }, { "name", MeinName() }, { "base", MeineBasis() }, { "rueck", back } }, null, 120000); }
            catch (Exception e) { return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Your friend's Spirit is not reachable (PC switched off?). ", "Der Spirit deines Freundes ist nicht erreichbar (PC aus?). ") + e.GetType().Name } }; }
            // Success needs ok true and a token of at least 20 characters. The remote error text
            // is passed on when there is one.
            if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]) || Str(r, "token").Length < 20)
                return new Dictionary<string, object> { { "ok", false }, { "error", Str(r, "error").Length > 0 ? Str(r, "error") : Lang.T("Connection failed.", "Verbindung fehlgeschlagen.") } };
            // The friend's name is shortened with ChatStore.Short to at most 40 characters before
            // it is stored.
            string fname = ChatStore.Short(Str(r, "name"), 40);
            lock (_lock)
            {
                FrListe().Add(new Dictionary<string, object> { { "id", rid }, { "name", fname }, { "base", theirBase }, { "token", Str(r, "token") }, { "seit", DateTime.Now.ToString("s") } });
                // Clears "basis_wartend" on the inbound entries that belong to the new id, since
                // the friend's base address is now stored.
                foreach (var kv in FrIn()) { var d = kv.Value as Dictionary<string, object>; if (d != null && Str(d, "fid") == rid) d.Remove("basis_wartend"); }
            }
            CoreGuard.SaveConfig(_vault, _cfg);
            CoreGuard.AuditLog(_vault, "GELB", "freund", "neuer Freund " + fname);
            FrChatAdd(rid, "system", "info", Lang.T("You are now friends.", "Ihr seid jetzt befreundet."));
            // The handler is copied before the null check and called, and its exceptions are
            // swallowed so a failing listener cannot undo a completed friendship.
            var f2 = Changed; if (f2 != null) { try { f2(); } catch { } }
            return new Dictionary<string, object> { { "ok", true }, { "id", rid }, { "name", fname } };
        }

        public static Dictionary<string, object> FreundKopie(string id, string text)
        {
            Dictionary<string, object> f = FrFind(id);
            text = (text ?? "").Trim();
            // An unknown friend or blank text gives the bare error "?" without any network call.
            if (f == null || text.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "error", "?" } };
            // Verlauf: der bisherige Kopie-Chat (nur Kopie-Fragen und -Antworten, höchstens die letzten 8)
            var verlauf = new List<object>();
            // The history is built before the new question is logged, so it never contains that
            // question. Entries are tagged "ich" or "freund".
            foreach (object o in FrChatLaden(id))
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                string art = Str(m, "art");
                if (art == "kopie" || art == "kopie_antwort_erhalten") verlauf.Add(new object[] { art == "kopie" ? "ich" : "freund", Str(m, "text") });
            }
            // Example: with 11 matching entries, GetRange(3, 8) keeps the last 8.
            if (verlauf.Count > 8) verlauf = verlauf.GetRange(verlauf.Count - 8, 8);
            // The question is logged locally before the request, so it stays in the chat even when
            // delivery fails.
            FrChatAdd(id, "ich", "kopie", text);
            try
            {
                // Sent with the friend's token and a 180 s timeout.
                Dictionary<string, object> r = FrPost(Str(f, "base"), "/api/freund/kopie", new Dictionary<string, object> { { "text", text }, { "verlauf", verlauf } }, Str(f, "token"), 180000);
                if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]))
                    return new Dictionary<string, object> { { "ok", false }, { "error", Str(r, "error").Length > 0 ? Str(r, "error") : Lang.T("No answer.", "Keine Antwort.") } };
                // The answer is logged only on success. Because it is stored as
                // kopie_antwort_erhalten, the next call includes it in the history as "freund".
                FrChatAdd(id, "freund", "kopie_antwort_erhalten", Str(r, "antwort"));
                return new Dictionary<string, object> { { "ok", true }, { "antwort", Str(r, "antwort") } };
            }
            catch { return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Your friend's PC is not reachable right now.", "Der PC deines Freundes ist gerade nicht erreichbar.") } }; }
        }

        public static Dictionary<string, object> FreundSenden(string id, string text, bool frage)
        {
            // frage = echte Spirit-Vertretung (Frage rein → Spirit-Antwort raus); sonst rohe Nachricht
            Dictionary<string, object> f = FrFind(id);
            text = (text ?? "").Trim();
            if (f == null || text.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "error", "?" } };
            // The outgoing text is logged before sending, as a question or a plain message.
            FrChatAdd(id, "ich", frage ? "frage" : "nachricht", text);
            try
            {
                // A question waits up to 180 s for the friend's Spirit to answer, and a plain
                // message waits up to 60 s.
                Dictionary<string, object> r = FrPost(Str(f, "base"), frage ? "/api/freund/frage" : "/api/freund/nachricht", new Dictionary<string, object> { { "text", text } }, Str(f, "token"), frage ? 180000 : 60000);
                // A remote refusal is turned into an exception carrying the remote error text, so
                // it goes through the same catch as network errors.
                if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) throw new Exception(Str(r, "error"));
                if (frage) FrChatAdd(id, "freund", "antwort", Str(r, "antwort"));
                return new Dictionary<string, object> { { "ok", true }, { "antwort", frage ? Str(r, "antwort") : "" } };
            }
            catch (Exception e)
            {
                // Only the exact remote error "not a friend" is treated as an ended friendship.
                // Every other failure, remote refusals included, is logged as undelivered.
                if (e.Message == "not a friend")
                {
                    // die Gegenseite hat die Freundschaft gelöst – im Chat vermerken
                    FrChatAdd(id, "system", "info", Lang.T(Str(f, "name") + " has ended the connection.", Str(f, "name") + " hat die Verbindung beendet."));
                    return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("You are no longer connected with " + Str(f, "name") + ".", "Du bist mit " + Str(f, "name") + " nicht mehr verbunden.") } };
                }
                FrChatAdd(id, "system", "info", Lang.T("Not delivered – " + Str(f, "name") + "'s PC is not reachable right now.", "Nicht zugestellt – der PC von " + Str(f, "name") + " ist gerade nicht erreichbar."));
                return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Your friend's PC is not reachable right now.", "Der PC deines Freundes ist gerade nicht erreichbar.") } };
            }
        }

        // ── öffentliche Helfer für das PC-Fenster (Freundes-Reiter) ──
        public static List<Dictionary<string, object>> FreundeFuerPc()
        {
            var r = new List<Dictionary<string, object>>();
            // Returns an empty list, without touching FrListe, until settings are loaded.
            if (_cfg == null) return r; // noch keine Einstellungen geladen
            // Entries that are not dictionaries are skipped. The ones added are the same objects
            // as in the friend list, so changes to them show up there.
            foreach (object o in FrListe()) { Dictionary<string, object> f = o as Dictionary<string, object>; if (f != null) r.Add(f); }
            return r;
        }
        public static string FreundEinladungsLink()
        {
            // The id paired with the code is not kept, because the caller only needs the link.
            string rid; string l = NeuerFreundesCode(out rid);    // Code + meine zugehörige id im selben Zug
            return MeineBasis() + "/#freund=" + l;
        }
        // Chat-Verlauf lokal holen (keine Netzwerk-Runde)
        public static List<object> FreundChat(string id) { return FrChatLaden(id); }

        // ================================================================
        // Gast-Account & „Zocken frei"
        //  • Die Zugangsdaten liegen geschützt (DPAPI, LocalMachine) in gast.dat.
        //  • Eigener Wachposten: setzt bzw. löscht jede Minute das Flag zocken_frei.flag.
        // ================================================================
        static string GDir { get { string d = Environment.GetEnvironmentVariable("SPIRIT_GAST_TEST"); return string.IsNullOrEmpty(d) ? @"C:\ProgramData\AI-Spirit" : d; } }
        /// <summary>
        /// Test mode is on whenever SPIRIT_GAST_TEST is set, and GDir then points to that
        /// directory.
        /// </summary>
        static bool GTest { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_GAST_TEST")); } }
        /// <summary>
        /// Only a stored boolean true counts. A string such as "true" does not.
        /// </summary>
        static bool ZkErlaubt(Dictionary<string, object> f) { object o; return f != null && f.TryGetValue("zocken", out o) && o is bool && (bool)o; }

        // eingerichtet: Gast-Datei, Sunshine und das Start-Skript sind da (im Testlauf reicht die Gast-Datei)
        public static bool GastBereit()
        {
            // In test mode only gast.dat has to exist.
            if (GTest) return File.Exists(Path.Combine(GDir, "gast.dat"));
            return File.Exists(Path.Combine(GDir, "gast.dat")) && File.Exists(@"C:\Program Files\Sunshine\sunshine.exe") && File.Exists(Path.Combine(GDir, "zocken_start.cmd"));
        }

        // Besitzer weg: keine aktive Konsolen-Sitzung, PC gesperrt oder mindestens 10 Minuten keine Eingabe
        static bool BesitzerWeg()
        {
            // SPIRIT_GAST_IDLE overrides every check. It is parsed as minutes, and the owner
            // counts as away from 5, for example "7" means away. A value that cannot be parsed is
            // ignored.
            string test = Environment.GetEnvironmentVariable("SPIRIT_GAST_IDLE");
            double testMin;
            if (!string.IsNullOrEmpty(test) && double.TryParse(test, NumberStyles.Any, CultureInfo.InvariantCulture, out testMin)) return testMin >= 5;
            try
            {
                uint sid = WTSGetActiveConsoleSessionId();
                // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to
                // the console.
                if (sid == uint.MaxValue) return true;   // niemand an der Konsole
                IntPtr buf; uint len;
                // The buffer is read as a WTS_CONNECTSTATE_CLASS value, where 0 is WTSActive, and
                // is freed right after the read. If the query fails, this check is skipped.
                if (WTSQuerySessionInformation(IntPtr.Zero, sid, 8, out buf, out len))   // 8 = Verbindungszustand
                {
                    int zustand = Marshal.ReadInt32(buf);
                    WTSFreeMemory(buf);
                    if (zustand != 0) return true;   // Sitzung nicht aktiv
                }
                // A LogonUI process in the console session is taken to mean the lock screen is
                // showing. Errors reading one process's session are ignored.
                foreach (Process p in Process.GetProcessesByName("LogonUI"))
                {
                    try { if (p.SessionId == (int)sid) return true; } catch { }   // Sperrbildschirm
                }
                // GetLastInputInfo only sees input in the calling session, so idle time is only
                // checked when this process runs in the console session.
                if (Process.GetCurrentProcess().SessionId == (int)sid)
                {
                    LASTINPUTINFO li = default(LASTINPUTINFO);
                    li.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                    // The subtraction is cast to uint so it still gives the right gap after
                    // TickCount wraps. Example: 720000 ms / 60000 = 12 minutes, which is at least
                    // 10, so the owner is away.
                    if (GetLastInputInfo(ref li)) return (uint)(Environment.TickCount - (int)li.dwTime) / 60000d >= 10;
                }
            }
            catch { }
            // Any error, or no sign of absence, means the owner counts as present, which keeps the
            // PC from being marked free.
            return false;
        }

        static bool Pause()
        {
            // The pause flag lives in the vault's memory folder. Any error counts as not paused.
            try { return File.Exists(Path.Combine(Path.Combine(_vault, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag")); }
            catch { return false; }
        }

        // gibt es einen Freund, der zocken darf?
        static bool ZockenFreundDa()
        {
            // The friend list is scanned under _lock because routes change it from other threads.
            lock (_lock)
            {
                foreach (object o in FrListe())
                    if (ZkErlaubt(o as Dictionary<string, object>)) return true;
            }
            return false;
        }

        // Grund, warum „frei" gerade nicht geht – null, wenn nichts dagegen spricht
        static string ZockenGrund()
        {
            // The checks run in this order, and only the first failing one is reported.
            if (!GastBereit()) return Lang.T("not set up yet", "noch nicht eingerichtet");
            if (Pause()) return Lang.T("Spirit is paused", "Spirit ist pausiert");
            if (!BesitzerWeg()) return Lang.T("is using the PC right now (it unlocks when the PC is locked or nobody is signed in)", "sitzt gerade selbst am PC (frei, sobald der PC gesperrt ist oder niemand angemeldet ist)");
            return null;
        }

        // einmalig nach dem Start der App: erst nach 15 s, dann jede Minute
        static void GastStart()
        {
            // A second call does nothing once the timer exists.
            if (_gastTimer != null) return;
            // Outside test mode, a vault path containing "Buildtest" (any case) never starts the
            // timer.
            if (!GTest) { if ((_vault ?? "").IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0) return; }
            // First run after 15 s, then every 60 s. Exceptions are swallowed so a failing run
            // cannot stop the timer callback.
            _gastTimer = new System.Threading.Timer(delegate { try { GastWache(); } catch { } }, null, 15000, 60000);
        }
        // Wachposten-Entscheidung: „frei" nur, wenn ein Freund zocken darf und nichts dagegen spricht
        // (eingerichtet, keine Pause, Besitzer weg). Sonst Flag löschen.
        static void GastWache()
        {
            string flag = Path.Combine(GDir, "zocken_frei.flag");
            // The PC is free only if at least one friend may use it and ZockenGrund finds no
            // reason against it.
            bool soll = ZockenFreundDa() && ZockenGrund() == null;
            // The flag is written once with a timestamp. An existing flag is left alone, so the
            // timestamp keeps the moment the PC became free.
            if (soll && !File.Exists(flag)) { File.WriteAllText(flag, DateTime.Now.ToString("s")); return; }
            // When the conditions stop holding, the flag is removed on the next run, within about
            // a minute.
            if (!soll && File.Exists(flag)) File.Delete(flag);
        }

        // Zugangsgeheimnis holen: im Testlauf ein unbrauchbarer Platzhalter, sonst die geschützte Datei.
        static Dictionary<string, string> GastGeheim()
        {
            // In test mode, fixed values are returned and gast.dat is never read.
            if (GTest) return new Dictionary<string, string> { { "gast_user", "Spirit-Gast" }, { "gast_pw", "test-passwort" }, { "sunshine_user", "t" }, { "sunshine_pw", "t" } };
            byte[] geschuetzt = File.ReadAllBytes(Path.Combine(GDir, "gast.dat"));
            // LocalMachine scope means any account on this machine can decrypt the data, but
            // another machine cannot.
            byte[] klar = System.Security.Cryptography.ProtectedData.Unprotect(geschuetzt, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);   // nur auf dieser Maschine lesbar
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var bau = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(klar));
            var erg = new Dictionary<string, string>();
            // Every value is turned into a string. Callers index keys such as sunshine_user
            // directly, so a missing key throws.
            foreach (var kv in bau) erg[kv.Key] = Convert.ToString(kv.Value);
            return erg;
        }

        // Tailscale-Adresse holen – im Testlauf ein Festwert, sonst 10 Minuten zwischengespeichert.
        static string Adresse()
        {
            // Test mode returns a fixed address without starting any process.
            if (GTest) return "100.64.0.1";
            // A result is reused for 10 minutes. An empty result is cached as well, so a failed
            // lookup is not retried until the 10 minutes pass.
            if (_tsIp != null && (DateTime.Now - _tsAt).TotalMinutes < 10) return _tsIp;
            string ip = "";
            // Only the first line of tailscale.exe's "ip -4" output is used. If the program is
            // missing or anything fails, ip stays "".
            try { string ts = @"C:\Program Files\Tailscale\tailscale.exe"; if (File.Exists(ts)) { var p = Process.Start(new ProcessStartInfo(ts, "ip -4") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }); using (p) { ip = p.StandardOutput.ReadToEnd().Trim().Split('\n')[0].Trim(); p.WaitForExit(5000); } } } catch { }
            _tsIp = ip; _tsAt = DateTime.Now;
            return ip;
        }

        // Eine einzelne Anfrage an die PIN-Schnittstelle von Sunshine (Basic-Anmeldung)
        static string SunshineApi(string method, string body)
        {
            // Credentials are decrypted again on every call and are not kept between calls.
            var geheim = GastGeheim();
            // Every request goes to the pin endpoint of Sunshine's local admin interface on port
            // 47990.
            var getoetinge = (HttpWebRequest)WebRequest.Create("https://localhost:47990/api/pin");
            getoetinge.Method = method; getoetinge.ContentType = "application/json"; getoetinge.Timeout = 15000; getoetinge.Proxy = null;
            getoetinge.ServerCertificateValidationCallback = delegate { return true; };   // Sunshine nutzt ein selbst ausgestelltes Zertifikat – hier ist es immer die eigene Maschine
            // HTTP Basic authentication: Base64 of "user:password" encoded as UTF-8.
            getoetinge.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(geheim["sunshine_user"] + ":" + geheim["sunshine_pw"]));
            // A request body is written only when one is given, so GET calls pass null.
            if (body != null) { byte[] b = Encoding.UTF8.GetBytes(body); using (var ws = getoetinge.GetRequestStream()) ws.Write(b, 0, b.Length); }
            // An error status that has a response body is returned like a success, so callers can
            // read its status. Only failures without any response are rethrown.
            try { using (var antwort = (HttpWebResponse)getoetinge.GetResponse()) using (var sr = new StreamReader(antwort.GetResponseStream())) return sr.ReadToEnd(); }
            catch (WebException freundsgeachtet) { if (freundsgeachtet.Response != null) { using (var sr = new StreamReader(freundsgeachtet.Response.GetResponseStream())) return sr.ReadToEnd(); } throw; }
        }

        // PIN an eine wartende Moonlight-Kopplung geben – null bei Erfolg, sonst eine Meldung.
        static string SunshinePin(string pin, string name)
        {
            // In test mode the PIN is compared with a fixed value and Sunshine is never called.
            if (GTest) { return pin == "1234" ? null : "PIN falsch"; }
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Fetches the pairing requests currently waiting in Sunshine.
            var pl = js.Deserialize<Dictionary<string, object>>(SunshineApi("GET", null));
            var list = pl != null && pl.ContainsKey("pairings") ? pl["pairings"] as System.Collections.IList : null;
            // If no pairing is waiting, the user is told to start pairing in Moonlight first.
            if (list == null || list.Count == 0) return Lang.T("Moonlight isn't waiting yet – first tap the PC in Moonlight, then enter the PIN it shows.", "Moonlight wartet noch nicht – tippe erst in Moonlight auf den PC und gib dann die PIN ein, die angezeigt wird.");
            string letzter = null;
            // Tries the pending pairings from the last one backwards. The first pairing that
            // reports status true returns null.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var p = list[i] as Dictionary<string, object>; if (p == null) continue;
                string kid = Convert.ToString(p.ContainsKey("id") ? p["id"] : "");
                string antwort = SunshineApi("POST", js.Serialize(new Dictionary<string, object> { { "pairing_id", kid }, { "pin", pin }, { "name", name } }));
                var r = js.Deserialize<Dictionary<string, object>>(antwort);
                if (r != null && r.ContainsKey("status") && r["status"] is bool && (bool)r["status"]) return null;
                // Every rejected attempt sets the wrong-PIN message, and the loop moves on to the
                // next pairing.
                letzter = Lang.T("Wrong PIN – please check the 4 digits in Moonlight.", "PIN falsch – bitte die 4 Ziffern in Moonlight prüfen.");
            }
            // Reached only if no pairing accepted the PIN.
            return letzter;
        }
    }
}
