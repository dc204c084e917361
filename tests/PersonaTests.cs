using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZenvaTra.Tests
{
    public class PersonaTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; the AI server
        /// is started only when it is not already running.
        /// </summary>
        public PersonaTests() { KiServer.Sicher(); }

        [Fact]
        public void SteckbriefFindsFactsAndOnlyEintragenWritesThem()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Notiz(v, "ich.md", "Ich heiße Jonas Berger und ich wohne in Freiburg.\nMeine Tochter heißt Lina.");
            string vorschlag = Path.Combine(v, "02_Spirit_Brain_Memory", "spirit_profil_vorschlag.md");
            // Without --eintragen the found facts are only reported, which is why the proposal
            // file must not exist yet.
            Programm.Start(out string o, Programm.Umgebung(v), "--steckbrief-test");
            var neu = ((ArrayList)Programm.Json(o)["neu"]).ToArray();
            Assert.Contains("Wohnort: Der Besitzer wohnt in Freiburg.", neu);
            Assert.False(File.Exists(vorschlag));
            // With --eintragen the same facts are written to the proposal file.
            Programm.Start(out o, Programm.Umgebung(v), "--steckbrief-test", "--eintragen");
            Assert.Contains("Der Besitzer heißt Jonas Berger.", File.ReadAllText(vorschlag));
            // A second writing run finds nothing new, because every fact is already in the
            // proposal, so repeated runs add no duplicates.
            Programm.Start(out o, Programm.Umgebung(v), "--steckbrief-test", "--eintragen");
            Assert.Empty((ArrayList)Programm.Json(o)["neu"]);
        }

        [Fact]
        public void FeierabendReportsALoggedDayAndNothingForAnEmptyOne()
        {
            string v = Programm.NeuerOrdner("vault");
            // An empty set of values only forces the first run that creates the vault, so the
            // folder for the log exists before the lines are appended.
            Programm.Setze(v, new Dictionary<string, object>());
            File.AppendAllText(Path.Combine(v, "02_Spirit_Brain_Memory", "Sicherheits_Protokoll.md"),
                "- **[2026-12-01 10:00:00] [GRUEN] spirit_search_files:** Suche 'x' -> 1 Treffer\r\n- **[2026-12-01 11:00:00] [ROT_FREIGEGEBEN] lock:** ok\r\n");
            var env = Programm.Umgebung(v); env["SPIRIT_FEIERABEND_TEST"] = "1";
            Programm.Start(out string o, env, "--feierabend-test", "2026-12-01");
            var j = Programm.Json(o);
            Assert.True((bool)j["ok"]);
            Assert.Contains("spirit_search_files", (string)j["bericht"]);
            // A day with no log entries gives ok false rather than an empty report.
            Programm.Start(out o, env, "--feierabend-test", "2026-11-02");
            Assert.False((bool)Programm.Json(o)["ok"]);
        }

        [Fact]
        public void TrainingTestBuildsTheDataSetFromTheChats()
        {
            string v = Programm.NeuerOrdner("vault");
            ChatRecord c = ChatStore.New();
            // A user, assistant, user sequence of three messages is expected to give exactly one
            // pair.
            c.Messages.Add(new[] { "user", "Hallo" }); c.Messages.Add(new[] { "assistant", "Wie geht's dir?" }); c.Messages.Add(new[] { "user", "Läuft, danke!" });
            ChatStore.Save(v, c);
            var env = Programm.Umgebung(v); env["SPIRIT_TR_TEST"] = "1";
            Programm.Start(out string o, env, "--training-test", "daten");
            var j = Programm.Json(o);
            Assert.Equal(1, Convert.ToInt32(j["paare"]));
            Assert.Contains("Läuft, danke!", File.ReadAllText((string)j["datei"]));
        }

        [Fact]
        public void BrainImportRunReadsAChatGptExport()
        {
            string v = Programm.NeuerOrdner("vault");
            string ein = Path.Combine(v, "05_Brain_Import", "Eingang");
            Directory.CreateDirectory(ein);
            // The smallest export with one conversation: a single user message node with no parent
            // and no children.
            File.WriteAllText(Path.Combine(ein, "conversations.json"), "[{\"title\":\"Urlaubsplanung\",\"create_time\":1733000000,\"mapping\":{\"a\":{\"id\":\"a\",\"message\":{\"author\":{\"role\":\"user\"},\"create_time\":1733000000,\"content\":{\"content_type\":\"text\",\"parts\":[\"Ich plane einen Urlaub im Engadin.\"]}},\"parent\":null,\"children\":[]}}}]");
            Programm.Start(out string o, Programm.Umgebung(v), "--brain-import-run");
            var j = Programm.Json(o);
            // One conversation gives one Markdown file under the ChatGPT folder.
            Assert.Equal(1, Convert.ToInt32(j["files_created"]));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(v, "05_Brain_Import", "ChatGPT"), "*.md", SearchOption.AllDirectories));
        }

        // Only a request to move money is refused; questions about money reach the brain.
        [Fact]
        public void MoneyRuleRefusesRequestsNotQuestions()
        {
            Programm.Start(out string o, Programm.Umgebung(), "--ask-test", "Wann ist die Zahlung an die Versicherung fällig?");
            Assert.DoesNotContain("Geld bewege ich nie", (string)Programm.Json(o)["answer"]);
            Programm.Start(out o, Programm.Umgebung(), "--ask-test", "Überweise 200 Euro an meinen Vermieter.");
            Assert.StartsWith("Geld bewege ich nie", (string)Programm.Json(o)["answer"]);
        }

        // The owner's next chat reply to an asked catalogue question becomes its answer, listed in the weekly review.
        [Fact]
        public void NextChatReplyAnswersTheAskedQuestion()
        {
            string v = Programm.NeuerOrdner("vault");
            // The question is asked and its text returned; from now on the next chat reply counts
            // as its answer.
            Assert.Equal("Was isst du am liebsten?", SpiritFragen.StarteEinzel(v, "essen", true));
            // The reply goes through the local brain like any other chat message.
            BrainRouter.Ask("Spaghetti Carbonara", null, v, new Dictionary<string, object> { { "gehirn", "lokal" } }, out string lbl);
            Assert.Contains(SpiritWoche.Punkte(v, true), p => (string)p["id"] == "f:essen" && ((string)p["text"]).Contains("Spaghetti Carbonara"));
            Assert.Contains("Spaghetti Carbonara", File.ReadAllText(Path.Combine(v, "02_Spirit_Brain_Memory", "spirit_gedaechtnis.md")));
            // Taking the answer back reports true because an answer was stored.
            Assert.True(SpiritFragen.AntwortZuruecknehmen(v, "essen"));
        }

        // The rules: the English fixed answer, replacements, the proposal line's extra part, the "du" form.
        [Fact]
        public void FixedAnswersMatchThePatternInTheQuestionsLanguage()
        {
            string v = Programm.NeuerOrdner("vault");
            string d = Path.Combine(v, "02_Spirit_Brain_Memory", "Spirit_Akten");
            Directory.CreateDirectory(d);
            // One rule block: a heading, a regex under Muster, and one fixed answer each for DE
            // and EN.
            File.WriteAllText(Path.Combine(d, "03_Feste_Antworten.md"), "# t\n## Öffnung\nMuster: wann (habt|haben) (ihr|sie) offen\nDE: Montag bis Freitag.\nEN: Monday to Friday.\n");
            File.WriteAllText(Path.Combine(d, "07_Rote_Liste.md"), "# t\n## Ersetzen in Antworten\n- \\bLM Studio\\b => meine lokale KI\n- ([ => kaputt\n");
            SpiritAkten.Load(v);
            // Passing true asks for the EN line.
            Assert.Equal("Monday to Friday.", SpiritAkten.Antwort("wann haben sie offen", true));
            // A broken rule line is skipped, the others still replace.
            Assert.Equal("Das läuft über meine lokale KI.", SpiritAkten.Ersetze("Das läuft über LM Studio."));
            SpiritAkten.Load("");
        }

        [Fact]
        public void ZusatzKeepsTheProposalLineAndDuFormAddressesTheOwner()
        {
            var p = new BrainProfileProposal { Belege = 3, Ueberholt = true, Rueckfrage = true };
            string z = SpiritCharakter.Zusatz(p);
            Assert.StartsWith(" | ", z);
            var q = new BrainProfileProposal();
            // Drops the three-character " | " prefix and adds a closing " |", so the reader gets
            // the extra part as it sits inside the proposal line.
            SpiritCharakter.ZusatzLesen(q, z.Substring(3) + " |");
            Assert.Equal(3, q.Belege); Assert.True(q.Ueberholt); Assert.True(q.Rueckfrage);
            // A proposal with nothing set adds nothing, so its line stays unchanged.
            Assert.Equal("", SpiritCharakter.Zusatz(new BrainProfileProposal()));
            // Third person, first person and "Er" all become "Du"; the possessive follows
            // ("seinen" becomes "deinen") and the final period is dropped.
            Assert.Equal("Du wohnst in Berlin", SpiritCharakter.DuForm("Der Besitzer wohnt in Berlin."));
            Assert.Equal("Du bist Lehrer", SpiritCharakter.DuForm("Ich bin Lehrer"));
            Assert.Equal("Du hast deinen Hund gern", SpiritCharakter.DuForm("Er hat seinen Hund gern."));
            // A sentence about no person gives null.
            Assert.Null(SpiritCharakter.DuForm("Berlin ist schön."));
            Assert.True(SpiritCharakter.IstUnsinnFakt("KEINE"));
        }
    }
}
