/*
 * Builds the knowledge-import page inside a host panel, plus the guide dialog and the
 * profile-review dialog it opens. BuildPage clears the panel, stacks an action bar and one card
 * per source guide from SpiritBrainImport, then starts a 900 ms timer. The timer polls GetStatus
 * to switch Start and Cancel on or off, show the pending-suggestion count and print progress or a
 * summary. The review dialog keeps a list of proposals whose index matches each checked-list row,
 * so every reload rebuilds both together. Scanning runs on a pool thread and returns to the UI
 * through BeginInvoke.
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
    /// <summary>
    /// 🎓 Make Spirit smart – import hub:
    /// Bulk memory import from exported chats, one source card per service (export
    /// guide, export page, official help, inbox folder) and the review of the
    /// profile suggestions collected from the imports.
    /// </summary>
    internal static class SpiritBrainImportUi
    {
        /// <summary>
        /// Can be called again on the same panel; each call tears down the previous page and builds
        /// a fresh one.
        /// </summary>
        public static void BuildPage(Form host, Panel pg, string vaultDir,
            Dictionary<string, object> cfg, Action<string> logLine)
        {
            // Runs backwards because disposing a child removes it from Controls, so a forward loop
            // would skip items. Disposing the old status label is also what makes the previous
            // page's timer stop at its next tick.
            for (int i = pg.Controls.Count - 1; i >= 0; i--) pg.Controls[i].Dispose();
            pg.Controls.Clear();
            // Children sit at absolute y positions, so AutoScroll lets extra source cards scroll
            // instead of being cut off.
            var outer = new Panel { Dock = DockStyle.Fill, BackColor = Look.Bg, AutoScroll = true };
            // Running y offset: the action bar takes 146 plus a 10 gap, and each card 74 plus an 8
            // gap. For example, the first card starts at 156 and the second at 238.
            int py = 0;

            // ---------- upper: import actions + live status ----------
            var top = new Panel { BackColor = Look.Panel };
            top.SetBounds(0, py, 820, 146);
            top.Controls.Add(Look.L(Lang.T("🧠 Make Spirit smart – import your knowledge locally",
                "🧠 Spirit klug machen – dein Wissen lokal importieren"), 16, 10, 780, 26, 12.0f, true, Look.Cyan));
            top.Controls.Add(Look.L(Lang.T(
                "1. Request an export below  ·  2. Put the ZIP or file into your inbox folder  ·  3. Start import (100% on your computer).",
                "1. Unten Export anfordern  ·  2. ZIP oder Datei in den Eingangs-Ordner legen  ·  3. Import starten (100 % auf deinem Computer)."),
                16, 38, 780, 22, 9.5f, false, Look.Muted));

            Button bFolder = Look.B(Lang.T("📂 Open folder", "📂 Ordner öffnen"), 16, 68, 175, Color.FromArgb(51, 65, 85));
            bFolder.Click += (s, e) =>
            {
                // Any failure to launch Explorer is swallowed, so the click then simply does
                // nothing.
                try { Process.Start("explorer.exe", SpiritBrainImport.InboxDir(vaultDir)); } catch { }
            };
            Button bStart = Look.B(Lang.T("▶ Start / Resume", "▶ Starten / Fortsetzen"), 200, 68, 195, Color.FromArgb(16, 185, 129));
            bStart.Click += (s, e) =>
            {
                SpiritBrainImport.StartImportAsync(vaultDir, cfg);
                // The log line is written right after the call, whatever the import then does;
                // running state only shows through the timer.
                if (logLine != null) logLine(Lang.T("Knowledge import started.", "Wissens-Import gestartet."));
            };
            Button bStop = Look.B(Lang.T("⏹ Cancel", "⏹ Abbrechen"), 404, 68, 130, Color.FromArgb(185, 28, 28));
            // Button states do not change here; the next timer tick updates them from GetStatus.
            bStop.Click += (s, e) => SpiritBrainImport.CancelImport();
            Button bProf = Look.B(Lang.T("✓ Review profile suggestions", "✓ Profil-Vorschläge prüfen"), 544, 68, 260, Color.FromArgb(124, 58, 237));
            // The host form is passed as owner, so the modal dialog centres on it.
            bProf.Click += (s, e) => OpenProfileReviewDialog(host, vaultDir, cfg, logLine);

            // Filled only by refreshUi; its disposal also tells the timer that the page is gone.
            Label lblStatus = Look.L("", 16, 112, 788, 28, 9.5f, false, Look.Mint);
            top.Controls.Add(bFolder);
            top.Controls.Add(bStart);
            top.Controls.Add(bStop);
            top.Controls.Add(bProf);
            top.Controls.Add(lblStatus);
            outer.Controls.Add(top);
            py += 146 + 10;

            // ---------- one card per service with export instructions ----------
            List<object> guides = SpiritBrainImport.GetSourceGuides(Lang.De);
            for (int i = 0; i < guides.Count; i++)
            {
                Dictionary<string, object> g = guides[i] as Dictionary<string, object>;
                // Guide entries that are not dictionaries are skipped without a card.
                if (g == null) continue;
                string gName = g["name"].ToString();
                string gUrl = g["url"].ToString();
                string gHelp = g["help_url"].ToString();
                string gSteps = g["steps"].ToString();

                var card = new Panel { BackColor = Look.Panel };
                card.SetBounds(0, py, 820, 74);
                card.Controls.Add(Look.L(gName, 16, 8, 450, 22, 10.5f, true, Color.White));
                // The steps are squeezed onto one line and cut to 95 characters plus " …". A
                // 120-character text shows its first 95. The full text appears in the guide
                // dialog.
                string oneLine = gSteps.Replace("\n", "   ");
                if (oneLine.Length > 95) oneLine = oneLine.Substring(0, 95) + " …";
                card.Controls.Add(Look.L(oneLine, 16, 34, 450, 32, 8.8f, false, Look.Muted));

                Button bGuide = Look.B(Lang.T("📖 Open guide", "📖 Anleitung öffnen"), 476, 18, 170, Color.FromArgb(2, 132, 199));
                // gName, gUrl, gHelp and gSteps are declared inside the loop body, so each card's
                // lambda opens its own service's guide.
                bGuide.Click += (s, e) => ShowGuideDialog(host, gName, gUrl, gHelp, gSteps, vaultDir);
                Button bMiniFolder = Look.B(Lang.T("📂 Open folder", "📂 Ordner öffnen"), 654, 18, 152, Color.FromArgb(51, 65, 85));
                bMiniFolder.Click += (s, e) =>
                {
                    try { Process.Start("explorer.exe", SpiritBrainImport.InboxDir(vaultDir)); } catch { }
                };
                card.Controls.Add(bGuide);
                card.Controls.Add(bMiniFolder);
                outer.Controls.Add(card);
                py += 82;
            }

            // ---------- live status updater ----------
            Timer tm = new Timer();
            // This is the Windows Forms timer, so ticks run on the UI thread and can touch
            // controls directly.
            tm.Interval = 900;
            Action refreshUi = () =>
            {
                // After the page is rebuilt or closed, the timer stops and disposes itself on its
                // next tick instead of polling forever.
                if (lblStatus.IsDisposed) { tm.Stop(); tm.Dispose(); return; }
                Dictionary<string, object> st = SpiritBrainImport.GetStatus(vaultDir, Lang.De);
                // Convert accepts whatever boxed numeric or boolean types the status dictionary
                // holds.
                bool running = Convert.ToBoolean(st["running"]);
                bool profRunning = Convert.ToBoolean(st["profile_running"]);
                int done = Convert.ToInt32(st["done"]);
                int total = Convert.ToInt32(st["total"]);
                int pend = Convert.ToInt32(st["pending_count"]);
                // Start is locked while either the import or the profile run is active, and Cancel
                // is enabled in exactly those cases.
                bStart.Enabled = !running && !profRunning;
                bStop.Enabled = running || profRunning;
                // With 3 pending suggestions the button reads "✓ Review profile suggestions (3)";
                // with none, the count is left off.
                bProf.Text = Lang.T("✓ Review profile suggestions", "✓ Profil-Vorschläge prüfen") +
                             (pend > 0 ? " (" + pend + ")" : "");
                if (running || profRunning)
                    lblStatus.Text = "⏳ " + done + " / " + total + "  ·  " + st["current_source"].ToString() +
                                      Lang.T("  (created: ", "  (angelegt: ") + st["files_created"] + ")";
                else
                    lblStatus.Text = st["summary"].ToString();
            };
            // First call happens immediately, so the page shows real state before the first 900 ms
            // tick.
            refreshUi();
            tm.Tick += (s, e) => refreshUi();
            tm.Start();

            pg.Controls.Add(outer);
            // header added last so the filled panel docks below it
            Label h = Look.L(Lang.T("Make Spirit smart", "Spirit klug machen"), 0, 0, 500, 38, 15.0f, true, Color.White);
            h.Dock = DockStyle.Top;
            pg.Controls.Add(h);
        }

        private static void ShowGuideDialog(Form owner, string title, string exportUrl, string helpUrl, string steps, string vaultDir)
        {
            Form f = new Form();
            f.Text = "AI Spirit – " + title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(580, 290);
            f.BackColor = Look.Bg;
            f.ForeColor = Color.White;
            f.Font = new Font("Segoe UI", 10);
            f.Controls.Add(Look.L(title, 18, 14, 540, 26, 11.5f, true, Look.Cyan));
            f.Controls.Add(Look.L(steps, 18, 48, 540, 150, 9.8f, false, Color.White));
            Button bOpen = Look.B(Lang.T("🌐 Open export page", "🌐 Export-Seite öffnen"), 18, 220, 190, Color.FromArgb(2, 132, 199));
            // The URL goes to the shell to open; any launch failure is ignored.
            bOpen.Click += (s, e) => { try { Process.Start(exportUrl); } catch { } };
            Button bHelp = Look.B(Lang.T("📖 Official help", "📖 Offizielle Hilfe"), 216, 220, 170, Color.FromArgb(51, 65, 85));
            bHelp.Click += (s, e) => { try { Process.Start(helpUrl); } catch { } };
            Button bFolder = Look.B(Lang.T("📂 Open folder", "📂 Ordner öffnen"), 394, 220, 166, Color.FromArgb(16, 185, 129));
            bFolder.Click += (s, e) => { try { Process.Start("explorer.exe", SpiritBrainImport.InboxDir(vaultDir)); } catch { } };
            f.Controls.Add(bOpen);
            f.Controls.Add(bHelp);
            f.Controls.Add(bFolder);
            // Modal; returns only after the user closes the dialog.
            f.ShowDialog(owner);
        }

        /// <summary>Profile-review window: list open proposals, tick the facts and
        /// send them to the memory. Nothing goes there before the tick.</summary>
        public static void OpenProfileReviewDialog(Form owner, string vaultDir, Dictionary<string, object> cfg, Action<string> logLine)
        {
            Form f = new Form();
            f.Text = Lang.T("AI Spirit – Review profile suggestions", "AI Spirit – Profil-Vorschläge prüfen");
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(740, 470);
            f.BackColor = Look.Bg;
            f.ForeColor = Color.White;
            f.Font = new Font("Segoe UI", 9.5f);
            f.Controls.Add(Look.L(Lang.T("Tick the facts Spirit should remember permanently. Everything was collected locally on your computer.",
                "Hake die Fakten an, die sich Spirit dauerhaft merken soll. Alles wurde lokal auf deinem Computer gesammelt."),
                16, 12, 708, 26, 10.0f, true, Color.White));
            CheckedListBox clb = new CheckedListBox();
            clb.SetBounds(16, 44, 708, 330);
            clb.BackColor = Look.Panel;
            clb.ForeColor = Color.White;
            // A single click toggles a row's tick.
            clb.CheckOnClick = true;
            f.Controls.Add(clb);
            Label info = Look.L("", 16, 382, 708, 24, 9.0f, false, Look.Mint);
            f.Controls.Add(info);
            // Holds the proposals in the same order as the list rows. The save and dismiss loops
            // map a ticked row i to current[i] through this list.
            List<BrainProfileProposal> current = new List<BrainProfileProposal>();
            Action reload = () =>
            {
                // Clearing the items also drops all ticks, so after any reload nothing is
                // selected.
                clb.Items.Clear();
                current = SpiritBrainImport.GetProfileProposals(vaultDir, true);
                for (int i = 0; i < current.Count; i++)
                {
                    BrainProfileProposal p = current[i];
                    clb.Items.Add("[" + p.Category + "] " + p.Fact + "   (" + Path.GetFileName(p.Source) + ", " + p.Date + ")", false);
                }
                // When empty, the text points to the scan button; otherwise it shows the count.
                info.Text = current.Count == 0
                    ? Lang.T("No open profile suggestions right now. Click 'Scan imports locally' to search imported files.",
                             "Aktuell keine offenen Vorschläge. Klicke auf 'Importe lokal auswerten', um importierte Dateien zu prüfen.")
                    : current.Count + Lang.T(" suggestion(s) ready for your review.", " Vorschlag/Vorschläge zur Prüfung bereit.");
            };
            reload();
            Button bScan = Look.B(Lang.T("🔍 Scan imports locally", "🔍 Importe lokal auswerten"), 16, 414, 220, Color.FromArgb(2, 132, 199));
            bScan.Click += delegate
            {
                // Disabled until the background work reports back, which prevents overlapping
                // scans.
                bScan.Enabled = false;
                info.Text = Lang.T("Local brain on your computer is reading your imports ...",
                                   "Das lokale Gehirn auf deinem Computer liest deine Importe ...");
                // The scan call is synchronous, so it runs on a pool thread to keep the dialog
                // responsive.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    string canNote;
                    SpiritBrainImport.BuildProfileProposalsSync(vaultDir, cfg, out canNote);
                    try
                    {
                        // BeginInvoke moves the follow-up onto the UI thread. If the dialog is
                        // already closed, the call throws, and the exception is swallowed.
                        f.BeginInvoke((Action)(() =>
                        {
                            bScan.Enabled = true;
                            reload();
                            // A non-empty note from the scan replaces the count text with a
                            // warning.
                            if (!String.IsNullOrEmpty(canNote)) info.Text = "⚠ " + canNote;
                        }));
                    }
                    catch { }
                });
            };
            Button bSave = Look.B(Lang.T("✓ Save ticked to memory", "✓ Angehakte ins Gedächtnis"), 246, 414, 245, Color.FromArgb(16, 185, 129));
            bSave.Click += (s, e) =>
            {
                int n = 0;
                // Bounded by both counts in case the rows and current ever differ. n counts only
                // proposals that DecideProfileProposal reports as accepted.
                for (int i = 0; i < clb.Items.Count && i < current.Count; i++)
                    if (clb.GetItemChecked(i) && SpiritBrainImport.DecideProfileProposal(vaultDir, current[i].Id, true)) n++;
                // Must come after the loop, because the loop reads current by index and reload
                // replaces it.
                reload();
                // Overwrites the text reload just set, so the user sees how many facts were
                // stored.
                info.Text = "✓ " + n + Lang.T(" fact(s) saved to Spirit's memory.", " Fakt(en) in Spirits Gedächtnis übernommen.");
                // Logged only when at least one fact was saved.
                if (logLine != null && n > 0) logLine(info.Text);
            };
            Button bReject = Look.B(Lang.T("✕ Dismiss ticked", "✕ Angehakte ablehnen"), 500, 414, 224, Color.FromArgb(51, 65, 85));
            bReject.Click += (s, e) =>
            {
                int n = 0;
                // Same row-to-proposal mapping as saving, but passes false to dismiss. Dismissals
                // are not logged.
                for (int i = 0; i < clb.Items.Count && i < current.Count; i++)
                    if (clb.GetItemChecked(i) && SpiritBrainImport.DecideProfileProposal(vaultDir, current[i].Id, false)) n++;
                reload();
                info.Text = n + Lang.T(" suggestion(s) dismissed.", " Vorschlag/Vorschläge abgelehnt.");
            };
            f.Controls.Add(bScan);
            f.Controls.Add(bSave);
            f.Controls.Add(bReject);
            // Blocks the owner until the review window closes.
            f.ShowDialog(owner);
        }
    }
}
