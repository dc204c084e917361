using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Further training of the twin.
    public static class SpiritTraining
    {
        public static void Start(string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static string TestJson(string[] args, string vault) { throw new NotImplementedException(); }
        public static string Satz(string vault, bool de) { throw new NotImplementedException(); }   // never null
    }
}
