/*
 * Builds two pages of the tray window: the settings page, and the connections page frame with the
 * helpers that fill its list. BuildSettingsPage stacks controls at fixed coordinates on one
 * auto-scrolling panel and wires each button to write into the shared _cfg dictionary, saving it
 * through CoreGuard.SaveConfig under _vaultDir. Developer-only controls are collected in devList
 * as they are placed, and CompactDevGaps gets that list once everything exists. BuildConnections
 * creates the tab strip and the scrollable _connList, and AddConnSection and AddConnRow append to
 * _connList at the running _connY offset, adding nothing when _connDevOnly is set outside
 * developer mode.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Speech.Synthesis;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        // ==========================================================
        // ===================== SETTINGS PAGE ======================
        // ==========================================================
        private void BuildSettingsPage(Panel set)
        {
            // Collects every developer-only control: DevOnly adds single controls as they are
            // placed, and the brain-library block is appended in bulk further down, so the list is
            // complete when CompactDevGaps runs at the end.
            var devList = new List<Control>();
            // Every control below is placed at absolute coordinates inside this panel; AutoScroll
            // lets the page extend past the visible height.
            var scroll = new Panel { Dock = DockStyle.Fill, BackColor = Look.Bg, AutoScroll = true };

            // Sprache (Deutsch / English) - sichtbar, wichtig
            scroll.Controls.Add(Look.L("Language / Sprache:", 0, 4, 200, 24, 10f, true, Color.White));
            var lang = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            lang.SetBounds(200, 2, 160, 28);
            lang.Items.AddRange(new object[] { "English", "Deutsch" });
            // Index 1 is German and 0 English, matching the AddRange order. The handler is
            // attached only after this line, so setting the index here does not fire it.
            lang.SelectedIndex = Lang.De ? 1 : 0;
            lang.SelectedIndexChanged += delegate
            {
                bool de = lang.SelectedIndex == 1;
                // Picking the language that is already active returns here, so re-selecting it
                // never triggers a restart.
                if (de == Lang.De) return;
                // The choice is saved before the new process is launched, so the new instance
                // reads the updated "sprache" value when it starts.
                _cfg["sprache"] = de ? "de" : "en";
                CoreGuard.SaveConfig(_vaultDir, _cfg);
                // Komplett neu starten - jede Sprache laedt neu, kein Ueberlappen mehr
                try { Process.Start(Process.GetCurrentProcess().MainModule.FileName, "--restart"); } catch { }
                // If the launch throws, the error is swallowed and this instance still clears its
                // running flag, stops the Telegram client and exits.
                _running = false;
                try { _tg.Stop(); } catch { }
                Application.Exit();
            };
            scroll.Controls.Add(lang);

            // Assistent oeffnen
            var btnWiz = Look.B(
                SpiritDev.On
                    ? Lang.T("Open setup assistant  (brain, keys, Telegram, folder)", "Einrichtungs-Assistent öffnen  (Gehirn, Schlüssel, Telegram, Ordner)")
                    : Lang.T("Open setup assistant  (brain, keys, folder)", "Einrichtungs-Assistent öffnen  (Gehirn, Schlüssel, Ordner)"), 0, 48, 560, Color.FromArgb(124, 58, 237));
            // Opens the setup wizard at index 0; the button text only lists Telegram when
            // developer mode is on.
            btnWiz.Click += delegate { OpenWizard(0); };
            scroll.Controls.Add(btnWiz);

            // Spirit online / offline (Berechtigung)
            scroll.Controls.Add(Look.L(Lang.T("Spirit online / offline", "Spirit online / offline"), 0, 100, 400, 26, 11f, true, Color.White));
            // Kept in a field rather than a local; its Click handler hands off to ToggleOnline.
            _permOnline = new SpiritCheckBox
            {
                Text = Lang.T("Spirit online", "Spirit online"),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            _permOnline.SetBounds(0, 128, 400, 30);
            _permOnline.Click += delegate { ToggleOnline(); };
            scroll.Controls.Add(_permOnline);
            scroll.Controls.Add(Look.L(Lang.T("Online: Spirit can work on your PC for you. Before anything critical (like deleting) it always asks you first.\r\nOffline: Spirit only chats and does nothing on your PC.",
                "Online: Spirit darf an deinem PC für dich arbeiten. Vor allem Heiklen (z. B. Löschen) fragt er dich immer vorher.\r\nOffline: Spirit chattet nur und macht nichts an deinem PC."),
                22, 162, 820, 96, 9.5f, false, Color.FromArgb(203, 213, 225)));
            // Runs only after _permOnline has been created and added to the panel.
            RefreshPermUi();

            // Telegram
            scroll.Controls.Add(DevOnly(devList, Look.L(Lang.T("Telegram bot token (your own bot from @BotFather):", "Telegram-Bot-Token (dein eigener Bot von @BotFather):"),
                0, 262, 780, 22, 9.5f, false, Look.Muted)));
            _txtTgToken = Look.T(0, 288, 400, 28);
            _txtTgToken.UseSystemPasswordChar = true;
            // A missing key or a null value gives an empty box; the text box masks the token.
            _txtTgToken.Text = _cfg.ContainsKey("tg_bot_token") && _cfg["tg_bot_token"] != null ? _cfg["tg_bot_token"].ToString() : "";
            _btnTg = Look.B(Lang.T("Start Telegram", "Telegram starten"), 410, 285, 230, Color.FromArgb(192, 38, 211));
            _btnTg.Click += delegate { ToggleTelegram(); };
            scroll.Controls.Add(DevOnly(devList, _txtTgToken));
            scroll.Controls.Add(DevOnly(devList, _btnTg));
            // The bot starts automatically only in developer mode and only when the saved token
            // contains a colon. The button text then switches to "Stop", so the next click in
            // ToggleTelegram stops the bot.
            if (SpiritDev.On && _txtTgToken.Text.Contains(":"))
            {
                _tg.Start(_txtTgToken.Text.Trim(), "");
                _btnTg.Text = Lang.T("Stop Telegram", "Telegram stoppen");
            }

            // ---------------- Stimme ----------------
            scroll.Controls.Add(Look.L(Lang.T("Voice", "Sprache"), 0, 346, 300, 26, 11f, true, Color.White));
            scroll.Controls.Add(DevOnly(devList, Look.L(Lang.T(
                "Speech recognition (voice messages, 'Speak' button): free Groq key",
                "Spracherkennung (Sprachnachrichten, 'Sprechen'): kostenloser Groq-Schlüssel"), 0, 376, 780, 22, 9.5f, false, Look.Muted)));
            var vk = Look.T(0, 402, 400, 28);
            vk.UseSystemPasswordChar = true;
            // Same lookup as the Telegram token: a missing or null "voice_groq_key" leaves the box
            // empty.
            vk.Text = _cfg.ContainsKey("voice_groq_key") && _cfg["voice_groq_key"] != null ? _cfg["voice_groq_key"].ToString() : "";
            var btnVk = Look.B(Lang.T("Get free key", "Kostenlosen Schlüssel holen"), 410, 399, 230, Color.FromArgb(51, 65, 85));
            btnVk.Click += delegate { Process.Start("https://console.groq.com/keys"); };
            scroll.Controls.Add(DevOnly(devList, vk)); scroll.Controls.Add(DevOnly(devList, btnVk));
            // Filled once here; afterwards only the Save handler refreshes this status text.
            var vs = Look.L(SpracheStatus(), 0, 434, 780, 22, 9f, false, Look.Mint);
            scroll.Controls.Add(vs);

            // Stimme von Spirit
            scroll.Controls.Add(Look.L(Lang.T("Spirit's voice (independent of the brain):", "Stimme von Spirit (unabhängig vom Gehirn):"), 0, 466, 500, 22, 9.5f, false, Look.Muted));
            var vc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            vc.SetBounds(0, 492, 400, 28);
            vc.MaxDropDownItems = 20;
            // Runs parallel to vc.Items, so entry i is the voice id of item i. Index 0 is always
            // the empty id, which stands for the automatic choice.
            var vIds = new List<string>();
            // Rebuilds both lists together. It runs once at build time, after each key dialog, and
            // from install or selection messages posted back with BeginInvoke.
            Action fillV = () =>
            {
                vc.Items.Clear(); vIds.Clear();
                vc.Items.Add(Lang.T("Automatic (best free voice)", "Automatisch (beste kostenlose Stimme)")); vIds.Add("");
                var ss = Tts.List(_cfg);
                ArrayList vl = null;
                // If reading or casting "voices" fails, vl stays null and the list keeps only the
                // automatic entry.
                try { vl = new ArrayList((ICollection)ss["voices"]); } catch { }
                if (vl != null)
                    foreach (object o in vl)
                    {
                        var e = o as Dictionary<string, object>;
                        // Entries that are not string-keyed dictionaries are skipped.
                        if (e == null) continue;
                        string grp = e["group"].ToString();
                        // Outside developer mode only the "bradatro" group is listed.
                        if (!SpiritDev.On && grp != "bradatro") continue;
                        // "piper" and "offline" share the Offline label, and any group not named
                        // here is shown as Windows.
                        string gname = grp == "bradatro" ? Lang.T("Your voice", "Deine Stimme") : grp == "kokoro" ? Lang.T("Fast voice", "Schnelle Stimme") : (grp == "piper" || grp == "offline") ? Lang.T("Offline", "Offline") : grp == "gemini" ? "Gemini" : grp == "openai" ? "OpenAI" : grp == "eleven" ? "ElevenLabs" : "Windows";
                        bool rdy = (bool)e["ready"];
                        // Ready voices get no suffix. An unready voice in group "offline" gets the
                        // download note, and an unready voice in any other group gets the
                        // missing-key note.
                        string tag = rdy ? "" : (grp == "offline" ? Lang.T("  (downloads once)", "  (wird einmalig geladen)") : Lang.T("  (key missing)", "  (Schlüssel fehlt)"));
                        vc.Items.Add(gname + " · " + e["name"] + " – " + e["desc"] + tag);
                        vIds.Add(e["id"].ToString());
                    }
                // A saved id that is not in vIds gives IndexOf -1, and Math.Max turns that into 0,
                // the automatic entry.
                vc.SelectedIndex = Math.Max(0, vIds.IndexOf(Tts.Selected(_cfg)));
            };
            fillV();
            var vr = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            vr.SetBounds(410, 492, 120, 28);
            vr.Items.AddRange(new object[] { "-2", "-1", "0", "+1", "+2" });
            int rv; int.TryParse(_cfg.ContainsKey("voice_rate") && _cfg["voice_rate"] != null ? _cfg["voice_rate"].ToString() : "0", out rv);
            // The stored rate -2..+2 maps to index rate + 2; for example "1" selects index 3
            // ("+1"). An unparseable value leaves rv at 0 (index 2), and out-of-range values are
            // clamped, so 7 selects index 4.
            vr.SelectedIndex = Math.Max(0, Math.Min(4, rv + 2));
            scroll.Controls.Add(Look.L(Lang.T("Speed", "Tempo"), 540, 496, 80, 22, 9f, false, Look.Muted));
            scroll.Controls.Add(vc); scroll.Controls.Add(vr);
            // Initial text only; the timer below replaces it on its first tick.
            var vInfo = Look.L(Lang.T("Active: ", "Aktiv: ") + Tts.Label(_cfg, Tts.Resolve(_cfg, null)), 0, 572, 780, 22, 9f, false, Look.Mint);
            scroll.Controls.Add(vInfo);
            {
                // Polls once a second. While Tts.InstallState is non-empty it shows install
                // progress; otherwise it shows the active voice plus the last error, if any. Once
                // vInfo is disposed, the timer stops and disposes itself.
                var vT = new System.Windows.Forms.Timer();
                vT.Interval = 1000;
                vT.Tick += delegate
                {
                    if (vInfo.IsDisposed) { vT.Stop(); vT.Dispose(); return; }
                    string vs2 = Tts.InstallState;
                    vInfo.Text = vs2.Length > 0 ? ("⏳ " + vs2) :
                        (Lang.T("Active: ", "Aktiv: ") + Tts.Label(_cfg, Tts.Resolve(_cfg, null))
                         + (Tts.LastError.Length > 0 ? ("   ⚠ " + Tts.LastError) : ""));
                };
                vT.Start();
            }
            var btnVS = Look.B(Lang.T("Save", "Speichern"), 0, 532, 150, Color.FromArgb(16, 185, 129));
            btnVS.Click += delegate
            {
                _cfg["voice_groq_key"] = vk.Text.Trim();
                // Converts the index back to the stored rate; for example index 0 becomes "-2".
                _cfg["voice_rate"] = (vr.SelectedIndex - 2).ToString();
                // An index outside vIds falls back to the empty id, meaning automatic.
                string eid = vc.SelectedIndex >= 0 && vc.SelectedIndex < vIds.Count ? vIds[vc.SelectedIndex] : "";
                // Tts.Select gets a save callback and a message callback. Messages go through
                // BeginInvoke to log and refill the list, and any exception from posting them is
                // ignored.
                string err = Tts.Select(_cfg, eid, () => CoreGuard.SaveConfig(_vaultDir, _cfg),
                    m => { try { BeginInvoke((Action)(() => { LogLine(m); fillV(); })); } catch { } });
                // A non-null result is an error text. The handler shows it and returns, so the key
                // and rate already written into _cfg above are not saved by this handler.
                if (err != null) { MessageBox.Show(this, err, "AI Spirit"); return; }
                CoreGuard.SaveConfig(_vaultDir, _cfg);
                vs.Text = SpracheStatus();
                LogLine(Lang.T("Voice settings saved: ", "Spracheinstellungen gespeichert: ") + Tts.Label(_cfg, eid));
            };
            var btnVT = Look.B(Lang.T("🔊 Test voice", "🔊 Stimme testen"), 160, 532, 180, Color.FromArgb(2, 132, 199));
            btnVT.Click += delegate
            {
                string eid = vc.SelectedIndex >= 0 && vc.SelectedIndex < vIds.Count ? vIds[vc.SelectedIndex] : "";
                // "piper:" is six characters, so Substring(6) is the model part. A model that is
                // not installed starts an install instead of playing, and fillV refreshes the list
                // as progress messages arrive.
                if (eid.StartsWith("piper:") && !Tts.OfflineReady(eid.Substring(6)))
                {
                    Tts.InstallAsync(eid.Substring(6), m => { try { BeginInvoke((Action)(() => { LogLine(m); fillV(); })); } catch { } });
                    return;
                }
                // The empty automatic id skips this check; any other voice must pass Tts.Usable
                // before the test runs.
                if (eid.Length > 0 && !Tts.Usable(_cfg, eid))
                {
                    MessageBox.Show(this, Lang.T("This voice needs a key - add it under Connections.", "Für diese Stimme fehlt ein Schlüssel - bitte unter Verbindungen eintragen."), "AI Spirit");
                    return;
                }
                // Stops any current speech before the test sample starts.
                Voice.StopSpeaking();
                string txt = Lang.T("Hello, I am Spirit. This is how I sound.", "Hallo, ich bin Spirit. So klinge ich mit dieser Stimme.");
                // Synthesis runs on a thread-pool thread so the window stays responsive. A content
                // type containing "mpeg" is played as .mp3, anything else as .wav. If Make returns
                // null or PC playback fails, Voice.Speak runs back on the UI thread instead.
                ThreadPool.QueueUserWorkItem(delegate (object st)
                {
                    string atype; double sec; string etxt;
                    byte[] mp3 = Tts.Make(txt, _cfg, eid.Length > 0 ? eid : null, 1.0, out atype, out sec, out etxt);
                    if (mp3 == null || !Services.PlayOnPc(mp3, atype.Contains("mpeg") ? ".mp3" : ".wav"))
                        try { BeginInvoke((Action)(() => Voice.Speak(txt, _cfg))); } catch { }
                });
            };
            var btnGeminiK = Look.B(Lang.T("🔑 Gemini key", "🔑 Gemini-Schlüssel"), 350, 532, 170, Color.FromArgb(51, 65, 85));
            // fillV runs right after KeyDialog returns, so voices that now have a key lose their
            // missing-key tag.
            btnGeminiK.Click += delegate { KeyDialog(Lang.T("Gemini voices", "Gemini-Stimmen"), "https://aistudio.google.com/apikey", "tts_gemini_key", (Func<string, string>)(k => Tts.TestKey("gemini", k))); fillV(); };
            var btnOpenaiK = Look.B(Lang.T("🔑 OpenAI key", "🔑 OpenAI-Schlüssel"), 530, 532, 170, Color.FromArgb(51, 65, 85));
            btnOpenaiK.Click += delegate { KeyDialog(Lang.T("OpenAI voices", "OpenAI-Stimmen"), "https://platform.openai.com/api-keys", "tts_openai_key", (Func<string, string>)(k => Tts.TestKey("openai", k))); fillV(); };
            scroll.Controls.Add(DevOnly(devList, btnGeminiK)); scroll.Controls.Add(DevOnly(devList, btnOpenaiK)); scroll.Controls.Add(DevOnly(devList, Look.L(Lang.T("Standard: free offline voices. Optional: with your own Gemini or OpenAI key (costs per use) more voices appear in the list.", "Standard: kostenlose Offline-Stimmen. Optional: Mit eigenem Gemini- oder OpenAI-Schlüssel (kostet pro Nutzung) erscheinen weitere Stimmen in der Liste."), 0, 598, 780, 22, 9f, false, Look.Muted)));
            scroll.Controls.Add(btnVS); scroll.Controls.Add(btnVT);
            // Marks where the developer-only block starts: every control added from here through
            // the library buttons is copied into devList by the loop after them.
            int app = scroll.Controls.Count;

            // ---------------- Gehirn-Bibliothek ----------------
            scroll.Controls.Add(Look.L(Lang.T("📚 Brain library - which brain does which task", "📚 Gehirn-Bibliothek - welches Gehirn für welche Aufgabe"), 0, 640, 760, 26, 11f, true, Color.White));
            scroll.Controls.Add(Look.L(Lang.T("Private things always stay on your PC (local AI only) - this cannot be changed.", "Privates bleibt immer auf deinem PC (nur lokale KI) - das lässt sich nicht ändern."), 0, 668, 780, 22, 9f, false, Look.Muted));
            int y = 698;
            var brainCombos = new List<ComboBox>();
            // Per-brain key lookup. "auto" and "lokal" count as available without any key.
            var store = BrainRouter.KeyStore(_cfg);
            // From how the code uses each task: index 0 is the id, 1 and 2 are the English and
            // German labels, 3 is the default brain, and "1" at index 4 locks the task to local
            // AI.
            foreach (var task in BrainLibrary.Tasks)
            {
                scroll.Controls.Add(Look.L(Lang.T(task[1], task[2]), 0, y + 4, 385, 22, 9.5f, false, Color.White));
                if (task[4] == "1")
                {
                    scroll.Controls.Add(Look.L("🔒 " + Lang.T("Local AI only", "Nur lokale KI"), 392, y + 4, 330, 22, 9.5f, true, Look.Mint));
                    // The null placeholder keeps brainCombos aligned with BrainLibrary.Tasks, so
                    // Save and Default can use the same index for both.
                    brainCombos.Add(null);
                    y += 34;
                    continue;
                }
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.SetBounds(392, y, 330, 28);
                foreach (string br in BrainLibrary.Brains)
                {
                    bool has = br == "auto" || br == "lokal" ||
                               (store.TryGetValue(br, out var kv) && kv != null && kv.ToString().Trim().Length > 0);
                    // Items follow the order of BrainLibrary.Brains, so SelectedIndex maps
                    // directly to a brain. A missing key only adds a suffix; that brain can still
                    // be selected.
                    cb.Items.Add(BrainLibrary.BrainName(br) + (has ? "" : Lang.T("  (no key - next one is used)", "  (kein Schlüssel - nimmt das nächste)")));
                }
                // A stored brain that is not in Brains gives -1, which is clamped to index 0.
                cb.SelectedIndex = Math.Max(0, Array.IndexOf(BrainLibrary.Brains, BrainLibrary.Get(_cfg, task[0])));
                scroll.Controls.Add(cb);
                brainCombos.Add(cb);
                y += 34;
            }
            var bInfo = Look.L(Lang.T("If a brain is missing (no key), Spirit takes the next one: Groq, then the main brain. Under each answer you see which brain answered.",
                "Fehlt ein Gehirn (kein Schlüssel), nimmt Spirit das nächste: Groq, dann das Haupt-Gehirn. Unter jeder Antwort steht, welches Gehirn geantwortet hat."), 0, y + 48, 780, 40, 9f, false, Look.Muted);
            var btnBS = Look.B(Lang.T("Save library", "Bibliothek speichern"), 0, y + 6, 210, Color.FromArgb(16, 185, 129));
            btnBS.Click += delegate
            {
                var m = new Dictionary<string, object>();
                // Only unlocked rows with a selection are written, so locked tasks are absent from
                // the map. The whole map replaces the previous "gehirn_bibliothek" value.
                for (int bi = 0; bi < BrainLibrary.Tasks.Length; bi++)
                    if (brainCombos[bi] != null && brainCombos[bi].SelectedIndex >= 0)
                        m[BrainLibrary.Tasks[bi][0]] = BrainLibrary.Brains[brainCombos[bi].SelectedIndex];
                _cfg["gehirn_bibliothek"] = m;
                CoreGuard.SaveConfig(_vaultDir, _cfg);
                BrainLibrary.Summary(_cfg);
                LogLine(Lang.T("Brain library saved.", "Gehirn-Bibliothek gespeichert."));
                bInfo.Text = "✓ " + Lang.T("Saved.", "Gespeichert.");
            };
            var btnBD = Look.B(Lang.T("Default", "Standard"), 220, y + 6, 140, Color.FromArgb(51, 65, 85));
            btnBD.Click += delegate
            {
                // Only moves the dropdowns to each task's default, falling back to index 0 if that
                // default is not found. Nothing is saved until "Save library" is clicked.
                for (int bi = 0; bi < BrainLibrary.Tasks.Length; bi++)
                    if (brainCombos[bi] != null) brainCombos[bi].SelectedIndex = Math.Max(0, Array.IndexOf(BrainLibrary.Brains, BrainLibrary.Tasks[bi][3]));
                bInfo.Text = Lang.T("Default restored - click 'Save library'.", "Standard wiederhergestellt - bitte 'Bibliothek speichern' klicken.");
            };
            scroll.Controls.Add(btnBS); scroll.Controls.Add(btnBD); scroll.Controls.Add(bInfo);
            // Copies every control added since app into devList, covering the voice extras and the
            // whole brain library.
            for (int add = app; add < scroll.Controls.Count; add++)
                devList.Add(scroll.Controls[add]);

            // ---------------- Benachrichtigungen ----------------
            int ny = y + 100;
            scroll.Controls.Add(Look.L(SpiritDev.On ? Lang.T("🔔 Notifications on your phone (Telegram)", "🔔 Benachrichtigungen aufs Handy (Telegram)") : Lang.T("🔔 Notifications", "🔔 Benachrichtigungen"),
                0, ny, 760, 26, 11f, true, Color.White));
            scroll.Controls.Add(Look.L(Lang.T("Routine things only go to the Spirit log. The safety check (gatekeeper) always stays active.",
                "Routine landet nur im Spirit-Protokoll. Die Sicherheitsprüfung (Türsteher) bleibt immer aktiv."), 0, ny + 28, 780, 22, 9f, false, Look.Muted));
            var nb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            nb.SetBounds(0, ny + 56, 400, 28);
            // Outside developer mode only two levels are offered, so an id outside this array
            // cannot be chosen here.
            string[] nIds = SpiritDev.On ? NotifyLevel.Ids : new string[] { "wichtig", "aus" }; // "alles (Fehlersuche)" nur im Entwickler-Modus
            foreach (string nid in nIds)
                nb.Items.Add(nid == "wichtig" ? Lang.T("Only important (recommended)", "Nur Wichtiges (empfohlen)") :
                             nid == "alles" ? Lang.T("Everything (for troubleshooting)", "Alles (zur Fehlersuche)") :
                             Lang.T("Off (log only)", "Aus (nur Protokoll)"));
            // A current level not in nIds gives -1, which is clamped to the first entry.
            nb.SelectedIndex = Math.Max(0, Array.IndexOf(nIds, NotifyLevel.Get()));
            var nInfo = Look.L("", 0, ny + 124, 780, 22, 9f, false, Look.Mint);
            var btnNS = Look.B(Lang.T("Save", "Speichern"), 410, ny + 56, 150, Color.FromArgb(16, 185, 129));
            // Math.Max guards against -1. The log shows the visible dropdown text, not the id.
            btnNS.Click += delegate { NotifyLevel.Set(nIds[Math.Max(0, nb.SelectedIndex)]); nInfo.Text = "✓ " + Lang.T("Saved.", "Gespeichert."); LogLine(Lang.T("Notifications: ", "Benachrichtigungen: ") + nb.Text); };
            scroll.Controls.Add(nb); scroll.Controls.Add(btnNS);

            // ---------------- Colab-Training ----------------
            var btnC = Look.B(Lang.T("🚀 Start Colab training", "🚀 Colab-Training starten"), 0, ny + 92, 260, Color.FromArgb(2, 132, 199));
            btnC.Click += delegate
            {
                // Runs synchronously on the UI thread; its returned text goes to the shared nInfo
                // label and to the log.
                nInfo.Text = ColabStart.Run();
                LogLine(nInfo.Text);
            };
            // nInfo is shared by the notification Save button and the Colab button, so whichever
            // ran last sets its text.
            scroll.Controls.Add(DevOnly(devList, btnC)); scroll.Controls.Add(nInfo);
            var btnSmart = Look.B(Lang.T("🧠 Make Spirit smart", "🧠 Spirit klug machen"), 270, ny + 92, 230, Color.FromArgb(2, 132, 199));
            btnSmart.Click += delegate { ShowPage(PG_IMPORTS); };
            scroll.Controls.Add(btnSmart);
            var btnDrafts = Look.B(Lang.T("✓ Profile suggestions", "✓ Profil-Vorschläge"), 508, ny + 92, 215, Color.FromArgb(124, 58, 237));
            btnDrafts.Click += delegate
            {
                SpiritBrainImportUi.OpenProfileReviewDialog(this, _vaultDir, _cfg, delegate (string m) { LogLine(m); });
            };
            scroll.Controls.Add(btnDrafts);

            // ---------------- Protokoll ----------------
            ny += 60;
            // An auto-scroll panel takes its scroll range from its children's bounds, so this
            // one-space label sets how far the page can scroll down.
            scroll.Controls.Add(Look.L(" ", 0, ny + 92, 10, 20, 9f, false, Look.Muted));

            // Called only after every control has been added, so it sees the complete devList.
            CompactDevGaps(scroll, devList);
            set.Controls.Add(scroll);
            Title(set, Lang.T("Settings", "Einstellungen"));
        }

        // ==========================================================
        // ===================== CONNECTIONS ========================
        // ==========================================================
        private void BuildConnections(Panel pg)
        {
            // Page heading; the back button and the license label sit beside it on the same top
            // row.
            pg.Controls.Add(Look.L(Lang.T("Your connections", "Deine Verbindungen"), 122, 0, 330, 42, 15f, true, Color.White));
            ZurueckKnopf(pg);
            // Starts empty; it is kept in a field so its text can be set outside this method.
            _licLabel = Look.L("", 336, 12, 236, 24, 9f, false, Look.Muted);
            pg.Controls.Add(_licLabel);
            var refreshBtn = Look.B(Lang.T("Refresh", "Aktualisieren"), 580, 4, 130, Color.FromArgb(51, 65, 85));
            refreshBtn.Click += delegate { RefreshConnections(); };
            pg.Controls.Add(refreshBtn);

            // Gruppen-Tabs: KI-Gehirne / Generatoren / Handy & Chat / Speicher / Importe
            _connTabs = new Panel();
            _connTabs.SetBounds(0, 48, 724, 44);
            _connTabs.BackColor = Look.Bg;
            string[] grp = {
                Lang.T("🧠 AI brains", "🧠 KI-Gehirne"),
                Lang.T("🎨 Generators", "🎨 Generatoren"),
                Lang.T("📱 Phone & chat", "📱 Handy & Chat"),
                Lang.T("💾 Storage", "💾 Speicher"),
                Lang.T("📥 Imports", "📥 Importe") };
            for (int gi = 0; gi < grp.Length; gi++)
            {
                // Each click handler captures its own copy of gi. Capturing the loop variable
                // itself would give every tab its final value.
                int gix = gi;
                // In developer mode tab gi sits at gi × 145. Otherwise tab 2 takes the second slot
                // (x 145) and all others use slot 0, where only tab 0 is visible.
                var gt = Look.B(grp[gi], (SpiritDev.On ? gi : (gi == 2 ? 1 : 0)) * 145, 4, 140, Color.FromArgb(30, 41, 59));
                gt.Visible = SpiritDev.On || gi == 0 || gi == 2; // Nicht-Entwickler: nur KI-Gehirne + Handy & Chat
                // Sets the active group, then rebuilds the list through RefreshConnections.
                gt.Click += delegate { _connGroup = gix; RefreshConnections(); };
                _connTabs.Controls.Add(gt);
            }
            pg.Controls.Add(_connTabs);

            _connList = new Panel();
            _connList.SetBounds(0, 96, 724, 470); // bis knapp ueber die Leiste - sonst liegt die Neustart-Knopf-Leiste darueber
            _connList.AutoScroll = true;
            _connList.BackColor = Look.Bg;
            pg.Controls.Add(_connList);
        }

        private void AddConnSection(string title)
        {
            // Sections of a developer-only group are skipped entirely outside developer mode, and
            // _connY does not advance.
            if (_connDevOnly && !SpiritDev.On) return;
            // _connY is a position within the scrolled content. Adding AutoScrollPosition.Y, which
            // is zero or negative, converts it to the panel's current display position, so rows
            // land correctly even while the list is scrolled.
            var h = Look.L(title.ToUpperInvariant(), 2, _connY + 6 + _connList.AutoScrollPosition.Y, 600, 22, 9f, true, Look.Cyan);
            _connList.Controls.Add(h);
            // A heading takes 30 pixels of vertical space.
            _connY += 30;
        }

        // eine Verbindungs-Zeile: 60 hoch
        private Panel AddConnRow(int state, string name, string detail, string btnText, EventHandler onClick)
        {
            // Outside developer mode a developer-only row returns a disposed panel that is never
            // added. _connY is unchanged, and callers still get a non-null Panel.
            if (_connDevOnly && !SpiritDev.On)
            {
                var hidden = new Panel();
                hidden.Dispose();
                return hidden;
            }

            var row = new Panel();
            // Uses the same scroll offset conversion as the section headings.
            row.SetBounds(0, _connY + _connList.AutoScrollPosition.Y, 704, 60);
            row.BackColor = Look.Panel;

            var dot = Look.L("●", 12, 12, 30, 34, 18f, false,
                state == 2 ? Look.Mint : state == 1 ? Color.FromArgb(251, 191, 36) : Color.FromArgb(100, 116, 139));
            var lName = Look.L(name, 46, 6, 486, 24, 11f, true, Color.White);
            var lDetail = Look.L(detail, 46, 31, 486, 22, 9f, false, Look.Muted);

            row.Controls.Add(dot); row.Controls.Add(lName); row.Controls.Add(lDetail);
            // With a null btnText no button is created and onClick is never attached.
            if (btnText != null)
            {
                var b = Look.B(btnText, 540, 13, 150, Color.FromArgb(2, 132, 199));
                b.Click += onClick;
                row.Controls.Add(b);
            }
            _connList.Controls.Add(row);
            // Each row is 60 pixels high plus a 6-pixel gap.
            _connY += 66;
            return row;
        }

        // kompaktes Dropdown fuer eine Zeile
        private static ComboBox ConnCombo(int x, int w)
        {
            // A static helper that adds nothing to _connList; the caller places the dropdown in a
            // row itself.
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cb.FlatStyle = FlatStyle.Flat;
            cb.BackColor = Color.FromArgb(20, 32, 62); cb.ForeColor = Color.White;
            cb.Font = new Font("Segoe UI", 9.5f);
            // The fixed y of 17 with a height of 28 places the box between 17 and 45 inside a
            // 60-pixel row.
            cb.SetBounds(x, 17, w, 28);
            // Up to 14 items are shown before the dropdown scrolls.
            cb.MaxDropDownItems = 14;
            return cb;
        }

    }

}
