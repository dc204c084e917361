using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Rules over profile proposals and the owner's own lines.
    public static class SpiritCharakter
    {
        public static List<BrainProfileProposal> Ordnen(List<BrainProfileProposal> list) { throw new NotImplementedException(); }
        public static string FrageSatz(BrainProfileProposal p, bool de) { throw new NotImplementedException(); }
        public static BrainProfileProposal WaehleTagesfrage(List<BrainProfileProposal> offene) { throw new NotImplementedException(); }  // null = none
        public static string DuForm(string fakt) { throw new NotImplementedException(); }           // null = cannot convert
        public static string EigeneZeilen(string mdText) { throw new NotImplementedException(); }
        public static bool IstUnsinnFakt(string fakt) { throw new NotImplementedException(); }
        public static void ZusatzLesen(BrainProfileProposal p, string rest) { throw new NotImplementedException(); }
        public static string Zusatz(BrainProfileProposal p) { throw new NotImplementedException(); }   // "" or starting " | "
        public static string StilAuswerten(List<string> eigene, out string kurz) { throw new NotImplementedException(); }
    }
}
