/*
 * Builds the setup wizard and the "Mein Spirit" screen, and covers the related tasks: opening
 * Obsidian, managing backups, and restoring tidied-up files. It also builds the header bar with
 * its auto-hiding menu and profile colouring. The wizard is one dialog whose closures share a page
 * counter `seite`. `zeigen` redraws the header labels and cards for the current page, and the
 * Next, Skip and Back buttons change the counter and call `zeigen` again. `gehirnOk` can overwrite
 * the header text to report the brain status. Both restore dialogs keep a list of entry
 * dictionaries parallel to the ListBox rows, so a selected row index maps straight to the backup
 * name. The header's menu is closed by clicks on navigation buttons or the chat list, or by a
 * timer once the cursor has been away long enough. `KopfFarbe` then colours the header by whether
 * a friend profile, a twin chat or plain Spirit is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;
using System.Net.Mail;
using System.Net.Security;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace ZenvaTra {
    public partial class MainTrayCockpit : Form {
        // Der Einrichtungs-Assistent zeigt seine Seite HIER im Kern an (und öffnet KEINE zweite App,
        // keine Übergabe per Datei). So gibt es nur EINEN Spirit – das istALLES, was du siehst.
        public Form BaueEinrichtung(int start) {
            // Only builds and returns the dialog; the caller has to show it. `start` sets the
            // first page, and every value outside 0..5 shows the page-6 content, because `zeigen`
            // tests 0 to 5 by equality and falls through to the last block otherwise.
            Form f = new Form();
            f.Text = "AI Spirit";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Look.Bg;
            f.ForeColor = Color.White;
            f.Font = new Font("Segoe UI", 10.5f);
            f.ClientSize = new Size(720, 560);
            try { f.Icon = Look.AppIcon(); } catch { }

            // `kopf` and `unter` are shared by all pages: `zeigen` rewrites them on every page
            // change, and `gehirnOk` can overwrite them afterwards until the next page change.
            Label kopf = Look.L("", 28, 20, 660, 40, 17f, true, Color.White);
            Label unter = Look.L("", 30, 64, 660, 44, 10.5f, false, Look.Muted);
            // `zeigen` sets this label to an empty string on every page, so it stays blank; the
            // step numbers appear in `kopf` instead.
            Label schritt = Look.L("", 30, 0, 400, 20, 9f, true, Look.Cyan);   // z.B. „Schritt 2 von 4“
            FlowLayoutPanel inhalt = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };   // hier erscheinen die Schritt-Karte und die Bereichs-Karten, untereinander
            // Fills the band between the subtitle, which ends at y 108, and the button row at y
            // 500; anything taller than 370 pixels scrolls.
            inhalt.SetBounds(28, 112, 684, 370);
            inhalt.BackColor = Look.Bg;

            // Next sits at the right edge, Skip directly left of it, and Back at the far left, all
            // on the same row at y 500.
            Button weiter = Look.B(Lang.T("Next  ›", "Weiter  ›"), 532, 500, 160, Color.FromArgb(2, 132, 199));
            weiter.Height = 40;
            Button spaeter = Look.B(Lang.T("Skip", "Überspringen"), 370, 500, 150, Color.FromArgb(30, 41, 59));
            spaeter.Height = 40;
            Button zurueck = Look.B(Lang.T("‹  Back", "‹  Zurück"), 28, 500, 130, Color.FromArgb(30, 41, 59));
            zurueck.Height = 40;
            f.Controls.AddRange(new Control[] { schritt, kopf, unter, inhalt, weiter, spaeter, zurueck });

            // Every closure below captures this one variable, so a click handler only has to
            // change it and call `zeigen` to move the whole dialog.
            int seite = start;              // 0..4 Schritte, 5 Spirit, 6 der weniger wichtige Rest
            Func<string, string, Color, EventHandler, Label> karte = null;
            Action gehirnOk = null;
            Action zeigen = null;

            // Builds a 660×142 card holding a title, a muted text and an "Open" button in colour
            // `Rand` that fires `Klick`, and appends it to `inhalt`. It returns the text label so
            // a caller could change it later; page 1 fetches the panel itself to add a second
            // button.
            karte = delegate(string Kopf, string Text, Color Rand, EventHandler Klick) {
                Panel p = new Panel(); p.Width = 660; p.Height = 142; p.BackColor = Look.Panel;
                p.Margin = new Padding(0, 0, 0, 12);
                p.Controls.Add(Look.L(Kopf, 16, 12, 620, 26, 12f, true, Color.White));
                Label l = Look.L(Text, 16, 42, 620, 44, 9.5f, false, Look.Muted); p.Controls.Add(l);
                Button go = Look.B(Lang.T("Open", "Öffnen"), 16, 88, 120, Rand); p.Controls.Add(go);
                go.Click += Klick;
                inhalt.Controls.Add(p);
                return l;
            };
            // Reports the brain status in the header, in priority order. A non-empty `ollamaKey`
            // in the config comes first, split into "central AI" when `remoteAiAvailable` is true
            // and "cloud key" otherwise. Without a key, the text depends on whether
            // `SpiritLLM.KiDa()` reports a ready local model.
            gehirnOk = delegate() {
                try {
                    // A missing entry or any other exception here is swallowed, so the method
                    // falls through to the local Ollama check. A null value gives an empty string
                    // and also counts as "no key".
                    string ks = Convert.ToString(_cfg["ollamaKey"]).Trim();
                    if (ks.Length > 0) {
                        // The `ContainsKey` guard treats a missing flag as false. A string "true"
                        // or "True" also converts to true.
                        if (Convert.ToBoolean(_cfg.ContainsKey("remoteAiAvailable") ? _cfg["remoteAiAvailable"] : false)) {
                            kopf.Text = Lang.T("  Connected to your central Spirit-AI", "  An deine zentrale Spirit-KI angeschlossen");
                            unter.Text = Lang.T("Bye bye Ollama - Spirit asks your central AI instead. Press OK to return to the start screen.", "Tschüss Ollama – Spirit fragt stattdessen deine zentrale KI. OK drücken, zurück zum Start.");
                            return;
                        }
                        kopf.Text = Lang.T("  Your brain uses the cloud key", "  Dein Gehirn nutzt den Cloud-Schlüssel");
                        unter.Text = Lang.T("Ollama is no longer needed. Press OK.", "Ollama ist nicht mehr nötig. OK drücken.");
                        return;
                    }
                } catch {}
                // Reached without a key: if no local model is ready yet, the page says
                // installation is still running; otherwise it reports that everything is set.
                if (!SpiritLLM.KiDa()) {
                    kopf.Text = Lang.T("  Own brain: Ollama (2 min)", "  Eigenes Gehirn: Ollama (2 Min)");
                    unter.Text = Lang.T("Ollama is still installing in the background - press \"I'm ready\" when it is.", "Ollama installiert noch im Hintergrund – drück „Ich bin fertig“, wenn es soweit ist.");
                    return;
                }
                kopf.Text = Lang.T("  All set!", "  Alles eingerichtet!");
                unter.Text = Lang.T("Spirit is ready. Press OK to return to the start screen.", "Spirit ist bereit. OK drücken, zurück zum Start.");
            };

            // Der Fortschritt lebt NUR in den Leisten der App – der Einrichtungstitel darf ihn NICHT
            // zusätzlich als Seitenzähler („Schritt …“) anzeigen.
            zeigen = delegate() {
                // Clearing `inhalt` removes the previous page's cards before the new ones are
                // added, so cards never pile up across page changes.
                schritt.Text = "";
                inhalt.Controls.Clear();
                // Back is hidden only on the overview page 0; the click handler also refuses to go
                // below 0.
                zurueck.Visible = (seite > 0);
                // Next leads through every page and becomes "Finish" on the last one. Skip exists
                // only on steps 1 to 4, and Back on every page but the overview.
                weiter.Visible = true;
                // Only page 6 turns Next into "Finish", which is where the click handler saves
                // `setup_done` instead of advancing.
                weiter.Text = seite == 6 ? Lang.T("Finish", "Fertig") : Lang.T("Next  ›", "Weiter  ›");
                // Skip is hidden on page 0, the bonus page 5 and the last page, so only Next (and
                // Back) can leave those pages.
                spaeter.Visible = (seite >= 1 && seite <= 4);

                // The overview repeats the actions of steps 1 to 3 as three cards, so a user can
                // open any step directly without paging.
                if (seite == 0) {
                    kopf.Text = Lang.T("✨  Hi! I'm Spirit – I remember things for you.", "✨  Hallo! Ich bin Spirit – ich merke mir Dinge für dich.");
                    unter.Text = Lang.T("I file everything in your data vault and link it like a brain. Three easy steps. You can pick up later where you stopped.", "Ich lege alles im Datentresor ab und vernetze es wie ein Gehirn. Drei einfache Schritte. Du kannst jederzeit später weitermachen, wo du aufgehört hast.");
                    // Passes `gehirnOk` into `EinrichtungOrt`; called without a path, the folder
                    // choice is left to `EinrichtungOrt`.
                    karte(Lang.T("1 · Where do you want your data saved?", "1 · Wo deine Daten landen sollen"),
                        Lang.T("Your data vault lies on YOUR PC. Pick a place you trust (your Documents folder is a good choice). Someone must be able to open it afterwards.", "Der Datentresor liegt auf DEINEM PC. Wähle einen Ort, dem du vertraust (z.B. der Ordner „Dokumente“). Derjenige muss danach an den Ordner kommen."),
                        Color.FromArgb(5, 150, 105), delegate(Object s, EventArgs e) { EinrichtungOrt(gehirnOk); });
                    karte(Lang.T("2 · What should your Spirit know about you?", "2 · Was dein Spirit über dich wissen soll"),
                        Lang.T("Name, apps, work, hobbies – your Spirit uses that right away, before it has even read one note. Stored locally, no internet needed.", "Name, Apps, Arbeit, Hobbys – dein Spirit nutzt das sofort, noch bevor er eine Notiz gelesen hat. Beim dir im Tresor, kein Internet nötig."),
                        Color.FromArgb(124, 58, 237), delegate(Object s, EventArgs e) { OeffneProfil(); });
                    // Wraps `gehirnOk` in a new delegate, so whatever `gehirnOk` holds when the
                    // brain setup calls back is what runs.
                    karte(Lang.T("3 · Your brain – online or local?", "3 · Gedächtnis – Cloud oder zu Hause?"),
                        Lang.T("For a smart assistant Spirit thinks with ChatGPT, Gemini or MiniMax (you paste your key once). Or you keep it fully local with Ollama - nothing leaves the PC.", "Für einen schlauen Assistenten denkt Spirit mit ChatGPT, Gemini oder MiniMax (Schlüssel einmal einfügen). Oder alles lokal mit Ollama – nichts verlässt den PC."),
                        Color.FromArgb(2, 132, 199), delegate(Object s, EventArgs e) { BrainSetupOffnen(delegate() { gehirnOk(); }); });
                    return;
                }
                if (seite == 1) {
                    kopf.Text = Lang.T("Step 1 of 4", "Schritt 1 von 4");
                    unter.Text = Lang.T("Where should your data live?", "Wo sollen deine Daten landen?");
                    // Step 1 has three ways to set the folder: the card's Open button, the extra
                    // "choose a different folder" button, and the plain yes/no card below.
                    Label info = karte(Lang.T("▤  Where your data lies – and how to keep it", "▤  Wo deine Daten liegen – und wie du sie schützt"),
                        Lang.T("Your data vault lies on YOUR PC. Pick a place you trust (your Documents folder is a good choice). Someone must be able to open it afterwards.", "Der Datentresor liegt auf DEINEM PC. Wähle einen Ort, dem du vertraust (z.B. der Ordner „Dokumente“). Derjenige muss danach an den Ordner kommen."),
                        Color.FromArgb(5, 150, 105),
                        delegate(Object s, EventArgs e) { EinrichtungOrt(gehirnOk); });
                    // The card just added is the last control in `inhalt`, so this retrieves its
                    // panel. The second button can then sit in the same card at x 164, right of
                    // "Open" (x 16 to 136).
                    Control mit = inhalt.Controls[inhalt.Controls.Count - 1];
                    Button anders = Look.B(Lang.T("Choose a different folder", "Ordner anders wählen"), 164, 88, 220, Color.FromArgb(30, 41, 59));
                    mit.Controls.Add(anders);                        // in DIESELBE Karte, daneben
                    anders.Click += delegate(Object s, EventArgs e) {
                        FolderBrowserDialog fb = new FolderBrowserDialog();
                        fb.Description = Lang.T("Pick a folder - a subfolder \"AI Spirit Vault\" is created there", "Ordner wählen – darin wird ein Unterordner „AI Spirit Vault“ angelegt");
                        // The chosen folder gets an "AI Spirit Vault" subfolder appended before it
                        // goes to `EinrichtungOrt`. For example, picking D:\Data passes D:\Data\AI
                        // Spirit Vault. Cancelling the dialog does nothing.
                        if (fb.ShowDialog(this) == DialogResult.OK) { EinrichtungOrt(gehirnOk, Path.Combine(fb.SelectedPath, "AI Spirit Vault")); }
                    };
                    // Its Open button calls `EinrichtungOrt` with no path, exactly like the first
                    // card on this page.
                    karte(Lang.T("Prefer a plain yes or no?", "Lieber einfach Ja oder Nein?"),
                        Lang.T("Simply clicking “Next” uses your Documents folder (Spirit will ask again for sensitive things). Someone must be able to reach that folder.", "Einfach „Weiter“ klicken nutzt deinen Ordner „Dokumente“ (bei sensiblen Dingen fragt Spirit vorher nach). Derjenige muss dorthin an den Ordner kommen."),
                        Color.FromArgb(51, 65, 85), delegate(Object s, EventArgs e) { EinrichtungOrt(gehirnOk); });
                    return;
                }
                if (seite == 2) {
                    kopf.Text = Lang.T("Step 2 of 4", "Schritt 2 von 4");
                    unter.Text = Lang.T("What should your Spirit know about you?", "Was dein Spirit über dich wissen soll");
                    // Step 2 has a single card that opens the personal profile editor.
                    karte(Lang.T("👤  Tell your Spirit about you (10 min, starts with your name)", "👤  Erzähl deinem Spirit von dir (10 Min, fängt mit deinem Namen an)"),
                        Lang.T("Name, apps, work, hobbies, people, rules - your Spirit uses that right away, before it has even read one note. Stored locally, no internet needed.", "Name, Apps, Arbeit, Hobbys, Personen, Regeln – dein Spirit nutzt das sofort, noch bevor er eine Notiz gelesen hat. Beim dir im Tresor, kein Internet nötig."),
                        Color.FromArgb(124, 58, 237), delegate(Object s, EventArgs e) { OeffneProfil(); });
                    return;
                }
                if (seite == 3) {
                    kopf.Text = Lang.T("Step 3 of 4", "Schritt 3 von 4");
                    unter.Text = Lang.T("Your brain", "Dein Gehirn");
                    // 1) Empfehlung: einmal verbinden, alles denkt darüber – ChatGPT, Gemini oder MiniMax.
                    karte(Lang.T("☁  Fastest: a cloud brain (you paste your key once)", "☁  Am schnellsten: ein Cloud-Gehirn (Schlüssel einmal einfügen)"),
                        Lang.T("Spirit can think with ChatGPT (you pay for your own API key, ~2–5 €/mo) or Gemini (free key) – one brain does chat AND voice. In the app you tap “Set up your brain”, pick the provider and paste your key. It is stored only on this PC.", "Spirit kann mit ChatGPT denken (eigener API-Schlüssel, ~2–5 €/Monat) oder Gemini (kostenloser Schlüssel) – ein Gehirn für Chat UND Stimme. In der App auf „Gehirn einrichten“ tippen, Anbieter wählen, Schlüssel einfügen. Er bleibt nur auf diesem PC."),
                        Color.FromArgb(2, 132, 199), delegate(Object s, EventArgs e) { BrainSetupOffnen(delegate() { gehirnOk(); }); });
                    // 2) Alternative: lokal mit Ollama.
                    karte(Lang.T("✨  Own brain with Ollama (free & 100% local)", "✨  Eigenes Gehirn mit Ollama (kostenlos & 100% lokal)"),
                        Lang.T("Instead of Gemini, Ollama runs your own model on your PC – no key, nothing leaves the PC. Spirit starts it automatically. (~700 MB download once)", "Statt Gemini läuft Ollama dein eigenes Modell auf deinem PC – kein Schlüssel, nichts verlässt den PC. Spirit startet es automatisch. (~700 MB einmalig)"),
                        Color.FromArgb(219, 39, 119), delegate(Object s, EventArgs e) {
                            // A second click once the model is ready only finishes via
                            // `EinrichtungOllamaFertig`, with no new download. Otherwise it
                            // selects the local provider, starts the download unless Ollama is
                            // already prepared, and updates the header.
                            if (SpiritLLM.KiDa()) {
                                EinrichtungOllamaFertig();                               // neu klicken → nur gehen, nichts doppelt laden
                            } else {
                                SyncSelect(_cfg, "sensitiveProvider", "OLocal");
                                // `KiDa` is checked again and `OllamaBereit` is added, so a
                                // download that is already running or finished is not started
                                // twice.
                                if (!SpiritLLM.KiDa() && !SpiritLLM.OllamaBereit()) { OllamaLaden(); }
                                // With no cloud key and no ready model, this shows the "still
                                // installing" text. A configured cloud key takes priority and
                                // shows the cloud message instead.
                                gehirnOk();                                             // Hinweis + Installation laufen
                            }
                        });
                    return;
                }
                if (seite == 4) {
                    kopf.Text = Lang.T("Step 4 of 4", "Schritt 4 von 4");
                    unter.Text = Lang.T("Your digital copy", "Deine digitale Kopie");
                    // Step 4 has one card that opens the question flow for the user's digital
                    // copy.
                    karte(Lang.T("☺  Your Spirit – a digital copy of you", "☺  Dein Spirit – eine digitale Kopie von dir"),
                        Lang.T("Once you have told it about you, your Spirit can answer those questions for you – from your own notes, your chats and your mails. You can find all of this later under “Mein Spirit” in the menu.", "Wenn du ihm von dir erzählt hast, kann dein Spirit diese Fragen für dich beantworten – aus deinen eigenen Notizen, Chats und Mails. Alles findest du später unter „Mein Spirit“ im Menü."),
                        Color.FromArgb(219, 39, 119), delegate(Object s, EventArgs e) { DeinSpiritFrage(); });
                    return;
                }
                if (seite == 5) {
                    kopf.Text = Lang.T("Step 5 of 5  •  Irresistible bonus", "Schritt 5 von 5  •  Unwiderstehlicher Bonus");
                    unter.Text = Lang.T("Your digital copy – one prompt and it really talks like you", "Deine digitale Kopie – ein Prompt, und sie redet wirklich wie du");
                    // Starts the twin chat first and then moves keyboard focus to the chat input,
                    // so the user can type to the copy at once.
                    karte(Lang.T("☺  Talk to YOUR Spirit – your writing style, your people, your voice", "☺  Sprich mit DEINEM Spirit – dein Schreibstil, deine Leute, deine Stimme"),
                        Lang.T("Spirit has read your own chats, SMS and your messages. One click builds a model that writes EXACTLY like you: with your nicknames (Schnecki, Opi …), your grammar, your humour and the kind of person you are. It shows up in the chat as “Spirit – digital copy of …”. You can challenge it: write an unusual sentence and watch whether it does not say it the way you would. It does not invent anything – it only has your words.", "Spirit hat deine eigenen Chats, SMS und Nachrichten gelesen. Mit einem Klick baut sie ein Modell, das GENAUSO schreibt wie du: mit deinen Spitznamen (Schnecki, Opi …), deiner Grammatik, deinem Humor und dem Menschen, der du bist. Im Chat erscheint sie als „Spirit – digitale Kopie von …“. Du kannst sie auf die Probe stellen: schreibe einen ungewöhnlichen Satz und schau, ob sie ihn nicht genau so sagt, wie du es tun würdest. Sie erfindet nichts – sie hat nur deine Worte."),
                        Color.FromArgb(219, 39, 119), delegate(Object s, EventArgs e) { StartZwillingChat(); _chatInput.Focus(); });
                    // This card switches to the chat page instead of starting the twin chat, so
                    // the answer comes from the normal Spirit.
                    karte(Lang.T("✨  Or: have a chat with your Spirit", "✨  Oder: unterhalte dich mit deinem Spirit"),
                        Lang.T("Ask anything in your own words – Spirit answers from your own notes and your hundreds of imported chats.", "Frag ihn alles – Spirit antwortet aus deinen eigenen Notizen und deinen vielen übernommenen Chats."),
                        Color.FromArgb(2, 132, 199), delegate(Object s, EventArgs e) { ShowPage(PG_CHAT); _chatInput.Focus(); });
                    return;
                }
                // seite == 6: der weniger wichtige Rest – erst nach allem einrichten
                kopf.Text = Lang.T("Perfect! Now a little more.", "Super! Jetzt noch ein bisschen mehr.");
                // Page 6 is reached for every `seite` not caught above, and its cards are all
                // optional connections and settings.
                unter.Text = Lang.T("Everything here is optional – you can pick up later where you stopped. Choose “Finish” to return to the start screen.", "Alles Folgende ist freiwillig – du machst bei Bedarf später weiter. Mit „Fertig“ kommst du zurück zum Start.");
                // `BridgeEinrichten(0)` opens the bridge setup with argument 0; the other cards
                // call their setup windows without arguments.
                karte(Lang.T("📞  Phone and chat apps – connect later (optional)", "📞  Handy & Chat-Apps – einmalig verbinden (freiwillig)"),
                    Lang.T("Spirit can listen on phone, WhatsApp, Facebook and Instagram. Telegram and WhatsApp: 2 minutes, once. Facebook: you paste your token once.", "Spirit kann Handy, WhatsApp, Facebook und Instagram anhören. Telegram und WhatsApp: 2 Minuten, einmalig. Facebook: Schlüssel einmal einfügen."),
                    Color.FromArgb(2, 132, 199),
                    delegate(Object s, EventArgs e) { BridgeEinrichten(0); });
                karte(Lang.T("✉  Mail inbox", "✉  E-Mail-Postfach"),
                    Lang.T("Sort your mails: Spirit knows your real contacts instantly (from Outlook, Thunderbird and your chat history) and reads what new people wrote – with a validation mail first.", "Sortiere deine Mails: Spirit kennt deine echten Kontakte sofort (Outlook, Thunderbird und deine Chat-Historie) und liest, was Unbekannte geschrieben haben – mit Bestätigungsmail zuerst."),
                    Color.FromArgb(219, 39, 119), delegate(Object s, EventArgs e) { MailEinrichten(); });
                karte(Lang.T("📋  Message assistants (Google / Outlook)", "📋  Nachrichten-Assistenten (Google / Outlook)"),
                    Lang.T("Spirit reads your real history from Google Messages and Outlook automatically – new people get a green “✓ validly added” and are only read after a validation mail.", "Spirit liest deine echte Historie aus Google Messages & Outlook ganz von selbst – neue Leute bekommen grünes „✓ gültig aufgenommen“ und werden erst nach Bestätigungsmail gelesen."),
                    Color.FromArgb(8, 145, 178), delegate(Object s, EventArgs e) { BridgesZeigen(); });
                karte(Lang.T("✨  Your Spirit voice", "✨  Deine Spirit-Stimme"),
                    Lang.T("Male or female, speed, volume and pitch – and whether your Spirit answers out loud by default.", "Männlich oder weiblich, Tempo, Lautstärke und Tonhöhe – und ob dein Spirit standardmäßig laut antwortet."),
                    Color.FromArgb(219, 39, 119), delegate(Object s, EventArgs e) { OeffneEinstellungen(); });
            };

            // Next and Skip move forward in exactly the same way; on the last page Next finishes the setup.
            weiter.Click += delegate(Object s, EventArgs e) { if (seite < 6) { seite = seite + 1; zeigen(); } else { _cfg["setup_done"] = true; CoreGuard.SaveConfig(_vaultDir, _cfg); f.Close(); } };
            // Skip advances just like Next but stops at 6 and never finishes. Only Next on page 6
            // sets `setup_done`, saves the config through `CoreGuard.SaveConfig` and closes the
            // dialog.
            spaeter.Click += delegate(Object s, EventArgs e) { if (seite < 6) { seite = seite + 1; zeigen(); } };
            // The `seite > 0` guard keeps the counter at 0 or above even though the button is
            // hidden on page 0.
            zurueck.Click += delegate(Object s, EventArgs e) { if (seite > 0) { seite = seite - 1; zeigen(); } };
            // Runs however the dialog closes, including the title-bar close button. It always
            // clears `_einrichtungLaeuft` and returns to the chat page, but `setup_done` is only
            // saved by Finish. Errors while switching pages are swallowed.
            f.FormClosed += delegate(Object s, FormClosedEventArgs e) { _einrichtungLaeuft = false; try { ShowPage(PG_CHAT); _chatInput.Focus(); } catch { } };
            // Renders the start page before the form is returned, so the caller never shows an
            // empty dialog.
            zeigen();
            return f;
        }

        /// <summary>
        /// Walks `_pages` and `_navButtons` with the same index, so the two arrays need the same
        /// length. It greys every page's nav button, then highlights only `_btnMy` and shows
        /// `_myPage` on top.
        /// </summary>
        public void ShowMySpirit() {
            // Das Menü zeigt DEIN Spirit – die digitale Kopie im Mittelpunkt.
            for (int i = 0; i < _pages.Length; i++) { _pages[i].Visible = false; _navButtons[i].BackColor = Color.FromArgb(9, 15, 30); _navButtons[i].ForeColor = Look.Muted; }
            // Null checks let this run even if any of these optional buttons was never created.
            foreach (Button b in new Button[] { _btnNewChat, _btnZwilling, _btnComm }) { if (b != null) { b.ForeColor = Look.Muted; b.BackColor = Color.FromArgb(9, 15, 30); } }
            if (_commPage != null) { _commPage.Visible = false; }
            _myPage.Visible = true; _myPage.BringToFront();
            _btnMy.ForeColor = Look.Cyan; _btnMy.BackColor = Color.FromArgb(20, 32, 62);
            // Wie viel dein Spirit schon von dir kennt (das Selbsttraining)
            try {
                // Reads the "prozent" entry of the progress calculation. If that value is
                // fractional, `Convert.ToInt32` rounds to the nearest integer with ties to even,
                // so 42.5 shows as 42. Any failure leaves the previous text unchanged.
                Dictionary<string, object> fs = SpiritFortschritt.Berechne(_vaultDir);
                int pr = Convert.ToInt32(fs["prozent"]);
                _myProzent.Text = Lang.T("Your digital copy knows you " + pr + " %.", "Deine digitale Kopie kennt dich zu " + pr + " %.");
            } catch { }
        }

        // "Mein Spirit" – die digitale Kopie des Nutzers als Mittelpunkt: sprechen, üben, sehen,
        // wo alles liegt. Das Gedächtnis lebt bei dir im Tresor.
        private void BuildMySpiritPage(Panel pg) {
            // A top-down, non-wrapping, scrolling flow fills the page. Each card below is appended
            // to it in order, so the order of the `karte` calls is the on-screen order.
            FlowLayoutPanel fl = new FlowLayoutPanel();
            fl.Dock = DockStyle.Fill; fl.FlowDirection = FlowDirection.TopDown; fl.WrapContents = false;
            fl.AutoScroll = true; fl.BackColor = Look.Bg; fl.Padding = new Padding(4, 8, 4, 8);
            pg.Controls.Add(fl);
            Title(pg, Lang.T("Brain & files", "Gehirn & Unterlagen"));
            // Builds a 128-pixel card with a title and text but no button, and returns the panel
            // so `mehr` can add buttons to it.
            Func<string, string, Panel> karte = delegate(string kopf, string text) {
                Panel k = new Panel(); k.Width = 660; k.Height = 128; k.BackColor = Look.Panel; k.Margin = new Padding(0, 0, 0, 12);
                k.Controls.Add(Look.L(kopf, 16, 12, 620, 26, 12f, true, Color.White));
                k.Controls.Add(Look.L(text, 16, 42, 620, 44, 9.5f, false, Look.Muted));
                fl.Controls.Add(k); return k;
            };
            // Adds a 200-wide button at y 88 in column `x`. The columns 16, 226 and 436 leave 10
            // pixels between buttons and fit three per 660-wide card.
            Action<Panel, string, int, EventHandler> mehr = delegate(Panel k, string t, int x, EventHandler e) {
                Button b = Look.B(t, x, 88, 200, Color.FromArgb(2, 132, 199)); b.Click += e; k.Controls.Add(b);
            };
            // Dein Spirit – digitale Kopie
            Panel ds = karte(Lang.T("☺  Talk to your Spirit", "☺  Mit deinem Spirit sprechen"),
                Lang.T("Your digital copy answers like you would - from your own notes, chats and mails.", "Deine digitale Kopie antwortet so, wie du antworten würdest – aus deinen eigenen Notizen, Chats und Mails."));
            // Stored in a field so `ShowMySpirit` can write the percentage into it each time the
            // page is shown; it starts empty.
            _myProzent = Look.L("", 16, 64, 400, 20, 9.5f, true, Color.FromArgb(196, 181, 253)); ds.Controls.Add(_myProzent);
            mehr(ds, Lang.T("Open chat", "Chat öffnen"), 16, delegate(Object s, EventArgs e) { ShowPage(PG_CHAT); StartZwillingChat(); _chatInput.Focus(); });
            // Wissenskarte + Obsidian
            Panel wis = karte(Lang.T("✱  Your brain", "✱  Dein Gehirn"),
                Lang.T("Everything Spirit knows, linked automatically: people, topics, tags. Your diary is never read.", "Alles, was Spirit weiß – automatisch verknüpft: Personen, Themen, Tags. Dein Tagebuch wird nie gelesen."));
            // Creates a new, non-modal graph window on every click, so several can be open at
            // once.
            mehr(wis, Lang.T("✱  Knowledge map", "✱  Wissenskarte"), 16, delegate(Object s, EventArgs e) { new GraphForm(_vaultDir, _cfg).Show(); });
            mehr(wis, Lang.T("Open in Obsidian", "In Obsidian öffnen"), 226, delegate(Object s, EventArgs e) { ObsidianOeffnen(); });
            // Deine Dateien
            Panel da = karte(Lang.T("▤  Your documents", "▤  Deine Unterlagen"),
                Lang.T("Your data vault: notes, documents, memory and imports - everything stays on this PC.", "Dein Datentresor: Notizen, Dokumente, Gedächtnis und Importe – alles bleibt auf diesem PC."));
            mehr(da, Lang.T("Memory & files", "Gedächtnis & Dateien"), 16, delegate(Object s, EventArgs e) { ShowPage(PG_VAULT); });
            mehr(da, Lang.T("Imports", "Importe"), 226, delegate(Object s, EventArgs e) { ShowPage(PG_IMPORTS); });
            // The vault path is wrapped in quotes so a folder name with spaces reaches Explorer as
            // one argument.
            mehr(da, Lang.T("Open folder", "Ordner öffnen"), 436, delegate(Object s, EventArgs e) { try { Process.Start("explorer.exe", "\"" + _vaultDir + "\""); } catch { } });
            // Sicherung
            Panel sg = karte(Lang.T("⟲  Backups", "⟲  Sicherungen"),
                Lang.T("Spirit backs up your data every day - restore any of the last 14 days with one click.", "Spirit sichert deine Daten jeden Tag – jeden der letzten 14 Tage holst du mit einem Klick zurück."));
            mehr(sg, Lang.T("Show backups", "Sicherungen ansehen"), 16, delegate(Object s, EventArgs e) { SicherungenFenster(); });
            // Weiteres
            Panel wt = karte(Lang.T("⇄  Connections & settings", "⇄  Verbindungen & Einstellungen"),
                Lang.T("Phone, AI brain, voice, mail and more.", "Handy, KI-Gehirn, Stimme, Mail und mehr."));
            mehr(wt, Lang.T("Connections", "Verbindungen"), 16, delegate(Object s, EventArgs e) { ShowPage(PG_CONN); });
            mehr(wt, Lang.T("Settings", "Einstellungen"), 226, delegate(Object s, EventArgs e) { ShowPage(PG_SET); });
            mehr(wt, Lang.T("Help", "Hilfe"), 436, delegate(Object s, EventArgs e) { ShowPage(PG_HELP); });
        }

        /// <summary>
        /// Queues a background rewrite of the brain pages and does not wait for it, so Obsidian can
        /// open while the files are still being written. It then looks for Obsidian in two folders
        /// under LocalApplicationData.
        /// </summary>
        private void ObsidianOeffnen() {
            try { ThreadPoolWork(delegate(object o) { try { SpiritGehirn.Schreiben(_vaultDir, _cfg); } catch { } }); } catch { }
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            bool da = File.Exists(Path.Combine(lad, "Programs\\Obsidian\\Obsidian.exe")) || File.Exists(Path.Combine(lad, "Obsidian\\Obsidian.exe"));
            // Copied in both branches so the user can paste the path into Obsidian's "open folder
            // as vault" dialog.
            try { Clipboard.SetText(_vaultDir); } catch { }
            if (da) {
                try { Process.Start("obsidian://open?path=" + Uri.EscapeDataString(_vaultDir)); } catch { }
                MessageBox.Show(this, Lang.T("Obsidian is opening. If it asks: “Open folder as vault” and choose\r\n\r\n",
                    "Obsidian öffnet sich. Falls es fragt: „Ordner als Vault öffnen“ und diesen Ordner wählen (Pfad ist kopiert):\r\n\r\n") + _vaultDir +
                    Lang.T("\r\n\r\nThen open the graph view - the brain pages are in 00_Spirit_Gehirn.", "\r\n\r\nDann die Graph-Ansicht öffnen – die Gehirn-Seiten liegen in 00_Spirit_Gehirn."), "AI Spirit");
            } else if (MessageBox.Show(this, Lang.T("Obsidian (free) shows your Spirit's brain as a clickable graph. Download it now? Afterwards: “Open folder as vault” → ", "Obsidian (kostenlos) zeigt das Gehirn deines Spirits als anklickbaren Graphen. Jetzt herunterladen? Danach: „Ordner als Vault öffnen“ → ") + _vaultDir, "AI Spirit", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                // Opens the download page only after the user answered Yes; No, or closing the
                // box, does nothing.
                try { Process.Start("https://obsidian.md/download"); } catch { }
            }
        }

        /// <summary>
        /// Runs `w` on a thread-pool thread, so the callback must not touch controls directly.
        /// </summary>
        private static void ThreadPoolWork(System.Threading.WaitCallback w) {
            System.Threading.ThreadPool.QueueUserWorkItem(w);
        }

        // Unwiderstehlich einfach: Backup sehen, wiederherstellen – ganz ohne Konsole.
        private void SicherungenFenster() {
            // The dialog is modal and disposed by `using` as soon as `ShowDialog` returns.
            using (Form f = new Form()) {
                f.Text = Lang.T("AI Spirit - Backups", "AI Spirit - Sicherungen");
                f.Width = 640; f.Height = 500; f.StartPosition = FormStartPosition.CenterParent; f.BackColor = Look.Bg;
                // Erklärung – NICHT „Aufräumen“, sondern Backup in einfach + Hinweis auf den Datei-Ordner
                f.Controls.Add(Look.L(Lang.T("Spirit backs up your data automatically every day – the last 14 days are kept. Nothing is ever deleted.",
                    "Spirit sichert deine Daten jeden Tag von selbst – die letzten 14 Tage bleiben. Gelöscht wird nie etwas."), 14, 10, 600, 40, 9.5f, false, Look.Muted));
                ListBox lb = new ListBox(); lb.SetBounds(14, 54, 596, 300);
                lb.BackColor = Look.Panel; lb.ForeColor = Color.White; lb.Font = new Font("Segoe UI", 10.5f); f.Controls.Add(lb);
                // Kept parallel to the ListBox: row i shows `eintr[i]`. The placeholder row is
                // added only when `eintr` is empty, so its index 0 fails the bounds check in
                // Restore.
                List<Dictionary<string, object>> eintr = new List<Dictionary<string, object>>();
                Action laden = delegate() { lb.Items.Clear(); eintr.Clear();
                    // Entries that are not dictionaries are skipped before being added to either
                    // list, which keeps rows and entries aligned.
                    foreach (object o in SpiritBackup.Liste()) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) { continue; }
                        eintr.Add(d);
                        // If the time does not parse, `dt` stays `DateTime.MinValue` and the row
                        // shows 01.01.0001 00:00.
                        DateTime dt; DateTime.TryParse(Convert.ToString(d["zeit"]), out dt);
                        string a = Convert.ToString(d["art"]);
                        // "auto" reads as automatic and "hand" as made by the user; every other
                        // kind, including a missing one, is labelled as a backup taken before
                        // restoring.
                        lb.Items.Add(dt.ToString("dd.MM.yyyy HH:mm") + "   –   " + (a == "auto" ? Lang.T("automatic", "automatisch") : (a == "hand" ? Lang.T("by you", "von dir") : Lang.T("before restoring", "vor Wiederherstellen"))) + "   –   " + d["mb"] + " MB");
                    }
                    if (eintr.Count == 0) { lb.Items.Add(Lang.T("No backup yet – click 'Create backup now'.", "Noch kein Backup – klick auf „Backup jetzt erstellen“.")); } };
                laden();
                // Jetzt sichern (ein Klick) – Spirit sichert sowieso jeden Tag von selbst
                Button nb = Look.B(Lang.T("+  Create backup now", "+  Backup jetzt erstellen"), 14, 366, 220, Color.FromArgb(5, 150, 105)); f.Controls.Add(nb);
                // `DoEvents` lets the disabled button and its new text paint before `Erstellen`
                // blocks the UI thread. A null result means failure and shows `fehler`; the list
                // is reloaded either way.
                nb.Click += delegate(Object s, EventArgs e) { nb.Enabled = false; nb.Text = Lang.T("Backing up …", "Sichere …"); Application.DoEvents(); string fehler;
                    string z = SpiritBackup.Erstellen(_vaultDir, "hand", out fehler);
                    nb.Enabled = true; nb.Text = Lang.T("+  Create backup now", "+  Backup jetzt erstellen");
                    if (z == null) { MessageBox.Show(f, Lang.T("Backup failed: ", "Backup fehlgeschlagen: ") + fehler, "AI Spirit"); } laden(); };
                Button btn = Look.B(Lang.T("↩  Restore", "↩  Wiederherstellen"), 244, 366, 200, Color.FromArgb(2, 132, 199));
                f.Controls.Add(btn);
                btn.Click += delegate(Object s, EventArgs e) {
                    // Covers both "nothing selected" (-1) and the placeholder row, whose index is
                    // not below `eintr.Count`.
                    int nr = lb.SelectedIndex;
                    if (nr < 0 || nr >= eintr.Count) { MessageBox.Show(f, Lang.T("Please select a backup first.", "Bitte zuerst ein Backup in der Liste anklicken."), "AI Spirit"); return; }
                    if (MessageBox.Show(f, Lang.T("Restore your data to this backup? Spirit first backs up the current state, so you can always go back.", "Deine Daten auf diesen Stand zurücksetzen? Spirit sichert vorher den jetzigen Stand – du kannst also immer zurück."), "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) { return; }
                    string fehler;
                    // The selected entry's "name" identifies the backup. A non-negative result is
                    // the number of restored files; a negative one is reported with `fehler`.
                    int n = SpiritBackup.Wiederherstellen(_vaultDir, Convert.ToString(eintr[nr]["name"]), out fehler);
                    // `+` binds tighter than `?:`, so `fehler` is appended only to the failure
                    // message and not to the success count.
                    MessageBox.Show(f, n >= 0 ? (n + Lang.T(" files restored.", " Dateien wiederhergestellt.")) : Lang.T("Restore failed: ", "Wiederherstellen fehlgeschlagen: ") + fehler, "AI Spirit");
                    laden();
                };
                // Separat: die Aufräum-Dateien (kleine Ursprungs-Kopien der tidy-up-Läufe) wieder holen
                Button btnAuf = Look.B(Lang.T("Tidied-up files …", "Aufgeräumte Dateien …"), 454, 366, 156, Color.FromArgb(51, 65, 85));
                // The tidy-up copies have their own dialog, separate from the daily backups listed
                // here.
                f.Controls.Add(btnAuf); btnAuf.Click += delegate(Object s, EventArgs e) { AufraeumFenster(); };
                f.ShowDialog(this);
            }
        }

        // Nur für Fortgeschrittene: die Kopien von „Spirit räumt den PC auf“ im Aufräum-Ordner.
        private void AufraeumFenster() {
            // The same parallel-list pattern as the backup dialog, but the entries come from the
            // "sicherungen" collection of the tidy-up list and are restored file set by file set.
            using (Form f = new Form()) {
                f.Text = Lang.T("AI Spirit - Backups", "AI Spirit - Sicherungen");
                f.Width = 620; f.Height = 460; f.StartPosition = FormStartPosition.CenterParent; f.BackColor = Look.Bg;
                ListBox lb = new ListBox(); lb.SetBounds(14, 14, 576, 330);
                lb.BackColor = Look.Panel; lb.ForeColor = Color.White; lb.Font = new Font("Segoe UI", 10.5f); f.Controls.Add(lb);
                List<Dictionary<string, object>> eintr = new List<Dictionary<string, object>>();
                Action laden = delegate() { lb.Items.Clear(); eintr.Clear();
                    // The "sicherungen" value is cast to a plain `IEnumerable`, and entries that
                    // are not dictionaries are skipped as in the backup list.
                    foreach (object o in (System.Collections.IEnumerable)SpiritAufraeumen.SicherungsListe(_vaultDir)["sicherungen"]) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) { continue; }
                        eintr.Add(d);
                        DateTime dt; DateTime.TryParse(Convert.ToString(d["zeit"]), out dt);
                        // Each entry needs a boolean "zurueck"; the `(bool)` cast throws for
                        // anything else. Entries already put back get a suffix.
                        lb.Items.Add(dt.ToString("dd.MM.yyyy HH:mm") + "   –   " + d["dateien"] + Lang.T(" files", " Dateien") + ((bool)d["zurueck"] ? Lang.T("   (put back)", "   (zurückgeholt)") : ""));
                    }
                    if (eintr.Count == 0) { lb.Items.Add(Lang.T("No backups yet - say “tidy up my PC” in the chat.", "Noch keine Sicherungen – sag im Chat „Räum meinen PC auf“.")); } };
                laden();
                Button btn = Look.B(Lang.T("↩  Put back", "↩  Zurückholen"), 14, 356, 200, Color.FromArgb(2, 132, 199));
                f.Controls.Add(btn);
                btn.Click += delegate(Object s, EventArgs e) {
                    int nr = lb.SelectedIndex;
                    // Selecting nothing, the placeholder row, or a set that was already put back
                    // returns silently without asking.
                    if (nr < 0 || nr >= eintr.Count || (bool)eintr[nr]["zurueck"]) { return; }
                    if (MessageBox.Show(f, Lang.T("Put these files back where they were?", "Diese Dateien wieder an ihren alten Platz?"), "AI Spirit", MessageBoxButtons.YesNo) != DialogResult.Yes) { return; }
                    int n = SpiritAufraeumen.ZurueckDatei(_vaultDir, Convert.ToString(eintr[nr]["name"]));
                    // A negative count shows only "?", since this call returns no error text.
                    MessageBox.Show(f, n >= 0 ? (n + Lang.T(" files are back.", " Dateien sind zurück.")) : "?", "AI Spirit", MessageBoxButtons.OK);
                    laden();
                };
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Maps an id to a fixed colour pair with the hash h = h·31 + char, which wraps around in
        /// `uint`. For example, "ab" gives 97·31 + 98 = 3105, then 3105 % length picks the entry. A
        /// null or empty id gives 0 and the first pair.
        /// </summary>
        private static Color[] PfFarbe(string id) {
            uint h = 0; string s = id ?? "";
            for (int i = 0; i < s.Length; i++) { var cc = s[i]; h = h * 31 + cc; }
            return PfFarben[h % PfFarben.Length];
        }
        /// <summary>
        /// Builds the display name of the user's own Spirit, or a generic label when no name is
        /// known or the name lookup throws.
        /// </summary>
        private static string IchSpirit() {
            string n = ""; try { n = MobileServer.MeinName(); } catch { }
            if (n.Length == 0) { return Lang.T("Your Spirit", "Dein Spirit"); }
            // German genitive: a name ending in s, x, z or ß takes only an apostrophe ("Hans'
            // Spirit"), and other names take "s" ("Annas Spirit"). The match is case-sensitive, so
            // only lowercase endings count. English always uses "'s".
            return Lang.De ? (n + (Regex.IsMatch(n, @"[sxzß]$") ? "'" : "s") + " Spirit") : (n + "'s Spirit");
        }

        // Die Kopfleiste oben: dein Spirit / Spirit, Live und das Menü sind IMMER da – die Leiste
        // links kann dann still aufgeräumt werden (ohne Menü, ausklappbar).
        private void KopfBauen() {
            // Without a parent for the chat area nothing is built and `_kopf` stays null, which
            // makes `KopfFarbe` return early.
            Control inhalt = _chatFlow.Parent; if (inhalt == null) { return; }
            _kopf = new Panel(); _kopf.Dock = DockStyle.Top; _kopf.Height = 48; _kopf.BackColor = Color.FromArgb(12, 20, 40);
            _kopfMenu = Look.B("☰", 6, 7, 44, Color.FromArgb(30, 41, 59)); _kopfMenu.Height = 34;
            _kopfMenu.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            // Toggles the side menu: it opens when hidden and closes when visible.
            _kopfMenu.Click += delegate(Object s, EventArgs e) { MenuZeigen(!_side.Visible); };
            // Created at x 0; the Resize handler below moves it to the right edge.
            _kopfProfil = Look.B("✨ Spirit ▾", 0, 7, 230, Color.FromArgb(2, 132, 199)); _kopfProfil.Height = 34;
            _kopfProfil.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _kopfProfil.Click += delegate(Object s, EventArgs e) { ProfilMenue(); };
            Button live = Look.B(Lang.T("◉  Live", "◉  Live"), 0, 7, 100, Color.FromArgb(30, 41, 59)); live.Height = 34;
            live.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Stops if the Live window cannot be opened. Otherwise it switches a friend profile
            // back to the digital copy, shows the chat, turns on spoken answers and starts the
            // microphone unless it is already recording.
            live.Click += delegate(Object s, EventArgs e) {
                // Live hat IMMER Sprache + Stimme + Text – in einem Fenster (öffnet direkt das mitgelieferte Spirit-Live)
                if (SpiritAppFenster.Oeffnen(_cfg, true) == null) { return; }
                if (_profFreund != null) { ProfilSpirit(); }       // die digitale Kopie REDET diesmal
                ShowPage(PG_CHAT);
                if (_chkSpeak != null) { _chkSpeak.Checked = true; }
                if (!Voice.Recording) { ToggleMic(); }
            };
            _kopf.Controls.Add(_kopfMenu); _kopf.Controls.Add(_kopfProfil); _kopf.Controls.Add(live);
            // Right-aligns both buttons with 8-pixel gaps. For a width of 800, the profile button
            // goes to 800 − 230 − 8 = 562 and Live to 562 − 100 − 8 = 454.
            _kopf.Resize += delegate(Object s, EventArgs e) { _kopfProfil.Left = _kopf.ClientSize.Width - _kopfProfil.Width - 8; live.Left = _kopfProfil.Left - live.Width - 8; };
            // WinForms docks controls from the back of the z-order first, so sending the header to
            // the back puts it at the very top above the other docked content.
            inhalt.Controls.Add(_kopf); _kopf.SendToBack();
            // The menu starts hidden; the header's menu button is the way to open it.
            MenuZeigen(false);
            // Das Menü schließt sich, sobald etwas ausgewählt wird …
            foreach (Control c in _navArea.Controls) { Button b = c as Button; if (b != null && b != _btnCollapse && b != _btnMore) { b.Click += delegate(Object s, EventArgs e) { MenuZeigen(false); }; } }
            _chatList.MouseUp += delegate(Object s, MouseEventArgs e) { MenuZeigen(false); };
            // … und wenn man das Fenster/die Leiste verlässt (eine kleine Schonfrist, falls man nur etwas dreht)
            _menuZu = new System.Windows.Forms.Timer(); _menuZu.Interval = 700;
            _menuZu.Tick += delegate(Object s, EventArgs e) {
                if (!_side.Visible) { return; }
                // Enlarges the menu area by 12 pixels on each side so a cursor just past its edge
                // still counts as inside.
                Rectangle r = _side.RectangleToScreen(_side.ClientRectangle); r.Inflate(12, 12);
                // While the cursor is over the menu or the menu button, the "left at" mark is
                // reset. A new absence therefore always starts a fresh 4-second count.
                if (r.Contains(Cursor.Position) || _kopfMenu.RectangleToScreen(_kopfMenu.ClientRectangle).Contains(Cursor.Position)) { _menuMausWeg = DateTime.MinValue; return; }
                // The first tick outside only records the time, so the menu never closes on that
                // tick.
                if (_menuMausWeg == DateTime.MinValue) { _menuMausWeg = DateTime.Now; return; }
                // With 700 ms ticks, the first tick past 4 seconds comes 4.2 seconds after the
                // recorded tick and closes the menu.
                if ((DateTime.Now - _menuMausWeg).TotalSeconds > 4) { MenuZeigen(false); }
            };
            _menuZu.Start();
            KopfFarbe();
        }
        /// <summary>
        /// Does nothing without a side panel. Each call resets the auto-close mark, and opening
        /// forces the expanded layout and puts the menu in front of the content.
        /// </summary>
        private void MenuZeigen(bool an) {
            if (_side == null) { return; }
            _side.Visible = an; _menuMausWeg = DateTime.MinValue;
            if (an) { _sideCollapsed = false; LayoutSide(); _side.BringToFront(); }
        }
        /// <summary>
        /// Picks the header look in priority order: an active friend profile uses its hashed colour
        /// pair, then a twin chat uses the purple look, and otherwise the default Spirit look
        /// applies.
        /// </summary>
        private void KopfFarbe() {
            if (_kopf == null) { return; }
            if (_profFreund != null) {
                // Index 0 colours the profile button and index 1 the header background, so each
                // friend keeps the same colours every time.
                Color[] f = PfFarbe(_profFreund);
                _kopfProfil.Text = "●  " + _profFreundName + " ▾"; _kopfProfil.BackColor = f[0]; _kopf.BackColor = f[1];
            } else if (_curChat != null && _curChat.Zwilling) {
                _kopfProfil.Text = "👤  " + IchSpirit() + " ▾"; _kopfProfil.BackColor = Color.FromArgb(124, 58, 237); _kopf.BackColor = Color.FromArgb(46, 16, 101);
            } else { _kopfProfil.Text = "✨  Spirit ▾"; _kopfProfil.BackColor = Color.FromArgb(2, 132, 199); _kopf.BackColor = Color.FromArgb(12, 20, 40); }
        }
    }
}
