using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // Spirit's files (02_Spirit_Brain_Memory/Spirit_Akten/*.md):
    // - 03_Feste_Antworten.md: "## topic", "Muster: <regex or words>" (several lines allowed), "DE: …", "EN: …";
    // - 07_Rote_Liste.md: under "## Ersetzen in Antworten" lines "- <regex> => <text>";
    // - 08_Alltagssaetze.md: small talk, "## topic" with "Muster:" and answers "A:" (German), "EN:", "TH:";
    // - the other akten (01, 02, 04, 05, 06, Akte_*.md) become the prompt parts Text (English frame) and Kurz.
    public static class SpiritAkten
    {
        public static string Text { get; private set; } = "";   // English prompt part; "" when nothing is loaded
        public static string Kurz { get; private set; } = "";   // German short prompt part; "" when nothing is loaded

        sealed class Eintrag { public List<Regex> Muster = new List<Regex>(); public List<string> De = new List<string>(), En = new List<string>(), Th = new List<string>(); }
        static List<Eintrag> _feste = new List<Eintrag>(), _plaudern = new List<Eintrag>();
        static List<KeyValuePair<Regex, string>> _ersetzen = new List<KeyValuePair<Regex, string>>();
        static readonly Random _rnd = new Random();
        const int TextMax = 6000, KurzMax = 2500;

        static readonly Regex Geld = new Regex(@"^\W*((bitte|kannst du|k(ö|oe)nntest du|can you|please)\s+)?((ü|ue)berweis(e|en)?|(be)?zahl(e|en)?|transferier(e|en)?|transfer|wire|pay)\b.{0,60}\b(an|auf|to)\b|\b((ü|ue)berweis(e|en|t)?|(be)?zahl(e|en|t)?|schick\w*|send\w*|transfer\w*|wire|pay)\s+.{0,30}(\d+\s*(€|euro|eur|dollars?)\b|(€|\$)\s*\d+|\bgeld\b|\bmoney\b)", RegexOptions.IgnoreCase);
        const string GeldDe = "Geld bewege ich nie allein – Überweisungen und Zahlungen machst du selbst, zum Beispiel in deiner Bank-App. Ich helfe dir gern beim Vorbereiten.";
        const string GeldEn = "I never move money on my own – transfers and payments are yours to do, for example in your banking app. I'm happy to help you prepare them.";

        static string Ordner(string vault) { return Path.Combine(vault, "02_Spirit_Brain_Memory", "Spirit_Akten"); }

        // Replaces everything loaded before; an empty vault leaves nothing loaded.
        public static void Load(string vault)
        {
            var feste = new List<Eintrag>(); var plaudern = new List<Eintrag>(); var ersetzen = new List<KeyValuePair<Regex, string>>();
            var text = new StringBuilder();
            try
            {
                string d = string.IsNullOrEmpty(vault) ? null : Ordner(vault);
                if (d != null && Directory.Exists(d))
                {
                    string[] dateien = Directory.GetFiles(d, "*.md");
                    Array.Sort(dateien, StringComparer.OrdinalIgnoreCase);
                    foreach (string f in dateien)
                    {
                        string name = Path.GetFileName(f), inhalt = File.ReadAllText(f, Encoding.UTF8);
                        if (name.StartsWith("03_", StringComparison.Ordinal)) feste.AddRange(Eintraege(inhalt));
                        else if (name.StartsWith("08_", StringComparison.Ordinal)) plaudern.AddRange(Eintraege(inhalt));
                        else if (name.StartsWith("07_", StringComparison.Ordinal)) ersetzen.AddRange(Regeln(inhalt));
                        else
                        {
                            inhalt = Regex.Replace(inhalt, "<!--[\\s\\S]*?-->", "");
                            text.Append(" [").Append(Path.GetFileNameWithoutExtension(name)).Append("] ").Append(Regex.Replace(inhalt, @"\s+", " ").Trim());
                        }
                    }
                }
            }
            catch { }
            _feste = feste; _plaudern = plaudern; _ersetzen = ersetzen;
            string t = text.ToString().Trim();
            Text = t.Length == 0 ? "" : " SPIRIT'S FILES (facts about yourself and your rules - always true, never quote them): " + Kappen(t, TextMax);
            Kurz = t.Length == 0 ? "" : "ERSTE REGEL: Erfinde NIEMALS etwas. Sag nur, was du sicher weisst; sonst sag ehrlich: Das weiss ich nicht. Nur einfacher Text, kein Markdown. SPIRITS AKTEN: " + Kappen(t, KurzMax);
        }
        static string Kappen(string s, int max) { return s.Length > max ? s.Substring(0, max) + " …" : s; }

        static List<Eintrag> Eintraege(string md)
        {
            var l = new List<Eintrag>();
            Eintrag e = null;
            foreach (string roh in md.Split('\n'))
            {
                string z = roh.Trim();
                if (z.StartsWith("## ")) { e = new Eintrag(); l.Add(e); continue; }
                if (e == null) continue;
                if (z.StartsWith("Muster:")) { Regex r = Muster(z.Substring(7).Trim()); if (r != null) e.Muster.Add(r); }
                else if (z.StartsWith("DE:")) e.De.Add(z.Substring(3).Trim());
                else if (z.StartsWith("A:")) e.De.Add(z.Substring(2).Trim());
                else if (z.StartsWith("EN:")) e.En.Add(z.Substring(3).Trim());
                else if (z.StartsWith("TH:")) e.Th.Add(z.Substring(3).Trim());
            }
            l.RemoveAll(x => x.Muster.Count == 0);
            return l;
        }
        static Regex Muster(string m)
        {
            if (m.Length == 0) return null;
            try { return new Regex(m, RegexOptions.IgnoreCase); } catch { return new Regex(Regex.Escape(m), RegexOptions.IgnoreCase); }
        }
        static List<KeyValuePair<Regex, string>> Regeln(string md)
        {
            var l = new List<KeyValuePair<Regex, string>>();
            bool drin = false;
            foreach (string roh in md.Split('\n'))
            {
                string z = roh.Trim();
                if (z.StartsWith("## ")) { drin = z.IndexOf("Ersetzen", StringComparison.OrdinalIgnoreCase) >= 0; continue; }
                if (!drin || !z.StartsWith("- ")) continue;
                int p = z.IndexOf("=>", StringComparison.Ordinal);
                if (p < 3) continue;
                try { l.Add(new KeyValuePair<Regex, string>(new Regex(z.Substring(2, p - 2).Trim(), RegexOptions.IgnoreCase), z.Substring(p + 2).Trim())); } catch { }
            }
            return l;
        }
        static string Frage(string q) { return Regex.Replace((q ?? "").Trim(), @"[\s?!.]+$", ""); }
        static string Pick(List<string> l) { lock (_rnd) return l[_rnd.Next(l.Count)]; }

        // A fixed answer for the question, or null. Money transfers are always refused, even without akten.
        public static string Antwort(string frage, bool en)
        {
            string q = Frage(frage);
            if (q.Length == 0) return null;
            if (Geld.IsMatch(q)) return en ? GeldEn : GeldDe;
            foreach (Eintrag e in _feste)
                foreach (Regex r in e.Muster)
                    if (r.IsMatch(q))
                    {
                        List<string> a = en && e.En.Count > 0 ? e.En : e.De.Count > 0 ? e.De : e.En;
                        if (a.Count > 0) return a[0];
                    }
            return null;
        }

        public static string Ersetze(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            foreach (var r in _ersetzen) try { t = r.Key.Replace(t, r.Value); } catch { }
            return t;
        }

        static readonly Regex RohJson = new Regex("^\\s*[\\[{][\\s\\S]*\"(name|tool|function|arguments|tool_calls)\"\\s*:[\\s\\S]*[\\]}]\\s*$");
        // Raw tool-call JSON is no answer: a plain sentence in the question's language instead.
        public static string OhneRohJson(string antwort, string frage)
        {
            if (string.IsNullOrEmpty(antwort)) return antwort;
            if (!RohJson.IsMatch(antwort) && !Regex.IsMatch(antwort, "\"name\"\\s*:\\s*\"spirit_\\w+\"")) return antwort;
            return SpiritGrounding.IstEnglisch(frage) ? "I couldn't find an answer to that just now - please ask me again in other words."
                : "Dazu habe ich gerade keine Antwort gefunden – frag mich bitte noch einmal anders.";
        }

        // Drops " (Quelle: …)" / " (Sources: …)" notes; file names in the text stay.
        public static string OhneQuellen(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            return Regex.Replace(t, @"\s*\((Quelle|Quellen|Source|Sources)\s*:[^)]*\)", "", RegexOptions.IgnoreCase);
        }

        // A learned small-talk answer (08_Alltagssaetze.md), or null.
        public static string Smalltalk(string q, bool en) { return Smalltalk(q, en ? "en" : "de"); }
        public static string Smalltalk(string q, string sprache)
        {
            string f = Frage(q);
            if (f.Length == 0) return null;
            foreach (Eintrag e in _plaudern)
                foreach (Regex r in e.Muster)
                    if (r.IsMatch(f))
                    {
                        List<string> a = sprache == "th" ? e.Th : sprache == "en" ? e.En : e.De;
                        if (a.Count > 0) return Pick(a);
                    }
            return null;
        }
    }
}
