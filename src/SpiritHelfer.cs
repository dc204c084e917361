/*
 * Decides what a remote helper device may do and reports helper activity. A device dictionary's
 * "rolle" and "art" keys mark it as a helper or a family helper, and Darf combines those checks
 * into an allowlist of API paths and methods. Melde and MeldeF write a one-line entry to a
 * size-capped log under the vault, send a notification through MobileServer and then fire the
 * static Changed event. Hinweis builds the note that tells Spirit who is writing and what it must
 * not do.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenvaTra {
    public static class SpiritHelfer
    {
        public const string Rolle = "helfer";
        /// <summary>
        /// Serializes log rotation and appends across threads, so one call's check-then-truncate
        /// cannot interleave with another call's append.
        /// </summary>
        private static readonly object _logLock = new object();
        public static bool IstHelfer(Dictionary<string,object> dev) {
            return dev != null && dev.ContainsKey("rolle") && Convert.ToString(dev["rolle"]) == Rolle;
        }
        public static bool IstFamilie(Dictionary<string,object> dev) {
            return IstHelfer(dev) && dev.ContainsKey("art") && Convert.ToString(dev["art"]) == "familie";
        }
        /// <summary>
        /// Devices that are not helpers are allowed and family helpers never are. Other helpers
        /// need a "freigaben" value whose text is "true" in any letter case, so "True" passes and
        /// "yes" does not.
        /// </summary>
        public static bool DarfFreigaben(Dictionary<string,object> dev) {
            if (!IstHelfer(dev)) return true;
            if (IstFamilie(dev)) return false;
            object f;
            return dev.TryGetValue("freigaben", out f) && f != null && Convert.ToString(f).ToLowerInvariant() == "true";
        }
        public static string Name(Dictionary<string,object> dev) {
            string n = (dev != null && dev.ContainsKey("name")) ? Convert.ToString(dev["name"]) : "";
            // A missing or empty name falls back to the localized generic helper label.
            return string.IsNullOrEmpty(n) ? Lang.T("Helper", "Helfer") : n;
        }
        public static bool Darf(string path, string method, Dictionary<string,object> dev)
        {
            // Family helpers are refused POST on these paths before the allowlist is checked, so
            // they can read voices, brains, acting and approvals but not change them.
            if (IstFamilie(dev) && method == "POST" && (path == "/api/voices" || path == "/api/brain" || path == "/api/brains" || path == "/api/acting" || path == "/api/freigaben")) return false;
            // Listed paths pass for every method, and any path not listed, including unknown
            // routes, is refused.
            switch (path) {
                case "/api/status":
                case "/api/push_token":
                case "/api/acting":
                case "/api/tts":
                case "/api/voices":
                case "/api/brains":
                case "/api/brain":
                case "/api/chats":
                case "/api/chat":
                case "/api/voice":
                case "/api/teil":
                case "/api/helfer":
                case "/api/benachrichtigungen":
                case "/api/notifications":
                    return true;
                case "/api/freigaben":
                    // Non-POST requests for approvals always pass, while POST requires
                    // DarfFreigaben.
                    return method != "POST" || DarfFreigaben(dev);
                default:
                    return false;
            }
        }
        public static event System.Action Changed;
        /// <summary>
        /// Exceptions from subscribers are swallowed so that a failing listener cannot break the
        /// caller.
        /// </summary>
        public static void Raise() { try { System.Action h = Changed; if (h != null) h(); } catch {} }
        public static string ProtokollDatei(string vault) {
            return System.IO.Path.Combine(vault ?? "", "02_Spirit_Brain_Memory", "helfer_protokoll.log");
        }
        public static void Protokoll(string vault, string text) {
            try {
                // Without a vault there is nowhere to log, so the entry is dropped silently.
                if (string.IsNullOrEmpty(vault)) return;
                string f = ProtokollDatei(vault);
                lock (_logLock) {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
                    // Once the log exceeds 500000 bytes, it is copied to an .alt file, overwriting
                    // any earlier copy, and then emptied, so the log and one older copy exist at a
                    // time.
                    if (System.IO.File.Exists(f) && new System.IO.FileInfo(f).Length > 500000) {
                        try { System.IO.File.Copy(f, f + ".alt", true); } catch {}
                        System.IO.File.WriteAllText(f, "", CoreGuard.Utf8NoBom);
                    }
                    // CR and LF become spaces so each entry stays on one timestamped line, so
                    // "a\nb" is logged as "a b".
                    System.IO.File.AppendAllText(f, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (text ?? "").Replace("\r", " ").Replace("\n", " ") + "\n", CoreGuard.Utf8NoBom);
                }
            } catch {}
        }
        /// <summary>
        /// Lang.Both yields two variants of the message. Index 1 is logged and shown when Lang.De
        /// is set, index 0 otherwise, and both are passed to Notify2 with the matching title pair.
        /// </summary>
        public static void MeldeF(string vault, System.Func<string> f, bool wichtig) {
            string[] both = Lang.Both(f);
            Protokoll(vault, Lang.De ? both[1] : both[0]);
            // Notification failures are ignored so that Changed still fires after the log entry.
            try { MobileServer.Notify2(vault, Lang.T("👋 Helper", "👋 Helfer"), (Lang.De ? both[1] : both[0]), wichtig ? "wichtig" : "info", new string[]{"👋 Helper","👋 Helfer"}, both); } catch {}
            try { System.Action h = Changed; if (h != null) h(); } catch {}
        }
        /// <summary>
        /// Single-text form of MeldeF. It logs first, so the record exists even if the notification
        /// fails, then notifies and fires Changed.
        /// </summary>
        public static void Melde(string vault, string text, bool wichtig)
        {
            Protokoll(vault, text);
            try { MobileServer.Notify(vault, Lang.T("👋 Helper", "👋 Helfer"), text, wichtig ? "wichtig" : "info"); } catch {}
            try { System.Action h = Changed; if (h != null) h(); } catch {}
        }
        /// <summary>
        /// Returns a fixed note with the helper's name inserted, ending in a blank line so that
        /// whatever follows starts a new paragraph.
        /// </summary>
        public static string Hinweis(string name) { return Lang.T("[NOTE FOR SPIRIT: This message is NOT from the owner of this PC but from her helper \""+name+"\" (remote help mode, invited by the owner). Help with using Spirit (settings, voice, brain, online/offline, approvals). In this chat you have NO access to the owner's notes, files, diary or chats - never claim to know or quote them. No payments, no deleting, no PC control.]\n\n", "[HINWEIS FÜR SPIRIT: Diese Nachricht schreibt NICHT die Besitzerin dieses PCs, sondern ihr Helfer „"+name+"“ aus der Ferne (Helfer-Modus, von der Besitzerin eingeladen). Hilf beim Bedienen von Spirit (Einstellungen, Stimme, Gehirn, Online/Offline, Freigaben). In diesem Chat hast du KEINEN Zugriff auf Notizen, Dateien, Tagebuch oder Chats der Besitzerin - behaupte nie, sie zu kennen, und zitiere nichts daraus. Keine Zahlungen, kein Löschen, keine PC-Steuerung.]\n\n"); }
        public static string Hinweis(string name, bool familie) {
            // Non-family callers get the general helper note. Family members get a companion-style
            // note that routes messages for the owner through "Sag ihm" or "Merk dir" phrasing.
            if (!familie) return Hinweis(name);
            return Lang.T("[NOTE FOR SPIRIT: This message is from \"" + name + "\", a family member of the owner, invited to simply talk with you. Be a warm, friendly companion - chat naturally, listen, answer questions, tell stories, help with everyday questions. If she wants to pass something on to the owner, tell her to say it to you with words like \"Sag ihm ...\" or \"Merk dir ...\" - then it is saved for him. You have NO access to the owner's notes, files, diary or chats - never claim to know or quote them. No settings, payments, deleting or computer control.]\n\n", "[HINWEIS FÜR SPIRIT: Diese Nachricht kommt von „" + name + "“, einem Familienmitglied des Besitzers, eingeladen, um einfach mit dir zu reden. Sei ein warmherziger, freundlicher Begleiter - plaudere natürlich, hör zu, beantworte Fragen, erzähl etwas, hilf bei Alltagsfragen. Will sie dem Besitzer etwas ausrichten, sag ihr, sie soll es dir mit „Sag ihm …“ oder „Merk dir …“ sagen - dann wird es für ihn gespeichert. Du hast KEINEN Zugriff auf Notizen, Dateien, Tagebuch oder Chats des Besitzers - behaupte nie, sie zu kennen. Keine Einstellungen, keine Zahlungen, nichts löschen, keine Computer-Steuerung.]\n\n");
        }
    }
}
