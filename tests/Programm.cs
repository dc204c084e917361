using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvaTra.Tests
{
    // Runs the built Spirit-Core-Engine.exe under Mono as a user does, each run with its own fresh vault,
    // home folder and licence state unless the test names them.
    public static class Programm
    {
        /// <summary>
        /// Holds stderr of the last Start and is appended to the Json error. It is a single static
        /// field, so it only works because tests run one after another.
        /// </summary>
        public static string LetzterFehler = "";

        /// <summary>
        /// CodeBase is a file URI; LocalPath turns it into a plain path.
        /// </summary>
        public static string Bin => Path.GetDirectoryName(new Uri(typeof(Programm).Assembly.CodeBase).LocalPath);
        public static string Exe => Path.Combine(Bin, "Spirit-Core-Engine.exe");

        // The checkout: the folder above the tests that holds stubs/.
        public static string Wurzel
        {
            get
            {
                string d = Bin;
                while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public static string NeuerOrdner(string name)
        {
            // Eight hex characters of a GUID keep folders with the same name apart, for example
            // spirit_test_vault_1a2b3c4d.
            string d = Path.Combine(Path.GetTempPath(), "spirit_test_" + name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Dictionary<string, string> Umgebung(string vault = null)
        {
            // With no vault given, every call makes a new empty one.
            return new Dictionary<string, string> { { "SPIRIT_VAULT_ROOT", vault ?? NeuerOrdner("vault") } };
        }

        // Exit code and stdout; env adds variables, eingabe goes to stdin, xvfb runs it under a display.
        public static int Start(out string stdout, Dictionary<string, string> env, params string[] args)
        {
            return Start(out stdout, env, null, null, false, args);
        }
        public static int Start(out string stdout, Dictionary<string, string> env, string eingabe, string ordner, bool xvfb, params string[] args)
        {
            // Every argument is quoted and its inner quotes are escaped, so a sentence with spaces
            // arrives as one argument.
            string a = "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, x => "\"" + x.Replace("\"", "\\\"") + "\""));
            // "-a" lets xvfb-run pick a free display number.
            var psi = xvfb ? new ProcessStartInfo("xvfb-run", "-a mono " + a) : new ProcessStartInfo("mono", a);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; psi.RedirectStandardInput = true;
            // Reads stdout as UTF-8 so umlauts in the JSON compare equal.
            psi.StandardOutputEncoding = Encoding.UTF8;
            if (ordner != null) psi.WorkingDirectory = ordner;
            // Lets Mono resolve paths case-insensitively and with backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // These defaults are set before env is applied at the end, so a vault or HOME given by
            // the test overrides them.
            psi.EnvironmentVariables["SPIRIT_VAULT_ROOT"] = NeuerOrdner("vault");
            psi.EnvironmentVariables["SPIRIT_LICENSE_STATE_DIR"] = NeuerOrdner("lic");
            psi.EnvironmentVariables["HOME"] = NeuerOrdner("home");
            psi.EnvironmentVariables["SPIRIT_KI_URL"] = KiServer.Url;
            LizenzServer.Umgebung(psi);
            // stubs/adb goes in front of PATH so its adb is found before any installed one.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Wurzel, "stubs", "adb") + ":" + Environment.GetEnvironmentVariable("PATH");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                // Writes raw bytes without a BOM, so the process gets exactly the text given.
                if (eingabe != null) { var b = new UTF8Encoding(false).GetBytes(eingabe); p.StandardInput.BaseStream.Write(b, 0, b.Length); }
                // stdin is closed even when nothing was written, so a program that reads it sees
                // end of input instead of waiting.
                p.StandardInput.Close();
                // Both streams are drained asynchronously before waiting. Reading one to the end
                // while the other fills its pipe buffer would block both processes.
                var err = p.StandardError.ReadToEndAsync();
                var aus = p.StandardOutput.ReadToEndAsync();
                // Waits four minutes (240000 ms). Kill may fail if the process has just exited, so
                // that failure is ignored, and the exception names the arguments.
                if (!p.WaitForExit(240000)) { try { p.Kill(); } catch { } throw new TimeoutException(string.Join(" ", args)); }
                stdout = aus.Result;
                LetzterFehler = err.Result;
                return p.ExitCode;
            }
        }

        // Starts the program in the background (servers): stdout lines are collected.
        public static Process Hintergrund(Dictionary<string, string> env, StringBuilder aus, params string[] args)
        {
            // Unlike Start, the arguments are joined without quotes, so none of them may contain
            // spaces.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["SPIRIT_LICENSE_STATE_DIR"] = NeuerOrdner("lic");
            psi.EnvironmentVariables["HOME"] = NeuerOrdner("home");
            psi.EnvironmentVariables["SPIRIT_KI_URL"] = KiServer.Url;
            LizenzServer.Umgebung(psi);
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            // Lines arrive on another thread, so the builder is locked here, and readers must lock
            // it too.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (aus) aus.AppendLine(e.Data); };
            // stderr is read and discarded so its pipe can never fill and stall the server.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        // The last line of stdout that parses as a JSON object.
        public static Dictionary<string, object> Json(string stdout)
        {
            // Scans from the end, so log lines printed before the result never count.
            var lines = stdout.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string l = lines[i].Trim();
                // The serializer's default length limit would reject large outputs.
                if (l.StartsWith("{")) return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(l);
            }
            throw new Exception("no JSON in: " + stdout + LetzterFehler);
        }

        public static Dictionary<string, object> Config(string vault)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(vault, "02_Spirit_Brain_Memory", "spirit_engine_config.json")));
        }
        // Writes settings into the vault's config (the vault is made by a first run if needed).
        public static void Setze(string vault, Dictionary<string, object> werte)
        {
            string f = Path.Combine(vault, "02_Spirit_Brain_Memory", "spirit_engine_config.json");
            // The --gdrive-root run is used only to create the vault and its config.
            if (!File.Exists(f)) { string o; Start(out o, Umgebung(vault), "--gdrive-root"); }
            var c = Config(vault);
            // Only the given keys change; all other settings stay as read.
            foreach (var kv in werte) c[kv.Key] = kv.Value;
            File.WriteAllText(f, new JavaScriptSerializer().Serialize(c));
        }

        public static string Notiz(string vault, string name, string text)
        {
            string f = Path.Combine(vault, "Notizen", name);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // Written without a BOM so the program sees the text exactly as given.
            File.WriteAllText(f, text, new UTF8Encoding(false));
            return f;
        }

        // HTTP to a local server: status code and body.
        public static int Http(string method, string url, string token, string body, out string antwort)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = 120000; req.Proxy = null;
            if (token != null) req.Headers["X-Spirit-Token"] = token;
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse r;
            try { r = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we) { r = we.Response as HttpWebResponse; if (r == null) throw; }
            using (r) using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) { antwort = sr.ReadToEnd(); return (int)r.StatusCode; }
        }

        // A stand-in of stubs/ for this test run: it ends with the run (its stdin closes when the test process ends).
        public static Process StandIn(string skript, string args, int port)
        {
            // If the connection succeeds, some other server already listens there, and the tests
            // refuse to run against it. The InvalidOperationException is not caught here; only
            // SocketException, meaning the port is free, is.
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); } throw new InvalidOperationException("127.0.0.1:" + port + " is taken; the tests start their own " + skript + " there."); }
            catch (SocketException) { }
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Wurzel, "stubs", skript) + "\" " + args + " --ende-mit-stdin") { UseShellExecute = false, RedirectStandardInput = true });
            WarteAufPort(port);
            return p;
        }

        public static void WarteAufPort(int port, int sekunden = 30)
        {
            // Polls every 200 ms for up to the given number of seconds (30 by default).
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (DateTime.Now < ende)
            {
                try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return; } } catch { Thread.Sleep(200); }
            }
            throw new TimeoutException("port " + port);
        }
    }

    // The AI stand-in (stubs/ki-server) on LM Studio's and Ollama's ports; cloud keys: "gut1", "gut2".
    public static class KiServer
    {
        public const string Url = "http://127.0.0.1:1234";
        static Process _p;
        static readonly object L = new object();

        public static void Sicher()
        {
            // One process serves both ports, but readiness is checked only on 1234. The lock keeps
            // two callers from starting it twice, and a server that has exited is started again.
            lock (L) if (_p == null || _p.HasExited) _p = Programm.StandIn(Path.Combine("ki-server", "ki_server.py"), "--port 1234 --port 11434 --keys gut1,gut2", 1234);
        }
    }

    // The licence server stand-in (stubs/lizenz), also the source of the sale status (nothing on sale).
    public static class LizenzServer
    {
        public const string Url = "http://127.0.0.1:18795";
        static Process _p;
        static readonly object L = new object();

        public static void Umgebung(ProcessStartInfo psi)
        {
            // Started lazily by the first program run that needs it, then reused.
            lock (L) if (_p == null || _p.HasExited) _p = Programm.StandIn(Path.Combine("lizenz", "lizenz_server.py"), "--port 18795", 18795);
            psi.EnvironmentVariables["SPIRIT_LIZENZ_URL"] = Url;
            psi.EnvironmentVariables["SPIRIT_VERKAUF_URL"] = Url + "/verkauf.json";
            psi.EnvironmentVariables["SPIRIT_VERKAUF_SOFORT"] = "1";
        }
    }
}
