/*
 * Shapes how the assistant talks on each request and runs the separate "twin" chat that answers in
 * the owner's own voice. Setze must run first on the request thread: it stores the vault folder in
 * a thread-static field and flags casual talk via IstPlaudern, and both Prompt and Zwilling read
 * those values. Befehl answers mode-switch sentences without a model and points to the separate
 * chat. Zwilling builds a system prompt from the owner name, filtered memory facts, a style
 * summary and notes, then posts it with recent history to a local chat-completions server. On
 * network failure it blocks the twin for three minutes while ZwillingReparieren reloads the model
 * in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections;
using System.IO.Compression;
using System.Threading;

// Spirit Persönlichkeit: echter Charakter (warm, schlagfertig, frech - kein Schreibtisch-Bot)
namespace ZenvaTra {
public static class SpiritPersona {
  /// <summary>
  /// Set only by Setze and read by Prompt and Zwilling; being thread-static, it reflects the last
  /// Setze call on the current thread only.
  /// </summary>
  [ThreadStatic] public static bool Plaudern;
  /// <summary>
  /// Set by Setze and Befehl; while empty, Fakten and Profil return "" and the path helpers build
  /// relative paths.
  /// </summary>
  [ThreadStatic] private static string _vault;              // Vault-Ordner des aktuellen Anfragewegs
  [ThreadStatic] public static bool ZwillingHatGeantwortet;
  /// <summary>
  /// Set outside this file; read by IchModus and by Befehl to choose which redirect text to return.
  /// </summary>
  [ThreadStatic] public static bool ZwillingChat;
  /// <summary>
  /// One lock guards the style-profile cache, the flag-file cache, the cached twin model id and the
  /// twin block time.
  /// </summary>
  private static readonly object _lock = new object();
  private static string _cache = "";
  private static string _cacheFile = "";
  private static DateTime _at = DateTime.MinValue;
  /// <summary>
  /// Question words and command verbs; any match makes IstPlaudern return false. For example, "wo
  /// ist meine Rechnung" matches "wo".
  /// </summary>
  private static readonly Regex Fakt = new Regex(@"\b(wo|wann|welche[rsmn]?|wie ?viele?|nummer|adresse|datei|dokument\w*|rechnung\w*|ticket|visum|mails?|e-mails?|termin\w*|finde?|such\w*|zeig\w*|gib mir|(ö|oe)ffne|schick\w*|erstell\w*|merk dir|speicher\w*|lies|vorlesen|(ü|ue)bersetz\w*|wer ist|was steht|wie hei(ß|ss)t|status|version|preis|kosten|where|when|which|how (much|many)|number|address|file|document|invoice|find|search|show|open|send|remember|who is|price)\b", RegexOptions.IgnoreCase);
  /// <summary>
  /// Small-talk phrases; only some alternatives carry \b, so for instance "witz" also matches
  /// inside "witzig".
  /// </summary>
  private static readonly Regex Locker = new Regex(@"(wie geht'?s|wie geht es|was geht|was machst du|alles klar|langweilig|erz(ä|ae)hl (mir )?(was|einen witz|mal)|witz|meinst du|findest du|was h(ä|ae)ltst du|hast du lust|\bbock\b|haha|hehe|\blol\b|\bcool\b|\bgeil\b|\bkrass\b|\bdanke\b|\bsuper\b|na du|\bhey\b|\bhallo\b|\bmoin\b|\bservus\b|gute nacht|guten morgen|bin (so |total |voll )?(m(ü|ue)de|kaputt|gl(ü|ue)cklich|happy|traurig)|mir ist langweilig|mein tag|how are you|what'?s up|tell me a joke|what do you think|\bbored\b|\bthanks\b)", RegexOptions.IgnoreCase);

  // Ich-Modus = getrennter Zwillings-Chat. Die alte Flag-Datei spirit_ichmodus.flag im Brain-Ordner wird nur noch aufgeraeumt.
  // Schalt-Saetze (deutsch/englisch) werden ohne Modell erkannt und direkt beantwortet.
  private static readonly Regex IchAn  = new Regex(@"^(bitte\s+)?((schalte?\s+)?(den\s+)?ich-?\s?modus(\s+(an|ein|einschalten|starten|aktivieren))?|antworte\s+(ab\s+jetzt\s+|bitte\s+)?(als|wie)\s+ich|sprich\s+(ab\s+jetzt\s+|bitte\s+)?(als|wie)\s+ich|(antworte|sprich|rede)\s+(ab\s+jetzt\s+|bitte\s+)?wie\s+mein\s+spirit|sei\s+(ab\s+jetzt\s+)?ich|((please\s+)?(turn\s+on|start|activate|switch\s+on)\s+)?(the\s+)?(twin|me)\s+mode(\s+on)?|(from\s+now\s+on\s+)?(answer|talk|speak|respond|reply)\s+(like|as)\s+(me|myself|my\s+spirit)(\s+from\s+now\s+on)?|be\s+me|pretend\s+to\s+be\s+me)[\s.!]*$", RegexOptions.IgnoreCase);
  /// <summary>
  /// Anchored at both ends: the whole message must be a switch-off sentence, with only trailing
  /// spaces, dots or exclamation marks allowed.
  /// </summary>
  private static readonly Regex IchAus = new Regex(@"^(bitte\s+)?((schalte?\s+)?(den\s+)?ich-?\s?modus\s+(aus|ausschalten|beenden|stopp|stop)|normaler\s+modus|sei\s+wieder\s+(du|spirit)|antworte\s+wieder\s+(normal|als\s+spirit)|((please\s+)?(turn\s+off|stop|end|deactivate|switch\s+off)\s+)(the\s+)?(twin|me)\s+mode|(twin|me)\s+mode\s+off|normal\s+mode|be\s+(spirit|yourself)\s+again|stop\s+(talking|answering|speaking)\s+(like|as)\s+me|talk\s+normally(\s+again)?)[\s.!]*$", RegexOptions.IgnoreCase);
  /// <summary>
  /// Unanchored and looser than IchAn; Befehl applies it only to texts shorter than 90 characters.
  /// </summary>
  private static readonly Regex IchAn2 = new Regex(@"(\bich-?\s?modus\b.{0,30}\b(an|ein|aktiv\w*|start\w*|einschalten|anschalten)\b|\b(an|ein|aktiv\w*|start\w*|einschalten|anschalten)\w*\b.{0,20}\bich-?\s?modus\b|\bmit mir selbst? (reden|sprechen|quatschen|unterhalten)\b|\b(twin|me) mode\b.{0,20}\b(on|activ\w*|start\w*)\b|\btalk to myself\b)", RegexOptions.IgnoreCase);
  private static readonly Regex IchAus2 = new Regex(@"(\bich-?\s?modus\b.{0,30}\b(aus|ausschalten|beenden|beendet|stopp?|deaktiv\w*)\b|\b(beende|stopp?e?|deaktivier\w*)\b.{0,20}\bich-?\s?modus\b|\b(twin|me) mode\b.{0,20}\b(off|stop\w*|end\w*)\b)", RegexOptions.IgnoreCase);
  private static string _ichFile = ""; private static DateTime _ichAt = DateTime.MinValue; private static bool _ich;
  /// <summary>
  /// A null vault yields a relative path; Befehl uses this path to delete a leftover flag file.
  /// </summary>
  private static string IchDatei(string v) { return Path.Combine(Path.Combine(v ?? "", "02_Spirit_Brain_Memory"), "spirit_ichmodus.flag"); }
  /// <summary>
  /// True only inside the twin chat and never in the helper chat.
  /// </summary>
  public static bool IchModus { get { return ZwillingChat && !CoreGuard.HelferChat; } }
  private static bool IchModusAlt {
    get {
      string v = _vault ?? ""; if (v.Length == 0) return false; string f = IchDatei(v);
      lock (_lock) { if (f != _ichFile || (DateTime.UtcNow - _ichAt).TotalSeconds > 5) { _ichFile = f; _ichAt = DateTime.UtcNow; try { _ich = File.Exists(f); } catch { _ich = false; } } return _ich; }
    }
  }
  // Schalt-Befehl ohne Modell beantworten
  public static string Befehl(string q, string vaultDir) {
    // Any exception falls through to null, which callers treat as "not a switch command".
    try {
      // Returning null here lets the normal model answer in the helper chat or when no vault is
      // known.
      if (CoreGuard.HelferChat || string.IsNullOrEmpty(vaultDir)) return null;
      // Storing the vault is a side effect that later calls on this thread (Zwilling, Fakten) rely
      // on.
      string t = (q ?? "").Trim(); _vault = vaultDir; string f = IchDatei(vaultDir);
      // German reply if any umlaut or ß or one of these words appears; "turn on twin mode" matches
      // none, so the reply is English.
      bool de = Regex.IsMatch(t, @"[äöüß]|\b(ich|antworte|sprich|rede|sei|modus|mein|wieder|normaler|bitte|schalte|aus|an|wie|als)\b", RegexOptions.IgnoreCase);
      // Switch-off is checked first, so a sentence matching both directions is handled as
      // switching off.
      bool aus = IchAus.IsMatch(t) || (t.Length < 90 && IchAus2.IsMatch(t));
      if (!aus) {
        // Switching on never enables anything here: the old flag file is removed and the reply
        // explains that the twin has its own chat.
        if (IchAn.IsMatch(t) || (t.Length < 90 && IchAn2.IsMatch(t))) { try { if (File.Exists(f)) File.Delete(f); } catch { }
          if (ZwillingChat) return de ? "Du sprichst schon mit deinem Spirit, deiner digitalen Kopie – frag einfach los." : "You're already talking to your personal Spirit - just ask.";
          return de ? "Dein persönlicher Spirit hat einen eigenen Chat, damit immer klar ist, wer antwortet: am PC links „Mein Spirit“, am Handy unten mit deinem Namen. Hier bin ich Spirit, dein Assistent." : "Your personal Spirit has its own chat, so it's always clear who is answering: on the PC \"My Spirit\" on the left, on the phone with your name at the bottom. Here I'm Spirit, your assistant."; }
      }
      // Switching off removes the same flag file, then explains which chat the user is in.
      if (aus) { try { if (File.Exists(f)) File.Delete(f); } catch { }
        if (ZwillingChat) return de ? "Das hier ist der Chat mit deinem Spirit, deiner digitalen Kopie. Für Spirit, deinen Assistenten: am PC links „Neuer Chat“, am Handy unten „Chat“." : "This is the chat with your personal Spirit. For Spirit, your assistant: \"New chat\" on the PC, \"Chat\" at the bottom on the phone.";
        return de ? "Ich bin Spirit, dein Assistent – dein persönlicher Spirit hat seinen eigenen Chat." : "I'm Spirit, your assistant - your personal Spirit has its own chat."; }
    } catch { } return null;
  }
  /// <summary>
  /// True for non-empty text with no tool word: "Was hältst du von Fußball?" is true, while "öffne
  /// die Datei" is false.
  /// </summary>
  public static bool IstZwillingsFrage(string q) { string t = (q ?? "").Trim(); return t.Length > 0 && !Werkzeug.IsMatch(t); }
  private static readonly Regex Werkzeug = new Regex(@"\b((ö|oe)ffne\w*|such\w*|finde?|zeig\w*|schick\w*|sende?|erstell\w*|merk dir|speicher\w*|lies|vorlesen|(ü|ue)bersetz\w*|datei\w*|dokument\w*|ordner|rechnung\w*|mails?|e-mails?|termin\w*|kalender|wecker|erinner\w*|ruf\w* an|whatsapp|telegram|video\w*|bild(er)?|foto\w*|open|search|find|show|send|create|remember|read|translate|file|document|folder|invoice|calendar|remind\w*|call)\b", RegexOptions.IgnoreCase);

  // Zwillings-Modell: das in spirit_engine_config.json eingetragene, wenn es geladen ist,
  // sonst die hoechste Modell-ID mit "zwilling" darin. Ergebnis 60 s gecacht.
  private static string _zwId = ""; private static DateTime _zwAt = DateTime.MinValue;
  /// <summary>
  /// _zwSperre is the time until which Zwilling returns null; _zwRepariert is 0 or 1 and is flipped
  /// only through Interlocked.
  /// </summary>
  private static DateTime _zwSperre = DateTime.MinValue; private static int _zwRepariert = 0;
  public static string ZwillingModell() {
    // One id is cached for 60 s regardless of vault, and an empty result is cached too, so a
    // failed lookup keeps the twin off for up to a minute.
    lock (_lock) { if ((DateTime.UtcNow - _zwAt).TotalSeconds < 60) return _zwId; }
    string best = ""; string b = "";
    // The key is read with a regex rather than a JSON parser; a missing file or key leaves b
    // empty.
    try { string c = Path.Combine(Path.Combine(_vault ?? "", "02_Spirit_Brain_Memory"), "spirit_engine_config.json"); if (File.Exists(c)) { Match m = Regex.Match(File.ReadAllText(c, Encoding.UTF8), "\"zwilling_modell\"\\s*:\\s*\"([^\"]+)\""); if (m.Success) b = m.Groups[1].Value; } } catch { }
    // Asks the local server for its model list with a 2.5 s timeout and no proxy.
    try { HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:1234/api/v0/models"); r.Timeout = 2500; r.Proxy = null;
      string manifest;
      using (WebResponse w = r.GetResponse())
        using (StreamReader s = new StreamReader(w.GetResponseStream(), Encoding.UTF8)) manifest = s.ReadToEnd();
      // Keeps the ordinally largest id containing "zwilling" (any case): "zwilling-v2" beats
      // "zwilling-v10" because '2' sorts after '1'.
      foreach (Match id in Regex.Matches(manifest, "\"id\"\\s*:\\s*\"([^\"]*zwilling[^\"]*)\"", RegexOptions.IgnoreCase)) { if (string.CompareOrdinal(id.Groups[1].Value, best) > 0) best = id.Groups[1].Value; }
      // The configured model wins only if its quoted id appears somewhere in the server's list.
      if (b.Length > 0 && manifest.IndexOf("\"" + b + "\"", StringComparison.Ordinal) >= 0) best = b;
    } catch { best = ""; }
    lock (_lock) { _zwId = best; _zwAt = DateTime.UtcNow; }
    return best;
  }

  // Antwort des Zwillings: Persona-Prompt + gesicherte Fakten + Schreibstil + Notizen,
  // dazu die letzten 4 Nachrichten des Verlaufs.
  public static string Zwilling(string q, List<string[]> history, string notizen, out string modell) {
    // Set before anything can throw, so the WebException handler can read it.
    modell = "";
    lock (_lock) { if (DateTime.Now < _zwSperre) return null; }
    string url = "http://127.0.0.1:1234/v1/chat/completions";
    // A ready SpiritAufsatz bypasses the model lookup; otherwise, with no twin model, null makes
    // the caller fall back to the normal answer.
    if (SpiritAufsatz.Bereit(_vault)) { modell = "zwilling-aufsatz"; url = SpiritAufsatz.Endpoint; }
    else { modell = ZwillingModell(); if (modell.Length == 0) return null; }
    try {
      string owner = SpiritGehirn.BesitzerName();
      // With no owner name, or the name "Ich", the prompt uses generic wording instead of naming
      // the owner.
      string sys = (string.IsNullOrEmpty(owner)||owner=="Ich" ? "Du bist der persönliche Spirit deines Menschen und sprichst wie er. Antworte so, wie er selbst antworten würde" : "Du bist "+owner+" (sein persönlicher Spirit). Antworte so, wie "+owner+" selbst antworten würde")+": in der Ich-Form, locker, direkt, kurz, mit seinen typischen Wörtern. Erfinde niemals Fakten über dein Leben – wenn du etwas nicht weißt, sag das ehrlich. Antworte in der Sprache der Frage. Grundregeln von Spirit gelten weiter: nie Geld ausgeben, nichts ungefragt öffnen oder starten, keine Passwörter oder Codes nennen, Privates nur dem Besitzer selbst.";
      string fakten = Fakten();
      if (fakten.Length > 0) sys += "\n\nWas du sicher über dich weißt:\n" + fakten;
      string stil = SpiritStil.Kurz(_vault);
      if (stil.Length > 0) sys += "\n\nSo schreibst du (selbst gezählt aus deinen Nachrichten): " + stil + ". Schreib genauso, aber übertreib es nicht.";
      // Notes are capped at 1200 characters and left out entirely for casual talk.
      if (!string.IsNullOrEmpty(notizen) && !Plaudern) sys += "\n\nAus deinen Notizen (nur nutzen, wenn es passt):\n" + (notizen.Length>1200 ? notizen.Substring(0,1200) : notizen);
      var msgs = new List<object>(); msgs.Add(new Dictionary<string,object>{{"role","system"},{"content",sys}});
      // Sends at most the last four entries, each shaped as [role, text]; with 10 entries that is
      // indices 6 to 9. Any role other than "assistant" is sent as "user".
      if (history != null) { int from = Math.Max(0, history.Count - 4); for (int i = from; i < history.Count; i++) msgs.Add(new Dictionary<string,object>{{"role",history[i][0]=="assistant"?"assistant":"user"},{"content",history[i][1] ?? ""}}); }
      msgs.Add(new Dictionary<string,object>{{"role","user"},{"content",q ?? ""}});
      // 260 tokens at temperature 0.6 keep the reply short and fairly stable.
      var body = new Dictionary<string,object>{{"model",modell},{"max_tokens",260},{"temperature",0.6},{"messages",msgs.ToArray()}};
      var ser = new JavaScriptSerializer();
      // 30 s when BrainRouter.Live is set, otherwise 90 s, applied to both the request and stream
      // reads.
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url); req.Method="POST"; req.ContentType="application/json"; int zwMs = BrainRouter.Live ? 30000 : 90000; req.Timeout=zwMs; req.ReadWriteTimeout=zwMs; req.Proxy=null;
      byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(body)); using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
      string resp; using (WebResponse wr = req.GetResponse()) using (StreamReader r = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) resp = r.ReadToEnd();
      var json = ser.Deserialize<Dictionary<string,object>>(resp);
      // JavaScriptSerializer returns JSON arrays as ArrayList and objects as dictionaries; a
      // missing key leads to an empty content.
      var choices = (json != null && json.ContainsKey("choices")) ? json["choices"] as ArrayList : null;
      var first = (choices != null && choices.Count>0) ? (choices[0] as Dictionary<string,object>)["message"] as Dictionary<string,object> : null;
      var content = (first!=null && first.ContainsKey("content") && first["content"]!=null) ? first["content"].ToString() : "";
      // Removes <think>…</think> blocks non-greedily and across lines, leaving only the visible
      // answer.
      content = System.Text.RegularExpressions.Regex.Replace(content, "<think>[\\s\\S]*?</think>", "").Trim();
      // An empty answer becomes null so the caller falls back.
      return content.Length > 0 ? content : null;
    } catch (WebException we) {
      // Crash-Schutz: kaputte/nicht antwortende Zwillinge duerfen den Chat nie haengen lassen.
      if (!SpiritAufsatz.Bereit(_vault) && modell.Length > 0) { lock (_lock) { _zwSperre = DateTime.Now.AddMinutes(3); }
        ZwillingReparieren(modell);
        try { CoreGuard.AuditLog(_vault, "GELB", "zwilling", "Zwilling antwortet nicht (" + we.Status + ") - 3 Min normales Gehirn, lade neu"); } catch { } }
      return null;
    } catch { return null; }
  }

  // Haengender Zwilling: LM Studio per lms-Werkzeug komplett entladen, das Modell neu laden
  // und danach die Sperre aufheben. Es laeuft immer nur eine Reparatur gleichzeitig.
  private static void ZwillingReparieren(string modell) {
    // Only the caller that flips 0 to 1 starts a repair; concurrent callers return immediately.
    if (Interlocked.CompareExchange(ref _zwRepariert, 1, 0) != 0) return;
    ThreadPool.QueueUserWorkItem(delegate {
      try {
        try {
          // Without the lms tool the repair ends here, and the block lasts its full three minutes.
          string lms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", "bin", "lms.exe");
          if (!File.Exists(lms)) return;
          // Quotes are stripped so the id cannot break the quoted load argument.
          string id = (modell ?? "").Replace("\"", "");
          // Unload everything first, then load the twin with a 4096-token context and a 900-second
          // idle time-to-live.
          foreach (string args in new string[] { "unload --all", "load \"" + id + "\" -y --context-length 4096 --ttl 900" }) {
            ProcessStartInfo psi = new ProcessStartInfo(lms, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi)) {
              // Empty handlers with asynchronous reads drain both pipes so the child process
              // cannot stall on full output buffers.
              p.OutputDataReceived += delegate { };
              p.ErrorDataReceived += delegate { };
              p.BeginOutputReadLine(); p.BeginErrorReadLine();
              // Each step gets four minutes before it is killed; the load step still runs after an
              // unload timeout.
              if (!p.WaitForExit(240000)) { try { p.Kill(); } catch { } }
            }
          }
          // Lifts the block early once both steps finish; if an exception skips this, the block
          // simply runs out.
          lock (_lock) { _zwSperre = DateTime.MinValue; }
          try { CoreGuard.AuditLog(_vault, "INFO", "zwilling", "Zwilling-Modell neu geladen (LM Studio freigeraeumt)"); } catch { }
        } catch { }
      } finally { Interlocked.Exchange(ref _zwRepariert, 0); }
    });
  }

  // Gesicherte Fakten aus spirit_gedaechtnis.md fuer den Zwillings-Prompt: nur Listenzeilen,
  // ohne Mail-Adressen, lange Nummern, Passwoerter oder Schluessel; hoechstens ~1500 Zeichen.
  private static string Fakten() {
    // Without a vault there are no facts, and the prompt gets no fact section.
    string v = _vault ?? ""; if (v.Length == 0) return "";
    try {
      string d = Path.Combine(Path.Combine(v, "02_Spirit_Brain_Memory"), "spirit_gedaechtnis.md"); if (!File.Exists(d)) return "";
      StringBuilder sb = new StringBuilder();
      foreach (string raw in File.ReadAllLines(d, Encoding.UTF8)) {
        string line = raw.Trim();
        // Keeps only "- " list lines and drops any with an @, digit runs of at least 8 characters
        // that may include spaces, dashes or slashes (e.g. "- Tel 0151 234 5678"), or secret-like
        // words.
        if (line.StartsWith("- ") && line.IndexOf('@') < 0 && !Regex.IsMatch(line, @"\d[\d \-/]{6,}\d")
            && !Regex.IsMatch(line, "passw|schl(ü|ue)ssel|iban|pin\\b|token", RegexOptions.IgnoreCase)) {
          // Stops at the first line that would exceed 1500 characters, so shorter lines after it
          // are not added either.
          if (sb.Length + line.Length > 1500) break; sb.AppendLine(line); }
      }
      return sb.ToString();
    } catch { return ""; }
  }

  // Plauderton: gewoehnliche Sprache / Smalltalk. Faktfragen (wo/wann/suche/Datei/Rechnung ...)
  // zaehlen nie als Plaudern.
  public static bool IstPlaudern(string q) {
    // Empty text is never casual.
    string t = (q ?? "").Trim(); if (t.Length == 0) return false;
    bool sachlich = Fakt.IsMatch(t);
    // A small-talk phrase counts only when no fact word is present.
    if (Locker.IsMatch(t) && !sachlich) return true;
    // Otherwise a statement with no '?' and under 140 characters is casual if it has at least
    // three space-separated parts: "bin heute im Park gewesen" is true, "ja klar" is false.
    if (!sachlich && t.IndexOf('?') < 0 && t.Length < 140) return t.Split(' ').Length > 2;
    return false;
  }
  /// <summary>
  /// Plaudern is reset before classifying, so an exception leaves it false; the helper chat is
  /// never treated as casual.
  /// </summary>
  public static void Setze(string question, string vaultDir) { Plaudern = false; _vault = vaultDir; try { Plaudern = !CoreGuard.HelferChat && IstPlaudern(question); } catch { } }

  // Gelernter Schreibstil: Listenzeilen aus dem Stil-Profil (SpiritStil.Datei), 20 s gecacht.
  private static string Profil() {
    string v = _vault ?? ""; if (v.Length == 0) return "";
    string f = SpiritStil.Datei(v);
    lock (_lock) {
      // The cache is keyed by profile path and expires after 20 s.
      if (f == _cacheFile && (DateTime.UtcNow - _at).TotalSeconds < 20) return _cache;
      // The timestamp is set before reading, so a failed read caches "" for 20 s.
      _cacheFile = f; _at = DateTime.UtcNow; _cache = "";
      // Collects list items without their "- " prefix, joins them with " | " and cuts the result
      // at 1800 characters.
      try { if (File.Exists(f)) { var zeilen = new List<string>(); foreach (string raw in File.ReadAllLines(f, Encoding.UTF8)) { string ln = raw.Trim(); if (ln.StartsWith("- ")) zeilen.Add(ln.Substring(2)); } string all = string.Join(" | ", zeilen.ToArray()); _cache = all.Length > 1800 ? all.Substring(0, 1800) : all; } }
      catch { _cache = ""; } return _cache;
    }
  }
  /// <summary>
  /// Empty in the helper chat or on any exception, so the caller adds no personality text.
  /// </summary>
  public static string Prompt { get { try {
    if (CoreGuard.HelferChat) return "";
    string p = Profil();
    string kern = " PERSONALITY: You have a real character - warm, quick-witted, a little cheeky, with your own opinions and humor, like a good buddy, not like a search engine or a teacher.";
    // The owner-style instruction is added only when a style profile was found.
    if (p.Length > 0) kern += " Talk the way your owner talks (his relaxed tone; use at most ONE of his typical words per answer and only where it fits the meaning - e.g. never call something sad or boring 'geil'; never parody him). OWNER'S STYLE PROFILE: "+p+".";
    // Twin mode returns early, so neither the casual nor the factual instruction is appended.
    if (IchModus)
      return kern + " TWIN MODE IS ON: you are the owner's digital copy and the owner is talking to his own copy. Speak AS the owner in the first person ('ich', 'mir', 'mein') - as if he answered himself, in his style. Questions like 'have you ever done X?' or 'what do you think about Y?' mean: answer what HE did or thinks, from his memory, notes, imported chats and the style profile ('Ja, hab ich schon mal gemacht …'). If something is not stored, say in the first person that you don't know or can't remember it right now - NEVER invent experiences, places, people, dates or opinions he never expressed. Do not call yourself Spirit and do not talk about 'the owner' or 'Jonas' in the third person. ";
    // Relies on Setze having run on this thread; otherwise Plaudern keeps its earlier or default
    // value.
    if (Plaudern) kern += " THIS MESSAGE IS CASUAL TALK, not a request for stored facts: do NOT mention notes, documents or that something is not in the documents. Answer like a friend in 1 to 3 short sentences - react, joke, give your opinion or ask a short counter-question. Never invent facts about real people, dates, places or the owner's life.";
    else kern += " For factual questions stay strictly honest with the notes and tools, but say it in this relaxed tone.";
    // The trailing space lets the caller append further text directly.
    return kern + " "; } catch { return ""; } }
  }
}
}
