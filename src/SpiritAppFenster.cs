using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Security.Authentication;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Speech.Synthesis;

namespace ZenvaTra
{
    /// <summary>
    /// Every path opens the same profile folder under LocalApplicationData, so the microphone grant
    /// written to its Preferences applies to all windows. Methods return null on success, or a
    /// message for the user.
    /// </summary>
    public static class SpiritAppFenster
    {
        // App-Fenster: Spirit ohne Browser-Chrome, als Edge-"--app"-Fenster.
        // Profil SEPARAT (User-Data-Dir), damit es einen EIGENEN Browserprozess
        // bekommt.
        private static Func<Dictionary<string, object>, string, Dictionary<string, object>> kp = (d, k) =>
        {
            // A missing key, or a value that is not a JSON object, is replaced by a new empty
            // dictionary stored under that key. This lets the chained calls build the whole path
            // in one expression.
            object o2; var v = d.TryGetValue(k, out o2) ? o2 as Dictionary<string, object> : null;
            if (v == null) { v = new Dictionary<string, object>(); d[k] = v; }
            return v;
        };
        /// <summary>
        /// Checks the x86 install, then Program Files, then the per-user install, and returns the
        /// first that exists. A null result makes callers open the address in the default browser,
        /// without a profile or microphone preparation.
        /// </summary>
        private static string Edge()
        {
            string[] c = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe") };
            foreach (string p in c) if (File.Exists(p)) return p;
            return null;
        }
        // Ein Argument fuer die Kommandozeile in Anfuehrungszeichen setzen
        // (Backslashes und " nach den Windows-Regeln maskiert).
        private static string Arg(string s)
        {
            // Worked example: a\"b becomes "a\\\"b". The backslash before the quote is doubled and
            // one more is added to escape the quote. Trailing backslashes are doubled so they
            // cannot escape the closing quote: C:\x\ becomes "C:\x\\".
            var sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char ch in s ?? "")
            {
                if (ch == '\\') { bs++; continue; }
                if (ch == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', bs); sb.Append(ch); }
                bs = 0;
            }
            sb.Append('\\', bs * 2);
            return sb.Append('"').ToString();
        }
        private static void MikroErlaubenEdge(string profil, string herkunft)
        {
            try
            {
                foreach (Process q in Process.GetProcessesByName("msedge"))
                    try { var m = q.MainModule; } catch { }
                {   // Einstellungsdatei lesen, Mikro zulassen, Preferences schreiben.
                    string def = Path.Combine(profil, "Default");
                    Directory.CreateDirectory(def);
                    string datei = Path.Combine(def, "Preferences");
                    var ser = new JavaScriptSerializer();
                    // Preferences files can exceed the serializer's default limit. Here 64 * 1024
                    // * 1024 = 67108864 characters.
                    ser.MaxJsonLength = 64 * 1024 * 1024;
                    Dictionary<string, object> cfg =
                        !File.Exists(datei)
                            ? new Dictionary<string, object>()
                            : (ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(datei)) ?? new Dictionary<string, object>());
                    var ex = kp(kp(kp(kp(cfg, "profile"), "content_settings"), "exceptions"), "media_stream_mic");
                    string schluessel = herkunft.TrimEnd('/') + ",*";
                    // Nur schreiben, wenn noetig.
                    object vorher;
                    Dictionary<string, object> vs;
                    // If the entry is already 1, the method returns without writing. Serializing
                    // would otherwise rewrite the whole file.
                    if (ex.TryGetValue(schluessel, out vorher)
                        && (vs = vorher as Dictionary<string, object>) != null
                        && Convert.ToString(vs["setting"]) == "1")
                        return; // schon zugelassen -> Datei nicht anfassen
                    ex[schluessel] = new Dictionary<string, object> { { "last_modified", "13380000000000000" }, { "setting", 1 } };
                    {   // Ueber .tmp + File.Replace schreiben.
                        // File.Replace needs an existing target, so a first-time file is moved
                        // into place instead. If the temporary write fails, the outer catch leaves
                        // Preferences unchanged.
                        string tmp = datei + ".spirit.tmp";
                        File.WriteAllText(tmp, ser.Serialize(cfg));
                        if (File.Exists(datei)) File.Replace(tmp, datei, null);
                        else File.Move(tmp, datei);
                    }
                }
            }
            catch { }
        }
        // Ist ein App-Fenster an diesem Profil noch offen? lockfile gesperrt?
        private static bool ProfilOffen(string profil)
        {
            // A running browser holds the lockfile exclusively. A missing lockfile means no
            // instance is using the profile.
            try { return File.Exists(Path.Combine(profil, "lockfile")) && new FileInfo(Path.Combine(profil, "lockfile")).Length >= 0 && IstGesperrt(Path.Combine(profil, "lockfile")); }
            catch { return false; }
        }
        private static bool IstGesperrt(string f)
        {
            // The handle is disposed at once, so this probe never keeps the lock itself. Only an
            // IOException counts as locked. Any other error reports the file as free.
            try { using (File.Open(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { return false; } }
            catch (IOException) { return true; }
            catch { return false; }
        }
        // Mikro in Windows gesperrt -> nachfragen, dann freigeben.
        private static void WindowsMikroFragen()
        {
            try
            {
                // Does nothing unless Windows currently blocks the microphone.
                if (!Voice.MikroGesperrt()) return;
                if (MessageBox.Show(Lang.T("Spirit wants to use your microphone, so you can talk to Spirit.\n\nAllow?", "Spirit möchte auf dein Mikrofon zugreifen, damit du mit Spirit sprechen kannst.\n\nZulassen?"),
                        "AI Spirit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    if (Voice.MikroErlauben() == "geraet") Voice.MikroEinstellungOeffnen();
            }
            catch { }
        }
        // Vorbereitung JEDES Weges, der das Mikro oeffnen kann -- ist das Profil
        // gerade offen, wird die Einstellungsdatei nicht angefasst.
        private static void Vorbereiten(string profil, string herkunft)
        {
            WindowsMikroFragen();
            // The order matters: the Windows prompt comes first, then Preferences, and Edge starts
            // only after both.
            if (!ProfilOffen(profil)) MikroErlaubenEdge(profil, herkunft);
        }
        public static string OeffnenFern(string name)
        {
            try
            {
                // 1) vom Kern aus verbunden (Fern-LAN / Relay) -> ueber die
                //    oeffentliche Adresse
                string adr, dir;
                // Path 1 is taken only for an https address together with a token. An http address
                // from FernWeg falls through to the local network attempt.
                MobileServer.FernWeg(name, out adr, out dir);
                if (!string.IsNullOrEmpty(adr) && !string.IsNullOrEmpty(dir) && adr.StartsWith("https://"))
                {   // Eigene https-Adresse -> Edge unmittelbar, Token im #-Fragment.
                    string edgeF = Edge();
                    // The token goes in the fragment because browsers do not send the # part to
                    // the server in the request.
                    string zielF = adr + "#tok=" + dir;
                    if (edgeF == null) { Process.Start(zielF); return null; }
                    string profilF = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI_Spirit\App_Fenster");
                    Directory.CreateDirectory(profilF);
                    // GetLeftPart(Authority) gives scheme, host and port with no trailing slash.
                    // This matches the key format used in MikroErlaubenEdge.
                    Vorbereiten(profilF, new Uri(adr).GetLeftPart(UriPartial.Authority));
                    Process pF2 = new Process();
                    pF2.StartInfo.FileName = edgeF;
                    pF2.StartInfo.Arguments = "--app=" + Arg(zielF) + " --user-data-dir=\"" + profilF
                        + "\" --no-first-run --no-default-browser-check --start-maximized";
                    pF2.StartInfo.UseShellExecute = false;
                    Process.Start(pF2.StartInfo);
                    return null;
                }

                // 2) direkt aufs Lokalnetz (name = IP) -> den Computer selbst einen
                //    Token erzeugen lassen, dann mit #tok=Token oeffnen.
                string ip = null;
                ip = MobileServer.PeerIp(name);
                if (ip == null)
                    return Lang.T("I can't find this computer right now.", "Diesen Computer finde ich gerade nicht.");
                {
                    // Erst Port 8793, dann 8790.
                    string tokenF = null;
                    int portF = 0;
                    string fehlerF = "";
                    // Ports are tried in order. fehlerF keeps only the last failure, so when both
                    // fail it names the second port.
                    foreach (int ap in new int[] { 8793, MobileServer.DefaultPort })
                    {
                        try
                        {
                            // Each request may wait up to 3000 ms. Two dead ports can therefore
                            // cost about 6 s before the fallback runs.
                            var hr = (HttpWebRequest)WebRequest.Create("http://" + ip + ":" + ap + "/api/pcnetz/fenster_token");
                            hr.Method = "POST"; hr.ContentType = "application/json"; hr.Timeout = 3000;
                            hr.Proxy = null; // ohne Proxy
                            byte[] b = Encoding.UTF8.GetBytes("{\"name\":\"" + Environment.MachineName + "\"}");
                            hr.ContentLength = b.Length;
                            using (Stream s2 = hr.GetRequestStream()) s2.Write(b, 0, b.Length);
                            using (WebResponse resp = hr.GetResponse())
                            using (var sr = new StreamReader(resp.GetResponseStream()))
                            {
                                var got = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                                tokenF = Convert.ToString(got["token"]);
                                portF = Convert.ToInt32(got["port"]);
                                object u2; object u8;
                                // feste https-Adresse bevorzugen
                                string direkt = got.TryGetValue("fern_direkt", out u2) && u2 != null ? u2.ToString()
                                              : (got.TryGetValue("fern_url", out u8) && u8 != null ? u8.ToString() : "");
                                // The https address is preferred. Without one, the token is still
                                // kept and the loop stops at the break below.
                                if (direkt.StartsWith("https://"))
                                {   // Eigene https-Adresse -> Edge unmittelbar.
                                    string edgeF = Edge();
                                    string zielF = direkt + "#tok=" + tokenF;
                                    if (edgeF == null) { Process.Start(zielF); return null; }
                                    string profilF = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI_Spirit\App_Fenster");
                                    Directory.CreateDirectory(profilF);
                                    Vorbereiten(profilF, new Uri(direkt).GetLeftPart(UriPartial.Authority));
                                    Process pF = new Process();
                                    pF.StartInfo.FileName = edgeF;
                                    pF.StartInfo.Arguments = "--app=" + Arg(zielF) + " --user-data-dir=\"" + profilF
                                        + "\" --no-first-run --no-default-browser-check --start-maximized";
                                    pF.StartInfo.UseShellExecute = false;
                                    Process.Start(pF.StartInfo);
                                    return null;
                                }
                            }
                            // The first port that answers ends the loop, so the second port is not
                            // asked once a token has arrived.
                            break;
                        }
                        catch (Exception eP) { fehlerF = ip + ":" + ap + " " + eP.Message; }
                    }
                    if (string.IsNullOrEmpty(tokenF))
                    {
                        try { CoreGuard.AuditLog(null, "INFO", "fern", fehlerF); } catch { }
                    }
                    // Kein Token auf direktem Weg -> ueber den Fernweg versuchen.
                    if (string.IsNullOrEmpty(tokenF))
                    {
                        string adrF, dirF;
                        // This fallback accepts an http address as well, unlike path 1.
                        MobileServer.FernWeg(name, out adrF, out dirF);
                        if (!string.IsNullOrEmpty(adrF) && !string.IsNullOrEmpty(dirF))
                        {
                            string edgeF = Edge();
                            string zielF = adrF + "#tok=" + dirF;
                            if (edgeF == null) { Process.Start(zielF); return null; }
                            string profilF = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI_Spirit\App_Fenster");
                            Directory.CreateDirectory(profilF);
                            Vorbereiten(profilF, new Uri(adrF).GetLeftPart(UriPartial.Authority));
                            Process pF = new Process();
                            pF.StartInfo.FileName = edgeF;
                            pF.StartInfo.Arguments = "--app=" + Arg(zielF) + " --user-data-dir=\"" + profilF
                                + "\" --no-first-run --no-default-browser-check --start-maximized";
                            pF.StartInfo.UseShellExecute = false;
                            Process.Start(pF.StartInfo);
                            return null;
                        }
                    }
                    if (string.IsNullOrEmpty(tokenF))
                        return Lang.T("Spirit on that computer isn't answering – is it switched on and Spirit running? (", "Spirit auf diesem Computer antwortet nicht – ist er an und läuft Spirit dort? (") + fehlerF + ")";
                    // Adresse http://IP:PORT des anderen Computers.
                    string adr2 = "http://" + ip + ":" + portF;
                    string edge = Edge();
                    if (edge == null) { Process.Start(adr2 + "/#tok=" + tokenF); return null; }
                    string profil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI_Spirit\App_Fenster");
                    Directory.CreateDirectory(profil);
                    Vorbereiten(profil, adr2);
                    // App-Fenster: --app startet Edge OHNE Browser-Leiste.
                    // --unsafely-treat-insecure-origin-as-secure: die http-Adresse
                    // gilt als sicher, damit Edge das Mikro freigeben kann.
                    string args = "--app=" + Arg(adr2 + "/#tok=" + tokenF) + " --user-data-dir=\"" + profil
                               + "\" --unsafely-treat-insecure-origin-as-secure=" + adr2
                               + " --no-first-run --no-default-browser-check --start-maximized";
                    Process pr = new Process();
                    pr.StartInfo.FileName = edge; pr.StartInfo.Arguments = args; pr.StartInfo.UseShellExecute = false;
                    Process.Start(pr.StartInfo);
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        public static string Oeffnen(Dictionary<string, object> cfg, bool live)
        {
            try
            {
                int port = MobileServer.Port(cfg);
                // Waits for the local server for at most 30 rounds of up to 300 ms plus 200 ms,
                // about 15 s in total. The window opens afterwards even if the server never
                // answered.
                for (int w = 0; w < 30; w++)
                {   // auf den lokalen Server warten, erst DANN das Fenster oeffnen
                    try { using (TcpClient tcp = new TcpClient())
                        { var ar = tcp.BeginConnect("127.0.0.1", port, null, null);
                          if (ar.AsyncWaitHandle.WaitOne(300) && tcp.Connected) break; }
                    } catch { }
                    Thread.Sleep(200);
                }
                // Der Token steckt im #-Fragment.
                string tokenF = MobileServer.PcFensterToken();
                string ziel = "http://127.0.0.1:" + MobileServer.Port(cfg) + "/#tok=" + tokenF + (live ? "&live=1" : "");
                string edge = Edge();
                if (edge == null) { Process.Start(ziel); return null; }
                // EIGENES Profil fuer das App-Fenster: eigener Edge-Prozess + Mikro-Freigabe.
                string profil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AI_Spirit\App_Fenster");
                Directory.CreateDirectory(profil);
                // Erst freigeben, DANN als App oeffnen.
                Vorbereiten(profil, ziel.Substring(0, ziel.IndexOf('/', 8)));
                // Hintergrund-Drosselung aus: Spirit soll weiter sprechen/zuhoeren,
                // wenn das Fenster gerade nicht im Vordergrund ist.
                string args = "--app=\"" + ziel + "\" --user-data-dir=\"" + profil + "\""
                            + " --no-first-run --no-default-browser-check --start-maximized"
                            + " --disable-features=Translate --disable-background-timer-throttling"
                            + " --disable-renderer-backgrounding --disable-backgrounding-occluded-windows";
                Process pr = new Process();
                pr.StartInfo.FileName = edge;
                pr.StartInfo.Arguments = args;
                pr.StartInfo.UseShellExecute = false;
                Process.Start(pr.StartInfo);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
