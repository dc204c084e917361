/*
 * Glue code for the setup wizard's brain and phone pages, phone notifications, a script launcher,
 * a screenless background mode and a download-mark remover. AppNote routes messages through
 * NotifyLevel, which reads a level from a JSON file under the key "stufe" and either pushes text
 * to MobileServer or only appends it to a local log. Headless.Run writes its PID file, brings up
 * the mobile server and relay, then polls every five seconds for a stop file or a usable display.
 * StopOther ends such a background process from outside through the same PID and stop files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        private sealed partial class EinrichtungsAssistent
        {
            internal sealed partial class GehirnWahl
            {
                /// <summary>
                /// Checks the local model server first. If it is not reachable, the download page
                /// opens and the config stays unchanged, so a second click simply re-runs the
                /// check.
                /// </summary>
                public void LokalKlick(object sender, EventArgs e)
                {
                    BrainRouter.LocalStatus();
                    if (!BrainRouter.LastLocalUp) { try { Process.Start("https://lmstudio.ai/"); }catch{} s3.Text=Lang.T("Install LM Studio, then click again","LM Studio installieren, dann nochmal"); s3.ForeColor=Look.Muted; return; }
                    // The config is saved before gehirnOk is called, so the wizard only moves on
                    // once "lokal" has been persisted.
                    assistent.cockpit._cfg["gehirn"]="lokal"; CoreGuard.SaveConfig(assistent.cockpit._vaultDir,assistent.cockpit._cfg); s3.Text="✓ "+Lang.T("Ready","Fertig"); s3.ForeColor=Look.Mint; assistent.gehirnOk();
                }
                /// <summary>
                /// Does the blocking login away from the UI thread. Only plain values are collected
                /// into a CloudLoginResult, and all label and config changes are left to Apply.
                /// </summary>
                public void GoogleAnmelden(object state)
                {
                    string err;
                    var result = new CloudLoginResult();
                    result.owner = this;
                    result.scope = assistent;
                    result.key=OpenRouterLogin.Run(out err);
                    // A free model is looked up only when a key came back; on failure model stays
                    // empty and Apply reports the failure instead.
                    result.model = result.key!=null ? OpenRouterLogin.BestFreeModel() : "";
                    // BeginInvoke runs Apply on the wizard form's thread. If the form is already
                    // gone, the exception is swallowed and the result is dropped.
                    try { assistent.f.BeginInvoke((Action)result.Apply); } catch {}
                }

                /// <summary>
                /// Carries one login outcome from the worker to the UI thread; owner supplies the
                /// status label and scope supplies the config.
                /// </summary>
                internal sealed class CloudLoginResult
                {
                    public GehirnWahl owner;
                    public EinrichtungsAssistent scope;
                    public string key;
                    public string model;
                    public void Apply()
                    {
                        // A null key means the login did not finish. The label turns red and
                        // nothing is written, so the user can click again.
                        if(key==null) { owner.s1.Text=Lang.T("Not finished – click again","Nicht fertig – nochmal klicken"); owner.s1.ForeColor=Color.FromArgb(251,113,133); return; }
                        { var cl=BrainRouter.Cloud(scope.cockpit._cfg); cl["anbieter"]="openrouter"; cl["api_key"]=key; cl["modell"]=model; cl["api_basis"]="https://openrouter.ai/api/v1"; }
                        // Also copies the key into the key store. A failure here is ignored,
                        // because the cloud section above already holds the key.
                        try { { var ks=BrainRouter.KeyStore(scope.cockpit._cfg); ks["openrouter"]=key; } } catch {}
                        // Sets the active brain to "cloud" only after the provider, key, model and
                        // base address are in place, then saves everything in one call.
                        scope.cockpit._cfg["gehirn"]="cloud"; CoreGuard.SaveConfig(scope.cockpit._vaultDir,scope.cockpit._cfg); owner.s1.Text="✓ "+Lang.T("Ready","Fertig"); owner.s1.ForeColor=Look.Mint; scope.gehirnOk();
                        try { scope.cockpit.UpdateBrainLabel(); scope.cockpit.RefreshStatus(); } catch {}
                    }
                }
            }
            internal sealed class HandySeite
            {
                public EinrichtungsAssistent assistent;
                public Label s;
                /// <summary>
                /// Any exception from pairing leaves the label untouched, so a missing "✓" is the
                /// only sign that pairing failed.
                /// </summary>
                public void QrZeigen(object sender, EventArgs e)
                {
                    try { assistent.cockpit.PairMobileApp(); s.Text="✓"; } catch {}
                }
            }
        }
    }

    public static class AppNote
    {
        /// <summary>
        /// Goes to the phone only when NotifyLevel.Allow passes; anything filtered out still
        /// reaches the local log.
        /// </summary>
        public static void Text(string vaultDir, string text)
        {
            try { if (NotifyLevel.Allow(text)) MobileServer.Notify(vaultDir, "Spirit", text, "info"); else NotifyLevel.Log(text); } catch {}
        }

        public static void Inbox(string vaultDir, InboxItem it, string cat, bool unsure)
        {
            try {
                // Inbox messages skip Allow and are stopped only by the "aus" level, so at
                // "wichtig" every inbox item is still sent.
                if (it == null || NotifyLevel.Get() == "aus") return;
                var label = ZenvaTra.Inbox.Label(cat);
                string msg = unsure
                    ? Lang.T("New from your phone - I'm not sure where it goes (my guess: ", "Neu vom Handy - ich bin unsicher, wohin damit (mein Tipp: ") + label + "): \"" + it.Title + "\""
                    : Lang.T("From your phone, saved as ", "Vom Handy, gespeichert als ") + label + ": \"" + it.Title + "\"";
                // Uncertain filings are sent as kind "frage" so the phone can present them as a
                // question; confident ones go as "info".
                MobileServer.Notify2(vaultDir, Lang.T("Inbox", "Eingang"), msg, unsure ? "frage" : "info",
                    new[] { "Inbox", "Eingang" }, null);
            } catch {}
        }
    }

    /// <summary>
    /// Three levels: "alles" sends everything, "aus" sends nothing, and "wichtig" filters text with
    /// the two regexes below.
    /// </summary>
    public static class NotifyLevel
    {
        public static readonly string[] Ids = { "wichtig", "alles", "aus" };
        /// <summary>
        /// Uses the app's path helper when it is available, otherwise a fixed folder under
        /// LocalApplicationData.
        /// </summary>
        public static string FileName
        {
            get { return SpiritPaths.Has ? SpiritPaths.P("spirit_notify_config.json") : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI-Spirit\spirit_notify_config.json"); }
        }
        static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI-Spirit\benachrichtigungen.log");

        /// <summary>
        /// Routine status words. Under "wichtig" a match suppresses the message unless Wichtig also
        /// matches.
        /// </summary>
        static readonly Regex Routine = new Regex(@"(autorun|auftrag (ausgef(ü|ue)hrt|zugelassen|gestartet)|zugelassen|gestartet\b|bereit\b|l(ä|ae)uft wieder|ready\b|started\b|allowed\b)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Errors, blocks, warnings, requests and any "?" always pass under "wichtig", even if a
        /// routine word appears too.
        /// </summary>
        static readonly Regex Wichtig = new Regex(@"(fehler|error|abgebrochen|abbruch|blockiert|gesperrt|warnung|kritisch|entscheid|bitte|frage|\?|failed|blocked|warning)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Falls back to "wichtig" when the file is missing or unreadable, or when its value is not
        /// one of Ids.
        /// </summary>
        public static string Get()
        {
            try {
                if (File.Exists(FileName)) {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(FileName));
                    object v; if (d != null && d.TryGetValue("stufe", out v) && v != null && Array.IndexOf(Ids, v.ToString()) >= 0)
                        return v.ToString();
                }
            } catch {}
            return "wichtig";
        }

        /// <summary>
        /// Reads the existing JSON first so other keys survive the rewrite. The id is not checked
        /// here; Get ignores unknown values.
        /// </summary>
        public static void Set(string id)
        {
            try {
                var d = new Dictionary<string,object>();
                try { if (File.Exists(FileName))
                    d = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(FileName)) ?? d;
                } catch {}
                d["stufe"] = id;
                File.WriteAllText(FileName, new JavaScriptSerializer().Serialize(d), CoreGuard.Utf8NoBom);
            } catch {}
        }

        /// <summary>
        /// Example at "wichtig": "Autorun gestartet" matches Routine and no Wichtig word, so it
        /// returns false and is only logged. "Fehler beim Start" matches Wichtig and returns true.
        /// "Neue Notiz" matches neither and returns true.
        /// </summary>
        public static bool Allow(string text)
        {
            var lvl = Get();
            if (lvl == "alles") return true;
            if (lvl == "aus") return false;
            // Null text is treated as empty, which matches neither regex and so passes under
            // "wichtig".
            var t = text ?? "";
            if (Wichtig.IsMatch(t)) return true;
            return !Routine.IsMatch(t);
        }

        public static void Log(string text)
        {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                // Line breaks are flattened to spaces so each message stays on a single
                // timestamped log line.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + (text ?? "").Replace("\n", " ") + "\n", CoreGuard.Utf8NoBom);
            } catch {}
        }
    }

    public static class ColabStart
    {
        public static string Py { get { return SpiritPaths.P(@"venv\Scripts\pythonw.exe"); } }
        public static string Script { get { return SpiritPaths.P(@"tools\colab_starthilfe.py"); } }

        /// <summary>
        /// Never throws; every outcome, including a failure, comes back as a user-facing message in
        /// the current language.
        /// </summary>
        public static string Run()
        {
            try {
                if (!File.Exists(Script)) return Lang.T("Colab start helper not installed.", "Colab-Starthilfe ist nicht installiert.");
                // Uses the venv's pythonw.exe when it exists, otherwise whatever pythonw.exe the
                // system resolves. The process is started without waiting for it to finish.
                Process.Start(new ProcessStartInfo(File.Exists(Py) ? Py : "pythonw.exe", "\"" + Script + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(Script) });
                return Lang.T("Colab is opening - please confirm 'Allow Google Drive' once.", "Colab öffnet sich - bitte einmal 'Google Drive zulassen' bestätigen.");
            } catch (Exception ex) {
                return Lang.T("Colab start failed: ", "Colab-Start fehlgeschlagen: ") + ex.Message;
            }
        }
    }

    internal static class Headless
    {
        /// <summary>
        /// The folder is created on every access, so the PID, stop and log paths below can be
        /// written to directly.
        /// </summary>
        static string Dir {
            get { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI-Spirit");
                  try { Directory.CreateDirectory(d); } catch {} return d; }
        }
        static string PidFile { get { return Path.Combine(Dir, "hintergrund.pid"); } }
        static string StopFile { get { return Path.Combine(Dir, "hintergrund.stop"); } }

        static void Log(string m)
        {
            try { File.AppendAllText(Path.Combine(Dir, "hintergrund.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n"); } catch {}
        }

        // Kann in diesem Umfeld ueberhaupt ein Fenster entstehen?
        public static bool CanCreateWindow()
        {
            bool ok = false;
            // The test form is built on its own STA thread, because Windows Forms needs one and
            // the caller may not be on such a thread.
            var th = new Thread(delegate () {
                try { using (var f = new Form()) { ok = f.Handle != IntPtr.Zero; } }
                catch { ok = false; }
            });
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            // A thread that hangs longer than 15 seconds counts as "no window". Being a background
            // thread, it cannot keep the process alive.
            if (!th.Join(15000)) return false;
            return ok;
        }

        // Beendet einen laufenden Hintergrund-Spirit.
        public static void StopOther()
        {
            try {
                if (!File.Exists(PidFile)) return;
                int pid;
                // An unreadable PID, or our own PID, ends the call without touching anything.
                if (!int.TryParse(File.ReadAllText(PidFile).Trim(), out pid)
                    || pid == Process.GetCurrentProcess().Id) return;
                Process p = null;
                try { p = Process.GetProcessById(pid); } catch {}
                // A PID that is dead or belongs to a process with another name is stale, so only
                // the PID file is removed.
                if (p == null || !p.ProcessName.StartsWith("Spirit-Core-Engine", StringComparison.OrdinalIgnoreCase)) {
                    try { File.Delete(PidFile); } catch {}
                    return;
                }
                // The stop file is the signal Run polls for; the other process sees it within one
                // five-second tick and exits.
                File.WriteAllText(StopFile, "1");
                // Allows 20 seconds for an orderly exit, then kills the process and waits up to 5
                // more seconds.
                if (!p.WaitForExit(20000)) { try { p.Kill(); p.WaitForExit(5000); } catch {} }
                try { File.Delete(StopFile); } catch {}
                try { File.Delete(PidFile); } catch {}
            } catch {}
        }

        // Kein Bildschirm: Spirit lebt als Hintergrundprozess weiter - die
        // Handy-App (und was daran haengt, z.B. die Spirit-Bruecke) SIND da.
        // Das Fenster holt er nach, sobald eine Aufloesung verfuegbar ist.
        public static void Run(string vaultDir, Dictionary<string, object> cfg)
        {
            // A stop file left over from earlier would end the loop on its first tick, so it is
            // removed before the PID is published.
            try { File.Delete(StopFile); } catch {}
            try { File.WriteAllText(PidFile, Process.GetCurrentProcess().Id.ToString()); } catch {}
            Log("Kein Bildschirm - Spirit laeuft im Hintergrund (Handy-App, Spirit-Bruecke, Eingang).");

            // The value is compared as lowercase text, so a boolean true ("True") and the string
            // "true" both switch the server on.
            var mobileOn = cfg.ContainsKey("mobile_enabled")
                && Convert.ToString(cfg["mobile_enabled"]).ToLowerInvariant() == "true";
            if (mobileOn)
            {
                var me = MobileServer.Start(vaultDir, cfg, delegate (string l) { Log(l); });
                Log(me == null ? "Handy-App-Server laeuft (Port " + MobileServer.Port(cfg) + ")."
                               : "Fehler Handy-App-Server: " + me);
            }
            // The relay starts only when the server is actually running, which covers a failed
            // start above.
            if (MobileServer.Running)
                MobileServer.RelayStart(vaultDir, cfg, delegate (string l) { Log(l); });

            // Meldungen im Hintergrund an die Handy-App weitergeben.
            if (Inbox.Notify == null)
                Inbox.Notify = delegate(InboxItem it, string cat, bool unsure) {
                    AppNote.Inbox(vaultDir, it, cat, unsure);
                    NotifyLevel.Log("Eingang: " + it.Title + " -> " + cat); return false;
                };
            if (Inbox.NotifyText == null)
                Inbox.NotifyText = delegate(string t) { AppNote.Text(vaultDir, t); NotifyLevel.Log(t); return false; };

            // Retries later in the loop only happen when the config had the server switched on.
            bool wasEnabled = mobileOn;
            // One tick is five seconds. i % 6 retries the server every 30 seconds, i % 120 logs
            // ongoing failures every 10 minutes, and i % 12 checks for a display every minute.
            int i = 1;
            while (true)
            {
                Thread.Sleep(5000);
                // Handy-App EINSCHALTEN im Hintergrund nachholen (nur wenn per Konfig
                // aktiv) - blieb sie aus, kam das Handy mit "keine Verbindung".
                if (wasEnabled && i % 6 == 0 && !MobileServer.Running)
                {
                    // After a successful retry the relay is started as well, matching the startup
                    // order above.
                    try
                    {
                        var err = MobileServer.Start(vaultDir, cfg, delegate (string l) { Log(l); });
                        if (err == null)
                        {
                            Log("Handy-App-Server laeuft (Port " + MobileServer.Port(cfg) + ") - nach Neuversuch.");
                            MobileServer.RelayStart(vaultDir, cfg, delegate (string l) { Log(l); });
                        }
                        else if (i % 120 == 0) Log("Handy-App-Server startet noch nicht: " + err);
                    }
                    catch (Exception ex) { if (i % 120 == 0) Log("Handy-App-Server Neuversuch: " + ex.Message); }
                }
                // Written by StopOther when a windowed instance takes over.
                if (File.Exists(StopFile))
                {
                    Log("Spirit mit Fenster startet - Hintergrund-Spirit beendet sich.");
                    try { MobileServer.RelayStop(); MobileServer.Stop(); } catch {}
                    try { File.Delete(PidFile); } catch {}
                    // Exits the whole process right away, so relay and server are stopped first
                    // and the PID file is cleared.
                    Environment.Exit(0);
                }
                // Bildschirm da? Dann Fenster holen.
                if (i % 12 == 0 && CanCreateWindow())
                {
                    Log("Bildschirm ist da - Spirit oeffnet sein Fenster (Infobereich).");
                    // Removes the PID file and returns, so the caller can continue into the normal
                    // windowed start.
                    try { File.Delete(PidFile); } catch {}
                    return;
                }
                i++;
            }
        }
    }

    internal static class SelfInstall
    {
        /// <summary>
        /// Windows DeleteFile is used because it accepts a file:stream path, which is how the
        /// alternate stream is addressed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteFile(string name);

        // Entfernt die Internet-Markierung (Stream "Zone.Identifier") einer Datei.
        public static void DropZone(string file)
        {
            // The return value is ignored, so a file without the stream, or one that cannot be
            // changed, is left as it is.
            try { DeleteFile(file + ":Zone.Identifier"); } catch {}
        }
    }
}
