/*
 * Chooses and records the one question Spirit offers the owner each day, and builds the weekly "So
 * kenne ich dich" review. SpiritTagesfrage.Heutige loads the day's state (datum, art, id, fertig)
 * from tagesfrage.json. It then either re-offers today's unanswered question or picks a new one,
 * trying the weekly review, then an open profile proposal, then a catalog question, and saves the
 * choice. Antwort checks a reply against the saved id, acts on it and marks the day done.
 * SpiritWoche collects accepted proposals and answered catalog questions as points with "p:" or
 * "f:" ids, keeps the date of the last seen review in woche_stand.txt, and rewrites
 * So_kenne_ich_dich.md.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // -----------------------------------------------------------------
    // Spirit darf pro Tag hoechstens EINE Frage stellen.
    // Eine heute schon gestellte, offene Frage wird weiter angeboten.
    // Sonst je Anlass: (1) Wochenrueckblick ("So kenne ich dich"),
    // (2) eine offene angebotene Brain-Profilzeile, (3) eine leere
    // Frage aus dem Fragenkatalog. Antwort ueber den ehrlichen
    // Zustimmen-Knopf bzw. beim Katalog in den Chat.
    // Alles ueberspringbar.
    // -----------------------------------------------------------------
    public static class SpiritTagesfrage
    {
        /// <summary>
        /// Serialises Heutige and the state-changing part of Antwort, so their read-modify-write
        /// cycles on tagesfrage.json do not interleave.
        /// </summary>
        static readonly object Lck = new object();
        // Schalter: Tagesfrage abgeschaltet
        public static bool Aus = true;

        static string Datei(string vault)
        {
            return Path.Combine(Path.Combine(vault, "02_Spirit_Brain_Memory"), "tagesfrage.json");
        }

        /// <summary>
        /// The local date as yyyy-MM-dd, compared as a string with the stored "datum", so the day
        /// rolls over at local midnight.
        /// </summary>
        static string Heute() { return DateTime.Now.ToString("yyyy-MM-dd"); }

        /// <summary>
        /// A missing, unreadable or null-parsing file yields an empty dictionary, which Heutige
        /// treats as "no question yet today".
        /// </summary>
        static Dictionary<string, object> Laden(string vault)
        {
            try
            {
                string p = Datei(vault);
                if (File.Exists(p))
                {
                    JavaScriptSerializer s = new JavaScriptSerializer();
                    Dictionary<string, object> d = s.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
                    if (d != null) return d;
                }
            }
            catch { }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Uses the same temp-file-then-replace pattern as the other writers. Errors are swallowed,
        /// so after a failed save the next call simply sees the old state.
        /// </summary>
        static void Speichern(string vault, Dictionary<string, object> d)
        {
            try
            {
                string p = Datei(vault);
                string tmp = p + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
                if (File.Exists(p)) { File.Replace(tmp, p, null); } else { File.Move(tmp, p); }
            }
            catch { }
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value all become "", so the comparisons never
        /// throw. A stored true comes back from the serializer as a boolean and reads as "True".
        /// </summary>
        static string S(Dictionary<string, object> d, string k)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return "";
            return o.ToString();
        }

        /// <summary>
        /// The "no question" result: ok is true and frage is null.
        /// </summary>
        static Dictionary<string, object> Leer()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true; r["frage"] = null;
            return r;
        }

        public static Dictionary<string, object> Heutige(string vault, Dictionary<string, object> cfg, bool de)
        {
            // While Aus is true, every call returns the empty result before touching the file.
            if (String.IsNullOrEmpty(vault) || Aus) return Leer();
            lock (Lck)
            {
                Dictionary<string, object> h = Laden(vault);
                // heute schon dran und Besitzer hat geantwortet -> keine zweite Frage
                if (S(h, "datum") == Heute() && S(h, "fertig") == "True") return Leer();

                string art = ""; string fid = ""; string text = ""; string stufe = "";
                List<BrainProfileProposal> offene = new List<BrainProfileProposal>();
                // Only open proposals not marked Ueberholt are candidates, kept in the order that
                // SpiritCharakter.Ordnen gives.
                foreach (BrainProfileProposal p in SpiritCharakter.Ordnen(SpiritBrainImport.GetProfileProposals(vault, false)))
                    if (p.State == "open" && !p.Ueberholt) offene.Add(p);
                // 1) heute schon gestellte Frage (Vorschlag oder Katalog-Wahl) weiter anbieten
                if (S(h, "datum") == Heute() && S(h, "art") == "vorschlag")
                {
                    // Today's proposal is re-offered only if it is still open. Once it has been
                    // decided elsewhere it drops out, and a new question is picked below.
                    foreach (BrainProfileProposal p in offene)
                        if (p.Id == S(h, "id")) { art = "vorschlag"; fid = p.Id; text = SpiritCharakter.FrageSatz(p, de); stufe = p.Stufe; }
                }
                // A catalog question chosen today is re-offered as long as KatalogText still finds
                // it.
                if (S(h, "datum") == Heute() && S(h, "art") == "katalog")
                {
                    string kt = SpiritFragen.KatalogText(vault, S(h, "id"), de);
                    if (kt != null) { art = "katalog"; fid = S(h, "id"); text = KatalogSatz(kt, de); }
                }
                // 2) erst wenn nichts Offenes da ist: Wochenrueckblick faellig?
                List<Dictionary<string, object>> punkte = null;
                // Once chosen today, the weekly review is kept. Otherwise it is considered only
                // when nothing was found above and Faellig agrees; on a first run, Faellig seeds
                // woche_stand.txt and returns false.
                if (S(h, "datum") == Heute() && S(h, "art") == "woche") { art = "woche"; fid = "woche"; }
                else if (art.Length == 0 && SpiritWoche.Faellig(vault)) { art = "woche"; fid = "woche"; }
                if (art == "woche")
                {
                    punkte = SpiritWoche.Punkte(vault, de);
                    // With no points, the review is dropped and selection falls through to
                    // proposals and the catalog.
                    if (punkte.Count == 0) { art = ""; }
                    else
                    {
                        // The list file is written only when the review is newly chosen today, not
                        // each time the same card is offered again.
                        if (S(h, "art") != "woche" || S(h, "datum") != Heute())
                            SpiritWoche.Schreiben(vault, punkte);
                        text = de ? "So kenne ich dich – das weiß ich sicher über dich. Stimmt alles?"
                                  : "This is how I know you – what I'm sure about. Is it all right?";
                    }
                }
                if (art.Length == 0)
                {
                    // 3) offene Profilzeile
                    BrainProfileProposal pick = SpiritCharakter.WaehleTagesfrage(offene);
                    // WaehleTagesfrage picks from the same open list. Stufe is filled only for
                    // proposals.
                    if (pick != null) { art = "vorschlag"; fid = pick.Id; text = SpiritCharakter.FrageSatz(pick, de); stufe = pick.Stufe; }
                }
                // Last resort is the next catalog question. If there is none either, the method
                // returns the empty result.
                if (art.Length == 0) { string kid, ktext; if (SpiritFragen.NaechsteKatalogFrage(vault, cfg, de, out kid, out ktext)) { art = "katalog"; fid = kid; text = KatalogSatz(ktext, de); } }
                if (art.Length == 0) return Leer();
                // Saved with fertig false on each offer, so later calls on the same day re-offer
                // the same id until Antwort sets fertig.
                h["datum"] = Heute(); h["art"] = art; h["id"] = fid; h["fertig"] = false; Speichern(vault, h);
                Dictionary<string, object> r = new Dictionary<string, object>();
                r["ok"] = true;
                Dictionary<string, object> f = new Dictionary<string, object>();
                f["id"] = fid; f["art"] = art; f["text"] = text; f["stufe"] = stufe;
                if (punkte != null && art == "woche") f["punkte"] = punkte;
                r["frage"] = f;
                return r;
            }
        }

        static string KatalogSatz(string frage, bool de)
        {
            return (de ? "Darf ich dich heute etwas fragen? " : "May I ask you something today? ") + frage;
        }

        public static Dictionary<string, object> Antwort(string vault, string id, string antwort, string entfernen, bool de)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["ok"] = false;
            if (String.IsNullOrEmpty(vault) || String.IsNullOrEmpty(id)) return a;
            // Only "ja" or "yes", ignoring case and surrounding spaces, count as yes. Null, empty
            // or any other text is a no.
            bool ja = (antwort ?? "").Trim().ToLowerInvariant() == "ja" || (antwort ?? "").Trim().ToLowerInvariant() == "yes";
            // Removing a weekly point is handled before the state check and outside Lck. It does
            // not mark the day done, so the owner can strike several points in a row.
            if (id == "woche" && !String.IsNullOrEmpty(entfernen))
            {
                bool ok = SpiritWoche.Korrigieren(vault, entfernen);
                a["ok"] = ok;
                a["text"] = ok ? (de ? "Okay, vergessen." : "Okay, forgotten.")
                               : (de ? "Das finde ich nicht mehr." : "I can't find that any more.");
                return a;
            }
            lock (Lck)
            {
                Dictionary<string, object> h = Laden(vault);
                // The id must match today's stored question. A stale or different id returns ok
                // false and changes nothing.
                if (S(h, "id") != id) return a;
                string art = S(h, "art");
                if (art == "woche")
                {
                    // Either answer marks the review as seen, which restarts the seven-day wait in
                    // Faellig.
                    a["ok"] = true; SpiritWoche.Gesehen(vault);
                    if (ja) a["text"] = de ? "Schön! Dann weiß ich das jetzt sicher. 😊" : "Great! Then I know that for sure now. 😊";
                    else { a["korrigieren"] = true; a["punkte"] = SpiritWoche.Punkte(vault, de);
                           a["text"] = de ? "Tippe auf ✕ bei allem, was nicht stimmt:" : "Tap ✕ on everything that's wrong:"; }
                }
                else if (art == "vorschlag")
                {
                    // Ok reflects DecideProfileProposal, while the reply text depends only on the
                    // answer.
                    bool ok = SpiritBrainImport.DecideProfileProposal(vault, id, ja);
                    a["ok"] = ok;
                    a["text"] = ja ? (de ? "Danke, gemerkt ✓" : "Thanks, noted ✓") : (de ? "Okay, das vergesse ich wieder." : "Okay, I'll forget that.");
                }
                else if (art == "katalog")
                {
                    a["ok"] = true;
                    if (ja)
                    {
                        // A yes starts the catalog question as a chat item. If StarteEinzel
                        // returns null, only the hint text is sent.
                        string f = SpiritFragen.StarteEinzel(vault, id, de);
                        if (f != null) a["chat"] = "❓ " + f;
                        a["text"] = de ? "Antworte einfach im Chat." : "Just answer in the chat.";
                    }
                    else a["text"] = de ? "Okay, ein andermal." : "Okay, another time.";
                }
                // Marks the day done, so Heutige offers nothing more until the date changes. The
                // stored true reloads as "True", which matches the check in Heutige.
                h["fertig"] = true; h["antwort"] = ja ? "ja" : "nein"; h["am"] = DateTime.Now.ToString("s");
                Speichern(vault, h);
                try { CoreGuard.AuditLog(vault, "GRUEN", "tagesfrage", art + " " + (ja ? "ja" : "nein")); } catch { }
                return a;
            }
        }
    }
    // -----------------------------------------------------------------
    // Wochenrueckblick: "So kenne ich dich". Alle sieben Tage fragt
    // Spirit, was er sicher ueber den Besitzer weiss (zustimmen ODER
    // korrigieren) – und schreibt eine lesbare Liste aller Punkte:
    // jede bestaetigte Profilzeile und jede beantwortete Frage.
    // -----------------------------------------------------------------
    public static class SpiritWoche
    {
        static string Mem(string v) { return Path.Combine(v, "02_Spirit_Brain_Memory"); }
        /// <summary>
        /// Holds the yyyy-MM-dd date of the last seen review.
        /// </summary>
        static string Stand(string v) { return Path.Combine(Mem(v), "woche_stand.txt"); }
        public static string Datei(string v) { return Path.Combine(Mem(v), "So_kenne_ich_dich.md"); }

        // [{id, text}] – id "p:<proposalId>" = Profilzeile, "f:<Katalog-ID>" = Frage
        public static List<Dictionary<string, object>> Punkte(string vault, bool de)
        {
            // The two sources have separate try blocks, so a failure in the catalog part keeps the
            // profile points already added.
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            try
            {
                foreach (BrainProfileProposal p in SpiritCharakter.Ordnen(SpiritBrainImport.GetProfileProposals(vault, false)))
                {
                    if (p.State != "accepted") continue;
                    if (p.Ueberholt) continue; // Altversion – der Besitzer ist weiter
                    // In German, DuForm may rephrase the fact. When it returns null, or in
                    // English, the text falls back to Category and Fact with spaces and trailing
                    // periods removed; for example, category Essen with fact " Mag Tee. " gives
                    // "Essen: Mag Tee".
                    string du = de ? SpiritCharakter.DuForm(p.Fact) : null;
                    r.Add(new Dictionary<string, object> { { "id", "p:" + p.Id },
                        { "text", du != null ? du : (p.Category + ": " + p.Fact.Trim().TrimEnd('.')) } });
                }
            }
            catch { }
            try
            {
                // Each entry is read as id, label and answer, and is shown as label – „answer“.
                foreach (string[] e in SpiritFragen.Beantwortete(vault, de))
                    r.Add(new Dictionary<string, object> { { "id", "f:" + e[0] }, { "text", e[1] + " – „" + e[2] + "“" } });
            }
            catch { }
            return r;
        }

        public static bool Faellig(string vault)
        {
            try
            {
                // The stand is set to today, the list is written if any points exist, and false is
                // returned, so the first review is due seven days later at the earliest.
                if (!File.Exists(Stand(vault)))
                {
                    // Erstbetrieb: der Besitzer kennt seinen Spirit schon – keine kuenstliche Verzoegerung
                    Gesehen(vault);
                    List<Dictionary<string, object>> pk = Punkte(vault, true);
                    if (pk.Count > 0) Schreiben(vault, pk);
                    return false;
                }
                if (File.Exists(Stand(vault)))
                {
                    DateTime last;
                    // An unparsable date falls through to the point check, so the review becomes
                    // due at once if there are enough points.
                    if (DateTime.TryParse(File.ReadAllText(Stand(vault)).Trim(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out last))
                        if ((DateTime.Today - last.Date).TotalDays < 7) return false;
                }
                // Due only with at least three points. For example, a review seen six days ago
                // gives 6 < 7 and returns false, while one seen seven days ago with three points
                // returns true.
                return Punkte(vault, true).Count >= 3;
            }
            catch { return false; }
        }

        public static void Gesehen(string vault)
        {
            // Stores only the date, so the week is counted in whole calendar days.
            try { File.WriteAllText(Stand(vault), DateTime.Today.ToString("yyyy-MM-dd")); } catch { }
        }

        // Die lesbare Liste dessen, was Spirit sicher ueber den Besitzer weiss.
        // Quellen: bestaetigte Profil-Vorschlaege + beantwortete Fragen.
        public static void Schreiben(string vault, List<Dictionary<string, object>> punkte)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("# So kenne ich dich\r\n");
                sb.Append("(Stand ").Append(DateTime.Now.ToString("dd.MM.yyyy")).Append(". Nur, was du selbst bestätigt hast. ");
                sb.Append("Stimmt etwas nicht? Tippe bei der Wochenkarte in der App auf „Nein“ und dann auf ✕.)\r\n\r\n");
                // Line breaks inside a point are replaced by spaces so each point stays on a
                // single bullet line.
                foreach (Dictionary<string, object> pk in punkte)
                    sb.Append("- ").Append(Convert.ToString(pk["text"]).Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                {
                    string p = Datei(vault);
                    string tmp = p + ".tmp";
                    // Written to a .tmp file and swapped in. Errors are swallowed and leave the
                    // old list in place.
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(p)) { File.Replace(tmp, p, null); } else { File.Move(tmp, p); }
                }
            }
            catch { }
        }

        // -------------------------------------------------------------
        // Korrektur direkt an der Quelle: Profilzeile widerrufen bzw.
        // Antwort zuruecknehmen, protokollieren und die Liste neu
        // schreiben.
        // -------------------------------------------------------------
        public static bool Korrigieren(string vault, string pid)
        {
            if (String.IsNullOrEmpty(pid)) return false;
            // The text is looked up before revoking, because afterwards the point is no longer in
            // Punkte and could not be named in the log.
            string text = ""; foreach (Dictionary<string, object> pk in Punkte(vault, true)) if (Convert.ToString(pk["id"]) == pid) text = Convert.ToString(pk["text"]);
            {
                bool ok = false;
                // The prefix selects the source: "p:" revokes a profile proposal and "f:"
                // withdraws a catalog answer. Any other id leaves ok false.
                if (pid.StartsWith("p:")) ok = SpiritBrainImport.WiderrufeProfileProposal(vault, pid.Substring(2));
                else if (pid.StartsWith("f:")) ok = SpiritFragen.AntwortZuruecknehmen(vault, pid.Substring(2));
                // On success, the correction is appended to a timestamped log, the list is rebuilt
                // from the reduced points, and an audit entry is made. Each step is guarded on its
                // own.
                if (ok)
                {
                    // Korrekturprotokoll + Liste neu
                    try { File.AppendAllText(Path.Combine(Mem(vault), "So_kenne_ich_dich_korrigiert.md"),
                        "- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " stimmt nicht: " + text + "\r\n", new UTF8Encoding(false)); } catch { }
                    try { Schreiben(vault, Punkte(vault, true)); } catch { }
                    try { CoreGuard.AuditLog(vault, "GRUEN", "so_kenne_ich_dich", "1 Punkt vom Besitzer korrigiert"); } catch { }
                }
                // The result is the source's own success value, regardless of the follow-up
                // writes.
                return ok;
            }
        }
    }
}
