/*
 * Keeps the desktop's picture of the user's devices and answers the phone and friends about them.
 * The phone-app part reads installed packages and usage time over ADB, ranks the catalog apps,
 * saves the choice in the shared config and records one sentence about it in Spirit's memory. The
 * computer part joins this machine with the network peers and their last signs of life into one
 * list, which feeds the device context, the local status answer and remote-control lookups.
 * Friends' PC-lending, the hourly brain rebuild and its HTTP routes, and removal or expiry of
 * paired phones complete it. `_cfg` is changed under `_lock`, and the peer tables are read under
 * `_pnLock`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ZenvaTra
{
    /// <summary>
    /// LAN-Server für die Handy-App "Spirit Mobile" (Sprache -> Text an den Desktop-Chat).
    /// </summary>
    public static partial class MobileServer
    {
        public static event Action Changed;          // neue Geraete/Codes/Antwort am Desktop
        public static event Action ActingChanged;
        /// <summary>
        /// Scans `HandyKatalog` linearly. In each entry, [0] is the id and [1] the display name. An
        /// id with no catalog entry is returned unchanged.
        /// </summary>
        private static string HandyName(string id)
        {
            foreach (string[] k in HandyKatalog)
                if (k[0] == id) return k[1];
            return id;
        }
        public static List<string> HandyApps()
        {
            return SpurListe("handy_apps");
        }
        /// <summary>
        /// Counts as known as soon as the key holds any non-null value, even an empty list. A user
        /// who picked nothing is therefore not asked again.
        /// </summary>
        private static bool HandyAppsBekannt()
        {
            object o;
            return _cfg != null && _cfg.TryGetValue("handy_apps", out o) && o != null;
        }
        /// <summary>Merkt die Apps – und erzählt Spirit einmalig, was du am Handy benutzt (für den Rat an den PC).</summary>
        public static void HandyAppsSetzen(List<string> ids, string quelle)
        {
            // Keeps only ids that have a catalog entry and drops duplicates while keeping the
            // incoming order. The usage ranking from `HandyAppsAuffrischen` survives this step.
            List<string> sauber = new List<string>();
            foreach (string id in ids)
                foreach (string[] k in HandyKatalog)
                    if (k[0] == id && !sauber.Contains(id)) sauber.Add(id);
            // Read before the overwrite so the change check below can compare the old and new
            // lists.
            List<string> vorher = HandyApps();
            lock (_lock)
            {
                _cfg["handy_apps"] = new ArrayList(sauber);
                _cfg["handy_apps_quelle"] = quelle;
                // Local time in the sortable "s" format, for example 2024-05-01T18:30:00.
                _cfg["handy_apps_stand"] = DateTime.Now.ToString("s");
            }
            // A failed save is ignored; the new values stay in memory in `_cfg`.
            try { CoreGuard.SaveConfig(_vault, _cfg); } catch { }
            // The comparison depends on order: [a,b] against [b,a] counts as a change and rewrites
            // the memory sentence. An empty selection is still saved above but writes no sentence.
            if (sauber.Count == 0 || string.Join(",", sauber.ToArray()) == string.Join(",", vorher.ToArray())) return;
            List<string> want = new List<string>();
            foreach (string id in sauber) want.Add(HandyName(id));
            try
            {
                // The earlier sentence is removed by the same opening text the new one starts
                // with, so repeated updates replace it instead of adding more lines.
                try { SpiritGedaechtnis.LetzteZeileEntfernen(_vault, "Am Handy benutze ich"); } catch { }
                // With quelle "handy" the list is usage-ranked, so the sentence reads "Am Handy
                // benutze ich (am meisten zuerst): A, B." Other sources omit the bracket.
                string satz = "Am Handy benutze ich" + (quelle == "handy" ? " (am meisten zuerst)" : "") + ": " + string.Join(", ", want.ToArray()) + ".";
                SpiritGedaechtnis.AppendConfirmedFact(_vault, satz);
            }
            catch { }
        }
        /// <summary>Liest die App-Nutzung aus dem Handy (ADB) und legt die meistgenutzten fest.</summary>
        public static void HandyAppsAuffrischen(bool sofort)
        {
            // Without `sofort`, a scan runs at most once per six hours since the last start.
            if (!sofort && (DateTime.Now - _handyGeschaut).TotalHours < 6) return;
            // Only one scan can run at a time. A second caller returns at once, and the `finally`
            // below clears the flag even on errors.
            if (Interlocked.Exchange(ref _handyLaeuft, 1) == 1) return;
            // Set before the scan runs, so a scan that later fails also waits out the six hours.
            _handyGeschaut = DateTime.Now;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Needs ADB and at least one connected device. With several devices, the first
                    // listed serial is chosen via -s.
                    if (PhoneLink.Adb() == null) return;
                    List<string> devs = PhoneLink.Devices();
                    if (devs.Count == 0) return;
                    string pre = "-s " + devs[0] + " ";
                    int code;
                    string pk = PhoneLink.Run(pre + "shell pm list packages", 20000, out code);
                    // Gives up on a non-zero exit code or on output without any "package:" line.
                    // The 20-second timeout is passed to `PhoneLink.Run`.
                    if (code != 0 || pk.IndexOf("package:", StringComparison.Ordinal) < 0) return;
                    HashSet<string> installiert = new HashSet<string>();
                    foreach (string zeile in pk.Split('\n'))
                    {
                        string x = zeile.Trim();
                        // The "package:" prefix is 8 characters long; the rest is the package
                        // name.
                        if (x.StartsWith("package:")) installiert.Add(x.Substring(8).Trim());
                    }
                    Dictionary<string, double> nutzung = new Dictionary<string, double>();
                    // Usage data is best effort. If it fails, every installed app scores 0 and
                    // still counts.
                    try { nutzung = Nutzungszeit(PhoneLink.Run(pre + "shell dumpsys usagestats", 25000, out code)); } catch { }
                    List<string[]> wertung = new List<string[]>();
                    foreach (string[] k in HandyKatalog)
                    {
                        // -1 marks "not installed". A catalog entry can list several packages in
                        // [3], separated by '|'. The highest usage among its installed packages
                        // counts. For example, with com.a missing and com.b installed with 300 s,
                        // the score is 300; with no usage entry at all it is 0.
                        double sek = -1;
                        foreach (string pname in k[3].Split('|'))
                            if (installiert.Contains(pname)) sek = Math.Max(sek, nutzung.ContainsKey(pname) ? nutzung[pname] : 0);
                        if (sek >= 0) wertung.Add(new string[] { k[0], sek.ToString("0", System.Globalization.CultureInfo.InvariantCulture) });
                    }
                    // Sorts descending by seconds. `List.Sort` is not stable, so apps with equal
                    // time may come out in any order.
                    wertung.Sort(delegate(string[] a, string[] b) { return double.Parse(b[1]).CompareTo(double.Parse(a[1])); });
                    List<string> ids = new List<string>();
                    foreach (string[] wn in wertung) ids.Add(wn[0]);
                    // Source "handy" makes `HandyAppsSetzen` write the "most used first" wording.
                    HandyAppsSetzen(ids, "handy");
                }
                catch { }
                finally { Interlocked.Exchange(ref _handyLaeuft, 0); }
            });
        }
        /// <summary>Summiert aus dumpsys usagestats je Paket die Nutzungszeit.</summary>
        public static Dictionary<string, double> Nutzungszeit(string dump)
        {
            Dictionary<string, double> r = new Dictionary<string, double>();
            // A null dump yields an empty map. `NutzZeile` supplies the package in group 1 and a
            // colon-separated duration in group 2.
            foreach (Match m in NutzZeile.Matches(dump ?? ""))
            {
                double sek = 0;
                // Reads the parts from left to right, multiplying by 60 each step: "1:02:03" gives
                // ((1)*60+2)*60+3 = 3723 seconds. An unparseable part counts as 0.
                foreach (string teil in m.Groups[2].Value.Split(':'))
                { double t; double.TryParse(teil, out t); sek = sek * 60 + t; }
                // Several lines for the same package add up instead of overwriting each other.
                r[m.Groups[1].Value] = (r.ContainsKey(m.Groups[1].Value) ? r[m.Groups[1].Value] : 0) + sek;
            }
            return r;
        }
        /// <summary>Hausfrau-Vorschlag: einmalig nach App-Vorlieben am Handy fragen, falls noch nicht erhoben.</summary>
        private static Dictionary<string, object> HandyFrageFund(List<string> nein)
        {
            // Returns null when the apps are already known or the user has declined this question
            // (its id is in `nein`). Otherwise it builds one selection card.
            if (HandyAppsBekannt() || nein.Contains("handy_apps")) return null;
            ArrayList opts = new ArrayList();
            // Each option carries the catalog id, name and image field ([0], [1], [2]); the id
            // comes back as the user's choice.
            foreach (string[] k in HandyKatalog)
                opts.Add(new Dictionary<string, object> { { "id", k[0] }, { "name", k[1] }, { "bild", k[2] } });
            return new Dictionary<string, object>
            {
                { "id", "handy_apps" }, { "typ", "auswahl" },
                { "titel", Lang.T("What do you use on your phone?", "Was benutzt du am Handy?") },
                { "text", Lang.T("Tap what you use – then I set up your PC to match.", "Tipp an, was du benutzt – dann richte ich deinen PC passend ein.") },
                { "knopf", Lang.T("Done", "Fertig") }, { "optionen", opts }
            };
        }
        /// <summary>
        /// Returns the status text at once. The install, the wait and the follow-up notification
        /// all run on a pool thread.
        /// </summary>
        private static string WhatsAppPcEinrichten()
        {
            // Microsoft-Store-ID 9NKSQGP7F2NH (winget und Store-Seite).
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                bool da = false;
                try
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("winget",
                        "install --id 9NKSQGP7F2NH -s msstore --accept-package-agreements --accept-source-agreements --silent");
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    // Waits up to ten minutes for winget. If winget cannot be started, the catch
                    // skips straight to the store fallback.
                    using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi)) p.WaitForExit(600000);
                    // After winget ends, polls `WhatsApp.Installed()` up to 20 times, 1.5 s apart,
                    // so about 30 seconds. The assignment in the condition leaves `da` true on the
                    // first success.
                    for (int i = 0; i < 20 && !(da = WhatsApp.Installed()); i++) System.Threading.Thread.Sleep(1500);
                }
                catch { }
                // On success the app window is opened and the user gets the one step that needs
                // the phone: linking the device.
                if (da)
                {
                    try { WhatsApp.Window(true); } catch { }
                    Notify(_vault, Lang.T("WhatsApp is on your PC", "WhatsApp ist auf deinem PC"),
                        Lang.T("Last step (only you can do it): on your phone open WhatsApp → ⋮ → Linked devices → Link a device, and scan the code on the PC.",
                        "Letzter Schritt (geht nur mit dir): am Handy WhatsApp → ⋮ → Verknüpfte Geräte → Gerät verknüpfen, dann den Code am PC scannen."), "info");
                }
                else
                {
                    // Fallback: opens the Store product page and asks the user to press Install
                    // themselves.
                    try { System.Diagnostics.Process.Start("ms-windows-store://pdp/?productid=9NKSQGP7F2NH"); } catch { }
                    Notify(_vault, Lang.T("Please tap Install", "Bitte auf Installieren tippen"),
                        Lang.T("I couldn't install WhatsApp by myself. The Microsoft Store is open on the PC – tap 'Install' there once.",
                        "WhatsApp ließ sich nicht von selbst installieren. Am PC ist der Microsoft Store offen – dort einmal auf „Installieren“ tippen."), "info");
                }
            });
            return Lang.T("I'm installing WhatsApp on the PC now. Afterwards scan the code once with your phone: WhatsApp → ⋮ → Linked devices.",
                          "Ich installiere jetzt WhatsApp am PC. Danach scannst du einmal den Code mit dem Handy: WhatsApp → ⋮ → Verknüpfte Geräte.");
        }
        /// <summary>Was für ein Gerät hier ist: Laptop/Heim-PC/... Spirits Wahl in config ("geraet_name"), sonst der Akku.</summary>
        public static string GeraetArt()
        {
            // Cached after the first call, so later changes to "geraet_name" are not seen while
            // the cache is set.
            if (_geraetArt != null) return _geraetArt;
            string art = "Heim-PC";
            try
            {
                PowerStatus p = SystemInformation.PowerStatus;
                // A present battery means "Laptop". An Unknown status counts as no battery, and
                // any exception leaves the default "Heim-PC".
                bool akku = p.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery
                            && p.BatteryChargeStatus != BatteryChargeStatus.Unknown;
                if (akku) art = "Laptop";
            }
            catch { }
            try
            {
                object o;
                // A non-blank configured name, trimmed, overrides the battery guess.
                if (_cfg != null && _cfg.TryGetValue("geraet_name", out o) && o != null && o.ToString().Trim().Length > 0)
                    art = o.ToString().Trim();
            }
            catch { }
            _geraetArt = art;
            return art;
        }
        /// <summary>"Laptop (WOHNZIMMER-PC)" – wer bin ich gerade, für Hausfrau/Dialog/Assistent.</summary>
        public static string IchGeraet()
        {
            return GeraetArt() + " (" + Environment.MachineName + ")";
        }
        /// <summary>Alle Computer des Nutzers: wer bin ich, welche stehen im selben Netz, und wie steht's). Wird auch am
        /// Handy angezeigt, also NUTZERTEXT rein - der Computername ist frei wählbar.</summary>
        public static List<Dictionary<string, object>> MeineComputer()
        {
            List<Dictionary<string, object>> liste = new List<Dictionary<string, object>>();
            // The own machine is always first and always "verbunden", with no last-seen time.
            liste.Add(new Dictionary<string, object>
            {
                { "name", Environment.MachineName }, { "art", GeraetArt() }, { "hier", true },
                { "zustand", "verbunden" }, { "text", Lang.T("You are here", "Hier bist du gerade") }
            });
            List<Dictionary<string, object>> netz = new List<Dictionary<string, object>>();
            // Peers are only queried when `TsExe()` is not null. Any error leaves only the own
            // entry.
            try { if (TsExe() != null) netz = PcNetzPeers(); } catch { }
            foreach (Dictionary<string, object> p in netz)
            {
                string id = D(p, "name");
                // frisch ist, was wir selbst sehen: die letzte Namensregistrierung im Heimnetz ODER ein
                // Lebenszeichen in diesem Programm. So ist nie ein aktuelles Gerät zeitlos "unbekannt".
                DateTime gesehen;
                DateTime letzt;
                object halloObj;
                // `_pnGesehen` is keyed by the lower-case name, while `_pnErreicht` and `_pnHallo`
                // use the name as given. Missing keys leave `DateTime.MinValue` and null.
                lock (_pnLock) { _pnGesehen.TryGetValue(id.ToLowerInvariant(), out gesehen); _pnErreicht.TryGetValue(id, out letzt); _pnHallo.TryGetValue(id, out halloObj); }
                // The newer of the network-name sighting and the in-program sign of life decides
                // freshness.
                DateTime v = gesehen > letzt ? gesehen : letzt;
                bool online = D(p, "online").ToLowerInvariant() == "true";
                string pGeraet = "";
                try
                {
                    Dictionary<string, object> hallo = halloObj as Dictionary<string, object>;
                    if (hallo != null) pGeraet = D(hallo, "art");
                }
                catch { }
                if (pGeraet.Length == 0) pGeraet = Lang.T("Computer", "Computer");
                string zustand, text;
                // A sighting within 12 minutes means connected. Otherwise the peer's online flag
                // separates "Spirit not running" from "off". For example, last seen 20 minutes ago
                // while online gives "spirit_aus".
                if (v > DateTime.Now.AddMinutes(-12)) { zustand = "verbunden"; text = Lang.T("Connected – Spirit is running there ✓", "Verbunden – Spirit läuft dort ✓"); }
                else if (online) { zustand = "spirit_aus"; text = Lang.T("Switched on, but Spirit isn't running there (start Spirit on it once).", "Eingeschaltet, aber Spirit läuft dort gerade nicht (dort Spirit einmal starten)."); }
                else { zustand = "aus"; text = Lang.T("Off, asleep or no internet.", "Aus, im Schlaf oder ohne Internet."); }
                // A last-seen time is added only when one is known and the state is not connected.
                // The format has no year, for example 03.05. 14:20.
                if (v > DateTime.MinValue && zustand != "verbunden")
                    text += Lang.T(" Last seen: ", " Zuletzt gesehen: ") + v.ToString("dd.MM. HH:mm");
                liste.Add(new Dictionary<string, object>
                {
                    { "name", id }, { "art", pGeraet }, { "hier", false },
                    { "zustand", zustand }, { "text", text }, { "zuletzt", v == DateTime.MinValue ? "" : v.ToString("s") }
                });
            }
            return liste;
        }
        /// <summary>Die Fernbedienungs-Adresse eines Computers holen – aus seinem letzten Lebenszeichen.</summary>
        public static void FernWeg(string name, out string url, out string token)
        {
            // Both outputs stay null when there is no stored sign of life or reading it fails.
            url = null; token = null;
            try
            {
                object hallo;
                lock (_pnLock) _pnHallo.TryGetValue(name, out hallo);
                Dictionary<string, object> h = hallo as Dictionary<string, object>;
                // A direct address in "fern_direkt" takes precedence over "fern_url"; the token
                // comes from the same record.
                if (h != null) { url = D(h, "fern_direkt").Length > 0 ? D(h, "fern_direkt") : D(h, "fern_url"); token = D(h, "fern_token"); }
            }
            catch { }
        }
        /// <summary>Die IP eines Computers, wenn er noch da ist.</summary>
        public static string PeerIp(string name)
        {
            try
            {
                // Queries the peers afresh on each call and matches the name case-insensitively.
                // It prefers "host" over "ip", and returns null when there is no match or an
                // error.
                foreach (Dictionary<string, object> p in PcNetzPeers())
                    if (string.Equals(D(p, "name"), name, StringComparison.OrdinalIgnoreCase))
                        return D(p, "host").Length > 0 ? D(p, "host") : D(p, "ip");
            }
            catch { }
            return null;
        }
        /// <summary>Kurztext für den Dialog-Denker: wo bin ich, wer steht noch im Netz.</summary>
        public static string GeraeteKontext()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Lang.T("You are running on: ", "Du läufst gerade auf: ") + IchGeraet() + ".");
                // Lists only the other computers, each with its type, name and state text. Any
                // failure returns an empty context instead of throwing.
                foreach (Dictionary<string, object> d in MeineComputer())
                    if (!(bool)d["hier"]) sb.Append(" " + D(d, "art") + " " + D(d, "name") + ": " + D(d, "text"));
                return sb.ToString();
            }
            catch { return ""; }
        }
        /// <summary>Antwortet Spirit aus dem, was er selbst gerade sicher weiß - ODER gibt null zurück
        /// (dann geht die Frage an die KI).</summary>
        public static string PcStatusAntwort(string frage)
        {
            // Cuts off an appended trailing block that starts with a blank line and "(Live",
            // "(SPIRIT", "(WICHTIG" or "(IMPORTANT". Only the user's own words are tested.
            string f = Regex.Replace(frage ?? "", @"\n\n\((Live|SPIRIT|WICHTIG|IMPORTANT)[\s\S]*$", "");
            // Questions over 160 characters, or ones that do not match `PcFrageRx`, are left to
            // the AI (null).
            if (f.Length > 160 || !PcFrageRx.IsMatch(f)) return null;
            if (KiFrageRx.IsMatch(f) && !StatusWortRx.IsMatch(f)) return null; // reine KI-Frage (Modell, Geheimnis...)
            bool eng = SpiritGrounding.IstEnglisch(f);
            List<Dictionary<string, object>> liste = MeineComputer();
            // In English, only "Laptop" maps to "laptop"; every other type, including a custom
            // name, becomes "home PC". German uses `GeraetArt()` unchanged.
            StringBuilder sb = new StringBuilder((eng ? "I'm running here on your " : "Ich laufe hier auf deinem ") + (eng ? (GeraetArt() == "Laptop" ? "laptop" : "home PC") : GeraetArt()) + " (" + Environment.MachineName + ").");
            // A single entry means only this machine is known, so setup advice is added.
            if (liste.Count == 1)
                sb.Append(eng ? " I don't see any other computer of yours yet – on the other one, install Spirit and sign in to Tailscale with the same account."
                              : " Einen anderen Computer von dir sehe ich noch nicht – installier dort Spirit und melde dich bei Tailscale mit demselben Konto an.");
            foreach (Dictionary<string, object> d in liste)
                if (!(bool)d["hier"]) sb.Append("\n• " + D(d, "art") + " " + D(d, "name") + ": " + D(d, "text"));
            return sb.ToString();
        }
        public static bool Running
        {
            get { return _run; }
        }
        public static int Port(Dictionary<string, object> cfg)
        {
            int p;
            // Falls back to `DefaultPort` when the config is null, lacks the key or holds no
            // integer. `Convert.ToString` also accepts a boxed number: "8080" gives 8080, "abc"
            // gives `DefaultPort`.
            if (cfg == null || !cfg.ContainsKey("mobile_port") || !int.TryParse(Convert.ToString(cfg["mobile_port"]), out p))
                return DefaultPort;
            return p;
        }
        /// <summary>
        /// Returns false only for another path, so the caller can try other routes. Once the path
        /// matches, a JSON reply is always written and true returned.
        /// </summary>
        private static bool ZockenRoute(Stream s, string path, Dictionary<string, object> b, string fid, string fn)
        {
            if (path != "/api/freund/zocken") return false;
            Dictionary<string, object> freund = FrFind(fid);
            string aktion = Str(b, "aktion");
            // `erlaubt` is the friend's permission. A non-null `grund` is the reason the PC is not
            // free right now.
            bool erlaubt = ZkErlaubt(freund);
            string grund = ZockenGrund();
            if (aktion == "status")
            {
                // "frei" is true only when the friend is allowed and no reason blocks play.
                Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "erlaubt", erlaubt }, { "frei", erlaubt && grund == null }, { "grund", grund ?? "" } });
                return true;
            }
            // Permission is checked before availability, so a friend without the share never
            // receives the reason text.
            if (!erlaubt)
            {
                Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "nein", true }, { "error", "not shared" } });
                return true;
            }
            if (grund != null)
            {
                Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", MeinName() + " " + grund + "." } });
                return true;
            }
            if (aktion == "pin")
            {
                string pin = Str(b, "pin").Trim();
                string fehler;
                // Exactly four ASCII digits after trimming; "12 34" or "12345" are rejected before
                // any pairing attempt.
                if (!Regex.IsMatch(pin, "^[0-9]{4}$"))
                    fehler = Lang.T("The PIN has 4 digits.", "Die PIN hat 4 Ziffern.");
                else
                {
                    // A null result from `SunshinePin` means success; any text, or an exception
                    // message, becomes the error.
                    try { fehler = SunshinePin(pin, ChatStore.Short(fn, 30)); }
                    catch (Exception ex) { fehler = Lang.T("Pairing failed: ", "Koppeln fehlgeschlagen: ") + ex.Message; }
                }
                // Both outcomes are audited; the log failing does not stop the reply.
                try { CoreGuard.AuditLog(_vault, "GELB", "zocken_koppeln", fn + (fehler == null ? " hat ein Spielgeraet gekoppelt" : " Koppeln fehlgeschlagen")); } catch { }
                Json(s, 200, new Dictionary<string, object> { { "ok", fehler == null }, { "error", fehler ?? "" } });
                return true;
            }
            if (aktion == "start")
            {
                Dictionary<string, string> gast;
                // Without readable guest credentials, an error is returned and nothing is logged
                // or announced.
                try { gast = GastGeheim(); }
                catch
                {
                    Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Guest account not readable.", "Gast-Konto nicht lesbar.") } });
                    return true;
                }
                try { CoreGuard.AuditLog(_vault, "GELB", "zocken", fn + " spielt gleich auf diesem PC (Gast-Konto)"); } catch { }
                Notify2(_vault, "Spirit",
                    Lang.T(fn + " is about to play on your PC (guest account). Just sign in to get your PC back.",
                           fn + " spielt gleich auf deinem PC (Gast-Konto). Melde dich einfach an, dann hast du deinen PC sofort zurück."),
                    "info", new string[] { "Lend computer", "Computer leihen" }, new string[] { fn, fn });
                // The friend receives this PC's address and the guest login that the client needs
                // to start playing.
                Json(s, 200, new Dictionary<string, object>
                {
                    { "ok", true }, { "adresse", Adresse() }, { "gast", gast["gast_user"] },
                    { "passwort", gast["gast_pw"] }, { "app", "AI Spirit Gast" }, { "von", MeinName() }
                });
                return true;
            }
            // Any action other than status, pin or start gets HTTP 400.
            Json(s, 400, new Dictionary<string, object> { { "ok", false } });
            return true;
        }
        /// <summary>Erlaubt oder verbietet einem Freund, auf diesem PC im Gast-Konto zu spielen.</summary>
        public static bool ZockenSetzen(string id, bool an)
        {
            Dictionary<string, object> freund = FrFind(id);
            // Fails for an unknown friend, or when enabling while the guest account is not ready;
            // disabling is always allowed.
            if (freund == null) return false;
            if (an && !GastBereit()) return false;
            // The flag is set under `_lock`, but the save and audit are not wrapped, so their
            // exceptions reach the caller.
            lock (_lock) freund["zocken"] = an;
            CoreGuard.SaveConfig(_vault, _cfg);
            CoreGuard.AuditLog(_vault, "GELB", "zocken_freigabe", Str(freund, "name") + (an ? " darf auf deinem PC spielen (Gast-Konto)" : " darf nicht mehr auf deinem PC spielen"));
            try { GastWache(); } catch { }
            try
            {
                // Only enabling sends the friend a message; revoking is silent.
                if (an)
                    FreundSenden(id, Lang.T("🎮 You may play on my PC when I'm not using it – open my chat and tap 'Play on this PC'.",
                        "🎮 Du darfst auf meinem PC zocken, wenn ich ihn nicht brauche – öffne meinen Chat und tippe auf „Auf diesem PC spielen“."), false);
            }
            catch { }
            return true;
        }
        /// <summary>Fragt beim PC eines Freundes nach Status, PIN-Kopplung oder Spielstart.</summary>
        public static Dictionary<string, object> Spielen(string id, string aktion, string pin)
        {
            // This is the client side of `ZockenRoute`: it posts to the friend's PC using their
            // stored base and token, with a 60-second timeout. A null pin is sent as "".
            Dictionary<string, object> freund = FrFind(id);
            if (freund == null) return new Dictionary<string, object> { { "ok", false }, { "error", "?" } };
            try
            {
                return FrPost(Str(freund, "base"), "/api/freund/zocken",
                    new Dictionary<string, object> { { "aktion", aktion }, { "pin", pin ?? "" } }, Str(freund, "token"), 60000);
            }
            catch
            {
                // Any transport failure is reported as "not reachable" rather than thrown.
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", Lang.T(Str(freund, "name") + "'s PC is not reachable right now.", "Der PC von " + Str(freund, "name") + " ist gerade nicht erreichbar.") }
                };
            }
        }
        private static void GehirnStart()
        {
            // Starting twice does nothing while the timer exists.
            if (_gehirnTimer != null) return;
            // Im Buildtest (echter Desktop, echter Vault) KEIN Gehirn bauen, ausser der Test verlangt es ausdruecklich.
            if (((_vault ?? "").IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase) >= 0
                 && Environment.GetEnvironmentVariable("SPIRIT_GEHIRN_TEST") != "1")) return;
            // First check after two minutes, then hourly. Exceptions are swallowed so the timer
            // keeps running.
            _gehirnTimer = new System.Threading.Timer(delegate(object o) { try { GehirnWache(); } catch { } }, null, 120000, 3600000);
        }
        private static void GehirnWache()
        {
            DateTime baut = SpiritGraph.Gebaut;
            // A build older than 24 hours forces a rebuild. Otherwise any markdown file outside
            // the brain and diary folders changed since the last build triggers one.
            bool bauen = (DateTime.Now - baut).TotalHours > 24;
            if (!bauen)
                foreach (string d in Directory.EnumerateFiles(_vault, "*.md", SearchOption.AllDirectories))
                {
                    if (d.IndexOf("00_Spirit_Gehirn", StringComparison.OrdinalIgnoreCase) >= 0
                        || d.IndexOf("06_Diary", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (File.GetLastWriteTime(d) > baut) { bauen = true; break; }
                }
            int neu = 0;
            // Sorts in up to 80 new entries; a failure counts as none.
            try { neu = SpiritGehirnKI.Einordnen(_vault, _cfg, 80); } catch { }
            // Skips only when nothing changed, nothing new was sorted in and the output folder
            // already exists.
            if (!bauen && neu == 0 && Directory.Exists(Path.Combine(_vault, "00_Spirit_Gehirn"))) return;
            // The graph is built before the brain pages are written from it.
            SpiritGraph.Build(_vault, _cfg);
            SpiritGehirn.Schreiben(_vault, _cfg);
            _gehirnZuletzt = DateTime.Now;
        }
        private static bool GehirnRoute(Stream s, string method, string path,
                                        Dictionary<string, string> q, byte[] body)
        {
            if (path == "/api/gehirn" && method == "GET")
            {
                // Query keys take precedence in this order: "knoten", then "notiz", then "e".
                // Without any of them, the phone overview with a limit of 60 is sent.
                if (q.ContainsKey("knoten")) Json(s, 200, SpiritGehirn.Knoten(_vault, _cfg, q["knoten"]));
                else if (q.ContainsKey("notiz")) Json(s, 200, SpiritGehirn.NotizLesen(_vault, q["notiz"]));
                else if (q.ContainsKey("e")) Json(s, 200, SpiritGehirn.Eintrag(_vault, _cfg, q["e"]));
                else Json(s, 200, SpiritGehirn.FuerHandy(_vault, _cfg, 60));
                return true;
            }
            if (path == "/api/gehirn/obsidian" && method == "POST")
            {
                // Rewrites the pages on demand and reports how many were written and into which
                // folder.
                int n = SpiritGehirn.Schreiben(_vault, _cfg);
                Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "seiten", n }, { "ordner", _vault } });
                return true;
            }
            if (path == "/api/sicherungen" && method == "GET")
            { Json(s, 200, SpiritAufraeumen.SicherungsListe(_vault)); return true; }
            if (path == "/api/sicherungen/zurueck" && method == "POST")
            {
                Dictionary<string, object> b = Body(body);
                int n = SpiritAufraeumen.ZurueckDatei(_vault, Str(b, "name"));
                // A negative count means the restore failed, so "ok" is false and "dateien" shows
                // 0.
                Json(s, 200, new Dictionary<string, object> { { "ok", n >= 0 }, { "dateien", Math.Max(0, n) } });
                return true;
            }
            return false;
        }
        /// <summary>Seite 1: Die Geräte-Liste - alle bestätigten Geräte (ohne Helfer und ohne die eigenen Rechner =
        /// Besitzer-Liste). "hier" = das aktuell verbundene Handy.</summary>
        public static List<Dictionary<string, object>> EigeneGeraete()
        {
            List<Dictionary<string, object>> liste = new List<Dictionary<string, object>>();
            try
            {
                // Entries that are not dictionaries, and helper devices, are skipped. The table is
                // read under `_lock`.
                Dictionary<string, object> devs = Devices();
                lock (_lock)
                {
                    foreach (var kv in devs)
                    {
                        Dictionary<string, object> d = kv.Value as Dictionary<string, object>;
                        if (d == null || SpiritHelfer.IstHelfer(d)) continue;
                        liste.Add(new Dictionary<string, object>
                        {
                            { "id", kv.Key.Substring(0, Math.Min(12, kv.Key.Length)) },
                            { "name", d.ContainsKey("name") ? Convert.ToString(d["name"]) : "?" },
                            { "last_seen", d.ContainsKey("last_seen") ? Convert.ToString(d["last_seen"]) : "" },
                            { "hier", kv.Key == _devHash }
                        });
                    }
                }
            }
            catch { }
            // Descending ordinal text comparison, so devices with an empty last_seen end up last.
            liste.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
            { return string.CompareOrdinal(Convert.ToString(b["last_seen"]), Convert.ToString(a["last_seen"])); });
            return liste;
        }
        /// <summary>Ein Handy/Gast endgültig raus (Spirit weint, dass er es nicht mehr wiedersieht) - nicht den eigenen PC.</summary>
        public static bool GeraetEntfernen(string id, string grund)
        {
            // A prefix needs at least 8 characters, so very short ids cannot match broadly.
            if (string.IsNullOrEmpty(id) || id.Length < 8) return false;
            try
            {
                Dictionary<string, object> devs = Devices();
                string schluessel = null; string name = null;
                lock (_lock)
                {
                    // The first key starting with the prefix wins. The current phone and helper
                    // devices can never be chosen.
                    foreach (var kv in devs)
                        if (kv.Key.StartsWith(id, StringComparison.Ordinal) && kv.Key != _devHash
                            && !SpiritHelfer.IstHelfer(kv.Value as Dictionary<string, object>)) { schluessel = kv.Key; break; }
                    if (schluessel == null) return false;
                    Dictionary<string, object> d = devs[schluessel] as Dictionary<string, object>;
                    name = d != null && d.ContainsKey("name") ? Convert.ToString(d["name"]) : "?";
                    // Removing from `devs` while holding `_lock`; saving and auditing happen after
                    // the lock is released.
                    devs.Remove(schluessel);
                }
                CoreGuard.SaveConfig(_vault, _cfg);
                CoreGuard.AuditLog(_vault, "INFO", "geraet_entfernt", name + " (" + grund + ")");
                return true;
            }
            catch { return false; }
        }
        /// <summary>Wartung: Geräte nach 90 Tagen Nichtbenutzung entfernen.</summary>
        private static int GeraeteAufraeumen()
        {
            int n = 0;
            foreach (Dictionary<string, object> d in EigeneGeraete())
            {
                // Devices whose last_seen does not parse are never expired.
                DateTime ls; if (!DateTime.TryParse(Convert.ToString(d["last_seen"]), out ls)) continue;
                // Only removals that succeed are counted. The current phone is never removed,
                // because `GeraetEntfernen` refuses `_devHash`.
                if ((DateTime.Now - ls).TotalDays > 90 && GeraetEntfernen(Convert.ToString(d["id"]), "90 Tage nicht benutzt")) n++;
            }
            return n;
        }
    }
}
