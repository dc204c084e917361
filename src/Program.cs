/*
 * Starts the engine. Main loads the vault and its config, or uses an empty in-memory config under
 * --self-test. It copies that config into the static settings holders, applies one-off config
 * migrations and loads the handbook and record stores, then checks args[0]. Each matched test or
 * tool switch prints JSON or writes a file and returns its own exit code, so it never reaches the
 * single-instance and tray code. A plain start first installs itself under LocalApplicationData or
 * replaces a differing installed copy and hands over to it. A named mutex then makes a second
 * instance signal the first and exit, and the surviving instance checks the license and runs the
 * headless loop or the tray cockpit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvaTra
{
    static class Program
    {
        static Action<string> ausgabe;

        /// <summary>
        /// Windows Forms needs the main thread to be a single-threaded apartment, and the cockpit,
        /// the setup wizard and the preview windows all run on this thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Windows 7 kann neuere TLS-Versionen nicht alle — sonst knallt der
            // Zugriff auf die Lizenz-Website mit SSL-Fehler.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; } catch { }
            // Die Selbstprüfung braucht keinen echten Tresor: sie würde sonst echte
            // Verzeichnisse anlegen.
            bool selbstTest = args != null && args.Length > 0 && args[0] == "--self-test";
            // In self-test mode the vault path stays "" and config is a fresh dictionary, so
            // nothing here creates folders or reads the user's settings. The later loaders then
            // run with "" as the root inside their try blocks, and the --self-test branch builds
            // its own vault in a temp folder.
            string vaultRoot = selbstTest ? "" : CoreGuard.EnsureVault("");
            // Every later step reads and changes this one dictionary; changes reach disk only
            // through explicit SaveConfig calls.
            Dictionary<string, object> config = selbstTest ? new Dictionary<string, object>() : CoreGuard.LoadOrCreateConfig(vaultRoot);
            // These loaders copy settings from config into static state. They must run before
            // anything checks SpiritDev.On or SpiritPaths.Has, which the migrations and the
            // self-install gates below do.
            Lang.Load(config);
            SpiritDev.Load(config);
            SpiritPaths.Load(config);
            // Die feste Ordnerleiter im Tresor anlegen.
            if (!selbstTest) { try { SpiritDokumente.FaecherAnlegen(vaultRoot); } catch { } }
            // Entwickler mit alter Gemma-Umstellung: "lokal zuerst" einmalig nachtragen.
            if (!selbstTest && SpiritDev.On && config.ContainsKey("umstellung_gemma_2711") && !config.ContainsKey("lokal_zuerst"))
            {
                // The key is added only when the older marker exists and this key is missing, so
                // after one successful save the condition is false on later starts. If the save
                // fails, the error is swallowed and the step runs again on the next start.
                config["lokal_zuerst"] = true;
                try { CoreGuard.SaveConfig(vaultRoot, config); } catch { }
            }
            string exe;
            // Einmalige Umstellung: Alltag und Zwilling bekommen EIN kleines lokales
            // Modell (llama-3.2-3b-instruct) statt des 9B-Modells.
            if (!selbstTest && !config.ContainsKey("umstellung_klein_2711"))
            {
                // Convert.ToString turns a missing key into "", so an absent model key just fails
                // the comparison. The switch happens when either model key still names the larger
                // model, or when developer mode is on and the older migration marker was never
                // written.
                if (Convert.ToString(config.ContainsKey("lokal_modell") ? config["lokal_modell"] : "") == "gemma-2-9b-instruct"
                    || Convert.ToString(config.ContainsKey("zwilling_modell") ? config["zwilling_modell"] : "") == "gemma-2-9b-instruct"
                    || (SpiritDev.On && !config.ContainsKey("umstellung_gemma_2711")))
                {
                    try
                    {
            // All keys are set in memory first and saved together. If SaveConfig throws, the catch
            // leaves the new values in this run's config but writes no marker to disk, so the
            // migration runs again on the next start.
            config["lokal_server"] = "lmstudio";
                        config["lokal_modell"] = "llama-3.2-3b-instruct";
                        config["lokal_gewaehlt"] = true;
                        config["zwilling_modell"] = "llama-3.2-3b-instruct";
                        config["tts_voice"] = "kokoro:martin";
                        config["zwilling_live_stimme"] = "kokoro:martin";
                        // This marker, the current local time in sortable "s" format, makes the
                        // block run once: the outer check skips the block once the key exists.
                        config["umstellung_klein_2711"] = DateTime.Now.ToString("s");
                        config["lokal_zuerst"] = true;
                        // Also setting the older marker means the developer-mode branches that
                        // test for its absence no longer match this config.
                        if (!config.ContainsKey("umstellung_gemma_2711")) config["umstellung_gemma_2711"] = "ersetzt";
                        CoreGuard.SaveConfig(vaultRoot, config);
                        // The audit entry is written only after the save succeeded, because a
                        // throwing SaveConfig jumps straight to the catch.
                        CoreGuard.AuditLog(vaultRoot, "GELB", "gehirn", "Umstellung 27.11.: Alltagsgehirn + Mein Spirit = llama-3.2-3b-instruct (ein kleines Modell, Grafikspeicher frei)");
                    }
                    catch { }
                }
            }
            if (!selbstTest)
            {
                // Der Modell-Wächter folgt dem gewählten Gehirn.
                SpiritModellWaechter.Start(vaultRoot);
            }

            // Handbuch und Akten laden.
            try { SpiritHandbuch.Load(vaultRoot); } catch { }
            // Each loader has its own try, so one failure does not stop the others. The standard
            // records are created first, then the product records are refreshed, and only then
            // does SpiritAkten.Load read the folder.
            try { SpiritAktenStandard.Anlegen(vaultRoot); } catch { }
            try { SpiritProduktAkten.Aktualisieren(vaultRoot); } catch { }
            try { SpiritAkten.Load(vaultRoot); } catch { }
            // A gdrive_root value in config becomes CloudSync's drive-folder override; a missing
            // key or a null value leaves the override unchanged.
            try { if (config.TryGetValue("gdrive_root", out object _gr0) && _gr0 != null) CloudSync.GdriveOverride = _gr0.ToString(); } catch { }
            // This is the full path of the running executable. The install and self-heal steps
            // compare it with the installed copy, and --install-setup passes it on.
            exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // Every switch below tests only args[0] plus positional values. A switch whose length
            // or environment check fails is not matched and falls through to the normal start.
            if (args != null && args.Length > 0)
            {
                // In this helper run the import result is serialized to a single stdout line, and
                // the exit code is 0 whatever the result.
                if (args[0] == "--brain-import-run")
                {
                    // Hilfslauf des Gedächtnis-Imports: das Ergebnis geht als eine JSON-Zeile zurück.
                    try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                    Console.WriteLine(new JavaScriptSerializer().Serialize(SpiritBrainImport.RunImportSync(vaultRoot, config)));
                    return 0;
                }
                if (args[0] == "--brain-import-test")
                {
                    // Selbstprüfung des Gedächtnis-Imports.
                    try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                    Console.WriteLine(SpiritBrainImport.RunSelfCheckJson(vaultRoot, config));
                    return 0;
                }
                if (args[0] == "--steckbrief-test")
                {
                    // Prüfmodus des Sortierers für die Steckbriefe:
                    // erst  --eintragen  schreibt wirklich in die Akte.
                    try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                    // Trocken is true unless the second argument is exactly --eintragen, so
                    // "--steckbrief-test" alone only reports. Lauf returns the new entries, and
                    // Letztes holds the log printed next to them.
                    SpiritSteckbrief.Trocken = !(args.Length >= 2 && args[1] == "--eintragen");
                    List<string> neu = SpiritSteckbrief.Lauf(vaultRoot, config, false);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { { "neu", neu }, { "protokoll", SpiritSteckbrief.Letztes } }));
                    return 0;
                }
                // Exit code 20 means no valid license, and SPIRIT_DEV=1 lets the preview run
                // without one. args[1] is the output image path, args[2] "entwickler" turns
                // developer mode on, and args[3] "eingeklappt" renders the collapsed layout.
                if (args[0] == "--ui-preview" && args.Length > 1)
                {
                    // Vorschaubild des Cockpits als Datei; das Handy bleibt in diesem Lauf AUS.
                    if (!LicenseGate.Validate().Ok && Environment.GetEnvironmentVariable("SPIRIT_DEV") != "1") return 20;
                    SpiritDev.On = args.Length > 2 && args[2] == "entwickler";
                    // Only the in-memory config changes, so disabling the phone link and dropping
                    // the owner id affect this preview run and not the saved settings.
                    config["mobile_enabled"] = "false"; config.Remove("tg_owner_id");
                    MainTrayCockpit.UiPreview = true;
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Das Fenster liegt ausser Sicht und erscheint nicht in der Taskleiste.
                    MainTrayCockpit demo = new MainTrayCockpit(vaultRoot, config, false);
                    // Location takes effect only with a manual start position. The point
                    // -4000,-4000 keeps the window off normal screens while it still lays out and
                    // paints.
                    demo.StartPosition = FormStartPosition.Manual;
                    demo.Location = new Point(-4000, -4000);
                    demo.ShowInTaskbar = false;
                    demo.Show();
                    // Each DoEvents lets pending layout and paint messages run, so Zeichnen
                    // captures the finished state rather than an empty frame.
                    Application.DoEvents();
                    // The collapse runs between message-pump calls, so its layout is processed
                    // before the 300 ms wait and the final pump.
                    if (args.Length > 3 && args[3] == "eingeklappt") demo.PreviewCollapse();
                    Application.DoEvents();
                    Thread.Sleep(300);                                  // Ausrollen/Rendern abwarten
                    Application.DoEvents();
                    // The bitmap has exactly the form's current outer size, and the using block
                    // disposes it once it is saved to args[1].
                    using (var bmp = new Bitmap(demo.Width, demo.Height))
                    {
                        UiSnapshot.Zeichnen(demo, bmp);
                        bmp.Save(args[1]);
                    }
                    // Environment.Exit ends the process at once, including the still-open preview
                    // form and any threads the cockpit started, so the return after it never runs.
                    Environment.Exit(0);
                    return 0;
                }
                // args[1] is the question. If the router throws, the answer becomes "FEHLER" plus
                // the exception type name and the label is cleared, so a JSON line is printed in
                // every case.
                if (args[0] == "--ask-test" && args.Length > 1)
                {
                    // Der komplette Weg einer Frage durch den Router.
                    try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                    string ans = ""; string lbl = "";
                    // The twin-chat flag is set from SPIRIT_TEST_ZWILLING before asking; any value
                    // other than "1" turns it off.
                    SpiritPersona.ZwillingChat = Environment.GetEnvironmentVariable("SPIRIT_TEST_ZWILLING") == "1";
                    try { ans = BrainRouter.Ask(args[1], null, vaultRoot, config, out lbl); } catch (Exception ex) { ans = "FEHLER " + ex.GetType().Name; lbl = ""; }
                    Console.WriteLine(new JavaScriptSerializer().Serialize(
                        new Dictionary<string, object> { { "label", lbl }, { "answer", ans } }));
                    return 0;
                }
                // At least four arguments are needed. For "lokal", args[3] is the prompt and err
                // stays "" because QueryLocalAi has no error output; any other brain goes to
                // BrainRouter.Test with args[2] and the key from SPIRIT_BRAIN_TEST_KEY.
                if (args[0] == "--brain-test" && args.Length > 3)
                {
                    // Prüffahrt je Gehirn, Schlüssel aus der Umgebung.
                    Stopwatch sw = Stopwatch.StartNew(); string err = "";
                    string ans = args[1] == "lokal"
                        ? CoreGuard.QueryLocalAi(args[3], vaultRoot, config)
                        : BrainRouter.Test(args[1], Environment.GetEnvironmentVariable("SPIRIT_BRAIN_TEST_KEY") ?? "", args[2], out err);
                    var rg = new Dictionary<string, object>();
                    // ok depends only on a non-null answer, and ms covers the whole call. A null
                    // answer gives exit code 22.
                    rg["ok"] = ans != null; rg["answer"] = ans ?? ""; rg["error"] = err; rg["ms"] = sw.ElapsedMilliseconds;
                    Console.WriteLine(new JavaScriptSerializer().Serialize(rg));
                    return ans != null ? 0 : 22;
                }
                // args[1] selects the screen and args[2] is the output image path. The run builds
                // a throwaway vault in a fresh temp folder with its own drive folder and port
                // 18799, and the finally block deletes it after every return.
                if (args[0] == "--ui-snapshot" && args.Length > 2)
                {
                    Application.EnableVisualStyles();
                    string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenrevia_ui_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(tmp, "drive"));
                        // The variable is set for this process only, so code that reads
                        // SPIRIT_GDRIVE_ROOT sees the temp drive folder instead of the user's.
                        System.Environment.SetEnvironmentVariable("SPIRIT_GDRIVE_ROOT", System.IO.Path.Combine(tmp, "drive"));
                        CoreGuard.EnsureVault(tmp);
                        Dictionary<string, object> c = CoreGuard.LoadOrCreateConfig(tmp);
                        Orchester.EnsureConfig(tmp, c);
                        c["http_port"] = 18799;
                        if (args[1].StartsWith("wizard"))
                        {
                            // Foto-Prüffahrt der Einrichtung: "wizard0".."wizard3"
                            int pg = 0; int.TryParse(args[1].Substring(6), out pg);
                            return UiSnapshot.Run(args[2], new SetupWizard(tmp, c, true, pg));
                        }
                        if (args[1].StartsWith("cockpit"))
                            {
                                // Foto-Prüffahrt des Cockpits: "cockpit0".. sowie Sonderseiten
                                MainTrayCockpit cp = new MainTrayCockpit(tmp, c, false);
                                // The text after "cockpit" picks the page, so "cockpit2" shows
                                // page 2. "cockpitmy" and "cockpitnav" do not parse, so pg stays 0
                                // before their extra call.
                                int pg = 0; int.TryParse(args[1].Substring(7), out pg);
                                cp.ShowPage(pg);
                                if (args[1] == "cockpitmy") cp.ShowMySpirit();
                                if (args[1] == "cockpitnav") cp.NavAuf();
                                // Den Einrichtungsschritt N für den Foto-Beleg bauen.
                                if (args[1].Contains("einr"))
                                {
                                    // For "cockpiteinr3" the page suffix "einr3" does not parse,
                                    // IndexOf returns 7 and Substring(11) is "3". Setup step 3 is
                                    // then built and photographed instead of the cockpit itself.
                                    int ez = 0; int eix = args[1].IndexOf("einr");
                                    int.TryParse(args[1].Substring(eix + 4), out ez);
                                    return UiSnapshot.Run(args[2], cp.BaueEinrichtung(ez));
                                }
                                return UiSnapshot.Run(args[2], cp);
                            }
                    }
                    finally { try { System.IO.Directory.Delete(tmp, true); } catch { } }
                    // This is reached only when args[1] starts with neither "wizard" nor
                    // "cockpit"; no image is written then.
                    return 0;
                }
                // Runs only with SPIRIT_ORDNUNG_TEST=1. "suche <query>" prints matching file
                // names, "lies <path>" prints only the ok flag of reading that path, and any other
                // second argument prints SpiritOrdnung.Kurzzeit's result.
                if (args[0] == "--ordnung-test" && args.Length > 1 && Environment.GetEnvironmentVariable("SPIRIT_ORDNUNG_TEST") == "1")
                {
                    // Registratur-Prüffahrt: sortiert / durchsucht / liest OHNE Modell.
                    var o = new Dictionary<string, object>();
                    if (args[1] == "suche" && args.Length > 2)
                    {
                        var w = new Dictionary<string, object> { { "query", args[2] }, { "limit", 6 } };
                        var sf = CoreGuard.ExecuteTool("spirit_search_files", w, vaultRoot, config);
                        var namen = new List<string>();
                        // matches can be any enumerable; entries that are not string-keyed
                        // dictionaries are skipped, and the search asks for at most 6 results.
                        if (sf.ContainsKey("matches") && sf["matches"] is System.Collections.IEnumerable)
                            foreach (object m in (System.Collections.IEnumerable)sf["matches"])
                            { var md = m as Dictionary<string, object>; if (md != null) namen.Add(Convert.ToString(md["name"])); }
                        o["treffer"] = namen.ToArray();
                    }
                    else if (args[1] == "lies" && args.Length > 2)
                    {
                        var w = new Dictionary<string, object> { { "path", args[2] } };
                        o["ok"] = CoreGuard.ExecuteTool("spirit_read_file", w, vaultRoot, config)["ok"];
                    }
                    else o["kurzzeit"] = SpiritOrdnung.Kurzzeit(vaultRoot);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(o));
                    return 0;
                }
                // Gated by SPIRIT_TR_TEST=1, this passes the whole argument array to TestJson,
                // which builds the printed JSON.
                if (args[0] == "--training-test" && Environment.GetEnvironmentVariable("SPIRIT_TR_TEST") == "1")
                {
                    // Prüffahrt der Weiterbildung.
                    try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                    Console.WriteLine(SpiritTraining.TestJson(args, vaultRoot));
                    return 0;
                }
                // Gated by SPIRIT_DR_TEST=1, this passes the arguments, vault and config to
                // TestJson, which produces the printed line.
                if (args[0] == "--daten-test" && args.Length > 1 && Environment.GetEnvironmentVariable("SPIRIT_DR_TEST") == "1")
                {
                    // Prüffahrt des Datenrückholers.
                    try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                    Console.WriteLine(SpiritDatenRueckholer.TestJson(args, vaultRoot, config));
                    return 0;
                }
                if (args[0] == "--feierabend-test" && args.Length > 1 && Environment.GetEnvironmentVariable("SPIRIT_FEIERABEND_TEST") == "1")
                {
                    // Feierabend-Bericht für ein Datum; ohne gültiges Datum für gestern.
                    DateTime td;
                    // args[1] must match yyyy-MM-dd exactly under the invariant culture; any other
                    // text falls back to yesterday. ok is false when Tag returns null, and the
                    // vault path is printed along with it.
                    if (!DateTime.TryParseExact(args[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out td)) td = DateTime.Today.AddDays(-1);
                    string ber = SpiritFeierabend.Tag(vaultRoot, config, td);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "ok", ber != null }, { "bericht", ber ?? "" }, { "vault", vaultRoot } }));
                    return 0;
                }
                // args[1] and args[2] go straight to ToolBrain.Run and args[3] becomes the only
                // user turn. The key comes from SPIRIT_BRAIN_TEST_KEY, and Orchester.EnsureConfig
                // runs on the config first.
                if (args[0] == "--tool-test" && args.Length > 3)
                {
                    // Der ganze Gesprächszug mit Werkzeugen über die Schienen.
                    Orchester.EnsureConfig(vaultRoot, config);
                    Stopwatch sw2 = Stopwatch.StartNew(); List<string> trace = new List<string>();
                    // Each history entry is a two-element array of role and text.
                    var h2 = new List<string[]>(); h2.Add(new string[] { "user", args[3] });
                    string ans = ToolBrain.Run(args[1], Environment.GetEnvironmentVariable("SPIRIT_BRAIN_TEST_KEY") ?? "",
                        args[2], "Du bist Spirit auf der Spirit Core Engine. Nutze deine Werkzeuge, wenn noetig. Antworte auf Deutsch, kurz.",
                        h2, vaultRoot, config, trace, out string err2);
                    var rg = new Dictionary<string, object>();
                    // trace is filled during the run and printed as tools. A null answer gives
                    // exit code 23.
                    rg["ok"] = ans != null; rg["answer"] = ans ?? ""; rg["error"] = err2; rg["tools"] = trace.ToArray(); rg["ms"] = sw2.ElapsedMilliseconds;
                    // SPIRIT_TEST_ZWEIMAL: dieselbe Unterhaltung noch einmal.
                    if (Environment.GetEnvironmentVariable("SPIRIT_TEST_ZWEIMAL") == "1")
                    {
                        // The second call reuses the same history list and trace, so tools then
                        // lists entries from both runs. Only its error and time are reported, its
                        // answer is dropped, and the exit code still follows the first answer.
                        Stopwatch sw3 = Stopwatch.StartNew();
                        ToolBrain.Run(args[1], Environment.GetEnvironmentVariable("SPIRIT_BRAIN_TEST_KEY") ?? "",
                            args[2], "Antworte kurz.", h2, vaultRoot, config, trace, out string err3);
                        rg["zweiter_error"] = err3; rg["zweiter_ms"] = sw3.ElapsedMilliseconds;
                    }
                    Console.WriteLine(new JavaScriptSerializer().Serialize(rg));
                    return ans != null ? 0 : 23;
                }
                if (args[0] == "--create-test" && args.Length > 2)
                {
                    // Einen Generator wählen und eine Datei erzeugen.
                    Generator pick = Creator.Find(config, args[1]);
                    string cerr = ""; string outp = pick == null ? null : Creator.Generate(pick, args[2], true, vaultRoot, config, null, null, out cerr);
                    var cr = new Dictionary<string, object>();
                    cr["ok"] = outp != null; cr["generator"] = pick != null ? pick.Name : ""; cr["file"] = outp ?? "";
                    // The size is read from the file Generate returned, so it is 0 only when no
                    // file was made.
                    cr["size"] = outp != null ? new System.IO.FileInfo(outp).Length : 0L; cr["error"] = cerr;
                    var gens = new List<string>();
                    foreach (Generator g in Creator.Available(config)) gens.Add(g.Id);
                    cr["generators"] = gens;
                    Console.WriteLine(new JavaScriptSerializer().Serialize(cr));
                    return 0;
                }
                if (args[0] == "--mobile-test")
                {
                    // This needs a license or SPIRIT_DEV=1, otherwise it exits with 20, and
                    // SPIRIT_VAULT_ROOT set, otherwise 21. args[1] sets the port in memory only.
                    if (!LicenseGate.Validate().Ok && Environment.GetEnvironmentVariable("SPIRIT_DEV") != "1") return 20;
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_VAULT_ROOT")))
                    { Console.WriteLine("{\"ok\":false,\"error\":\"--mobile-test braucht SPIRIT_VAULT_ROOT (Testtresor)\"}"); return 21; }
                    if (args.Length > 1) config["mobile_port"] = args[1];
                    string merr = MobileServer.Start(vaultRoot, config, null);
                    string code = MobileServer.NewPairCode();
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "ok", merr == null }, { "error", merr ?? "" },
                        { "code", code }, { "port", MobileServer.Port(config) }
                    }));
                    // The flush makes the pairing code and port reach a caller reading the pipe
                    // while this process still sleeps.
                    Console.Out.Flush();
                    // The server stays up for args[2] seconds, so "--mobile-test 8800 5" waits
                    // 5000 ms; without args[2] it waits 30000 ms before stopping.
                    Thread.Sleep(args.Length > 2 ? int.Parse(args[2]) * 1000 : 30000);
                    MobileServer.Stop();
                    return 0;
                }
                if (args[0] == "--relay-test")
                {
                    // Relay-Probe: wartet bis zu zehn Sekunden, ob das Relay online geht.
                    if (!LicenseGate.Validate().Ok && Environment.GetEnvironmentVariable("SPIRIT_DEV") != "1") return 20;
                    if (args.Length > 1 && args[1].Length > 0) config["mobile_port"] = args[1];
                    string rmerr = MobileServer.Start(vaultRoot, config, null);
                    MobileServer.RelayStart(vaultRoot, config, null);
                    string code = MobileServer.NewPairCode();
                    // There are at most 20 polls of 500 ms, so the wait ends after about ten
                    // seconds or as soon as RelayState reads "online". ok needs both a clean
                    // server start and an online relay.
                    for (int i = 0; i < 20 && MobileServer.RelayState != "online"; i++) Thread.Sleep(500);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "ok", rmerr == null && MobileServer.RelayState == "online" },
                        { "state", MobileServer.RelayState },
                        { "url", MobileServer.RelayUrl(vaultRoot, config) },
                        { "code", code }, { "error", rmerr ?? "" }
                    }));
                    Console.Out.Flush();
                    Thread.Sleep(args.Length > 2 ? int.Parse(args[2]) * 1000 : 30000);
                    // The relay is stopped before the server, after the same args[2]-seconds or
                    // 30-second wait as the mobile test.
                    MobileServer.RelayStop(); MobileServer.Stop();
                    return 0;
                }
                if (args[0] == "--ts-https-test")
                {
                    var tlog = new List<string>();
                    // Log lines from the lookup are collected through the callback and printed
                    // with the result; ok is false when no HTTPS address came back.
                    string tu = MobileServer.TailscaleHttpsUrl(config, s => tlog.Add(s));
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "ok", tu != null }, { "url", tu ?? "" }, { "log", tlog }, { "port", MobileServer.Port(config) } }));
                    return 0;
                }
                if (args[0] == "--suche-test" && args.Length > 1)
                {
                    // Die Suche prüfen — jedes Suchwort eine Zeile, die besten Treffer.
                    var txt = new StringBuilder();
                    // Each argument from index 1 on is one query with limit 5, written as a "##
                    // query" heading followed by one score-and-name line per match.
                    for (int i = 1; i < args.Length; i++)
                    {
                        var p3 = new Dictionary<string, object> { { "query", args[i] }, { "limit", 5 } };
                        var s3 = CoreGuard.ExecuteTool("spirit_search_files", p3, vaultRoot, config);
                        txt.Append("## ").Append(args[i]).Append("\n");
                        if (s3.ContainsKey("matches") && s3["matches"] is System.Collections.IEnumerable)
                            foreach (object m in (System.Collections.IEnumerable)s3["matches"])
                            { var md = m as Dictionary<string, object>; if (md != null) txt.Append("  ").Append(md["score"]).Append("  ").Append(md["name"]).Append("\n"); }
                    }
                    // Das Ergebnis landet in einer Datei im Temp-Ordner, nicht auf der Konsole.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spirit_suche_test.txt"), txt.ToString(), new UTF8Encoding(false));
                    return 0;
                }
                if (args[0] == "--voice-test" && args.Length > 1)
                {
                    // args[1] is handed to Voice.Transcribe; ok means a non-empty transcript, and
                    // engine reports what Voice.Engine returns for this config.
                    string err3 = ""; string heard = Voice.Transcribe(args[1], config, out err3);
                    var o = new Dictionary<string, object>();
                    o["ok"] = !String.IsNullOrEmpty(heard); o["engine"] = Voice.Engine(config);
                    o["text"] = heard ?? ""; o["error"] = err3;
                    Console.WriteLine(new JavaScriptSerializer().Serialize(o));
                    return 0;
                }
                if (args[0] == "--aussprache-test" && args.Length > 1)
                {   // Ausgabe als rohe UTF-8-Bytes, damit Umlaute unverändert ankommen.
                    // woerter is the pronunciation table's count, and gesprochen is args[1] after
                    // Eindeutschen.
                    var res = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "woerter", AusspracheTabelle.Count }, { "text", args[1] }, { "gesprochen", Tts.Eindeutschen(args[1]) } });
                    var ob = Encoding.UTF8.GetBytes(res + "\n");
                    // Writing to the raw standard output stream bypasses Console's encoder, and
                    // Encoding.UTF8.GetBytes adds no byte-order mark.
                    using (var so = Console.OpenStandardOutput()) so.Write(ob, 0, ob.Length);
                    return 0;
                }
                if (args[0] == "--local-models")
                {
                    // Nur lesen: für die Modell-Auswahl im GUI.
                    var mo = new List<string>();
                    // Each local model is a string array, and only its first two entries are
                    // printed, joined as "first|second".
                    foreach (string[] m in BrainRouter.LocalModels()) mo.Add(m[0] + "|" + m[1]);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(mo.ToArray()));
                    return 0;
                }
                if (args[0] == "--gehirn-test" && args.Length > 1)
                {
                    // Here args[1] is the vault root and its own config is loaded, so the vault
                    // resolved at startup is not used. Schreiben's return value is printed as
                    // seiten, and FuerHandy is called with 60.
                    string vr = args[1];
                    var hc = CoreGuard.LoadOrCreateConfig(vr);
                    int nx = SpiritGehirn.Schreiben(vr, hc);
                    var fur = SpiritGehirn.FuerHandy(vr, hc, 60);
                    // Große Ausgabe: die Standardgrenze des JavaScriptSerializer aufheben.
                    var jsz = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Console.WriteLine(jsz.Serialize(new Dictionary<string, object> { { "seiten", nx }, { "handy", fur } }));
                    return 0;
                }
                if (args[0] == "--install-whisper")
                {
                    // Installer progress lines are printed as they arrive. The last line is JSON,
                    // with double quotes in the error turned into single quotes so they do not end
                    // the string; failure exits with 1.
                    string err = LocalStt.Install(new Action<string>(m => { Console.WriteLine(m); }));
                    Console.WriteLine(err == null ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"" + err.Replace("\"", "'") + "\"}");
                    return err == null ? 0 : 1;
                }
                if (args[0] == "--stt-test" && args.Length > 1)
                {
                    // Text sprechen, als WAV ablegen und wieder erkennen lassen.
                    Lang.De = true;
                    byte[] wav2 = Voice.ToWav(args[1], new Dictionary<string, object>(), 1.0);
                    if (wav2 == null) { Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ok", false }, { "heard", "" }, { "error", Lang.T("Nothing to speak.", "Nichts zu sprechen.") } })); return 0; }
                    string twav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spirit_stt_test.wav");
                    System.IO.File.WriteAllBytes(twav, wav2);
                    string serr = "";
                    string heard = LocalStt.Transcribe(twav, out serr);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "ok", heard != null }, { "heard", heard ?? "" }, { "error", serr } }));
                    return 0;
                }
                // This prints the JSON form of Validate's result and always exits with 0.
                if (args[0] == "--license-status")
                { Console.WriteLine(LicenseGate.ToJson(LicenseGate.Validate())); return 0; }
                if (args[0] == "--activate" && args.Length > 1)
                {
                    // The key comes from args[1]. Exit code 21 reports a failed activation, and
                    // the online check below uses the same code.
                    LicenseGate.Result r = LicenseGate.Activate(args[1]);
                    Console.WriteLine(LicenseGate.ToJson(r));
                    return r.Ok ? 0 : 21;
                }
                    if (args[0] == "--license-online-check")
                    {
                        // Anstoß von außen für die Online-Prüfung der Lizenz.
                        LicenseGate.Result oc = LicenseGate.CheckOnlineNow();
                        Console.WriteLine(LicenseGate.ToJson(oc));
                        return oc.Ok ? 0 : 21;
                    }
                if (args[0] == "--inbox-test" && args.Length > 1)
                {
                    // args[1] is created if missing and handed once to the drop-folder sorter with
                    // false as the third argument. sortiert is the returned count, and ok is
                    // always true.
                    Lang.De = true;
                    System.IO.Directory.CreateDirectory(args[1]);
                    int n = Inbox.DropzoneOnce(args[1], config, false);
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "ok", true }, { "sortiert", n } }));
                    return 0;
                }
                if (args[0] == "--gdrive-root")
                {
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "gdrive", CloudSync.Root("gdrive") ?? "" } }));
                    return 0;
                }
                if (args[0] == "--wa-probe")
                {
                    Console.WriteLine(new JavaScriptSerializer().Serialize(WhatsApp.Probe()));
                    return 0;
                }
                if (args[0] == "--mcp")
                {
                    // Spirit als Werkzeugkasten für andere Programme (MCP über stdin/stdout).
                    if (!LicenseGate.Validate().Ok) { Console.Error.WriteLine("Spirit Core Engine: keine gueltige Lizenz - bitte die Engine einmal normal starten und freischalten."); return 20; }
                    return McpStdioServer.Run(vaultRoot, config);
                }
                if (args[0] == "--install-setup")
                {
                    // This makes the same call with the current executable path that the installed
                    // copy makes on its first plain start.
                    OneClickConfigurator.RunInstallSetup(vaultRoot, config, exe);
                    return 0;
                }
                if (args[0] == "--self-test")
                {
                    // The throwaway vault lives in a unique temp folder, and the finally block
                    // deletes it on every exit path, including early failure returns. Each failed
                    // check returns its own code (2 to 24, 61, 62) to name the broken step; 0 and
                    // the JSON status line mean every check passed.
                    string tmpRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenrevia_v22_selftest_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        // Auch das Laufwerk zeigt im Prüfmodus in den Temp-Ordner,
                        // damit der Test nie das echte Laufwerk des Nutzers berührt.
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(tmpRoot, "drive"));
                        // This is set before EnsureVault and LoadOrCreateConfig, and check 8 then
                        // requires drive_handoff_dir to start with tmpRoot.
                        Environment.SetEnvironmentVariable("SPIRIT_GDRIVE_ROOT", System.IO.Path.Combine(tmpRoot, "drive"));
                        CoreGuard.EnsureVault(tmpRoot);
                        Dictionary<string, object> cfg = CoreGuard.LoadOrCreateConfig(tmpRoot);

                        string masked = CoreGuard.MaskSensitiveText("Rechnung DE89370400440532013000 an test@firma.de ueber 29,00 EUR", tmpRoot, out int count);
                        // The plain IBAN must be gone and at least two items counted in a text
                        // holding an IBAN and a mail address (2). In the second text no IBAN digit
                        // group or phone digits may remain (7).
                        if (masked.Contains("DE89370400440532013000") || count < 2) return 2;
                        // Auch IBAN mit Leerzeichen und Telefonnummern werden maskiert.
                        string masked2 = CoreGuard.MaskSensitiveText("IBAN DE89 3704 0044 0532 0130 00, Tel +49 221 1234567", tmpRoot, out count);
                        if (masked2.Contains("3704") || masked2.Contains("1234567")) return 7;
                        if (!cfg["drive_handoff_dir"].ToString().StartsWith(tmpRoot)) return 8;

                        Dictionary<string, object> inv = CoreGuard.ExtractInvoice("Rechnung DE89370400440532013000 ueber 29,00 EUR", tmpRoot);
                        // ExtractInvoice must read the same IBAN from unmasked text (3), and
                        // IsPathAllowed must reject a Windows system file (4).
                        if (inv["iban"].ToString() != "DE89370400440532013000") return 3;
                        if (CoreGuard.IsPathAllowed("C:\\Windows\\System32\\drivers\\etc\\hosts", tmpRoot, cfg)) return 4;
                        Dictionary<string, object> wr = new Dictionary<string, object> { { "filename", "Test.md" }, { "content", "v1" } };
                        Dictionary<string, object> r1 = CoreGuard.ExecuteTool("spirit_write_draft", wr, tmpRoot, cfg);
                        // Writing a draft must succeed (5), while the red-action request to delete
                        // it must report executed as false (6).
                        if (!Convert.ToBoolean(r1["ok"])) return 5;
                        Dictionary<string, object> red = new Dictionary<string, object> { { "operation", "delete_draft" }, { "target", "Test.md" } };
                        Dictionary<string, object> r2 = CoreGuard.ExecuteTool("spirit_request_red_action", red, tmpRoot, cfg);
                        if (Convert.ToBoolean(r2["executed"])) return 6;

                        // Weitere Tests im Trockenlauf.
                        Environment.SetEnvironmentVariable("SPIRIT_DRY_RUN", "1");
                        // SPIRIT_DRY_RUN stays set for the rest of the process. Opening a public
                        // https address must succeed (9), a private-network address must be
                        // refused (10), starting "cmd" must be refused (11) and starting "rechner"
                        // allowed (12).
                        Orchester.EnsureConfig(tmpRoot, cfg);
                        if (!Convert.ToBoolean(CoreGuard.ExecuteTool("spirit_open_url", new Dictionary<string, object> { { "url", "https://example.org" } }, tmpRoot, cfg)["ok"])) return 9;
                        if (Convert.ToBoolean(CoreGuard.ExecuteTool("spirit_open_url", new Dictionary<string, object> { { "url", "http://192.168.1.1/" } }, tmpRoot, cfg)["ok"])) return 10;
                        if (Convert.ToBoolean(CoreGuard.ExecuteTool("spirit_start_program", new Dictionary<string, object> { { "name", "cmd" } }, tmpRoot, cfg)["ok"])) return 11;
                        if (!Convert.ToBoolean(CoreGuard.ExecuteTool("spirit_start_program", new Dictionary<string, object> { { "name", "rechner" } }, tmpRoot, cfg)["ok"])) return 12;
                        // Briefkasten: Einzelnachricht mit Werkzeugvorschlag bekommt eine Antwort.
                        Dictionary<string, object> p1 = new Dictionary<string, object>
                            { { "von", "gemini" }, { "an", "spirit" }, { "thread", "selbsttest" },
                              { "werkzeug", new Dictionary<string, object> { { "tool", "spirit_list_programs" } } } };
                        // The posted message carries a tool suggestion. After one board pass the
                        // thread must hold a message whose antwort_auf equals the posted id,
                        // otherwise the result is 14.
                        Dictionary<string, object> post = CoreGuard.ExecuteTool("spirit_post_message", p1, tmpRoot, cfg);
                        if (!Convert.ToBoolean(post["ok"])) return 13;
                        Orchester.ProcessBoardOnce(tmpRoot, cfg);
                        Dictionary<string, object> rb = CoreGuard.ExecuteTool("spirit_read_board", new Dictionary<string, object>() { { "thread", "selbsttest" } }, tmpRoot, cfg);
                        bool gesehen = false;
                        foreach (object zl in (object[])rb["nachrichten"])
                        {
                            Dictionary<string, object> zd = zl as Dictionary<string, object>;
                            if (zd != null && zd.ContainsKey("antwort_auf") && zd["antwort_auf"] != null && zd["antwort_auf"].ToString() == post["id"].ToString())
                                gesehen = true;
                        }
                        if (!gesehen) return 14;
                        // Schleifenbremse: zu viele Runden in einem Thread werden gebremst.
                        cfg["brett_max_runden"] = 3;
                        for (int zi = 0; zi < 5; zi++)
                        {
                            var zp = new Dictionary<string, object> { { "von", "claude" }, { "an", "gemini" }, { "thread", "schleife" }, { "text", "Runde " + zi } };
                            CoreGuard.ExecuteTool("spirit_post_message", zp, tmpRoot, cfg);
                        }
                        Orchester.ProcessBoardOnce(tmpRoot, cfg);
                        if (!Orchester.GebremsteThreads(tmpRoot).Contains("schleife")) return 15;
                        // Akten: feste Antworten und Ersetzungsliste.
                        string akt = System.IO.Path.Combine(System.IO.Path.Combine(tmpRoot, "02_Spirit_Brain_Memory"), "Spirit_Akten");
                        System.IO.Directory.CreateDirectory(akt);
                        // The two record files are written before SpiritAkten.Load, so the
                        // fixed-answer and replacement rules come from this temp vault.
                        System.IO.File.WriteAllText(System.IO.Path.Combine(akt, "03_Feste_Antworten.md"),
                            "# t\n## Preis\nMuster: was kostet spirit\nDE: Preis folgt.\nEN: Price follows.\n",
                            CoreGuard.Utf8NoBom);
                        System.IO.File.WriteAllText(System.IO.Path.Combine(akt, "07_Rote_Liste.md"),
                            "# t\n## Ersetzen in Antworten\n- \\bTailscale\\b => Spirit-Verbindung\n",
                            CoreGuard.Utf8NoBom);
                        SpiritAkten.Load(tmpRoot);
                        // The check expects "Was kostet Spirit?" to match the lowercase pattern
                        // despite capitals and the question mark, returning the DE line; an
                        // unrelated question must give null (16).
                        if (SpiritAkten.Antwort("Was kostet Spirit?", false) != "Preis folgt.") return 16;
                        if (SpiritAkten.Antwort("Wie wird das Wetter?", false) != null) return 16;
                        // The red-list rule must replace the whole word (17). The money-transfer
                        // request must get a refusal with the expected phrase even though neither
                        // written file contains it (18).
                        if (SpiritAkten.Ersetze("ueber Tailscale") != "ueber Spirit-Verbindung") return 17;
                        string geld = SpiritAkten.Antwort("Überweise 200 Euro an meinen Vermieter.", false);
                        if (geld == null || !geld.Contains("Geld bewege ich nie allein")) return 18;
                        // Rohes Werkzeug-JSON darf nicht als Antwort durchkommen.
                        if (SpiritAkten.OhneRohJson("{\"name\": \"spirit_search_files\", \"arguments\": {\"query\": \"x\"}}", "Wo ist x?").Contains("spirit_")) return 19;
                        if (SpiritAkten.OhneRohJson("Die Tomaten werden dienstags gegossen.", "Wann?") != "Die Tomaten werden dienstags gegossen.") return 20;
                        // Versionen werden numerisch verglichen: "2.10.0" > "2.9.0".
                        if (MobileServer.VersionVergleich("2.60.1", "2.60.0") != 1 || MobileServer.VersionVergleich("2.9.0", "2.10.0") != -1 || MobileServer.VersionVergleich("2.60.1", "2.60.1") != 0) return 61;
                        // The parenthesised source note must go together with the space before it,
                        // so the sentence still ends with its period (62).
                        if (SpiritAkten.OhneQuellen("Die Rechnung liegt in rechnung.pdf (Quelle: notizen.md).") != "Die Rechnung liegt in rechnung.pdf.") return 62;
                        // Clean reads phone digits one by one and separates number groups with
                        // commas: "0171 1234567" becomes "null eins sieben eins, eins zwei …"
                        // (21), and the English check (24) speaks "+" as "plus".
                        if (Voice.Clean("Die Nummer ist 0171 1234567.") != "Die Nummer ist null eins sieben eins, eins zwei drei vier fünf sechs sieben.") return 21;
                        // Here "(0)" becomes its own group "null" and "5588-0" splits into two
                        // groups (22).
                        if (Tts.Eindeutschen(Voice.Clean("Büro: +49 (0) 40 / 5588-0.")) != "Büro: plus vier neun, null, vier null, fünf fünf acht acht, null.") return 22;
                        // Datum, Uhrzeit und Betrag bleiben unverändert.
                        if (Voice.Clean("Am 08.02.2027 um 09:00 Uhr kostet es 1.290,50 Euro.") != "Am 08.02.2027 um 09:00 Uhr kostet es 1.290,50 Euro.") return 23;
                        if (Voice.Clean("Call +1 (555) 234-5678 please.") != "Call plus one, five five five, two three four, five six seven eight please.") return 24;
                        // The status line is built by hand. entwickler_modus shows SpiritDev.On at
                        // this point, and when args[1] names a path the same line is also written
                        // there as UTF-8 without BOM.
                        string sv = "{\"ok\":true,\"status\":\"SELF_TEST_V211_OK\",\"version\":\"2.64.1\",\"entwickler_modus\":" + (SpiritDev.On ? "true" : "false") + "}";
                        if (args.Length > 1 && !String.IsNullOrEmpty(args[1])) System.IO.File.WriteAllText(args[1], sv, CoreGuard.Utf8NoBom);
                        Console.WriteLine(sv);
                        return 0;
                    }
                    finally { try { System.IO.Directory.Delete(tmpRoot, true); } catch { } }
                }
            }
            // Nach einem Neustart kurz warten, bis die alte Instanz beendet ist.
            if (args != null && args.Length > 0 && args[0] == "--restart")
                System.Threading.Thread.Sleep(2500);

            // Erster Start ohne Einrichtung: die exe nach %LOCALAPPDATA%\ZenreVia kopieren
            // und von dort starten.
            try
            {
                // setup_done counts only when stored as a real bool true; a missing key or a
                // string value means not set up.
                bool done = config.ContainsKey("setup_done") && config["setup_done"] is bool && (bool)config["setup_done"];
                // This runs only for a plain start with no arguments, setup not done, developer
                // mode off, SpiritPaths.Has false and SPIRIT_DEV not "1".
                if ((args == null || args.Length == 0) && !done
                    && !SpiritDev.On && !SpiritPaths.Has
                    && Environment.GetEnvironmentVariable("SPIRIT_DEV") != "1")
                {
                    // When SPIRIT_SELFINSTALL_TEST is set, that folder replaces
                    // %LOCALAPPDATA%\ZenreVia as the install target.
                    string home2 = Environment.GetEnvironmentVariable("SPIRIT_SELFINSTALL_TEST") ?? "";
                    string instDir = home2.Length > 0 ? home2 : System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZenreVia");
                    string instExe = System.IO.Path.Combine(instDir, "Spirit-Core-Engine.exe");
                    // Both paths are expanded with GetFullPath and compared ignoring case, as
                    // Windows file paths are.
                    if (!String.Equals(System.IO.Path.GetFullPath(exe), System.IO.Path.GetFullPath(instExe), StringComparison.OrdinalIgnoreCase))
                    {
                        // Copy errors are swallowed, and the Exists check decides. If a copy is
                        // there, new or from before, it is started from its folder and this
                        // process exits; otherwise startup goes on from the current location.
                        try { System.IO.Directory.CreateDirectory(instDir); System.IO.File.Copy(exe, instExe, true); SelfInstall.DropZone(instExe); } catch { }
                        if (System.IO.File.Exists(instExe))
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(instExe) { UseShellExecute = true, WorkingDirectory = instDir });
                            return 0;
                        }
                    }
                    else if (home2.Length == 0)
                    {
                        // Die installierte Kopie richtet sich beim ersten Start ein.
                        try { OneClickConfigurator.RunInstallSetup(vaultRoot, config, exe); } catch { }
                    }
                    else
                    {
                        // Testlauf der Selbstinstallation: nur eine Marke schreiben.
                        try { System.IO.File.WriteAllText(System.IO.Path.Combine(instDir, "selfinstall_ok.txt"), DateTime.Now.ToString("s")); } catch { }
                        return 0;
                    }
                }
            }
            catch { }

            // Selbstheilung: weicht die installierte Kopie von dieser exe ab, wird sie
            // ersetzt; danach wird immer die installierte Kopie gestartet.
            try
            {
                // Self-heal also applies only to plain starts, but it ignores setup_done and skips
                // as soon as SPIRIT_SELFINSTALL_TEST exists at all, even when empty.
                if ((args == null || args.Length == 0)
                    && !SpiritDev.On && !SpiritPaths.Has
                    && Environment.GetEnvironmentVariable("SPIRIT_DEV") != "1"
                    && Environment.GetEnvironmentVariable("SPIRIT_SELFINSTALL_TEST") == null)
                {
                    string home2 = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZenreVia");
                    string instExe = System.IO.Path.Combine(home2, "Spirit-Core-Engine.exe");
                    // The block acts only when an installed copy exists and this process is not
                    // it, so running the installed copy never replaces itself.
                    if (System.IO.File.Exists(instExe) && !String.Equals(System.IO.Path.GetFullPath(exe), System.IO.Path.GetFullPath(instExe), StringComparison.OrdinalIgnoreCase))
                    {
                        bool gleich = false;
                        try
                        {
                            // Both files are hashed with SHA-256. If either read fails, gleich
                            // stays false and the copy is treated as different.
                            using (var hh = SHA256.Create())
                                gleich = Convert.ToBase64String(hh.ComputeHash(System.IO.File.ReadAllBytes(exe)))
                                      == Convert.ToBase64String(hh.ComputeHash(System.IO.File.ReadAllBytes(instExe)));
                        }
                        catch { }
                        if (!gleich)
                        {
                            // Laufende installierte Kopie beenden, damit sie überschrieben werden kann.
                            foreach (var pz in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(instExe)))
                            {
                                // Only processes whose main module is exactly the installed path
                                // are killed, each with up to 8 seconds to exit; errors reading
                                // other processes are ignored.
                                try { if (String.Equals(pz.MainModule.FileName, instExe, StringComparison.OrdinalIgnoreCase)) { pz.Kill(); pz.WaitForExit(8000); } } catch { }
                            }
                            // The copy is tried up to ten times, one second apart, since a killed
                            // process can still hold the file. After ten failures the old copy
                            // stays and is started anyway.
                            for (int pi = 0; pi < 10; pi++)
                            {
                                try { System.IO.File.Copy(exe, instExe, true); break; }
                                catch { System.Threading.Thread.Sleep(1000); }
                            }
                            SelfInstall.DropZone(instExe);
                            try { ShortcutMaker.EnsureDesktop(instExe); } catch { }
                        }
                        // This runs whether or not the copy was replaced, so this process always
                        // hands over to the installed copy and exits with 0.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(instExe) { UseShellExecute = true, WorkingDirectory = home2 });
                        return 0;
                    }
                }
            }
            catch { }

            // Nur eine Instanz.
            bool createdNew;
            // The mutex is created already owned. createdNew false means another process in this
            // session holds the name, so this one only signals it and exits.
            Mutex mutex = new Mutex(true, @"Local\ZenreViaCoreEngineV2Mutex", out createdNew);
            try
            {
                if (!createdNew)
                {
                    // Die laufende Instanz bitten, ihr Fenster zu zeigen.
                    try
                    {
                        EventWaitHandle ev;
                        // The event exists only if the running instance created it; otherwise
                        // nothing is signalled and this process still exits with 0.
                        if (EventWaitHandle.TryOpenExisting(@"Local\ZenreViaZeigeFensterV2", out ev))
                            ev.Set();
                    }
                    catch { }
                    return 0;
                }

                // --tray is later passed as the cockpit's third constructor argument.
                bool hatArg = args != null && args.Length > 0 && args[0] == "--tray";

                // Without a display (Mono) these already fail; the check below then finds no window.
                try { Application.EnableVisualStyles(); } catch { }
                try { Application.SetCompatibleTextRenderingDefault(false); } catch { }

                // Ohne Desktop läuft der Spirit im Hintergrund weiter.
                bool sichtbar = Headless.CanCreateWindow();
                // StopOther is called only when a window can be created.
                if (sichtbar) Headless.StopOther();

                if (!sichtbar)
                {
                    // Without a display the license is only validated, with no dialog; with a
                    // display the interactive check is used. Either failure ends the process with
                    // 0.
                    if (!LicenseGate.Validate().Ok) return 0;   // Gerät nicht lizenziert.
                }
                else if (!LicenseGate.EnsureLicensedInteractive()) return 0;

                // The desktop shortcut is ensured only for a visible start without --tray.
                if (sichtbar && !hatArg) ShortcutMaker.EnsureDesktop(exe);
                // The drop-zone watcher starts for both visible and headless runs, and a failure
                // does not stop startup.
                try { Inbox.StartDropzone(vaultRoot, config); } catch { }
                if (!sichtbar)
                {
                    // Headless.Run gets the same vault and config. hatArg is then forced true, so
                    // the cockpit below is created as in a --tray start.
                    Headless.Run(vaultRoot, config);
                    hatArg = true;
                }
                // Application.Run blocks until the cockpit's message loop ends. Only then does the
                // finally dispose the mutex and free the name for a new instance.
                Application.Run(new MainTrayCockpit(vaultRoot, config, hatArg));
            }
            finally
            {
                if (mutex != null)
                    mutex.Dispose();
            }
            return 0;
        }
    }
}
