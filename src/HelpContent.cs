/*
 * Holds the built-in help text as question-and-answer entries in English and German, and returns
 * the text for the current language. Each entry in Items is a five-string array in the order
 * topic, English question, German question, English answer, German answer. Q and A take one such
 * entry and read Lang.De on every call. A change of that flag therefore shows up on the next call
 * without rebuilding anything. The topic in slot 0 is either a plain literal or the result of a
 * Lang.T call, and that result is computed once when the class is initialized.
 */
using System;

namespace ZenvaTra {
    /// <summary>
    /// A static class with no instance state: all the data sits in the single static Items field,
    /// and Q and A are pure lookups that take an entry as an argument instead of reading Items
    /// themselves.
    /// </summary>
    public static class HelpContent {
        // waehlt die richtige Sprache aus einem 5-teiligen Eintrag {Thema,FrageEn,FrageDe,AntwortEn,AntwortDe}
        public static string Q(string[] it) { return Lang.De ? it[2] : it[1]; }
        /// <summary>
        /// Uses the same selection as Q, but with the answer slots: index 4 when Lang.De is true,
        /// otherwise index 3. For example, passing the Telegram setup entry returns the German
        /// four-step text if Lang.De is true and the English one if it is false. Neither Q nor A
        /// checks its argument. An array with fewer than five elements throws
        /// IndexOutOfRangeException here, because slot 4 or 3 is read. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public static string A(string[] it) { return Lang.De ? it[4] : it[3]; }

        /// <summary>
        /// Each inner array must keep exactly the slot order topic, EN question, DE question, EN
        /// answer, DE answer, because Q and A use fixed indices 1 to 4. A new entry with swapped or
        /// missing slots shows the wrong language or throws. The initializer runs once, before the
        /// field is first used. Any Lang.T value in slot 0 is captured at that point and is not
        /// recomputed later. readonly only stops the field from being reassigned; the inner arrays
        /// and their slots can still be replaced. Entries with the same topic are not always
        /// adjacent ("Cloud &amp; phone" appears twice), so grouping needs a value comparison.
        /// Multi-step answers separate their lines with "\r\n" inside one string.
        /// </summary>
        public static readonly string[][] Items = new string[][] {
            new string[] { "Start", "What is AI Spirit?", "Was ist AI Spirit?",
                "AI Spirit is your personal AI assistant that lives on YOUR PC. Your notes, chats and files stay in your local data vault on this PC - nothing is uploaded to us. You choose which AI 'brain' Spirit uses (a local AI on your PC or your own online access), and Spirit works on your PC for you: find things in your notes, write drafts, open websites, start programs you approved, read answers aloud. Before money, deleting, logins or publishing, Spirit always asks first.",
                "AI Spirit ist dein persönlicher KI-Assistent, der auf DEINEM PC wohnt. Deine Notizen, Chats und Dateien bleiben in deinem lokalen Datentresor auf diesem PC - nichts wird zu uns hochgeladen. Du wählst, welches KI-'Gehirn' Spirit benutzt (eine lokale KI auf deinem PC oder deinen eigenen Online-Zugang), und Spirit arbeitet für dich am PC: in deinen Notizen suchen, Entwürfe schreiben, Webseiten öffnen, freigegebene Programme starten, Antworten vorlesen. Vor Geld, Löschen, Anmelden oder Veröffentlichen fragt Spirit immer erst." },
            new string[] { "Start", "First steps - what do I do now?", "Erste Schritte - was mache ich jetzt?",
                "1. Enter your licence key (only once).\r\n2. The setup assistant opens: choose a brain - a local AI on your PC (free and private) or your own online key (e.g. a free Groq key: click 'Get key', sign in, copy, paste, 'Test').\r\n3. Pair your phone: Connections > 'Pair phone' and scan the QR code with the AI Spirit app.\r\n4. Go to 'Chat' and write 'Hello'. Done!",
                "1. Lizenzschlüssel eingeben (nur einmal).\r\n2. Der Einrichtungs-Assistent öffnet sich: wähle ein Gehirn - eine lokale KI auf deinem PC (kostenlos und privat) oder deinen eigenen Online-Schlüssel (z. B. kostenloser Groq-Schlüssel: 'Schlüssel holen', anmelden, kopieren, einfügen, 'Testen').\r\n3. Handy koppeln: Verbindungen > 'Handy koppeln' und den QR-Code mit der AI-Spirit-App scannen.\r\n4. Auf 'Chat' gehen und 'Hallo' schreiben. Fertig!" },
            new string[] { "Start", "Does it cost anything?", "Kostet das etwas?",
                "The engine runs on your PC. The AI brain is your choice: Groq and Google Gemini have free keys, a local AI (LM Studio/Ollama) is free but needs a good graphics card, Claude/ChatGPT/OpenRouter are paid by usage on your own account. The 'Free' checkbox in the chat answers from your vault without any AI - that always costs nothing.",
                "Die Engine läuft auf deinem PC. Das KI-Gehirn wählst du: Groq und Google Gemini haben kostenlose Schlüssel, eine lokale KI (LM Studio/Ollama) ist kostenlos, braucht aber eine gute Grafikkarte, Claude/ChatGPT/OpenRouter zahlst du nach Verbrauch über dein eigenes Konto. Das Häkchen 'Kostenlos' im Chat antwortet ohne KI direkt aus deinen Notizen - das kostet immer nichts." },
            new string[] { Lang.T("Brain", "Gehirn"), "Which brain should I choose?", "Welches Gehirn soll ich nehmen?",
                "- Claude subscription? Install Claude Desktop and click 'Connect' (Connections > AI apps). Then use Spirit inside Claude: '+' > 'Start Spirit mode'.\r\n- Free and fast: Groq.\r\n- Google account: Gemini (free key).\r\n- Many AIs with one account: OpenRouter (one click sign-in).\r\n- Fully offline: Local AI with LM Studio or Ollama.\r\nYou can switch at any time: Connections > Active brain > 'Switch'.",
                "- Claude-Abo? Claude Desktop installieren und 'Verbinden' klicken (Verbindungen > KI-Apps). Dann Spirit direkt in Claude nutzen: '+' > 'Spirit-Modus starten'.\r\n- Kostenlos und schnell: Groq.\r\n- Google-Konto: Gemini (kostenloser Schlüssel).\r\n- Viele KIs mit einem Konto: OpenRouter (Anmeldung mit einem Klick).\r\n- Ganz offline: Lokale KI mit LM Studio oder Ollama.\r\nWechseln geht jederzeit: Verbindungen > Aktives Gehirn > 'Ändern'." },
            new string[] { Lang.T("Brain", "Gehirn"), "How do I use a local AI (LM Studio / Ollama)?", "Wie nutze ich eine lokale KI (LM Studio / Ollama)?",
                "1. Install LM Studio (lmstudio.ai) and download a small model (3-8B for normal PCs).\r\n2. In LM Studio open 'Developer' and start the server.\r\n3. In Spirit: Connections > Local AI > choose the model in the drop-down > 'Use as brain'.\r\nTip: small models chat well but rarely use tools - for PC actions a cloud brain works better.",
                "1. LM Studio installieren (lmstudio.ai) und ein kleines Modell laden (3-8B für normale PCs).\r\n2. In LM Studio 'Developer' öffnen und den Server starten.\r\n3. In Spirit: Verbindungen > Lokale KI > Modell im Ausklappmenü wählen > 'Als Gehirn nutzen'.\r\nTipp: Kleine Modelle chatten gut, benutzen aber selten Werkzeuge - für Aktionen am PC ist ein Cloud-Gehirn besser." },
            new string[] { Lang.T("Brain", "Gehirn"), "Claude Desktop does not show Spirit", "Claude Desktop zeigt Spirit nicht an",
                "1. Connections > Claude Desktop > 'Connect' (or 'Reconnect').\r\n2. Quit Claude Desktop COMPLETELY - also the icon at the bottom right of the taskbar (right-click > Quit).\r\n3. Start Claude again. Click '+' in the chat box > 'Start Spirit mode'.",
                "1. Verbindungen > Claude Desktop > 'Verbinden' (oder 'Neu verbinden').\r\n2. Claude Desktop KOMPLETT beenden - auch das Symbol unten rechts in der Taskleiste (Rechtsklick > Beenden).\r\n3. Claude neu starten. Im Eingabefeld auf '+' > 'Spirit-Modus starten'." },
            new string[] { "Telegram", "How do I connect Telegram?", "Wie verbinde ich Telegram?",
                "1. In Telegram open @BotFather, send /newbot and choose a name.\r\n2. BotFather sends you a token (looks like 123456:ABC...).\r\n3. In Spirit: Connections > Telegram > 'Setup', paste the token, click 'Test'.\r\n4. Open your new bot in Telegram and press 'Start'. Now you can write or send voice messages to Spirit from anywhere.",
                "1. In Telegram @BotFather öffnen, /newbot senden und einen Namen wählen.\r\n2. BotFather schickt dir einen Token (sieht aus wie 123456:ABC...).\r\n3. In Spirit: Verbindungen > Telegram > 'Einrichten', Token einfügen, 'Testen' klicken.\r\n4. Deinen neuen Bot in Telegram öffnen und 'Start' drücken. Jetzt kannst du Spirit von überall schreiben oder Sprachnachrichten schicken." },
            new string[] { "Telegram", "The bot does not answer", "Der Bot antwortet nicht",
                "- Is Spirit running? (Icon at the bottom right of the taskbar.)\r\n- Top bar: is 'Telegram' green? If not: Connections > Telegram > 'Setup'.\r\n- The same bot token must not be used by another program at the same time.\r\n- Check that the PC is on and online.",
                "- Läuft Spirit? (Symbol unten rechts in der Taskleiste.)\r\n- Obere Leiste: Ist 'Telegram' grün? Wenn nicht: Verbindungen > Telegram > 'Einrichten'.\r\n- Derselbe Bot-Token darf nicht gleichzeitig in einem anderen Programm laufen.\r\n- Ist der PC an und online?" },
            new string[] { Lang.T("Cloud & phone", "Cloud & Handy"), "What is the cloud bridge?", "Was ist die Cloud-Brücke?",
                "A folder in your Google Drive (or OneDrive/Dropbox) that syncs with your PC. AIs with access to your Drive (e.g. Gemini) or you from your phone can put tasks there - Spirit does them on the PC and puts the result next to it (Tasks page).\r\nSet up: install 'Google Drive for desktop', sign in, then Connections > Cloud bridge > choose Google Drive > 'Set up'.",
                "Ein Ordner in deinem Google Drive (oder OneDrive/Dropbox), der mit deinem PC abgeglichen wird. KIs mit Zugriff auf dein Drive (z. B. Gemini) oder du vom Handy aus legen dort Aufträge ab - Spirit erledigt sie am PC und legt das Ergebnis daneben (Seite Aufgaben).\r\nEinrichten: 'Google Drive für Desktop' installieren, anmelden, dann Verbindungen > Cloud-Brücke > Google Drive wählen > 'Einrichten'." },
            new string[] { Lang.T("Cloud & phone", "Cloud & Handy"), "Can I use Spirit on my phone?", "Kann ich Spirit auf dem Handy nutzen?",
                "Yes, with the AI Spirit app for Android: Connections > 'Pair phone' and scan the QR code with the app - once. The app then reaches Spirit on your PC securely over the internet, at home and on the go, with no setup. Your PC must be switched on. Your data stays on your PC - the phone is the remote control.",
                "Ja, mit der AI-Spirit-App für Android: Verbindungen > 'Handy koppeln' und den QR-Code mit der App scannen - einmalig. Danach erreicht die App Spirit auf deinem PC sicher über das Internet, zu Hause und unterwegs, ohne Einrichtung. Dein PC muss eingeschaltet sein. Deine Daten bleiben auf deinem PC - das Handy ist die Fernbedienung." },
            new string[] { "Vault", "What is the vault and where is it?", "Was ist der Vault und wo liegt er?",
                "Your private data vault on this PC (a folder in your user folder). Chats, imports and drafts are saved there. The memory page > 'Open vault' shows it. Back up this folder like any important folder.",
                "Dein privater Datentresor auf diesem PC (ein Ordner in deinem Benutzerordner). Chats, Importe und Entwürfe werden dort gespeichert. Die Gedächtnis-Seite > 'Vault öffnen' zeigt ihn. Sichere diesen Ordner wie jeden wichtigen Ordner." },
            new string[] { "Vault", "How do I let Spirit read my own folders?", "Wie darf Spirit meine eigenen Ordner lesen?",
                "Connections > Your folders > '+ Share folder'. Spirit can then search and read it. 'Remove' takes the permission back - the folder itself stays untouched. Files with passwords or keys are always protected.",
                "Verbindungen > Deine Ordner > '+ Ordner teilen'. Spirit darf ihn dann durchsuchen und lesen. 'Entfernen' nimmt die Erlaubnis zurück - der Ordner selbst bleibt unverändert. Dateien mit Passwörtern oder Schlüsseln sind immer geschützt." },
            new string[] { "Vault", "Ask without costs", "Fragen ohne Kosten",
                "Tick 'Free: answer from my vault only' below the chat box - Spirit then searches your vault directly and shows the matching notes, without any AI. The Vault page does the same with a preview.",
                "Setz das Häkchen 'Kostenlos: nur aus meinem Vault antworten' unter dem Chatfeld - Spirit durchsucht dann direkt deinen Datentresor und zeigt passende Notizen, ganz ohne KI. Die Gedächtnis-Seite macht dasselbe mit Vorschau." },
            new string[] { Lang.T("Imports", "Importe"), "How do I import my Google data (Takeout)?", "Wie importiere ich meine Google-Daten (Takeout)?",
                "1. Imports > 'Open website' (takeout.google.com).\r\n2. Choose what you want (e.g. Keep, Calendar, Contacts, YouTube) and request the export as ZIP.\r\n3. Google e-mails you a download link - download the ZIP files.\r\n4. Imports > Google Takeout > 'Choose ZIP files'. Keep notes become readable notes in your vault.",
                "1. Importe > 'Webseite öffnen' (takeout.google.com).\r\n2. Wähle aus, was du willst (z. B. Keep, Kalender, Kontakte, YouTube), und fordere den Export als ZIP an.\r\n3. Google schickt dir einen Download-Link per E-Mail - lade die ZIP-Dateien herunter.\r\n4. Importe > Google Takeout > 'ZIP-Dateien wählen'. Keep-Notizen werden zu lesbaren Notizen in deinem Vault." },
            new string[] { Lang.T("Imports", "Importe"), "How do I import WhatsApp chats?", "Wie importiere ich WhatsApp-Chats?",
                "On the phone: open the chat > ⋮ > More > Export chat > 'Without media'. Save or send the .txt to your PC. Then Imports > 'Import files'.",
                "Auf dem Handy: Chat öffnen > ⋮ > Mehr > Chat exportieren > 'Ohne Medien'. Die .txt-Datei auf den PC bringen. Dann Importe > 'Dateien importieren'." },
            new string[] { Lang.T("Create", "Erstellen"), "How do I create pictures and videos?", "Wie erstelle ich Bilder und Videos?",
                "Create page: choose a generator, describe what you want, click 'Create'. The result appears in 'My creations' (saved in your vault, folder 07_Creations). Double-click opens it, right-click > 'Use prompt again'.\r\n- Free without key: Pollinations (images).\r\n- Google key: Gemini images, Veo videos (paid). OpenAI key: images and Sora videos (paid). Add keys with the 'Keys' button.\r\n- Or just tell Spirit in the chat: 'make me a picture of a sunset over the sea'.",
                "Seite Erstellen: Generator wählen, beschreiben, was du willst, auf 'Erstellen' klicken. Das Ergebnis erscheint unter 'Meine Werke' (gespeichert in deinem Vault, Ordner 07_Creations). Doppelklick öffnet es, Rechtsklick > 'Prompt wiederverwenden'.\r\n- Kostenlos ohne Schlüssel: Pollinations (Bilder).\r\n- Google-Schlüssel: Gemini-Bilder, Veo-Videos (kostenpflichtig). OpenAI-Schlüssel: Bilder und Sora-Videos (kostenpflichtig). Schlüssel über den Knopf 'Schlüssel' eintragen.\r\n- Oder sag es Spirit einfach im Chat: 'mach mir ein Bild von einem Sonnenuntergang am Meer'." },
            new string[] { "Studio", "What is the Studio?", "Was ist das Studio?",
                "Your production line: pipelines are scripts or programs (e.g. for videos, images, music, diary). Start them with one click - or just tell Spirit in the chat/Telegram (e.g. 'make a new trailer'); Spirit knows how they work and starts them. Output is shown live.",
                "Deine Produktionsstraße: Pipelines sind Skripte oder Programme (z. B. für Videos, Bilder, Musik, Tagebuch). Starte sie mit einem Klick - oder sag es Spirit im Chat/Telegram (z. B. 'mach einen neuen Trailer'); Spirit kennt die Abläufe und startet sie. Die Ausgabe siehst du live." },
            new string[] { "Studio", "How do I add my own pipeline?", "Wie füge ich eine eigene Pipeline hinzu?",
                "Studio > '+ Add pipeline' > choose one or more scripts (.py, .bat, .exe) - each becomes a step. Give it a name and a short description (Spirit uses it to know when to start it). Advanced: 'Edit list (JSON)'.",
                "Studio > '+ Pipeline hinzufügen' > ein oder mehrere Skripte wählen (.py, .bat, .exe) - jedes wird ein Schritt. Gib ihr einen Namen und eine kurze Beschreibung (daran erkennt Spirit, wann er sie starten soll). Für Fortgeschrittene: 'Liste bearbeiten (JSON)'." },
            new string[] { Lang.T("Safety", "Sicherheit"), "Spirit online / offline - what does it mean?", "Spirit online / offline - was heißt das?",
                "The switch at the top right:\r\n● Spirit online - Spirit may read, write and act on your PC: search and read files, save drafts, open websites, start your programs and pipelines, operate your connected phone.\r\n○ Spirit offline - Spirit does nothing on your PC; chat answers still work.\r\nCritical actions (deleting, locking the PC, standby) always ask you first with a small Yes/No window. Payments on your phone are always confirmed by you (face scan/PIN).",
                "Der Schalter oben rechts:\r\n● Spirit online - Spirit darf an deinem PC lesen, schreiben und ausführen: Dateien suchen und lesen, Entwürfe speichern, Webseiten öffnen, deine Programme und Pipelines starten, dein verbundenes Handy bedienen.\r\n○ Spirit offline - Spirit macht nichts an deinem PC; Chat-Antworten gehen weiter.\r\nKritische Aktionen (löschen, PC sperren, Standby) fragen dich immer vorher mit einem kleinen Ja/Nein-Fenster. Zahlungen auf dem Handy bestätigst immer du selbst (Face-Scan/PIN)." },
            new string[] { Lang.T("Cloud & phone", "Cloud & Handy"), "How do I let Spirit operate my Android phone?", "Wie darf Spirit mein Android-Handy bedienen?",
                "1. Phone and PC in the same Wi-Fi.\r\n2. On the phone: Settings > About phone > tap 'Build number' 7 times (developer options on).\r\n3. Settings > System > Developer options > 'Wireless debugging' on > 'Pair device with QR code'.\r\n4. In Spirit: Connections > Phone > 'Connect with QR' and scan the code.\r\nThen you can say e.g. 'open my banking app' or 'open this website on my phone'. Spirit can type and tap - you always confirm payments yourself. iPhones do not allow this.",
                "1. Handy und PC im selben WLAN.\r\n2. Auf dem Handy: Einstellungen > Über das Telefon > 7-mal auf 'Build-Nummer' tippen (Entwickleroptionen an).\r\n3. Einstellungen > System > Entwickleroptionen > 'Kabelloses Debugging' an > 'Gerät über QR-Code koppeln'.\r\n4. In Spirit: Verbindungen > Handy > 'Mit QR verbinden' und den Code scannen.\r\nDann kannst du z. B. sagen 'öffne meine Banking-App' oder 'öffne diese Webseite auf meinem Handy'. Spirit kann tippen und Text eingeben - Zahlungen bestätigst immer du selbst. iPhones erlauben das nicht." },
            new string[] { Lang.T("Safety", "Sicherheit"), "What leaves my PC?", "Was verlässt meinen PC?",
                "Only what you ask a cloud brain (Claude, ChatGPT, Gemini, Groq, OpenRouter) - sent with your own key. Bank data and similar are masked first. With a local AI or the 'Free' mode nothing leaves your PC. Your keys stay in your settings file, which Spirit's tools cannot read.",
                "Nur, was du ein Cloud-Gehirn (Claude, ChatGPT, Gemini, Groq, OpenRouter) fragst - gesendet mit deinem eigenen Schlüssel. Bankdaten und Ähnliches werden vorher getarnt. Mit lokaler KI oder im Modus 'Kostenlos' verlässt nichts deinen PC. Deine Schlüssel liegen in deiner Einstellungsdatei, die Spirits Werkzeuge nicht lesen können." },
            new string[] { Lang.T("Problems", "Probleme"), "The window is gone - where is Spirit?", "Das Fenster ist weg - wo ist Spirit?",
                "Closing the window does not stop Spirit - it keeps running at the bottom right of the taskbar (infinity icon, maybe under '^'). Double-click or right-click > 'Open Spirit cockpit'. To quit completely: right-click > 'Exit'.",
                "Das Fenster zu schließen beendet Spirit nicht - er läuft unten rechts in der Taskleiste weiter (Unendlich-Symbol, evtl. unter '^'). Doppelklick oder Rechtsklick > 'Spirit-Cockpit öffnen'. Ganz beenden: Rechtsklick > 'Beenden'." },
            new string[] { Lang.T("Problems", "Probleme"), "Spirit answers 'No key' or an error", "Spirit antwortet 'Kein Schlüssel' oder mit einem Fehler",
                "Top bar: which brain is active? Then Connections > Active brain > 'Switch' and check the key ('Test' in the assistant). Credit used up (e.g. OpenRouter)? Switch to Groq or Gemini (free). Local AI: is the LM Studio server started?",
                "Obere Leiste: Welches Gehirn ist aktiv? Dann Verbindungen > Aktives Gehirn > 'Ändern' und den Schlüssel prüfen ('Testen' im Assistenten). Guthaben aufgebraucht (z. B. OpenRouter)? Auf Groq oder Gemini (kostenlos) wechseln. Lokale KI: Ist der LM-Studio-Server gestartet?" },
            new string[] { Lang.T("Problems", "Probleme"), "Windows warns when starting Spirit", "Windows warnt beim Start von Spirit",
                "Test versions are not yet signed with a certificate. In the blue window click 'More info' > 'Run anyway'. Only do this for the file you got from us.",
                "Testversionen sind noch nicht mit einem Zertifikat signiert. Im blauen Fenster auf 'Weitere Informationen' > 'Trotzdem ausführen' klicken. Nur bei der Datei, die du von uns bekommen hast." },
            new string[] { Lang.T("Problems", "Probleme"), "Where do I enter or check my serial key?", "Wo gebe ich meine Seriennummer ein oder prüfe sie?",
                "It is asked once at the first start. Its status is shown at the top of the Connections page ('License: ...').",
                "Sie wird beim ersten Start einmal abgefragt. Ihr Status steht oben auf der Seite Verbindungen ('Lizenz: ...')." }
        };
    }
}
