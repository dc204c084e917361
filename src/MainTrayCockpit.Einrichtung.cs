using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenvaTra
{
    public partial class MainTrayCockpit
    {
        // Developer toggle on the Help page (MainTrayCockpit.ApprovalsAndHelp.cs).
        void ShowNotice(string text)
        {
            try { _tray.ShowBalloonTip(3000, "AI Spirit", text, ToolTipIcon.Info); } catch { }
        }
        // Shows or hides what only developer mode has: the side bar's extra pages and the vault-only chat option.
        void RebuildChatButtons()
        {
            if (_chkFree != null && _chkSpeak != null) { _chkFree.Visible = SpiritDev.On; _chkSpeak.Left = SpiritDev.On ? 348 : 0; }
            LayoutSide();
        }

        // Actions of the first-run setup BaueEinrichtung (MainTrayCockpit.SetupAndHeader.cs).

        // The vault location: without ziel the current vault is kept; with ziel the vault is set up
        // there, the settings are copied and the place is remembered for the next start.
        void EinrichtungOrt(Action gehirnOk, string ziel = null)
        {
            try
            {
                if (string.IsNullOrEmpty(ziel) || Path.GetFullPath(ziel) == Path.GetFullPath(_vaultDir))
                {
                    CoreGuard.EnsureVault(_vaultDir);
                    LogLine(Lang.T("Your data vault: ", "Dein Datentresor: ") + _vaultDir);
                    MessageBox.Show(this, Lang.T("Your data is saved here:\n", "Deine Daten liegen hier:\n") + _vaultDir, "AI Spirit");
                }
                else
                {
                    CoreGuard.EnsureVault(ziel);
                    string cfgAlt = Path.Combine(_vaultDir, "02_Spirit_Brain_Memory", "spirit_engine_config.json"), cfgNeu = Path.Combine(ziel, "02_Spirit_Brain_Memory", "spirit_engine_config.json");
                    if (File.Exists(cfgAlt) && !File.Exists(cfgNeu)) File.Copy(cfgAlt, cfgNeu);
                    Directory.CreateDirectory(Path.GetDirectoryName(CoreGuard.VaultOrtDatei()));
                    File.WriteAllText(CoreGuard.VaultOrtDatei(), ziel, CoreGuard.Utf8NoBom);
                    CoreGuard.AuditLog(_vaultDir, "GELB", "tresor_ort", ziel);
                    MessageBox.Show(this, Lang.T("From the next start your data is saved in:\n", "Ab dem nächsten Start liegen deine Daten in:\n") + ziel, "AI Spirit");
                }
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "AI Spirit"); }
            if (gehirnOk != null) gehirnOk();
        }

        // "Tell your Spirit about you": the getting-to-know-you questions; every answer goes into the memory.
        void OeffneProfil()
        {
            var f = new Form { Text = "AI Spirit", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, BackColor = Look.Bg, ForeColor = Color.White, ClientSize = new Size(560, 520) };
            f.Controls.Add(Look.L(Lang.T("Tell your Spirit about you", "Erzähl deinem Spirit von dir"), 20, 14, 520, 28, 13f, true, Color.White));
            var felder = new List<KeyValuePair<string, TextBox>>();
            int y = 52;
            string id, frage;
            var gefragt = new List<string>();
            while (felder.Count < 6 && SpiritFragen.NaechsteKatalogFrage(_vaultDir, _cfg, Lang.De, out id, out frage) && !gefragt.Contains(id))
            {
                gefragt.Add(id);
                f.Controls.Add(Look.L(frage, 20, y, 520, 22, 9.5f, false, Look.Muted));
                var tb = Look.T(20, y + 22, 520, 26); tb.Tag = id; f.Controls.Add(tb);
                felder.Add(new KeyValuePair<string, TextBox>(frage, tb));
                y += 66;
                SpiritFragen.StarteEinzel(_vaultDir, id, Lang.De);
            }
            if (felder.Count == 0) f.Controls.Add(Look.L(Lang.T("Your Spirit already knows the basics about you.", "Dein Spirit kennt das Wichtigste schon."), 20, y, 520, 22, 9.5f, false, Look.Mint));
            Button ok = Look.B(Lang.T("Save", "Speichern"), 400, 470, 140, Color.FromArgb(124, 58, 237));
            ok.Click += delegate
            {
                foreach (var kv in felder)
                    if (kv.Value.Text.Trim().Length > 0) SpiritFragen.Beantworte(_vaultDir, kv.Value.Text, (string)kv.Value.Tag);
                LogLine(Lang.T("Profile saved.", "Steckbrief gespeichert."));
                f.Close();
            };
            f.Controls.Add(ok);
            f.ShowDialog(this);
        }

        // The brain page of the setup wizard; fertig() after OK.
        void BrainSetupOffnen(Action fertig)
        {
            using (var w = new SetupWizard(_vaultDir, _cfg, false, 0))
                if (w.ShowDialog(this) == DialogResult.OK) { UpdateBrainLabel(); if (fertig != null) fertig(); }
        }

        // A local AI answers already: choose it as the brain, load nothing.
        void EinrichtungOllamaFertig()
        {
            string[] eff = BrainRouter.EffectiveLocal(_cfg);
            _cfg["gehirn"] = "lokal";
            if (eff != null) { _cfg["lokal_server"] = eff[0]; _cfg["lokal_modell"] = eff[1]; }
            CoreGuard.SaveConfig(_vaultDir, _cfg);
            UpdateBrainLabel();
            LogLine(Lang.T("Brain: local AI", "Gehirn: lokale KI") + (eff != null ? " (" + eff[1] + ")" : ""));
        }

        static void SyncSelect(Dictionary<string, object> cfg, string key, string value) { cfg[key] = value; }

        // Ollama and a small model in the background (Windows installer; elsewhere Ollama is installed by the system).
        void OllamaLaden()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                try
                {
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) msg = Lang.T("Please install Ollama with your system's package manager.", "Bitte Ollama über die Paketverwaltung des Systems installieren.");
                    else
                    {
                        string setup = Path.Combine(Path.GetTempPath(), "OllamaSetup.exe");
                        using (var wc = new System.Net.WebClient()) wc.DownloadFile("https://ollama.com/download/OllamaSetup.exe", setup);
                        using (var p = Process.Start(new ProcessStartInfo(setup, "/VERYSILENT /NORESTART") { UseShellExecute = false })) p.WaitForExit(900000);
                        string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe");
                        using (var p = Process.Start(new ProcessStartInfo(exe, "pull llama3.2:3b") { UseShellExecute = false, CreateNoWindow = true })) p.WaitForExit(1800000);
                        msg = Lang.T("Ollama is ready.", "Ollama ist bereit.");
                    }
                }
                catch (Exception e) { msg = Lang.T("Ollama could not be installed: ", "Ollama ließ sich nicht installieren: ") + e.Message; }
                try { BeginInvoke((Action)(() => LogLine(msg))); } catch { }
            });
        }

        // The twin chat, starting with a question about you.
        void DeinSpiritFrage()
        {
            ShowPage(PG_CHAT);
            StartZwillingChat();
            string id, frage;
            if (SpiritFragen.NaechsteKatalogFrage(_vaultDir, _cfg, Lang.De, out id, out frage) && SpiritFragen.StarteEinzel(_vaultDir, id, Lang.De) != null)
                ChatAppend("Spirit", "❓ " + frage);
            _chatInput.Focus();
        }

        // Messenger bridges: the "Phone & chat" tab of the connections.
        void BridgeEinrichten(int seite)
        {
            _connGroup = 2;
            ShowPage(PG_CONN);
        }

        // The mailbox is connected in the chat (SpiritMailImap.Befehl asks for address and app password).
        void MailEinrichten()
        {
            ShowPage(PG_CHAT);
            _chatInput.Text = Lang.T("Connect my mails", "Verbinde meine Mails");
            SendChat();
        }

        // State of the message assistants (mail, browser bridge).
        void BridgesZeigen()
        {
            string bruecke = BrainRouter.S(_cfg, "bruecke_ids");
            MessageBox.Show(this,
                "Gmail: " + (SpiritMail.Ready() ? Lang.T("connected ✓", "verbunden ✓") : Lang.T("not connected", "nicht verbunden")) + "\n"
                + Lang.T("Mailbox (IMAP): ", "Postfach (IMAP): ") + (SpiritMailImap.Ready(_vaultDir) ? Lang.T("connected ✓", "verbunden ✓") : Lang.T("not connected", "nicht verbunden")) + "\n"
                + Lang.T("Browser bridge: ", "Browser-Brücke: ") + (bruecke.Length > 0 ? Lang.T("set up ✓", "eingerichtet ✓") : Lang.T("not set up", "nicht eingerichtet")),
                "AI Spirit");
        }

        // The settings page (voice); the setup window closes first.
        void OeffneEinstellungen()
        {
            Form w = Form.ActiveForm;
            if (w != null && w != this) { w.FormClosed += delegate { ShowPage(PG_SET); }; w.Close(); }
            else ShowPage(PG_SET);
        }
    }
}
