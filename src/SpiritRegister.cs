using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Card index over mail, documents and "Fundzettel" (cards: RegKarte).
    public static class SpiritRegister
    {
        public static void Start(string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static void Aufbauen() { throw new NotImplementedException(); }
        public static IEnumerable<RegKarte> Suche(string q, int n) { throw new NotImplementedException(); }
        public static string Ausschnitt(RegKarte k, string q, int max) { throw new NotImplementedException(); }
        public static string GleichHinweis(string q) { throw new NotImplementedException(); }
        public static string Fundkarte(string q, List<RegKarte> hits) { throw new NotImplementedException(); }
        public static void FundMerken(string vault, string q, string answer, string sources) { throw new NotImplementedException(); }
    }
}
