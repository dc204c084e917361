/*
 * Provides offline speech-to-text through one of two backends: a long-running faster-whisper
 * Python process, used whenever FwPython finds an interpreter with faster_whisper, or else the
 * whisper.cpp command-line program plus the ggml-base model under Dir. FwPython caches what it
 * finds in static fields and writes it into the config dictionary passed to Init, so Init should
 * run before the first lookup for the path to be remembered. Install fetches the whisper.cpp
 * Windows x64 release and the checksummed model, and AutoInstallieren runs Install once on the
 * thread pool. The Python server answers one JSON line per request over stdin/stdout, and FwLock
 * serializes those exchanges.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZenvaTra {
  // Offline-Spracherkennung: whisper.cpp + Modell im Nutzerordner, nachinstalliert beim ersten Nutzen.
  // Ist eine Python-Umgebung mit faster-whisper vorhanden, wird diese bevorzugt.
  public static class LocalStt {
    // Modell: whisper ggml-base.bin
    private const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin";
    // SHA256 von ggml-base.bin
    private const string ModelSha256 = "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe";

    // Dauerhaft laufender faster-whisper-Dolmetscher (JSON-Zeilen ueber stdin/stdout): Modell wird nur einmal geladen.
    private const string FwScript =
      "import sys, json, os\n" +
      "os.environ['HF_HUB_OFFLINE'] = '1'\n" +
      "# CUDA-DLLs (cublas/cudnn) aus torch bzw. nvidia-Paketen bekannt machen\n" +
      "for _mod in ('torch',):\n" +
      "    try:\n" +
      "        _m = __import__(_mod)\n" +
      "        _d = os.path.join(os.path.dirname(_m.__file__), 'lib')\n" +
      "        if os.path.isdir(_d):\n" +
      "            os.add_dll_directory(_d); os.environ['PATH'] = _d + os.pathsep + os.environ.get('PATH', '')\n" +
      "    except Exception:\n" +
      "        pass\n" +
      "try:\n" +
      "    import nvidia, glob\n" +
      "    for _d in glob.glob(os.path.join(list(nvidia.__path__)[0], '*', 'bin')):\n" +
      "        os.add_dll_directory(_d); os.environ['PATH'] = _d + os.pathsep + os.environ.get('PATH', '')\n" +
      "except Exception:\n" +
      "    pass\n" +
      "import numpy as np\n" +
      "from faster_whisper import WhisperModel\n" +
      "def make(dev):\n" +
      "    try:\n" +
      "        m = WhisperModel(sys.argv[1] if dev == 'cuda' else (sys.argv[1] if sys.argv[1] in ('tiny', 'base', 'small') else 'base'), device=dev, compute_type='float16' if dev == 'cuda' else 'int8')\n" +
      "    except Exception:\n" +
      "        if dev == 'cuda':\n" +
      "            raise\n" +
      "        m = WhisperModel(sys.argv[1], device=dev, compute_type='int8')\n" +
      "    segs, _ = m.transcribe(np.zeros(16000, dtype=np.float32), beam_size=1)\n" +
      "    list(segs)\n" +
      "    return m\n" +
      "dev = 'cpu'\n" +
      "try:\n" +
      "    import ctranslate2\n" +
      "    if ctranslate2.get_cuda_device_count() > 0:\n" +
      "        dev = 'cuda'\n" +
      "except Exception:\n" +
      "    pass\n" +
      "note = ''\n" +
      "try:\n" +
      "    m = make(dev)\n" +
      "except Exception as e:\n" +
      "    note = str(e)[:200]\n" +
      "    dev = 'cpu'\n" +
      "    m = make('cpu')\n" +
      "print(json.dumps({'ready': True, 'device': dev, 'note': note}), flush=True)\n" +
      "for line in sys.stdin:\n" +
      "    p = line.strip()\n" +
      "    if not p:\n" +
      "        continue\n" +
      "    lg = None\n" +
      "    if p.startswith('{'):\n" +
      "        try:\n" +
      "            _j = json.loads(p); p = _j.get('f', ''); lg = _j.get('l') or None\n" +
      "        except Exception:\n" +
      "            pass\n" +
      "    try:\n" +
      "        segs, info = m.transcribe(p, beam_size=1, vad_filter=True, language=lg)\n" +
      "        t = ' '.join(s.text.strip() for s in segs).strip()\n" +
      "        print(json.dumps({'text': t, 'lang': info.language, 'prob': float(getattr(info, 'language_probability', 1.0) or 1.0)}), flush=True)\n" +
      "    except Exception as e:\n" +
      "        if dev == 'cuda':\n" +
      "            try:\n" +
      "                dev = 'cpu'; m = make('cpu')\n" +
      "                segs, info = m.transcribe(p, beam_size=1, vad_filter=True, language=lg)\n" +
      "                t = ' '.join(s.text.strip() for s in segs).strip()\n" +
      "                print(json.dumps({'text': t, 'lang': info.language}), flush=True)\n" +
      "                continue\n" +
      "            except Exception as e2:\n" +
      "                e = e2\n" +
      "        print(json.dumps({'error': str(e)}), flush=True)\n";

    /// <summary>
    /// _fwPy caches the found interpreter. _fwSearched ensures the expensive disk walk happens at
    /// most once per process, even when it found nothing.
    /// </summary>
    private static string _fwPy; private static bool _fwSearched;
    // Konfiguration, in der ein gefundener Python-Pfad gemerkt wird
    private static Dictionary<string,object> _cfgRef;

    /// <summary>
    /// Recomputed on every access; all installed files, the extracted bin folder and the generated
    /// Python script live here.
    /// </summary>
    public static string Dir { get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenreVia"),"whisper"); } }
    private static string ModelPath { get { return Path.Combine(Dir,"ggml-base.bin"); } }

    /// <summary>
    /// Searches Dir recursively and returns the first whisper-cli.exe that GetFiles reports;
    /// main.exe is only considered when no whisper-cli.exe exists anywhere below Dir. Returns null
    /// when Dir itself is missing.
    /// </summary>
    public static string Exe(){
      if(!Directory.Exists(Dir)) return null;
      foreach(string name in new string[]{"whisper-cli.exe","main.exe"}){
        string[] hits = Directory.GetFiles(Dir, name, SearchOption.AllDirectories);
        if(hits.Length>0) return hits[0];
      }
      return null;
    }
    /// <summary>
    /// True when either backend is usable. The first call can trigger FwPython's one-time disk
    /// walk, which can take up to about 25 seconds.
    /// </summary>
    public static bool Installed(){ return FwPython()!=null || (Exe()!=null && File.Exists(ModelPath)); }
    /// <summary>
    /// Only reports whether the faster-whisper backend is available; the whisper.cpp path is always
    /// handed the file as-is.
    /// </summary>
    public static bool AnyFormat { get { return FwPython()!=null; } }
    /// <summary>
    /// whisper.cpp is reported whenever its executable exists, even if the model file is still
    /// missing. An empty string means neither backend was found.
    /// </summary>
    public static string Backend {
      get {
        if(FwPython()!=null) return "faster-whisper ("+FwModel()+")";
        if(Exe()!=null) return "whisper.cpp";
        return "";
      }
    }

    /// <summary>
    /// Keeps the caller's dictionary itself, so a discovered path stored under stt_fw_python ends
    /// up in that same config object.
    /// </summary>
    public static void Init(Dictionary<string,object> cfg){ _cfgRef = cfg; }
    // Python-EXE einer Umgebung mit faster-whisper
    public static string FwPython(){
      // Lookup order: cached path, then the pinned config path, then two fixed venv folders, then
      // the one-time recursive walk.
      if(_fwPy!=null && File.Exists(_fwPy)) return _fwPy;
      string pin = _cfgRef!=null && _cfgRef.ContainsKey("stt_fw_python") && _cfgRef["stt_fw_python"]!=null ? _cfgRef["stt_fw_python"].ToString() : "";
      // A pinned path is only checked for existence, not for an installed faster_whisper package.
      if(pin.Length>0 && File.Exists(pin)){ _fwPy=pin; return pin; }  // einmal gefunden - nie wieder im Home suchen
      // The flag is set before searching, so a failed or throwing search is never repeated in this
      // run. The cache and the pinned config are still checked on every call.
      if(_fwSearched) return null; _fwSearched = true;   // Vollsuche hoechstens EINMAL je Programmlauf
      try{
        // A venv's Scripts\python.exe counts only if the sibling Lib\site-packages\faster_whisper
        // folder exists.
        foreach(string cand in new string[]{Path.Combine(SpiritPaths.P("venv"),"Scripts"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"venv","Scripts")}){
          string py = Path.Combine(cand,"python.exe");
          if(File.Exists(py) && Directory.Exists(Path.Combine(Path.Combine(cand,"..\\Lib\\site-packages"),"faster_whisper"))){
            _fwPy=py; if(_cfgRef!=null) _cfgRef["stt_fw_python"]=py; return py;
          }
        }
        // SpiritPaths.Root is searched before the user profile when it exists. Both roots share
        // one t0, so the 25-second budget covers the whole walk, not each root.
        var roots = new List<string>{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)};
        if(SpiritPaths.Has) roots.Insert(0, SpiritPaths.Root);
        var t0 = DateTime.Now;
        foreach(string r in roots){
          string hit = FindFw(r, 0, t0);
          if(hit!=null){ _fwPy=hit; if(_cfgRef!=null) _cfgRef["stt_fw_python"]=hit; return hit; }
        }
      }catch{}
      // Also reached after any exception in the search, because the catch swallows it.
      return null;
    }
    private static string FindFw(string dir, int depth, DateTime t0){
      // Depth is counted from the root: the root is depth 0 and the deepest folder visited is
      // depth 7. Once 25 seconds have passed since t0, every pending branch returns null.
      if(depth>7 || (DateTime.Now-t0).TotalSeconds>25) return null;
      string nm = Path.GetFileName(dir).ToLowerInvariant();
      // AppData is skipped only below depth 1, so an AppData folder directly under the user
      // profile is still walked.
      if(nm=="node_modules" || nm==".git" || (nm=="appdata" && depth>1) || nm.StartsWith("spirit_core_datentresor") || nm==".cache" || nm=="archiv") return null;
      try{
        // basis is two levels above site-packages. For example, venv\Lib\site-packages gives venv,
        // which is tried as venv\Scripts\python.exe and then as venv\python.exe.
        if(nm=="site-packages" && Directory.Exists(Path.Combine(dir,"faster_whisper"))){
          string basis = Path.GetDirectoryName(Path.GetDirectoryName(dir));
          foreach(string py in new string[]{Path.Combine(Path.Combine(basis,"Scripts"),"python.exe"), Path.Combine(basis,"python.exe")})
            if(File.Exists(py)) return py;
          // Gives up only on this folder; the parent loop goes on with its remaining siblings.
          return null;
        }
        // Depth-first, so the first hit wins. A folder that throws, such as one with access
        // denied, is dropped by the catch.
        foreach(string sub in Directory.GetDirectories(dir)){ string hit = FindFw(sub, depth+1, t0); if(hit!=null) return hit; }
      }catch{}
      return null;
    }
    /// <summary>
    /// Checks the Hugging Face hub cache in the order large-v3, medium, small, base, and returns
    /// "base" even when none of them is cached. The name becomes argv[1] of the Python script.
    /// </summary>
    private static string FwModel(){  // welches Modell liegt lokal im Cache - bevorzugt large-v3, sonst medium/small/base
      string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "huggingface", "hub");
      foreach(string m in new string[]{"large-v3","medium","small","base"})
        if(Directory.Exists(Path.Combine(cache, "models--Systran--faster-whisper-"+m))) return m;
      return "base";
    }
    /// <summary>
    /// Guards both starting the process and each request/response pair, because the pipe protocol
    /// matches each answer line to the last request written.
    /// </summary>
    private static readonly object FwLock = new object();
    private static Process _fw;
    /// <summary>
    /// Set from the "device" field of the ready line; stays empty until a server has started.
    /// </summary>
    public static string FwDevice = "";  // vom Skript gemeldet: cuda = GPU erkannt, cpu = CPU-Pfad
    /// <summary>
    /// Reads on a background thread so the wait can be bounded. On timeout the process is killed
    /// and _fw is cleared, so the next FwTranscribe call starts a new server.
    /// </summary>
    private static string FwLine(int ms){  // kommt in der Zeit keine Zeile, ist das Skript haengengeblieben - dann abschiessen
      string line=null; System.Threading.Thread t=new System.Threading.Thread(()=>{ try{ line=_fw.StandardOutput.ReadLine(); }catch{} });
      t.IsBackground=true; t.Start();
      if(!t.Join(ms)){ try{_fw.Kill();}catch{} _fw=null; return null; }
      return line;
    }
    /// <summary>
    /// Sends {"f": file, "l": lang}; a null lang is sent as "", which the script turns into None,
    /// meaning auto-detect. Returns the parsed answer, or null with err set on timeout or on an
    /// "error" reply.
    /// </summary>
    private static Dictionary<string,object> FwFrage(string file, string lang, out string err){
      err=""; var ser=new JavaScriptSerializer();
      _fw.StandardInput.WriteLine(ser.Serialize(new Dictionary<string,object>{{"f",file},{"l",lang??""}}));
      _fw.StandardInput.Flush();
      string line = FwLine(120000);   // nach spaetestens zwei Minuten ohne Antwort abbrechen
      if(line==null){ err = Lang.T("Local Whisper did not answer.","Lokales Whisper hat nicht geantwortet."); return null; }
      var o = ser.Deserialize<Dictionary<string,object>>(line);
      if(o.ContainsKey("error")){ err = Convert.ToString(o["error"]); return null; }
      return o;
    }
    private static string FwTranscribe(string file, out string err){
      err = "";
      lock(FwLock){
        // Starts a server when none exists or the previous one exited. The script file is
        // rewritten before every start.
        if(_fw==null || _fw.HasExited){
          Directory.CreateDirectory(Dir);
          string py = Path.Combine(Dir, "spirit_fw_server.py");
          // Skript immer frisch schreiben, damit stets die aktuelle Fassung laeuft
          File.WriteAllText(py, FwScript, new UTF8Encoding(false));
          // -u keeps Python's output unbuffered so each JSON line arrives immediately. The model
          // name from FwModel is passed as argv[1].
          var psi = new System.Diagnostics.ProcessStartInfo(FwPython(), "-u \""+py+"\" "+FwModel());
          psi.UseShellExecute=false; psi.CreateNoWindow=true; psi.RedirectStandardInput=true;
          psi.RedirectStandardOutput=true; psi.RedirectStandardError=false;
          psi.StandardOutputEncoding=Encoding.UTF8;
          psi.EnvironmentVariables["HF_HUB_OFFLINE"]="1";  // kein Netz-Check auf HuggingFace
          psi.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";
          _fw = System.Diagnostics.Process.Start(psi);
          // Allows three minutes for the ready line, since the script loads the model and
          // transcribes one second of silence (16000 zero samples) as a warm-up before answering.
          string ready = FwLine(180000);
          // Clearing _fw makes the next call try a fresh start.
          if(ready==null || ready.IndexOf("ready")<0){ err = Lang.T("Local Whisper did not start.","Lokales Whisper ist nicht gestartet."); _fw=null; return null; }
          try{ FwDevice = Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(ready)["device"]); }catch{}
        }
        string ui = Voice.FesteSprache;   // die von Hand gestellte UI-Sprache (Einstellung) schlaegt die Erkennung
        bool uiIstQuelle = false;
        // The first pass always auto-detects the language.
        var ergebnis = FwFrage(file, null, out err);
        if(ergebnis==null) return null;
        try{
          string spr = ergebnis.ContainsKey("lang")?Convert.ToString(ergebnis["lang"]).ToLowerInvariant():"";
          // A missing or unparsable prob counts as certain (1.0). The script's CUDA-to-CPU
          // fallback reply carries no prob, so it also lands here.
          double p = 1.0; try{ p = Convert.ToDouble(ergebnis["prob"], CultureInfo.InvariantCulture); }catch{}
          // The UI language is used only if it is exactly two lowercase letters.
          string u = !string.IsNullOrEmpty(ui) && Regex.IsMatch(ui,"^[a-z]{2}$") ? ui : "";
          bool spr_verlaesslich = (spr=="de" || spr=="en" || spr=="th" || spr==u);
          // erkannte Sprache weicht von der UI-Sprache ab und ist unsicher: mit UI-Sprache nochmal erkennen
          if(u.Length>0 && spr!=u && (!spr_verlaesslich || p<0.7)){
            string err2; var o2 = FwFrage(file, u, out err2);
            // The forced-language result replaces the first one only when its text is non-empty.
            if(o2!=null && Convert.ToString(o2["text"]).Trim().Length>0) ergebnis = o2;  
          }
          // Once a valid UI language exists, the config-language pass below is skipped, even when
          // no retry happened.
          if(u.Length>0) uiIstQuelle = true;
        }catch{}
        // ohne feste UI-Sprache: bei unsicherer Erkennung die eingestellte Sprache probieren
        if(!uiIstQuelle){
          try{
            // Example: with sprache "fr" and detected "it" at 0.8, the file is asked again with
            // "fr"; at 0.9 the detection stands.
            string cfgSpr = _cfgRef!=null && _cfgRef.ContainsKey("sprache") ? Convert.ToString(_cfgRef["sprache"]).ToLowerInvariant() : "";
            string erkannt = ergebnis.ContainsKey("lang")?Convert.ToString(ergebnis["lang"]).ToLowerInvariant():"";
            double p2 = 1.0; try{ p2 = Convert.ToDouble(ergebnis["prob"], CultureInfo.InvariantCulture); }catch{}
            if(Regex.IsMatch(cfgSpr,"^[a-z]{2}$") && erkannt.Length>0 && erkannt!=cfgSpr && p2<0.85){
              string err3; var o3 = FwFrage(file, cfgSpr, out err3);
              if(o3!=null && Convert.ToString(o3["text"]).Trim().Length>0) ergebnis = o3;
            }
          }catch{}
        }
        // Whichever result survived (the first, or the retry) supplies the final text; an empty
        // result is reported as an error rather than as an empty string.
        string ergText = Convert.ToString(ergebnis["text"]).Trim();
        if(ergText.Length==0){
          err = Lang.T("Nothing understood.","Nichts verstanden."); return null;
        }
        return ergText;
      }
    }
    // Hintergrund-Installation, damit die erste Spracheingabe nicht erst installieren muss
    private static int _autoLaeuft = 0;
    // false wenn schon da, sonst im Hintergrund still nachinstallieren (~150 MB beim ersten Mal) - der AutoText ist was der Nutzer solange sieht
    public static bool AutoInstallieren(){
      // An exception from the check is ignored and installation is attempted.
      try{ if(Installed()) return false; }catch{}
      // Only one background install runs at a time. true tells the caller to show AutoText instead
      // of transcribing.
      if(System.Threading.Interlocked.CompareExchange(ref _autoLaeuft, 1, 0)!=0) return true;  // laeuft schon
      System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o2){
        // The flag is reset only when Install fails or throws, so a later call can start a new
        // attempt.
        try{ var fehlerText=Install(null); if(fehlerText!=null) System.Threading.Interlocked.Exchange(ref _autoLaeuft, 0); }
        catch{ System.Threading.Interlocked.Exchange(ref _autoLaeuft, 0); }  // beim naechsten Mal wieder probieren
      });
      return true;
    }
    public static string AutoText { get { return Lang.T("I'm setting up speech recognition on your PC right now - try again in a few minutes. Until then you can just type.", "Ich richte gerade die Spracherkennung auf deinem PC ein – probier es in ein paar Minuten nochmal. Bis dahin kannst du einfach schreiben."); } }

    // whisper.cpp von GitHub und Modell (mit Pruefsumme) installieren; gibt null bei Erfolg, sonst die Fehlermeldung
    public static string Install(Action<string> progress){
      try{
        Directory.CreateDirectory(Dir);
        // Adds TLS 1.2 to the enabled protocols without removing others, as needed for the GitHub
        // and Hugging Face downloads.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // The binary download is skipped when an executable already exists; the model step below
        // runs independently.
        if(Exe()==null){
          if(progress!=null) progress(Lang.T("Loading the speech program ...","Lade das Sprachprogramm ..."));
          // aktuelle Release-Ablage aus der GitHub-API holen
          var api = (HttpWebRequest)WebRequest.Create("https://api.github.com/repos/ggml-org/whisper.cpp/releases/latest");
          api.UserAgent="ZenreVia"; api.Timeout=30000;
          string json; using(var r=(HttpWebResponse)api.GetResponse()) using(var sr=new StreamReader(r.GetResponseStream())) json=sr.ReadToEnd();
          var ser=new JavaScriptSerializer();
          var info = ser.Deserialize<Dictionary<string,object>>(json);
          string url=null;
          // Takes only the asset named exactly whisper-bin-x64.zip from the latest release.
          foreach(var ao in (System.Collections.ArrayList)info["assets"]){
            var a = ao as Dictionary<string,object>;
            string nm = Convert.ToString(a["name"]);
            if(nm=="whisper-bin-x64.zip"){ url = Convert.ToString(a["browser_download_url"]); break; }
          }
          if(url==null) return Lang.T("Speech program not found online.","Sprachprogramm online nicht gefunden.");
          string zip = Path.Combine(Dir,"whisper-bin-x64.zip");
          using(var wc=new WebClient()){ wc.Headers["User-Agent"]="ZenreVia"; wc.DownloadFile(url,zip); }
          string bin = Path.Combine(Dir,"bin");
          // Any older bin folder is removed so extraction does not fail on existing files. The zip
          // is deleted after extraction, and Exe() is checked again to confirm the unpack.
          if(Directory.Exists(bin)) Directory.Delete(bin,true);
          ZipFile.ExtractToDirectory(zip,bin);
          File.Delete(zip);
          if(Exe()==null) return Lang.T("Speech program could not be unpacked.","Sprachprogramm konnte nicht entpackt werden.");
        }
        if(!File.Exists(ModelPath)){
          if(progress!=null) progress(Lang.T("Loading the speech model (about 150 MB) ...","Lade das Sprachmodell (ca. 150 MB) ..."));
          // The download goes to a .part file and is only moved to ModelPath after the hash
          // matches, so a broken download never appears under the final name.
          string part = ModelPath+".part";
          using(var wc=new WebClient()){ wc.Headers["User-Agent"]="ZenreVia"; wc.DownloadFile(ModelUrl,part); }
          string got;
          using(var s=File.OpenRead(part)) using(var sha=SHA256.Create())
            got = BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
          if(got!=ModelSha256){ File.Delete(part); return Lang.T("Download damaged (checksum) - please try again.","Download beschädigt (Prüfsumme) - bitte nochmal versuchen."); }
          File.Move(part,ModelPath);
        }
        return null;
      }catch(Exception e){ return e.Message; }
    }

    /// <summary>
    /// Prefers faster-whisper whenever FwPython finds an interpreter, even if whisper.cpp is also
    /// installed.
    /// </summary>
    public static string Transcribe(string wav, out string err){
      err="";
      if(FwPython()!=null) return FwTranscribe(wav, out err);
      string exe = Exe();
      if(exe==null || !File.Exists(ModelPath)){ err=Lang.T("Offline speech recognition is not installed yet (Connections > AI brains).","Die Offline-Spracherkennung ist noch nicht installiert (Verbindungen > KI-Gehirne)."); return null; }
      try{
        // -nt = ohne Zeitstempel, -np = ohne Extra-Meldungen, -l auto = Sprache selbst erkennen, -t = Kernzahl (min 2 / max 8, damit der PC nicht verhungert)
        int threads = Math.Max(2, Math.Min(8, Environment.ProcessorCount/2));
        var psi = new ProcessStartInfo(exe, "-m \""+ModelPath+"\" -f \""+wav+"\" -l auto -nt -np -t "+threads);
        psi.UseShellExecute=false; psi.CreateNoWindow=true; psi.RedirectStandardOutput=true; psi.RedirectStandardError=true;
        psi.StandardOutputEncoding=Encoding.UTF8;
        psi.WorkingDirectory=Path.GetDirectoryName(exe);  // damit DLLs gefunden werden
        using(var p=Process.Start(psi)){
          // Both streams are read to the end before the 120-second wait. The stderr content is
          // discarded.
          string o=p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
          p.WaitForExit(120000);
          // Zeitmarken und Markierungen wie [BLANK_AUDIO] entfernen
          string t = Regex.Replace(o, @"\[[^\]]*-->[^\]]*\]", " ");
          t = Regex.Replace(t, @"\[(BLANK_AUDIO|Musik|Music|MUSIC)\]", " ");
          // Collapses every run of whitespace into a single space, so newlines between segments
          // become spaces.
          t = Regex.Replace(t, @"\s+", " ").Trim();
          if(t.Length==0){ err=Lang.T("Nothing understood.","Nichts verstanden."); return null; }
          return t;
        }
      }catch(Exception e){ err=e.Message; return null; }
    }
  }
}
