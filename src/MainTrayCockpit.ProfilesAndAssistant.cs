/*
 * Lets the user switch the chat page between their own assistant, their digital copy and the
 * Spirits of friends. It also runs table generation, checks connection rows and walks a first-run
 * setup wizard page by page. The field _profFreund is the shared switch. It is null for the user's
 * own chats and holds a friend id otherwise, and the menu, the friend chat, the bubble colouring
 * and late network answers all read it. Slow work (friend questions, table runs, sign-in) runs on
 * background threads and comes back to the UI only through BeginInvoke. The wizard is a small
 * state machine over seite 0 to 4, redrawn after every step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        // Profil-Menue: man ist immer der eigene Spirit; ueber Freunde springt man in deren
        private void ProfilMenue()
        {
            // The menu is built new on every call, so the friend list and its groups always come
            // from a fresh fetch.
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;
            m.Font = new Font("Segoe UI", 10.5f);
            m.Items.Add(new ToolStripMenuItem("✨  Spirit  –  " + Lang.T("your assistant", "dein Assistent"), null, delegate { ProfilSpirit(); }));
            // The label uses whatever IchSpirit() returns for the user's copy.
            m.Items.Add(new ToolStripMenuItem("👤  " + IchSpirit() + "  –  " + Lang.T("your digital copy", "deine digitale Kopie"), null, delegate {
                // With _profFreund null, FreundFrageSenden declines, and any friend answer still
                // in flight is dropped by its id check.
                _profFreund = null;   // zurueck zum eigenen Spirit
                ShowPage(PG_CHAT);
                StartZwillingChat();  // Zwilling = du selbst, immer verfuegbar
                KopfFarbe();
                _chatInput.Focus();
            }));
            List<Dictionary<string, object>> freunde = new List<Dictionary<string, object>>();
            // If fetching friends throws, the menu still opens with only the own entries and the
            // add-person item.
            try { freunde = MobileServer.FreundeFuerPc(); } catch { }
            // nach Kreis gruppiert
            string[][] gruppen = { new string[] { "familie", Lang.T("Family", "Familie") }, new string[] { "freunde", Lang.T("Friends", "Freunde") }, new string[] { "bekannte", Lang.T("Acquaintances", "Bekannte") }, new string[] { "arbeit", Lang.T("Work", "Arbeit") } };
            foreach (string[] g in gruppen)
            {
                // A friend with no "gruppe" entry or a null one counts as "freunde". A group value
                // outside the four keys, for example "nachbarn", matches no circle and that friend
                // is not listed.
                List<Dictionary<string, object>> ner = freunde.FindAll(delegate (Dictionary<string, object> f) {
                    object o;
                    string s = f.TryGetValue("gruppe", out o) && o != null ? o.ToString() : "freunde";
                    return s == g[0];
                });
                // Circles with no members get neither a separator nor a header.
                if (ner.Count == 0) continue;
                m.Items.Add(new ToolStripSeparator());
                // The header is disabled so it acts as a caption and cannot be clicked.
                ToolStripMenuItem kopf = new ToolStripMenuItem(g[1]); kopf.Enabled = false; m.Items.Add(kopf);
                foreach (Dictionary<string, object> f in ner)
                {
                    // id and name are fresh locals on each pass, so each menu item's delegate
                    // keeps its own friend.
                    string id = Convert.ToString(f["id"]), name = Convert.ToString(f["name"]);
                    ToolStripMenuItem it = new ToolStripMenuItem("●  " + Lang.T("Spirit of ", "Spirit von ") + name, null, delegate { ProfilFreund(id, name); });
                    // Index 0 of the colour pair is the accent. FreundBlase uses index 1 as the
                    // bubble background.
                    it.ForeColor = PfFarbe(id)[0];
                    m.Items.Add(it);
                }
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem(Lang.T("+  Add person (Our Spirit)", "+  Person hinzufügen (Our Spirit)"), null, delegate { using (FreundeFenster ff = new FreundeFenster()) ff.ShowDialog(this); }));
            // The menu opens below _kopfProfil with its x offset at width minus 300, clamped to 0.
            // A width of 420 gives x 120, and a width of 250 gives x 0.
            m.Show(_kopfProfil, new Point((_kopfProfil.Width - 300 < 0) ? 0 : _kopfProfil.Width - 300, _kopfProfil.Height));
        }

        /// <summary>
        /// Returns to the user's own assistant and starts a fresh chat. The null reset must come
        /// before KopfFarbe so the header picks the own colours.
        /// </summary>
        void ProfilSpirit()
        {
            _profFreund = null;
            ShowPage(PG_CHAT);
            StartNewChat();
            KopfFarbe();
            _chatInput.Focus();
        }

        /// <summary>
        /// Friend id and name are set before any bubble is drawn, because FreundBlase reads both
        /// for the colour and the title.
        /// </summary>
        void ProfilFreund(string id, string name)
        {
            _profFreund = id;
            _profFreundName = name;
            ShowPage(PG_CHAT);
            // The chat area is cleared and _zwBan is hidden if it exists, so nothing from the
            // previous profile stays visible.
            _chatFlow.Controls.Clear();
            if (_zwBan != null) _zwBan.Visible = false;
            // bisherigen Austausch mit diesem Freund anzeigen
            foreach (object o in MobileServer.FreundChat(id))
            {
                // Entries that are not dictionaries are skipped. Only the user's questions and the
                // friend's answers are drawn, and any other von/art combination is ignored.
                Dictionary<string, object> n = o as Dictionary<string, object>;
                if (n == null) continue;
                string von = Convert.ToString(n["von"]), art = Convert.ToString(n["art"]);
                if (von == "ich" && art == "frage") AddBubble("user", Convert.ToString(n["text"]), -1);
                else if (von == "freund" && art == "antwort") FreundBlase(Convert.ToString(n["text"]));
            }
            // The hint appears only when the history produced no bubbles at all.
            if (_chatFlow.Controls.Count == 0) FreundBlase(Lang.T("Ask " + name + "'s Spirit something – it only tells what " + name + " has shared.", "Frag den Spirit von " + name + " etwas – er erzählt nur, was " + name + " freigegeben hat."));
            KopfFarbe();
            _chatInput.Focus();
        }

        // Antwort vom Spirit eines Freundes in dessen Farbe zeigen
        void FreundBlase(string text)
        {
            // The assistant bubble is created first and then recoloured. The panel and its direct
            // children get the friend's background, and every Label child gets the "Spirit of"
            // title in the accent colour. Any exception leaves the bubble with its default look.
            Panel blase = AddBubble("assistant", text, -1);
            try
            {
                Color[] farbe = PfFarbe(_profFreund);
                blase.BackColor = farbe[1];
                foreach (Control c in blase.Controls)
                {
                    c.BackColor = farbe[1];
                    if (c is Label)
                    {
                        c.Text = Lang.T("Spirit of ", "Spirit von ") + _profFreundName;
                        c.ForeColor = farbe[0];
                    }
                }
            }
            catch { }
        }

        // Frage an den Spirit des Freundes schicken; false, wenn gerade kein Freund gewaehlt ist
        bool FreundFrageSenden(string q)
        {
            // Returns false when no friend is selected and adds no bubble, so the caller decides
            // what to do with the text.
            if (_profFreund == null) return false;
            // The friend id is copied so the background request and the later check use the friend
            // chosen at send time, even if the user switches meanwhile.
            string id = _profFreund;
            AddBubble("user", q, -1);
            // This placeholder bubble is removed when the answer or error arrives.
            Panel warte = AddBubble("assistant", Lang.T("… asking …", "… frage nach …"), -1);
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> r = MobileServer.FreundSenden(id, q, true);
                // The friend's answer is used only when "ok" is present and true. Otherwise the
                // "error" text is shown, or "?" when neither key exists.
                string antwort = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]) ? Convert.ToString(r["antwort"]) : Convert.ToString(r.ContainsKey("error") ? r["error"] : "?");
                try
                {
                    // The result is handed back to the UI thread. If the form's handle is gone,
                    // BeginInvoke throws and the answer is dropped silently.
                    BeginInvoke(new Action(delegate {
                        try { _chatFlow.Controls.Remove(warte); } catch { }
                        // The placeholder is always removed. The answer is shown only if the same
                        // friend is still selected, so switching profiles discards late replies.
                        if (_profFreund == id) FreundBlase(antwort);
                    }));
                }
                catch { }
            });
            return true;
        }

        public static bool UiPreview = false;

        /// <summary>
        /// Eight colour pairs. The first colour of each pair is a bright accent for text and
        /// markers, the second a dark background for that friend's bubbles.
        /// </summary>
        static readonly Color[][] PfFarben = new Color[][] {
            new Color[] { Color.FromArgb(245, 158, 11),  Color.FromArgb(42, 31, 5) },
            new Color[] { Color.FromArgb(16, 185, 129),  Color.FromArgb(6, 37, 27) },
            new Color[] { Color.FromArgb(236, 72, 153),  Color.FromArgb(43, 11, 29) },
            new Color[] { Color.FromArgb(59, 130, 246),  Color.FromArgb(11, 26, 51) },
            new Color[] { Color.FromArgb(239, 68, 68),   Color.FromArgb(43, 12, 12) },
            new Color[] { Color.FromArgb(20, 184, 166),  Color.FromArgb(5, 33, 31) },
            new Color[] { Color.FromArgb(234, 179, 8),   Color.FromArgb(38, 32, 5) },
            new Color[] { Color.FromArgb(249, 115, 22),  Color.FromArgb(43, 19, 5) }
        };

        /// <summary>
        /// The chosen file is read as UTF-8 into txt. The name box is filled from the file name
        /// without extension only when it is blank, so "plot.md" gives "plot" and a name the user
        /// typed is kept.
        /// </summary>
        void TabelleTextLaden(Form f, TextBox txt, TextBox name)
        {
            using (OpenFileDialog o = new OpenFileDialog())
            {
                o.Filter = "Text|*.txt;*.md|*.*|*.*";
                if (o.ShowDialog(f) == DialogResult.OK)
                {
                    txt.Text = File.ReadAllText(o.FileName, Encoding.UTF8);
                    if (name.Text.Trim().Length == 0) name.Text = System.IO.Path.GetFileNameWithoutExtension(o.FileName);
                }
            }
        }

        /// <summary>
        /// The control values are read here on the UI thread, before the worker starts, because the
        /// worker must not touch WinForms controls directly.
        /// </summary>
        void TabelleStarten(Form f, TextBox story, TextBox name, CheckBox auto, Button go, Button load, Label st)
        {
            string story2 = story.Text, proj = name.Text;
            bool auto2 = auto.Checked;
            // Both buttons stay disabled until the completion callback re-enables them, on success
            // or on error, which prevents two runs at once.
            go.Enabled = false; load.Enabled = false;
            st.Text = Lang.T("Working… (about 20-60 seconds per page)", "Arbeite… (ca. 20-60 Sekunden pro Seite)");
            // The thread is marked as background so a long run does not keep the process alive
            // after the window closes.
            new Thread(delegate () {
                string err = null; string file = null;
                // Progress messages from StoryMode.Run are posted to the status label. Posting
                // failures are ignored, for instance after the form has been closed.
                try { file = StoryMode.Run(story2, proj, auto2, _vaultDir, _cfg, delegate (string m) { try { f.BeginInvoke(new Action(delegate { st.Text = m; })); } catch { } }, out err); }
                catch (Exception ex) { err = ex.Message; }
                try {
                    f.BeginInvoke(new Action(delegate {
                        go.Enabled = true; load.Enabled = true;
                        // A null file means failure. err comes either from Run's out parameter or
                        // from the caught exception's message.
                        if (file == null) { st.Text = Lang.T("Error: ", "Fehler: ") + err; return; }
                        st.Text = "✔ " + file;
                        // Answering Yes opens the finished file with its associated program, and a
                        // failure to open is ignored.
                        if (MessageBox.Show(f, Lang.T("Table ready:\n", "Tabelle fertig:\n") + file + Lang.T("\n\nOpen it now?", "\n\nJetzt öffnen?"), "AI Spirit", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        { try { Process.Start(file); } catch { } }
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // Handy-Zeile in den Verbindungen: Status im Hintergrund pruefen
        void TelefonZeilePruefen(Panel phRow)
        {
            // PhoneLink.Model() runs on the calling thread, and only the UI update is marshalled.
            // A null model means the phone is not connected.
            string model = PhoneLink.Model();
            try
            {
                BeginInvoke(new Action(delegate {
                    // The row may have been disposed by a connections refresh before this runs, so
                    // the update is skipped in that case.
                    if (phRow.IsDisposed) return;
                    // Children are addressed by position: index 0 is the status marker and index 2
                    // is the description text. This depends on the order the row was built in.
                    phRow.Controls[0].ForeColor = model != null ? Look.Mint : Color.FromArgb(100, 116, 139);
                    phRow.Controls[2].Text = model != null ? Lang.T("Connected: ", "Verbunden: ") + model : Lang.T("Not connected right now - turn on 'Wireless debugging' or pair again.", "Gerade nicht verbunden - 'Kabelloses Debugging' einschalten oder neu koppeln.");
                }));
            }
            catch { }
        }

        // Tailscale-Zeile in den Verbindungen: installiert / angemeldet pruefen
        void TailscaleZeilePruefen(Panel tsRow)
        {
            bool inst = MobileServer.TailscaleInstalled();
            // The second check is made only when the first reports installed, because &&
            // short-circuits.
            bool up = inst && MobileServer.TailscaleUp();
            try
            {
                BeginInvoke(new Action(delegate {
                    if (tsRow.IsDisposed) return;
                    // Three states give three marker colours: signed in, installed but not signed
                    // in, and not installed.
                    tsRow.Controls[0].ForeColor = up ? Look.Mint : inst ? Color.FromArgb(251, 191, 36) : Color.FromArgb(100, 116, 139);
                    tsRow.Controls[2].Text = up ? Lang.T("Connected - direct private connection available.", "Verbunden - direkte private Verbindung verfügbar.") : inst ? Lang.T("Installed, not signed in.", "Installiert, nicht angemeldet.") : Lang.T("Not installed - only needed if you prefer a direct connection.", "Nicht installiert - nur nötig, wenn du eine direkte Verbindung möchtest.");
                    // Index 3 is the row's action control. It reads "Install" when nothing is
                    // installed and "Show address" when signed in. When installed but not signed
                    // in, its text is left as it was.
                    if (!inst)
                    {
                        tsRow.Controls[3].Text = Lang.T("Install", "Installieren");
                        return;
                    }
                    if (up) tsRow.Controls[3].Text = Lang.T("Show address", "Adresse zeigen");
                }));
            }
            catch { }
        }

        void HelferEntfernen(string hid, string hname)
        {
            // The log line is written only when RemoveHelper reports success. Both refreshes run
            // either way so the lists match the current state.
            if (MobileServer.RemoveHelper(_vaultDir, _cfg, hid, Lang.T("on the PC", "am PC")))
                LogLine(Lang.T("Helper removed: ", "Helfer entfernt: ") + hname);
            RefreshConnections();
            RefreshStatus();
        }

        // Fuenf Klicks innerhalb von vier Sekunden schalten den Entwickler-Modus um
        private sealed class VersionsKlicks
        {
            public int verClicks;
            public DateTime verFirst;
            public MainTrayCockpit cockpit;

            public void Klick(object sender, EventArgs e)
            {
                // The four-second window counts from the first click, not the last. Clicks at 0,
                // 1, 2, 3 and 3.5 s toggle the mode; a click after 4 s starts a new count. Since
                // verFirst starts at its default value, the very first click always opens a new
                // window.
                if ((DateTime.Now - verFirst).TotalSeconds > 4)
                {
                    verClicks = 0;
                    verFirst = DateTime.Now;
                }
                // The prefix increment makes the fifth click in the window the one that toggles,
                // and the count is reset so the next five can toggle back.
                if (++verClicks < 5) return;
                verClicks = 0;
                // The new value is the negation of SpiritDev.On. It is written to the config and
                // saved before the user is asked about restarting.
                bool an = !SpiritDev.On;
                cockpit._cfg["entwickler_modus"] = an;
                CoreGuard.SaveConfig(cockpit._vaultDir, cockpit._cfg);
                cockpit.LogLine(an ? Lang.T("Developer mode on.", "Entwickler-Modus an.") : Lang.T("Developer mode off.", "Entwickler-Modus aus."));
                if (MessageBox.Show(cockpit, (an ? Lang.T("Developer mode is ON.", "Entwickler-Modus ist AN.") : Lang.T("Developer mode is OFF.", "Entwickler-Modus ist AUS.")) + "\n\n" + Lang.T("Restart Spirit now?", "Spirit jetzt neu starten?"), "AI Spirit", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // A new instance is started with "--restart" before this one stops. If that
                    // start fails, the current process still exits.
                    try { Process.Start(Process.GetCurrentProcess().MainModule.FileName, "--restart"); } catch { }
                    cockpit._running = false;
                    try { cockpit._tg.Stop(); } catch { }
                    Application.Exit();
                }
            }
        }

        // Einrichtungs-Assistent: Willkommen, Gehirn, Handy, Kennenlernen, Fertig
        private sealed partial class EinrichtungsAssistent
        {
            public Form f;
            public Label kopf;
            public Label unter;
            public Label schritt;
            public Panel inhalt;
            public Button weiter;
            public Button spaeter;
            public Button zurueck;
            /// <summary>
            /// Current page: 0 welcome, 1 brain, 2 phone, 3 get to know, 4 done.
            /// </summary>
            public int seite;
            /// <summary>
            /// Page code creates cards through karte, and the navigation handlers redraw through
            /// zeigen.
            /// </summary>
            public Func<string, string, Color, EventHandler, Label> karte;
            public Action zeigen;
            public Action gehirnOk;
            public MainTrayCockpit cockpit;

            // eine klickbare Karte; liefert das Status-Feld rechts oben
            public Label KarteAnlegen(string titel, string text, Color farbe, EventHandler klick)
            {
                Panel p = new Panel();
                // Each card adds three controls (the panel plus two hidden labels), so Count / 3
                // is the number of cards already placed. The third card gets y = 6 / 3 * 116 =
                // 232, and a height of 106 leaves a 10-pixel gap.
                p.SetBounds(0, inhalt.Controls.Count / 3 * 116, 664, 106);
                p.BackColor = Look.Panel; p.Cursor = Cursors.Hand;
                Label t = Look.L(titel, 18, 12, 620, 28, 13f, true, Color.White);
                Label d = Look.L(text, 18, 44, 620, 44, 10f, false, Look.Muted);
                Label status = Look.L("", 420, 14, 230, 24, 9.5f, true, Look.Mint);
                status.TextAlign = ContentAlignment.MiddleRight;
                Panel bal = new Panel(); bal.SetBounds(0, 0, 6, 106); bal.BackColor = farbe;
                p.Controls.AddRange(new Control[] { bal, t, d, status });
                // Clicks on the panel, title and description trigger the card. The colour bar and
                // the status label are not wired.
                foreach (Control c in new Control[] { p, t, d }) c.Click += klick;
                inhalt.Controls.Add(p);
                inhalt.Controls.Add(new Label() { Visible = false }); // WinForms-Layout mit 3 pro Zeile
                inhalt.Controls.Add(new Label() { Visible = false });
                // The status label is returned so page code can write progress into it later, as
                // in s1, s2, s3 and h.s.
                return status;
            }

            /// <summary>
            /// Turns the next button green. SeiteZeigen resets it to blue on every page, so the
            /// green lasts only until the next redraw.
            /// </summary>
            public void WeiterBereit()
            {
                weiter.Text = Lang.T("Next  ›", "Weiter  ›");
                weiter.BackColor = Color.FromArgb(16, 185, 129);
            }

            public void SeiteZeigen()
            {
                // Clearing inhalt also resets the card row count that KarteAnlegen uses for
                // positioning.
                inhalt.Controls.Clear();
                weiter.BackColor = Color.FromArgb(2, 132, 199);
                // "Later" is offered on steps 1 to 3, and "Back" on every page except the welcome
                // page.
                spaeter.Visible = seite > 0 && seite < 4;
                zurueck.Visible = seite > 0;
                schritt.Top = 4;
                // The welcome and done pages show no step counter, so the three middle pages read
                // as steps 1 to 3.
                schritt.Text = seite == 0 || seite == 4 ? "" : Lang.T("Step " + seite + " of 3", "Schritt " + seite + " von 3");
                if (seite == 0)
                {
                    kopf.Text = Lang.T("Welcome to AI Spirit!", "Willkommen bei AI Spirit!");
                    unter.Text = Lang.T("Your personal assistant on this PC. Three short steps and Spirit is ready – everything stays on your computer.", "Dein persönlicher Assistent auf diesem PC. Drei kurze Schritte, dann ist Spirit bereit – alles bleibt auf deinem Rechner.");
                    // The welcome cards have empty click handlers and only preview the three
                    // steps.
                    karte("● " + Lang.T("1. Give Spirit a brain", "1. Spirit ein Gehirn geben"), Lang.T("So Spirit can think and answer.", "Damit Spirit denken und antworten kann."), Look.Cyan, delegate { });
                    karte("● " + Lang.T("2. Connect your phone", "2. Handy verbinden"), Lang.T("Talk to Spirit from anywhere.", "Mit Spirit von überall reden."), Color.FromArgb(124, 58, 237), delegate { });
                    karte("● " + Lang.T("3. Let Spirit get to know you", "3. Spirit lernt dich kennen"), Lang.T("The more Spirit knows, the better it helps.", "Je mehr Spirit weiß, desto besser hilft er."), Color.FromArgb(16, 185, 129), delegate { });
                    weiter.Text = Lang.T("Let's go  ›", "Los geht's  ›");
                    return;
                }
                if (seite == 1)
                {
                    // A new GehirnWahl is made on each visit, so its status labels always belong
                    // to the cards just drawn.
                    GehirnWahl g = new GehirnWahl();
                    g.assistent = this;
                    kopf.Text = Lang.T("Give Spirit a brain", "Gib Spirit ein Gehirn");
                    unter.Text = Lang.T("Choose ONE. If you're unsure: take the first one – free and done in one click.", "Wähle EINS. Wenn du unsicher bist: nimm das erste – kostenlos und mit einem Klick fertig.");
                    g.s1 = karte("⚡  " + Lang.T("Sign in with Google – free (recommended)", "Mit Google anmelden – kostenlos (empfohlen)"), Lang.T("Click here: a page opens – choose “Continue with Google”, then click “Authorize”. Done – Spirit fills in the rest.", "Hier klicken: eine Seite öffnet sich – „Mit Google fortfahren“ wählen, dann „Authorize“ klicken. Fertig – den Rest trägt Spirit selbst ein."), Look.Cyan, g.GoogleKlick);
                    g.s2 = karte("◆  " + Lang.T("I have Claude", "Ich habe Claude"), Lang.T("Spirit connects to your Claude app. Tip: also take “Sign in with Google”, so Spirit can answer on your phone too.", "Spirit verbindet sich mit deiner Claude-App. Tipp: zusätzlich „Mit Google anmelden“ nehmen, damit Spirit auch am Handy antwortet."), Color.FromArgb(124, 58, 237), g.ClaudeKlick);
                    g.s3 = karte("■  " + Lang.T("Completely private on my PC", "Ganz privat auf meinem PC"), Lang.T("Needs the free program LM Studio and a good graphics card. Nothing goes to the internet.", "Braucht das kostenlose Programm LM Studio und eine gute Grafikkarte. Nichts geht ins Internet."), Look.Mint, g.LokalKlick);
                    return;
                }
                if (seite == 2)
                {
                    HandySeite h = new HandySeite();
                    h.assistent = this;
                    kopf.Text = Lang.T("Connect your phone", "Verbinde dein Handy");
                    unter.Text = Lang.T("Get the AI Spirit app, then scan the code. Talk to Spirit from anywhere – your PC just has to be on.", "Hol dir die AI-Spirit-App und scanne den Code. Dann redest du von überall mit Spirit – dein PC muss nur an sein.");
                    // The single card's status label goes to h.s for QrZeigen to update.
                    h.s = karte("● " + Lang.T("Show QR code", "QR-Code zeigen"), Lang.T("Scan the code INSIDE the AI Spirit app (not with the camera). No app yet? The phone camera works too – then tap “Add to home screen”.", "Den Code IN der AI-Spirit-App scannen (nicht mit der Kamera). Noch keine App? Dann geht auch die Handy-Kamera – danach „Zum Startbildschirm hinzufügen“ tippen."), Color.FromArgb(124, 58, 237), h.QrZeigen);
                    return;
                }
                if (seite == 3)
                {
                    kopf.Text = Lang.T("Let Spirit get to know you", "Lass Spirit dich kennenlernen");
                    unter.Text = Lang.T("Optional. Spirit also learns while you chat. Everything stays on your computer.", "Freiwillig. Spirit lernt auch beim Chatten. Alles bleibt auf deinem Rechner.");
                    karte("● " + Lang.T("Get to know me", "Lern mich kennen"), Lang.T("Spirit looks through your notes and mails on this PC and finds out who you are.", "Spirit schaut sich deine Notizen und Mails auf diesem PC an und findet heraus, wer du bist."), Color.FromArgb(16, 185, 129), delegate {
                        try
                        {
                            // The confirmation box appears only if Starten returns without
                            // throwing. Any exception is swallowed and nothing is shown.
                            SpiritSteckbrief.Starten(cockpit._vaultDir, cockpit._cfg, true);
                            MessageBox.Show(f, Lang.T("Spirit starts getting to know you – this takes a few minutes in the background.", "Spirit lernt dich jetzt kennen – das dauert ein paar Minuten im Hintergrund."), "AI Spirit");
                        }
                        catch { }
                    });
                    karte("● " + Lang.T("Bring my Google data", "Meine Google-Daten holen"), Lang.T("Opens Google's export page. When the ZIP arrives by mail, just give it to Spirit (Menu › My Spirit › Imports).", "Öffnet Googles Export-Seite. Wenn die ZIP per Mail kommt, gib sie Spirit (Menü › Mein Spirit › Importe)."), Look.Cyan, delegate {
                        try { Process.Start("https://takeout.google.com/"); } catch { }
                    });
                    return;
                }
                // Every seite other than 0 to 3 ends here on the done page.
                kopf.Text = Lang.T("Done!", "Fertig!");
                unter.Text = Lang.T("Just say hello to Spirit – type in the chat or tap “Live” to talk.", "Sag Spirit einfach Hallo – schreib in den Chat oder tippe auf „Live“, um zu reden.");
                weiter.Text = Lang.T("Start chatting", "Loslegen");
            }

            public void WeiterKlick(object sender, EventArgs e)
            {
                // Only from the done page does the next button mark setup as finished, save the
                // config and close the dialog.
                if (seite >= 4)
                {
                    cockpit._cfg["setup_done"] = true;
                    CoreGuard.SaveConfig(cockpit._vaultDir, cockpit._cfg);
                    f.Close();
                    return;
                }
                seite++;
                zeigen();
            }

            public void SpaeterKlick(object sender, EventArgs e)
            {
                // Skips the current step without saving anything. Because the button shows only on
                // pages 1 to 3, the highest page it can reach is 4.
                seite++;
                zeigen();
            }

            public void ZurueckKlick(object sender, EventArgs e)
            {
                // On the welcome page, Back does nothing.
                if (seite > 0)
                {
                    seite--;
                    zeigen();
                }
            }

            // Seite 1: je ein Klick fuer ein Gehirn
            internal sealed partial class GehirnWahl
            {
                public EinrichtungsAssistent assistent;
                public Label s1;
                public Label s2;
                public Label s3;

                public void GoogleKlick(object sender, EventArgs e)
                {
                    // The status is updated first, then GoogleAnmelden runs on a pool thread so
                    // the wizard stays responsive during sign-in.
                    s1.Text = Lang.T("Browser opening …", "Browser öffnet sich …");
                    s1.ForeColor = Look.Muted;
                    ThreadPool.QueueUserWorkItem(GoogleAnmelden);
                }

                public void ClaudeKlick(object sender, EventArgs e)
                {
                    // When the desktop app is missing, its download page is opened and the method
                    // returns without changing the config.
                    if (!BrainRouter.ClaudeDesktopInstalled())
                    {
                        try { Process.Start("https://claude.ai/download"); } catch { }
                        s2.Text = Lang.T("Install Claude, then click again", "Claude installieren, dann nochmal klicken");
                        s2.ForeColor = Look.Muted;
                        return;
                    }
                    try
                    {
                        // eigenes Programm -> einmal verkabeln, danach reicht ein Neustart von Claude
                        OneClickConfigurator.RunInstallSetup(assistent.cockpit._vaultDir, assistent.cockpit._cfg, Process.GetCurrentProcess().MainModule.FileName);
                        // "gehirn" is switched only when BrainRouter.Key yields an empty string,
                        // so an existing key-based choice is kept. The config is saved either way.
                        if (BrainRouter.Key(assistent.cockpit._cfg).Length == 0) assistent.cockpit._cfg["gehirn"] = "claude_desktop";
                        CoreGuard.SaveConfig(assistent.cockpit._vaultDir, assistent.cockpit._cfg);
                        s2.Text = "✓ " + Lang.T("Connected – restart Claude", "Verbunden – Claude neu starten");
                        s2.ForeColor = Look.Mint;
                        // On success the wizard is told a brain is set up. Any exception from the
                        // steps above shows its message in the status label in a red tone instead.
                        assistent.gehirnOk();
                    }
                    catch (Exception ex)
                    {
                        s2.Text = ex.Message;
                        s2.ForeColor = Color.FromArgb(251, 113, 133);
                    }
                }
            }
        }
    }
}
