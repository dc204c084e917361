using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace ZenvaTra.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Each test instance makes sure the AI server is up; it is started only once.
        /// </summary>
        public StoreTests() { KiServer.Sicher(); }

        static string Tresor()
        {
            string v = Programm.NeuerOrdner("vault");
            // The word Zahnarztpraxis appears only here, which the search tests rely on.
            Programm.Notiz(v, "Zahnarzt.md", "Mein Zahnarzt ist Dr. Clara Berger in der Zahnarztpraxis am Marktplatz.");
            Programm.Notiz(v, "Urlaub.md", "Urlaub im Engadin mit Wanderungen zum Piz Nair.");
            Programm.Notiz(v, "Einkauf.md", "Milch, Brot und Käse für Sonntag.");
            return v;
        }

        [Fact]
        public void SucheTestWritesRankedHitsAndNothingForAnUnknownWord()
        {
            string v = Tresor();
            Programm.Start(out string o, Programm.Umgebung(v), "--suche-test", "Engadin", "Xylophon");
            // --suche-test writes one section per word to a fixed file in the temp folder.
            // Splitting at the second word's heading leaves the first word's section in the first
            // part.
            string t = File.ReadAllText(Path.Combine(Path.GetTempPath(), "spirit_suche_test.txt"));
            string[] teile = t.Split(new[] { "## Xylophon" }, StringSplitOptions.None);
            Assert.Contains("Urlaub.md", teile[0]);
            Assert.DoesNotContain("Zahnarzt.md", teile[0]);
            // A word found in no note gives an empty section, not an error.
            Assert.Equal("", teile[1].Trim());
        }

        [Fact]
        public void OrdnungTestSearchesReadsInsideOnlyAndRemembersUse()
        {
            string v = Tresor();
            var env = Programm.Umgebung(v); env["SPIRIT_ORDNUNG_TEST"] = "1";
            Programm.Start(out string o, env, "--ordnung-test", "suche", "Zahnarztpraxis");
            Assert.Contains("Zahnarzt.md", ((ArrayList)Programm.Json(o)["treffer"]).ToArray());
            Programm.Start(out o, env, "--ordnung-test", "lies", Path.Combine(v, "Notizen", "Urlaub.md"));
            Assert.True((bool)Programm.Json(o)["ok"]);
            string draussen = Path.Combine(Programm.NeuerOrdner("fremd"), "geheim.md");
            File.WriteAllText(draussen, "geheim");
            // A file outside the vault gives ok false, even though it exists.
            Programm.Start(out o, env, "--ordnung-test", "lies", draussen);
            Assert.False((bool)Programm.Json(o)["ok"]);
            // The short-term memory has to list the note that was just read.
            Programm.Start(out o, env, "--ordnung-test", "kurzzeit");
            Assert.Contains("Urlaub.md", o);
        }

        [Fact]
        public void GehirnTestWritesPagesForTheNotes()
        {
            string v = Tresor();
            // Repeats a name so the brain has an entity that appears more than once.
            Programm.Notiz(v, "Treffen.md", "Treffen mit Clara Berger wegen Engadin. Clara Berger bringt Karten.");
            Programm.Start(out string o, Programm.Umgebung(v), "--gehirn-test", v);
            var j = Programm.Json(o);
            Assert.True(Convert.ToInt32(j["seiten"]) > 0);
            // More than one page is expected, not just an index.
            Assert.True(Directory.GetFiles(Path.Combine(v, "00_Spirit_Gehirn"), "*.md", SearchOption.AllDirectories).Length > 1);
        }

        [Fact]
        public void InboxTestSortsDroppedFilesWithTheBrain()
        {
            string v = Programm.NeuerOrdner("vault");
            Programm.Setze(v, new Dictionary<string, object> { { "gehirn", "lokal" } });
            string g = Programm.NeuerOrdner("drive"), drop = Path.Combine(g, "Nexus_Dropzone");
            Directory.CreateDirectory(drop);
            File.WriteAllText(Path.Combine(drop, "a.txt"), "Idee für eine Geschichte über einen Leuchtturm");
            File.WriteAllText(Path.Combine(drop, "b.txt"), "Milch kaufen und Oma anrufen");
            // Same text as b.txt; both copies are counted and both land among the tasks.
            File.WriteAllText(Path.Combine(drop, "d.txt"), "Milch kaufen und Oma anrufen");
            File.WriteAllText(Path.Combine(drop, "c.txt"), "Die Hauptstadt von Peru ist Lima.");
            foreach (string f in Directory.GetFiles(drop)) File.SetLastWriteTime(f, DateTime.Now.AddMinutes(-2));
            var env = Programm.Umgebung(v); env["SPIRIT_GDRIVE_ROOT"] = g;
            string ziel = Programm.NeuerOrdner("ziel");
            Programm.Start(out string o, env, "--inbox-test", ziel);
            // All four files count as sorted, including the one that goes to neither folder
            // checked below.
            Assert.Equal(4, Convert.ToInt32(Programm.Json(o)["sortiert"]));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(ziel, "05_Spirit_Eingang", "Aufgaben")).Length);
            Assert.Single(Directory.GetFiles(Path.Combine(ziel, "05_Spirit_Eingang", "Ideen_Buch_und_Story")));
        }

        [Fact]
        public void DatenTestImportsATakeoutZip()
        {
            string v = Programm.NeuerOrdner("vault");
            // The name follows the pattern of a Takeout export archive.
            string zip = Path.Combine(Programm.NeuerOrdner("zip"), "takeout-20261201T100000Z-001.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("Takeout/Keep/Einkauf.json").Open()))
                w.Write("{\"title\":\"Einkauf\",\"textContent\":\"Milch und Brot\",\"userEditedTimestampUsec\":1733000000000000}");
            var env = Programm.Umgebung(v); env["SPIRIT_DR_TEST"] = "1";
            Programm.Start(out string o, env, "--daten-test", "takeout", zip);
            // The summary text has to report a count of 1.
            Assert.Contains("1 ", (string)Programm.Json(o)["text"]);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(v, "05_Brain_Import"), "*.md", SearchOption.AllDirectories));
        }

        // The rules the jobs rest on, in the program's own code.
        [Fact]
        public void Bm25RanksTheSpecificNoteFirstAndSplitsCompounds()
        {
            // The index is static and shared by all tests in this process, so it is emptied first.
            SpiritBM25.Leere();
            SpiritBM25.Hinzu("/v/zahn.md", "zahn — Termin in der Zahnarztpraxis, Zahnarzt Dr. Berger");
            SpiritBM25.Hinzu("/v/brot.md", "brot — Brot und Milch vom Markt");
            SpiritBM25.Hinzu("/v/markt.md", "markt — Markt am Samstag, Markt am Sonntag");
            // Zahnarzt occurs in one note while Markt occurs in two. Under BM25 the rarer term
            // weighs more, so zahn.md ranks first even though markt.md repeats Markt.
            var h = SpiritBM25.Suche("Zahnarzt Markt", 5);
            Assert.Equal("/v/zahn.md", h[0][0]);
            Assert.Contains("zahnarzt", SpiritBM25.ZerlegeKompositum("Zahnarztpraxis"));
            Assert.Empty(SpiritBM25.Suche("Xylophon", 5));
        }

        [Fact]
        public void PathsOutsideTheVaultAndTheDiaryAreRefused()
        {
            string v = Tresor();
            var cfg = new Dictionary<string, object>();
            Assert.True(CoreGuard.IsPathAllowed(Path.Combine(v, "Notizen", "Urlaub.md"), v, cfg));
            // The diary folder lies inside the vault and is still refused.
            Assert.False(CoreGuard.IsPathAllowed(Path.Combine(v, "06_Diary", "2026-12-01.md"), v, cfg));
            // Shares the vault path as a string prefix but is a sibling folder; a plain prefix
            // check would wrongly admit it.
            Assert.False(CoreGuard.IsPathAllowed(v + "2/x.md", v, cfg));
            Assert.False(CoreGuard.IsPathAllowed("/etc/passwd", v, cfg));
        }

        [Fact]
        public void AConfigThatCannotBeReadIsNotReplaced()
        {
            string v = Programm.NeuerOrdner("vault");
            CoreGuard.EnsureVault(v);
            string f = Path.Combine(v, "02_Spirit_Brain_Memory", "spirit_engine_config.json");
            // Truncated JSON holding a token; loading must not overwrite it with defaults, so the
            // file has to stay exactly as written.
            File.WriteAllText(f, "{\"tg_bot_token\":\"12345:TEST\",\"allowed_folders\":[");
            CoreGuard.LoadOrCreateConfig(v);
            Assert.Equal("{\"tg_bot_token\":\"12345:TEST\",\"allowed_folders\":[", File.ReadAllText(f));
        }

        [Fact]
        public void DiaryKeepsDaysNewestFirstAndRefusesOtherNames()
        {
            string v = Programm.NeuerOrdner("vault");
            // One day is written with its own heading and one without; both are listed.
            Diary.Write(v, "2026-12-01", "# 2026-12-01\r\nRegen.");
            Diary.Write(v, "2026-12-03", "Sonne.");
            Assert.Equal(new[] { "2026-12-03", "2026-12-01" }, Diary.Days(v).ToArray());
            // A day never written reads as an empty string.
            Assert.Equal("", Diary.Read(v, "2026-11-30"));
            // A name that is not a date, here one climbing out of the folder, throws instead of
            // writing.
            Assert.Throws<ArgumentException>(() => Diary.Write(v, "../../x", "nein"));
        }

        [Fact]
        public void ChatsAreSavedWithTheirFirstQuestionAndListedNewestFirst()
        {
            string v = Programm.NeuerOrdner("vault");
            ChatRecord a = ChatStore.New(); a.Messages.Add(new[] { "user", "Wie wird das Wetter morgen?" });
            ChatStore.Save(v, a);
            // Gives the two chats different save times to order by.
            System.Threading.Thread.Sleep(20);
            ChatRecord b = ChatStore.NewZwilling(); b.Messages.Add(new[] { "user", "Hallo du" });
            ChatStore.Save(v, b);
            var l = ChatStore.List(v);
            Assert.Equal(b.Id, l[0].Id);
            Assert.True(l[0].Zwilling);
            // The title comes from the first user message.
            Assert.Equal("Wie wird das Wetter morgen?", l[1].Title);
            Assert.Equal("Hallo du", l[0].Messages[0][1]);
            ChatStore.Archive(v, a.Id);
            // An archived chat no longer appears in the list.
            Assert.Single(ChatStore.List(v));
        }
    }
}
