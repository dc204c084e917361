using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Document compartments (10_Dokumente) and "show my passport" requests.
    public static class SpiritDokumente
    {
        // null = not a document request; {"fehlt": name} = the compartment is empty; else {"name", ...} of the document.
        public static Dictionary<string, object> Finde(string text, string vault) { throw new NotImplementedException(); }
        public static void FaecherAnlegen(string vault) { throw new NotImplementedException(); }
    }
}
