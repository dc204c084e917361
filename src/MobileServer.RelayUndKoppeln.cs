/*
 * Connects the local mobile API to remote phones and manages who may use it. RelayLoop long-polls
 * a relay for request envelopes and hands each one to RelayServe, which replays it against the
 * local server on the loopback address and posts the result back. The Tailscale helpers and
 * Addresses find reachable addresses, and the pairing and helper-invitation code builds QR links
 * from those addresses. Tokens are stored only as SHA-256 hashes in the "mobile_devices" table
 * inside the shared _cfg, and changes to that table are made under _lock and then saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    public static partial class MobileServer
    {
        // ---- Spirit-Brücke: ausgehenden Tunnel zum Relay öffnen ----
        // Antworten gehen base64 (JavaScriptSerializer bricht sonst UTF-8/Bilder) und gross.

        private static void RelayLoop()
        {
            // Adds TLS 1.2 to the enabled protocols without removing others, and ignores a failure
            // here so the loop still starts.
            try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // Backoff in seconds after a failed poll: it doubles on each failure, capped at 60, so
            // 2, 4, 8, 16, 32, 60, 60.
            int wait = 2;
            // Ensures the "connected" message is logged only once per run of this loop, even if
            // the state later drops and comes back.
            bool reported = false;
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The relay can deliver large base64 bodies, so the default JSON length limit is
            // lifted.
            ser.MaxJsonLength = int.MaxValue;
            while (_relayRun)
            {
                try
                {
                    // Long poll with a 45-second timeout; the poll sends no body, so its length is
                    // set to zero before the request goes out.
                    var hr = RelayReq("/poll", 45000); hr.ContentLength = 0;
                    string json;
                    using (var resp = hr.GetResponse())
                    using (var sr = resp.GetResponseStream())
                        json = Encoding.UTF8.GetString(ReadAll(sr));
                    // Last successful poll; the timeout handler below uses it for a 120-second
                    // grace period.
                    RelayOkAt = DateTime.Now;
                    if (RelayState != "online")
                    {
                        RelayState = "online";
                        if (!reported && _log != null) { _log("Spirit-Bruecke verbunden: " + RelayHostWahl() + "/r/" + _relayId + "/"); reported = true; }
                    }
                    // A good poll resets the backoff, so the next failure waits 2 seconds again.
                    wait = 2;
                    var arr = ser.DeserializeObject(json) as object[];
                    // Anything other than a JSON array is ignored, and the next poll starts at
                    // once.
                    if (arr == null) continue;
                    foreach (var item in arr)
                    {
                        var env = item as Dictionary<string, object>;
                        // Each envelope is served on the thread pool, so a slow local request
                        // never delays the next poll.
                        if (env != null) ThreadPool.QueueUserWorkItem(delegate(object o) { RelayServe((Dictionary<string, object>)o); }, env);
                    }
                }
                catch (WebException we)
                {
                    var hr = we.Response as HttpWebResponse;
                    // A timeout within 120 seconds of the last success restarts the poll at once,
                    // without sleeping or changing the state; after that it is treated as offline.
                    if (we.Status == WebExceptionStatus.Timeout)
                    {
                        // Lang-Abfrage wurde unterbrochen (Schlaf/Sperre): still erneuern, bis 2 Min Funkstille
                        if ((DateTime.Now - RelayOkAt).TotalSeconds < 120) continue;
                    }
                    // An HTTP 403 from the relay is reported as a rejected key; every other
                    // failure is reported as offline.
                    RelayState = hr != null && hr.StatusCode == HttpStatusCode.Forbidden ? "key rejected" : "offline";
                    Thread.Sleep(wait * 1000);
                    wait = Math.Min(60, wait * 2);
                }
                catch
                {
                    // Non-web errors, such as bad JSON, also back off with the same doubling
                    // delay.
                    RelayState = "offline";
                    Thread.Sleep(wait * 1000);
                    wait = Math.Min(60, wait * 2);
                }
            }
        }

        private static void RelayServe(Dictionary<string, object> env)
        {
            // Reads the envelope fields id, m (method) and p (path); the id is echoed in the reply
            // so the relay can match it to the waiting phone request.
            string id = Str(env, "id"), m = Str(env, "m").ToUpperInvariant(), p = Str(env, "p");
            // Defaults to a 502 with an error JSON body, which is what gets sent back if any step
            // below throws.
            int st = 502; string ct = "application/json; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"PC error\"}");
            try
            {
                // Only GET and POST to paths under /api/ are forwarded; for example, GET
                // /index.html or DELETE /api/x is answered with 404.
                if (!p.StartsWith("/api/") || (m != "GET" && m != "POST"))
                {
                    st = 404; body = Encoding.UTF8.GetBytes("{\"ok\":false}");
                }
                else
                {
                    // Replays the request against this program's own server on the loopback
                    // address, using the port from the configuration.
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port(_cfg) + p);
                    // The 280-second timeouts let long local operations finish, and the proxy is
                    // bypassed so the loopback call stays local.
                    req.Method = m; req.Proxy = null; req.Timeout = 280000; req.ReadWriteTimeout = 280000; req.KeepAlive = false;
                    // Only the token header and the content type are copied from the envelope
                    // headers; every other header is dropped.
                    var hd = env.ContainsKey("h") ? env["h"] as Dictionary<string, object> : null;
                    if (hd != null)
                    {
                        string tk = Str(hd, "x-spirit-token"), t2 = Str(hd, "content-type");
                        if (tk.Length > 0) req.Headers["X-Spirit-Token"] = tk;
                        if (t2.Length > 0) req.ContentType = t2;
                    }
                    string bb = Str(env, "b");
                    if (m == "POST")
                    {
                        // A POST body arrives base64-encoded; an empty string becomes an empty
                        // body with length 0.
                        byte[] pb = bb.Length > 0 ? Convert.FromBase64String(bb) : new byte[0];
                        req.ContentLength = pb.Length;
                        using (var rs = req.GetRequestStream()) rs.Write(pb, 0, pb.Length);
                    }
                    HttpWebResponse hr;
                    try { hr = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException we) { hr = we.Response as HttpWebResponse; if (hr == null) throw; }
                    // The local response's status, content type and raw bytes replace the
                    // defaults.
                    using (hr) { st = (int)hr.StatusCode; ct = hr.ContentType; using (var sr = hr.GetResponseStream()) body = ReadAll(sr); }
                }
            }
            catch { }
            // The reply is sent even after a failure, so the phone gets the 502 instead of waiting
            // for the relay to time out.
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                var payload = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object>
                { { "id", id }, { "s", st }, { "ct", ct }, { "b", Convert.ToBase64String(body) } }));
                var r2 = RelayReq("/reply", 120000);
                r2.ContentType = "application/json"; r2.ContentLength = payload.Length;
                using (var rs = r2.GetRequestStream()) rs.Write(payload, 0, payload.Length);
                // The response is only disposed; a failed reply is swallowed, and the relay then
                // gets nothing for this id.
                using (var resp = r2.GetResponse()) { }
            }
            catch { }
        }

        // ---- Tailscale: Spirit-Verbindung von ANYWHERE (private Mesh-VPN, nur Freigegebene) ----
        // Nutzt den fertig laufenden Windows-Dienst der Nutzerin - kein zusaetzliches VPN.

        public static bool TailscaleInstalled()
        {
            // Counts as installed only if the executable exists in one of the paths that TsExe
            // checks.
            return TsExe() != null;
        }

        public static bool TailscaleUp()
        {
            try
            {
                var exe = TsExe(); if (exe == null) return false;
                var st = TsRun(exe, "status", 8000);
                // Up means the status output is non-empty and mentions neither "Logged out" nor
                // "stopped", ignoring case; any exception counts as down.
                return st.Length > 0 && st.IndexOf("Logged out", StringComparison.OrdinalIgnoreCase) < 0
                    && st.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return false; }
        }

        private static string TsExe()
        {
            string[] cand = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"),
                              @"C:\Program Files\Tailscale\tailscale.exe" };
            // Returns the first candidate path that exists, or null when none does.
            foreach (var c in cand) if (File.Exists(c)) return c;
            return null;
        }

        /// <summary>
        /// Runs the command hidden and returns its standard output followed by its standard error
        /// as one string.
        /// </summary>
        private static string TsRun(string exe, string args, int ms)
        {
            var psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (var p = Process.Start(psi))
            {
                // Both streams are read to the end before the wait, so the result holds the
                // process's complete output.
                string o = p.StandardOutput.ReadToEnd();
                string e = p.StandardError.ReadToEnd();
                p.WaitForExit(ms);
                return o + e;
            }
        }

        /// <summary>
        /// Schaltet HTTPS am Tailnet ein (tailscale serve, KEIN Funnel = nicht offen im Internet):
        /// https://&lt;pc&gt;.&lt;tailnet&gt;.ts.net:8443 -> localhost. Antwort: URL oder null.
        /// </summary>
        public static string TailscaleHttpsUrl(Dictionary<string, object> cfg, Action<string> log)
        {
            try
            {
                var exe = TsExe(); if (exe == null) return null;
                // Reads the machine status as JSON to get the backend state and this machine's DNS
                // name.
                var js = TsRun(exe, "status --json", 15000);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(js);
                // Stops unless the backend state is exactly "Running".
                if (d == null || Convert.ToString(d.ContainsKey("BackendState") ? d["BackendState"] : "") != "Running") return null;
                var self = d.ContainsKey("Self") ? d["Self"] as Dictionary<string, object> : null;
                // The DNS name ends with a dot; for example, "pc.example.ts.net." becomes
                // "pc.example.ts.net".
                string dns = self != null && self.ContainsKey("DNSName") ? Convert.ToString(self["DNSName"]).TrimEnd('.') : "";
                if (dns.Length == 0 || !dns.EndsWith(".ts.net")) return null;
                string full = "http://127.0.0.1:" + Port(cfg);
                var st = TsRun(exe, "serve status", 15000);
                // The existing serve configuration counts as correct only if the status mentions
                // both host:port and the local target URL.
                bool ok = st.Contains(dns + ":" + TsHttpsPort) && st.Contains(full);
                if (!ok)
                {
                    // Configures serving in the background only when it is missing, then checks
                    // the status again to confirm it.
                    var eo = TsRun(exe, "serve --bg --https=" + TsHttpsPort + " " + full, 30000);
                    st = TsRun(exe, "serve status", 15000);
                    ok = st.Contains(dns + ":" + TsHttpsPort) && st.Contains(full);
                    // The log is written only when a configuration was attempted, with the URL or
                    // the command's output.
                    if (log != null) log(ok ? "Tailscale HTTPS: https://" + dns + ":" + TsHttpsPort
                                            : "Tailscale HTTPS failed: " + eo.Trim());
                }
                return ok ? ("https://" + dns + ":" + TsHttpsPort) : null;
            }
            catch (Exception ex)
            {
                if (log != null) log("Tailscale HTTPS: " + ex.Message);
                return null;
            }
        }

        /// <summary>Alle brauchbaren IPv4-Adressen: zuerst Tailscale (ueberall), dann WLAN/LAN.</summary>
        public static List<string[]> Addresses()
        {
            // Each entry is {kind, ip, label}, where kind is "tailscale" or "lan".
            var list = new List<string[]>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down and loopback interfaces are skipped; only IPv4
                    // unicast addresses are looked at.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = a.Address.ToString();
                        var b = a.Address.GetAddressBytes();
                        bool tailscale = b[0] == 100 && b[1] >= 64 && b[1] <= 127; // 100.64.0.0/10
                        // Private ranges 192.168/16, 10/8 and 172.16–31; public and link-local
                        // addresses are left out.
                        bool lan = (b[0] == 192 && b[1] == 168) || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
                        // Tailscale addresses go to the front, so callers that take the first
                        // entry prefer them.
                        if (tailscale) list.Insert(0, new string[] { "tailscale", ip, Lang.T("Anywhere (Tailscale)", "Überall (Tailscale)") });
                        else if (lan && !ni.Description.ToLowerInvariant().Contains("virtual") && !ni.Description.ToLowerInvariant().Contains("hyper-v"))
                            list.Add(new string[] { "lan", ip, Lang.T("Same Wi-Fi", "Im selben WLAN") + " (" + ni.Name + ")" });
                    }
                }
            }
            catch { }
            // On an exception, whatever was collected so far is returned.
            return list;
        }

        private static string Rnd(int n)
        {
            var bytes = new byte[n];
            // Uses a cryptographic random source, one byte per output character.
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            var sb = new StringBuilder();
            const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // ohne I/O/0/1
            // The alphabet has 32 characters and 256 is a multiple of 32, so every character is
            // equally likely; byte 200 gives 200 % 32 = 8, which is 'J'. Each character carries 5
            // bits, so 40 characters give 200 bits.
            foreach (var b in bytes) sb.Append(alpha[b % alpha.Length]);
            return sb.ToString();
        }

        private static string Hash(string s)
        {
            // Lowercase hex SHA-256 of the UTF-8 text, 64 characters long; device entries are
            // keyed by this value.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        // Kopplungs-QR auf Wunsch: eine Marker-Datei im Neuralspeicher fordert ihn an
        // (der Wunsch geht übers Dateisystem). Hintergrund-Thread prüft die Datei alle paar Sekunden.
        private static void KoppelWache()
        {
            // Checks for the marker file every 3 seconds for as long as _run is set.
            while (_run)
            {
                try
                {
                    string flag = Path.Combine(_vault ?? "", "02_Spirit_Brain_Memory", "KOPPELN_ANFORDERN.flag");
                    if (!string.IsNullOrEmpty(_vault) && File.Exists(flag))
                    {
                        // The file is deleted before the work is done, so each request produces
                        // exactly one code.
                        File.Delete(flag);
                        // Creating a new pairing code replaces any code issued earlier.
                        string code = NewPairCode();
                        var adr = Addresses();
                        // Uses the relay URL when the relay is on; otherwise the first address,
                        // which is Tailscale if present, or the loopback address when there is
                        // none.
                        string root = RelayEnabled(_cfg) ? RelayUrl(_vault, _cfg).TrimEnd('/') : (adr.Count > 0 ? adr[0][1] : "127.0.0.1");
                        string url = PairUrl(root, code);
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI-Spirit");
                        Directory.CreateDirectory(dir);
                        // The QR image and a text file holding a timestamp and the URL are written
                        // to a per-user folder; the text file is UTF-8 without a byte order mark.
                        using (var bmp = QrCode.Render(url, 600))
                            bmp.Save(Path.Combine(dir, "koppeln_qr.png"), System.Drawing.Imaging.ImageFormat.Png);
                        File.WriteAllText(Path.Combine(dir, "koppeln_qr.txt"), DateTime.Now.ToString("s") + "\n" + url, new UTF8Encoding(false));
                        CoreGuard.AuditLog(_vault, "GELB", "koppeln_qr", "Kopplungs-QR am PC angefordert (gilt 10 Min, einmalig)");
                    }
                }
                catch { }
                Thread.Sleep(3000);
            }
        }

        internal static string FernToken(string pcName)
        {
            lock (_lock)
            {
                // One token per PC name, with everything except a–z and 0–9 removed; for example,
                // "Office-PC 2" gives the key "fern_token_officepc2".
                string key = "fern_token_" + Regex.Replace(pcName.ToLowerInvariant(), "[^a-z0-9]", "");
                object v; string t = _cfg.TryGetValue(key, out v) && v != null ? v.ToString() : "";
                // A stored token is reused only if it has at least 30 characters; otherwise a new
                // 40-character token replaces it.
                if (t.Length < 30)
                {
                    t = Rnd(40); // langer Token, von niemandem zu erraten
                    _cfg[key] = t;
                }
                // The token's hash is registered as a device if it is missing, so this token
                // passes the same device check as a paired phone.
                if (!Devices().ContainsKey(Hash(t)))
                {
                    Devices()[Hash(t)] = new Dictionary<string, object> { { "name", pcName + Lang.T(" (your computer)", " (dein Computer)") }, { "created", DateTime.Now.ToString("s") }, { "ip", "tailscale" } };
                    try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
                }
                // The same token comes back on later calls as long as the configuration keeps it.
                return t;
            }
        }

        // Das App-Fenster bekommt ein eigenes, langes Token - besser als jedes Passwort.
        // Token bleibt unveraendert, sobald es einmal angelegt ist.
        public static string PcFensterToken()
        {
            lock (_lock)
            {
                // Works like FernToken, but with one fixed key and a device entry marked with the
                // loopback address.
                object v; string t = _cfg != null && _cfg.TryGetValue("pc_fenster_token", out v) && v != null ? v.ToString() : "";
                if (t.Length < 30)
                {
                    t = Rnd(40);
                    _cfg["pc_fenster_token"] = t;
                }
                if (!Devices().ContainsKey(Hash(t)))
                {
                    Devices()[Hash(t)] = new Dictionary<string, object>
                    { { "name", Lang.T("This PC (app window)", "Dieser PC (App-Fenster)") }, { "created", DateTime.Now.ToString("s") }, { "ip", "127.0.0.1" } };
                    try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
                }
                return t;
            }
        }

        public static string NewPairCode()
        {
            lock (_lock)
            {
                // A 10-character code that replaces any earlier one and is valid for 10 minutes.
                _pairCode = Rnd(10);
                _pairUntil = DateTime.Now.AddMinutes(10);
                return _pairCode;
            }
        }

        public static string PairUrl(string ip, string code)
        {
            // A full https address, such as the relay or Tailscale URL, is used as given and only
            // gets the fragment.
            if (ip.StartsWith("https://")) return ip + "/#pair=" + code; // Fern-Adresse schon komplett
            // A plain IP gets http and the configured port; the code sits in the fragment.
            return "http://" + ip + ":" + Port(_cfg) + "/#pair=" + code; // Fragment: der Code verlässt das Handy nie
        }

        /// <summary>Einmal-Code zum Helfer-Einladen. Läuft 10 Min, wird beim ersten Gebrauch verbraucht
        /// und bekommt dann ein dauerhaftes Token (Helfer-Zugang, lässt sich jederzeit entfernen).</summary>
        public static string NewHelperCode(string name, bool freigaben)
        {
            // An empty kind means an ordinary helper.
            return NewHelperCode(name, freigaben, "");
        }

        public static string NewHelperCode(string name, bool freigaben, string art)
        {
            lock (_lock)
            {
                // Any kind other than "familie" is stored as empty.
                _helpArt = art == "familie" ? "familie" : "";
                // "H" plus 11 characters gives a 12-character code, unlike the 10-character
                // pairing code.
                _helpCode = "H" + Rnd(11);
                // These fields are shared, so only one helper invitation is pending at a time; a
                // new call replaces the previous one.
                _helpUntil = DateTime.Now.AddMinutes(10);
                _helpName = ChatStore.Short((name ?? "").Trim(), 30);
                _helpFrg = freigaben;
                return _helpCode;
            }
        }

        /// <summary>Helfer-Einladung erstellen: Code anlegen, Protokoll, QR-Link zurueck.</summary>
        public static string HelperInvite(string vaultDir, Dictionary<string, object> cfg, string name, bool freigaben, string von)
        {
            return HelperInvite(vaultDir, cfg, name, freigaben, von, "");
        }

        public static string HelperInvite(string vaultDir, Dictionary<string, object> cfg, string name, bool freigaben, string von, string art)
        {
            // Invitations need the relay; without it the method returns null, which HelferApi
            // reports as the connection being off.
            if (cfg == null || !RelayEnabled(cfg)) return null;
            // Fills the static configuration and vault only if they are not set yet, for callers
            // that run before the server.
            if (_cfg == null) _cfg = cfg;
            if (_vault == null) _vault = vaultDir;
            // Family invitations never grant permission to confirm approvals, whatever the caller
            // asked for.
            string code = NewHelperCode(name, freigaben && art != "familie", art);
            string url = PairUrl(RelayUrl(vaultDir, cfg).TrimEnd('/'), code);
            string who = string.IsNullOrEmpty(_helpName) ? Lang.T("a helper", "einen Helfer") : _helpName;
            SpiritHelfer.Protokoll(vaultDir, "EINLADUNG erstellt (" + von + ") fuer " + who + ", Freigaben bestaetigen: " + (freigaben ? "ja" : "nein") + ", gilt 10 Min, einmalig");
            CoreGuard.AuditLog(vaultDir, "GELB", "helfer_einladung", who + " (" + von + ")");
            return url;
        }

        public static string HelperQrDataUrl(string url)
        {
            try
            {
                // Renders a 360-pixel QR code as a PNG data URL that can be embedded directly; any
                // failure returns an empty string.
                using (var bmp = QrCode.Render(url, 360))
                using (var ms = new System.IO.MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { return ""; }
        }

        /// <summary>Alle Helfer (ohne Token) für die PC-Anzeige.</summary>
        public static List<Dictionary<string, object>> Helpers(Dictionary<string, object> cfg)
        {
            var res = new List<Dictionary<string, object>>();
            try
            {
                // Reads the passed configuration, not _cfg, and returns an empty list when there
                // is no device table.
                var m = cfg != null && cfg.ContainsKey("mobile_devices") ? cfg["mobile_devices"] as Dictionary<string, object> : null;
                if (m == null) return res;
                lock (_lock)
                {
                    foreach (var kv in m)
                    {
                        var dd = kv.Value as Dictionary<string, object>;
                        // Owner devices are skipped; only helper entries are listed.
                        if (!SpiritHelfer.IstHelfer(dd)) continue;
                        // The id is the first 12 characters of the hash key, enough for
                        // RemoveHelper's prefix match, and the token itself is never returned.
                        res.Add(new Dictionary<string, object> { { "id", kv.Key.Substring(0, Math.Min(12, kv.Key.Length)) }, { "name", SpiritHelfer.Name(dd) }, { "frg", SpiritHelfer.DarfFreigaben(dd) }, { "art", SpiritHelfer.IstFamilie(dd) ? "familie" : "" }, { "created", dd.ContainsKey("created") ? Convert.ToString(dd["created"]) : "" }, { "last_seen", dd.ContainsKey("last_seen") ? Convert.ToString(dd["last_seen"]) : "" } });
                    }
                }
            }
            catch { }
            return res;
        }

        /// <summary>Helfer entfernen, ab sofort ungueltig; wer gerade zusieht, geht hinaus.</summary>
        public static bool RemoveHelper(string vaultDir, Dictionary<string, object> cfg, string id, string von)
        {
            // Requires an id prefix of at least 8 characters, so a very short prefix cannot match
            // an arbitrary entry.
            if (string.IsNullOrEmpty(id) || id.Length < 8 || cfg == null) return false;
            string key = null, name = "";
            var m = cfg.ContainsKey("mobile_devices") ? cfg["mobile_devices"] as Dictionary<string, object> : null;
            if (m == null) return false;
            lock (_lock)
            {
                // The first helper whose key starts with the prefix is chosen; owner devices never
                // match here.
                foreach (var kv in m)
                    if (kv.Key.StartsWith(id) && SpiritHelfer.IstHelfer(kv.Value as Dictionary<string, object>)) { key = kv.Key; name = SpiritHelfer.Name(kv.Value as Dictionary<string, object>); break; }
            }
            if (key == null) return false;
            // RemoveDevice saves the configuration and re-registers push, so the removed device
            // stops getting pushes.
            lock (_lock) { RemoveDevice(vaultDir, cfg, key); }
            CoreGuard.AuditLog(vaultDir, "GELB", "helfer_entfernt", name + " (" + von + ")");
            SpiritHelfer.MeldeF(vaultDir, () => Lang.T(name + " was removed as helper (" + von + ") - access ended immediately.", name + " wurde als Helfer entfernt (" + von + ") - der Zugang ist sofort beendet."), false);
            // The event is copied to a local first so it cannot become null between the check and
            // the call; listener errors are ignored.
            Action l = Changed; if (l != null) { try { l(); } catch { } }
            return true;
        }

        /// <summary>0 = Token unbekannt, 1 = Besitzerin, 2 = Helfer ohne Freigaben, 3 = Helfer mit Freigaben.</summary>
        internal static int DeviceKind(string hash)
        {
            try
            {
                lock (_lock)
                {
                    // Returns 0 for an unknown or empty hash, or when there is no configuration.
                    if (_cfg == null || string.IsNullOrEmpty(hash) || !Devices().ContainsKey(hash)) return 0;
                    var d = Devices()[hash] as Dictionary<string, object>;
                    if (!SpiritHelfer.IstHelfer(d)) return 1;
                    // Helpers return 3 if they may confirm approvals, otherwise 2.
                    return SpiritHelfer.DarfFreigaben(d) ? 3 : 2;
                }
            }
            catch { return 0; }
        }

        // Helfer-Zugang: welches Gespraech dieses Geraet angelegt hat (Konfiguration, ueber Neustarts)
        private static bool HelferChatErlaubt(string chatId)
        {
            // Checks the calling device's entry in _dev; without a device or an id nothing is
            // allowed.
            if (_dev == null || string.IsNullOrEmpty(chatId)) return false;
            // The list may be an array after loading or a List<object> after HelferChatMerken, so
            // it is read as a plain enumerable and compared as strings.
            var chats = _dev.ContainsKey("chats") ? _dev["chats"] as System.Collections.IEnumerable : null;
            if (chats == null) return false;
            foreach (var x in chats) if (Convert.ToString(x) == chatId) return true;
            return false;
        }

        private static void HelferChatMerken(string chatId)
        {
            if (_dev == null || string.IsNullOrEmpty(chatId)) return;
            // Ids that are already known are not added again.
            if (HelferChatErlaubt(chatId)) return;
            lock (_lock)
            {
                // The list is rebuilt as strings and stored again, whatever type it was before.
                var lst = new List<object>();
                var chats = _dev.ContainsKey("chats") ? _dev["chats"] as System.Collections.IEnumerable : null;
                if (chats != null) foreach (var x in chats) lst.Add(Convert.ToString(x));
                lst.Add(chatId);
                // Keeps at most 60 chats; adding a 61st drops the oldest.
                if (lst.Count > 60) lst.RemoveAt(0);
                _dev["chats"] = lst;
                // Saved right away so the permission survives a restart.
                try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
            }
        }

        private static void HelferApi(Stream s, string method, Dictionary<string, string> q, byte[] body)
        {
            // The role comes from the calling device entry.
            bool helfer = SpiritHelfer.IstHelfer(_dev);
            if (method != "POST")
            {
                // A non-POST returns info: the owner also gets the helper list, and a helper gets
                // only its own name and approval flag.
                var info = new Dictionary<string, object> { { "ok", true }, { "rolle", helfer ? "helfer" : "besitzer" }, { "relay", RelayEnabled(_cfg) } };
                if (!helfer) info["helfer"] = Helpers(_cfg);
                else { info["name"] = SpiritHelfer.Name(_dev); info["frg"] = SpiritHelfer.DarfFreigaben(_dev); }
                Json(s, 200, info);
                return;
            }
            var b = Body(body);
            string aktion = Str(b, "aktion");
            if (aktion == "verlassen")
            {
                // Only a helper can leave; the owner gets a 403.
                if (!helfer) { Json(s, 403, new Dictionary<string, object> { { "ok", false } }); return; }
                string nm2 = SpiritHelfer.Name(_dev);
                // Removes the calling device by its own hash, which ends this helper's access.
                lock (_lock) { RemoveDevice(_vault, _cfg, _devHash); }
                SpiritHelfer.MeldeF(_vault, () => Lang.T(nm2 + " ended the helper access.", nm2 + " hat den Helfer-Zugang beendet."), false);
                Action lp2 = Changed; if (lp2 != null) { try { lp2(); } catch { } }
                Json(s, 200, new Dictionary<string, object> { { "ok", true } });
                return;
            }
            // Every other action is for the owner only.
            if (helfer) { Json(s, 403, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Only the owner can do this.", "Das darf nur die Besitzerin bzw. der Besitzer.") } }); return; }
            if (aktion == "einladen")
            {
                // Approvals are granted only for "1" or "true", ignoring case.
                string fr = Str(b, "freigaben").ToLowerInvariant();
                string url = HelperInvite(_vault, _cfg, Str(b, "name"), fr == "1" || fr == "true", Lang.T("from the app", "aus der App"), Str(b, "art"));
                // A null URL means the relay is off; this is reported with status 200 and ok
                // false.
                if (url == null) { Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("The Spirit Connection is switched off on the PC.", "Die Spirit-Verbindung ist am PC ausgeschaltet.") } }); return; }
                Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "url", url }, { "qr", HelperQrDataUrl(url) }, { "minuten", 10 } });
            }
            else if (aktion == "entfernen")
            {
                // Returns the updated helper list so the app can refresh without another request.
                bool ok = RemoveHelper(_vault, _cfg, Str(b, "id"), Lang.T("in the app", "in der App"));
                Json(s, 200, new Dictionary<string, object> { { "ok", ok }, { "helfer", Helpers(_cfg) } });
            }
            else Json(s, 400, new Dictionary<string, object> { { "ok", false }, { "error", "aktion" } });
        }

        private static Dictionary<string, object> Devices()
        {
            // Creates the device table on first use and stores it in _cfg; the callers shown here
            // call this inside _lock.
            var d = _cfg.ContainsKey("mobile_devices") ? _cfg["mobile_devices"] as Dictionary<string, object> : null;
            if (d == null) { d = new Dictionary<string, object>(); _cfg["mobile_devices"] = d; }
            return d;
        }

        public static List<string[]> DeviceList(Dictionary<string, object> cfg)
        {
            // Each entry is {hash, name or "?", created}, and all devices are listed, owner
            // devices and helpers alike.
            var res = new List<string[]>();
            var m = cfg.ContainsKey("mobile_devices") ? cfg["mobile_devices"] as Dictionary<string, object> : null;
            if (m != null)
                foreach (var kv in m)
                {
                    var d = kv.Value as Dictionary<string, object>;
                    res.Add(new string[] { kv.Key, d != null && d.ContainsKey("name") ? Convert.ToString(d["name"]) : "?", d != null && d.ContainsKey("created") ? Convert.ToString(d["created"]) : "" });
                }
            return res;
        }

        public static void RemoveDevice(string vaultDir, Dictionary<string, object> cfg, string hash)
        {
            var m = cfg.ContainsKey("mobile_devices") ? cfg["mobile_devices"] as Dictionary<string, object> : null;
            // Saves and re-registers push only if an entry was actually removed; the
            // re-registration runs on the thread pool and its errors are ignored.
            if (m != null && m.Remove(hash)) { CoreGuard.SaveConfig(vaultDir, cfg); ThreadPool.QueueUserWorkItem(delegate { try { SpiritPush.Register(); } catch { } }); } // Helfer-Zugang aendert Push-Empfaenger
        }
    }
}
