using System;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace ZenvaTra {
  // Startet die lokale KI (LM Studio/Ollama) selbst wieder, wenn sie nicht laeuft - der Nutzer muss nichts tun
  public static class SpiritLokalHeilen {
    internal static bool Direkt(int port){
      // Only checks that something accepts TCP on loopback within 400 ms, not which server it is.
      try{ using(var c=new TcpClient()){ var r=c.BeginConnect("127.0.0.1",port,null,null); bool ok=r.AsyncWaitHandle.WaitOne(400) && c.Connected; return ok; } }catch{ return false; }
    }
    // laeuft auf dieser Maschine ein lokaler KI-Server (LM Studio 1234 / Ollama 11434)?
    private static bool Offen(){ try{ bool o=Direkt(1234)||Direkt(11434); if(o) BrainRouter.PortMerkerLeeren(); return o; }catch{ return true; } }
    private static string LmsPfad(){
      string h = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      string p = Path.Combine(h,".lmstudio\\bin\\lms.exe");
      if(!File.Exists(p)) p = Path.Combine(h,".cache\\lm-studio\\bin\\lms.exe");
      return p;
    }
    private static string OllamaPfad(){ return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs\\Ollama\\ollama.exe"); }
    public static bool Installiert(){ try{ return File.Exists(LmsPfad()) || File.Exists(OllamaPfad()); }catch{ return false; } }
    /// <summary>
    /// MinValue allows the first attempt immediately.
    /// </summary>
    private static DateTime _zuletzt = DateTime.MinValue;   // kein Dauer-Restart
    private static int _laeuft = 0;
    // vor weniger als 15 s wurde ein Neustart angestossen
    public static bool GeradeGestartet { get { return (DateTime.Now - _zuletzt).TotalSeconds < 15; } }
    // warten, bis der Port offen ist; kehrt sofort zurueck, wenn er schon offen ist
    public static bool WarteAufPort(int ms){
      var frist = DateTime.Now.AddMilliseconds(ms);
      // Polls every 500 ms, with a last check after the deadline.
      while(DateTime.Now < frist){ if(Offen()) return true; Thread.Sleep(500); }
      return Offen();
    }
    private static bool Lauf(string exe, string args, int ms){
      try{
        var psi = new ProcessStartInfo(exe, args){ UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true };
        using(var p = Process.Start(psi)){
          // Both pipes are drained asynchronously, so the child cannot block on a full buffer
          // while we wait.
          p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
          // A timeout counts as failure; the process is left running.
          if(!p.WaitForExit(ms)) return false;
          return p.ExitCode==0;
        }
      }catch{ return false; }
    }
    // warten=false: Neustart im Hintergrund, sofort zurueck; warten=true: bis zu 150 s auf den Neustart warten
    public static bool Versuchen(string modell, string vault, bool warten){
      if(Offen()) return true;   // laeuft schon
      // Counted from the start of the last attempt, even a failed one.
      if((DateTime.Now-_zuletzt).TotalMinutes<10) return false;   // hoechstens alle 10 Minuten ein Versuch
      // Reset in the finally block at the end of werk, so a throwing attempt still frees it.
      if(Interlocked.CompareExchange(ref _laeuft,1,0)!=0) return false;  // es laeuft schon ein Neustart
      _zuletzt = DateTime.Now;
      ThreadStart werk = delegate(){
        try{
          try{
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string lms = Path.Combine(home,".lmstudio\\bin\\lms.exe");
            if(!File.Exists(lms)) lms = Path.Combine(home,".cache\\lm-studio\\bin\\lms.exe");
            bool gestartet = false;
            if(File.Exists(lms)){
              gestartet = Lauf(lms, "server start", 30000);
              // Waits up to 20 s for either port after "server start".
              for(int i=0;i<20 && !Offen();i++) Thread.Sleep(1000);
              gestartet = gestartet || Offen();
              // Modell mit kleinem Kontext und 15 Minuten TTL neu laden (nur LM-Studio-Namen ohne ':')
              if(gestartet && !string.IsNullOrEmpty(modell) && modell.IndexOf(':')<0){
                // Unloads everything first so only the requested model stays loaded.
                Lauf(lms, "unload --all", 60000);
                Lauf(lms, "load \""+modell.Replace("\"","")+"\" --yes --context-length 4096 --ttl 900", 120000);
              }
            }
            // Ollama is tried only if LM Studio opened no port. "serve" is started detached, with
            // a 4 s grace period.
            if(!Offen()){
              string ollama = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs\\Ollama\\ollama.exe");
              if(File.Exists(ollama)){
                try{ Process.Start(new ProcessStartInfo(ollama,"serve"){UseShellExecute=false,CreateNoWindow=true}); Thread.Sleep(4000); }catch{}
              }
            }
            try{ CoreGuard.AuditLog(vault,"INFO","lokale_ki", Offen()?"lokale KI war aus - selbst wieder gestartet":"lokale KI war aus - Neustart nicht gelungen"); }catch{}
          }catch{}
        }finally{ Interlocked.Exchange(ref _laeuft,0); }
      };
      if(!warten){
        // Always returns false here, even if the restart succeeds later. Callers can poll
        // WarteAufPort.
        var th = new Thread(werk); th.IsBackground=true; th.Start(); return false;
      } else {
        var th = new Thread(werk); th.IsBackground=true; th.Start();
        // After at most 150 s the port is checked, whether or not werk has finished.
        th.Join(150000);
        return Offen();
      }
    }
  }
}
