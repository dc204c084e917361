using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // WhatsApp Desktop on the PC (Windows Store app), plus a wa.me link for the phone. Sending always
    // goes through the red approval "whatsapp_send"; the target is JSON {to, phone, text}.
    public static class WhatsApp
    {
        public static string HandyLink;   // wa.me link left for the phone chat reply, null = none
        /// <summary>
        /// Store package name: checked as a folder under LocalAppData\Packages and launched as
        /// shell:AppsFolder\&lt;name&gt;!App.
        /// </summary>
        const string Paket = "5319275A.WhatsAppDesktop_cv1g1gvanyjgm";
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        static string ExePfad() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhatsApp", "WhatsApp.exe"); }
        static string PaketPfad() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", Paket); }

        public static Dictionary<string, object> McpDef()
        {
            var props = new Dictionary<string, object> {
                { "action", new Dictionary<string, object> { { "type", "string" }, { "enum", new[] { "status", "open", "send" } } } },
                { "to", new Dictionary<string, object> { { "type", "string" }, { "description", "Contact name" } } },
                { "phone", new Dictionary<string, object> { { "type", "string" }, { "description", "Phone number with country code, e.g. +4917012345678" } } },
                { "text", new Dictionary<string, object> { { "type", "string" }, { "description", "Message text (action send)" } } } };
            return new Dictionary<string, object> {
                { "name", "spirit_whatsapp" },
                { "description", "WhatsApp on the user's PC: status, open, send (sending asks the user for approval first, ROT)." },
                { "inputSchema", new Dictionary<string, object> { { "type", "object" }, { "properties", props }, { "required", new[] { "action" } } } } };
        }

        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg)
        {
            if (tool != "spirit_whatsapp") return null;
            string action = BrainRouter.S(args, "action").ToLowerInvariant();
            // Only send is reported as ROT; status, open and unknown actions carry GRUEN.
            var r = new Dictionary<string, object> { { "tier", action == "send" ? "ROT" : "GRUEN" } };
            if (action == "status") { r["ok"] = true; r["installed"] = Installed(); r["running"] = Running(); return r; }
            if (action == "open")
            {
                if (!Installed()) { r["ok"] = false; r["error"] = Lang.T("WhatsApp is not installed on this PC.", "WhatsApp ist auf diesem PC nicht installiert."); return r; }
                Window(true); r["ok"] = true; return r;
            }
            if (action == "send")
            {
                // The number keeps digits only, so "+49 170 1234567" becomes "491701234567"; the
                // country code must already be in it.
                string text = BrainRouter.S(args, "text"), phone = Regex.Replace(BrainRouter.S(args, "phone"), @"[^\d]", "");
                // A blank text is refused; a number or a contact name is enough.
                if (text.Trim().Length == 0 || (phone.Length == 0 && BrainRouter.S(args, "to").Length == 0)) { r["ok"] = false; r["error"] = "to/phone and text are needed."; return r; }
                if (phone.Length > 0) HandyLink = "https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(text);
                string ziel = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "to", BrainRouter.S(args, "to") }, { "phone", phone }, { "text", text } });
                // Nothing is sent here: the JSON target goes into the red approval, and
                // SendApproved later reads it back through Ziel.
                return CoreGuard.ExecuteTool("spirit_request_red_action", new Dictionary<string, object> { { "operation", "whatsapp_send" }, { "target", ziel } }, vaultDir, cfg);
            }
            r["ok"] = false; r["error"] = "Unknown action: " + action;
            return r;
        }

        public static bool Installed()
        {
            try { return Environment.OSVersion.Platform == PlatformID.Win32NT && (Directory.Exists(PaketPfad()) || File.Exists(ExePfad())); } catch { return false; }
        }
        public static bool Running()
        {
            try { return Environment.OSVersion.Platform == PlatformID.Win32NT && Process.GetProcessesByName("WhatsApp").Length > 0; } catch { return false; }
        }
        // Starts WhatsApp if needed and brings its window to the front.
        public static IntPtr Window(bool show)
        {
            try
            {
                if (!Installed()) return IntPtr.Zero;
                // Waits at most 20 × 500 ms = 10 s for the process; with show false nothing is
                // started.
                if (!Running() && show) { Process.Start(File.Exists(ExePfad()) ? ExePfad() : "shell:AppsFolder\\" + Paket + "!App"); for (int i = 0; i < 20 && !Running(); i++) Thread.Sleep(500); }
                foreach (Process p in Process.GetProcessesByName("WhatsApp"))
                    if (p.MainWindowHandle != IntPtr.Zero) { if (show) { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); } return p.MainWindowHandle; }
            }
            catch { }
            return IntPtr.Zero;
        }

        static Dictionary<string, object> Ziel(string target)
        {
            // A target that is not JSON is taken whole as the contact name.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(target ?? "") ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object> { { "to", target ?? "" } }; }
        }
        public static string Describe(string target)
        {
            var z = Ziel(target);
            string wer = BrainRouter.S(z, "to"); if (wer.Length == 0) wer = BrainRouter.S(z, "phone");
            return Lang.T("send a WhatsApp to " + wer + ": \"" + BrainRouter.S(z, "text") + "\"", "eine WhatsApp an " + wer + " schicken: „" + BrainRouter.S(z, "text") + "“");
        }
        public static string SendApproved(string target, string vaultDir)
        {
            var z = Ziel(target);
            string phone = BrainRouter.S(z, "phone"), text = BrainRouter.S(z, "text"), wer = BrainRouter.S(z, "to");
            if (phone.Length == 0 && wer.Length > 0) phone = Nummer(vaultDir, wer);
            string msg;
            // On an installed app a missing number stops here; without the app a number still
            // yields a wa.me link.
            if (Installed() && phone.Length == 0)
                msg = Lang.T("I need a phone number for " + wer + " (it is not in your imported contacts).", "Für " + wer + " brauche ich eine Telefonnummer (sie steht nicht in deinen importierten Kontakten).");
            else if (!Installed())
                msg = phone.Length > 0 ? Lang.T("WhatsApp is not on this PC - send it from your phone: ", "WhatsApp ist nicht auf diesem PC - schick es vom Handy: ") + "https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(text)
                    : Lang.T("WhatsApp is not installed on this PC.", "WhatsApp ist auf diesem PC nicht installiert.");
            else
            {
                try
                {
                    Process.Start("whatsapp://send?" + (phone.Length > 0 ? "phone=" + phone + "&" : "") + "text=" + Uri.EscapeDataString(text));
                    // After 3 s the window is brought to the front, since the Enter keystroke goes
                    // to whatever has focus.
                    Thread.Sleep(3000); Window(true); Thread.Sleep(500);
                    System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                    msg = Lang.T("WhatsApp sent: ", "WhatsApp geschickt: ") + Describe(target);
                }
                catch (Exception e) { msg = Lang.T("WhatsApp could not send: ", "WhatsApp konnte nicht senden: ") + e.Message; }
            }
            // Every outcome, refusals and errors included, goes to the audit log; a failing log
            // does not change the returned message.
            try { CoreGuard.AuditLog(vaultDir, "ROT", "whatsapp_send", msg); } catch { }
            return msg;
        }
        // The number of a contact by name, from the imported contacts (05_Brain_Import/Kontakte/<year>/<day>_Kontakte.md), newest first; "" if none.
        static string Nummer(string vault, string name)
        {
            try
            {
                string d = Path.Combine(SpiritBrainImport.ImportRoot(vault), "Kontakte");
                if (!Directory.Exists(d)) return "";
                var dateien = new List<string>(Directory.GetFiles(d, "*_Kontakte.md", SearchOption.AllDirectories));
                // Sorted by file name alone, descending: the year folder plays no part, and day
                // names that sort by date put the newest first.
                dateien.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(b), Path.GetFileName(a)));
                foreach (string f in dateien)
                {
                    bool drin = false;
                    foreach (string z in File.ReadAllLines(f))
                    {
                        // A "## Name" heading opens or closes a contact (trimmed,
                        // case-insensitive); the first Telefon line with a digit there wins.
                        if (z.StartsWith("## ")) drin = z.Substring(3).Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase);
                        else if (drin && z.StartsWith("- **Telefon:**"))
                        {
                            // Only the part before the first comma or semicolon counts: "-
                            // **Telefon:** +49 30 123, 0170 9" gives "4930123".
                            string n = Regex.Replace(z.Substring(14).Split(',', ';')[0], @"[^\d]", "");
                            if (n.Length > 0) return n;
                        }
                    }
                }
            }
            catch { }
            return "";
        }
        public static Dictionary<string, object> Probe()
        {
            // Window(false) only looks up the handle, without starting or focusing WhatsApp; 0
            // means no window.
            return new Dictionary<string, object> {
                { "os", Environment.OSVersion.Platform.ToString() }, { "installed", Installed() }, { "running", Running() },
                { "package", Directory.Exists(PaketPfad()) ? PaketPfad() : "" }, { "exe", File.Exists(ExePfad()) ? ExePfad() : "" },
                { "window", Window(false).ToInt64() } };
        }
    }
}
