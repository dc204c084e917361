// System-Tray-Cockpit: Verbindungen, Status, Einstellungen.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        // ---------- Bilder & Stimme ----------
        private void ConnGenerators()
        {
            AddConnSection(Lang.T("Images & videos", "Bilder & Videos"));
            // A key counts as present when its text is non-empty, so any stored value shows the
            // row as connected. The number passed to AddConnRow is a state: 2 when connected, 0
            // when not set up.
            bool google = Creator.GoogleKey(_cfg).Length > 0;
            bool oai = Creator.OpenAiKey(_cfg).Length > 0;
            // Google and OpenAI pass no test function to KeyDialog, so their keys are saved
            // without being checked. Pixabay and ElevenLabs pass one.
            AddConnRow(google ? 2 : 0, Lang.T("Google (Imagen images, Veo videos)", "Google (Imagen-Bilder, Veo-Videos)"),
                google ? Lang.T("Connected - create images and videos in 'Create' and in the app.", "Verbunden - Bilder und Videos unter 'Erstellen' und in der App.") : Lang.T("Free Google AI Studio key - images and short videos.", "Kostenloser Google-AI-Studio-Schlüssel - Bilder und kurze Videos."),
                google ? Lang.T("Change", "Ändern") : Lang.T("Set up", "Einrichten"), (s, e) => { KeyDialog("Google AI Studio", "https://aistudio.google.com/apikey", "create_google_key", null); });
            AddConnRow(oai ? 2 : 0, Lang.T("OpenAI (images)", "OpenAI (Bilder)"),
                oai ? Lang.T("Connected.", "Verbunden.") : Lang.T("Images with OpenAI - paid per image with your own key.", "Bilder mit OpenAI - bezahlt pro Bild über deinen eigenen Schlüssel."),
                oai ? Lang.T("Change", "Ändern") : Lang.T("Set up", "Einrichten"), (s, e) => { KeyDialog("OpenAI", "https://platform.openai.com/api-keys", "create_openai_key", null); });
            // Pixabay's key is read through Services.Get under the same config name that KeyDialog
            // writes to. The Google and OpenAI keys are read through Creator helpers instead.
            bool pix = Services.Get(_cfg, "svc_pixabay_key").Length > 0;
            AddConnRow(pix ? 2 : 0, Lang.T("Pixabay (free photos & videos)", "Pixabay (kostenlose Fotos & Videos)"),
                pix ? Lang.T("Connected - Spirit finds free photos/videos and saves them in your gallery.", "Verbunden - Spirit findet freie Fotos/Videos und legt sie in deine Galerie.") : Lang.T("Millions of free photos and videos - free key.", "Millionen kostenlose Fotos und Videos - kostenloser Schlüssel."),
                pix ? Lang.T("Change", "Ändern") : Lang.T("Set up", "Einrichten"), (s, e) => { KeyDialog("Pixabay", "https://pixabay.com/api/docs/#api_search_images", "svc_pixabay_key", Services.TestPixabay); });

            AddConnSection(Lang.T("Voices", "Stimmen"));
            bool ek = Services.Get(_cfg, "svc_elevenlabs_key").Length > 0;
            bool ea = Services.ElevenActive(_cfg);
            // This row has three states. With no key it shows 0 and "Set up". With a key that is
            // switched off it shows 1 and "Switch on". With a key that is active it shows 2 and
            // "Switch off".
            AddConnRow(ek ? (ea ? 2 : 1) : 0, Lang.T("ElevenLabs (natural voices)", "ElevenLabs (natürliche Stimmen)"),
                ek ? (ea ? Lang.T("On - Spirit reads aloud with ElevenLabs (PC, app, live conversation).", "An - Spirit liest mit ElevenLabs vor (PC, App, Live-Gespräch).") : Lang.T("Connected, but switched off - Windows voice is used.", "Verbunden, aber ausgeschaltet - es wird die Windows-Stimme benutzt.")) : Lang.T("Much more natural voices for reading aloud and live conversation.", "Viel natürlichere Stimmen für Vorlesen und Live-Gespräch."),
                ek ? (ea ? Lang.T("Switch off", "Ausschalten") : Lang.T("Switch on", "Einschalten")) : Lang.T("Set up", "Einrichten"), (s, e) =>
                {
                    // The key is checked again when the button is clicked, not taken from the
                    // earlier ek. If the key has been removed since the row was built, the button
                    // opens the key dialog and does not toggle anything.
                    if (Services.Get(_cfg, "svc_elevenlabs_key").Length == 0) { KeyDialog("ElevenLabs", "https://elevenlabs.io/app/settings/api-keys", "svc_elevenlabs_key", Services.TestEleven); return; }
                    // The on/off flag is flipped from the current ElevenActive result and then
                    // saved. The key itself is left alone, so switching off falls back to the
                    // Windows voice without losing the key.
                    _cfg["svc_elevenlabs_on"] = Services.ElevenActive(_cfg) ? "0" : "1";
                    CoreGuard.SaveConfig(_vaultDir, _cfg);
                    // The rows are rebuilt so the button label and status match the flag that was
                    // just saved.
                    RefreshConnections();
                    // A sample sentence is spoken only after switching on, so the user hears the
                    // new voice right away.
                    if (Services.ElevenActive(_cfg)) Voice.Speak(Lang.T("Hello, this is my new voice.", "Hallo, das ist meine neue Stimme."), _cfg);
                });
        }

        // ---------- Datenimport ----------
        private void ConnImports()
        {
            AddConnSection(Lang.T("Import into your vault", "In deine Unterlagen holen"));
            // Import rows pass state 0 and only start a picker or import. They show no status of
            // their own.
            AddConnRow(0, Lang.T("Files, notes, WhatsApp chats, exports (ZIP/JSON)", "Dateien, Notizen, WhatsApp-Chats, Exporte (ZIP/JSON)"),
                Lang.T("Choose files or ZIPs - everything lands locally in 01_Importierte_Lebensdaten.", "Dateien oder ZIPs wählen - alles landet lokal in 01_Importierte_Lebensdaten."),
                Lang.T("Import files", "Dateien importieren"), (s, e) => { ImportFilesIntoVault(); });
            AddConnRow(0, "Google Takeout", Lang.T("Keep, calendar, contacts, YouTube, Chrome ... - choose the ZIP files.", "Keep, Kalender, Kontakte, YouTube, Chrome ... - ZIP-Dateien wählen."),
                Lang.T("Choose ZIPs", "ZIPs wählen"), (s, e) => { ImportTakeout(false); });

            AddConnSection(Lang.T("Request your export (1 click, arrives by e-mail)", "Export anfordern (1 Klick, kommt per E-Mail)"));
            // Each "Request" row hands the export page to the shell with Process.Start, so it
            // opens in the default browser. These calls are not wrapped in try/catch, unlike the
            // "Get key" button in KeyDialog.
            AddConnRow(0, "Google Takeout", "takeout.google.com", Lang.T("Request", "Anfordern"), (s, e) => { Process.Start("https://takeout.google.com/"); });
            AddConnRow(0, "ChatGPT", Lang.T("Settings > Data controls > Export data", "Einstellungen > Datenkontrollen > Daten exportieren"), Lang.T("Request", "Anfordern"), (s, e) => { Process.Start("https://chatgpt.com/#settings/DataControls"); });
            AddConnRow(0, "Claude", Lang.T("Settings > Privacy > Export data", "Einstellungen > Datenschutz > Daten exportieren"), Lang.T("Request", "Anfordern"), (s, e) => { Process.Start("https://claude.ai/settings/data-privacy-controls"); });
            AddConnRow(0, "Instagram & Facebook", Lang.T("Accounts Center > Download your information", "Kontenübersicht > Deine Informationen herunterladen"), Lang.T("Request", "Anfordern"), (s, e) => { Process.Start("https://accountscenter.facebook.com/info_and_permissions/dyi/"); });
            // WhatsApp offers no export page to open, so this button only shows the step-by-step
            // instructions.
            AddConnRow(0, "WhatsApp", Lang.T("In the chat: ⋮ > More > Export chat > without media", "Im Chat: ⋮ > Mehr > Chat exportieren > ohne Medien"), Lang.T("How?", "Wie?"), (s, e) => { MessageBox.Show(this, Lang.T("1. Open the chat on your phone.\n2. ⋮ > More > Export chat > Without media.\n3. Send the .txt to yourself (e-mail, Drive).\n4. Here: 'Import files'.", "1. Chat auf dem Handy öffnen.\n2. ⋮ > Mehr > Chat exportieren > Ohne Medien.\n3. Die .txt an dich selbst schicken (E-Mail, Drive).\n4. Hier: 'Dateien importieren'."), "AI Spirit"); });
        }

        // ---------- Anbieter-Schluessel ----------
        private void KeyDialog(string title, string url, string cfgKey, Func<string, string> test)
        {
            // Builds a modal dialog for one provider key. cfgKey names the config entry that is
            // read, saved and removed. test, when given, returns null for a working key or an
            // error text.
            var f = new Form()
            {
                Text = "AI Spirit - " + title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new System.Drawing.Size(520, 210),
                BackColor = Look.Bg,
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 10f)
            };
            var info = new Label { Bounds = new System.Drawing.Rectangle(16, 14, 490, 40), Text = Lang.T("1. Get your key (the website opens)  2. Paste it here  3. Save", "1. Schlüssel holen (die Webseite öffnet sich)  2. Hier einfügen  3. Speichern") };
            var get = Look.B(Lang.T("Get key", "Schlüssel holen"), 16, 58, 180, System.Drawing.Color.FromArgb(124, 58, 237));
            // A failure to start the browser is swallowed, so the user can still paste a key they
            // already have.
            get.Click += (s, e) => { try { Process.Start(url); } catch { } };
            // The box is prefilled with the stored key and masked, so "Test & save" without
            // changes re-tests the current key.
            var tb = new TextBox() { Bounds = new System.Drawing.Rectangle(16, 104, 488, 28), UseSystemPasswordChar = true, Text = Services.Get(_cfg, cfgKey) };
            var st = new Label { Bounds = new System.Drawing.Rectangle(16, 136, 488, 24), ForeColor = Look.Muted };
            var save = Look.B(Lang.T("Test & save", "Testen & speichern"), 16, 164, 200, System.Drawing.Color.FromArgb(16, 185, 129));
            save.Click += (s, e) =>
            {
                string key = tb.Text.Trim();
                // A key that is empty after trimming is refused with a hint, and nothing is
                // written.
                if (key.Length == 0) { st.Text = Lang.T("Please paste the key.", "Bitte den Schlüssel einfügen."); return; }
                string err = null;
                // The label is repainted before the test runs. The test runs synchronously on the
                // UI thread, so without this the "Testing" text would not appear until it
                // finished.
                if (test != null) { st.Text = Lang.T("Testing ...", "Teste ..."); st.Refresh(); err = test(key); }
                // A non-null error keeps the dialog open in red with the reason, so the stored key
                // is never replaced by one that failed its test.
                if (err != null) { st.ForeColor = System.Drawing.Color.FromArgb(251, 113, 133); st.Text = Lang.T("Did not work: ", "Hat nicht geklappt: ") + err; return; }
                _cfg[cfgKey] = key;
                CoreGuard.SaveConfig(_vaultDir, _cfg);
                LogLine(title + Lang.T(" connected.", " verbunden."));
                // The dialog is closed before the connection rows are rebuilt, so the new key
                // shows once the owner form is active again.
                f.Close();
                RefreshConnections();
            };
            var remove = Look.B(Lang.T("Remove", "Entfernen"), 384, 164, 120, System.Drawing.Color.FromArgb(51, 65, 85));
            // Remove deletes the config entry outright instead of saving an empty string. The
            // presence checks then report the provider as not set up.
            remove.Click += (s, e) => { _cfg.Remove(cfgKey); CoreGuard.SaveConfig(_vaultDir, _cfg); f.Close(); RefreshConnections(); };
            f.Controls.AddRange(new Control[] { info, get, tb, st, save, remove });
            f.ShowDialog(this);
        }

        private void PickLocalModel()
        {
            // The picker is disposed after use. Cancelling only rebuilds the rows and returns. OK
            // stores the server and model, switches the brain to local only if the user asked, and
            // saves.
            using (var dlg = new LocalModelPicker(_cfg))
                if (dlg.ShowDialog(this) != DialogResult.OK) { RefreshConnections(); return; } else { _cfg["lokal_server"] = dlg.Server; _cfg["lokal_modell"] = dlg.Model; if (dlg.UseAsBrain) _cfg["gehirn"] = "lokal"; CoreGuard.SaveConfig(_vaultDir, _cfg); }
            // Runs only on OK, so the brain label, connection rows, log and chat all show the new
            // BrainRouter description.
            UpdateBrainLabel();
            RefreshConnections();
            LogLine(Lang.T("Local model set: ", "Lokales Modell gesetzt: ") + BrainRouter.Describe(_cfg));
            ChatAppend("Spirit", Lang.T("Settings applied - I'm now answering with: ", "Einstellungen übernommen - ich antworte jetzt mit: ") + BrainRouter.Describe(_cfg) + ".");
        }

        private void StartOpenRouterLogin()
        {
            LogLine(Lang.T("OpenRouter sign-in started in the browser ...", "OpenRouter-Anmeldung im Browser gestartet ..."));
            // The browser sign-in blocks until it completes, so it runs on a pool thread to keep
            // the tray window responsive.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string err;
                string key = OpenRouterLogin.Run(out err);
                // All form and config updates are marshalled back with BeginInvoke, because
                // WinForms controls may only be touched on the UI thread.
                this.BeginInvoke((System.Action)(() =>
                {
                    // A null key means the sign-in did not finish. err carries the reason into
                    // both the log and a message box, and nothing is saved.
                    if (key == null)
                    {
                        LogLine(Lang.T("OpenRouter sign-in not completed: ", "OpenRouter-Anmeldung nicht abgeschlossen: ") + err);
                        MessageBox.Show(this, Lang.T("Sign-in not completed: ", "Anmeldung nicht abgeschlossen: ") + err, "AI Spirit");
                        return;
                    }
                    var c = BrainRouter.Cloud(_cfg);
                    // The key and API base are written into the cloud section that
                    // BrainRouter.Cloud returns. The provider is set to openrouter.
                    c["anbieter"] = "openrouter"; c["api_key"] = key; c["api_basis"] = "https://openrouter.ai/api/v1";
                    // A model name is kept only if it contains "/", the vendor/model form used
                    // here. A missing, null or plain name is replaced by the built-in default.
                    if (!c.ContainsKey("modell") || c["modell"] == null || !c["modell"].ToString().Contains("/"))
                        c["modell"] = "anthropic/claude-sonnet-5.5";
                    // The brain switches to cloud unless Claude Desktop is the current mode. In
                    // that case the OpenRouter key is stored but the Claude Desktop mode is kept.
                    if (BrainRouter.Mode(_cfg) != "claude_desktop") _cfg["gehirn"] = "cloud";
                    CoreGuard.SaveConfig(_vaultDir, _cfg);
                    LogLine(Lang.T("OpenRouter connected.", "OpenRouter verbunden."));
                    UpdateBrainLabel();
                    RefreshConnections();
                    ChatAppend("Spirit", Lang.T("OpenRouter is connected - I'm now answering with: ", "OpenRouter ist verbunden - ich antworte jetzt mit: ") + BrainRouter.Describe(_cfg) + ".");
                }));
            });
        }

        private void UpdateBrainLabel()
        {
            // RefreshStatus runs after the label changes, so the brain chip in the status strip
            // always matches the label text.
            _brainLabel.Text = Lang.T("Brain:\r\n", "Gehirn:\r\n") + BrainRouter.Describe(_cfg);
            RefreshStatus();
        }

        private void ToggleTelegram()
        {
            // A running channel is stopped, and the method returns without reading the token box.
            if (_tg.IsRunning)
            {
                _tg.Stop(); _btnTg.Text = Lang.T("Start Telegram", "Telegram starten"); LogLine(Lang.T("Telegram channel stopped.", "Telegram-Kanal gestoppt.")); return;
            }
            // Only text containing ":" counts as a bot token, and it is trimmed. Anything else
            // becomes empty and leads to the hint below.
            string tok = _txtTgToken.Text.Contains(":") ? _txtTgToken.Text.Trim() : "";
            if (tok.Length > 0) { _tg.Start(tok, ""); _btnTg.Text = Lang.T("Stop Telegram", "Telegram stoppen"); return; }
            MessageBox.Show(this, Lang.T("Please add your own @BotFather token first (Connections > Telegram > Setup).", "Bitte zuerst deinen eigenen @BotFather-Token eintragen (Verbindungen > Telegram > Einrichten)."), "AI Spirit");
        }

        private void OpenWizard(int page)
        {
            // Page 0 with developer mode off goes to the first-time setup instead of the wizard.
            // The brain label is refreshed afterwards either way.
            if (page == 0 && !SpiritDev.On) { ErsteEinrichtung(); UpdateBrainLabel(); return; }
            // Cancelling the wizard leaves everything as it was, with no UI refresh and no
            // Telegram restart.
            using (var dlg = new SetupWizard(_vaultDir, _cfg, false, page))
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

            UpdateBrainLabel();
            // The token is read back from config after the wizard, because the wizard may have
            // changed it. A missing or null entry becomes empty.
            string tok = _cfg.ContainsKey("tg_bot_token") && _cfg["tg_bot_token"] != null ? _cfg["tg_bot_token"].ToString() : "";
            _txtTgToken.Text = tok;
            // A running channel is stopped so it does not keep using the old token. It is
            // restarted below only in developer mode and only when the token contains ":".
            if (_tg.IsRunning) { _tg.Stop(); _btnTg.Text = Lang.T("Start Telegram", "Telegram starten"); }
            if (SpiritDev.On && tok.Contains(":")) { _tg.Start(tok, ""); _btnTg.Text = Lang.T("Stop Telegram", "Telegram stoppen"); }
            LogLine(Lang.T("Settings saved. Brain: ", "Einstellungen gespeichert. Gehirn: ") + BrainRouter.Describe(_cfg));
            ChatAppend("Spirit", Lang.T("Settings applied - I'm now answering with: ", "Einstellungen übernommen - ich antworte jetzt mit: ") + BrainRouter.Describe(_cfg) + ".");
            RefreshConnections();   // zeigt das neue Modell direkt auf der Seite
        }

        // ===== Statusleiste + Online-Schalter (immer sichtbar, ganz oben) =====
        private void BuildStatusStrip()
        {
            // The strip is docked to the top. It holds the chip flow on the left and a fixed
            // 500-pixel panel on the right with the online button.
            var strip = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = System.Drawing.Color.FromArgb(10, 17, 34) };
            strip.Paint += (s, e) =>
            {
                // Draws a one-pixel separator along the strip's bottom row, at Height - 1, on
                // every repaint.
                using (var p = new System.Drawing.Pen(System.Drawing.Color.FromArgb(30, 41, 59), 1f))
                    e.Graphics.DrawLine(p, 0, strip.Height - 1, strip.Width, strip.Height - 1);
            };
            var right = new Panel { Dock = DockStyle.Right, Width = 500, BackColor = strip.BackColor };
            // The status label, approvals button and amp3 are created hidden with tiny sizes.
            // Other code can still reference them without null checks.
            _ampelLabel = Look.L("", 0, 0, 1, 1, 8f, false, Look.Muted); _ampelLabel.Visible = false; right.Controls.Add(_ampelLabel);
            _btnApprovals = Look.B("", 0, 0, 1, System.Drawing.Color.Black); _btnApprovals.Visible = false;
            var amp3 = Look.B("", 0, 0, 1, System.Drawing.Color.Black); amp3.Visible = false;
            var btnOnline = Look.B("", 300, 7, 192, System.Drawing.Color.FromArgb(5, 150, 105)); btnOnline.Height = 32; btnOnline.Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
            new ToolTip().SetToolTip(btnOnline, Lang.T("Online: Spirit may read, write and act on your PC. Offline: Spirit does nothing on your PC.", "Online: Spirit darf an deinem PC lesen, schreiben und ausführen. Offline: Spirit macht nichts an deinem PC."));
            btnOnline.Click += (s, e) => ToggleOnline();
            right.Controls.Add(btnOnline);
            // Index 1 is the online button. RefreshStatus relies on this position when it writes
            // the button's text and color.
            _ampelBtns = new Button[] { amp3, btnOnline };
            _statusFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = strip.BackColor, WrapContents = false, Padding = new Padding(10, 13, 0, 0) };
            // The fill panel is added before the right panel. WinForms docks the controls added
            // later first, so the right panel takes its 500 pixels and the flow fills the rest.
            strip.Controls.Add(_statusFlow);
            strip.Controls.Add(right);
            this.Controls.Add(strip);
        }

        private void AddChip(string text, bool on, int page)
        {
            // A chip is a bold label with a bullet. It is mint when on and slate gray when off,
            // and clicking it opens the given page.
            var c = new Label
            {
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold),
                Text = "● " + text,
                ForeColor = on ? Look.Mint : System.Drawing.Color.FromArgb(100, 116, 139),
                Margin = new Padding(0, 0, 18, 0),
                Cursor = Cursors.Hand
            };
            c.Click += (s, e) => ShowPage(page);
            _statusFlow.Controls.Add(c);
        }

        // Verbindungsübersicht für das Handy-Fenster.
        private System.Collections.Generic.List<object> PhoneConnSummary()
        {
            var rows = new System.Collections.Generic.List<object>();
            // Each row is a dictionary with keys n (name), s (state 2/1/0) and i (info text). This
            // suits the phone window's serialized summary.
            Action<string, int, string> add = (n, st, i) => rows.Add(new System.Collections.Generic.Dictionary<string, object> { { "n", n }, { "s", st }, { "i", i } });
            // The brain counts as working in every non-cloud mode. In cloud mode it needs a key:
            // cloud with an empty key gives state 1, and local gives 2.
            try { string gm = BrainRouter.Mode(_cfg); bool gOk = gm != "cloud" || BrainRouter.Key(_cfg).Length > 0; add(Lang.T("Brain", "Gehirn"), gOk ? 2 : 1, BrainRouter.Describe(_cfg)); } catch { }
            // Each probe sits in its own try/catch, so one failing check drops only its own row.
            // The Telegram row appears only in developer mode.
            if (SpiritDev.On) { try { bool tOk = _tg != null && _tg.IsRunning; add("Telegram", tOk ? 2 : 0, tOk ? Lang.T("running", "läuft") : Lang.T("not connected", "nicht verbunden")); } catch { } }
            // WhatsApp states: 2 when open on the PC, 1 when installed but closed, 0 when not
            // installed. Installed() is checked only when the app is not running.
            try { bool wOpen = WhatsApp.Running(); bool wIn = wOpen || WhatsApp.Installed(); add("WhatsApp", wOpen ? 2 : (wIn ? 1 : 0), wOpen ? Lang.T("open on the PC", "am PC offen") : (wIn ? Lang.T("installed, not open", "installiert, nicht offen") : Lang.T("not installed", "nicht installiert"))); } catch { }
            try { bool cd = BrainRouter.ClaudeDesktopConnected(); add("Claude Desktop", cd ? 2 : 0, cd ? Lang.T("Spirit tools connected", "Spirit-Werkzeuge verbunden") : Lang.T("not connected", "nicht verbunden")); } catch { }
            try { bool onl = MobileServer.RelayOnline; add(Lang.T("Spirit Connection", "Spirit-Verbindung"), onl ? 2 : 1, onl ? Lang.T("connected", "verbunden") : MobileServer.RelayState); } catch { }
            // Cloud states: "local" gives 0 and "off". Any other provider gives 2 when the
            // task-board root exists on disk, otherwise 1.
            try { string cp = CloudSync.Current(_cfg); string root = TaskBoard.Root(_cfg); bool cOk = cp != "local" && root.Length > 0 && Directory.Exists(root); add("Cloud", cp == "local" ? 0 : (cOk ? 2 : 1), cp == "local" ? Lang.T("off", "aus") : CloudSync.Name(cp)); } catch { }
            return rows;
        }

        // Status auswerten und auf die Statusleiste und den Online-Schalter anwenden.
        private void RefreshStatus()
        {
            // Before BuildStatusStrip has run, _statusFlow is null and the method does nothing, so
            // early calls from UpdateBrainLabel are harmless.
            if (_statusFlow == null) return;

            // Gehirn + Handy in der Statusleiste.
            try
            {
                // The chip row is cleared and rebuilt on every call, with layout suspended so the
                // chips are arranged once at the end.
                _statusFlow.SuspendLayout(); _statusFlow.Controls.Clear();
                string mode = BrainRouter.Mode(_cfg);
                bool brainOk = mode != "cloud" || BrainRouter.Key(_cfg).Length > 0;
                string brainName = mode == "cloud" ? BrainRouter.ProviderName(BrainRouter.Provider(_cfg)) : (mode == "claude_desktop" ? "Claude" : Lang.T("Local AI", "Lokale KI"));
                // Anything from " (" onward is cut from the provider name. For example, "Name
                // (details)" becomes "Name". p > 0 keeps a name that starts with " (" whole.
                int p = brainName.IndexOf(" (");
                if (p > 0) brainName = brainName.Substring(0, p);
                AddChip(Lang.T("Brain: ", "Gehirn: ") + brainName, brainOk, 7);
                int devN = MobileServer.DeviceList(_cfg).Count;
                // The phone chip needs the server running, at least one registered device and a
                // live phone. With zero devices, PhoneAlive is not called.
                bool phoneLive = MobileServer.Running && devN > 0 && MobileServer.PhoneAlive(_cfg);
                if (phoneLive) AddChip("☎ " + Lang.T("Phone", "Handy"), true, 7);
                if (BrainRouter.ClaudeDesktopConnected()) AddChip("Claude Desktop", true, 7);
                if (_tg != null && _tg.IsRunning) AddChip("Telegram", true, 7);
                string cpriv = CloudSync.Current(_cfg); string croot = TaskBoard.Root(_cfg);
                if (cpriv != "local" && croot.Length > 0 && Directory.Exists(croot)) AddChip(CloudSync.Name(cpriv), true, 7);
                if (Studio.Busy) AddChip(Lang.T("Studio: running", "Studio: läuft"), true, 3);
                // Each helper entry needs a "name" key. A null name becomes an empty string
                // through Convert.ToString.
                foreach (System.Collections.Generic.Dictionary<string, object> h in MobileServer.Helpers(_cfg))
                {
                    var hl = new Label { AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 8.5f), Text = "👋 " + Convert.ToString(h["name"]) + Lang.T(" can help you", " kann dir helfen"), ForeColor = Look.Muted, Margin = new Padding(0, 0, 18, 0), Cursor = Cursors.Hand };
                    // Clicking a helper note selects connection group 2 before opening the
                    // connections page.
                    hl.Click += (s, e) => { _connGroup = 2; ShowPage(PG_CONN); };
                    _statusFlow.Controls.Add(hl);
                }
                _statusFlow.ResumeLayout();
            }
            catch { }

            // Sicherheitsampel + Online/Offline.
            SafetyLight.Mode(_cfg);
            {
                // The online state is read from the vault directory, not from _cfg. The button
                // text and color follow it on every refresh.
                bool online = SafetyLight.Online(_vaultDir);
                _ampelBtns[1].Text = online ? "●  Spirit online" : "○  Spirit offline";
                _ampelBtns[1].BackColor = online ? System.Drawing.Color.FromArgb(5, 150, 105) : System.Drawing.Color.FromArgb(71, 85, 105);

                int open = SafetyLight.Pending(_cfg).Count;
                _btnApprovals.Visible = false;
            }
        }

        private void SetAmpel(string id)
        {
            if (id == SafetyLight.Mode(_cfg)) return;
            // Only the "rot" level asks for confirmation first, showing its icon, name and
            // explanation. Cancel leaves the level unchanged.
            if (id == "rot" && MessageBox.Show(this, SafetyLight.Icon(id) + "  " + SafetyLight.Name(id) + "\r\n\r\n" + SafetyLight.Explain(id), "AI Spirit", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // The new level is saved and audited before the UI refresh, so the status strip and
            // permission view show the stored level.
            _cfg["ampel"] = id; CoreGuard.SaveConfig(_vaultDir, _cfg);
            CoreGuard.AuditLog(_vaultDir, "AMPEL", "permissions", id);
            LogLine(Lang.T("Spirit may now: ", "Spirit darf jetzt: ") + SafetyLight.Name(id));
            RefreshStatus(); RefreshPermUi();
        }

        private void ToggleOnline()
        {
            // The new state is the opposite of what is stored in the vault. Two clicks return to
            // the starting state, and each click gets its own audit entry.
            bool nowOnline = !SafetyLight.Online(_vaultDir);
            SafetyLight.SetOnline(_vaultDir, nowOnline);
            CoreGuard.AuditLog(_vaultDir, "AMPEL", "online", nowOnline ? "online" : "offline");
            LogLine(nowOnline ? Lang.T("Spirit is online - works on your PC again.", "Spirit ist online - arbeitet wieder an deinem PC.") : Lang.T("Spirit is offline - does nothing on your PC.", "Spirit ist offline - macht nichts an deinem PC."));
            RefreshStatus(); RefreshPermUi();
        }

        private void RefreshPermUi()
        {
            // Before the permissions page is built, _permOnline is null and there is nothing to
            // sync.
            if (_permOnline == null) return;
            _permOnline.Checked = SafetyLight.Online(_vaultDir);
        }
    }
}
