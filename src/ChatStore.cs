using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // Chats: one JSON file a chat in 02_Spirit_Brain_Memory/Chats/<Id>.json.
    public static class ChatStore
    {
        static readonly object _lock = new object();
        static readonly Random _rnd = new Random();
        /// <summary>
        /// _cacheAnzahl = -1 forces the next List to read the folder again; Save and Archive set it
        /// after every write.
        /// </summary>
        static string _cacheDir; static DateTime _cacheZeit; static int _cacheAnzahl = -1;
        static List<ChatRecord> _cache;

        /// <summary>
        /// A fresh serializer on each call, with MaxJsonLength raised so long chats are not refused
        /// by the default limit.
        /// </summary>
        static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        // ' < > & stay as typed (the serializer writes \u0027 …), so the password scrub finds them.
        static string WieGetippt(string json) { return Regex.Replace(json, @"(?<=(^|[^\\])(\\\\)*)\\u00(27|3c|3e|26)", m => ((char)Convert.ToInt32(m.Groups[3].Value, 16)).ToString(), RegexOptions.IgnoreCase); }
        /// <summary>
        /// The folder is created on every call, so callers never meet a missing directory; a null
        /// vault gives a path relative to the working directory.
        /// </summary>
        static string Dir(string vault) { string d = Path.Combine(vault ?? "", "02_Spirit_Brain_Memory", "Chats"); Directory.CreateDirectory(d); return d; }

        public static string Short(string s, int max)
        {
            if (s == null) return "";
            s = s.Trim();
            // Example: Short("  Hello world ", 5) gives "Hello…"; the ellipsis is extra, so the
            // result can be max + 1 characters.
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        public static ChatRecord New()
        {
            // Random is not thread-safe, hence the lock; four hex digits (0000 to ffff) keep chats
            // made in the same second apart.
            string hex; lock (_rnd) hex = _rnd.Next(0x10000).ToString("x4");
            return new ChatRecord { Id = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + hex, Title = Lang.T("New chat", "Neuer Chat"), Updated = DateTime.Now };
        }
        public static ChatRecord NewZwilling()
        {
            ChatRecord c = New();
            c.Id += "_zw"; c.Zwilling = true; c.Title = "👤 " + Lang.T("My Spirit", "Mein Spirit");
            return c;
        }

        public static void Save(string vault, ChatRecord c)
        {
            if (c == null) return;
            c.Updated = DateTime.Now;
            // A default or empty title is replaced by the first user message, cut to 44
            // characters.
            if (c.Title == Lang.T("New chat", "Neuer Chat") || c.Title.Length == 0)
                foreach (string[] m in c.Messages) if (m[0] == "user") { c.Title = Short(m[1], 44); break; }
            lock (_lock)
            {
                // GetFileName drops directory parts from the Id, so the file always lands in the
                // Chats folder.
                string f = Path.Combine(Dir(vault), Path.GetFileName(c.Id) + ".json"), tmp = f + ".tmp";
                // Written to .tmp first and then swapped in, so a crash mid-write leaves the old
                // chat file whole.
                File.WriteAllText(tmp, WieGetippt(Ser().Serialize(c)), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save of a chat uses Move.
                if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f);
                _cacheAnzahl = -1;
            }
        }

        // Newest first; read again only when the folder changed.
        public static List<ChatRecord> List(string vault)
        {
            lock (_lock)
            {
                string d = Dir(vault);
                string[] dateien = Directory.GetFiles(d, "*.json");
                DateTime zeit = Directory.GetLastWriteTimeUtc(d);
                // The folder time alone misses edits inside existing files, so the newest file
                // time is folded in; the file count is a second check.
                foreach (string f in dateien) { DateTime t = File.GetLastWriteTimeUtc(f); if (t > zeit) zeit = t; }
                if (_cache == null || _cacheDir != d || _cacheZeit != zeit || _cacheAnzahl != dateien.Length)
                {
                    var l = new List<ChatRecord>();
                    var ser = Ser();
                    foreach (string f in dateien)
                        try
                        {
                            // A file that cannot be read or parsed is skipped silently; one bad
                            // file does not hide the others.
                            ChatRecord c = ser.Deserialize<ChatRecord>(File.ReadAllText(f, Encoding.UTF8));
                            if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                            // The serializer hands dates back as UTC; converting to local time
                            // keeps sorting and display the same as before saving.
                            c.Updated = c.Updated.ToLocalTime();
                            if (c.Messages == null) c.Messages = new List<string[]>();
                            l.Add(c);
                        }
                        catch { }
                    l.Sort((a, b) => b.Updated.CompareTo(a.Updated));
                    _cache = l; _cacheDir = d; _cacheZeit = zeit; _cacheAnzahl = dateien.Length;
                }
                // A new list, so callers can reorder or remove entries without touching the cache;
                // the ChatRecord objects are shared.
                return new List<ChatRecord>(_cache);
            }
        }

        // Moves the chat into the vault's trash.
        public static void Archive(string vault, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock)
            {
                string f = Path.Combine(Dir(vault), Path.GetFileName(id) + ".json");
                if (!File.Exists(f)) return;
                string trash = Path.Combine(vault, "99_Sicherheits_Papierkorb");
                Directory.CreateDirectory(trash);
                // The time prefix keeps repeated archives of the same Id apart in the trash
                // folder.
                File.Move(f, Path.Combine(trash, "CHAT_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Path.GetFileName(f)));
                _cacheAnzahl = -1;
            }
            // Logged outside the lock; an audit failure never undoes the move.
            try { CoreGuard.AuditLog(vault, "GELB", "chat_archiv", id); } catch { }
        }
    }
}
