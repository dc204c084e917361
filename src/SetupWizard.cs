/*
 * Runs a three-page first-run dialog that fills a shared config dictionary and saves it through
 * CoreGuard.SaveConfig when the user finishes. The pages cover which AI back end answers
 * ("brain"), an optional Telegram bot token, and a task handoff folder. The pages are overlapping
 * panels, and only the one indexed by _page is visible. When SpiritDev.On is false, the Telegram
 * page is skipped in both directions and the step labels count two steps instead of three. In demo
 * mode every button that would open a browser, run setup or save returns early, so the dialog can
 * be clicked through with no side effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenvaTra
{
    /// <summary>
    /// Closes with DialogResult.OK only after Finish has saved the config, and with Cancel when the
    /// user skips, so callers can tell the two apart.
    /// </summary>
    public class SetupWizard : Form
    {
        /// <summary>
        /// Vault root passed to setup, cloud-folder lookup and SaveConfig.
        /// </summary>
        string _vaultDir;
        /// <summary>
        /// Config dictionary shared with the caller. Some handlers write into it before Finish,
        /// such as the local model picker and the Google Drive button.
        /// </summary>
        Dictionary<string, object> _cfg;
        /// <summary>
        /// Brain, Telegram and folder pages, in that order. All three share the same bounds.
        /// </summary>
        Panel[] _pages = new Panel[3];
        /// <summary>
        /// Index of the visible page, from 0 to 2. ShowPage is the only place that sets it.
        /// </summary>
        int _page = 0;
        Button _back, _next, _skip;
        Label _stepLabel;
        // brain page
        RadioButton _rbDesktop, _rbCloud, _rbLocal;
        ComboBox _provider, _model;
        TextBox _key;
        // telegram page
        TextBox _tgToken;
        CheckBox _tgOn;
        // folder page
        TextBox _folder;
        // status
        Label _cloudStatus, _localStatus;
        Label _desktopStatus, _tgStatus;
        /// <summary>
        /// When true, every external action and the final save are skipped.
        /// </summary>
        bool _demo;

        /// <summary>
        /// startPage selects the page shown first. It is clamped to 0..2 and mapped away from the
        /// Telegram page when that page is hidden.
        /// </summary>
        public SetupWizard(string vaultDir, Dictionary<string, object> cfg, bool demo, int startPage)
        {
            _vaultDir = vaultDir; _cfg = cfg; _demo = demo;
            // Runs before any sizes are set, so that the fixed pixel layout below is handled by
            // Look.Dpi.
            Look.Dpi(this);
            Text = Lang.T("AI Spirit - Setup", "AI Spirit - Einrichtung");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 560);
            BackColor = Look.Bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10f);
            Icon = Look.AppIcon();
            ClientSize = new Size(760, 600);

            _stepLabel = Look.L("", 24, 82, 700, 22, 10f, false, Look.Mint);
            Controls.Add(_stepLabel);

            // Each page panel is added to the form before it is filled, so the Build methods can
            // add their controls to a panel that is already parented.
            for (int i = 0; i < 3; i++)
            {
                _pages[i] = new Panel();
                _pages[i].SetBounds(16, 110, 728, 410);
                _pages[i].BackColor = Look.Bg;
                Controls.Add(_pages[i]);
            }
            // BuildBrainPage needs _pages[0] to exist. Its quick-start overlay sizes itself from
            // that panel's Width and Height.
            BuildBrainPage(_pages[0]);
            BuildTelegramPage(_pages[1]);
            BuildFolderPage(_pages[2]);

            _skip = Look.B(Lang.T("Skip for now", "Später"), 24, 548, 170, Color.FromArgb(51, 65, 85));
            _skip.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            _back = Look.B(Lang.T("Back", "Zurück"), 470, 548, 120, Color.FromArgb(51, 65, 85));
            // Without dev mode, Back from page 2 jumps straight to 0, skipping the Telegram page.
            // For example, _page 2 gives 0 instead of 1. Back is disabled on page 0, so the index
            // never goes below 0.
            _back.Click += delegate { ShowPage(!SpiritDev.On && _page == 2 ? 0 : _page - 1); };
            _next = Look.B(Lang.T("Next", "Weiter"), 600, 548, 140, Color.FromArgb(2, 132, 199));
            _next.Click += delegate
            {
                // On the last page the same button runs Finish. Otherwise it advances, jumping
                // from 0 to 2 when the Telegram page is hidden.
                if (_page < 2) ShowPage(!SpiritDev.On && _page == 0 ? 2 : _page + 1); else Finish();
            };
            Controls.Add(_skip); Controls.Add(_back); Controls.Add(_next);
            Look.Header(this, 72, Lang.T("Welcome to AI Spirit", "Willkommen bei AI Spirit"), Lang.T("Set up your Spirit Core Engine - takes 2 minutes", "Einrichtung deiner Spirit Core Engine - dauert 2 Minuten"));
            // Clamps out-of-range requests, so 5 becomes 2 and -1 becomes 0.
            int startP = Math.Max(0, Math.Min(2, startPage));
            // A request for the hidden Telegram page lands on the folder page instead.
            if (!SpiritDev.On && startP == 1) startP = 2;
            // This must come last, because ShowPage touches _back, _next and _stepLabel, which are
            // created above.
            ShowPage(startP);
        }

        /// <summary>
        /// Keeps the visible panel, Back's enabled state, the Next/Finish caption and the step text
        /// in agreement with _page.
        /// </summary>
        void ShowPage(int p)
        {
            _page = p;
            for (int i = 0; i < 3; i++) _pages[i].Visible = (i == p);
            _back.Enabled = (p > 0);
            _next.Text = (p < 2) ? Lang.T("Next", "Weiter") : Lang.T("Finish", "Fertig");
            string[] steps = { Lang.T("Step 1 of 3: Which brain should Spirit use?", "Schritt 1 von 3: Welches Gehirn soll Spirit benutzen?"),
                               Lang.T("Step 2 of 3: Connect Telegram (optional)", "Schritt 2 von 3: Telegram verbinden (optional)"),
                               Lang.T("Step 3 of 3: Task folder", "Schritt 3 von 3: Auftragsordner") };
            // The middle entry is empty because, without dev mode, page 1 is never shown, so this
            // two-step list is never indexed at 1.
            string[] stepsU = { Lang.T("Step 1 of 2: Which brain should Spirit use?", "Schritt 1 von 2: Welches Gehirn soll Spirit benutzen?"),
                                string.Empty,
                                Lang.T("Step 2 of 2: Task folder", "Schritt 2 von 2: Auftragsordner") };
            _stepLabel.Text = SpiritDev.On ? steps[p] : stepsU[p];
        }

        // ---------- page 1: brain ----------
        void BuildBrainPage(Panel pg)
        {
            // Saved mode is read first but applied only at the end of the method, after the
            // handlers below have had a chance to tick the cloud radio.
            string mode = BrainRouter.Mode(_cfg);
            _rbDesktop = new SpiritRadioButton(); _rbDesktop.Text = Lang.T("Claude Desktop  -  you chat in the Claude app, Spirit provides memory and tools", "Claude Desktop  -  du chattest in der Claude-App, Spirit liefert Gedächtnis und Werkzeuge");
            _rbDesktop.SetBounds(8, 2, 710, 28); _rbDesktop.ForeColor = Color.White;
            _rbDesktop.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            pg.Controls.Add(_rbDesktop);
            // Both checks run once when the page is built, so the status text shows the state at
            // the moment the dialog opened.
            bool desk = BrainRouter.ClaudeDesktopInstalled(), deskOn = BrainRouter.ClaudeDesktopConnected();
            // Picks one of three messages: connected (mint), installed but not connected, or not
            // installed (both muted).
            _desktopStatus = Look.L(deskOn ? Lang.T("Connected: Spirit is registered in Claude Desktop.", "Verbunden: Spirit ist in Claude Desktop eingetragen.") : (desk ? Lang.T("Claude Desktop found - not connected yet.", "Claude Desktop gefunden - noch nicht verbunden.") : Lang.T("Claude Desktop is not installed (claude.ai/download).", "Claude Desktop ist nicht installiert (claude.ai/download).")), 34, 32, 470, 22, 9f, false, deskOn ? Look.Mint : Look.Muted);
            pg.Controls.Add(_desktopStatus);
            Button connect = Look.B(Lang.T("Connect Claude Desktop", "Claude Desktop verbinden"), 510, 28, 210, Color.FromArgb(124, 58, 237));
            // Runs the install setup with this executable's path, then shows the status string
            // returned by ClaudeVerbinden.Start. On an exception only the text changes, and the
            // colour keeps its previous value.
            connect.Click += delegate
            {
                if (_demo) return;
                try
                {
                    OneClickConfigurator.RunInstallSetup(_vaultDir, _cfg, Process.GetCurrentProcess().MainModule.FileName);
                    _desktopStatus.Text = ClaudeVerbinden.Start(_vaultDir, null);
                    _desktopStatus.ForeColor = Look.Mint;
                }
                catch (Exception e) { _desktopStatus.Text = Lang.T("Error: ", "Fehler: ") + e.Message; }
            };
            pg.Controls.Add(connect);
            _rbCloud = new SpiritRadioButton(); _rbCloud.Text = (SpiritDev.On ? Lang.T("Your own cloud key  -  chat right here in Spirit and via Telegram", "Eigener Cloud-Schlüssel  -  du chattest direkt hier im Spirit-Fenster und per Telegram") : Lang.T("Your own cloud key  -  chat right here in Spirit and in the phone app", "Eigener Cloud-Schlüssel  -  du chattest direkt hier im Spirit-Fenster und in der Handy-App"));
            _rbCloud.SetBounds(8, 72, 710, 28); _rbCloud.ForeColor = Color.White;
            _rbCloud.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            pg.Controls.Add(_rbCloud);
            pg.Controls.Add(Look.L(Lang.T("Provider:", "Anbieter:"), 34, 108, 80, 22, 9.5f, false, Look.Muted));
            _provider = new ComboBox(); _provider.DropDownStyle = ComboBoxStyle.DropDownList;
            _provider.SetBounds(116, 104, 220, 28);
            // Items come from ProviderNames, while SelProvider and the login handlers index
            // ProviderIds by the same position. The two arrays must list providers in the same
            // order.
            _provider.Items.AddRange(BrainRouter.ProviderNames); pg.Controls.Add(_provider);
            pg.Controls.Add(Look.L(Lang.T("Model:", "Modell:"), 350, 108, 60, 22, 9.5f, false, Look.Muted));
            _model = new ComboBox(); _model.DropDownStyle = ComboBoxStyle.DropDown;
            _model.SetBounds(412, 104, 306, 28);
            pg.Controls.Add(_model);
            pg.Controls.Add(Look.L(Lang.T("API key:", "Schlüssel:"), 34, 144, 80, 22, 9.5f, false, Look.Muted));
            // The key is masked on screen, but it is still stored as plain text in the config at
            // Finish.
            _key = Look.T(116, 140, 470, 28); _key.UseSystemPasswordChar = true;
            pg.Controls.Add(_key);
            Button test = Look.B(Lang.T("Test", "Testen"), 596, 137, 122, Color.FromArgb(16, 185, 129));
            pg.Controls.Add(test);
            LinkLabel keyLink = new LinkLabel(); keyLink.Text = Lang.T("Where do I get a key?", "Wo bekomme ich einen Schlüssel?"); keyLink.SetBounds(116, 176, 300, 22);
            keyLink.LinkColor = Look.Cyan; keyLink.BackColor = Color.Transparent;
            keyLink.LinkClicked += delegate
            {
                // An empty URL from KeyUrl means there is nothing to open, so the link does
                // nothing.
                string u = BrainRouter.KeyUrl(SelProvider());
                if (u.Length > 0 && !_demo) Process.Start(u);
            };
            pg.Controls.Add(keyLink);
            Button orLogin = Look.B(Lang.T("Sign in with OpenRouter", "Mit OpenRouter anmelden"), 430, 168, 288, Color.FromArgb(124, 58, 237));
            // The sign-in runs on a thread-pool thread so the dialog stays responsive. BeginInvoke
            // brings the result back to the UI thread before any control is touched.
            orLogin.Click += delegate
            {
                if (_demo) return;
                _cloudStatus.Text = Lang.T("Browser opened - please sign in at OpenRouter and click 'Authorize' ...", "Browser geöffnet - bitte bei OpenRouter anmelden und 'Authorize' klicken ...");
                _cloudStatus.ForeColor = Look.Muted;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object s)
                {
                    string err;
                    string key = OpenRouterLogin.Run(out err);
                    // The free-model lookup is done only after a successful sign-in, while still
                    // on the worker thread.
                    string freeModel = (key != null) ? OpenRouterLogin.BestFreeModel() : "";
                    BeginInvoke(new Action(delegate ()
                    {
                        if (key != null)
                        {
                            // Selecting the provider fires SelectedIndexChanged, which refills and
                            // resets the model list. That is why the model text is set after this
                            // line rather than before.
                            _provider.SelectedIndex = Array.IndexOf(BrainRouter.ProviderIds, "openrouter");
                            _key.Text = key;                       // eigener kostenloser Schluessel automatisch eingetragen
                            _rbCloud.Checked = true;
                            _model.Text = freeModel;               // bestes kostenloses Modell von OpenRouter
                            // Runs the same connection test as the Test button, so the user sees
                            // at once whether the new key answers.
                            try { test.PerformClick(); } catch { }
                            _cloudStatus.Text = Lang.T("Signed in! Your own free key was added automatically (free AI, limited messages per day).", "Angemeldet! Dein eigener kostenloser Schlüssel ist eingetragen (kostenlose KI, begrenzte Nachrichten pro Tag).");
                            _cloudStatus.ForeColor = Look.Mint;
                        }
                        else { _cloudStatus.Text = Lang.T("Sign-in not completed: ", "Anmeldung nicht abgeschlossen: ") + err; _cloudStatus.ForeColor = Color.FromArgb(251, 113, 133); }
                    }));
                });
            };
            pg.Controls.Add(orLogin);
            Button grLogin = Look.B(Lang.T("Connect Groq (free)", "Groq verbinden (kostenlos)"), 116, 204, 300, Color.FromArgb(234, 88, 12));
            // A Windows Forms timer ticks on the UI thread, which is what lets the tick handler
            // read the clipboard and update controls directly.
            Timer grTimer = new Timer();
            grTimer.Interval = 1000;
            // Deadline shared by the Groq and Gemini buttons. Either one pushes it five minutes
            // ahead and starts the timer.
            DateTime grUntil = DateTime.MinValue;
            grTimer.Tick += delegate
            {
                // Once the deadline has passed, the next tick stops the timer, so polling runs for
                // at most about five minutes after the last click.
                if (DateTime.Now > grUntil) { grTimer.Stop(); return; }
                try
                {
                    if (!Clipboard.ContainsText()) return;
                    // Looks for either a "gsk_" prefix followed by at least 20 letters or digits,
                    // or an "AIza" prefix followed by at least 30 key characters. The first match
                    // found in the clipboard text is used.
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Clipboard.GetText(), @"gsk_[A-Za-z0-9]{20,}|AIza[0-9A-Za-z_\-]{30,}");
                    if (!m.Success) return;
                    // Stops on the first hit, so a key copied later is not picked up unless a
                    // button is clicked again.
                    grTimer.Stop();
                    // The prefix decides the provider: "AIza" selects gemini, anything else
                    // matched selects groq.
                    bool gem = m.Value.StartsWith("AIza");
                    _provider.SelectedIndex = Array.IndexOf(BrainRouter.ProviderIds, gem ? "gemini" : "groq");
                    _key.Text = m.Value; _rbCloud.Checked = true;
                    _cloudStatus.Text = gem ? Lang.T("Gemini key recognised and added.", "Gemini-Schlüssel erkannt und eingetragen.") : Lang.T("Groq key recognised and added.", "Groq-Schlüssel erkannt und eingetragen.");
                    _cloudStatus.ForeColor = Look.Mint;
                    try { test.PerformClick(); } catch { }
                }
                catch { }
            };
            grLogin.Click += delegate
            {
                if (_demo) return;
                try { Process.Start(BrainRouter.KeyUrl("groq")); } catch { }
                grUntil = DateTime.Now.AddMinutes(5);
                grTimer.Start();
                _cloudStatus.Text = Lang.T("Sign in with Google, click 'Create API Key' and 'Copy' - Spirit picks the key up by itself.", "Mit Google anmelden, 'Create API Key' und 'Copy' klicken - Spirit übernimmt den Schlüssel von selbst.");
                _cloudStatus.ForeColor = Look.Muted;
            };
            pg.Controls.Add(grLogin);
            // Created after the handlers that write to it. This works because those handlers run
            // only on later clicks or ticks.
            _cloudStatus = Look.L("", 430, 204, 290, 42, 9f, false, Look.Muted);
            pg.Controls.Add(_cloudStatus);

            // Any provider change reloads that provider's model suggestions, preselects the first
            // one, and switches the brain choice to cloud.
            _provider.SelectedIndexChanged += delegate
            {
                _model.Items.Clear(); _model.Items.AddRange(BrainRouter.ModelSuggestions(SelProvider()));
                if (_model.Items.Count > 0) _model.SelectedIndex = 0;
                _rbCloud.Checked = true;
            };
            // An unknown saved provider gives -1, which falls back to the first entry. Setting the
            // index here fires the handler above, so the model list is always filled before a
            // saved model is written in.
            int pi = Array.IndexOf(BrainRouter.ProviderIds, BrainRouter.Provider(_cfg));
            _provider.SelectedIndex = pi >= 0 ? pi : 0;
            // The saved model is restored only when a key is stored, overriding the first
            // suggestion that the provider change selected.
            if (BrainRouter.Key(_cfg).Length > 0)
            {
                _key.Text = BrainRouter.Key(_cfg);
                _model.Text = BrainRouter.Model(_cfg);
            }
            // Attached after the saved key is loaded, so loading does not count as a user edit.
            // Later typing selects the cloud brain.
            _key.TextChanged += delegate { _rbCloud.Checked = true; };
            test.Click += delegate
            {
                if (_demo) return;
                _cloudStatus.Text = Lang.T("Testing connection ...", "Teste Verbindung ..."); _cloudStatus.ForeColor = Look.Muted;
                // Values are read on the UI thread before queueing, because the worker thread must
                // not read controls.
                string p = SelProvider(), k = _key.Text.Trim(), m = _model.Text.Trim();
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    string err;
                    string a = BrainRouter.Test(p, k, m, out err);
                    BeginInvoke(new Action(delegate ()
                    {
                        // A successful answer is cut to its first 60 characters, so a
                        // 100-character reply shows 60. A null answer shows the error text
                        // instead.
                        _cloudStatus.Text = (a != null) ? (Lang.T("Connection works! Answer: ", "Verbindung klappt! Antwort: ") + (a.Length > 60 ? a.Substring(0, 60) : a)) : (Lang.T("Did not work: ", "Hat nicht geklappt: ") + err);
                        _cloudStatus.ForeColor = (a != null) ? Look.Mint : Color.FromArgb(251, 113, 133);
                    }));
                });
            };

            _rbLocal = new SpiritRadioButton(); _rbLocal.Text = Lang.T("Local AI (offline)  -  LM Studio or Ollama on this PC, free and private", "Lokale KI (offline)  -  LM Studio oder Ollama auf diesem PC, kostenlos und privat");
            _rbLocal.SetBounds(8, 248, 710, 28); _rbLocal.ForeColor = Color.White;
            _rbLocal.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            pg.Controls.Add(_rbLocal);
            _localStatus = Look.L(Lang.T("Needs a good graphics card. Start the local server in LM Studio.", "Braucht eine gute Grafikkarte. In LM Studio den lokalen Server starten."), 34, 280, 470, 40, 9f, false, Look.Muted);
            pg.Controls.Add(_localStatus);
            Button check = Look.B(Lang.T("Choose model", "Modell wählen"), 576, 276, 142, Color.FromArgb(2, 132, 199));
            check.Click += delegate
            {
                if (_demo) return;
                using (LocalModelPicker dlg = new LocalModelPicker(_cfg))
                {
                    // On OK the server and model go into _cfg right away, not at Finish. On cancel
                    // the label shows BrainRouter.LocalStatus instead.
                    if (dlg.ShowDialog(this) == DialogResult.OK) { _cfg["lokal_server"] = dlg.Server; _cfg["lokal_modell"] = dlg.Model; _rbLocal.Checked = true; _localStatus.Text = Lang.T("Model: ", "Modell: ") + dlg.Model; _localStatus.ForeColor = Look.Mint; }
                    else _localStatus.Text = BrainRouter.LocalStatus();
                }
            };
            pg.Controls.Add(check);
            pg.Controls.Add(Look.L(Lang.T("You can change this anytime under Settings > Setup assistant.", "Du kannst das jederzeit unter Einstellungen > Einrichtungs-Assistent ändern."), 8, 370, 700, 22, 9f, false, Look.Muted));

            // The final radio state: desktop or cloud if the saved mode says so. Otherwise local
            // when any brain was saved, and cloud when none was. This overrides the cloud tick set
            // by the provider handler during loading.
            if (mode == "claude_desktop") _rbDesktop.Checked = true;
            else if (mode == "cloud") _rbCloud.Checked = true;
            else if (_cfg.ContainsKey("gehirn")) _rbLocal.Checked = true; else _rbCloud.Checked = true;
            // Komfort: im ersten Durchlauf die Schnellwahl nach vorn holen,
            // bestehende Konfiguration bleibt wie sie ist
            bool first = (!_cfg.ContainsKey("gehirn") && BrainRouter.Key(_cfg).Length == 0 && !BrainRouter.ClaudeDesktopConnected());
            // The quick-start overlay appears only on a first run (no saved brain, no key, not
            // connected) or in demo mode. Existing setups go straight to the full controls.
            if (first || _demo)
            {
                Panel quick = new Panel();
                // Covers the whole page with the same background, hiding the detailed controls
                // until "advanced" is clicked.
                quick.SetBounds(0, 0, pg.Width, pg.Height); quick.BackColor = pg.BackColor;
                quick.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                quick.Controls.Add(Look.L(Lang.T("Where do you already have an account? One click - then Spirit answers right away.", "Wo hast du schon ein Konto? Ein Klick - dann antwortet Spirit sofort."), 8, 0, 720, 26, 11f, true, Color.White));
                quick.Controls.Add(Look.L(Lang.T("Your own free access - nothing costs you anything, and you can change it anytime.", "Dein eigener kostenloser Zugang - nichts kostet dich etwas, und du kannst es jederzeit ändern."), 8, 28, 720, 22, 9f, false, Look.Muted));
                Label qs = Look.L("", 8, 286, 720, 40, 9.5f, false, Look.Mint);
                quick.Controls.Add(qs);
                // Mirrors every cloud status change into the overlay's own label, because
                // _cloudStatus sits underneath and cannot be seen.
                _cloudStatus.TextChanged += delegate { qs.Text = _cloudStatus.Text; qs.ForeColor = _cloudStatus.ForeColor; };
                Button g1 = Look.B(Lang.T("Start free with Google (recommended)", "Kostenlos mit Google starten (empfohlen)"), 8, 62, 356, Color.FromArgb(16, 185, 129));
                g1.Height = 46;
                // Reuses the OpenRouter sign-in through PerformClick, so both paths share one
                // handler.
                g1.Click += delegate { qs.Text = Lang.T("Browser opened - choose 'Continue with Google' and click 'Authorize'.", "Browser geöffnet - 'Mit Google fortfahren' wählen und 'Authorize' klicken."); orLogin.PerformClick(); };
                Button g2 = Look.B(Lang.T("Groq - fast and free", "Groq - schnell und kostenlos"), 376, 62, 344, Color.FromArgb(234, 88, 12));
                g2.Height = 46;
                g2.Click += delegate { grLogin.PerformClick(); };
                // Google Gemini - kostenlos
                Button g3 = Look.B(Lang.T("Google Gemini - free", "Google Gemini - kostenlos"), 8, 118, 356, Color.FromArgb(37, 99, 235));
                g3.Height = 46;
                // Like the Groq button but opens the Gemini key page. It shares the same clipboard
                // timer and deadline, so a key of either kind is accepted.
                g3.Click += delegate
                {
                    if (_demo) return;
                    try { Process.Start(BrainRouter.KeyUrl("gemini")); } catch { }
                    grUntil = DateTime.Now.AddMinutes(5); grTimer.Start();
                    qs.Text = Lang.T("Sign in with Google, click 'Create API key' and copy it - Spirit picks it up by itself.", "Mit Google anmelden, 'API-Schlüssel erstellen' klicken und kopieren - Spirit übernimmt ihn von selbst.");
                    qs.ForeColor = Look.Muted;
                };
                // Eigenes Claude-Abo
                Button g4 = Look.B(Lang.T("I have a Claude subscription", "Ich habe ein Claude-Abo"), 376, 118, 344, Color.FromArgb(124, 58, 237));
                g4.Height = 46;
                // The connect handler runs synchronously, so _desktopStatus already holds its
                // result when it is copied.
                g4.Click += delegate { _rbDesktop.Checked = true; connect.PerformClick(); qs.Text = _desktopStatus.Text; };
                Button g5 = Look.B(Lang.T("Private on this PC (needs a good graphics card)", "Privat auf diesem PC (braucht gute Grafikkarte)"), 8, 174, 712, Color.FromArgb(51, 65, 85));
                g5.Height = 42;
                // The model picker is modal, so _localStatus is already updated when this copy
                // runs.
                g5.Click += delegate { check.PerformClick(); qs.Text = _localStatus.Text; };
                quick.Controls.Add(g1); quick.Controls.Add(g2); quick.Controls.Add(g3); quick.Controls.Add(g4); quick.Controls.Add(g5);
                quick.Controls.Add(Look.L(Lang.T("ChatGPT subscriptions cannot be used by other programs - choose Google instead, it is free.", "ChatGPT-Abos lassen sich leider nicht von anderen Programmen nutzen - nimm einfach Google, das ist kostenlos."), 8, 226, 720, 22, 8.5f, false, Look.Muted));
                LinkLabel adv = new LinkLabel(); adv.Text = Lang.T("Set up myself (advanced)", "Selbst einstellen (erweitert)"); adv.SetBounds(8, 254, 300, 22);
                adv.LinkColor = Look.Cyan; adv.BackColor = Color.Transparent;
                // Hiding the overlay shows the detailed radio buttons and fields behind it.
                // Nothing brings it back while this dialog is open.
                adv.LinkClicked += delegate { quick.Visible = false; };
                quick.Controls.Add(adv);
                // Added last and brought to the front so it sits above every control already on
                // the page.
                pg.Controls.Add(quick); quick.BringToFront();
            }
        }
        /// <summary>
        /// Maps the combo position to a provider id. With nothing selected it defaults to
        /// "openrouter".
        /// </summary>
        string SelProvider()
        {
            int i = _provider.SelectedIndex;
            return i >= 0 ? BrainRouter.ProviderIds[i] : "openrouter";
        }

        // ---------- page 2: telegram ----------
        void BuildTelegramPage(Panel pg)
        {
            // Tracks whether a token is present. Finish reads it to decide whether to save or
            // remove the token.
            _tgOn = new SpiritCheckBox();
            _tgOn.Text = Lang.T("Yes, I want to reach Spirit via Telegram too", "Ja, ich möchte Spirit auch per Telegram erreichen");
            _tgOn.SetBounds(8, 2, 700, 28); _tgOn.ForeColor = Color.White;
            _tgOn.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            pg.Controls.Add(_tgOn);
            pg.Controls.Add(Look.L(
                Lang.T("How to get your own Spirit bot (takes 1 minute):\n\n", "So bekommst du deinen eigenen Spirit-Bot (dauert 1 Minute):\n\n") +
                Lang.T("1.  In Telegram, search for @BotFather and open the chat.\n", "1.  In Telegram nach @BotFather suchen und den Chat öffnen.\n") +
                Lang.T("2.  Send /newbot and choose a name and a username (ending in 'bot').\n", "2.  /newbot senden, einen Namen und einen Benutzernamen (endet auf 'bot') vergeben.\n") +
                Lang.T("3.  BotFather sends you a token (looks like 123456789:ABC...). Paste it here.\n", "3.  BotFather schickt dir einen Token (sieht aus wie 123456789:ABC...). Den hier einfügen.\n") +
                Lang.T("4.  After setup, send your bot 'Hello' once - from then on it only listens to you.\n\n", "4.  Nach der Einrichtung deinem Bot einmal 'Hallo' schreiben - ab dann hört er nur auf dich.\n\n") +
                Lang.T("Important: use a NEW bot. A bot that already runs in another program will conflict.", "Wichtig: Nimm einen NEUEN Bot. Ein Bot, der schon in einem anderen Programm läuft, stört sich gegenseitig."),
                8, 38, 710, 190, 9.5f, false, Color.FromArgb(226, 232, 240)));
            pg.Controls.Add(Look.L("Bot-Token:", 8, 240, 90, 22, 9.5f, false, Look.Muted));
            _tgToken = Look.T(100, 236, 486, 28);
            // A saved token is shown only if it contains ':', the shape the instructions describe.
            // Otherwise the field stays empty and unchecked.
            object ct; if (_cfg.TryGetValue("tg_bot_token", out ct) && ct != null && ct.ToString().Contains(":")) { _tgToken.Text = ct.ToString(); _tgOn.Checked = true; }
            // Typing any non-blank text ticks the box, and clearing the field unticks it, so the
            // box follows the field.
            _tgToken.TextChanged += delegate { _tgOn.Checked = (_tgToken.Text.Trim().Length > 0); };
            pg.Controls.Add(_tgToken);
            Button test = Look.B(Lang.T("Test", "Testen"), 596, 233, 122, Color.FromArgb(16, 185, 129));
            _tgStatus = Look.L("", 100, 272, 600, 40, 9f, false, Look.Muted);
            test.Click += delegate
            {
                if (_demo) return;
                // Unlike the cloud test, this call runs on the UI thread. On failure, res carries
                // the reason shown.
                string res; string bn = BrainRouter.TelegramBotName(_tgToken.Text, out res);
                _tgStatus.Text = (bn != null) ? (Lang.T("Found: ", "Gefunden: ") + bn + Lang.T(" - all good!", " - passt!")) : (Lang.T("Did not work: ", "Hat nicht geklappt: ") + res);
                _tgStatus.ForeColor = (bn != null) ? Look.Mint : Color.FromArgb(251, 113, 133);
            };
            pg.Controls.Add(test); pg.Controls.Add(_tgStatus);
        }

        // ---------- page 3: folder ----------
        void BuildFolderPage(Panel pg)
        {
            pg.Controls.Add(Look.L(Lang.T("The task folder is a mailbox for AI tasks: when an AI (e.g. via Google Drive) drops a file there,\n", "Der Auftragsordner ist ein Briefkasten für KI-Aufträge: Legt eine KI (z. B. über Google Drive) dort eine Datei ab,\n") +
                Lang.T("Spirit does the task and puts the result into '02_Results'.\n", "erledigt Spirit den Auftrag und legt das Ergebnis in den Ordner '02_Results'.\n") +
                Lang.T("Best place: your Google Drive (Google Drive for desktop syncs it to this PC) - then it also works from your phone and from Gemini.", "Am besten in deinem Google Drive (Google Drive für Desktop gleicht ihn mit diesem PC ab) - dann geht das auch vom Handy und aus Gemini."),
                8, 4, 710, 80, 9.5f, false, Color.FromArgb(226, 232, 240)));
            pg.Controls.Add(Look.L(Lang.T("Folder:", "Ordner:"), 8, 100, 70, 22, 9.5f, false, Look.Muted));
            _folder = Look.T(80, 96, 638, 28);
            // Loads the saved handoff folder, or leaves the field empty when there is none.
            object cf; _folder.Text = _cfg.TryGetValue("drive_handoff_dir", out cf) && cf != null ? cf.ToString() : "";
            pg.Controls.Add(_folder);
            Button browse = Look.B(Lang.T("Choose folder ...", "Ordner wählen ..."), 80, 134, 230, Color.FromArgb(2, 132, 199));
            browse.Click += delegate
            {
                if (_demo) return;
                // A subfolder is appended to the chosen path. Picking D:\Drive fills in
                // D:\Drive\AI_Spirit_Tasks. The folder is created only at Finish.
                using (FolderBrowserDialog dlg = new FolderBrowserDialog()) { dlg.Description = Lang.T("Choose a folder for AI tasks", "Ordner für KI-Aufträge wählen"); if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = Path.Combine(dlg.SelectedPath, "AI_Spirit_Tasks"); }
            };
            Button g = Look.B(Lang.T("Use Google Drive", "Google Drive nutzen"), 320, 134, 200, Color.FromArgb(16, 185, 129));
            g.Click += delegate
            {
                if (_demo) return;
                // A null result means no synced Drive folder was found on this PC.
                string d = CloudSync.FolderFor("gdrive", _vaultDir);
                // On success the field is filled and cloud_sync is written into _cfg immediately.
                if (d != null) { _folder.Text = d; _cfg["cloud_sync"] = "gdrive"; return; }
                // Otherwise it offers to open the download page, and does so only on Yes.
                if (MessageBox.Show(this, Lang.T("Google Drive for desktop was not found on this PC.\n\nInstall it, sign in with your Google account and click this button again.\n\nOpen the download page now?", "Google Drive für Desktop wurde auf diesem PC nicht gefunden.\n\nInstalliere es, melde dich mit deinem Google-Konto an und klicke dann noch einmal hier.\n\nDownload-Seite jetzt öffnen?"), "AI Spirit", MessageBoxButtons.YesNo) == DialogResult.Yes) Process.Start(CloudSync.DownloadUrl("gdrive"));
            };
            pg.Controls.Add(browse); pg.Controls.Add(g);
            pg.Controls.Add(Look.L(Lang.T("'Finish' saves everything and opens your Spirit cockpit.", "Mit 'Fertig' wird alles gespeichert. Danach öffnet sich dein Spirit-Cockpit."), 8, 370, 700, 22, 9f, false, Look.Mint));
        }

        /// <summary>
        /// Validates the brain choice, writes brain, cloud, Telegram and folder settings into _cfg,
        /// and saves once at the end.
        /// </summary>
        void Finish()
        {
            // In demo mode the dialog closes without writing anything.
            if (_demo) { Close(); return; }
            // A cloud brain needs a key. Without one the user is sent back to page 0 and nothing
            // is saved.
            if (_rbCloud.Checked && _key.Text.Trim().Length == 0)
            { MessageBox.Show(this, Lang.T("Please enter a key or choose another brain.", "Bitte einen Schlüssel eintragen oder ein anderes Gehirn wählen."), "AI Spirit"); ShowPage(0); return; }
            // Exactly one radio is checked, so one of three mode strings is stored. "lokal" covers
            // the case where neither desktop nor cloud is checked.
            _cfg["gehirn"] = _rbDesktop.Checked ? "claude_desktop" : (_rbCloud.Checked ? "cloud" : "lokal");
            // The provider, key and model go into the dictionary returned by BrainRouter.Cloud,
            // not into _cfg's top level.
            Dictionary<string, object> cl = BrainRouter.Cloud(_cfg);
            // A non-empty key is stored even when another brain was chosen. An empty key leaves
            // any stored cloud entries as they were.
            if (_key.Text.Trim().Length > 0)
            {
                cl["anbieter"] = SelProvider(); cl["api_key"] = _key.Text.Trim(); cl["modell"] = _model.Text.Trim();
                // Only OpenRouter gets an API base written here. Other providers keep whatever
                // base the dictionary already has.
                if (SelProvider() == "openrouter") cl["api_basis"] = "https://openrouter.ai/api/v1";
            }
            // The token is saved when the box is ticked and it contains ':'. It is removed when
            // unticked in dev mode. In every other case the stored value is left as it was.
            if (_tgOn.Checked && _tgToken.Text.Contains(":")) _cfg["tg_bot_token"] = _tgToken.Text.Trim();
            else if (!_tgOn.Checked && SpiritDev.On) _cfg.Remove("tg_bot_token");
            string ho = _folder.Text.Trim();
            // The handoff directories are set up before the path is recorded. A blank field leaves
            // any earlier folder setting in place.
            if (ho.Length > 0) { CoreGuard.EnsureHandoffDirs(ho); _cfg["drive_handoff_dir"] = ho; }
            // Marks setup as complete in the config that is saved on the next line.
            _cfg["setup_done"] = true;
            // This is the single write to disk. All earlier edits to _cfg exist only in memory
            // until here.
            CoreGuard.SaveConfig(_vaultDir, _cfg);
            // DialogResult.OK is set before closing, so the caller can tell a finished setup from
            // a skip.
            DialogResult = DialogResult.OK; Close();
        }
    }
}
