/*
 * Decides whether the product may run. It verifies signed offline license keys, keeps per-machine
 * state in a JSON file, and reconciles that state with an activation server and a published
 * sale-status document. Validate is the entry point: with no stored key it runs the keyless beta
 * or trial path, otherwise Check verifies the key, SaveState records it and OnlinePruefen applies
 * server blocks or the offline grace limit. Activate is the path for a newly entered key, reached
 * from EnsureLicensedInteractive's dialog loop. Every read-modify-write of the state file happens
 * under _stLock, and network refreshes may run on pool threads that write the same file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Speech.Synthesis;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace ZenvaTra
{
    // =====================================================================================
    // Signierte Lizenzpruefung (ECDSA P-256) - offline, kein Geheimnis im Binary.
    // =====================================================================================
    public static class LicenseGate
    {
        // ECDSA P-256 Public Key. No secrets in this file.
        private const string PubX = "b65d6af09242337011ef0ee6ecab33159c62c512db61471f8bb972aedac3f399";
        private const string PubY = "43c7164a14febe8085dd0c5bacdf42d14876f4796a2a4c6ce32a2c75988f083f";
        // Shop-Public-Key (Kaufschluessel, Flags-Bit 7)
        private const string ShopPubX = "d2a6e5384fca01ca543abbdf40146bb4cf51906687fe6556b0b4ab77db026b9b";
        private const string ShopPubY = "a04f34e4b05c20258657fa568582a131f54da80a4d1e2ad9959361005476e380";
        /// <summary>
        /// Days after the last online attempt before Faellig schedules a background recheck;
        /// GraceDays is instead measured from the last successful online check.
        /// </summary>
        public const int RecheckDays = 7;     // seit der letzten Online-Pruefung max. so lange
        public const int GraceDays = 14;      // danach Zwangspruefung beim Start
        public const string BuyUrl = "https://vendor-shop.example";

        /// <summary>
        /// Set to 1 via Interlocked.Exchange while a background activation recheck is queued or
        /// running, so at most one runs at a time.
        /// </summary>
        private static int _bgRunning;
        /// <summary>
        /// Same single-run flag as _bgRunning, but for the background sale-status fetch in
        /// VerkaufAktualisieren.
        /// </summary>
        private static int _vLaeuft;

        // Widerrufsliste.
        private static readonly uint[] Revoked = new uint[] { };

        // Tageszaehler seit 2026-01-01
        private static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Guards load-modify-write of the state file, so concurrent writers (foreground and pool
        /// threads) don't interleave.
        /// </summary>
        private static readonly object _stLock = new object();
        /// <summary>
        /// Time of the last immediate online retry in OnlinePruefen, used to allow at most one
        /// retry per 10 minutes.
        /// </summary>
        private static DateTime _letzteSofort = DateTime.MinValue;

        private static byte[] Hex(string h)
        {
            // Two hex digits per byte; a 64-character coordinate string yields the 32 bytes a
            // P-256 point coordinate needs.
            byte[] o = new byte[h.Length / 2];
            for (int i = 0; i < o.Length; i++) o[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return o;
        }

        // RFC4648-Base32 (A-Z + 2-7)
        private static byte[] Base32Decode(string s)
        {
            // Accumulates decoded bytes; trailing bits that don't fill a whole byte are dropped,
            // e.g. 8 characters give 40 bits and exactly 5 bytes, 9 characters give 45 bits and
            // still 5 bytes.
            var bits = new List<byte>();
            int val = 0, cnt = 0;
            const string alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            foreach (char c in s)
            {
                int idx = alpha.IndexOf(c);
                // Any character outside the alphabet makes the whole key undecodable; Check then
                // reports it as invalid.
                if (idx < 0) return null;
                val = (val << 5) | idx; cnt += 5;
                // Once at least 8 bits are pending, the oldest 8 are emitted and the remaining cnt
                // bits stay in the low part of val.
                if (cnt >= 8) { cnt -= 8; bits.Add((byte)((val >> cnt) & 0xFF)); }
            }
            return bits.ToArray();
        }

        // Praefix SPIRIT entfernen, nur Base32-Zeichen behalten; 0 -> O und 1 -> I.
        public static string Normalize(string key)
        {
            // A null key becomes an empty string, which later fails Check's length test rather
            // than throwing.
            string s = (key ?? "").Trim().ToUpperInvariant();
            // The prefix is stripped before filtering, so "spirit-abc0" becomes "-ABC0" and then
            // "ABCO": the dash is dropped and 0 turns into O.
            if (s.StartsWith("SPIRIT")) s = s.Substring(6);
            var sb = new System.Text.StringBuilder();
            foreach (char ch in s)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '2' && ch <= '7'))
                    sb.Append(ch);
                else if (ch == '0') sb.Append('O');
                else if (ch == '1') sb.Append('I');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Outcome of every check; Ok alone decides whether use is allowed, while Status is the
        /// machine-readable reason and Message the localized user text.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public uint KeyId;
            public string Status = "";   // valid | invalid | expired | revoked | needs_activation
            public string Message = "";
            public string Name = "";
            public string ExpiresDate = "";
        }

        /// <summary>
        /// Returns false instead of throwing for any bad input, such as a wrong-length signature or
        /// malformed key coordinates, so callers only see valid or not.
        /// </summary>
        private static bool Verify(string hx, string hy, byte[] payload, byte[] sig)
        {
            try
            {
                var p = new ECParameters();
                p.Curve = ECCurve.NamedCurves.nistP256;
                p.Q = new ECPoint(); p.Q.X = Hex(hx); p.Q.Y = Hex(hy);
                using (var ec = ECDsa.Create(p))
                    return ec.VerifyData(payload, sig, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        // Payload: [0]=Version, [1..2]=Ablauftag seit Epoch, [3..6]=KeyId (Byte 3 traegt die Flags),
        // [7]=Namenslaenge, danach Name; am Ende 64 Byte Signatur.
        public static Result Check(string key)
        {
            var r = new Result();
            byte[] raw = Base32Decode(Normalize(key));
            // 8 header bytes plus 64 signature bytes is the smallest possible key, one with an
            // empty name.
            if (raw == null || raw.Length < 8 + 64) { r.Status = "invalid"; r.Message = Lang.T("This is not a valid Spirit license key. Please copy it completely and exactly.", "Das ist kein gültiger Spirit-Lizenzschlüssel. Bitte komplett und genau kopieren."); return r; }
            // The signature is always the last 64 bytes; everything before it is the signed
            // payload.
            int plen = raw.Length - 64;
            byte[] payload = new byte[plen];
            byte[] sig = new byte[64];
            Buffer.BlockCopy(raw, 0, payload, 0, plen);
            Buffer.BlockCopy(raw, plen, sig, 0, 64);

            bool sigOk = Verify(PubX, PubY, payload, sig);
            bool usedShop = false;
            // The second key is tried only when the primary signature fails and bit 7 of byte 3
            // (the top bit of the KeyId) is set.
            if (!sigOk && payload.Length >= 8 && (payload[3] & 0x80) != 0 && ShopPubX.Length == 64)
            {
                sigOk = Verify(ShopPubX, ShopPubY, payload, sig);
                usedShop = sigOk;
            }
            // Besides the signature, the payload must be version 1 and long enough to hold the
            // declared name length.
            if (!sigOk || payload[0] != 1 || payload.Length < 8 || payload.Length < 8 + payload[7])
            { r.Status = "invalid"; r.Message = Lang.T("This license key is invalid or has been modified.", "Dieser Lizenzschlüssel ist ungültig oder wurde verändert."); return r; }

            // Big-endian 16-bit day count after Epoch, e.g. bytes 0x01 0x2C give 300 days.
            int tage = payload[1] << 8 | payload[2];
            // Big-endian 32-bit id; byte 3 supplies both the flag bit and the top id bits, so
            // shop-signed keys have ids of 0x80000000 or higher.
            uint keyId = (uint)payload[3] << 24 | (uint)payload[4] << 16 | (uint)payload[5] << 8 | payload[6];
            // Only payload[7] bytes are read as the name; any bytes after them are signed but
            // ignored.
            string name = Encoding.UTF8.GetString(payload, 8, payload[7]);
            DateTime expires = Epoch.AddDays(tage);
            r.KeyId = keyId;
            r.Name = name;
            r.ExpiresDate = expires.ToString("yyyy-MM-dd");
            // A revoked id is rejected even when its signature and expiry are valid.
            if (Array.IndexOf(Revoked, keyId) >= 0)
            { r.Status = "revoked"; r.Message = Lang.T("This license key has been revoked.", "Dieser Lizenzschlüssel wurde gesperrt."); return r; }
            // Compares UTC calendar dates, so the expiry day itself is still valid.
            if (DateTime.UtcNow.Date > expires.Date)
            {
                r.Status = "expired";
                r.Message = Lang.T("Your trial ended on " + expires.ToString("yyyy-MM-dd") + ". Thanks for testing! You can buy AI Spirit at https://vendor-shop.example.", "Dein Testzeitraum ist am " + expires.ToString("dd.MM.yyyy") + " abgelaufen. Danke fürs Testen! AI Spirit kaufen kannst du auf https://vendor-shop.example.");
                return r;
            }
            r.Ok = true;
            r.Status = "valid";
            r.Message = Lang.T("License active for " + name + " until " + expires.ToString("yyyy-MM-dd") + ".", "Lizenz aktiv für " + name + " bis " + expires.ToString("dd.MM.yyyy") + ".");
            // A shop-signed key keeps the same expiry check; only the success message differs.
            if (usedShop)
                r.Message = Lang.T("License active (purchased, no expiry) – " + name + ".", "Lizenz aktiv (gekauft, unbefristet) – " + name + ".");
            return r;
        }

        // ---- Lokaler Zustand ----------------------------------------------------

        private static string StatePath()
        {
            // The environment override lets tests use a separate directory; the directory is
            // created on every call, so callers can write straight away.
            string dir = Environment.GetEnvironmentVariable("SPIRIT_LICENSE_STATE_DIR") ?? "";
            if (dir.Length == 0) { string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); dir = Path.Combine(Path.Combine(appData, "ZenreVia"), "vault_config"); }
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "license_state.json");
        }

        // ---- Online-Aktivierung / Seat-Limit ----
        public static string Server
        {
            // A non-empty environment value replaces the default base address, with trailing
            // slashes removed so "/api/activate" can be appended.
            get { string u = Environment.GetEnvironmentVariable("SPIRIT_LIZENZ_URL") ?? ""; return u.Length > 0 ? u.TrimEnd('/') : BuyUrl; }
        }

        // Geraet = Windows-MachineGuid (echte Windows-Neuinstallation = neu).
        // SPIRIT_TEST_FINGERPRINT ueberschreibt fuer Tests (zwei PCs simulieren).
        public static string Fingerprint()
        {
            // A test fingerprint replaces the machine id, so two machines can be simulated on one
            // PC.
            string t = Environment.GetEnvironmentVariable("SPIRIT_TEST_FINGERPRINT") ?? "";
            string raw = "";
            if (t.Length > 0) raw = "test|" + t;
            else
            {
                try
                {
                    // The 64-bit registry view is opened explicitly so a 32-bit process reads the
                    // same machine id as a 64-bit one.
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        object v = k != null ? k.GetValue("MachineGuid") : null;
                        if (v != null) raw = v.ToString();
                    }
                }
                catch { }
                // Fallback when the machine id can't be read; it changes if the machine name or
                // the CPU count changes.
                if (raw.Length == 0) raw = Environment.MachineName + "|" + Environment.ProcessorCount;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // Hashing with a fixed prefix keeps the raw machine id from being sent; only the
                // first 16 of the 32 hash bytes are used, giving 32 hex characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("ZenreVia-Geraet|" + raw));
                var sb = new StringBuilder();
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // Online-Pruefung (TLS; optionales testns fuer Tests).
        // Rueckgabe: 1 = aktiv, 0 = Sperre (status + message), -1 = nicht erreichbar.
        public static int OnlineCheck(string key, out string status, out string message)
        {
            status = ""; message = "";
            try
            {
                // Assigns the protocol process-wide, so it affects every later request in this
                // process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + "/api/activate");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "ZenreVia-Engine";
                var req2 = new Dictionary<string, object>();
                // The key is sent as entered (only trimmed), not normalized.
                req2["key"] = (key ?? "").Trim();
                req2["device"] = Fingerprint();
                req2["v"] = "2.64.1";
                string ns = Environment.GetEnvironmentVariable("SPIRIT_TEST_NS") ?? "";
                if (ns.Length > 0) req2["testns"] = ns;
                var ser = new JavaScriptSerializer();
                byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(req2));
                using (Stream rs = req.GetRequestStream()) { rs.Write(data, 0, data.Length); }
                string body;
                try
                {
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        body = r.ReadToEnd();
                }
                catch (WebException we)
                {
                    // HTTP-Fehlerstatus (z. B. 409 gesperrt) hat trotzdem eine JSON-Antwort.
                    if (we.Response == null) return -1;
                    // Error responses such as 409 are read like successful ones, so the server's
                    // JSON reason still reaches the caller.
                    using (StreamReader r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        body = r.ReadToEnd();
                }
                Dictionary<string, object> j = null;
                try { j = ser.Deserialize<Dictionary<string, object>>(body); } catch { }
                object marker;
                // A body without the marker field, such as a captive-portal or proxy page, counts
                // as unreachable rather than as a denial.
                if (j == null || !j.TryGetValue("spirit_lizenz", out marker)) return -1;
                object okv;
                // Only a JSON boolean true counts as active; a string "true" falls through to the
                // denial path.
                if (j.TryGetValue("ok", out okv) && okv is bool && (bool)okv) { status = "active"; return 1; }
                // A missing or null status becomes "denied", which DenyMessage maps to the generic
                // text.
                object stv; status = j.TryGetValue("status", out stv) && stv != null ? stv.ToString() : "denied";
                if (status == "bad_request" || status == "bad_device") return -1; // Programm-/Anfragefehler wirkt nicht wie Sperre
                message = DenyMessage(status, j);
                return 0;
            }
            catch { return -1; }
        }

        // Nutzertexte zu Ablehnungen durch den Server
        public static string DenyMessage(string status, Dictionary<string, object> j)
        {
            object mo;
            // The "max" field is optional; when present it is shown in parentheses in the
            // too_many_devices text, and j may be null when only a status is known.
            string max = j != null && j.TryGetValue("max", out mo) && mo != null ? mo.ToString() : "";
            switch (status)
            {
                case "too_many_devices":
                    return Lang.T("This license key is already active on the maximum number of PCs" + (max.Length > 0 ? " (" + max + ")" : "") + ". A purchased key works on 2 PCs, a test key on 1 PC. Changed your PC? Write to support@vendor-shop.example.", "Dieser Lizenzschlüssel ist schon auf der erlaubten Anzahl PCs aktiv" + (max.Length > 0 ? " (" + max + ")" : "") + ". Ein gekaufter Schlüssel gilt für 2 PCs, ein Test-Schlüssel für 1 PC. PC gewechselt? Schreib an support@vendor-shop.example.");
                case "expired":
                    return Lang.T("Your test period has ended. Thanks for testing! You can buy AI Spirit at https://vendor-shop.example.", "Dein Testzeitraum ist abgelaufen. Danke fürs Testen! AI Spirit kaufen kannst du auf https://vendor-shop.example.");
                case "revoked":
                    return Lang.T("This license key has been revoked. Questions: support@vendor-shop.example", "Dieser Lizenzschlüssel wurde gesperrt. Fragen: support@vendor-shop.example");
                case "offline":
                    return Lang.T("Spirit could not check your license online for " + GraceDays + " days. Please connect this PC to the internet briefly and start Spirit again.", "Spirit konnte deine Lizenz seit " + GraceDays + " Tagen nicht online prüfen. Bitte verbinde den PC kurz mit dem Internet und starte Spirit neu.");
                default:
                    return Lang.T("This license key could not be activated. Questions: support@vendor-shop.example", "Dieser Lizenzschlüssel konnte nicht aktiviert werden. Fragen: support@vendor-shop.example");
            }
        }

        private static string S(Dictionary<string, object> st, string k)
        {
            object v;
            // Returns "" for a null dictionary, a missing key or a null value, so callers can test
            // Length without null checks.
            return st != null && st.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        // Ergebnis einer Online-Pruefung im lokalen Zustand festhalten
        private static void Merken(string key, int res, string status, string message)
        {
            lock (_stLock)
            {
                Dictionary<string, object> st = LoadState() ?? new Dictionary<string, object>();
                // evtl. inzwischen ein anderer Schluessel aktiviert: dessen Status nicht ueberschreiben
                if (S(st, "license_key").Trim() != (key ?? "").Trim()) return;
                // Dates are stored as yyyy-MM-dd, so ordinal string comparison elsewhere matches
                // date order.
                string heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
                st["online_last_try"] = heute;
                // Success clears any earlier block; a denial records it but leaves online_ok
                // alone, and -1 (unreachable) only updates online_last_try, which is what Faellig
                // reads.
                if (res == 1) { st["online_seen"] = "1"; st["online_ok"] = heute; st["online_block"] = ""; st["online_msg"] = ""; }
                else if (res == 0) { st["online_seen"] = "1"; st["online_block"] = status; st["online_msg"] = message; }
                WriteState(st);
            }
        }

        private static bool Faellig(Dictionary<string, object> st, int tage)
        {
            string lt = S(st, "online_last_try");
            DateTime dt;
            // Due when the last attempt was at least tage days ago, e.g. with 7 an attempt exactly
            // 7 days ago is already due; a missing or unparseable date is always due.
            if (lt.Length > 0 && DateTime.TryParse(lt, out dt)) return DateTime.UtcNow.Date >= dt.Date.AddDays(tage);
            return true;
        }

        private static void WriteState(Dictionary<string, object> st)
        {
            string path = StatePath();
            // Writes to a temp file first, then replaces the target, so a crash mid-write leaves
            // the old file rather than a truncated one. Callers lock _stLock, and IO errors
            // propagate.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(st), new UTF8Encoding(false));
            // File.Move fails if the target exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static Dictionary<string, object> LoadState()
        {
            try
            {
                string p = StatePath();
                if (!File.Exists(p)) return null;
                // Any read or parse error gives null, so a corrupt file is treated like a missing
                // one, and Validate then takes the keyless path.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
            }
            catch { return null; }
        }

        // Lokalen Zustand aktualisieren (inkl. maximal gesehenem Datum)
        private static void SaveState(string key, Result r, string maxSeen)
        {
            lock (_stLock)
            {
                var prev = LoadState();
                // Keeps the previous entries (online, trial and sale fields) only when the stored
                // key is the same; a different key starts from an empty state.
                var st = prev != null && S(prev, "license_key").Trim() == key.Trim()
                    ? prev : new Dictionary<string, object>();
                st["license_key"] = key.Trim(); st["name"] = r.Name;
                st["expires"] = r.ExpiresDate; st["max_seen"] = maxSeen;
                WriteState(st);
            }
        }

        // Online-Aktivierung: lokal pruefen -> Server-Seat buchen -> lokal speichern.
        public static Result Activate(string key)
        {
            Result lok = Check(key);
            // The signature and expiry are checked locally before contacting the server, so bad
            // keys never use up a seat.
            if (!lok.Ok) return lok;
            string status, message;
            int res = OnlineCheck(key, out status, out message);
            // Only an explicit server denial rejects the key; an unreachable server (-1) still
            // unlocks, and the grace logic in OnlinePruefen takes over later.
            if (res == 0) { lok.Ok = false; lok.Status = status; lok.Message = message; return lok; }
            // -1 = nicht erreichbar: trotzdem lokal freischalten
            SaveState(key, lok, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            // Must come after SaveState: Merken ignores results whose key differs from the stored
            // one, and before SaveState the new key isn't stored yet.
            Merken(key, res, status, message);
            return lok;
        }

        // Start braucht keine Internetverbindung; Sperre oder zu lange offline blockiert.
        private static void OnlinePruefen(string key, Dictionary<string, object> st, Result r)
        {
            string block = S(st, "online_block");
            bool seen = S(st, "online_seen") == "1";
            string onlineOk = S(st, "online_ok");
            // True when the last successful online check is more than GraceDays old; e.g. a
            // success 15 days ago blocks, 14 days ago doesn't. Having been online with no
            // parseable success date also counts.
            bool vor14 = false;
            if (seen)
            {
                DateTime tag;
                if (onlineOk.Length > 0 && DateTime.TryParse(onlineOk, out tag))
                    vor14 = DateTime.UtcNow.Date > tag.Date.AddDays(GraceDays);
                else
                    vor14 = true;
            }
            if (block.Length > 0 || vor14)
            {
                // sofortiger Nachhol-Versuch (max. 1 Versuch je 10 Min.)
                if ((DateTime.UtcNow - _letzteSofort).TotalMinutes >= 10)
                {
                    // Updated before the request, so a slow or failing check still throttles
                    // further retries.
                    _letzteSofort = DateTime.UtcNow;
                    string s, m;
                    int res = OnlineCheck(key, out s, out m);
                    Merken(key, res, s, m);
                    // A successful retry leaves r as it was (allowed), even though st still holds
                    // the old block.
                    if (res == 1) return;
                    if (res == 0) block = s;
                }
                r.Ok = false;
                // With no block, the only remaining cause is the grace period, reported as
                // "offline".
                r.Status = block.Length > 0 ? block : "offline";
                // The stored server message is reused only if it belongs to the current block; a
                // block just received from the retry gets its generic text from DenyMessage.
                r.Message = block.Length > 0
                    ? (S(st, "online_msg").Length > 0 && block == S(st, "online_block")
                        ? S(st, "online_msg") : DenyMessage(block, null))
                    : DenyMessage("offline", null);
                return;
            }
            // In normal operation the check runs on a pool thread, so startup isn't delayed; its
            // result only takes effect on a later Validate through Merken.
            if (Faellig(st, RecheckDays) && Interlocked.Exchange(ref _bgRunning, 1) == 0)
            {
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    try
                    {
                        string s, m;
                        int res = OnlineCheck(key, out s, out m);
                        Merken(key, res, s, m);
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref _bgRunning, 0); }
                });
            }
        }

        // Gespeicherten Schluessel sofort online pruefen.
        public static Result CheckOnlineNow()
        {
            // With no state file the key is "", which Check rejects as invalid before any network
            // use.
            Dictionary<string, object> st = LoadState();
            string key = S(st, "license_key");
            Result r = Check(key);
            if (!r.Ok) return r;
            string status, message;
            int res = OnlineCheck(key, out status, out message);
            Merken(key, res, status, message);
            if (res == 0) { r.Ok = false; r.Status = status; r.Message = message; }
            else if (res == -1) r.Status = "valid_offline";
            return r;
        }

        // Nutzung: pruefen (Trial/Ablauf). Rueckgabe siehe Result.
        public static Result Validate()
        {
            Dictionary<string, object> st = LoadState();
            object kv;
            // A missing, null or empty stored key means no license yet, so the beta or trial rules
            // apply instead.
            if (st == null || !st.TryGetValue("license_key", out kv) || kv == null || kv.ToString().Length == 0)
                return Testphase(st); // kein Schluessel gespeichert: Testphase
            Result r = Check(kv.ToString());
            if (!r.Ok) return r;
            string heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
            object mv;
            // Without a stored max_seen, today is used, so the clock check passes on first use.
            string maxSeen = (st.TryGetValue("max_seen", out mv) && mv != null) ? mv.ToString() : heute;
            DateTime parsed;
            // One day of tolerance: if max_seen is day D, a clock showing D-1 passes but D-2 is
            // reported as set back.
            if (DateTime.TryParse(maxSeen, out parsed) && DateTime.UtcNow.Date < parsed.Date.AddDays(-1))
            { r.Ok = false; r.Status = "clock"; r.Message = Lang.T("The date on this PC seems to have been set back. Please check date and time.", "Das Datum auf diesem PC scheint zurückgestellt zu sein. Bitte Datum/Uhrzeit prüfen."); return r; }
            // Ordinal comparison works because both strings use the fixed-width yyyy-MM-dd format.
            if (string.CompareOrdinal(heute, maxSeen) > 0) maxSeen = heute;
            try { SaveState(kv.ToString(), r, maxSeen); } catch { }
            // The state is reloaded so online fields written by Merken are seen; OnlinePruefen may
            // set r.Ok to false. Errors in either step are swallowed so the local result stands.
            try { OnlinePruefen(kv.ToString(), LoadState() ?? st, r); } catch { }
            return r;
        }


        // ================= 30-Tage-Testphase ==================
        public static int TrialDays
        {
            get
            {
                int d;
                string ts = Environment.GetEnvironmentVariable("SPIRIT_TRIAL_DAYS") ?? "";
                // Only a positive integer override is accepted; anything else gives 30 days.
                return int.TryParse(ts, out d) && d > 0 ? d : 30;
            }
        }

        private static string RegStart()
        {
            try
            {
                // CreateSubKey also creates the key when it doesn't exist, so reading works on
                // first run.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ZenreVia"))
                { object v = k.GetValue("ts"); return v != null ? v.ToString() : ""; }
            }
            catch { return ""; }
        }

        private static void RegStartSetzen(string d)
        {
            // With a test state directory the registry is left untouched, matching RegStart being
            // skipped in Testphase.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_LICENSE_STATE_DIR"))) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ZenreVia"))
                { k.SetValue("ts", d); }
            }
            catch { }
        }



        // ================= Beta / Testphase ohne Schluessel =================

        private static Result Testphase(Dictionary<string, object> st)
        {
            lock (_stLock)
            {
                // The whole keyless decision runs under _stLock; VerkaufHolen locks it again on
                // this thread in its synchronous path, which Monitor allows.
                if (st == null) st = new Dictionary<string, object>();
                string heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
                string start = S(st, "trial_start");
                string reg = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPIRIT_LICENSE_STATE_DIR")) ? RegStart() : "";
                string anker = heute;
                DateTime dt;
                // Frueherer Start gewinnt (Loeschen im Ordner hilft nicht)
                if (DateTime.TryParse(start, out dt)) anker = dt.ToString("yyyy-MM-dd");
                DateTime rs;
                // The earlier of the file date and the registry date wins, so deleting the state
                // file doesn't restart the trial.
                if (DateTime.TryParse(reg, out rs) && string.CompareOrdinal(rs.ToString("yyyy-MM-dd"), anker) < 0) anker = rs.ToString("yyyy-MM-dd");
                string maxSeen = S(st, "max_seen");
                if (maxSeen.Length == 0) maxSeen = heute;
                Result r = new Result();
                // Same one-day clock tolerance as in Validate; this path returns without
                // persisting anything.
                if (DateTime.TryParse(maxSeen, out dt) && DateTime.UtcNow.Date < dt.Date.AddDays(-1))
                { r.Status = "clock"; r.Message = Lang.T("The date on this PC seems to have been set back. Please check date and time.", "Das Datum auf diesem PC scheint zurückgestellt zu sein. Bitte Datum/Uhrzeit prüfen."); return r; }
                if (string.CompareOrdinal(heute, maxSeen) > 0) maxSeen = heute;
                st["trial_start"] = anker;
                st["max_seen"] = maxSeen;
                // Verkaufsstatus nachholen, bevor ueber Beta oder Testphase entschieden wird
                VerkaufAktualisieren(st);
                string seit = S(st, "verkauf_seit");
                // With no sale started, and unless the old trial mode is forced by the
                // environment, the user gets the unlimited beta.
                if (seit.Length == 0 && Environment.GetEnvironmentVariable("SPIRIT_ALTE_TESTPHASE") != "1")
                {
                    try { WriteState(st); } catch { }
                    RegStartSetzen(anker);
                    r.Ok = true; r.Status = "beta"; r.Name = Lang.T("Free beta", "Kostenlose Beta"); r.ExpiresDate = "";
                    r.Message = Lang.T("Free beta – no time limit. Later you buy AI Spirit once; beta testers get the best price.", "Kostenlose Beta – ohne Ablaufdatum. Später kaufst du AI Spirit einmal; Beta-Tester bekommen den besten Preis.");
                    return r;
                }
                int frist = GraceDays; int fristdlog;
                // A server-supplied period of 0 to 365 days replaces GraceDays; other values are
                // ignored.
                if (int.TryParse(S(st, "verkauf_frist"), out fristdlog) && fristdlog >= 0 && fristdlog <= 365) frist = fristdlog;
                // Once a sale has started, the deadline counts from the sale date instead of the
                // trial start, e.g. a sale noticed 3 days ago with a 14-day period ends 11 days
                // from now.
                DateTime ende = seit.Length > 0 ? DateTime.Parse(seit).AddDays(frist) : DateTime.Parse(anker).AddDays(TrialDays);
                try { WriteState(st); } catch { }
                RegStartSetzen(anker);
                r.ExpiresDate = ende.ToString("yyyy-MM-dd");
                r.Name = Lang.T("Trial", "Testversion");
                // Rounded up against today's UTC date, e.g. a trial anchored 25 days ago with 30
                // trial days gives 5; 0 or less means expired.
                int left4 = (int)Math.Ceiling((ende - DateTime.UtcNow.Date).TotalDays);
                if (left4 <= 0)
                {
                    r.Status = "trial_expired";
                    r.Message = Lang.T("Your free trial has ended. Thanks for testing AI Spirit! You can continue with a license from https://vendor-shop.example.", "Deine kostenlose Testphase ist abgelaufen. Danke fürs Testen von AI Spirit! Weiter geht es mit einer Lizenz von https://vendor-shop.example.");
                    return r;
                }
                r.Ok = true; r.Status = "trial";
                r.Message = seit.Length > 0 ? Lang.T("AI Spirit is now on sale: " + left4 + " more free days – then buy it once at https://vendor-shop.example.", "AI Spirit gibt es jetzt zu kaufen: noch " + left4 + " Tage kostenlos – danach einmal kaufen auf https://vendor-shop.example.") : Lang.T("Free trial: " + left4 + " days left.", "Kostenlose Testversion: noch " + left4 + " Tage.");
                return r;
            }
        }

        // Quelle des Verkaufsstatus (per Umgebungsvariable ueberschreibbar).
        public static string VerkaufUrl
        {
            get
            {
                string u = Environment.GetEnvironmentVariable("SPIRIT_VERKAUF_URL");
                // An environment override, if non-empty, is used exactly as given.
                if (!string.IsNullOrEmpty(u)) return u;
                string b = BuyUrl;
                return b.TrimEnd('/') + "/verkauf.json";
            }
        }

        // Gespeicherten Verkaufsstatus uebernehmen und hoechstens alle 12 h neu holen; ohne Netz bleibt der gespeicherte Stand.
        private static void VerkaufAktualisieren(Dictionary<string, object> st)
        {
            try
            {
                string anStr = S(st, "verkauf_an");
                string datumStr = S(st, "verkauf_start");
                string seit = S(st, "verkauf_seit");
                // First time the client sees the sale switched on: verkauf_seit becomes today when
                // the start is missing, unparseable or not in the future; a future start leaves it
                // unset until that day.
                if (anStr == "1" && seit.Length == 0)
                {
                    string heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
                    string anker = heute; DateTime dt;
                    if (DateTime.TryParse(datumStr, out dt) && string.CompareOrdinal(dt.ToString("yyyy-MM-dd"), heute) > 0)
                        anker = dt.ToString("yyyy-MM-dd");
                    if (!DateTime.TryParse(datumStr, out dt) || string.CompareOrdinal(dt.ToString("yyyy-MM-dd"), heute) <= 0) st["verkauf_seit"] = anker;
                }
                // Removed only when the sale is off and the server allows returning to the beta;
                // otherwise a user who saw a sale stays on the sale deadline.
                if (anStr == "0" && seit.Length > 0 && S(st, "verkauf_zurueck") == "1")
                {
                    // Verkauf beendet und Rueckkehr zur Beta erlaubt
                    st.Remove("verkauf_seit");
                }
                // alle 12 h oder bei SPIRIT_VERKAUF_SOFORT
                DateTime geprueft;
                // Refreshes when never checked, when the stored time is unparseable or 12 hours
                // old, or when forced by the environment.
                if (!DateTime.TryParse(S(st, "verkauf_geprueft"), out geprueft) || (DateTime.UtcNow - geprueft).TotalHours >= 12 || Environment.GetEnvironmentVariable("SPIRIT_VERKAUF_SOFORT") == "1")
                {
                    if (Environment.GetEnvironmentVariable("SPIRIT_VERKAUF_SOFORT") == "1")
                    {
                        VerkaufHolen(); // synchron nur in Tests
                        // The synchronous fetch writes the file, so the relevant fields are copied
                        // into the caller's st; otherwise the caller's later WriteState would
                        // overwrite them.
                        var neu = LoadState();
                        if (neu != null) foreach (string k in new[] { "verkauf_an", "verkauf_start", "verkauf_frist", "verkauf_geprueft", "verkauf_zurueck" })
                                if (neu.ContainsKey(k)) st[k] = neu[k];
                        VerkaufAktualisierenOhneHolen(st);
                    }
                    else if (Interlocked.Exchange(ref _vLaeuft, 1) == 0)
                        ThreadPool.QueueUserWorkItem(delegate { try { VerkaufHolen(); } catch { } finally { Interlocked.Exchange(ref _vLaeuft, 0); } });
                }
            }
            catch { }
        }

        // Verkaufsstart ohne Netzabruf uebernehmen
        private static void VerkaufAktualisierenOhneHolen(Dictionary<string, object> st)
        {
            string anStr = S(st, "verkauf_an");
            string datumStr = S(st, "verkauf_start");
            if (anStr == "1" && S(st, "verkauf_seit").Length == 0)
            {
                string heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
                string anker = heute; DateTime dt;
                if (!DateTime.TryParse(datumStr, out dt) || string.CompareOrdinal(dt.ToString("yyyy-MM-dd"), heute) <= 0) st["verkauf_seit"] = anker;
            }
        }

        // Verkaufsstatus vom Server holen und speichern
        private static void VerkaufHolen()
        {
            string body = null; bool ok = false;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string u = VerkaufUrl;
                // The hour stamp changes the URL every hour so caches don't serve stale status;
                // "&" is used when the URL already has a query.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u + (u.Contains("?") ? "&" : "?") + "v=" + DateTime.UtcNow.ToString("yyyyMMddHH"));
                req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.UserAgent = "ZenreVia";
                using (WebResponse resp = req.GetResponse()) { using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd(); ok = true; }
            }
            catch (WebException we)
            {
                // 404 bedeutet: die Datei auf der Seite wurde geloescht = es gibt aktuell keinen Verkauf.
                var r404 = we.Response as HttpWebResponse;
                // A 404 is a valid answer meaning no sale; any other failure leaves the state
                // unchanged, including verkauf_geprueft, so the fetch is retried on the next call.
                if (r404 != null && r404.StatusCode == HttpStatusCode.NotFound) { ok = true; body = "{\"verkauf\": false}"; }
            }
            catch { }
            if (!ok) return;
            Dictionary<string, object> j = null;
            try { j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body ?? ""); } catch { }
            // An unparseable body is treated as sale off.
            if (j == null) j = new Dictionary<string, object> { { "verkauf", false } };
            lock (_stLock)
            {
                Dictionary<string, object> st = LoadState() ?? new Dictionary<string, object>();
                bool an = false; object ao;
                if (j.TryGetValue("verkauf", out ao) && ao != null)
                {
                    // Accepts a JSON boolean or a string that bool.TryParse understands; anything
                    // else counts as off.
                    if (ao is bool) an = (bool)ao;
                    else { bool pb; if (bool.TryParse(ao.ToString(), out pb)) an = pb; }
                }
                st["verkauf_an"] = an ? "1" : "0";
                st["verkauf_start"] = (j.ContainsKey("start") && j["start"] != null) ? j["start"].ToString() : "";
                // The period is overwritten only if the server sends one, so an earlier value
                // survives a response without it.
                if (j.ContainsKey("frist_tage") && j["frist_tage"] != null) st["verkauf_frist"] = j["frist_tage"].ToString();
                st["verkauf_zurueck"] = j.ContainsKey("zurueck_zur_beta") && j["zurueck_zur_beta"] != null && j["zurueck_zur_beta"].ToString().ToLowerInvariant() == "true" ? "1" : "0";
                // Sortable format without a zone marker; it is parsed back and compared with
                // UtcNow, so it is treated as UTC.
                st["verkauf_geprueft"] = DateTime.UtcNow.ToString("s");
                try { WriteState(st); } catch { }
            }
        }

        public static string ToJson(Result r)
        {
            var ser = new JavaScriptSerializer();
            var o = new Dictionary<string, object>();
            // Flat JSON with the same fields as Result, under lower-case names.
            o["ok"] = r.Ok; o["status"] = r.Status; o["message"] = r.Message;
            o["name"] = r.Name; o["expires"] = r.ExpiresDate; o["key_id"] = r.KeyId;
            return ser.Serialize(o);
        }

        // Stellt sicher, dass die Nutzung erlaubt ist; fragt sonst nach einem Schluessel.
        // Rueckgabe: true wenn freigeschaltet, false wenn der Nutzer abbricht.
        public static bool EnsureLicensedInteractive()
        {
            Result r = Validate();
            if (r.Ok) return true;
            // The first dialog shows why the current state isn't usable.
            string werdebord = r.Status == "needs_activation" ? "" : r.Message;
            while (true)
            {
                string key = AskForKey(werdebord);
                // null means the user cancelled or closed the dialog.
                if (key == null) return false;
                Result res = Activate(key);
                if (res.Ok)
                {
                    // Check always fills ExpiresDate for successful keys, so the parse here has a
                    // date to read.
                    MessageBox.Show(Lang.T("Thanks, " + res.Name + "! Your Spirit Core Engine is unlocked.\n\nTrial until: " + DateTime.Parse(res.ExpiresDate).ToString("yyyy-MM-dd"), "Danke, " + res.Name + "! Die Spirit Core Engine ist freigeschaltet.\n\nTestzeitraum bis: " + DateTime.Parse(res.ExpiresDate).ToString("dd.MM.yyyy")), "AI Spirit", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                // The loop runs until activation succeeds or the user cancels.
                werdebord = res.Message; // Fehler anzeigen und erneut fragen
            }
        }


        private static string AskForKey(string hint)
        {
            using (Form frm = new Form())
            {
                frm.Text = Lang.T("AI Spirit - Unlock Spirit Core Engine", "AI Spirit - Spirit Core Engine freischalten");
                frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.MinimizeBox = false; frm.MaximizeBox = false; frm.ClientSize = new Size(560, 220);
                frm.Font = new Font("Segoe UI", 10f);
                var lb = new Label { Text = Lang.T("Please paste your Spirit license key (starts with SPIRIT-). After buying, you find it on your download page:", "Bitte füge deinen Spirit-Lizenzschlüssel ein (beginnt mit SPIRIT-). Nach dem Kauf findest du ihn auf deiner Download-Seite:") }; lb.SetBounds(16, 8, 528, 44);
                // Multi-line so long pasted keys wrap; the text is returned unchanged and
                // normalized later in Check.
                var tb = new TextBox { Multiline = true }; tb.SetBounds(16, 56, 528, 58);
                var lb2 = new Label { Text = hint ?? "", ForeColor = Color.Firebrick }; lb2.SetBounds(16, 118, 528, 48);
                var ok = new Button { Text = Lang.T("Unlock", "Freischalten") }; ok.SetBounds(332, 172, 110, 34); ok.DialogResult = DialogResult.OK;
                var cancel = new Button { Text = Lang.T("Quit", "Beenden") }; cancel.SetBounds(450, 172, 94, 34); cancel.DialogResult = DialogResult.Cancel;
                frm.Controls.AddRange(new Control[] { lb, tb, lb2, ok, cancel });
                frm.AcceptButton = ok; frm.CancelButton = cancel;
                // Closing the window counts as cancel, and Enter triggers Unlock through
                // AcceptButton.
                if (frm.ShowDialog() != DialogResult.OK) return null;
                return tb.Text;
            }
        }
    }
}
