using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZenvaTra.Tests
{
    public class DeviceTests
    {
        static Dictionary<string, string> Telefon(string vault)
        {
            string d = Programm.NeuerOrdner("telefon");
            foreach (string f in Directory.GetFiles(Path.Combine(Programm.Wurzel, "stubs", "adb", "telefon"))) File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
            Directory.CreateDirectory(Path.Combine(d, "sdcard", "Download"));
            var env = Programm.Umgebung(vault);
            env["ADB_STANDIN_DIR"] = d;
            return env;
        }

        /// <summary>
        /// Sends each call as one JSON-RPC line, with ids numbered from 1 in call order. The output
        /// is split on newlines, so output line n answers call n+1.
        /// </summary>
        static string Mcp(Dictionary<string, string> env, params string[] aufrufe)
        {
            string ein = "";
            for (int i = 0; i < aufrufe.Length; i++) ein += "{\"jsonrpc\":\"2.0\",\"id\":" + (i + 1) + "," + aufrufe[i] + "}\n";
            Programm.Start(out string o, env, ein, null, true, "--mcp");
            return o;
        }

        [Fact]
        public void McpListsEveryToolAndOperatesThePhoneAndThePc()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen.");
            Programm.Setze(v, new Dictionary<string, object> { { "ampel", "rot" } });
            var env = Telefon(v);
            string o = Mcp(env, "\"method\":\"initialize\",\"params\":{}", "\"method\":\"tools/list\"",
                "\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_search_files\",\"arguments\":{\"query\":\"Engadin\"}}",
                "\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_phone\",\"arguments\":{\"action\":\"apps\"}}",
                "\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_pc\",\"arguments\":{\"action\":\"start\",\"reason\":\"Formular\"}}",
                "\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_pc\",\"arguments\":{\"action\":\"screenshot\"}}");
            string[] z = o.Trim().Split('\n');
            foreach (string t in new[] { "spirit_pc", "spirit_phone", "spirit_whatsapp", "spirit_story_table", "spirit_search_files" }) Assert.Contains("\"name\":\"" + t + "\"", z[1]);
            Assert.Contains("Urlaub.md", z[2]);
            Assert.Contains("com.whatsapp", z[3]);
            // The tool result is JSON embedded in a string inside the response, so its inner
            // quotes arrive backslash-escaped.
            Assert.Contains("approval_required\\\":true", z[4]);
            // The screenshot fails here because the start call only raised a request and no grant
            // exists yet.
            Assert.Contains("isError\":true", z[5]);
            // The user says yes in the cockpit: the pending pc_control request is approved.
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            string code = null;
            // Only the one request raised by the start call is expected, so keeping the last key
            // picks it.
            foreach (var kv in (Dictionary<string, object>)cfg["pending_red_actions"]) code = kv.Key;
            CoreGuard.ApproveRedCode(code, v, cfg);
            Assert.True(PcControl.Active(v));
            // This is a new process, so the approval must be stored in the vault to count.
            o = Mcp(env, "\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_pc\",\"arguments\":{\"action\":\"screenshot\"}}");
            Assert.Contains("\"type\":\"image\"", o);
        }

        [Fact]
        public void WaProbeReportsWhatsAppMissingHere()
        {
            // No extra environment is passed, and the reported os must equal the runtime's own
            // platform name.
            Assert.Equal(0, Programm.Start(out string o, null, "--wa-probe"));
            Assert.Equal(System.Environment.OSVersion.Platform.ToString(), Programm.Json(o)["os"]);
        }

        [Fact]
        public void DatenTestFetchesAnExportFromThePhone()
        {
            string v = Programm.NeuerOrdner("vault");
            var env = Telefon(v);
            string zip = Path.Combine(env["ADB_STANDIN_DIR"], "sdcard", "Download", "takeout-20261201T100000Z-001.zip");
            using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("Takeout/Keep/Idee.json").Open()))
                w.Write("{\"title\":\"Idee\",\"textContent\":\"Ein Buch über Leuchttürme\",\"userEditedTimestampUsec\":1733000000000000}");
            File.SetLastWriteTime(zip, DateTime.Now.AddMinutes(-10));
            env["SPIRIT_DR_TEST"] = "1";
            Programm.Start(out string o, env, "--daten-test", "handy");
            var j = Programm.Json(o);
            // Exactly one new item is expected, because the archive holds a single Keep note.
            Assert.Equal(1, Convert.ToInt32(j["neu"]));
            Assert.Contains("google", ((System.Collections.ArrayList)j["arten"]).ToArray());
        }

        // The rules: grants expire, nothing works before the yes, a WhatsApp send waits for the red yes,
        // every device module leaves foreign tools alone.
        [Fact]
        public void PcGrantExpiresAndInactiveActionsAreRefused()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            // Before any grant, a click must be refused.
            var r = PcControl.Execute("spirit_pc", new Dictionary<string, object> { { "action", "click" }, { "x", 1 }, { "y", 1 } }, v, cfg);
            Assert.False((bool)r["ok"]);
            PcControl.Grant(cfg, v);
            Assert.True(PcControl.Active(v));
            // A grant lasts about ten minutes. The range 9 to 10.1 leaves room for the time
            // between granting and reading.
            Assert.InRange((PcControl.AllowedUntil(v) - DateTime.Now).TotalMinutes, 9, 10.1);
            // Writes an expiry one minute in the past, in the sortable "s" format, to simulate
            // expiry without waiting.
            File.WriteAllText(Path.Combine(v, "02_Spirit_Brain_Memory", "pc_control_until.txt"), DateTime.Now.AddMinutes(-1).ToString("s"));
            Assert.False(PcControl.Active(v));
            PcControl.GrantToday(cfg, v);
            // A grant for today ends within hour 23.
            Assert.Equal(23, PcControl.AllowedUntil(v).Hour);
            PcControl.Revoke(cfg, v);
            Assert.False(PcControl.Active(v));
        }

        [Fact]
        public void WhatsAppSendWaitsForTheRedYes()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["ampel"] = "rot";
            var r = WhatsApp.Execute("spirit_whatsapp", new Dictionary<string, object> { { "action", "send" }, { "to", "Anna" }, { "phone", "+49 170 1234567" }, { "text", "Bin gleich da" } }, v, cfg);
            Assert.True((bool)r["approval_required"]);
            // The number is reduced to digits and the text is URL-encoded. "+49 170 1234567"
            // becomes 491701234567, and each space becomes %20.
            Assert.Equal("https://wa.me/491701234567?text=Bin%20gleich%20da", WhatsApp.HandyLink);
            Dictionary<string, object> offen = null;
            // One send leaves one pending red action, and the loop keeps it.
            foreach (var e in ((Dictionary<string, object>)cfg["pending_red_actions"]).Values) offen = (Dictionary<string, object>)e;
            Assert.Equal("whatsapp_send", offen["operation"]);
            Assert.Contains("wa.me/491701234567", WhatsApp.SendApproved((string)offen["target"], v));
        }

        [Fact]
        public void StoryTableWritesOneRowPerScene()
        {
            KiServer.Sicher();
            string v = Programm.NeuerOrdner("vault");
            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "lokal" } });
            string o = Mcp(Programm.Umgebung(v), "\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_story_table\",\"arguments\":{\"story\":\"Ein Leuchtturm steht im Nebel. Ein Kind findet eine Flaschenpost.\",\"project\":\"Leuchtturm\"}}");
            Assert.Contains("Table ready", o);
            string xlsx = Path.Combine(v, "05_Studio", "Leuchtturm", "Nexus Pipeline - Leuchtturm.xlsx");
            // An xlsx is a zip archive whose cell texts are stored in xl/sharedStrings.xml, so the
            // scene texts are checked there.
            using (var z = System.IO.Compression.ZipFile.OpenRead(xlsx))
            using (var r = new StreamReader(z.GetEntry("xl/sharedStrings.xml").Open()))
            {
                string t = r.ReadToEnd();
                Assert.Contains("1_Bild: Ein Kind findet eine Flaschenpost.", t);
                Assert.Contains("Ein Leuchtturm steht im Nebel.", t);
            }
        }
    }
}
