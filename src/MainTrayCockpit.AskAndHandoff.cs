/*
 * Handles the tray cockpit's chat and its background channels. Typed text, microphone recordings
 * and attached files all lead into RunAsk. RunAsk copies at most the last 24 history messages,
 * shows a placeholder bubble and gets the answer on a thread-pool thread. It then marshals back
 * with BeginInvoke to store both messages, swap the placeholder for the answer and optionally
 * speak it. _chatBusy is the shared gate: it is set in RunAsk and cleared only in that callback,
 * so new questions are dropped while an answer is pending. The file also pairs helper devices
 * through a QR dialog, imports files into the vault, processes task files from a handoff folder
 * and serves a loopback HTTP API; the last two both end in CoreGuard.ExecuteTool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace ZenvaTra
{
    public partial class MainTrayCockpit : Form
    {
/// <summary>
/// Makes sure the phone server runs and the relay is on before the invite dialog opens. Any failure
/// on the way shows a message box and returns before the dialog is built.
/// </summary>
void InviteHelper()
{
    if (!MobileServer.Running)
    {
        string err = MobileServer.Start(_vaultDir, _cfg, LogLine);
        if (err != null)
        {
            MessageBox.Show(this, Lang.T("The phone server could not start: ", "Der Handy-Server konnte nicht starten: ") + err, "AI Spirit");
            return;
        }
        // The flag is saved only after Start returned no error, so the config never records a
        // server that failed to start as enabled.
        _cfg["mobile_enabled"] = true;
        CoreGuard.SaveConfig(_vaultDir, _cfg);
    }
    // Helfer gehen über die Spirit-Verbindung (Relay) - die muss an sein, sonst erreichen
    // sie den PC nicht. Beim Koppeln einschalten, wie beim Handy.
    MobileServer.RelayStart(_vaultDir, _cfg, LogLine);
    // RelayStart is called every time; if the config still reports the relay as off afterwards,
    // helpers could not reach the PC, so no dialog is shown.
    if (!MobileServer.RelayEnabled(_cfg))
    {
        MessageBox.Show(this, Lang.T("Helpers connect via the Spirit Connection - it is switched off on this PC.", "Helfer verbinden sich über die Spirit-Verbindung - die ist an diesem PC ausgeschaltet."),
            "AI Spirit");
        return;
    }

    // The using block disposes the dialog and all its controls once ShowDialog returns.
    using (Form f = new Form())
    {
        f.Text = Lang.T("AI Spirit - invite a helper", "AI Spirit - Helfer einladen");
        f.BackColor = Look.Bg; f.ForeColor = Color.White; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(780, 500);
        f.Controls.Add(Look.L(Lang.T("👋 Invite a helper", "👋 Helfer einladen"), 20, 14, 740, 30, 14f, true, Look.Cyan));
        f.Controls.Add(Look.L(Lang.T("Name of the helper:", "Name des Helfers:"), 20, 56, 330, 22, 9.5f, false, Look.Muted));

        var nm = Look.T(20, 80, 330, 28); nm.Text = "";
        var frg = new SpiritCheckBox();
        frg.Text = Lang.T("Helper may confirm approvals", "Helfer darf Freigaben bestätigen");
        frg.SetBounds(20, 114, 330, 28); frg.ForeColor = Color.White; frg.Checked = false;
        var b = Look.B(Lang.T("Create QR code", "QR-Code erstellen"), 20, 148, 330, Color.FromArgb(14, 165, 233));
        var pb = new PictureBox(); pb.SetBounds(20, 192, 260, 260); pb.SizeMode = PictureBoxSizeMode.Zoom; pb.BackColor = Color.White; pb.Visible = false;
        var url = Look.L("", 20, 462, 590, 22, 8.5f, false, Look.Muted);
        var left = Look.L("", 372, 400, 390, 44, 9f, false, Look.Mint);
        // Each click creates a fresh invite from the current name and checkbox state. A null link
        // means the relay is off, and the old QR image stays in place.
        b.Click += delegate
        {
            string link = MobileServer.HelperInvite(_vaultDir, _cfg, nm.Text, frg.Checked, Lang.T("on the PC", "am PC"));
            if (link == null) { left.Text = Lang.T("Spirit Connection is off.", "Spirit-Verbindung ist aus."); return; }
            // The previous bitmap is disposed before it is replaced, so repeated clicks do not
            // pile up undisposed images.
            if (pb.Image != null) pb.Image.Dispose();
            pb.Image = QrCode.Render(link, 260);
            pb.Visible = true; url.Text = link;
            left.Text = Lang.T("Valid for 10 minutes, works once.", "Gilt 10 Minuten und nur einmal.");
        };
        f.Controls.AddRange(new Control[] { nm, frg, b, pb, url, left });
        f.Controls.Add(Look.L(Lang.T(
            "1. Enter the helper's name (e.g. Sam) and create the QR code.\r\n\r\n" +
            "2. The helper opens the AI Spirit app: Settings › 'Connect another PC (scan QR)' - or scans the code with the phone camera. You can also send him the link below.\r\n\r\n" +
            "3. Done: his app shows your Spirit in a slim helper view.\r\n\r\n" +
            "The helper MAY: see the status, see approvals (confirm only if ticked), chat with Spirit in his own helper chat, change voice, brain and online/offline.\r\n" +
            "The helper may NOT: read or search your notes, files, diary or chats, payments, deleting, PC control.\r\n\r\n" +
            "You get a message for every helper action. Remove him anytime with one click (here or in your app).",
            "1. Namen des Helfers eingeben (z. B. Sam) und QR-Code erstellen.\r\n\r\n" +
            "2. Der Helfer öffnet die AI-Spirit-App: Einstellungen › „Anderen PC verbinden (QR scannen)“ - oder scannt den Code mit der Handykamera. Du kannst ihm auch den Link unten schicken.\r\n\r\n" +
            "3. Fertig: Seine App zeigt deinen Spirit in einer schlanken Helfer-Ansicht.\r\n\r\n" +
            "Der Helfer DARF: Status sehen, Freigaben sehen (bestätigen nur mit Häkchen), mit Spirit in seinem eigenen Helfer-Chat schreiben, Stimme, Gehirn und Online/Offline ändern.\r\n" +
            "Der Helfer darf NICHT: deine Notizen, Dateien, Tagebuch oder Chats lesen oder durchsuchen, Zahlungen, Löschen, PC-Steuerung.\r\n\r\n" +
            "Bei jeder Helfer-Aktion bekommst du eine Meldung. Entfernen jederzeit mit einem Klick (hier oder in deiner App)."),
            372, 56, 390, 340, 9f, false, Color.FromArgb(226, 232, 240)));
        Button close = Look.B(Lang.T("Close", "Schließen"), 620, 448, 140, Color.FromArgb(51, 65, 85));
        close.Click += delegate { f.Close(); };
        f.Controls.Add(close);

        // Sobald der Helfer sich gekoppelt hat, darf das Fenster weg.
        Action onChange = delegate
        {
            // Changed may fire off the UI thread, so the label update is posted with BeginInvoke;
            // the empty catch absorbs the exception BeginInvoke throws once the dialog's handle is
            // gone.
            try
            {
                f.BeginInvoke(new Action(delegate
                {
                    // Shown only after a QR code was created in this dialog, and it counts any
                    // helper in the config, not just the one invited here.
                    if (MobileServer.Helpers(_cfg).Count > 0 && pb.Visible)
                        left.Text = Lang.T("✓ Helper paired! You can close this window.", "✓ Helfer gekoppelt! Du kannst das Fenster schließen.");
                }));
            }
            catch { }
        };
        // The handler is attached only for the dialog's lifetime; removing it after ShowDialog
        // keeps the static event from pointing at a disposed form.
        MobileServer.Changed += onChange;
        f.ShowDialog(this);
        MobileServer.Changed -= onChange;
    }
    RefreshConnections(); RefreshStatus();
}

/// <summary>
/// Shows a message that arrived from outside the local chat box. Only a sender equal to the
/// localized "You" label counts as the user; any other sender becomes an assistant bubble. Index -1
/// means no entry in chat.Messages backs the bubble, so Regenerate refuses it.
/// </summary>
void ChatAppend(string who, string text)
        {
            if (_chatFlow == null) return;
            AddBubble(who == Lang.T("You", "Du") ? "user" : "assistant", text, -1); // nachgereicht (Mobil), nicht einprägen
        }


        /// <summary>
        /// Empty input, or input sent while an answer is pending, is ignored and stays in the box.
        /// Otherwise the box is cleared first, and the question goes to the friend confirmation
        /// when that call reports it took it.
        /// </summary>
        void SendChat()
        {
            string q = _chatInput.Text.Trim();
            if (q.Length == 0 || _chatBusy) return;
            _chatInput.Text = "";
            if (FreundFrageSenden(q)) return;    // Gesprächsbestätigung wartet noch beim Freund
            RunAsk(q, true, false);
        }

        /// <summary>
        /// addUser is false only for Regenerate, whose question is already stored. fromVoice forces
        /// the answer to be spoken even with the speak box unticked.
        /// </summary>
        void RunAsk(string q, bool addUser, bool fromVoice)
        {
            if (_chatBusy) return;
            _chatBusy = true;
            // The chat is captured so that switching chats during the wait still files the answer
            // under the chat that asked.
            ChatRecord chat = _curChat;
            // The copy is taken before the new question exists, so history holds only earlier
            // messages. Example: with 30 stored messages, GetRange(6, 24) keeps indices 6 to 29.
            var hist = new List<string[]>(chat.Messages);
            if (hist.Count > 24) hist = hist.GetRange(hist.Count - 24, 24);   // nur die letzten 24 Nachrichten

            // Count is the index the question will get once the callback appends it.
            if (addUser) AddBubble("user", q, chat.Messages.Count);

            // Free mode answers from a local vault search and skips the brain routing entirely.
            bool free = _chkFree != null && _chkFree.Checked;
            // A single _thinkCard field is enough because _chatBusy allows only one pending ask.
            _thinkCard = AddBubble("assistant", free ? Lang.T("… searching your vault …", "… durchsuche deine Unterlagen …") : Lang.T("… thinking …", "… denkt nach …"), -1);
            bool speak = fromVoice || (_chkSpeak != null && _chkSpeak.Checked);

            ThreadPool.QueueUserWorkItem(delegate
            {
                string answer, lbl = "";
                // Any exception becomes the answer text, so the UI callback still runs and
                // _chatBusy is cleared.
                try
                {
                    if (free)
                    {
                        answer = VaultSearch.Answer(q, _vaultDir, _cfg);   // kostenlos
                        lbl = Lang.T("vault search, free", "Suche in deinen Unterlagen");
                    }
                    else
                    {
                        string task = BrainLibrary.ChatTask(q, hist);
                        string alt;
                        var prof = BrainLibrary.For(task, _cfg, out alt);
                        // The static flag is reset in finally, so an exception from Ask cannot
                        // leave the twin mode on for later requests.
                        SpiritPersona.ZwillingChat = chat.Zwilling;   // Zwillings-Chat nur für diese Anfrage
                        try { answer = BrainRouter.Ask(q, hist, _vaultDir, prof, out lbl); }
                        finally { SpiritPersona.ZwillingChat = false; }
                        // Ask may leave lbl null; the task's label is appended so the log line
                        // shows both route and task.
                        lbl = (lbl ?? "") + BrainLibrary.Label(task);
                    }
                }
                catch (Exception ex) { answer = Lang.T("Error: ", "Fehler: ") + ex.Message; }
                // Messages are appended only here on the UI thread, so the question and answer are
                // saved together in one ChatStore.Save.
                BeginInvoke(new Action(delegate
                {
                    if (addUser) chat.Messages.Add(new[] { "user", q });
                    chat.Messages.Add(new[] { "assistant", answer });
                    ChatStore.Save(_vaultDir, chat);
                    // The placeholder is removed even when another chat is now shown, since it
                    // sits in the shared chat panel.
                    if (_thinkCard != null) { _chatFlow.Controls.Remove(_thinkCard); _thinkCard.Dispose(); _thinkCard = null; }
                    // The answer bubble gets index Count - 1, the position Regenerate checks when
                    // deciding if this is the last answer.
                    if (chat == _curChat) AddBubble("assistant", answer, chat.Messages.Count - 1);
                    if (speak) Voice.Speak(answer, _cfg);
                    _chatBusy = false; RefreshChatList();
                    LogLine(Lang.T("Chat answered (", "Chat beantwortet (") + lbl + ").");
                }));
            });
        }

        // Wiederholen: letzte Antwort neu erzeugen (alte löschen, gleiche Frage noch einmal).
        void Regenerate(Panel card)
        {
            // A card's Tag holds an object array whose entry 1 is the message text (Feedback reads
            // it) and entry 2 its index in chat.Messages.
            if (_chatBusy || _curChat == null) return;
            object[] tag = card.Tag as object[];
            int idx = tag != null ? (int)tag[2] : -1;
            // Only the final message can be redone, and idx must be at least 1 so that a question
            // precedes it. Example: with 4 messages, the answer at index 3 is accepted and the
            // question at index 2 is asked again.
            if (idx != _curChat.Messages.Count - 1 || idx < 1)
            { MessageBox.Show(this, Lang.T("Only the last answer can be repeated.", "Nur die letzte Antwort kann wiederholt werden."), "AI Spirit"); return; }
            string q = _curChat.Messages[idx - 1][1];
            // The removal is not saved here; RunAsk saves the chat after the new answer is
            // appended. addUser false keeps the question from being stored twice.
            _curChat.Messages.RemoveAt(idx);
            _chatFlow.Controls.Remove(card); card.Dispose();   // alte Antwort weg
            RunAsk(q, false, false);
        }

        /// <summary>
        /// Appends one JSON line per rating to chat_feedback.jsonl. A positive rating counts as
        /// good and anything else as bad. If any step throws, nothing is logged and the card keeps
        /// its colour.
        /// </summary>
        void Feedback(Panel card, int rating)
        {
            try
            {
                object[] tag = card.Tag as object[];
                int idx = (int)tag[2];
                // The question is the message just before the answer. For index 0 or an
                // out-of-range index the question is stored as an empty string.
                string question = idx > 0 && idx - 1 < _curChat.Messages.Count ? _curChat.Messages[idx - 1][1] : "";
                var entry = new Dictionary<string, object>
                {
                    { "time", DateTime.Now.ToString("s") }, { "chat", _curChat.Id }, { "rating", rating },
                    { "brain", BrainRouter.Describe(_cfg) }, { "question", question }, { "answer", tag[1] }
                };
                string path = Path.Combine(Path.Combine(_vaultDir, "02_Spirit_Brain_Memory"), "chat_feedback.jsonl");
                // AppendAllText creates the file when missing but not the memory folder, so a
                // missing folder ends in the swallowed catch.
                File.AppendAllText(path, new JavaScriptSerializer().Serialize(entry) + "\n", CoreGuard.Utf8NoBom);
                card.BackColor = rating > 0 ? Color.FromArgb(14, 46, 40) : Color.FromArgb(54, 20, 28);
                // Child controls take the card's new colour so the whole bubble shows the rating.
                foreach (Control c in card.Controls) c.BackColor = card.BackColor;
                LogLine(rating > 0 ? Lang.T("Thanks - marked as good answer.", "Danke - als gute Antwort gemerkt.") : Lang.T("Noted - marked as bad answer.", "Notiert - als schlechte Antwort gemerkt."));
            }
            catch { }
        }

        /// <summary>
        /// One button toggles between recording and stop-and-send, based on Voice.Recording. When
        /// the microphone is blocked, a help bubble is shown and the settings are opened instead of
        /// starting a recording.
        /// </summary>
        void ToggleMic()
        {
            if (!Voice.Recording)
            {
                if (Voice.MikroGesperrt())    // Berechtigung fehlt - zeigen, nicht stumm abbrechen
                {
                    AddBubble("assistant", Voice.MikroHilfeText(), -1);
                    Voice.MikroEinstellungOeffnen();
                    return;
                }
                // Any running speech output is stopped before the recording starts.
                Voice.StopSpeaking();
                string err = Voice.StartRecording(_vaultDir);
                if (err != null) { MessageBox.Show(this, err, "AI Spirit"); return; }
                _btnMic.Text = Lang.T("■  Stop & send", "■  Stopp & senden"); _btnMic.BackColor = Color.FromArgb(220, 38, 38);
            }
            else
            {
                // The button is reset before the result is checked, so it leaves the recording
                // state even when nothing was captured.
                string wav = Voice.StopRecording();
                _btnMic.Text = Lang.T("🎙  Speak", "🎙  Sprechen"); _btnMic.BackColor = Color.FromArgb(30, 41, 59);
                if (wav == null) { LogLine(Lang.T("Nothing recorded.", "Nichts aufgenommen.")); return; }
                TranscribeAndAsk(wav);
            }
        }

        /// <summary>
        /// Transcription runs on a pool thread; the listening bubble is removed in the UI callback
        /// whatever the outcome. On success the text goes to RunAsk with addUser and fromVoice set,
        /// so the answer is stored and spoken.
        /// </summary>
        void TranscribeAndAsk(string file)
        {
            Panel wait = AddBubble("assistant", Lang.T("🎙 … listening …", "🎙 … höre zu …"), -1);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                string text = Voice.Transcribe(file, _cfg, out err);
                try { BeginInvoke(new Action(delegate
                {
                    _chatFlow.Controls.Remove(wait); wait.Dispose();
                    // An empty transcription shows the error text; if that text is the microphone
                    // help, the microphone settings are opened as well.
                    if (String.IsNullOrEmpty(text)) { AddBubble("assistant", err, -1); if (err == Voice.MikroHilfeText()) Voice.MikroEinstellungOeffnen(); return; }
                    RunAsk(text, true, true);
                })); } catch { }
            });
        }

        /// <summary>
        /// Audio files go straight to transcription. Any other file is read as UTF-8 text and
        /// placed in front of the current input, with its file name as a header. It is not sent;
        /// the caret moves to the end so the user can add to it.
        /// </summary>
        void AttachToChat()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = Lang.T("Voice message or text file", "Sprachnachricht oder Textdatei");
                ofd.Filter = Lang.T("Voice messages & texts", "Sprachnachrichten & Texte") + "|*.ogg;*.oga;*.opus;*.mp3;*.m4a;*.mp4;*.aac;*.wav;*.webm;*.flac;*.txt;*.md;*.csv;*.json|" + Lang.T("All files", "Alle Dateien") + "|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                string path = ofd.FileName;
                if (Voice.IsAudio(path)) { TranscribeAndAsk(path); return; }   // Sprachnachricht -> erst hören
                try
                {
                    string content = File.ReadAllText(path, Encoding.UTF8);
                    // Long files are cut off. Example: a 15000-character file keeps its first
                    // 12000 characters followed by a line break and "...".
                    if (content.Length > 12000) content = content.Substring(0, 12000) + "\r\n...";
                    _chatInput.Text = Lang.T("File ", "Datei ") + Path.GetFileName(path) + ":\r\n" + content + "\r\n\r\n" + _chatInput.Text;
                    _chatInput.SelectionStart = _chatInput.TextLength; _chatInput.Focus();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "AI Spirit"); }
            }
        }

        
        /// <summary>
        /// Builds a flat, fixed-height (34) button with bold white 9-point text on the given
        /// colour.
        /// </summary>
        Button MakeButton(string text, int x, int y, int w, Color bg)
        {
            return new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 34), FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        }
        
        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself through BeginInvoke.
        /// Messages are dropped once the status box is missing or disposed.
        /// </summary>
        void LogLine(string msg)
        {
            if (_txtStatus == null || _txtStatus.IsDisposed) return;
            if (_txtStatus.InvokeRequired) { _txtStatus.BeginInvoke(new Action<string>(LogLine), new object[] { msg }); return; }
            _txtStatus.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n");
        }
        
        /// <summary>
        /// The pause state is only whether the flag file exists, so each call flips it by deleting
        /// or creating the file.
        /// </summary>
        void TogglePause()
        {
            string flagPath = Path.Combine(_vaultDir, "02_Spirit_Brain_Memory", "SPIRIT_PAUSE.flag");
            if (File.Exists(flagPath)) { File.Delete(flagPath); LogLine(Lang.T("Spirit active again - saving resumed.", "Spirit Weiter aktiv – Speicherung läuft wieder.")); }
            else { File.WriteAllText(flagPath, "PAUSED", Encoding.UTF8); LogLine(Lang.T("Spirit pause on - no new drafts.", "Spirit Pause aktiv – keine neuen Entwürfe.")); }
        }

        /// <summary>
        /// Copies every chosen file into the import folder with an IMPORT_ prefix and overwrites
        /// files of the same name. A file that fails is skipped, and count includes only the files
        /// that were written.
        /// </summary>
        void ImportFilesIntoVault()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = Lang.T("Choose notes, a WhatsApp chat (.txt) or documents for your local vault:", "Wähle Notizen, WhatsApp-Chat (.txt) oder Dokumente für deinen lokalen Datentresor:"); ofd.Filter = "Texte & Archive (*.txt;*.md;*.json;*.csv;*.zip)|*.txt;*.md;*.json;*.csv;*.zip|Alle Dateien (*.*)|*.*"; ofd.Multiselect = true;
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    string importDir = Path.Combine(_vaultDir, "01_Importierte_Lebensdaten", "Bereinigte_Archive");
                    Directory.CreateDirectory(importDir);
                    int count = 0;
                    for (int i = 0; i < ofd.FileNames.Length; i++)
                    {
                        try
                        {
                            string src = ofd.FileNames[i]; string ext = Path.GetExtension(src).ToLowerInvariant();
                            // Zip entries are extracted only when their extension passes IsTextExt
                            // and their size is between 1 byte and under 10 MiB. Folder names
                            // inside the archive are dropped, so "a/notes.txt" lands as
                            // IMPORT_notes.txt and may overwrite a same-named entry from another
                            // folder.
                            if (ext == ".zip") { using (ZipArchive archive = ZipFile.OpenRead(src)) { foreach (var entry in archive.Entries) { string e = Path.GetExtension(entry.FullName).ToLowerInvariant(); if (entry.Length > 0 && entry.Length < 10 * 1024 * 1024 && CoreGuard.IsTextExt(e)) { string p = Path.Combine(importDir, "IMPORT_" + Path.GetFileName(entry.FullName)); ZipFileExtensions.ExtractToFile(entry, p, true); count++; } } } }
                            else { string d = Path.Combine(importDir, "IMPORT_" + Path.GetFileName(src)); File.Copy(src, d, true); count++; }
                        }
                        catch { }
                    }
                    LogLine(Lang.T("Import into local vault finished (", "Import in lokalen Datentresor abgeschlossen (") + count.ToString() + Lang.T(" file(s)).", " Datei(en))."));
                }
            }
        }

        /// <summary>
        /// Adds the chosen folder to the allowed roots unless that exact path string is already
        /// listed, then saves the config.
        /// </summary>
        void AddAllowedFolder()
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = Lang.T("Choose a folder your AI may search and read:", "Wähle einen eigenen Ordner aus, den deine KI durchsuchen und lesen darf:");
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    List<string> roots = CoreGuard.GetAllowedRoots(_vaultDir, _cfg);
                    if (!roots.Contains(fbd.SelectedPath)) roots.Add(fbd.SelectedPath);
                    _cfg["allowed_folders"] = roots; CoreGuard.SaveConfig(_vaultDir, _cfg);
                    LogLine(Lang.T("Folder shared for AI search: ", "Ordner für KI-Suche freigegeben: ") + fbd.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Processes task files from the top level of 01_New_Tasks. A .json task supplies an
        /// optional id and an action (default "search"), and the whole object becomes the tool
        /// arguments. A .md or .txt task becomes the query of "investigate". Each result is written
        /// to 02_Results and the task is moved to _Done. The outer catch ends the whole pass on any
        /// error outside a single task's execution.
        /// </summary>
        void PollDriveHandoff()
        {
            try
            {
                string baseDir = _cfg["drive_handoff_dir"].ToString();
                string inDir = Path.Combine(baseDir, "01_New_Tasks");
                string doneDir = Path.Combine(inDir, "_Done");
                string outDir = Path.Combine(baseDir, "02_Results");
                if (!Directory.Exists(inDir)) return;
                Directory.CreateDirectory(outDir);
                Directory.CreateDirectory(doneDir);
                JavaScriptSerializer js = new JavaScriptSerializer();
                foreach (string f in Directory.GetFiles(inDir, "*.*", SearchOption.TopDirectoryOnly))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".json" && ext != ".md" && ext != ".txt") continue;
                    string id = Path.GetFileNameWithoutExtension(f);
                    Dictionary<string, object> result;
                    try
                    {
                        string raw = File.ReadAllText(f, Encoding.UTF8);
                        // The id field overrides the file name. Example: task a.json with
                        // "id":"42" produces RESULT_42.md.
                        if (ext == ".json") { Dictionary<string, object> obj = js.Deserialize<Dictionary<string, object>>(raw); if (obj.ContainsKey("id") && obj["id"] != null) id = obj["id"].ToString(); string action = obj.ContainsKey("action") && obj["action"] != null ? obj["action"].ToString() : "search"; result = CoreGuard.ExecuteTool(action, obj, _vaultDir, _cfg); }
                        else { Dictionary<string, object> args = new Dictionary<string, object>(); args["query"] = raw; result = CoreGuard.ExecuteTool("investigate", args, _vaultDir, _cfg); }
                    }
                    catch (Exception ex) { result = new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }; }
                    string outFile = Path.Combine(outDir, "RESULT_" + ResultFileName(id) + ".md");
                    File.WriteAllText(outFile, "# Spirit result: " + id + "\r\n```json\r\n" + js.Serialize(result) + "\r\n```\r\n", CoreGuard.Utf8NoBom);
                    // The timestamp prefix, to the second, keeps repeated task names apart in
                    // _Done.
                    string donePath = Path.Combine(doneDir, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Path.GetFileName(f));
                    File.Move(f, donePath);
                    LogLine(Lang.T("Task processed: ", "Auftrag verarbeitet: ") + id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore, e.g. "a/b:c"
        /// becomes "a_b_c".
        /// </summary>
        static string ResultFileName(string id)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(id.Length);
            foreach (char c in id) sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Listens on the loopback address only, on the configured port. Each accepted client gets
        /// its own pool work item. The loop checks _running only after an accept returns, and any
        /// listener error ends it silently.
        /// </summary>
        void StartBackgroundHttpApi()
        {
            int port = Convert.ToInt32(_cfg["http_port"]);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    _httpListener = new TcpListener(IPAddress.Loopback, port);
                    _httpListener.Start();
                    // kein Erben: der Mobil-Server (Folge-Prozess) belegt sonst den Port dauerhaft
                    MobileServer.NoInherit(_httpListener.Server);
                    while (_running) { TcpClient c = _httpListener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(HandleHttpClient, c); }
                }
                catch { }
            });
        }

        /// <summary>
        /// Reads one line byte by byte up to LF and drops CR. A line longer than 16384 bytes is cut
        /// there, and the rest is returned by the next call.
        /// </summary>
        static string ReadHttpHeaderLine(Stream s)
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = s.ReadByte()) != -1)
            {
                if (b == '\n') break;
                if (b != '\r') bytes.Add((byte)b);
                if (bytes.Count > 16384) break;
            }
            // Null means the stream ended before any byte arrived; an empty string is a blank
            // line, which ends the headers.
            if (b == -1 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Handles exactly one request per connection. It reads the request line, then headers up
        /// to a blank line, keeping only Content-Length and Authorization, then the body. GET
        /// /health needs no token; POST /api/tool needs the bearer token; anything else gets 404.
        /// </summary>
        void HandleHttpClient(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    // Timeouts are in milliseconds: 15 s for reading, 30 s for writing.
                    client.ReceiveTimeout = 15000; client.SendTimeout = 30000;
                    using (NetworkStream ns = client.GetStream())
                    {
                        string req = ReadHttpHeaderLine(ns);
                        if (String.IsNullOrEmpty(req)) return;
                        string[] parts = req.Split(' ');
                        string method = parts.Length > 0 ? parts[0] : "GET";
                        // Paths are compared exactly later, so "/health?x=1" falls through to 404.
                        string path = parts.Length > 1 ? parts[1] : "/";
                        int contentLength = 0; string authHeader = "";
                        string line;
                        while (!String.IsNullOrEmpty(line = ReadHttpHeaderLine(ns)))
                        {
                            // 15 is the length of "Content-Length:". An unparsable value leaves
                            // contentLength at 0.
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line.Substring(15).Trim(), out contentLength);
                            else if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) authHeader = line.Substring(14).Trim();
                        }
                        // A negative or over-4-MiB length is rejected before the body buffer is
                        // allocated.
                        if (contentLength < 0 || contentLength > 4 * 1024 * 1024) { WriteHttpJson(ns, "413 Payload Too Large", "{\"ok\":false,\"error\":\"Payload Too Large\"}"); return; }
                        byte[] body = new byte[contentLength]; int totalRead = 0; int bytesRead;
                        // If the peer closes early, only the bytes actually received are decoded.
                        while (totalRead < contentLength) { bytesRead = ns.Read(body, totalRead, contentLength - totalRead); if (bytesRead == 0) break; totalRead += bytesRead; }
                        string jsonStr = Encoding.UTF8.GetString(body, 0, totalRead);
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        if (method == "GET" && path == "/health") { WriteHttpJson(ns, "200 OK", "{\"ok\":true,\"engine\":\"Spirit Core Engine v2.6\"}"); return; }
                        if (method == "POST" && path == "/api/tool")
                        {
                            // The comparison is exact, including the case-sensitive "Bearer "
                            // prefix.
                            if (authHeader != "Bearer " + _cfg["api_token"].ToString()) { WriteHttpJson(ns, "401 Unauthorized", "{\"ok\":false,\"error\":\"Invalid Bearer Token\"}"); return; }
                            var reqData = js.Deserialize<Dictionary<string, object>>(jsonStr);
                            string tool = reqData.ContainsKey("tool") ? reqData["tool"].ToString() : "";
                            // Arguments must be a JSON object; anything else reaches ExecuteTool
                            // as null.
                            var args = reqData.ContainsKey("arguments") ? reqData["arguments"] as Dictionary<string, object> : null;
                            var result = CoreGuard.ExecuteTool(tool, args, _vaultDir, _cfg);
                            WriteHttpJson(ns, "200 OK", js.Serialize(result)); return;
                        }
                        WriteHttpJson(ns, "404 Not Found", "{\"ok\":false,\"error\":\"Not Found\"}");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Content-Length counts UTF-8 bytes, not characters; "ü" adds 2. Connection: close matches
        /// the one-request-per-connection handling.
        /// </summary>
        void WriteHttpJson(NetworkStream ns, string status, string json)
        {
            byte[] body = CoreGuard.Utf8NoBom.GetBytes(json);
            string head = "HTTP/1.1 " + status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headB = Encoding.ASCII.GetBytes(head);
            ns.Write(headB, 0, headB.Length); ns.Write(body, 0, body.Length);
        }
        /// <summary>
        /// While the engine runs, a user close only hides the window to the tray. Any other close
        /// reason, or a stopped engine, removes the tray icon and closes normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_running && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; this.Hide(); _tray.ShowBalloonTip(2500, Lang.T("Spirit Core Engine keeps running", "Spirit Core Engine läuft weiter"), Lang.T("Your PC stays reachable for your AI and your local vault.", "Dein PC bleibt für deine KI und deinen lokalen Datentresor erreichbar."), ToolTipIcon.Info); }
            else { _tray.Visible = false; base.OnFormClosing(e); }
        }

        // Nach der Anzeige des Fensters prüfen: beim allerersten Start Einrichtung zeigen.
        void EinrichtungEinplanen()
        {
            // The check runs once the window is shown, and BeginInvoke lets the Shown handler
            // return before the setup dialog opens.
            Shown += delegate
            {
                // Only a real bool true counts as done. A missing value or any other type starts
                // setup, except in the UI preview.
                bool done = _cfg.ContainsKey("setup_done") && _cfg["setup_done"] is bool && (bool)_cfg["setup_done"];
                if (!done && !SpiritDev.On && !UiPreview)
                    BeginInvoke(new Action(ErsteEinrichtung));
            };
        }

        /// <summary>
        /// The flag is set before the dialog and not cleared in this method, so any later call in
        /// the same run returns immediately.
        /// </summary>
        public void ErsteEinrichtung()
        {
            if (_einrichtungLaeuft) return;
            _einrichtungLaeuft = true;
            Form f = BaueEinrichtung(0);
            f.ShowDialog(this);

            // Einrichtung erledigt und App-Ansicht gewählt: App-Fenster öffnen, Cockpit ausblenden.
            if (_cfg.ContainsKey("setup_done") && _cfg["setup_done"] is bool && (bool)_cfg["setup_done"]
                && AppAnsicht() && SpiritAppFenster.Oeffnen(_cfg, false) == null)
            {
                // This applies only when setup is marked done, the app view is chosen and opening
                // the app window returned null; the cockpit then stays running but minimized and
                // off the taskbar.
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }
        }
    }
}
