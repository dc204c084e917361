/*
 * Builds three cockpit pages: a file search over the local vault, a per-day diary editor and an
 * import page, and wires their buttons to the vault, diary and import helpers. Vault searches and
 * Takeout imports run on thread-pool threads and hand their results back to the UI thread through
 * BeginInvoke. A generation counter drops search results that a newer search has replaced. The
 * diary tracks the open day in _diaryDay and the editor's Modified flag, so switching days saves
 * unsaved text first. The imports page lets SpiritBrainImportUi fill the panel and builds its own
 * card list only when that leaves the panel empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Vault / Diary / Imports — the cockpit pages that talk to other modules
    // (VaultSearch, GraphForm, Diary, SpiritBrainImportUi, TakeoutImport).
    public partial class MainTrayCockpit
    {
        #region Vault

        /// <summary>
        /// Each VaultFill call takes the next value, and a background result is applied only if no
        /// later call has raised it since. For example, two searches get gen 1 and 2; if the first
        /// finishes last, its check 1 != 2 discards it.
        /// </summary>
        int _vaultFillGen;

        /// <summary>
        /// The fill-docked split container is added before the bars and the title. WinForms lays
        /// out later-added docked controls first, so a fill control added first takes only the
        /// space left over.
        /// </summary>
        void BuildVaultPage(Panel pg)
        {
            Panel ctl = Bar(46);
            _vaultQuery = Look.T(0, 6, 360, 30);
            // Enter runs the same search as the button; SuppressKeyPress keeps the Return key from
            // reaching the text box.
            _vaultQuery.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; VaultFill(_vaultQuery.Text); } };
            Button b1 = Look.B(Lang.T("Search (free)", "Suchen (kostenlos)"), 370, 4, 170, System.Drawing.Color.FromArgb(2, 132, 199));
            b1.Click += delegate { VaultFill(_vaultQuery.Text); };
            Button b3 = Look.B(Lang.T("Newest", "Neueste"), 550, 4, 110, System.Drawing.Color.FromArgb(51, 65, 85));
            // Newest clears the query and passes null, which VaultFill treats as a request for
            // recent files instead of a search.
            b3.Click += delegate { _vaultQuery.Text = ""; VaultFill(null); };
            Button b2 = Look.B(Lang.T("Open vault", "Unterlagen öffnen"), 670, 4, 140, System.Drawing.Color.FromArgb(16, 185, 129));
            b2.Click += delegate { Process.Start("explorer.exe", _vaultDir); };
            Button b4 = Look.B(Lang.T("🕸 Knowledge map", "🕸 Wissenskarte"), 820, 4, 170, System.Drawing.Color.FromArgb(124, 58, 237));
            b4.Click += delegate { var f = new GraphForm(_vaultDir, _cfg); f.Show(); };
            ctl.Controls.Add(_vaultQuery); ctl.Controls.Add(b1); ctl.Controls.Add(b3); ctl.Controls.Add(b2); ctl.Controls.Add(b4);
            // The knowledge map button is always created and wired, but it is visible only if
            // SpiritDev.On is true when the page is built.
            b4.Visible = SpiritDev.On;

            SplitContainer split = new SplitContainer();
            // Size is set before SplitterDistance so that 330 fits the container's width; on the
            // default small size the distance would be out of range. Dock Fill resizes it
            // afterwards.
            split.Size = new Size(1000, 600); split.BackColor = Look.Bg; split.Panel1MinSize = 150; split.SplitterDistance = 330;
            split.Dock = DockStyle.Fill;
            _vaultList = MakeList(new string[] { Lang.T("File", "Datei"), "300" });
            _vaultList.Dock = DockStyle.Fill;
            _vaultList.SelectedIndexChanged += delegate
            {
                if (_vaultList.SelectedItems.Count == 0) return;
                // The item's Tag holds the path stored by VaultFill, and 30000 is passed as the
                // preview limit.
                _vaultPreview.Text = VaultSearch.Preview(_vaultList.SelectedItems[0].Tag as string, 30000);
            };
            _vaultList.DoubleClick += delegate { if (_vaultList.SelectedItems.Count > 0) OpenPath(_vaultList.SelectedItems[0].Tag as string); };
            _vaultPreview = MakeText(true);
            _vaultPreview.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(_vaultList);
            split.Panel2.Controls.Add(_vaultPreview);
            pg.Controls.Add(split);

            Panel gap = Bar(8);
            pg.Controls.Add(gap);
            pg.Controls.Add(ctl);
            Panel hint = Bar(26);
            hint.Controls.Add(Look.L(Lang.T("Searches your vault and shared folders on this PC - no AI, costs nothing. Double-click opens the file.",
                                           "Durchsucht deine Unterlagen und freigegebene Ordner auf diesem PC. Doppelklick öffnet die Datei."), 0, 0, 820, 22, 9F, false, Look.Muted));
            pg.Controls.Add(hint);
            Title(pg, Lang.T("My files", "Unterlagen"));
        }

        /// <summary>
        /// Clears the list and shows a placeholder on the UI thread, then searches on a thread-pool
        /// thread. A null, empty or whitespace-only query asks VaultSearch.Recent for up to 80
        /// entries; any other query goes to VaultSearch.Search with a limit of 60. Each hit is a
        /// string array: element 0 is the shown name, element 1 the path used as Tag and tooltip.
        /// </summary>
        void VaultFill(string q)
        {
            _vaultList.Items.Clear(); _vaultPreview.Text = Lang.T("searching ...", "suche ...");
            int gen = ++_vaultFillGen;
            ThreadPool.QueueUserWorkItem(delegate
            {
                var hits = string.IsNullOrEmpty(q) || q.Trim().Length == 0 ? VaultSearch.Recent(_vaultDir, _cfg, 80) : VaultSearch.Search(q, _vaultDir, _cfg, 60);
                try
                {
                    // The empty catch swallows failures of BeginInvoke itself, such as a form
                    // whose handle no longer exists, so the worker thread does not throw.
                    BeginInvoke((Action)(() =>
                    {
                        // A newer VaultFill has started since this one; its results win, so these
                        // are dropped.
                        if (gen != _vaultFillGen) return;
                        // BeginUpdate/EndUpdate suppress a redraw for each added item.
                        _vaultList.BeginUpdate();
                        foreach (string[] h in hits)
                        {
                            var it = new ListViewItem(h[0]); it.Tag = h[1]; it.ToolTipText = h[1];
                            _vaultList.Items.Add(it);
                        }
                        _vaultList.EndUpdate();
                        // With 12 hits this shows "12 files - click one to preview it."
                        _vaultPreview.Text = hits.Count == 0 ? Lang.T("Nothing found.", "Nichts gefunden.") : hits.Count + Lang.T(" files - click one to preview it.", " Dateien - klick eine an für die Vorschau.");
                    }));
                }
                catch { }
            });
        }
        #endregion

        #region Diary

        /// <summary>
        /// The fill-docked editor panel is added before the separator and the left day list, so the
        /// two left-docked panels take their widths first.
        /// </summary>
        void BuildDiaryPage(Panel pg)
        {
            // left: day list
            Panel left = new Panel(); left.Dock = DockStyle.Left; left.Width = 200; left.BackColor = Look.Bg;
            Button newDay = Look.B(Lang.T("+  Today", "+  Heute"), 0, 0, 190, System.Drawing.Color.FromArgb(2, 132, 199));
            newDay.Dock = DockStyle.Top;
            // Days are keyed as yyyy-MM-dd strings, the same form used for the list entries and
            // the Diary calls.
            newDay.Click += delegate { OpenDiaryDay(System.DateTime.Now.ToString("yyyy-MM-dd")); };
            _diaryDays = MakeListBox(); _diaryDays.Dock = DockStyle.Fill;
            // The comparison with _diaryDay stops a loop: OpenDiaryDay sets SelectedItem itself,
            // which raises this event again, but by then _diaryDay already equals the selection.
            _diaryDays.SelectedIndexChanged += delegate { if (_diaryDays.SelectedItem != null && _diaryDays.SelectedItem.ToString() != _diaryDay) OpenDiaryDay(_diaryDays.SelectedItem.ToString()); };
            Panel gap = Bar(8);
            left.Controls.Add(_diaryDays); left.Controls.Add(gap); left.Controls.Add(newDay);

            Panel sep = new Panel(); sep.Dock = DockStyle.Left; sep.Width = 12; sep.BackColor = Look.Bg;

            Panel right = new Panel(); right.Dock = DockStyle.Fill; right.BackColor = Look.Bg;
            _diaryText = MakeText(false); _diaryText.Dock = DockStyle.Fill; _diaryText.Font = new Font("Segoe UI", 11F);
            Panel ctl = Bar(48); ctl.Dock = DockStyle.Bottom;
            Button save = Look.B(Lang.T("Save", "Speichern"), 0, 8, 130, System.Drawing.Color.FromArgb(16, 185, 129));
            save.Click += delegate { SaveDiary(); };
            Button xl = Look.B(Lang.T("Open diary calendar (Excel)", "Tagebuch-Kalender öffnen (Excel)"), 140, 8, 280, System.Drawing.Color.FromArgb(51, 65, 85));
            xl.Click += delegate
            {
                string f = Diary.FindDiaryExcel();
                if (f != null) OpenPath(f);
                else System.Windows.Forms.MessageBox.Show(this, Lang.T("No Nexus_Tagebuch_Kalender.xlsx found in your Google Drive.", "Keine Nexus_Tagebuch_Kalender.xlsx in deinem Google Drive gefunden."), "AI Spirit");
            };
            Button pipe = Look.B(Lang.T("Diary pipeline ▶", "Tagebuch-Pipeline ▶"), 430, 8, 200, System.Drawing.Color.FromArgb(124, 58, 237));
            // Switches to the studio page and selects the pipeline whose Id is "diary"; if none
            // matches, the selection is left unchanged.
            pipe.Click += delegate { ShowPage(PG_STUDIO); for (int i = 0; i < _pipes.Count; i++) if (_pipes[i].Id == "diary") _studioList.SelectedIndex = i; };
            ctl.Controls.Add(save); ctl.Controls.Add(xl); ctl.Controls.Add(pipe);
            right.Controls.Add(_diaryText); right.Controls.Add(ctl);

            pg.Controls.Add(right); pg.Controls.Add(sep); pg.Controls.Add(left);
            Panel hint = Bar(26);
            hint.Controls.Add(Look.L(Lang.T("Your diary stays in your vault on this PC. Spirit can find it later in the chat (also in free mode).",
                                           "Dein Tagebuch bleibt in deinen Unterlagen auf diesem PC. Spirit findet es später im Chat (auch im kostenlosen Modus)."), 0, 0, 820, 22, 9F, false, Look.Muted));
            pg.Controls.Add(hint);
            Title(pg, Lang.T("Diary", "Tagebuch"));
        }

        /// <summary>
        /// Reloads the day list from the vault and opens today only when no day has been opened
        /// yet.
        /// </summary>
        void RefreshDiary()
        {
            List<string> days = Diary.Days(_vaultDir);
            _diaryDays.Items.Clear();
            foreach (string d in days) _diaryDays.Items.Add(d);
            if (_diaryDay.Length == 0) OpenDiaryDay(System.DateTime.Now.ToString("yyyy-MM-dd"));
        }

        void OpenDiaryDay(string day)
        {
            // Saves the previous day before switching, but only if the user changed it; Modified
            // is reset after every load below, so loading text alone does not count as a change.
            if (_diaryDay.Length > 0 && _diaryText.Modified) SaveDiary(); // keep what was typed
            _diaryDay = day;
            string content = Diary.Read(_vaultDir, day);
            // An empty or missing day starts with a heading line of "# " plus the day, then a
            // blank line.
            _diaryText.Text = content.Length > 0 ? content : ("# " + day + "\r\n\r\n");
            _diaryText.Modified = false;
            // Puts the caret at the end so typing continues after the existing text.
            _diaryText.SelectionStart = _diaryText.TextLength;
            // A day that is not yet on disk, such as a new today, is inserted at the top so it can
            // be selected; Contains prevents duplicates.
            if (!_diaryDays.Items.Contains(day)) _diaryDays.Items.Insert(0, day);
            _diaryDays.SelectedItem = day;
        }

        /// <summary>
        /// Does nothing when no day is open. On success it clears Modified and logs; on failure the
        /// message is shown and Modified stays set, so the next day switch tries to save again.
        /// </summary>
        void SaveDiary()
        {
            if (_diaryDay.Length == 0) return;
            try
            {
                Diary.Write(_vaultDir, _diaryDay, _diaryText.Text);
                _diaryText.Modified = false;
                LogLine(Lang.T("Diary saved: ", "Tagebuch gespeichert: ") + _diaryDay);
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(this, ex.Message, "AI Spirit"); }
        }
        #endregion

        #region Imports

        /// <summary>
        /// If SpiritBrainImportUi added any controls, only a bottom-docked status label and
        /// ZurueckLeiste are added and the method returns. Otherwise the fallback card list below
        /// is built.
        /// </summary>
        void BuildImportsPage(Panel pg)
        {
            SpiritBrainImportUi.BuildPage(this, pg, _vaultDir, _cfg, delegate (string m) { LogLine(m); });
            if (pg.Controls.Count > 0)
            {
                // The Takeout status goes under the import page as well.
                _importStatus = Look.L("", 0, 0, 820, 24, 9.5F, false, Look.Mint); _importStatus.Dock = DockStyle.Bottom; pg.Controls.Add(_importStatus);
                ZurueckLeiste(pg);
                return;
            }
            Panel list = new Panel(); list.Dock = DockStyle.Fill; list.BackColor = Look.Bg; list.AutoScroll = true;
            // Running top offset for the next card; ImportCard advances it.
            int y = 0;

            // plain files (incl. WhatsApp txt exports and .zip archives)
            ImportCard(list, ref y, Lang.T("Notes, documents & WhatsApp chats", "Notizen, Dokumente & WhatsApp-Chats"),
                                    Lang.T("Text files, Markdown, JSON, CSV or a ZIP. WhatsApp: in the chat 'Export chat' -> without media -> .txt.",
                                           "Textdateien, Markdown, JSON, CSV oder ein ZIP. WhatsApp: im Chat 'Chat exportieren' -> ohne Medien -> .txt."),
                       Lang.T("Import files", "Dateien importieren"), delegate { ImportFilesIntoVault(); });

            ImportCard(list, ref y, "Google Takeout", Lang.T("Your Google data (Keep notes, calendar, contacts, YouTube, Chrome ...). Get it at takeout.google.com, then choose the ZIP files here.", "Deine Google-Daten (Keep-Notizen, Kalender, Kontakte, YouTube, Chrome ...). Hol sie dir bei takeout.google.com und wähle hier die ZIP-Dateien."), Lang.T("Choose ZIP files", "ZIP-Dateien wählen"), delegate { ImportTakeout(false); });
            ImportCard(list, ref y, Lang.T("Google Takeout (unpacked folder)", "Google Takeout (entpackter Ordner)"),
                                    Lang.T("If you already unpacked the Takeout export.", "Falls du den Takeout-Export schon entpackt hast."),
                       Lang.T("Choose folder", "Ordner wählen"), delegate { ImportTakeout(true); });
            ImportCard(list, ref y, "takeout.google.com", Lang.T("Opens the Google page where you request your export (it arrives by e-mail).", "Öffnet die Google-Seite, auf der du deinen Export anforderst (er kommt per E-Mail)."),
                       Lang.T("Open website", "Webseite öffnen"), delegate { Process.Start("https://takeout.google.com/"); });

            // The status label sits below the last card: after four cards y is 312, so it starts
            // at 318.
            _importStatus = Look.L("", 0, y + 6, 820, 60, 9.5F, false, Look.Mint);
            list.Controls.Add(_importStatus);
            pg.Controls.Add(list);

            Panel hint = Bar(30);
            hint.Controls.Add(Look.L(Lang.T("Everything lands in your local vault (01_Importierte_Lebensdaten) - nothing is uploaded.", "Alles landet in deinen Unterlagen auf diesem PC - nichts wird hochgeladen."), 0, 0, 820, 22, 9F, false, Look.Muted));
            pg.Controls.Add(hint);
            Title(pg, Lang.T("Imports", "Importe"));
        }

        /// <summary>
        /// Each card is 70 pixels high and y advances by 78, which leaves an 8-pixel gap between
        /// cards.
        /// </summary>
        void ImportCard(Panel list, ref int y, string name, string detail, string btn, EventHandler click)
        {
            Panel pn = new Panel(); pn.SetBounds(0, y, 820, 70); pn.BackColor = Look.Panel;
            pn.Controls.Add(Look.L(name, 16, 8, 600, 24, 11F, true, System.Drawing.Color.White));
            pn.Controls.Add(Look.L(detail, 16, 34, 600, 32, 9F, false, Look.Muted));
            Button b = Look.B(btn, 640, 18, 170, System.Drawing.Color.FromArgb(2, 132, 199));
            b.Click += click;
            pn.Controls.Add(b);
            list.Controls.Add(pn);
            y += 78;
        }

        /// <summary>
        /// Folder mode yields one path and file mode one or more ZIP files. If the dialog is
        /// cancelled, paths stays null and nothing runs.
        /// </summary>
        void ImportTakeout(bool folder)
        {
            string[] paths = null;
            if (folder)
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = Lang.T("Choose the unpacked Takeout folder", "Entpackten Takeout-Ordner wählen");
                    if (f.ShowDialog(this) == DialogResult.OK) paths = new string[] { f.SelectedPath };
                }
            }
            else
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Title = Lang.T("Choose your Takeout ZIP files", "Deine Takeout-ZIP-Dateien wählen");
                    d.Filter = "Google Takeout (*.zip)|*.zip";
                    d.Multiselect = true;
                    if (d.ShowDialog(this) == DialogResult.OK) paths = d.FileNames;
                }
            }
            if (paths == null) return;
            _importStatus.Text = Lang.T("Import running ...", "Import läuft ...");
            string[] p = paths;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // TakeoutImport.Run calls this progress callback on the worker thread, so each
                // message is marshalled to the UI thread; failures of BeginInvoke are ignored.
                string res = TakeoutImport.Run(p, _vaultDir, delegate (string m)
                {
                    try { BeginInvoke((Action)(() => { _importStatus.Text = m; })); } catch { }
                });
                // The final result replaces the last progress message and is also written to the
                // log.
                try { BeginInvoke((Action)(() => { _importStatus.Text = res; LogLine("Takeout: " + res); })); } catch { }
            });
        }
        #endregion
    }
}
