/*
 * Builds the main window and tray presence of the app and keeps background work running while the
 * window is hidden. The constructor points the Inbox notification delegates at an in-app note,
 * which is always written, and at Telegram, which is used only when SpiritDev is on. It then sets
 * up the tray menu and a named-event thread so a second launch can bring this window forward, and
 * builds the UI. Unless UiPreview is set, it goes on to start the local API and a 2-second drive
 * and board poll, and may hide itself in favour of an app view. BuildUi creates the sidebar and
 * the page panels indexed by the PG_ constants, plus timers and event handlers that marshal work
 * back onto the UI thread with BeginInvoke. Zeigen, HauptPcOeffnen and KlassischZeigen choose
 * between a main PC's app view, the local app window and this classic form, all reading the shared
 * _cfg dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Timer = System.Windows.Forms.Timer;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        /// <summary>
        /// Native uxtheme call; DarkScroll uses it to give a control's scroll bars the dark
        /// Explorer theme.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string app, string idList);

        /// <summary>
        /// Themes the control once now if its window handle already exists, and again each time a
        /// handle is created, so a recreated handle does not fall back to light scroll bars.
        /// </summary>
        private static void DarkScroll(Control c)
        {
            // Beruhigt die alte Bildlaufleisten-Technik (Schreibschutz-Felder waeren sonst weiss).
            EventHandler mach = delegate
            {
                // Any exception from the native call is swallowed, leaving the default scroll bar
                // look instead of failing the caller.
                try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
                catch { }
            };

            // HandleCreated does not fire for a handle that already exists, so that case has to be
            // applied directly here.
            if (c.IsHandleCreated)
            {
                mach(c, EventArgs.Empty); // Handle existiert schon - sofort anwenden
            }
            // The handler stays subscribed for the control's lifetime, so every later handle
            // creation is themed as well.
            c.HandleCreated += mach;
        }
        /// <summary>
        /// Only ever collapses the sidebar and never expands it; LayoutSide then rearranges it from
        /// the flag.
        /// </summary>
        public void PreviewCollapse()
        {
            _sideCollapsed = true;
            LayoutSide();
        }
        /// <summary>
        /// These indices must match the order of pageNames and pageIcons in BuildUi, because _pages
        /// and _navButtons are filled in that order. There are 11 entries, 0 to 10, and reordering
        /// one list without the other opens the wrong page.
        /// </summary>
        private const int PG_CHAT = 0, PG_TASKS = 1, PG_CREATE = 2, PG_STUDIO = 3, PG_VAULT = 4,
            PG_DIARY = 5, PG_IMPORTS = 6, PG_CONN = 7, PG_SET = 8, PG_HELP = 9, PG_LOG = 10;
        /// <summary>
        /// Volatile because the 30-second server watch reads it from a thread-pool thread; the tray
        /// Exit item clears it so that watch stops restarting the server.
        /// </summary>
        private volatile bool _running = true;
        private readonly string _vaultDir;
        private readonly Dictionary<string, object> _cfg;
        private readonly NotifyIcon _tray;
        private readonly TelegramSmartChannel _tg;
        private TextBox _txtStatus, _txtRedCode, _txtTgToken;
        private Timer _driveTimer;
        private TcpListener _httpListener;
        private TextBox _chatLog, _chatInput;
        private Label _brainLabel;
        private Button _btnTg;
        private volatile bool _chatBusy;
        private int _thinkPos;
        private List<string[]> _chatHistory = new List<string[]>();
        private Panel[] _pages;
        private Button[] _navButtons;
        private Panel _connList;
        private bool _appStart = false;
        private ChatRecord _curChat;
        private List<ChatRecord> _chatItems = new List<ChatRecord>();
        private Button _btnZwilling;
        private Label _zwBan;
        private Button _btnComm;
        private Panel _commPage;
        private FlowLayoutPanel _chatFlow;
        private Button _btnMic, _btnApprovals;
        private CheckBox _chkSpeak;
        private Panel _thinkCard;
        private ListBox _chatList;
        private CheckBox _chkFree;
        private ListView _taskList;
        private ListView _vaultList;
        private TextBox _vaultPreview;
        private TextBox _vaultQuery;
        private ListBox _studioList, _studioSteps;
        private TextBox _studioInfo, _studioOut;
        private List<StudioPipeline> _pipes = new List<StudioPipeline>();
        private ListBox _diaryDays;
        private TextBox _diaryText;
        private string _diaryDay = "";
        private Label _importStatus;
        private Panel _side, _navArea, _sideHist;
        private Button _btnCollapse, _btnNewChat, _btnLive, _btnMore;
        private bool _sideCollapsed = false;
        private bool _moreOpen = false;
        private ComboBox _genBox;
        private TextBox _genPrompt;
        private Label _genNote, _genStatus;
        private CheckBox _genWide;
        private Button _genGo;
        private ListView _gallery;
        private ImageList _thumbs;
        private volatile bool _genBusy;
        private volatile bool _genCancel;
        private FlowLayoutPanel _statusFlow;
        private Button[] _ampelBtns;
        private Label _ampelLabel;
        private ListBox _helpList;
        private TextBox _helpText, _helpSearch;
        private List<string[]> _helpShown = new List<string[]>();
        private int _connY = 0, _connGroup = 0;
        private Panel _connTabs;
        private Label _licLabel;
        private bool _connDevOnly;
        private CheckBox _permOnline;
        private RadioButton[] _permRadios;
        private string _redCode = "";
        private readonly HashSet<string> _redNotified = new HashSet<string>();
        private bool _askingRed = false;
        private Form _pcBanner;
        private Label _pcBannerText;
        private Form _redForm;
        private bool _einrichtungLaeuft = false;
        private Button _btnMy;
        private Panel _myPage;
        private Label _myProzent;
        private Panel _kopf;
        private Button _kopfProfil, _kopfMenu;
        private string _profFreund, _profFreundName;
        private Timer _menuZu;
        private DateTime _menuMausWeg = DateTime.MinValue;
        /// <summary>
        /// _tg must exist before the Inbox delegates below run, since they call into it; LogLine is
        /// passed in as its logger.
        /// </summary>
        public MainTrayCockpit(string vaultDir, Dictionary<string, object> cfg, bool startInTray)
        {
            _vaultDir = vaultDir;
            _cfg = cfg;
            _tg = new TelegramSmartChannel(vaultDir, cfg, new Action<string>(LogLine));
            // Eingangsmeldungen landen immer in der App-Glocke;
            // nur mit Spirit Dev gehen sie zusaetzlich per Telegram.
            Inbox.Notify = delegate (InboxItem it, string cat, bool unsure)
            {
                // The in-app note is written before the SpiritDev check, so every inbox message
                // reaches the app bell whether or not Telegram is used.
                AppNote.Inbox(_vaultDir, it, cat, unsure);
                if (!SpiritDev.On)
                {
                    NotifyLevel.Log("Eingang: " + it.Title + " -> " + cat);
                    LogLine(Lang.T("Inbox: ", "Eingang: ") + it.Title + " -> " + cat);
                    // False is the result whenever nothing went out through Telegram; the message
                    // was only logged locally.
                    return false;
                }
                // Any Telegram exception is turned into false, so the Inbox side never receives an
                // exception from this delegate.
                try { return _tg.InboxNotify(it, cat, unsure); } catch { return false; }
            };
            Inbox.NotifyText = delegate (string t)
            {
                AppNote.Text(_vaultDir, t);
                if (!SpiritDev.On)
                {
                    NotifyLevel.Log(t);
                    LogLine(t);
                    return false;
                }
                try { return _tg.NotifyOwner(t); } catch { return false; }
            };
            // BuildUi later replaces this title, and its ClientSize replaces this size, so the
            // BuildUi values are what the user sees.
            Text = "AI Spirit – Spirit Core Engine v2.6 (1-Klick Multi-KI Steuerung & Lokaler Datentresor)";
            Size = new Size(940, 660);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(6, 11, 22);
            ForeColor = Color.White;
            _tray = new NotifyIcon();
            _tray.Icon = Look.AppIcon();
            _tray.Text = "Spirit Core Engine v2.6 – Aktiv";
            // The tray icon is shown immediately, so the app stays reachable even when it starts
            // minimized and off the taskbar.
            _tray.Visible = true;
            ContextMenu cm = new ContextMenu();
            cm.MenuItems.Add(Lang.T("Open Spirit cockpit", "Spirit-Cockpit öffnen"), delegate {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            });
            cm.MenuItems.Add(Lang.T("Import notes / WhatsApp TXT", "Notizen / WhatsApp-TXT importieren"), delegate { ImportFilesIntoVault(); });
            cm.MenuItems.Add(Lang.T("Open local vault", "Lokalen Datentresor öffnen"), delegate { System.Diagnostics.Process.Start("explorer.exe", _vaultDir); });
            cm.MenuItems.Add(Lang.T("Toggle Spirit pause", "Spirit Pause umschalten"), delegate { TogglePause(); });
            cm.MenuItems.Add(Lang.T("PC connections & extras", "PC-Verbindungen & Extras"), delegate { KlassischZeigen("conn"); });
            cm.MenuItems.Add("-");
            // Clears _running first, then stops Telegram and hides the tray icon before
            // Application.Exit, so the icon does not linger in the notification area.
            cm.MenuItems.Add(Lang.T("Exit", "Beenden"), delegate
            {
                _running = false;
                _tg.Stop();
                _tray.Visible = false;
                Application.Exit();
            });
            _tray.ContextMenu = cm;
            _tray.DoubleClick += delegate { Zeigen(); };
            // Only a left click opens the window; a right click is left to the context menu.
            _tray.MouseClick += delegate (object ts, MouseEventArgs te)
            {
                if (te.Button == MouseButtons.Left) { Zeigen(); }
            };
            // Zweite Kopie per Doppelklick-Symbol - der Zeige-Ruf kommt an
            try
            {
                // Named auto-reset event in the per-session Local namespace. Another process that
                // opens the same name and sets it wakes this thread, and each set releases exactly
                // one wait.
                EventWaitHandle zeig = new EventWaitHandle(false, EventResetMode.AutoReset,
                    "Local\\ZenreViaZeigeFensterV2");
                // Background thread, so this endless wait loop never keeps the process alive on
                // exit.
                new Thread(delegate ()
                {
                    while (true)
                    {
                        // Zeigen is marshalled onto the UI thread. If BeginInvoke throws, for
                        // example while the form has no handle, the loop pauses one second and
                        // waits again.
                        try { zeig.WaitOne(); this.BeginInvoke((Action)delegate { Zeigen(); }); }
                        catch { Thread.Sleep(1000); }
                    }
                }) { IsBackground = true }.Start();
            }
            catch { }

            // The UI is built before the API, timers and view switching below, because they use
            // its controls and pages.
            BuildUi();
            // In preview mode the constructor stops here, so no API, timers or window hiding are
            // started.
            if (UiPreview) { return; }
            // UI komplett aufgebaut. Lokale API startet im Hintergrund.
            StartBackgroundHttpApi();
            // One-Drive-Inbox: every 2 seconds, check if a Drive file landed in
            // the local task folder; if yes, Spirit processes it immediately.
            _driveTimer = new Timer();
            _driveTimer.Interval = 2000;
            _driveTimer.Tick += delegate
            {
                // The drive handoff poll runs on the UI thread, while the board pass goes to the
                // thread pool so a slow pass does not freeze the window. Errors from the board
                // pass go to the audit log tagged FEHLER.
                PollDriveHandoff();
                // Gespraechsbrett: die neue Brett-Anlieferung wird im Hintergrund vermittelt.
                ThreadPool.QueueUserWorkItem(delegate (object o)
                {
                    try
                    {
                        int moved = Orchester.ProcessBoardOnce(_vaultDir, _cfg);
                        if (moved > 0)
                        {
                            LogLine("Gespraechsbrett: " + moved + " Nachricht(en) vermittelt.");
                        }
                    }
                    catch (Exception ex) { CoreGuard.AuditLog(_vaultDir, "FEHLER", "gespraechsbrett", ex.Message); }
                });
            };
            _driveTimer.Start();
            // Starting in the tray means minimized and hidden from the taskbar until Zeigen or
            // KlassischZeigen is called.
            if (startInTray)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }

            // Der Spirit-Handyschirm kann die Verbindungsseite hier oeffnen.
            Action<string> zeige = delegate (string seite)
            {
                // MobileServer calls this from its own context, so the page switch is marshalled
                // to the UI thread; failures are ignored.
                try { this.BeginInvoke((Action)delegate { KlassischZeigen(seite); }); } catch { }
            };
            MobileServer.PcFensterZeigen = zeige;

            // The app-view start applies only when not starting in the tray and AppAnsicht is
            // true. The form hides, and 2.5 seconds later it tries the main PC's view first. If
            // SpiritAppFenster.Oeffnen then returns non-null, the classic form is shown; null
            // leaves it minimized.
            if (!startInTray && AppAnsicht())
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                _appStart = true;
                System.Windows.Forms.Timer start = new System.Windows.Forms.Timer();
                start.Interval = 2500;
                start.Tick += delegate
                {
                    // One-shot timer: it is stopped and disposed at the first tick, so the open
                    // attempt runs only once.
                    start.Stop();
                    start.Dispose();
                    if (HauptPcOeffnen()) { return; }
                    if (SpiritAppFenster.Oeffnen(_cfg, false) != null) { KlassischZeigen(""); }
                };
                start.Start();
            }
        }

        /// <summary>
        /// An explicit boolean false in pc_app_ansicht disables the app view; otherwise setup_done
        /// must be the boolean true. For example, pc_app_ansicht missing and setup_done true gives
        /// true, and a string "false" is not a bool, so it is ignored.
        /// </summary>
        private bool AppAnsicht()
        {
            object v;
            if (_cfg.TryGetValue("pc_app_ansicht", out v) && (v is bool) && !((bool)v)) { return false; }
            return _cfg.ContainsKey("setup_done") && (_cfg["setup_done"] is bool) && ((bool)_cfg["setup_done"]);
        }

        /// <summary>
        /// Order: a main PC's app view first, then the local app window. Only when the app view is
        /// off, or Oeffnen returns non-null, does the classic form appear.
        /// </summary>
        private void Zeigen()
        {
            if (AppAnsicht() && HauptPcOeffnen()) { return; }
            if (AppAnsicht() && SpiritAppFenster.Oeffnen(_cfg, false) == null) { return; }
            KlassischZeigen("");
        }

        // Auf dem Laptop: die App-Ansicht eines eingeschalteten Haupt-PCs oeffnen.
        private bool HauptPcOeffnen()
        {
            // Gives true only on a laptop that is not marked pc_eigenstaendig and finds a remote
            // PC that is not off and not a laptop, where OeffnenFern returns null. The loop stops
            // at the first such PC.
            try
            {
                object e;
                if (_cfg.TryGetValue("pc_eigenstaendig", out e) && (e is bool) && (bool)e) { return false; }
                if (MobileServer.GeraetArt() != "Laptop") { return false; } // der Laptop spiegelt den Haupt-PC

                foreach (Dictionary<string, object> pc in MobileServer.MeineComputer())
                {
                    // A missing key or a non-bool value throws here and lands in the catch, so the
                    // whole method returns false.
                    if ((bool)pc["hier"]) { continue; }
                    if (Convert.ToString(pc["zustand"]) == "aus") { continue; }
                    if (Convert.ToString(pc["art"]) == "Laptop") { continue; }
                    // A null result from OeffnenFern counts as success; a non-null result moves on
                    // to the next PC.
                    if (SpiritAppFenster.OeffnenFern(Convert.ToString(pc["name"])) == null) { return true; }
                }
            }
            catch { }
            return false;
        }

        // Die klassische Oberflaeche (Chat, Einstellungen, Verbindungen ...)
        internal void KlassischZeigen(string seite)
        {
            // Setting TopMost on and off around Activate pulls the window in front of other
            // applications without leaving it pinned on top.
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            // Front erzwingen
            TopMost = true;
            Activate();
            TopMost = false;
            // Only "conn" and "set" choose a page; any other value, including "", keeps the page
            // that was showing.
            if (seite == "conn") { ShowPage(PG_CONN); }
            else if (seite == "set") { ShowPage(PG_SET); }
        }

        private void BuildUi()
        {
            Look.Dpi(this);
            Text = "AI Spirit - Spirit Core Engine v2.64.1";
            Icon = Look.AppIcon();
            try { _tray.Text = "AI Spirit - Spirit Core Engine"; }
            catch { }
            ClientSize = new Size(1120, 730);
            MinimumSize = new Size(940, 620);

            Panel rootArea = new Panel();
            rootArea.Dock = DockStyle.Fill;
            rootArea.BackColor = Look.Bg;
            rootArea.Padding = new Padding(18, 14, 18, 14);
            // rootArea is added before side, so side docks Left first and rootArea's Fill takes
            // the space that is left.
            Controls.Add(rootArea);
            // Aufklappbare Seitenleiste ganz links
            Panel side = new Panel();
            side.Dock = DockStyle.Left;
            side.Width = 200;
            side.BackColor = Color.FromArgb(9, 15, 30);
            Controls.Add(side);
            _side = side;
            _navArea = new Panel();
            _navArea.Dock = DockStyle.Top;
            _navArea.BackColor = side.BackColor;
            _navArea.Height = 200;
            side.Controls.Add(_navArea);
            _btnCollapse = SideButton("☰", Lang.T("Hide menu", "Menü einklappen"));
            _btnCollapse.Click += delegate { _sideCollapsed = !_sideCollapsed; LayoutSide(); };
            _btnMy = SideButton("✱", Lang.T("Brain & files", "Gehirn & Unterlagen"));
            _btnMy.Click += delegate { ShowMySpirit(); };
            _btnNewChat = SideButton("✉", Lang.T("New chat", "Neuer Chat"));
            _btnNewChat.Click += delegate { ShowPage(PG_CHAT); StartNewChat(); _chatInput.Focus(); };
            _btnLive = SideButton("◉", Lang.T("Live conversation", "Live-Unterhaltung"));
            _btnLive.Click += delegate
            {
                // Live mode goes on only when Oeffnen returns non-null: it switches to chat, turns
                // on speech output and starts the mic unless it is already recording.
                string wvPfad = SpiritAppFenster.Oeffnen(_cfg, true);
                if (wvPfad != null)
                {
                    ShowPage(PG_CHAT);
                    if (_chkSpeak != null) { _chkSpeak.Checked = true; }
                    if (!Voice.Recording) { ToggleMic(); }
                }
            };
            _btnZwilling = SideButton("👤", Lang.T("My Spirit", "Mein Spirit"));
            _btnComm = SideButton("◎", Lang.T("Our Spirit", "Our Spirit"));
            _btnComm.Click += delegate { ShowCommunity(); };
            _btnZwilling.Click += delegate { ShowPage(PG_CHAT); StartZwillingChat(); _chatInput.Focus(); };
            _btnMore = SideButton("⋯", Lang.T("More", "Mehr"));
            _btnMore.Click += delegate { _moreOpen = !_moreOpen; LayoutSide(); };

            BuildStatusStrip();
            Look.Header(this, 84, "AI SPIRIT", "Spirit Core Engine v2.64.1   -   Free your mind. Get your Spirit.");

            // Page "navigation list". Chat now holds everything about your
            // Spirit: dialogue, voice, files, media, vault search.
            string[] pageNames = new string[]
            {
                Lang.T("Chat", "Chat"), Lang.T("Tasks", "Aufgaben"), Lang.T("Create", "Erstellen"),
                "Studio", Lang.T("Memory", "Gedächtnis"), Lang.T("Diary", "Tagebuch"),
                Lang.T("Imports", "Importe"), Lang.T("Connections", "Verbindungen"), Lang.T("Settings", "Einstellungen"),
                Lang.T("Help", "Hilfe"), Lang.T("Log", "Protokoll")
            };
            // Parallel to pageNames and must have the same length, 11, or the loop below indexes
            // past its end.
            string[] pageIcons = new string[] { "✉", "✓", "✎", "▶", "▤", "✍", "⇩", "⇄", "⚙", "?", "≡" };
            _pages = new Panel[pageNames.Length];
            _navButtons = new Button[pageNames.Length];
            for (int i = 0; i < pageNames.Length; i++)
            {
                Panel p = new Panel();
                p.Dock = DockStyle.Fill;
                p.BackColor = Look.Bg;
                p.Visible = false;
                rootArea.Controls.Add(p);
                _pages[i] = p;

                Button nav = new Button();
                nav.Text = "  " + pageIcons[i] + "   " + pageNames[i];
                // The Tag keeps icon and name apart from the padded Text, so code working with the
                // button can read either part.
                nav.Tag = new string[] { pageIcons[i], pageNames[i] };
                nav.TextAlign = ContentAlignment.MiddleLeft;
                nav.SetBounds(0, 0, 200, 38);
                nav.FlatStyle = FlatStyle.Flat;
                nav.FlatAppearance.BorderSize = 0;
                nav.FlatAppearance.MouseOverBackColor = Color.FromArgb(22, 34, 64);
                nav.Font = new System.Drawing.Font("Segoe UI", 10.5f, FontStyle.Bold);
                nav.ForeColor = Look.Muted;
                nav.BackColor = side.BackColor;
                // A per-iteration copy: the for variable i is shared by all delegates and would be
                // 11 when they run, making every button call ShowPage(11).
                int idx = i;
                nav.Click += delegate { ShowPage(idx); };
                _navArea.Controls.Add(nav);
                _navButtons[i] = nav;
            }

            _brainLabel = Look.L("", 14, 10, 180, 70, 8.5f, false, Look.Mint);
            _brainLabel.Visible = false;
            _navArea.Controls.Add(_brainLabel);
            UpdateBrainLabel();

            // The community and My Spirit pages are outside _pages and have no nav button; they
            // are reached through ShowCommunity and ShowMySpirit.
            _commPage = new Panel();
            _commPage.Dock = DockStyle.Fill;
            _commPage.BackColor = Look.Bg;
            _commPage.Visible = false;
            rootArea.Controls.Add(_commPage);
            BuildCommunityPage(_commPage);
            _myPage = new Panel();
            _myPage.Dock = DockStyle.Fill;
            _myPage.BackColor = Look.Bg;
            _myPage.Visible = false;
            rootArea.Controls.Add(_myPage);
            BuildMySpiritPage(_myPage);
            BuildChatPage(_pages[PG_CHAT]);
            // Kopf: Spirit klickbar (Profil), "..." als Menü oben rechts
            try { KopfBauen(); }
            catch { }
            try { EinrichtungEinplanen(); }
            catch { }
            // _sideHist is used only if something above created it; it is then added to the
            // sidebar on top of the other controls.
            if (_sideHist != null)
            {
                side.Controls.Add(_sideHist);
                _sideHist.BringToFront();
            }
            // LayoutSide runs after the nav buttons and history panel exist, since it arranges
            // them by the collapse and more flags.
            LayoutSide();
            BuildTasksPage(_pages[PG_TASKS]);
            BuildCreatePage(_pages[PG_CREATE]);
            BuildStudioPage(_pages[PG_STUDIO]);
            BuildVaultPage(_pages[PG_VAULT]);
            BuildDiaryPage(_pages[PG_DIARY]);
            BuildImportsPage(_pages[PG_IMPORTS]);
            BuildConnections(_pages[PG_CONN]);
            BuildSettingsPage(_pages[PG_SET]);
            BuildHelpPage(_pages[PG_HELP]);

            _txtStatus = new TextBox();
            _txtStatus.Multiline = true;
            _txtStatus.ReadOnly = true;
            _txtStatus.ScrollBars = ScrollBars.Vertical;
            _txtStatus.BackColor = Look.Panel;
            _txtStatus.ForeColor = Color.FromArgb(226, 232, 240);
            _txtStatus.BorderStyle = BorderStyle.None;
            _txtStatus.Font = new System.Drawing.Font("Consolas", 10f);
            _txtStatus.Dock = DockStyle.Fill;
            _pages[PG_LOG].Controls.Add(_txtStatus);
            ZurueckLeiste(_pages[PG_LOG]);
            // Live creation progress in the studio window:
            // every [render] line from the tools appears.
            Studio.Output += delegate (string line)
            {
                try
                {
                    if (_studioOut == null || _studioOut.IsDisposed) { return; }
                    _studioOut.BeginInvoke((Action)delegate
                    {
                        if (_studioOut.TextLength > 200000)
                        {
                            _studioOut.Text = _studioOut.Text.Substring(100000);
                        }
                        _studioOut.AppendText(line + "\r\n");
                    });
                }
                catch { }
            };

            ShowPage(PG_CHAT);

            // Status strip refresh; the connections page follows relay changes.
            Timer statusTick = new Timer();
            statusTick.Interval = 8000;
            // lastRelay is captured by the tick delegate, so the previous relay state carries over
            // from tick to tick.
            bool lastRelay = MobileServer.RelayOnline;
            statusTick.Tick += delegate
            {
                if (!Visible) { return; }
                RefreshStatus();
                bool nowRelay = MobileServer.RelayOnline;
                if (nowRelay != lastRelay)
                {
                    lastRelay = nowRelay;
                    if (_pages[PG_CONN].Visible) { RefreshConnections(); }
                }
            };
            statusTick.Start();
            ClearOldRedRequests();
            // Die Handy-App bekommt die Verbindungsuebersicht
            MobileServer.ConnSummary = new Func<List<object>>(PhoneConnSummary);
            // Acting changes come from the mobile side, so logging and both UI refreshes are
            // marshalled to the UI thread.
            MobileServer.ActingChanged += delegate
            {
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        bool an = SafetyLight.Online(_vaultDir);
                        LogLine(an ? Lang.T("Phone app: Spirit is online again.", "Handy-App: Spirit ist wieder online.")
                                   : Lang.T("Phone app: Spirit switched offline.", "Handy-App: Spirit auf offline gestellt."));
                        RefreshStatus();
                        RefreshPermUi();
                    });
                }
                catch { }
            };
            // Zugang (phone/browser app) starts automatically if it was once switched on.
            if (_cfg.ContainsKey("mobile_enabled") && Convert.ToString(_cfg["mobile_enabled"]).ToLowerInvariant() == "true")
            {
                string mErr = MobileServer.Start(_vaultDir, _cfg, new Action<string>(LogLine));
                MobileServer.SetLog(new Action<string>(LogLine));
                // A null error from Start means the server is running; otherwise the error text is
                // logged.
                LogLine(mErr == null
                    ? Lang.T("Phone app server running (port ", "Handy-App-Server läuft (Port ") + MobileServer.Port(_cfg) + ")."
                    : Lang.T("Phone app server error: ", "Fehler Handy-App-Server: ") + mErr);
            }
            // The relay starts once the phone app server is running.
            if (MobileServer.Running) { MobileServer.RelayStart(_vaultDir, _cfg, new Action<string>(LogLine)); }
            // Wacht-Helfer: laeuft der Zugang aus irgendeinem Grund nicht
            // (etwa Startversuch kam zu frueh), nimmt Spirit selbst den
            // Neustart wahr - alle 30 Sekunden, nur wenn der Zugang erlaubt
            // ist.
            System.Windows.Forms.Timer serverWacht = new System.Windows.Forms.Timer();
            serverWacht.Interval = 30000;
            serverWacht.Tick += delegate
            {
                if (!_running || MobileServer.Running) { return; }
                if (!_cfg.ContainsKey("mobile_enabled") || Convert.ToString(_cfg["mobile_enabled"]).ToLowerInvariant() != "true") { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        string err = MobileServer.Start(_vaultDir, _cfg, new Action<string>(LogLine));
                        if (err == null)
                        {
                            MobileServer.SetLog(new Action<string>(LogLine));
                            MobileServer.RelayStart(_vaultDir, _cfg, new Action<string>(LogLine));
                            try { this.BeginInvoke((Action)delegate { LogLine(Lang.T("Phone app server running (port ", "Handy-App-Server läuft (Port ") + MobileServer.Port(_cfg) + ") - " + Lang.T("after retry.", "nach Neuversuch.")); }); }
                            catch { }
                        }
                    }
                    catch { }
                });
            };
            serverWacht.Start();
            // Every new chat appears in the left list as soon as it arrives.
            MobileServer.Changed += delegate
            {
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        if (_curChat != null && _curChat.Messages.Count == 0) { RefreshChatList(); }
                    });
                }
                catch { }
            };
            // Was der Helfer entdeckt, erscheint sofort in der Statusleiste.
            SpiritHelfer.Changed += delegate
            {
                try { this.BeginInvoke((Action)delegate { RefreshStatus(); }); }
                catch { }
            };

            // Every 2 seconds: pending red-light requests and the PC banner.
            Timer redTick = new Timer();
            redTick.Interval = 2000;
            redTick.Tick += delegate
            {
                AskRedRequests();
                PcBanner();
            };
            redTick.Start();

            LogLine(Lang.T("Spirit Core Engine v2.64.1 ready.", "Spirit Core Engine v2.64.1 bereit."));
            // Stimme ohne Stillstand: Kokoro steht schon unsichtbar bereit,
            // wenn das Fenster da ist - nicht erst beim ersten Sprechen.
            try { Tts.KokoroWarm(); } catch { }
            LogLine(Lang.T("Safety light:              ", "Sicherheitsampel:          ") + SafetyLight.Name(SafetyLight.Mode(_cfg)));
            LogLine(Lang.T("Brain:                     ", "Gehirn:                    ") + BrainRouter.Describe(_cfg));
            LogLine(Lang.T("Local vault:               ", "Lokaler Datentresor:       ") + _vaultDir);
            // These two lines use the dictionary indexer, so _cfg must contain drive_handoff_dir
            // and http_port or BuildUi throws at this point.
            LogLine(Lang.T("Task folder:               ", "Auftragsordner:            ") + _cfg["drive_handoff_dir"].ToString());
            LogLine(Lang.T("Local API:                 http://127.0.0.1:", "Lokale API:                http://127.0.0.1:") + _cfg["http_port"].ToString());
            LogLine(Lang.T("Note: when you close the window, Spirit keeps running in the system tray (bottom right).", "Hinweis: Beim Schließen läuft Spirit weiter unten rechts im System-Tray."));
        }
    }
}
