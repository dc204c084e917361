/*
 * Handles chat requests from the phone and discovers the user's own Windows PCs over Tailscale.
 * Ask has two paths. Helper devices get a small, separate chat whose static router flags are set
 * around the AI call and cleared in finally. Every other request tries, in order, a document
 * lookup, an answer from stored personal data, and then the routed AI. Each result is appended to
 * the chat under _chatLock, saved, and announced through Changed. The PC-network part runs the
 * tailscale CLI, parses its JSON and caches whois verdicts. GleichesKonto relies on PcNetzPeers
 * having filled _pnMeinUser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvaTra {
  public static partial class MobileServer {
    /// <summary>
    /// Scans every stored chat on each call. An empty id skips the scan and returns null, which
    /// makes Ask create a new chat.
    /// </summary>
    static ChatRecord FindChat(string id) {
      if (id.Length == 0) return null;
      foreach (var c in ChatStore.List(_vault)) if (c.Id == id) return c;
      return null;
    }
    /// <summary>
    /// The key joins _devHash and the message id, so equal ids from different devices do not
    /// collide. Ids longer than 64 characters are rejected here and in MerkeAntwortImCache, so they
    /// are never cached.
    /// </summary>
    static Dictionary<string, object> HoleAntwortAusCache(string mid) {
      if (string.IsNullOrEmpty(mid) || mid.Length > 64) return null;
      lock (_chatLock) {
        Dictionary<string, object> a;
        return _msgIdCache.TryGetValue(_devHash + "|" + mid, out a) ? a : null;
      }
    }
    /// <summary>
    /// Eviction is first in, first out. A key enters the order list only the first time it is
    /// stored, so storing an existing id again replaces the answer but keeps its old position.
    /// After 201 distinct ids, the oldest is removed from both the list and the dictionary.
    /// </summary>
    static void MerkeAntwortImCache(string mid, Dictionary<string, object> ant) {
      if (string.IsNullOrEmpty(mid) || mid.Length > 64 || ant == null) return;
      var schl = _devHash + "|" + mid;
      lock (_chatLock) {
        if (!_msgIdCache.ContainsKey(schl)) _msgIdReihenfolge.Add(schl);
        _msgIdCache[schl] = ant;
        while (_msgIdReihenfolge.Count > 200) { var alt = _msgIdReihenfolge[0]; _msgIdReihenfolge.RemoveAt(0); _msgIdCache.Remove(alt); }
      }
    }
    /// <summary>
    /// Pruning runs only when there are more than 50 entries, and it removes only entries older
    /// than 5 minutes. With 60 entries all under 5 minutes old, nothing is removed.
    /// </summary>
    static void TeilSetzen(string mid, string heard, string text) {
      lock (_teile) {
        _teile[mid] = new string[] { heard ?? "", text ?? "" };
        _teileZeit[mid] = DateTime.Now;
        if (_teile.Count > 50) {
          var alt = new List<string>();
          foreach (var kv in _teileZeit) if ((DateTime.Now - kv.Value).TotalMinutes > 5) alt.Add(kv.Key);
          foreach (var a in alt) { _teile.Remove(a); _teileZeit.Remove(a); }
        }
      }
    }
    /// <summary>
    /// _witzRnd is locked because one Random instance is shared between calls. Assistant replies
    /// under 400 characters from the last 12 history entries are collected with newlines flattened.
    /// If the collection exceeds 900 characters, only the last 900 are kept, which are the most
    /// recent replies.
    /// </summary>
    static string WitzZusatz(List<string[]> hist) {
      string thema;
      lock (_witzRnd) thema = WitzThemen[_witzRnd.Next(WitzThemen.Length)];
      var merk = new StringBuilder();
      if (hist != null) for (int i = Math.Max(0, hist.Count - 12); i < hist.Count; i++)
        if (hist[i][0] == "assistant" && !string.IsNullOrEmpty(hist[i][1]) && hist[i][1].Length < 400) merk.Append(" | ").Append(hist[i][1].Replace("\n", " "));
      return "\n\n(Tell a NEW, short, family-friendly joke about the topic '" + thema + "' - never a joke you already told" + (merk.Length > 0 ? " (do not repeat any of these: " + (merk.Length > 900 ? merk.ToString().Substring(merk.Length - 900) : merk.ToString()) + ")" : "") + ".)";
    }
    /// <summary>
    /// Shorthand for a normal request: not offline and not in live short-answer mode.
    /// </summary>
    static Dictionary<string, object> Ask(string chatId, string text, bool free) {
      return Ask(chatId, text, free, false, false);
    }
    // Thai-Assistent: angehaengte lateinische Reste und Notizen aus der Antwort entfernen
    internal static string ThaiSauber(string a) {
      // Text without any character in U+0E00–U+0E7F is returned unchanged, so non-Thai replies are
      // never trimmed.
      if (string.IsNullOrEmpty(a) || !Regex.IsMatch(a, "[\u0E00-\u0E7F]")) return a;
      // CRLF is normalised first so that blank-line paragraph splitting also works on Windows line
      // endings.
      var absaetze = new List<string>(Regex.Split(a.Replace("\r\n", "\n"), @"\n\s*\n"));
      // The loop always keeps at least one paragraph. Example: "สวัสดี\n\nHave a nice day" has a
      // last paragraph with no Thai and with "Hav", so that paragraph is removed.
      while (absaetze.Count > 1) {  // angehaengten lateinischen Rest entfernen
        var letz = absaetze[absaetze.Count - 1].Trim();
        if (letz.Length == 0 || letz.StartsWith("(")) { absaetze.RemoveAt(absaetze.Count - 1); continue; }  // leere Absaetze und Notizen in Klammern weg
        if (Regex.IsMatch(letz, "[\u0E00-\u0E7F]")) break;
        // ein Absatz ohne 3 lateinische Buchstaben in Folge oder mit Link bleibt
        if (!Regex.IsMatch(letz, "[A-Za-z]{3}") || letz.Contains("http")) break;
        absaetze.RemoveAt(absaetze.Count - 1);
      }
      var r = string.Join("\n\n", absaetze.ToArray()).Trim();
      for (int k = 0; k < 3; k++) {  // Notizzeilen in Klammern am Ende abschneiden
        int br = r.LastIndexOf('\n');
        // br <= 0 means a single line is left, and that line is never cut away.
        if (br <= 0) break;
        var zeil = r.Substring(br + 1).Trim();
        if (!zeil.StartsWith("(") || !zeil.EndsWith(")")) break;  // Erklaerung - NICHT abschneiden
        r = r.Substring(0, br).Trim();
      }
      // Removes a trailing parenthetical that begins with an apology or a note. The closing
      // parenthesis is optional, so a note that was cut off is also removed.
      r = Regex.Replace(r, @"\s*\((?:Sorry|Note|I can|I cannot|As an AI)[^)]*\)?\s*$", "").Trim();
      r = Regex.Replace(r, @"\(Don.{0,20}here in Chiang Mai!?\)", "");
      r = Regex.Replace(r, @"[ \t]{2,}", " ").Trim();
      // If the cleanup emptied the text, the original reply is returned instead.
      return r.Length > 0 ? r : a;
    }
    /// <summary>
    /// Outside Thai mode, the target language is English only when _liveLang is "en"; otherwise it
    /// is German. For a question not detected as German, the English hint gets "Answer in English."
    /// spliced in before its ".)" ending, so en must end with ".)". Both callers' strings do.
    /// </summary>
    static string LiveT(string text, string en, string de) {  // Live-Gespraech: Antwort in der Sprache der Frage
      if (Lang.Thai) return "\n\n(Live: ตอบเป็นภาษาไทยสั้นๆ 1-2 ประโยค - answer briefly in Thai, 1-2 spoken sentences.)";
      var ziel = _liveLang == "en" ? "en" : "de";
      var istDe = SpiritSprache.Erkenne(Voice.Clean(text ?? ""), ziel) == "de";
      if (!istDe) return en.Replace(".)", ". Answer in English.)");
      return de;
    }
    static Dictionary<string, object> Ask(string chatId, string text, bool free, bool offline, bool kurz) {
      if (SpiritHelfer.IstHelfer(_dev)) {  // ein Helfer chattet NUR mit Spirit - OHNE Vault, CoreGuard, ohne alles
        var hn = SpiritHelfer.Name(_dev);
        ChatRecord hc = HelferChatErlaubt(chatId) ? FindChat(chatId) : null;  // ohne Vertrauenszusage: immer neuer Einmal-Chat
        var maNeu = hc == null;
        // The title prefix marks family helpers apart from other helpers.
        if (maNeu) { hc = ChatStore.New(); hc.Title = (SpiritHelfer.IstFamilie(_dev) ? "👪 " : "🤝 ") + hn + ": " + ChatStore.Short(text, 40); }
        var hHist = new List<string[]>(hc.Messages);
        // A helper's context is limited to the last 16 messages.
        if (hHist.Count > 16) hHist = hHist.GetRange(hHist.Count - 16, 16);
        string hWho = "";
        var hCfg = _cfg;
        string hOffWho;
        if (offline) hCfg = BrainLibrary.For("offline", _cfg, out hOffWho);
        var hFrage = kurz ? text + LiveT(text, "\n\n(Live voice conversation: answer very briefly in 1-2 short spoken sentences.)", "\n\n(Live-Gespräch per Sprache: antworte sehr kurz in 1-2 kurzen gesprochenen Sätzen.)") : text;
        string hAnt;
        // These flags are static, so they act process-wide for the length of the call. The finally
        // block clears them even when Ask throws.
        CoreGuard.HelferChat = true; BrainRouter.HelferName = hn; BrainRouter.HelferFamilie = SpiritHelfer.IstFamilie(_dev);
        try { hAnt = BrainRouter.Ask(hFrage, hHist, _vault, hCfg, out hWho); }
        catch (Exception e) { hAnt = Lang.T("Error: ", "Fehler: ") + e.GetType().Name; }
        finally { CoreGuard.HelferChat = false; BrainRouter.HelferName = null; BrainRouter.HelferFamilie = false; }
        // The exchange is stored even when the answer is the error text built by the catch.
        lock (_chatLock) { hc.Messages.Add(new string[] { "user", text }); hc.Messages.Add(new string[] { "assistant", hAnt }); ChatStore.Save(_vault, hc); }
        HelferChatMerken(hc.Id);  // Druecker/Chat-Button muessen den Spirit-Chat zeigen - auch ueber Mobilfunk
        SpiritHelfer.Protokoll(_vault, "CHAT " + hn + " (" + hc.Id + "): " + ChatStore.Short(text, 120));
        if (maNeu) SpiritHelfer.MeldeF(_vault, () => hn + Lang.T(" is chatting with Spirit (helper chat - no access to your notes or files). You can read it in your chats.", " chattet mit Spirit (Helfer-Chat - ohne Zugriff auf deine Notizen und Dateien). Du kannst ihn in deinen Chats lesen."), false);
        // The delegate is copied to a local before the null check. Exceptions thrown by the
        // handler are swallowed so they cannot fail the request.
        var hoSt = Changed;
        if (hoSt != null) { try { hoSt(); } catch { } }
        return new Dictionary<string, object> { { "ok", true }, { "id", hc.Id }, { "answer", hAnt }, { "brain", hWho ?? "" }, { "offline", offline }, { "helfer", true } };
      }
      var c = FindChat(chatId);
      if (c == null) {
        // _zwReq decides whether a missing chat is created as a twin chat or as a normal phone
        // chat.
        if (_zwReq) { c = ChatStore.NewZwilling(); c.Title = "👤 " + ChatStore.Short(text, 44); }
        else { c = ChatStore.New(); c.Title = "📱 " + ChatStore.Short(text, 44); }
      }
      // Dokumenten-Assistent: „mein Pass“ heisst „dein Pass“
      // Spirit-Zwilling hat keinen Zugriff auf deine Unterlagen
      Dictionary<string, object> doc = free || c.Zwilling ? null : SpiritDokumente.Finde(text, _vault);
      // "fehlt" means the request named a known document type that is not stored yet. The reply is
      // fixed German text, and this path does not raise Changed.
      if (doc != null && doc.ContainsKey("fehlt")) {
        var was = Convert.ToString(doc["fehlt"]);
        // The article and verb follow the name's ending. "…papiere" or "…unterlagen" give "Deine …
        // liegen", "…urkunde" gives "Deine … liegt", and anything else gives "Dein … liegt". For
        // example, "Reisepass" gives "Dein Reisepass liegt …".
        var mehrz = was.EndsWith("papiere") || was.EndsWith("unterlagen");
        var behStamm = was.EndsWith("urkunde") || was == "Urkunde";
        var sagStamm = (mehrz || behStamm ? "Deine " : "Dein ") + was + (mehrz ? " liegen" : " liegt") + " noch nicht in deinem Dokumente-Fach. Schick mir einfach einmal ein Foto oder PDF davon – dann lege ich es ab und habe es ab sofort immer griffbereit.";
        lock (_chatLock) { c.Messages.Add(new string[] { "user", text }); c.Messages.Add(new string[] { "assistant", sagStamm }); ChatStore.Save(_vault, c); }
        return new Dictionary<string, object> { { "ok", true }, { "id", c.Id }, { "answer", sagStamm }, { "brain", Lang.T("Spirit documents", "Spirit-Dokumente") }, { "offline", false } };
      }
      if (doc != null) {
        // The German reply is chosen on any of these: an umlaut or ß, a German keyword, live
        // language "de", or no live language with text that looks German.
        var beh = Regex.IsMatch(text ?? "", @"[äöüß]|\b(mein|meine|gib|zeig|brauche)\b", RegexOptions.IgnoreCase);
        if (_liveLang == "de" || (string.IsNullOrEmpty(_liveLang) && Tts.LooksGerman(Voice.Clean(text ?? "")))) beh = true;
        var ansDoc = beh ? "Hier ist dein Dokument: " + doc["name"] + ". Tipp auf „Öffnen“, dann siehst du es." : "Here is your document: " + doc["name"] + ". Tap “Open” to see it.";
        lock (_chatLock) { c.Messages.Add(new string[] { "user", text }); c.Messages.Add(new string[] { "assistant", ansDoc }); ChatStore.Save(_vault, c); }
        var ovD = Changed; if (ovD != null) { try { ovD(); } catch { } }
        return new Dictionary<string, object> { { "ok", true }, { "id", c.Id }, { "answer", ansDoc }, { "brain", Lang.T("Spirit documents", "Spirit-Dokumente") }, { "offline", false }, { "docs", new List<object> { doc } } };
      }
      var hist = new List<string[]>(c.Messages);
      // History is capped at 24 messages, and at 6 in live mode to keep spoken answers quick.
      if (hist.Count > 24) hist = hist.GetRange(hist.Count - 24, 24);
      if (kurz && hist.Count > 6) hist = hist.GetRange(hist.Count - 6, 6);
      string who = "";
      var cfg = _cfg;
      ClaudeAboUmschalten();
      var kar = BrainLibrary.ChatTask(text, hist);
      // Offline wins, then "privat" is kept even in live mode, then "live" replaces the classifier
      // result. For example, kurz with kar="code" gives "live", while kurz with kar="privat" stays
      // "privat".
      var kl = offline ? "offline" : (kar == "privat" ? "privat" : (kurz ? "live" : kar));
      string forWho;
      // In free mode no brain is selected, and _cfg passes unchanged to VaultSearch.
      if (!free) cfg = BrainLibrary.For(kl, _cfg, out forWho);
      // The live hint is added only outside free mode.
      var frage = kurz && !free ? text + LiveT(text, "\n\n(Live voice conversation: answer very briefly in 1-2 short spoken sentences, no lists, no markdown, no emojis.)", "\n\n(Live-Gespräch per Sprache: antworte sehr kurz in 1-2 kurzen gesprochenen Sätzen, keine Listen, kein Markdown, keine Emojis.)") : text;
      BrainRouter.Live = kurz;
      if (!free && WitzFrage.IsMatch(text)) frage += WitzZusatz(hist);  // ein Witz wird NIE aus dem Gedaechtnis aufgewaermt
      if (Lang.Thai && !free) frage += "\n\n(Answer in Thai only.)";  // Thai-Assistent
      // Stammdaten: direkte Antwort aus den eigenen Daten
      string stamm = null;
      // The stored-data answer is tried first. Any exception leaves stamm null, so the request
      // falls through to the AI.
      try { if (!free && !c.Zwilling) stamm = CoreGuard.StammdatenAntwort(text, _vault); } catch { }
      string ant;
      if (stamm != null) { ant = stamm; }
      else if (offline && !free && BrainRouter.EffectiveLocal(_cfg) == null) { ant = Lang.T("Offline mode needs a local AI on your PC. Please start LM Studio or Ollama - or switch offline mode off.", "Für den Offline-Modus braucht dein PC eine lokale KI. Bitte LM Studio oder Ollama starten - oder Offline ausschalten."); }
      else { WhatsApp.HandyLink = null; BrainRouter.KiLink = null; BrainRouter.KiName = null;
      SpiritAufraeumen.ImChat = true;
      SpiritPersona.ZwillingChat = c.Zwilling;
      // After the router answer, the class label from BrainLibrary.Label is appended to the brain
      // name.
      try { ant = free ? VaultSearch.Answer(text, _vault, _cfg) : BrainRouter.Ask(frage, hist, _vault, cfg, out who); if (!free) who = (who ?? "") + BrainLibrary.Label(kl); }
      catch (Exception e) { ant = Lang.T("Error: ", "Fehler: ") + e.Message; }
      finally { SpiritPersona.ZwillingChat = false; BrainRouter.Live = false; SpiritAufraeumen.ImChat = false; }
      // Wissensluecke merken: "Mein X?" ohne Antwort
      try { if (!free && !c.Zwilling && ant != null && Regex.IsMatch(text ?? "", @"\b(mein|meine|meinen|meinem|meiner|my)\b.*\?\s*$", RegexOptions.IgnoreCase) && Regex.IsMatch(ant, @"(nicht gefunden|weiß ich (leider )?nicht|steht nicht|keine (Notiz|Information)|don'?t know|couldn'?t find|not in your)", RegexOptions.IgnoreCase)) SpiritFragen.Luecke(_vault, text); } catch { }
      } if (Lang.Thai && !free) ant = ThaiSauber(ant);
      lock (_chatLock) {
        // NummerEinmal runs under the chat lock. If it throws, the answer is kept as it was.
        try { ant = SpiritAssistentLokal.NummerEinmal(ant); } catch { }
        c.Messages.Add(new string[] { "user", text });
        c.Messages.Add(new string[] { "assistant", ant });
        ChatStore.Save(_vault, c);
      }
      var st = Changed; if (st != null) { try { st(); } catch { } }
      var r = new Dictionary<string, object> { { "ok", true }, { "id", c.Id }, { "answer", ant }, { "brain", free ? Lang.T("Vault (free)", "Unterlagen") : (who ?? "") }, { "offline", offline && !free } };
      // Uebergabe an eine grosse KI (Claude-Chat): das Handy bekommt einen Link zum Weiterfragen.
      try {
        // A handoff link is produced only when all of these hold: no link yet, not live, not
        // offline, not free, not a helper chat, no "_zw" in the chat id, the question needs deeper
        // thinking, and the chosen brain is not a large one.
        if (string.IsNullOrEmpty(BrainRouter.KiLink) && !kurz && !offline && !free && !CoreGuard.HelferChat
            && (c.Id ?? "").IndexOf("_zw", StringComparison.Ordinal) < 0
            && BrainRouter.Nachdenken(text) && !BrainRouter.GrossesGehirn(cfg)) {
          string kiName;
          BrainRouter.KiLink = BrainRouter.KiUebergabe(text, _cfg, out kiName); BrainRouter.KiName = kiName;
          r["ki_art"] = "weiter";
        }
      } catch { }
      // Both links are copied into the response and then cleared, so a later request cannot resend
      // them. The name falls back to "Claude".
      if (!string.IsNullOrEmpty(BrainRouter.KiLink)) { r["ki_q"] = text; r["ki"] = BrainRouter.KiLink; r["ki_name"] = BrainRouter.KiName ?? "Claude"; BrainRouter.KiLink = null; }
      if (!string.IsNullOrEmpty(WhatsApp.HandyLink)) { r["wa"] = WhatsApp.HandyLink; WhatsApp.HandyLink = null; }
      return r;
      }
    // ─── Spirit PC-Netz: eigene Windows-Geraete im Tailnet ───────────────────────
    // Peers kommen aus "tailscale status --json", nur Geraete desselben Kontos.
    // Der gemeinsame Schluessel liegt als Datei im Vault. Harter Aus-Schalter: pcnetz=aus.
    static bool PcNetzAn() { return _cfg == null || !_cfg.ContainsKey("pcnetz") || Convert.ToString(_cfg["pcnetz"]).ToLowerInvariant() != "aus"; }
    /// <summary>
    /// The key is cached in _pnKey. A stored value is reused only if it has at least 24 characters
    /// after trimming; otherwise a new one is generated and written. If writing fails, the new key
    /// is still returned but lasts only for this process.
    /// </summary>
    public static string PcNetzSchluessel() {
      if (_pnKey != null) return _pnKey;
      var datei = Path.Combine(_vault ?? "", "02_Spirit_Brain_Memory", "pcnetz_schluessel.txt");
      try { if (File.Exists(datei)) { var v = File.ReadAllText(datei).Trim(); if (v.Length >= 24) { _pnKey = v; return v; } } } catch { }
      var neu = Rnd(40);
      try { Directory.CreateDirectory(Path.GetDirectoryName(datei)); File.WriteAllText(datei, neu); } catch { }
      _pnKey = neu; return neu;
    }
    /// <summary>
    /// Returns null when the executable is not found, the process cannot run, or no JSON object
    /// appears in its output. Output is read to its end before the 10-second wait.
    /// </summary>
    static Dictionary<string, object> TsJson(string args) {
      var exe = TsExe(); if (exe == null) return null;
      string txt = "";
      try {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = false, StandardOutputEncoding = Encoding.UTF8 };
        using (var p = Process.Start(psi)) { txt = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); }
      } catch { return null; }
      // Only the span from the first '{' to the last '}' is parsed, so text around the JSON is
      // ignored.
      int a = txt.IndexOf('{'), b = txt.LastIndexOf('}');
      if (a < 0 || b <= a) return null;
      try { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(txt.Substring(a, b - a + 1)); } catch { return null; }
    }
    /// <summary>
    /// Returns "" for a null dictionary, a missing key or a null value, so callers can compare
    /// strings without null checks.
    /// </summary>
    static string D(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
    /// <summary>
    /// Returns null when the key is missing or its value is not a nested object.
    /// </summary>
    static Dictionary<string, object> DD(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
    /// <summary>
    /// As a side effect, records the own UserID and the first own Tailscale IP, which GleichesKonto
    /// depends on. Peers are kept only if they share that UserID, run Windows and have an IP.
    /// </summary>
    static List<Dictionary<string, object>> PcNetzPeers() {
      var ls = new List<Dictionary<string, object>>();
      var j = TsJson("status --json"); if (j == null) return ls;
      var self = DD(j, "Self"); if (self == null) return ls;
      _pnMeinUser = D(self, "UserID");
      var sIps = DD(j, "Self") != null && self.ContainsKey("TailscaleIPs") ? self["TailscaleIPs"] as ArrayList : null;
      if (sIps != null && sIps.Count > 0) _pnMeineIp = Convert.ToString(sIps[0]);
      var peer = DD(j, "Peer"); if (peer == null) return ls;
      foreach (var o in peer.Values) {
        var n = o as Dictionary<string, object>; if (n == null) continue;
        if (D(n, "UserID") != _pnMeinUser) continue;                    // nur eigene Geraete
        if (D(n, "OS").ToLowerInvariant() != "windows") continue;       // nur Windows-Geraete
        var ips = n.ContainsKey("TailscaleIPs") ? n["TailscaleIPs"] as ArrayList : null;
        if (ips == null || ips.Count == 0) continue;
        var dns = D(n, "DNSName").TrimEnd('.');
        // The host is the DNS name without its trailing dot, falling back to the first IP. The
        // boolean Online serialises as "True", so it is compared in lower case.
        ls.Add(new Dictionary<string, object> { { "name", D(n, "HostName") }, { "ip", Convert.ToString(ips[0]) }, { "host", dns.Length > 0 ? dns : Convert.ToString(ips[0]) }, { "online", D(n, "Online").ToLowerInvariant() == "true" } });
      }
      return ls;
    }
    // Router-Schutz: "tailscale whois" bestaetigt, dass eine 100.x-Adresse zu DEINEM eigenen Konto
    // gehoert - ein fremdes Heimnetz, das eine 100.x-Adresse nutzt, waere ein anderes Konto.
    static bool GleichesKonto(string ip) {
      // Only dotted IPv4 text beginning with "100." is checked; anything else is rejected without
      // running tailscale.
      if (string.IsNullOrEmpty(ip) || !ip.StartsWith("100.")) return false;
      if (!Regex.IsMatch(ip, @"^100\.\d{1,3}\.\d{1,3}\.\d{1,3}$")) return false;
      // Cached verdicts last 10 minutes when positive and 1 minute when negative, so a newly added
      // device is checked again soon.
      lock (_pnLock) { KeyValuePair<bool, DateTime> k; if (_pnWhois.TryGetValue(ip, out k) && DateTime.Now < k.Value) return k.Key; }
      bool gut = false;
      try {
        // Loads the own UserID on first use. If it is still empty afterwards, the result is false.
        if (string.IsNullOrEmpty(_pnMeinUser)) PcNetzPeers();
        var j = TsJson("whois --json " + ip);
        var node = DD(j, "Node");
        // The address passes only when whois reports a node whose User equals the own UserID.
        gut = node != null && !string.IsNullOrEmpty(_pnMeinUser) && D(node, "User") == _pnMeinUser;
      } catch { gut = false; }
      lock (_pnLock) _pnWhois[ip] = new KeyValuePair<bool, DateTime>(gut, DateTime.Now.AddMinutes(gut ? 10 : 1));
      return gut;
    }
  }
}
