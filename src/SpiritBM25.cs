using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // BM25 index used by spirit_search_files. Hits are {path, score (invariant number), preview}.
    public static class SpiritBM25
    {
        public static void Leere() { throw new NotImplementedException(); }
        public static void Hinzu(string key, string text) { throw new NotImplementedException(); }
        public static List<string[]> Suche(string query, int n) { throw new NotImplementedException(); }
        public static string NormalisiereUmlaute(string s) { throw new NotImplementedException(); }
        public static IEnumerable<string> ZerlegeKompositum(string word) { throw new NotImplementedException(); }
    }
}
