using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenvaTra.Tests
{
    public class CockpitTests
    {
        // A picture of a page: written, of some size, and not one colour only.
        static void Bild(string png)
        {
            Assert.True(File.Exists(png), png);
            // Over 15000 bytes and more than 20 distinct colours among pixels sampled every 7th
            // column and row; a 700×500 page gives 100 × 72 = 7200 samples.
            Assert.True(new FileInfo(png).Length > 15000, png);
            using (var b = new Bitmap(png))
            {
                var farben = new HashSet<int>();
                for (int x = 0; x < b.Width; x += 7) for (int y = 0; y < b.Height; y += 7) farben.Add(b.GetPixel(x, y).ToArgb());
                Assert.True(farben.Count > 20, png + ": " + farben.Count + " colours");
            }
        }

        [Fact]
        public void SnapshotsShowTheirPages()
        {
            string d = Programm.NeuerOrdner("snap");
            foreach (string n in new[] { "cockpit0", "cockpit4", "cockpit7", "cockpit8", "cockpitmy", "cockpiteinr3", "wizard1" })
            {
                string png = Path.Combine(d, n + ".png");
                // Each name picks a page for --ui-snapshot, which must exit with 0 and write a
                // picture that passes Bild.
                Assert.Equal(0, Programm.Start(out string o, null, null, null, true, "--ui-snapshot", n, png));
                Bild(png);
            }
        }

        [Fact]
        public void PreviewDrawsTheCockpitAlsoCollapsed()
        {
            string d = Programm.NeuerOrdner("prev");
            Assert.Equal(0, Programm.Start(out string o, null, null, null, true, "--ui-preview", Path.Combine(d, "a.png")));
            Bild(Path.Combine(d, "a.png"));
            Assert.Equal(0, Programm.Start(out o, null, null, null, true, "--ui-preview", Path.Combine(d, "b.png"), "entwickler", "eingeklappt"));
            Bild(Path.Combine(d, "b.png"));
        }

        // A made-up key of the right shape fails the program's own key check (it never reaches the server);
        // the online check reaches the licence stand-in, which refuses.
        [Fact]
        public void MadeUpKeysAndTheOnlineCheckAreRefused()
        {
            var env = Programm.Umgebung();
            // Exit code 21 is expected for both refusals.
            Assert.Equal(21, Programm.Start(out string o, env, "--activate", "SPIRIT-ABCD-EFGH-IJKL-MNOP"));
            Assert.False((bool)Programm.Json(o)["ok"]);
            Assert.Equal(21, Programm.Start(out o, env, "--license-online-check"));
            Assert.False((bool)Programm.Json(o)["ok"]);
        }

        [Fact]
        public void InstallSetupRegistersTheMcpServer()
        {
            // HOME points to a fresh folder, so the setup writes its configs there; both the
            // Claude Desktop and the LM Studio file must name the server and --mcp.
            var env = Programm.Umgebung(); string home = Programm.NeuerOrdner("home"); env["HOME"] = home;
            Assert.Equal(0, Programm.Start(out string o, env, "--install-setup"));
            foreach (string f in new[] { Path.Combine(home, ".config", "Claude", "claude_desktop_config.json"), Path.Combine(home, ".lmstudio", "mcp.json") })
            {
                string t = File.ReadAllText(f);
                Assert.Contains("spirit-core-engine", t);
                Assert.Contains("--mcp", t);
            }
        }

        static Process Cockpit(string v, params string[] args)
        {
            // The cockpit runs as its own mono process: MONO_IOMAP=all lets Mono map Windows-style
            // paths and letter case, and each start gets a fresh licence folder and home.
            var psi = new ProcessStartInfo("mono", "\"" + Programm.Exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all"; psi.EnvironmentVariables["SPIRIT_VAULT_ROOT"] = v;
            psi.EnvironmentVariables["SPIRIT_LICENSE_STATE_DIR"] = Programm.NeuerOrdner("lic"); psi.EnvironmentVariables["HOME"] = Programm.NeuerOrdner("home");
            psi.EnvironmentVariables["SPIRIT_NEXUS_ROOT"] = Programm.Bin;
            return Process.Start(psi);
        }
        static string Xdotool(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
        }

        [Fact]
        public void PlainStartAnswersAChatAndWorksOffTheTaskFolder()
        {
            KiServer.Sicher();
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen.");
            for (int i = 0; i < 8; i++) Programm.Notiz(v, "Liste" + i + ".md", "Einkauf " + i + ": Milch, Brot, Äpfel");
            // Each process test uses its own port (18786, 18787, 18788), so a leftover process
            // from one cannot answer for another.
            Programm.Setze(v, new Dictionary<string, object> { { "setup_done", true }, { "http_port", 18786 }, { "gehirn", "lokal" } });
            var cfg = Programm.Config(v);
            var p = Cockpit(v);
            try
            {
                Programm.WarteAufPort(18786, 60);
                // The window settles (Mono creates it anew while the cockpit starts): then click into the
                // chat box and type; a slow start gets another try.
                string chats = Path.Combine(v, "02_Spirit_Brain_Memory", "Chats"), text = "";
                // At most three tries, the first after 12 s and later ones after 4 s; each waits
                // up to 60 × 200 ms = 12 s for a chat file containing "assistant".
                for (int versuch = 0; versuch < 3 && !text.Contains("assistant"); versuch++)
                {
                    Thread.Sleep(versuch == 0 ? 12000 : 4000);
                    string fenster = Xdotool("search --name \"Spirit Core Engine\"").Split('\n')[0];
                    var g = new Dictionary<string, int>();
                    // getwindowgeometry --shell prints KEY=VALUE lines; with no window found yet
                    // there is no X and this try is skipped.
                    foreach (string z in Xdotool("getwindowgeometry --shell " + fenster).Split('\n')) { var t = z.Split('='); if (t.Length == 2) g[t[0]] = int.Parse(t[1]); }
                    if (!g.ContainsKey("X")) continue;
                    // The click lands mid-width, 117 px above the bottom edge: for Y 100 and
                    // HEIGHT 700 at y 683.
                    Xdotool("mousemove " + (g["X"] + g["WIDTH"] / 2) + " " + (g["Y"] + g["HEIGHT"] - 117) + " click 1");
                    Thread.Sleep(500);
                    Xdotool("type --delay 20 \"Suche Engadin in meinen Notizen\"");
                    Xdotool("key Return");
                    // text ends up as the content of the last file listed, so only that chat file
                    // is checked.
                    for (int i = 0; i < 60 && !text.Contains("assistant"); i++) { Thread.Sleep(200); foreach (string f in Directory.Exists(chats) ? Directory.GetFiles(chats, "*.json") : new string[0]) text = File.ReadAllText(f); }
                }
                Assert.Contains("Urlaub im Engadin", text);
                // The result file is named after the id inside the task, RESULT_t1.md, and is
                // awaited up to 100 × 200 ms = 20 s.
                string auftrag = Path.Combine((string)cfg["drive_handoff_dir"], "01_New_Tasks", "TASK_test.json");
                File.WriteAllText(auftrag, "{\"id\":\"t1\",\"action\":\"search\",\"query\":\"Engadin\"}");
                string ergebnis = Path.Combine((string)cfg["drive_handoff_dir"], "02_Results", "RESULT_t1.md");
                for (int i = 0; i < 100 && !File.Exists(ergebnis); i++) Thread.Sleep(200);
                Assert.Contains("Urlaub.md", File.ReadAllText(ergebnis));
            }
            finally { try { p.Kill(); } catch { } }
        }

        [Fact]
        public void TrayStartServesTheLocalToolApi()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen.");
            for (int i = 0; i < 8; i++) Programm.Notiz(v, "Liste" + i + ".md", "Einkauf " + i + ": Milch, Brot, Äpfel");
            Programm.Setze(v, new Dictionary<string, object> { { "setup_done", true }, { "http_port", 18787 } });
            var cfg = Programm.Config(v);
            var p = Cockpit(v, "--tray");
            try
            {
                Programm.WarteAufPort(18787, 60);
                string r;
                // Without a Bearer token the tool API answers 401; with the api_token from the
                // config the answer names Urlaub.md.
                Assert.Equal(401, Programm.Http("POST", "http://127.0.0.1:18787/api/tool", null, "{\"tool\":\"spirit_search_files\",\"arguments\":{\"query\":\"Engadin\"}}", out r));
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:18787/api/tool");
                req.Method = "POST"; req.Headers["Authorization"] = "Bearer " + cfg["api_token"];
                byte[] b = Encoding.UTF8.GetBytes("{\"tool\":\"spirit_search_files\",\"arguments\":{\"query\":\"Engadin\"}}");
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var resp = req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream())) Assert.Contains("Urlaub.md", sr.ReadToEnd());
            }
            finally { try { p.Kill(); } catch { } }
        }

        // The first-run setup: the cards stand one below the other, Next walks the pages, Finish records setup_done.
        [Fact]
        public void SetupPagesFlowAndFinishRecordsTheSetup()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            // UiPreview is static and stays set for later tests in this process.
            MainTrayCockpit.UiPreview = true;
            using (var cp = new MainTrayCockpit(v, cfg, false))
            {
                Form f = cp.BaueEinrichtung(0);
                var inhalt = f.Controls.OfType<FlowLayoutPanel>().Single();
                f.Show(); Application.DoEvents();
                var tops = inhalt.Controls.Cast<Control>().Select(c => c.Top).ToList();
                Assert.Equal(3, tops.Count);
                Assert.Equal(3, tops.Distinct().Count());
                Button weiter = f.Controls.OfType<Button>().First(x => x.Text.StartsWith("Next") || x.Text.StartsWith("Weiter"));
                Button zurueck = f.Controls.OfType<Button>().First(x => x.Text.Contains("Back") || x.Text.Contains("Zurück"));
                Assert.False(zurueck.Visible);
                // Six clicks reach the last page, whose button reads Finish and which holds four
                // controls.
                for (int i = 0; i < 6; i++) weiter.PerformClick();
                Assert.True(weiter.Text == "Finish" || weiter.Text == "Fertig");
                Assert.Equal(4, inhalt.Controls.Count);
                zurueck.PerformClick();
                Assert.False(weiter.Text == "Finish" || weiter.Text == "Fertig");
                // The first click returns to the last page, the second finishes; setup_done must
                // be in cfg and in the saved config.
                weiter.PerformClick(); weiter.PerformClick();
                Assert.True((bool)cfg["setup_done"]);
                Assert.Equal(true, Programm.Config(v)["setup_done"]);
            }
        }

        // The Telegram channel as the cockpit starts it, against the Bot API stand-in (stubs/telegram) reached as api.telegram.org.
        static Process TelegramStandIn()
        {
            string d = Path.Combine(Programm.Wurzel, "stubs", "telegram");
            using (var s = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(d, "setup.sh") + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) s.WaitForExit();
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(d, "telegram_server.py") + "\" --token 12345:TEST --cert /tmp/spirit-telegram/api.crt --key /tmp/spirit-telegram/api.key") { UseShellExecute = false });
            for (int i = 0; i < 50; i++) { try { using (var c = new System.Net.Sockets.TcpClient()) { c.Connect("127.0.0.2", 443); break; } } catch { Thread.Sleep(200); } }
            return p;
        }
        static string Steuer(string weg, string json)
        {
            string r;
            Programm.Http(json == null ? "GET" : "POST", "https://api.telegram.org/_control/" + weg, null, json, out r);
            return r;
        }
        // What the bot sent to a chat, waiting until there are at least n entries.
        static List<Dictionary<string, object>> Gesendet(long chat, int n)
        {
            var l = new List<Dictionary<string, object>>();
            // Polls up to 100 × 200 ms = 20 s and returns what it has even when fewer than n
            // arrived, so an index past the end fails the test.
            for (int i = 0; i < 100 && l.Count < n; i++)
            {
                if (i > 0) Thread.Sleep(200);
                var alle = (System.Collections.ArrayList)new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Steuer("sent", null))["sent"];
                // Convert.ToInt64 because JavaScriptSerializer gives chat ids as int or long
                // depending on size.
                l = alle.Cast<Dictionary<string, object>>().Where(x => x.ContainsKey("chat_id") && Convert.ToInt64(x["chat_id"]) == chat).ToList();
            }
            return l;
        }

        [Fact]
        public void TelegramOwnersTextAndStandbyAreAnsweredOthersAreIgnored()
        {
            KiServer.Sicher();
            Environment.SetEnvironmentVariable("SPIRIT_KI_URL", KiServer.Url);
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["gehirn"] = "lokal";
            string strom = Path.Combine(v, "strom.log");
            Environment.SetEnvironmentVariable("SPIRIT_POWER_LOG", strom);
            Process api = TelegramStandIn();
            var tg = new TelegramSmartChannel(v, cfg, s => { });
            try
            {
                tg.Start("12345:TEST", "");
                // The first chat to write becomes the owner: 111 is stored as tg_owner_id and
                // greeted.
                Steuer("message", "{\"chat_id\":111,\"text\":\"Hallo\"}");
                Assert.Contains("connected", (string)Gesendet(111, 1)[0]["text"]);
                Assert.Equal("111", cfg["tg_owner_id"]);
                // Standby goes to the powrprof stand-in, which records it; the program goes on answering.
                Steuer("message", "{\"chat_id\":111,\"text\":\"standby\"}");
                Assert.Equal("PC is going to standby.", (string)Gesendet(111, 2)[1]["text"]);
                // Waits up to 50 × 100 ms = 5 s for the power log to appear.
                for (int i = 0; i < 50 && !File.Exists(strom); i++) Thread.Sleep(100);
                Assert.Contains("SetSuspendState sleep", File.ReadAllText(strom));
                Steuer("message", "{\"chat_id\":222,\"text\":\"Wie heisst du?\"}");
                Steuer("message", "{\"chat_id\":111,\"text\":\"Wie heisst du?\"}");
                Assert.Contains("Spirit", (string)Gesendet(111, 3)[2]["text"]);
                Assert.Empty(Gesendet(222, 0));
            }
            finally { tg.Stop(); try { api.Kill(); } catch { } Environment.SetEnvironmentVariable("SPIRIT_POWER_LOG", null); }
        }

        [Fact]
        public void TelegramApprovalButtonsObeyOnlyTheOwner()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["ampel"] = "rot"; cfg["tg_owner_id"] = "42";
            Process api = TelegramStandIn();
            var tg = new TelegramSmartChannel(v, cfg, s => { });
            try
            {
                tg.Start("12345:TEST", "");
                CoreGuard.ExecuteTool("spirit_request_red_action", new Dictionary<string, object> { { "operation", "pc_control" }, { "target", "Formular" } }, v, cfg);
                string code = ((Dictionary<string, object>)cfg["pending_red_actions"]).Keys.Single();
                tg.AskApproval(code, "operate your PC", true);
                var frage = Gesendet(42, 1)[0];
                Assert.Contains("day:" + code, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(frage["reply_markup"]));
                // A press from chat 99 must get Not allowed and leave the request pending; only
                // the owner's press settles it.
                Steuer("press", "{\"chat_id\":99,\"message_id\":" + frage["message_id"] + ",\"data\":\"day:" + code + "\"}");
                Assert.Contains("Not allowed", (string)Gesendet(42, 2)[1]["text"]);
                Assert.True(((Dictionary<string, object>)cfg["pending_red_actions"]).ContainsKey(code));
                Steuer("press", "{\"chat_id\":42,\"message_id\":" + frage["message_id"] + ",\"data\":\"day:" + code + "\"}");
                // Waits up to 20 s for a third message to chat 42 before checking that the request
                // is gone.
                Gesendet(42, 3);
                Assert.False(((Dictionary<string, object>)cfg["pending_red_actions"]).ContainsKey(code));
                Assert.Equal(23, PcControl.AllowedUntil(v).Hour);
            }
            finally { tg.Stop(); try { api.Kill(); } catch { } }
        }

        /// <summary>
        /// Private members are reached by reflection, so renaming _redForm or ShowRedForm breaks
        /// these tests only at run time.
        /// </summary>
        static object Feld(object o, string name) { return typeof(MainTrayCockpit).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }
        static object Rufe(object o, string name, params object[] a) { return typeof(MainTrayCockpit).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, a); }

        // The running cockpit: the pages, the developer toggle on the version label, an approval.
        [Fact]
        public void CockpitShowsPagesTogglesAndApproves()
        {
            KiServer.Sicher();
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen.");
            for (int i = 0; i < 6; i++) Programm.Notiz(v, "Liste" + i + ".md", "Einkauf " + i + ": Milch, Brot");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["gehirn"] = "lokal"; cfg["setup_done"] = true; cfg["ampel"] = "rot";
            MainTrayCockpit.UiPreview = true;
            // SpiritDev.On is static; it is saved here and set back after the toggle.
            bool dev = SpiritDev.On;
            using (var cp = new MainTrayCockpit(v, cfg, false))
            {
                cp.Show(); Application.DoEvents();
                cp.ShowPage(9); Application.DoEvents();   // the version label stands on the help page
                Label ver = null;
                // The label is found by its text, so the version string here must follow the
                // program's version.
                foreach (Control c in Alle(cp)) if (c is Label && c.Text.StartsWith("Spirit Core Engine v2.64.1") && !c.Text.Contains("Free") && c.Visible) ver = (Label)c;
                // Label has no public PerformClick, so the protected OnClick is invoked seven
                // times to toggle developer mode.
                MethodInfo klick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < 7; i++) klick.Invoke(ver, new object[] { EventArgs.Empty });
                Assert.NotEqual(dev, SpiritDev.On);
                Assert.Equal(SpiritDev.On, cfg["entwickler_modus"]);
                SpiritDev.On = dev;
                CoreGuard.ExecuteTool("spirit_request_red_action", new Dictionary<string, object> { { "operation", "pc_control" }, { "target", "Formular" } }, v, cfg);
                string code = ((Dictionary<string, object>)cfg["pending_red_actions"]).Keys.Single();
                Rufe(cp, "ShowRedForm", code, "pc_control", "x");
                var rot = (Form)Feld(cp, "_redForm");
                rot.Controls.OfType<Button>().First(b => b.Text.Contains("all day") || b.Text.Contains("heute immer")).PerformClick();
                Assert.Equal(23, PcControl.AllowedUntil(v).Hour);
                Assert.Empty((Dictionary<string, object>)cfg["pending_red_actions"]);
            }
        }
        static IEnumerable<Control> Alle(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (Control x in Alle(k)) yield return x; } }

        [Fact]
        public void WithoutADisplayTheStartRunsHeadlessWithThePhoneServer()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Setze(v, new Dictionary<string, object> { { "setup_done", true }, { "mobile_enabled", "true" }, { "mobile_port", "18788" } });
            var psi = new ProcessStartInfo("mono", "\"" + Programm.Exe + "\"") { UseShellExecute = false };
            // Removing DISPLAY makes the start headless; it must still serve the phone server on
            // 18788, log "Kein Bildschirm" and keep running.
            psi.EnvironmentVariables.Remove("DISPLAY");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all"; psi.EnvironmentVariables["SPIRIT_VAULT_ROOT"] = v;
            psi.EnvironmentVariables["SPIRIT_LICENSE_STATE_DIR"] = Programm.NeuerOrdner("lic");
            string home = Programm.NeuerOrdner("home");
            psi.EnvironmentVariables["HOME"] = home; psi.EnvironmentVariables["SPIRIT_NEXUS_ROOT"] = Programm.Bin;
            var p = Process.Start(psi);
            try
            {
                Programm.WarteAufPort(18788, 60);
                Assert.Equal(200, Programm.Http("GET", "http://127.0.0.1:18788/", null, null, out string r));
                Assert.Contains("Kein Bildschirm", File.ReadAllText(Path.Combine(home, ".local", "share", "AI-Spirit", "hintergrund.log")));
                Assert.False(p.HasExited);
            }
            finally { try { p.Kill(); } catch { } }
        }
    }
}
