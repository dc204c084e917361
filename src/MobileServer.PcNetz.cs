/*
 * Links the machines of one private network so they can greet each other, exchange jobs and
 * results as JSON files through the tailscale command-line tool, push a newer build of the running
 * program to older peers, and lend the local AI model to a friend over HTTP. PnHalloSenden
 * announces this machine to online peers. PnDateiEingang collects incoming files and dispatches
 * greetings, jobs, results and updates. EigenePcKi submits a job to one peer after another and
 * polls the shared _pnJobs table, which the result branch of PnDateiEingang fills in. The shared
 * maps are guarded by _pnLock, and Interlocked flags let only one update install and one lent
 * computation run at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Speech.Recognition;
using System.Speech.Synthesis;

namespace ZenvaTra
{
    public static partial class MobileServer
    {
        // PC-Netz: alle eine Spirit-Sache, ohne Anmeldung, im verschlüsselten
        // Tailscale-Netz. Ich finde die anderen von selbst: Tailscale meldet die
        // Geräte dieses Netzes und auf jedem läuft dieselbe vertraute Spirit.
        static List<string> PnFehlerListe()
        {
            // Returns a snapshot copied under the lock, so callers can iterate it while other
            // threads keep appending errors.
            lock (_pnFehler) return new List<string>(_pnFehler);
        }
        static void PnHalloSenden()
        {
            // Allows at most one greeting round per 10 minutes. The deadline moves before anything
            // is sent, so a failed round is not retried any sooner.
            if (DateTime.Now < _pnHalloZeit) return;
            _pnHalloZeit = DateTime.Now.AddMinutes(10);
            List<string> f;
            // The greeting carries a copy of this machine's current error messages, taken under
            // the lock.
            lock (_pnFehler) f = new List<string>(_pnFehler);
            string hallo = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                {"name", Environment.MachineName},
                {"art", GeraetArt()},
                {"version", "2.64.1"},
                {"benutzer", Environment.UserName},
                {"zeit", DateTime.Now.ToString("s")},
                {"fehler", f},
                {"ip", _pnMeineIp ?? ""}
            });
            // Offline peers are skipped. Each peer gets its own copy hj, because the relay fields
            // below depend on that peer's name.
            foreach (var p in PcNetzPeers())
            {
                if (D(p, "online").ToLowerInvariant() != "true") continue;
                string ip = D(p, "ip");
                string hj = hallo;
                try
                {
                    // With the relay on, the base greeting is parsed again and gets the relay URL,
                    // a token for this peer, and a direct address ending in exactly one slash when
                    // DirectUrl yields one. Any failure falls back to the plain greeting.
                    if (RelayEnabled(_cfg))
                    {
                        // Mit Fern-Adresse: so findet mich der andere auch aus der Ferne.
                        var hd = new JavaScriptSerializer()
                            .Deserialize<Dictionary<string, object>>(hallo);
                        hd["fern_url"] = RelayUrl(_vault, _cfg);
                        hd["fern_token"] = FernToken(D(p, "name"));
                        // Zweiter Weg: die direkte Adresse, wenn es eine gibt
                        try
                        {
                            string du = DirectUrl(_cfg);
                            if (!string.IsNullOrEmpty(du))
                                hd["fern_direkt"] = du.TrimEnd('/') + "/";
                        }
                        catch { }
                        hj = new JavaScriptSerializer().Serialize(hd);
                    }
                }
                catch { }
                // Sends to each peer on its own background thread, so one unreachable peer does
                // not delay the others. The file name holds the lowercased machine name, so every
                // greeting from one machine uses the same name.
                new System.Threading.Thread(delegate ()
                {
                    if (!PnDateiSenden(ip, "spirit-pcnetz-hallo-" + Environment.MachineName.ToLowerInvariant() + ".json", hj))
                        PnFehler("Hallo an " + ip + " nicht gesendet");
                })
                { IsBackground = true }.Start();
            }
        }
        static void PnDateiEingang()
        {
            string ein = PnEingang();
            // Ergebnis-/Auftragsdateien können auch in den Downloads-Ordnern landen,
            // der PC-Netz-Abholer schaut aber nur in seinen eigenen Ordner. Deshalb hier:
            // per Dateinamen-Muster auch aus den üblichen Empfangsorten herausholen.
            if (PnTs("file get --conflict=rename \"" + ein + "\"", 60000) == null && DateTime.Now > _pnGetFehlerZeit)
            { _pnGetFehlerZeit = DateTime.Now.AddMinutes(10); PnFehler("tailscale file get fehlgeschlagen"); }
            var dateien = new List<string>();
            // Network JSON files are listed before the move loop below, so they stay in place and
            // are handled later in this call.
            try { dateien.AddRange(Directory.GetFiles(ein, "spirit-pcnetz-*.json")); } catch { }
            // Alles, was nicht zum PC-Netz gehört, wandert in den allgemeinen Eingang.
            try
            {
                // Every other file moves to the vault's Tailscale intake folder. The prefix check
                // also keeps update .bin files in the inbox for the step further down. Because the
                // catch sits outside the loop, one failing move ends the loop for this pass.
                foreach (string x in Directory.GetFiles(ein))
                {
                    if (Path.GetFileName(x).StartsWith("spirit-pcnetz-")) continue;
                    string zielOrdner = Path.Combine(_vault ?? "", "05_Spirit_Eingang", "Tailscale");
                    Directory.CreateDirectory(zielOrdner);
                    string ZielFuer(string name)
                    {
                        string z = Path.Combine(zielOrdner, name);
                        // On a name clash the file gets a yyyyMMdd_HHmmss_ timestamp prefix
                        // instead of overwriting the existing file.
                        if (File.Exists(z)) z = Path.Combine(zielOrdner, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + name);
                        return z;
                    }
                    File.Move(x, ZielFuer(Path.GetFileName(x)));
                }
            }
            catch { }
            // Auch in den Downloads-Ordnern aller Benutzer nachsehen
            var orte = new List<string>();
            // Searches the current user's Downloads folder plus the Downloads folder of every
            // profile under C:\Users. A path found twice is added only once, thanks to the
            // Contains check.
            try { orte.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")); } catch { }
            try
            {
                foreach (string benutzerDir in Directory.GetDirectories("C:\\Users"))
                    orte.Add(Path.Combine(benutzerDir, "Downloads"));
            }
            catch { }
            foreach (string dir in orte)
            {
                try
                {
                    if (Directory.Exists(dir))
                        foreach (string x in Directory.GetFiles(dir, "spirit-pcnetz-*.json"))
                            if (!dateien.Contains(x)) dateien.Add(x);
                }
                catch { }
            }
            // Update-Dateien aus dem Eingang einspielen
            try
            {
                // Only the top level of the inbox is searched, so the _senden subfolder that
                // PnUpdateAnbieten uses for outgoing copies is not picked up here.
                foreach (string x in Directory.GetFiles(ein, "spirit-pcnetz-update-*.bin"))
                    PnUpdateEinspielen(x);
            }
            catch { }
            foreach (string f in dateien)
            {
                string name = Path.GetFileName(f);
                // Was nicht aus meinem eigenen Eingang kommt, wird auf Browser-Herkunft geprüft.
                bool ausTailscale = !f.StartsWith(ein, StringComparison.OrdinalIgnoreCase);
                // Erst lesen, dann löschen.
                string text;
                // If reading fails, the file is skipped and left for the next pass. Once read, it
                // is deleted before parsing, so malformed JSON is never retried. Parsing allows up
                // to 64 MB.
                try { text = File.ReadAllText(f, Encoding.UTF8); } catch { continue; }
                bool internet = ausTailscale && AusDemInternet(f);
                try { File.Delete(f); } catch { }
                Dictionary<string, object> d = null;
                try
                {
                    d = new JavaScriptSerializer() { MaxJsonLength = 64 * 1024 * 1024 }
                        .Deserialize<Dictionary<string, object>>(text);
                }
                catch { }
                if (d == null) continue;
                // A job is refused if it came from a browser download, if its reply address is not
                // a 100.x address, or if GleichesKonto rejects that address. Otherwise it runs on
                // a background thread.
                if (name.StartsWith("spirit-pcnetz-auftrag-"))
                {
                    // Aufträge kommen nur von meinen vertrauten Geräten:
                    // so ein Auftrag trägt meine Anweisung – er muss zu mir gehören.
                    if (internet) { PnFehler("abgelehnt (Browser-Download): " + name); continue; }
                    string an = D(d, "antwort_an"), von = D(d, "von");
                    if (!an.StartsWith("100.") || !GleichesKonto(an))
                    { PnFehler("abgelehnt (kein eigenes Geraet): " + name + " " + an); continue; }
                    Dictionary<string, object> job = d;
                    new System.Threading.Thread(delegate ()
                    {
                        // The callback sends the result as spirit-pcnetz-erg-<id>.json back to the
                        // reply address. It makes up to three attempts, 3 s apart.
                        PnAusfuehren(job, von, delegate (string js)
                        {
                            // bis zu drei Versuche – ein frisches Netz meldet anfangs oft nur „offline“
                            bool gut = false;
                            for (int versuch = 0; versuch < 3 && !gut; versuch++)
                            {
                                gut = PnDateiSenden(an, "spirit-pcnetz-erg-" + D(job, "id") + ".json", js);
                                if (!gut) Thread.Sleep(3000);
                            }
                            if (!gut) PnFehler("Ergebnis nicht gesendet: " + D(job, "id"));
                        });
                    })
                    { IsBackground = true }.Start();
                }
                else if (name.StartsWith("spirit-pcnetz-hallo-"))
                {
                    // _pnHallo is keyed by the name as sent, while _pnGesehen uses the lowercased
                    // name. EigenePcKi uses _pnGesehen to decide whether a peer is alive.
                    lock (_pnLock)
                    {
                        _pnHallo[D(d, "name")] = d;
                        _pnGesehen[D(d, "name").ToLowerInvariant()] = DateTime.Now;
                    }
                    // An update is offered only for greetings that did not come from an internet
                    // download.
                    if (!internet) PnUpdateAnbieten(D(d, "ip"), D(d, "version"));
                }
                else if (name.StartsWith("spirit-pcnetz-erg-"))
                {
                    // Matches the result to a job in _pnJobs by id and ignores unknown ids.
                    // Setting status to fertig is what the polling loop in EigenePcKi waits for.
                    string id = D(d, "id");
                    lock (_pnLock)
                    {
                        Dictionary<string, object> job;
                        if (_pnJobs.TryGetValue(id, out job))
                        {
                            job["status"] = "fertig";
                            job["ergebnis"] = d.ContainsKey("ergebnis") ? d["ergebnis"] : null;
                            job["fertig"] = DateTime.Now.ToString("s");
                            // Eine Rückmeldung ist ein Lebenszeichen.
                            _pnGesehen[D(job, "pc").ToLowerInvariant()] = DateTime.Now;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Eigene-PC-KI: die KI frei lassenden Geräte je einmal fragen,
        /// das erste, das wirklich antwortet, nimmt. Null, wenn keins da ist.
        /// </summary>
        public static string EigenePcKi(string system, List<string[]> msgs, out string label)
        {
            // label stays null unless a peer returns a usable answer.
            label = null;
            try
            {
                // Returns null when the network is off, the tailscale executable is missing, there
                // are no messages, or pcnetz_rechnen is "aus" (in any letter case).
                if (!PcNetzAn() || TsExe() == null || msgs == null || msgs.Count == 0) return null;
                if (_cfg != null && _cfg.ContainsKey("pcnetz_rechnen")
                    && Convert.ToString(_cfg["pcnetz_rechnen"]).ToLowerInvariant() == "aus") return null;
                // Flattens the chat: every message except the last gets a role prefix and a blank
                // line. For example, [user "Hi"], [assistant "Hello"], [user "Sum?"] becomes
                // "User: Hi\n\nAssistant: Hello\n\nSum?".
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < msgs.Count - 1; i++)
                    sb.Append(msgs[i][0] == "assistant" ? "Assistant: " : "User: ")
                      .Append(msgs[i][1]).Append("\n\n");
                sb.Append(msgs[msgs.Count - 1][1]);
                // Peers are tried one at a time, in the order PcNetzPeers returns them. A peer is
                // skipped if it is offline, has not greeted within 11 minutes (just over the
                // 10-minute greeting interval), or is still barred in _pnRechnenNein.
                foreach (var p in PcNetzPeers())
                {
                    string name = D(p, "name");
                    if (D(p, "online").ToLowerInvariant() != "true") continue;
                    lock (_pnLock)
                    {
                        if (!_pnGesehen.ContainsKey(name.ToLowerInvariant())) continue;
                        if (DateTime.Now > _pnGesehen[name.ToLowerInvariant()].AddMinutes(11)) continue;
                        DateTime nein;
                        if (_pnRechnenNein.TryGetValue(name, out nein) && DateTime.Now < nein) continue;
                    }
                    string id = Rnd(12);
                    var job = new Dictionary<string, object>
                    {
                        {"pc", name}, {"art", "rechnen"}, {"system", system ?? ""},
                        {"user", sb.ToString()}, {"id", id}, {"status", "neu"},
                        {"erstellt", DateTime.Now.ToString("s")}
                    };
                    // The job is registered before the sending thread starts, so a fast result
                    // already finds its id in _pnJobs.
                    lock (_pnLock) _pnJobs[id] = job;
                    var j0 = job;
                    new System.Threading.Thread(delegate () { PnAuftragPerDatei(j0); }) { IsBackground = true }.Start();
                    DateTime ende = DateTime.Now.AddSeconds(150);
                    // Polls every 700 ms for up to 150 s. While the status is not fertig, continue
                    // leaves the lock and waits again.
                    while (DateTime.Now < ende)
                    {
                        Thread.Sleep(700);
                        Dictionary<string, object> e = null;
                        lock (_pnLock)
                        {
                            if (D(job, "status") != "fertig") continue;
                            e = job.ContainsKey("ergebnis") ? job["ergebnis"] as Dictionary<string, object> : null;
                        }
                        // An answer counts only if ok is "true" and antwort is not empty. The
                        // label names the peer and the model it used.
                        if (e != null && D(e, "ok").ToLowerInvariant() == "true" && D(e, "antwort").Length > 0)
                        {
                            label = Lang.T("AI on your PC ", "KI auf deinem PC ") + name + " - " + D(e, "modell");
                            return D(e, "antwort");
                        }
                        break; // fertig, aber ohne brauchbare KI → kurz aus der Wahl
                    }
                    // Reached on timeout or an unusable result. The peer is barred for 5 minutes
                    // under its name as given, and the job is closed. Any exception makes the
                    // method return null.
                    lock (_pnLock) { _pnRechnenNein[name] = DateTime.Now.AddMinutes(5); job["status"] = "fertig"; }
                }
            }
            catch { }
            return null;
        }
        // vergleicht x.y.z-Versionen; >0 wenn a neuer ist als b
        internal static int VersionVergleich(string a, string b)
        {
            // Missing or non-numeric parts count as 0. For example, "2.64.1" vs "2.7" gives 1 (64
            // > 7), "2.64" vs "2.64.0" gives 0, and null behaves like "".
            var A = (a ?? "").Split('.');
            var B = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(A.Length, B.Length); i++)
            {
                int x = 0, y = 0;
                if (i < A.Length) int.TryParse(A[i], out x);
                if (i < B.Length) int.TryParse(B[i], out y);
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }
        static bool PnUpdateAn()
        {
            // Updates are on by default and off only when pcnetz_update is "aus" (in any letter
            // case).
            return _cfg == null || !_cfg.ContainsKey("pcnetz_update")
                || Convert.ToString(_cfg["pcnetz_update"]).ToLowerInvariant() != "aus";
        }
        // Ist ein Gerät aus dem Hallo älter als 2.64.1? Dann diese exe als Update hinschicken.
        static void PnUpdateAnbieten(string ip, string seineVersion)
        {
            try
            {
                // Requires a known 100.x address and a peer version strictly older than 2.64.1. A
                // peer with an empty version is left alone.
                if (!PnUpdateAn() || string.IsNullOrEmpty(ip) || !ip.StartsWith("100.")) return;
                if (string.IsNullOrEmpty(seineVersion) || VersionVergleich(seineVersion, "2.64.1") >= 0) return;
                // Updates nur an eigene Geräte
                if (!GleichesKonto(ip)) return;
                // Each address gets at most one offer per 6 hours for this version. The key is
                // removed again on failure, so a later greeting can retry.
                string key = ip + "|2.64.1";
                lock (_pnLock)
                {
                    if (_pnUpdGesendet.TryGetValue(key, out var beim) && DateTime.Now < beim) return;
                    _pnUpdGesendet[key] = DateTime.Now.AddHours(6);
                }
                // Copies the running executable into the inbox's _senden folder under the update
                // file name. The copy is deleted afterwards, whatever the outcome.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                new System.Threading.Thread(delegate ()
                {
                    string dir = Path.Combine(PnEingang(), "_senden");
                    Directory.CreateDirectory(dir);
                    string kopie = Path.Combine(dir, "spirit-pcnetz-update-2.64.1.bin");
                    try
                    {
                        File.Copy(exe, kopie, true);
                        // A non-null tool result means success. The transfer may take up to 15
                        // minutes.
                        bool gut = PnTs("file cp \"" + kopie + "\" " + ip + ":", 900000) != null;
                        PnFehler(gut ? "Update 2.64.1 an " + ip + " geschickt (dort " + seineVersion + ")"
                                     : "Update an " + ip + " nicht gesendet");
                        if (!gut) { lock (_pnLock) _pnUpdGesendet.Remove(key); }
                    }
                    catch (Exception ex) { PnFehler("Update senden: " + ex.Message); lock (_pnLock) _pnUpdGesendet.Remove(key); }
                    finally { try { File.Delete(kopie); } catch { } }
                })
                { IsBackground = true }.Start();
            }
            catch { }
        }
        // Spielt eine empfangene Update-Datei nach bestandenem Selbsttest ein.
        static void PnUpdateEinspielen(string f)
        {
            // The version comes from the file name: "spirit-pcnetz-update-2.65.0.bin" gives
            // "2.65.0".
            string v = Path.GetFileNameWithoutExtension(f).Substring("spirit-pcnetz-update-".Length);
            try
            {
                // The file is discarded if updates are off, if SpiritDev.On or SpiritPaths.Has is
                // set, or if its version is not newer than 2.64.1.
                if (!PnUpdateAn() || SpiritDev.On || SpiritPaths.Has || VersionVergleich(v, "2.64.1") <= 0)
                {
                    File.Delete(f); return;
                }
                // In session 0 the file stays in the inbox untouched, and neither the flag nor the
                // file changes.
                if (Process.GetCurrentProcess().SessionId == 0) return; // erst mit Desktop-Sitzung
                // Only one install may proceed at a time. The flag is set here and cleared only on
                // failure.
                if (Interlocked.CompareExchange(ref _pnUpdLaeuft, 1, 0) != 0) return;
                // Unpacks into a temporary folder named after the version, using a fixed
                // executable name.
                string home = Path.Combine(Path.GetTempPath(), "ZenreVia_Update_" + v);
                Directory.CreateDirectory(home);
                string neu = Path.Combine(home, "Spirit-Core-Engine.exe");
                File.Copy(f, neu, true);
                File.Delete(f);
                string check = "";
                var ci = new ProcessStartInfo(neu, "--self-test")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, WorkingDirectory = home
                };
                // The self-test output is read to the end first, then the process gets up to 2
                // minutes to exit.
                using (var p = Process.Start(ci)) { check = p.StandardOutput.ReadToEnd(); p.WaitForExit(120000); }
                // Both markers must appear: "ok":true and the exact version taken from the file
                // name.
                if (check.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0
                    || check.IndexOf("\"version\":\"" + v + "\"", StringComparison.Ordinal) < 0)
                {
                    PnFehler("Update " + v + " abgelehnt: Selbsttest passt nicht");
                    Interlocked.Exchange(ref _pnUpdLaeuft, 0);
                    return;
                }
                PnFehler("Update " + v + " wird eingespielt (vorher 2.64.1)");
                // Starts the new build through the shell. The flag stays at 1, so this process
                // installs no further update.
                Process.Start(new ProcessStartInfo(neu) { UseShellExecute = true, WorkingDirectory = home });
            }
            catch (Exception ex)
            {
                // Any failure clears the flag and removes the received file, so it is not tried
                // again.
                PnFehler("Update " + v + ": " + ex.Message);
                Interlocked.Exchange(ref _pnUpdLaeuft, 0);
                try { File.Delete(f); } catch { }
            }
        }
        static void WachStart()
        {
            // Allows only one keep-awake loop.
            if (_wachLaeuft) return;
            _wachLaeuft = true;
            new Thread(delegate ()
            {
                try
                {
                    // WachBis is read again on every turn, so moving it later extends the loop.
                    // 0x80000001 (ES_CONTINUOUS | ES_SYSTEM_REQUIRED) is renewed every 20 s, and
                    // 0x80000000 alone clears the request at the end.
                    while (DateTime.Now < WachBis)
                    {
                        SetThreadExecutionState(0x80000001); // System wach halten
                        Thread.Sleep(20000);
                    }
                    SetThreadExecutionState(0x80000000);
                }
                catch { }
                _wachLaeuft = false;
            })
            { IsBackground = true }.Start();
        }

        // Rechenkraft: ein Freund rechnet seine Aufgabe auf MEINER Grafikkarte.
        // Nur die Aufgabe kommt, nur die Antwort geht zurueck.
        static bool RkErlaubt(Dictionary<string, object> f)
        {
            object v;
            // Only a boxed bool true counts. A missing key, a string "true" or a null friend gives
            // false.
            return f != null && f.TryGetValue("rechenkraft", out v) && v is bool && (bool)v;
        }
        static bool RechenkraftRoute(Stream s, string path, Dictionary<string, object> b, string fid, string fn)
        {
            // Returns false for any other path, so the caller can try its other routes.
            if (path != "/api/freund/rechenkraft" && path != "/api/freund/rechnen") return false;
            var fr = FrFind(fid);
            string[] eff = null;
            try { eff = BrainRouter.EffectiveLocal(_cfg); } catch { }
            // Pause/Besitzer-da: der Besitzer bleibt Herr über seine Grafikkarte
            bool pause = File.Exists(Path.Combine(Path.Combine(_vault, "02_Spirit_Brain_Memory"), "SPIRIT_PAUSE.flag"));
            // immer is true unless rechenkraft_immer is bool true. Setting it to true therefore
            // lends the GPU even while the owner is at the PC.
            bool immer = !_cfg.ContainsKey("rechenkraft_immer")
                || !(_cfg["rechenkraft_immer"] is bool) || !(bool)_cfg["rechenkraft_immer"];
            bool nutzungBesitzer = immer && !BesitzerWeg();
            if (path == "/api/freund/rechenkraft")
            {
                // The status query reports frei only if every condition holds. grund names the
                // first failing one, in the order nicht_freigegeben, keine_ki, pause, besitzer_da,
                // belegt. The model name is shown only if the friend is allowed and a local AI
                // exists.
                bool frei = RkErlaubt(fr) && eff != null && !pause && !nutzungBesitzer && _rkLaeuft == 0;
                Json(s, 200, new Dictionary<string, object>
                {{"ok", true}, {"frei", frei},
                 {"modell", RkErlaubt(fr) && eff != null ? eff[1] : ""},
                 {"gpu_gb", GpuGb()},
                 {"grund", !RkErlaubt(fr) ? "nicht_freigegeben" : eff == null ? "keine_ki"
                     : pause ? "pause" : nutzungBesitzer ? "besitzer_da"
                     : _rkLaeuft != 0 ? "belegt" : ""}});
                return true;
            }
            // For an unknown friend, RkErlaubt(null) is false, so the method returns here before
            // fr is used further down.
            if (!RkErlaubt(fr)) { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "nein", true }, { "error", "not shared" } }); return true; }
            if (nutzungBesitzer)
            { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", "owner at pc" }, { "grund", "besitzer_da" } }); return true; }
            if (pause || eff == null)
            { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", "no local ai" } }); return true; }
            // Claims the single compute slot. The finally block frees it on every return inside
            // the try, including the 400 reply.
            if (Interlocked.CompareExchange(ref _rkLaeuft, 1, 0) != 0)
            { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", "busy" } }); return true; }
            try
            {
                // Limits are 20000 characters for the system text, 12000 per message and 12
                // messages.
                string system = ChatStore.Short(Str(b, "system"), 20000);
                var msgs = new List<string[]>();
                object mo;
                b.TryGetValue("msgs", out mo);
                var list = mo as System.Collections.IEnumerable;
                // Strings are excluded because a string is itself enumerable. Entries with fewer
                // than two items are skipped, and any role other than "assistant" becomes "user".
                if (list != null && !(mo is string))
                    foreach (var x in list)
                    {
                        var l = x as System.Collections.IList;
                        if (l != null && l.Count >= 2)
                        {
                            string role = Convert.ToString(l[0]) == "assistant" ? "assistant" : "user";
                            msgs.Add(new[] { role, ChatStore.Short(Convert.ToString(l[1]), 12000) });
                            if (msgs.Count >= 12) break;
                        }
                    }
                if (msgs.Count == 0) { Json(s, 400, new Dictionary<string, object> { { "ok", false } }); return true; }
                DateTime jetzt = DateTime.Now;
                var verlauf = new StringBuilder();
                // Uses the same flattening as EigenePcKi: the last message has no role prefix.
                for (int i = 0; i < msgs.Count - 1; i++)
                    verlauf.Append(msgs[i][0] == "assistant" ? "Assistant: " : "User: ")
                           .Append(msgs[i][1]).Append("\n\n");
                verlauf.Append(msgs[msgs.Count - 1][1]);
                string modellInfo;
                // A null answer from the local model is reported as "ai error".
                string antwort = Audiobook.LocalWrite(system, verlauf.ToString(), _cfg, out modellInfo);
                if (antwort == null) { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", "ai error" } }); return true; }
                lock (_lock)
                {
                    // A missing or non-numeric counter starts from 0. The increment happens under
                    // _lock, and the configuration is saved afterwards.
                    object g; fr.TryGetValue("rechenkraft_genutzt", out g);
                    int z = 0; try { z = Convert.ToInt32(g); } catch { }
                    fr["rechenkraft_genutzt"] = z + 1;
                    fr["rechenkraft_zuletzt"] = DateTime.Now.ToString("s");
                }
                try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
                try
                {
                    // The log records only the friend's name and the duration in whole seconds,
                    // never the content.
                    CoreGuard.AuditLog(_vault, "INFO", "rechenkraft",
                        fn + " hat deine KI genutzt (" + (int)(DateTime.Now - jetzt).TotalSeconds + " s, Inhalt nicht gespeichert)");
                }
                catch { }
                Json(s, 200, new Dictionary<string, object>
                {{"ok", true}, {"antwort", antwort}, {"modell", eff[1]}, {"von", MeinName()}});
                return true;
            }
            finally { Interlocked.Exchange(ref _rkLaeuft, 0); }
        }
        static int GpuGb()
        {
            // A negative value means not yet probed. It is set to 0 before probing, so a failed or
            // missing nvidia-smi is cached as 0 and not tried again.
            if (_gpuGb >= 0) return _gpuGb;
            _gpuGb = 0;
            try
            {
                var ps = new System.Diagnostics.ProcessStartInfo("nvidia-smi",
                    "--query-gpu=memory.total --format=csv,noheader,nounits")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = System.Diagnostics.Process.Start(ps))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    int mb;
                    // Reads only the first line, that is the first GPU, and rounds MiB to GB: 8192
                    // gives 8, 11019 gives 11.
                    if (int.TryParse(o.Split('\n')[0].Trim(), out mb)) _gpuGb = (int)Math.Round(mb / 1024.0);
                }
            }
            catch { }
            return _gpuGb;
        }
        /// <summary>Abfrage an /api/freund/rechenkraft beim Freund – frei falsch, wenn er nicht erreichbar ist.</summary>
        public static Dictionary<string, object> FreundGpuStatus(string id)
        {
            var fr = FrFind(id);
            // An unknown friend gives ok false.
            if (fr == null) return new Dictionary<string, object> { { "ok", false } };
            try
            {
                // Waits up to 15 s. ok is forced to true on any reply. An exception becomes ok
                // true, frei false, nicht_erreichbar, so callers treat it as an ordinary "not
                // free" answer.
                var r = FrPost(Str(fr, "base"), "/api/freund/rechenkraft",
                    new Dictionary<string, object>(), Str(fr, "token"), 15000);
                r["ok"] = true;
                return r;
            }
            catch { return new Dictionary<string, object> { { "ok", true }, { "frei", false }, { "grund", "nicht_erreichbar" } }; }
        }
        /// <summary>Eine Aufgabe auf der Grafikkarte eines Freundes rechnen lassen.</summary>
        public static Dictionary<string, object> FreundAufgabe(string id, string text)
        {
            var fr = FrFind(id);
            text = (text ?? "").Trim();
            // An unknown friend or blank text is refused with a bare "?".
            if (fr == null || text.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "error", "?" } };
            // One user message, cut to 12000 characters to match the receiver's per-message limit.
            var msgs = new List<object> { new object[] { "user", ChatStore.Short(text, 12000) } };
            string system = "You are a helpful assistant. Do the task completely and carefully."
                + " Answer in the language of the task.";
            Dictionary<string, object> r;
            try
            {
                // Waits up to 10 minutes. Any exception, timeout included, becomes the "not
                // reachable" message in the catch below.
                r = FrPost(Str(fr, "base"), "/api/freund/rechnen",
                    new Dictionary<string, object> { { "system", system }, { "msgs", msgs } },
                    Str(fr, "token"), 600000);
                // Success needs ok true and a non-empty antwort.
                if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]) && Str(r, "antwort").Length > 0)
                {
                    try { CoreGuard.AuditLog(_vault, "INFO", "rechenkraft_nutzen", "Aufgabe auf dem PC von " + Str(fr, "name") + " gerechnet"); } catch { }
                    return new Dictionary<string, object>
                    { { "ok", true }, { "antwort", Str(r, "antwort") }, { "modell", Str(r, "modell") }, { "von", Str(fr, "name") } };
                }
                // Nein-Gruende des Freundes sauber in Klartext – nie die rohen Maschinenschluessel zeigen
                string grund = Str(r, "grund"), errk = Str(r, "error");
                // Checks the owner's presence first, then "not shared", then "busy". Every other
                // reason, such as "no local ai" or "ai error", becomes the "no AI ready" text.
                string nein = (grund == "besitzer_da" || errk == "owner at pc")
                    ? Lang.T(Str(fr, "name") + " is using the PC right now – it is only free while they are away.", Str(fr, "name") + " sitzt gerade selbst am PC – frei ist er nur, wenn er weg ist.")
                    : errk == "not shared"
                    ? Lang.T(Str(fr, "name") + " hasn't shared the graphics card with you.", Str(fr, "name") + " hat dir die Grafikkarte nicht freigegeben.")
                    : errk == "busy"
                    ? Lang.T("The PC is busy with another task – try again in a moment.", "Der PC rechnet gerade etwas anderes – gleich nochmal probieren.")
                    : Lang.T("The PC of " + Str(fr, "name") + " has no AI ready right now.", "Auf dem PC von " + Str(fr, "name") + " ist gerade keine KI bereit.");
                return new Dictionary<string, object>
                { { "ok", false }, { "error", nein } };
            }
            catch { return new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("The PC of " + Str(fr, "name") + " isn't reachable right now.", "Der PC von " + Str(fr, "name") + " ist gerade nicht erreichbar.") } }; }
        }
    }
}
