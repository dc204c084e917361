using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenvaTra
{
    // An Android phone over adb (wireless debugging, QR pairing); MCP tool spirit_phone.
    // The paired phone's serial is cfg["phone_device"].
    public static class PhoneLink
    {
        static string Eigene() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreVia", "platform-tools"); }

        public static Dictionary<string, object> McpDef(string name)
        {
            var props = new Dictionary<string, object> {
                { "action", new Dictionary<string, object> { { "type", "string" }, { "enum", new[] { "status", "apps", "open_app", "open_url", "screenshot", "tap", "type", "key", "swipe" } } } },
                { "package", new Dictionary<string, object> { { "type", "string" }, { "description", "App package (open_app)" } } },
                { "url", new Dictionary<string, object> { { "type", "string" } } },
                { "x", new Dictionary<string, object> { { "type", "integer" } } }, { "y", new Dictionary<string, object> { { "type", "integer" } } },
                { "x2", new Dictionary<string, object> { { "type", "integer" } } }, { "y2", new Dictionary<string, object> { { "type", "integer" } } },
                { "text", new Dictionary<string, object> { { "type", "string" } } },
                { "key", new Dictionary<string, object> { { "type", "string" }, { "description", "Android key, e.g. HOME, BACK, ENTER" } } } };
            return new Dictionary<string, object> {
                { "name", name },
                { "description", "Operates the user's Android phone over adb: list apps, open an app or website, screenshot, tap, type, keys, swipe. Payments are always confirmed by the user on the phone." },
                { "inputSchema", new Dictionary<string, object> { { "type", "object" }, { "properties", props }, { "required", new[] { "action" } } } } };
        }

        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (tool != "spirit_phone") return null;
            var r = new Dictionary<string, object> { { "tier", "GELB" } };
            string action = BrainRouter.S(args, "action").ToLowerInvariant();
            if (Adb() == null) { r["ok"] = false; r["error"] = Lang.T("adb is not installed.", "adb ist nicht installiert."); return r; }
            string dev = Geraet(cfg);
            if (dev == null) { r["ok"] = false; r["error"] = Lang.T("No phone connected.", "Kein Handy verbunden."); return r; }
            string s = "-s " + dev + " ", cmd;
            int code;
            switch (action)
            {
                case "status": r["ok"] = true; r["device"] = dev; r["model"] = Model(dev); return r;
                case "apps":
                    var apps = new List<string>();
                    foreach (string z in Run(s + "shell pm list packages -3", 20000, out code).Split('\n'))
                        if (z.Trim().StartsWith("package:")) apps.Add(z.Trim().Substring(8));
                    apps.Sort();
                    r["ok"] = code == 0; r["apps"] = apps; return r;
                case "open_app": cmd = "shell monkey -p " + Sauber(BrainRouter.S(args, "package")) + " -c android.intent.category.LAUNCHER 1"; break;
                case "open_url":
                    string url = BrainRouter.S(args, "url");
                    if (!Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase)) { r["ok"] = false; r["error"] = "only http/https"; return r; }
                    cmd = "shell am start -a android.intent.action.VIEW -d \"" + url.Replace("\"", "%22") + "\""; break;
                case "tap": cmd = "shell input tap " + Zahl(args, "x") + " " + Zahl(args, "y"); break;
                case "swipe": cmd = "shell input swipe " + Zahl(args, "x") + " " + Zahl(args, "y") + " " + Zahl(args, "x2") + " " + Zahl(args, "y2") + " 300"; break;
                case "type": cmd = "shell input text \"" + BrainRouter.S(args, "text").Replace(" ", "%s").Replace("\"", "") + "\""; break;
                case "key": cmd = "shell input keyevent KEYCODE_" + Sauber(BrainRouter.S(args, "key")).ToUpperInvariant(); break;
                case "screenshot":
                    string tmp = Path.Combine(Path.GetTempPath(), "spirit_phone_" + Guid.NewGuid().ToString("N") + ".png");
                    Run(s + "shell screencap -p /sdcard/spirit_shot.png", 20000, out code);
                    if (code == 0) Run(s + "pull /sdcard/spirit_shot.png \"" + tmp + "\"", 30000, out code);
                    if (code != 0 || !File.Exists(tmp)) { r["ok"] = false; r["error"] = "screenshot failed"; return r; }
                    try
                    {
                        using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(tmp))))
                        {
                            // Full size, so that tap coordinates are the phone's own pixels.
                            r["_image_jpeg_b64"] = PcControl.Jpeg(img, img.Width, img.Height); r["width"] = img.Width; r["height"] = img.Height;
                        }
                    }
                    finally { try { File.Delete(tmp); } catch { } }
                    r["ok"] = true; return r;
                default: r["ok"] = false; r["error"] = "Unknown action: " + action; return r;
            }
            string outp = Run(s + cmd, 20000, out code);
            try { CoreGuard.AuditLog(vaultDir, "GELB", "spirit_phone", action); } catch { }
            r["ok"] = code == 0; if (code != 0) r["error"] = outp.Trim();
            return r;
        }
        static string Sauber(string s) { return Regex.Replace(s ?? "", @"[^\w.]", ""); }
        static string Zahl(Dictionary<string, object> a, string k) { int v; int.TryParse(BrainRouter.S(a, k), out v); return v.ToString(); }
        // The paired phone if it is online, else the first phone adb lists.
        static string Geraet(Dictionary<string, object> cfg)
        {
            List<string> d = Devices();
            string p = BrainRouter.S(cfg, "phone_device");
            if (p.Length > 0 && d.Contains(p)) return p;
            return d.Count > 0 ? d[0] : null;
        }

        // adb: own platform-tools, then PATH. Only located, the adb server is not started here.
        public static string Adb()
        {
            var ordner = new List<string> { Eigene() };
            ordner.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string o in ordner)
                foreach (string n in new[] { "adb.exe", "adb" })
                    try { if (o.Trim().Length > 0 && File.Exists(Path.Combine(o.Trim(), n))) return Path.Combine(o.Trim(), n); } catch { }
            return null;
        }
        public static List<string> Devices()
        {
            var l = new List<string>();
            int code;
            foreach (string z in Run("devices", 15000, out code).Split('\n'))
            {
                string[] t = z.Trim().Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 2 && t[1] == "device") l.Add(t[0]);
            }
            return l;
        }
        public static string Run(string adbArgs, int timeoutMs, out int exitCode)
        {
            exitCode = -1;
            string adb = Adb();
            if (adb == null) return "";
            try
            {
                var psi = new ProcessStartInfo(adb, adbArgs) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                using (Process p = Process.Start(psi))
                {
                    var fehler = p.StandardError.ReadToEndAsync();
                    var aus = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return aus.IsCompleted ? aus.Result : ""; }
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                    return aus.Result + (exitCode != 0 ? fehler.Result : "");
                }
            }
            catch (Exception e) { return e.Message; }
        }
        public static string Model(string dev = null)
        {
            List<string> d = Devices();
            if (d.Count == 0) return null;
            int code;
            string m = Run("-s " + (dev ?? d[0]) + " shell getprop ro.product.model", 10000, out code).Trim();
            return code == 0 && m.Length > 0 ? m : null;
        }
        public static bool Linked(Dictionary<string, object> cfg) { return BrainRouter.S(cfg, "phone_device").Length > 0; }
        public static bool LinkUp()
        {
            try { var cfg = CoreGuard.LoadOrCreateConfig(CoreGuard.EnsureVault("")); string p = BrainRouter.S(cfg, "phone_device"); return p.Length > 0 && Devices().Contains(p); }
            catch { return false; }
        }
        // adb connect to the saved phone, or to the one wireless debugging announces.
        public static string TryConnect()
        {
            int code;
            string ziel = "";
            try { ziel = BrainRouter.S(CoreGuard.LoadOrCreateConfig(CoreGuard.EnsureVault("")), "phone_device"); } catch { }
            if (!ziel.Contains(":")) ziel = Dienst(Run("mdns services", 10000, out code), null, "_adb-tls-connect._tcp");
            if (string.IsNullOrEmpty(ziel)) return Lang.T("Phone not found - is wireless debugging on?", "Handy nicht gefunden - ist kabelloses Debugging an?");
            string o = Run("connect " + ziel, 20000, out code);
            return o.Contains("connected") ? Lang.T("✓ Phone connected.", "✓ Handy verbunden.") : Lang.T("Phone not reachable: ", "Handy nicht erreichbar: ") + o.Trim();
        }
        // {QR text, name, password} for "Pair device with QR code".
        public static string[] NewPairing()
        {
            var rnd = new Random();
            string name = "spirit-" + rnd.Next(100000, 999999), pwd = rnd.Next(100000, 999999).ToString();
            return new[] { "WIFI:T:ADB;S:" + name + ";P:" + pwd + ";;", name, pwd };
        }
        public static string EnsureAdb(Action<string> progress, out string err)
        {
            err = null;
            string a = Adb();
            if (a != null) return a;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { err = Lang.T("adb is not installed (package adb).", "adb ist nicht installiert (Paket adb)."); return null; }
            try
            {
                if (progress != null) progress(Lang.T("Downloading Android tools ...", "Lade die Android-Werkzeuge ..."));
                string zip = Path.Combine(Path.GetTempPath(), "platform-tools.zip");
                using (var wc = new WebClient()) wc.DownloadFile("https://dl.google.com/android/repository/platform-tools-latest-windows.zip", zip);
                string ziel = Path.GetDirectoryName(Eigene());
                Directory.CreateDirectory(ziel);
                using (ZipArchive z = ZipFile.OpenRead(zip))
                    foreach (ZipArchiveEntry e in z.Entries)
                        if (e.Name.Length > 0) { string f = Path.Combine(ziel, e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(f)); e.ExtractToFile(f, true); }
                File.Delete(zip);
            }
            catch (Exception e) { err = e.Message; return null; }
            return Adb();
        }
        // "<name> <type> ip:port" lines of "adb mdns services".
        static string Dienst(string mdns, string name, string typ)
        {
            foreach (string z in (mdns ?? "").Split('\n'))
                if (z.Contains(typ) && (name == null || z.Contains(name)))
                {
                    Match m = Regex.Match(z, @"(\d+\.\d+\.\d+\.\d+:\d+)");
                    if (m.Success) return m.Groups[1].Value;
                }
            return null;
        }
        public static string WaitAndPair(string name, string password, int timeoutSec, Func<bool> cancelled, Action<string> progress, out string err)
        {
            err = null;
            DateTime ende = DateTime.Now.AddSeconds(timeoutSec);
            int code;
            while (DateTime.Now < ende && (cancelled == null || !cancelled()))
            {
                string paar = Dienst(Run("mdns services", 10000, out code), name, "_adb-tls-pairing._tcp");
                if (paar == null) { Thread.Sleep(1500); continue; }
                if (progress != null) progress(Lang.T("Phone found - pairing ...", "Handy gefunden - kopple ..."));
                string o = Run("pair " + paar + " " + password, 30000, out code);
                if (code != 0 || !o.Contains("Successfully")) { err = Lang.T("Pairing failed: ", "Koppeln fehlgeschlagen: ") + o.Trim(); return null; }
                string host = paar.Split(':')[0];
                for (int i = 0; i < 20; i++)
                {
                    string verb = Dienst(Run("mdns services", 10000, out code), null, "_adb-tls-connect._tcp");
                    if (verb != null && verb.StartsWith(host + ":"))
                    {
                        o = Run("connect " + verb, 20000, out code);
                        if (o.Contains("connected")) return verb;
                    }
                    Thread.Sleep(1000);
                }
                err = Lang.T("Paired, but the phone did not connect.", "Gekoppelt, aber das Handy hat sich nicht verbunden.");
                return null;
            }
            err = Lang.T("No phone showed up in time.", "Kein Handy rechtzeitig gefunden.");
            return null;
        }
    }
}
