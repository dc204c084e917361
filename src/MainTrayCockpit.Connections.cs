/*
 * Builds the connections page of the main window. Each call throws away every row in _connList and
 * rebuilds it for the tab chosen by _connGroup, so most actions that change state end by calling
 * RefreshConnections again. Row states come from static helpers such as BrainRouter, GeminiCli,
 * PhoneLink, MobileServer and CloudSync, read while the page is built. Slow checks (local model
 * lists, the phone link, the offline speech install) run on ThreadPool workers and post their
 * results back with BeginInvoke. Those callbacks first check IsDisposed, because a rebuild may
 * already have disposed the row they meant to update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvaTra
{
  // Das Programm-Fenster: "Verbindungen" und die Deutsch/English-Umschaltung.
  public partial class MainTrayCockpit : Form
  {
    // Jede Verbindung: farbiger Punkt, Name, Zustand, Aktions-Knopf - ein Blick
    // zeigt, was fehlt.
    private void RefreshConnections()
    {
      // The method does nothing until the list panel exists. Every later step assumes _connList is
      // set, and so do the background callbacks, which touch its rows.
      if (_connList == null) return;
      // Layout stays suspended while dozens of rows are added. Every exit path, including the
      // early returns for tabs 1 and 4, must call ResumeLayout.
      _connList.SuspendLayout();
      // Disposing a WinForms control removes it from its parent's Controls, so the loop walks
      // backwards to keep the remaining indices valid. Old rows are disposed rather than only
      // removed, which is what lets pending background callbacks detect them through IsDisposed.
      for (int ci = _connList.Controls.Count - 1; ci >= 0; ci--) _connList.Controls[ci].Dispose();
      _connList.Controls.Clear();
      // The scroll position is reset before _connY restarts at 0, so rows placed from the running
      // Y offset line up from the top again.
      _connList.AutoScrollPosition = new Point(0, 0);
      _connY = 0;
      // _connDevOnly is switched on around some sections below and back off after them. It starts
      // each rebuild cleared, so a flag left on by the previous page cannot leak into this one.
      _connDevOnly = false;
      // Without SpiritDev.On only tabs 0 and 2 may be shown. Any other remembered tab, such as 3,
      // falls back to 0.
      if (!SpiritDev.On && _connGroup != 0 && _connGroup != 2) _connGroup = 0;

      // Lizenz / Nutzungsstufe ganz oben
      LicenseGate.Result lic = null;
      // A failing license check is swallowed and leaves lic null. The label then shows a hollow
      // dot, "unknown" and the amber colour instead of breaking the page.
      try { lic = LicenseGate.Validate(); } catch { }
      if (_licLabel != null)
      {
        _licLabel.Text = (lic != null && lic.Ok ? "● " : "○ ") + Lang.T("License: ", "Lizenz: ") + (lic != null ? lic.Message : Lang.T("unknown", "unbekannt"));
        _licLabel.ForeColor = (lic != null && lic.Ok) ? Look.Mint : Color.FromArgb(251, 191, 36);
      }

      // The brain mode, key presence and provider are read once here and reused by several rows
      // below. Rows describe the configuration as it was when the page was built.
      string mode = BrainRouter.Mode(_cfg);
      bool hasKey = BrainRouter.Key(_cfg).Length > 0;
      string prov = BrainRouter.Provider(_cfg);

      // Gruppen-Reiter: jede Kategorie als eigene Seite.
      if (_connTabs != null)
        for (int ti = 0; ti < _connTabs.Controls.Count; ti++)
          _connTabs.Controls[ti].BackColor = (ti == _connGroup) ? Color.FromArgb(2, 132, 199) : Color.FromArgb(30, 41, 59);
      // Tabs 1 and 4 hand the whole list to their own builders and return straight away, so they
      // resume layout themselves.
      if (_connGroup == 1) { ConnGenerators(); _connList.ResumeLayout(); return; }   // Generatoren
      if (_connGroup == 4) { ConnImports(); _connList.ResumeLayout(); return; }      // Universal-Importer
      if (_connGroup == 0)
      {
        // The three AI-app rows are added with _connDevOnly set. It is cleared again right after
        // the ChatGPT row.
        _connDevOnly = true;
        AddConnSection(Lang.T("AI apps", "KI-Apps"));

        // Claude Desktop: ein Klick = Spirit wird als Werkzeug-Server eingetragen, danach erscheint er im +-Menue.
        bool cdInstalled = BrainRouter.ClaudeDesktopInstalled();
        bool cdConn = BrainRouter.ClaudeDesktopConnected();
        // Colour code used throughout: 2 means active or connected, 1 means installed or needs
        // attention, 0 means absent. Example: installed but not connected gives 1.
        int cdCol = cdConn ? 2 : (cdInstalled ? 1 : 0);
        string cdName = "Claude Desktop";
        string cdState = cdConn ? Lang.T("Connected - in Claude, tap '+' and choose 'Start Spirit mode'.", "Verbunden - in Claude auf '+' tippen und 'Spirit-Modus starten' wählen.")
                         : (cdInstalled ? Lang.T("Installed, but not connected to Spirit yet.", "Installiert, aber noch nicht mit Spirit verbunden.") : Lang.T("Not installed (for Claude subscribers).", "Nicht installiert (für Claude-Abo-Nutzer)."));
        string cdBtn = cdConn ? Lang.T("Reconnect", "Neu verbinden") : (cdInstalled ? Lang.T("Connect", "Verbinden") : Lang.T("Download", "Herunterladen"));
        AddConnRow(cdCol, cdName, cdState, cdBtn, delegate
        {
          // Installation is checked again at click time, because the row may be stale. Without the
          // app, only the download page opens.
          if (!BrainRouter.ClaudeDesktopInstalled()) { Process.Start("https://claude.ai/download"); return; }
          try
          {
            // The path of the running executable is passed, so the registration points at this
            // program.
            OneClickConfigurator.RunInstallSetup(_vaultDir, _cfg, Process.GetCurrentProcess().MainModule.FileName);
            MessageBox.Show(this, Lang.T("Spirit is now registered in Claude Desktop.\n\nPlease quit Claude Desktop completely (also in the tray) and start it again.", "Spirit ist jetzt in Claude Desktop eingetragen.\n\nBitte Claude Desktop einmal komplett beenden (auch unten rechts im Tray) und neu starten."), "AI Spirit");
          }
          catch (Exception ex) { MessageBox.Show(this, Lang.T("Error: ", "Fehler: ") + ex.Message, "AI Spirit"); }
          // The rebuild runs after success and after an error alike, so the row always reflects
          // the new state.
          RefreshConnections();
        });

        // Gemini CLI: Was Claude Desktop fuer Claude ist, ist das Gemini CLI fuer
        // Google - ein Klick traegt Spirit dort als Werkzeug-Server ein.
        bool gemInstalled = GeminiCli.Installed();
        bool gemConn = GeminiCli.Connected();
        bool gemByKey = hasKey && prov == "gemini";
        // Unlike the row above, Gemini never gets colour 1. An installed but unconnected CLI shows
        // as 0 unless a Gemini key is the active brain.
        int gemCol = (gemConn || gemByKey) ? 2 : 0;
        string gemName = Lang.T("Gemini (Gemini CLI / Google key)", "Gemini (Gemini CLI / Google-Schlüssel)");
        string gemState = gemConn ? Lang.T("Connected - Spirit's tools are available in the Gemini CLI.", "Verbunden - im Gemini CLI stehen die Spirit-Werkzeuge bereit.")
                         : (gemByKey ? Lang.T("Gemini is Spirit's brain: ", "Gemini ist Spirits Gehirn: ") + BrainRouter.Model(_cfg)
                            : (gemInstalled ? Lang.T("Gemini CLI installed, not connected to Spirit yet.", "Gemini CLI installiert, noch nicht mit Spirit verbunden.")
                               : Lang.T("Use Gemini as brain (free Google key) or via the Gemini CLI.", "Gemini als Gehirn nutzen (kostenloser Google-Schlüssel) oder über das Gemini CLI.")));
        // Both "not installed" and "installed but not connected" label the button Connect. Only a
        // connected CLI shows Reconnect.
        string gemBtn = gemInstalled ? (gemConn ? Lang.T("Reconnect", "Neu verbinden") : Lang.T("Connect", "Verbinden")) : Lang.T("Connect", "Verbinden");
        AddConnRow(gemCol, gemName, gemState, gemBtn, delegate
        {
          if (!GeminiCli.Installed()) { OpenWizard(0); return; }   // kein CLI -> Gehirn-Wahl: Gemini-Schluessel genuegen auch
          // GeminiCli.Connect returns null on success and an error text otherwise. That null
          // decides which message is shown.
          string err = GeminiCli.Connect(Process.GetCurrentProcess().MainModule.FileName);
          MessageBox.Show(this, err == null ? Lang.T("Spirit is now registered in the Gemini CLI. Restart the Gemini CLI once.", "Spirit ist jetzt im Gemini CLI eingetragen. Gemini CLI einmal neu starten.") : Lang.T("Error: ", "Fehler: ") + err, "AI Spirit");
          RefreshConnections();
        });

        // ChatGPT: aktives Gehirn, wenn ein OpenAI-Schluessel hinterlegt ist.
        bool chatActive = hasKey && prov == "openai";
        int chatCol = chatActive ? 2 : 0;
        string chatName = "ChatGPT (OpenAI)";
        string chatState = chatActive ? Lang.T("ChatGPT is Spirit's brain: ", "ChatGPT ist Spirits Gehirn: ") + BrainRouter.Model(_cfg) : Lang.T("Use ChatGPT as Spirit's brain - needs an OpenAI API key.", "ChatGPT als Spirits Gehirn nutzen - braucht einen OpenAI-API-Schlüssel.");
        AddConnRow(chatCol, chatName, chatState, chatActive ? Lang.T("Change", "Ändern") : Lang.T("Connect", "Verbinden"), delegate { OpenWizard(0); });
        _connDevOnly = false;

        AddConnSection(Lang.T("Brain", "Gehirn"));
        // The active-brain row is amber (1) only in cloud mode without a key, and green in every
        // other case.
        AddConnRow(mode == "cloud" && !hasKey ? 1 : 2, Lang.T("Active brain", "Aktives Gehirn"), BrainRouter.Describe(_cfg), Lang.T("Switch", "Ändern"), delegate { OpenWizard(0); });
        bool orActive = hasKey && prov == "openrouter";
        AddConnRow(orActive ? 2 : 0, Lang.T("OpenRouter (many AIs, one account)", "OpenRouter (viele KIs, ein Konto)"), orActive ? Lang.T("Signed in - model: ", "Angemeldet - Modell: ") + BrainRouter.Model(_cfg) : Lang.T("One click: sign in in your browser, the key arrives automatically.", "Ein Klick: im Browser anmelden, der Schlüssel kommt automatisch."), orActive ? Lang.T("Sign in again", "Neu anmelden") : Lang.T("Sign in", "Anmelden"), delegate { StartOpenRouterLogin(); });

        // Lokale KI: kein Key noetig - Spirit nutzt ein Modell, das du in LM Studio / Ollama BEREITS geladen hast, und wechselt die Modelle nicht selbst.
        Panel lcR = AddConnRow(0, Lang.T("Local AI (LM Studio / Ollama)", "Lokale KI (LM Studio / Ollama)"), Lang.T("searching for models ...", "suche Modelle ..."), mode == "lokal" ? Lang.T("Active", "Aktiv") : Lang.T("Use as brain", "Als Gehirn nutzen"), null);
        // Index 1 is the name and index 2 the state text. Both are narrowed to make room for the
        // combo box added as a further child.
        lcR.Controls[1].Width = 250;
        lcR.Controls[2].Width = 250;
        ComboBox lcb = ConnCombo(300, 232);
        lcb.Enabled = false;
        lcR.Controls.Add(lcb);
        // The code treats child 3 of a row as its action button. The same cast is used for the
        // speech and phone rows.
        Button luse = (Button)lcR.Controls[3];
        luse.Enabled = (mode != "lokal");
        // lmods is shared by the click handlers and the background worker. It is filled only
        // inside the BeginInvoke callback, so it is only touched on the UI thread.
        List<string[]> lmods = new List<string[]>();
        luse.Click += delegate
        {
          // An empty model list means no local server answered, so the button opens the download
          // page instead of switching the brain.
          if (lmods.Count == 0) { Process.Start("https://lmstudio.ai/"); return; }
          // Switching the brain writes gehirn = lokal, saves the config and then rebuilds, which
          // disables the button because the mode is now local.
          _cfg["gehirn"] = "lokal"; CoreGuard.SaveConfig(_vaultDir, _cfg);
          UpdateBrainLabel(); LogLine(Lang.T("Brain: ", "Gehirn: ") + BrainRouter.Describe(_cfg));
          ChatAppend("Spirit", Lang.T("Settings applied - I'm now answering with: ", "Einstellungen übernommen - ich antworte jetzt mit: ") + BrainRouter.Describe(_cfg) + ".");
          RefreshConnections();
        };
        lcb.SelectionChangeCommitted += delegate
        {
          int si = lcb.SelectedIndex;
          // The index is checked against lmods because a placeholder item ("no local AI running")
          // can be the only entry, and it has no model behind it.
          if (si < 0 || si >= lmods.Count) return;
          // Each model entry is a pair: server at index 0, model name at index 1. Both are saved
          // so the router knows where to send requests.
          _cfg["lokal_server"] = lmods[si][0]; _cfg["lokal_modell"] = lmods[si][1];
          CoreGuard.SaveConfig(_vaultDir, _cfg); UpdateBrainLabel();
          LogLine(Lang.T("Local model set: ", "Lokales Modell gesetzt: ") + lmods[si][1]);
          if (BrainRouter.Mode(_cfg) == "lokal") ChatAppend("Spirit", Lang.T("Switched - I'm now answering with: ", "Gewechselt - ich antworte jetzt mit: ") + BrainRouter.Describe(_cfg) + ".");
        };
        ThreadPool.QueueUserWorkItem(delegate
        {
          List<string[]> found = BrainRouter.LocalModels();       // Modell-Listen im Hintergrund lesen, damit die UI beim Oeffnen nicht einfriert.
          string[] ldm = null; try { ldm = Audiobook.LoadedLocal(); } catch { }   // von LM Studio GELADENES Modell {server,name}
          // BeginInvoke throws once the form's handle is gone, so the callback is wrapped in an
          // empty catch.
          try { this.BeginInvoke((Action)(() =>
          {
            // By the time the lists arrive a rebuild may have disposed this row. Updating it then
            // would touch dead controls, so the callback stops.
            if (lcR.IsDisposed) return;
            lmods.AddRange(found);
            string cur = (_cfg.ContainsKey("lokal_modell") && _cfg["lokal_modell"] != null) ? _cfg["lokal_modell"].ToString() : "";
            int sel = 0;
            foreach (string[] nm in found)
            {
              bool act = (ldm != null && ldm[0] == nm[0] && ldm[1] == nm[1]);
              // A model loaded in the server wins over the saved config. Example: found =
              // [(lmstudio,a),(ollama,b)] and loaded = (ollama,b) gives sel = 1. With nothing
              // loaded and saved model a, sel = 0. If nothing matches, sel stays 0.
              if (act || (ldm == null && nm[1] == cur)) sel = lcb.Items.Count;   // das GELADENE ist die Wahrheit, nicht die alte Config
              lcb.Items.Add(nm[1] + (nm[0] == "ollama" ? "  (Ollama)" : "  (LM Studio)") + (act ? Lang.T("  ✓ loaded", "  ✓ geladen") : ""));
            }
            if (found.Count > 0)
            {
              lcb.Enabled = true; lcb.SelectedIndex = sel;
              // Noch kein Modell gewaehlt -> das erste gefundene eintragen.
              if (cur.Length == 0) { _cfg["lokal_server"] = found[0][0]; _cfg["lokal_modell"] = found[0][1]; }
              lcR.Controls[0].ForeColor = Look.Mint;
              // The hint depends on whether a loaded model was detected: with one, Spirit follows
              // it; without, the user picks from the count shown.
              lcR.Controls[2].Text = ldm != null ? Lang.T("Spirit always uses the model loaded in LM Studio / Ollama.", "Spirit nimmt immer das Modell, das in LM Studio / Ollama geladen ist.") : (found.Count + Lang.T(" models found - pick one:", " Modelle gefunden - wähle eins:"));
            }
            else { lcb.Items.Add(Lang.T("no local AI running", "keine lokale KI aktiv")); lcb.SelectedIndex = 0; lcR.Controls[2].Text = Lang.T("Start LM Studio (server) or Ollama.", "LM Studio (Server) oder Ollama starten."); luse.Text = Lang.T("Download", "Herunterladen"); luse.Enabled = true; }
          })); } catch { }
        });

        // ---- Sprache: Stimmen-Motor + Live-Gespraech -------------------------
        AddConnSection(Lang.T("Speech recognition", "Spracherkennung"));
        string vEng = Voice.Engine(_cfg);
        // An empty engine string from Voice.Engine means no voice key is set up, which selects
        // colour 0 and the Set up button.
        int vCol = vEng.Length > 0 ? 2 : 0;
        string vName = Lang.T("Voice messages (Groq Whisper, free)", "Sprachnachrichten (Groq Whisper, kostenlos)");
        string vState = vEng.Length > 0 ? Lang.T("Active: ", "Aktiv: ") + vEng : Lang.T("Needed for voice messages and live conversation - free Groq key.", "Für Sprachnachrichten und Live-Gespräch - kostenloser Groq-Schlüssel.");
        string vBtn = vEng.Length > 0 ? Lang.T("Change", "Ändern") : Lang.T("Set up", "Einrichten");
        // The dialog stores the key under voice_groq_key. It gets a null last argument here.
        AddConnRow(vCol, vName, vState, vBtn, delegate { KeyDialog("Groq Whisper", "https://console.groq.com/keys", "voice_groq_key", null); });

        // Lokales Whisper auf DIESEM PC: sobald es da ist wird offline gehoert.
        LocalStt.Init(_cfg);
        bool sttReady = LocalStt.Installed();
        Panel sttR = AddConnRow(sttReady ? 2 : 0,
          Lang.T("Offline speech recognition (Whisper on this PC)", "Offline-Spracherkennung (Whisper auf diesem PC)"),
          sttReady ? (Lang.T("Ready: ", "Bereit: ") + LocalStt.Backend + Lang.T(" - in offline mode your voice never leaves this PC.", " - im Offline-Modus verlässt deine Stimme nie diesen PC.")) : Lang.T("Download once (about 150 MB) - then speech recognition without internet.", "Einmal laden (ca. 150 MB) - danach Spracherkennung ohne Internet."),
          sttReady ? Lang.T("Installed", "Installiert") : Lang.T("Install", "Installieren"), null);
        Button sBtn = (Button)sttR.Controls[3];
        // The button is disabled once the offline engine is installed, so the install can only be
        // started again after a rebuild shows it missing.
        sBtn.Enabled = !sttReady;
        sBtn.Click += delegate
        {
          // The button stays disabled for the whole download. A second click would start another
          // install in parallel.
          sBtn.Enabled = false;   // gegen einen zweiten, parallelen Zweig waehrend der 150-MB-Installation
          ThreadPool.QueueUserWorkItem(delegate(object a)
          {
            // Install reports progress through the callback from the worker thread. Each message
            // is marshalled to the UI and written into the row's state text while the row still
            // exists.
            string err = LocalStt.Install(delegate(string msg)
            { try { BeginInvoke((Action)(() => { if (!sttR.IsDisposed) sttR.Controls[2].Text = msg; })); } catch {} });
            try { BeginInvoke((Action)(() =>
            {
              LogLine(err == null ? Lang.T("Offline speech recognition installed.", "Offline-Spracherkennung installiert.") : Lang.T("Offline speech recognition: ", "Offline-Spracherkennung: ") + err);
              // Install returns null on success or an error text. Only an error opens a message
              // box; both outcomes are logged.
              if (err != null) MessageBox.Show(this, err, "AI Spirit");
              // Rebuilding the whole page swaps the install row for its final state at once.
              RefreshConnections();   // neu AUFBAUEN - der Zustand erscheint hier live, nicht erst beim naechsten Seitenwechsel.
            })); }
            catch { }
          });
        };
      }

      // Nachrichten-Apps (Telegram = Live)
      if (_connGroup == 2)
      {
        // The messaging section is flagged with _connDevOnly. The flag is not cleared again within
        // this tab until the phone-to-PC section ends.
        _connDevOnly = true;
        AddConnSection(Lang.T("Messages", "Nachrichten"));
        // tgOn is also reused for the phone row further down, so both rows agree on Telegram's
        // state.
        bool tgOn = _tg != null && _tg.IsRunning;
        int tgCol = tgOn ? 2 : 0;
        string tgName = "Telegram";
        string tgState = tgOn ? Lang.T("Running - message your bot.", "Läuft - schreib deinem Bot.") : Lang.T("Not connected (optional, your own bot from @BotFather).", "Nicht verbunden (optional, eigener Bot von @BotFather).");
        string tgBtn = tgOn ? Lang.T("Stop", "Stoppen") : Lang.T("Setup", "Einrichten");
        // The state is read again at click time: a running bot is stopped and the page rebuilt;
        // otherwise wizard page 1 opens.
        AddConnRow(tgCol, tgName, tgState, tgBtn, delegate { if (_tg != null && _tg.IsRunning) { ToggleTelegram(); RefreshConnections(); } else OpenWizard(1); });

        // WhatsApp Desktop ist OPTIONAL: Spirit kann es (falls vorhanden) oeffnen und Chats entwerfen. Senden nur mit deinem Ja.
        bool waRun = WhatsApp.Running();
        // A running instance counts as installed, so the colour runs 2 (running), 1 (installed), 0
        // (absent).
        bool waInst = waRun || WhatsApp.Installed();
        AddConnRow(waRun ? 2 : (waInst ? 1 : 0), "WhatsApp Desktop", waRun ? Lang.T("Open - Spirit can read chats and draft replies (after your PC approval); sending always needs your Yes.", "Offen - Spirit kann Chats lesen und Antworten entwerfen (nach deiner PC-Freigabe); senden nur mit deinem Ja.")
          : (waInst ? Lang.T("Installed - Spirit opens it when needed. Sending always needs your Yes.", "Installiert - Spirit öffnet es bei Bedarf. Senden nur mit deinem Ja.")
          : Lang.T("Not installed (optional) - WhatsApp Desktop from the Microsoft Store.", "Nicht installiert (optional) - WhatsApp Desktop aus dem Microsoft Store.")),
          waInst ? Lang.T("Open", "Öffnen") : Lang.T("Download", "Herunterladen"), delegate
          {
            // Opening the window runs on a background thread, so the UI does not wait on
            // WhatsApp.Window. Any error there is swallowed.
            if (WhatsApp.Installed() || WhatsApp.Running()) { new Thread(delegate() { try { WhatsApp.Window(true); } catch { } }) { IsBackground = true }.Start(); }
            else { try { Process.Start("ms-windows-store://pdp/?productid=9NKSQGP7F2NH"); } catch { Process.Start("https://www.whatsapp.com/download"); } }
          });

        // ---- Spirit aufs Handy: Telegram (QR-Code) + Android-Bedienung ---
        AddConnSection(Lang.T("Phone", "Handy"));
        // The QR row is green only while the bot is running. Its button shows the QR whatever the
        // state.
        AddConnRow(tgOn ? 2 : 0, Lang.T("Spirit on your phone (Telegram)", "Spirit aufs Handy (Telegram)"),
          Lang.T("Scan the QR code with your phone camera - chat and voice messages from anywhere.", "QR-Code mit der Handykamera scannen - Chat und Sprachnachrichten von überall."),
          Lang.T("Show QR", "QR zeigen"), delegate { ShowTelegramQr(); });

        // Async (ADB-Start blockiert sonst die UI beim Wechsel auf diese Seite) -> erst als Platzhalter zeigen, dann im Hintergrund pruefen.
        Panel phRow = AddConnRow(0, Lang.T("Spirit operates your Android phone (developer mode, same Wi-Fi)", "Spirit bedient dein Android-Handy (Entwickler-Modus, gleiches WLAN)"),
          PhoneLink.Adb() == null ? Lang.T("Not connected - open apps, websites, fill in forms (you confirm payments).", "Nicht verbunden - Apps, Webseiten öffnen, Formulare ausfüllen (Zahlungen bestätigst du).")
          : Lang.T("checking ...", "prüfe ..."), Lang.T("Connect with QR", "Mit QR verbinden"), delegate { ConnectPhone(); });
        // Without adb the row keeps its static text and no background check starts. With adb it
        // shows "checking ..." until the worker below reports.
        if (PhoneLink.Adb() != null)
          ThreadPool.QueueUserWorkItem(delegate(object x)
          {
            // The row's control collection is captured so each callback can check that it is still
            // updating the same row before writing to it.
            Panel.ControlCollection corr = phRow.Controls;
            // Linked is read off the UI thread first, and its result is shown before the slower
            // LinkUp check runs.
            bool linked = PhoneLink.Linked(_cfg);
            try
            {
              BeginInvoke((Action)(() =>
              {
                if (phRow.IsDisposed || phRow.Controls != corr) return;
                phRow.Controls[2].Text = linked ? Lang.T("Android-Spirit is connected - the app is active on it.", "Android-Spirit ist verbunden - die App ist auf ihm aktiv.") : Lang.T("Not connected - open apps, websites, fill in forms (you confirm payments).", "Nicht verbunden - Apps, Webseiten öffnen, Formulare ausfüllen (Zahlungen bestätigst du).");
                ((Button)phRow.Controls[3]).Text = linked ? Lang.T("Disconnect", "Trennen") : Lang.T("Connect with QR", "Mit QR verbinden");
              }));
            }
            catch { }
            // A live link only updates the text. Otherwise one connection attempt is started, as
            // long as the button is not already disabled by another attempt.
            bool up = PhoneLink.LinkUp();
            try
            {
              BeginInvoke((Action)(() =>
              {
                if (phRow.IsDisposed || phRow.Controls != corr) return;
                if (up) { phRow.Controls[2].Text = Lang.T("Android-Spirit is active on the phone - you can give commands.", "Android-Spirit ist auf dem Handy aktiv - du kannst Befehle geben."); return; }
                Button ph = (Button)phRow.Controls[3];
                if (!ph.Enabled) return;
                // The button stays disabled while TryConnect runs on another worker. It is enabled
                // again with the returned message only if the row and button still exist.
                ph.Enabled = false;
                ThreadPool.QueueUserWorkItem(delegate(object y)
                {
                  string msg = PhoneLink.TryConnect();
                  try
                  {
                    BeginInvoke((Action)(() =>
                    {
                      if (phRow.IsDisposed || ph.IsDisposed || phRow.Controls != corr) return;
                      ph.Enabled = true;
                      phRow.Controls[2].Text = msg;
                    }));
                  }
                  catch { }
                });
              })); } catch { }
          });

        _connDevOnly = true;
        AddConnSection(Lang.T("Connection phone <-> PC", "Verbindung Handy <-> PC"));
        // The relay row is never grey: offline shows amber (1) with a "connecting" hint.
        bool relayOn = MobileServer.RelayOnline;
        AddConnRow(relayOn ? 2 : 1, Lang.T("Spirit Connection (anywhere, no setup)", "Spirit-Verbindung (überall, ohne Einstellungen)"),
          relayOn ? Lang.T("Online - the app reaches this PC from anywhere (encrypted, nothing is stored).", "Online - die App erreicht diesen PC von überall (verschlüsselt, nichts wird gespeichert).") : Lang.T("Connecting ... (needs internet on this PC).", "Verbinde ... (braucht Internet an diesem PC)."),
          Lang.T("Pair phone", "Handy koppeln"), delegate { PairMobileApp(); });
        _connDevOnly = true;
        // The Tailscale row starts as "checking ..." and is filled in by TailscaleZeilePruefen on
        // a worker thread, so the page does not wait for that check.
        Panel tsRow = AddConnRow(0, Lang.T("Tailscale (direct, private - optional)", "Tailscale (direkt, privat - optional)"), Lang.T("checking ...", "prüfe ..."), Lang.T("Set up", "Einrichten"), delegate
        {
          // Without Tailscale the download page opens. Otherwise TailscaleHttpsUrl returns an
          // address, or null when not signed in, which selects the message.
          if (!MobileServer.TailscaleInstalled()) { Process.Start("https://tailscale.com/download/windows"); return; }
          string tsUrl = MobileServer.TailscaleHttpsUrl(_cfg, new Action<string>(LogLine));
          MessageBox.Show(this, tsUrl != null ? Lang.T("Tailscale is ready. In 'Pair phone' you can now also choose the Tailscale address:\n", "Tailscale ist bereit. Unter 'Handy koppeln' kannst du jetzt auch die Tailscale-Adresse wählen:\n") + tsUrl : Lang.T("Tailscale is installed but not signed in yet. Open Tailscale (tray icon) and sign in, then click again.", "Tailscale ist installiert, aber noch nicht angemeldet. Tailscale öffnen (Symbol unten rechts) und anmelden, dann nochmal klicken."), "AI Spirit");
          RefreshConnections();
        });
        ThreadPool.QueueUserWorkItem(delegate(object x) { TailscaleZeilePruefen(tsRow); });
        _connDevOnly = false;

        AddConnSection(Lang.T("App", "App"));
        // pairedCount chooses the app text. Example: server running, two phones paired, relay
        // offline gives "2 phone(s) paired - Spirit Connection offline (home Wi-Fi only). Chat,
        // voice, search, create, gallery."
        int pairedCount = MobileServer.DeviceList(_cfg).Count;
        int appCol = MobileServer.Running ? 2 : 0;
        string appName = Lang.T("AI Spirit app (phone)", "AI-Spirit-App (Handy)");
        string appState = !MobileServer.Running
          ? Lang.T("Your Spirit as an app on your phone - your data stays on this PC.", "Dein Spirit als App auf dem Handy - deine Daten bleiben auf diesem PC.")
          : (pairedCount <= 0 ? Lang.T("Ready - show the QR code and scan it with your phone.", "Bereit - QR-Code zeigen und mit dem Handy scannen.")
          : (pairedCount + Lang.T(" phone(s) paired", " Handy(s) gekoppelt") + (MobileServer.RelayOnline ? Lang.T(" - reachable anywhere via Spirit Connection.", " - überall erreichbar über die Spirit-Verbindung.") : Lang.T(" - Spirit Connection offline (home Wi-Fi only).", " - Spirit-Verbindung offline (nur im WLAN)."))
          + Lang.T(" Chat, voice, search, create, gallery.", " Chat, Sprache, Suche, Erstellen, Galerie.")));
        AddConnRow(appCol, appName, appState, Lang.T("Show QR", "QR zeigen"), delegate { PairMobileApp(); });
        // The paired-phones row only exists when at least one device is paired. It lists the name
        // at index 1 of each device entry.
        if (pairedCount > 0)
        {
          AddConnRow(2, Lang.T("Paired phones", "Gekoppelte Handys"),
            string.Join(", ", MobileServer.DeviceList(_cfg).ConvertAll(delegate(string[] d) { return d[1]; }).ToArray()),
            Lang.T("Remove all", "Alle entfernen"), delegate
            {
              // Removal needs a Yes. Each device is then removed by the id at index 0, and the
              // page is rebuilt.
              if (MessageBox.Show(this, Lang.T("Remove all paired phones? They need a new QR code afterwards.", "Alle gekoppelten Handys entfernen? Sie brauchen danach einen neuen QR-Code."), "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
              foreach (string[] d in MobileServer.DeviceList(_cfg)) MobileServer.RemoveDevice(_vaultDir, _cfg, d[0]);
              LogLine(Lang.T("All phones removed.", "Alle Handys entfernt.")); RefreshConnections();
            });
        }

        // Helfer einladen
        var invLink = new LinkLabel();
        invLink.Text = Lang.T("Connect a trusted person (helper) ...", "Vertraute Person verbinden (Helfer) ...");
        // The link is placed by hand: adding AutoScrollPosition.Y maps the running Y offset into
        // the panel's scrolled coordinates, and _connY is advanced by 26 so later rows start below
        // it.
        invLink.SetBounds(4, _connY + 2 + _connList.AutoScrollPosition.Y, 600, 20);
        invLink.Font = new Font("Segoe UI", 8.5f);
        invLink.LinkColor = Look.Muted; invLink.ActiveLinkColor = Color.White; invLink.VisitedLinkColor = Look.Muted;
        invLink.BackColor = Color.Transparent;
        invLink.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs ev) { InviteHelper(); };
        _connList.Controls.Add(invLink);
        _connY += 26;

        // Each helper gets one row. Id and name are copied into locals so each row's remove button
        // acts on its own helper.
        foreach (Dictionary<string, object> hp in MobileServer.Helpers(_cfg))
        {
          string hid = Convert.ToString(hp["id"]);
          string hname = Convert.ToString(hp["name"]);
          // frg decides the text: true means the helper may also confirm approvals, false means
          // they only see them.
          bool hfrg = (bool)hp["frg"];
          AddConnRow(2, "👋 " + hname + Lang.T(" can help you", " kann dir helfen"),
            (hfrg ? Lang.T("May also confirm approvals. ", "Darf auch Freigaben bestätigen. ") : Lang.T("Sees approvals, cannot confirm them. ", "Sieht Freigaben, darf sie nicht bestätigen. ")) +
            Lang.T("Every action is logged and reported to you.", "Jede Aktion wird protokolliert und dir gemeldet."),
            Lang.T("Remove helper", "Helfer entfernen"), delegate { HelferEntfernen(hid, hname); });
        }
      }

      // Ordnerzugriff + Cloud
      if (_connGroup == 3)
      {
        AddConnSection(Lang.T("Your folders", "Deine Ordner"));
        // The vault row is always green and opens the vault folder in Explorer.
        AddConnRow(2, Lang.T("Local vault", "Deine Unterlagen"), _vaultDir, Lang.T("Open", "Öffnen"), delegate { Process.Start("explorer.exe", _vaultDir); });
        List<string> roots = CoreGuard.GetAllowedRoots(_vaultDir, _cfg);
        // The full vault path is compared without case against each root, so the vault is not
        // listed a second time as a shared folder.
        string vFull = Path.GetFullPath(_vaultDir);
        foreach (string r in roots)
          if (!string.Equals(r, vFull, StringComparison.OrdinalIgnoreCase))
          {
            // rr keeps this row's root for its remove handler.
            string rr = r;
            // A shared root that no longer exists on disk shows amber (1) rather than green.
            AddConnRow(Directory.Exists(r) ? 2 : 1, Lang.T("Shared with Spirit", "Mit Spirit geteilt"), r, Lang.T("Remove", "Entfernen"), delegate
            {
              if (MessageBox.Show(this, Lang.T("Stop sharing this folder with Spirit?\n", "Diesen Ordner nicht mehr mit Spirit teilen?\n") + rr + Lang.T("\n\n(The folder itself stays untouched.)", "\n\n(Der Ordner selbst bleibt unverändert.)"), "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
              List<string> left = new List<string>();
              // The remaining list is rebuilt from fresh roots and leaves out the vault and the
              // removed folder. Example: roots vault, A, B and removing A saves allowed_folders =
              // [B]. The folder itself is not touched.
              foreach (string q in CoreGuard.GetAllowedRoots(_vaultDir, _cfg))
                if (!string.Equals(q, vFull, StringComparison.OrdinalIgnoreCase) && !string.Equals(q, rr, StringComparison.OrdinalIgnoreCase)) left.Add(q);
              _cfg["allowed_folders"] = left; CoreGuard.SaveConfig(_vaultDir, _cfg);
              LogLine(Lang.T("Folder no longer shared: ", "Ordner nicht mehr geteilt: ") + rr); RefreshConnections();
            });
          }
        AddConnRow(0, Lang.T("Share a folder with Spirit", "Ordner mit Spirit teilen"), Lang.T("Spirit may then search and read it (e.g. documents, notes, projects).", "Spirit darf ihn dann durchsuchen und lesen (z. B. Dokumente, Notizen, Projekte)."), Lang.T("+ Share folder", "+ Ordner teilen"), delegate { AddAllowedFolder(); RefreshConnections(); });

        AddConnSection(Lang.T("Task folder", "Auftragsordner"));
        // A missing or null drive_handoff_dir is treated as an empty string, which makes
        // folderExists false.
        string folder = _cfg.ContainsKey("drive_handoff_dir") && _cfg["drive_handoff_dir"] != null ? _cfg["drive_handoff_dir"].ToString() : "";
        bool folderExists = folder.Length > 0 && Directory.Exists(folder);
        string curCloud = CloudSync.Current(_cfg);
        string curRoot = curCloud == "local" ? null : CloudSync.Root(curCloud);
        // synced needs an existing folder, a non-local provider with a root, and a folder path
        // that starts with that root, compared without case. Example: root X\Drive and folder
        // X\Drive\Spirit gives true.
        bool synced = folderExists && curRoot != null && folder.StartsWith(curRoot, StringComparison.OrdinalIgnoreCase);

        // Die grossen Cloud-Anbieter: ein Klick legt den Auftragsordner im Sync-Pfad des Anbieters an.
        foreach (string cid in new string[] { "gdrive", "onedrive", "dropbox", "icloud" })
        {
          // id is copied so each provider's handler keeps its own value.
          string id = cid;
          string cRoot = CloudSync.Root(id);
          bool isCur = synced && curCloud == id;
          // Colour per provider: 2 only for the provider the synced task folder lives in, 1 if its
          // sync root was found, 0 if not.
          int cCol = isCur ? 2 : (cRoot == null ? 0 : 1);
          AddConnRow(cCol, CloudSync.Name(id),
            isCur ? Lang.T("Connected - Spirit's task folder syncs here.", "Verbunden - Spirits Auftragsordner wird hier abgeglichen.") : (cRoot != null ? Lang.T("Installed on this PC - one click to connect.", "Auf diesem PC installiert - ein Klick zum Verbinden.") : Lang.T("Not installed.", "Nicht installiert.")),
            isCur ? Lang.T("Open", "Öffnen") : (cRoot != null ? Lang.T("Connect", "Verbinden") : Lang.T("Install", "Installieren")), delegate
            {
              // The root is looked up again at click time, so a client installed since the page
              // was built is picked up.
              string root = CloudSync.Root(id);
              if (root == null)
              {
                MessageBox.Show(this, CloudSync.Name(id) + Lang.T(" is not on this PC yet.\n\n1. Install the desktop app (download page opens now).\n2. Sign in.\n3. Come back and click 'Connect'.", " ist noch nicht auf diesem PC.\n\n1. Desktop-Programm installieren (die Download-Seite öffnet sich jetzt).\n2. Anmelden.\n3. Zurückkommen und 'Verbinden' klicken."), "AI Spirit");
                Process.Start(CloudSync.DownloadUrl(id));
                return;
              }
              // For the current provider the button only opens the folder. Otherwise Setup creates
              // the task folder and returns its path, or null on failure.
              if (synced && CloudSync.Current(_cfg) == id) { Process.Start("explorer.exe", folder); return; }
              string made = CloudSync.Setup(id, _vaultDir, _cfg);
              if (made == null) { MessageBox.Show(this, Lang.T("The folder could not be created.", "Der Ordner konnte nicht angelegt werden."), "AI Spirit"); return; }
              LogLine(Lang.T("Cloud connected: ", "Cloud verbunden: ") + CloudSync.Name(id) + " - " + made);
              MessageBox.Show(this, CloudSync.Name(id) + Lang.T(" is connected.\n\nSpirit's task folder:\n", " ist verbunden.\n\nSpirits Auftragsordner:\n") + made + Lang.T("\n\nYour phone and cloud AIs can drop tasks there - Spirit does them here on the PC.", "\n\nDein Handy und Cloud-KIs können dort Aufträge ablegen - Spirit erledigt sie hier am PC."), "AI Spirit");
              RefreshConnections();
            });
        }
        // The task-folder row shows amber until the configured folder exists. Its click checks
        // again and opens wizard page 2 if it is still missing.
        AddConnRow(folderExists ? 2 : 1, Lang.T("Task folder", "Auftragsordner"),
          folderExists ? folder : Lang.T("Not set up yet - choose your cloud above and click 'Set up'.", "Noch nicht eingerichtet - oben Cloud wählen und 'Einrichten' klicken."),
          folderExists ? Lang.T("Open", "Öffnen") : Lang.T("Choose", "Wählen"), delegate
          {
            if (Directory.Exists(folder)) { Process.Start("explorer.exe", folder); return; }
            OpenWizard(2);
          });
      }
      // This ResumeLayout closes the SuspendLayout from the top for every tab except 1 and 4,
      // which resume on their own.
      _connList.ResumeLayout();
    }
  }
}
