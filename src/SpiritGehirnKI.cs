/*
 * Builds and caches a per-note tag index for a vault. Each allowed .md or .txt note gets an area
 * (Arbeit or Privat) and, when a local AI reply parses, lists of projects, people and topics.
 * Index loads the JSON cache once into a static dictionary guarded by _lock. Einordnen walks the
 * vault and retags changed or not-yet-AI-tagged notes, switching to keyword rules once the AI
 * gives nothing; it then prunes vanished paths and saves. Eintraege groups the tags by area and
 * kind, normalising them through PersonName and ProjektName and dropping entries named in the
 * ignore note.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    /// <summary>
    /// Spirits Gehirn-Index: KI-Tags pro Notiz (Bereich Arbeit/Privat, Projekte, Personen, Themen).
    /// Idempotent gecached in 02_Spirit_Brain_Memory/gehirn_index.json; nur geaenderte Notizen
    /// kosten einen lokalen KI-Aufruf.
    /// </summary>
    public static class SpiritGehirnKI
    {
        /// <summary>
        /// Guards _idx for the loader, the tagger, the saver and every reader; Index is re-entered
        /// under it, which a .NET monitor allows.
        /// </summary>
        static object _lock=new object();
        /// <summary>
        /// Stays null until the first Index call. From then on it is the one shared instance keyed
        /// by full path, ignoring case, and it is never reloaded from disk.
        /// </summary>
        static Dictionary<string,Notiz> _idx;
        /// <summary>
        /// Replaced as a whole set by Ignoriert rather than edited in place.
        /// </summary>
        static HashSet<string> _ign=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static string Datei(string vault){ return Path.Combine(Path.Combine(vault,"02_Spirit_Brain_Memory"),"gehirn_index.json"); }
        /// <summary>
        /// T holds the file's LastWriteTimeUtc ticks at tagging time. Ki is true only when the tags
        /// came from parsed AI JSON. An empty Bereich means the area is unknown.
        /// </summary>
        public class Notiz{ public long T; public string Bereich=""; public bool Ki; public List<string> Projekte=new List<string>(),Namen=new List<string>(),Themen=new List<string>(); }

        public static Dictionary<string,Notiz> Index(string vault)
        {
            // Only the first call reads the file; later calls return the cached dictionary
            // whatever vault they pass.
            lock(_lock){ if(_idx!=null) return _idx; _idx=new Dictionary<string,Notiz>(StringComparer.OrdinalIgnoreCase);
                // A read or parse error is swallowed, so tagging simply starts from whatever
                // entries were loaded.
                try{ string f=Datei(vault); if(File.Exists(f)){ var root=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Deserialize<Dictionary<string,object>>(File.ReadAllText(f,Encoding.UTF8));
                    // A missing "t" or "b" key throws and ends loading at that entry. A missing
                    // "ki" becomes "" and so false.
                    foreach(var kv in root){ var d=kv.Value as Dictionary<string,object>; if(d==null)continue; var n=new Notiz(); long t; long.TryParse(Convert.ToString(d["t"]),out t); n.T=t; n.Bereich=Convert.ToString(d["b"]); n.Ki=Convert.ToString(d.ContainsKey("ki")?d["ki"]:"")=="1"; n.Projekte=Liste(d,"p"); n.Namen=Liste(d,"n"); n.Themen=Liste(d,"th"); _idx[kv.Key]=n; } }
                }catch{ }
                return _idx; }
        }
        /// <summary>
        /// Any non-string enumerable the serializer returns is flattened to strings; a missing key
        /// or a scalar value gives an empty list.
        /// </summary>
        static List<string> Liste(Dictionary<string,object> d, string k){ var o=new List<string>(); object v; if(d.TryGetValue(k,out v)&&v is System.Collections.IEnumerable&&!(v is string)){ foreach(var y in (System.Collections.IEnumerable)v)o.Add(Convert.ToString(y)); } return o; }
        static void Speichern(string vault)
        {
            // The short keys t, b, ki, p, n and th must match the ones Index reads back; T is
            // written as text.
            lock(_lock){ var root=new Dictionary<string,object>(); foreach(var kv in _idx) root[kv.Key]=new Dictionary<string,object>{{"t",kv.Value.T.ToString()},{"b",kv.Value.Bereich},{"ki",kv.Value.Ki?"1":"0"},{"p",kv.Value.Projekte},{"n",kv.Value.Namen},{"th",kv.Value.Themen}};
                // Writes BOM-less UTF-8 to a .tmp file first and then copies it over the cache.
                // The 02_Spirit_Brain_Memory folder must already exist, or the exception reaches
                // Einordnen's caller.
                string f=Datei(vault); File.WriteAllText(f+".tmp",new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Serialize(root),new UTF8Encoding(false)); File.Copy(f+".tmp",f,true); File.Delete(f+".tmp"); }
        }

        /// Dateien, die der Gehirn-Indexer sehen/taggen darf (Notizen & Doku, kein Archiv-/Rausch-Kram).
        static bool Erlaubt(string f)
        {
            // The whole path is lowercased, so both the extension and the folder tests ignore case
            // and match anywhere in the path.
            string l=f.ToLowerInvariant();
            if(!l.EndsWith(".md") && !l.EndsWith(".txt")) return false;
            // A file named e.g. "alt_tagebuch.md" is excluded in any folder; the backslash-bounded
            // entries only match Windows-style paths.
            foreach(var x in new[]{"06_diary","tagebuch","00_spirit_gehirn","99_sicherheits_papierkorb","tts_cache","\\chats\\","spirit_akten","\\.obsidian"}) if(l.Contains(x)) return false;
            return true;
        }
        /// Zuordnung per KI (Fallback nach Regeln): bis zu `maxNeu` Dateien neu einordnen.
        public static int Einordnen(string vault, Dictionary<string,object> cfg, int maxNeu)
        {
            var idx=Index(vault);
            // A single empty AI reply sets ki to false for the rest of this run, so every later
            // note uses the rules.
            int done=0; bool ki=true;
            List<string> dateien=new List<string>();
            try{ dateien=Directory.EnumerateFiles(vault,"*.*",SearchOption.AllDirectories).Where(Erlaubt).ToList(); }catch{ }
            foreach(var f in dateien)
            {
                // maxNeu counts retagged notes, not visited files; with zero or less nothing is
                // retagged, but pruning below still runs.
                if(done>=maxNeu) break;
                try{
                    // Files under 30 bytes or over 400 KB are skipped and never enter the index.
                    var fi=new FileInfo(f); if(fi.Length<30||fi.Length>400*1024) continue;
                    long stamp=fi.LastWriteTimeUtc.Ticks;
                    // Skipped only when the stamp is unchanged and either the note is AI-tagged or
                    // the AI failed this run. An unchanged rule-tagged note is retried while ki is
                    // true and counts toward maxNeu again.
                    Notiz alt; if(idx.TryGetValue(f,out alt) && alt.T==stamp && (alt.Ki || !ki)) continue;
                    // Only the first 3000 characters go to the AI and the rules.
                    string txt=File.ReadAllText(f,Encoding.UTF8); if(txt.Length>3000) txt=txt.Substring(0,3000);
                    Notiz res=null;
                    if(ki){ res=MitKi(Path.GetFileNameWithoutExtension(f),txt,cfg); if(res==null) ki=false; }
                    if(res==null) res=MitRegeln(f,txt);
                    // The stamp comes from before the read, so an edit made during tagging still
                    // looks changed next run.
                    res.T=stamp;
                    lock(_lock) idx[f]=res; done++;
                }catch{ }
            }
            // Drops entries whose file no longer exists, including ones that Erlaubt now rejects
            // only if they are also gone.
            lock(_lock){ foreach(var k in idx.Keys.ToList()) if(!File.Exists(k)) idx.Remove(k); }
            // Pruning alone is not written out; the cache is saved only together with at least one
            // retag.
            if(done>0) Speichern(vault);
            return done;
        }
        /// Schnell per Pfad-Woertern (ueber die ganze Notiz zaehlen).
        static Regex Arbeit=new Regex(@"\b(projekt\w*|kunde\w*|auftrag\w*|meeting|deadline|rechnung\w*|angebot\w*|firma|business|code|pipeline|video\w*|kampagne|app|webseite|website|engine|spirit|server|programm\w*|sprecher\w*|synchron\w*|aufnahme|studio|vertrag\w*|steuer\w*|marketing|kanal|youtube|play store|tester|lizenz\w*|release|build|github|cloudflare|kunden|honorar|umsatz|produkt\w*)\b",RegexOptions.IgnoreCase);
        static Regex Privat=new Regex(@"\b(mama|papa|mutter|vater|bruder|schwester|familie|freundin|freund|oma|opa|urlaub|reise|flug|hotel|arzt|gesundheit|geburtstag|hund|seven|wohnung|miete|visum|e-visa|einreise|essen|kochen|liebe|hochzeit|kinder|sport|fitness|hobby|privat\w*|tagebuch|gefühl\w*|traum|schlaf)\b",RegexOptions.IgnoreCase);
        static Notiz MitRegeln(string f,string txt)
        {
            // Kategorie nach Pfad-Woertern UND ueber den ganzen Notiz-Inhalt zaehlen (nicht nur den Anfang)
            string l=f.ToLowerInvariant();
            // Example: 2 work hits and 3 private hits in a note under 05_Studio give a=7 and p=3,
            // so Arbeit. MitKi passes an empty path, so only the text counts there.
            int a=Arbeit.Matches(txt).Count, p=Privat.Matches(txt).Count;
            if(l.Contains("00_systemwissen")||l.Contains("03_ki_arbeitsordner")||l.Contains("arbeitswissen")||l.Contains("05_studio")||l.Contains("07_creations")) a+=5;
            if(l.Contains("08_briefe")||l.Contains("10_dokumente")||l.Contains("spirit_gedaechtnis")||l.Contains("steckbrief")||l.Contains("persoenlichkeit")) p+=5;
            // A tie, including 0:0, yields Privat.
            var n=new Notiz{ Bereich = a>p?"Arbeit":"Privat" };
            return n;
        }
        static Notiz MitKi(string titel,string txt,Dictionary<string,object> cfg)
        {
            string via; string raw=Audiobook.LocalWrite("Du ordnest Notizen fuer ein persoenliches Gehirn. Antworte NUR mit JSON, ohne Erklaerung: "+
              "{\"bereich\":\"Arbeit\" oder \"Privat\",\"projekte\":[...],\"personen\":[...],\"themen\":[...]}. "+
              "projekte = konkrete Arbeitsprojekte/Produkte (max 3), personen = echte Menschen mit Namen (max 5, keine Firmen/Produkte), "+
              "themen = wichtige Themen in 1-2 Woertern auf Deutsch (max 4). Nur was wirklich in der Notiz steht; im Zweifel leere Liste.","Titel: "+titel+"\n\n"+txt,cfg,out via);
            // An empty reply is the signal that makes Einordnen stop calling the AI for this run.
            if(string.IsNullOrEmpty(raw)) return null;
            // A reply without any {...} is not AI-tagged; the rules fill Bereich, the lists stay
            // empty, and the note is retried with the AI on a later run.
            var m=Regex.Match(raw,@"\{[\s\S]*\}"); if(!m.Success) return new Notiz{Bereich=MitRegeln("",txt).Bereich,Ki=false};
            var n=new Notiz{Ki=true};
            // If the JSON fails to parse, the exception is swallowed and the note stays Ki=true
            // with empty lists, taking its area from the rules below.
            try{ var d=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(m.Value);
                string b=Convert.ToString(d.ContainsKey("bereich")?d["bereich"]:"");
                // Substring test, checked for arbeit first: "Arbeit/Privat" gives Arbeit, while
                // any other word leaves "".
                n.Bereich=b.IndexOf("arbeit",StringComparison.OrdinalIgnoreCase)>=0?"Arbeit":(b.IndexOf("privat",StringComparison.OrdinalIgnoreCase)>=0?"Privat":"");
                n.Projekte=Sauber(Liste(d,"projekte"),3); n.Namen=Sauber(Liste(d,"personen"),5); n.Themen=Sauber(Liste(d,"themen"),4);
                // Halluzinationen rausfiltern: was nicht im Text steht, verfaelscht im Gehirn nur
                Func<string,bool> steht=x=>txt.IndexOf(x,StringComparison.OrdinalIgnoreCase)>=0 || titel.IndexOf(x,StringComparison.OrdinalIgnoreCase)>=0;
                // A person is kept only if the name occurs verbatim in the text or the title.
                n.Namen=n.Namen.Where(x=>steht(x) && !KeinePerson.IsMatch(x) && char.IsUpper(x[0])).ToList();
                // A project is kept if any part longer than 3 characters, split at spaces or
                // hyphens, occurs. For example, "Neue Webseite" survives when "Webseite" is in the
                // note, but "App" alone never does.
                n.Projekte=n.Projekte.Where(x=>x.Split(' ','-').Any(w=>w.Length>3 && steht(w))).ToList();
            }catch{ }
            if(n.Bereich=="") n.Bereich=MitRegeln("",txt).Bereich;   // KI ohne klare Antwort -> Fallback
            return n;
        }
        static List<string> Sauber(List<string> l,int max){ var o=new List<string>();
            // Strips link, markup and path characters and keeps 2–40 characters. It capitalises
            // the first letter, drops case-insensitive duplicates and stops at max; for example,
            // "[[kunde x]]" becomes "Kunde x".
            foreach(var s in l){ string x=Regex.Replace(s??"","[\\[\\]#*\"|\\\\/:<>?]","").Trim(); if(x.Length<2||x.Length>40) continue; x=char.ToUpperInvariant(x[0])+x.Substring(1); if(!o.Any(y=>string.Equals(y,x,StringComparison.OrdinalIgnoreCase))) o.Add(x); if(o.Count>=max)break; }
            return o; }

        /// <summary>
        /// Returns "" for a path that is not indexed.
        /// </summary>
        public static string Bereich(string vault,string pfad){ var idx=Index(vault); Notiz n; lock(_lock) return idx.TryGetValue(pfad,out n)?n.Bereich:""; }
        /// <summary>
        /// Example: "mein Projekt für Mama" gives a=1 plus 2 for the possessive pattern and p=1, so
        /// Arbeit. A tie returns "".
        /// </summary>
        public static string FrageBereich(string q){ q=q??""; int a=Arbeit.Matches(q).Count, p=Privat.Matches(q).Count;
            if(Regex.IsMatch(q,@"\b(mein|meine|meinem|meiner)\b.*\b(projekt|kunde|arbeit|job|firma)",RegexOptions.IgnoreCase)) a+=2;
            return a>p?"Arbeit":(p>a?"Privat":""); }
        /// Fuer die Antwort: Projekte & Personen aus allen Bereichen (zum Anzeigen/Vertiefen).
        public static Dictionary<string,List<string>> Eintraege(string vault)
        {
            // Keys look like "Arbeit|Projekte|Webseite" and map to the note paths, each path
            // listed once. An empty area is filed as Privat.
            var o=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);
            // _lock is held for the whole walk, including the file reads done by Ignoriert and
            // Besitzer.
            lock(_lock){ foreach(var kv in Index(vault)){ Action<string,List<string>> add=(art,l)=>{ foreach(string x in l){ string v=(kv.Value.Bereich==""?"Privat":kv.Value.Bereich)+"|"+art+"|"+x; List<string> z; if(!o.TryGetValue(v,out z)){z=new List<string>();o[v]=z;} if(!z.Contains(kv.Key))z.Add(kv.Key); } };
                // Projects are normalised first; the ignore list is then checked against the
                // normalised name.
                add("Projekte",kv.Value.Projekte.Select(x=>ProjektName(x)).Where(x=>x!=null && !Ignoriert(vault,x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
                add("Personen",kv.Value.Namen.Select(x=>PersonName(x,vault)).Where(x=>x!=null).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
                // Topics are only filtered by the ignore list, not normalised.
                add("Themen",kv.Value.Themen.Where(x=>!Ignoriert(vault,x)).ToList()); } }
            return o;
        }
        static bool Ignoriert(string vault,string name)
        {
            try{
                string f=Path.Combine(Path.Combine(vault,"00_Spirit_Gehirn"),"_Nicht_im_Gehirn.md");
                // The note is re-read when the vault path changes or after 60 seconds.
                if(f!=_ignDatei || (DateTime.Now-_ignZeit).TotalSeconds>60){
                    var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Leading "-" or "*" bullets are removed, so "- Kore" ignores "Kore". Blank
                    // lines and lines starting with "#" are skipped.
                    if(File.Exists(f)) foreach(var line in File.ReadAllLines(f,Encoding.UTF8)){ string t=line.Trim().TrimStart('-','*').Trim(); if(t.Length>0 && !t.StartsWith("#")) set.Add(t); }
                    _ign=set; _ignDatei=f; _ignZeit=DateTime.Now; }
                // Any exception counts as not ignored.
                return _ign.Contains(name??"");
            }catch{ return false; }
        }
        static string _ignDatei; static DateTime _ignZeit;
        /// Wie viele Notizen sind schon von der KI getaggt
        public static int AnzahlKi(string vault){ lock(_lock) return Index(vault).Values.Count(n=>n.Ki); }
        public static int Anzahl(string vault){ lock(_lock) return Index(vault).Count; }
        /// <summary>
        /// _besitzerVault is set only by PersonName, so Besitzer can consult the vault only after
        /// PersonName has run once.
        /// </summary>
        static string[] _besitzer; static DateTime _besitzerZeit; static string _besitzerVault;
        public static string BesitzerVoll(){ return string.Join(" ",Besitzer()); }
        public static string PersonName(string x,string vault)
        {
            x=(x??"").Trim();
            // Only 3–40 characters are accepted.
            if(x.Length<3||x.Length>40) return null;
            _besitzerVault=vault;   // merken, damit Besitzer() die Stammdaten im Vault findet
            // "Dein Name", "Mein Name", "our Manager": das meinst DU (Platzhalter fuer den eigenen Namen)
            if(Regex.IsMatch(x,@"^(dein|deine|mein|meine|unser|unsere|your|my|our)\s",RegexOptions.IgnoreCase)) return null;
            // Rejects mail addresses, digits, underscores, slashes and strings without a vowel.
            if(x.IndexOf('@')>=0 || Regex.IsMatch(x,@"\d|[_/\\]") || !Regex.IsMatch(x,@"[aeiouyäöüàáéèíóúAEIOUYÄÖÜ]")) return null;
            if(KeinMensch.IsMatch(x) || KeinePerson.IsMatch(x)) return null;
            if(Ignoriert(vault,x)) return null;
            string[] me=Besitzer();
            if(me.Length>0){
                // Titles are dropped and the name is split at spaces and dots; if every token is a
                // prefix of some owner name part, the full owner name is returned, so short or
                // partial forms of it collapse into one entry.
                string[] t=Regex.Split(x,@"[\s.]+").Where(w=>w.Length>0 && !Regex.IsMatch(w,@"^(mr|mrs|herr|frau|dr)$",RegexOptions.IgnoreCase)).ToArray();
                if(t.Length>0 && t.All(w=>me.Any(o=>o.StartsWith(w,StringComparison.OrdinalIgnoreCase)))) return string.Join(" ",me);
            }
            // All-caps names longer than 3 characters are recased, e.g. "ABCD" becomes "Abcd".
            if(x==x.ToUpperInvariant() && x.Length>3) x=char.ToUpperInvariant(x[0])+x.Substring(1).ToLowerInvariant();
            return x;
        }
        public static string ProjektName(string x)
        {
            x=(x??"").Trim();
            if(Regex.IsMatch(x,@"\.(py|md|txt|json|bat|ps1|cs|xlsx|mp4|png|jpg)$",RegexOptions.IgnoreCase)) return null;  // Dateiname, kein Projekt
            // Rejects names that begin with four digits, a hyphen and two digits.
            if(Regex.IsMatch(x,@"^\d{4}-\d{2}")) return null;
            // Example: "03_kunden_app" becomes "kunden app" and is returned as "Kunden app".
            x=Regex.Replace(x,@"^(\d{2}_|ANDERES_|PRODUKT_\d*_?)","",RegexOptions.IgnoreCase).Replace('_',' ').Trim();
            if(x.Length<3) return null;
            int up=x.Count(char.IsUpper), lo=x.Count(char.IsLower);
            // For example, "LPRT" has up=4 and lo=0, so it is rejected.
            if(up>3 && up>lo*2) return null;                // Kuerzel-Muell wie LPRT / LIAU
            if(Regex.IsMatch(x,@"\b(fertig|geloest|gelöst|laeuft|läuft|backlog|erledigt|todo)\b",RegexOptions.IgnoreCase)) return null;
            return char.ToUpperInvariant(x[0])+x.Substring(1);
        }
        /// Der Besitzer (Name vom MobileServer, sonst aus den Stammdaten)
        static string[] Besitzer()
        {
            // The owner name is cached for 10 minutes.
            if(_besitzer==null || (DateTime.Now-_besitzerZeit).TotalMinutes>10){
                string n="";
                try{ n=MobileServer.MeinName()??""; }catch{}
                // A name equal to the Windows account name is treated as unset.
                if(string.Equals(n.Trim(),Environment.UserName,StringComparison.OrdinalIgnoreCase)) n="";
                // Nur ein Name: den vollen aus den Stammdaten nehmen
                if(Regex.Split(n.Trim(),@"\s+").Length<2 && _besitzerVault!=null){
                    try{ string all,raw=CoreGuard.StammdatenAuszug(_besitzerVault,out all);
                        var md=Regex.Match(raw,@"Direktor:\s*([A-ZÄÖÜ][\wäöüß-]+\s+[A-ZÄÖÜ][\wäöüß-]+)");
                        if(md.Success && (n.Length==0 || md.Groups[1].Value.StartsWith(n.Trim(),StringComparison.OrdinalIgnoreCase))) n=md.Groups[1].Value;
                    }catch{}
                }
                // Single-character parts are dropped. An empty result turns off owner matching in
                // PersonName.
                _besitzer=Regex.Split(n.Trim(),@"\s+").Where(x=>x.Length>1).ToArray(); _besitzerZeit=DateTime.Now;
            }
            return _besitzer;
        }
        // KI erfindet Personen ("Gemini Neural", "Kore", "Herr Muster"...) - alles, was keine Person ist:
        static Regex KeinMensch=new Regex(@"^(du|ich|wir|sie|er|selbst|mein\w*|dein\w*|unser\w*|mein partner|meine partnerin|verlobte?r?|freund(e|in)?|familie|hund|katze|job|arbeit|chef|kunde|muster|herr muster|frau muster|max mustermann|text-?import|engine|nexus|pipeline|synchronsprecher|sprecher|heiklem|thailand|deutschland|bangkok|ko chang|koh chang|pattaya|europa|asien|puck|kore|charon|fenrir|\w+neural|microsoft.*|gemini.*|gpt.*|claude.*|grok.*|groq.*|openai|anthropic|elevenlabs|ultra|pro|plus|test\w*|admin\w*|bot|assistent\w*|team|support)$",RegexOptions.IgnoreCase|RegexOptions.Compiled);
        static Regex KeinePerson=new Regex(@"^(spirit|ai spirit|admin|user|nutzer|testnutzer|dein name|mein name|chatgpt|claude|gemini|google|whatsapp|telegram|youtube|amazon|microsoft|apple|windows|android|iphone|ki|ai|bot|assistent)$",RegexOptions.IgnoreCase);
    }
}
