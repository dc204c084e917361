using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // The pronunciation table that T() unpacks.
    public static partial class AusspracheTabelle
    {
        private static Dictionary<string, string[]> _t;   // built once by T()
        // Base64 of a gzip stream of UTF-8 lines "spelling<TAB>role<TAB>spoken"; "" gives an empty table.
        private const string Daten = "";
    }
}
