using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Vault search for the memory page and the free chat mode. Hits are {label, full path}.
    public static class VaultSearch
    {
        public static List<string[]> Search(string q, string vault, Dictionary<string, object> cfg, int max) { throw new NotImplementedException(); }
        public static List<string[]> Recent(string vault, Dictionary<string, object> cfg, int n) { throw new NotImplementedException(); }
        public static string Preview(string path, int maxChars) { throw new NotImplementedException(); }
        public static string Answer(string q, string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }   // model-free
    }
}
