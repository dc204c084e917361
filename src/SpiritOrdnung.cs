using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // User weighting of search hits.
    public static class SpiritOrdnung
    {
        public static List<string[]> Gewichten(string vault, List<string[]> scored) { throw new NotImplementedException(); }
        public static void Benutzt(string vault, string path, int weight) { throw new NotImplementedException(); }
        public static object Kurzzeit(string vault) { throw new NotImplementedException(); }         // serialisable
    }
}
