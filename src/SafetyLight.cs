/*
 * Decides whether a tool call may run, based on two things. One is a pause flag file, which
 * switches the tool off entirely; the other is a traffic-light mode read from the config. Check
 * applies a per-thread bypass first, then the pause flag, then the mode against two fixed
 * tool-name lists, and returns null to allow or a ready error map to refuse. The remaining methods
 * turn a mode into display text and list queued red actions from the same config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenvaTra {
    // Sicherheits-Ampel fuer kritische Aktionen. Bypass ist [ThreadStatic] und gilt nur fuer den aktuellen Thread.
    public static class SafetyLight {
        /// <summary>
        /// When true, Check returns null before either test, so on this thread even the offline
        /// flag is ignored.
        /// </summary>
        [ThreadStatic] public static bool Bypass;

        // Schalter Online/Offline ueber eine Flag-Datei: existiert SPIRIT_PAUSE.flag, ist Spirit offline.
        public static bool Online(string vaultDir) {
            // If building the path throws, for example on a null vaultDir, the state counts as
            // online rather than paused.
            try { string flag=Path.Combine(Path.Combine(vaultDir,"02_Spirit_Brain_Memory"),"SPIRIT_PAUSE.flag");return !File.Exists(flag); }
            catch { return true; }
        }
        /// <summary>
        /// Uses the same path as Online, so deleting the file switches back online; writing it
        /// needs the folder to exist already.
        /// </summary>
        public static void SetOnline(string vaultDir,bool on) {
            string flag=Path.Combine(Path.Combine(vaultDir,"02_Spirit_Brain_Memory"),"SPIRIT_PAUSE.flag");
            if(on){ if(File.Exists(flag)) File.Delete(flag); }
            else File.WriteAllText(flag,"PAUSED",Encoding.UTF8);
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively with Array.IndexOf; a tool found in
        /// neither list is never blocked by the mode, only by the offline flag.
        /// </summary>
        static readonly string[] Yellow={"spirit_write_draft","write_draft","spirit_start_program","start_program","spirit_run_pipeline","spirit_ask_cloud_ai","ask_cloud_ai","ask_cloud","spirit_open_url","open_url"};
        static readonly string[] Red={"spirit_request_red_action","request_red"};
        /// <summary>
        /// Any value other than gruen or rot, including null, gets the orange text, matching the
        /// fallback in Mode.
        /// </summary>
        public static string Short(string mode) {
            if(mode=="gruen") return Lang.T("search, read, status - nothing is changed","suchen, lesen, Status - nichts wird verändert");
            if(mode=="rot") return Lang.T("also delete, lock, standby - each only after your approval","zusätzlich löschen, sperren, Standby - jeweils erst nach deiner Freigabe");
            return Lang.T("also drafts, websites, programs and pipelines","zusätzlich Entwürfe, Webseiten, Programme und Pipelines");
        }

        // Kompaktes Symbol je Ampel-Modus.
        public static string Icon(string mode) { return mode=="gruen"?"👁":(mode=="rot"?"⚡":"✍"); }
        /// <summary>
        /// A missing, null or unknown "ampel" value, or a null cfg, falls back to orange; the
        /// comparison is case-sensitive, so "ROT" also becomes orange.
        /// </summary>
        public static string Mode(Dictionary<string,object> cfg){
            string a=cfg!=null && cfg.ContainsKey("ampel") && cfg["ampel"]!=null ? cfg["ampel"].ToString() : "orange";
            return (a=="gruen"||a=="rot")?a:"orange";
        }
        public static string Name(string mode) { return mode=="gruen"?Lang.T("Read only","Nur lesen"):(mode=="rot"?Lang.T("Full access","Voller Zugriff"):Lang.T("Read and write","Lesen und schreiben")); }
        public static string Explain(string mode) {
            if(mode=="gruen") return Lang.T("Spirit may only search, read and check status. Nothing is changed, opened or started.","Spirit darf nur suchen, lesen und den Status prüfen. Nichts wird verändert, geöffnet oder gestartet.");
            if(mode=="rot") return Lang.T("Like 'Read and write', plus critical actions (delete a draft, lock the PC, standby) - each one only after you confirm its approval code.","Wie 'Lesen und schreiben', dazu kritische Aktionen (Entwurf löschen, PC sperren, Standby) - jede nur, nachdem du ihren Freigabe-Code bestätigt hast.");
            return Lang.T("Spirit may also save drafts, open websites, start approved programs and your Studio pipelines. Critical actions are blocked.","Spirit darf auch Entwürfe speichern, Webseiten öffnen, freigegebene Programme und deine Studio-Pipelines starten. Kritische Aktionen sind gesperrt.");
        }
        // Gibt NULL (erlaubt) oder eine fertige Ergebnis-Map mit tier "OFFLINE" bzw. "BLOCKED" (blockiert) zurueck; das Werkzeug wird dann nicht ausgefuehrt.
        public static Dictionary<string,object> Check(string toolName,Dictionary<string,object> cfg,string vaultDir){
            if(Bypass) return null;
            // Offline: jede Anfrage wird abgelehnt, nur der System-Status bleibt nutzbar.
            if(!Online(vaultDir) && toolName!="spirit_system_status" && toolName!="status"){
                return new Dictionary<string,object>{{"ok",false},{"executed",false},{"tier","OFFLINE"},{"error","Spirit is switched OFFLINE by the user and does nothing on the PC. The user can switch it online at the top right of the Spirit window."}};
            }
            // Ampel-Modus: gruen sperrt Gelb- und Rot-Werkzeuge, orange sperrt Rot-Werkzeuge.
            string mode=Mode(cfg);
            // With mode orange, "open_url" is yellow only and passes, while "request_red" is red
            // and is refused; with mode rot nothing here is refused.
            bool istRot=Array.IndexOf(Red,toolName)>=0;
            bool istGelb=Array.IndexOf(Yellow,toolName)>=0;
            if((mode=="gruen" && (istRot||istGelb)) || (mode=="orange" && istRot)){
                return new Dictionary<string,object>{{"ok",false},{"executed",false},{"tier","BLOCKED"},{"error","This action is not allowed in the current safety level '"+Name(mode)+"'. The user can change the safety level in the Spirit window."}};
            }
            // Null means allowed, and the caller runs the tool.
            return null;
        }

        // Wartende Rot-Auftraege als (id, operation, target, reason) zurueckgeben.
        public static List<string[]> Pending(Dictionary<string,object> cfg){
            // Returns an empty list when the key is absent or its value is not a nested map; an
            // entry whose value is not a map is still listed, with empty operation, target and
            // reason.
            var liste=new List<string[]>();
            var m=cfg.ContainsKey("pending_red_actions") ? cfg["pending_red_actions"] as Dictionary<string,object> : null;
            if(m==null)return liste;
            foreach(var kv in m){
                var a=kv.Value as Dictionary<string,object>;string op=a!=null&&a.ContainsKey("operation")?Convert.ToString(a["operation"]):"";string tg=a!=null&&a.ContainsKey("target")?Convert.ToString(a["target"]):"";string rs=a!=null&&a.ContainsKey("reason")?Convert.ToString(a["reason"]):"";
                liste.Add(new string[]{kv.Key,op,tg,rs});
            }
            return liste;
        }

    }
}
