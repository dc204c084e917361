using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    /// <summary>
    /// "Wie vertraut kennt mich mein Spirit?" — ein Fortschritts-Balken (0..99 %)
    /// aus deinem eigenen Verlauf. Liest nur aus Vault, Gedaechtnis-Dateien und
    /// Zwilling-Chats; schreibt nichts.
    /// </summary>
    /// <remarks>
    /// Acht Beitraege mit Kappungen (Punkte, die egal wie viel man tut, nicht weiter
    /// wachsen), zusammen hoechstens 100 Punkte. Daten, Tagebuch und Gespraeche wachsen
    /// logarithmisch, die anderen linear oder ganz/gar nicht. Die Summe wird mit einer
    /// Potenz von 1,3 auf 0..99 abgebildet, damit der Balken etwas strenger wirkt.
    /// </remarks>
    public static class SpiritFortschritt
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, object> _cache;
        private static string _cacheV = "";
        private static DateTime _at = DateTime.MinValue;

        /// <summary>
        /// Ein einzelner Beitrag zum Fortschritts-Balken: Id, zweisprachiger Name, bisher
        /// verdiente Punkte, Hoechstpunkte und ein zweisprachiger Naechste-Schritt-Hinweis.
        /// </summary>
        public class Teil
        {
            public string Id;
            public string NameDe;
            public string NameEn;
            public string TippDe;
            public string TippEn;
            public double Punkte;
            public double Max;
        }

        /// <summary>
        /// Zaehlt die Dateien eines Verzeichnisses (rekursiv), die auf das Muster passen,
        /// und hoert beim Hoechstwert auf.
        /// </summary>
        private static int ZaehleDateien(string dir, string muster, int max)
        {
            int n = 0;
            try
            {
                if (!Directory.Exists(dir)) return 0;
                foreach (string f in Directory.EnumerateFiles(dir, muster, SearchOption.AllDirectories))
                {
                    // Counting stops once max is reached, so the result never exceeds max and
                    // large folders are not walked fully.
                    if (++n >= max) break;
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Prueft bloss, ob ein Dienst antwortet (HTTP-Anfrage mit 600 ms Zeitlimit).
        /// Jede Rueckantwort, auch eine Fehlerantwort, zaehlt als erreichbar.
        /// </summary>
        private static bool Erreichbar(string url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 600;
                // No proxy, so the local address is asked directly.
                req.Proxy = null;
                using (req.GetResponse()) { return true; }
            }
            catch (WebException w) { return w.Response != null; }
            catch { return false; }
        }

        /// <summary>
        /// Liste aller Beitraege mit Namen, bisher verdienten Punkten, jeweiligem Hoechstwert
        /// und einem zweisprachigen Naechste-Schritt-Tipp je Beitrag.
        /// </summary>
        /// <remarks>
        /// Schreibt nichts. Hoechstwerte: Profil 15, Stil 5, Daten 20, Tagebuch 10,
        /// Gespraeche 10, Stimme 10, Training 20, Gesicht 10 – zusammen 100 Punkte.
        /// Merkt sich nebenbei den Zeitpunkt des ersten Zwilling-Gespraechs.
        /// </remarks>
        public static List<Teil> Teile(String vault)
        {
            List<Teil> l = new List<Teil>();
            // With a null vault the path becomes relative to the working directory.
            string mem = Path.Combine(vault ?? "", "02_Spirit_Brain_Memory");
            int nzeil = 0;
            try
            {
                string g = Path.Combine(mem, "spirit_gedaechtnis.md");
                if (File.Exists(g))
                    foreach (string z in File.ReadAllLines(g, Encoding.UTF8))
                    {
                        string t = z.Trim();
                        // Only bullet lines count. Lines phrased as standing rules ("sag immer",
                        // "niemals" …) are skipped, so instructions do not inflate the profile.
                        if (t.StartsWith("- ") && !Regex.IsMatch(t, "(?i)sag immer|niemals|gib niemals|nie als"))
                            nzeil++;
                    }
            }
            catch { }
            l.Add(new Teil { Id = "profil", NameDe = "Grundprofil", NameEn = "Basic profile", Max = 15,
                Punkte = Math.Min(15, nzeil * 1.5),
                TippDe = "Erzähl deinem Spirit von dir („Merk dir: …“) oder sag „Lern mich kennen“.",
                TippEn = "Tell your Spirit about yourself (\"Remember: …\") or say \"Get to know me\"." });
            int nst = 0;
            try
            {
                string p = SpiritStil.Datei(vault);
                if (File.Exists(p))
                    foreach (string z in File.ReadAllLines(p, Encoding.UTF8))
                        if (z.Trim().StartsWith("- ")) nst++;
            }
            catch { }
            l.Add(new Teil { Id = "stil", NameDe = "Deine Art zu reden", NameEn = "Your way of talking", Max = 5,
                Punkte = Math.Min(5, nst),
                TippDe = "Importiere deine Chats – dann lernt dein Spirit, wie du redest.",
                TippEn = "Import your chats - then your Spirit learns how you talk." });
            int nd = ZaehleDateien(Path.Combine(vault ?? "", "05_Brain_Import"), "*.*", 20000);
            l.Add(new Teil { Id = "daten", NameDe = "Deine Daten", NameEn = "Your data", Max = 20,
                Punkte = Math.Min(20, 20.0 * Math.Log10(1 + nd) / Math.Log10(2001)),
                TippDe = "Importiere deine eigenen Daten (Google-Export, Chats, Notizen) unter „Importe“.",
                TippEn = "Import your own data (Google export, chats, notes) under \"Imports\"." });
            int ntg = 0;
            try
            {
                if (Directory.Exists(vault))
                    foreach (string d in Directory.GetDirectories(vault))
                    {
                        string bn = Path.GetFileName(d).ToLowerInvariant();
                        // Every top-level vault folder whose name contains "tagebuch" or "diary"
                        // adds to the count. Each folder is limited to 5000 files on its own.
                        if (bn.Contains("tagebuch") || bn.Contains("diary"))
                            ntg += ZaehleDateien(d, "*.*", 5000);
                    }
            }
            catch { }
            l.Add(new Teil { Id = "tagebuch", NameDe = "Tagebuch & Gedanken", NameEn = "Diary & thoughts", Max = 10,
                Punkte = Math.Min(10, 10.0 * Math.Log10(1 + ntg) / Math.Log10(301)),
                TippDe = "Schreib oder sprich ins Tagebuch – dein Spirit lernt deine Gedanken (bleibt privat auf deinem PC).",
                TippEn = "Write or speak into your diary - your Spirit learns your thoughts (stays private on your PC)." });
            int nnach = 0; DateTime erstes = DateTime.MaxValue;
            try
            {
                foreach (ChatRecord ch in ChatStore.List(vault))
                {
                    // Only twin chats count toward talks and the first-talk date.
                    if (!ch.Zwilling) continue;
                    // Only messages whose role is "user" count; the Spirit's own replies do not.
                    foreach (var m in ch.Messages) if (m[0] == "user") nnach++;
                    DateTime d;
                    // Only the first 15 characters of the id are parsed as a timestamp. Ids
                    // without that prefix are counted for messages but ignored for the date.
                    if (DateTime.TryParseExact(ch.Id.Substring(0, Math.Min(15, ch.Id.Length)), "yyyyMMdd_HHmmss",
                                               null, System.Globalization.DateTimeStyles.None, out d) && d < erstes)
                        erstes = d;
                }
            }
            catch { }
            l.Add(new Teil { Id = "gespraeche", NameDe = "Gespräche mit deinem Spirit", NameEn = "Talks with your Spirit", Max = 10,
                Punkte = Math.Min(10, 10.0 * Math.Log10(1 + nnach) / Math.Log10(501)),
                TippDe = "Rede öfter mit deinem Spirit – je mehr ihr redet, desto besser kennt er dich.",
                TippEn = "Talk to your Spirit more often - the more you talk, the better it knows you." });
            // Either a reachable local voice service or at least one stored .wav file earns the
            // full points.
            bool stimme = Erreichbar("http://127.0.0.1:8797/") || ZaehleDateien(Path.Combine(mem, "Stimme"), "*.wav", 1) > 0;
            l.Add(new Teil { Id = "stimme", NameDe = "Deine Stimme", NameEn = "Your voice", Max = 10,
                Punkte = stimme ? 10 : 0,
                TippDe = "Lies ein paar Minuten vor – dann spricht dein Spirit mit deiner Stimme.",
                TippEn = "Read aloud for a few minutes - then your Spirit speaks with your voice." });
            bool training = SpiritAufsatz.AufsatzDatei(vault) != null || SpiritPersona.ZwillingModell().Length > 0;
            l.Add(new Teil { Id = "training", NameDe = "Training (eigenes Gehirn)", NameEn = "Training (own brain)", Max = 20,
                Punkte = training ? 20 : 0,
                TippDe = "Lass deinen Spirit eine Nacht trainieren – auf deinem PC oder dem PC eines Freundes.",
                TippEn = "Let your Spirit train for one night - on your PC or a friend's PC." });
            if (!training)
                try
                {
                    string tip = SpiritTraining.Satz(vault, true);
                    if (tip.Length > 0)
                    {
                        // The training entry was added last, so the last list index refers to it.
                        l[l.Count - 1].TippDe = tip;
                        l[l.Count - 1].TippEn = SpiritTraining.Satz(vault, false);
                    }
                }
                catch { }
            bool gesicht = ZaehleDateien(Path.Combine(mem, "Zwilling"), "gesicht.*", 1) > 0;
            l.Add(new Teil { Id = "gesicht", NameDe = "Dein Gesicht (Avatar)", NameEn = "Your face (avatar)", Max = 10,
                Punkte = gesicht ? 10 : 0,
                TippDe = "Bald: Lade ein Foto hoch – dann bekommt dein Spirit dein Gesicht.",
                TippEn = "Coming soon: upload a photo - then your Spirit gets your face." });
            _erstesGespraech = erstes;
            return l;
        }

        /// <summary>
        /// Cache leeren, damit der Balken beim naechsten Aufruf neu gerechnet wird.
        /// </summary>
        public static void Vergessen()
        {
            lock (_lock) { _cache = null; }
        }
        /// <summary>
        /// ThreadStatic lets Teile hand the first-talk date to Berechne on the same thread without
        /// touching shared state. A thread that never ran Teile sees DateTime.MinValue here, not
        /// MaxValue.
        /// </summary>
        [ThreadStatic]
        private static DateTime _erstesGespraech;

        /// <summary>
        /// Ganze Prozentzahl 0..99; 100 nur bei voller Punktzahl und wenn das erste
        /// Zwilling-Gespraech mindestens 90 Tage zurueckliegt. Das Ergebnis wird je Vault
        /// 60 Sekunden lang zwischengespeichert (<see cref="Vergessen"/> leert).
        /// </summary>
        /// <param name="vault">Aktuell geöffneter Vault (leer oder null ist zulässig).</param>
        /// <returns>Dictionary mit den Schlüsseln prozent (int), teile (List), tipp_de und
        /// tipp_en (string).</returns>
        public static Dictionary<string, object> Berechne(String vault)
        {
            lock (_lock)
            {
                // The cache is reused only for the same vault string and for under 60 seconds. The
                // lock is not held while computing, so two threads may compute at once, and the
                // last one to store wins.
                if (_cache != null && _cacheV == vault && (DateTime.UtcNow - _at).TotalSeconds < 60)
                    return _cache;
            }
            List<Teil> ts = Teile(vault);
            double sum = 0;
            foreach (Teil t in ts) sum += t.Punkte;
            // The sum is clamped to 0..100, raised to the power 1.3 and scaled to 99. For example,
            // a sum of 50 gives 0.5^1.3 ≈ 0.406, times 99 is 40.2, so 40 %. A sum of 100 gives 99,
            // never 100.
            int prozent = (int)Math.Floor(99.0 * Math.Pow(Math.Max(0, Math.Min(100, sum)) / 100.0, 1.3));
            // Reads the first-talk time that Teile just stored on this thread. This must stay
            // after the Teile call. DateTime.MaxValue means no twin chat had a parseable date, so
            // 100 is never reached then.
            if (sum >= 99.5 && _erstesGespraech != DateTime.MaxValue &&
                (DateTime.Now - _erstesGespraech).TotalDays >= 90.0)
                prozent = 100;
            // Defensive clamp: any value above 99 is pulled back to 99 unless the raw sum reached
            // full score.
            if (prozent > 99 && sum < 99.5) prozent = 99;
            Teil best = null;
            double lueck = 0;
            foreach (Teil t in ts)
            {
                // The avatar is skipped so its tip is never the headline suggestion.
                if (t.Id == "gesicht") continue;
                double offen = t.Max - t.Punkte;
                // The largest open gap wins. A later part must exceed the current best by more
                // than 0.01, so on near ties the earlier part in list order is kept. If every
                // counted part is full, best stays null and the default tip is used.
                if (offen > lueck + 0.01) { lueck = offen; best = t; }
            }
            List<object> lt = new List<object>();
            foreach (Teil t in ts)
                lt.Add(new Dictionary<string, object> {
                    { "id", t.Id }, { "name", Lang.T(t.NameEn, t.NameDe) }, { "name_de", t.NameDe }, { "name_en", t.NameEn },
                    { "punkte", Math.Round(t.Punkte, 1) }, { "max", t.Max },
                    { "tipp_de", t.TippDe }, { "tipp_en", t.TippEn } });
            Dictionary<string, object> r = new Dictionary<string, object> {
                { "prozent", prozent }, { "teile", lt },
                { "tipp_de", (best != null ? best.TippDe : "Dein Spirit kennt dich schon sehr gut. Redet weiter miteinander.") },
                { "tipp_en", (best != null ? best.TippEn : "Your Spirit already knows you very well. Keep talking.") } };
            lock (_lock) { _cache = r; _cacheV = vault; _at = DateTime.UtcNow; }
            return r;
        }
    }
}
