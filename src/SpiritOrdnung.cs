using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenvaTra
{
    // User weighting of search hits: every use of a file (top-3 hit = 1, read = 2) is appended to
    // 02_Spirit_Brain_Memory/ordnung_nutzung.jsonl; the weight fades with a half-life of 14 days.
    public static class SpiritOrdnung
    {
        const double HalbwertTage = 14;
        static readonly object _lock = new object();

        static string Datei(string vault) { return Path.Combine(vault ?? "", "02_Spirit_Brain_Memory", "ordnung_nutzung.jsonl"); }

        // path -> {decayed weight, last use}
        static Dictionary<string, KeyValuePair<double, DateTime>> Gewichte(string vault)
        {
            // Paths differing only in case add up into one entry.
            var d = new Dictionary<string, KeyValuePair<double, DateTime>>(StringComparer.OrdinalIgnoreCase);
            string f = Datei(vault);
            if (!File.Exists(f)) return d;
            var ser = new JavaScriptSerializer();
            string[] zeilen;
            // Shares the lock with the append in Benutzt, so a read does not see a half-written
            // line from this process.
            lock (_lock) zeilen = File.ReadAllLines(f, Encoding.UTF8);
            foreach (string z in zeilen)
            {
                try
                {
                    var e = ser.Deserialize<Dictionary<string, object>>(z);
                    string p = BrainRouter.S(e, "pfad");
                    DateTime t = DateTime.Parse(BrainRouter.S(e, "t"), CultureInfo.InvariantCulture);
                    // Example: weight 2 used 14 days ago counts 1, after 28 days 0.5.
                    double w = Convert.ToDouble(e["w"], CultureInfo.InvariantCulture) * Math.Pow(0.5, (DateTime.Now - t).TotalDays / HalbwertTage);
                    KeyValuePair<double, DateTime> alt;
                    d.TryGetValue(p, out alt);
                    // A missing path yields the default pair (0, DateTime.MinValue), so the first
                    // entry stores its own weight and time.
                    d[p] = new KeyValuePair<double, DateTime>(alt.Key + w, t > alt.Value ? t : alt.Value);
                }
                catch { }
            }
            return d;
        }

        // Same entries, score raised by at most 30 % for files the user used, sorted again.
        public static List<string[]> Gewichten(string vault, List<string[]> scored)
        {
            var g = Gewichte(vault);
            foreach (string[] x in scored)
            {
                KeyValuePair<double, DateTime> w;
                double s;
                // 0.05 per weight unit, capped at 30 % from weight 6. Score 10 with weight 2
                // becomes 11.
                if (g.TryGetValue(x[0], out w) && double.TryParse(x[1], NumberStyles.Any, CultureInfo.InvariantCulture, out s))
                    x[1] = (s * (1 + Math.Min(0.3, 0.05 * w.Key))).ToString("0.###", CultureInfo.InvariantCulture);
            }
            // The arrays are changed in place; only the order is new. Highest score first.
            var l = new List<string[]>(scored);
            l.Sort((a, b) => double.Parse(b[1], CultureInfo.InvariantCulture).CompareTo(double.Parse(a[1], CultureInfo.InvariantCulture)));
            return l;
        }

        public static void Benutzt(string vault, string path, int weight)
        {
            if (string.IsNullOrEmpty(vault) || string.IsNullOrEmpty(path)) return;
            // "s" writes local time without zone, read back invariantly in Gewichte.
            string zeile = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "t", DateTime.Now.ToString("s", CultureInfo.InvariantCulture) }, { "pfad", path }, { "w", weight } });
            lock (_lock) File.AppendAllText(Datei(vault), zeile + "\n", new UTF8Encoding(false));
        }

        // The ten files used most lately: {name, pfad, gewicht, zuletzt}.
        public static object Kurzzeit(string vault)
        {
            var l = new List<KeyValuePair<string, KeyValuePair<double, DateTime>>>(Gewichte(vault));
            l.Sort((a, b) => b.Value.Key.CompareTo(a.Value.Key));
            var r = new List<object>();
            for (int i = 0; i < l.Count && i < 10; i++)
                r.Add(new Dictionary<string, object> { { "name", Path.GetFileName(l[i].Key) }, { "pfad", l[i].Key }, { "gewicht", Math.Round(l[i].Value.Key, 2) }, { "zuletzt", l[i].Value.Value.ToString("yyyy-MM-dd HH:mm") } });
            return r;
        }
    }
}
