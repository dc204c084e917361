using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // "Lern mich kennen": profile facts from the owner's own notes and mails.
    public static class SpiritSteckbrief
    {
        public static bool Trocken;                                 // dry run: nothing is written
        public static List<string> Letztes = new List<string>();    // log of the last run
        public static void Starten(string vault, Dictionary<string, object> cfg, bool melden) { throw new NotImplementedException(); }
        public static List<string> Lauf(string vault, Dictionary<string, object> cfg, bool melden) { throw new NotImplementedException(); }   // new "Kategorie: Fakt" lines
    }
}
