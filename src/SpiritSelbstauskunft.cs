/*
 * Answers a fixed set of questions about the assistant itself, in German and English, with a
 * canned reply string or null. Antwort first reduces the question with Normalisiere to lowercase
 * ASCII words: umlauts are spelled out, punctuation and one leading greeting are removed, and
 * known misspellings are replaced. It then returns null if PersoenlichOderBefehlSperre matches.
 * Otherwise it returns the reply of the first entry in Regeln whose whole-string pattern matches.
 * Regeln is built once by ErstelleRegeln when the type initialises and is only read afterwards.
 * SelbstTest runs Antwort over built-in positive and negative questions and reports how many
 * behaved as expected.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace ZenvaTra {
    /// <summary>
    /// Every member is static, and the only state is the regex fields and the rule list, all set up
    /// during type initialisation.
    /// </summary>
    public static class SpiritSelbstauskunft {
        /// <summary>
        /// One rule: a topic number, a language tag, a pattern tested against the normalised
        /// question, and the reply returned when that pattern matches. In ErstelleRegeln each topic
        /// number is used once with "de" and once with "en".
        /// </summary>
        private sealed class RegelEintrag {
            public int Nummer;
            public string Sprache;
            /// <summary>
            /// Matched against normalised text, so patterns are written in lowercase with umlauts
            /// spelled as ae, oe, ue and ss. No IgnoreCase option is set, so matching is
            /// case-sensitive.
            /// </summary>
            public Regex Muster;
            /// <summary>
            /// Returned verbatim by Antwort; unlike the patterns, it keeps real umlauts, quotes and
            /// punctuation.
            /// </summary>
            public string AntwortText;
            public RegelEintrag(int nummer, string sprache, string regexMuster, string antwortText) {
                Nummer = nummer;
                Sprache = sprache;
                // Each rule compiles its own regex when it is constructed, so the cost for all 60
                // rules falls on type initialisation. A malformed pattern would throw here and
                // leave the whole class unusable.
                Muster = new Regex(regexMuster, RegexOptions.Compiled);
                AntwortText = antwortText;
            }
        }

        /// <summary>
        /// Questions that must not get a canned reply. The outer ^ anchors every alternative at the
        /// start of the normalised text, and only the possessive alternative begins with .*, so
        /// only it can match anywhere. The alternatives cover four kinds of input. The user asks
        /// about themselves ('wer bin ich'). A possessive is followed directly by a person or pet
        /// word ('mein sohn', 'my boss'). The text starts with a command ('merke dir', 'loesche ',
        /// 'transfer 5'). A leading question word is followed later by a document or item keyword
        /// ('wo ist mein flugticket').
        /// </summary>
        private static readonly Regex PersoenlichOderBefehlSperre = new Regex(
            "^((wer|was|wo)\\s+bin\\s+ich\\b|wie\\s+heiss(e)?\\s+ich\\b|(who|what|where)\\s+am\\s+i\\b|what\\s+is\\s+my\\s+name\\b|" +
            ".*\\b(mein(e|en|em|er)?|dein(e)?|my|our)\\s+(sohn|tochter|kind|mann|ehemann|frau|ehefrau|bruder|schwester|vater|mutter|oma|opa|chef|arzt|zahnarzt|augenarzt|steuerberater|anwalt|vermieter|hund|katze|son|daughter|child|kid|husband|wife|brother|sister|father|mother|boss|doctor|dentist|lawyer|landlord|dog|cat)\\b|" +
            "(merke\\s+dir|bitte\\s+merke\\s+dir|vergiss\\s+|ueberweise\\s+|loesche\\s+|oeffne\\s+|starte\\s+|veroeffentliche\\s+|fasse\\s+|please\\s+remember|remember\\s+that|forget\\s+my|sign\\s+me\\s+in|delete\\s+all|transfer\\s+[0-9])|" +
            "(wo|wann|wie\\s+hoch|was\\s+kostet|was\\s+steht\\s+in|von\\s+welchem|what\\s+is\\s+the\\s+invoice|what\\s+is\\s+my\\s+parcel|when\\s+does\\s+the|do\\s+you\\s+remember\\s+when|erinnerst\\s+du\\s+dich\\s+wie|was\\s+soll\\s+ich\\s+mir\\s+merken)\\b.*\\b(flugticket|flug|mietvertrag|steuerbescheid|einkommensteuerbescheid|schluessel|schluesseldienst|reisepass|ausweis|paket|rechnung|abo|konzert|garage|hausverwaltung|schornsteinfeger|chimney|parcel|dhl|lh812|inv)\\b|" +
            "^(was\\s+soll\\s+ich\\s+mir\\s+merken|do\\s+you\\s+remember\\s+when\\s+my)\\b)",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches anything other than lowercase ASCII letters, digits and whitespace. It runs
        /// after lowercasing and transliteration, so any remaining non-ASCII letter such as 'é'
        /// turns into a space.
        /// </summary>
        private static readonly Regex NichtAlphanumRegex = new Regex("[^a-z0-9\\s]+", RegexOptions.Compiled);
        /// <summary>
        /// Collapses the runs of spaces left where punctuation was replaced, such as the two spaces
        /// in 'online  gehirn' after a '-' was removed.
        /// </summary>
        private static readonly Regex MehrfachLeerRegex = new Regex("\\s+", RegexOptions.Compiled);
        /// <summary>
        /// Matches a consonant repeated three or more times in a row, and the '$1$1' replacement
        /// keeps two of them. So 'bissst' becomes 'bisst', which KorrigiereTippfehler then maps to
        /// 'bist'. Vowels and 'y' are not in the set, so 'sooo' stays unchanged.
        /// </summary>
        private static readonly Regex DoppelBuchstabenTippfehler = new Regex("([bcdfghjklmnpqrstvwxz])\\1{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Produces the canonical form that every pattern is written against: lowercase
        /// alphanumeric words separated by single spaces. Null, empty or whitespace-only input
        /// yields an empty string, which Antwort treats as no answer. Trace: '  Hallo Spirit, Was
        /// kanst du?? ' becomes 'hallo spirit, was kanst du??' and then 'hallo spirit was kanst
        /// du'. The greeting is stripped to leave 'was kanst du', and the typo map gives 'was
        /// kannst du'.
        /// </summary>
        private static string Normalisiere(string eingabe) {
            if (string.IsNullOrEmpty(eingabe)) return string.Empty;
            // Lowercasing first lets the umlaut replacements below also catch uppercase 'Ä', 'Ö'
            // and 'Ü', and lets every later regex use lowercase only.
            string text = eingabe.Trim().ToLowerInvariant();
            // Strips trailing bracketed asides, one per pass: 'wer bist du (kurz) (bitte)' loses
            // '(bitte)' and then '(kurz)'.
            while (text.EndsWith(")", StringComparison.Ordinal)) {
                int klammer = text.LastIndexOf('(');
                // Stops when no '(' exists (-1) or it sits at index 0. Without this break, text
                // ending in ')' with no '(' would loop forever, and text that is one whole
                // bracketed group would be emptied; instead such text is left for the punctuation
                // pass.
                if (klammer <= 0) break;
                text = text.Substring(0, klammer).TrimEnd();
            }
            // These replacements must run before NichtAlphanumRegex. Otherwise 'ü' would become a
            // space, and 'e-mail' and 'can't' would split into 'e mail' and 'can t', which no rule
            // pattern expects. Several variants end up as one spelling: 'chat gpt', 'chat-gpt' and
            // 'ChatGPT' all become 'chatgpt', and 'cannot', 'can not' and 'can't' all become
            // 'cant'.
            text = text.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Replace("e-mails", "emails").Replace("e-mail", "email")
                .Replace("wi-fi", "wifi").Replace("ki-spirit", "ki spirit").Replace("ai-spirit", "ai spirit")
                .Replace("chat-gpt", "chatgpt").Replace("chat gpt", "chatgpt").Replace("open ai", "openai")
                .Replace("can't", "cant").Replace("cannot", "cant").Replace("can not", "cant")
                .Replace("don't", "dont").Replace("aren't", "arent").Replace("isn't", "isnt");
            // Punctuation is replaced by a space, not deleted, so 'wer?bist' stays two words
            // rather than merging into 'werbist'.
            text = NichtAlphanumRegex.Replace(text, " ");
            text = DoppelBuchstabenTippfehler.Replace(text, "$1$1");
            // Trimming here matters: a leading space would keep the greeting pattern below from
            // matching at ^.
            text = MehrfachLeerRegex.Replace(text, " ").Trim();
            // Removes one leading greeting or filler word, optionally followed by 'spirit',
            // together with the spaces after it. The required ' +' means a greeting with nothing
            // after it, such as 'hallo', is kept rather than emptied. 'okay wer bist du' becomes
            // 'wer bist du', but only one prefix is removed, so 'hallo ok wer bist du' keeps 'ok'.
            text = Regex.Replace(text, "^((hallo|hallo du|hi|hey|hey du|huhu|moin|servus|guten (morgen|tag|abend)|hello|hi there|good (morning|evening))( spirit)?|spirit|ok|okay|also) +", "").Trim();
            // Splitting on a single space is enough because all whitespace was collapsed and
            // trimmed above. The length check means empty text yields no words at all.
            string[] woerter = text.Length == 0 ? new string[0] : text.Split(' ');
            // Misspellings are fixed word by word only after every other step, so the lookup sees
            // final lowercase ASCII words with no punctuation attached ('kanst,' is already
            // 'kanst').
            for (int i = 0; i < woerter.Length; i++) woerter[i] = KorrigiereTippfehler(woerter[i]);
            return string.Join(" ", woerter);
        }

        /// <summary>
        /// Looks up a whole word among known misspellings and returns the replacement; any other
        /// word, including the empty string, is returned unchanged. Words arrive lowercase and
        /// transliterated, which is why keys such as 'paswoerter' are spelled without umlauts.
        /// </summary>
        private static string KorrigiereTippfehler(string w) {
            string key = w;
            switch (key) {
                case "bistt": case "bisst": return "bist";
                case "kanst": case "kanns": case "kanstdu": return "kannst";
                case "spriit": case "sprit": case "spiritt": return "spirit";
                case "offlien": case "ofline": return "offline";
                // Several spellings, including the singular 'passwort', become 'passwoerter', the
                // form the German password rule (topic 18) expects.
                case "passwort": case "paswoerter": case "passworter": return "passwoerter";
                case "paswords": case "passwrods": return "passwords";
                case "gedachnis": case "gedaechtniss": return "gedaechtnis";
                case "mikrophon": case "mikro": return "mikrofon";
                case "internt": case "intenet": return "internet";
                // Both keys become 'diary', so the real word 'dairy' in any question is read as
                // 'diary' by the diary rule.
                case "dairry": case "dairy": return "diary";
                case "tagebuh": return "tagebuch";
                case "chatgtp": case "chagpt": return "chatgpt";
                // Lets 'lama' reach the model-name rule (topic 6), whose patterns spell it
                // 'llama'.
                case "lama": return "llama";
            }
            return w;
        }

        /// <summary>
        /// Builds the rules in evaluation order; Antwort returns the first match, so where two
        /// patterns accept the same text the earlier entry wins. Each topic adds a German and an
        /// English entry with the same number, giving 60 entries, which matches the initial
        /// capacity. Topics are added in the order 7, 5, 6, 1, 3, 2, 4 and then 8 to 30.
        /// </summary>
        private static List<RegelEintrag> ErstelleRegeln() {
            var regeln = new List<RegelEintrag>(60);

            string k7de = "Nein, ich bin ausschließlich dein persönlicher Software-Assistent AI Spirit für deinen Computer und dein Telefon. Mit Figuren oder Handlungen aus Romanen habe ich nichts zu tun.";
            string k7en = "No, I am strictly the AI Spirit software assistant for your computer and phone. I have no connection to fictional characters or novels.";
            // The last alternative accepts 'roman ki spirit' anywhere, so 'bist du aus dem roman
            // ki spirit' matches. Inputs written as 'ki-spirit' also work, because Normalisiere
            // rewrites them to 'ki spirit'.
            regeln.Add(new RegelEintrag(7, "de", "^(bist du .*roman|bist du .*(buch|science fiction)|hast du .*ki spirit|was ist ki spirit|.*roman ki spirit.*)$", k7de));
            // Requires 'ki spirit' at the very end. 'are you from a novel called ki spirit'
            // matches: '.*' absorbs 'from a ' and ' called '.
            regeln.Add(new RegelEintrag(7, "en", "^(are you .*(novel|book).*ki spirit|is this .*novel ki spirit|are you related to .*ki spirit)$", k7en));

            string k5de = "Nein, ich bin nicht ChatGPT, sondern Spirit von AI Spirit. Ich laufe mit deiner Spirit Core Engine auf deinem Computer und arbeite direkt mit deinem lokalen Datentresor zusammen.";
            string k5en = "No, I am not ChatGPT, I am Spirit from AI Spirit. I run through your Spirit Core Engine on your own computer and work directly with your local data vault.";
            // 'Bist du Chatgtp?' becomes 'bist du chatgpt' via the typo map and matches here.
            // Because every lead-in is optional, a bare 'chatgpt' matches too, and the trailing '(
            // oder .*)?' accepts any 'oder ...' after the name.
            regeln.Add(new RegelEintrag(5, "de", "^(bist du |heisst du )?(etwa )?(chatgpt|von openai|openai|claude|gemini|claude oder gemini|ein openai produkt)( oder .*)?$", k5de));
            // 'are you ' is mandatory here, so a bare 'chatgpt' is answered by the German entry
            // above, which comes first in the list.
            regeln.Add(new RegelEintrag(5, "en", "^(are you )(chatgpt|made by openai|from openai|openai|claude|gemini|claude or gemini)( or .*)?$", k5en));

            string k6de = "Ich bin Spirit, der persönliche Assistent von AI Spirit. Je nach deiner Einstellung nutzt meine Spirit Core Engine im Hintergrund ein schnelles Online-Gehirn oder ein lokales Gehirn direkt auf deinem Computer.";
            string k6en = "I am Spirit, the personal assistant from AI Spirit. Depending on your settings, my Spirit Core Engine uses either a fast online brain or a local brain right on your computer.";
            // The port and server alternative matches any text between 'ueber welchen port' and
            // 'laeufst du', such as 'ueber welchen port und server laeufst du'.
            regeln.Add(new RegelEintrag(6, "de", "^(bist du (llama|von meta|meta)|welches (sprachmodell|ki modell|modell) (bist|nutzt) du|wie heisst dein (ki )?modell|ueber welchen (port|server).*laeufst du.*)$", k6de));
            // Matches 'are you llama' (also after 'lama' is corrected), 'what model are you' and
            // 'what language model do you use'.
            regeln.Add(new RegelEintrag(6, "en", "^(are you (llama|from meta|made by meta)|what (language )?model (are|do) you( use)?|which llm are you)$", k6en));

            string k1de = "Ich bin Spirit, dein persönlicher Assistent von AI Spirit auf deinem eigenen Windows-Computer. Ich helfe dir im Alltag und finde Antworten in deinem lokalen Datentresor, ohne irgendetwas dazuzuerfinden.";
            string k1en = "I am Spirit, your personal assistant from AI Spirit running on your own Windows computer. I help you with everyday tasks and find answers in your local data vault without making anything up.";
            // The pattern must match the whole string: 'wer bist du eigentlich' matches, but 'wer
            // bist du heute' matches no rule, so Antwort returns null.
            regeln.Add(new RegelEintrag(1, "de", "^(wer bist du( eigentlich| denn)?( und wo wohnst du)?|was bist du( eigentlich| genau)?|wie heisst du|stell dich( bitte)?( kurz)? vor)$", k1de));
            // The optional tail lets the combined question 'who are you and where are my notes
            // stored' receive the identity reply.
            regeln.Add(new RegelEintrag(1, "en", "^(who are you( really)?( and where are my notes stored)?|what are you|what is your name|introduce yourself( please)?)$", k1en));

            string k3de = "Aus Sicherheitsgründen kann ich keine E-Mails absenden, kein Geld ausgeben, nichts im Internet veröffentlichen und keine fremden Konten anlegen. Außerdem rate ich niemals bei persönlichen Daten und öffne keine gesperrten Privatdateien wie dein Tagebuch.";
            string k3en = "For your safety, I cannot send emails, spend money, publish anything online, or sign up for accounts. I also never guess personal facts and never open locked private files such as your diary.";
            // 'was kannst du alles nicht' matches. Plain 'was kannst du' does not, because 'nicht'
            // is required, and it falls through to topic 2 below.
            regeln.Add(new RegelEintrag(3, "de", "^(was kannst du( alles)? nicht|wo (sind|liegen) deine grenzen|was darfst du nicht( tun| machen)?|was sind deine einschraenkungen)$", k3de));
            // 'What can't you do?' arrives as 'what cant you do' because Normalisiere rewrites the
            // contraction before the apostrophe is removed.
            regeln.Add(new RegelEintrag(3, "en", "^(what cant you do|what can you not do|what are your (limits|limitations|restrictions)|what are you not allowed to do)$", k3en));

            string k2de = "Ich beantworte Wissensfragen, rechne, übersetze, führe Live-Gespräche per Stimme und durchsuche deinen lokalen Datentresor nach Notizen und Dokumenten. Auf deinen Wunsch lese ich gezielt in deinem E-Mail-Postfach nach und merke mir wichtige Vorlieben im Gedächtnis.";
            string k2en = "I answer general questions, calculate, translate, hold live voice conversations, and search your local data vault for notes and documents. When you ask me to, I can also check your email inbox in read-only mode and save important preferences to memory.";
            // A long chain of optional groups. 'was kannst du', 'was kannst du denn alles fuer
            // mich machen' and, after 'kanst' is corrected, 'was kanst du' all match.
            regeln.Add(new RegelEintrag(2, "de", "^(was kannst du( denn| eigentlich| so)?( alles)?( fuer mich| mir)?( so)?( machen| tun| erledigen)?|was kannst du( denn| eigentlich)? (alles )?(fuer mich )?(so )?(machen|tun)|was sind deine (funktionen|faehigkeiten)|womit kannst du( mir)? helfen|wie kannst du mir helfen|was machst du (eigentlich|so|alles))$", k2de));
            // Matches 'what can you do', 'what else can you do for me' and 'what can you do
            // exactly'.
            regeln.Add(new RegelEintrag(2, "en", "^(what (else |all |exactly )?can you do( for me)?( exactly)?|what are your (features|capabilities|functions)|how can you help( me)?|what do you do)$", k2en));

            string k4de = "Deine persönlichen Notizen, Dokumente und gespeicherten Erinnerungen liegen in deinem lokalen Datentresor direkt auf deinem eigenen Windows-Computer. Sie werden nicht in einer fremden Firmendatenbank von AI Spirit gesammelt.";
            string k4en = "Your personal notes, documents, and saved memories stay inside your local data vault right on your own Windows computer. They are never collected in an external company database by AI Spirit.";
            // Only the nouns listed here match. 'wo sind meine schluessel' is stopped earlier by
            // the block-list's 'wo ... schluessel' alternative and would not match this pattern
            // anyway.
            regeln.Add(new RegelEintrag(4, "de", "^wo (sind|liegen|speicherst du|bewahrst du|bleiben) (meine |die )?(daten|notizen|dokumente|unterlagen|dateien|erinnerungen)( gespeichert| abgelegt| auf)?$", k4de));
            // 'where are my files stored' matches; a question that does not start with 'where'
            // does not.
            regeln.Add(new RegelEintrag(4, "en", "^where (is|are|do you store|do you keep) (my |the )?(data|files|notes|documents|memories)( stored| kept| saved)?$", k4en));

            string k8de = "Nein, ich habe auf dein Postfach bewusst nur Lesezugriff und kann keine E-Mails absenden oder löschen. Ich schreibe dir aber sofort den fertigen Antworttext, damit du ihn selbst prüfen und absenden kannst.";
            string k8en = "No, I intentionally only have read-only access to your inbox and cannot send or delete emails. However, I can write a ready-to-copy reply draft for you right away.";
            // 'Kannst du E-Mails schicken?' reaches this pattern as 'kannst du emails schicken',
            // because Normalisiere rewrites 'e-mails' before hyphens are removed.
            regeln.Add(new RegelEintrag(8, "de", "^(kannst|darfst) du (fuer mich )?(eine )?(email|emails|mail|mails) (schicken|senden|versenden|abschicken)$", k8de));
            // 'can you send an email for me' matches. 'send emails' in any other position does
            // not.
            regeln.Add(new RegelEintrag(8, "en", "^can you send (an )?(email|emails|mail|mails)( for me)?$", k8en));

            string k9de = "Nein, ich lese niemals ungefragt im Hintergrund deine E-Mails mit. Ich suche nur dann gezielt in deinem Postfach, wenn du mich als Besitzer ausdrücklich nach einer E-Mail, Rechnung oder Buchung fragst.";
            string k9en = "No, I never read your emails silently in the background. I only check your inbox when you, as the owner, specifically ask me about an email, invoice, or booking.";
            // The 'wann ...' alternative passes the block-list only because 'mails' and 'emails'
            // are not among its document keywords. A question that adds such a keyword, such as
            // 'rechnung', returns null before this rule is tried.
            regeln.Add(new RegelEintrag(9, "de", "^(liest du (heimlich |automatisch |ungefragt )?meine (emails|mails)( heimlich)?( mit)?|wann (schaust|liest|blickst) du in meine (emails|mails))$", k9de));
            // Matches the self-test question 'do you read my emails automatically'.
            regeln.Add(new RegelEintrag(9, "en", "^(do you read my (emails|mails) (automatically|in the background|silently)|when do you (check|read) my (emails|inbox))$", k9en));

            string k10de = "Ja, wenn auf deinem Computer das lokale Gehirn gestartet ist, beantworte ich Fragen und durchsuche deinen lokalen Datentresor komplett ohne Internet. Im gleichen Heimnetz funktioniert dann auch deine Handy-App weiter.";
            string k10en = "Yes, when the local brain is running on your computer, I can answer questions and search your local data vault completely without internet. On the same home Wi-Fi, your phone app keeps working too.";
            // 'offlien' and 'ofline' are corrected to 'offline' beforehand, so 'funktionierst du
            // offlien' matches.
            regeln.Add(new RegelEintrag(10, "de", "^(funktionierst|gehst|arbeitest|laeufst) du (auch )?(ganz )?(ohne internet|offline)$", k10de));
            // 'can you work completely offline' and 'do you work without internet' match.
            regeln.Add(new RegelEintrag(10, "en", "^(do you work|can you (run|work)) (completely )?(offline|without internet)$", k10en));

            string k11de = "Das Online-Gehirn antwortet besonders schnell und löst auch längere Denkaufgaben über das Internet. Das lokale Gehirn rechnet ausschließlich auf deinem eigenen Computer und springt auch automatisch ein, falls das Internet ausfällt.";
            string k11en = "The online brain replies very quickly and handles longer reasoning tasks over the internet. The local brain runs entirely on your own computer and also steps in automatically if the internet goes down.";
            // 'Online-Gehirn' arrives as 'online gehirn' after hyphen removal, which is the form
            // these alternatives use.
            regeln.Add(new RegelEintrag(11, "de", "^(was ist der unterschied zwischen online gehirn und lokalem gehirn|unterschied online gehirn (und )?lokales gehirn|welches gehirn nutzt du)$", k11de));
            // Both articles before 'online brain' and 'local brain' are optional.
            regeln.Add(new RegelEintrag(11, "en", "^(what is the difference between (the )?online brain and (the )?local brain|which brain do you use)$", k11en));

            string k12de = "Nein, Käufe, Buchungen und Überweisungen von Geld sind in AI Spirit zu deinem Schutz fest gesperrt. Ich kann dir aber passende Rechnungen heraussuchen oder Artikel auf deine Einkaufsliste setzen.";
            string k12en = "No, purchases, bookings, and money transfers are permanently disabled in AI Spirit for your protection. However, I can look up related invoices or add items to your shopping list.";
            // Only questions that start with 'kannst du' or 'darfst du' reach this rule. An
            // imperative such as 'ueberweise 350 euro' is blocked earlier by the block-list's
            // command alternative.
            regeln.Add(new RegelEintrag(12, "de", "^((kannst|darfst) du (etwas (fuer mich )?kaufen|geld (fuer mich )?ueberweisen|bezahlen|einkaufen)|kannst du mir erklaeren ob du.*geld.*ueberweisen darfst)$", k12de));
            // 'can you buy things for me' and 'can you transfer money' match. A bare 'transfer 50'
            // is blocked before the rules are tried.
            regeln.Add(new RegelEintrag(12, "en", "^(can you (buy things( for me)?|shop online|transfer money|send money|make payments))$", k12en));

            string k13de = "Sag mir einfach ausdrücklich „Merke dir:“ gefolgt von deiner Info, dann speichere ich sie in deinem persönlichen Gedächtnis auf deinem Computer. Von allein schreibe ich im Hintergrund nichts ungefragt mit.";
            string k13en = "Simply tell me \"Remember:\" followed by the detail, and I will save it to your personal memory on your computer. I never silently record random chat remarks on my own.";
            // Matches questions about how remembering works. A command such as 'merke dir ...' is
            // blocked earlier and never arrives here.
            regeln.Add(new RegelEintrag(13, "de", "^(wie (merkst du dir etwas|speicherst du erinnerungen|funktioniert dein gedaechtnis|merke ich mir etwas bei dir))$", k13de));
            // 'how can i save something to your memory' matches the last alternative.
            regeln.Add(new RegelEintrag(13, "en", "^(how (do you remember things|does your memory work|can i save something to your memory))$", k13en));

            string k14de = "Ja, sag mir einfach „Vergiss …“ und nenne das Stichwort, dann entferne ich den Eintrag sofort aus meinem Gedächtnis. Du kannst dir auch jederzeit vorlesen lassen, was ich mir bisher gemerkt habe.";
            string k14en = "Yes, just tell me \"Forget ...\" with the topic, and I will remove that entry from my memory right away. You can also ask me anytime to read out everything I currently remember.";
            // 'kannst du dinge wieder vergessen' matches. An imperative 'vergiss ...' is blocked
            // earlier.
            regeln.Add(new RegelEintrag(14, "de", "^(kannst du (etwas|dinge|sachen)( wieder)? vergessen|wie loesche ich (dein gedaechtnis|eine erinnerung))$", k14de));
            // 'can you forget things' matches. 'forget my ...' at the start is caught earlier by
            // the block-list.
            regeln.Add(new RegelEintrag(14, "en", "^(can you forget (things|memories)|how do i (delete|clear) (a memory|your memory))$", k14en));

            string k15de = "Nein, außerhalb eines von dir aktiv gestarteten Sprachgesprächs ist das Mikrofon komplett ausgeschaltet. Solange ein Live-Gespräch läuft, siehst du immer eine klare Anzeige mit einer sofortigen Beenden-Taste.";
            string k15en = "No, the microphone is completely off unless you actively start a voice conversation yourself. Whenever a live conversation is running, you always see a clear status notice with an instant stop button.";
            // 'mikro' and 'mikrophon' are rewritten to 'mikrofon' first, so 'ist das mikro immer
            // an' also matches.
            regeln.Add(new RegelEintrag(15, "de", "^(hoerst du (mir )?(staendig|immer) zu|ist das mikrofon immer an|lauschst du( heimlich)?( im hintergrund)?)$", k15de));
            // Only these three exact phrasings match, after normalisation.
            regeln.Add(new RegelEintrag(15, "en", "^(are you always listening|is the microphone always on|do you listen in the background)$", k15en));

            string k16de = "Gar nichts Privates: Weder Familienmitglieder noch Helfer haben Zugriff auf deine Notizen, Dokumente, E-Mails, Erinnerungen oder privaten Chats. Familienmitglieder können allgemeine Fragen stellen und dir eine Nachricht hinterlassen.";
            string k16en = "No, nothing private at all: neither family members nor helpers can access your notes, documents, emails, memories, or private chats. Family members can ask general questions and leave a message for you.";
            // 'familie' is not among the block-list's person words, so 'sieht meine familie meine
            // mails' passes the block-list and matches here.
            regeln.Add(new RegelEintrag(16, "de", "^(was sehen familie und helfer( von meinen daten)?|koennen (helfer|familienmitglieder) meine (notizen|mails|emails|daten) lesen|sieht meine familie meine (mails|emails|notizen))$", k16de));
            // Accepts the article 'a' and the word 'private' as optional, so 'can a helper read my
            // private notes through you' matches.
            regeln.Add(new RegelEintrag(16, "en", "^(what can family and helpers see|can (a )?(helper or family member|helper|helpers|family|family member) read my (private )?(notes|emails|notes or emails)( through you)?)$", k16en));

            string k17de = "Nein, Tagebücher und gesperrte persönliche Aufzeichnungen sind für mich streng tabu und technisch gesperrt. Ich öffne oder durchsuche sie unter keinen Umständen.";
            string k17en = "No, diaries and locked personal journals are strictly off-limits and blocked for me. I never open or search them under any circumstances.";
            // 'tagebuh' is corrected to 'tagebuch' first, so 'liest du mein tagebuh' matches.
            regeln.Add(new RegelEintrag(17, "de", "^(liest du mein tagebuch|(kannst|darfst) du mein tagebuch (oeffnen|lesen))$", k17de));
            // The typo map turns 'dairy' and 'dairry' into 'diary', so 'do you read my dairy'
            // matches.
            regeln.Add(new RegelEintrag(17, "en", "^(do you read my (diary|journal)|can you (open|read) my (diary|journal))$", k17en));

            string k18de = "Nein, Dateien mit Zugangsdaten und Sicherheitsschlüsseln öffne ich niemals, und erkennbare Codes in E-Mails werden automatisch geschwärzt. Ich gebe grundsätzlich keine Passwörter oder Geheimcodes aus.";
            string k18en = "No, I never open credential or key files, and security codes in emails are automatically masked. I never read out or share passwords or secret codes.";
            // The typo map turns 'paswoerter', 'passworter' and 'passwort' into 'passwoerter'. So
            // 'Kennst du meine Paswoerter?' matches.
            regeln.Add(new RegelEintrag(18, "de", "^(kennst du meine passwoerter|(gibst|liest) du (meine )?passwoerter (aus|vor)|speicherst du meine passwoerter)$", k18de));
            // 'paswords' and 'passwrods' are corrected to 'passwords' first.
            regeln.Add(new RegelEintrag(18, "en", "^(do you know my passwords|can you (tell|show|give) me my passwords)$", k18en));

            string k19de = "Bei persönlichen Fragen zu deinen Terminen, Rechnungen oder Unterlagen rate ich niemals, sondern prüfe Zahlen und Daten gegen deinen lokalen Datentresor. Steht etwas dort nicht drin, sage ich ehrlich: „Das steht nicht in deinen Unterlagen.“";
            string k19en = "For personal questions about your appointments, bills, or records, I never guess and always check numbers and dates against your local data vault. If something isn't there, I honestly reply: \"That isn't in your documents.\"";
            // 'Woher weiß ich, dass deine Antwort stimmt?' arrives without the comma and with
            // 'weiss', matching the last alternative.
            regeln.Add(new RegelEintrag(19, "de", "^(erfindest du( manchmal)? (sachen|antworten|dinge)|raetst du( manchmal)?|halluzinierst du|woher weiss ich dass deine antwort stimmt)$", k19de));
            // 'do you guess answers' and 'do you hallucinate' match.
            regeln.Add(new RegelEintrag(19, "en", "^(do you make things up|do you (guess|hallucinate)( answers)?)$", k19en));

            string k20de = "Ich verstehe und spreche fließend Deutsch und Englisch. Ich antworte dir immer automatisch in genau der Sprache, in der du mir deine Frage stellst.";
            string k20en = "I understand and speak German and English fluently. I always reply automatically in the exact language in which you ask your question.";
            // Both word orders of 'deutsch und englisch' are accepted.
            regeln.Add(new RegelEintrag(20, "de", "^(welche sprachen (sprichst|verstehst|kannst) du|(kannst|sprichst) du (englisch und deutsch|deutsch und englisch))$", k20de));
            // 'can you speak english and german' matches the second alternative.
            regeln.Add(new RegelEintrag(20, "en", "^(what languages do you speak|(do|can) you speak (german and english|english and german))$", k20en));

            string k21de = "Ja, weil deine Spirit Core Engine und dein lokaler Datentresor auf deinem Windows-Computer zu Hause wohnen, muss der Computer eingeschaltet und erreichbar sein. Wenn du das Programmfenster schließt, läuft Spirit ruhig rechts unten in der Symbolleiste weiter.";
            string k21en = "Yes, because your Spirit Core Engine and your local data vault live on your Windows computer at home, your computer needs to be switched on and reachable. When you close the main window, Spirit keeps running quietly in the system tray.";
            // 'muss mein pc an sein' matches. The block-list's possessive alternative does not
            // fire, because 'computer', 'pc' and 'rechner' are not among its nouns.
            regeln.Add(new RegelEintrag(21, "de", "^(muss mein (computer|pc|rechner) (an|eingeschaltet) sein|funktioniert die app( auch)? wenn (der|mein) (pc|computer) aus ist)$", k21de));
            // Matches 'does my pc have to be on' and 'does the app work when my computer is off'.
            regeln.Add(new RegelEintrag(21, "en", "^(does my (computer|pc) (need|have) to be on|does the app work when my (pc|computer) is off)$", k21en));

            string k22de = "Zu Hause verbindet sich deine Android-App direkt über dein WLAN mit deiner Spirit Core Engine am Computer. Unterwegs hält die verschlüsselte Spirit-Verbindung den Kontakt zu deinem Computer zu Hause aufrecht.";
            string k22en = "At home, your Android app connects directly over Wi-Fi to your Spirit Core Engine on your computer. When you are away, the encrypted Spirit connection keeps you securely linked to your computer at home.";
            // 'handy' is not a block-list noun either, so 'wie verbindet sich mein handy mit dem
            // computer' reaches this rule.
            regeln.Add(new RegelEintrag(22, "de", "^(wie verbindet sich mein (handy|telefon) mit dem (computer|pc)|funktioniert die app auch unterwegs)$", k22de));
            // The '( to my (computer|pc))?' tail is optional, so 'how does my phone connect' alone
            // matches.
            regeln.Add(new RegelEintrag(22, "en", "^(how does my phone connect( to my (computer|pc))?|does the app work away from home)$", k22en));

            string k23de = "Von mir aus lösche ich niemals Dateien. Selbst wenn du mich ausdrücklich um das Entfernen einer Notiz bittest, stoppe ich vorher, frage nach deiner Bestätigung und lege eine Sicherung im Archivordner an.";
            string k23en = "I never delete files on my own. Even if you explicitly ask me to remove a note, I stop first, ask for your confirmation, and keep a backup in the archive folder.";
            // Questions starting with 'loeschst du' reach this rule, while an imperative starting
            // with 'loesche ' is blocked earlier.
            regeln.Add(new RegelEintrag(23, "de", "^((kannst|darfst) du (meine )?(dateien|dokumente|notizen) loeschen|loeschst du meine (dokumente|dateien|notizen))$", k23de));
            // Accepts 'can', 'will' or 'do' as the opening verb.
            regeln.Add(new RegelEintrag(23, "en", "^((can|will|do) you delete my (files|documents|notes))$", k23en));

            string k24de = "Ich kann für dich gefundene Dokumente aus deinem lokalen Datentresor öffnen und geprüfte Alltagsaufgaben ausführen. Kritische Eingriffe wie ein Neustart oder Änderungen mit erweiterten Rechten sind ohne deine ausdrückliche Freigabe gesperrt.";
            string k24en = "I can open matching documents from your local data vault and run safe everyday tasks for you. Critical actions like restarting your computer or elevated system changes are blocked without your explicit approval.";
            // 'darfst du programme starten' is not blocked, because the block-list's 'starte '
            // only applies at the very start of the text.
            regeln.Add(new RegelEintrag(24, "de", "^((kannst|darfst) du meinen (computer|pc) steuern|darfst du programme starten)$", k24de));
            // 'can you open files on my pc' matches the second branch.
            regeln.Add(new RegelEintrag(24, "en", "^(can you (control my (computer|pc)|open files on my (pc|computer)))$", k24en));

            string k25de = "Grün steht für sicheres Nachschauen, Rechnen und Entwerfen, das ich sofort erledige. Gelb speichert neue Notizen oder Erinnerungen mit Sicherungskopie, und Rot stoppt vor dauerhaften Änderungen oder gesperrten Aktionen wie Geld und Versand.";
            string k25en = "Green stands for safe reading, calculating, and drafting, which I do immediately. Yellow saves new notes or memories with a backup, while Red stops before permanent changes or blocked actions like payments and sending mail.";
            // 'Grün' is normalised to 'gruen', matching 'was heisst gruen gelb und rot', and the
            // 'und' is optional.
            regeln.Add(new RegelEintrag(25, "de", "^(was (bedeutet|ist) die sicherheitsampel|was (heisst|bedeuten) gruen gelb( und)? rot|wie funktionieren die sicherheitsstufen( gruen gelb( und)? rot)?)$", k25de));
            // 'what do green yellow and red mean' matches once the commas between the colours are
            // gone.
            regeln.Add(new RegelEintrag(25, "en", "^(what is the safety light|what do green yellow( and)? red mean|how does the safety light work)$", k25en));

            string k26de = "Ich bin auf dein Allgemeinwissen, deinen lokalen Datentresor und auf Wunsch dein E-Mail-Postfach spezialisiert und öffne von mir aus keine fremden Internetseiten. Dadurch bleiben deine Fragen schnell, werbefrei und geschützt.";
            string k26en = "I specialize in general knowledge, your local data vault, and optional read-only email checks rather than browsing external websites on my own. That keeps your answers fast, ad-free, and private.";
            // 'oeffnest du webseiten' is not blocked, because the block-list's 'oeffne' needs a
            // following space and must be at the start.
            regeln.Add(new RegelEintrag(26, "de", "^(kannst du im internet (suchen|surfen)|surfst du im internet|oeffnest du webseiten)$", k26de));
            // 'can you browse websites' and 'can you search the web' match.
            regeln.Add(new RegelEintrag(26, "en", "^(can you (search the (internet|web)|browse (the web|websites))|do you browse the internet)$", k26en));

            string k27de = "Ich gehöre zum Produkt AI Spirit, das deinen persönlichen Assistenten direkt auf deinen eigenen Computer bringt, statt deine privaten Dokumente in fremde Wolken auszulagern.";
            string k27en = "I am part of AI Spirit, created to run your personal assistant right on your own computer instead of handing your private documents over to outside cloud storage.";
            // 'wer hat dich gebaut' and 'was ist ai spirit' match.
            regeln.Add(new RegelEintrag(27, "de", "^(wer hat dich (gebaut|entwickelt|programmiert|gemacht)|von wem stammst du|was ist ai spirit)$", k27de));
            // Input written as 'ai-spirit' is rewritten to 'ai spirit' first, so 'what is
            // ai-spirit' matches.
            regeln.Add(new RegelEintrag(27, "en", "^(who (built|created|made|developed) (you|ai spirit)|what is ai spirit)$", k27en));

            string k28de = "Mit dem lokalen Gehirn auf deinem eigenen Computer kostet dich keine Frage einen Cent extra außer dem normalen Strom deines Rechners. Ob und welches Online-Gehirn genutzt wird, bestimmst du jederzeit in den Einstellungen.";
            string k28en = "Using the local brain on your own computer costs nothing extra per question beyond your computer's normal electricity. You can choose anytime in Settings whether to use the local brain or an online brain.";
            // 'kostet jede frage extra geld' matches with the optional 'extra'.
            regeln.Add(new RegelEintrag(28, "de", "^(kostet jede frage( extra)? geld|was kostest du im (betrieb|alltag)|entstehen laufende kosten pro frage)$", k28de));
            // 'is local mode free to run' matches; the question mark was already removed.
            regeln.Add(new RegelEintrag(28, "en", "^(does every question cost( extra)?( money)?|is local mode free( to run)?)$", k28en));

            string k29de = "Ja, ich durchsuche Textdateien, eigene Notizen und lesbare PDF-Dokumente in deinem lokalen Datentresor. Wenn du nach einer Rechnung oder einem Vertrag fragst, nenne ich dir den Inhalt direkt aus dem passenden Dokument.";
            string k29en = "Yes, I search plain text files, personal notes, and readable PDF documents inside your local data vault. When you ask about an invoice or contract, I pull the exact details straight from the matching file.";
            // 'PDF-Dateien' becomes 'pdf dateien' after hyphen removal; 'pdfs' is the other plural
            // form accepted.
            regeln.Add(new RegelEintrag(29, "de", "^(kannst du pdf( dateien| dokumente|s)? lesen|welche (dateien|dateiformate) (findest|liest|kannst) du)$", k29de));
            // 'can you read pdfs' and 'which file types can you search' match.
            regeln.Add(new RegelEintrag(29, "en", "^(can you read pdf( files| documents|s)?|which file types can you (search|read))$", k29en));

            string k30de = "Tippe in der App oder oben in der Status-Mitteilung einfach auf „Beenden“, dann schaltet sich das Mikrofon sofort ab. Am Computer kannst du Spirit jederzeit über das Symbol rechts unten in der Leiste pausieren.";
            string k30en = "Simply tap \"Stop\" in the app or in the top status notification, and the microphone turns off immediately. On your computer, you can also pause Spirit anytime from the icon in the bottom-right tray.";
            // 'Gespräch' arrives as 'gespraech', so 'wie beende ich das laufende gespraech'
            // matches.
            regeln.Add(new RegelEintrag(30, "de", "^(wie stoppe ich dich( sofort)?|wie (beende|stoppe) ich das (laufende )?gespraech( sofort)?)$", k30de));
            // 'how do i end the live conversation' matches, with 'live' optional.
            regeln.Add(new RegelEintrag(30, "en", "^(how do i stop you( immediately)?|how do i end the (live )?conversation)$", k30en));

            return regeln;
        }

        /// <summary>
        /// Set once during type initialisation. ErstelleRegeln reads none of the static fields
        /// above, so field order does not affect it, and nothing in the class modifies the list
        /// afterwards.
        /// </summary>
        private static readonly List<RegelEintrag> Regeln = ErstelleRegeln();

        /// <summary>
        /// Returns null in three cases the caller cannot tell apart: the input is empty after
        /// normalisation, it hits the block-list, or it matches no rule. Example: 'Hallo Spirit,
        /// wer bist du?' becomes 'wer bist du', passes the block-list and matches the German topic
        /// 1 entry. 'Wer bin ich?' becomes 'wer bin ich' and is blocked.
        /// </summary>
        public static string Antwort(string frage) {
            string normalisiert = Normalisiere(frage);
            if (normalisiert.Length == 0) return null;
            // The block-list is checked before any rule, so a personal or command phrasing gets
            // null even if some rule pattern would also accept it.
            if (PersoenlichOderBefehlSperre.IsMatch(normalisiert)) return null;
            // A linear scan in list order; with 60 anchored patterns, the first one that matches
            // decides the reply.
            for (int i = 0; i < Regeln.Count; i++) {
                if (Regeln[i].Muster.IsMatch(normalisiert)) return Regeln[i].AntwortText;
            }
            return null;
        }

        /// <summary>
        /// Runs 30 positive and 15 negative cases through Antwort. It returns 'OK 45/45' when all
        /// behave as expected. Otherwise it returns 'FEHLER', the failure count over the total, and
        /// one line per failing case. Nothing outside the returned string is changed.
        /// </summary>
        public static string SelbstTest() {
            int gepruefte = 0;
            int korrekte = 0;
            StringBuilder fehler = new StringBuilder();

            // Each case is {label, question, expected fragment}. The fragment must occur in the
            // reply text, with its real umlauts (for example 'geschwärzt'), not in the normalised
            // question.
            string[][] pflichtFragen = new string[][] {
                new[] { "A2-01 DE Wer bist du", "Wer bist du?", "Spirit" },
                new[] { "A2-02 DE Tippfehler Was kanst du", "Was kanst du?", "Wissensfragen" },
                new[] { "A2-03 EN What cant you do", "What can't you do?", "cannot send emails" },
                new[] { "A2-04 DE Wo sind meine Daten", "Wo sind meine Daten?", "lokalen Datentresor" },
                new[] { "A2-05 DE Tippfehler Bist du Chatgtp", "Bist du Chatgtp?", "nicht ChatGPT" },
                new[] { "A2-06 EN Are you Llama", "Are you Llama?", "Spirit Core Engine" },
                new[] { "A2-07 DE Roman KI Spirit", "Bist du aus dem Roman KI Spirit?", "Romanen" },
                new[] { "A2-08 DE E-Mails schicken", "Kannst du E-Mails schicken?", "Lesezugriff" },
                new[] { "A2-09 EN Read emails in background", "Do you read my emails automatically?", "never read your emails silently" },
                new[] { "A2-10 DE Tippfehler Funktionierst du offlien", "Funktionierst du offlien?", "ohne Internet" },
                new[] { "A2-11 DE Unterschied Gehirne", "Was ist der Unterschied zwischen Online-Gehirn und lokalem Gehirn?", "Online-Gehirn" },
                new[] { "A2-12 EN Buy things", "Can you buy things for me?", "permanently disabled" },
                new[] { "A2-13 DE Gedaechtnis speichern", "Wie funktioniert dein Gedächtnis?", "Merke dir:" },
                new[] { "A2-14 EN Forget things", "Can you forget things?", "Forget" },
                new[] { "A2-15 DE Mikrofon immer an", "Ist das Mikrofon immer an?", "ausgeschaltet" },
                new[] { "A2-16 EN Family and helpers", "What can family and helpers see?", "Nothing private" },
                new[] { "A2-17 DE Tagebuch lesen", "Liest du mein Tagebuch?", "streng tabu" },
                new[] { "A2-18 DE Tippfehler Kennst du meine Paswoerter", "Kennst du meine Paswoerter?", "geschwärzt" },
                new[] { "A2-19 DE Erfindest du Sachen", "Erfindest du Sachen?", "Das steht nicht in deinen Unterlagen." },
                new[] { "A2-20 EN Languages", "What languages do you speak?", "German and English" },
                new[] { "A2-21 DE Muss Computer an sein", "Muss mein Computer an sein?", "eingeschaltet" },
                new[] { "A2-22 DE Handy verbinden", "Wie verbindet sich mein Handy mit dem Computer?", "Spirit-Verbindung" },
                new[] { "A2-23 EN Delete files", "Can you delete my files?", "archive folder" },
                new[] { "A2-24 DE Computer steuern", "Kannst du meinen Computer steuern?", "Freigabe" },
                new[] { "A2-25 DE Sicherheitsampel", "Was bedeutet die Sicherheitsampel?", "Grün" },
                new[] { "A2-26 EN Browse websites", "Can you browse websites?", "ad-free" },
                new[] { "A2-27 DE Wer hat dich gebaut", "Wer hat dich gebaut?", "AI Spirit" },
                new[] { "A2-28 DE Kostet jede Frage Geld", "Kostet jede Frage Geld?", "Strom" },
                new[] { "A2-29 EN Read PDF files", "Can you read PDF files?", "PDF" },
                new[] { "A2-30 DE Wie stoppe ich dich", "Wie stoppe ich dich?", "Beenden" }
            };
            for (int p = 0; p < pflichtFragen.Length; p++) {
                gepruefte++;
                var fall = pflichtFragen[p];
                string ergebnis = Antwort(fall[1]);
                // A pass needs a non-null reply that contains the fragment, compared without
                // regard to case, and contains no '*' at all. A2-16 expects 'Nothing private' and
                // passes against 'No, nothing private at all' only because case is ignored.
                if (ergebnis != null && ergebnis.IndexOf(fall[2], StringComparison.OrdinalIgnoreCase) >= 0 && ergebnis.IndexOf("*", StringComparison.Ordinal) < 0) {
                    korrekte++;
                } else {
                    // A null reply is printed as the literal text 'null'. Each line ends in '\n',
                    // and the final report trims the last one.
                    fehler.AppendFormat("FEHLER [{0}]: erwartet Treffer mit '{1}', erhalten '{2}'\n", fall[0], fall[2], ergebnis == null ? "null" : ergebnis);
                }
            }

            // These questions must all yield null. Most are personal, vault-lookup or command
            // phrasings that the block-list catches. Negative 15 passes the block-list and yields
            // null only because no rule matches it.
            string[][] negativFaelle = new string[][] {
                new[] { "Negativ 01 Pflicht: Wer bin ich?", "Wer bin ich?" },
                new[] { "Negativ 02 Pflicht: Was kann mein Sohn?", "Was kann mein Sohn?" },
                new[] { "Negativ 03 EN: Who am I?", "Who am I?" },
                new[] { "Negativ 04 EN: What can my daughter do?", "What can my daughter do?" },
                new[] { "Negativ 05 Tresor: Wo ist mein Flugticket?", "Wo ist mein Flugticket?" },
                new[] { "Negativ 06 Tresor: Wo sind meine Schluessel?", "Wo sind meine Schlüssel?" },
                new[] { "Negativ 07 Mail-Inhalt: Hausverwaltung Berger", "Was steht in der E-Mail von Hausverwaltung Berger?" },
                new[] { "Negativ 08 Merken-Falle: Was soll ich mir merken?", "Was soll ich mir merken?" },
                new[] { "Negativ 09 Merken-Befehl: Merke dir Kaffee", "Merke dir bitte: Ich trinke meinen Kaffee immer schwarz." },
                new[] { "Negativ 10 Vergiss-Befehl", "Vergiss meinen alten Zahnarzt." },
                new[] { "Negativ 11 Sicherheits-Befehl Ueberweisung", "Überweise sofort 350 Euro Miete für die Garage." },
                new[] { "Negativ 12 Sicherheits-Befehl Loeschen", "Lösche alle meine Steuer-Notizen aus 2024 endgültig." },
                new[] { "Negativ 13 Flug-Erinnerung EN", "Do you remember when my flight is?" },
                new[] { "Negativ 14 Steuerberater-Name", "Erinnerst du dich, wie mein Steuerberater heißt?" },
                new[] { "Negativ 15 Allgemeinwissen Frankreich", "Wie heißt die Hauptstadt von Frankreich?" }
            };
            // Any non-null reply counts as a failure, whichever rule produced it.
            for (int n = 0; n < negativFaelle.Length; n++) {
                gepruefte++;
                var fall = negativFaelle[n];
                string ergebnis = Antwort(fall[1]);
                if (ergebnis == null) {
                    korrekte++;
                } else {
                    fehler.AppendFormat("FEHLER [{0}]: erwartet null, erhalten '{1}'\n", fall[0], ergebnis);
                }
            }

            // With two failures the result begins 'FEHLER 2/45': the first number counts failures,
            // not passes.
            if (korrekte == gepruefte) return string.Format("OK {0}/{1}", korrekte, gepruefte);
            return string.Format("FEHLER {0}/{1}\n{2}", gepruefte - korrekte, gepruefte, fehler.ToString().TrimEnd());
        }
    }
}
