using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Further training of the twin: builds the training data set (chat format, one JSON line a pair:
    // Spirit's message and the owner's reply from the Spirit chats) in 02_Spirit_Brain_Memory/Zwilling/
    // training.jsonl and reports the state. The trainer itself (LoRA on a GPU) is not part of this
    // program; a finished model is served by SpiritAufsatz from Zwilling/*.gguf.
    public static class SpiritTraining
    {
        const int Mindestens = 200;   // own messages before training makes sense
        static Timer _timer;

        static string Ordner(string vault) { return Path.Combine(vault ?? "", "02_Spirit_Brain_Memory", "Zwilling"); }
        static string Datensatz(string vault) { return Path.Combine(Ordner(vault), "training.jsonl"); }

        // Every night between 1 and 6 the data set is built again.
        public static void Start(string vault, Dictionary<string, object> cfg)
        {
            if (_timer != null || string.IsNullOrEmpty(vault)) return;
            _timer = new Timer(delegate { try { if (DateTime.Now.Hour >= 1 && DateTime.Now.Hour < 6) Bauen(vault); } catch { } }, null, 600000, 3600000);
        }

        static int Bauen(string vault)
        {
            var ser = new JavaScriptSerializer();
            var sb = new StringBuilder();
            int n = 0;
            foreach (ChatRecord c in ChatStore.List(vault))
            {
                if (c.Zwilling) continue;
                for (int i = 0; i + 1 < c.Messages.Count; i++)
                    if (c.Messages[i][0] == "assistant" && c.Messages[i + 1][0] == "user" && c.Messages[i + 1][1].Trim().Length >= 2)
                    {
                        sb.Append(ser.Serialize(new Dictionary<string, object> { { "messages", new object[] {
                            new Dictionary<string, object> { { "role", "user" }, { "content", c.Messages[i][1] } },
                            new Dictionary<string, object> { { "role", "assistant" }, { "content", c.Messages[i + 1][1] } } } } })).Append('\n');
                        n++;
                    }
            }
            Directory.CreateDirectory(Ordner(vault));
            File.WriteAllText(Datensatz(vault), sb.ToString(), new UTF8Encoding(false));
            return n;
        }

        // --training-test daten|satz|status
        public static string TestJson(string[] args, string vault)
        {
            string a = args.Length > 1 ? args[1] : "status";
            var o = new Dictionary<string, object> { { "befehl", a } };
            if (a == "daten") { o["paare"] = Bauen(vault); o["datei"] = Datensatz(vault); }
            else if (a == "satz") o["satz"] = Satz(vault, true);
            o["nachrichten"] = SpiritStil.EigeneNachrichten(vault).Count;
            o["datensatz"] = File.Exists(Datensatz(vault));
            o["modell"] = Directory.Exists(Ordner(vault)) && Directory.GetFiles(Ordner(vault), "*.gguf").Length > 0;
            o["trainer"] = false;
            o["ok"] = true;
            return new JavaScriptSerializer().Serialize(o);
        }

        // The next step for the twin; never null.
        public static string Satz(string vault, bool de)
        {
            int n = 0;
            try { n = SpiritStil.EigeneNachrichten(vault).Count; } catch { }
            if (n < Mindestens)
                return de ? "Schreib deinem Spirit noch " + (Mindestens - n) + " Nachrichten oder importiere deine Chats – dann kann er lernen, wie du redest."
                          : "Write " + (Mindestens - n) + " more messages to your Spirit or import your chats – then it can learn how you talk.";
            return de ? "Genug Nachrichten beisammen – dein Spirit kann eine Nacht trainieren, auf einem PC mit Grafikkarte (deinem oder dem eines Freundes)."
                      : "Enough messages – your Spirit can train for a night on a PC with a graphics card (yours or a friend's).";
        }
    }
}
