/*
 * Handles critical "red" action approvals, the help page, the PC-control banner and QR pairing
 * dialogs of the tray cockpit. Pending red actions sit in the shared _cfg map
 * "pending_red_actions": AskRedRequests merges in codes the engine wrote to its config file, asks
 * once on Telegram and opens a topmost ShowRedForm window, while ShowApprovals lists the same map
 * for approval or rejection. _redNotified marks codes already sent to Telegram (plain code) and
 * finished ones (code plus "!done"). FillHelp keeps _helpShown index-aligned with the help list,
 * and ShowQr runs pairing work on the thread pool while its dialog is open.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
        /// <summary>
        /// Opens a modal dialog listing pending red actions from SafetyLight.Pending. Approving
        /// needs the safety light in red mode ("rot"), while rejecting does not. The status is
        /// refreshed after the dialog closes, whatever was done in it.
        /// </summary>
        void ShowApprovals()
        {
            using (Form f = new Form())
            {
                f.Text = Lang.T("AI Spirit - approvals", "AI Spirit - Freigaben");
                f.BackColor = Look.Bg; f.ForeColor = Color.White;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(640, 420);
                f.Controls.Add(Look.L(Lang.T("Critical actions Spirit asked for. Nothing happens until you approve.", "Kritische Aktionen, um die Spirit gebeten hat. Nichts passiert, bis du freigibst."), 16, 12, 610, 24, 10f, false, Color.White));
                // MakeList takes alternating header text and column width, so this builds three
                // columns 90, 130 and 370 wide.
                ListView lv = MakeList(new[] { Lang.T("Code", "Code"), "90", Lang.T("Action", "Aktion"), "130", Lang.T("Target / reason", "Ziel / Grund"), "370" });
                lv.SetBounds(16, 44, 608, 230);
                // Each entry is read as at least four strings: code, action, then two parts joined
                // into the third column. Trim drops the double space when either part is empty.
                foreach (string[] p in SafetyLight.Pending(_cfg))
                {
                    ListViewItem li = new ListViewItem(new[] { p[0], p[1], (p[2] + "  " + p[3]).Trim() });
                    // The code is kept in Tag so the button handlers can read it independently of
                    // the displayed text.
                    li.Tag = p[0]; lv.Items.Add(li);
                }
                f.Controls.Add(lv);
                // The label starts empty when something is listed. It is later reused for the
                // results of approve, reject and the typed code.
                Label info = Look.L(lv.Items.Count == 0 ? Lang.T("No approvals waiting.", "Keine Freigaben offen.") : "", 16, 282, 608, 22, 9.5f, false, Look.Mint);
                f.Controls.Add(info);
                Button go = Look.B(Lang.T("Approve selected", "Ausgewählte freigeben"), 16, 312, 220, Color.FromArgb(220, 38, 38));
                go.Click += delegate
                {
                    // Only the first selected row is acted on.
                    if (lv.SelectedItems.Count == 0) return;
                    // The mode check comes before any approval call, so nothing is approved while
                    // the light is not red.
                    if (SafetyLight.Mode(_cfg) != "rot") { info.Text = Lang.T("Switch the safety light to Red first.", "Stell die Ampel zuerst auf Rot."); return; }
                    string code = lv.SelectedItems[0].Tag as string;
                    // ApproveRedCode returns a message, which is shown in the dialog and written
                    // to the log. The row is removed whatever that message says.
                    string much = CoreGuard.ApproveRedCode(code, _vaultDir, _cfg);
                    info.Text = much; LogLine(much);
                    lv.Items.Remove(lv.SelectedItems[0]);
                };
                Button no = Look.B(Lang.T("Reject selected", "Ausgewählte ablehnen"), 246, 312, 200, Color.FromArgb(51, 65, 85));
                no.Click += delegate
                {
                    if (lv.SelectedItems.Count == 0) return;
                    string code = lv.SelectedItems[0].Tag as string;
                    // Rejection edits the in-memory config map directly and saves it. If the map
                    // is missing, only the audit entry and the message happen.
                    Dictionary<string, object> pend = _cfg.ContainsKey("pending_red_actions") ? _cfg["pending_red_actions"] as Dictionary<string, object> : null;
                    if (pend != null) { pend.Remove(code); CoreGuard.SaveConfig(_vaultDir, _cfg); }
                    // The audit entry is written even when the code was not in the map.
                    CoreGuard.AuditLog(_vaultDir, "ROT_ABGELEHNT", "approval", code);
                    info.Text = Lang.T("Rejected: ", "Abgelehnt: ") + code;
                    lv.Items.Remove(lv.SelectedItems[0]);
                };
                f.Controls.Add(go); f.Controls.Add(no);
                // The hint text depends only on developer mode. The typed code goes through the
                // same approval call as the list.
                f.Controls.Add(Look.L(SpiritDev.On ? Lang.T("Or type a code (e.g. from Telegram):", "Oder Code eintippen (z. B. aus Telegram):") : Lang.T("Or type a code (e.g. from the phone app):", "Oder Code eintippen (z. B. aus der Handy-App):"), 16, 362, 300, 22, 9f, false, Look.Muted));
                TextBox tb = Look.T(320, 358, 140, 28);
                Button ok = Look.B("OK", 470, 355, 80, Color.FromArgb(220, 38, 38));
                ok.Click += delegate
                {
                    // The typed text is passed as is, without trimming or an emptiness check. The
                    // list is not updated when it matches a listed code.
                    if (SafetyLight.Mode(_cfg) != "rot") { info.Text = Lang.T("Switch the safety light to Red first.", "Stell die Ampel zuerst auf Rot."); return; }
                    string much = CoreGuard.ApproveRedCode(tb.Text, _vaultDir, _cfg);
                    info.Text = much; LogLine(much);
                };
                f.Controls.Add(tb); f.Controls.Add(ok);
                f.ShowDialog(this);
            }
            RefreshStatus();
        }

        /// <summary>
        /// Builds the help page: a search box and question list on the left, and the answer text
        /// with a bottom button bar on the right. All controls must be created before the final
        /// FillHelp call, because selecting the first entry there writes into _helpText.
        /// </summary>
        void BuildHelpPage(Panel pg)
        {
            Panel left = new Panel(); left.Dock = DockStyle.Left; left.Width = 330; left.BackColor = Look.Bg;
            _helpSearch = Look.T(0, 0, 330, 30); _helpSearch.Dock = DockStyle.Top;
            // Every keystroke refilters the list.
            _helpSearch.TextChanged += delegate { FillHelp(); };
            _helpList = MakeListBox(); _helpList.Dock = DockStyle.Fill; _helpList.ItemHeight = 24;
            _helpList.SelectedIndexChanged += delegate
            {
                int i = _helpList.SelectedIndex;
                // _helpShown holds the items in the same order as the list rows, so the row index
                // selects the question and answer shown.
                if (i >= 0 && i < _helpShown.Count)
                {
                    _helpText.Text = HelpContent.Q(_helpShown[i]) + "\r\n\r\n" + HelpContent.A(_helpShown[i]);
                    // Moves the caret to the start so the answer is shown from its top.
                    _helpText.SelectionStart = 0; _helpText.SelectionLength = 0;
                }
            };
            Panel leftSpace = Bar(8);
            // The fill-docked list is added first. In WinForms docking, later-added controls claim
            // their edge first, so the search box is laid out at the top and the list takes what
            // remains.
            left.Controls.Add(_helpList); left.Controls.Add(leftSpace); left.Controls.Add(_helpSearch);
            Panel gap = new Panel(); gap.Dock = DockStyle.Left; gap.Width = 12; gap.BackColor = Look.Bg;
            Panel right = new Panel(); right.Dock = DockStyle.Fill; right.BackColor = Look.Bg;
            _helpText = MakeText(true); _helpText.Dock = DockStyle.Fill; _helpText.Font = new Font("Segoe UI", 11.5f);
            // "Noch Fragen? Spirit fragen" - anchored at the BOTTOM, so it cannot slip below the screen edge
            Panel bar = Bar(48); bar.Dock = DockStyle.Bottom;
            Button toChat = Look.B(Lang.T("Still stuck? Ask Spirit", "Noch Fragen? Spirit fragen"), 0, 8, 260, Color.FromArgb(2, 132, 199));
            toChat.Click += delegate
            {
                // Switches to the chat page and pre-fills the input with the selected question
                // plus a space, with the caret at the end, so the user can keep typing. With no
                // selection the input is cleared.
                ShowPage(PG_CHAT);
                int i = _helpList.SelectedIndex;
                _chatInput.Text = (i >= 0 && i < _helpShown.Count ? HelpContent.Q(_helpShown[i]) + " " : "");
                _chatInput.Focus(); _chatInput.SelectionStart = _chatInput.TextLength;
            };
            bar.Controls.Add(toChat);
            Label ver = Look.L("Spirit Core Engine v2.64.1" + (SpiritDev.On ? "  ·  " + Lang.T("developer mode", "Entwickler-Modus") : ""), 280, 16, 400, 22, 9f, false, Look.Muted);
            // These locals are captured by the click handler, so they keep their values between
            // clicks.
            int verClicks = 0; DateTime verFirst = DateTime.MinValue;
            ver.Click += delegate
            {
                // A click more than 5 seconds after the first click of the current window starts a
                // new window. Because verFirst starts at DateTime.MinValue, the very first click
                // always starts one. Seven clicks within 5 seconds toggle developer mode exactly
                // once, and an eighth click in the same window does nothing.
                if ((DateTime.Now - verFirst).TotalSeconds > 5) { verClicks = 0; verFirst = DateTime.Now; }
                verClicks++;
                if (verClicks == 7)
                {
                    // The out value of Toggle is discarded. The message is chosen from
                    // SpiritDev.On after the toggle, and the chat buttons are rebuilt to match the
                    // new mode.
                    SpiritDev.Toggle(_cfg, _vaultDir, out _);
                    string much = Lang.T("Developer mode: ON - Telegram and APK tubing are back.", "Entwickler-Modus: AN - Telegram und APK-Schlauch sind wieder da.");
                    if (!SpiritDev.On) much = Lang.T("Developer mode: off.", "Entwickler-Modus: aus.");
                    LogLine(much); ShowNotice(much); RebuildChatButtons();
                }
            };
            bar.Controls.Add(ver);
            right.Controls.Add(_helpText); right.Controls.Add(bar);
            // The same docking rule applies: right (fill) is added first, then gap and left, so
            // left and gap dock to the left edge before right fills the rest.
            pg.Controls.Add(right); pg.Controls.Add(gap); pg.Controls.Add(left);

            Panel topBar = Bar(26);
            topBar.Controls.Add(Look.L(Lang.T("Questions and answers - type a word above the list to search.", "Fragen und Antworten - tippe über der Liste ein Wort zum Suchen."), 0, 0, 820, 22, 9f, false, Look.Muted));
            pg.Controls.Add(topBar);
            Title(pg, Lang.T("Help", "Hilfe"));
            // Fills the list once at build time, which selects the first entry and shows its
            // answer.
            FillHelp();
        }

        /// <summary>
        /// Rebuilds the help list from HelpContent.Items, where it[0] is the category shown before
        /// the question and it[1] is checked for hidden entries. _helpShown is cleared together
        /// with the list so both stay index-aligned.
        /// </summary>
        void FillHelp()
        {
            string filter = _helpSearch.Text.Trim().ToLowerInvariant();
            _helpShown.Clear(); _helpList.BeginUpdate(); _helpList.Items.Clear();
            foreach (string[] it in HelpContent.Items)
            {
                // Without developer mode, four categories and two specific questions are left out
                // of both the list and the search results.
                if (!SpiritDev.On && (it[0] == "Telegram" || it[0] == "Studio" || it[0] == "Create" || it[0] == "Erstellen")) continue;
                if (!SpiritDev.On && (it[1].StartsWith("What is the cloud bridge") || it[1].StartsWith("How do I let Spirit operate my Android"))) continue;
                // Search is a case-insensitive substring match over question, answer and category,
                // since both sides are lowercased. For example, "qr" matches any item whose text
                // contains "QR". An empty filter keeps every item that passed the mode checks.
                if (filter.Length > 0 && (HelpContent.Q(it) + " " + HelpContent.A(it) + " " + it[0]).ToLowerInvariant().IndexOf(filter) < 0) continue;
                _helpShown.Add(it);
                _helpList.Items.Add(it[0] + " · " + HelpContent.Q(it));
            }
            // BeginUpdate/EndUpdate keep the list from redrawing for each added row.
            _helpList.EndUpdate();
            // Setting index 0 fires SelectedIndexChanged, which shows that item's answer. When
            // nothing matches, the answer box shows a hint instead.
            if (_helpShown.Count > 0) _helpList.SelectedIndex = 0;
            else _helpText.Text = Lang.T("Nothing found - try another word or ask Spirit.", "Nichts gefunden - versuch ein anderes Wort oder frag Spirit.");
        }

        /// <summary>
        /// Shows or hides a borderless, topmost banner while PcControl reports active PC control,
        /// and updates its end time on each call. The banner form is created once and then reused.
        /// Any exception is swallowed, so a failing check leaves the banner as it was.
        /// </summary>
        void PcBanner()
        {
            try
            {
                bool active = PcControl.Active(_vaultDir);
                if (!active)
                {
                    // When control is not active, the banner is only hidden, not disposed, so it
                    // can be shown again later.
                    if (_pcBanner != null && _pcBanner.Visible) _pcBanner.Hide();
                    return;
                }
                if (_pcBanner == null)
                {
                    _pcBanner = new Form();
                    _pcBanner.FormBorderStyle = FormBorderStyle.None;
                    _pcBanner.TopMost = true; _pcBanner.ShowInTaskbar = false;
                    _pcBanner.StartPosition = FormStartPosition.Manual;
                    _pcBanner.BackColor = Color.FromArgb(124, 58, 237); // lila = Spirit uebernimmt
                    _pcBanner.Size = new Size(470, 46);
                    Rectangle work = Screen.PrimaryScreen.WorkingArea;
                    // Centres the 470-pixel banner horizontally in the primary screen's working
                    // area, 6 pixels below its top. For a working area 1920 wide starting at 0, x
                    // = (1920 - 470) / 2 = 725.
                    _pcBanner.Location = new Point(work.Left + (work.Width - 470) / 2, work.Top + 6);
                    _pcBannerText = new Label(); _pcBannerText.ForeColor = Color.White;
                    _pcBannerText.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                    _pcBannerText.SetBounds(12, 12, 340, 24);
                    Button stop = new Button(); stop.Text = Lang.T("Stop", "Stopp"); stop.SetBounds(372, 8, 88, 30);
                    stop.BackColor = Color.White; stop.FlatStyle = FlatStyle.Flat;
                    // Stop revokes PC control, writes an audit entry and hides the banner at once,
                    // instead of waiting for the next check.
                    stop.Click += delegate
                    {
                        PcControl.Revoke(_cfg, _vaultDir);
                        CoreGuard.AuditLog(_vaultDir, "ROT", "spirit_pc", "vom Nutzer gestoppt");
                        LogLine(Lang.T("PC control stopped.", "PC-Steuerung gestoppt."));
                        _pcBanner.Hide();
                    };
                    _pcBanner.Controls.Add(_pcBannerText); _pcBanner.Controls.Add(stop);
                }
                // The end time comes from PcControl.AllowedUntil, formatted as hours and minutes,
                // for example 14:35.
                _pcBannerText.Text = "🖐 " + Lang.T("Spirit is operating your PC until ", "Spirit bedient deinen PC bis ") + PcControl.AllowedUntil(_vaultDir).ToString("HH:mm");
                if (!_pcBanner.Visible) _pcBanner.Show();
            }
            catch { }
        }

        // Old "open" requests from before the app restart must not come back.
        void ClearOldRedRequests()
        {
            try
            {
                Dictionary<string, object> pend = _cfg.ContainsKey("pending_red_actions") ? _cfg["pending_red_actions"] as Dictionary<string, object> : null;
                if (pend != null && pend.Count > 0)
                {
                    // The key names are copied and joined for the log line before Clear empties
                    // the map. Saving afterwards puts the emptied map on disk as well.
                    LogLine(Lang.T("Old open requests removed: ", "Alte offene Anfragen entfernt: ") + string.Join(", ", new List<string>(pend.Keys).ToArray()));
                    pend.Clear(); CoreGuard.SaveConfig(_vaultDir, _cfg);
                }
            }
            catch { }
        }

        // The cockpit picks up "open" requests of the engine and ASKS about them.
        void AskRedRequests()
        {
            if (_askingRed) return;   // no re-entry while a request is being handled
            // The flag is reset in the finally block, so an exception cannot leave the method
            // locked out.
            _askingRed = true;
            try
            {
                Dictionary<string, object> pend = _cfg.ContainsKey("pending_red_actions") ? _cfg["pending_red_actions"] as Dictionary<string, object> : null;
                // Creates and stores an empty map when the config has none, so the merge and later
                // lookups have one to use.
                if (pend == null) { pend = new Dictionary<string, object>(); _cfg["pending_red_actions"] = pend; }
                // Merge in requests the engine has written to the config file meanwhile.
                try
                {
                    // The engine's config file lives in 02_Spirit_Brain_Memory under the vault
                    // directory and is read as UTF-8 JSON.
                    string cfgPath = System.IO.Path.Combine(System.IO.Path.Combine(_vaultDir, "02_Spirit_Brain_Memory"), "spirit_engine_config.json");
                    Dictionary<string, object> fresh = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(cfgPath, System.Text.Encoding.UTF8));
                    Dictionary<string, object> freshPend = fresh != null && fresh.ContainsKey("pending_red_actions") ? fresh["pending_red_actions"] as Dictionary<string, object> : null;
                    // A code from the file is added only if it is not already in memory and was
                    // not marked "!done". This keeps answered requests from returning while the
                    // engine's file still lists them. A missing or unreadable file is ignored, and
                    // only the in-memory map is used.
                    if (freshPend != null)
                        foreach (KeyValuePair<string, object> kp in freshPend)
                            if (!pend.ContainsKey(kp.Key) && !_redNotified.Contains(kp.Key + "!done")) pend[kp.Key] = kp.Value;
                }
                catch { }
                // While a question window is open, never open a second one; close it once its request is gone.
                if (_redForm != null && !_redForm.IsDisposed)
                {
                    // If the open window's code is no longer pending, for example because it was
                    // rejected in ShowApprovals, it is marked finished and the window is closed.
                    // Either way, nothing new is shown on this pass.
                    if (!pend.ContainsKey(_redCode)) { _redNotified.Add(_redCode + "!done"); _redForm.Close(); _redForm = null; }
                    return;
                }
                if (pend.Count == 0) return;
                // Takes the first key in the dictionary's enumeration order. Only one request is
                // asked per call; the rest wait for later calls.
                string code = null; foreach (string k in pend.Keys) { code = k; break; }
                Dictionary<string, object> d = pend[code] as Dictionary<string, object>;
                // Missing or non-dictionary details give an empty operation and target, which
                // falls through to the plain operation-plus-target text.
                string op = d != null && d.ContainsKey("operation") ? Convert.ToString(d["operation"]) : "";
                string tgt = d != null && d.ContainsKey("target") ? Convert.ToString(d["target"]) : "";
                // The PC-control text always states 10 minutes and shows the target, when present,
                // as the reason. Unknown operations are described as operation and target joined
                // by a space.
                string what = op == "pc_control" ? Lang.T("operate your PC (look at the screen, click and type) for ", "deinen PC bedienen (Bildschirm ansehen, klicken und tippen) für ") + 10 + Lang.T(" minutes", " Minuten") + (tgt.Length > 0 ? Lang.T(" - reason: ", " - Grund: ") + tgt : "") :
                              op == "lock" ? Lang.T("lock your PC screen", "deinen PC-Bildschirm sperren") :
                              op == "sleep" ? Lang.T("put your PC into standby", "deinen PC in Standby schicken") :
                              op == "delete_draft" ? Lang.T("move the draft to the safety bin: ", "den Entwurf in den Papierkorb verschieben: ") + tgt :
                              op == "whatsapp_send" ? WhatsApp.Describe(tgt) : (op + " " + tgt);
                // Also ask on Telegram, once per request, in case nobody is at the PC.
                if (!_redNotified.Contains(code))
                {
                    // The plain code in _redNotified means "already sent to Telegram", separate
                    // from the "!done" marker. A Telegram failure is ignored and not retried. Only
                    // pc_control requests pass true as the third argument.
                    _redNotified.Add(code);
                    try { _tg.AskApproval(code, what, op == "pc_control"); } catch { }
                }
                // _redCode records which code the open window belongs to, for the pending check
                // above.
                _redCode = code;
                ShowRedForm(code, op, what);
            }
            catch { }
            finally { _askingRed = false; }
        }

        // A real window (not a notification toast) so the question is not missed.
        void ShowRedForm(string code, string op, string what)
        {
            // The window is shown with Show, so this method returns at once. _redForm is set
            // immediately so AskRedRequests treats the window as open from now on.
            Form f = new Form();
            _redForm = f;
            f.Text = "AI Spirit"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false; f.MaximizeBox = false; f.TopMost = true;
            f.StartPosition = FormStartPosition.CenterScreen; f.ClientSize = new Size(560, 190);
            f.BackColor = Look.Bg; f.ForeColor = Color.White; f.Font = new Font("Segoe UI", 10.5f);
            Label lb = new Label(); lb.SetBounds(20, 18, 520, 90);
            lb.Text = "🛡 " + Lang.T("Spirit would like to ", "Spirit möchte ") + what + Lang.T(".\r\n\r\nAllow?", ".\r\n\r\nErlauben?");
            // The "all day" button is added only for pc_control requests.
            bool isPc = (op == "pc_control");
            Button yes = Look.B("✅ " + Lang.T("Yes", "Ja"), 20, 130, 120, Color.FromArgb(16, 185, 129));
            Button all = Look.B("✅ " + Lang.T("Yes, all day", "Ja, heute immer"), 150, 130, 190, Color.FromArgb(2, 132, 199));
            Button no = Look.B("❌ " + Lang.T("No", "Nein"), 420, 130, 120, Color.FromArgb(225, 29, 72));
            // Yes approves only when SafetyLight.Online reports true. In every case the code is
            // marked "!done", so it is not merged back or asked again, and the window closes.
            yes.Click += delegate { if (SafetyLight.Online(_vaultDir)) LogLine(CoreGuard.ApproveRedCode(code, _vaultDir, _cfg)); _redNotified.Add(code + "!done"); f.Close(); };
            // After approval, if PC control is now active, GrantToday is called for the day.
            // Otherwise it behaves like Yes.
            all.Click += delegate { if (SafetyLight.Online(_vaultDir)) { LogLine(CoreGuard.ApproveRedCode(code, _vaultDir, _cfg)); if (PcControl.Active(_vaultDir)) PcControl.GrantToday(_cfg, _vaultDir); } _redNotified.Add(code + "!done"); f.Close(); };
            // No denies through CoreGuard without the online check and logs the returned message.
            no.Click += delegate { LogLine(CoreGuard.DenyRedCode(code, _vaultDir, _cfg)); _redNotified.Add(code + "!done"); f.Close(); };
            f.Controls.Add(lb); f.Controls.Add(yes); if (isPc) f.Controls.Add(all); f.Controls.Add(no);
            // The reference check clears _redForm only if it still points to this window, so
            // closing an older window cannot drop a newer one. Closing with the title-bar button
            // sets no "!done" marker, so a still-pending code is asked again on a later
            // AskRedRequests, without a new Telegram message.
            f.FormClosed += delegate { if (object.ReferenceEquals(_redForm, f)) _redForm = null; };
            // Activate brings the window to the foreground.
            f.Show(this); f.Activate();
        }

        // Shows a QR code and, for as long as it is on screen, runs work(progress, cancelled) off the UI thread.
        void ShowQr(string title, string qrText, string steps, Func<Action<string>, Func<bool>, string> work)
        {
            // The modal dialog is disposed after ShowDialog returns, and then the connections view
            // is refreshed.
            using (Form f = new Form())
            {
                f.Text = "AI Spirit - " + title; f.BackColor = Look.Bg; f.ForeColor = Color.White;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(760, 440);
                f.Controls.Add(Look.L(title, 20, 14, 720, 30, 14f, true, Look.Cyan));
                PictureBox qr = new PictureBox(); qr.SetBounds(20, 56, 340, 340); qr.SizeMode = PictureBoxSizeMode.Zoom; qr.BackColor = Color.White;
                // Renders the QR text as a 340-pixel image in a zoomed white box.
                qr.Image = QrCode.Render(qrText, 340);
                f.Controls.Add(qr);
                f.Controls.Add(Look.L(steps, 384, 56, 356, 280, 10f, false, Color.FromArgb(226, 232, 240)));
                Label status = Look.L("", 384, 340, 356, 56, 10f, true, Look.Mint);
                f.Controls.Add(status);
                Button close = Look.B(Lang.T("Close", "Schließen"), 600, 398, 140, Color.FromArgb(51, 65, 85));
                close.Click += delegate { f.Close(); };
                f.Controls.Add(close);
                // stop becomes true when the dialog closes. The work reads it through the
                // cancelled callback.
                bool stop = false;
                f.FormClosed += delegate { stop = true; };
                // When work is given, it runs on a thread-pool thread. Its progress messages are
                // posted to the status label with BeginInvoke, and a non-null return value
                // replaces the status text at the end. Failed posts, for example after the window
                // is gone, are ignored.
                if (work != null) ThreadPool.QueueUserWorkItem(delegate
                {
                    string r = work(delegate(string msg) { try { f.BeginInvoke((Action)delegate { status.Text = msg; }); } catch { } }, delegate { return stop; });
                    try { f.BeginInvoke((Action)delegate { if (r != null) status.Text = r; }); } catch { }
                });
                // ShowDialog blocks here while the work runs in the background. The work is not
                // waited for, so it may still be running after the dialog closes.
                f.ShowDialog(this);
            }
            RefreshConnections();
        }

        void ShowTelegramQr()
        {
            // A bot token without a colon is treated as not set up, so the user is sent to the
            // setup first.
            string tok = _cfg.ContainsKey("tg_bot_token") && _cfg["tg_bot_token"] != null ? _cfg["tg_bot_token"].ToString() : "";
            if (!tok.Contains(":"))
            {
                MessageBox.Show(this, Lang.T("Set up your Telegram bot first (Connections > Telegram > Setup).", "Richte zuerst deinen Telegram-Bot ein (Verbindungen > Telegram > Einrichten)."), "AI Spirit");
                return;
            }
            string err;
            // TelegramBotName returns null on failure, with the reason in err, which is shown as
            // is.
            string user = BrainRouter.TelegramBotName(tok, out err);
            if (user == null) { MessageBox.Show(this, err, "AI Spirit"); return; }
            string link = "https://t.me/" + user.TrimStart('@');
            ShowQr(Lang.T("Spirit on your phone", "Spirit aufs Handy"), link, Lang.T(
                "1. Open the camera on your phone.\r\n2. Point it at the code and tap the link.\r\n3. Telegram opens your Spirit bot - press 'Start'.\r\n\r\nNow you can write to Spirit or send voice messages from anywhere.\r\n\r\n", "1. Öffne die Kamera auf deinem Handy.\r\n2. Halte sie auf den Code und tippe auf den Link.\r\n3. Telegram öffnet deinen Spirit-Bot - drück 'Start'.\r\n\r\nJetzt kannst du Spirit von überall schreiben oder Sprachnachrichten schicken.\r\n\r\n") + link, null);
        }

        void ConnectPhone()
        {
            // NewPairing is read as at least three strings: the QR content in pair[0], and two
            // values that WaitAndPair uses later.
            string[] pair = PhoneLink.NewPairing();
            ShowQr(Lang.T("Let Spirit operate your Android phone", "Spirit darf dein Android-Handy bedienen"), pair[0], Lang.T(
                "Phone and PC must be in the same Wi-Fi.\r\n\r\n1. Phone: Settings > About phone > tap 'Build number' 7 times.\r\n2. Settings > System > Developer options > turn on 'Wireless debugging'.\r\n3. Tap 'Wireless debugging' > 'Pair device with QR code'.\r\n4. Scan this code.\r\n\r\nPayments are always confirmed by you on the phone.", "Handy und PC müssen im selben WLAN sein.\r\n\r\n1. Handy: Einstellungen > Über das Telefon > 7-mal auf 'Build-Nummer' tippen.\r\n2. Einstellungen > System > Entwickleroptionen > 'Kabelloses Debugging' einschalten.\r\n3. Auf 'Kabelloses Debugging' tippen > 'Gerät über QR-Code koppeln'.\r\n4. Diesen Code scannen.\r\n\r\nZahlungen bestätigst immer du selbst auf dem Handy."), delegate(Action<string> progress, Func<bool> cancelled)
            {
                string err;
                // EnsureAdb returns null on failure. Its progress messages reach the dialog's
                // status label.
                if (PhoneLink.EnsureAdb(progress, out err) == null)
                    return Lang.T("Download failed: ", "Download fehlgeschlagen: ") + err;
                progress(Lang.T("Waiting for the phone - scan the code now ...", "Warte auf das Handy - jetzt den Code scannen ..."));
                // Waits with the limit 180 and stops early once cancelled reports the dialog
                // closed. A null serial means no pairing, and err becomes the status text.
                string serial = PhoneLink.WaitAndPair(pair[1], pair[2], 180, cancelled, progress, out err);
                if (serial == null) return err;
                string model = PhoneLink.Model();
                // The paired device serial is stored in the config and saved. The returned text is
                // shown as the final status.
                _cfg["phone_device"] = serial; CoreGuard.SaveConfig(_vaultDir, _cfg);
                LogLine(Lang.T("Phone connected: ", "Handy verbunden: ") + model);
                return Lang.T("✓ Connected: ", "✓ Verbunden: ") + model + Lang.T(" - you can close this window.", " - du kannst das Fenster schließen.");
            });
        }
    }
}
