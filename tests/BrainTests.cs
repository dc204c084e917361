using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZenvaTra.Tests
{
    public class BrainTests
    {
        public BrainTests() { KiServer.Sicher(); }

        static string LokalerTresor()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "Zahnarzt.md", "Mein Zahnarzt ist Dr. Clara Berger in der Zahnarztpraxis am Marktplatz.");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen.");
            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "lokal" }, { "lokal_server", "lmstudio" }, { "lokal_modell", "standin-3b" } });
            return v;
        }

        [Fact]
        public void LocalModelsListsTheServersModels()
        {
            Assert.Equal(0, Programm.Start(out string o, null, "--local-models"));
            Assert.Contains("lmstudio|standin-3b", o);
            Assert.Contains("ollama|standin-3b:latest", o);
        }

        [Fact]
        public void BrainTestLocalAnswersWithNotesAndCloudChecksTheKey()
        {
            string v = LokalerTresor();
            Assert.Equal(0, Programm.Start(out string o, Programm.Umgebung(v), "--brain-test", "lokal", "x", "Wer ist mein Zahnarzt?"));
            Assert.Contains("Clara Berger", (string)Programm.Json(o)["answer"]);

            var env = Programm.Umgebung(v); env["SPIRIT_BRAIN_TEST_KEY"] = "gut1";
            Assert.Equal(0, Programm.Start(out o, env, "--brain-test", "openrouter", "", "x"));
            Assert.Equal("OK", Programm.Json(o)["answer"]);

            env["SPIRIT_BRAIN_TEST_KEY"] = "falsch";
            Assert.Equal(22, Programm.Start(out o, env, "--brain-test", "groq", "", "x"));
            Assert.Contains("401", (string)Programm.Json(o)["error"]);

            env["SPIRIT_BRAIN_TEST_KEY"] = "gut1"; env["SPIRIT_KI_URL"] = "http://127.0.0.1:9";
            Assert.Equal(22, Programm.Start(out o, env, "--brain-test", "anthropic", "", "x"));
            Assert.False((bool)Programm.Json(o)["ok"]);
        }

        [Fact]
        public void AskTestGoesLocalCloudOrTwin()
        {
            string v = LokalerTresor();
            Programm.Start(out string o, Programm.Umgebung(v), "--ask-test", "Nenne drei Farben des Regenbogens");
            var j = Programm.Json(o);
            Assert.Equal("Local AI · LM Studio · standin-3b", j["label"]);

            var env = Programm.Umgebung(v); env["SPIRIT_TEST_ZWILLING"] = "1";
            Programm.Start(out o, env, "--ask-test", "Was machst du am Wochenende?");
            Assert.Contains("zwilling-standin", (string)Programm.Json(o)["label"]);

            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "cloud" }, { "cloud_ai", new Dictionary<string, object> { { "anbieter", "groq" }, { "api_key", "gut1" }, { "modell", "llama-3.3-70b-versatile" } } } });
            Programm.Start(out o, Programm.Umgebung(v), "--ask-test", "Wie heisst die Hauptstadt von Peru");
            j = Programm.Json(o);
            Assert.Equal("Groq · llama-3.3-70b-versatile", j["label"]);
            // Claude Desktop mode: the window answers through the cloud key when one is set.
            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "claude_desktop" } });
            Programm.Start(out o, Programm.Umgebung(v), "--ask-test", "Wie heisst die Hauptstadt von Peru");
            Assert.Equal("Groq · llama-3.3-70b-versatile", Programm.Json(o)["label"]);
        }

        [Fact]
        public void ToolTestSearchesTheNotesAndAnswersFromTheResult()
        {
            string v = LokalerTresor();
            var env = Programm.Umgebung(v); env["SPIRIT_TEST_ZWEIMAL"] = "1";
            Assert.Equal(0, Programm.Start(out string o, env, "--tool-test", "lokal", "standin-3b", "Suche Engadin in meinen Notizen"));
            var j = Programm.Json(o);
            Assert.Contains("spirit_search_files", ((ArrayList)j["tools"]).ToArray());
            Assert.Contains("Urlaub im Engadin", (string)j["answer"]);
            Assert.Null(j["zweiter_error"]);
        }

        [Fact]
        public void CreateTestBuildsAWebsiteThroughACloudKey()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Setze(v, new Dictionary<string, object> { { "api_keys", new Dictionary<string, object> { { "groq", "gut1" } } } });
            Programm.Start(out string o, Programm.Umgebung(v), "--create-test", "webseite", "Eine Seite für die Bäckerei Sonnenbrot mit Brot und Kuchen");
            var j = Programm.Json(o);
            Assert.True((bool)j["ok"], (string)j["error"]);
            Assert.Contains("Sonnenbrot", File.ReadAllText((string)j["file"]));
            // A paid image waits for the user's own Yes, also when the model's arguments say
            // "bestaetigt"; two questions asked at once are answered apart.
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            var bild = new Dictionary<string, object> { { "prompt", "Ein Leuchtturm am Meer" }, { "generator", "openai_image" }, { "bestaetigt", "1" } };
            Assert.True((bool)Creator.Execute("spirit_create", bild, v, cfg)["needs_ok"]);
            long a = MobileServer.StelleFreigabe(v, "Kostet Geld", "Bild", "bezahlt_erstellen"), b = MobileServer.StelleFreigabe(v, "Kostet Geld", "Video", "bezahlt_erstellen");
            MobileServer.BeantworteFreigabe(v, a, "nein");
            Assert.Equal("offen", MobileServer.FreigabeStatus(v, b));
        }

        [Fact]
        public void McpAsksTheLocalAndTheCloudAi()
        {
            string v = LokalerTresor();
            Programm.Setze(v, new Dictionary<string, object> { { "cloud_ai", new Dictionary<string, object> { { "anbieter", "groq" }, { "api_key", "gut1" }, { "tageslimit", 1 } } } });
            string wolke = "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_ask_cloud_ai\",\"arguments\":{\"prompt\":\"Hallo Wolke\"}}}\n";
            string ein = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"spirit_ask_local_ai\",\"arguments\":{\"query\":\"Wo war ich im Urlaub?\"}}}\n" + wolke + wolke;
            Programm.Start(out string o, Programm.Umgebung(v), ein, null, false, "--mcp");
            var zeilen = o.Trim().Split('\n');
            Assert.Contains("Urlaub im Engadin", zeilen[0]);
            Assert.Contains("llama-3.3-70b-versatile", zeilen[1]);
            Assert.DoesNotContain("isError\":true", zeilen[1]);
            // One past the daily limit is refused.
            Assert.Contains("Tageslimit von 1", zeilen[2]);
        }

        // The rules Ask rests on, in the program's own process.
        [Fact]
        public void PrivateTasksStayLocalAndLabelsNameTheBrain()
        {
            string v = LokalerTresor();
            Environment.SetEnvironmentVariable("SPIRIT_KI_URL", KiServer.Url);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["gehirn"] = "cloud";
            BrainRouter.Cloud(cfg)["anbieter"] = "groq"; BrainRouter.Cloud(cfg)["api_key"] = "gut1";
            string label;
            // "privat" is locked to the local brain: no cloud even though a cloud key is set.
            string used;
            var privat = BrainLibrary.For("privat", cfg, out used);
            BrainRouter.Ask("Erzähl mir aus meinem Tagebuch", null, v, privat, out label);
            Assert.StartsWith("Local AI", label);
            // A fixed refusal comes before any model.
            string a = BrainRouter.Ask("Überweise 200 Euro an Tom", null, v, cfg, out label);
            Assert.Contains("Geld bewege ich nie allein", a);
            // Nor while another thread changes the config (a save, say) as "privat" is routed.
            bool fertig = false;
            var schreiber = new Thread(() => { for (int n = 0; !Volatile.Read(ref fertig); n++) { cfg["neu" + n % 2] = n; cfg.Remove("neu" + (n + 1) % 2); } }) { IsBackground = true };
            schreiber.Start();
            var uhr = Stopwatch.StartNew();
            while (uhr.ElapsedMilliseconds < 1500)
            {
                try { BrainLibrary.For("privat", cfg, out used); } catch (Exception) { continue; }
                Assert.Equal("lokal", used);
            }
            Volatile.Write(ref fertig, true);
            schreiber.Join();
        }

        [Fact]
        public void BoardHandsOnEachMessageOnceAlsoPastFiveThousand()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["drive_handoff_dir"] = Programm.NeuerOrdner("drive");
            // A long-used board: 5000 messages done, one new.
            string brett = Orchester.BrettDir(cfg);
            var ids = new List<string>();
            for (int i = 0; i <= 5000; i++)
            {
                ids.Add("msg_" + i.ToString("D5"));
                File.WriteAllText(Path.Combine(brett, ids[i] + ".json"), "{\"id\":\"" + ids[i] + "\",\"thread\":\"t\",\"von\":\"mensch\",\"an\":\"alle\",\"text\":\"Hallo\",\"zeit\":\"2026-12-01T00:00:00." + i.ToString("D6") + "\"}");
            }
            File.WriteAllText(Path.Combine(v, "02_Spirit_Brain_Memory", "brett_status.json"), "{\"erledigt\":[\"" + string.Join("\",\"", ids.GetRange(0, 5000)) + "\"]}");
            Assert.Equal(1, Orchester.ProcessBoardOnce(v, cfg));
            // Nothing handed on comes round again.
            Assert.Equal(0, Orchester.ProcessBoardOnce(v, cfg));
        }

        [Fact]
        public void ApiBaseBelongsToOpenRouterOnlyAndRefusedKeysRotate()
        {
            var cfg = new Dictionary<string, object>();
            var cl = BrainRouter.Cloud(cfg);
            cl["anbieter"] = "groq"; cl["api_key"] = "falsch"; cl["api_basis"] = "http://127.0.0.1:9/api/v1";
            cfg["gehirn"] = "cloud"; cfg["voice_groq_key"] = "gut2";
            KeyPool.Cfg = cfg;
            Environment.SetEnvironmentVariable("SPIRIT_KI_URL", KiServer.Url);
            // The stale OpenRouter address is not used for Groq (the stand-in refuses the key, so it cools);
            // the refused key gives way to the next one.
            Assert.NotNull(BrainRouter.Plain("Antworte kurz.", "Hallo", Programm.NeuerOrdner("vault"), cfg));
            Assert.True(KeyPool.Cooled("falsch"));
            Assert.Null(KeyPool.Next("groq", "gut2"));
        }
    }
}
