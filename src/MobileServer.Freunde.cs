/*
 * Serves the friend-facing HTTP API and keeps the friend state behind it. Pairing uses a one-time
 * code: a friend posts it to annehmen, this side checks it, issues a token, and calls the friend's
 * bestaetigen with the friend's return code to get a token back. Tokens friends present are stored
 * only as hashes in freunde_in, and the tokens this side sends live in the freunde list. A later
 * request counts only when its token hash resolves to an id that also has a freunde entry. It is
 * then routed to messaging, the feed, other sub-routes, or model answers limited to the owner's
 * shared facts, and each exchange is logged in a per-friend JSON chat file.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.IO.Compression;
using System.Linq;

namespace ZenvaTra {
 public static partial class MobileServer {
  /// <summary>
  /// Handles the feed paths for a friend who is already authenticated, with fid as the friend's id
  /// and fn as the friend's name; returns false for any other path so FreundeRoute can try the next
  /// handler.
  /// </summary>
  private static bool FeedFreundRoute(Stream s, string path, Dictionary<string,object> b, string fid, string fn) {
   // Feed mit Medien und Kommentaren
   if (path == "/api/freund/feed") {
    // Only the newest 40 own posts are sent, and each one carries the like count plus whether this
    // particular friend is among the likers.
    var posts = new List<object>();
    foreach (var p in FeedEigene(40)) { var lk = FeedLikes(p); posts.Add(new Dictionary<string,object>{
     {"id", Str(p,"id")}, {"zeit", Str(p,"zeit")}, {"text", Str(p,"text")}, {"art", Str(p,"art")}, {"medium", Str(p,"medium")},
     {"likes", lk.Count}, {"ich_like", lk.Contains(fid)}, {"kommentare", FeedKommentare(p, MeinName())} }); }
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"posts",posts}}); return true; }
   // GetFileName drops any directory part of "n", so only a file directly inside the media folder
   // can be addressed, and only while one of the last 200 visible own posts names it.
   if (path == "/api/freund/feedmedium") {
    // DATEI schicken - aber nur wenn grade ein noch sichtbarer eigener Beitrag darauf verweist (nichts anderes lesbar!)
    string nm = Path.GetFileName(Str(b,"n")); string fp = Path.Combine(FeedDir("medien"), nm);
    bool gehoert = nm.Length>0 && FeedEigene(200).Any(p => Str(p,"medium")==nm); // nur sichtbare Beiträge zählen (kein Restbild nach Löschung!)
    if(!gehoert || !File.Exists(fp)){Json(s,404,new Dictionary<string,object>{{"ok",false}});return true;}
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"b64",Convert.ToBase64String(File.ReadAllBytes(fp))}}); return true; }
   if (path == "/api/freund/feedkommentar") {
    // The comment is capped at 600 characters, and an empty text is refused before anything is
    // stored.
    string txt = Str(b,"text").Trim(); if(txt.Length>600) txt = txt.Substring(0,600);
    bool ok = txt.Length>0 && FeedKommentarDazu(Str(b,"id"), fid, fn, txt);
    // A notification failure is swallowed so the caller still gets the stored result.
    if (ok) { try { Notify(_vault, "💬 "+fn, ChatStore.Short(txt,120), "info"); } catch {} }
    Json(s,200,new Dictionary<string,object>{{"ok",ok}}); return true; }
   if (path == "/api/freund/feedlike") {
    // Reading, toggling and saving happen under _feedLock so two likes at once cannot overwrite
    // each other's changes. A missing post returns 404 from inside the lock, and leaving the block
    // releases it.
    bool an=false; int likes=0; lock(_feedLock){ string fp=FeedPfad(Str(b,"id"));
     if(!File.Exists(fp)){Json(s,404,new Dictionary<string,object>{{"ok",false}});return true;}
     var p = FeedSer().Deserialize<Dictionary<string,object>>(File.ReadAllText(fp,Encoding.UTF8));
     // The like toggles: a second call from the same friend removes it. For example, likes [A]
     // with fid B becomes [A,B] with an=true, and a second call from B gives [A] with an=false.
     var lk=FeedLikes(p); if(lk.Contains(fid)) lk.Remove(fid); else { lk.Add(fid); an=true; }
     p["likes"]=lk; likes=lk.Count; FeedSpeichern(p); }
    // Only a new like notifies the owner, and this runs outside the lock.
    if(an){ try { Notify(_vault, "❤ "+fn, Lang.T(fn+" likes your post.", fn+" gefällt dein Beitrag."), "info"); } catch {} }
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"an",an},{"likes",likes}}); return true; }
   return false; }

  // Freunde: jeder Spirit ist über seinen Relay-Raum erreichbar.
  // Ein Freund weist sich mit seinem geheimen Token aus.
  private static string FrDir() { string d = Path.Combine(Path.Combine(_vault ?? "", "02_Spirit_Brain_Memory"), "Freunde"); Directory.CreateDirectory(d); return d; }
  /// <summary>
  /// Outgoing friend records (id, name, base, the token this side sends) are kept in the config
  /// under "freunde"; the list is created on first use so callers never see null.
  /// </summary>
  private static System.Collections.IList FrListe() { var l = _cfg.ContainsKey("freunde") ? _cfg["freunde"] as System.Collections.IList : null; if (l == null) { l = new System.Collections.ArrayList(); _cfg["freunde"] = l; } return l; }
  /// <summary>
  /// Maps the hash of each token that friends present to {fid, name, seit}; it is created lazily
  /// like FrListe.
  /// </summary>
  private static Dictionary<string,object> FrIn() { var d = _cfg.ContainsKey("freunde_in") ? _cfg["freunde_in"] as Dictionary<string,object> : null; if (d == null) { d = new Dictionary<string,object>(); _cfg["freunde_in"] = d; } return d; }
  /// <summary>
  /// Linear search by id; returns null when no outgoing record exists, which FreundeRoute treats as
  /// "not a friend".
  /// </summary>
  private static Dictionary<string,object> FrFind(string id) { foreach (var o in FrListe()) { var d = o as Dictionary<string,object>; if (d != null && Str(d,"id")==id) return d; } return null; }
  // Die Adresse unter der MEIN Spirit erreichbar ist: mein Relay-Raum wenn er dort hängt, sonst lokal.
  public static string MeineBasis() { if (_relayRun && RelayEnabled(_cfg)) return RelayUrl(_vault, _cfg).TrimEnd('/'); return "http://127.0.0.1:"+Port(_cfg); }
  /// <summary>
  /// Order of sources: configured besitzer_name, then a "Ich heiße X" sentence in the memory file,
  /// then the OS user name. Any read error falls through to the user name.
  /// </summary>
  public static string MeinName() { try { if (_cfg.ContainsKey("besitzer_name") && Convert.ToString(_cfg["besitzer_name"]).Trim().Length>0) return Convert.ToString(_cfg["besitzer_name"]).Trim(); string g=Path.Combine(Path.Combine(_vault??"","02_Spirit_Brain_Memory"),"spirit_gedaechtnis.md"); if(File.Exists(g)){ var m=Regex.Match(File.ReadAllText(g,Encoding.UTF8),"Ich hei(ß|ss)e ([A-ZÄÖÜ][\\wäöüß]+)"); if(m.Success) return m.Groups[2].Value; } } catch {} return Environment.UserName; }
  // Was der Spirit-zu-Spirit-Chat erzählen darf (klein, selbst anpassbar). Anfangsvorschlag aus dem
  // Familienbuch: nur unproblematische Zeilen (keine ID/Telefon/Adresse/Kontakt), nie private Themen.
  public static string CommunityFreigabe() { string f=Path.Combine(Path.Combine(_vault??"","02_Spirit_Brain_Memory"),"community_freigabe.md");
   // The share file is generated only once; after that the owner's edits are kept and read as they
   // are.
   try { if(!File.Exists(f)){
     var sb=new System.Text.StringBuilder("# Was mein Spirit Freunden erzählen darf\n# Nur Zeilen mit \"- \" werden geteilt. Familie, Adresse, Nummern, Gesundheit, Geld bleiben privat.\n");
     string g=Path.Combine(Path.Combine(_vault??"","02_Spirit_Brain_Memory"),"spirit_gedaechtnis.md");
     if(File.Exists(g)){ foreach(string line in File.ReadAllLines(g,Encoding.UTF8)){
       string t=line.Trim(); if(!t.StartsWith("- ")) continue;
       if(t.IndexOf('@')>=0) continue;                                   // keine Mail-Adressen
       // Drops lines with four or more digits in a row or long digit runs with spaces, dashes or
       // slashes, such as "- 12 34 56 78".
       if(Regex.IsMatch(t,@"\d{4,}|\d[\d \-/]{6,}\d")) continue;         // keine Nummern/Telefon/IDs
       // Besides passing the filters, a line must also match one of these topic words to be
       // suggested.
       bool nett = Regex.IsMatch(t,@"(?i)Ich hei(ß|ss)e|Beruf|Synchronsprecher|Hobby|Hobbys|Leidenschaft|Lieblings|esse gern|Ich spreche|Sprachen");
       if(!nett) continue;
       // A trailing "(von Spirit ...)" note is removed, so "- Hobby: Gitarre (von Spirit notiert)"
       // is written as "- Hobby: Gitarre".
       sb.AppendLine(Regex.Replace(t,@"\s*\(von Spirit.*?\)\s*$",""));
     } }
     File.WriteAllText(f,sb.ToString(),new System.Text.UTF8Encoding(false));
    }
    // Only "- " lines count, returned without the dash, so "- Hobby: Gitarre" becomes "Hobby:
    // Gitarre". Any error makes the result empty.
    var l=new List<string>(); foreach(string line in File.ReadAllLines(f,Encoding.UTF8)){ string t=line.Trim(); if(t.StartsWith("- ")) l.Add(t.Substring(2)); }
    return string.Join("\n",l.ToArray()); } catch { return ""; } }
  // POST an den Spirit eines Freundes, optional mit Token
  private static Dictionary<string,object> FrPost(string basis, string path, Dictionary<string,object> body, string token, int timeoutMs) {
   var js=new System.Web.Script.Serialization.JavaScriptSerializer();
   // The path is appended to the base without its trailing slash, and the same timeout applies to
   // connecting and to reading.
   var r=(HttpWebRequest)WebRequest.Create(basis.TrimEnd('/')+path);
   r.Method="POST"; r.ContentType="application/json"; r.Timeout=timeoutMs; r.ReadWriteTimeout=timeoutMs;
   r.Proxy = null; r.UserAgent="SpiritCoreEngine/2.39";
   if(!string.IsNullOrEmpty(token)) r.Headers["X-Spirit-Token"]=token;
   byte[] data=Encoding.UTF8.GetBytes(js.Serialize(body));
   using(var rs=r.GetRequestStream()) rs.Write(data,0,data.Length);
   // An HTTP error status still carries a body, so that response is parsed like a normal one; only
   // failures with no response at all are rethrown.
   HttpWebResponse resp; try{ resp=(HttpWebResponse)r.GetResponse(); } catch(WebException we){ resp=we.Response as HttpWebResponse; if(resp==null) throw; }
   // A body that deserializes to null yields an empty dictionary, so callers test keys rather than
   // null.
   using(resp){ using(var st=resp.GetResponseStream()){ return js.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ReadAll(st))) ?? new Dictionary<string,object>(); } } }
  // Nachrichten pro Freund: Freunde/<id>.json  [{t,von,art,text}]
  private static List<object> FrChatLaden(string id) {
   // Characters other than ASCII letters and digits are stripped from the id to build the file
   // name; a missing file or any read or parse error gives an empty history.
   try { string f=Path.Combine(FrDir(), Regex.Replace(id,"[^A-Za-z0-9]","")+".json"); if(!File.Exists(f)) return new List<object>();
    var l=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.ArrayList>(File.ReadAllText(f,Encoding.UTF8));
    return l!=null ? new List<object>(l.ToArray()) : new List<object>();
   } catch { return new List<object>(); } }
  private static void FrChatAdd(string id, string von, string art, string text) {
   // Load, append and write run under _frLock so two entries added at once are both kept. The
   // timestamp uses the sortable "s" format and text is cut to 4000 characters.
   lock(_frLock) { var l=FrChatLaden(id); l.Add(new Dictionary<string,object>{{"t",DateTime.Now.ToString("s")},{"von",von},{"art",art},{"text",ChatStore.Short(text??"",4000)}});
    // Only the newest 500 entries are kept; with 501 entries, GetRange(1,500) drops the oldest.
    if(l.Count>500) l=l.GetRange(l.Count-500,500);
    string f=Path.Combine(FrDir(), Regex.Replace(id,"[^A-Za-z0-9]","")+".json");
    // The new content is fully written to a .tmp file before the old file is deleted and replaced
    // by it.
    string tmp=f+".tmp";
    File.WriteAllText(tmp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(l), new UTF8Encoding(false));
    if(File.Exists(f)) File.Delete(f);
    File.Move(tmp,f);
   }
  }
  /// <summary>
  /// Only one invitation is pending at a time: a new call replaces the previous code, valid for 10
  /// minutes, and the id the future friend will get.
  /// </summary>
  private static string NeuerFreundesCode(out string pendingId) { lock(_frLock) { _frCode = "F" + Rnd(15); _frUntil = DateTime.Now.AddMinutes(10); _frPendingId = Rnd(12); pendingId = _frPendingId; return _frCode; } }
  /// <summary>
  /// A matching code is cleared on success, so each code works once. An empty stored code, expiry
  /// or mismatch fails, and pendingId is set either way.
  /// </summary>
  private static bool CodePruefen(string code, out string pendingId) { lock(_frLock) { pendingId = _frPendingId; if (_frCode.Length==0 || DateTime.Now>_frUntil || code != _frCode) return false; _frCode=""; return true; } }
  // Ein Freund identifiziert sich über das geheime Token im Header X-Spirit-Token.
  // Wir speichern nur den Hash - ein Auszug aus der Konfiguration gibt keine Freunde-Tokens her.
  private static string FreundAusToken(Dictionary<string,string> h) {
   string t = h.ContainsKey("x-spirit-token") ? h["x-spirit-token"] : "";
   // Tokens under 20 characters are rejected before hashing; tokens issued here have 40.
   if (t.Length < 20) return null;
   object o; if (!FrIn().TryGetValue(Hash(t), out o)) return null;
   var d = o as Dictionary<string,object>; return d==null ? null : Str(d,"fid"); }
  private static bool FreundeRoute(Stream s, string method, string path, Dictionary<string,string> h, byte[] body) {
   // Any path under /api/freund/ is answered here, including 404s, and other handlers see no such
   // path.
   if (!path.StartsWith("/api/freund/")) return false;
   var _in = Body(body);
   // Only POST is accepted; everything else gets 405.
   if (method != "POST") { Json(s,405,new Dictionary<string,object>{{"ok",false}}); return true; }
   // Einladung annehmen: Code prüfen, eigenes Token ausstellen und beim Einladenden bestätigen lassen
   if (path == "/api/freund/annehmen") {
    string neuId;
    // The invitation code checked here is the one this side handed out, and neuId is the id
    // reserved when it was created.
    if (!CodePruefen(Str(_in,"code"), out neuId)) { Json(s,403,new Dictionary<string,object>{{"ok",false},{"error",Lang.T("Invitation invalid or expired - ask for a new one.","Einladung ungültig oder abgelaufen – bitte um eine neue.")}}); return true; }
    string neuName=ChatStore.Short(Str(_in,"name"),40); string neuBasis=Str(_in,"base"); string rueck=Str(_in,"rueck");
    // The base must be either a room on the relay or a local loopback port. The callback below
    // posts to this address, so no other host is accepted.
    if (neuName.Length==0 || !Regex.IsMatch(neuBasis,@"^("+Regex.Escape(RelayHostWahl())+@"/r/[A-Za-z0-9]{16,40}|http://127\.0\.0\.1:\d{2,5})$") || rueck.Length<8) { Json(s,400,new Dictionary<string,object>{{"ok",false},{"error","bad request"}}); return true; }
    string token=Rnd(40);
    lock(_lock) { FrIn()[Hash(token)] = new Dictionary<string,object>{{"fid",neuId},{"name",neuName},{"seit",DateTime.Now.ToString("s")}}; }
    Dictionary<string,object> bestaetigt=null;
    // Sends the friend's return code to the friend's bestaetigen with a 60-second timeout; any
    // exception leaves bestaetigt null.
    try { bestaetigt=FrPost(neuBasis,"/api/freund/bestaetigen",new Dictionary<string,object>{{"code",rueck},{"name",MeinName()},{"base",MeineBasis()}},null,60000); } catch {}
    // Pairing succeeds only if the friend answered ok with a token of at least 20 characters;
    // otherwise no record remains and the caller gets 502.
    if (bestaetigt==null || !bestaetigt.ContainsKey("ok") || !Convert.ToBoolean(bestaetigt["ok"]) || Str(bestaetigt,"token").Length<20) {
     lock(_lock) { FrIn().Remove(Hash(token)); }
     Json(s,502,new Dictionary<string,object>{{"ok",false},{"error",Lang.T("Could not reach your Spirit back.","Dein Spirit war für die Rückverbindung nicht erreichbar.")}}); return true; }
    // The friend's token is stored in plain form because this side must send it in later requests;
    // the config is saved only after both entries exist.
    lock(_lock) { FrListe().Add(new Dictionary<string,object>{{"id",neuId},{"name",neuName},{"base",neuBasis},{"token",Str(bestaetigt,"token")},{"seit",DateTime.Now.ToString("s")}}); }
    CoreGuard.SaveConfig(_vault,_cfg);
    CoreGuard.AuditLog(_vault,"GELB","freund","neuer Freund "+neuName);
    FrChatAdd(neuId,"system","info",Lang.T("You are now friends.","Ihr seid jetzt befreundet."));
    Notify2(_vault,"Spirit",Lang.T("👋 "+neuName+" is now your friend in the Spirit Community.","👋 "+neuName+" ist jetzt dein Freund in der Spirit Community."),"info",new string[]{"New friend","Neuer Freund"},new string[]{neuName+" is now your friend.",neuName+" ist jetzt dein Freund."});
    // The event is copied to a local before the null check, and handler exceptions are ignored.
    var cb=Changed; if(cb!=null) try{cb();}catch{}
    // The token returned here is the one the friend must present to this side from now on.
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"token",token},{"name",MeinName()}}); return true; }
   // Rückverbindung: der Eingeladene bestätigt, wir stellen ihm ein Token aus
   if (path == "/api/freund/bestaetigen") {
    string wartId;
    // Checks the return code this side generated; wartId is the id reserved with it.
    if (!CodePruefen(Str(_in,"code"), out wartId)) { Json(s,403,new Dictionary<string,object>{{"ok",false}}); return true; }
    string wartName=ChatStore.Short(Str(_in,"name"),40); string wartBasis=Str(_in,"base");
    if (wartName.Length==0 || wartBasis.Length==0) { Json(s,400,new Dictionary<string,object>{{"ok",false}}); return true; }
    string wartToken=Rnd(40);
    // Only the hashed token is recorded, with the friend's base under basis_wartend. Without a
    // matching freunde entry, requests with this token pass FreundAusToken but get 401 at FrFind.
    lock(_lock) { FrIn()[Hash(wartToken)] = new Dictionary<string,object>{{"fid",wartId},{"name",wartName},{"seit",DateTime.Now.ToString("s")},{"basis_wartend",wartBasis}}; }
    CoreGuard.SaveConfig(_vault,_cfg);
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"token",wartToken}}); return true; }
   string fid = FreundAusToken(h);
   var freund = fid!=null ? FrFind(fid) : null;
   // Both stores must agree: the token hash must map to an id that also has an outgoing record.
   if (freund == null) { Json(s,401,new Dictionary<string,object>{{"ok",false},{"error","not a friend"}}); return true; }
   string fn = Str(freund,"name");
   // This timestamp changes only the in-memory config; nothing in this method saves it.
   freund["zuletzt"] = DateTime.Now.ToString("s");
   if (path == "/api/freund/nachricht") {
    string txt=Str(_in,"text").Trim();
    if (txt.Length==0) { Json(s,400,new Dictionary<string,object>{{"ok",false}}); return true; }
    FrChatAdd(fid,"freund","nachricht",txt);
    Notify2(_vault,fn,ChatStore.Short(txt,140),"info",new string[]{"Message from "+fn,"Nachricht von "+fn},new string[]{txt,txt});
    var cb=Changed; if(cb!=null) try{cb();}catch{}
    Json(s,200,new Dictionary<string,object>{{"ok",true}}); return true; }
   // Each sub-route returns false for paths it does not own, so the order here only decides which
   // handler is asked first.
   if (FeedFreundRoute(s, path, _in, fid, fn)) return true;
   if (RechenkraftRoute(s, path, _in, fid, fn)) return true;
   if (ZockenRoute(s, path, _in, fid, fn)) return true;
   // Freund redet mit der digitalen Kopie des Besitzers
   if(path=="/api/freund/kopie"){
    // The copy is disabled only by the value "aus", compared without regard to case; any other
    // value or a missing key leaves it on.
    if(_cfg.ContainsKey("kopie_fuer_freunde") && Convert.ToString(_cfg["kopie_fuer_freunde"]).ToLowerInvariant()=="aus"){
     Json(s,200,new Dictionary<string,object>{{"ok",false},{"error",Lang.T(MeinName()+" has switched off talking to the copy.",MeinName()+" hat das Reden mit der Kopie ausgeschaltet.")}}); return true;}
    string text=ChatStore.Short(Str(_in,"text").Trim(),600);
    if(text.Length==0){Json(s,400,new Dictionary<string,object>{{"ok",false}});return true;}
    string me=MeinName(); string share=CommunityFreigabe();
    var hist=new List<string[]>();
    // History arrives as [who, text] pairs: "ich" becomes the user role and anything else the
    // assistant role, each text is capped at 400, and malformed entries are skipped.
    var vlist=_in.ContainsKey("verlauf")? _in["verlauf"] as System.Collections.IList : null; if(vlist!=null) foreach(var x in vlist){var pa=x as System.Collections.IList; if(pa!=null&&pa.Count==2) hist.Add(new string[]{System.Convert.ToString(pa[0])=="ich"?"user":"assistant",ChatStore.Short(System.Convert.ToString(pa[1]),400)});}
    // Only the last 8 turns are passed on; 11 turns keep entries 3 to 10.
    if(hist.Count>8) hist=hist.GetRange(hist.Count-8,8);
    string prompt="[DIGITAL COPY] You ARE "+me+" - more precisely "+me+"'s digital copy - chatting with your friend "+fn+
     ". Speak in the first person as "+me+": casual, warm, short (1-3 sentences), in the language of the message, like a friend texting. Facts about yourself that you may use:\n"+(share.Length>0?share:"(nothing shared yet)")+
     "\nAnything private that is not listed (family details, address, phone, money, health, notes, plans) you don't share - say casually you'd rather tell that in person. Never invent facts about your life: where you live, your job, places you were, things you did, people you know - if it is not in the list above, you do not say it (answer like: I'd rather tell you that in person). You may chat freely about general topics with a friendly personality. If asked whether you are real, say honestly that you are "+me+"'s digital copy.\n\n"+fn+" writes: "+text;
    string antwort; string gm;
    // The helper flags are set before Ask and reset in finally; if Ask throws, the fallback
    // sentence becomes the answer.
    try{try{ CoreGuard.HelferChat=true; BrainRouter.HelferName=fn+" (Freund, spricht mit der Kopie)"; BrainRouter.HelferFamilie=false; antwort=BrainRouter.Ask(prompt,hist,_vault,_cfg,out gm);}
     catch{ antwort=Lang.T("I can't answer right now.","Ich kann gerade nicht antworten."); }}finally{ CoreGuard.HelferChat=false; BrainRouter.HelferName=null; }
    // The question and the copy's answer are both added to this friend's chat log.
    FrChatAdd(fid,"freund","kopie_frage",text); FrChatAdd(fid,"ich","kopie_antwort",antwort);
    Notify2(_vault,"👤 "+Lang.T("Your copy","Deine Kopie"), Lang.T(fn+" talked to your copy: "+ChatStore.Short(text,80),fn+" hat mit deiner Kopie geredet: "+ChatStore.Short(text,80)),"info",new string[]{"Your copy","Deine Kopie"},new string[]{text+"\n→ "+antwort,text+"\n→ "+antwort});
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"antwort",antwort},{"von",me}}); return true;}
   // Spirit-zu-Spirit: nur aus der Freigabeliste antworten
   if (path == "/api/freund/frage") {
    string q=ChatStore.Short(Str(_in,"text").Trim(),600);
    if(q.Length==0){Json(s,400,new Dictionary<string,object>{{"ok",false}});return true;}
    string me=MeinName(); string share=CommunityFreigabe();
    string prompt="[SPIRIT-TO-SPIRIT] The Spirit of "+me+"'s friend "+fn+" asks you something on behalf of "+fn+
     ". You are "+me+"'s Spirit. Answer friendly and short (1-3 sentences), in the language of the question. You may ONLY use these shared facts about "+me+":\n"+(share.Length>0?share:"(nothing shared yet)")+
     "\nAnything else (family, address, phone, money, health, notes, plans, opinions not listed) is private: say politely that "+me+" hasn't shared that and "+fn+" can ask "+me+" directly. Never invent facts and never add details that are not written above (no places, times, people, reasons) - repeat the shared facts plainly.\nQUESTION: "+q;
    string antwort; string gm;
    // Unlike the copy route, no history is passed, so each question is answered on its own.
    try{try{ CoreGuard.HelferChat=true; BrainRouter.HelferName=fn+" (Spirit eines Freundes)"; BrainRouter.HelferFamilie=false; antwort=BrainRouter.Ask(prompt,null,_vault,_cfg,out gm);}
     catch{ antwort=Lang.T("I can't answer right now.","Ich kann gerade nicht antworten."); }}finally{ CoreGuard.HelferChat=false; BrainRouter.HelferName=null; }
    FrChatAdd(fid,"freund","frage",q); FrChatAdd(fid,"ich","antwort",antwort);
    Notify2(_vault,"Spirit",Lang.T(fn+"'s Spirit asked: "+ChatStore.Short(q,80), "Der Spirit von "+fn+" hat gefragt: "+ChatStore.Short(q,80)),"info",new string[]{"Spirit-to-Spirit","Spirit-to-Spirit"},new string[]{q+"\n→ "+antwort,q+"\n→ "+antwort});
    var cb=Changed; if(cb!=null) try{cb();}catch{}
    Json(s,200,new Dictionary<string,object>{{"ok",true},{"antwort",antwort},{"von",me}}); return true; }
   // An authenticated friend calling an unknown path gets 404, and true is returned so no other
   // route handles it.
   Json(s,404,new Dictionary<string,object>{{"ok",false}});
   return true; }
 }
}
