/*
 * Finds a LoRA adapter in the vault plus a Llama 3.1 8B Instruct base model and a llama-server
 * executable under the user's LM Studio folder, then runs that server with both on a fixed local
 * port. Bereit resolves all three paths. Under a shared lock it reuses a healthy server or kills
 * and restarts its own, then polls /health until the server answers. Each Bereit call stamps
 * _zuletzt, and a timer started after the first successful launch calls Ruhe every minute to kill
 * the process after ten idle minutes. Beenden stops it on demand.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
namespace ZenvaTra
{
    /// <summary>Lokale Zwillings-Stimme: llama.cpp-Server mit Grundmodell und LoRA-Aufsatz.</summary>
    public static class SpiritAufsatz
    {
        public const int Port = 8799;
        public const string ModellName = "zwilling-aufsatz";
        /// <summary>
        /// Server process started by Bereit; null when none was started or after Ruhe or Beenden
        /// killed it. Every access goes through _lock.
        /// </summary>
        private static Process _proc;
        private static Timer _wacht;
        private static readonly object _lock = new object();
        /// <summary>
        /// UTC time of the last Bereit call, which Ruhe compares against the ten-minute idle limit.
        /// </summary>
        private static DateTime _zuletzt = DateTime.MinValue;
        public static string Endpoint { get { return "http://127.0.0.1:" + Port + "/v1/chat/completions"; } }

        /// <summary>
        /// Picks the most recently written .gguf directly inside
        /// &lt;vault&gt;/02_Spirit_Brain_Memory/Zwilling. Returns null for an empty vault, a
        /// missing folder, no match or any IO error; on equal times the first file found wins.
        /// </summary>
        public static string AufsatzDatei(string vault)
        {
            if (string.IsNullOrEmpty(vault)) return null;
            string dir = Path.Combine(Path.Combine(vault, "02_Spirit_Brain_Memory"), "Zwilling");
            try
            {
                if (!Directory.Exists(dir)) return null;
                string best = null; DateTime bestZeit = DateTime.MinValue;
                foreach (string f in Directory.GetFiles(dir, "*.gguf"))
                {
                    DateTime z = File.GetLastWriteTime(f);
                    if (z > bestZeit) { bestZeit = z; best = f; }
                }
                return best;
            }
            catch { return null; }
        }

        private static string LmModelsDir()
        {
            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(Path.Combine(profil, ".lmstudio"), "models");
        }

        /// <summary>Das Basismodell des Zwillings - ausdruecklich KEIN Zwilling-Aufsatz.
        /// Bevorzugt Llama 3.1 8B Instruct in Q4_K_M, sonst Q4, sonst eine andere Quantisierung.</summary>
        public static string Grundmodell()
        {
            try
            {
                string dir = LmModelsDir();
                if (!Directory.Exists(dir)) return null;
                string best = null; int bestPunkt = -1;
                foreach (string f in Directory.GetFiles(dir, "*.gguf", SearchOption.AllDirectories))
                {
                    string n = Path.GetFileName(f).ToLowerInvariant();
                    // Skips adapter and multimodal projector files so only plain base weights
                    // remain.
                    if (n.Contains("zwilling") || n.Contains("mmproj")) continue;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(n, @"llama-3\.1-8b-instruct")) continue;
                    // Scores by quantisation: names containing q4_k_m get 3, other q4 names get 2,
                    // anything else gets 1. Ties keep the file found first.
                    int punkt = n.Contains("q4_k_m") ? 3 : (n.Contains("q4") ? 2 : 1);
                    if (punkt > bestPunkt) { bestPunkt = punkt; best = f; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>Der llama-server - der neueste llama.cpp-Backend-Ordner in LM Studio
        /// (cuda > vulkan > cpu, dann Version).</summary>
        public static string Server()
        {
            try
            {
                string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string backends = Path.Combine(Path.Combine(Path.Combine(profil, ".lmstudio"), "extensions"), "backends");
                if (!Directory.Exists(backends)) return null;
                string best = null; string bestSchluessel = "";
                foreach (string d in Directory.GetDirectories(backends, "llama.cpp-win-*"))
                {
                    string exe = Path.Combine(d, "llama-server.exe");
                    if (!File.Exists(exe)) continue;
                    string name = Path.GetFileName(d).ToLowerInvariant();
                    var m = System.Text.RegularExpressions.Regex.Match(name, @"-(\d+)\.(\d+)\.(\d+)$");
                    string version = m.Success ? (int.Parse(m.Groups[1].Value).ToString("D4") +
                        int.Parse(m.Groups[2].Value).ToString("D4") + int.Parse(m.Groups[3].Value).ToString("D4")) : "0";
                    // Key is the backend digit followed by each version part padded to four
                    // digits, so ordinal order ranks cuda over vulkan over cpu, then by version.
                    // For example, a cuda folder ending in 1.2.10 gives "2000100020010", and
                    // padding makes 1.10.0 beat 1.9.0. A name without a version gets "0".
                    string sch = (name.Contains("cuda") ? "2" : name.Contains("vulkan") ? "1" : "0") + version;
                    if (string.CompareOrdinal(sch, bestSchluessel) > 0) { bestSchluessel = sch; best = exe; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only when GET /health returns 200 within 1.5 s; a refused connection, timeout or
        /// other status gives false.
        /// </summary>
        private static bool Gesund()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/health");
                req.Timeout = 1500; req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) return resp.StatusCode == HttpStatusCode.OK;
            }
            catch { return false; }
        }

        /// <summary>Startet den Zwilling - oder meldet, dass es keinen gibt.</summary>
        public static bool Bereit(string vault)
        {
            // Without an adapter nothing is started.
            string aufsatz = AufsatzDatei(vault);
            if (aufsatz == null) return false;
            string grund = Grundmodell();
            string server = Server();
            if (grund == null || server == null)
            {
                return false;
            }
            lock (_lock)
            {
                _zuletzt = DateTime.UtcNow;
                if (_proc != null && !_proc.HasExited && Gesund()) return true;
                // When no process of our own exists but the port already answers, that server is
                // used as is.
                if (_proc == null && Gesund()) return true;
                // Our own process that is running but unhealthy is killed before the relaunch.
                try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
                try
                {
                    // The alias equals ModellName, so chat requests can name the model; -c 4096
                    // sets the context size.
                    var psi = new ProcessStartInfo(server, "-m \"" + grund + "\" --lora \"" + aufsatz +
                        "\" --host 127.0.0.1 --port " + Port + " -ngl 99 -c 4096 --alias zwilling-aufsatz");
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    psi.WorkingDirectory = Path.GetDirectoryName(server);
                    psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                    _proc = Process.Start(psi);
                    // The redirected output is read with empty handlers so the pipe buffers keep
                    // being emptied.
                    _proc.OutputDataReceived += delegate { };
                    _proc.ErrorDataReceived += delegate { };
                    _proc.BeginOutputReadLine(); _proc.BeginErrorReadLine();
                }
                catch
                {
                    _proc = null;
                    return false;
                }
                // bis zur Bereitschaft warten (Backend-Laden kann dauern)
                for (int i = 0; i < 120; i++)
                {
                    // Polls up to 120 times, one second apart. A process that exits ends the wait
                    // with false.
                    if (_proc.HasExited) { _proc = null; return false; }
                    if (Gesund()) break;
                    Thread.Sleep(1000);
                }
                // A server still loading after the wait stays in _proc, so a later call can find
                // it healthy and reuse it.
                if (!Gesund()) return false;
                // The timer is created only once; its first tick comes after 60 s and then repeats
                // every 60 s.
                if (_wacht == null) _wacht = new Timer(delegate { Ruhe(); }, null, 60000, 60000);
                return true;
            }
        }

        private static void Ruhe()
        {
            lock (_lock)
            {
                if (_proc == null || _proc.HasExited) return;
                // nach 10 Minuten ohne Anfrage: VRAM freigeben
                if ((DateTime.UtcNow - _zuletzt).TotalMinutes < 10.0) return;
                try { _proc.Kill(); } catch { }
                _proc = null;
            }
        }

        /// <summary>
        /// Kills the server at once regardless of idle time. The timer keeps running, and Ruhe then
        /// finds no process.
        /// </summary>
        public static void Beenden()
        {
            lock (_lock)
            {
                try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
                _proc = null;
            }
        }
    }
}
