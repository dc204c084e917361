using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Spirit operates the PC (MCP tool spirit_pc) after a red approval; the grant is kept in the vault
    // (02_Spirit_Brain_Memory/pc_control_until.txt), because the approval happens in the cockpit and the
    // tool runs in the --mcp process. Input goes through user32 on Windows and xdotool elsewhere.
    public static class PcControl
    {
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extra);

        static string Datei(string vaultDir) { return Path.Combine(vaultDir ?? "", "02_Spirit_Brain_Memory", "pc_control_until.txt"); }
        static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        public static Dictionary<string, object> McpDef()
        {
            var props = new Dictionary<string, object> {
                { "action", new Dictionary<string, object> { { "type", "string" }, { "enum", new[] { "start", "screenshot", "click", "type", "key" } } } },
                { "reason", new Dictionary<string, object> { { "type", "string" }, { "description", "Why Spirit needs the PC (action start)" } } },
                { "x", new Dictionary<string, object> { { "type", "integer" } } }, { "y", new Dictionary<string, object> { { "type", "integer" } } },
                { "button", new Dictionary<string, object> { { "type", "string" }, { "enum", new[] { "left", "right", "double" } } } },
                { "text", new Dictionary<string, object> { { "type", "string" }, { "description", "Text to type (action type)" } } },
                { "key", new Dictionary<string, object> { { "type", "string" }, { "description", "Key, e.g. Enter, Tab, Escape, ctrl+a (action key)" } } } };
            return new Dictionary<string, object> {
                { "name", "spirit_pc" },
                { "description", "Operates the user's PC like a person: start (asks the user for a 10-minute approval, ROT), then screenshot, click x/y (in screenshot pixels), type text, press a key. Never completes payments or final submits." },
                { "inputSchema", new Dictionary<string, object> { { "type", "object" }, { "properties", props }, { "required", new[] { "action" } } } } };
        }

        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (tool != "spirit_pc") return null;
            string action = BrainRouter.S(args, "action").ToLowerInvariant();
            var r = new Dictionary<string, object> { { "tier", "ROT" } };
            if (action == "start")
            {
                if (Active(vaultDir)) { r["ok"] = true; r["message"] = "Already allowed until " + AllowedUntil(vaultDir).ToString("HH:mm") + ". Take a screenshot."; return r; }
                string grund = BrainRouter.S(args, "reason");
                return CoreGuard.ExecuteTool("spirit_request_red_action", new Dictionary<string, object> { { "operation", "pc_control" }, { "target", grund } }, vaultDir, cfg);
            }
            if (!Active(vaultDir)) { r["ok"] = false; r["error"] = "Spirit may not operate the PC right now - use action=start and wait for the user's Yes."; return r; }
            try
            {
                Rectangle b = Screen.PrimaryScreen.Bounds;
                double f = b.Width > 1280 ? b.Width / 1280.0 : 1.0;   // screenshots are shrunk to 1280 px
                if (action == "screenshot")
                {
                    using (var bmp = new Bitmap(b.Width, b.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                        int w = (int)Math.Round(b.Width / f), h = (int)Math.Round(b.Height / f);
                        r["_image_jpeg_b64"] = Jpeg(bmp, w, h); r["width"] = w; r["height"] = h;
                    }
                }
                else if (action == "click")
                {
                    int x = (int)Math.Round(Convert.ToDouble(args["x"], CultureInfo.InvariantCulture) * f) + b.X, y = (int)Math.Round(Convert.ToDouble(args["y"], CultureInfo.InvariantCulture) * f) + b.Y;
                    string knopf = BrainRouter.S(args, "button"); if (knopf.Length == 0) knopf = "left";
                    if (Windows)
                    {
                        Cursor.Position = new Point(x, y);
                        uint down = knopf == "right" ? 0x0008u : 0x0002u, up = knopf == "right" ? 0x0010u : 0x0004u;
                        for (int i = 0; i < (knopf == "double" ? 2 : 1); i++) { mouse_event(down, 0, 0, 0, UIntPtr.Zero); mouse_event(up, 0, 0, 0, UIntPtr.Zero); }
                    }
                    else Xdotool("mousemove " + x + " " + y + " click " + (knopf == "double" ? "--repeat 2 1" : knopf == "right" ? "3" : "1"));
                }
                else if (action == "type")
                {
                    string text = BrainRouter.S(args, "text");
                    if (Windows) SendKeys.SendWait(System.Text.RegularExpressions.Regex.Replace(text, @"[+^%~(){}\[\]]", "{$0}"));
                    else Xdotool("type -- \"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                }
                else if (action == "key")
                {
                    string key = BrainRouter.S(args, "key").Trim();
                    if (Windows)
                    {
                        string k = key.ToLowerInvariant(), mod = "";
                        while (k.StartsWith("ctrl+") || k.StartsWith("alt+") || k.StartsWith("shift+"))
                        { mod += k.StartsWith("ctrl+") ? "^" : k.StartsWith("alt+") ? "%" : "+"; k = k.Substring(k.IndexOf('+') + 1); }
                        SendKeys.SendWait(mod + (k.Length == 1 ? k : "{" + k.ToUpperInvariant() + "}"));
                    }
                    else Xdotool("key " + key.Replace("\"", ""));
                }
                else { r["ok"] = false; r["error"] = "Unknown action: " + action; return r; }
                CoreGuard.AuditLog(vaultDir, "ROT", "spirit_pc", action + (action == "click" ? " " + BrainRouter.S(args, "x") + "," + BrainRouter.S(args, "y") : ""));
                r["ok"] = true;
            }
            catch (Exception e) { r["ok"] = false; r["error"] = e.Message; }
            return r;
        }

        static void Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit(15000);
                if (p.ExitCode != 0) throw new Exception("xdotool " + args.Split(' ')[0] + " failed");
            }
        }

        internal static string Jpeg(Image img, int w, int h)
        {
            using (Bitmap bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(img, 0, 0, w, h); }
                ImageCodecInfo codec = null; foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") codec = c;
                var ep = new EncoderParameters(1); ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                using (var ms = new MemoryStream()) { bmp.Save(ms, codec, ep); return Convert.ToBase64String(ms.ToArray()); }
            }
        }

        static void Setzen(string vaultDir, DateTime bis)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Datei(vaultDir)));
            File.WriteAllText(Datei(vaultDir), bis.ToString("s", CultureInfo.InvariantCulture));
        }
        public static void Grant(Dictionary<string, object> cfg, string vaultDir)
        {
            Setzen(vaultDir, DateTime.Now.AddMinutes(10));
            CoreGuard.AuditLog(vaultDir, "ROT_FREIGEGEBEN", "spirit_pc", "10 Minuten");
        }
        public static void GrantToday(Dictionary<string, object> cfg, string vaultDir)
        {
            Setzen(vaultDir, DateTime.Today.AddHours(23).AddMinutes(59));
            CoreGuard.AuditLog(vaultDir, "ROT_FREIGEGEBEN", "spirit_pc", "heute bis 23:59");
        }
        public static void Revoke(Dictionary<string, object> cfg, string vaultDir)
        {
            try { File.Delete(Datei(vaultDir)); } catch { }
            CoreGuard.AuditLog(vaultDir, "ROT", "spirit_pc", "beendet");
        }
        public static bool Active(string vaultDir) { return AllowedUntil(vaultDir) > DateTime.Now; }
        public static DateTime AllowedUntil(string vaultDir)
        {
            try
            {
                DateTime t;
                string f = Datei(vaultDir);
                if (File.Exists(f) && DateTime.TryParse(File.ReadAllText(f).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return t;
            }
            catch { }
            return DateTime.MinValue;
        }
    }
}
