/*
 * Builds the cockpit's side navigation, switches between its pages and builds the chat page with
 * its message bubbles. LayoutSide picks the navigation buttons to show from NavMain, NavExtra,
 * developer mode and the collapse and "more" state, then stacks them in _navArea. ShowPage shows
 * one entry of _pages, highlights its nav button and reloads only that page's data. BuildChatPage
 * creates the history list, message flow, input box and option switches, stores them in fields,
 * and ends by calling StartNewChat. AddBubble and LayoutBubble put messages into _chatFlow and
 * size them to its width, and RefreshChatList keeps the history list and _chatItems in step with
 * _curChat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        /// <summary>
        /// In developer mode every page index counts as visible; otherwise only the seven listed
        /// pages do.
        /// </summary>
        private static bool NavVisible(int i)
        {
            if (SpiritDev.On) return true;
            return i == PG_CHAT || i == PG_TASKS || i == PG_VAULT || i == PG_CONN || i == PG_SET || i == PG_HELP || i == PG_LOG;
        }
        /// <summary>
        /// Main entries are always listed under the fixed top buttons. The studio page joins them only in
        /// developer mode.
        /// </summary>
        private static bool NavMain(int i)
        {
            return i == PG_CONN || i == PG_SET || i == PG_HELP || (SpiritDev.On && i == PG_STUDIO);
        }
        /// <summary>
        /// Extra entries are listed only when the "more" section is open. The chat page is left out
        /// because it is reached through the new-chat button.
        /// </summary>
        private static bool NavExtra(int i)
        {
            // Because NavMain entries are excluded here, LayoutSide never adds the same button
            // twice, even with the "more" section open.
            return SpiritDev.On && !NavMain(i) && i != PG_CHAT;   // im Entwickler-Modus alle weiteren Seiten ausser Chat
        }

        // Ein Nav-Knopf in der Seitenleiste
        private Button SideButton(string icon, string text)
        {
            Button b = new Button();
            // The icon and the text are kept apart in Tag so that LayoutSide can rebuild the
            // label, showing only the icon when collapsed or both when expanded.
            b.Tag = new string[] { icon, text };
            // With mnemonics off, an ampersand in a page name is drawn as written instead of
            // turning into an access-key underline.
            b.UseMnemonic = false;
            b.Text = "  " + icon + "   " + text;
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(22, 34, 64);
            b.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            b.ForeColor = Look.Muted;
            b.BackColor = Color.FromArgb(9, 15, 30);
            // These bounds are only a starting value; LayoutSide sets the real position and width
            // on every layout pass.
            b.SetBounds(0, 0, 200, 38);
            new ToolTip().SetToolTip(b, text);
            // The button lives in _navArea, where LayoutSide hides every Button that is not in its
            // current list.
            _navArea.Controls.Add(b);
            return b;
        }

        // Zeigt die Navigation wieder
        internal void NavAuf() { MenuZeigen(true); }
        private void LayoutSide()
        {
            // The layout can be requested before the side panel exists; it then does nothing.
            if (_side == null || _navArea == null) return;
            int w = _sideCollapsed ? 52 : 200;            // eingeklappt: nur Symbole, ausgeklappt: mit Worten
            _side.Width = w;
            // The five fixed buttons always come first, in this order, and the page buttons follow
            // in index order.
            List<Button> shown = new List<Button>();
            shown.Add(_btnCollapse);
            shown.Add(_btnNewChat);
            shown.Add(_btnLive);
            shown.Add(_btnComm);
            shown.Add(_btnMy);
            for (int i = 0; i < _navButtons.Length; i++)
                if (_navButtons[i] != null && NavMain(i)) shown.Add(_navButtons[i]);
            // The "more" button exists only in developer mode, and the extra pages are listed only
            // while it is open.
            if (SpiritDev.On)
            {
                shown.Add(_btnMore);
                if (_moreOpen)
                    for (int i = 0; i < _navButtons.Length; i++)
                        if (_navButtons[i] != null && NavExtra(i)) shown.Add(_navButtons[i]);
            }
            // Everything is hidden first, so any button left out of the list disappears, including
            // ones shown by an earlier layout.
            foreach (Control c in _navArea.Controls)
                if (c is Button) c.Visible = false;
            // Buttons are 38 high and stacked 40 apart, with a 44 step after the collapse button:
            // collapse at 6, the next at 50, then 90, 130 and so on.
            int top = 6;
            foreach (Button b in shown)
            {
                string[] ib = b.Tag as string[];
                // Buttons without a string pair in Tag keep their current text and only get
                // repositioned.
                if (ib != null) b.Text = _sideCollapsed ? ib[0] : ("  " + ib[0] + "   " + ib[1]);
                b.TextAlign = _sideCollapsed ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
                b.SetBounds(0, top, w, 38);
                b.Visible = true;
                top += (b == _btnCollapse) ? 44 : 40;
            }
            if (_btnCollapse != null)
            {
                // The label in the collapse button's Tag is swapped between "show" and "hide" for
                // the next layout pass and for the tooltip text source.
                string[] cb = _btnCollapse.Tag as string[];
                if (cb != null)
                {
                    cb[1] = _sideCollapsed ? Lang.T("Show menu","Menü ausklappen") : Lang.T("Hide menu","Menü einklappen");
                    // The loop above wrote the text from the old label, so the expanded text is
                    // written again here with the new one; collapsed, the icon set by the loop
                    // stays.
                    if (!_sideCollapsed) _btnCollapse.Text = "  ☰   " + cb[1];
                }
            }
            // Height is the last stacking position plus 10. With developer mode off and all three
            // main buttons present, that is 50 + 7 × 40 = 330, so 340.
            _navArea.Height = top + 10;
            // Chatverlauf nur bei offener Leiste
            if (_sideHist != null) _sideHist.Visible = !_sideCollapsed;
        }

        // Sammelt Steuerelemente, die nur im Entwickler-Modus sichtbar sind.
        private static Control DevOnly(List<Control> l, Control c) { l.Add(c); return c; }

        private string SpracheStatus()
        {
            // Preference order: a locally installed recognizer, then any configured engine, else
            // the setup hint. Engine must return a non-null string, since its Length is read.
            string eng = Voice.Engine(_cfg); bool lok = false;
            // Any failure while checking the local install is treated as not installed.
            try { lok = LocalStt.Installed(); } catch { }
            if (lok) return Lang.T("Speech recognition: runs on this PC ✓", "Spracherkennung: läuft auf diesem PC ✓");
            if (eng.Length > 0) return Lang.T("Speech recognition: active ✓", "Spracherkennung: aktiv ✓");
            return Lang.T("Speech recognition: Spirit sets it up by itself on first use.",
                      "Spracherkennung: richtet Spirit beim ersten Sprechen selbst ein.");
        }

        // Blendet die Entwickler-Zeilen aus und schiebt die uebrigen Zeilen zusammen,
        // damit keine grossen Luecken bleiben.
        private static void CompactDevGaps(Panel body, List<Control> hidden)
        {
            // In developer mode nothing is hidden, so the layout stays as designed; an empty list
            // also leaves it untouched.
            if (SpiritDev.On || hidden.Count == 0) return;
            List<Control> rest = new List<Control>();
            // Hidden controls stay in body but are left out of rest, so the space they used counts
            // as a gap below.
            foreach (Control c in body.Controls)
                if (hidden.Contains(c)) c.Visible = false; else rest.Add(c);
            // Sorting by Top lets gaps be measured in vertical order, whatever the order of the
            // Controls collection.
            rest.Sort(delegate(Control a, Control b) { return a.Top.CompareTo(b.Top); });
            // prevB is the lowest bottom edge seen so far in original coordinates, and offset is
            // the total upward shift applied so far.
            int prevB = int.MinValue, offset = 0;
            foreach (Control c in rest)
            {
                int t = c.Top;
                // A gap over 30 is shrunk to 16. Example: bottom 100 and next top 180 give a gap
                // of 80, so offset grows by 64 and the control moves to 116; later controls move
                // by the same total.
                if (prevB != int.MinValue && t - prevB > 30) offset += t - prevB - 16;
                // Taking the maximum keeps a short control beside a tall one in the same row from
                // opening a false gap.
                if (t + c.Height > prevB) prevB = t + c.Height;
                c.Top = t - offset;
            }
        }

        /// <summary>
        /// Precondition: _navButtons has at least as many entries as _pages and none of them is
        /// null, because both arrays are indexed together.
        /// </summary>
        public void ShowPage(int idx)
        {
            // The community and personal pages sit outside _pages, so they are hidden and their
            // buttons reset here on every switch.
            if (_commPage != null) _commPage.Visible = false;
            if (_myPage != null) _myPage.Visible = false;
            if (_btnMy != null)
            {
                _btnMy.ForeColor = Look.Muted;
                _btnMy.BackColor = Color.FromArgb(9, 15, 30);
            }
            if (_btnComm != null) { _btnComm.ForeColor = Look.Muted; _btnComm.BackColor = Color.FromArgb(9, 15, 30); }
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].Visible = (i == idx);
                _navButtons[i].BackColor = (i == idx) ? Color.FromArgb(20, 32, 62) : Color.FromArgb(9, 15, 30);
                _navButtons[i].ForeColor = (i == idx) ? Look.Cyan : Look.Muted;
            }
            // The chat page has no listed nav button, so the new-chat button carries its
            // highlight.
            if (_btnNewChat != null) { _btnNewChat.ForeColor = (idx == PG_CHAT) ? Look.Cyan : Look.Muted;
                _btnNewChat.BackColor = (idx == PG_CHAT) ? Color.FromArgb(20, 32, 62) : Color.FromArgb(9, 15, 30); }
            // The twin button is reset to muted colors on every page except chat; on chat, ZwUi is
            // called instead.
            if (idx == PG_CHAT) ZwUi();
            else if (_btnZwilling != null) { _btnZwilling.ForeColor = Look.Muted; _btnZwilling.BackColor = Color.FromArgb(9, 15, 30); }
            // Each refresh runs only for the page being shown, so hidden pages do not reload data.
            if (idx == PG_CONN) RefreshConnections();
            if (idx == PG_TASKS) RefreshTasks();
            if (idx == PG_STUDIO) RefreshStudio();
            // The vault list is filled only while it is empty, so switching back keeps the
            // existing list.
            if (idx == PG_VAULT && _vaultList != null && _vaultList.Items.Count == 0) VaultFill(null);
            if (idx == PG_DIARY) RefreshDiary();
            if (idx == PG_CREATE) RefreshCreate();
            // The status is refreshed on every page switch.
            RefreshStatus();
        }

        // Duenner Streifen oben auf der Seite mit dem Zurueck-Knopf
        private static void ZurueckLeiste(Panel pg)
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top; bar.Height = 44; bar.BackColor = Look.Bg;
            // Docking handles the control at the back first, so SendToBack puts this bar above any
            // other top-docked content on the page.
            pg.Controls.Add(bar); bar.SendToBack();
            ZurueckKnopf(bar);
        }
        private static void ZurueckKnopf(Panel pg)
        {
            // Zurueck zum Chat
            Button zb = Look.B(Lang.T("‹  Chat", "‹  Chat"), 0, 3, 110, Color.FromArgb(30, 41, 59));
            zb.Height = 36;
            // The method is static, so the form is looked up at click time; outside a
            // MainTrayCockpit the click does nothing.
            zb.Click += (s, ev) => { MainTrayCockpit f = zb.FindForm() as MainTrayCockpit; if (f != null) f.ShowPage(PG_CHAT); };
            pg.Controls.Add(zb);
            // BringToFront keeps the button drawn above other children of the same panel.
            zb.BringToFront();
        }
        private static Label Title(Panel pg, string text)
        {
            // Der Titel der Seite mit eingebettetem Zurueck-Knopf
            Label l = Look.L(text, 0, 0, 600, 40, 15f, true, Color.White);
            l.Dock = DockStyle.Top; l.Height = 48;
            // The 122 left padding leaves room for the 110-wide back button placed at x 0.
            l.Padding = new Padding(122, 0, 0, 0);     // Platz links fuer den Zurueck-Knopf
            l.TextAlign = ContentAlignment.MiddleLeft;
            Button zb = Look.B(Lang.T("‹  Chat", "‹  Chat"), 0, 6, 110, Color.FromArgb(30, 41, 59));
            zb.Height = 36;
            zb.Click += (s, ev) => { MainTrayCockpit f = zb.FindForm() as MainTrayCockpit; if (f != null) f.ShowPage(PG_CHAT); };
            // The button sits inside the label, so it moves with the title wherever the title is
            // docked.
            l.Controls.Add(zb);
            pg.Controls.Add(l);
            return l;
        }
        private static Panel Bar(int height)
        {
            return new Panel { Dock = DockStyle.Top, Height = height, BackColor = Look.Bg };
        }

        private static ListView MakeList(params string[] cols)
        {
            // cols: "Text", "Breite" paarweise
            ListView lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.MultiSelect = false;
            lv.BackColor = Look.Panel; lv.ForeColor = Color.FromArgb(226, 232, 240);
            lv.BorderStyle = BorderStyle.None;
            lv.Font = new Font("Segoe UI", 9.5f);
            // Arguments come in name/width pairs: ("Name","200","Date","120") gives two columns.
            // The width must parse as an integer, and the count must be even, or indexing runs
            // past the end.
            for (int i = 0; i < cols.Length; i += 2)
                lv.Columns.Add(cols[i], int.Parse(cols[i + 1]));
            return lv;
        }
        private static TextBox MakeText(bool ro)
        {
            return new TextBox
            {
                Multiline = true, ReadOnly = ro, ScrollBars = ScrollBars.Vertical,
                BackColor = Look.Panel, ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10.5f)
            };
        }
        private static ListBox MakeListBox()
        {
            return new ListBox
            {
                BackColor = Color.FromArgb(9, 15, 30), ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10f),
                IntegralHeight = false, ItemHeight = 22
            };
        }
        private static void OpenPath(string p)
        {
            try
            {
                // Only an existing file or folder is handed to the shell to open; errors from
                // starting it are swallowed.
                if (File.Exists(p) || Directory.Exists(p)) Process.Start(p);
            }
            catch { }
        }

        private void BuildChatPage(Panel chat)
        {
            // Chat-Seite: neuer Chat + letzte Chats links, Fenster mit Nachrichten, Eingabe
            Panel left = new Panel();
            left.Dock = DockStyle.Left; left.Width = 220; left.BackColor = Look.Bg;

            Button btnNew = Look.B(Lang.T("+   New chat", "+   Neuer Chat"), 0, 0, 220, Color.FromArgb(2, 132, 199));
            btnNew.Dock = DockStyle.Top; btnNew.Height = 40;
            btnNew.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnNew.Click += delegate { StartNewChat(); };

            _chatList = MakeListBox();
            _chatList.Dock = DockStyle.Fill;
            _chatList.ItemHeight = 26;
            // The ReferenceEquals check skips reopening the chat already open; RefreshChatList
            // relies on it when it selects the current chat.
            _chatList.SelectedIndexChanged += delegate
            {
                int i = _chatList.SelectedIndex;
                if (i >= 0 && i < _chatItems.Count && !ReferenceEquals(_chatItems[i], _curChat)) OpenChat(_chatItems[i]);
            };

            // Chat in den Papierkorb - mit Rueckfrage, wenn Nachrichten drinstehen
            Button btnDel = Look.B(Lang.T("Move chat to bin", "Chat in Papierkorb"), 0, 0, 220, Color.FromArgb(30, 41, 59));
            btnDel.Dock = DockStyle.Bottom;
            btnDel.Font = new Font("Segoe UI", 8.5f);
            btnDel.Click += delegate
            {
                // Chats without messages are never archived and produce no prompt.
                if (_curChat == null || _curChat.Messages.Count == 0) return;
                if (MessageBox.Show(this, Lang.T("Move this chat to the safety bin (99_Sicherheits_Papierkorb)?", "Diesen Chat in den Sicherheits-Papierkorb verschieben?"),
                                    "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // After archiving, a new empty chat replaces the archived one as the current chat.
                ChatStore.Archive(_vaultDir, _curChat.Id);
                StartNewChat();
            };

            Label hist = Look.L(Lang.T("RECENT CHATS", "LETZTE CHATS"), 0, 0, 220, 28, 8.5f, true, Look.Muted);
            hist.Dock = DockStyle.Top; hist.TextAlign = ContentAlignment.BottomLeft;

            // From here on the history panel fills its container; the Left dock and width set
            // earlier no longer apply.
            left.Dock = DockStyle.Fill;
            left.BackColor = Color.FromArgb(9, 15, 30);
            left.Padding = new Padding(8, 0, 6, 8);
            // Rechtsklick im Chatverlauf: Chat in den Papierkorb
            ContextMenu hista = new ContextMenu();
            hista.MenuItems.Add(Lang.T("Move chat to bin", "Chat in Papierkorb"), delegate
            {
                if (_curChat == null || _curChat.Messages.Count == 0) return;
                if (MessageBox.Show(this, Lang.T("Move this chat to the safety bin (99_Sicherheits_Papierkorb)?", "Diesen Chat in den Sicherheits-Papierkorb verschieben?"),
                                    "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                ChatStore.Archive(_vaultDir, _curChat.Id);
                StartNewChat();
            });
            _chatList.ContextMenu = hista;
            // Selecting the right-clicked row before the menu opens fires OpenChat, so the menu's
            // action then applies to that chat as _curChat.
            _chatList.MouseDown += delegate(object s2, MouseEventArgs e2)
            {
                if (e2.Button == MouseButtons.Right)
                {
                    int i = _chatList.IndexFromPoint(e2.Location);
                    // Clicking empty space gives -1 and leaves the selection, so the menu acts on
                    // the chat already open.
                    if (i >= 0) _chatList.SelectedIndex = i;
                }
            };
            DarkScroll(_chatList);
            left.Controls.Add(_chatList);
            left.Controls.Add(hist);
            // LayoutSide shows this panel only while the side bar is expanded.
            _sideHist = left;    // zeigt LayoutSide (nur bei offener Leiste)

            // Nachrichtenbereich + Eingabe
            Panel main = new Panel();
            main.Dock = DockStyle.Fill;
            main.BackColor = Look.Bg;

            _chatFlow = new FlowLayoutPanel();
            _chatFlow.Dock = DockStyle.Fill;
            _chatFlow.FlowDirection = FlowDirection.TopDown;
            _chatFlow.WrapContents = false;
            _chatFlow.AutoScroll = true;
            _chatFlow.BackColor = Look.Bg;
            _chatFlow.Padding = new Padding(0, 0, 0, 8);
            // Bubble widths depend on the flow width, so every bubble is laid out again; non-panel
            // children give null, which LayoutBubble ignores.
            _chatFlow.Resize += delegate
            {
                foreach (Control c in _chatFlow.Controls) LayoutBubble(c as Panel);  // Blasenbreite folgt dem Fenster
            };

            // Eingabe unten - Enter sendet, Umschalt+Enter = Zeilenumbruch
            Panel foot = new Panel();
            foot.Dock = DockStyle.Bottom; foot.Height = 132;
            foot.BackColor = Look.Bg;
            foot.Padding = new Padding(0, 10, 0, 0);

            Panel inputBox = new Panel();
            inputBox.Dock = DockStyle.Fill;
            inputBox.BackColor = Look.Panel;
            inputBox.Padding = new Padding(12, 10, 10, 8);

            _chatInput = new TextBox();
            _chatInput.Multiline = true;
            _chatInput.BorderStyle = BorderStyle.None;
            _chatInput.BackColor = Look.Panel;
            _chatInput.ForeColor = Color.White;
            _chatInput.Font = new Font("Segoe UI", 11f);
            _chatInput.Dock = DockStyle.Fill;
            _chatInput.ScrollBars = ScrollBars.None;              // Bildlaufleiste erst bei langem Text
            _chatInput.TextChanged += delegate
            {
                try
                {
                    // A scrollbar appears above 3 lines or 300 characters, so a 4-line message
                    // gets one; errors while checking are ignored.
                    ScrollBars want = (_chatInput.Lines.Length > 3 || _chatInput.TextLength > 300) ? ScrollBars.Vertical : ScrollBars.None;
                    // Assigning only on change avoids redoing the box layout on every keystroke.
                    if (_chatInput.ScrollBars != want) _chatInput.ScrollBars = want;
                }
                catch { }
            };

            Panel tools = new Panel();
            tools.Dock = DockStyle.Bottom;
            tools.Height = 40;
            tools.BackColor = Look.Panel;

            Button btnAttach = Look.B("📎", 0, 4, 40, Color.FromArgb(30, 41, 59));
            btnAttach.Font = new Font("Segoe UI Emoji", 11f);
            var tip = new ToolTip();
            tip.SetToolTip(btnAttach, Lang.T("Attach a voice message (mp3, ogg, m4a, wav ...) or a text file",
                "Sprachnachricht (mp3, ogg, m4a, wav ...) oder Textdatei anhängen"));
            btnAttach.Click += delegate { AttachToChat(); };

            _btnMic = Look.B(Lang.T("🎙  Speak", "🎙  Sprechen"), 48, 4, 120, Color.FromArgb(30, 41, 59));
            tip.SetToolTip(_btnMic, Lang.T("Click, speak, click again - Spirit understands you and answers out loud", "Klicken, sprechen, nochmal klicken - Spirit versteht dich und antwortet laut"));
            _btnMic.Click += delegate { ToggleMic(); };

            // Vorlesen-Stopp
            Button btnStopV = Look.B("■", 176, 4, 40, Color.FromArgb(30, 41, 59));
            tip.SetToolTip(btnStopV, Lang.T("Stop reading aloud", "Vorlesen stoppen"));
            btnStopV.Click += delegate { Voice.StopSpeaking(); };

            Button send = Look.B(Lang.T("Send  ➤", "Senden  ➤"), 0, 4, 120, Color.FromArgb(2, 132, 199));
            send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            send.Click += delegate { SendChat(); };

            tools.Controls.Add(btnAttach);
            tools.Controls.Add(_btnMic);
            tools.Controls.Add(btnStopV);
            tools.Controls.Add(send);
            // The send button is pinned 2 pixels from the right edge whenever the tool row
            // resizes.
            tools.Resize += delegate { send.Left = tools.ClientSize.Width - send.Width - 2; };

            inputBox.Controls.Add(_chatInput);
            inputBox.Controls.Add(tools);

            // Vorlesen-Schalter
            Panel opts = new Panel();
            opts.Dock = DockStyle.Bottom; opts.Height = 34; opts.BackColor = Look.Bg;
            _chkFree = new SpiritCheckBox();
            _chkFree.Text = Lang.T("Free: answer from my vault only (no AI)", "Nur in meinen Unterlagen suchen (ohne KI)");
            _chkFree.ForeColor = Color.FromArgb(226, 232, 240);
            _chkFree.Font = new Font("Segoe UI", 9.5f);
            _chkFree.SetBounds(0, 4, 338, 28);
            _chkSpeak = new SpiritCheckBox();
            _chkSpeak.Text = Lang.T("Read answers aloud", "Antworten vorlesen");
            _chkSpeak.ForeColor = Color.FromArgb(226, 232, 240);
            _chkSpeak.Font = new Font("Segoe UI", 9.5f);
            _chkSpeak.SetBounds(348, 4, 260, 28);
            // The setting is stored as the string "1" or "0"; a missing key means off.
            _chkSpeak.Checked = _cfg.ContainsKey("voice_autoread") && Convert.ToString(_cfg["voice_autoread"]) == "1";
            _chkSpeak.CheckedChanged += delegate
            {
                _cfg["voice_autoread"] = _chkSpeak.Checked ? "1" : "0";
                // Config is saved right away, and turning the switch off also stops any reading in
                // progress.
                CoreGuard.SaveConfig(_vaultDir, _cfg);
                if (!_chkSpeak.Checked) Voice.StopSpeaking();
            };
            // Outside developer mode the vault-only switch is hidden and the read-aloud switch
            // moves into its place.
            if (!SpiritDev.On) { _chkFree.Visible = false; _chkSpeak.Left = 0; }
            opts.Controls.Add(_chkFree);
            opts.Controls.Add(_chkSpeak);

            foot.Controls.Add(inputBox);
            foot.Controls.Add(opts);

            // Docking runs from the last-added control back: the banner takes the top, the footer
            // the bottom, and _chatFlow fills what is left, so this order matters.
            main.Controls.Add(_chatFlow);
            main.Controls.Add(foot);

            // Hinweis-Banner im Zwilling-Chat
            _zwBan = Look.L(Lang.T("  👤  You are talking to your TWIN - your digital copy. It answers like you, from your own things. Spirit, your assistant, is under 'New chat'.",
                                   "  👤  Du sprichst mit deinem ZWILLING – deiner digitalen Kopie. Er antwortet wie du, aus deinen eigenen Sachen. Spirit, dein Assistent, ist unter „Neuer Chat“."), 0, 0, 600, 38, 9.5f, true, System.Drawing.Color.White);
            _zwBan.Dock = DockStyle.Top;
            _zwBan.BackColor = Color.FromArgb(91, 33, 182);
            _zwBan.TextAlign = ContentAlignment.MiddleLeft;
            // The banner starts hidden; the chat page shows it only in twin mode.
            _zwBan.Visible = false;
            _zwBan.Height = 56;
            main.Controls.Add(_zwBan);

            _chatInput.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter without Shift sends; SuppressKeyPress keeps the newline out of the box.
                // Shift+Enter still inserts one.
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    SendChat();
                }
            };

            chat.Controls.Add(main);
            // Starting a chat here gives _curChat a value before the page is first shown.
            StartNewChat();
        }

        private Panel AddBubble(string role, string text, int msgIdx)
        {
            // Only the role "user" counts as the user; any other role is drawn as an assistant
            // reply.
            bool user = (role == "user");
            Panel card = new Panel();
            // The twin look applies only to replies inside a chat flagged Zwilling.
            bool twin = !user && _curChat != null && _curChat.Zwilling;
            card.BackColor = user ? Color.FromArgb(19, 34, 70) : twin ? Color.FromArgb(36, 24, 64) : Look.Panel;
            card.Padding = new Padding(14, 8, 14, 6);

            Label who = Look.L(user ? Lang.T("You", "Du") : (twin ? Lang.T("👤 Your Spirit", "👤 Dein Spirit") : "Spirit"), 14, 8, 300, 20, 9f, true,
                               user ? Color.FromArgb(147, 197, 253) : (twin ? Color.FromArgb(196, 181, 253) : Look.Cyan));

            TextBox msg = new TextBox();
            msg.Multiline = true;
            msg.ReadOnly = true;
            msg.BorderStyle = BorderStyle.None;
            msg.WordWrap = true;
            msg.BackColor = card.BackColor;
            msg.ForeColor = Color.FromArgb(226, 232, 240);
            msg.Font = new Font("Segoe UI", 10.5f);
            // CRLF is first reduced to LF and then every LF becomes CRLF, so mixed line endings
            // all break correctly without doubling; null text shows as empty.
            msg.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");    // Zeilenumbrueche vereinheitlichen
            msg.Location = new Point(14, 30);
            msg.TabStop = false;

            card.Controls.Add(who);
            card.Controls.Add(msg);

            // Aktionen unter Spirit-Antworten: Vorlesen / Kopieren / Wiederholen / Daumen
            if (!user && msgIdx >= 0)
            {
                FlowLayoutPanel acts = new FlowLayoutPanel();
                acts.Height = 26;
                acts.BackColor = card.BackColor;
                acts.WrapContents = false;
                // The text is copied to a local so every action works on this bubble's text.
                string txt = text;
                AddAct(acts, Lang.T("🔊 Read aloud", "🔊 Vorlesen"), delegate { Voice.Speak(txt, _cfg); });
                AddAct(acts, Lang.T("⧉ Copy", "⧉ Kopieren"), delegate { try { Clipboard.SetText(txt); } catch { } });
                AddAct(acts, Lang.T("↻ Repeat", "↻ Wiederholen"), delegate { Regenerate(card); });
                AddAct(acts, "👍", delegate { Feedback(card, 1); });
                AddAct(acts, "👎", delegate { Feedback(card, -1); });
                card.Controls.Add(acts);
                // The "acts" tag is how LayoutBubble finds the action row among the card's
                // children.
                acts.Tag = "acts";
            }

            // LayoutBubble reads the role from Tag[0]; the text and msgIdx are stored with it.
            card.Tag = new object[] { role, text, msgIdx };
            _chatFlow.Controls.Add(card);
            LayoutBubble(card);
            // Each new bubble is scrolled into view, so the newest message stays visible.
            _chatFlow.ScrollControlIntoView(card);
            return card;
        }

        private void AddAct(FlowLayoutPanel acts, string text, EventHandler click)
        {
            Button b = new Button();
            // AutoSize gives each action a width that fits its label at the fixed height of 24.
            b.Text = text; b.AutoSize = true; b.Height = 24;
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 41, 59);
            b.ForeColor = Look.Muted; b.BackColor = acts.BackColor;
            b.Font = new Font("Segoe UI", 8.5f);
            b.Cursor = Cursors.Hand;
            b.Margin = new Padding(0, 0, 4, 0);
            b.Click += click;
            acts.Controls.Add(b);
        }

        private void LayoutBubble(Panel card)
        {
            if (card == null) return;
            // Width available is the flow width minus scrollbar and 6, but never below 300.
            // Example: 900 − 17 − 6 = 877.
            int avail = Math.Max(300, _chatFlow.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6);
            object[] tag = card.Tag as object[];
            bool user = tag != null && (string)tag[0] == "user";
            // User bubbles take 78 percent of it: int(877 × 0.78) = 684; replies use all 877.
            int w = user ? (int)(avail * 0.78) : avail;

            TextBox msg = null;
            Control acts = null;
            foreach (Control c in card.Controls)
            {
                if (c is TextBox) msg = (TextBox)c;
                if ("acts".Equals(c.Tag)) acts = c;
            }
            if (msg == null) return;

            // The 28 matches the 14 padding on each side of the card.
            int textW = w - 28;
            // Empty text is measured as a single space so the bubble still gets one line of
            // height.
            Size s = TextRenderer.MeasureText(string.IsNullOrEmpty(msg.Text) ? " " : msg.Text,
                msg.Font, new Size(textW - 6, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            msg.SetBounds(14, 30, textW, s.Height + 8);
            // Aktionen direkt unter dem Text
            int acTop = 30 + s.Height + 12;
            if (acts != null) { acts.SetBounds(10, acTop, textW, 26); acTop += 30; }
            card.Size = new Size(w, acTop);
            // The left margin pushes user bubbles to the right edge: 877 − 684 = 193.
            card.Margin = new Padding(user ? (avail - w) : 0, 0, 0, 10);
        }

        // Chat-Liste links neu zeichnen (letzte Chats) - der aktuelle Chat steht oben, auch wenn
        // er noch nicht abgesendet wurde.
        private void RefreshChatList()
        {
            // The list is reloaded from storage on every call, so it reflects archived and newly
            // saved chats.
            _chatItems = ChatStore.List(_vaultDir);
            // An unsent current chat with no messages is put at the top so it appears in the list.
            if (_curChat != null && _curChat.Messages.Count == 0) _chatItems.Insert(0, _curChat);
            _chatList.BeginUpdate();
            _chatList.Items.Clear();
            int sel = -1;
            for (int i = 0; i < _chatItems.Count; i++)
            {
                _chatList.Items.Add(ChatStore.Short(_chatItems[i].Title, 30));
                if (_curChat != null && _chatItems[i].Id == _curChat.Id)
                {
                    sel = i;
                    // The stored entry is replaced by the open object, so ReferenceEquals in the
                    // selection handler matches it and unsaved changes are kept.
                    _chatItems[i] = _curChat;        // die offene Kopie nehmen
                }
            }
            // Setting the selection raises SelectedIndexChanged, but because that item is
            // _curChat, no chat is reopened.
            if (sel >= 0) _chatList.SelectedIndex = sel;
            _chatList.EndUpdate();
        }
    }
}
