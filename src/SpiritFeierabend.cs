using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenvaTra
{
    // End-of-day report: what Spirit did that day (audit log 02_Spirit_Brain_Memory/Sicherheits_Protokoll.md)
    // and the chats of the day. Sent once an evening (from 18:00) as a notification.
    public static class SpiritFeierabend
    {
        /// <summary>
        /// The timer is kept in a static field so it stays alive for the whole process. A non-null
        /// field also marks the report as already scheduled.
        /// </summary>
        static Timer _timer;
        /// <summary>
        /// Groups: 1 date, 2 hour and minute, 3 the bracketed tier, 4 the action name before ":**",
        /// 5 the rest. The seconds must be present but are not captured, and lines are trimmed
        /// before matching.
        /// </summary>
        static readonly Regex Zeile = new Regex(@"^- \*\*\[(\d{4}-\d\d-\d\d) (\d\d:\d\d):\d\d\] \[([^\]]+)\] ([^:]+):\*\* ?(.*)$");

        static string Stand(string vault) { return Path.Combine(vault, "02_Spirit_Brain_Memory", "feierabend_stand.txt"); }

        public static void Start(string vault, Dictionary<string, object> cfg)
        {
            // A second Start is ignored, and an empty vault never arms the timer.
            if (_timer != null || string.IsNullOrEmpty(vault)) return;
            _timer = new Timer(delegate
            {
                try
                {
                    string heute = DateTime.Today.ToString("yyyy-MM-dd");
                    // The stamp file holds the last day a report went out. The first check runs
                    // after 5 minutes, then every 30 minutes, so the report fires at the first
                    // check at or after 18:00.
                    if (DateTime.Now.Hour < 18 || (File.Exists(Stand(vault)) && File.ReadAllText(Stand(vault)).Trim() == heute)) return;
                    // The stamp is written before the report is built. A failure in Tag or Notify
                    // is therefore not retried that day, and a day with nothing to report also
                    // uses up its stamp.
                    File.WriteAllText(Stand(vault), heute);
                    string b = Tag(vault, cfg, DateTime.Today);
                    if (b != null) MobileServer.Notify(vault, Lang.T("End of the day", "Feierabend"), b, "info");
                }
                catch { }
            }, null, 300000, 1800000);
        }

        // The report for the day, or null when nothing happened.
        public static string Tag(string vault, Dictionary<string, object> cfg, DateTime day)
        {
            if (string.IsNullOrEmpty(vault)) return null;
            string d = day.ToString("yyyy-MM-dd");
            var arten = new Dictionary<string, int>();
            int freigaben = 0, blockiert = 0, ereignisse = 0;
            string log = Path.Combine(vault, "02_Spirit_Brain_Memory", "Sicherheits_Protokoll.md");
            if (File.Exists(log))
                foreach (string z in File.ReadAllLines(log, Encoding.UTF8))
                {
                    Match m = Zeile.Match(z.Trim());
                    // Lines that do not match, and lines from other days, are not counted at all.
                    if (!m.Success || m.Groups[1].Value != d) continue;
                    ereignisse++;
                    string tier = m.Groups[3].Value, was = m.Groups[4].Value.Trim();
                    if (tier.StartsWith("ROT_FREIGEGEBEN")) freigaben++;
                    // Tiers starting with BLOCKIERT count as blocked, but AMPEL only counts on an
                    // exact match.
                    if (tier.StartsWith("BLOCKIERT") || tier == "AMPEL") blockiert++;
                    // A missing key leaves n at 0, so the first occurrence of an action is stored
                    // as 1.
                    int n; arten.TryGetValue(was, out n); arten[was] = n + 1;
                }
            var chats = new List<string>();
            // If the chat list fails, the report is still built from the log alone.
            try { foreach (ChatRecord c in ChatStore.List(vault)) if (c.Updated.Date == day.Date) chats.Add(c.Title); } catch { }
            if (ereignisse == 0 && chats.Count == 0) return null;
            bool de = Lang.De;
            var sb = new StringBuilder(de ? "Feierabend-Bericht für " + day.ToString("dd.MM.yyyy") + ":" : "End-of-day report for " + day.ToString("yyyy-MM-dd") + ":");
            // The count is the total number of chats, but at most 5 titles are listed.
            if (chats.Count > 0) sb.Append(de ? "\n• " + chats.Count + " Gespräche: " : "\n• " + chats.Count + " chats: ").Append(string.Join(", ", chats.GetRange(0, Math.Min(5, chats.Count)).ToArray()));
            if (ereignisse > 0)
            {
                var top = new List<KeyValuePair<string, int>>(arten);
                // Sorted by count, highest first. List.Sort is not stable, so the order among
                // equal counts can vary.
                top.Sort((a, b) => b.Value.CompareTo(a.Value));
                var teile = new List<string>();
                for (int i = 0; i < top.Count && i < 5; i++) teile.Add(top[i].Key + " (" + top[i].Value + ")");
                sb.Append(de ? "\n• " + ereignisse + " Schritte im Protokoll: " : "\n• " + ereignisse + " logged steps: ").Append(string.Join(", ", teile.ToArray()));
            }
            if (freigaben > 0) sb.Append(de ? "\n• " + freigaben + " Freigaben von dir" : "\n• " + freigaben + " approvals by you");
            if (blockiert > 0) sb.Append(de ? "\n• " + blockiert + " Aktionen blockiert" : "\n• " + blockiert + " actions blocked");
            return sb.ToString();
        }
    }
}
