using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // End-of-day report.
    public static class SpiritFeierabend
    {
        public static void Start(string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static string Tag(string vault, Dictionary<string, object> cfg, DateTime day) { throw new NotImplementedException(); }   // null = no report
    }
}
