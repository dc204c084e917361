/*
 * Builds and runs the Create tab and the phone-pairing dialog. The left form picks a generator and
 * takes a prompt. The right side is a gallery of saved works in the vault's 07_Creations folder.
 * StartCreate runs Creator.Generate on a thread-pool thread and sends progress and the result back
 * to the UI thread with BeginInvoke. The _genBusy and _genCancel flags are shared between the UI
 * thread and that worker. BuildCreatePage must run before RefreshCreate, RefreshGallery or
 * StartCreate, because it creates the controls they use. CreateKeys writes keys into _cfg and then
 * calls RefreshCreate, since the generator list is built from _cfg.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZenvaTra
{
    public partial class MainTrayCockpit
    {
        /// <summary>
        /// Creates the Create page and assigns the _gen*, _thumbs and _gallery fields that the
        /// other methods here use. It also adds a handler to Creator.Created, so each call to this
        /// method adds another handler.
        /// </summary>
        private void BuildCreatePage(Panel pg)
        {
            var form = new Panel { Dock = DockStyle.Left, Width = 380, BackColor = Look.Bg };
            form.Controls.Add(Look.L(Lang.T("Generator", "Generator"), 0, 0, 370, 22, 9.5f, true, Look.Muted));
            _genBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(0, 24, 370, 28), Font = new Font("Segoe UI", 10f), MaxDropDownItems = 16 };
            // Keeps the note and the button label in line with the chosen generator's kind. It
            // reads _genNote and _genGo, which are only created further down. This works because
            // the handler first runs when RefreshCreate sets a selection.
            _genBox.SelectedIndexChanged += (s, e) => { var g = _genBox.SelectedItem as Generator; _genNote.Text = g != null ? g.Note : ""; if (g != null) _genGo.Text = g.Kind == "video" ? Lang.T("🎬  Create video", "🎬  Video erstellen") : Lang.T("✨  Create image", "✨  Bild erstellen"); };
            _genNote = Look.L("", 0, 56, 370, 40, 8.5f, false, Look.Muted);
            form.Controls.Add(_genBox); form.Controls.Add(_genNote);
            form.Controls.Add(Look.L(Lang.T("What should Spirit create?", "Was soll Spirit erstellen?"), 0, 100, 370, 22, 9.5f, true, Look.Muted));
            _genPrompt = Look.T(0, 124, 370, 170); _genPrompt.Multiline = true; _genPrompt.ScrollBars = ScrollBars.Vertical; _genPrompt.Font = new Font("Segoe UI", 10.5f);
            form.Controls.Add(_genPrompt);
            _genWide = new SpiritCheckBox { Text = Lang.T("Wide format (16:9)", "Breitformat (16:9)"), Checked = true, ForeColor = Color.FromArgb(226, 232, 240), Font = new Font("Segoe UI", 9.5f), Bounds = new Rectangle(0, 298, 240, 28) };
            form.Controls.Add(_genWide);
            _genGo = Look.B(Lang.T("✨  Create image", "✨  Bild erstellen"), 0, 330, 250, Color.FromArgb(124, 58, 237)); _genGo.Height = 40; _genGo.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _genGo.Click += (s, e) => StartCreate();
            // Stop only raises _genCancel. The running job sees it through the cancel callback
            // that StartCreate passes to Creator.Generate.
            var stop = Look.B(Lang.T("Stop", "Stopp"), 260, 333, 110, Color.FromArgb(51, 65, 85)); stop.Click += (s, e) => { _genCancel = true; };
            form.Controls.Add(_genGo); form.Controls.Add(stop);
            _genStatus = Look.L("", 0, 378, 370, 60, 9.5f, false, Look.Mint); form.Controls.Add(_genStatus);
            var keys = Look.B(Lang.T("Keys (Google / OpenAI)", "Schlüssel (Google / OpenAI)"), 0, 444, 250, Color.FromArgb(30, 41, 59)); keys.Click += (s, e) => CreateKeys(); form.Controls.Add(keys);
            form.Controls.Add(Look.L(Lang.T("Tip: you can also just tell Spirit in the chat or on Telegram: 'make me a picture of ...'", "Tipp: Du kannst Spirit auch im Chat oder per Telegram sagen: 'mach mir ein Bild von ...'"), 0, 486, 370, 40, 8.5f, false, Look.Muted));

            var splitter = new Panel { Dock = DockStyle.Left, Width = 16, BackColor = Look.Bg };
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Look.Bg };
            var gh = Bar(40); gh.Controls.Add(Look.L(Lang.T("My creations", "Meine Werke"), 0, 6, 220, 26, 11f, true, Color.White));
            var gopen = Look.B(Lang.T("Open folder", "Ordner öffnen"), 230, 2, 150, Color.FromArgb(51, 65, 85));
            gopen.Click += (s, e) => OpenPath(Path.Combine(_vaultDir, "07_Creations"));
            gh.Controls.Add(gopen);
            _thumbs = new ImageList { ImageSize = new Size(176, 108), ColorDepth = ColorDepth.Depth32Bit };
            _gallery = new ListView { View = View.LargeIcon, LargeImageList = _thumbs, Dock = DockStyle.Fill, BackColor = Look.Panel, ForeColor = Color.FromArgb(203, 213, 225), BorderStyle = BorderStyle.None, MultiSelect = false, Font = new Font("Segoe UI", 8.5f), ShowItemToolTips = true };
            _gallery.DoubleClick += (s, e) => { if (_gallery.SelectedItems.Count > 0) OpenPath(_gallery.SelectedItems[0].Tag as string); };
            var ctx = new ContextMenuStrip();
            ctx.Items.Add(Lang.T("Open", "Öffnen"), null, (s, e) => { if (_gallery.SelectedItems.Count > 0) OpenPath(_gallery.SelectedItems[0].Tag as string); });
            // Starts Explorer with /select and the quoted path so the file is highlighted. Any
            // failure to start it is ignored.
            ctx.Items.Add(Lang.T("Show in folder", "Im Ordner zeigen"), null, (s, e) => { if (_gallery.SelectedItems.Count > 0) try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _gallery.SelectedItems[0].Tag + "\""); } catch { } });
            ctx.Items.Add(Lang.T("Use prompt again", "Prompt wiederverwenden"), null, (s, e) => {
                if (_gallery.SelectedItems.Count == 0) return;
                var p = Path.ChangeExtension(_gallery.SelectedItems[0].Tag as string, ".txt");
                // Takes the prompt back from the sidecar .txt: the text between "Prompt: " (8
                // characters, hence the +8) and the first "\r\nGenerator:". For example, "Prompt:
                // a cat\r\nGenerator: x" gives a=0 and b=13, so Substring(8, 5) is "a cat". If
                // either marker is missing or out of order, the prompt box is left as it is.
                if (File.Exists(p)) { var t = File.ReadAllText(p, System.Text.Encoding.UTF8); var a = t.IndexOf("Prompt: "); var b = t.IndexOf("\r\nGenerator:"); if (a >= 0 && b > a) _genPrompt.Text = t.Substring(a + 8, b - a - 8); }
            });
            _gallery.ContextMenuStrip = ctx;
            right.Controls.Add(_gallery); right.Controls.Add(gh);

            // WinForms docks the last-added control first. So the form (left edge), then the
            // splitter, take their widths before the Fill panel takes the rest.
            pg.Controls.Add(right); pg.Controls.Add(splitter); pg.Controls.Add(form);
            var hint = Bar(26); hint.Controls.Add(Look.L(Lang.T("Choose a generator, describe what you want, click Create - your works are saved in your vault (07_Creations).", "Generator wählen, beschreiben, was du willst, auf Erstellen klicken - deine Werke liegen in deinen Unterlagen."), 0, 0, 900, 22, 9f, false, Look.Muted));
            pg.Controls.Add(hint);
            Title(pg, Lang.T("Create", "Erstellen"));
            // Creator.Created may be raised off the UI thread, so the gallery refresh and log line
            // are marshalled with BeginInvoke. If the window handle cannot accept the call, the
            // exception is swallowed.
            Creator.Created += f => { var handler = (Action)(() => { RefreshGallery(); LogLine(Lang.T("Created: ", "Erstellt: ") + Path.GetFileName(f)); }); try { BeginInvoke((Delegate)handler); } catch { } };
        }

        private void RefreshCreate()
        {
            // Picks the generator id to select again: the current selection, else the saved
            // create_last, else an empty string. An empty string matches no id, so selection falls
            // back to index 0.
            var last = _genBox.SelectedItem is Generator ? ((Generator)_genBox.SelectedItem).Id : (_cfg.ContainsKey("create_last") ? Convert.ToString(_cfg["create_last"]) : "");
            _genBox.Items.Clear(); int sel = 0;
            // Items.Count before Add is the index the item is about to get. If two generators
            // share the id, the later one wins.
            foreach (var g in Creator.Available(_cfg)) { if (g.Id == last) sel = _genBox.Items.Count; _genBox.Items.Add(g); }
            // After Clear the index is -1, so this assignment always raises SelectedIndexChanged
            // and refreshes the note and button text.
            if (_genBox.Items.Count > 0) _genBox.SelectedIndex = sel;
            RefreshGallery();
        }

        /// <summary>
        /// Draws a 176x108 tile to match _thumbs.ImageSize. "video" gets a play glyph and any other
        /// kind a note glyph.
        /// </summary>
        private static Bitmap Placeholder(string kind)
        {
            var bmp = new Bitmap(176, 108);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(20, 32, 62));
                TextRenderer.DrawText(g, kind == "video" ? "▶" : "♪", new Font("Segoe UI", 30f), new Rectangle(0, 0, 176, 108), Color.FromArgb(0, 225, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            return bmp;
        }

        /// <summary>
        /// Rebuilds the whole gallery from Creator.Gallery. Each entry is read as [0] = file path
        /// and [1] = kind. Image entries use their path as the image key. Other kinds use the kind
        /// itself as the key, which points at the placeholder tiles added below.
        /// </summary>
        private void RefreshGallery()
        {
            var items = Creator.Gallery(_vaultDir);
            _gallery.BeginUpdate(); _gallery.Items.Clear();
            // Old thumbnails are disposed and the list emptied. The two placeholders are then
            // added again, because items refer to them by key.
            foreach (Image im in _thumbs.Images) im.Dispose();
            _thumbs.Images.Clear();
            _thumbs.Images.Add("video", Placeholder("video")); _thumbs.Images.Add("audio", Placeholder("audio"));
            int n = 0;
            foreach (var it in items)
            {
                // Post-increment lets n values 0 to 199 through, so at most 200 entries are
                // listed.
                if (n++ >= 200) break;
                string img = it[1];
                if (it[1] == "image")
                {
                    try
                    {
                        using (var orig = Image.FromFile(it[0]))
                        {
                            var bmp = new Bitmap(176, 108);
                            using (var g = Graphics.FromImage(bmp))
                            {
                                g.Clear(Color.FromArgb(20, 32, 62));
                                // Letterbox fit: the smaller ratio keeps the aspect. For
                                // 1920x1080, scale = min(0.0917, 0.1) = 0.0917. That gives w=176
                                // and h=99, drawn at offset (0, 4) on the dark background.
                                var scale = Math.Min(176f / orig.Width, 108f / orig.Height);
                                var w = (int)(orig.Width * scale); var h = (int)(orig.Height * scale);
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(orig, (176 - w) / 2, (108 - h) / 2, w, h);
                            }
                            _thumbs.Images.Add(it[0], bmp); img = it[0];
                        }
                    }
                    catch { img = "audio"; }
                }
                // The label is the file name without extension, minus its first 16 characters.
                // Math.Min prevents an out-of-range error on shorter names. Underscores become
                // spaces and the result is shortened to 26 characters. Tag keeps the full path for
                // the open, show and reuse actions.
                var item = new ListViewItem(ChatStore.Short(Path.GetFileNameWithoutExtension(it[0]).Substring(Math.Min(16, Path.GetFileNameWithoutExtension(it[0]).Length)).Replace("_", " "), 26), img) { Tag = it[0] };
                var txt = Path.ChangeExtension(it[0], ".txt");
                // The tooltip shows the sidecar text if a .txt exists next to the file, otherwise
                // just the file name.
                item.ToolTipText = File.Exists(txt) ? File.ReadAllText(txt, System.Text.Encoding.UTF8) : Path.GetFileName(it[0]);
                _gallery.Items.Add(item);
            }
            _gallery.EndUpdate();
        }

        private void StartCreate()
        {
            var g = _genBox.SelectedItem as Generator; var prompt = _genPrompt.Text.Trim();
            // Returns silently when no generator is chosen, the prompt is blank, or a job is
            // already running.
            if (g == null || prompt.Length == 0 || _genBusy) return;
            if (!SafetyLight.Online(_vaultDir)) { MessageBox.Show(this, Lang.T("Spirit is offline - switch it online at the top right.", "Spirit ist offline - schalte ihn oben rechts online."), "AI Spirit"); return; }
            // A paid generator needs an explicit Yes after showing its name and note. Anything
            // else cancels.
            if (g.Paid)
            {
                if (MessageBox.Show(this, g.Name + "\r\n\r\n" + g.Note + "\r\n\r\n" + Lang.T("Continue?", "Fortfahren?"), "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            }
            // The choice is saved before the job starts, so RefreshCreate can select it again
            // later.
            _cfg["create_last"] = g.Id; CoreGuard.SaveConfig(_vaultDir, _cfg);
            // Clears any earlier Stop request and disables the button so only one job runs at a
            // time.
            _genBusy = true; _genCancel = false; _genGo.Enabled = false;
            _genStatus.ForeColor = Look.Mint;
            _genStatus.Text = g.Kind == "video" ? Lang.T("Creating video - this can take a few minutes ...", "Erstelle Video - das kann ein paar Minuten dauern ...") : Lang.T("Creating image ...", "Erstelle Bild ...");
            // The checkbox is read here on the UI thread. The worker only gets the captured values
            // wide, g and prompt.
            var wide = _genWide.Checked;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                // Generate returns the saved path, or null with a message in err. Progress strings
                // are marshalled to _genStatus. The lambda gives the generator read access to
                // _genCancel, which the Stop button sets.
                var path = Creator.Generate(g, prompt, wide, _vaultDir, _cfg, p => { try { BeginInvoke((Delegate)(Action)(() => _genStatus.Text = p)); } catch { } }, () => _genCancel, out err);
                try
                {
                    BeginInvoke((Delegate)(Action)(() =>
                    {
                        // Both outcomes reset _genBusy and re-enable the button on the UI thread.
                        _genBusy = false; _genGo.Enabled = true;
                        // On success the gallery is reloaded and its first item is selected and
                        // scrolled into view.
                        if (path != null) { _genStatus.Text = Lang.T("✓ Done: ", "✓ Fertig: ") + Path.GetFileName(path); RefreshGallery(); if (_gallery.Items.Count > 0) { _gallery.Items[0].Selected = true; _gallery.EnsureVisible(0); } LogLine(Lang.T("Created: ", "Erstellt: ") + path); }
                        else { _genStatus.ForeColor = Color.FromArgb(251, 113, 133); _genStatus.Text = Lang.T("Did not work: ", "Hat nicht geklappt: ") + ChatStore.Short(err, 220); }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Opens a modal dialog with masked boxes for the two provider keys, pre-filled from _cfg.
        /// Save trims both, writes them to _cfg and saves the config. Closing without Save changes
        /// nothing. RefreshCreate runs in both cases, because the generator list is built from
        /// _cfg.
        /// </summary>
        private void CreateKeys()
        {
            using (var f = new Form { Text = Lang.T("AI Spirit - keys for creating", "AI Spirit - Schlüssel zum Erstellen"), BackColor = Look.Bg, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(620, 300) })
            {
                f.Controls.Add(Look.L(Lang.T("Google key (images free within limits, Veo videos paid):", "Google-Schlüssel (Bilder im Rahmen kostenlos, Veo-Videos kostenpflichtig):"), 16, 14, 590, 22, 9.5f, false, Look.Muted));
                var gk = Look.T(16, 40, 400, 28); gk.UseSystemPasswordChar = true; gk.Text = _cfg.ContainsKey("create_google_key") ? Convert.ToString(_cfg["create_google_key"]) : "";
                // Opens the provider's key page in the default browser.
                var gget = Look.B(Lang.T("Get key", "Schlüssel holen"), 426, 37, 180, Color.FromArgb(51, 65, 85)); gget.Click += (s, e) => System.Diagnostics.Process.Start("https://aistudio.google.com/apikey");
                f.Controls.Add(Look.L(Lang.T("OpenAI key (images and Sora videos, paid):", "OpenAI-Schlüssel (Bilder und Sora-Videos, kostenpflichtig):"), 16, 92, 590, 22, 9.5f, false, Look.Muted));
                var ok2 = Look.T(16, 118, 400, 28); ok2.UseSystemPasswordChar = true; ok2.Text = _cfg.ContainsKey("create_openai_key") ? Convert.ToString(_cfg["create_openai_key"]) : "";
                var oget = Look.B(Lang.T("Get key", "Schlüssel holen"), 426, 115, 180, Color.FromArgb(51, 65, 85)); oget.Click += (s, e) => System.Diagnostics.Process.Start("https://platform.openai.com/api-keys");
                f.Controls.Add(Look.L(Lang.T("If your brain is Gemini or ChatGPT, its key is used automatically. Keys stay on this PC.", "Ist dein Gehirn Gemini oder ChatGPT, wird dessen Schlüssel automatisch genutzt. Schlüssel bleiben auf diesem PC."), 16, 166, 590, 40, 9f, false, Look.Mint));
                var save = Look.B(Lang.T("Save", "Speichern"), 16, 240, 160, Color.FromArgb(16, 185, 129));
                save.Click += (s, e) => { _cfg["create_google_key"] = gk.Text.Trim(); _cfg["create_openai_key"] = ok2.Text.Trim(); CoreGuard.SaveConfig(_vaultDir, _cfg); f.Close(); };
                f.Controls.AddRange(new Control[] { gk, gget, ok2, oget, save });
                f.ShowDialog(this);
            }
            RefreshCreate();
        }

        // ---------- mobile app ----------
        private void PairMobileApp()
        {
            // Starts the phone server only if it is not running. Start returns null on success,
            // otherwise an error text that is shown before returning. mobile_enabled is stored
            // only after a successful start.
            if (!MobileServer.Running)
            {
                var err = MobileServer.Start(_vaultDir, _cfg, LogLine);
                if (err != null) { MessageBox.Show(this, Lang.T("The phone server could not start: ", "Der Handy-Server konnte nicht starten: ") + err, "AI Spirit"); return; }
                _cfg["mobile_enabled"] = true; CoreGuard.SaveConfig(_vaultDir, _cfg);
                LogLine(Lang.T("Phone app server started (port ", "Handy-App-Server gestartet (Port ") + MobileServer.Port(_cfg) + ").");
            }
            // The relay is started on every call, whether or not the server was already running.
            MobileServer.RelayStart(_vaultDir, _cfg, LogLine);
            var addrs = MobileServer.Addresses();
            // The HTTPS URL lookup runs on the UI thread, so a wait cursor is shown and the
            // previous cursor restored afterwards.
            var cur = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
            var ts = MobileServer.TailscaleHttpsUrl(_cfg, LogLine);
            Cursor.Current = cur;
            // Each address is a string triple: kind, URL, label. Remote options are inserted at
            // index 0, so the relay (inserted last) ends up first and is the default.
            if (ts != null) addrs.Insert(0, new[] { "tailscale_https", ts, Lang.T("Anywhere via Tailscale (HTTPS)", "Überall über Tailscale (HTTPS)") });
            if (MobileServer.RelayEnabled(_cfg))
                addrs.Insert(0, new[] { "relay", MobileServer.RelayUrl(_vaultDir, _cfg).TrimEnd('/'), Lang.T("Anywhere - Spirit Connection (recommended, nothing to install)", "Überall - Spirit-Verbindung (empfohlen, nichts installieren)") });
            // The list is empty only when there are no local addresses and neither remote option
            // is available.
            if (addrs.Count == 0) { MessageBox.Show(this, Lang.T("No network found. Connect the PC to your Wi-Fi/LAN.", "Kein Netzwerk gefunden. Verbinde den PC mit deinem WLAN/LAN."), "AI Spirit"); return; }

            using (var f = new Form { Text = Lang.T("AI Spirit - connect your phone", "AI Spirit - Handy verbinden"), BackColor = Look.Bg, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(780, 470) })
            {
                f.Controls.Add(Look.L(Lang.T("Spirit as an app on your phone", "Spirit als App auf deinem Handy"), 20, 14, 740, 30, 14f, true, Look.Cyan));
                var pic = new PictureBox { Bounds = new Rectangle(20, 96, 330, 330), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                f.Controls.Add(pic);
                var where = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 56, 330, 28) };
                // Remote options show just their label. Local ones also show the URL so the user
                // can see which interface is meant.
                foreach (var a in addrs) where.Items.Add(a[0] == "tailscale_https" || a[0] == "relay" ? a[2] : a[2] + "  -  " + a[1]);
                var url = Look.L("", 20, 430, 740, 22, 8.5f, false, Look.Muted);
                var left = Look.L("", 372, 380, 380, 22, 9f, false, Look.Mint);
                where.SelectedIndexChanged += (s, e) => {
                    // Every change of address makes a new pairing code and URL. The old QR bitmap
                    // is disposed before the new one replaces it.
                    var code = MobileServer.NewPairCode();
                    var u = MobileServer.PairUrl(addrs[where.SelectedIndex][1], code);
                    if (pic.Image != null) pic.Image.Dispose();
                    pic.Image = QrCode.Render(u, 330); url.Text = u;
                    left.Text = Lang.T("The code is valid for 10 minutes and works once.", "Der Code gilt 10 Minuten und nur einmal.");
                };
                f.Controls.Add(where);
                f.Controls.Add(url);
                f.Controls.Add(left);
                f.Controls.Add(Look.L(Lang.T("1. Choose how the phone reaches this PC (left).\r\n   'Spirit Connection' works everywhere - at home and on the go, nothing to install.\r\n\r\n2. Open the camera on your phone and scan the code.\r\n\r\n3. The AI Spirit app opens in the browser and pairs itself.\r\n   Tip: browser menu > 'Add to Home screen' - then Spirit is an app icon.\r\n\r\nWindows may ask once whether Spirit may use the network - choose 'Private networks' and allow.\r\n\r\nYour data stays on this PC. Each phone gets its own key; you can remove phones under Connections.", "1. Wähle links, wie das Handy diesen PC erreicht.\r\n   'Spirit-Verbindung' klappt überall - zu Hause und unterwegs, nichts installieren.\r\n\r\n2. Öffne die Kamera auf dem Handy und scanne den Code.\r\n\r\n3. Die AI-Spirit-App öffnet sich im Browser und koppelt sich selbst.\r\n   Tipp: Browser-Menü > 'Zum Startbildschirm hinzufügen' - dann ist Spirit ein App-Symbol.\r\n\r\nWindows fragt eventuell einmal, ob Spirit das Netzwerk nutzen darf - 'Private Netzwerke' wählen und zulassen.\r\n\r\nDeine Daten bleiben auf diesem PC. Jedes Handy bekommt einen eigenen Schlüssel; Handys entfernst du unter Verbindungen."), 372, 56, 390, 320, 9.5f, false, Color.FromArgb(226, 232, 240)));
                var close = Look.B(Lang.T("Close", "Schließen"), 620, 388, 140, Color.FromArgb(51, 65, 85)); close.Click += (s, e) => f.Close();
                f.Controls.Add(close);
                // When the phone has paired, celebrate (through the dialog's own window).
                Action watch = () => { try { f.BeginInvoke((Action)(() => { left.Text = Lang.T("✓ Phone paired! You can close this window.", "✓ Handy gekoppelt! Du kannst das Fenster schließen."); })); } catch { } };
                // The watcher marshals through the dialog, not the main window, because it updates
                // the dialog's own label. It is detached once ShowDialog returns, so it cannot
                // touch the disposed dialog later.
                MobileServer.Changed += watch;
                where.SelectedIndex = 0;
                // Setting SelectedIndex to 0 just before this fires the handler, so a QR code is
                // already drawn when the dialog opens.
                f.ShowDialog(this);
                MobileServer.Changed -= watch;
            }
            // Refreshes the connections view after the dialog closes, whether or not a phone
            // paired.
            RefreshConnections();
        }
    }
}
