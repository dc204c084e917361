/*
 * A Windows Forms window that lists the user's friends, shows the chat with the selected friend,
 * and sends either a message to that friend or a question to the friend's Spirit. The constructor
 * builds a left panel with the list and the invite and accept buttons, and a right panel with a
 * header, the history, the input and the option checkboxes. It then subscribes to
 * MobileServer.Changed and loads the list. _fr is kept index-aligned with the list box, so Aktuell
 * maps the selection to a friend record. Server calls run on pool threads, and only BeginInvoke
 * callbacks touch controls.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Community window: friends are connected by invitation link; you can write to a friend
    // or ask the friend's Spirit.
    public class FreundeFenster : Form
    {
        private ListBox _liste;
        private TextBox _verlauf;
        private TextBox _eingabe;
        private CheckBox _frage;
        private CheckBox _rk;
        private CheckBox _zk;
        /// <summary>
        /// Zeige sets this to true while it sets _rk and _zk from stored data. Both CheckedChanged
        /// handlers return early while it is true, so merely showing a friend never writes those
        /// values back to the server.
        /// </summary>
        private bool _rkSetzt;
        private Label _kopf;
        /// <summary>
        /// Friend records from MobileServer.FreundeFuerPc, in the same order as _liste.Items. The
        /// code reads "id" and "name" from each, and optionally the booleans "rechenkraft" and
        /// "zocken".
        /// </summary>
        private List<Dictionary<string, object>> _fr = new List<Dictionary<string, object>>();

        public FreundeFenster()
        {
            Text = Lang.T("Spirit Community – Friends", "Spirit Community – Freunde");
            Width = 860; Height = 600; StartPosition = FormStartPosition.CenterParent;
            BackColor = Look.Bg; ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);

            // --- left: friends + invite ---
            Panel links = new Panel();
            links.Dock = DockStyle.Left; links.Width = 250;
            links.BackColor = Color.FromArgb(9, 15, 30);
            links.Padding = new Padding(10);
            Label ltitel = Look.L(Lang.T("👥 Your friends", "👥 Deine Freunde"), 0, 0, 230, 30, 11f, true, Color.White);
            ltitel.Dock = DockStyle.Top;
            _liste = new ListBox();
            _liste.Dock = DockStyle.Fill;
            _liste.BackColor = links.BackColor; _liste.ForeColor = Color.White;
            _liste.BorderStyle = BorderStyle.None;
            _liste.Font = new Font("Segoe UI", 11f);
            _liste.ItemHeight = 26;
            _liste.SelectedIndexChanged += delegate { Zeige(); };
            Button einladen = Look.B(Lang.T("+ Invite friend", "+ Freund einladen"), 0, 0, 230, Color.FromArgb(2, 132, 199));
            einladen.Dock = DockStyle.Bottom;
            einladen.Click += delegate {
                // The clipboard write is wrapped in an empty catch. If it fails, the message box
                // still shows the link so it can be copied by hand.
                string link = MobileServer.FreundEinladungsLink();
                string text = Lang.T("Hi! Let's connect our Spirits. Open your Spirit › Community › Add friend and paste this link (valid 10 minutes): ", "Hey! Lass uns unsere Spirits verbinden. Öffne deinen Spirit › Community › Freund hinzufügen und füge diesen Link ein (10 Minuten gültig): ") + link;
                try { Clipboard.SetText(text); } catch { }
                MessageBox.Show(this, Lang.T("The invitation is copied – just paste it into WhatsApp or an e-mail to your friend.\r\n\r\n", "Die Einladung ist kopiert – füge sie einfach in WhatsApp oder eine Mail an deinen Freund ein.\r\n\r\n") + link, "AI Spirit");
            };
            Button beitreten = Look.B(Lang.T("Accept invitation", "Einladung annehmen"), 0, 0, 230, Color.FromArgb(51, 65, 85));
            beitreten.Dock = DockStyle.Bottom;
            beitreten.Click += delegate {
                string link = Frage(Lang.T("Paste the link your friend sent you:", "Füge den Link ein, den dein Freund dir geschickt hat:"));
                // Frage returns null when the dialog is not confirmed, and an empty string when
                // the box is blank. In both cases nothing is sent.
                if (string.IsNullOrEmpty(link)) { return; }
                this.Cursor = Cursors.WaitCursor;
                // FreundAnnehmen runs off the UI thread. The result is then read on the UI thread:
                // "ok" chooses between showing "name" or "error". An exception from BeginInvoke is
                // swallowed, so in that case the cursor is not restored and the list is not
                // reloaded.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object z) {
                    Dictionary<string, object> r = MobileServer.FreundAnnehmen(link);
                    try { this.BeginInvoke(new Action(() => {
                        this.Cursor = Cursors.Default;
                        MessageBox.Show(this, Convert.ToBoolean(r["ok"]) ? Lang.T("✓ You are now friends with ", "✓ Ihr seid jetzt befreundet: ") + Convert.ToString(r["name"]) : Convert.ToString(r["error"]), "AI Spirit");
                        Laden();
                    })); } catch { }
                });
            };
            // Docking is laid out from the last-added control to the first. So einladen sits at
            // the very bottom, beitreten sits above it, ltitel sits at the top, and the Fill list
            // added first takes whatever space remains.
            links.Controls.Add(_liste);
            links.Controls.Add(ltitel);
            links.Controls.Add(beitreten);
            links.Controls.Add(einladen);

            // --- right: chat with the friend's spirit ---
            Panel rechts = new Panel();
            rechts.Dock = DockStyle.Fill; rechts.Padding = new Padding(12);
            _kopf = Look.L(Lang.T("Choose a friend on the left – or invite one.", "Wähle links einen Freund – oder lade einen ein."), 0, 0, 500, 30, 11f, true, Color.White);
            _kopf.Dock = DockStyle.Top;
            _verlauf = new TextBox();
            _verlauf.Multiline = true; _verlauf.ReadOnly = true;
            _verlauf.ScrollBars = ScrollBars.Vertical;
            _verlauf.Dock = DockStyle.Fill;
            _verlauf.BackColor = Look.Panel; _verlauf.ForeColor = Color.FromArgb(226, 232, 240);
            _verlauf.BorderStyle = BorderStyle.None;
            _verlauf.Font = new Font("Segoe UI", 10.5f);

            Panel unten = new Panel();
            unten.Dock = DockStyle.Bottom; unten.Height = 134;
            _eingabe = new TextBox();
            _eingabe.SetBounds(0, 8, 440, 30);
            _eingabe.BackColor = Look.Panel; _eingabe.ForeColor = Color.White;
            _eingabe.BorderStyle = BorderStyle.FixedSingle;
            _eingabe.Font = new Font("Segoe UI", 11f);
            _frage = new CheckBox();
            _frage.Text = Lang.T("Ask their Spirit (instead of writing to them)", "Seinen Spirit fragen (statt ihm zu schreiben)");
            _frage.SetBounds(0, 46, 440, 26);
            _frage.ForeColor = Color.FromArgb(196, 181, 253);
            Button senden = Look.B(Lang.T("Send", "Senden"), 450, 6, 120, Color.FromArgb(2, 132, 199));
            senden.Click += delegate { Senden(); };
            // Enter sends the message. SuppressKeyPress keeps the key from reaching the
            // single-line box.
            _eingabe.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Senden(); } };
            _rk = new CheckBox();
            _rk.Text = Lang.T("💪 May use my computing power (their Spirit uses my AI, sees nothing of mine)", "💪 Darf meine Rechenkraft nutzen (sein Spirit nutzt meine KI, sieht nichts von mir)");
            _rk.SetBounds(0, 74, 570, 26);
            _rk.ForeColor = Color.FromArgb(134, 239, 172);
            // The friend id and the new state are captured on the UI thread before queueing. The
            // worker therefore uses the values from the moment of the click, and the result of the
            // server call is not shown.
            _rk.CheckedChanged += delegate {
                if (_rkSetzt) { return; }
                Dictionary<string, object> a = Aktuell();
                if (a == null) { return; }
                string id = Convert.ToString(a["id"]);
                bool rkAn = _rk.Checked;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object z) { MobileServer.RechenkraftSetzen(id, rkAn); });
            };
            _zk = new CheckBox();
            _zk.Text = Lang.T("🎮 May play on my PC while I'm away (own guest account, own games)", "🎮 Darf auf meinem PC zocken, wenn ich nicht dran bin (eigenes Gast-Konto, eigene Spiele)");
            _zk.SetBounds(0, 102, 570, 26);
            _zk.ForeColor = Color.FromArgb(253, 186, 116);
            // Visibility is decided once, at construction. It is not re-evaluated if GastBereit
            // changes later.
            _zk.Visible = MobileServer.GastBereit();
            _zk.CheckedChanged += delegate {
                if (_rkSetzt) { return; }
                Dictionary<string, object> a = Aktuell();
                if (a == null) { return; }
                string id = Convert.ToString(a["id"]);
                bool zkAn = _zk.Checked;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object z) { MobileServer.ZockenSetzen(id, zkAn); });
            };
            unten.Controls.Add(_eingabe);
            unten.Controls.Add(_frage);
            unten.Controls.Add(_rk);
            unten.Controls.Add(_zk);
            unten.Controls.Add(senden);

            // Same docking rule as the left side: _verlauf fills what the bottom panel and the
            // header leave free. On the form, links is added last, so it docks left first and
            // rechts fills the rest.
            rechts.Controls.Add(_verlauf);
            rechts.Controls.Add(unten);
            rechts.Controls.Add(_kopf);
            Controls.Add(rechts);
            Controls.Add(links);

            // The handler is removed on close so the event no longer calls into a closed form.
            MobileServer.Changed += Aktualisiert;
            FormClosed += delegate { MobileServer.Changed -= Aktualisiert; };
            Laden();
        }

        /// <summary>
        /// Laden clears the list, which drops the selection, so the index is saved and restored
        /// afterwards. For example, if index 2 of three friends was selected and only two remain,
        /// the index is out of range and nothing is selected. Restoring the index raises
        /// SelectedIndexChanged, which redraws the chat. Work is marshalled to the UI thread
        /// because the event may come from another thread; an exception from BeginInvoke is
        /// ignored.
        /// </summary>
        private void Aktualisiert()
        {
            try
            {
                this.BeginInvoke(new Action(() => {
                    int pos = _liste.SelectedIndex;
                    Laden();
                    if (pos >= 0 && pos < _liste.Items.Count) { _liste.SelectedIndex = pos; }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds _fr and the list items, with a two-space indent before each name. With zero
        /// friends, help text replaces the history and the method stops. Otherwise it calls Zeige,
        /// which does nothing right after Clear because no item is selected then.
        /// </summary>
        private void Laden()
        {
            _fr = MobileServer.FreundeFuerPc();
            _liste.Items.Clear();
            foreach (Dictionary<string, object> f in _fr) { _liste.Items.Add("  " + Convert.ToString(f["name"])); }
            if (_fr.Count == 0)
            {
                _verlauf.Text = Lang.T("No friends yet.\r\n\r\nInvite a friend: click “+ Invite friend” and send the link via WhatsApp. Your friend pastes it into his Spirit (Community › Add friend) – done.\r\n\r\nYour friend can then write to you and ask your Spirit – your Spirit only tells what you share in community_freigabe.md (Memory).", "Noch keine Freunde.\r\n\r\nFreund einladen: „+ Freund einladen“ klicken und den Link per WhatsApp schicken. Dein Freund fügt ihn in seinem Spirit ein (Community › Freund hinzufügen) – fertig.\r\n\r\nDanach kann er dir schreiben und deinen Spirit fragen – dein Spirit erzählt nur, was du in community_freigabe.md (Gedächtnis) freigibst.");
                return;
            }
            Zeige();
        }

        private Dictionary<string, object> Aktuell()
        {
            int i = _liste.SelectedIndex;
            // Returns null when nothing is selected (-1) or when the index lies beyond _fr.
            return (i < 0 || i >= _fr.Count) ? null : _fr[i];
        }

        private void Zeige()
        {
            // The header, checkboxes and history are rebuilt only for a selected friend.
            Dictionary<string, object> f = Aktuell();
            if (f == null)
            {
                return;
            }
            _kopf.Text = "👤 " + f["name"];
            _rkSetzt = true;
            object rko;
            // A missing key or a non-bool value shows as unchecked.
            _rk.Checked = f.TryGetValue("rechenkraft", out rko) && rko is bool && (bool)rko;
            object zko;
            _zk.Checked = f.TryGetValue("zocken", out zko) && zko is bool && (bool)zko;
            _rkSetzt = false;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Chat entries that are not dictionaries are skipped. Each remaining entry supplies
            // "von", "art", "t" and "text".
            foreach (object zeile in MobileServer.FreundChat(Convert.ToString(f["id"])))
            {
                Dictionary<string, object> m = zeile as Dictionary<string, object>;
                if (m == null)
                {
                    continue;
                }
                string von = Convert.ToString(m["von"]);
                string art = Convert.ToString(m["art"]);
                // The sender "system" shows as ℹ. For "ich", the label is "My Spirit" when art is
                // "antwort" and "Me" otherwise. For the friend, the label is "Spirit of" plus the
                // name for "antwort", the name plus "(asks your Spirit)" for "frage", and just the
                // name otherwise.
                string wer = von == "system" ? "ℹ" : (von == "ich" ? (art == "antwort" ? Lang.T("My Spirit", "Mein Spirit") : Lang.T("Me", "Ich")) : (art == "antwort" ? Lang.T("Spirit of ", "Spirit von ") + f["name"] : Convert.ToString(f["name"]) + (art == "frage" ? Lang.T(" (asks your Spirit)", " (fragt deinen Spirit)") : "")));
                // The user's own questions get a label the ternary above cannot produce, so it is
                // overridden here.
                if (art == "frage" && von == "ich")
                {
                    wer = Lang.T("Me → their Spirit", "Ich → sein Spirit");
                }
                string t = Convert.ToString(m["t"]);
                // A timestamp of at least 16 characters is cut to characters 11–15, so
                // "YYYY-MM-DDTHH:MM:SS" shows as "HH:MM". Shorter values are shown whole.
                sb.Append("[" + (t.Length >= 16 ? t.Substring(11, 5) : t) + "] " + wer + ": " + Convert.ToString(m["text"]) + "\r\n\r\n");
            }
            _verlauf.Text = sb.ToString();
            // Moving the caret to the end and scrolling keeps the newest message in view.
            _verlauf.SelectionStart = _verlauf.Text.Length;
            _verlauf.ScrollToCaret();
        }

        private void Senden()
        {
            // Nothing happens without a selected friend or when the text is blank after trimming.
            Dictionary<string, object> f = Aktuell();
            string text = _eingabe.Text.Trim();
            if (f == null || text.Length == 0)
            {
                return;
            }
            // When the checkbox is set, the text goes to the friend's Spirit as a question instead
            // of to the friend.
            bool wie = _frage.Checked;
            // The input is cleared, and the options and id are captured, before queueing, so the
            // worker's values do not depend on later edits.
            _eingabe.Text = "";
            string fid = Convert.ToString(f["id"]);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object z){
                MobileServer.FreundSenden(fid, text, wie);
                // After FreundSenden returns, Zeige runs again on the UI thread so the history
                // includes the sent entry.
                try { this.BeginInvoke(new Action(Zeige)); } catch { }
            });
            // This immediate redraw runs before the background send has finished, so the new entry
            // may only appear with the second call.
            Zeige();
        }

        // Small input dialog that can also grab #freund= links from the clipboard
        private string Frage(string text)
        {
            // A modal dialog that returns the trimmed text on OK and null when it is closed any
            // other way. AcceptButton lets Enter confirm it.
            using (Form dlg = new Form())
            {
                dlg.Text = "AI Spirit"; dlg.Width = 620; dlg.Height = 180; dlg.StartPosition = FormStartPosition.CenterParent; dlg.BackColor = Look.Bg; dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.Controls.Add(Look.L(text, 14, 12, 580, 24, 10f, false, Color.White));
                TextBox t = new TextBox();
                t.SetBounds(14, 44, 580, 28);
                dlg.Controls.Add(t);
                Button ok = Look.B("OK", 474, 86, 120, Color.FromArgb(2, 132, 199));
                ok.DialogResult = DialogResult.OK;
                dlg.Controls.Add(ok);
                dlg.AcceptButton = ok;
                // The pattern takes the run of non-whitespace that ends in "#freund=F" followed by
                // 15 letters or digits. If the clipboard contains the marker but nothing matches,
                // the box stays empty. Clipboard errors are ignored.
                try { string c = Clipboard.GetText(); if (c.Contains("#freund=")) { t.Text = System.Text.RegularExpressions.Regex.Match(c, @"\S+#freund=F[A-Za-z0-9]{15}").Value; } } catch { }
                return dlg.ShowDialog(this) == DialogResult.OK ? t.Text.Trim() : null;
            }
        }
    }
}
