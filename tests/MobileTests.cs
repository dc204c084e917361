using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenvaTra.Tests
{
    public class MobileTests
    {
        public MobileTests() { KiServer.Sicher(); }

        static Dictionary<string, object> J(string s) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s); }

        /// <summary>
        /// Polls every 100 ms for up to 300 rounds, about 30 seconds, until the output holds a
        /// "code" field. It stops early if the process exits and then returns whatever was
        /// captured. Reads take the lock on the builder itself.
        /// </summary>
        static string WarteAufJson(StringBuilder aus, Process p)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (aus) { string t = aus.ToString(); if (t.Contains("\"code\"")) return t; }
                if (p.HasExited) break;
                Thread.Sleep(100);
            }
            lock (aus) return aus.ToString();
        }

        [Fact]
        public void MobileTestPairsChatsAndRefusesWithoutToken()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen.");
            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "lokal" } });
            var aus = new StringBuilder();
            // Each server test uses its own port (18781, 18786, 18787, 18782), so running servers
            // do not collide.
            Process p = Programm.Hintergrund(Programm.Umgebung(v), aus, "--mobile-test", "18781", "40");
            try
            {
                var start = Programm.Json(WarteAufJson(aus, p));
                Assert.True((bool)start["ok"]);
                string b = "http://127.0.0.1:18781", r;
                Assert.Equal(200, Programm.Http("GET", b + "/", null, null, out r));
                Assert.Contains("api/pair", r);
                // A wrong code is refused with 403 before the real code is tried.
                Assert.Equal(403, Programm.Http("POST", b + "/api/pair", null, "{\"code\":\"FALSCH12345\",\"name\":\"x\"}", out r));
                Assert.Equal(200, Programm.Http("POST", b + "/api/pair", null, "{\"code\":\"" + start["code"] + "\",\"name\":\"Testhandy\"}", out r));
                string tok = (string)J(r)["token"];
                // The code is used up.
                Assert.Equal(403, Programm.Http("POST", b + "/api/pair", null, "{\"code\":\"" + start["code"] + "\",\"name\":\"zweites\"}", out r));
                // From this PC (loopback) without a token: nothing.
                Assert.Equal(401, Programm.Http("GET", b + "/api/status", null, null, out r));
                // A token of plausible length that was never issued is still refused.
                Assert.Equal(401, Programm.Http("GET", b + "/api/status", "x".PadRight(40, 'x'), null, out r));
                Assert.Equal(200, Programm.Http("GET", b + "/api/status", tok, null, out r));
                Assert.Equal("besitzer", J(r)["rolle"]);
                Assert.Equal(200, Programm.Http("POST", b + "/api/chat", tok, "{\"text\":\"Suche Engadin in meinen Notizen\",\"mid\":\"m1\"}", out r));
                Assert.Contains("Wanderungen", (string)J(r)["answer"]);
                Assert.Equal(200, Programm.Http("GET", b + "/api/benachrichtigungen?seit=0", tok, null, out r));
                Assert.True((bool)J(r)["ok"]);
                // Unknown routes give 404 even with a valid token.
                Assert.Equal(404, Programm.Http("GET", b + "/api/gibtsnicht", tok, null, out r));
            }
            finally { try { p.Kill(); } catch { } }
        }

        // Live from the cockpit: the PC's window opens the page with the token in the fragment (here the Edge
        // stand-in runs the page's script); the page gets past pairing, reaches an authorised route and opens Live.
        [Fact]
        public void TokenWindowOpensThePageLoggedInAndLive()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            var cfg = CoreGuard.LoadOrCreateConfig(v);
            cfg["mobile_port"] = "18786"; cfg["gehirn"] = "lokal";
            Assert.True(string.IsNullOrEmpty(MobileServer.Start(v, cfg, null)));
            string wd = Programm.NeuerOrdner("edge"), edge = Path.Combine(Programm.Wurzel, "stubs", "edge", "msedge.exe"), log = Path.Combine(wd, "fenster.log");
            Directory.CreateDirectory(Path.Combine(wd, "Microsoft", "Edge", "Application"));
            // Links the Edge stub under both separator spellings, so the relative path resolves
            // either way. Because it uses ln, this test needs a Unix-like host.
            foreach (string ziel in new[] { "Microsoft\\Edge\\Application\\msedge.exe", "Microsoft/Edge/Application/msedge.exe" })
                Process.Start(new ProcessStartInfo("ln", "-s \"" + edge + "\" '" + ziel + "'") { UseShellExecute = false, WorkingDirectory = wd }).WaitForExit();
            Environment.SetEnvironmentVariable("SPIRIT_EDGE_LOG", log);
            string alt = Environment.CurrentDirectory;
            // The Edge path is looked up relative to the working directory. The directory and the
            // log variable are restored in finally, since both are process-wide.
            Environment.CurrentDirectory = wd;
            try { Assert.Null(SpiritAppFenster.Oeffnen(cfg, true)); }
            finally { Environment.CurrentDirectory = alt; Environment.SetEnvironmentVariable("SPIRIT_EDGE_LOG", null); }
            // Waits up to 15 seconds for the stub to write its log.
            for (int i = 0; i < 150 && !File.Exists(log); i++) Thread.Sleep(100);
            var seite = J(File.ReadAllText(log));
            Assert.Equal("block", seite["app"]);
            Assert.Contains("GET /api/status 200", ((System.Collections.ArrayList)seite["aufrufe"]).ToArray());
            Assert.Equal("an", seite["liveSeite"]);
        }

        // A live turn through the routes the page uses: a recording (espeak-ng WAV) to /api/voice, the answer to /api/tts.
        [Fact]
        public void VoiceTurnHearsAnswersAndSpeaks()
        {
            string v = Programm.NeuerOrdner("vault"), wav = Path.Combine(Programm.NeuerOrdner("wav"), "frage.wav");
            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "lokal" } });
            // espeak-ng produces a real spoken WAV, so the voice route has actual speech to
            // transcribe.
            Process.Start(new ProcessStartInfo("espeak-ng", "-v en -w \"" + wav + "\" \"what is the weather today\"") { UseShellExecute = false }).WaitForExit();
            var env = VoiceTests.MitWhisper(); env["SPIRIT_VAULT_ROOT"] = v;
            var aus = new StringBuilder();
            Process p = Programm.Hintergrund(env, aus, "--mobile-test", "18787", "60");
            try
            {
                var start = Programm.Json(WarteAufJson(aus, p));
                string b = "http://127.0.0.1:18787", r;
                Programm.Http("POST", b + "/api/pair", null, "{\"code\":\"" + start["code"] + "\",\"name\":\"Testhandy\"}", out r);
                string tok = (string)J(r)["token"];
                // Sends the raw WAV as the body with the token in X-Spirit-Token. The 120-second
                // timeout leaves room for transcription.
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(b + "/api/voice?id=");
                req.Method = "POST"; req.ContentType = "audio/wav"; req.Headers["X-Spirit-Token"] = tok; req.Timeout = 120000;
                byte[] ton = File.ReadAllBytes(wav);
                using (var s = req.GetRequestStream()) s.Write(ton, 0, ton.Length);
                using (var sr = new StreamReader(req.GetResponse().GetResponseStream())) r = sr.ReadToEnd();
                var turn = J(r);
                Assert.NotEmpty((string)turn["heard"]);
                Assert.StartsWith("Local AI", (string)turn["brain"]);
                var tts = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(b + "/api/tts");
                tts.Method = "POST"; tts.ContentType = "application/json"; tts.Headers["X-Spirit-Token"] = tok;
                byte[] text = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "text", turn["answer"] } }));
                using (var s = tts.GetRequestStream()) s.Write(text, 0, text.Length);
                using (var antwort = (System.Net.HttpWebResponse)tts.GetResponse())
                {
                    Assert.Equal("audio/wav", antwort.ContentType);
                    var ms = new MemoryStream(); antwort.GetResponseStream().CopyTo(ms);
                    // A WAV file begins with the ASCII bytes RIFF.
                    Assert.Equal("RIFF", Encoding.ASCII.GetString(ms.ToArray(), 0, 4));
                }
            }
            finally { try { p.Kill(); } catch { } }
        }

        [Fact]
        public void RelayTestGoesOnlineAndCarriesAPhoneRequest()
        {
            string rw = Path.Combine(Programm.Wurzel, "stubs", "relay");
            using (var s = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(rw, "setup.sh") + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) s.WaitForExit();
            // The relay listens on 443 and forwards to the app on 18782, the same port given to
            // --relay-test below. The certificate and key come from setup.sh.
            var relay = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(rw, "relay_server.py") + "\" --port 443 --cert /tmp/spirit-relay/relay.crt --key /tmp/spirit-relay/relay.key --app http://127.0.0.1:18782/") { UseShellExecute = false });
            var aus = new StringBuilder();
            Process p = null;
            try
            {
                // The relay must be listening before the app starts and tries to reach it.
                Programm.WarteAufPort(443);
                var env = Programm.Umgebung(); env["SPIRIT_RELAY_HOST"] = "https://spirit-relay-test.local.workers.dev";
                p = Programm.Hintergrund(env, aus, "--relay-test", "18782", "60");
                var j = Programm.Json(WarteAufJson(aus, p));
                Assert.Equal("online", j["state"]);
                string url = (string)j["url"], r;
                // The returned url ends with a slash, so routes are appended without a leading
                // one.
                Assert.Equal(200, Programm.Http("POST", url + "api/pair", null, "{\"code\":\"" + j["code"] + "\",\"name\":\"Fernhandy\"}", out r));
                string tok = (string)J(r)["token"];
                Assert.Equal(200, Programm.Http("GET", url + "api/status", tok, null, out r));
                Assert.Equal("online", J(r)["relay"]);
                // Through the relay, requests without a token are still refused.
                Assert.Equal(401, Programm.Http("GET", url + "api/status", null, null, out r));
            }
            finally { try { p.Kill(); } catch { } try { relay.Kill(); } catch { } }
        }

        [Fact]
        public void TsHttpsTestServesThePhoneServerInTheTailnet()
        {
            var env = Programm.Umgebung(); env["TAILSCALE_STANDIN_DIR"] = Programm.NeuerOrdner("ts");
            Programm.Start(out string o, env, null, Path.Combine(Programm.Wurzel, "stubs", "tailscale"), false, "--ts-https-test");
            var j = Programm.Json(o);
            Assert.True((bool)j["ok"]);
            Assert.Equal("https://pc.tn.ts.net:8443", j["url"]);
        }

        [Fact]
        public void BrainImportTestPassesEveryRoleCheck()
        {
            string v = Programm.NeuerOrdner("vault");
            // The inbox is filled before the run. One file mentions Engadin, and one holds a
            // password line.
            string e = Path.Combine(v, "05_Brain_Import", "Eingang");
            Directory.CreateDirectory(e);
            File.WriteAllText(Path.Combine(e, "reise.md"), "Reise ins Engadin im Sommer.");
            File.WriteAllText(Path.Combine(e, "zahnarzt.txt"), "Termin bei Dr. Clara Weber, Zahnarztpraxis am Markt.");
            File.WriteAllText(Path.Combine(e, "zugang.txt"), "Passwort: GeheimTest99! fuer das Konto");
            File.WriteAllText(Path.Combine(e, "tagebuch.md"), "Geheimes Tagebuch: ein schwerer Tag.");
            File.WriteAllText(Path.Combine(e, "einkauf.md"), "Einkauf: Milch, Brot, Käse");
            File.WriteAllText(Path.Combine(e, "rezept.md"), "Rezept Apfelkuchen mit Zimt");
            File.WriteAllText(Path.Combine(e, "idee.md"), "Buchidee: ein Leuchtturm im Nebel");
            Programm.Start(out string o, Programm.Umgebung(v), "--brain-import-test");
            var j = Programm.Json(o);
            Assert.True((bool)j["mobile_rbac_ok"], o);
            Assert.True((bool)j["ok"], o);
            // Only reise.md mentions Engadin, so there is one hit. The password text must not be
            // findable in raw form.
            Assert.Equal(1, Convert.ToInt32(j["search_engadin_hits"]));
            Assert.Equal(0, Convert.ToInt32(j["search_raw_secret_hits"]));
        }
    }
}
