using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    public static partial class MobileServer
    {
        // --- lock objects ---
        static readonly object _lock = new object();
        static readonly object _rkLock = new object();
        static readonly object _frLock = new object();
        static readonly object _feedLock = new object();
        static readonly object _pnLock = new object();
        static readonly object _noteLock = new object();
        static readonly object _eintippLock = new object();
        static readonly object _freigabeLock = new object();
        static readonly object _chatLock = new object();

        // --- relay ---
        public static volatile string RelayState = "off";   // "off", "connecting", "online", "offline", "key rejected"
        static DateTime RelayOkAt = DateTime.MinValue;       // last good poll

        // --- pairing and helper invites (one slot each, 10 minutes) ---
        static string _pairCode = "";
        static DateTime _pairUntil = DateTime.MinValue;
        static string _helpCode = "";
        static DateTime _helpUntil = DateTime.MinValue;
        static string _helpName = "";
        static string _helpArt = "";

        // --- friends, feed, computing power ---
        static string _frCode = "";
        static DateTime _frUntil = DateTime.MinValue;
        static string _frPendingId = "";
        static DateTime _feedHolZeit = DateTime.MinValue;
        static readonly Dictionary<string, DateTime> _rkNein = new Dictionary<string, DateTime>();
        static int _rkLaeuft;          // Interlocked
        static int _gpuGb = -1;        // -1 = not asked yet

        // --- chat support ---
        static readonly Dictionary<string, Dictionary<string, object>> _msgIdCache = new Dictionary<string, Dictionary<string, object>>();
        static readonly List<string> _msgIdReihenfolge = new List<string>();
        static readonly Dictionary<string, string[]> _teile = new Dictionary<string, string[]>();   // mid -> {heard, text}
        static readonly Dictionary<string, DateTime> _teileZeit = new Dictionary<string, DateTime>();
        static readonly Random _witzRnd = new Random();
        static readonly string[] WitzThemen = { "Alltag", "Tiere", "Computer", "Essen", "Urlaub", "Schule", "Sport", "Familie", "Wetter", "Musik" };   // joke topics; indexed at random, so never empty
        static readonly Regex WitzFrage = new Regex(@"(?i)\b(witz\w*|joke\w*|lustig\w*|funny)\b");  // a request for a joke

        // --- phone apps ---
        static readonly string[][] HandyKatalog = {   // rows {id, name, icon, "pkg1|pkg2"}
            new[] { "whatsapp", "WhatsApp", "💬", "com.whatsapp|com.whatsapp.w4b" },
            new[] { "gmail", "Gmail", "✉️", "com.google.android.gm" },
            new[] { "telegram", "Telegram", "✈️", "org.telegram.messenger" },
            new[] { "outlook", "Outlook", "📧", "com.microsoft.office.outlook" },
            new[] { "facebook", "Facebook", "👍", "com.facebook.katana" },
            new[] { "messenger", "Messenger", "💭", "com.facebook.orca" },
            new[] { "instagram", "Instagram", "📷", "com.instagram.android" },
            new[] { "spotify", "Spotify", "🎵", "com.spotify.music" },
            new[] { "netflix", "Netflix", "🎬", "com.netflix.mediaclient" },
            new[] { "amazon", "Amazon", "📦", "com.amazon.mShop.android.shopping" },
            new[] { "youtube", "YouTube", "▶️", "com.google.android.youtube" } };
        static readonly Regex NutzZeile = new Regex(@"package=(\S+)\s+totalTimeUsed=""([\d:]+)""");   // a line of "dumpsys usagestats": group 1 package, group 2 [H:]MM:SS
        static DateTime _handyGeschaut = DateTime.MinValue;

        // --- status questions (PcStatusAntwort); patterns open (match nothing) ---
        static readonly Regex PcFrageRx = new Regex(@"(?i)\b(pcs?|computer\w*|rechner\w*|laptops?|ger(ä|ae)te?n?|devices?|machines?)\b");     // a question about which PCs Spirit runs on / which are on
        static readonly Regex KiFrageRx = new Regex(@"(?i)\b(ki|ai|modell\w*|models?|gehirn|brain|llm|geheimnis|secret|prompt)\b");     // a question about the AI itself (model, ...)
        static readonly Regex StatusWortRx = new Regex(@"(?i)\b(l(ä|ae)uf\w*|running|online|offline|verbunden|connected|an|aus|on|off|eingeschaltet|wach)\b");  // status words (läuft, online, verbunden, an, aus)

        // --- browser bridge, direct URL, brain timer ---
        static readonly string[] BrueckeIds = new string[0];      // ids of the known browser extension
        static DateTime _directChecked = DateTime.MinValue;
        static DateTime _gehirnZuletzt = DateTime.MinValue;

        // --- PC network over Tailscale ---
        static readonly Dictionary<string, object> _pnHallo = new Dictionary<string, object>();
        static readonly Dictionary<string, DateTime> _pnGesehen = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, DateTime> _pnErreicht = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, KeyValuePair<bool, DateTime>> _pnWhois = new Dictionary<string, KeyValuePair<bool, DateTime>>();
        static readonly Dictionary<string, Dictionary<string, object>> _pnJobs = new Dictionary<string, Dictionary<string, object>>();
        static readonly Dictionary<string, DateTime> _pnRechnenNein = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, DateTime> _pnUpdGesendet = new Dictionary<string, DateTime>();
        static readonly List<string> _pnFehler = new List<string>();
        static int _pnUpdLaeuft;       // Interlocked
        static DateTime _pnHalloZeit = DateTime.MinValue;
        static DateTime _pnGetFehlerZeit = DateTime.MinValue;
        static DateTime WachBis = DateTime.MinValue;

        // --- methods ---
        // The HTTP dispatcher called by Handle for every request.
        static void Route(Stream s, string method, string path, Dictionary<string, string> q, Dictionary<string, string> h, byte[] body, string remoteAddr) { throw new NotImplementedException(); }
        static void PcNetzStart() { throw new NotImplementedException(); }                                // timer: PnHalloSenden + PnDateiEingang
        static void VorvertonungStart() { throw new NotImplementedException(); }                          // speech pre-rendering into TTS_Cache
        static string PnEingang() { throw new NotImplementedException(); }                                // inbox folder for "tailscale file get"
        static string PnTs(string args, int ms) { throw new NotImplementedException(); }                  // tailscale output, or null on failure
        static bool PnDateiSenden(string ip, string name, string json) { throw new NotImplementedException(); }
        static void PnFehler(string text) { throw new NotImplementedException(); }                        // adds a time-stamped line to _pnFehler
        static bool AusDemInternet(string path) { throw new NotImplementedException(); }                  // file carries a browser download mark
        static void PnAusfuehren(Dictionary<string, object> job, string von, Action<string> fertig) { throw new NotImplementedException(); }   // runs a job from an own PC; fertig(result json)
        static void PnAuftragPerDatei(Dictionary<string, object> job) { throw new NotImplementedException(); }                                 // sends a job to job["pc"]
    }
}
