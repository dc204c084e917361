/*
 * Builds and drives the chat start-up, community, tasks and studio pages of the tray window.
 * StartNewChat, StartZwillingChat and OpenChat swap _curChat and point _chatHistory at its message
 * list, then refill _chatFlow and call ZwUi to sync the banner and button colours; all three do
 * nothing while _chatBusy is set. The tasks page lists TaskBoard entries in a ListView, each
 * item's Tag holding the path that a double-click opens. The studio page keeps _studioList and
 * _pipes aligned by index: RefreshStudio reloads from Studio.Load, a selection change fires
 * ShowPipeline, and RunPipeline passes the chosen step, or -1 for all, to Studio.Start. Prompt is
 * the shared modal text input for new tasks and new pipelines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        /// <summary>
        /// Creates a fresh chat record and makes it current, unless a reply is in progress
        /// (_chatBusy), in which case nothing changes.
        /// </summary>
        void StartNewChat()
        {
            if (_chatBusy) return;
            _curChat = ChatStore.New();
            // _chatHistory is pointed at the new record's own message list, not a separate list.
            _chatHistory = _curChat.Messages;
            _chatFlow.Controls.Clear();
            // Runs ZwUi before the greeting so the twin banner is hidden and the New chat button
            // highlighted for an ordinary chat.
            ZwUi();
            // The greeting depends on the brain mode. In claude_desktop mode it says answers here
            // come from the cloud key when BrainRouter.Key is non-empty, otherwise from a local
            // AI. In any other mode it names the current brain via BrainRouter.Describe.
            if (BrainRouter.Mode(_cfg) == "claude_desktop")
                ChatAppend("Spirit", Lang.T(
                    "Your main brain is Claude Desktop - there you have full access to my tools (in Claude: '+' then 'Start Spirit mode'). Here in this window I answer ",
                    "Dein Hauptgehirn ist Claude Desktop - dort hast du vollen Zugriff auf meine Werkzeuge (in Claude auf '+' und 'Spirit-Modus starten'). Hier im Fenster antworte ich dir ")
                    + (BrainRouter.Key(_cfg).Length > 0 ? Lang.T("via your cloud key.", "über deinen Cloud-Schlüssel.") : Lang.T("via the local AI, if LM Studio or Ollama is running.", "über die lokale KI, falls LM Studio oder Ollama läuft.")));
            else
                ChatAppend("Spirit", Lang.T("Hi! Just write to me (Enter = send, Shift+Enter = new line). I'm currently answering with: ", "Hallo! Schreib mir einfach (Enter = senden, Umschalt+Enter = neue Zeile). Ich antworte gerade mit: ") + BrainRouter.Describe(_cfg) + ".");
            // Refreshes the side list so the new chat appears there.
            RefreshChatList();
        }

        /// <summary>
        /// The community page is not one of _pages, so besides hiding every entry of _pages this
        /// also resets the New chat, twin and My buttons and hides _myPage, each only if it exists,
        /// before highlighting _btnComm in cyan.
        /// </summary>
        void ShowCommunity()
        {
            for (int i = 0; i < _pages.Length; i++) { _pages[i].Visible = false; _navButtons[i].BackColor = Color.FromArgb(9, 15, 30); _navButtons[i].ForeColor = Look.Muted; }
            foreach (Button b in new[] { _btnNewChat, _btnZwilling }) if (b != null) { b.ForeColor = Look.Muted; b.BackColor = Color.FromArgb(9, 15, 30); }
            if (_myPage != null) _myPage.Visible = false;
            if (_btnMy != null) { _btnMy.ForeColor = Look.Muted; _btnMy.BackColor = Color.FromArgb(9, 15, 30); }
            _commPage.Visible = true;
            _commPage.BringToFront();
            _btnComm.ForeColor = Look.Cyan;
            _btnComm.BackColor = Color.FromArgb(20, 32, 62);
        }

        /// <summary>
        /// Adds the scrolling flow panel first and the title after it; WinForms docks later-added
        /// controls first, so anything docked by Title claims its edge before the filled panel
        /// takes the rest.
        /// </summary>
        void BuildCommunityPage(Panel pg)
        {
            FlowLayoutPanel fl = new FlowLayoutPanel();
            fl.Dock = DockStyle.Fill;
            fl.FlowDirection = FlowDirection.TopDown;
            fl.WrapContents = false;
            fl.AutoScroll = true;
            fl.BackColor = Look.Bg;
            fl.Padding = new Padding(4, 8, 4, 8);
            pg.Controls.Add(fl);
            Title(pg, Lang.T("Our Spirit · Community", "Our Spirit · Community"));
            // Card builder with parameters: heading, body text, coming-soon flag, button caption
            // and click handler. A null caption means no button and a 100 px card instead of 128
            // px. The flag adds a lavender "Coming soon" label at the right edge.
            Action<string, string, bool, string, EventHandler> card = (kopf, text, bald, knopf, klick) =>
            {
                Panel p = new Panel(); p.Width = 640; p.Height = knopf != null ? 128 : 100; p.BackColor = Look.Panel; p.Margin = new Padding(0, 0, 0, 12);
                p.Controls.Add(Look.L(kopf, 16, 12, 460, 26, 12f, true, Color.White));
                if (bald)
                {
                    Label b = Look.L(Lang.T("Coming soon", "Kommt bald"), 500, 14, 120, 22, 8.5f, true, Color.FromArgb(196, 181, 253));
                    b.TextAlign = ContentAlignment.MiddleRight; p.Controls.Add(b);
                }
                p.Controls.Add(Look.L(text, 16, 42, 600, 50, 9.5f, false, Look.Muted));
                if (knopf != null) { Button b2 = Look.B(knopf, 16, 88, 220, Color.FromArgb(2, 132, 199)); b2.Click += klick; p.Controls.Add(b2); }
                fl.Controls.Add(p);
            };
            card(Lang.T("👨‍👩‍👧  Friends & family", "👨‍👩‍👧  Freunde & Familie"), Lang.T("Invite family and friends: they chat with Spirit in their own chat - without access to your private things.", "Lade Familie und Freunde ein: Sie schreiben mit Spirit in ihrem eigenen Chat – ohne Zugriff auf deine privaten Sachen."), false, Lang.T("Invite", "Einladen"), (s, e) => InviteHelper());
            // The friends window is modal and disposed by the using block once it closes. The
            // third card opens the same window.
            card(Lang.T("👥  Friends", "👥  Freunde"), Lang.T("Connect your Spirit with your friends' Spirits: write to each other – or ask their Spirit (it only tells what they share).", "Verbinde deinen Spirit mit den Spirits deiner Freunde: schreibt euch – oder fragt den Spirit des anderen (er erzählt nur, was freigegeben ist)."), false, Lang.T("Open friends", "Freunde öffnen"), (s, e) => { using (FreundeFenster f = new FreundeFenster()) f.ShowDialog(this); });
            card(Lang.T("💪  Share computing power", "💪  Rechenkraft teilen"), Lang.T("A friend without a strong PC? Open Friends, pick them and tick 'May use my computing power' - their Spirit then uses your AI and sees nothing of yours.", "Ein Freund ohne starken PC? Öffne Freunde, wähle ihn und setz den Haken „Darf meine Rechenkraft nutzen“ – sein Spirit nutzt dann deine KI und sieht nichts von dir."), false, Lang.T("Open friends", "Freunde öffnen"), (s, e) => { using (FreundeFenster f = new FreundeFenster()) f.ShowDialog(this); });
            // When MobileServer.GastBereit() is false, this card shows "Coming soon" and gets a
            // null caption and null handler, so it has no button. The EventHandler cast lets the
            // conditional pair the lambda with null.
            card(Lang.T("🎮  Lend your computer & play", "🎮  Computer leihen & zocken"), Lang.T("Friends play their own games on your PC while you don't need it - in their own locked guest account. Switch it on per friend under Friends.", "Freunde spielen ihre eigenen Spiele auf deinem PC, wenn du ihn nicht brauchst – in einem eigenen, abgeschlossenen Gast-Konto. Pro Freund einschalten unter Freunde."), !MobileServer.GastBereit(), MobileServer.GastBereit() ? Lang.T("Open friends", "Freunde öffnen") : null, MobileServer.GastBereit() ? (EventHandler)((s, e) => { using (FreundeFenster f = new FreundeFenster()) f.ShowDialog(this); }) : null);
            // Always marked coming soon and never given a button.
            card("💞  Soulmate", Lang.T("Once there are enough Spirits, they find people who really match you.", "Wenn genug Spirits da sind, finden sie Menschen, die wirklich zu dir passen."), true, null, null);
        }

        /// <summary>
        /// Same flow as StartNewChat, but with a record from ChatStore.NewZwilling. ZwUi then sees
        /// its Zwilling flag, shows the banner and highlights the twin button.
        /// </summary>
        void StartZwillingChat()
        {
            if (_chatBusy) return;
            _curChat = ChatStore.NewZwilling();
            _chatHistory = _curChat.Messages;
            _chatFlow.Controls.Clear();
            ZwUi();
            ChatAppend("Spirit", Lang.T(
                "Hi, it's me - your Spirit, your digital copy. I answer like you would: in the first person, from your own notes, chats and memories. If I don't know something about you, I say so honestly.",
                "Hi, ich bin's – dein Spirit, deine digitale Kopie. Ich antworte so, wie du selbst antworten würdest: in der Ich-Form, aus deinen eigenen Notizen, Chats und Erinnerungen. Was ich über dich nicht weiß, sage ich ehrlich."));
            RefreshChatList();
        }

        /// <summary>
        /// Syncs the header colour, the twin banner and the two chat buttons with the current chat.
        /// It also clears _profFreund, so any friend profile set before does not carry over to the
        /// chat being shown.
        /// </summary>
        void ZwUi()
        {
            _profFreund = null;
            // Errors from the header colouring are swallowed, so the rest of the UI update still
            // runs.
            try { KopfFarbe(); } catch { }
            bool zw = _curChat != null && _curChat.Zwilling;
            if (_zwBan != null) _zwBan.Visible = zw;
            if (zw && _zwBan != null)
            {
                // SpiritFortschritt.Berechne reads the vault on a pool thread. Its result supplies
                // "prozent", "tipp_en" and "tipp_de". The banner text is set through BeginInvoke
                // because controls may only be touched on the UI thread. Any exception is
                // swallowed and the banner keeps its previous text.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        Dictionary<string, object> f = SpiritFortschritt.Berechne(_vaultDir);
                        string t = Lang.T(
                            "  👤  MY SPIRIT · " + f["prozent"] + " % you  –  your digital copy. Your assistant Spirit is under 'New chat'.\r\n       Next step: " + f["tipp_en"],
                            "  👤  MEIN SPIRIT · " + f["prozent"] + " % du  –  deine digitale Kopie. Dein Assistent Spirit ist unter „Neuer Chat“.\r\n       Nächster Schritt: " + f["tipp_de"]);
                        this.BeginInvoke((Action)(() => { _zwBan.Text = t; }));
                    }
                    catch { }
                });
            }
            // Highlights apply only while the chat page is visible. Example: opening a twin chat
            // from another page leaves the twin button muted and does not touch New chat.
            bool home = _pages != null && _pages[PG_CHAT].Visible;
            if (_btnZwilling != null)
            {
                _btnZwilling.ForeColor = (zw && home) ? Color.FromArgb(196, 181, 253) : Look.Muted;
                _btnZwilling.BackColor = (zw && home) ? Color.FromArgb(46, 26, 84) : Color.FromArgb(9, 15, 30);
            }
            if (_btnNewChat != null && home)
            {
                _btnNewChat.ForeColor = zw ? Look.Muted : Look.Cyan;
                _btnNewChat.BackColor = zw ? Color.FromArgb(9, 15, 30) : Color.FromArgb(20, 32, 62);
            }
        }

        /// <summary>
        /// Opens an existing chat, ignored while a reply is in progress. Layout is suspended while
        /// the bubbles are rebuilt and resumed once, which avoids a relayout per bubble.
        /// </summary>
        void OpenChat(ChatRecord c)
        {
            if (_chatBusy) return;
            _curChat = c;
            _chatHistory = c.Messages;
            _chatFlow.SuspendLayout();
            _chatFlow.Controls.Clear();
            // Only the last 120 messages get bubbles. Example: with 500 messages, from = 380 and
            // indices 380 to 499 are drawn. Each bubble still receives its index in the full list.
            int from = Math.Max(0, c.Messages.Count - 120); // very long chats render fast this way
            for (int i = from; i < c.Messages.Count; i++) AddBubble(c.Messages[i][0], c.Messages[i][1], i);
            _chatFlow.ResumeLayout();
            // Scrolls to the newest bubble, which is the last control added.
            if (_chatFlow.Controls.Count > 0) _chatFlow.ScrollControlIntoView(_chatFlow.Controls[_chatFlow.Controls.Count - 1]);
            ZwUi();
        }

        // ===== Tasks =====
        void BuildTasksPage(Panel pg)
        {
            // MakeList takes header and width pairs, giving three columns: status 100, task 430
            // and time 140.
            _taskList = MakeList(new[] { Lang.T("Status", "Status"), "100", Lang.T("Task / result", "Auftrag / Ergebnis"), "430", Lang.T("Time", "Zeit"), "140" });
            _taskList.Dock = DockStyle.Fill;
            // The item's Tag holds the task's path. Only the first selected item is opened.
            _taskList.DoubleClick += delegate { if (_taskList.SelectedItems.Count > 0) OpenPath(_taskList.SelectedItems[0].Tag as string); };
            Panel info = Bar(64);
            info.Controls.Add(Look.L(Lang.T("Tasks arrive from your phone or other AIs. Spirit does them automatically - results appear here. Double-click opens.", "Aufträge kommen vom Handy oder aus anderen KIs. Spirit erledigt sie automatisch - Ergebnisse erscheinen hier. Doppelklick öffnet."), 0, 0, 820, 40, 9.5f, false, Look.Muted));
            Panel btns = Bar(46);
            Button bNew = Look.B(Lang.T("+ New task", "+ Neuer Auftrag"), 0, 4, 170, Color.FromArgb(16, 185, 129));
            bNew.Click += delegate
            {
                string txt = Prompt(Lang.T("What should Spirit look up in your vault?", "Was soll Spirit in deinen Unterlagen nachsehen?"));
                if (string.IsNullOrEmpty(txt)) return;
                // TaskBoard.Create returns null when no task folder is set up. That case is logged
                // as a hint, and the list is refreshed either way.
                string p = TaskBoard.Create(_cfg, txt);
                LogLine(p == null ? Lang.T("No task folder set up (Connections > Task folder).", "Kein Auftragsordner eingerichtet (Verbindungen > Auftragsordner).") : Lang.T("Task created: ", "Auftrag angelegt: ") + p);
                RefreshTasks();
            };
            Button bRef = Look.B(Lang.T("Refresh", "Aktualisieren"), 180, 4, 140, Color.FromArgb(51, 65, 85));
            bRef.Click += delegate { RefreshTasks(); };
            Button bOpen = Look.B(Lang.T("Open folder", "Ordner öffnen"), 330, 4, 160, Color.FromArgb(51, 65, 85));
            bOpen.Click += delegate { OpenPath(TaskBoard.Root(_cfg)); };
            btns.Controls.Add(bNew); btns.Controls.Add(bRef); btns.Controls.Add(bOpen);
            pg.Controls.Add(_taskList);
            pg.Controls.Add(btns);
            pg.Controls.Add(info);
            Title(pg, Lang.T("Tasks", "Aufgaben"));
        }

        /// <summary>
        /// Rebuilds the task list from TaskBoard.List. It returns early if the tasks page has not
        /// been built yet.
        /// </summary>
        void RefreshTasks()
        {
            if (_taskList == null) return;
            // BeginUpdate/EndUpdate stop the ListView from redrawing once per added item.
            _taskList.BeginUpdate();
            _taskList.Items.Clear();
            foreach (string[] t in TaskBoard.List(_cfg))
            {
                // Each entry is {status, text, path, time}. The path stays out of the columns and
                // goes into Tag for double-click.
                ListViewItem it = new ListViewItem(new[] { t[0], t[1], t[3] });
                it.Tag = t[2];
                // Status is matched against the localized "Open" and "Result" words, so it colours
                // correctly only when TaskBoard uses the same language. Open is amber, Result is
                // mint, anything else is muted.
                it.ForeColor = t[0] == Lang.T("Open", "Offen") ? Color.FromArgb(251, 191, 36) : (t[0] == Lang.T("Result", "Ergebnis") ? Look.Mint : Look.Muted);
                _taskList.Items.Add(it);
            }
            _taskList.EndUpdate();
        }

        /// <summary>
        /// Modal one-question input. It returns the trimmed text when OK closes it, and null on any
        /// other close. The result can still be an empty string, which is why callers check
        /// IsNullOrEmpty.
        /// </summary>
        string Prompt(string question)
        {
            using (Form f = new Form())
            {
                f.Text = "AI Spirit"; f.BackColor = Look.Bg; f.ForeColor = Color.White;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(520, 190);
                f.Controls.Add(Look.L(question, 16, 12, 490, 40, 10f, false, Color.White));
                // The box is multiline without AcceptsReturn, so Enter triggers the AcceptButton
                // (OK) rather than inserting a line break.
                TextBox tb = Look.T(16, 56, 488, 70); tb.Multiline = true; f.Controls.Add(tb);
                Button ok = Look.B("OK", 384, 140, 120, Color.FromArgb(2, 132, 199)); ok.DialogResult = DialogResult.OK;
                f.AcceptButton = ok; f.Controls.Add(ok);
                // The text is read before the using block disposes the form.
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Modal dialog that turns a pasted or loaded story into a scene table through
        /// StudioPack.StoryToTable, and can optionally run the video pipeline right after.
        /// </summary>
        void StoryAutoDialog()
        {
            Form f = new Form();
            f.Text = Lang.T("Auto mode: story → scene table", "Auto-Modus: Story → Szenen-Tabelle");
            f.Size = new Size(760, 640); f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Look.Bg; f.ForeColor = Color.White; f.Font = new Font("Segoe UI", 10f);
            Label lName = new Label(); lName.Text = Lang.T("Project name:", "Projektname:"); lName.SetBounds(16, 14, 140, 24); f.Controls.Add(lName);
            TextBox name = Look.T(160, 12, 560, 26); f.Controls.Add(name);
            Label info = new Label();
            info.Text = Lang.T("Paste your story here (or load a .txt/.md file). Spirit splits it into scenes, writes voiceover, 3 image prompts, sounds, camera and music per scene - exactly in your pipeline's column layout.",
                               "Füge hier deine Story ein (oder lade eine .txt/.md-Datei). Spirit teilt sie in Szenen und schreibt pro Szene Sprechtext, 3 Bild-Prompts, Sounds, Kamera und Musik - genau im Spalten-Gesetz deiner Pipeline.");
            info.SetBounds(16, 46, 710, 44); f.Controls.Add(info);
            TextBox txt = Look.T(16, 94, 710, 400); txt.Multiline = true; txt.ScrollBars = ScrollBars.Vertical; txt.AcceptsReturn = true; f.Controls.Add(txt);
            Button load = Look.B(Lang.T("Load file…", "Datei laden…"), 16, 506, 150, Color.FromArgb(51, 65, 85));
            load.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Filter = Lang.T("Story (*.txt, *.md)", "Story (*.txt, *.md)") + "|*.txt;*.md|" + Lang.T("All files", "Alle Dateien") + "|*.*";
                    if (d.ShowDialog(f) == DialogResult.OK)
                    {
                        // Loading a file replaces the story text. It fills the project name from
                        // the file name only when the name box is empty.
                        txt.Text = File.ReadAllText(d.FileName);
                        if (name.Text.Length == 0) name.Text = Path.GetFileNameWithoutExtension(d.FileName);
                    }
                }
            };
            f.Controls.Add(load);
            SpiritCheckBox auto = new SpiritCheckBox(); auto.Text = Lang.T("Start the video pipeline right after", "Danach direkt die Video-Pipeline starten"); auto.ForeColor = Color.White; auto.SetBounds(180, 509, 366, 28);
            f.Controls.Add(auto);
            Label st = new Label(); st.SetBounds(16, 548, 560, 40); st.ForeColor = Color.FromArgb(253, 224, 71); f.Controls.Add(st);
            Button go = Look.B(Lang.T("✨ Create table", "✨ Tabelle erstellen"), 556, 506, 170, Color.FromArgb(217, 119, 6));
            go.Click += delegate
            {
                // Both name and story must be non-blank after trimming; otherwise it shows a
                // message and keeps the button enabled.
                if (name.Text.Trim().Length == 0 || txt.Text.Trim().Length == 0) { st.Text = Lang.T("Please enter a name and paste a story.", "Bitte Name eingeben und eine Story einfügen."); return; }
                go.Enabled = false;
                st.ForeColor = Color.FromArgb(253, 224, 71);
                st.Text = Lang.T("Spirit is writing the table… (this can take half a minute)", "Spirit schreibt die Tabelle… (kann eine halbe Minute dauern)");
                // StoryToTable runs synchronously on the UI thread, so the form is repainted first
                // to make the waiting message visible. The button stays disabled meanwhile, which
                // blocks a second click.
                f.Refresh();
                List<string> rows;
                // Returns the new pipeline folder, or null on failure. On failure the first entry
                // of rows, if any, carries the error text shown below.
                string folder = StudioPack.StoryToTable(_vaultDir, name.Text.Trim(), txt.Text, out rows);
                if (folder == null)
                {
                    st.ForeColor = Color.FromArgb(248, 113, 113);
                    st.Text = rows.Count > 0 ? rows[0] : Lang.T("No network stream available.", "Kein Netz-Stream verfügbar.");
                    go.Enabled = true;
                    return;
                }
                LogLine(Lang.T("Script table created: ", "Skript-Tabelle erstellt: ") + folder);
                // Reloads _pipes so that the pipeline just created can be found in it.
                RefreshStudio();
                if (auto.Checked)
                {
                    StudioPipeline p = null;
                    // Looks up the pipeline whose Id equals StudioPack.VideoPipeId; if several
                    // match, the last one wins.
                    foreach (StudioPipeline q in _pipes) if (q.Id == StudioPack.VideoPipeId) p = q;
                    if (p != null)
                    {
                        // Selecting the pipeline makes SelPipe return it, and the dialog closes
                        // before RunPipeline(true) asks its own confirmation. If the pipeline is
                        // missing or the box is unticked, the success text is shown instead.
                        _studioList.SelectedIndex = _pipes.IndexOf(p);
                        f.Close();
                        RunPipeline(true);
                        return;
                    }
                }
                st.ForeColor = Look.Mint;
                st.Text = Lang.T("Table created - check '_INFO.txt' in the new pipeline folder, then start it in Studio.", "Tabelle angelegt - prüfe '_INFO.txt' im neuen Pipeline-Ordner, dann starte sie im Studio.");
                go.Enabled = true;
            };
            f.Controls.Add(go);
            f.ShowDialog(this);
        }

        // ===== Studio =====
        void BuildStudioPage(Panel pg)
        {
            // Left column: the pipeline list filling the space above a bottom button bar. Right
            // column: info, steps, run buttons and output.
            Panel left = new Panel(); left.Dock = DockStyle.Left; left.Width = 250; left.BackColor = Look.Bg;
            _studioList = MakeListBox();
            _studioList.Dock = DockStyle.Fill;
            _studioList.SelectedIndexChanged += delegate { ShowPipeline(); };
            Panel lbtns = Bar(0); lbtns.Dock = DockStyle.Bottom; lbtns.Height = 84;
            Button bAdd = Look.B(Lang.T("+ Add pipeline", "+ Pipeline hinzufügen"), 0, 6, 240, Color.FromArgb(16, 185, 129));
            bAdd.Click += delegate { AddPipeline(); };
            Button bEdit = Look.B(Lang.T("Edit list (JSON)", "Liste bearbeiten (JSON)"), 0, 46, 240, Color.FromArgb(51, 65, 85));
            // Opens the pipeline registry JSON in Notepad and ignores start failures. Edits show
            // up only after the list is reloaded through RefreshStudio.
            bEdit.Click += delegate { try { Process.Start("notepad.exe", "\"" + Studio.RegistryPath(_vaultDir) + "\""); } catch { } };
            Button bStory = Look.B(Lang.T("📖 Story → table (auto mode)", "📖 Story → Tabelle (Auto-Modus)"), 0, 86, 240, Color.FromArgb(217, 119, 6));
            bStory.Click += delegate { StoryAutoDialog(); };
            // The final height of 126 fits the three buttons at y 6, 46 and 86.
            lbtns.Height = 126;
            lbtns.Controls.Add(bAdd); lbtns.Controls.Add(bEdit); lbtns.Controls.Add(bStory);
            left.Controls.Add(_studioList); left.Controls.Add(lbtns);
            Panel sep = new Panel(); sep.Dock = DockStyle.Left; sep.Width = 12; sep.BackColor = Look.Bg;

            Panel right = new Panel(); right.Dock = DockStyle.Fill; right.BackColor = Look.Bg;
            _studioInfo = MakeText(true);
            _studioInfo.Dock = DockStyle.Top; _studioInfo.Height = 92; _studioInfo.Font = new Font("Segoe UI", 9.5f);
            _studioSteps = MakeListBox();
            _studioSteps.Dock = DockStyle.Top; _studioSteps.Height = 170;
            Panel row = Bar(46);
            Button bRun = Look.B(Lang.T("▶ Run step", "▶ Schritt starten"), 0, 6, 150, Color.FromArgb(2, 132, 199));
            bRun.Click += delegate { RunPipeline(false); };
            Button bAll = Look.B(Lang.T("▶▶ Run all", "▶▶ Alles starten"), 160, 6, 150, Color.FromArgb(124, 58, 237));
            bAll.Click += delegate { RunPipeline(true); };
            Button bStop = Look.B(Lang.T("■ Stop", "■ Stopp"), 320, 6, 100, Color.FromArgb(220, 38, 38));
            bStop.Click += delegate { Studio.Stop(); };
            Button bDir = Look.B(Lang.T("Open folder", "Ordner öffnen"), 430, 6, 140, Color.FromArgb(51, 65, 85));
            // Opens the pipeline's Folder when it is set and exists on disk, otherwise its
            // WorkDir.
            bDir.Click += delegate { StudioPipeline p0 = SelPipe(); if (p0 != null) OpenPath(p0.Folder.Length > 0 && Directory.Exists(p0.Folder) ? p0.Folder : p0.WorkDir); };
            row.Controls.Add(bRun); row.Controls.Add(bAll); row.Controls.Add(bStop); row.Controls.Add(bDir);
            _studioOut = MakeText(true);
            _studioOut.Dock = DockStyle.Fill; _studioOut.Font = new Font("Consolas", 9f);
            Panel gap1 = Bar(8); Panel gap2 = Bar(8);
            // Top-docked controls added later are docked first and sit higher, so _studioInfo,
            // added last, ends up at the top, followed by gap1 and _studioSteps, with the output
            // box filling what remains.
            right.Controls.Add(_studioOut);
            right.Controls.Add(row);
            right.Controls.Add(gap2);
            right.Controls.Add(_studioSteps);
            right.Controls.Add(gap1);
            right.Controls.Add(_studioInfo);

            // The fill panel is added first, and the left panel last so it takes the left edge,
            // with the separator between them.
            pg.Controls.Add(right);
            pg.Controls.Add(sep);
            pg.Controls.Add(left);
            Panel hint = Bar(26);
            hint.Controls.Add(Look.L(Lang.T("Spirit knows these pipelines too - just say e.g. \"make a new trailer\" in the chat or on Telegram.", "Spirit kennt diese Pipelines auch - sag z. B. im Chat oder per Telegram \"mach einen neuen Trailer\"."), 0, 0, 820, 22, 9f, false, Look.Muted));
            pg.Controls.Add(hint);
            Title(pg, "Studio");
        }

        /// <summary>
        /// Maps the list selection to _pipes by index. It returns null when the list is not built,
        /// nothing is selected, or the index is outside _pipes.
        /// </summary>
        StudioPipeline SelPipe()
        {
            int i = _studioList == null ? -1 : _studioList.SelectedIndex;
            return (i >= 0 && i < _pipes.Count) ? _pipes[i] : null;
        }

        /// <summary>
        /// Reloads the pipelines and rebuilds the list, keeping the old selection index when it
        /// still fits, otherwise selecting the first entry. Example: keep = 3 with two pipelines
        /// gives index 0.
        /// </summary>
        void RefreshStudio()
        {
            int keep = _studioList.SelectedIndex;
            _pipes = Studio.Load(_vaultDir);
            _studioList.Items.Clear();
            // Labels read "Category · Name", or just the name when the category is empty. The list
            // order matches _pipes, which SelPipe relies on.
            foreach (StudioPipeline p in _pipes) _studioList.Items.Add((p.Category.Length > 0 ? p.Category + " · " : "") + p.Name);
            // Items.Clear resets the selection to -1, so setting it again always fires
            // SelectedIndexChanged and ShowPipeline redraws the details.
            if (_pipes.Count > 0) _studioList.SelectedIndex = (keep >= 0 && keep < _pipes.Count) ? keep : 0;
            else
            {
                _studioInfo.Text = Lang.T("No pipelines yet. Click '+ Add pipeline' and choose a script (.py, .bat or .exe) - Spirit can then start it for you, also when you ask in the chat.",
                                          "Noch keine Pipelines. Klick auf '+ Pipeline hinzufügen' und wähle ein Skript (.py, .bat oder .exe) - Spirit kann es dann für dich starten, auch wenn du im Chat danach fragst.");
                _studioSteps.Items.Clear();
            }
            // The last log tail is loaded only into an empty output box, so output of a run
            // already shown is not overwritten.
            if (_studioOut.TextLength == 0) _studioOut.Text = Studio.LastLogTail(_vaultDir, 4000);
        }

        /// <summary>
        /// Shows the selected pipeline's name, description and working folder, and lists its step
        /// names. It preselects the first step so "Run step" has a target.
        /// </summary>
        void ShowPipeline()
        {
            StudioPipeline p = SelPipe();
            _studioSteps.Items.Clear();
            if (p == null) return;
            _studioInfo.Text = p.Name + "\r\n" + p.Description + "\r\n" + Lang.T("Folder: ", "Ordner: ") + p.WorkDir;
            for (int i = 0; i < p.Steps.Count; i++) _studioSteps.Items.Add(p.Steps[i].Name);
            if (p.Steps.Count > 0) _studioSteps.SelectedIndex = 0;
        }

        /// <summary>
        /// A step value of -1 tells Studio.Start to run all steps. Single-step mode needs a
        /// selected step and returns silently without one.
        /// </summary>
        void RunPipeline(bool all)
        {
            StudioPipeline p = SelPipe();
            if (p == null) return;
            int step = all ? -1 : _studioSteps.SelectedIndex;
            if (!all && step < 0) return;
            string what = all ? (Lang.T("all steps of ", "alle Schritte von ") + p.Name) : p.Steps[step].Name;
            // Every start needs a Yes in this confirmation; any other answer aborts before the
            // output box is cleared.
            if (MessageBox.Show(this, Lang.T("Start ", "Starten: ") + what + "?\r\n\r\n" + Lang.T("Some steps use the graphics card and can take a long time.", "Manche Schritte nutzen die Grafikkarte und können lange dauern."), "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _studioOut.Text = "";
            // Studio.Start returns a status message, which is both logged and written to the
            // emptied output box.
            string msg = Studio.Start(_vaultDir, p, step);
            LogLine("Studio: " + msg);
            _studioOut.AppendText(msg + "\r\n");
        }

        /// <summary>
        /// Creates a pipeline from one or more chosen scripts, one step per file, named after the
        /// file without its extension. It then appends the pipeline to the stored list and saves
        /// it.
        /// </summary>
        void AddPipeline()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = Lang.T("Choose the script or program of your pipeline", "Skript oder Programm deiner Pipeline wählen");
                d.Filter = Lang.T("Scripts & programs", "Skripte & Programme") + " (*.py;*.bat;*.cmd;*.exe)|*.py;*.bat;*.cmd;*.exe";
                d.Multiselect = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string name = Prompt(Lang.T("Name of the pipeline (e.g. 'YouTube Shorts'):", "Name der Pipeline (z. B. 'YouTube Shorts'):"));
                // Cancelling or leaving the name empty aborts with nothing saved. A cancelled
                // description becomes an empty string.
                if (string.IsNullOrEmpty(name)) return;
                string desc = Prompt(Lang.T("What does it do? (Spirit uses this to know when to start it)", "Was macht sie? (Daran erkennt Spirit, wann er sie starten soll)")) ?? "";
                StudioPipeline p = new StudioPipeline();
                p.Name = name;
                p.Description = desc;
                p.Category = Lang.T("Own", "Eigene");
                // The Id is the lowercased name with every run of characters outside a-z and 0-9
                // turned into "_", and trimmed. Example: "YouTube Shorts" gives "youtube_shorts",
                // and "Meine Übersicht" gives "meine_bersicht".
                p.Id = System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
                // The working folder comes from the first chosen file only.
                p.WorkDir = Path.GetDirectoryName(d.FileNames[0]);
                // Uses the venv interpreter only when SpiritPaths is available,
                // venv\Scripts\python.exe exists, and the first script lies under SpiritPaths.Root
                // (case-insensitive prefix). Otherwise it uses plain "python".
                p.Python = (SpiritPaths.Has && File.Exists(SpiritPaths.P("venv\\Scripts\\python.exe")) && d.FileNames[0].StartsWith(SpiritPaths.Root, StringComparison.OrdinalIgnoreCase)) ? SpiritPaths.P("venv\\Scripts\\python.exe") : "python";
                foreach (string f in d.FileNames)
                {
                    StudioStep s = new StudioStep();
                    s.Name = Path.GetFileNameWithoutExtension(f);
                    s.Script = f;
                    p.Steps.Add(s);
                }
                // Reloads the stored list from disk rather than using _pipes, appends the new
                // pipeline and saves it. After the refresh, the last list entry is selected.
                List<StudioPipeline> list = Studio.Load(_vaultDir);
                list.Add(p);
                Studio.Save(_vaultDir, list);
                RefreshStudio();
                _studioList.SelectedIndex = _pipes.Count - 1;
                LogLine(Lang.T("Pipeline added: ", "Pipeline hinzugefügt: ") + name);
            }
        }
    }
}
