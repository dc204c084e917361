/*
 * Serves the backup endpoints and a community feed that only friends can see, with each post
 * stored as a JSON file under the vault's 08_Community folder. FeedRoute merges your own posts,
 * read by FeedEigene, with per-friend cache files that FeedFreundeHolen refreshes in the
 * background. Likes and comments on your own posts are read, changed and written back under
 * _feedLock through FeedSpeichern. Actions on a friend's post go to that friend with FrPost, and
 * the local cache is then patched or fetched again. Each route returns false for paths outside its
 * prefix so the caller can try other handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenvaTra {
public static partial class MobileServer {
 /// <summary>
 /// Upper limit on decoded media bytes for a new post, 15 × 1024 × 1024 = 15728640. It is compared
 /// with the decoded array, not with the base64 text.
 /// </summary>
 const int FeedMaxMedium = 15 * 1024 * 1024;
 public const int DefaultPort = 8790;
 public const int TsHttpsPort = 8443;
 const string RelayOrigin = "https://relay.companion.example";
 public const long TtsMaxBytes = 200L * 1024 * 1024;

 /// <summary>
 /// Set while FeedFreundeHolen runs so that a second call returns at once instead of fetching in
 /// parallel; volatile so request threads see the current value.
 /// </summary>
 static volatile bool _feedHolt;
 static System.Threading.Timer _gastTimer;
 static string _tsIp;
 static DateTime _tsAt;
 static System.Threading.Timer _gehirnTimer;
 static int _handyLaeuft;
 static string _geraetArt;
 static System.Net.Sockets.TcpListener _listener;
 static volatile bool _run;
 static string _vault;
 static Dictionary<string, object> _cfg;
 static Action<string> _log;
 static bool _helpFrg;
 /// <summary>
 /// ThreadStatic, so each request thread keeps its own device record and hash; on any other thread
 /// these fields start out null.
 /// </summary>
 [ThreadStatic] static Dictionary<string, object> _dev;
 [ThreadStatic] static string _devHash;
 public static Func<List<object>> ConnSummary;
 static long _noteLast;
 static volatile bool _relayRun;
 static string _relayId;
 static string _relayKey;
 public static Action<string> PcFensterZeigen;
 [ThreadStatic] static string _cors;
 static string _directUrl;
 [ThreadStatic] static bool _zwReq;
 [ThreadStatic] static string _liveLang;
 [ThreadStatic] internal static string LokaleAdresse;
 static string _pnKey;
 static string _pnMeinUser;
 static string _pnMeineIp;
 static bool _pnLaeuft;
 static bool _wachLaeuft;
 static System.Threading.Timer _spurTimer;
 static volatile bool _voLaeuft;
 static System.Threading.Timer _vorTimer;

 [DllImport("user32.dll")]
 static extern bool GetLastInputInfo(ref LASTINPUTINFO p);
 [DllImport("kernel32.dll")]
 static extern uint WTSGetActiveConsoleSessionId();
 [DllImport("wtsapi32.dll", SetLastError = true)]
 static extern bool WTSQuerySessionInformation(IntPtr srv, uint sid, int cls, out IntPtr buf, out uint len);
 [DllImport("wtsapi32.dll")]
 static extern void WTSFreeMemory(IntPtr p);
 [DllImport("kernel32.dll", SetLastError = true)]
 static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
 static extern uint GetFileAttributes(string f);
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
 static extern IntPtr CreateFile(string n, uint a, uint s, IntPtr sa, uint c, uint f, IntPtr t);
 [DllImport("kernel32.dll")]
 static extern uint SetThreadExecutionState(uint f);
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
 static extern bool GetDiskFreeSpaceEx(string dir, out ulong frei, out ulong gesamt, out ulong freiGesamt);

 /// <summary>
 /// Returns false outside /api/backups, and also for an unknown subpath or method under it, so
 /// other routes still get a chance. A negative file count from Wiederherstellen means failure: it
 /// is reported as ok=false, and dateien is clamped to 0.
 /// </summary>
 static bool BackupRoute(Stream s, string method, string path, Dictionary<string, string> q, byte[] body) {
  if(!path.StartsWith("/api/backups")) return false;
  if(path == "/api/backups" && method == "GET") {
   Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "backups", SpiritBackup.Liste() } });
   return true;
  }
  if(path == "/api/backups/neu" && method == "POST") {
   string fehler;
   string name = SpiritBackup.Erstellen(_vault, "hand", out fehler);
   Json(s, 200, new Dictionary<string, object> { { "ok", name != null }, { "name", name ?? "" }, { "error", fehler ?? "" } });
   return true;
  }
  if(path == "/api/backups/zurueck" && method == "POST") {
   string fehler;
   int dateien = SpiritBackup.Wiederherstellen(_vault, Str(Body(body), "name"), out fehler);
   Json(s, 200, new Dictionary<string, object> { { "ok", dateien >= 0 }, { "dateien", Math.Max(0, dateien) }, { "error", fehler ?? "" } });
   return true;
  }
  return false;
 }

 /// <summary>
 /// Builds &lt;vault&gt;/08_Community/&lt;sub&gt; and creates it on each call (a no-op if it
 /// already exists), so callers can read or write without checking first; a null vault gives a
 /// relative path.
 /// </summary>
 static string FeedDir(string sub) {
  string dir = Path.Combine(Path.Combine(_vault ?? "", "08_Community"), sub);
  Directory.CreateDirectory(dir);
  return dir;
 }

 /// <summary>
 /// A 64 MiB limit (67108864 = 64 × 1024 × 1024) is set because base64 media and whole friend
 /// caches can go beyond JavaScriptSerializer's default maximum length.
 /// </summary>
 static JavaScriptSerializer FeedSer() {
  return new JavaScriptSerializer { MaxJsonLength = 67108864 };
 }

 /// <summary>
 /// Takes the newest posts by sorting file names in descending order, which works because post ids
 /// begin with a yyyyMMddHHmmss timestamp. A file that can't be parsed is skipped, and a failure to
 /// list the folder gives an empty list.
 /// </summary>
 static List<Dictionary<string, object>> FeedEigene(int max) {
  var liste = new List<Dictionary<string, object>>();
  try {
   foreach(string datei in Directory.GetFiles(FeedDir("beitraege"), "*.json").OrderByDescending(x => x).Take(max)) {
    try {
     var post = FeedSer().Deserialize<Dictionary<string, object>>(File.ReadAllText(datei, Encoding.UTF8));
     if(post != null) liste.Add(post);
    } catch {}
   }
  } catch {}
  return liste;
 }

 /// <summary>
 /// Turns stored comments into name/text/zeit entries. Comments marked von="ich" show the current
 /// own name, so a rename also applies to old comments. Only the last 30 are kept: 45 comments skip
 /// 15, while 10 skip Max(0, −20) = 0.
 /// </summary>
 static List<object> FeedKommentare(Dictionary<string, object> p, string ichName) {
  var liste = new List<object>();
  IList roh = p.ContainsKey("kommentare") ? p["kommentare"] as IList : null;
  if(roh != null) {
   foreach(object o in roh) {
    var k = o as Dictionary<string, object>;
    if(k != null)
     liste.Add(new Dictionary<string, object> { { "name", Str(k, "von") == "ich" ? ichName : Str(k, "name") }, { "text", Str(k, "text") }, { "zeit", Str(k, "zeit") } });
   }
  }
  return liste.Skip(Math.Max(0, liste.Count - 30)).ToList();
 }

 /// <summary>
 /// Read, append and write all happen under _feedLock so that a like or comment arriving at the
 /// same time can't overwrite this one. Returns false when the post file doesn't exist.
 /// </summary>
 static bool FeedKommentarDazu(string id, string von, string name, string text) {
  lock(_feedLock) {
   string pfad = FeedPfad(id);
   if(!File.Exists(pfad)) return false;
   var post = FeedSer().Deserialize<Dictionary<string, object>>(File.ReadAllText(pfad, Encoding.UTF8));
   IList roh = post.ContainsKey("kommentare") ? post["kommentare"] as IList : null;
   var kommentare = roh != null ? roh.Cast<object>().ToList() : new List<object>();
   kommentare.Add(new Dictionary<string, object> { { "von", von }, { "name", name }, { "text", text }, { "zeit", DateTime.Now.ToString("s") } });
   post["kommentare"] = kommentare;
   FeedSpeichern(post);
   return true;
  }
 }

 /// <summary>
 /// Keeps only letters, digits and underscore, so an id can't point outside beitraege; "ab/../c_1"
 /// becomes "abc_1.json", and a null id becomes ".json".
 /// </summary>
 static string FeedPfad(string id) {
  return Path.Combine(FeedDir("beitraege"), Regex.Replace(id ?? "", "[^A-Za-z0-9_]", "") + ".json");
 }

 /// <summary>
 /// Writes a .tmp file first and then swaps it in with File.Replace, or uses Move for a new post,
 /// so a failed write leaves the previous JSON intact. UTF-8 is written without a BOM.
 /// </summary>
 static void FeedSpeichern(Dictionary<string, object> p) {
  string pfad = FeedPfad(Str(p, "id"));
  File.WriteAllText(pfad + ".tmp", FeedSer().Serialize(p), new UTF8Encoding(false));
  if(File.Exists(pfad)) {
   File.Replace(pfad + ".tmp", pfad, null);
   return;
  }
  File.Move(pfad + ".tmp", pfad);
 }

 /// <summary>
 /// Liker ids as strings; "ich" marks your own like, and the toggle in /api/feed/like depends on
 /// that exact value.
 /// </summary>
 static List<string> FeedLikes(Dictionary<string, object> p) {
  var liste = new List<string>();
  IList roh = p.ContainsKey("likes") ? p["likes"] as IList : null;
  if(roh != null) foreach(object o in roh) liste.Add(Convert.ToString(o));
  return liste;
 }

 static bool FeedRoute(Stream s, string method, string path, Dictionary<string, string> q, byte[] body) {
  if(!path.StartsWith("/api/feed")) return false;
  if(path == "/api/feed" && method == "GET") {
   // neu=1 fetches friends' feeds synchronously so this response already contains them. Otherwise
   // a background refresh starts once the last fetch is more than 45 s old, and this response uses
   // the existing cache.
   bool neu = q.ContainsKey("neu") && q["neu"] == "1";
   if(neu) FeedFreundeHolen();
   else if((DateTime.Now - _feedHolZeit).TotalSeconds > 45d) new Thread(FeedFreundeHolen) { IsBackground = true }.Start();
   var posts = new List<object>();
   string meinName = MeinName();
   foreach(var e in FeedEigene(60)) {
    var likes = FeedLikes(e);
    posts.Add(new Dictionary<string, object> { { "id", Str(e, "id") }, { "fid", "ich" }, { "autor", meinName }, { "zeit", Str(e, "zeit") }, { "text", Str(e, "text") }, { "art", Str(e, "art") }, { "medium", Str(e, "medium") }, { "likes", likes.Count }, { "ich_like", likes.Contains("ich") }, { "eigen", true }, { "kommentare", FeedKommentare(e, meinName) } });
   }
   // Cache files are read under _feedLock so that FeedFreundeHolen or FeedCacheLike can't rewrite
   // them halfway through a read.
   lock(_feedLock) {
    foreach(object o in FrListe()) {
     var freund = o as Dictionary<string, object>;
     if(freund == null) continue;
     // Friend cache names keep only letters and digits (no underscore, unlike FeedPfad).
     // FeedCacheLike and FeedFreundeHolen use the same rule and must stay in step with it.
     string datei = Path.Combine(FeedDir("freunde"), Regex.Replace(Str(freund, "id"), "[^A-Za-z0-9]", "") + ".json");
     if(!File.Exists(datei)) continue;
     try {
      var fremde = FeedSer().Deserialize<ArrayList>(File.ReadAllText(datei, Encoding.UTF8));
      foreach(object fo in fremde) {
       var m = fo as Dictionary<string, object>;
       if(m == null) continue;
       // fid, autor and eigen are taken from the local friend record, replacing whatever values
       // the friend's PC sent.
       m["fid"] = Str(freund, "id");
       m["autor"] = Str(freund, "name");
       m["eigen"] = false;
       posts.Add(m);
      }
     } catch {}
    }
   }
   // Sorting the "zeit" strings works because the "s" format (yyyy-MM-ddTHH:mm:ss) sorts as text
   // in time order. At most 120 posts are returned, of which at most 60 are your own.
   posts = posts.OrderByDescending(x => Str((Dictionary<string, object>)x, "zeit")).Take(120).ToList();
   Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "posts", posts }, { "freunde", FrListe().Count } });
   return true;
  }
  if(path == "/api/feed/medium" && method == "GET") {
   // GetFileName removes any directory part, and the regex then allows only letters, digits,
   // underscore and hyphen with one of the listed extensions.
   string name = Path.GetFileName(q.ContainsKey("n") ? q["n"] : "");
   string fid = q.ContainsKey("fid") ? q["fid"] : "ich";
   if(!Regex.IsMatch(name, "^[A-Za-z0-9_\\-]+\\.(jpg|jpeg|png|webp|gif|mp4|webm|mov)$", RegexOptions.IgnoreCase)) {
    Send(s, 404, "text/plain", Encoding.UTF8.GetBytes("?"));
    return true;
   }
   string datei = fid == "ich"
    ? Path.Combine(FeedDir("medien"), name)
    : Path.Combine(FeedDir(Path.Combine("freunde_medien", Regex.Replace(fid, "[^A-Za-z0-9]", ""))), name);
   // A friend's media file that is missing is fetched once from that friend (120 s timeout) and
   // kept on disk; if this fails, the request falls through to the 404 below.
   if(!File.Exists(datei) && fid != "ich") {
    var freund = FrFind(fid);
    if(freund != null) {
     try {
      var antwort = FrPost(Str(freund, "base"), "/api/freund/feedmedium", new Dictionary<string, object> { { "n", name } }, Str(freund, "token"), 120000);
      if(antwort.ContainsKey("b64")) File.WriteAllBytes(datei, Convert.FromBase64String(Str(antwort, "b64")));
     } catch {}
    }
   }
   if(!File.Exists(datei)) {
    Send(s, 404, "text/plain", Encoding.UTF8.GetBytes("nicht gefunden"));
    return true;
   }
   string ext = Path.GetExtension(datei).ToLowerInvariant();
   // The content type comes from the extension; anything not listed, meaning jpg or jpeg, is sent
   // as image/jpeg.
   string typ = ext == ".mp4" ? "video/mp4" : ext == ".webm" ? "video/webm" : ext == ".mov" ? "video/quicktime" : ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : ext == ".gif" ? "image/gif" : "image/jpeg";
   Send(s, 200, typ, File.ReadAllBytes(datei));
   return true;
  }
  // The body is parsed once here for all the POST routes that follow.
  var b = Body(body);
  if(path == "/api/feed/neu" && method == "POST") {
   string text = Str(b, "text").Trim();
   if(text.Length > 2000) text = text.Substring(0, 2000);
   string b64 = Str(b, "b64");
   string ext = Str(b, "ext").Trim('.').ToLowerInvariant();
   string medium = "";
   string art = "";
   if(b64.Length > 0) {
    if(!Regex.IsMatch(ext, "^(jpg|jpeg|png|webp|gif|mp4|webm|mov)$")) {
     Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Only photos and videos.", "Nur Fotos und Videos.") } });
     return true;
    }
    byte[] daten;
    // Invalid base64 becomes an empty array, so the length check below rejects it with the same
    // message as an oversized file.
    try { daten = Convert.FromBase64String(b64); } catch { daten = new byte[0]; }
    if(daten.Length == 0 || daten.Length > FeedMaxMedium) {
     Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("The file is too big (max. 15 MB).", "Die Datei ist zu groß (max. 15 MB).") } });
     return true;
    }
    medium = "m_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Rnd(4) + "." + ext;
    File.WriteAllBytes(Path.Combine(FeedDir("medien"), medium), daten);
    // The extension is lowercase at this point, so mp4/webm/mov marks a video and every other
    // allowed type marks a picture.
    art = Regex.IsMatch(ext, "^(mp4|webm|mov)$") ? "video" : "bild";
   }
   // A post needs text, media or both; whitespace-only text counts as empty because it was
   // trimmed.
   if(text.Length == 0 && medium.Length == 0) {
    Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Write something or add a photo.", "Schreib etwas oder füge ein Foto hinzu.") } });
    return true;
   }
   // The id starts with a timestamp so that FeedEigene's descending name order lists the newest
   // post first.
   var post = new Dictionary<string, object> { { "id", DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Rnd(5) }, { "zeit", DateTime.Now.ToString("s") }, { "text", text }, { "medium", medium }, { "art", art }, { "likes", new List<object>() } };
   FeedSpeichern(post);
   CoreGuard.AuditLog(_vault, "GELB", "community_beitrag", "Neuer Beitrag" + (medium.Length > 0 ? " mit " + art : "") + " (nur fuer Freunde sichtbar)");
   Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "id", Str(post, "id") } });
   return true;
  }
  if(path == "/api/feed/like" && method == "POST") {
   string fid = Str(b, "fid");
   string id = Str(b, "id");
   // An empty fid is treated as one of your own posts. The like toggles: "ich" is removed if
   // present and added otherwise. The reply is ok=true even when the post file is missing.
   if(fid == "ich" || fid.Length == 0) {
    lock(_feedLock) {
     string pfad = FeedPfad(id);
     if(File.Exists(pfad)) {
      var post = FeedSer().Deserialize<Dictionary<string, object>>(File.ReadAllText(pfad, Encoding.UTF8));
      var likes = FeedLikes(post);
      if(likes.Contains("ich")) likes.Remove("ich"); else likes.Add("ich");
      post["likes"] = likes;
      FeedSpeichern(post);
     }
    }
    Json(s, 200, new Dictionary<string, object> { { "ok", true } });
    return true;
   }
   var freund = FrFind(fid);
   if(freund == null) {
    Json(s, 200, new Dictionary<string, object> { { "ok", false } });
    return true;
   }
   try {
    var antwort = FrPost(Str(freund, "base"), "/api/freund/feedlike", new Dictionary<string, object> { { "id", id } }, Str(freund, "token"), 30000);
    // The friend returns the new like state and, if present, the count; -1 tells FeedCacheLike to
    // keep the cached count.
    bool an = antwort.ContainsKey("an") && Convert.ToBoolean(antwort["an"]);
    FeedCacheLike(fid, id, an, antwort.ContainsKey("likes") ? Convert.ToInt32(antwort["likes"]) : -1);
    Json(s, 200, new Dictionary<string, object> { { "ok", true }, { "an", an } });
   } catch {
    Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Your friend's PC is not reachable right now.", "Der PC deines Freundes ist gerade nicht erreichbar.") } });
   }
   return true;
  }
  if(path == "/api/feed/kommentar" && method == "POST") {
   string fid = Str(b, "fid");
   string id = Str(b, "id");
   string text = Str(b, "text").Trim();
   // Comments are trimmed and cut to 600 characters, and an empty comment is rejected.
   if(text.Length > 600) text = text.Substring(0, 600);
   if(text.Length == 0) {
    Json(s, 200, new Dictionary<string, object> { { "ok", false } });
    return true;
   }
   if(fid == "ich" || fid.Length == 0) {
    Json(s, 200, new Dictionary<string, object> { { "ok", FeedKommentarDazu(id, "ich", MeinName(), text) } });
    return true;
   }
   var freund = FrFind(fid);
   if(freund == null) {
    Json(s, 200, new Dictionary<string, object> { { "ok", false } });
    return true;
   }
   try {
    var antwort = FrPost(Str(freund, "base"), "/api/freund/feedkommentar", new Dictionary<string, object> { { "id", id }, { "text", text } }, Str(freund, "token"), 30000);
    bool ok = antwort.ContainsKey("ok") && Convert.ToBoolean(antwort["ok"]);
    // Setting _feedHolZeit to MinValue makes the next GET refresh even if this background fetch is
    // skipped because another one is already running.
    if(ok) {
     var t = new Thread(FeedFreundeHolen);
     t.IsBackground = true;
     _feedHolZeit = DateTime.MinValue;
     t.Start();
    }
    Json(s, 200, new Dictionary<string, object> { { "ok", ok } });
   } catch {
    Json(s, 200, new Dictionary<string, object> { { "ok", false }, { "error", Lang.T("Your friend's PC is not reachable right now.", "Der PC deines Freundes ist gerade nicht erreichbar.") } });
   }
   return true;
  }
  // Hiding moves the post JSON to ausgeblendet instead of deleting it, overwrites an earlier
  // hidden file with the same name, and leaves the media file in place. Errors are ignored and the
  // reply is always ok.
  if(path == "/api/feed/weg" && method == "POST") {
   string pfad = FeedPfad(Str(b, "id"));
   if(File.Exists(pfad)) {
    string ziel = Path.Combine(FeedDir("ausgeblendet"), Path.GetFileName(pfad));
    try {
     if(File.Exists(ziel)) File.Delete(ziel);
     File.Move(pfad, ziel);
    } catch {}
   }
   Json(s, 200, new Dictionary<string, object> { { "ok", true } });
   return true;
  }
  // Any other path under /api/feed gets a 404 and true, so no later handler sees it.
  Json(s, 404, new Dictionary<string, object> { { "ok", false } });
  return true;
 }

 /// <summary>
 /// Patches the cached copy of a friend's post so the feed shows the new like state before the next
 /// refresh. A missing cache file means nothing is done, and a negative count keeps the old value.
 /// </summary>
 static void FeedCacheLike(string fid, string id, bool an, int anzahl) {
  lock(_feedLock) {
   string datei = Path.Combine(FeedDir("freunde"), Regex.Replace(fid, "[^A-Za-z0-9]", "") + ".json");
   if(!File.Exists(datei)) return;
   try {
    var posts = FeedSer().Deserialize<ArrayList>(File.ReadAllText(datei, Encoding.UTF8));
    foreach(object o in posts) {
     var post = o as Dictionary<string, object>;
     if(post != null && Str(post, "id") == id) {
      post["ich_like"] = an;
      if(anzahl >= 0) post["likes"] = anzahl;
     }
    }
    File.WriteAllText(datei, FeedSer().Serialize(posts), new UTF8Encoding(false));
   } catch {}
  }
 }

 /// <summary>
 /// The friend list is copied under _lock so the slow network calls run without holding it. Each
 /// friend gets 12 s, a failure keeps that friend's old cache, and finally clears _feedHolt even
 /// when an exception occurs.
 /// </summary>
 static void FeedFreundeHolen() {
  if(_feedHolt) return;
  _feedHolt = true;
  try {
   var freunde = new List<Dictionary<string, object>>();
   lock(_lock) {
    foreach(object o in FrListe()) {
     var freund = o as Dictionary<string, object>;
     if(freund != null) freunde.Add(freund);
    }
   }
   foreach(var freund in freunde) {
    try {
     var antwort = FrPost(Str(freund, "base"), "/api/freund/feed", new Dictionary<string, object>(), Str(freund, "token"), 12000);
     IList posts = antwort.ContainsKey("posts") ? antwort["posts"] as IList : null;
     // An answer without a posts list leaves that friend's cache file unchanged.
     if(posts == null) continue;
     lock(_feedLock) {
      File.WriteAllText(Path.Combine(FeedDir("freunde"), Regex.Replace(Str(freund, "id"), "[^A-Za-z0-9]", "") + ".json"), FeedSer().Serialize(posts), new UTF8Encoding(false));
     }
    } catch {}
   }
   // The timestamp is set only after every friend has been tried; FeedRoute compares it with the
   // 45 s limit.
   _feedHolZeit = DateTime.Now;
  } finally {
   _feedHolt = false;
  }
 }
}
}
