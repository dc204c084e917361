/*
 * Tidies loose files at the top level of Desktop, Downloads and Documents into fixed per-type
 * folders through a chat dialogue, and can undo that. Befehl is the entry point. A tidy request
 * makes Planen build entries of source path, target folder and category key, which stay in static
 * fields under _lock with their time and numbered group order until a later reply picks groups.
 * Auswahl turns that reply into categories, and Ausfuehren moves the files and writes a JSON log
 * under the vault. Undo requests pass through WillZurueck and SeitAus to Rueckgaengig, which moves
 * logged files back and renames each processed log with a .zurueckgeholt suffix; ZurueckDatei does
 * this for one named log, SicherungsListe lists logs for a UI, and Angebot appends a one-time
 * suggestion to a chat reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra {
public static class SpiritAufraeumen {
  // ==== FUNKTION „Aufräumen“ ============================================= 4.0.0 ====
  // Räumt Desktop/Downloads/Dokumente nach Dateityp in feste Standard-Ordner.
  // Sicherheit: Plan → Vorschau → Bestätigung; Rückgängig-Protokoll; keine
  // versteckten/System-/Programmdateien/Verknüpfungen/Ordner/neuen Dateien;
  // nichts endgültig löschen; niemals gleichzeitig starten.
  static List<string[]> _plan; static DateTime _planZeit = DateTime.MinValue;
  /// <summary>
  /// Guards _plan, _planZeit and _gruppen, which carry the pending plan from the reply that shows
  /// it to the user's answer in a later call.
  /// </summary>
  static readonly object _lock = new object();
  /// <summary>
  /// Each thread has its own copy, defaulting to false, so Angebot only offers on a thread that set
  /// it.
  /// </summary>
  [ThreadStatic]
  public static bool ImChat;            // SpiritClient kennzeichnet als Ausführer des Chat-Threads
  /// <summary>
  /// A tidy verb followed later by a target word, or the reverse order, or the English forms; e.g.
  /// "Räum meinen PC auf" matches via "räum" … "pc".
  /// </summary>
  static readonly Regex Auf = new Regex("\\b(r[äa]um\\w*|aufr[äa]um\\w*|sortier\\w*|ordne?)\\b.*\\b(pc|computer|rechner|desktop|downloads?|dateien|ordner|dokumente)\\b|\\b(pc|computer|rechner|desktop|downloads?)\\b.*\\b(aufr[äa]umen|sortieren)\\b|\\b(clean ?up|tidy( up)?|organi[sz]e)\\b.*\\b(pc|computer|desktop|downloads?|files)\\b", RegexOptions.IgnoreCase);
  /// <summary>
  /// Anchored at the start: an affirmative word, then at most 30 more characters to the end, so
  /// "ja, mach das bitte" matches but a long sentence starting with "ok" does not.
  /// </summary>
  static readonly Regex Ja = new Regex("^\\s*(ja|jap|jo|okay|ok|klar|gerne?|mach( das| es)?|los|yes|sure|do it|go)\\b.{0,30}$", RegexOptions.IgnoreCase);
  /// <summary>
  /// Matched anywhere in the message, not just at the start.
  /// </summary>
  static readonly Regex Nein = new Regex("\\b(nein|nicht|danke|sp[äa]ter|no|not|later|thanks)\\b", RegexOptions.IgnoreCase);
  // Eindeutig: „rückgängig“/„zurück“ mit Aufräum- oder Zeitbezug. Kurzformen („rückgängig“, „zurück“, „undo“)
  // gelten nur, wenn ein frisches Protokoll existiert (siehe WillZurueck).
  static readonly Regex ZurueckKlar = new Regex("aufr[äa]um\\w*.{0,25}(r[üu]ckg[äa]ngig|zur[üu]ck)|(r[üu]ckg[äa]ngig|zur[üu]ck\\w*).{0,40}aufr[äa]um|\\b(mach|stell|setz|hol|zur[üu]ck|wieder)\\w*\\b.{0,30}\\bwie (vor (\\d+|einem|eins|zwei|drei|vier|f[üu]nf|sechs|sieben) tag|gestern)|undo (the )?(clean|tidy)|restore my files|(\\d+) days? ago", RegexOptions.IgnoreCase);
  /// <summary>
  /// Only whole-message short forms such as "undo", "alles zurück" or "bitte mach das rückgängig";
  /// WillZurueck accepts these only when a recent log exists.
  /// </summary>
  static readonly Regex ZurueckKurz = new Regex("^\\s*(bitte\\s+)?(mach\\s+(das|es|alles)\\s+(bitte\\s+)?)?(r[üu]ckg[äa]ngig|wieder wie vorher|zur[üu]ck wie vorher)|^\\s*(alles\\s+)?zur[üu]ck(setzen|holen)?\\s*[!.]*\\s*$|^\\s*undo( (it|that))?\\s*[!.]*\\s*$", RegexOptions.IgnoreCase);
  static readonly Regex Zurueck = new Regex("\\b(r[üu]ckg[äa]ngig|zur[üu]ck(holen|setzen|stellen)?|wie (vorher|fr[üu]her|vor \\w+ tag\\w*|gestern)|undo|restore|put (it|everything) back)\\b", RegexOptions.IgnoreCase);
  static readonly Regex ZurueckBezug = new Regex("aufr[äa]um|sortier|dateien|ordner|pc|computer|desktop|download|vorher|vor \\w+ tag|gestern|undo|restore|back", RegexOptions.IgnoreCase);
  /// <summary>
  /// Requests to list past cleanups, e.g. "was hast du aufgeräumt" or "Aufräum-Verlauf".
  /// </summary>
  static readonly Regex Liste = new Regex("\\b(was|welche)\\b.*\\b(aufger[äa]umt|verschoben|sortiert)\\b|\\b(aufr[äa]um|r[üu]ckg[äa]ngig)[- ]?(liste|verlauf|tagebuch)\\b", RegexOptions.IgnoreCase);
  // Gruppen-Erkennung: Nummer / Sammelwort / Sonderwörter
  static readonly string[][] Woerter = new string[][] { new string[]{"Installationsdateien","install|setup|programm|exe"}, new string[]{"Archive","archiv|zip|rar"}, new string[]{"Dokumente","dokument|pdf|brief|text|document"}, new string[]{"Tabellen","tabelle|excel|spreadsheet"}, new string[]{"Präsentationen","pr[äa]sentation|powerpoint|folie|presentation"}, new string[]{"Bilder","bild|foto|picture|photo|image"}, new string[]{"Videos","video|film|movie"}, new string[]{"Musik","musik|song|lied|audio|music"} };
  /// <summary>
  /// Categories of the pending plan in display order; the group shown as number i+1 is element i,
  /// which Auswahl relies on when it reads digits.
  /// </summary>
  static List<string> _gruppen = new List<string>();
  /// <summary>
  /// Fixed display order, so the numbering stays the same no matter which order Planen finds the
  /// files in.
  /// </summary>
  static readonly string[] Reihenfolge = new string[]{"Installationsdateien","Archive","Dokumente","Tabellen","Präsentationen","Bilder","Videos","Musik"};

  /// <summary>
  /// Clear undo phrases always count; short ones count only when some log was written in the last
  /// 24 hours.
  /// </summary>
  static bool WillZurueck(string t, string vault) {
    if (ZurueckKlar.IsMatch(t)) return true;
    if (!ZurueckKurz.IsMatch(t)) return false;
    // Kurz-Trigger nur wenn es etwas zurückzuholen GIBT (frisches Protokoll)
    try { string dir = Dir(vault); if (!Directory.Exists(dir)) return false;
      // E.g. "undo" with the newest log written 30 hours ago returns false, so the message falls
      // through to the other handlers. Undone logs no longer end in .json and are not counted.
      foreach (string f in Directory.GetFiles(dir, "aufraeumen_*.json")) { if ((DateTime.Now - File.GetLastWriteTime(f)).TotalHours < 24) return true; } } catch {}
    return false;
  }
  // Videos/Bilder/Musik KÖNNEN privat/prüfungswürdig sein → nur auf ausdrücklichen Wunsch verschieben
  static bool Heikel(string g) { return g=="Bilder"||g=="Videos"||g=="Musik"; }

  /// <summary>
  /// Display text for the offer list; it matches the folders Ziel builds, and English names come
  /// from KatName.
  /// </summary>
  static string ZielName(string g) { bool de=Lang.De;
    switch(g) { case "Bilder": return de?"Bilder\\<Jahr>":"Pictures\\<year>"; case "Videos": return de?"Videos":"Videos"; case "Musik": return de?"Musik":"Music"; case "Installationsdateien": return (de?"Downloads\\":"Downloads\\")+(de?g:KatName(g)); case "Archive": return (de?"Downloads\\":"Downloads\\")+(de?g:KatName(g)); } return (de?"Dokumente\\":"Documents\\")+(de?g:KatName(g)); }
  /// <summary>
  /// Returns the chosen category keys, or null when the reply is not a selection. Example with
  /// groups [Dokumente, Bilder, Videos]: "1 und 3" gives Dokumente and Videos; a bare "ja" gives
  /// only Dokumente.
  /// </summary>
  static List<string> Auswahl(string t, List<string> gr) {
    // Questions and long messages are never read as a selection.
    if (t.Contains("?") || t.Length > 60) return null;
    List<string> w=new List<string>();
    if (Regex.IsMatch(t,@"\b(alles|alle|all|everything)\b",RegexOptions.IgnoreCase)) { w.AddRange(gr); return w; }
    // Single digits 1 to 9 are 1-based positions; out-of-range numbers and repeats are ignored.
    foreach (Match m in Regex.Matches(t,@"\b([1-9])\b")) { int i=int.Parse(m.Groups[1].Value)-1; if (i>=0 && i<gr.Count && !w.Contains(gr[i])) w.Add(gr[i]); }
    // Keyword patterns have no word boundaries, so "videos privat" picks Videos; only groups
    // present in the plan can be added.
    foreach (string[] ord in Woerter) { if (gr.Contains(ord[0]) && !w.Contains(ord[0]) && Regex.IsMatch(t, ord[1], RegexOptions.IgnoreCase)) w.Add(ord[0]); }
    if (w.Count>0) return w;
    // A plain yes selects every group except pictures, videos and music. If only those groups
    // exist, this returns an empty list, which Befehl answers with "nothing matched".
    if (Ja.IsMatch(t)) { foreach (string g in gr) { if (!Heikel(g)) w.Add(g); } return w; }
    return null; }

  /// <summary>
  /// Log folder &lt;vault&gt;\02_Spirit_Brain_Memory\Aufraeumen, shared by writing, undo and
  /// listing.
  /// </summary>
  static string Dir(string vault) { return Path.Combine(Path.Combine(vault,"02_Spirit_Brain_Memory"),"Aufraeumen"); }
  // Test-Modus: SPIRIT_AUFRAEUMEN_TEST=<Ordner> → Ordner werden nachgebildet (DESKTOP/DOWNLOADS/DOCUMENTS/…).
  // SPIRIT_DRY_RUN=1 (ohne Test-Ordner) → es wird NICHTS verschoben; nur die Vorschau wird gezeigt.
  static string Ordner(string art) {
    // In test mode every folder is <root>\<art>, e.g. <root>\Desktop, so no real user folder is
    // used.
    string root = Environment.GetEnvironmentVariable("SPIRIT_AUFRAEUMEN_TEST");
    if (!string.IsNullOrEmpty(root)) return Path.Combine(root, art);
    // Only needed for Downloads, which has no SpecialFolder value here.
    string u = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    switch (art) {
      case "Desktop": return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      case "Downloads": return Path.Combine(u, "Downloads");
      case "Dokumente": return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      case "Bilder": return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      case "Videos": return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
      case "Musik": return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    }
    // Unknown names give null; Planen skips such folders and Ziel then has no base path.
    return null; }

  // Endung → Kategorie (Bilder/Videos/Musik/Dokumente/Tabellen/Präsentationen/Installer/Archive).
  // Unbekannte Endungen liefern null und bleiben liegen.
  static string Kategorie(string ext) {
    // Expects a lowercase extension with its dot, as Planen supplies.
    switch (ext) {
      case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": case ".webp": case ".heic": case ".tif": case ".tiff": return "Bilder";
      case ".mp4": case ".mov": case ".avi": case ".mkv": case ".wmv": case ".webm": case ".m4v": return "Videos";
      case ".mp3": case ".wav": case ".m4a": case ".flac": case ".ogg": case ".aac": case ".wma": return "Musik";
      case ".pdf": case ".doc": case ".docx": case ".odt": case ".rtf": case ".txt": case ".md": case ".pages": return "Dokumente";
      case ".xls": case ".xlsx": case ".xlsm": case ".csv": case ".ods": case ".numbers": return "Tabellen";
      case ".ppt": case ".pptx": case ".odp": case ".key": return "Präsentationen";
      case ".exe": case ".msi": case ".msix": case ".appx": case ".msixbundle": return "Installationsdateien";
      case ".zip": case ".rar": case ".7z": case ".tar": case ".gz": return "Archive";
    }
    return null; }

  // Zielordner je Kategorie: Bilder→Pictures\<Jahr>, Videos, Musik, Dokumente, Dokumente\Tabellen, Dokumente\Präsentationen, Downloads\Installationsdateien, Downloads\Archive.
  static string Ziel(string quelle, string kat, DateTime when) {
    // Returns the target folder, not the file path. Pictures go into a subfolder named by the year
    // of the last write time, e.g. a photo last changed in 2021 goes to Pictures\2021.
    bool de=Lang.De;
    switch (kat) {
      case "Bilder": return Path.Combine(Ordner("Bilder"), when.Year.ToString());
      case "Videos": return Ordner("Videos");
      case "Musik": return Ordner("Musik");
      // Documents get their own subfolder, so a .pdf lying directly in Documents still moves to
      // Documents\Dokumente and is not skipped as already in place.
      case "Dokumente": return Path.Combine(Ordner("Dokumente"), de?"Dokumente":"Documents");
      case "Tabellen": return Path.Combine(Ordner("Dokumente"), de?"Tabellen":"Spreadsheets");
      case "Präsentationen": return Path.Combine(Ordner("Dokumente"), de?"Präsentationen":"Presentations");
      case "Installationsdateien": return Path.Combine(Ordner("Downloads"), de?"Installationsdateien":"Installers");
      case "Archive": return Path.Combine(Ordner("Downloads"), de?"Archive":"Archives");
    }
    return null; }

  // Ausführen erlaubt im Test-Modus oder solange nicht SPIRIT_DRY_RUN=1 gesetzt ist.
  static bool Sicher() { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_AUFRAEUMEN_TEST")) || Environment.GetEnvironmentVariable("SPIRIT_DRY_RUN") != "1"; }
  // Desktop + Downloads + Dokumente (nur OBERSTE Ebene, NIE rekursiv). Sperrt-frei: nur Leser/Move,
  // keine Datei wird zum Lesen geöffnet; laufende Downloads/Installer bleiben unangetastet (Spec 13).
  public static List<string[]> Planen() {
    // Each entry is {full source path, target folder, category key}; Zaehlen, Auswahl filtering
    // and Ausfuehren all index it as p[0], p[1] and p[2].
    List<string[]> plan=new List<string[]>();
    foreach (string art in new string[]{"Desktop","Downloads","Dokumente"}) {
      // Only the top level of each folder is listed; a missing or unreadable folder is skipped
      // instead of failing the whole plan.
      string o=Ordner(art); if (string.IsNullOrEmpty(o) || !Directory.Exists(o)) continue; string[] dateien; try { dateien=Directory.GetFiles(o); } catch { continue; }
      // Any error on one file only drops that file from the plan.
      foreach (string f in dateien) { try {
        FileInfo fi=new FileInfo(f);
        // niemals: versteckt/System/Systemordner/laufend (frisch geändert → nicht anfassen)/kein Nutzerwissen verlieren
        if ((fi.Attributes & (FileAttributes.Hidden|FileAttributes.System))!=0) continue;
        // Files written in the last 10 minutes are left alone.
        if ((DateTime.Now-fi.LastWriteTime).TotalMinutes<10) continue;   // sehr frisch → kann gerade geschrieben oder heruntergeladen werden (Spec 13)
        string x=fi.Extension.ToLowerInvariant(); if (x==".lnk"||x==".url"||x==".ini"||x==".tmp"||x==".crdownload"||x==".part") continue; // Verknüpfungen/Konfig-/Halb-Dateien: nicht anfassen
        if (fi.Name.StartsWith("~$")) continue;                          // Office-Sperrdateien
        // Only extensions listed in Kategorie are ever planned.
        string kat=Kategorie(x); if (kat==null) continue;                      // unbekannte Dateitypen NIE verschieben
        string ziel=Ziel(f,kat,fi.LastWriteTime);
        // Paths are compared in full form, without a trailing backslash and ignoring case; a file
        // whose target folder equals its own folder is not planned.
        if (ziel==null) continue; string zl=Path.GetFullPath(ziel).TrimEnd('\\'); if (string.Equals(zl,Path.GetFullPath(o).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) continue; // Datei liegt schon am Ziel → übergehen
        plan.Add(new string[]{f, ziel, kat});
      } catch {} } }
    return plan; }
  /// <summary>
  /// Builds a summary such as "3 Dokumente, 2 Archive" by counting plan entries per category key.
  /// </summary>
  static string Zaehlen(List<string[]> plan) { Dictionary<string,int> g=new Dictionary<string,int>(); foreach (string[] p in plan) { int c; g.TryGetValue(p[2],out c); g[p[2]]=c+1; } var teile=new List<string>(); foreach (KeyValuePair<string,int> kv in g) teile.Add(kv.Value+" "+KatName(kv.Key)); return string.Join(", ",teile.ToArray()); }
  // Anzeige-Name einer Kategorie (Schlüssel bleibt für die Folder-/Move-Code-Pfade intern unverändert)
  static string KatName(string k) {
    // German mode shows the internal key itself; English mode translates it, and unknown keys pass
    // through.
    if (Lang.De) return k;
    switch (k) { case "Bilder": return "pictures"; case "Videos": return "videos"; case "Musik": return "music"; case "Dokumente": return "documents"; case "Tabellen": return "spreadsheets"; case "Präsentationen": return "presentations"; case "Installationsdateien": return "installers"; case "Archive": return "archives"; }
    return k; }
  /// <summary>
  /// Never overwrites: "Bericht.pdf" becomes "Bericht (2).pdf", then "(3)" and so on up to 999;
  /// after that it returns null and the file is skipped.
  /// </summary>
  static string FreierName(string dir,string name) { string ziel=Path.Combine(dir,name); if (!File.Exists(ziel)) return ziel; string b=Path.GetFileNameWithoutExtension(name), x=Path.GetExtension(name); for (int i=2;i<1000;i++) { ziel=Path.Combine(dir,b+" ("+i+")"+x); if (!File.Exists(ziel)) return ziel; } return null; }
  // Wiederherstellungspunkt — best effort über PowerShell. Im Test-Modus wird übersprungen.
  static void Wiederherstellungspunkt() {
    // All failures are swallowed; the cleanup goes ahead even if no restore point is created.
    try {
      if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_AUFRAEUMEN_TEST"))) return;
      // Runs the PowerShell Checkpoint-Computer cmdlet without profile or prompts.
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -Command \"Checkpoint-Computer -Description 'AI Spirit vor dem Aufraeumen' -RestorePointType MODIFY_SETTINGS\"");
      psi.CreateNoWindow=true; psi.UseShellExecute=false;
      // Waits at most 60 seconds so a slow or stuck restore point cannot block the move for long.
      using(Process pr=Process.Start(psi)) { pr.WaitForExit(60000); }
    } catch {} }

  // Verschiebt (nie überschreiben, bei Namensgleichheit „Name (2)“ usw.). Schreibt Protokoll. Gibt OK-Anzahl.
  public static string Ausfuehren(string vault, List<string[]> plan, out int ok) {
    // The restore point is attempted before any file moves, even if nothing is moved afterwards.
    ok=0; Wiederherstellungspunkt();
    List<Dictionary<string,object>> rueck=new List<Dictionary<string,object>>();
    foreach (string[] p in plan) { try {
      // A source that vanished since planning is skipped; the target folder, including a Privat
      // subfolder, is created on demand.
      if (!File.Exists(p[0])) continue; Directory.CreateDirectory(p[1]); string ziel=FreierName(p[1],Path.GetFileName(p[0])); if (ziel==null) continue;
      // Only moves that succeeded are logged and counted; a failed move leaves that file where it
      // was and the loop goes on.
      File.Move(p[0],ziel); rueck.Add(new Dictionary<string,object>{{"von",p[0]},{"nach",ziel}}); ok++; } catch {} }
    // No log is written when nothing moved, so an empty run leaves nothing to undo.
    if (rueck.Count>0) {
      Directory.CreateDirectory(Dir(vault));
      // The time stamp with milliseconds makes name order match time order, which undo and listing
      // rely on; four GUID hex digits keep names apart within the same millisecond.
      string name=Path.Combine(Dir(vault),"aufraeumen_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N").Substring(0,4)+".json");
      var obj=new Dictionary<string,object>{{"zeit",DateTime.Now.ToString("s")},{"dateien",rueck}};
      // The log holds "zeit" (seconds-precision ISO time) and "dateien", a list of {von, nach}
      // pairs. It is written under a .tmp name first and renamed afterwards.
      File.WriteAllText(name+".tmp", new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=int.MaxValue }.Serialize(obj), Encoding.UTF8);
      File.Move(name+".tmp", name);   // atomar: kein halb geschriebenes Protokoll bei Kill/Strom-Aus
    }
    try { CoreGuard.AuditLog(vault,"INFO","aufraeumen",ok+" Dateien in Ordner sortiert (rueckgaengig moeglich)"); } catch {}
    // Returns only the name of the log folder; the moved count comes back through ok.
    return System.IO.Path.GetFileName(Dir(vault)); }

  // Rückgängig: Protokolle seit <seit>
  // neueste zuerst → jede nachweislich existierende Datei an den alten Platz (NIE überschreiben).
  public static int Rueckgaengig(string vault, DateTime seit, out int laeufe) {
    // Returns the number of files moved back; laeufe counts the logs processed.
    int n=0; laeufe=0; string dir=Dir(vault);
    if (!Directory.Exists(dir)) return 0;
    // Reverse name order puts the newest log first, because names start with the time stamp.
    string[] liste=Directory.GetFiles(dir,"aufraeumen_*.json"); Array.Sort(liste); Array.Reverse(liste);
    var ser=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=int.MaxValue };
    foreach (string f in liste) { try {
      Dictionary<string,object> d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(f,Encoding.UTF8));
      // Logs older than seit, or with an unreadable time, are skipped and stay available.
      DateTime z; if (!DateTime.TryParse(d["zeit"] as string,out z) || z<seit) continue;
      object[] arr=d["dateien"] as object[];
      // The deserialized list may come back as an object array or as an ArrayList, so both are
      // handled.
      if (arr==null) { var al=d["dateien"] as ArrayList; if (al!=null) arr=al.ToArray(); }
      if (arr==null) continue;
      foreach (object o in arr) { var fd=o as Dictionary<string,object>; if (fd==null) continue;
        string von=fd["von"] as string, nach=fd["nach"] as string;
        // A file moves back only if it still sits at its logged target and its old path is free,
        // so nothing is overwritten and files already back are not counted twice.
        try { if (File.Exists(nach) && !File.Exists(von)) { Directory.CreateDirectory(Path.GetDirectoryName(von)); File.Move(nach,von); n++; } } catch {} }
      // The renamed log no longer matches "*.json", so later undo runs skip it even if some of its
      // files could not be moved back.
      File.Move(f, f+"."+DateTime.Now.ToString("HHmmssfff")+".zurueckgeholt"); laeufe++;   // Protokoll nur NACH der Rückholung entsorgen
    } catch {} }
    try { CoreGuard.AuditLog(vault,"INFO","aufraeumen_zurueck",n+" Dateien an den alten Platz zurueck"); } catch {}
    return n; }
  // Sicherungsliste: was liegt in aufraeumen_* — für die UI
  public static Dictionary<string,object> SicherungsListe(string vault) {
    // Lists up to 60 logs, newest first, including undone ones, for display.
    var sc=new List<object>();
    try { string dir=Dir(vault); if (Directory.Exists(dir)) { var ser=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=int.MaxValue };
      // The wider "aufraeumen_*" pattern also picks up renamed, undone logs.
      var all=new List<string>(Directory.GetFiles(dir,"aufraeumen_*")); all.Sort(); all.Reverse();
      foreach (string f in System.Linq.Enumerable.Take(all,60)) { try {
        Dictionary<string,object> d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(f,Encoding.UTF8));
        // The file count reads the list length from whichever collection type the deserializer
        // produced.
        object arr=d["dateien"]; int n=arr is object[]?((object[])arr).Length:((ArrayList)arr).Count;
        DateTime z; DateTime.TryParse(d["zeit"] as string,out z);
        // "zurueck" marks logs that were already undone, detected by their suffix.
        sc.Add(new Dictionary<string,object>{{"name",Path.GetFileName(f)},{"zeit",z.ToString("s")},{"dateien",n},{"zurueck",f.EndsWith(".zurueckgeholt")}});
      } catch {} } } }
    catch {}
    // Always reports ok; unreadable entries or a missing folder only shorten the list.
    return new Dictionary<string,object>{{"ok",true},{"sicherungen",sc},{"ordner",Dir(vault)}}; }
  // Rückgängig einer EINZELNEN Sicherung
  public static int ZurueckDatei(string vault,string name) {
    // Only plain log names without path parts are accepted, so the file must lie in the log
    // folder; undone logs no longer match and return -1.
    if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name,@"^aufraeumen_[0-9_a-f]+\.json$")) return -1;
    string f=Path.Combine(Dir(vault),name); if (!File.Exists(f)) return -1;
    int n=0;
    try { var ser=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=int.MaxValue };
      Dictionary<string,object> d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(f,Encoding.UTF8));
      // Uses the same move-back rule as Rueckgaengig: only when the target still exists and the
      // old path is free.
      foreach (object o in (System.Collections.IEnumerable)d["dateien"]) { var fd=o as Dictionary<string,object>; if (fd==null) continue;
        string von=fd["von"] as string,nach=fd["nach"] as string;
        try { if (File.Exists(nach) && !File.Exists(von)) { Directory.CreateDirectory(Path.GetDirectoryName(von)); File.Move(nach,von); n++; } } catch {} }
      // The log is renamed after the moves so it is not undone again.
      File.Move(f,f+"."+DateTime.Now.ToString("HHmmssfff")+".zurueckgeholt");
      try { CoreGuard.AuditLog(vault,"INFO","aufraeumen_zurueck",n+" Dateien zurueck ("+name+")"); } catch {}
    } catch { return -1; }
    return n; }
  /// <summary>
  /// Turns a time phrase into the earliest log time to undo; MinValue means no phrase was found.
  /// </summary>
  static DateTime SeitAus(string q) {
    Match m=Regex.Match(q,@"vor (\d+|einem|eins|zwei|drei|vier|f[üu]nf|sechs|sieben) tag",RegexOptions.IgnoreCase);
    // "vor 3 Tagen" gives today minus 3 days; number words map by position, "eins" counts as
    // "einem" (1) and "funf" as "fünf" (5); unmatched words become 1.
    if (m.Success) { string w=m.Groups[1].Value.ToLowerInvariant(); int k; if (!int.TryParse(w,out k)) k=Array.IndexOf(new string[]{"","einem","zwei","drei","vier","fünf","sechs","sieben"},w.Replace("eins","einem").Replace("funf","fünf")); if (k<1) k=1; return DateTime.Today.AddDays(-k); }
    if (Regex.IsMatch(q,@"\bgestern\b|yesterday",RegexOptions.IgnoreCase)) return DateTime.Today.AddDays(-1);
    Match m2=Regex.Match(q,@"(\d+) days? ago",RegexOptions.IgnoreCase);
    // "2 days ago" gives today minus 2 days, counted from midnight.
    if (m2.Success) return DateTime.Today.AddDays(-int.Parse(m2.Groups[1].Value));
    return DateTime.MinValue; }

  // Chat-Befehl ("Räum meinen PC auf", "Ja macht das")
  public static string Befehl(string q, string vault) {
    try {
      // Null means "not handled here", so the caller goes on with its normal reply.
      if (CoreGuard.HelferChat || SpiritPersona.ZwillingChat || string.IsNullOrEmpty(vault)) return null;
      // Empty messages and those over 160 characters are never treated as commands.
      string t=(q??"").Trim(); if (t.Length==0 || t.Length>160) return null;
      bool de=Lang.De; string antwort=null;
      // The pending plan is read and changed only under the lock.
      lock(_lock) {
        if (_plan!=null) {
          // A plan older than 15 minutes is dropped silently and the message is handled below as a
          // fresh request. A no-word without digits or "alles" drops it with a reply, so "nein"
          // ends the offer.
          if ((DateTime.Now-_planZeit).TotalMinutes>=15 || (Nein.IsMatch(t) && !Regex.IsMatch(t,@"\d|alles|all\b",RegexOptions.IgnoreCase))) { _plan=null;
            if (Nein.IsMatch(t)) return de?"Alles klar, ich lasse alles, wie es ist.":"All right, I'll leave everything as it is."; }
        }
        // A bare yes is honoured only within 3 minutes of the offer; explicit numbers, "alles" or
        // "privat" work up to the 15-minute limit. A null w keeps the plan and lets the message
        // fall through.
        if (_plan!=null) { var w=Auswahl(t,_gruppen); if (w!=null && Ja.IsMatch(t) && !Regex.IsMatch(t,@"\d|alles|all\b|privat",RegexOptions.IgnoreCase)) { if ((DateTime.Now-_planZeit).TotalMinutes>3) w=null; }
          if (w!=null) {
            List<string[]> auswahl=new List<string[]>(); bool priv=Regex.IsMatch(t,@"privat|private",RegexOptions.IgnoreCase);
            // With "privat", pictures, videos and music go into a Privat subfolder of their
            // target, e.g. Videos\Privat.
            foreach (string[] p in _plan) { if (w.Contains(p[2])) auswahl.Add(new string[]{p[0], (priv && (p[2]=="Bilder"||p[2]=="Videos"||p[2]=="Musik"))?Path.Combine(p[1],"Privat"):p[1], p[2]}); }
            // The plan is used once; any later reply needs a new tidy request.
            _plan=null;
            if (auswahl.Count==0) return de?"Da war nichts dabei – ich lasse alles, wie es ist.":"Nothing matched - I'll leave everything as it is.";
            // Dry-run check: moving is allowed in test mode or unless SPIRIT_DRY_RUN is "1".
            // Otherwise this returns the test-mode text and nothing moves.
            if (!Sicher()) return de?"(Testmodus: echte Ordner werden nicht angefasst.)":"(Test mode: real folders are not touched.)";
            int n; Ausfuehren(vault,auswahl,out n);
            return de ? "Fertig! ✨ Ich habe "+n+" Dateien sortiert ("+Zaehlen(auswahl)+"). Schau gern mal nach – bist du zufrieden?\n\nNichts wurde gelöscht. Wenn dir etwas nicht gefällt, sag einfach „Aufräumen rückgängig“ – dann ist alles wieder genau wie vorher." : "Done! ✨ I sorted "+n+" files ("+Zaehlen(auswahl)+"). Have a look - happy with it?\n\nNothing was deleted. If you don't like it, just say \"undo the cleanup\" and everything goes back exactly as before."; } } }
      // Undo is checked before listing and tidying, so an undo phrase that also names the PC is
      // not treated as a new cleanup.
      if (WillZurueck(t,vault)) { string dir=Dir(vault);
        if (!Directory.Exists(dir) || Directory.GetFiles(dir,"aufraeumen_*.json").Length==0) return de?"Es gibt nichts zurückzuholen – ich habe noch nichts aufgeräumt (oder alles ist schon zurück).":"There's nothing to undo - I haven't tidied anything yet (or it's all back already).";
        if (!Sicher()) return de?"(Testmodus: echte Ordner werden nicht angefasst.)":"(Test mode: real folders are not touched.)";
        // Without a time phrase, seit becomes the "zeit" of the newest log by name (its creation
        // time minus 5 seconds only if reading fails), so only the latest run, plus any run
        // stamped in the same second, is undone.
        DateTime seit=SeitAus(t); if (seit==DateTime.MinValue) { string[] fs=Directory.GetFiles(dir,"aufraeumen_*.json"); Array.Sort(fs); DateTime ws=File.GetCreationTime(fs[fs.Length-1]).AddSeconds(-5); try { var dd=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(fs[fs.Length-1],Encoding.UTF8)); DateTime.TryParse(dd["zeit"] as string,out ws); } catch {} seit=ws; }
        int l; int n=Rueckgaengig(vault,seit,out l); return de?"Erledigt – "+n+" Dateien sind wieder genau da, wo sie vorher waren. ↩️":"Done - "+n+" files are back exactly where they were. ↩️"; }
      // Newest logs come first; only logs not yet undone are listed.
      if (Liste.IsMatch(t)) { string dir=Dir(vault); if (!Directory.Exists(dir)) return de?"Ich habe noch nichts aufgeräumt.":"I haven't tidied anything yet."; string[] f=Directory.GetFiles(dir,"aufraeumen_*.json"); Array.Sort(f); Array.Reverse(f); if (f.Length==0) return de?"Gerade ist nichts offen – alles, was ich aufgeräumt hatte, ist zurückgeholt.":"Nothing open right now.";
        var sb=new StringBuilder(de?"So habe ich aufgeräumt (jedes Mal kannst du zurück):\n":"My cleanups (each one can be undone):\n"); var ser=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=int.MaxValue };
        // Shows at most 10 runs; unreadable logs are left out without breaking the list.
        for(int i=0;i<f.Length && i<10;i++){ try{ Dictionary<string,object> d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(f[i],Encoding.UTF8)); object arr=d["dateien"]; int n=arr is object[]?((object[])arr).Length:((System.Collections.ArrayList)arr).Count; DateTime z; DateTime.TryParse(d["zeit"] as string,out z); sb.Append("• "+z.ToString(de?"dd.MM. HH:mm":"MMM d, HH:mm")+" – "+n+(de?" Dateien\n":" files\n")); }catch{} }
        sb.Append(de?"\nSag z. B. „Mach es wie vor 2 Tagen“ oder „Aufräumen rückgängig“.":"\nSay e.g. \"make it like 2 days ago\" or \"undo the cleanup\"."); return sb.ToString(); }
      // Planning runs outside the lock because it walks the file system; the result is stored
      // under the lock afterwards.
      if (Auf.IsMatch(t)) { List<string[]> plan=Planen();
        if (plan.Count==0) return de?"Dein Desktop, Downloads und Dokumente sind schon schön ordentlich – da gibt es nichts zu sortieren. 👍":"Your desktop, downloads and documents are already tidy - nothing to sort. 👍";
        Dictionary<string,int> g=new Dictionary<string,int>(); foreach (string[] p in plan) { int c; g.TryGetValue(p[2],out c); g[p[2]]=c+1; }
        // Group numbers shown to the user follow Reihenfolge and only include categories that have
        // files.
        List<string> gr=new List<string>(); foreach (string k in Reihenfolge) { if (g.ContainsKey(k)) gr.Add(k); }
        // A new request replaces any pending plan and restarts its timers.
        lock(_lock) { _plan=plan; _planZeit=DateTime.Now; _gruppen=gr; }
        StringBuilder sb=new StringBuilder(de?"Ich habe lose Dateien auf Desktop, in Downloads und Dokumente gefunden:\n":"I found loose files on your desktop, in downloads and documents:\n"); bool h=false;
        // Each line reads e.g. "1) 4 Dokumente → Dokumente\Dokumente"; pictures, videos and music
        // are marked ❓, and h notes whether any were shown.
        for (int i=0;i<gr.Count;i++) { bool heikel=Heikel(gr[i]); h|=heikel; sb.Append((i+1)+") "+g[gr[i]]+" "+KatName(gr[i])+" → "+ZielName(gr[i])+(heikel?(de?"  ❓":"  ❓"):"")+"\n"); }
        // Foundation-Zielordner-Verträge: verbindliche Standard-Pfade (Bilder\<Jahr> mit Jahr aus Änderungsdatum; Dokumente|Tabellen|Präsentationen|Downloads>Installationsdateien)
        sb.Append(de?"\n✅ Ich lösche nichts, Programme und deine Ordner fasse ich nicht an, und mit einem Satz ist alles wieder wie vorher.\n":"\n✅ I don't delete anything, I don't touch programs or your folders, and one sentence puts everything back.\n");
        if (h) sb.Append(de?"❓ Bilder, Videos und Musik können privat sein – die sortiere ich nur, wenn du es sagst.\n":"❓ Pictures, videos and music can be private - I only sort them if you say so.\n");
        sb.Append(de?"\nSag einfach „Ja“ (nur die sicheren), „alles“, z. B. „1 und 3“ – oder „Videos privat“, dann kommen sie in einen eigenen Ordner „Privat“.":"\nJust say \"yes\" (only the safe ones), \"all\", e.g. \"1 and 3\" - or \"videos private\" to put them in their own \"Private\" folder.");
        return sb.ToString(); }
    } catch {} return null; }

  // Einmaliges Angebot im Chat (pro Vault genau einmal, ab 5 losen Dateien).
  // Spirit räumt NIE still auf.
  public static string Angebot(string vault, Dictionary<string,object> cfg) {
    try {
      // Only offers on a thread flagged by ImChat and with a config; the same chat and vault
      // conditions as Befehl apply.
      if (!ImChat || CoreGuard.HelferChat || SpiritPersona.ZwillingChat || cfg==null || string.IsNullOrEmpty(vault)) return null;
      string flag=Path.Combine(Path.Combine(vault,"02_Spirit_Brain_Memory"),"aufraeumen_angeboten.txt"); bool de=Lang.De;
      // A flag file, a config key or a "nexus_root" key stops the offer for good.
      if (File.Exists(flag) || cfg.ContainsKey("aufraeumen_angeboten") || cfg.ContainsKey("nexus_root")) return null;   // ein Vault = einmal fragen (Spec 64)
      if (vault.IndexOf("Buildtest", StringComparison.OrdinalIgnoreCase)>=0 && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_AUFRAEUMEN_TEST"))) return null;   // Zweit-Vault/Scratch: kein Angebot
      // The flag is written before counting, so a vault with fewer than 5 loose files is also
      // never asked again; if the flag cannot be written, no offer is made.
      try { File.WriteAllText(flag, DateTime.Now.ToString("s")); } catch { return null; }   // Flag ZUERST → höchstens ein Angebot pro Vault
      int n=Planen().Count;
      // Returns text starting with two blank lines, meant to be appended to a chat reply, and only
      // from 5 planned files upward.
      if (n<5) return null;
      return de ? "\n\n💡 Übrigens: Auf deinem PC liegen "+n+" lose Dateien herum. Soll ich aufräumen? Ich lösche nichts, und mit einem Satz ist alles wieder wie vorher. Sag einfach „Räum meinen PC auf“."
                : "\n\n💡 By the way: there are "+n+" loose files lying around on your PC. Want me to tidy up? I won't delete anything, and one sentence puts it all back. Just say \"tidy up my PC\"."; } catch { return null; } }
}
}
